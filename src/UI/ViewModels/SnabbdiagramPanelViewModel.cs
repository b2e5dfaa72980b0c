using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels
{
    /// <summary>
    /// Panel Snabbdiagram för egen rapport: ledtext för diagramnamn och scenariokryssrutor som styr vilka serier som redovisas.
    /// All state läses/skrivs dirigerat via <see cref="PlanViewModel"/> (ingen lokal kopia av diagramobjektet).
    /// </summary>
    public sealed class SnabbdiagramPanelViewModel : ViewModelBase
    {
        private readonly PlanViewModel _planVm;
        private readonly ChartDefinition _chart;
        private string _chartName;
        /// <summary>
        /// While this is true, OnScenarioSelectionChanged ignores changes, so rebuilding the
        /// options never writes a partial selection back to the chart.
        /// </summary>
        private bool _suppressScenarioNotify;

        public SnabbdiagramPanelViewModel(PlanViewModel planVm, ChartDefinition chart)
        {
            _planVm = planVm;
            _chart = chart;
            _chartName = chart.Name ?? "";
            ScenarioOptions = new ObservableCollection<SnabbdiagramScenarioOptionViewModel>();
            RefreshScenarioOptions();
        }

        public ChartDefinition Chart => _chart;

        public ObservableCollection<SnabbdiagramScenarioOptionViewModel> ScenarioOptions { get; }

        public bool HasScenarioOptions => ScenarioOptions.Count > 0;

        public bool CanEdit => !_planVm.IsReadOnly;

        /// <summary>
        /// Syftet med detta set är att snabbpanelens TextBox redigerar diagramnamnet i planen.
        /// Utan detta fält skulle panelen endast kunna visa namnet utan att kunna uppdatera det.
        /// </summary>
        public string ChartName
        {
            get => _chartName;
            set
            {
                // The trimmed text is stored and shown before the checks below. An empty name, or
                // an edit while read-only, stays in the TextBox but is never written to the chart.
                var next = (value ?? "").Trim();
                if (!SetProperty(ref _chartName, next))
                    return;

                if (string.IsNullOrWhiteSpace(next))
                    return;

                if (!CanEdit)
                    return;

                _chart.Name = next;
                _planVm.UpdateChart(_chart);
                _planVm.NotifySnabbdiagramPanelTitleChanged();
            }
        }

        /// <summary>
        /// Syftet med de här setterna är att snabbpanelens val mellan stapel och linje ska synkas i planen,
        /// så att listan i navigatorn uppdateras direkt i UI.
        /// Utan setter till sker ingen uppdatering alls, då skulle panelen vara read-only.
        /// </summary>
        public bool IsBarChart
        {
            get => _chart.ChartType == ChartType.Bar;
            set
            {
                // Only an assignment of true has an effect; false is ignored. Switching type is
                // done by setting the other property to true.
                if (!value || !CanEdit)
                    return;
                if (_chart.ChartType == ChartType.Bar)
                    return;
                _chart.ChartType = ChartType.Bar;
                OnPropertyChanged(nameof(IsBarChart));
                OnPropertyChanged(nameof(IsLineChart));
                _planVm.UpdateChart(_chart);
            }
        }

        /// <summary>
        /// Syftet med de här setterna är att snabbpanelens val mellan stapel och linje ska synkas i planen,
        /// så att listan i navigatorn uppdateras direkt i UI.
        /// Utan setter till sker ingen uppdatering alls, då skulle panelen vara read-only.
        /// </summary>
        public bool IsLineChart
        {
            get => _chart.ChartType == ChartType.Line;
            set
            {
                if (!value || !CanEdit)
                    return;
                if (_chart.ChartType == ChartType.Line)
                    return;
                _chart.ChartType = ChartType.Line;
                OnPropertyChanged(nameof(IsLineChart));
                OnPropertyChanged(nameof(IsBarChart));
                _planVm.UpdateChart(_chart);
            }
        }

        internal void OnScenarioSelectionChanged()
        {
            if (_suppressScenarioNotify || !CanEdit)
                return;

            // The chart's id list is rebuilt from scratch in option order, with "__current__"
            // first when it is ticked.
            _chart.ScenarioIds.Clear();
            foreach (var o in ScenarioOptions.Where(o => o.IsSelected))
                _chart.ScenarioIds.Add(o.Id);

            _planVm.UpdateChart(_chart);
        }

        internal void RefreshScenarioOptionsFromPlan()
        {
            if (_planVm.Plan != null)
            {
                // "__current__" counts as alive, so the pruning below removes only ids of
                // scenarios that are no longer among the plan's user scenarios.
                var alive = new HashSet<string>(
                    ScenarioManager.GetUserScenarios(_planVm.Plan).Select(s => s.Id),
                    StringComparer.Ordinal)
                {
                    "__current__"
                };
                // Pruning happens before the options are rebuilt, so the checkboxes reflect the
                // pruned list.
                _chart.ScenarioIds.RemoveAll(id => !alive.Contains(id));
            }

            RefreshScenarioOptions();
            OnPropertyChanged(nameof(HasScenarioOptions));
            OnPropertyChanged(nameof(ScenarioOptions));
        }

        private void RefreshScenarioOptions()
        {
            // The finally block clears the flag on every early return as well.
            _suppressScenarioNotify = true;
            try
            {
                ScenarioOptions.Clear();
                if (_planVm.Plan == null)
                    return;

                var scenarios = ScenarioManager.GetUserScenarios(_planVm.Plan).ToList();
                // With no user scenarios the panel shows no options at all, not even the current
                // scenario, and HasScenarioOptions is false.
                if (scenarios.Count == 0)
                    return;

                var selected = new HashSet<string>(_chart.ScenarioIds, StringComparer.Ordinal);
                // An empty selection shows "Aktuellt scenario" as ticked without writing anything
                // to the chart. For example, empty ScenarioIds means only the first checkbox is
                // checked.
                var current = selected.Count == 0 || selected.Contains("__current__");
                ScenarioOptions.Add(new SnabbdiagramScenarioOptionViewModel(
                    owner: this,
                    id: "__current__",
                    name: "Aktuellt scenario",
                    isSelected: current));

                foreach (var s in scenarios)
                {
                    ScenarioOptions.Add(new SnabbdiagramScenarioOptionViewModel(
                        owner: this,
                        id: s.Id,
                        name: s.Name,
                        isSelected: selected.Contains(s.Id)));
                }
            }
            finally
            {
                _suppressScenarioNotify = false;
            }
        }
    }

    /// <summary>
    /// Syftet med <see cref="SnabbdiagramScenarioOptionViewModel"/> är att flagga vilka scenarier som syns i snabbpanelen, och
    /// att kryssrutorna i panelen ska återspegla planens chart-definition.
    /// Det gör att ett diagram kan ha olika scenarioval utan att påverka scenarierna i navigatorn eller diagramvyn.
    /// </summary>
    public sealed class SnabbdiagramScenarioOptionViewModel : ViewModelBase
    {
        private readonly SnabbdiagramPanelViewModel _owner;
        private bool _isSelected;

        public SnabbdiagramScenarioOptionViewModel(
            SnabbdiagramPanelViewModel owner,
            string id,
            string name,
            bool isSelected)
        {
            _owner = owner;
            Id = id;
            Name = name;
            _isSelected = isSelected;
        }

        public string Id { get; }
        public string Name { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The owner is notified only on a real change. Rebuilt options get their initial
                // state through the constructor, so they never notify.
                if (!SetProperty(ref _isSelected, value))
                    return;
                _owner.OnScenarioSelectionChanged();
            }
        }
    }

}
