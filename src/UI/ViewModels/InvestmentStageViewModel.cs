/*
 * Row view models for the investment-parameters window. Each stage setter writes straight into the
 * domain InvestmentStage and then tells the owner that parameters changed. Every row keeps its own
 * list of occupancy-link choices. That list is rebuilt in place from the owner's occupancy stages,
 * and each choice is enabled or disabled by InvestmentParametersDefaults.CanLinkToOccupancyStage.
 * OccupancyAreaKindOption supplies the fixed BOA/LOA choices.
 */
using System.Collections.ObjectModel;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>En rad i investeringsetapperna; redigerar <see cref="InvestmentStage"/> direkt.</summary>
public sealed class InvestmentStageViewModel : ViewModelBase
{
    private readonly InvestmentParametersWindowViewModel _owner;

    public InvestmentStageViewModel(InvestmentStage stage, InvestmentParametersWindowViewModel owner)
    {
        Stage = stage;
        _owner = owner;
        // Membership has to be built first, because the availability pass only updates choices
        // that already exist.
        RebuildOccupancyLinkChoiceMembership();
        UpdateOccupancyLinkAvailability();
    }

    public InvestmentStage Stage { get; }

    /// <summary>Valen i «Avser inflyttningsetapp»: först «Före inflyttning» (tomt id), sedan etapperna i planordning.</summary>
    public ObservableCollection<OccupancyLinkChoice> OccupancyLinkChoices { get; } = new();

    public string Name
    {
        get => Stage.Name;
        set
        {
            // Like the other setters, an unchanged value returns early, so the owner is not told
            // about changes that did not happen.
            if (Stage.Name == value) return;
            Stage.Name = value;
            OnPropertyChanged();
            _owner.OnParametersChanged();
        }
    }

    public double CostPerSquareMeter
    {
        get => Stage.CostPerSquareMeter;
        set
        {
            if (Stage.CostPerSquareMeter == value) return;
            Stage.CostPerSquareMeter = value;
            OnPropertyChanged();
            _owner.OnParametersChanged();
        }
    }

    public int LengthMonths
    {
        get => Stage.LengthMonths;
        set
        {
            if (Stage.LengthMonths == value) return;
            Stage.LengthMonths = value;
            OnPropertyChanged();
            _owner.OnParametersChanged();
        }
    }

    /// <summary>Tom sträng betyder ingen koppling, dvs. etappen ligger före första inflyttningen.</summary>
    public string LinkedOccupancyStageId
    {
        // A missing link is exposed as "", which matches the Id of the first choice.
        get => Stage.LinkedOccupancyStageId ?? "";
        set
        {
            // Both "" and null are stored as null, so the comparison on the next line treats them
            // as the same link.
            var id = string.IsNullOrEmpty(value) ? null : value;
            if (Stage.LinkedOccupancyStageId == id) return;
            Stage.LinkedOccupancyStageId = id;
            OnPropertyChanged();
            // Other rows' link availability depends on this link, so the owner refreshes the
            // choices before reporting the parameter change.
            _owner.NotifyOccupancyLinkChoicesChanged();
            _owner.OnParametersChanged();
        }
    }

    public void UpdateOccupancyLinkAvailability()
    {
        // Every stage, including this one, is passed together with this stage, so the rule can see
        // which stages are already linked.
        var stages = _owner.InvestmentStages.Select(s => s.Stage).ToList();
        foreach (var choice in OccupancyLinkChoices)
        {
            // The empty-id "Före inflyttning" choice is always enabled; every other choice depends
            // on the rule.
            choice.IsEnabled = choice.Id.Length == 0
                || InvestmentParametersDefaults.CanLinkToOccupancyStage(choice.Id, stages, Stage);
        }
    }

    /// <summary>
    /// Bygger om valen på plats (samma objekt per id), så att kombinationsrutans val står kvar.
    /// </summary>
    public void RebuildOccupancyLinkChoiceMembership()
    {
        var wanted = new List<OccupancyLinkChoice> { FindOrCreateChoice("", "Före inflyttning") };
        // Occupancy stages are ordered by plan year, then by month; for example, (2, 3) comes
        // before (2, 9), which comes before (3, 1).
        foreach (var o in _owner.OccupancyStages.Select(vm => vm.Stage).OrderBy(o => o.PlanYear).ThenBy(o => o.Month))
            wanted.Add(FindOrCreateChoice(o.Id, o.Name));

        // The loop runs backwards so that each removal does not shift the indexes still to be
        // visited.
        for (var i = OccupancyLinkChoices.Count - 1; i >= 0; i--)
        {
            if (!wanted.Contains(OccupancyLinkChoices[i]))
                OccupancyLinkChoices.RemoveAt(i);
        }

        // Positions before i already hold the wanted items, so inserting or moving the item to i
        // leaves the list equal to wanted. For example, [A, C, B] against [A, B, C]: at i = 1, B
        // is found at 2 and moved to 1.
        for (var i = 0; i < wanted.Count; i++)
        {
            var at = OccupancyLinkChoices.IndexOf(wanted[i]);
            if (at < 0) OccupancyLinkChoices.Insert(i, wanted[i]);
            else if (at != i) OccupancyLinkChoices.Move(at, i);
        }
    }

    /// <summary>
    /// Raising this lets a bound selector read the selected id again after its choices have been
    /// rebuilt.
    /// </summary>
    public void RefreshStageBindingState() => OnPropertyChanged(nameof(LinkedOccupancyStageId));

    private OccupancyLinkChoice FindOrCreateChoice(string id, string name)
    {
        // The name is refreshed on a reused choice too, so a renamed occupancy stage shows its new
        // name.
        var choice = OccupancyLinkChoices.FirstOrDefault(c => c.Id == id) ?? new OccupancyLinkChoice(id);
        choice.Name = name;
        return choice;
    }
}

/// <summary>Ett val i «Avser inflyttningsetapp»; spärras när en annan etapp redan är kopplad dit.</summary>
public sealed class OccupancyLinkChoice : ViewModelBase
{
    private string _name = "";
    /// <summary>
    /// A choice stays enabled until UpdateOccupancyLinkAvailability evaluates it.
    /// </summary>
    private bool _isEnabled = true;

    public OccupancyLinkChoice(string id) => Id = id;

    public string Id { get; }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }
}

/// <summary>Yttyp i parameterfönstrets val (BOA eller LOA).</summary>
public sealed class OccupancyAreaKindOption
{
    private OccupancyAreaKindOption(OccupancyAreaKind kind, string label)
    {
        Kind = kind;
        Label = label;
    }

    /// <summary>
    /// With a private constructor, this shared list holds the only two instances.
    /// </summary>
    public static IReadOnlyList<OccupancyAreaKindOption> All { get; } =
    [
        new(OccupancyAreaKind.Boa, "BOA (boyta)"),
        new(OccupancyAreaKind.Loa, "LOA (lokalyta)"),
    ];

    public OccupancyAreaKind Kind { get; }
    public string Label { get; }
}
