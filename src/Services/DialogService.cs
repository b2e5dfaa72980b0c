using System.Windows;

namespace Valravan.Welvoria.Services
{
    /// <summary>
    /// Result returned by <see cref="TakeOverCheckoutDialog"/>.
    /// </summary>
    public sealed record TakeOverCheckoutConfirmed(string Reason) : TakeOverCheckoutDialogResult;

    /// <summary>
    /// Result returned by <see cref="RevisionConflictDialog"/>.
    /// </summary>
    public abstract record RevisionConflictDialogResult;
    /// <summary>
    /// These three sealed records are the only outcomes of this dialog, and callers match on the
    /// type. Since they carry no data, any two instances of one case compare equal.
    /// </summary>
    public sealed record RevisionConflictReload : RevisionConflictDialogResult;
    public sealed record RevisionConflictSaveAs : RevisionConflictDialogResult;
    public sealed record RevisionConflictCancel : RevisionConflictDialogResult;

    /// <summary>
    /// Result returned by <see cref="OnClosingCheckoutDialog"/>.
    /// </summary>
    public abstract record OnClosingCheckoutDialogResult;
    /// <summary>
    /// The case type alone is the answer here, with no payload attached.
    /// </summary>
    public sealed record OnClosingCheckoutCheckIn : OnClosingCheckoutDialogResult;
    public sealed record OnClosingCheckoutKeepCheckedOut : OnClosingCheckoutDialogResult;
    public sealed record OnClosingCheckoutCancel : OnClosingCheckoutDialogResult;
    /// <summary>
    /// Result returned by <see cref="VagnBaseYearChangeDialog"/>.
    /// </summary>
    public abstract record VagnBaseYearChangeDialogResult;
    public sealed record VagnBaseYearChangeDialogCancelled : VagnBaseYearChangeDialogResult;
    /// <summary>
    /// The suppress flag exists only on the confirmed case, so a cancelled result carries no choice
    /// about future prompts.
    /// </summary>
    public sealed record VagnBaseYearChangeDialogConfirmed(bool SuppressFuturePrompts) : VagnBaseYearChangeDialogResult;

    /// <summary>
    /// Result returned by <see cref="BudgetYearChangeDialog"/>.
    /// </summary>
    public abstract record BudgetYearChangeDialogResult;
    public sealed record BudgetYearChangeDialogCancelled : BudgetYearChangeDialogResult;
    /// <summary>
    /// The trailing-year choice travels only with a confirmed change.
    /// </summary>
    public sealed record BudgetYearChangeDialogConfirmed(bool AddTrailingYear) : BudgetYearChangeDialogResult;

    /// <summary>
    /// Result returned by <see cref="PlanYearCountDialog"/>.
    /// </summary>
    public abstract record PlanYearCountDialogResult;
    public sealed record PlanYearCountDialogCancelled : PlanYearCountDialogResult;
    /// <summary>
    /// Count is stored as given, and this record enforces no range, so callers must check it before
    /// use.
    /// </summary>
    public sealed record PlanYearCountDialogConfirmed(int Count) : PlanYearCountDialogResult;
    /// <summary>
    /// Result returned by the goal-seek cancel confirmation.
    /// </summary>
    public abstract record GoalSeekCancelConfirmDialogResult;
    public sealed record GoalSeekCancelConfirmDialogCancelled : GoalSeekCancelConfirmDialogResult;
    /// <summary>
    /// The suppress flag travels only with a confirmed cancel.
    /// </summary>
    public sealed record GoalSeekCancelConfirmDialogConfirmed(bool SuppressFuturePrompts) : GoalSeekCancelConfirmDialogResult;

    /// <summary>
    /// Values chosen in the new-plan dialog.
    /// </summary>
    public sealed record NewPlanParameters(int FirstYear, int NrOfYears, string PlanName);

    /// <summary>
    /// Proposed investment stage for an unlinked occupancy stage; the dialog returns the edited copy.
    /// </summary>
    public sealed class InvestmentStageProposal
    {
        public string LinkedOccupancyDisplayName { get; init; } = "";
        public string Name { get; init; } = "";
        public int LengthMonths { get; init; }
        public double CostPerSquareMeter { get; init; }
    }
}
