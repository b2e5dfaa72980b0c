/*
 * Editable grid for a user note block: one row view model per region row, with cell text read on
 * demand from the region and edits passed to a commit callback as (row, column, text). Rows and
 * columns are 1-based; no cell text is copied into the view models, so after the region changes
 * RefreshCells must be called for bindings to re-read it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels;

public sealed class EgnaAnteckningGridViewModel : ViewModelBase
{
    public int RowCount { get; }
    public int ColCount { get; }

    public ObservableCollection<EgnaAnteckningRowViewModel> Rows { get; } = new();

    public string Title => "Egen anteckning";

    public EgnaAnteckningGridViewModel(UserBlockRegion region, Action<int, int, string> commit)
    {
        // Negative counts are clamped to zero, which gives no rows.
        RowCount = Math.Max(0, region.RowCount);
        ColCount = Math.Max(0, region.ColCount);
        for (var r = 1; r <= RowCount; r++)
            Rows.Add(new EgnaAnteckningRowViewModel(region, r, ColCount, commit));
    }
}

public sealed class EgnaAnteckningRowViewModel : ViewModelBase
{
    private readonly UserBlockRegion _region;
    private readonly int _colCount;
    private readonly Action<int, int, string> _commit;

    public EgnaAnteckningRowViewModel(
        UserBlockRegion region,
        int rowIndex,
        int colCount,
        Action<int, int, string> commit)
    {
        _region = region;
        _colCount = colCount;
        _commit = commit;
        RowIndex = rowIndex;
    }

    public int RowIndex { get; }

    public string this[int col] => GetText(col);

    public string GetRaw(int col) => GetText(col);

    /// <summary>
    /// A null edit is committed as empty text.
    /// </summary>
    public void SetFromEdit(int col, string? value) =>
        _commit(RowIndex, col, value ?? "");

    public void RefreshCells()
    {
        for (var c = 1; c <= _colCount; c++)
            OnPropertyChanged($"Item[{c}]");
        // Raises Item[c] for each column, then the empty name, which tells WPF that all properties
        // changed.
        OnPropertyChanged(string.Empty);
    }

    private string GetText(int col)
    {
        // Linear search over all region cells; a missing cell reads as empty text.
        var cell = _region.Cells.FirstOrDefault(c => c.Row == RowIndex && c.Col == col);
        return cell?.Value ?? "";
    }
}
