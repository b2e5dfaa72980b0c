/*
 * Builds and maintains the main window's multi-pane workspace. RebuildPaneLayoutCore discards the
 * previous pane visuals and builds, for each pane view model, a data grid, a header strip, a stack
 * of overlays and an outer border. It then places the borders in PaneHostGrid with splitters
 * between them and passes the new grids to the column, user-block and chart refresh routines. Each
 * per-pane list field is filled in pane order, so index i in every list and in _vm.Panes refers to
 * the same pane. OnActivePaneChanged later re-points _activeGrid and restyles borders and frozen
 * columns without rebuilding anything.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views;

/// <summary>
/// Per-pane layout machinery: multi-pane layout rebuild, splitter sizing,
/// pane border chrome and active-pane tracking.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Pane-layout orchestration: builds the per-pane DataGrid hosts and the
    /// 1..4-pane splitter arrangement (2 = side-by-side, 3 = three side-by-side,
    /// 4 = 2x2), tagging each pane with a fixed 0..3 index and wiring the
    /// per-pane chart/Dupont overlays, empty-state content and header chrome.
    /// </summary>
    private void RebuildPaneLayoutCore()
    {
        // Everything is torn down before rebuilding: the host grid's children and definitions, and
        // every per-pane list. The loop below refills each list with exactly one entry per pane,
        // so the lists stay index-aligned with _vm.Panes.
        PaneHostGrid.Children.Clear();
        PaneHostGrid.RowDefinitions.Clear();
        PaneHostGrid.ColumnDefinitions.Clear();
        _paneGrids.Clear();
        _paneChartViews.Clear();
        _paneDupontViews.Clear();
        _paneBorders.Clear();
        _paneRightBlockHosts.Clear();
        _paneBottomBlockHosts.Clear();
        _paneEgnaAnteckningHosts.Clear();
        _paneContentHosts.Clear();

        int n = _vm.PaneCount;

        // One cell style instance is created per rebuild and shared by all pane grids.
        var cellSelectionStyle = CreateCellSelectionStyle();
        for (int i = 0; i < n; i++)
        {
            var paneVm = _vm.Panes[i];
            var grid = CreateDataGrid(paneVm);
            grid.CellStyle = cellSelectionStyle;
            grid.Tag = i; // fixed pane index – never changes, safe for event closures

            // The chart overlay: always present as a child, collapsed until shown.
            var chartView = new ChartPaneView { Visibility = Visibility.Collapsed };
            // This takes a per-iteration copy because a C# for-loop variable is a single variable
            // shared by all iterations. A lambda that captured i would see its final value n after
            // the loop.
            int paneIdx = i;
            chartView.ChartDoubleClicked += (_, _) => EditChartInPane(paneIdx);

            // The Dupont overlay, mirroring the chart overlay. Its DataContext is
            // bound to PlanViewModel.ActiveDupontPanel.
            var dupontView = new DupontPaneView { Visibility = Visibility.Collapsed };
            // The binding uses _vm as an explicit source, so every pane's Dupont overlay receives
            // the same ActiveDupontPanel object rather than something pane-specific.
            dupontView.SetBinding(FrameworkElement.DataContextProperty,
                new Binding(nameof(PlanViewModel.ActiveDupontPanel)) { Source = _vm });

            // Pane title label (shared model, read-only display)
            var headerLabel = new TextBlock
            {
                FontSize = 16, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 95)),
                Padding = new Thickness(6, 3, 6, 3),
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Explicit Source bindings tie the label text and header background to this pane's
            // view model, whatever DataContext the surrounding visual tree carries.
            headerLabel.SetBinding(TextBlock.TextProperty,
                new Binding(nameof(GridPaneViewModel.PaneHeaderLabel)) { Source = paneVm });

            var header = new Border();
            header.SetBinding(Border.BackgroundProperty,
                new Binding(nameof(GridPaneViewModel.PaneHeaderChromeBrush)) { Source = paneVm });

            // DockPanel for header chrome: close button docked right (but before
            // the label in child order so DockPanel sees it first), label fills
            // remaining space.
            var headerDock = new DockPanel { LastChildFill = true };

            var headerCloseButton = new Button
            {
                Tag = "PaneClose",
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 2, 8, 2),
                Cursor = Cursors.Hand, ToolTip = "Ta bort fönster",
                Focusable = false, VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new TextBlock
                {
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 12,
                    Text = "\uE8BB",
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 95)),
                },
            };
            // The close button is hidden when only one pane exists, so the last remaining pane
            // cannot be removed from its header.
            headerCloseButton.Visibility = n > 1 ? Visibility.Visible : Visibility.Collapsed;
            int paneIdxForClose = i;
            headerCloseButton.Click += (_, _) => _vm.RemovePaneAt(paneIdxForClose);

            // DockPanel places docked children in child order, each Dock.Right child to the left
            // of the previous one. Reading from the right edge, the header shows close, export,
            // print, and then the label filling what is left.
            DockPanel.SetDock(headerCloseButton, Dock.Right);
            headerDock.Children.Add(headerCloseButton);

            // Export/print icons (same chrome as close). Visibility is driven by
            // ShowPaneExportChrome.
            var headerExportButton = new Button
            {
                Tag = "PaneExport",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 2, 4, 2),
                Cursor = Cursors.Hand,
                ToolTip = "Exportera eller kopiera",
                Focusable = false,
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new TextBlock
                {
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 12,
                    Text = "\uEE71",
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 95)),
                },
            };
            // Export and print share this same visibility binding, so both icons appear or
            // disappear together when ShowPaneExportChrome changes.
            headerExportButton.SetBinding(UIElement.VisibilityProperty,
                new Binding(nameof(GridPaneViewModel.ShowPaneExportChrome))
                {
                    Source = paneVm,
                    Converter = BoolToVis,
                });
            int paneIdxExport = i;
            headerExportButton.Click += (_, ev) =>
            {
                // Marking the click handled stops the routed Click event from bubbling to
                // ancestors before the export menu is opened against this button.
                ev.Handled = true;
                ShowPaneExportMenu(headerExportButton, paneIdxExport);
            };
            DockPanel.SetDock(headerExportButton, Dock.Right);
            headerDock.Children.Add(headerExportButton);

            var headerPrintButton = new Button
            {
                Tag = "PanePrint",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 2, 4, 2),
                Cursor = Cursors.Hand,
                ToolTip = "Skriv ut…",
                Focusable = false,
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new TextBlock
                {
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 12,
                    Text = "\uE749",
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 95)),
                },
            };
            headerPrintButton.SetBinding(UIElement.VisibilityProperty,
                new Binding(nameof(GridPaneViewModel.ShowPaneExportChrome))
                {
                    Source = paneVm,
                    Converter = BoolToVis,
                });
            int paneIdxPrint = i;
            headerPrintButton.Click += (_, _) => PrintPane(paneIdxPrint);
            DockPanel.SetDock(headerPrintButton, Dock.Right);
            headerDock.Children.Add(headerPrintButton);

            headerDock.Children.Add(headerLabel); // last child fills remaining space
            header.Child = headerDock;

            // User block slots. Column 1 holds the optional right block, row 1
            // holds the optional bottom block. Their grid content is attached in
            // `RefreshUserBlockGridsForAllPanes` once the per-pane grids are built.
            var rightBlockHost = new Border { Visibility = Visibility.Collapsed }; // (row 0, column 1) — right of data grid
            var bottomBlockHost = new Border { Visibility = Visibility.Collapsed }; // (row 1, column 0) — under data grid
            // Both hosts are appended before the pane's other list entries, but still once per
            // iteration, so these lists stay aligned by pane index.
            _paneRightBlockHosts.Add(rightBlockHost);
            _paneBottomBlockHosts.Add(bottomBlockHost);

            // Data grid + chart
            var content = new Grid();
            // The two Auto columns and rows hug the data grid and its user blocks, and the
            // trailing star column and row absorb leftover space, so the data grid is not
            // stretched to fill the pane. For example, with the right block collapsed, column 1
            // sizes to zero and the grid sits flush left.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(grid, 0); Grid.SetColumn(grid, 0);
            Grid.SetRow(rightBlockHost, 0); Grid.SetColumn(rightBlockHost, 1);
            Grid.SetRow(bottomBlockHost, 1); Grid.SetColumn(bottomBlockHost, 0);
            content.Children.Add(grid);
            content.Children.Add(rightBlockHost);
            content.Children.Add(bottomBlockHost);

            // gridPaneHost is a single-cell Grid, so every child added to it occupies the same
            // area as the others.
            var gridPaneHost = new Grid();
            gridPaneHost.Children.Add(content);

            // The data grid's maximum size is clamped to the pane's actual rendered
            // size minus the user blocks beside and below it (via `AvailableSizeConverter`).
            var maxHeightBinding = new MultiBinding { Converter = AvailableSizeConverterInstance };
            // Height is paired with the bottom block and width with the right block, matching
            // where each block sits relative to the data grid.
            maxHeightBinding.Bindings.Add(new Binding(nameof(FrameworkElement.ActualHeight)) { Source = gridPaneHost });
            maxHeightBinding.Bindings.Add(new Binding(nameof(FrameworkElement.ActualHeight)) { Source = bottomBlockHost });
            grid.SetBinding(FrameworkElement.MaxHeightProperty, maxHeightBinding);

            var maxWidthBinding = new MultiBinding { Converter = AvailableSizeConverterInstance };
            maxWidthBinding.Bindings.Add(new Binding(nameof(FrameworkElement.ActualWidth)) { Source = gridPaneHost });
            maxWidthBinding.Bindings.Add(new Binding(nameof(FrameworkElement.ActualWidth)) { Source = rightBlockHost });
            grid.SetBinding(FrameworkElement.MaxWidthProperty, maxWidthBinding);

            // An overlay over the data grid for the empty state: an illustration
            // above a single hyperlinked headline navigating to the getting-started
            // help topic.
            var emptyHelpImage = new Image
            {
                Stretch = System.Windows.Media.Stretch.Uniform,
                MaxWidth = 360,
                MaxHeight = 240,
                Opacity = 0.42,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12),
            };
            emptyHelpImage.Source = LoadValravanLogoDecoded(480);

            var emptyHelpText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
            };
            var emptyHelpLink = new Hyperlink(new Run("Kom igång med Valravan"))
            {
                Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 95)),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            emptyHelpLink.Click += (_, _) => ShowHelpTopic("kom-igang");
            emptyHelpText.Inlines.Add(emptyHelpLink);
            HelpDescribe.SetKey(emptyHelpText, "kom-igång");

            var emptyHelpPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            emptyHelpPanel.Children.Add(emptyHelpImage);
            emptyHelpPanel.Children.Add(emptyHelpText);

            // Driven by this pane (only) being able to appear empty-looking.
            emptyHelpImage.SetBinding(UIElement.VisibilityProperty,
                new Binding(nameof(GridPaneViewModel.ShowsEmptyContentPlaceholder))
                {
                    Source = paneVm,
                    Converter = new BooleanToVisibilityConverter(),
                });

            // The help link also depends on `PlanViewModel.IsDocumentLoading`.
            var emptyHelpVisibility = new MultiBinding
            {
                Converter = Valravan.Welvoria.UI.Converters.EmptyStartHelpVisibilityConverter.Instance,
            };
            // The pane's placeholder flag is passed first and the window-level loading flag
            // second, and the converter receives the values in that order. The image above is
            // bound to the placeholder flag alone, so image and link can differ while a document
            // loads.
            emptyHelpVisibility.Bindings.Add(new Binding(nameof(GridPaneViewModel.ShowsEmptyContentPlaceholder)) { Source = paneVm });
            emptyHelpVisibility.Bindings.Add(new Binding(nameof(PlanViewModel.IsDocumentLoading)) { Source = _vm });
            emptyHelpText.SetBinding(UIElement.VisibilityProperty, emptyHelpVisibility);

            // Child order sets stacking in the shared cell, with later children drawn on top. The
            // empty-state panel covers the data grid content, the chart and Dupont overlays cover
            // the panel, and the own-notes slot is topmost.
            gridPaneHost.Children.Add(emptyHelpPanel);
            gridPaneHost.Children.Add(chartView);
            gridPaneHost.Children.Add(dupontView);
            // "Egna anteckningar": a per-pane own-notes slot, collapsed until used.
            var egnaAnteckningHost = new Border { Visibility = Visibility.Collapsed };
            gridPaneHost.Children.Add(egnaAnteckningHost);
            // Each list gets one entry per pane; _paneContentHosts stores this overlay host, not
            // the outer border.
            _paneEgnaAnteckningHosts.Add(egnaAnteckningHost);
            _paneContentHosts.Add(gridPaneHost);

            // paneContent keeps DockPanel's default LastChildFill, so the header docks to the top
            // and gridPaneHost fills the rest of the pane.
            var paneContent = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            paneContent.Children.Add(header);
            paneContent.Children.Add(gridPaneHost);

            var paneBorder = new Border
            {
                Child = paneContent,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(1),
                Tag = i, // fixed pane index – never changes, safe for event closures
            };
            // The handler is attached to the outer border in the preview (tunnelling) phase. It
            // therefore sees left-button presses anywhere in the pane, header and grid included,
            // before the inner controls handle them.
            paneBorder.PreviewMouseLeftButtonDown += PaneChrome_PreviewMouseLeftButtonDown;

            // These four entries are appended together at the end of the iteration, so each list
            // gains its entry for pane i at the same point.
            _paneGrids.Add(grid);
            _paneChartViews.Add(chartView);
            _paneDupontViews.Add(dupontView);
            _paneBorders.Add(paneBorder);
        }

        // Pane borders are placed according to the pane count; counts outside 1 to 4 match no
        // case, so nothing is added to PaneHostGrid. Panes sit at even column indices with Auto
        // splitter columns between them. With three panes, for example, columns 0, 2 and 4 hold
        // panes and columns 1 and 3 hold splitters.
        switch (n)
        {
            case 1:
                // A single pane gets no row or column definitions, so it fills the whole host
                // grid.
                PaneHostGrid.Children.Add(_paneBorders[0]);
                break;
            case 2:
                PaneHostGrid.ColumnDefinitions.Add(StarPaneColumn());
                PaneHostGrid.ColumnDefinitions.Add(SplitterColumn());
                PaneHostGrid.ColumnDefinitions.Add(StarPaneColumn());

                Grid.SetColumn(_paneBorders[0], 0);
                Grid.SetColumn(_paneBorders[1], 2);

                var pane2v = CreateVerticalPaneSplitter();
                Grid.SetColumn(pane2v, 1);
                SuppressSplitterDoubleClickAutofit(pane2v);

                PaneHostGrid.Children.Add(_paneBorders[0]);
                PaneHostGrid.Children.Add(_paneBorders[1]);
                PaneHostGrid.Children.Add(pane2v);
                break;
            case 3:
                PaneHostGrid.ColumnDefinitions.Add(StarPaneColumn());
                PaneHostGrid.ColumnDefinitions.Add(SplitterColumn());
                PaneHostGrid.ColumnDefinitions.Add(StarPaneColumn());
                PaneHostGrid.ColumnDefinitions.Add(SplitterColumn());
                PaneHostGrid.ColumnDefinitions.Add(StarPaneColumn());

                Grid.SetColumn(_paneBorders[0], 0);
                Grid.SetColumn(_paneBorders[1], 2);
                Grid.SetColumn(_paneBorders[2], 4);

                var pane3v1 = CreateVerticalPaneSplitter();
                var pane3v2 = CreateVerticalPaneSplitter();
                SuppressSplitterDoubleClickAutofit(pane3v1);
                SuppressSplitterDoubleClickAutofit(pane3v2);
                Grid.SetColumn(pane3v1, 1);
                Grid.SetColumn(pane3v2, 3);

                PaneHostGrid.Children.Add(_paneBorders[0]);
                PaneHostGrid.Children.Add(_paneBorders[1]);
                PaneHostGrid.Children.Add(_paneBorders[2]);
                PaneHostGrid.Children.Add(pane3v1);
                PaneHostGrid.Children.Add(pane3v2);
                break;
            case 4:
                // Four panes form a 2x2 grid, with rows and columns 0 and 2 holding panes and row
                // and column 1 holding splitters. Panes 0 and 1 fill the top row from left to
                // right, and panes 2 and 3 fill the bottom row.
                PaneHostGrid.RowDefinitions.Add(StarPaneRow());
                PaneHostGrid.RowDefinitions.Add(SplitterRow());
                PaneHostGrid.RowDefinitions.Add(StarPaneRow());
                PaneHostGrid.ColumnDefinitions.Add(StarPaneColumn());
                PaneHostGrid.ColumnDefinitions.Add(SplitterColumn());
                PaneHostGrid.ColumnDefinitions.Add(StarPaneColumn());

                Grid.SetRow(_paneBorders[0], 0); Grid.SetColumn(_paneBorders[0], 0);
                Grid.SetRow(_paneBorders[1], 0); Grid.SetColumn(_paneBorders[1], 2);
                Grid.SetRow(_paneBorders[2], 2); Grid.SetColumn(_paneBorders[2], 0);
                Grid.SetRow(_paneBorders[3], 2); Grid.SetColumn(_paneBorders[3], 2);

                // The top and bottom rows get separate vertical splitters, but both sit in column
                // 1 of the same grid and resize the shared column definitions. Dragging either one
                // therefore moves the column boundary for both rows.
                var pane4vTop = CreateVerticalPaneSplitter();
                var pane4vBot = CreateVerticalPaneSplitter();
                Grid.SetRow(pane4vTop, 0); Grid.SetColumn(pane4vTop, 1);
                Grid.SetRow(pane4vBot, 2); Grid.SetColumn(pane4vBot, 1);

                var pane4hSplitter = CreateHorizontalPaneSplitter();
                SuppressSplitterDoubleClickAutofit(pane4vTop);
                SuppressSplitterDoubleClickAutofit(pane4vBot);
                SuppressSplitterDoubleClickAutofit(pane4hSplitter);
                Grid.SetRow(pane4hSplitter, 1);
                Grid.SetColumn(pane4hSplitter, 0);
                // Spanning all three columns, the horizontal splitter also covers the centre cell
                // where the splitter row and splitter column cross.
                Grid.SetColumnSpan(pane4hSplitter, 3);

                PaneHostGrid.Children.Add(_paneBorders[0]);
                PaneHostGrid.Children.Add(_paneBorders[1]);
                PaneHostGrid.Children.Add(_paneBorders[2]);
                PaneHostGrid.Children.Add(_paneBorders[3]);
                PaneHostGrid.Children.Add(pane4vTop);
                PaneHostGrid.Children.Add(pane4vBot);
                PaneHostGrid.Children.Add(pane4hSplitter);
                break;
        }

        // FindIndex returns the position of the first pane whose IsActive is set, and that grid
        // becomes _activeGrid. This lookup relies on an active pane existing whenever any grid was
        // built.
        _activeGrid = _paneGrids.Count > 0
            ? _paneGrids[_vm.Panes.ToList().FindIndex(p => p.IsActive)]
            : null;

        // Borders are styled only after all pane borders exist, because UpdatePaneBorders walks
        // _paneBorders by index.
        UpdatePaneBorders();

        for (int i = 0; i < _paneGrids.Count; i++)
        {
            // Columns are built for each grid from its own pane view model, which relies on
            // _paneGrids and _vm.Panes sharing indices.
            RebuildColumnsForGrid(_paneGrids[i], _vm.Panes[i]);
        }

        // Reattach each per-pane user block slot to this rebuild's pane grids
        // (see `RefreshUserBlockGridsForAllPanes`).
        RefreshUserBlockGridsForAllPanes();

        UpdatePaneChartVisibility();

        // Once the new chart views exist, a pane that has IsShowingChart set and a selected chart
        // gets that chart shown again. A pane with no selected chart is skipped even if
        // IsShowingChart is set.
        for (int i = 0; i < _paneChartViews.Count; i++)
        {
            var paneVm = _vm.Panes[i];
            if (paneVm.IsShowingChart && paneVm.SelectedChart != null)
            {
                ShowChartInPane(i, paneVm.SelectedChart, false);
            }
        }
    }

    /// <summary>
    /// Runs when the active pane changes and, unlike a rebuild, only re-points _activeGrid and
    /// refreshes styling. If no pane is active, or the index lies beyond the built grids,
    /// _activeGrid keeps its previous value.
    /// </summary>
    private void OnActivePaneChanged()
    {
        int activeIndex = _vm.Panes.ToList().FindIndex(p => p.IsActive);
        if (activeIndex >= 0 && activeIndex < _paneGrids.Count)
        {
            _activeGrid = _paneGrids[activeIndex];
        }

        UpdatePaneBorders();
        SyncFrozenColumnCountsForAllPanes();
        // The formula bar update is deferred rather than run at once, and it comes last, after
        // _activeGrid has been updated.
        DeferUpdateFormulaBar();
    }

    /// <summary>
    /// Freezes the leading columns of each pane grid up to that pane's first plan-year column, so
    /// those columns stay in place during horizontal scrolling. The loop stops at the shorter of
    /// the two lists.
    /// </summary>
    private void SyncFrozenColumnCountsForAllPanes()
    {
        for (int i = 0; i < _paneGrids.Count && i < _vm.Panes.Count; i++)
        {
            // DataGrid freezes its leftmost FrozenColumnCount columns, and Math.Max keeps at least
            // one column frozen. For example, an index of 3 freezes columns 0 to 2, while an index
            // of 0 or less still freezes column 0.
            _paneGrids[i].FrozenColumnCount = Math.Max(1, FirstPlanYearColumnIndexForPane(_vm.Panes[i]));
        }
    }

    /// <summary>
    /// Highlights the active pane's border when more than one pane is shown.
    /// </summary>
    private void UpdatePaneBorders()
    {
        // With two or more panes, the active pane gets a 3-pixel border and each other pane 1
        // pixel. With a single pane the thickness is 0, so only the brush changes and no border
        // shows.
        bool multiPane = _paneBorders.Count > 1;
        // Taking the minimum keeps indexing in range if the border list and the pane view models
        // differ in length.
        int count = Math.Min(_paneBorders.Count, _vm.Panes.Count);
        for (int i = 0; i < count; i++)
        {
            bool isActive = _vm.Panes[i].IsActive;
            _paneBorders[i].BorderBrush = isActive ? ActivePaneBorderBrush : InactivePaneBorderBrush;
            _paneBorders[i].BorderThickness = multiPane
                ? (isActive ? new Thickness(3) : new Thickness(1))
                : new Thickness(0);
        }
    }

    /// <summary>
    /// Star-sized pane column with a minimum width.
    /// </summary>
    private static ColumnDefinition StarPaneColumn() => new()
    {
        Width = new GridLength(1, GridUnitType.Star),
        MinWidth = 120,
    };

    /// <summary>
    /// Star-sized pane row with a minimum height.
    /// </summary>
    private static RowDefinition StarPaneRow() => new()
    {
        Height = new GridLength(1, GridUnitType.Star),
        MinHeight = 80,
    };

    /// <summary>
    /// Auto sizing lets the splitter column take the splitter's own 4-pixel width. A new definition
    /// is built on each call because a ColumnDefinition can belong to only one grid's collection.
    /// </summary>
    private static ColumnDefinition SplitterColumn() => new() { Width = GridLength.Auto };

    /// <summary>
    /// Row counterpart of SplitterColumn, used only between the two pane rows of the four-pane
    /// layout.
    /// </summary>
    private static RowDefinition SplitterRow() => new() { Height = GridLength.Auto };

    /// <summary>
    /// Builds a 4-pixel splitter for an Auto column. PreviousAndNext makes a drag resize the pane
    /// columns on both sides, and their MinWidth of 120 limits how far it can go. Both alignments
    /// are stretched, so the Auto resize direction resolves to columns because the splitter is
    /// narrower than it is tall.
    /// </summary>
    private static GridSplitter CreateVerticalPaneSplitter()
    {
        var splitter = new GridSplitter
        {
            Width = 4,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
        };
        splitter.Background = new SolidColorBrush(Color.FromRgb(221, 221, 221));
        return splitter;
    }

    /// <summary>
    /// Builds the splitter for the Auto row between the top and bottom panes. ResizeDirection is
    /// set to Rows explicitly, and each star row's MinHeight of 80 bounds the drag.
    /// </summary>
    private static GridSplitter CreateHorizontalPaneSplitter()
    {
        var splitter = new GridSplitter
        {
            Height = 4,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            ResizeDirection = GridResizeDirection.Rows,
        };
        splitter.Background = new SolidColorBrush(Color.FromRgb(221, 221, 221));
        return splitter;
    }
}
