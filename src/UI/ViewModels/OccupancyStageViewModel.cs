/*
 * Row view model for an occupancy stage that writes into the domain OccupancyStage. The year is
 * shown as a calendar year derived from the owner's BaseYear. Changing the year or month tells the
 * owner to refresh the link choices, resort the stages and report a parameter change. The area
 * goes through GetSquareMeters and SetSquareMeters.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>En rad i inflyttningsetapperna; året visas som kalenderår (planår 1 = basåret).</summary>
public sealed class OccupancyStageViewModel : ViewModelBase
{
    private readonly InvestmentParametersWindowViewModel _owner;

    public OccupancyStageViewModel(OccupancyStage stage, InvestmentParametersWindowViewModel owner)
    {
        Stage = stage;
        _owner = owner;
    }

    public OccupancyStage Stage { get; }

    public string Name
    {
        get => Stage.Name;
        set
        {
            if (Stage.Name == value) return;
            Stage.Name = value;
            OnPropertyChanged();
            // Stage names appear in the investment rows' link choices, so those are refreshed.
            _owner.NotifyOccupancyStagesChanged();
            _owner.OnParametersChanged();
        }
    }

    public int CalendarYear
    {
        // For example, BaseYear 2024 and PlanYear 3 give 2026.
        get => _owner.BaseYear + Stage.PlanYear - 1;
        set
        {
            // The inverse of the getter: 2026 with BaseYear 2024 gives plan year 3.
            var planYear = value - _owner.BaseYear + 1;
            if (Stage.PlanYear == planYear) return;
            Stage.PlanYear = planYear;
            OnPlanTimeChanged();
        }
    }

    public int Month
    {
        get => Stage.Month;
        set
        {
            if (Stage.Month == value) return;
            Stage.Month = value;
            OnPlanTimeChanged();
        }
    }

    public double SquareMeters
    {
        get => Stage.GetSquareMeters();
        set
        {
            // The comparison goes through the getter, so only a real change reaches
            // SetSquareMeters.
            if (Stage.GetSquareMeters() == value) return;
            Stage.SetSquareMeters(value);
            OnPropertyChanged();
            _owner.OnParametersChanged();
        }
    }

    /// <summary>
    /// CalendarYear also depends on the owner's BaseYear, so the owner can ask for it to be
    /// re-read.
    /// </summary>
    public void NotifyCalendarYearChanged() => OnPropertyChanged(nameof(CalendarYear));

    private void OnPlanTimeChanged()
    {
        OnPropertyChanged(nameof(CalendarYear));
        OnPropertyChanged(nameof(Month));
        _owner.NotifyOccupancyStagesChanged();
        // A new year or month can change where this stage falls in the year-then-month order.
        _owner.ScheduleResortOccupancyStages();
        _owner.OnParametersChanged();
    }
}
