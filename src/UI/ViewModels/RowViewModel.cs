/*
 * View model for one forecast row in the WPF grid, built over a RowDefinition and the shared
 * PlanState. It reads and writes the plan's raw cells, computed results, rate-curve bindings, KVM
 * templates and cell comments, always keyed by this sheet id, row id and year. The presentation
 * sheet type string, the aggregate flag and the input base year decide which rules apply. Per-year
 * editability runs through IsFillTargetYear and then IsCellEditable, and cell text runs through
 * the indexer, GetYearDisplay, FormatRawInput and FormatResult. Dual-face rows switch between
 * input mode (raw base-year value and later percent changes) and result mode. Year cells bind
 * through the indexer, so any change that alters per-year text must be followed by RefreshAllYears
 * or an explicit property notification.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.UI.Diagnostics;
using Valravan.Welvoria.UI.Formatting;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FlowDirection = System.Windows.FlowDirection;
using FontWeight = System.Windows.FontWeight;
using FontWeights = System.Windows.FontWeights;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using TextAlignment = System.Windows.TextAlignment;
using TextWrapping = System.Windows.TextWrapping;
using Thickness = System.Windows.Thickness;
using Visibility = System.Windows.Visibility;

namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>Rad i prognos: ÅR-inmatning, I/B-kolumn, eller tvåfaceläge (beräknad vs. manuell).</summary>
public class RowViewModel : ViewModelBase
{
    /// <summary>Styr leaf-indrag i rad-header (0 = standardradhöjd).</summary>
    public int LabelIndentLevel { get; set; }

    /// <summary>Projektrapport: första cell är rubrik/rad-namn (kolumn B), inte indata.</summary>
    public bool IsProjektrapportRowHeader { get; set; }

    /// <summary>Projektrapport vagn: ej editerbar/formaterbar i denna version (prompt 7.8).</summary>
    public bool IsProjektrapportVagnRow { get; set; }

    /// <summary>
    /// Font size for the small italic hint texts that year columns show on Vagn section headings;
    /// GetYearColumnFontSizeForDisplay returns it in place of CellFontSize while that hint chrome
    /// is active.
    /// </summary>
    public const double VagnHeadingYearHintFontSize = 9.5;

    /// <summary>
    /// Base sizes for ordinary data rows; the label column is half a point larger than the year
    /// cells.
    /// </summary>
    private const double DataRowLabelFontSize = 13;
    private const double DataRowCellFontSize = 12.5;
    /// <summary>
    /// Highlight sizes are the data sizes plus four points (13 to 17, 12.5 to 16.5), and the
    /// secondary ones plus one point (13 to 14, 12.5 to 13).
    /// </summary>
    private const double HighlightPlusFourLabelFontSize = 17;
    private const double HighlightPlusFourCellFontSize = 16.5;
    private const double HighlightSecondaryLabelFontSize = 14;
    private const double HighlightSecondaryCellFontSize = 13;

    /// <summary>
    /// Matched with ordinal comparison, so ids must match case exactly; membership only makes a row
    /// bold in RowFontWeight and CellFontWeight and does not change its size.
    /// </summary>
    private static readonly HashSet<string> KeyResultRowIds = new(StringComparer.Ordinal)
    {
        "driftnetto",
        "bruttoresultat",
        "rorelseresultat",
        "resultat_fore_bokslut",
        "ovriga_forvaltning_netto",
        "nettoresultat",
        "fastighet_dir_avk"
    };

    /// <summary>
    /// Rows here get both bold weight and the plus-four sizes on every sheet type; two of them also
    /// appear in BalanceSheetTotalMismatchRowIds, so on the balance sheet they can additionally
    /// turn red.
    /// </summary>
    private static readonly HashSet<string> HighlightPlusFourRowIds = new(StringComparer.Ordinal)
    {
        "summa_tillgangar",
        "summa_skulder_och_ek",
        "arets_kassaflode"
    };

    private static readonly HashSet<string> HighlightSecondaryRowIds = new(StringComparer.Ordinal)
    {
        "kassaflode_lopande"
    };

    /// <summary>
    /// Shared background for cells the user can type into; used by RowBackground,
    /// CellBackgroundForYear, the IB column and every KVM template cell.
    /// </summary>
    private static readonly SolidColorBrush InputCellGreen = new(Color.FromRgb(232, 245, 233));
    /// <summary>
    /// Static field initializers run in textual order before the static constructor body, so the
    /// brushes declared further down already exist when they are frozen here. Frozen brushes cannot
    /// be changed afterwards and can be shared by every row and used from any thread.
    /// </summary>
    static RowViewModel()
    {
        InputCellGreen.Freeze();
        ComputedByProviderBrush.Freeze();
        HeadingGrayBrush.Freeze();
        GoldenMismatchBrush.Freeze();
        BalanceSheetMismatchBrush.Freeze();
        BalanceSheetMismatchForegroundBrush.Freeze();
        CellDefaultDataForegroundBrush.Freeze();
    }
    private static readonly SolidColorBrush HeadingGrayBrush = new(Color.FromRgb(232, 234, 237));
    /// <summary>Formel–golden-avvikelse.</summary>
    private static readonly SolidColorBrush GoldenMismatchBrush = new(Color.FromRgb(255, 205, 210));

    /// <summary>Kolumn B balansrakning: IB-inmatade värden på rader som styr summa_tillgangar / summa_skulder_och_ek.</summary>
    private static readonly HashSet<string> BalanceSheetBlueOutlineRowIds = new(StringComparer.Ordinal)
    {
        "likvida_medel",
        "langfristiga_skulder"
    };

    /// <summary>
    /// Background and text brush pair for a balance sheet total mismatch; CellBackgroundForYear and
    /// CellForegroundForYear apply them under the same condition, so the text stays readable on the
    /// fill.
    /// </summary>
    private static readonly SolidColorBrush BalanceSheetMismatchBrush = new(Color.FromRgb(229, 57, 53));
    private static readonly SolidColorBrush BalanceSheetMismatchForegroundBrush = new(System.Windows.Media.Colors.White);
    /// <summary>
    /// Public so other views can use the same default text colour as the data cells.
    /// </summary>
    public static readonly SolidColorBrush CellDefaultDataForegroundBrush = new(Color.FromRgb(33, 33, 33));
    /// <summary>Beräknad av provider (runtime-ägare), utan sparat formelstämpel.</summary>
    private static readonly SolidColorBrush ComputedByProviderBrush = new(Color.FromRgb(227, 242, 253));

    /// <summary>
    /// Only consulted on the overblick sheet (compared ignoring case); each listed row gets a sum
    /// across all year columns in SummaDisplay.
    /// </summary>
    private static readonly HashSet<string> OverblickSummaRowIds = new(StringComparer.Ordinal)
    {
        "nybyggda_lgh_per_ar",
        "bruttoinvestering_nybygg",
        "stod_nybygg",
        "nettoinvestering_nybygg",
        "varav_nybyggda_med_stod",
        "ombyggda_lgh_per_ar",
        "bruttoinvestering_ombygg",
        "stod_ombygg",
        "nettoinvestering_ombygg",
        "varav_ombyggda_med_stod",
        "kvm_solceller_per_ar",
        "bruttoinvestering_fornybar",
        "stod_fornybar",
        "nettoinvestering_fornybar",
        "bruttoinvestering_energieff",
        "stod_energieff",
        "nettoinvestering_energieff",
        "ovriga_investeringar_byggnader",
        "balanserat_underhall_k3",
        "investeringar_maskiner_inventarier",
        "inv_forsaljning_imm_tillg",
        "inv_forsaljning_mark",
        "inv_forsaljning_markanl",
        "summa_bruttoinvesteringar",
        "summa_berknat_stod",
        "aktiverad_ranta",
        "summa_nettoinvesteringar",
        "berknad_reavinst_forsaljningar",
        "salda_lgh_per_ar"
    };

    /// <summary>
    /// The two rows whose values are compared in IsBalanceSheetTotalMismatchForYear; only these
    /// rows are painted when the totals disagree.
    /// </summary>
    private static readonly HashSet<string> BalanceSheetTotalMismatchRowIds = new(StringComparer.Ordinal)
    {
        "summa_tillgangar",
        "summa_skulder_och_ek"
    };

    private readonly string _sheetId;
    private readonly RowDefinition _definition;
    private readonly NameRegistry _names;
    private readonly PlanState _plan;
    private readonly int[] _years;
    private readonly bool _isPreYearVisible;
    private readonly HeadingLayout? _headingStyle;
    private readonly bool _aggregatePresentation;
    private readonly string _presentationSheetTypeId;
    /// <summary>
    /// First year that accepts input for this row; defaults to the plan's FirstYear. Dual-face,
    /// plain-input and Vagn input rows show blank white cells before it, and later years are
    /// treated as percent changes in input mode.
    /// </summary>
    private readonly int _inputBaseYear;
    private readonly IReadOnlyDictionary<string, string> _rateCurveTypeLabels;
    /// <summary>
    /// Set on section headings only: the curve type for the bulk "change all rows" button and the
    /// row ids it applies to.
    /// </summary>
    private readonly string _aoBulkRateCurveTypeId;
    private readonly IReadOnlyList<string> _aoSectionBulkTargetRowIds;
    private readonly string _dualFaceSectionId;
    private readonly bool _vagnDualFaceHeadingChrome;
    private readonly bool _vagnSectionYearColumnHints;
    /// <summary>
    /// Heading text of the section this row belongs to; it is the key for KVM template bindings
    /// that decide whether the base-year cell is linked. It differs from Label, which for a heading
    /// is the row's own text.
    /// </summary>
    private readonly string _kvmTemplateSectionHeading;
    private bool _showFillRightButton;

    /// <summary>
    /// Starts true, so dual-face rows first show raw inputs; it only changes through the property
    /// setter, for example from ToggleMode.
    /// </summary>
    private bool _isInputMode = true;

    /// <summary>
    /// Callbacks are invoked at display time, so they reflect current application state. A null
    /// callback never satisfies the checks in ShouldShowStaleRawInputForYear, because a null
    /// invocation compares unequal to both true and false.
    /// </summary>
    private readonly Func<bool> _getBeraknaVidVarjeForandring;
    private readonly Func<bool> _getIsModelDirty;
    private readonly Func<(string SheetId, string RowId, int Year)?> _getPendingManualUserFormulaCell;

    private bool _egenRapportFontBold;
    private bool _egenRapportFontItalic;
    private bool _egenRapportFontLarge;

    /// <summary>
    /// Golden comparison lookups; when null, no cell is highlighted as a golden mismatch and no
    /// golden tooltip is produced.
    /// </summary>
    private readonly Func<string, string, int, bool> _goldenMismatchLookup;
    private readonly Func<string, string, int, (double Expected, double Computed)?> _goldenMismatchValuesLookup;

    /// <summary>
    /// Set through SetSheetVacancyCurveName; a non-empty name makes the hyresbortfall_bostader row
    /// vacancy-driven, which means read-only with computed display.
    /// </summary>
    private string _sheetVacancyCurveName;

    /// <summary>
    /// Only stores its arguments and computes nothing, so derived properties read the current plan
    /// on each get.
    /// </summary>
    public RowViewModel(
        string sheetId,
        RowDefinition definition,
        PlanState plan,
        NameRegistry names,
        int[] years,
        bool isPreYearVisible = false,
        HeadingLayout? headingStyle = null,
        bool aggregatePresentation = false,
        string presentationSheetTypeId = null,
        int? inputBaseYear = null,
        IReadOnlyDictionary<string, string> rateCurveTypeLabels = null,
        string aoBulkRateCurveTypeId = null,
        IReadOnlyList<string> aoSectionBulkTargetRowIds = null,
        string dualFaceSectionId = null,
        bool vagnDualFaceHeadingChrome = false,
        bool vagnSectionYearColumnHints = false,
        Func<bool> getBeraknaVidVarjeForandring = null,
        Func<bool> getIsModelDirty = null,
        Func<(string SheetId, string RowId, int Year)?> getPendingManualUserFormulaCell = null,
        Func<string, string, int, bool> goldenMismatchLookup = null,
        Func<string, string, int, (double Expected, double Computed)?> goldenMismatchValuesLookup = null,
        string kvmTemplateSectionHeading = null)
    {
        _sheetId = sheetId;
        _definition = definition;
        _names = names;
        _plan = plan;
        _years = years;
        _isPreYearVisible = isPreYearVisible;
        _headingStyle = headingStyle;
        _aggregatePresentation = aggregatePresentation;
        // A null sheet type becomes empty, so it matches none of the sheet-type names compared
        // below.
        _presentationSheetTypeId = presentationSheetTypeId ?? "";
        // Falls back to the plan's first year when no row-specific base year is given.
        _inputBaseYear = inputBaseYear ?? plan.Settings.FirstYear;
        _rateCurveTypeLabels = rateCurveTypeLabels;
        _aoBulkRateCurveTypeId = aoBulkRateCurveTypeId;
        _aoSectionBulkTargetRowIds = aoSectionBulkTargetRowIds;
        _dualFaceSectionId = dualFaceSectionId;
        _vagnDualFaceHeadingChrome = vagnDualFaceHeadingChrome;
        _vagnSectionYearColumnHints = vagnSectionYearColumnHints;
        _kvmTemplateSectionHeading = kvmTemplateSectionHeading;
        _getBeraknaVidVarjeForandring = getBeraknaVidVarjeForandring;
        _getIsModelDirty = getIsModelDirty;
        _getPendingManualUserFormulaCell = getPendingManualUserFormulaCell;
        _goldenMismatchLookup = goldenMismatchLookup;
        _goldenMismatchValuesLookup = goldenMismatchValuesLookup;
    }

    public bool IsEgenRapportHeadingRow { get; set; }

    public bool IsEgenRapportInputRow { get; set; }

    public bool IsEgenRapportFormattableRow { get; set; }

    /// <summary>
    /// The three Egen rapport font flags share one pattern: setting an equal value is a no-op, and
    /// any change raises every dependent font property.
    /// </summary>
    public bool EgenRapportFontBold
    {
        get => _egenRapportFontBold;
        set
        {
            if (_egenRapportFontBold == value)
                return;

            _egenRapportFontBold = value;
            RaiseEgenRapportFontPropertiesChanged();
        }
    }

    public bool EgenRapportFontItalic
    {
        get => _egenRapportFontItalic;
        set
        {
            if (_egenRapportFontItalic == value)
                return;

            _egenRapportFontItalic = value;
            RaiseEgenRapportFontPropertiesChanged();
        }
    }

    public bool EgenRapportFontLarge
    {
        get => _egenRapportFontLarge;
        set
        {
            if (_egenRapportFontLarge == value)
                return;

            _egenRapportFontLarge = value;
            RaiseEgenRapportFontPropertiesChanged();
        }
    }

    /// <summary>
    /// All five properties are raised for any single flag: both sizes depend on Large, both weights
    /// on Bold and the style on Italic, so one shared method keeps every binding current.
    /// </summary>
    private void RaiseEgenRapportFontPropertiesChanged()
    {
        OnPropertyChanged(nameof(RowFontWeight));
        OnPropertyChanged(nameof(CellFontWeight));
        OnPropertyChanged(nameof(RowFontStyle));
        OnPropertyChanged(nameof(LabelFontSize));
        OnPropertyChanged(nameof(CellFontSize));
    }

    /// <summary>Vagn-rubriker med tvåfaceläge: HYRESINTÄKTER / FASTIGHETSKOSTNADER.</summary>
    public static bool VagnHeadingSupportsDualFaceChrome(string sectionHeading)
    {
        if (string.IsNullOrWhiteSpace(sectionHeading))
            return false;

        // The comparison is trimmed and ordinal, so surrounding whitespace is ignored but case and
        // exact wording must match; a lower-case heading would not get dual-face chrome.
        var heading = sectionHeading.Trim();
        return string.Equals(heading, "HYRESINTÄKTER", StringComparison.Ordinal)
               || string.Equals(heading, "FASTIGHETSKOSTNADER", StringComparison.Ordinal);
    }

    /// <summary>Vagn-rubriker som visar årskolumnstips; även YTOR OCH LÄGENHETER.</summary>
    public static bool VagnSectionHeadingSupportsYearColumnHints(string sectionHeading)
    {
        // Every dual-face heading also gets year-column hints; YTOR OCH LÄGENHETER gets hints
        // without the dual-face pen.
        if (VagnHeadingSupportsDualFaceChrome(sectionHeading))
            return true;
        if (string.IsNullOrWhiteSpace(sectionHeading))
            return false;

        return string.Equals(sectionHeading.Trim(), "YTOR OCH LÄGENHETER", StringComparison.Ordinal);
    }

    /// <summary>
    /// Dualtface-sektion (t.ex. HYRESINTÄKTER / FASTIGHETSKOSTNADER); null för rader utanför sektionen.
    /// </summary>
    public string DualFaceSectionId => _dualFaceSectionId;

    /// <summary>Vagn: pennknapp + &quot;Mall: …&quot; på sektionsrubriker med tvåfaceläge.</summary>
    public bool ShowKvmTemplateSectionMenu =>
        IsHeading
        && !IsSpacer
        && VagnHeadingSupportsDualFaceChrome(_definition.Label)
        && string.Equals(_presentationSheetTypeId, "vagn", StringComparison.Ordinal);

    /// <summary>
    /// Returns null unless the heading qualifies for the template menu; the trimmed label is the
    /// key used for template bindings.
    /// </summary>
    public string KvmTemplateSectionHeading
    {
        get
        {
            if (!ShowKvmTemplateSectionMenu)
                return null;
            return _definition.Label?.Trim();
        }
    }

    /// <summary>
    /// True only when the template menu shows and the section is linked; it depends on
    /// _kvmTemplateSectionHeading, which for the heading row may differ from its own label.
    /// </summary>
    public bool ShowKvmTemplateLinkIndicator =>
        ShowKvmTemplateSectionMenu && IsBaseYearLinkedToKvmTemplate();

    /// <summary>
    /// Resolves the bound template's label through the section binding; each missing step (no
    /// indicator, empty section, no binding, unknown template) yields an empty string rather than
    /// null.
    /// </summary>
    public string KvmTemplateLinkMallLabel
    {
        get
        {
            if (!ShowKvmTemplateLinkIndicator)
                return "";
            var section = _definition.Label?.Trim();
            if (string.IsNullOrEmpty(section))
                return "";
            var tid = _plan.KvmTemplates.GetBoundTemplateId(_sheetId, section);
            if (tid == null)
                return "";
            return _plan.KvmTemplates.FindTemplate(tid)?.Label ?? "";
        }
    }
    public string RowId => _definition.Id;
    public string SheetId => _sheetId;

    /// <summary>Ark av typen allmänna objektparametrar — ReadOnly-status syns i redigeringscellen.</summary>
    public bool IsAoSheet => string.Equals(_presentationSheetTypeId, "ao", StringComparison.Ordinal);

    /// <summary>
    /// Label resolution order: spacers return their raw label; procentkurvor editor input rows use
    /// the curve store's label so edits there show immediately; a blank definition label falls back
    /// to the name registry; Egen rapport headings are upper-cased.
    /// </summary>
    public virtual string Label
    {
        get
        {
            if (IsSpacer)
                return _definition.Label ?? "";
            if (string.Equals(
                    _presentationSheetTypeId,
                    "procentkurvor_editor",
                    StringComparison.Ordinal)
                && _definition.Type == "input"
                && !IsHeading)
            {
                // Linear search of curve rows on every get; if no curve row has this id,
                // resolution continues with the definition label.
                var curveRow = _plan.RateCurves.Rows.FirstOrDefault(x => x.Id == _definition.Id);
                if (curveRow != null)
                    return curveRow.Label;
            }

            if (string.IsNullOrWhiteSpace(_definition.Label))
                return _names.GetRowLabel(_definition.Id);

            return IsEgenRapportHeadingRow ? _definition.Label.ToUpperInvariant() : _definition.Label;
        }
    }

    /// <summary>Egen rapport: växla radens visning mellan procent och belopp.</summary>
    internal void SetEgenRapportIndataDisplayLive(bool isPercent)
    {
        // Maps the flag onto the definition's Display value: "percent" for percent, null for
        // amount.
        var display = isPercent ? "percent" : null;
        // Null and empty both mean amount, so switching to amount on a row whose Display is empty
        // does nothing. Otherwise it writes Display on the definition object itself, then
        // refreshes per-year text and every binding, since each formatted cell and SummaDisplay
        // depend on it.
        if (string.Equals(_definition.Display, display, StringComparison.OrdinalIgnoreCase)
            || (string.IsNullOrEmpty(_definition.Display) && string.IsNullOrEmpty(display)))
            return;

        _definition.Display = display;
        RefreshAllYears();
        InvalidateAllBindings();
    }

    /// <summary>
    /// Live rubrik i Egen rapport — enbart överskrivning (ingen sparad content). Kontextmeny Ändra rad «...».
    /// </summary>
    internal void SetEgenRapportLabelLive(string label)
    {
        // Writes the label onto the definition object itself; only Label is raised, because the
        // other label-derived values are read on demand.
        if (_definition.Label == label)
            return;

        _definition.Label = label;
        OnPropertyChanged(nameof(Label));
    }

    public bool IsProcentkurvorCurveNameEditable =>
        string.Equals(_presentationSheetTypeId, "procentkurvor_editor", StringComparison.Ordinal)
        && _definition.Type == "input"
        && !IsSpacer
        && !IsHeading;

    /// <summary>Kolumn B: statisk etikett utom för redigerbart kurvnamn eller hyperlänk i Overblicken.</summary>
    public Visibility LabelReadOnlyVisibility =>
        IsProcentkurvorCurveNameEditable || OverblickVagnHyperlinkVisibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;

    public Visibility ProcentkurvorNameEditorVisibility =>
        IsProcentkurvorCurveNameEditable ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Overblicken: visa som hyperlänk (endast när klickbar överriden av underliggande VM).</summary>
    public virtual Visibility OverblickVagnHyperlinkVisibility => Visibility.Collapsed;

    /// <summary>
    /// Empty hook; a derived view model that shows the hyperlink overrides it together with
    /// OverblickVagnHyperlinkVisibility.
    /// </summary>
    public virtual void OnOverblickVagnHyperlinkClicked()
    {
    }

    /// <summary>Procentkurvor: sektionsrubriken kan interaktivt lägga till en ny kurvrad.</summary>
    public string? ProcentkurvorSectionTypeId
    {
        get
        {
            // Only procentkurvor section headings whose row id carries the section prefix qualify;
            // every other row returns null, which also hides the add button.
            if (!IsHeading
                || !string.Equals(_presentationSheetTypeId, "procentkurvor_editor", StringComparison.Ordinal)
                || !RowId.StartsWith("__procentkurvor_section_", StringComparison.Ordinal))
                return null;
            // The section type is the row id with the prefix removed; for example, a suffix of
            // "abc" after the prefix yields "abc".
            return RowId["__procentkurvor_section_".Length..];
        }
    }

    public bool ShowProcentkurvorAddInLabelColumn => ProcentkurvorSectionTypeId != null;

    /// <summary>Poster i Procentkurvor: tredje knappen i etikettcellen — ta bort kurvrad.</summary>
    public bool ShowProcentkurvorRemoveInLabelColumn => IsProcentkurvorCurveNameEditable;

    /// <summary>
    /// Raises a change for all properties at once, so WPF re-reads every binding of the row.
    /// </summary>
    public void InvalidateAllBindings() => OnAllPropertiesChanged();

    /// <summary>
    /// "Item[]" is the conventional WPF name for a change to every indexer value, so all year and
    /// template columns re-read their text.
    /// </summary>
    public void NotifyKvmTemplateChanged() => OnPropertyChanged("Item[]");

    /// <summary>
    /// The getter prefers the curve store label and falls back to the definition label, then to an
    /// empty string. The setter writes only to the curve store, turns null into an empty string,
    /// and skips unchanged values. Label and AoRateCurveLinkText are raised as well, because both
    /// read curve labels.
    /// </summary>
    public string ProcentkurvorRowLabel
    {
        get
        {
            if (!IsProcentkurvorCurveNameEditable)
                return "";
            var curveRow = _plan.RateCurves.Rows.FirstOrDefault(x => x.Id == _definition.Id);
            return curveRow?.Label ?? _definition.Label ?? "";
        }
        set
        {
            if (!IsProcentkurvorCurveNameEditable)
                return;

            var curveRow = _plan.RateCurves.Rows.FirstOrDefault(x => x.Id == _definition.Id);
            if (curveRow == null)
                return;

            var normalized = value ?? "";
            if (curveRow.Label == normalized)
                return;

            curveRow.Label = normalized;
            OnPropertyChanged(nameof(ProcentkurvorRowLabel));
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(AoRateCurveLinkText));
        }
    }

    /// <summary>
    /// Row type strings drive almost every rule below: spacer, heading, input, input_formula and
    /// system_formula are the values tested.
    /// </summary>
    public string RowType => _definition.Type;
    public bool IsSpacer => _definition.Type == "spacer";
    public bool IsHeading => _definition.Type == "heading";

    /// <summary>
    /// Radnamn/styling som subtotal (t.ex. "summa_*" från mall, under andra makrorubriker).
    /// </summary>
    public bool IsSubtotalRow =>
        !IsHeading && !IsSpacer && _definition.Type == "system_formula" &&
        _definition.Id.StartsWith("summa_", StringComparison.Ordinal);

    /// <summary>Golden A02: driftnetto, bruttoresultat, etc.</summary>
    public bool IsKeyResultRow =>
        !IsHeading && !IsSpacer && KeyResultRowIds.Contains(_definition.Id);

    /// <summary>Fet + 4pt: summa_tillgangar, summa_skulder_och_ek, arets_kassaflode (alla flikar).</summary>
    public bool IsHighlightPlusFourRow =>
        !IsHeading && !IsSpacer && HighlightPlusFourRowIds.Contains(_definition.Id);

    /// <summary>Fet + 1pt: Kassaflöde löpande verksamhet.</summary>
    public bool IsHighlightSecondaryRow =>
        !IsHeading && !IsSpacer && HighlightSecondaryRowIds.Contains(_definition.Id);

    /// <summary>Overblick: summarad som summan av alla år.</summary>
    public bool ShowSummaInOverblick =>
        !IsHeading && !IsSpacer &&
        string.Equals(_presentationSheetTypeId, "overblick", StringComparison.OrdinalIgnoreCase) &&
        OverblickSummaRowIds.Contains(_definition.Id);

    /// <summary>
    /// Sums the computed results over the visible years. Any year with an error blanks the whole
    /// sum, and a zero sum is also blank. For example, results 10, 20 and -5 give 25, formatted as
    /// an amount unless the row's Display is percent.
    /// </summary>
    public string SummaDisplay
    {
        get
        {
            if (!ShowSummaInOverblick)
                return "";

            double sum = 0;
            var anyError = false;
            foreach (var year in _years)
            {
                var value = _plan.Results.Get(_sheetId, _definition.Id, year);
                if (value.HasError)
                {
                    anyError = true;
                    break;
                }
                sum += value.Value;
            }

            if (anyError)
                return "";
            if (sum == 0)
                return "";
            return IsPercentResultDisplay()
                ? SwedishCellNumberFormat.Percent(sum)
                : SwedishCellNumberFormat.Amount(sum);
        }
    }

    /// <summary>
    /// Only the summa column uses this; headings are grey and all other rows white, regardless of
    /// input state.
    /// </summary>
    public Brush SummaCellBackground =>
        IsHeading ? HeadingGrayBrush : Brushes.White;

    /// <summary>Balansrakning: blåmarkerad kolumn B för vissa IB-rader.</summary>
    public bool IsBalanceSheetBlueOutlineRow =>
        !_aggregatePresentation
        && string.Equals(_presentationSheetTypeId, "balansrakning", StringComparison.Ordinal)
        && BalanceSheetBlueOutlineRowIds.Contains(_definition.Id);

    /// <summary>
    /// Balansrakning: kolumn B (engångsvärde IB) inmatning grön som övriga inmatningsceller.
    /// </summary>
    public bool IsIbColumnEditable =>
        _isPreYearVisible && !_aggregatePresentation && !IsHeading && !IsSpacer &&
        _presentationSheetTypeId == "balansrakning" && (_definition.Type == "input" ||
                                                        _definition.Type == "input_formula");

    /// <summary>
    /// Combines both highlight kinds for weight checks; size still distinguishes plus-four from
    /// secondary rows.
    /// </summary>
    public bool IsHighlightTotalRow => IsHighlightPlusFourRow || IsHighlightSecondaryRow;

    /// <summary>
    /// Row-level gate only; whether a specific year accepts input is decided by IsFillTargetYear
    /// and IsCellEditable, which both start from this.
    /// </summary>
    public bool IsEditable =>
        !_aggregatePresentation && !IsSpacer && !IsHeading &&
        (_definition.Type == "input" || _definition.Type == "input_formula");

    /// <summary>
    /// Rader med i_och_bygg_v1_2.yaml (<c>subsequentInput</c> / <c>rateCurveType</c>);
    /// exkluderar Balansrakning inuti <c>input_formula</c>-celler.
    /// </summary>
    public bool IsDualFaceCapable =>
        !_aggregatePresentation
        && _definition.Type == "input_formula"
        && _presentationSheetTypeId != "balansrakning"
        && _definition.SubsequentInput
        && (!string.Equals(_presentationSheetTypeId, "ao", StringComparison.Ordinal)
            || !string.IsNullOrEmpty(_definition.RateCurveType));

    /// <summary>True om användaren slagit av dualface för ÅR-blocket i I/B- eller Vagnderingsarket.</summary>
    public bool IsPlainInputMode =>
        IsDualFaceCapable
        && ((string.Equals(_presentationSheetTypeId, "ao", StringComparison.Ordinal)
             && _plan.IsAoRowPlainInput(_sheetId, _definition.Id))
            || (string.Equals(_presentationSheetTypeId, "vagn", StringComparison.Ordinal)
                && _plan.IsVagnRowPlainInput(_sheetId, _definition.Id)));

    /// <summary>
    /// Visar per-radens toggle-UI: formel i År mode / direktinmatat värde i Ib mode.
    /// Styrs av root IsInputMode; faller tillbaka till Ib vid pennknapp.
    /// </summary>
    public bool IsDualFace => IsDualFaceCapable
                              && !IsPlainInputMode
                              && !string.Equals(_presentationSheetTypeId, "ao", StringComparison.Ordinal);

    /// <summary>Första inmatningsår (basår) för raden.</summary>
    public int InputBaseYear => _inputBaseYear;

    /// <summary>
    /// The label names the unit currently entered: Tkr in plain input mode, otherwise %.
    /// </summary>
    public string PlainInputToggleLabel => IsPlainInputMode ? "Tkr" : "%";

    /// <summary>
    /// The toggle appears on every dual-face-capable data row, including ao rows, which are never
    /// IsDualFace.
    /// </summary>
    public Visibility PlainInputToggleVisibility =>
        IsDualFaceCapable && !IsHeading && !IsSpacer
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// The ao sheet describes its non-plain mode as a base year in tkr plus percent uplift; other
    /// sheets describe it as kr/m² plus percent.
    /// </summary>
    public string PlainInputToggleTooltip
    {
        get
        {
            if (!string.Equals(_presentationSheetTypeId, "ao", StringComparison.Ordinal))
                return IsPlainInputMode
                    ? "Mata in belopp i tkr. Klicka för att istället mata in kr/m² och %."
                    : "Mata in kr/m² och %. Klicka för att istället mata in belopp i tkr.";

            return IsPlainInputMode
                ? "Mata in belopp i tkr. Klicka för att istället mata in basår i tkr och uppräkning i %."
                : "Mata in basår i tkr och uppräkning i %. Klicka för att istället mata in belopp i tkr.";
        }
    }

    /// <summary>
    /// IsPlainInputMode is read from the plan on each get and not observed, so callers must call
    /// this after changing a row's plain-input flag in the plan. It raises every property whose
    /// value depends on that flag and then refreshes all year cells.
    /// </summary>
    public void NotifyPlainInputModeChanged()
    {
        OnPropertyChanged(nameof(IsPlainInputMode));
        OnPropertyChanged(nameof(IsDualFace));
        OnPropertyChanged(nameof(IsEditable));
        OnPropertyChanged(nameof(RowBackground));
        OnPropertyChanged(nameof(ToggleCellBackground));
        OnPropertyChanged(nameof(ToggleColumnVisibility));
        OnPropertyChanged(nameof(PlainInputToggleLabel));
        OnPropertyChanged(nameof(PlainInputToggleVisibility));
        OnPropertyChanged(nameof(PlainInputToggleTooltip));
        OnPropertyChanged(nameof(ShowRateCurvePicker));
        OnPropertyChanged(nameof(RateCurveTypeId));
        OnPropertyChanged(nameof(AoRateCurveLinkButtonVisibility));
        OnPropertyChanged(nameof(AoRateCurveLinkText));
        OnPropertyChanged(nameof(SelectedRateCurveRowId));
        RefreshAllYears();
    }

    /// <summary>
    /// Vagnsreburig: huvudsektion från <c>kvmTemplateMacroSections</c> i <c>i_och_bygg_v1_2.yaml</c>
    /// (användardefinierat engårshuvud). Visar penna + lås i varderingskolumnen.
    /// </summary>
    public bool ShowVagnDualFacePenOnSectionHeading =>
        string.Equals(_presentationSheetTypeId, "vagn", StringComparison.Ordinal)
        && IsHeading
        && !IsSpacer
        && _vagnDualFaceHeadingChrome;

    /// <summary>
    /// The toggle column shows only on Vagn section headings that carry dual-face chrome; dual-face
    /// data rows do not show it.
    /// </summary>
    public Visibility ToggleColumnVisibility =>
        ShowVagnDualFacePenOnSectionHeading ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// I/B: dropdown när raden finns i <c>i_och_bygg_v1_2.yaml</c> (<c>aoRateCurves</c>).
    /// Vagn: motsvarande för poster i vagnderingssektionerna i samma fil (inte projektrapport).
    /// </summary>
    public bool ShowRateCurvePicker
    {
        // The curve picker appears only on non-aggregate ao or Vagn sheets, for input_formula rows
        // with a curve type, and disappears in plain input mode, where amounts are typed directly.
        get
        {
            if (_aggregatePresentation)
                return false;
            if (!string.Equals(_presentationSheetTypeId, "ao",
                    StringComparison.Ordinal)
                && !string.Equals(_presentationSheetTypeId, "vagn",
                    StringComparison.Ordinal))
                return false;
            if (_definition.Type != "input_formula")
                return false;
            if (string.IsNullOrEmpty(_definition.RateCurveType))
                return false;

            return !IsPlainInputMode;
        }
    }

    /// <summary>
    /// Null whenever the picker is hidden, so a bound picker receives no curve type to filter by.
    /// </summary>
    public string RateCurveTypeId =>
        ShowRateCurvePicker ? _definition.RateCurveType : null;

    /// <summary>
    /// Rubrik med masspolicie (<c>Ändra alla kolumner i avsnitt</c>) när YAML har ett mönsterkurva
    /// eller boolean-kontrollrad och minst en rad inom sektionen har rad-kurva av rätt typ.
    /// </summary>
    public bool ShowAoRateCurveBulkButton =>
        IsHeading
        && (string.Equals(_presentationSheetTypeId, "ao", StringComparison.Ordinal)
            || string.Equals(_presentationSheetTypeId, "vagn", StringComparison.Ordinal))
        && !string.IsNullOrEmpty(_aoBulkRateCurveTypeId)
        && _aoSectionBulkTargetRowIds is { Count: > 0 };

    /// <summary>
    /// The bulk button needs a heading on an ao or Vagn sheet, a configured curve type, and at
    /// least one target row.
    /// </summary>
    public Visibility AoRateCurveBulkButtonVisibility =>
        ShowAoRateCurveBulkButton ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Kurvlänk-knappen visas för rader med kurvval, men inte när arkets vakanskurva visas.
    /// </summary>
    public Visibility AoRateCurveLinkButtonVisibility =>
        VacancyCurveLinkVisibility == Visibility.Visible
            ? Visibility.Collapsed
            : ShowRateCurvePicker ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Vagnderingsarket: visas även för huvudaggregatet (sheetType=vagn) så att knappen inte döljs av taget.
    /// </summary>
    internal void SetSheetVacancyCurveName(string name)
    {
        // Unchanged names are ignored. A change raises the link text, its visibility, and the
        // curve link button, which hides while the vacancy link is shown. Nothing is raised for
        // IsVacancyDriven or the year cells, so callers must refresh those separately.
        if (string.Equals(_sheetVacancyCurveName, name, StringComparison.Ordinal))
            return;
        _sheetVacancyCurveName = name;
        OnPropertyChanged(nameof(VacancyCurveLinkText));
        OnPropertyChanged(nameof(VacancyCurveLinkVisibility));
        OnPropertyChanged(nameof(AoRateCurveLinkButtonVisibility));
    }

    /// <summary>
    /// Empty when no vacancy curve is set, matching the Collapsed visibility below.
    /// </summary>
    public string VacancyCurveLinkText => _sheetVacancyCurveName ?? "";

    public Visibility VacancyCurveLinkVisibility =>
        string.IsNullOrEmpty(_sheetVacancyCurveName) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Raden är hyresbortfall bostad med lakunkurva pushad från setupen.
    /// Per-cell `IsCellEditable(year)` skyddar.
    /// </summary>
    public bool IsVacancyDriven =>
        !string.IsNullOrEmpty(_sheetVacancyCurveName)
        && string.Equals(_definition.Id, "hyresbortfall_bostader", StringComparison.Ordinal);

    public string AoBulkRateCurveTypeId => _aoBulkRateCurveTypeId;

    public IReadOnlyList<string> AoSectionBulkTargetRowIds => _aoSectionBulkTargetRowIds;

    /// <summary>Tooltip för pennknappen i kolumn B på sektionsrubriken.</summary>
    public string AoRateCurveBulkTooltip
    {
        // Uses the display label for the bulk curve type when one is configured and non-empty, and
        // otherwise the raw type id.
        get
        {
            if (!ShowAoRateCurveBulkButton || string.IsNullOrEmpty(_aoBulkRateCurveTypeId))
                return null;

            var type = _aoBulkRateCurveTypeId;
            // The label map may be null or lack the type; both cases fall through to the raw id.
            var label = _rateCurveTypeLabels != null
                        && _rateCurveTypeLabels.TryGetValue(_aoBulkRateCurveTypeId, out var t)
                        && !string.IsNullOrEmpty(t)
                ? t
                : type;
            return "Byt " + label + "-kurva på alla underliggande rader";
        }
    }

    /// <summary>
    /// Resolves the bound curve through the sheet-and-row binding key. A missing binding, an
    /// explicit no-curve binding, or a binding to a curve of a different type all read as "Ingen
    /// vald kurva".
    /// </summary>
    public string AoRateCurveLinkText
    {
        get
        {
            if (!ShowRateCurvePicker || string.IsNullOrEmpty(_definition.RateCurveType))
                return "";

            // Binding keys combine sheet and row, so the same row id on two sheets has separate
            // curve bindings.
            var bindKey = RateCurveStore.BindingKey(_sheetId, _definition.Id);
            if (!_plan.RateCurves.RowBindings.TryGetValue(bindKey, out var bound))
                return "Ingen vald kurva";

            if (bound == RateCurveStore.NoCurveBindingId)
                return "Ingen vald kurva";

            var row = _plan.RateCurves.Rows.FirstOrDefault(r =>
                r.Id == bound && r.TypeId == _definition.RateCurveType);
            if (row == null)
                return "Ingen vald kurva";

            // Dual-face rows and the ao sheet show the bare curve label; other rows get the "Vald
            // kurva: " prefix.
            if (IsDualFace
                || string.Equals(_presentationSheetTypeId, "ao", StringComparison.OrdinalIgnoreCase))
                return row.Label;

            return "Vald kurva: " + row.Label;
        }
    }

    /// <summary>
    /// True när inmatningen i en redigerbar cell ska tolkas med flexibel decimaltolkning.
    /// </summary>
    public bool UsesFlexibleDecimalParsingForCommit(int year, string value)
    {
        // Read-only cells and text that parses as a user formula are never parsed as flexible
        // decimals.
        if (!IsCellEditable(year))
            return false;

        if (UserCellFormula.TryGetExpression(value, out _))
            return false;

        // Input rows always qualify; of the other row types, only procentkurvor editor rows with
        // percent display do.
        var isEditableKind = _definition.Type == "input" || _definition.Type == "input_formula";
        if (isEditableKind)
            return true;

        return string.Equals(
                   _presentationSheetTypeId,
                   "procentkurvor_editor",
                   StringComparison.Ordinal)
               && IsPercentResultDisplay();
    }

    /// <summary>
    /// Returns an empty string rather than null when nothing valid is bound, so a bound picker
    /// shows no selection. A binding to a curve of another type counts as no selection.
    /// </summary>
    public string SelectedRateCurveRowId
    {
        get
        {
            if (!ShowRateCurvePicker || string.IsNullOrEmpty(_definition.RateCurveType))
                return "";

            var bindKey = RateCurveStore.BindingKey(_sheetId, _definition.Id);
            if (!_plan.RateCurves.RowBindings.TryGetValue(bindKey, out var bound))
                return "";

            if (bound == RateCurveStore.NoCurveBindingId)
                return "";

            // The bound id must name an existing curve of this row's type; stale or mismatched
            // bindings are reported as empty.
            var valid = _plan.RateCurves.Rows.Any(r =>
                r.Id == bound && r.TypeId == _definition.RateCurveType);
            if (!valid)
                return "";

            return bound;
        }
    }

    /// <summary>
    /// Writes the chosen curve into the plan's row bindings and then refreshes the picker, the link
    /// text and all year cells, because curve values feed the computed results shown.
    /// </summary>
    public void ApplyRateCurveSelection(string curveRowId)
    {
        if (!ShowRateCurvePicker || string.IsNullOrEmpty(_definition.RateCurveType))
            return;

        var bindKey = RateCurveStore.BindingKey(_sheetId, _definition.Id);
        // The type's default curve id, if any; selecting it is stored explicitly as a binding
        // rather than by removing the key.
        var defaultId = _plan.RateCurves.TryGetDefaultRowIdForType(_definition.RateCurveType);

        // The no-curve and default choices are always written and always notify. Any other id
        // returns early without notifying when it is already bound.
        if (curveRowId == RateCurveStore.NoCurveBindingId)
        {
            _plan.RateCurves.RowBindings[bindKey] = RateCurveStore.NoCurveBindingId;
        }
        else if (defaultId != null && curveRowId == defaultId)
        {
            _plan.RateCurves.RowBindings[bindKey] = defaultId;
        }
        else
        {
            if (_plan.RateCurves.RowBindings.TryGetValue(bindKey, out var existing)
                && existing == curveRowId)
                return;

            _plan.RateCurves.RowBindings[bindKey] = curveRowId;
        }

        OnPropertyChanged(nameof(SelectedRateCurveRowId));
        OnPropertyChanged(nameof(AoRateCurveLinkText));
        RefreshAllYears();
    }

    /// <summary>
    /// Per-row mode that only matters for dual-face rows; ToggleMode flips it only for them, but
    /// the setter itself accepts any row.
    /// </summary>
    public bool IsInputMode
    {
        get => _isInputMode;
        set
        {
            if (SetProperty(ref _isInputMode, value))
            {
                OnPropertyChanged(nameof(ToggleCellBackground));
                OnPropertyChanged(nameof(ToggleLabel));
                OnPropertyChanged(nameof(RowBackground));
                OnPropertyChanged(nameof(PreYearDisplay));
                // Year-column display string getters consult IsInputMode
                // (dual-face Ib vs År). Bindings are raw; refresh explicitly.
                RefreshAllYears();
            }
        }
    }

    /// <summary>"Fyll höger"-knappen är aktiv. Styres från SheetVm.</summary>
    public bool ShowFillRightButton
    {
        // Set by the sheet view model; the visibility property is raised alongside it because it
        // is computed from the same field.
        get => _showFillRightButton;
        set
        {
            if (SetProperty(ref _showFillRightButton, value))
                OnPropertyChanged(nameof(FillRightButtonVisibility));
        }
    }

    public Visibility FillRightButtonVisibility =>
        _showFillRightButton ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Transparent unless the row is dual-face or a Vagn heading with the pen; otherwise the fill
    /// differs between input mode and result mode.
    /// </summary>
    public Brush ToggleCellBackground
    {
        get
        {
            if (!IsDualFace && !ShowVagnDualFacePenOnSectionHeading)
                return Brushes.Transparent;
            return IsInputMode
                ? new SolidColorBrush(Color.FromRgb(200, 230, 201))
                : InputCellGreen;
        }
    }

    /// <summary>
    /// Always empty; the toggle shows no text.
    /// </summary>
    public string ToggleLabel => "";

    /// <summary>
    /// Projektrapport rows are white before any type rule applies, and Egen rapport headings are
    /// grey. Green marks input rows outside aggregates and the balance sheet, and input_formula
    /// rows only in plain input mode or in input mode while dual-face.
    /// </summary>
    public Brush RowBackground
    {
        get
        {
            if (IsProjektrapportRowHeader || IsProjektrapportVagnRow)
                return Brushes.White;
            if (IsEgenRapportHeadingRow)
                return HeadingGrayBrush;
            return _definition.Type switch
            {
                "spacer" => Brushes.Transparent,
                "heading" => HeadingGrayBrush,
                "input" when !_aggregatePresentation && _presentationSheetTypeId != "balansrakning" => InputCellGreen,
                "input_formula" when !_aggregatePresentation && _presentationSheetTypeId != "balansrakning" &&
                                     (IsPlainInputMode || (IsInputMode && IsDualFace)) => InputCellGreen,
                _ => Brushes.White
            };
        }
    }

    /// <summary>
    /// Left padding grows by 16 per indent level; for example, level 2 gives 8 + 2 × 16 = 40.
    /// </summary>
    public Thickness LabelPadding =>
        new(8 + LabelIndentLevel * 16, 2, 4, 2);

    // --- Cell background / foreground ---

    /// <summary>
    /// Cell vars formelresultat avviker från golden.
    /// Endast formel- och systemformelceller — inmatning markeras inte.
    /// </summary>
    public bool IsGoldenFormulaMismatchForHighlight(int year)
    {
        // Both conditions must hold: the lookup reports a mismatch and the cell is a formula cell
        // for that year, so user inputs are never marked.
        return _goldenMismatchLookup?.Invoke(_sheetId, _definition.Id, year) == true
               && IsFormulaCellForGoldenYear(year);
    }

    /// <summary>
    /// Verktygstips för formel–golden-markering i prognosarket.
    /// </summary>
    public string GetGoldenMismatchTooltip(int year)
    {
        // Null when the cell is not highlighted or no value pair is available, so hover text falls
        // back to the cell comment.
        if (!IsGoldenFormulaMismatchForHighlight(year))
            return null;
        var pair = _goldenMismatchValuesLookup?.Invoke(_sheetId, _definition.Id, year);
        if (pair == null)
            return null;
        return GoldenMismatchTooltipFormat.Format(pair.Value.Expected, pair.Value.Computed);
    }

    /// <summary>Triggerar DataGrid-rebind när kommentar sätts/rensas av VM.</summary>
    public int CommentNotifyVersion { get; private set; }

    /// <summary>
    /// Comments live in the plan under the same sheet, row and year key as the cells.
    /// </summary>
    public string GetCellComment(int year)
    {
        return _plan.CellComments.Get(_sheetId, _definition.Id, year);
    }

    public bool HasCellComment(int year)
    {
        return _plan.CellComments.Has(_sheetId, _definition.Id, year);
    }

    public string GetCellHoverTooltip(int year)
    {
        // A golden mismatch tooltip takes precedence over a user comment on the same cell.
        return GetGoldenMismatchTooltip(year) ?? GetCellComment(year);
    }

    public void NotifyCommentChanged()
    {
        // Raised as an ever-increasing counter, so bindings see a new value on every change, even
        // when a comment is set and then cleared back to the same state.
        CommentNotifyVersion++;
        OnPropertyChanged(nameof(CommentNotifyVersion));
    }

    /// <summary>Golden-jämförelse slutfördes efter öppnande av ark.</summary>
    public void NotifyGoldenHighlightChanged()
    {
        // Golden state only affects per-year brushes and tooltips, so refreshing the year cells is
        // enough.
        RefreshAllYears();
    }

    /// <summary>
    /// Same precedence as the year cells, applied to the year before the first plan year: golden
    /// mismatch, then balance total mismatch, then green only for editable balance sheet rows. The
    /// computed-by-provider check is not applied to this column.
    /// </summary>
    public Brush CellBackgroundForIbColumn()
    {
        if (IsSpacer)
            return Brushes.Transparent;
        if (IsHeading)
            return HeadingGrayBrush;
        if (_goldenMismatchLookup != null
            && _goldenMismatchLookup(_sheetId, _definition.Id, PrePlanYear)
            && IsFormulaCellForGoldenYear(PrePlanYear))
        {
            return GoldenMismatchBrush;
        }

        if (IsBalanceSheetTotalMismatchForYear(PrePlanYear))
            return BalanceSheetMismatchBrush;

        if (_presentationSheetTypeId == "balansrakning")
        {
            if (!IsIbColumnEditable)
                return Brushes.White;

            return InputCellGreen;
        }

        return Brushes.White;
    }

    /// <summary>
    /// Background precedence, from first to last: spacer, heading, golden mismatch, balance total
    /// mismatch, provider-computed cell, balance sheet rules, blank years before the base year,
    /// curve-driven ao/Vagn rows, base-year-only inputs, editable input_formula cells, and finally
    /// the row background.
    /// </summary>
    public Brush CellBackgroundForYear(int year)
    {
        if (IsSpacer)
            return Brushes.Transparent;
        if (IsHeading)
            return HeadingGrayBrush;
        if (_goldenMismatchLookup != null
            && _goldenMismatchLookup(_sheetId, _definition.Id, year)
            && IsFormulaCellForGoldenYear(year))
        {
            return GoldenMismatchBrush;
        }

        if (IsBalanceSheetTotalMismatchForYear(year))
            return BalanceSheetMismatchBrush;

        // Cells computed by a provider are marked even when the row type would otherwise be an
        // input.
        if (_plan.ComputedRows.IsOwned(_sheetId, _definition.Id, year))
            return ComputedByProviderBrush;

        if (_presentationSheetTypeId == "balansrakning")
        {
            if (_definition.Type == "input" && IsCellEditable(year))
                return InputCellGreen;

            return Brushes.White;
        }

        // Dual-face and plain-input rows are white before the base year, matching the blank text
        // GetYearDisplay returns there.
        if (IsDualFace || IsPlainInputMode)
        {
            if (year < _inputBaseYear)
                return Brushes.White;
        }

        // Vagn-arket: inmatningsrader före basåret visas vita (ej redigerbara).
        if (string.Equals(_presentationSheetTypeId, "vagn", StringComparison.Ordinal)
            && _definition.Type == "input" && year < _inputBaseYear)
        {
            return Brushes.White;
        }

        // Curve-bound rows: in dual-face result mode every year is white; otherwise editable years
        // are green and curve-driven years light grey. In Vagn input mode, for example, the base
        // year is green and later years grey, because SubsequentInputEffective is false for these
        // rows.
        if ((string.Equals(_presentationSheetTypeId, "ao", StringComparison.Ordinal)
             || string.Equals(_presentationSheetTypeId, "vagn", StringComparison.Ordinal))
            && _definition.Type == "input_formula"
            && !string.IsNullOrEmpty(_definition.RateCurveType))
        {
            if (IsDualFace && !IsInputMode)
                return Brushes.White;
            return IsCellEditable(year) ? InputCellGreen : AoRateCurveDrivenBrush;
        }

        // For base-year-only inputs only the editable year is green and the rest white, instead of
        // the row-wide green from RowBackground.
        if (_definition.Type == "input" && _definition.BaseYearOnly)
        {
            if (IsCellEditable(year))
                return InputCellGreen;
            return Brushes.White;
        }

        if (_definition.Type == "input_formula"
            && !_aggregatePresentation
            && _presentationSheetTypeId != "balansrakning"
            && IsCellEditable(year))
        {
            return InputCellGreen;
        }

        // Falls back to the row background, so rows reaching this point colour all years alike.
        return RowBackground;
    }

    /// <summary>Ljusgrå för kurvdrivna celler som inte är redigerbara.</summary>
    private static readonly SolidColorBrush AoRateCurveDrivenBrush = CreateFrozenBrush(245, 245, 245);

    /// <summary>
    /// Text only turns white on the balance total mismatch, so it stays readable on the red fill.
    /// </summary>
    public Brush CellForegroundForIbColumn()
    {
        if (IsSpacer)
            return CellDefaultDataForegroundBrush;
        if (IsHeading)
            return CellDefaultDataForegroundBrush;
        if (IsBalanceSheetTotalMismatchForYear(PrePlanYear))
            return BalanceSheetMismatchForegroundBrush;

        return CellDefaultDataForegroundBrush;
    }

    public Brush CellForegroundForYear(int year)
    {
        if (IsSpacer)
            return CellDefaultDataForegroundBrush;
        if (IsHeading)
            return CellDefaultDataForegroundBrush;
        if (IsBalanceSheetTotalMismatchForYear(year))
            return BalanceSheetMismatchForegroundBrush;

        return CellDefaultDataForegroundBrush;
    }

    /// <summary>
    /// Applies only to the two balance sheet total rows outside aggregates. Both rows light up
    /// together, since each compares the same pair of results.
    /// </summary>
    private bool IsBalanceSheetTotalMismatchForYear(int year)
    {
        if (_aggregatePresentation || _presentationSheetTypeId != "balansrakning")
            return false;
        if (!BalanceSheetTotalMismatchRowIds.Contains(_definition.Id))
            return false;

        var ta = _plan.Results.Get(_sheetId, "summa_tillgangar", year);
        var ss = _plan.Results.Get(_sheetId, "summa_skulder_och_ek", year);
        // An error in either total counts as a mismatch, so broken totals are flagged rather than
        // hidden.
        if (ta.HasError || ss.HasError)
            return true;

        // Tolerance absorbs rounding: 1000 versus 1000.0005 passes, while 1000 versus 1000.01 is
        // flagged.
        return Math.Abs(ta.Value - ss.Value) > 0.001;
    }

    /// <summary>
    /// Formelceller vid golden-jämförelse:
    ///  - alla system_formula-rader
    ///  - input-rader i aggregat
    ///  - input_formula-celler som inte är redigerbara.
    /// </summary>
    private bool IsFormulaCellForGoldenYear(int year)
    {
        if (_definition.Type == "system_formula")
            return true;

        if (_aggregatePresentation && _definition.Type == "input")
            return true;

        // Depends on IsCellEditable, so for dual-face rows the same cell counts as a formula cell
        // in result mode but not in input mode.
        return _definition.Type == "input_formula" && !IsCellEditable(year);
    }

    /// <summary>
    /// Frozen brushes can be shared as static fields like the ones frozen in the static
    /// constructor.
    /// </summary>
    private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    // --- Font weight logic matching Excel row hierarchy ---

    public virtual FontWeight RowFontWeight
    {
        // Egen rapport formattable rows take their weight only from the user's bold flag, before
        // heading or highlight rules apply. Projektrapport headers are always bold.
        get
        {
            if (IsSpacer)
                return FontWeights.Normal;
            if (IsProjektrapportRowHeader)
                return FontWeights.Bold;
            if (IsEgenRapportFormattableRow)
                return EgenRapportFontBold ? FontWeights.Bold : FontWeights.Normal;
            // A heading style, when present, decides between bold and normal; without one,
            // headings are semi-bold.
            if (IsHeading)
                return _headingStyle is { } style
                    ? (style.Bold ? FontWeights.Bold : FontWeights.Normal)
                    : FontWeights.SemiBold;
            if (IsHighlightTotalRow || IsKeyResultRow || IsSubtotalRow)
                return FontWeights.Bold;
            return FontWeights.Normal;
        }
    }

    /// <summary>
    /// Spacers use size 1 to collapse their height. Large Egen rapport rows use 16. A heading
    /// style's size is used only when it is positive; otherwise headings use the normal data size.
    /// </summary>
    public double LabelFontSize
    {
        get
        {
            if (IsSpacer)
                return 1;
            if (IsEgenRapportFormattableRow)
                return EgenRapportFontLarge ? 16 : DataRowLabelFontSize;
            if (IsHeading && _headingStyle is { FontSize: > 0 })
                return _headingStyle.Value.FontSize;
            if (IsHighlightPlusFourRow)
                return HighlightPlusFourLabelFontSize;
            if (IsHighlightSecondaryRow)
                return HighlightSecondaryLabelFontSize;
            return DataRowLabelFontSize;
        }
    }

    public System.Windows.FontStyle RowFontStyle =>
        IsEgenRapportFormattableRow && EgenRapportFontItalic
            ? System.Windows.FontStyles.Italic
            : System.Windows.FontStyles.Normal;

    /// <summary>
    /// Year cells of headings use the heading's label size so the whole heading row matches.
    /// Highlight rows use their own slightly smaller cell sizes.
    /// </summary>
    public double CellFontSize
    {
        get
        {
            if (IsSpacer)
                return 1;
            if (IsEgenRapportFormattableRow)
                return EgenRapportFontLarge ? 16 : DataRowCellFontSize;
            if (IsHeading && !IsSpacer)
                return LabelFontSize;
            if (IsHighlightPlusFourRow)
                return HighlightPlusFourCellFontSize;
            if (IsHighlightSecondaryRow)
                return HighlightSecondaryCellFontSize;
            return DataRowCellFontSize;
        }
    }

    /// <summary>
    /// Unlike RowFontWeight, the Egen rapport bold flag is not checked here, so it only affects the
    /// label column.
    /// </summary>
    public virtual FontWeight CellFontWeight
    {
        get
        {
            if (IsSpacer)
                return FontWeights.Normal;
            if (IsHeading)
                return RowFontWeight;
            if (IsHighlightTotalRow || IsKeyResultRow || IsSubtotalRow)
                return FontWeights.Bold;
            return FontWeights.Normal;
        }
    }

    /// <summary>Vagn macro-huvud: visa kr/kvadratmeter och Förändring i % i valderingen (ÅR är BC).</summary>
    public bool ShowVagnHeadingYearColumnHints =>
        string.Equals(_presentationSheetTypeId, "vagn", StringComparison.Ordinal)
        && IsHeading && !IsSpacer && _vagnSectionYearColumnHints;

    /// <summary>Små kursiva rubrikförklaringar ovanom respektive year-kolumn i Vagn.</summary>
    private bool ShowVagnHeadingYearColumnHintChrome =>
        ShowVagnHeadingYearColumnHints && IsInputMode && VagnHeadingSupportsDualFaceChrome(_definition.Label);

    /// <summary>
    /// These per-year getters switch the whole row to hint style together; the year argument does
    /// not change the result.
    /// </summary>
    public double GetYearColumnFontSizeForDisplay(int year) =>
        ShowVagnHeadingYearColumnHintChrome ? VagnHeadingYearHintFontSize : CellFontSize;

    public System.Windows.FontStyle GetYearColumnFontStyleForDisplay(int year) =>
        ShowVagnHeadingYearColumnHintChrome ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;

    public FontWeight GetYearColumnFontWeightForDisplay(int year) =>
        ShowVagnHeadingYearColumnHintChrome ? FontWeights.Normal : CellFontWeight;

    public TextWrapping GetYearColumnTextWrappingForDisplay(int year) =>
        ShowVagnHeadingYearColumnHintChrome ? TextWrapping.Wrap : TextWrapping.NoWrap;

    public TextAlignment GetYearColumnTextAlignmentForDisplay(int year) =>
        ShowVagnHeadingYearColumnHintChrome ? TextAlignment.Center : TextAlignment.Right;

    public HorizontalAlignment GetYearColumnBlockHorizontalAlignmentForDisplay(int year) =>
        ShowVagnHeadingYearColumnHintChrome ? HorizontalAlignment.Stretch : HorizontalAlignment.Right;

    // --- Dynamic year support ---
    public int PrePlanYear => _years.Length > 0 ? _years[0] - 1 : 0;
    /// <summary>
    /// Shows the year before the first plan year and, like GetYearDisplay, prefers raw input that
    /// has not yet been reflected in the results.
    /// </summary>
    public string PreYearDisplay
    {
        get
        {
            if (!_isPreYearVisible || IsHeading || IsSpacer)
                return "";
            var year = _years[0] - 1;
            if (ShouldShowStaleRawInputForYear(year))
                return FormatRawInput(year);
            return FormatResult(year);
        }
    }

    /// <summary>
    /// Column keys that parse as integers are years; any other key is treated as a KVM template id,
    /// which is how the template editor reuses the same binding path.
    /// </summary>
    public string this[string key]
    {
        get
        {
            if (!int.TryParse(key, out var year))
                return GetKvmTemplateDisplay(key);
            return GetYearDisplay(year);
        }
    }

    /// <summary>KVM-redigerare: kolumnkey är templateId, inte årtal.</summary>
    public bool IsKvmTemplateEditorRow =>
        string.Equals(_presentationSheetTypeId,
            "kvm_template_editor", StringComparison.Ordinal);

    /// <summary>KVM template column for a given template ID.</summary>
    public string GetKvmTemplateDisplay(string templateId)
    {
        // Shows the template's stored value for this row id as an amount, or empty when the
        // template or value is missing.
        if (IsHeading || IsSpacer || string.IsNullOrEmpty(templateId))
            return "";
        var tpl = _plan.KvmTemplates.FindTemplate(templateId);
        if (tpl == null)
            return "";
        if (tpl.Values.TryGetValue(_definition.Id, out var val))
            return SwedishCellNumberFormat.Amount(val);
        return "";
    }

    /// <summary>
    /// Every data row in the template editor is an input, so its cells are green regardless of row
    /// type.
    /// </summary>
    public Brush KvmTemplateCellBackground(string templateId) =>
        IsSpacer ? Brushes.Transparent
        : IsHeading ? HeadingGrayBrush
        : InputCellGreen;

    /// <summary>
    /// Null means the row or template cannot be edited; an empty string means the template exists
    /// but has no value for this row yet. Values are written with invariant culture for editing.
    /// </summary>
    public string GetKvmTemplateRawInput(string templateId)
    {
        if (IsHeading || IsSpacer)
            return null;
        var tpl = _plan.KvmTemplates.FindTemplate(templateId);
        if (tpl == null)
            return null;
        return tpl.Values.TryGetValue(_definition.Id, out var val)
            ? val.ToString(CultureInfo.InvariantCulture) : "";
    }

    public bool IsKvmTemplateCellEditable => IsKvmTemplateEditorRow && !IsHeading && !IsSpacer;

    /// <summary>
    /// Display order: spacers and headings, blank years before the base year, base-year-only
    /// aggregates, vacancy-driven rows, then the dual-face input-mode and result-mode branches, and
    /// finally stale raw input versus computed result. Derived views may override it.
    /// </summary>
    public virtual string GetYearDisplay(int year)
    {
        if (IsSpacer)
            return "";

        // One kr/m² / delta hint pair per Vagn macro section in input mode:
        // the base year column and the following year columns.
        if (IsHeading)
        {
            if (ShowVagnHeadingYearColumnHints && IsInputMode
                                              && VagnHeadingSupportsDualFaceChrome(_definition.Label))
            {
                // On a dual-face Vagn heading in input mode, the base year column is labelled as a
                // per-square-metre value and later years as percent change; earlier years stay
                // empty.
                if (year == _inputBaseYear) return "kr/kvadratmeter";
                if (year > _inputBaseYear) return "Förändring %";
                return "";
            }

            return "";
        }

        if (IsDualFace || IsPlainInputMode)
        {
            if (year < _inputBaseYear)
                return "";
        }

        // Vagn-arket: tom display för inmatningsrader före basåret.
        if (string.Equals(_presentationSheetTypeId, "vagn", StringComparison.Ordinal)
            && _definition.Type == "input" && !IsHeading
            && year < _inputBaseYear)
        {
            return "";
        }

        // On the summa_vagnar aggregate, base-year-only inputs show only in the first year column.
        if (_aggregatePresentation
            && string.Equals(_presentationSheetTypeId, "summa_vagnar", StringComparison.Ordinal)
            && _definition.Type == "input"
            && _definition.BaseYearOnly
            && _years.Length != 0
            && year != _years[0])
        {
            return "";
        }

        // Vakansdriven rad visar alltid det beräknade värdet.
        if (IsVacancyDriven)
            return FormatResult(year);

        // In input mode a dual-face row shows what the user types, with three exceptions: a linked
        // base year shows the template value, formula cells show their computed result, and
        // curve-bound Vagn years after the base year show the curve percent.
        if (IsDualFace && IsInputMode)
        {
            // Basårscellen visar värdet från bunden KVM-mall.
            if (year == _inputBaseYear && IsBaseYearLinkedToKvmTemplate())
                return FormatLinkedTemplateValue();

            // A user formula typed into an input_formula cell shows its computed result instead of
            // the formula text.
            if (_definition.Type == "input_formula" && UserCellFormula.TryGetExpression(GetRawInput(year), out _))
                return FormatResult(year);

            if (ShouldShowVagnCurvePercentInInputMode(year))
                return FormatVagnCurvePercentForYear(year);

            return FormatRawInput(year);
        }

        // Result mode shows computed values only, never stale raw input.
        if (IsDualFace && !IsInputMode)
            return FormatResult(year);

        if (ShouldShowStaleRawInputForYear(year))
            return FormatRawInput(year);

        return FormatResult(year);
    }

    /// <summary>
    /// Export text uses the computed value without thousands separators, Swedish error codes for
    /// errors, and blank for a zero with no raw input.
    /// </summary>
    public string GetYearExportValue(int year)
    {
        if (IsSpacer)
            return "";
        if (IsHeading)
            return "";

        var cell = _plan.Results.Get(_sheetId, _definition.Id, year);
        if (cell.HasError)
            return CellErrorToSwedish(cell.Error);

        // A zero with raw input, for example an explicit "0", still exports as 0.
        if (cell.Value == 0 && string.IsNullOrEmpty(_plan.Cells.Get(_sheetId, _definition.Id, year)))
            return "";

        return FormatNumericExport(cell.Value);
    }

    /// <summary>
    /// Matches PreYearDisplay's visibility gate; the empty-years check prevents indexing an empty
    /// array.
    /// </summary>
    public string GetPreYearExportValue()
    {
        if (!_isPreYearVisible || IsHeading || IsSpacer || _years.Length == 0)
            return "";
        return GetYearExportValue(_years[0] - 1);
    }

    /// <summary>
    /// Indents with two spaces per level; for example, level 3 prefixes six spaces.
    /// </summary>
    public string GetPrintLabel()
    {
        if (LabelIndentLevel <= 0)
            return Label;
        return new string(' ', LabelIndentLevel * 2) + Label;
    }

    /// <summary>
    /// Printing uses the computed result, except for Egen rapport input rows, which print what the
    /// grid shows.
    /// </summary>
    public virtual string GetYearPrintValue(int year)
    {
        if (IsSpacer || IsHeading)
            return "";
        if (IsEgenRapportInputRow)
            return GetYearDisplay(year);
        return FormatResult(year);
    }

    public string GetPreYearPrintValue()
    {
        if (!_isPreYearVisible || IsHeading || IsSpacer || _years.Length == 0)
            return "";
        return GetYearPrintValue(_years[0] - 1);
    }

    /// <summary>
    /// Same formatting as year exports, so template values and year values share one numeric
    /// layout.
    /// </summary>
    public string GetKvmTemplateExportValue(string templateId)
    {
        if (IsHeading || IsSpacer || string.IsNullOrEmpty(templateId))
            return "";
        var tpl = _plan.KvmTemplates.FindTemplate(templateId);
        if (tpl == null || !tpl.Values.TryGetValue(_definition.Id, out var val))
            return "";
        return FormatNumericExport(val);
    }

    /// <summary>
    /// Non-finite values export as empty instead of "NaN" or an infinity symbol.
    /// </summary>
    private static string FormatNumericExport(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return "";

        // The culture's format is cloned so the grouping separator can be removed without changing
        // the shared culture. For example, 1234567.5 becomes 1234567,5 where the decimal separator
        // is a comma, with up to 15 significant digits.
        var format = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
        format.NumberGroupSeparator = "";
        return value.ToString("G15", format);
    }

    /// <summary>
    /// Reads the bound template's value for this row through the section heading; each missing link
    /// yields an empty string.
    /// </summary>
    private string FormatLinkedTemplateValue()
    {
        if (string.IsNullOrEmpty(_kvmTemplateSectionHeading))
            return "";
        var templateId = _plan.KvmTemplates.GetBoundTemplateId(_sheetId, _kvmTemplateSectionHeading);
        if (templateId == null)
            return "";
        var template = _plan.KvmTemplates.FindTemplate(templateId);
        if (template == null)
            return "";

        return template.Values.TryGetValue(_definition.Id, out var val)
            ? SwedishCellNumberFormat.Amount(val)
            : "";
    }

    /// <summary>
    /// Decides whether a cell should show its raw input instead of the result, because the stored
    /// result does not yet reflect it. Only editable input cells qualify, and never dual-face rows
    /// in input mode, which already show raw input.
    /// </summary>
    private bool ShouldShowStaleRawInputForYear(int year)
    {
        if (_definition.Type != "input" && _definition.Type != "input_formula")
            return false;
        if (IsHeading || IsSpacer)
            return false;
        if (IsDualFace && IsInputMode)
            return false;
        if (!IsCellEditable(year))
            return false;

        var raw = GetRawInput(year);
        if (string.IsNullOrEmpty(raw))
            return false;

        // For raw text that does not parse as a number, formulas and plain text are handled
        // separately below.
        if (!SwedishCellNumberFormat.TryParseDoubleLoose(raw, out var parsed))
        {
            if (UserCellFormula.TryGetExpression(raw, out _))
            {
                // Manuell beräkning: en ännu ej beräknad formel i denna cell visas rå.
                if (_getBeraknaVidVarjeForandring?.Invoke() == false)
                {
                    var dirty = _getIsModelDirty?.Invoke() == true;
                    var pending = _getPendingManualUserFormulaCell?.Invoke();
                    if (dirty && pending != null
                        && string.Equals(pending.Value.SheetId, _sheetId, StringComparison.Ordinal)
                        && string.Equals(pending.Value.RowId, _definition.Id, StringComparison.Ordinal))
                    {
                        return pending.Value.Year == year;
                    }
                }

                return false;
            }

            // Non-numeric, non-formula text is always shown as typed, since no numeric result can
            // match it.
            if (_definition.Type == "input_formula")
                return true;
            if (_definition.Type == "input")
                return true;
            return false;
        }

        // An error result also counts as stale, so the typed value is shown instead of an error
        // code.
        var result = _plan.Results.Get(_sheetId, _definition.Id, year);
        if (result.HasError)
            return true;

        // For example, raw "150" with a stored result of 120 shows 150 until recalculation brings
        // the result within 0.000001.
        return Math.Abs(result.Value - parsed) > 0.000001;
    }

    /// <summary>
    /// Decides which years accept input from typing and from fill-right, starting from the
    /// row-level IsEditable gate. IsCellEditable adds the vacancy, provider, mode and link checks
    /// on top.
    /// </summary>
    public bool IsFillTargetYear(int year)
    {
        if (!IsEditable)
            return false;

        // int.MinValue when there are no years, so no year matches the IB column.
        var prePlanYear = _years.Length > 0 ? _years[0] - 1 : int.MinValue;
        if (_presentationSheetTypeId == "balansrakning" && year == prePlanYear)
        {
            return IsIbColumnEditable;
        }

        // Balance sheet input_formula rows accept input only in the IB column handled above.
        if (_presentationSheetTypeId == "balansrakning" && _definition.Type == "input_formula")
            return false;

        if (_definition.Type == "input")
        {
            if (string.Equals(_presentationSheetTypeId,
                    "vagn", StringComparison.Ordinal)
                && year < _inputBaseYear)
            {
                return false;
            }

            // Base-year-only inputs accept only the first visible year; other inputs accept every
            // year, apart from Vagn years before the base year.
            return !_definition.BaseYearOnly || year == _years[0];
        }

        if (_definition.Type == "input_formula")
        {
            // Plain input mode opens every year from the base year on.
            if (IsPlainInputMode)
            {
                // Plain input: varje år från basåret är inmatningsbart.
                if (year < _inputBaseYear) return false;
                return true;
            }

            // Curve-bound rows without subsequent input accept only their curve-driven setup, not
            // year inputs.
            if (!_definition.SubsequentInput && !string.IsNullOrEmpty(_definition.RateCurveType))
                return false;

            if (year == _inputBaseYear)
                return true;

            // Years after the base year need effective subsequent input. For example, with base
            // 2025 on an ao row bound to a curve, SubsequentInputEffective is false, so only 2025
            // is a fill target.
            return SubsequentInputEffective && year > _inputBaseYear;
        }

        return false;
    }

    /// <summary>
    /// Order matters: vacancy-driven rows and non-targets are rejected first, then provider-owned
    /// cells; plain input then accepts immediately, before the dual-face restrictions below.
    /// </summary>
    public bool IsCellEditable(int year)
    {
        if (IsVacancyDriven)
            return false;

        if (!IsFillTargetYear(year))
            return false;

        // A provider-owned cell is read-only for this year even though the row type accepts input.
        if (_plan.ComputedRows.IsOwned(_sheetId, _definition.Id, year))
            return false;

        if (IsPlainInputMode)
            return true;

        // Dual-face: År-mode är icke-redigerbar (formel-display); Ib-mode tillåter
        // inmatning i basåretcellen med samma IsFillTargetYear-regler som single-face.
        if (IsDualFace && !IsInputMode)
            return false;

        // Vagn/AO base-year cell is synced from bound Kvm template totals; leave it
        // non-editable — total remains in `_plan.Cells` but is not editable in the GUI.
        if (IsDualFace && year == _inputBaseYear && IsBaseYearLinkedToKvmTemplate())
            return false;

        return true;
    }

    /// <summary>Raden beräknas av runtime-ägaren och kan inte editeras manuellt.</summary>
    public bool IsCellComputedByProvider(int year)
        => _plan.ComputedRows.IsOwned(_sheetId, _definition.Id, year);

    /// <summary>
    /// True when the row's section heading is linked to a KVM template.
    /// </summary>
    private bool IsBaseYearLinkedToKvmTemplate()
    {
        // Without a section heading the row cannot be linked.
        if (string.IsNullOrEmpty(_kvmTemplateSectionHeading))
            return false;
        return _plan.KvmTemplates.IsSectionLinked(_sheetId, _kvmTemplateSectionHeading);
    }

    /// <summary>
    /// Viewmodel exposure for the Vagn/AO lock chrome: true when the row is dual-face and its
    /// section is linked to a KVM template. Mirrors <see cref="IsDualFace"/> gating.
    /// </summary>
    public bool IsLinkedToKvmTemplate =>
        IsDualFace && IsBaseYearLinkedToKvmTemplate();

    /// <summary>
    /// Raw stored text as entered, which may be a number, a formula or free text; display and stale
    /// checks interpret it.
    /// </summary>
    public string GetRawInput(int year)
    {
        return _plan.Cells.Get(_sheetId, _definition.Id, year);
    }

    /// <summary>
    /// Writes the raw text only when the cell is editable. Rejected writes on dual-face rows are
    /// logged with the values that decided editability, and the caller gets false either way.
    /// </summary>
    public bool TrySetInput(int year, string value)
    {
        if (!IsCellEditable(year))
        {
            if (IsDualFace)
            {
                DebugAgentLog.Write(
                    "H2",
                    nameof(RowViewModel) + "." + nameof(TrySetInput),
                    "rejected_not_editable",
                    new
                    {
                        rowId = _definition.Id,
                        year,
                        inputBaseYear = _inputBaseYear,
                        inputMode = IsInputMode,
                        subsequentInput = _definition.SubsequentInput,
                        subsequentInputEffective = SubsequentInputEffective,
                        rateCurveType = _definition.RateCurveType,
                        sheetType = _presentationSheetTypeId
                    });
            }

            return false;
        }

        // Stores raw text only; nothing is recalculated here, so callers must trigger
        // recalculation and refresh the display.
        _plan.Cells.Set(_sheetId, _definition.Id, year, value);
        return true;
    }

    /// <summary>
    /// Fill only checks IsFillTargetYear, so it also writes cells that IsCellEditable would refuse,
    /// such as provider-owned, vacancy-driven or linked base-year cells.
    /// </summary>
    public bool TrySetInputForFill(int year, string value)
    {
        if (!IsFillTargetYear(year))
            return false;

        _plan.Cells.Set(_sheetId, _definition.Id, year, value);
        return true;
    }

    /// <summary>
    /// Logs a blocked edit start only for dual-face rows; other rows are not logged.
    /// </summary>
    public void DebugAgentLogIfDualFaceBeginningEditBlocked(int year)
    {
        if (!IsDualFace)
            return;

        DebugAgentLog.Write(
            "H1",
            "MainWindow.BeginningEdit",
            "dual_face_not_editable",
            new
            {
                rowId = _definition.Id,
                year,
                inputBaseYear = _inputBaseYear,
                inputMode = IsInputMode,
                subsequentInput = _definition.SubsequentInput,
                subsequentInputEffective = SubsequentInputEffective,
                rateCurveType = _definition.RateCurveType,
                sheetType = _presentationSheetTypeId
            });
    }

    /// <summary>
    /// Raises every value that formats per year. Both "Item[year]" and "[year]" are raised, so
    /// bindings written in either indexer path form update.
    /// </summary>
    public void RefreshAllYears()
    {
        OnPropertyChanged(nameof(PreYearDisplay));
        OnPropertyChanged(nameof(AoRateCurveLinkText));
        // Fire both the indexer and per-year path changes.
        foreach (var year in _years)
        {
            OnPropertyChanged($"Item[{year}]");
            OnPropertyChanged($"[{year}]");
        }
        // The summa column is only raised on overblick rows where it can show a value.
        if (ShowSummaInOverblick)
            OnPropertyChanged(nameof(SummaDisplay));
    }

    /// <summary>
    /// Formaterar rå inmatning som belopp eller procent; ej numerisk text visas oförändrad.
    /// </summary>
    private string FormatRawInput(int year)
    {
        // Numeric raw input is reformatted as an amount or percent; anything else is returned
        // exactly as typed.
        var raw = GetRawInput(year);
        if (string.IsNullOrEmpty(raw))
            return "";
        if (SwedishCellNumberFormat.TryParseDoubleLoose(raw, out var parsed))
        {
            if (ShouldFormatRawInputAsPercent(year))
                return SwedishCellNumberFormat.Percent(parsed);
            return SwedishCellNumberFormat.Amount(parsed);
        }

        return raw;
    }

    /// <summary>
    /// Known cell errors map to fixed Swedish codes; any other value shows as '#' followed by its
    /// enum name.
    /// </summary>
    private static string CellErrorToSwedish(CellError error) => error switch
    {
        CellError.UnknownRef => "#Referensfel",
        CellError.DivZero => "#DivMedNoll",
        CellError.ParseError => "#Tolkningsfel",
        CellError.CircularRef => "#CirkulärRef",
        CellError.InvalidNumber => "#OgiltigtTal",
        _ => $"#{error}"
    };

    /// <summary>
    /// Formats the computed result. A zero result is treated specially so that empty cells stay
    /// blank while explicit inputs and formulas still show.
    /// </summary>
    private string FormatResult(int year)
    {
        var value = _plan.Results.Get(_sheetId, _definition.Id, year);

        // Only logs; the value shown for a linked base year in result mode is produced by the
        // normal path below.
        if (IsDualFace && !IsInputMode
            && IsBaseYearLinkedToKvmTemplate()
            && year == _inputBaseYear)
        {
            DebugAgentLog.Write(
                "H2", nameof(RowViewModel) + "." + nameof(FormatResult), "linked_display", new
                {
                    sheetId = _sheetId,
                    rowId = _definition.Id,
                    year,
                    value = value.Value,
                    hasError = value.HasError,
                    hasCell = !string.IsNullOrEmpty(_plan.Cells.Get(_sheetId, _definition.Id, year))
                });
        }

        if (value.HasError)
            return CellErrorToSwedish(value.Error);
        // A zero result with raw input may mean recalculation has not run yet, so the raw input is
        // interpreted for display.
        if (value.Value == 0)
        {
            var rawInput = _plan.Cells.Get(_sheetId, _definition.Id, year);
            if (!string.IsNullOrEmpty(rawInput))
            {
                if (UserCellFormula.TryGetExpression(rawInput, out var expr))
                {
                    // The formula is previewed with an EvalContext constructed without arguments,
                    // so nothing from this row or plan is passed in. A nonzero, error-free preview
                    // is shown; otherwise the cell is blank.
                    var preview = FormulaEvaluator.EvalFormula(expr, new EvalContext());
                    return preview.Error is CellError.None && preview.Value != 0
                        ? FormatResultValue(preview.Value)
                        : "";
                }

                // Dual-face: rå inmatning med beräknat 0 lämnas tom.
                if (IsDualFace
                    && !IsPlainInputMode
                    && year >= _inputBaseYear
                    && _definition.Type == "input_formula"
                    && !IsVacancyDriven)
                {
                    return "";
                }

                if (SwedishCellNumberFormat.TryParseDoubleLoose(rawInput, out var parsed))
                {
                    return FormatResultValue(parsed);
                }

                // Raw text that neither parses nor is a formula shows as a formatted zero rather
                // than blank.
                return FormatResultValue(0);
            }

            // Kopplad basårscell visar värdet även utan egen inmatning.
            if (year == _inputBaseYear && IsBaseYearLinkedToKvmTemplate())
                return FormatResultValue(value.Value);

            // Zero with no raw input is blank, except for a linked base year, which shows its
            // value.
            return "";
        }

        return FormatResultValue(value.Value);
    }

    /// <summary>
    /// Every result, preview and parsed raw value goes through this, so the row's percent display
    /// applies to all of them.
    /// </summary>
    private string FormatResultValue(double value)
    {
        if (IsPercentResultDisplay())
            return SwedishCellNumberFormat.Percent(value);
        return SwedishCellNumberFormat.Amount(value);
    }

    /// <summary>
    /// YAML-<c>display: percent</c> (Golden där formelresultat ska visas med %).
    /// </summary>
    private bool IsPercentResultDisplay() =>
        string.Equals(_definition.Display, "percent", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <c>subsequentInput</c> gäller inte kurvbundna <c>input_formula</c>-rader i AO- och Vagn-arken.
    /// </summary>
    private bool SubsequentInputEffective =>
        (_definition.Type != "input_formula"
         || string.IsNullOrEmpty(_definition.RateCurveType)
         || (!string.Equals(_presentationSheetTypeId, "ao", StringComparison.Ordinal)
             && !string.Equals(_presentationSheetTypeId, "vagn", StringComparison.Ordinal)))
        && _definition.SubsequentInput;

    /// <summary>
    /// Percent display rows always format raw input as percent. Otherwise only dual-face input mode
    /// does so, and only for years after the base year when subsequent input is effective. For
    /// example, with base 2025, raw "3" in 2026 shows as a percent, while 2025 shows as an amount.
    /// </summary>
    private bool ShouldFormatRawInputAsPercent(int year)
    {
        if (IsPercentResultDisplay())
            return true;

        // Dual-face inmatningscell i Ib mode med subsequentInput: år efter basåret
        // är uppräkning i procent.
        if (_aggregatePresentation || _definition.Type != "input_formula" || !SubsequentInputEffective)
            return false;
        if (!IsDualFace || !IsInputMode)
            return false;
        return year > _inputBaseYear;
    }

    /// <summary>
    /// Kurvbunden Vagn-`input_formula`: visa kurvvärdet som procent i Ib-mode efter basåret.
    /// </summary>
    private bool ShouldShowVagnCurvePercentInInputMode(int year)
    {
        // Only curve-bound Vagn input_formula rows, and only after the base year; GetYearDisplay
        // calls this solely in dual-face input mode.
        if (!string.Equals(_presentationSheetTypeId, "vagn", StringComparison.Ordinal))
            return false;
        if (_definition.Type != "input_formula" || string.IsNullOrEmpty(_definition.RateCurveType))
            return false;
        return year > _inputBaseYear;
    }

    /// <summary>
    /// Radens kurvvärde för året, formaterat som procent.
    /// </summary>
    private string FormatVagnCurvePercentForYear(int year)
    {
        // Reads the curve percent for this row and year from the plan through its curve type;
        // nothing is written back to the cells.
        return SwedishCellNumberFormat.Percent(
            RateCurvePercent.GetPercentForRowYear(
                _plan, _sheetId, _definition.Id, _definition.RateCurveType, year));
    }

    /// <summary>Växla ÅR-mode vs Ib-mode. I single-face bryr sig raden inte om IsInputMode.</summary>
    public void ToggleMode()
    {
        // Does nothing for rows that are not dual-face; for dual-face rows it goes through the
        // setter, which refreshes every year cell.
        if (IsDualFace)
            IsInputMode = !IsInputMode;
    }
}
