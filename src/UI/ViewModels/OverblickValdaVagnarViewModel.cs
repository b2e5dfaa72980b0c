using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>Kandidat-rad som rad-väljaren visar.</summary>
public sealed record OverblickRowChoice(string Id, string Label);

/// <summary>Rad i lista-panelen «Valda vagnar» — antingen placeholdern (påminnelsen om att inget
/// är markerat för summering) eller en vagn med en hyperlink som hoppar till vagnens rad.</summary>
public sealed class OverblickValdaVagnarRowViewModel : RowViewModel
{
    private readonly OverblickValdaVagnarViewModel _owner;
    private readonly OverblickValdaVagnarRowKind _kind;
    private readonly string _vagnDisplayName;
    private readonly string _vagnSheetId;

    /// <summary>
    /// Every row is built as an aggregate projection for the "overblick_valda_vagnar" pane, without
    /// the pre-year column or a layout.
    /// </summary>
    public OverblickValdaVagnarRowViewModel(
        OverblickValdaVagnarViewModel owner,
        OverblickValdaVagnarRowKind kind,
        string sheetId,
        RowDefinition definition,
        PlanState plan,
        NameRegistry names,
        int[] years,
        string vagnDisplayName,
        string vagnSheetId)
        : base(sheetId, definition, plan, names, years, isPreYearVisible: false, headingStyle: null, aggregatePresentation: true,
            presentationSheetTypeId: "overblick_valda_vagnar")
    {
        _owner = owner;
        _kind = kind;
        _vagnDisplayName = vagnDisplayName;
        _vagnSheetId = vagnSheetId;
    }

    /// <summary>Radens roll (placeholder eller vagn).</summary>
    public OverblickValdaVagnarRowKind OverblickKind => _kind;

    /// <summary>Vagnens sheet_id när raden är en vagn-rad.</summary>
    public string VagnSheetId => _vagnSheetId;

    /// <summary>Vagnens visningsnamn.</summary>
    public string VagnDisplayName => _vagnDisplayName;

    /// <summary>Vagn-raden visar vagnens namn; placeholder-raden visar sin påminnelsetext. Andra
    /// rader ärver etiketten oförändrad.</summary>
    public override string Label
    {
        get
        {
            switch (_kind)
            {
                case OverblickValdaVagnarRowKind.EmptyState:
                    return OverblickValdaVagnarViewModel.EmptyStateText;
                case OverblickValdaVagnarRowKind.VagnProjection:
                    return _vagnDisplayName;
                default:
                    return base.Label;
            }
        }
    }

    /// <summary>Placeholderrad: tomt år-värde för alla år.</summary>
    public override string GetYearDisplay(int year) =>
        _kind == OverblickValdaVagnarRowKind.EmptyState ? "" : base.GetYearDisplay(year);

    /// <summary>
    /// Only vagn rows show the link. The placeholder and other rows keep it collapsed.
    /// </summary>
    public override Visibility OverblickVagnHyperlinkVisibility =>
        _kind == OverblickValdaVagnarRowKind.VagnProjection ? Visibility.Visible : Visibility.Collapsed;

    public override void OnOverblickVagnHyperlinkClicked()
    {
        // Clicks are ignored on non-vagn rows and on vagn rows without a sheet id, so navigation
        // never receives an empty id.
        if (_kind != OverblickValdaVagnarRowKind.VagnProjection)
            return;
        if (string.IsNullOrEmpty(_vagnSheetId))
            return;
        _owner.NavigateToVagn(_vagnSheetId);
    }

    /// <summary>Vagn-rader (och placeholder) — normal vikt i båda kolumnerna.</summary>
    public override FontWeight RowFontWeight => FontWeights.Normal;

    public override FontWeight CellFontWeight => FontWeights.Normal;
}

/// <summary>Översiktens panel som visar en vald rad för alla vagnar.</summary>
public sealed class OverblickValdaVagnarViewModel
{
    /// <summary>Förvalt rad-id.</summary>
    public const string DefaultRowId = "fastighet_dir_avk";

    /// <summary>Påminnelsetext om inget val är gjort.</summary>
    public const string EmptyStateText = "Inga vagnar är markerade för summering";

    private readonly PlanViewModel _planVm;

    public OverblickValdaVagnarViewModel(
        PlanViewModel plan,
        IReadOnlyList<OverblickRowChoice> availableRowChoices,
        string selectedRowId,
        RowDefinition selectedRowDefinition)
    {
        _planVm = plan;
        AvailableRowChoices = availableRowChoices;
        SelectedRowId = selectedRowId;
        SelectedRowDefinition = selectedRowDefinition;
    }

    /// <summary>Kandidat-listan för rad-väljaren. Kan vara tom.</summary>
    public IReadOnlyList<OverblickRowChoice> AvailableRowChoices { get; }

    /// <summary>Aktuellt val (rad-id).</summary>
    public string SelectedRowId { get; }

    /// <summary>Den valda raddefinitionen. <see langword="null"/> om raden saknas i vagn-schemat.</summary>
    public RowDefinition? SelectedRowDefinition { get; }

    /// <summary>Etiketten för valt rad-id, eller själva rad-id:t om det inte finns bland kandidaterna.</summary>
    public string SelectedRowLabel => AvailableRowChoices.FirstOrDefault(c => c.Id == SelectedRowId)?.Label
        ?? SelectedRowId;

    /// <summary>Anropas när pickern byter val.</summary>
    public void ApplySelectedRowId(string newRowId)
    {
        // SelectedRowId is get-only, so this instance keeps its old value. The new id goes only to
        // the plan.
        _planVm.SetOverblickValdaVagnarSelectedRowId(newRowId);
    }

    /// <summary>Byter till vagn-sheeten och väljer raden <see cref="SelectedRowId"/>.</summary>
    public void NavigateToVagn(string vagnSheetId)
    {
        // The row id comes from this panel's selection, so every vagn link jumps to the same row
        // type in its own sheet.
        _planVm.NavigateToVagnRow(vagnSheetId, SelectedRowId);
    }

    /// <summary>Kandidat-rader ur vagn-schemat: alla valbara rader i schema-ordning. Om samma rad-id
    /// förekommer i flera sektioner behålls första förekomsten. Etiketten hämtas ur raden (eller
    /// <see cref="NameRegistry.GetRowLabel"/> om tom).</summary>
    public static IReadOnlyList<OverblickRowChoice> BuildAvailableRowChoices(CoreModel model, NameRegistry names)
    {
        // A missing "vagn" sheet type or null sections gives an empty list, never null.
        if (!model.SheetTypes.TryGetValue("vagn", out var vagnType) || vagnType.Sections is null)
            return Array.Empty<OverblickRowChoice>();

        var rows = new List<OverblickRowChoice>();
        // Ordinal comparison, so ids that differ only in case count as different rows.
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var section in vagnType.Sections)
        {
            foreach (var row in section.Rows)
            {
                if (row.Type is "heading" or "spacer")
                    continue;
                // Visa endast rader av typ input / input_formula / system_formula.
                if (row.Type is not ("input" or "input_formula" or "system_formula"))
                    continue;
                // Rows with a null or empty id never become choices.
                if (string.IsNullOrEmpty(row.Id) || !seenIds.Add(row.Id))
                    continue; // Defensiv: duplicerade id i flera sektioner ⇒ första förekomsten vinner.
                // A blank or whitespace-only label falls back to the name registry. For example, a
                // row with Label "  " and Id "x" shows GetRowLabel("x").
                var label = !string.IsNullOrWhiteSpace(row.Label)
                    ? row.Label
                    : names.GetRowLabel(row.Id);
                rows.Add(new OverblickRowChoice(row.Id, label));
            }
        }

        return rows;
    }

    /// <summary>Slår upp rad-definitionen för <paramref name="rowId"/> i vagn-schemats sektioner.
    /// Returnerar null om raden inte finns.</summary>
    public static RowDefinition? FindVagnRowDefinition(CoreModel model, string rowId)
    {
        // A null or empty id returns null before the schema is searched.
        if (string.IsNullOrEmpty(rowId))
            return null;
        if (!model.SheetTypes.TryGetValue("vagn", out var vagnType) || vagnType.Sections is null)
            return null;
        foreach (var section in vagnType.Sections)
        {
            foreach (var row in section.Rows)
            {
                // Unlike BuildAvailableRowChoices, no row-type filter applies here. The first row
                // with the id in schema order is returned, which matches the choice list's
                // first-occurrence rule.
                if (string.Equals(row.Id, rowId, StringComparison.Ordinal))
                    return row;
            }
        }
        return null;
    }
}
