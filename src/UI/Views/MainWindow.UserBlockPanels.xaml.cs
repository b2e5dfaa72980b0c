/*
 * Builds and wires two kinds of grid UI inside the main window: in-place editing for the
 * EgnaAnteckning grid, and the user block panels shown to the right of or below a pane's table.
 * For EgnaAnteckning, a typed character is parked in _egnaAnteckningPendingEditChar before
 * BeginEdit, and the editing TextBox's Loaded handler then consumes it. _egnaAnteckningIsEditing
 * is set in BeginningEdit and cleared in CellEditEnding, and the preview handlers read it to stay
 * out of a running edit. SetUserBlockHost shows either a create button or a full panel. That panel
 * builds a collapsible header, a lettered DataGrid and size limits bound to the pane, and the
 * DataGrid follows the table's scrolling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;
using TextBox = System.Windows.Controls.TextBox;
using Valravan.Welvoria.UI.ViewModels;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.Views;

public partial class MainWindow : MetroWindow
{
    /// <summary>
    /// Each cell edit creates a new TextBox from this factory. The Loaded handler captures col, so
    /// every column's template reads and writes its own column.
    /// </summary>
    private DataTemplate BuildEgnaAnteckningEditTemplate(int col)
    {
        var template = new DataTemplate();
        var tb = new FrameworkElementFactory(typeof(TextBox));
        tb.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        tb.SetValue(Control.FontFamilyProperty, new FontFamily("Segoe UI"));
        tb.SetValue(Control.FontSizeProperty, 11.5);
        tb.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        tb.SetValue(Control.PaddingProperty, new Thickness(3, 1, 3, 1));
        // Tag carries the same column number the template was built for.
        tb.SetValue(FrameworkElement.TagProperty, col);
        // Loaded runs when the grid places the editor in the cell, which is after BeginEdit has
        // returned, so the pending character set by PreviewTextInput is already there.
        tb.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
        {
            if (s is not TextBox box)
                return;
            // A pending character replaces the whole content and puts the caret after it, so
            // typing "7" on a cell holding "120" starts an edit showing just "7".
            if (_egnaAnteckningPendingEditChar is not null)
            {
                // The field is cleared right after use, so a later edit started some other way
                // loads the stored value instead of reusing the old keystroke.
                box.Text = _egnaAnteckningPendingEditChar;
                box.CaretIndex = box.Text.Length;
                _egnaAnteckningPendingEditChar = null;
            }
            else if (box.DataContext is EgnaAnteckningRowViewModel vm)
            {
                // Without a pending character, the value from GetRaw is loaded fully selected, so
                // the first keystroke overwrites it.
                box.Text = vm.GetRaw(col);
                box.SelectAll();
            }
            else
                box.SelectAll();

            // Focus moves into the box so the following keystrokes land in it rather than in the
            // grid.
            box.Focus();
        }));
        template.VisualTree = tb;
        return template;
    }

    /// <summary>
    /// Starts an edit when the user types on a selected cell that is not being edited. This skips
    /// read-only plans, empty input, a missing current cell, and rows that are not
    /// EgnaAnteckningRowViewModel.
    /// </summary>
    private void EgnaAnteckningGrid_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // During an edit the text must flow into the TextBox normally, so the handler steps aside.
        if (_egnaAnteckningIsEditing)
            return;
        if (_vm.IsReadOnly)
            return;
        if (sender is not DataGrid dg)
            return;
        if (string.IsNullOrEmpty(e.Text))
            return;
        if (dg.CurrentCell.Column is null || dg.CurrentCell.Item is not EgnaAnteckningRowViewModel)
            return;

        // The character is stored before BeginEdit because BeginEdit leads to the template's
        // Loaded handler, which reads it.
        _egnaAnteckningPendingEditChar = e.Text;
        dg.BeginEdit();
        // Marking the input handled stops further routing of this keystroke, so the character
        // reaches the cell only through the pending field.
        e.Handled = true;
    }

    /// <summary>
    /// Space clears the selected cell without opening an editor. It uses SelectedCells[0], which
    /// with single selection is the one chosen cell.
    /// </summary>
    private void EgnaAnteckningGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_egnaAnteckningIsEditing)
            return;
        if (_vm.IsReadOnly)
            return;
        if (e.Key != Key.Space)
            return;

        if (sender is not DataGrid dg)
            return;

        if (dg.SelectedCells.Count == 0)
            return;

        if (dg.SelectedCells[0].Item is not EgnaAnteckningRowViewModel vm)
            return;

        // IndexOf gives -1 for a column not in the grid, so colIndex becomes 0 and the guard below
        // exits. The second column gives 1 + 1 = 2.
        var colIndex = dg.Columns.IndexOf(dg.SelectedCells[0].Column) + 1; // 1–12
        if (colIndex <= 0)
            return;

        // Writing an empty string through SetFromEdit goes the same way as a committed edit.
        // RefreshCells then updates the visible cells.
        vm.SetFromEdit(colIndex, "");
        vm.RefreshCells();
        // The key is marked handled so the grid does no further handling of this Space.
        e.Handled = true;
    }

    private void EgnaAnteckningGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (_vm.IsReadOnly)
        {
            e.Cancel = true;
            return;
        }

        // Set only when the edit is allowed. While it is true, the two preview handlers ignore
        // input.
        _egnaAnteckningIsEditing = true;
    }

    private void EgnaAnteckningGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Cleared before any early return, so a cancelled edit also lets the preview handlers work
        // again.
        _egnaAnteckningIsEditing = false;

        // Cancelled edits are not written back, and the cell keeps its previous value.
        if (e.EditAction != DataGridEditAction.Commit)
            return;
        if (sender is not DataGrid dg)
            return;

        if (e.Row?.Item is not EgnaAnteckningRowViewModel vm)
            return;

        var colIndex = dg.Columns.IndexOf(e.Column) + 1; // 1–12
        if (colIndex <= 0)
            return;

        // EditingElement can be the TextBox itself or an element around it, so the visual tree is
        // searched as a fallback.
        TextBox? tb = e.EditingElement as TextBox;
        if (tb is null && e.EditingElement is DependencyObject depObj)
            tb = FindDescendant<TextBox>(depObj);

        if (tb is null)
            return;

        // Same write-then-refresh pair as the Space handler: the raw text goes to column colIndex,
        // then the cells are redrawn.
        vm.SetFromEdit(colIndex, tb.Text);
        vm.RefreshCells();
    }

    /// <summary>
    /// Sätter innehållet i en block-host (högerblock eller hjälpfält under tabellen) baserat på
    /// aktuell VM-grid state.
    /// </summary>
    /// <param name="host">Borderelementet som håller blocket.</param>
    /// <param name="gridVm">Block-VM:en (eller null om inget block finns).</param>
    /// <param name="paneIndex">Pane-indexet (0 = A, 1 = B).</param>
    /// <param name="kind">Block-typen (höger / under).</param>
    private void SetUserBlockHost(
        Border host,
        UserBlockGridViewModel? gridVm,
        int paneIndex,
        UserBlockRegionKind kind)
    {
        // A block counts as absent when there is no view model or either dimension is zero or
        // negative, for example 3 rows by 0 columns.
        if (gridVm is null || gridVm.RowCount <= 0 || gridVm.ColCount <= 0)
        {
            // Tomt block: visa "+ Egna hjälpfält"-knapp höger om tabellen (kind=Right) eller under (kind=Bottom).
            // Klick skapar blocket via PlanViewModel.CreateUserBlock.
            if (!_vm.IsReadOnly && _vm.Panes.ElementAtOrDefault(paneIndex)?.SelectedSheet?.Sheet is not null)
            {
                // The create button appears only when the plan is editable and the pane has a
                // selected sheet to attach the block to.
                host.Child = BuildCreateUserBlockAffordance(paneIndex, kind);
                host.Visibility = Visibility.Visible;
            }
            else
            {
                // Otherwise the host is emptied and collapsed, so it takes no layout space.
                host.Child = null;
                host.Visibility = Visibility.Collapsed;
            }
            return;
        }

        // Every call builds a new panel and replaces the host's previous child.
        host.Child = BuildUserBlockPanel(gridVm, paneIndex);
        host.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Liten "+ Egna hjälpfält"-knapp i block-hosten när inget block finns.
    /// Klick anropar <see cref="PlanViewModel.CreateUserBlock"/> utifrån
    /// <paramref name="kind"/>: Right → höger-block (lika många rader som tabellen × 2 kolumner);
    /// Bottom → under-block (5 rader × (årskolumner + 1) kolumner).
    /// </summary>
    private FrameworkElement BuildCreateUserBlockAffordance(int paneIndex, UserBlockRegionKind kind)
    {
        var btn = new Button
        {
            Content = "+ Egna hjälpfält",
            FontSize = 11,
            Padding = new Thickness(8, 2, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = kind == UserBlockRegionKind.Right ? VerticalAlignment.Top : VerticalAlignment.Top,
            Margin = kind == UserBlockRegionKind.Right
                ? new Thickness(6, 0, 0, 0)
                : new Thickness(0, 2, 0, 0),
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(0x1E, 0x3A, 0x5F)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xD0)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            ToolTip = kind == UserBlockRegionKind.Right
                ? "Skapa ett eget hjälpfält till höger om tabellen"
                : "Skapa ett eget hjälpfält under tabellen",
            Focusable = false,
        };

        // The pane and sheet are looked up again at click time, so the block goes to whatever
        // sheet is selected then.
        btn.Click += (_, _) =>
        {
            // The pane is activated before creating, so the click also moves focus to that pane.
            TryActivatePane(paneIndex);
            var pane = _vm.Panes.ElementAtOrDefault(paneIndex);
            var sheet = pane?.SelectedSheet?.Sheet;
            if (pane is null || sheet is null)
                return;

            // Both counts are raised to at least 1. A pane with 0 rows still gets a one-row right
            // block.
            int cols = Math.Max(1, _vm.YearColumns.Count);
            int rows = Math.Max(1, pane.Rows.Count);

            int blockRows;
            int blockCols;
            // With 10 year columns and 25 table rows, Right gives 25 rows × 2 columns and Bottom
            // gives 5 rows × 11 columns.
            if (kind == UserBlockRegionKind.Right)
            {
                blockRows = rows;
                blockCols = 2;
            }
            else
            {
                blockRows = 5;
                blockCols = cols + 1;
            }

            // The pane's block grids are rebuilt only when CreateUserBlock reports success.
            var ok = _vm.CreateUserBlock(sheet, kind, blockRows, blockCols);
            if (ok)
                RefreshUserBlockGridsForPane(paneIndex);
        };

        // Rotera 90° för höger-knappen så den står vertikalt jämte tabellen.
        if (kind == UserBlockRegionKind.Right)
        {
            btn.LayoutTransform = new RotateTransform(90);
        }

        return btn;
    }

    /// <summary>
    /// Focusable is false so clicking the button does not take keyboard focus away from the grid.
    /// </summary>
    private Button BuildUserBlockGrowButton(string text, string tooltip, Action onClick)
    {
        var btn = new Button
        {
            Content = text,
            FontSize = 10.5,
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(3, 0, 0, 0),
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(0x1E, 0x3A, 0x5F)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            ToolTip = tooltip,
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center,
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// Builds the bordered panel: a header with buttons and title, and the block's DataGrid below
    /// it. The panel's maximum size is tied to the pane's content area.
    /// </summary>
    private FrameworkElement BuildUserBlockPanel(UserBlockGridViewModel gridVm, int paneIndex)
    {
        var titleLabel = new TextBlock
        {
            Text = gridVm.Title,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x60, 0x60, 0x60)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 3, 6, 2)
        };

        // LastChildFill lets the title, added last, take the space left between the right-docked
        // buttons and the left-docked collapse arrow.
        var header = new DockPanel { LastChildFill = true, Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xEC, 0xEC)) };

        var sheetRef = _vm.Panes.ElementAtOrDefault(paneIndex)?.SelectedSheet?.Sheet;

        // Knappar i rubrikraden dockas till höger; MDL2 Trash2 = \uE74D.
        var panelButtons = new List<UIElement>();
        // Delete and grow buttons exist only for editable plans. panelButtons collects them so
        // collapsing can hide them together.
        if (!_vm.IsReadOnly)
        {
            var btnDelete = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(3, 0, 0, 0),
                Cursor = Cursors.Hand,
                ToolTip = "Ta bort hela blocket",
                Focusable = false,
                VerticalAlignment = VerticalAlignment.Center,
                Content = new TextBlock
                {
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 11,
                    Text = "\uE74D",
                    Foreground = new SolidColorBrush(Color.FromRgb(0x1E, 0x3A, 0x5F)),
                }
            };
            btnDelete.Click += (_, _) =>
            {
                var pane = _vm.Panes.ElementAtOrDefault(paneIndex);
                var sheet = pane?.SelectedSheet?.Sheet;
                if (pane is null || sheet is null)
                    return;

                // The grids are rebuilt only if DeleteEntireUserBlock returns true, so a refused
                // delete leaves the panel as it is.
                if (_vm.DeleteEntireUserBlock(sheet, gridVm.Kind))
                    RefreshUserBlockGridsForPane(paneIndex);
            };
            // The delete button is added first among the right-docked items, so it sits at the far
            // right and the grow button lands to its left.
            DockPanel.SetDock(btnDelete, Dock.Right);
            header.Children.Add(btnDelete);
            panelButtons.Add(btnDelete);

            // Utökar blocket med en kolumn (högerblock) eller en rad (block under tabellen).
            if (gridVm.Kind == UserBlockRegionKind.Right)
            {
                var btnGrow = BuildUserBlockGrowButton(
                    text: "+KOLUMN",
                    tooltip: "Lägg till kolumn",
                    onClick: () => OnGrowButtonClick(paneIndex, gridVm.Kind));
                DockPanel.SetDock(btnGrow, Dock.Right);
                header.Children.Add(btnGrow);
                panelButtons.Add(btnGrow);
            }
            else
            {
                var btnGrow = BuildUserBlockGrowButton(
                    text: "+RAD",
                    tooltip: "Lägg till rad",
                    onClick: () => OnGrowButtonClick(paneIndex, gridVm.Kind));
                DockPanel.SetDock(btnGrow, Dock.Right);
                header.Children.Add(btnGrow);
                panelButtons.Add(btnGrow);
            }
        }

        // The arrow glyph is kept in a variable so ApplyCollapsed can swap it between "▼" and "▶".
        var arrowText = new TextBlock
        {
            Text = "▼",
            FontSize = 8,
            Foreground = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };

        var collapseBtn = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(3, 2, 3, 2),
            Cursor = Cursors.Hand,
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center,
            Content = arrowText,
        };
        DockPanel.SetDock(collapseBtn, Dock.Left);
        header.Children.Add(collapseBtn);

        // The title is added after the docked children so LastChildFill gives it the remaining
        // width.
        header.Children.Add(titleLabel);

        var dataGridElement = BuildUserBlockDataGrid(gridVm, paneIndex);

        var isRight = gridVm.Kind == UserBlockRegionKind.Right;
        var panel = new DockPanel
        {
            LastChildFill = true,
            Margin = gridVm.Kind == UserBlockRegionKind.Right
                ? new Thickness(6, 0, 0, 0)
                : new Thickness(0, 6, 0, 0),
        };
        // The header is docked to the top, and the DataGrid, added last, fills the rest of the
        // panel.
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        panel.Children.Add(dataGridElement);

        var panelBorder = new Border
        {
            Child = panel,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xD0)),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF7, 0xF7))
        };

        // Shared by the click handler and the initial restore below, so a rebuilt panel comes up
        // in the same state the user left it in.
        void ApplyCollapsed(bool collapsed)
        {
            dataGridElement.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            arrowText.Text = collapsed ? "▶" : "▼";
            foreach (var btn in panelButtons)
                btn.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;

            // Högerblocket roteras 90° i kollapsat läge.
            if (isRight)
            {
                // Only the right block's border gets a transform. Clearing it to null brings back
                // the normal layout when expanded.
                panelBorder.LayoutTransform = collapsed ? new RotateTransform(90) : null;
            }
        }

        // The new state is read from gridVm.IsCollapsed, not from what is on screen. Two quick
        // clicks therefore toggle twice.
        collapseBtn.Click += (_, _) =>
        {
            var newState = !gridVm.IsCollapsed;
            gridVm.IsCollapsed = newState;
            // Besides IsCollapsed, the state is stored in the plan's region.
            if (_vm.Panes.ElementAtOrDefault(paneIndex)?.SelectedSheet?.Sheet is { } sheet)
                _vm.SetUserBlockCollapsed(sheet, gridVm.Kind, newState);
            // When no sheet is selected, only the view model flag changes. The visuals are still
            // updated.
            ApplyCollapsed(newState);
        };

        // Återställ sparat kollapsläge.
        ApplyCollapsed(gridVm.IsCollapsed);

        // Size limits are set only when this pane's content grid is registered. The other limits
        // also depend on whether the opposite host exists.
        if (_paneContentHosts.ElementAtOrDefault(paneIndex) is { } contentGrid)
        {
            if (gridVm.Kind == UserBlockRegionKind.Bottom)
            {
                if (_paneRightBlockHosts.ElementAtOrDefault(paneIndex) is { } rightHost)
                {
                    // These are bindings to ActualWidth/ActualHeight, not fixed values, so the
                    // limits are recalculated whenever the content area or the other host resizes.
                    panelBorder.SetBinding(FrameworkElement.MaxWidthProperty,
                        AvailableExtentBinding(
                            new Binding("ActualWidth") { Source = contentGrid },
                            new Binding("ActualWidth") { Source = rightHost }));
                }

                // The second value is a fixed binding to MinTableExtentHeight, so the converter
                // works from the content height and that constant.
                panelBorder.SetBinding(FrameworkElement.MaxHeightProperty,
                    AvailableExtentBinding(
                        new Binding("ActualHeight") { Source = contentGrid },
                        new Binding { Source = MinTableExtentHeight }));
            }
            else if (gridVm.Kind == UserBlockRegionKind.Right)
            {
                if (_paneBottomBlockHosts.ElementAtOrDefault(paneIndex) is { } under)
                {
                    // Mirrors the bottom case: the right block's height limit combines the content
                    // height with the bottom host's height, and its width limit uses
                    // MinTableExtentWidth.
                    panelBorder.SetBinding(FrameworkElement.MaxHeightProperty,
                        AvailableExtentBinding(
                            new Binding("ActualHeight") { Source = contentGrid },
                            new Binding("ActualHeight") { Source = under }));
                }

                panelBorder.SetBinding(FrameworkElement.MaxWidthProperty,
                    AvailableExtentBinding(
                        new Binding("ActualWidth") { Source = contentGrid },
                        new Binding { Source = MinTableExtentWidth }));
            }
        }

        return panelBorder;
    }

    /// <summary>
    /// Wraps two bindings for AvailableSizeConverterInstance. The converter receives the total
    /// first and the second binding after it.
    /// </summary>
    private static MultiBinding AvailableExtentBinding(BindingBase total, BindingBase subtract)
    {
        return new MultiBinding
        {
            Converter = AvailableSizeConverterInstance,
            Bindings = { total, subtract },
        };
    }

    private DataGrid BuildUserBlockDataGrid(UserBlockGridViewModel gridVm, int paneIndex)
    {
        var isBottom = gridVm.Kind == UserBlockRegionKind.Bottom;
        var isRight = gridVm.Kind == UserBlockRegionKind.Right;
        // Each grid direction that is kept in step with the table hides its scrollbar. Bottom
        // blocks follow the table horizontally and right blocks follow it vertically.
        var dataGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserReorderColumns = false,
            CanUserSortColumns = false,
            SelectionUnit = DataGridSelectionUnit.Cell,
            SelectionMode = DataGridSelectionMode.Single,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
            VerticalGridLinesBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
            HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeaderWidth = 0,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11.5,
            Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF7, 0xF7)),
            BorderThickness = new Thickness(0),
            ItemsSource = gridVm.Rows,
            HorizontalScrollBarVisibility = isBottom ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = isRight ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Auto,
        };

        // Every block grid gets its own style instance from CreateCellSelectionStyle.
        dataGrid.CellStyle = CreateCellSelectionStyle();

        // Column numbers run from 1 to ColCount and become letter headers through
        // ColumnNumberToLetters. Each column has display and edit templates bound to its number.
        for (var col = 1; col <= gridVm.ColCount; col++)
        {
            dataGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = UserBlockRegion.ColumnNumberToLetters(col),
                HeaderStyle = CenteredColumnHeaderStyle,
                Width = new DataGridLength(80),
                CellTemplate = BuildUserBlockDisplayTemplate(col),
                CellEditingTemplate = BuildUserBlockEditTemplate(col),
            });
        }

        dataGrid.BeginningEdit += UserBlockGrid_BeginningEdit;
        dataGrid.CellEditEnding += UserBlockGrid_CellEditEnding;
        dataGrid.SelectedCellsChanged += UserBlockGrid_SelectedCellsChanged;
        dataGrid.PreviewTextInput += UserBlockGrid_PreviewTextInput;
        // A point-mode insert that succeeds ends the handler, so the pane is activated only for
        // ordinary clicks.
        dataGrid.PreviewMouseLeftButtonDown += (s, e) =>
        {
            if (s is DataGrid mouseGrid && TryUserBlockPointModeInsert(mouseGrid, e))
                return;
            TryActivatePane(paneIndex);
        };
        dataGrid.PreviewMouseRightButtonDown += UserBlockGrid_PreviewMouseRightButtonDown;
        // The handlers attached above are shared by all block grids. The Tag tuple keeps this
        // grid's pane index, kind and column count with the grid itself.
        dataGrid.Tag = (paneIndex, kind: gridVm.Kind, colCount: gridVm.ColCount);

        // The menu is created empty. UserBlockGrid_ContextMenuOpened runs each time it opens.
        var contextMenu = new ContextMenu();
        contextMenu.Opened += UserBlockGrid_ContextMenuOpened;
        dataGrid.ContextMenu = contextMenu;

        // Frys kolumn A (rad-namn): vid horisontell skroll ska rad-etiketterna förbli synliga.
        if (isBottom && dataGrid.Columns.Count > 0)
        {
            // Bottom blocks also get a trailing read-only column numbered ColCount + 1, for
            // example 12 when ColCount is 11. It starts at zero width and has no editing template.
            dataGrid.FrozenColumnCount = 1;

            // Extra skrivskyddad kolumn sist, från början 0 bred.
            dataGrid.Columns.Add(new DataGridTemplateColumn
            {
                IsReadOnly = true,
                MinWidth = 0,
                Width = new DataGridLength(0),
                CellTemplate = BuildUserBlockDisplayTemplate(gridVm.ColCount + 1),
            });

            // Only grids with at least one column are bottom-synced. A right block goes to the
            // vertical sync instead.
            WireBottomBlockTableSync(dataGrid, paneIndex);
        }
        else if (isRight)
        {
            WireRightBlockTableSync(dataGrid, paneIndex);
        }

        return dataGrid;
    }

    /// <summary>
    /// The captured locals below are per-grid state shared by the local functions and the
    /// Loaded/Unloaded handlers. An out-of-range paneIndex leaves the grid unsynced.
    /// </summary>
    private void WireBottomBlockTableSync(DataGrid blockGrid, int paneIndex)
    {
        // The index check covers both negative values and panes that have no table grid
        // registered.
        if (paneIndex < 0 || paneIndex >= _paneGrids.Count)
            return;

        var tableGrid = _paneGrids[paneIndex];
        ScrollViewer? tableScroll = null;
        ScrollViewer? blockScroll = null;
        ScrollViewer? hookedSv = null;

        // Första kolumnen följer tabellens första kolumn och blocket skrollas i sidled med tabellen.
        void SyncWithTable()
        {
            // Nothing happens until Loaded has found the table's ScrollViewer.
            if (tableScroll is null)
                return;

            // The block's first column copies the table's first column's actual width, so their
            // boundaries line up.
            if (blockGrid.Columns.Count > 0 && tableGrid.Columns.Count > 0)
                SetColumnWidthIfChanged(blockGrid.Columns[0], tableGrid.Columns[0].ActualWidth);

            // The block's ScrollViewer is found lazily on first use and cached until Cleanup
            // resets it.
            blockScroll ??= FindDescendant<ScrollViewer>(blockGrid);
            // Copying the horizontal offset on every ScrollChanged keeps the block scrolled
            // sideways with the table.
            blockScroll?.ScrollToHorizontalOffset(tableScroll.HorizontalOffset);
        }

        void OnScrollSync(object sender, ScrollChangedEventArgs e) => SyncWithTable();

        // Unhooks from the table's ScrollViewer so it stops calling into a grid that left the
        // tree, and clears the cache so the next Loaded searches again.
        void Cleanup()
        {
            if (hookedSv is not null)
            {
                hookedSv.ScrollChanged -= OnScrollSync;
                hookedSv = null;
            }
            tableScroll = null;
            blockScroll = null;
        }

        // Loaded can fire each time the grid re-enters the visual tree. Hooking happens here
        // rather than at build time because the table's ScrollViewer exists only after its
        // template is applied.
        blockGrid.Loaded += (_, _) =>
        {
            var sv = FindDescendant<ScrollViewer>(tableGrid);
            // If the same viewer is already hooked, the handler returns, so ScrollChanged never
            // gets a second subscription.
            if (sv is null || ReferenceEquals(hookedSv, sv))
                return;

            // A different viewer replaces the old one, which is unsubscribed first.
            if (hookedSv is not null)
                hookedSv.ScrollChanged -= OnScrollSync;
            tableScroll = sv;
            hookedSv = sv;
            hookedSv.ScrollChanged += OnScrollSync;

            SyncWithTable();
        };

        // Unloaded pairs with Loaded, so a rebuilt panel does not leave a handler on the table.
        blockGrid.Unloaded += (_, _) => Cleanup();
    }

    /// <summary>
    /// Changes below half a pixel are ignored. An actual width of 80.2 against 80.6 differs by 0.4,
    /// so Width is left alone, and repeated scroll events do not keep resetting it.
    /// </summary>
    private static void SetColumnWidthIfChanged(DataGridColumn col, double width)
    {
        // The new width is set as a fixed pixel length.
        if (Math.Abs(col.ActualWidth - width) > 0.5)
            col.Width = new DataGridLength(width);
    }

    /// <summary>
    /// Same hook, unhook and cache pattern as the bottom sync, but it copies only the vertical
    /// offset and does no column width matching.
    /// </summary>
    private void WireRightBlockTableSync(DataGrid blockGrid, int paneIndex)
    {
        if (paneIndex < 0 || paneIndex >= _paneGrids.Count)
            return;

        var tableGrid = _paneGrids[paneIndex];
        ScrollViewer? tableScroll = null;
        ScrollViewer? blockScroll = null;
        ScrollViewer? hookedSv = null;

        // Högerblocket skrollas i höjdled med tabellen.
        void SyncWithTable()
        {
            if (tableScroll is null)
                return;

            // The block's ScrollViewer is cached after the first lookup, and the table's vertical
            // offset is applied to it on every table scroll.
            blockScroll ??= FindDescendant<ScrollViewer>(blockGrid);
            blockScroll?.ScrollToVerticalOffset(tableScroll.VerticalOffset);
        }

        void OnRightScrollSync(object sender, ScrollChangedEventArgs e) => SyncWithTable();

        void Cleanup()
        {
            if (hookedSv is not null)
            {
                hookedSv.ScrollChanged -= OnRightScrollSync;
                hookedSv = null;
            }
            tableScroll = null;
            blockScroll = null;
        }

        // Guarded the same way as the bottom version: repeated Loaded events for the same viewer
        // add no second ScrollChanged handler.
        blockGrid.Loaded += (_, _) =>
        {
            var sv = FindDescendant<ScrollViewer>(tableGrid);
            if (sv is null || ReferenceEquals(hookedSv, sv))
                return;

            if (hookedSv is not null)
                hookedSv.ScrollChanged -= OnRightScrollSync;
            tableScroll = sv;
            hookedSv = sv;
            hookedSv.ScrollChanged += OnRightScrollSync;

            SyncWithTable();
        };

        // The subscription is removed on Unloaded, mirroring the bottom block.
        blockGrid.Unloaded += (_, _) => Cleanup();
    }
}
