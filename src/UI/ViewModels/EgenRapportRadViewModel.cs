/*
 * View models for a user-built report: one item per row spec in the editing panel, a grid row that
 * shows a referenced row's values per year, and a selectable scenario option. The item view model
 * reads and writes its EgenRapportRadSpec directly and hands each structural change, such as
 * remove, kind change, label or formatting edit, to the owning EgenRapportPanelViewModel, which
 * also decides editability and scenario mode. Most visibility flags depend on both the row kind
 * and the owner's mode, so NotifyKindChanged must be called after the kind changes for bindings to
 * re-read them. The grid row copies the spec's formatting and display mode at construction and
 * fetches values per year through a delegate.
 */
using System.Windows.Input;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.UI.Formatting;

namespace Valravan.Welvoria.UI.ViewModels;

public sealed class EgenRapportRadItemViewModel : ViewModelBase
{
    /// <summary>
    /// Owner panel; supplies CanEdit and the scenario modes, and receives every change this row
    /// reports.
    /// </summary>
    private readonly EgenRapportPanelViewModel _owner;
    /// <summary>
    /// The row's persisted settings; Kind, Id, SourceDisplay and the font flags are read from and
    /// written to it directly, not cached here.
    /// </summary>
    private readonly EgenRapportRadSpec _spec;
    private bool _isDragOver;
    private bool _isExpanded = true;
    private bool _isSelected;
    /// <summary>
    /// Displayed label; it may keep surrounding spaces while the spec holds the trimmed text.
    /// </summary>
    private string _label;
    private string _referensHint;

    public EgenRapportRadItemViewModel(
        EgenRapportPanelViewModel owner,
        EgenRapportRadSpec spec,
        string displayLabel,
        string referensHint)
    {
        _owner = owner;
        _spec = spec;
        _label = displayLabel;
        // A null hint is stored as empty text so SourceFieldText and ShowReferensHint can test it
        // with IsNullOrWhiteSpace.
        _referensHint = referensHint ?? "";
        RemoveCommand = new RelayCommand(() => _owner.RemoveRad(this), () => _owner.CanEdit);
        // Only referens rows can pick a source row, and only while the owner allows edits.
        OpenRadValjareCommand = new RelayCommand(
            () => _owner.OpenRadValjare(this),
            () => _owner.CanEdit && Kind == EgenRapportRadKind.Referens);
    }

    public ICommand RemoveCommand { get; }

    public ICommand OpenRadValjareCommand { get; }

    /// <summary>
    /// Shows the referenced source's label, or the prompt «Välj rad» when the hint is blank.
    /// </summary>
    public string SourceFieldText =>
        !string.IsNullOrWhiteSpace(_referensHint) ? _referensHint : "Välj rad";

    /// <summary>Etikett och formatering — endast i aktuellt scenario.</summary>
    public bool ShowLabelAndFormatting =>
        Kind != EgenRapportRadKind.Blankrad && _owner.IsAktuelltScenarioMode;

    /// <summary>Referensrad i scenarioläge: klickbar etikett.</summary>
    public bool ShowClickableHeaderLabel =>
        Kind == EgenRapportRadKind.Referens && _owner.IsScenarioMode;

    /// <summary>Vanlig etikett (ej referens i scenario).</summary>
    public bool ShowStaticHeaderLabel => !ShowClickableHeaderLabel;

    /// <summary>Visa rad-typ (Referens/Rubrik/Egna indata) — bara i Aktuellt.</summary>
    public bool ShowAktuelltKindChoices => _owner.IsAktuelltScenarioMode;

    /// <summary>Stilmarkeringar (Fet / Kursiv / Stor).</summary>
    public bool ShowFontFormatting =>
        ShowLabelAndFormatting && Kind != EgenRapportRadKind.Rubrik && _owner.IsAktuelltScenarioMode;

    /// <summary>
    /// The tkr/percent choice only applies to own-input rows that already show font formatting.
    /// </summary>
    public bool ShowIndataDisplayFormat =>
        ShowFontFormatting && Kind == EgenRapportRadKind.EgnaIndata;

    /// <summary>
    /// Kind setters ignore false, so only the option being switched on acts; the owner changes the
    /// kind and the getter reads it back from the spec.
    /// </summary>
    public bool IsReferensKind
    {
        get => Kind == EgenRapportRadKind.Referens;
        set
        {
            if (value) _owner.ChangeRadKind(this, EgenRapportRadKind.Referens);
        }
    }

    public bool IsRubrikKind
    {
        get => Kind == EgenRapportRadKind.Rubrik;
        set
        {
            if (value) _owner.ChangeRadKind(this, EgenRapportRadKind.Rubrik);
        }
    }

    public bool IsEgnaIndataKind
    {
        get => Kind == EgenRapportRadKind.EgnaIndata;
        set
        {
            if (value) _owner.ChangeRadKind(this, EgenRapportRadKind.EgnaIndata);
        }
    }

    /// <summary>
    /// Section and own-input fields are editable only for the matching kind and while the owner
    /// allows edits.
    /// </summary>
    public bool SektionFieldEnabled => _owner.CanEdit && IsRubrikKind;

    public bool EgnaIndataFieldEnabled => _owner.CanEdit && IsEgnaIndataKind;

    /// <summary>Rad döljs i tabellen när false.</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // The glyph and tooltip derive from IsExpanded, so they are raised only when the value
            // actually changed.
            if (!SetProperty(ref _isExpanded, value))
                return;
            OnPropertyChanged(nameof(CollapseGlyph));
            OnPropertyChanged(nameof(CollapseToolTip));
        }
    }

    /// <summary>Pil upp/ned.</summary>
    public string CollapseGlyph =>
        IsExpanded
            ? "\uE70E" // ChevronUp
            : "\uE70D"; // ChevronDown

    public string CollapseToolTip =>
        IsExpanded
            ? "Dölj rad (Ctrl+klick: dölj alla rader)"
            : "Visa rad (Ctrl+klick: visa alla rader)";

    public string Id => _spec.Id;

    /// <summary>
    /// Per-row name built from the Id, e.g. Id «r1» gives «r1_display».
    /// </summary>
    public string DisplayFormatGroupName => Id + "_display";

    public EgenRapportRadKind Kind => _spec.Kind;

    /// <summary>Segoe MDL2-glyph som indikerar radens typ.</summary>
    public string KindGlyph => Kind switch
    {
        EgenRapportRadKind.Referens => "\uE8B5",
        EgenRapportRadKind.Rubrik => "\uE737",
        EgenRapportRadKind.EgnaIndata => "\uE70F",
        EgenRapportRadKind.Blankrad => "\uE738",
        _ => "\uE8B5",
    };

    public string KindToolTip => Kind switch
    {
        EgenRapportRadKind.Referens => "Referensrad",
        EgenRapportRadKind.Rubrik => "Rubrik",
        EgenRapportRadKind.EgnaIndata => "Egna indata",
        EgenRapportRadKind.Blankrad => "Blankrad",
        _ => "",
    };

    public string Label
    {
        get => _label;
        set
        {
            if (!SetProperty(ref _label, value))
                return;
            // The spec gets the trimmed text; typing « Intäkter » keeps the field as typed but
            // saves «Intäkter».
            _spec.Label = value.Trim();
            // A referens row's label change is reported as a configuration change; other kinds
            // report only this row's label.
            if (Kind == EgenRapportRadKind.Referens)
                _owner.NotifyConfigChanged();
            else
                _owner.NotifyRowLabelChanged(this);
        }
    }

    /// <summary>Referenskällans nuvarande etikett (t.ex. «Resultat e skatt»).</summary>
    public string ReferensHint => _referensHint;

    /// <summary>
    /// True only for referens rows whose hint is not blank.
    /// </summary>
    public bool ShowReferensHint => Kind == EgenRapportRadKind.Referens
                                    && !string.IsNullOrWhiteSpace(ReferensHint);

    /// <summary>
    /// Replaces the hint and raises the three properties derived from it.
    /// </summary>
    internal void UpdateReferensHint(string hint)
    {
        _referensHint = hint;
        OnPropertyChanged(nameof(ReferensHint));
        OnPropertyChanged(nameof(ShowReferensHint));
        OnPropertyChanged(nameof(SourceFieldText));
    }

    /// <summary>
    /// Sets the displayed label and raises Label without the Label setter, so the spec is not
    /// written and the owner is not notified.
    /// </summary>
    internal void SetLabelFromKindChange(string label)
        => SetProperty(ref _label, label, nameof(Label));

    /// <summary>
    /// Must be called after the spec's kind changes; Kind is read from the spec and nothing else
    /// raises these dependent properties.
    /// </summary>
    internal void NotifyKindChanged()
    {
        OnPropertyChanged(nameof(Kind));
        OnPropertyChanged(nameof(KindGlyph));
        OnPropertyChanged(nameof(KindToolTip));
        OnPropertyChanged(nameof(IsReferensKind));
        OnPropertyChanged(nameof(IsRubrikKind));
        OnPropertyChanged(nameof(IsEgnaIndataKind));
        OnPropertyChanged(nameof(SektionFieldEnabled));
        OnPropertyChanged(nameof(EgnaIndataFieldEnabled));
        OnPropertyChanged(nameof(ShowReferensHint));
        OnPropertyChanged(nameof(SourceFieldText));
        OnPropertyChanged(nameof(ShowLabelAndFormatting));
        OnPropertyChanged(nameof(ShowClickableHeaderLabel));
        OnPropertyChanged(nameof(ShowStaticHeaderLabel));
        OnPropertyChanged(nameof(ShowFontFormatting));
        OnPropertyChanged(nameof(ShowIndataDisplayFormat));
        OnPropertyChanged(nameof(IsDisplayTkr));
        OnPropertyChanged(nameof(IsDisplayPercent));
        // Asks WPF to re-query CanExecute, since the source-picker command depends on the kind.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Tkr is the default: any SourceDisplay other than «percent» (case-insensitive), including
    /// null, reads as tkr.
    /// </summary>
    public bool IsDisplayTkr
    {
        get => !IsDisplayPercent;
        set
        {
            // Only a true assignment on an editable own-input row acts; unchecking is ignored.
            if (!value || !_owner.CanEdit || Kind != EgenRapportRadKind.EgnaIndata)
                return;
            // Null or empty already means tkr, so nothing is written or raised; any other
            // non-percent value is cleared to null.
            if (string.IsNullOrEmpty(_spec.SourceDisplay))
                return;
            _spec.SourceDisplay = null;
            // Both flags are raised because each is the inverse of the other.
            OnPropertyChanged(nameof(IsDisplayTkr));
            OnPropertyChanged(nameof(IsDisplayPercent));
            _owner.NotifyRowFormattingChanged(this);
        }
    }

    public bool IsDisplayPercent
    {
        get => string.Equals(_spec.SourceDisplay, "percent", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (!value || !_owner.CanEdit || Kind != EgenRapportRadKind.EgnaIndata)
                return;
            // Already percent, e.g. «Percent» matches case-insensitively, so no write and no
            // notification.
            if (string.Equals(_spec.SourceDisplay, "percent", StringComparison.OrdinalIgnoreCase))
                return;
            _spec.SourceDisplay = "percent";
            OnPropertyChanged(nameof(IsDisplayPercent));
            OnPropertyChanged(nameof(IsDisplayTkr));
            _owner.NotifyRowFormattingChanged(this);
        }
    }

    /// <summary>
    /// Font flags write straight to the spec and notify the owner only on a real change; there is
    /// no CanEdit or kind check here.
    /// </summary>
    public bool FontBold
    {
        get => _spec.FontBold;
        set
        {
            if (_spec.FontBold == value)
                return;
            _spec.FontBold = value;
            OnPropertyChanged(nameof(FontBold));
            _owner.NotifyRowFormattingChanged(this);
        }
    }

    public bool FontItalic
    {
        get => _spec.FontItalic;
        set
        {
            if (_spec.FontItalic == value)
                return;
            _spec.FontItalic = value;
            OnPropertyChanged(nameof(FontItalic));
            _owner.NotifyRowFormattingChanged(this);
        }
    }

    public bool FontLarge
    {
        get => _spec.FontLarge;
        set
        {
            if (_spec.FontLarge == value)
                return;
            _spec.FontLarge = value;
            OnPropertyChanged(nameof(FontLarge));
            _owner.NotifyRowFormattingChanged(this);
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsDragOver
    {
        get => _isDragOver;
        set => SetProperty(ref _isDragOver, value);
    }

    /// <summary>
    /// Exposes the spec instance this item edits.
    /// </summary>
    internal EgenRapportRadSpec Spec => _spec;
}

/// <summary>
/// Grid row for a report row that shows another row's values per year, as percent or amount.
/// </summary>
public sealed class EgenRapportReferensRowViewModel : RowViewModel
{
    /// <summary>
    /// Year-to-value lookup; a null result shows as an empty cell.
    /// </summary>
    private readonly Func<int, decimal?> _valueForYear;

    public EgenRapportReferensRowViewModel(
        string reportSheetId,
        RowDefinition definition,
        PlanState plan,
        NameRegistry names,
        int[] years,
        Func<int, decimal?> valueForYear,
        EgenRapportRadSpec radSpec)
        : base(reportSheetId, definition, plan, names, years, false, null, true, "egen_rapport")
    {
        _valueForYear = valueForYear;
        // Display mode and font flags are copied from the spec once, so later spec edits only show
        // in a new row instance.
        _isPercentDisplay = string.Equals(radSpec.SourceDisplay, "percent", StringComparison.OrdinalIgnoreCase);
        ApplyEgenRapportFormatting(radSpec);
    }

    private readonly bool _isPercentDisplay;

    public override string GetYearDisplay(int year)
    {
        var value = _valueForYear(year);
        // No value gives empty text; otherwise the decimal is converted to double and formatted as
        // percent or amount in the Swedish cell format.
        return !value.HasValue
            ? ""
            : _isPercentDisplay
                ? SwedishCellNumberFormat.Percent((double)value.Value)
                : SwedishCellNumberFormat.Amount((double)value.Value);
    }

    /// <summary>
    /// Print uses the same text as the screen.
    /// </summary>
    public override string GetYearPrintValue(int year) => GetYearDisplay(year);

    private void ApplyEgenRapportFormatting(EgenRapportRadSpec rad)
    {
        // Marks the row as one whose font styling comes from the report spec.
        IsEgenRapportFormattableRow = true;
        EgenRapportFontBold = rad.FontBold;
        EgenRapportFontItalic = rad.FontItalic;
        EgenRapportFontLarge = rad.FontLarge;
    }
}

/// <summary>
/// Scenario entry in the report panel; selection changes are forwarded to the owner.
/// </summary>
public sealed class EgenRapportScenarioOptionViewModel : ViewModelBase
{
    private readonly EgenRapportPanelViewModel _owner;
    private bool _isSelected;

    public EgenRapportScenarioOptionViewModel(
        EgenRapportPanelViewModel owner,
        string id,
        string name,
        bool isSelected)
    {
        _owner = owner;
        Id = id;
        Name = name;
        // The initial state is set on the field, so constructing an option does not call the
        // owner.
        _isSelected = isSelected;
    }

    public string Id { get; }
    public string Name { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The owner is called only when the selection actually changes.
            if (!SetProperty(ref _isSelected, value))
                return;
            _owner.OnScenarioSelectionChanged();
        }
    }
}
