/*
 * Builds a per-sheet catalog of the plan's user formulas and filters it into Groups, which the
 * view displays. Changing the search text only refilters the existing catalog. Changing the
 * user-blocks flag rebuilds the catalog, because that flag is an input to
 * UserFormulaCatalog.Build. The flag is stored on the PlanViewModel rather than here. Navigation
 * is delegated to the PlanViewModel.
 */
using System.Collections.ObjectModel;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>Användarformler: planens egna formler per blad, med sökning och navigering till cellen.</summary>
public sealed class AnvandarformlerWindowViewModel : ViewModelBase
{
    private readonly PlanViewModel _planVm;
    /// <summary>
    /// The unfiltered source; Groups is rebuilt from it on every filter pass and never edited in
    /// place.
    /// </summary>
    private IReadOnlyList<UserFormulaSheetGroup> _catalog = [];
    private string _searchText = "";

    public AnvandarformlerWindowViewModel(PlanViewModel planVm)
    {
        _planVm = planVm;
        RefreshCatalog();
    }

    /// <summary>Bladgrupper efter sökfiltret.</summary>
    public ObservableCollection<UserFormulaSheetGroup> Groups { get; } = new();

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as the empty string, and the list is refiltered only when the value
            // actually changes.
            if (SetProperty(ref _searchText, value ?? ""))
                ApplyFilter();
        }
    }

    public bool IncludeUserBlocks
    {
        get => _planVm.AnvandarformlerIncludeUserBlocks;
        set
        {
            if (_planVm.AnvandarformlerIncludeUserBlocks == value) return;
            _planVm.AnvandarformlerIncludeUserBlocks = value;
            OnPropertyChanged();
            // The flag changes what Build returns, so the catalog is rebuilt and then refiltered.
            RefreshCatalog();
        }
    }

    public bool IsEmpty => Groups.Count == 0;

    public void RefreshCatalog()
    {
        var plan = _planVm.Plan;
        var model = _planVm.Model;
        // Without a plan or a model the catalog is empty, so IsEmpty becomes true.
        _catalog = plan == null || model == null
            ? []
            : UserFormulaCatalog.Build(model, plan, IncludeUserBlocks);
        ApplyFilter();
    }

    public void Navigate(UserFormulaListEntry entry) => _planVm.NavigateToUserFormula(entry.Target);

    /// <summary>Sökningen matchar bladnamn eller formelns etikett, utan hänsyn till skiftläge.</summary>
    private void ApplyFilter()
    {
        var q = _searchText.Trim();
        Groups.Clear();
        foreach (var g in _catalog)
        {
            // A match on the sheet label keeps every entry of that sheet; otherwise only entries
            // whose label matches are kept. For example, "kost" keeps all of sheet "Kostnader",
            // but on sheet "Intäkter" it keeps only entries whose label contains "kost". A query
            // of only whitespace trims to empty and keeps everything.
            var entries = q.Length == 0 || g.SheetLabel.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                ? g.Entries
                : g.Entries.Where(e => e.DisplayLabel.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
            // Sheets with no remaining entries are dropped, and a new group object carries the
            // filtered entries, so the catalog groups are left untouched.
            if (entries.Count > 0)
                Groups.Add(new UserFormulaSheetGroup(g.SheetId, g.SheetLabel, entries));
        }
        // IsEmpty is derived from Groups, so its change is raised by hand after each rebuild.
        OnPropertyChanged(nameof(IsEmpty));
    }
}
