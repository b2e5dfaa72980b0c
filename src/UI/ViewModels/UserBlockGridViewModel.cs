/*
 * Builds view models for one user block region of a sheet. The grid creates one row view model per
 * region row, numbered from 1, and each row finds its cells in the region's cell list by row and
 * column. Literal cells are formatted directly, while formula cells read their computed value from
 * the plan's results for a year chosen per column. Edits are not applied here; they go to the
 * commit callback with region kind, row and column, and RefreshAll makes every row re-raise its
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels
{
    /// <summary>Block ovanför/under ordinarie tabellen (kolumner A.., rader 1..).</summary>
    public sealed class UserBlockGridViewModel : ViewModelBase
    {
        /// <summary>
        /// Kept only for the bottom region; other kinds get null, so their formula cells use the
        /// plan's first year.
        /// </summary>
        private readonly IReadOnlyList<int> _bottomColumnYears;

        public UserBlockGridViewModel(
            PlanState plan,
            SheetInstance sheet,
            UserBlockRegion region,
            Action<UserBlockRegionKind, int, int, string> commit,
            IReadOnlyList<int> bottomColumnYears = null)
        {
            Kind = region.Kind;
            // Negative counts from the region are clamped to zero, which yields a grid with no
            // rows or no columns rather than a failure.
            RowCount = Math.Max(0, region.RowCount);
            ColCount = Math.Max(0, region.ColCount);
            IsCollapsed = region.IsCollapsed;
            _bottomColumnYears = region.Kind == UserBlockRegionKind.Bottom ? bottomColumnYears : null;

            // Row indices start at 1 to match the Row values stored on the region's cells.
            for (int r = 1; r <= RowCount; r++)
                Rows.Add(new UserBlockRowViewModel(plan, sheet, region, r, ColCount, commit, _bottomColumnYears));
        }

        public UserBlockRegionKind Kind { get; }
        public int RowCount { get; }
        public int ColCount { get; }
        public bool IsCollapsed { get; set; }

        public string Title => "Egna hjälpfält";

        public ObservableCollection<UserBlockRowViewModel> Rows { get; } = new ObservableCollection<UserBlockRowViewModel>();

        public void RefreshAll()
        {
            foreach (var row in Rows)
                row.RefreshCells();
        }
    }

    public sealed class UserBlockRowViewModel : ViewModelBase
    {
        private readonly PlanState _plan;
        private readonly SheetInstance _sheet;
        private readonly UserBlockRegion _region;
        private readonly int _colCount;
        private readonly Action<UserBlockRegionKind, int, int, string> _commit;
        private readonly IReadOnlyList<int> _bottomColumnYears;

        public UserBlockRowViewModel(
            PlanState plan,
            SheetInstance sheet,
            UserBlockRegion region,
            int rowIndex,
            int colCount,
            Action<UserBlockRegionKind, int, int, string> commit,
            IReadOnlyList<int> bottomColumnYears = null)
        {
            _plan = plan;
            _sheet = sheet;
            _region = region;
            _colCount = colCount;
            _commit = commit;
            _bottomColumnYears = bottomColumnYears;
            RowIndex = rowIndex;
        }

        public int RowIndex { get; }

        /// <summary>
        /// Column-number indexer for bindings; it returns display text, while GetRaw returns the
        /// stored expression.
        /// </summary>
        public string this[int col] => Display(col);

        /// <summary>Rå cellexpression för utbytesläget i DataGrid.</summary>
        public string GetRaw(int col) => FindCell(col)?.Value ?? "";

        /// <summary>Samma justering som tabellens kolumner: E.. = höger, A och F.. = vänster.</summary>
        public System.Windows.TextAlignment GetTextAlignment(int col) =>
            Valravan.Welvoria.UI.Formatting.UserBlockCellDisplayFormat.ResolveTextAlignment(FindCell(col));

        public Valravan.Welvoria.Domain.Planning.FormulaModel.UserBlockCell TryGetCell(int col) =>
            FindCell(col);

        /// <summary>
        /// Null edits are sent as empty strings; the row does not change the region itself, so what
        /// it shows after an edit depends on the commit callback and a later RefreshCells.
        /// </summary>
        public void SetFromEdit(int col, string value) =>
            _commit(_region.Kind, RowIndex, col, value ?? "");

        public void RefreshCells()
        {
            // Indexer bindings listen on names of the form "Item[n]", so each column is announced
            // separately; the final empty name tells WPF that every property may have changed.
            for (int col = 1; col <= _colCount; col++)
                OnPropertyChanged($"Item[{col}]");
            OnPropertyChanged(string.Empty);
        }

        private UserBlockCell FindCell(int col)
        {
            // Linear scan over all of the region's cells on each lookup; if two cells share a row
            // and column, the first one wins.
            foreach (var c in _region.Cells)
            {
                if (c.Row == RowIndex && c.Col == col)
                    return c;
            }
            return null;
        }

        private string Display(int col)
        {
            var cell = FindCell(col);
            if (cell == null)
                return "";

            if (cell.IsFormula)
            {
                // Formula cells show the computed result stored under the sheet id, cell id and
                // column year, not the expression text.
                var cv = _plan.Results.Get(_sheet.Id, cell.Id, ResolveDisplayYear(col));
                if (cv.HasError)
                    return CellErrorToSwedish(cv.Error);
                return Valravan.Welvoria.UI.Formatting.UserBlockCellDisplayFormat.FormatComputedNumber(cell, cv.Value);
            }

            return Valravan.Welvoria.UI.Formatting.UserBlockCellDisplayFormat.FormatLiteral(cell);
        }

        private int ResolveDisplayYear(int col)
        {
            // For the bottom region, column 2 reads year index 0 and column 4 reads index 2;
            // column 1, columns past the end of the list, and all other regions fall back to the
            // plan's first year.
            if (_region.Kind == UserBlockRegionKind.Bottom && _bottomColumnYears != null && col >= 2)
            {
                var i = col - 2;
                if (i >= 0 && i < _bottomColumnYears.Count)
                    return _bottomColumnYears[i];
            }

            // För hjälpfält utan egen år-lista använder vi första året i planen.
            return _plan.Settings.FirstYear;
        }

        /// <summary>
        /// Error kinds not listed here map to the generic "#Fel".
        /// </summary>
        private static string CellErrorToSwedish(CellError error) => error switch
        {
            CellError.UnknownRef => "#Referensfel",
            CellError.DivZero => "#DivMedNoll",
            CellError.ParseError => "#Tolkningsfel",
            CellError.CircularRef => "#Cirkelref",
            CellError.InvalidNumber => "#Ogiltigt tal",
            _ => "#Fel"
        };
    }
}
