/*
 * Wraps one SheetInstance together with its type definition for display. It holds the row
 * collection and optional grids for right-hand blocks, bottom blocks and notes. The grid
 * properties notify on change, so a view can attach or replace them after construction.
 */
using System.Collections.ObjectModel;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels
{
    public class SheetViewModel : ViewModelBase
    {
        private UserBlockGridViewModel _rightBlockGrid;
        private UserBlockGridViewModel _bottomBlockGrid;
        private EgnaAnteckningGridViewModel _egnaAnteckningGrid;

        public SheetInstance Sheet { get; }
        public SheetTypeDefinition TypeDefinition { get; }
        /// <summary>
        /// Label and SheetTypeId read through to the instance on each access, so they reflect model
        /// changes but raise no notification themselves.
        /// </summary>
        public string Label => Sheet.Label;
        public string SheetTypeId => Sheet.SheetTypeId;
        public string Category { get; }

        /// <summary>Block till höger om användarrader (M…T), om aktiv + Tabyta.</summary>
        public UserBlockGridViewModel RightBlockGrid
        {
            get => _rightBlockGrid;
            set => SetProperty(ref _rightBlockGrid, value);
        }

        /// <summary>Block under tabellen (UB.., A…), om aktiv + Tabyta.</summary>
        public UserBlockGridViewModel BottomBlockGrid
        {
            get => _bottomBlockGrid;
            set => SetProperty(ref _bottomBlockGrid, value);
        }

        /// <summary>Grid för egna anteckningar.</summary>
        public EgnaAnteckningGridViewModel EgnaAnteckningGrid
        {
            get => _egnaAnteckningGrid;
            set => SetProperty(ref _egnaAnteckningGrid, value);
        }

        public ObservableCollection<RowViewModel> Rows { get; } = new ObservableCollection<RowViewModel>();

        public SheetViewModel(SheetInstance sheet, SheetTypeDefinition typeDef)
        {
            Sheet = sheet;
            TypeDefinition = typeDef;
            // A null type definition, or one whose category is null, gives the category "other".
            Category = typeDef?.Category ?? "other";
        }
    }
}
