/*
 * Drives the main window's right-hand side context column and its floating helper windows from
 * view-model flags. ApplySideContextPanelVisibility reads which side panels are wanted and puts
 * the shared column into one of three layouts: hidden, a 32-pixel collapsed strip, or expanded
 * with a restored or default width. Each Apply…Visibility method for a helper window closes it, or
 * lazily creates and shows it owned by this window. Its Closed handler clears the cached field and
 * sets the matching view-model flag back to false, so the flag and the window stay in step.
 * Further methods move keyboard focus to a formula target cell, possibly one in a user block
 * region, and close every helper window when the main window closes.
 */
using Microsoft.Win32;
using Valravan.Welvoria.Domain.Planning;
using IoPath = System.IO.Path;
using MahApps.Metro.Controls;
using Valravan.Welvoria.UI.ViewModels;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.ComponentModel;

namespace Valravan.Welvoria.UI.Views
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Writes the vertical labels shown on the collapsed strips. The tree header joins the plan
        /// name and scenario with " · " only when the scenario is enabled and non-blank: plan "P"
        /// with scenario "S" gives "P · S", while a blank scenario gives just "P". A tooltip is set
        /// to null whenever its text is blank, so no empty tooltip pops up.
        /// </summary>
        private void UpdateCollapsedSidePanelLabels()
        {
            var title = _vm.PlanDisplayName ?? "";
            // Both conditions must hold; a whitespace-only scenario name counts as absent.
            var hasScenario = _vm.ShowActiveScenarioInHeader
                && !string.IsNullOrWhiteSpace(_vm.ActiveScenarioDisplayName);
            var scenarioName = hasScenario ? (_vm.ActiveScenarioDisplayName ?? "") : "";
            var headerText = hasScenario ? $"{title} · {scenarioName}" : title;
            TreeCollapsedPlanVerticalText.Text = headerText;
            TreeCollapsedPlanVerticalText.ToolTip = string.IsNullOrWhiteSpace(headerText) ? null : headerText;

            VagnCollapsedTitleVerticalText.Text = _vm.VagnToolsPanelTitle ?? "";
            VagnCollapsedTitleVerticalText.ToolTip = string.IsNullOrWhiteSpace(_vm.VagnToolsPanelTitle)
                ? null
                : _vm.VagnToolsPanelTitle;
            var projTitle = _vm.ProjektrapportToolsPanelTitle ?? "";
            ProjektrapportCollapsedTitleVerticalText.Text = projTitle;
            ProjektrapportCollapsedTitleVerticalText.ToolTip = string.IsNullOrWhiteSpace(projTitle) ? null : projTitle;
            var egenTitle = _vm.EgenRapportToolsPanelTitle ?? "";
            EgenRapportCollapsedTitleVerticalText.Text = egenTitle;
            EgenRapportCollapsedTitleVerticalText.ToolTip = string.IsNullOrWhiteSpace(egenTitle) ? null : egenTitle;
            var dupontTitle = _vm.DupontToolsPanelTitle ?? "";
            DupontCollapsedTitleVerticalText.Text = dupontTitle;
            DupontCollapsedTitleVerticalText.ToolTip = string.IsNullOrWhiteSpace(dupontTitle) ? null : dupontTitle;
            var snabbTitle = _vm.SnabbdiagramToolsPanelTitle ?? "";
            SnabbdiagramCollapsedTitleVerticalText.Text = snabbTitle;
            SnabbdiagramCollapsedTitleVerticalText.ToolTip = string.IsNullOrWhiteSpace(snabbTitle) ? null : snabbTitle;
            var komboTitle = _vm.KombodiagramToolsPanelTitle ?? "";
            KombodiagramCollapsedTitleVerticalText.Text = komboTitle;
            KombodiagramCollapsedTitleVerticalText.ToolTip = string.IsNullOrWhiteSpace(komboTitle) ? null : komboTitle;
        }

        /// <summary>
        /// All side panels share one grid column and one splitter, so this works out the column
        /// layout from every panel's flag at once and then sets each panel's border, expanded
        /// chrome, collapsed strip, toggle glyph and tooltip. Each exit path ends by refreshing the
        /// collapsed labels.
        /// </summary>
        private void ApplySideContextPanelVisibility()
        {
            // The Vagn border serves both the Vagn and the Ao side panel, so either flag shows it.
            var showVagn = _vm.ShowVagnSidePanel || _vm.ShowAoSidePanel;
            var showProjektrapport = _vm.IsProjektrapportPanelVisible;
            var showEgen = _vm.IsEgenRapportPanelVisible;
            var showDupont = _vm.IsDupontPanelVisible;
            var showSnabb = _vm.IsSnabbdiagramPanelVisible;
            var showKombo = _vm.IsKombodiagramPanelVisible;

            // With nothing to show, the column and splitter shrink to zero width and every border
            // is collapsed, so no empty strip is left behind.
            if (!showVagn && !showProjektrapport && !showEgen && !showDupont && !showSnabb && !showKombo)
            {
                VagnToolsColumn.Width = new GridLength(0);
                VagnToolsColumn.MinWidth = 0;
                VagnToolsSplitterColumn.Width = new GridLength(0);
                VagnToolsSplitter.Visibility = Visibility.Collapsed;
                VagnToolsBorder.Visibility = Visibility.Collapsed;
                ProjektrapportToolsBorder.Visibility = Visibility.Collapsed;
                EgenRapportToolsBorder.Visibility = Visibility.Collapsed;
                DupontToolsBorder.Visibility = Visibility.Collapsed;
                SnabbdiagramToolsBorder.Visibility = Visibility.Collapsed;
                KombodiagramToolsBorder.Visibility = Visibility.Collapsed;
                UpdateCollapsedSidePanelLabels();
                return;
            }

            VagnToolsBorder.Visibility = showVagn ? Visibility.Visible : Visibility.Collapsed;
            ProjektrapportToolsBorder.Visibility = showProjektrapport ? Visibility.Visible : Visibility.Collapsed;
            EgenRapportToolsBorder.Visibility = showEgen ? Visibility.Visible : Visibility.Collapsed;
            DupontToolsBorder.Visibility = showDupont ? Visibility.Visible : Visibility.Collapsed;
            SnabbdiagramToolsBorder.Visibility = showSnabb ? Visibility.Visible : Visibility.Collapsed;
            KombodiagramToolsBorder.Visibility = showKombo ? Visibility.Visible : Visibility.Collapsed;

            // After the early return at least one panel is visible, so this test depends in effect
            // only on _vagnToolsPaneCollapsed.
            if ((showVagn || showProjektrapport || showEgen || showDupont || showSnabb || showKombo) && _vagnToolsPaneCollapsed)
            {
                // Collapsed layout: a fixed 32-pixel column holds only the collapsed strips, and
                // the splitter is hidden so the user cannot drag this narrow column wider.
                VagnToolsColumn.Width = new GridLength(32);
                VagnToolsColumn.MinWidth = 0;
                VagnToolsSplitterColumn.Width = new GridLength(0);
                VagnToolsSplitter.Visibility = Visibility.Collapsed;
                VagnToolsExpandedChrome.Visibility = Visibility.Collapsed;
                VagnToolsCollapsedStrip.Visibility = showVagn ? Visibility.Visible : Visibility.Collapsed;
                ProjektrapportToolsExpandedChrome.Visibility = Visibility.Collapsed;
                ProjektrapportToolsCollapsedStrip.Visibility = showProjektrapport ? Visibility.Visible : Visibility.Collapsed;
                EgenRapportToolsExpandedChrome.Visibility = Visibility.Collapsed;
                EgenRapportToolsCollapsedStrip.Visibility = showEgen ? Visibility.Visible : Visibility.Collapsed;
                DupontToolsExpandedChrome.Visibility = Visibility.Collapsed;
                DupontToolsCollapsedStrip.Visibility = showDupont ? Visibility.Visible : Visibility.Collapsed;
                SnabbdiagramToolsExpandedChrome.Visibility = Visibility.Collapsed;
                SnabbdiagramToolsCollapsedStrip.Visibility = showSnabb ? Visibility.Visible : Visibility.Collapsed;
                KombodiagramToolsExpandedChrome.Visibility = Visibility.Collapsed;
                KombodiagramToolsCollapsedStrip.Visibility = showKombo ? Visibility.Visible : Visibility.Collapsed;
                // In the collapsed state every panel's pane and strip toggle buttons get the same
                // glyph and their show-panel tooltips, whether or not that panel is visible.
                VagnToolsPaneToggleGlyph.Text = "\uE76C";
                VagnToolsCollapsedToggleGlyph.Text = "\uE76C";
                ProjektrapportToolsPaneToggleGlyph.Text = "\uE76C";
                ProjektrapportToolsCollapsedToggleGlyph.Text = "\uE76C";
                EgenRapportToolsPaneToggleGlyph.Text = "\uE76C";
                EgenRapportToolsCollapsedToggleGlyph.Text = "\uE76C";
                DupontToolsPaneToggleGlyph.Text = "\uE76C";
                DupontToolsCollapsedToggleGlyph.Text = "\uE76C";
                SnabbdiagramToolsPaneToggleGlyph.Text = "\uE76C";
                SnabbdiagramToolsCollapsedToggleGlyph.Text = "\uE76C";
                KombodiagramToolsPaneToggleGlyph.Text = "\uE76C";
                KombodiagramToolsCollapsedToggleGlyph.Text = "\uE76C";
                VagnToolsPaneToggleButton.ToolTip = "Visa mallpanel";
                VagnToolsCollapsedToggleButton.ToolTip = "Visa mallpanel";
                ProjektrapportToolsPaneToggleButton.ToolTip = "Visa projektrapportpanel";
                ProjektrapportToolsCollapsedToggleButton.ToolTip = "Visa projektrapportpanel";
                EgenRapportToolsPaneToggleButton.ToolTip = "Visa egen rapportpanel";
                EgenRapportToolsCollapsedToggleButton.ToolTip = "Visa egen rapportpanel";
                DupontToolsPaneToggleButton.ToolTip = "Visa Du Pont-panelen";
                DupontToolsCollapsedToggleButton.ToolTip = "Visa Du Pont-panelen";
                SnabbdiagramToolsPaneToggleButton.ToolTip = "Visa snabbdiagram-panelen";
                SnabbdiagramToolsCollapsedToggleButton.ToolTip = "Visa snabbdiagram-panelen";
                KombodiagramToolsPaneToggleButton.ToolTip = "Visa kombodiagram-panelen";
                KombodiagramToolsCollapsedToggleButton.ToolTip = "Visa kombodiagram-panelen";
            }
            else
            {
                // Default width follows the widest visible panel type: 360 for Projektrapport,
                // EgenRapport or Kombodiagram, else 320 for Dupont or Snabbdiagram, else 280. For
                // example, Dupont and Vagn together give 320.
                var defaultWidth = showProjektrapport || showEgen || showKombo
                    ? 360.0
                    : showDupont || showSnabb ? 320.0 : 280.0;
                // The width saved before collapsing is reused only if its value is at least 150.
                // For example, a saved 100 with Projektrapport visible gives a width of 360.
                var restored = _vagnToolsWidthBeforeCollapse.Value >= 150
                    ? _vagnToolsWidthBeforeCollapse
                    : new GridLength(defaultWidth);
                VagnToolsColumn.Width = restored;
                // The minimum width uses the same grouping as the default width (300, 260 or 150).
                // A restored width may be below this minimum, and then the grid's MinWidth limits
                // it.
                VagnToolsColumn.MinWidth = showProjektrapport || showEgen || showKombo ? 300 : (showDupont || showSnabb ? 260 : 150);
                // Auto width brings back the splitter column, so the user can resize the side
                // column again.
                VagnToolsSplitterColumn.Width = GridLength.Auto;
                VagnToolsSplitter.Visibility = Visibility.Visible;
                VagnToolsExpandedChrome.Visibility = showVagn ? Visibility.Visible : Visibility.Collapsed;
                VagnToolsCollapsedStrip.Visibility = Visibility.Collapsed;
                ProjektrapportToolsExpandedChrome.Visibility = showProjektrapport ? Visibility.Visible : Visibility.Collapsed;
                ProjektrapportToolsCollapsedStrip.Visibility = Visibility.Collapsed;
                EgenRapportToolsExpandedChrome.Visibility = showEgen ? Visibility.Visible : Visibility.Collapsed;
                EgenRapportToolsCollapsedStrip.Visibility = Visibility.Collapsed;
                DupontToolsExpandedChrome.Visibility = showDupont ? Visibility.Visible : Visibility.Collapsed;
                DupontToolsCollapsedStrip.Visibility = Visibility.Collapsed;
                SnabbdiagramToolsExpandedChrome.Visibility = showSnabb ? Visibility.Visible : Visibility.Collapsed;
                SnabbdiagramToolsCollapsedStrip.Visibility = Visibility.Collapsed;
                KombodiagramToolsExpandedChrome.Visibility = showKombo ? Visibility.Visible : Visibility.Collapsed;
                KombodiagramToolsCollapsedStrip.Visibility = Visibility.Collapsed;
                // Only visible panels get the expanded-state glyph and their hide-panel tooltips;
                // hidden panels keep whatever they were last given.
                if (showVagn)
                {
                    VagnToolsPaneToggleGlyph.Text = "\uE76B";
                    VagnToolsCollapsedToggleGlyph.Text = "\uE76B";
                    VagnToolsPaneToggleButton.ToolTip = "Dölj mallpanel";
                    VagnToolsCollapsedToggleButton.ToolTip = "Dölj mallpanel";
                }

                if (showProjektrapport)
                {
                    ProjektrapportToolsPaneToggleGlyph.Text = "\uE76B";
                    ProjektrapportToolsCollapsedToggleGlyph.Text = "\uE76B";
                    ProjektrapportToolsPaneToggleButton.ToolTip = "Dölj projektrapportpanel";
                    ProjektrapportToolsCollapsedToggleButton.ToolTip = "Dölj projektrapportpanel";
                    // Queued at Loaded priority so the autofit runs after the newly shown content
                    // has gone through layout. Several visible panels can each queue a call.
                    Dispatcher.BeginInvoke(new Action(AutofitSideContextPanelToContent), DispatcherPriority.Loaded);
                }

                if (showEgen)
                {
                    EgenRapportToolsPaneToggleGlyph.Text = "\uE76B";
                    EgenRapportToolsCollapsedToggleGlyph.Text = "\uE76B";
                    EgenRapportToolsPaneToggleButton.ToolTip = "Dölj egen rapportpanel";
                    EgenRapportToolsCollapsedToggleButton.ToolTip = "Dölj egen rapportpanel";
                    Dispatcher.BeginInvoke(new Action(AutofitSideContextPanelToContent), DispatcherPriority.Loaded);
                }

                // Unlike the other report panels, Dupont does not queue an autofit.
                if (showDupont)
                {
                    DupontToolsPaneToggleGlyph.Text = "\uE76B";
                    DupontToolsCollapsedToggleGlyph.Text = "\uE76B";
                    DupontToolsPaneToggleButton.ToolTip = "Dölj Du Pont-panelen";
                    DupontToolsCollapsedToggleButton.ToolTip = "Dölj Du Pont-panelen";
                }

                if (showSnabb)
                {
                    SnabbdiagramToolsPaneToggleGlyph.Text = "\uE76B";
                    SnabbdiagramToolsCollapsedToggleGlyph.Text = "\uE76B";
                    SnabbdiagramToolsPaneToggleButton.ToolTip = "Dölj snabbdiagram-panelen";
                    SnabbdiagramToolsCollapsedToggleButton.ToolTip = "Dölj snabbdiagram-panelen";
                    Dispatcher.BeginInvoke(new Action(AutofitSideContextPanelToContent), DispatcherPriority.Loaded);
                }

                if (showKombo)
                {
                    KombodiagramToolsPaneToggleGlyph.Text = "\uE76B";
                    KombodiagramToolsCollapsedToggleGlyph.Text = "\uE76B";
                    KombodiagramToolsPaneToggleButton.ToolTip = "Dölj kombodiagram-panelen";
                    KombodiagramToolsCollapsedToggleButton.ToolTip = "Dölj kombodiagram-panelen";
                    Dispatcher.BeginInvoke(new Action(AutofitSideContextPanelToContent), DispatcherPriority.Loaded);
                }
            }

            UpdateCollapsedSidePanelLabels();
        }

        /// <summary>
        /// Kept as a separate entry point that simply runs the shared side-panel layout.
        /// </summary>
        private void ApplyVagnToolsPanelVisibility() => ApplySideContextPanelVisibility();

        /// <summary>
        /// Keeps the VagnOrdna window in step with ShowVagnOrdnaPanel. The window is closed when no
        /// plan is loaded or the flag is off; otherwise one instance is reused, or created on first
        /// need.
        /// </summary>
        private void ApplyVagnOrdnaPanelVisibility()
        {
            if (_vm.Plan == null || !_vm.ShowVagnOrdnaPanel)
            {
                // Closing fires the Closed handler, which clears the field, so the next request
                // builds a new window.
                _vagnOrdnaWindow?.Close();
                return;
            }

            if (_vagnOrdnaWindow == null)
            {
                _vagnOrdnaWindow = WithClosingWaitCursor(new VagnOrdnaWindow());
                _vagnOrdnaWindow.Owner = this;
                // Runs however the window closes. It clears the cached field, and resets the flag
                // only when it is still set, for example when the user closes the window with its
                // own close button.
                _vagnOrdnaWindow.Closed += (_, _) =>
                {
                    _vagnOrdnaWindow = null;
                    if (_vm.ShowVagnOrdnaPanel)
                        _vm.ShowVagnOrdnaPanel = false;
                };
            }

            // Rebound on every call so the window always follows the main window's current
            // DataContext.
            _vagnOrdnaWindow.DataContext = DataContext;
            ShowAuxiliary(_vagnOrdnaWindow);
        }

        /// <summary>
        /// Works like ApplyVagnOrdnaPanelVisibility for the VagnSummering window and its
        /// ShowVagnSummeringPanel flag, with the same lazy creation, shared DataContext and flag
        /// reset on close.
        /// </summary>
        private void ApplyVagnSummeringPanelVisibility()
        {
            if (_vm.Plan == null || !_vm.ShowVagnSummeringPanel)
            {
                _vagnSummeringWindow?.Close();
                return;
            }

            if (_vagnSummeringWindow == null)
            {
                _vagnSummeringWindow = WithClosingWaitCursor(new VagnSummeringWindow());
                _vagnSummeringWindow.Owner = this;
                _vagnSummeringWindow.Closed += (_, _) =>
                {
                    _vagnSummeringWindow = null;
                    if (_vm.ShowVagnSummeringPanel)
                        _vm.ShowVagnSummeringPanel = false;
                };
            }

            _vagnSummeringWindow.DataContext = DataContext;
            ShowAuxiliary(_vagnSummeringWindow);
        }

        /// <summary>
        /// Works like the VagnOrdna and VagnSummering methods, for the bulk vakanskurva window and
        /// ShowVakanskurvaBulkPanel.
        /// </summary>
        private void ApplyVakanskurvaBulkPanelVisibility()
        {
            if (_vm.Plan == null || !_vm.ShowVakanskurvaBulkPanel)
            {
                _vakanskurvaBulkWindow?.Close();
                return;
            }

            if (_vakanskurvaBulkWindow == null)
            {
                _vakanskurvaBulkWindow = WithClosingWaitCursor(new VakanskurvaBulkWindow());
                _vakanskurvaBulkWindow.Owner = this;
                _vakanskurvaBulkWindow.Closed += (_, _) =>
                {
                    _vakanskurvaBulkWindow = null;
                    if (_vm.ShowVakanskurvaBulkPanel)
                        _vm.ShowVakanskurvaBulkPanel = false;
                };
            }

            _vakanskurvaBulkWindow.DataContext = DataContext;
            ShowAuxiliary(_vakanskurvaBulkWindow);
        }

        /// <summary>
        /// Works like the other vakanskurva method, for the Ao window and ShowVakanskurvaAoPanel.
        /// </summary>
        private void ApplyVakanskurvaAoPanelVisibility()
        {
            if (_vm.Plan == null || !_vm.ShowVakanskurvaAoPanel)
            {
                _vakanskurvaAoWindow?.Close();
                return;
            }

            if (_vakanskurvaAoWindow == null)
            {
                _vakanskurvaAoWindow = WithClosingWaitCursor(new VakanskurvaAoWindow());
                _vakanskurvaAoWindow.Owner = this;
                _vakanskurvaAoWindow.Closed += (_, _) =>
                {
                    _vakanskurvaAoWindow = null;
                    if (_vm.ShowVakanskurvaAoPanel)
                        _vm.ShowVakanskurvaAoPanel = false;
                };
            }

            _vakanskurvaAoWindow.DataContext = DataContext;
            ShowAuxiliary(_vakanskurvaAoWindow);
        }

        /// <summary>
        /// Shows investment parameters for the current Vagn sheet. The window gets its own view
        /// model, built from the sheet's parameters, the plan's first year and year count, and a
        /// base year worked out for that sheet.
        /// </summary>
        private void ApplyInvestmentParametersWindowVisibility()
        {
            if (_vm.Plan == null || !_vm.ShowInvestmentParametersWindow)
            {
                _investmentParametersWindow?.Close();
                return;
            }

            var sheetId = _vm.CurrentVagnSheetId;
            // Without a current sheet the method returns quietly: the flag stays on but no window
            // is shown.
            if (sheetId == null) return;

            // An existing window is shown as it is. Its view model keeps the sheet it was created
            // for, even if the current sheet has since changed.
            if (_investmentParametersWindow == null)
            {
                var ip = _vm.GetOrCreateCurrentVagnInvestmentParameters();
                // If no parameter set can be got or created, nothing is shown and the flag is left
                // as it is.
                if (ip == null) return;
                var baseYear = InvestmentParametersBaseYear.ForSheet(_vm.Plan, sheetId);
                var ipVm = new InvestmentParametersWindowViewModel(
                    _vm, sheetId, ip, _vm.Plan.Settings.FirstYear, _vm.Plan.Settings.NrOfYears, baseYear);
                _investmentParametersWindow = WithClosingWaitCursor(new InvestmentParametersWindow
                {
                    Owner = this,
                    DataContext = ipVm
                });
                _investmentParametersWindow.Closed += (_, _) =>
                {
                    // The view model is read from the window before the field is cleared, because
                    // once the field is null it cannot be unregistered.
                    var ipVmClose = _investmentParametersWindow?.DataContext as InvestmentParametersWindowViewModel;
                    if (ipVmClose != null)
                        _vm.UnregisterInvestmentParametersWindow(ipVmClose);
                    _investmentParametersWindow = null;
                    if (_vm.ShowInvestmentParametersWindow)
                        _vm.ShowInvestmentParametersWindow = false;
                };
            }

            ShowAuxiliary(_investmentParametersWindow);
        }

        /// <summary>
        /// Opens the investeringskalkyl window for the current Vagn sheet with its own view model.
        /// As with the investment parameters window, a missing sheet makes the call a silent no-op,
        /// and an existing window is reused as it is.
        /// </summary>
        private void ApplyInvesteringskalkylWindowVisibility()
        {
            if (_vm.Plan == null || !_vm.ShowInvesteringskalkylWindow)
            {
                _investeringskalkylWindow?.Close();
                return;
            }

            var sheetId = _vm.CurrentVagnSheetId;
            if (sheetId == null) return;

            if (_investeringskalkylWindow == null)
            {
                var vm = new InvesteringskalkylWindowViewModel(_vm, sheetId);
                _investeringskalkylWindow = WithClosingWaitCursor(new InvesteringskalkylWindow
                {
                    Owner = this,
                    DataContext = vm
                });
                _investeringskalkylWindow.Closed += (_, _) =>
                {
                    // The view model is disposed when its window closes, so each reopen builds a
                    // fresh one.
                    var vmClose = _investeringskalkylWindow?.DataContext as InvesteringskalkylWindowViewModel;
                    vmClose?.Dispose();
                    _investeringskalkylWindow = null;
                    if (_vm.ShowInvesteringskalkylWindow)
                        _vm.ShowInvesteringskalkylWindow = false;
                };
            }

            ShowAuxiliary(_investeringskalkylWindow);
        }

        /// <summary>
        /// Opens the user-formula window. A new view model is registered with the main view model
        /// on creation and unregistered when the window closes.
        /// </summary>
        private void ApplyAnvandarformlerWindowVisibility()
        {
            if (_vm.Plan == null || !_vm.ShowAnvandarformlerWindow)
            {
                _anvandarformlerWindow?.Close();
                return;
            }

            if (_anvandarformlerWindow == null)
            {
                var vm = new AnvandarformlerWindowViewModel(_vm);
                _vm.RegisterAnvandarformlerWindow(vm);
                _anvandarformlerWindow = WithClosingWaitCursor(new AnvandarformlerWindow
                {
                    Owner = this,
                    DataContext = vm
                });
                _anvandarformlerWindow.Closed += (_, _) =>
                {
                    var vmClose = _anvandarformlerWindow?.DataContext as AnvandarformlerWindowViewModel;
                    if (vmClose != null)
                        _vm.UnregisterAnvandarformlerWindow(vmClose);
                    _anvandarformlerWindow = null;
                    if (_vm.ShowAnvandarformlerWindow)
                        _vm.ShowAnvandarformlerWindow = false;
                };
            }
            else
            {
                // When the window already exists, its view model refreshes its catalog instead of
                // being rebuilt, so reopening shows current formulas.
                var vm = (_anvandarformlerWindow.DataContext as AnvandarformlerWindowViewModel);
                vm?.RefreshCatalog();
            }

            ShowAuxiliary(_anvandarformlerWindow);
        }

        /// <summary>
        /// Moves focus to the cell a user formula belongs to. The work is queued at Background
        /// priority so that pending layout and rendering finish first. A target whose fields are
        /// incomplete for its kind is ignored.
        /// </summary>
        private void FocusUserFormulaTarget(UserFormulaTarget target)
        {
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                // A structured cell needs both a row id and a year; if either is missing, nothing
                // happens.
                if (target.Kind == UserFormulaTargetKind.StructuredCell && target.RowId != null && target.Year is { } y)
                {
                    FocusStructuredUserFormulaCell(target.RowId, y);
                    return;
                }

                // A user-block cell needs the region kind, row and column all present.
                if (target.Kind == UserFormulaTargetKind.UserBlockCell &&
                    target.BlockKind is { } bk && target.BlockRow is { } br && target.BlockCol is { } bc)
                {
                    FocusUserBlockCell(bk, br, bc);
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Finds the row by an exact, case-sensitive id match in the active grid, scrolls it into
        /// view and selects the cell for the year. If the year has no column, it falls back to the
        /// first column. If there is no grid or no matching row, nothing happens.
        /// </summary>
        private void FocusStructuredUserFormulaCell(string rowId, int year)
        {
            if (_activeGrid == null)
                return;
            RowViewModel? row = null;
            foreach (var item in _activeGrid.Items)
            {
                if (item is RowViewModel rvm && string.Equals(rvm.RowId, rowId, StringComparison.Ordinal))
                {
                    row = rvm;
                    break;
                }
            }

            if (row == null)
                return;
            // The layout is updated before scrolling so that row containers exist and
            // ScrollIntoView can find the row.
            _activeGrid.UpdateLayout();
            _activeGrid.ScrollIntoView(row);
            var col = FindColumnForYear(year);
            if (col != null)
                SelectSpreadsheetCell(row, col);
            else if (_activeGrid.Columns.Count > 0)
                SelectSpreadsheetCell(row, _activeGrid.Columns[0]);
            // Deferred so the formula bar reads the new selection after it has been applied.
            DeferUpdateFormulaBar();
        }

        /// <summary>
        /// Focuses a cell in the right or bottom user-block grid of the active pane. A collapsed
        /// region is expanded first. The row is matched against RowIndex, and the column is
        /// one-based: col 1 selects Columns[0], and col 0 or anything past the column count is
        /// rejected.
        /// </summary>
        private void FocusUserBlockCell(UserBlockRegionKind kind, int row, int col)
        {
            // If no pane is flagged active, pane 0 is used.
            var paneIndex = _vm.Panes.ToList().FindIndex(p => p.IsActive);
            if (paneIndex < 0)
                paneIndex = 0;

            var sheet = _vm.ActivePane.SelectedSheet?.Sheet;
            if (sheet?.UserBlocks != null)
            {
                var region = kind == UserBlockRegionKind.Right ? sheet.UserBlocks.Right : sheet.UserBlocks.Bottom;
                // The region must be expanded, and its grids rebuilt, before its host can hold a
                // grid to search.
                if (region?.IsCollapsed == true)
                {
                    _vm.SetUserBlockCollapsed(sheet, kind, false);
                    RefreshUserBlockGridsForPane(paneIndex);
                }
            }

            // The host lists are indexed by pane; ElementAtOrDefault returns null for an index
            // beyond them, and the method then stops.
            var host = kind == UserBlockRegionKind.Right
                ? _paneRightBlockHosts.ElementAtOrDefault(paneIndex)
                : _paneBottomBlockHosts.ElementAtOrDefault(paneIndex);
            if (host == null)
                return;
            var grid = FindDescendant<DataGrid>(host);
            if (grid == null)
                return;
            UserBlockRowViewModel? blockRow = null;
            foreach (var item in grid.Items)
            {
                if (item is UserBlockRowViewModel rvm && rvm.RowIndex == row)
                {
                    blockRow = rvm;
                    break;
                }
            }

            if (blockRow == null || col <= 0 || col > grid.Columns.Count)
                return;

            grid.UpdateLayout();
            grid.ScrollIntoView(blockRow);
            var gridColumn = grid.Columns[col - 1];
            // The old selection is cleared so that only the target cell is selected, and it
            // becomes the current cell too.
            grid.SelectedCells.Clear();
            var cellInfo = new DataGridCellInfo(blockRow, gridColumn);
            grid.CurrentCell = cellInfo;
            grid.SelectedCells.Add(cellInfo);
            // The formula bar is synced from the block grid, then its text box, so both show the
            // focused cell.
            SyncFormulaBarFromUserBlockGrid(grid);
            SyncFormulaBarTextBox();
        }

        /// <summary>
        /// Asks the view model to confirm closing, with an optional save. If that declines, the
        /// close is cancelled and every helper window stays open.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_vm.ConfirmCloseWithOptionalSave())
            {
                e.Cancel = true;
                return;
            }

            // The helper windows are closed under a busy cursor before the base close runs. Each
            // Closed handler clears its field and resets its flag.
            using (UiBusyCursor.Begin())
            {
                _investmentParametersWindow?.Close();
                _investeringskalkylWindow?.Close();
                _anvandarformlerWindow?.Close();
                _vagnSummeringWindow?.Close();
                _vagnOrdnaWindow?.Close();
                _vakanskurvaBulkWindow?.Close();
                _vakanskurvaAoWindow?.Close();
                _formulaFunctionHelpWindow?.Close();
                _helpWindow?.Close();
                base.OnClosing(e);
            }
        }

        /// <summary>
        /// Closes the same helper windows as OnClosing, without asking for confirmation, inside a
        /// busy-cursor scope.
        /// </summary>
        private void CloseNonModalAuxiliaryWindows()
        {
            UiBusyCursor.Run(() =>
            {
                _investmentParametersWindow?.Close();
                _investeringskalkylWindow?.Close();
                _anvandarformlerWindow?.Close();
                _vagnSummeringWindow?.Close();
                _vagnOrdnaWindow?.Close();
                _vakanskurvaBulkWindow?.Close();
                _vakanskurvaAoWindow?.Close();
                _formulaFunctionHelpWindow?.Close();
                _helpWindow?.Close();
            });
        }

        /// <summary>
        /// Attaches closing feedback and returns the same window, so creation and attachment fit in
        /// one assignment.
        /// </summary>
        private static T WithClosingWaitCursor<T>(T window) where T : Window
        {
            UiBusyCursor.AttachClosingFeedback(window);
            return window;
        }
    }
}
