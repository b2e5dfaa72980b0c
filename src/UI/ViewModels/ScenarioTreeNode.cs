/*
 * View-model node for a scenario tree, bound by a tree control: a node built without a Scenario
 * acts as a group, one with a Scenario as a leaf. Header, IsSelected and IsExpanded raise change
 * notifications through SetProperty. SetIsExpandedRecursive walks the observable Children
 * collection depth first to open or close a whole subtree.
 */
using System.Collections.ObjectModel;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels
{
    public class ScenarioTreeNode : ViewModelBase
    {
        private bool _isSelected;
        /// <summary>
        /// Nodes start expanded, so a freshly built tree shows all levels until
        /// SetIsExpandedRecursive(false) or a binding closes them.
        /// </summary>
        private bool _isExpanded = true;
        private string _header;

        public Scenario Scenario { get; }
        /// <summary>
        /// Group versus scenario depends only on whether a Scenario was passed to the constructor,
        /// and Scenario is get-only, so a node never changes kind after it is built.
        /// </summary>
        public bool IsGroupNode => Scenario == null;
        public bool IsScenarioNode => Scenario != null;

        /// <summary>Visar låsikon bredvid namnet; dold med XAML-konverterare om false.</summary>
        public bool ShowLegacyLock => Scenario?.IsFromLegacyExcelImport == true;

        public string LegacyTooltipText =>
            "Scenarion från Excel kan bara användas i diagram och egna rapporter";

        public string Header
        {
            get { return _header; }
            set { SetProperty(ref _header, value); }
        }

        public ObservableCollection<ScenarioTreeNode> Children { get; } = new();

        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { SetProperty(ref _isExpanded, value); }
        }

        public void SetIsExpandedRecursive(bool expanded)
        {
            IsExpanded = expanded;
            foreach (var child in Children)
                child.SetIsExpandedRecursive(expanded);
        }

        public ScenarioTreeNode(string header, Scenario scenario = null)
        {
            _header = header;
            Scenario = scenario;
        }
    }
}
