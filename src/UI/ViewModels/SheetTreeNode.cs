/*
 * Backs one row of the sheet navigator tree: a group row when no SheetViewModel is given, or a
 * sheet row that wraps one. Most Show* properties are computed from the sheet's type id, the group
 * header text and a shared structure-lock flag, so which buttons, lock markers and checkboxes
 * appear is derived rather than stored. RefreshScenariosLockStructure changes that flag and raises
 * notifications for the computed properties that depend on it. SummeraIncluded reads and writes
 * the Summera flag on the underlying SheetInstance and calls back to the owner after a real
 * change.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels
{
    public class SheetTreeNode : ViewModelBase
    {
        private bool _isSelected;
        private string _header;
        /// <summary>
        /// Callback supplied by whoever builds the node; it may be null, and it is invoked only
        /// after ApplySummeraInclusion has actually changed Summera.
        /// </summary>
        private readonly Action _onSummeraInclusionChanged;

        /// <summary>
        /// Shared flag behind every *Unlocked and *StructureLocked pair; each pair splits the same
        /// base condition on this flag, so for any row at most one of the two is true.
        /// </summary>
        private bool _scenariosLockStructure;
        private bool _showSkatteberakningToggle;

        public string Header
        {
            get { return _header; }
            set { SetProperty(ref _header, value); }
        }

        public SheetViewModel Sheet { get; }
        public string ShortcutHint { get; }
        /// <summary>
        /// The constructor replaces a null hint with an empty string, so Length here cannot meet
        /// null.
        /// </summary>
        public bool ShowShortcutHint => ShortcutHint.Length > 0;

        private readonly int _navIndentLevel;
        private System.Windows.Media.Brush _navRowBackgroundBrush;

        /// <summary>Bakgrund för scenarionavigatorns rad; <see cref="System.Windows.Media.Brushes.Transparent"/> om inte satt.</summary>
        public System.Windows.Media.Brush NavRowBackgroundBrush
        {
            get { return _navRowBackgroundBrush; }
            set { SetProperty(ref _navRowBackgroundBrush, value); }
        }

        /// <summary>Checkbox i höger position: vagnar och AO-instanser (inte Summa AO). User_tab/projektrapport: ingen summer.</summary>
        public bool ShowSummeraCheckbox =>
            Sheet != null
            && (string.Equals(Sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)
                || (string.Equals(Sheet.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)
                    && !SheetNavigatorVisibility.IsSummaAoTreeRow(Sheet.Sheet)));

        /// <summary>Visas bara när Skattekostnad ingår summan, lokalt unit, med/utan beräknad skatt. Utanför Summa AO.</summary>
        public bool ShowSkatteberakningToggle
        {
            get { return _showSkatteberakningToggle; }
            set { SetProperty(ref _showSkatteberakningToggle, value); }
        }

        private string _etikettTooltipText = "";

        /// <summary>Hover på Etiketter/Märk-markören; tom = ingen tooltip.</summary>
        public string EtikettTooltipText
        {
            get { return _etikettTooltipText; }
            private set { SetProperty(ref _etikettTooltipText, value); }
        }

        /// <summary>
        /// Computed from the backing field, so it raises no notification of its own;
        /// ApplyEtikettTooltip raises it by hand after changing the text.
        /// </summary>
        public bool ShowEtikettTooltip => _etikettTooltipText.Length > 0;

        public void ApplyEtikettTooltip(string text)
        {
            // Null is treated as empty text, which hides the tooltip; an ordinal comparison with
            // the current text skips the setter and both notifications when nothing changed.
            var t = text ?? "";
            if (string.Equals(_etikettTooltipText, t, StringComparison.Ordinal))
                return;
            EtikettTooltipText = t;
            OnPropertyChanged(nameof(ShowEtikettTooltip));
        }

        public int NavIndentLevel => _navIndentLevel;

        public Thickness NavLabelMargin
        {
            get
            {
                const double indent = 12.0;
                // The indent grows by 12 per level: level 0 gives no left margin and level 2 gives
                // a left margin of 24.
                return new Thickness(indent * _navIndentLevel, 0, 0, 0);
            }
        }

        /// <summary>
        /// Group rows are recognised by their header text with an exact, case-sensitive match, so a
        /// header spelled differently from "AO" shows neither the add button nor the lock marker.
        /// </summary>
        public bool ShowAoGroupAddButton =>
            Sheet == null
            && string.Equals(Header, "AO", StringComparison.Ordinal);

        /// <summary>Visar +-knapp för AO-gruppen bara när struktur är olåst (ej schemalåst).</summary>
        public bool ShowAoGroupAddButtonUnlocked =>
            ShowAoGroupAddButton && !_scenariosLockStructure;

        /// <summary>Grupprad AO med struktur-lockmarkering när scheman/blocknav är låst.</summary>
        public bool ShowAoGroupStructureLocked =>
            ShowAoGroupAddButton && _scenariosLockStructure;

        public bool ShowVagnGroupAddButton =>
            Sheet == null
            && string.Equals(Header, "Vagnar", StringComparison.Ordinal);

        public bool ShowVagnGroupAddButtonUnlocked =>
            ShowVagnGroupAddButton && !_scenariosLockStructure;

        public bool ShowVagnGroupStructureLocked =>
            ShowVagnGroupAddButton && _scenariosLockStructure;

        public bool SummeraIncluded
        {
            // Group rows have no sheet and read as false.
            get => Sheet?.Sheet.Summera ?? false;
            // Writes go through ApplySummeraInclusion, so on a row without the checkbox the write
            // is ignored and the getter keeps showing the model value.
            set => ApplySummeraInclusion(value);
        }

        /// <summary>
        /// Synkar <see cref="SheetInstance.Summera"/> med UI för vald rad. Vid mutiselekt anropas samma värde på alla markerade summer-rader.
        /// </summary>
        public void ApplySummeraInclusion(bool include)
        {
            // Rows that do not show the checkbox, such as group rows and the Summa AO row, are
            // left untouched.
            if (!ShowSummeraCheckbox || Sheet == null)
                return;

            // Writing the value the model already holds returns early, so neither the notification
            // nor the callback fires; during a multi-select pass, rows that already match do not
            // trigger the owner.
            if (Sheet.Sheet.Summera == include)
                return;

            // The model is updated before the notification and the callback, so both see the new
            // value.
            Sheet.Sheet.Summera = include;
            OnPropertyChanged(nameof(SummeraIncluded));
            _onSummeraInclusionChanged?.Invoke();
        }

        /// <summary>Efter masssync av alla noder med samma flagga.</summary>
        public void RefreshSummeraDisplay()
        {
            // Only raises the notification, for use after the model flag was written elsewhere;
            // unlike ApplySummeraInclusion it never invokes the callback.
            if (!ShowSummeraCheckbox)
                return;
            OnPropertyChanged(nameof(SummeraIncluded));
        }

        /// <summary>Lokalt scenario ≠ Föreslaget: navigator visar lock med lång tooltip.</summary>
        public void RefreshScenariosLockStructure(bool locked)
        {
            // An unchanged flag returns early, so repeated calls with the same state raise no
            // notifications.
            if (_scenariosLockStructure == locked)
                return;
            _scenariosLockStructure = locked;
            // Every property that combines a base condition with the lock flag is listed here; a
            // new property of that kind must be added to this list or its binding will not refresh
            // when the lock changes.
            OnPropertyChanged(nameof(ShowAoGroupAddButtonUnlocked));
            OnPropertyChanged(nameof(ShowAoGroupStructureLocked));
            OnPropertyChanged(nameof(ShowVagnGroupAddButtonUnlocked));
            OnPropertyChanged(nameof(ShowVagnGroupStructureLocked));
            OnPropertyChanged(nameof(ShowAoInstanceActionsUnlocked));
            OnPropertyChanged(nameof(ShowAoInstanceStructureLocked));
            OnPropertyChanged(nameof(ShowVagnInstanceActionsUnlocked));
            OnPropertyChanged(nameof(ShowVagnInstanceStructureLocked));
            OnPropertyChanged(nameof(ShowProjektrapportInstanceActionsUnlocked));
            OnPropertyChanged(nameof(ShowEgenRapportInstanceActionsUnlocked));
            OnPropertyChanged(nameof(ShowEgnaAnteckningInstanceActionsUnlocked));
        }

        /// <summary>Per-instans: dölj kopierings/pil vänster, visa lock med rätt tooltip.</summary>
        public bool ShowAoInstanceActions =>
            Sheet != null
            && string.Equals(Sheet.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)
            && !SheetNavigatorVisibility.IsSummaAoTreeRow(Sheet.Sheet);

        public bool ShowAoInstanceActionsUnlocked =>
            ShowAoInstanceActions && !_scenariosLockStructure;

        public bool ShowAoInstanceStructureLocked =>
            ShowAoInstanceActions && _scenariosLockStructure;

        /// <summary>
        /// Unlike the AO check, every vagn sheet qualifies here; no summary row is excluded.
        /// </summary>
        public bool ShowVagnInstanceActions =>
            Sheet != null
            && string.Equals(Sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// These three group add buttons have no lock-dependent variant, so they show whether or
        /// not the structure is locked.
        /// </summary>
        public bool ShowProjektrapportGroupAddButton =>
            Sheet == null
            && string.Equals(Header, "Projektrapporter", StringComparison.Ordinal);

        public bool ShowEgenRapportGroupAddButton =>
            Sheet == null
            && string.Equals(Header, "Egna rapporter", StringComparison.Ordinal);

        public bool ShowEgnaAnteckningarGroupAddButton =>
            Sheet == null
            && string.Equals(Header, "Egna anteckningar", StringComparison.Ordinal);

        public bool ShowProjektrapportInstanceActions =>
            Sheet != null
            && string.Equals(Sheet.SheetTypeId, "projektrapport", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The projektrapport, egen rapport and user_tab kinds have only an unlocked variant; when
        /// locked, their instance actions are simply hidden and no lock marker is offered.
        /// </summary>
        public bool ShowProjektrapportInstanceActionsUnlocked =>
            ShowProjektrapportInstanceActions && !_scenariosLockStructure;

        public bool ShowEgenRapportInstanceActions =>
            Sheet != null
            && string.Equals(Sheet.SheetTypeId, "egen_rapport", StringComparison.OrdinalIgnoreCase);

        public bool ShowEgenRapportInstanceActionsUnlocked =>
            ShowEgenRapportInstanceActions && !_scenariosLockStructure;

        public bool ShowEgnaAnteckningInstanceActions =>
            Sheet != null
            && string.Equals(Sheet.SheetTypeId, "user_tab", StringComparison.OrdinalIgnoreCase);

        public bool ShowEgnaAnteckningInstanceActionsUnlocked =>
            ShowEgnaAnteckningInstanceActions && !_scenariosLockStructure;

        public bool ShowVagnInstanceActionsUnlocked =>
            ShowVagnInstanceActions && !_scenariosLockStructure;

        public bool ShowVagnInstanceStructureLocked =>
            ShowVagnInstanceActions && _scenariosLockStructure;

        public ObservableCollection<SheetTreeNode> Children { get; } = new();

        private bool _isExpanded = true;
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

        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }

        /// <summary>
        /// <paramref name="navRowBackgroundBrush"/> = null: bh/vagnrad (transparent).
        /// Gruppnoder: använd <see cref="Valravan.Welvoria.UI.ScenarioNavigatorRowBrushes"/>.Forslag eller .Scenario.
        /// </summary>
        public SheetTreeNode(
            string header,
            SheetViewModel sheet = null,
            Action onSummeraInclusionChanged = null,
            System.Windows.Media.Brush navRowBackgroundBrush = null,
            bool scenariosLockStructure = false,
            string shortcutHint = null,
            int navIndentLevel = 0)
        {
            _header = header;
            Sheet = sheet;
            _onSummeraInclusionChanged = onSummeraInclusionChanged;
            // A null brush falls back to Transparent, so the bound background starts with a brush;
            // values assigned later through the setter are stored as given.
            _navRowBackgroundBrush = navRowBackgroundBrush ?? System.Windows.Media.Brushes.Transparent;
            _scenariosLockStructure = scenariosLockStructure;
            ShortcutHint = shortcutHint ?? "";
            // The indent level is fixed at construction, which is why NavLabelMargin raises no
            // change notification.
            _navIndentLevel = navIndentLevel;
        }
    }
}
