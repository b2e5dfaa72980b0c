/*
 * Defines the UI dialog abstraction for the planning application: file pickers, messages,
 * confirmations and the domain-specific pickers and editors. Some members are abstract and every
 * implementation must supply them. The others are default interface methods that show nothing and
 * return a cancel-style result, null, or a fixed value. Each answer comes back as a nullable
 * value, a record, or a subtype of an abstract result record, so callers decide what to do by null
 * checks or pattern matching.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.Services;

public interface IDialogService
{
    string? ShowOpenDialog(string filter, string title, string? initialDirectory = null);
    string? ShowSaveDialog(string filter, string title, string? fileName = null);
    void ShowError(string message, string title);
    bool ShowYesNo(string message, string title);
    /// <summary>
    /// Unlike ShowYesNo, this gives a three-way answer through SavePromptResult, so a caller can
    /// tell "discard changes" apart from "abort the operation".
    /// </summary>
    SavePromptResult ShowSaveDiscardCancel(string message, string title);
    string? PromptForText(string title, string message, string defaultText = "");
    NewPlanParameters? ShowNewPlanDialog(NewPlanParameters defaults);

    RateCurvePickListResult? ShowRateCurvePickList(
        string title,
        IReadOnlyList<RateCurveListItem> items,
        string? selectedCurveRowId = null);

    VagnTemplateEditResult? ShowVagnTemplateEdit(
        string title,
        string initialName,
        HashSet<string> initialVisibleRowIds,
        CoreModel model,
        PlanState plan);

    /// <summary>Standardfärger, valfri färg, ta bort fyllning, avbryt.</summary>
    TabellFargDialogResult PickTabellFargArgb(int? currentArgb);

    string? PickKvmTemplate(string title, IReadOnlyList<KvmTemplateListItem> items);

    /// <summary>Välj eller skapa etikett på vagnen.</summary>
    EtikettVagnRadEditResult? ShowEtikettVagnRadEdit(
        string? currentEtikettName,
        bool showPrimaryForVagnOption,
        bool isPrimaryOnCurrentVagn);

    /// <summary>Informationsmodal.</summary>
    public void ShowInformation(string message, string title) { }

    /// <summary>
    /// Default interface method: an implementation that doesn't override it always answers
    /// TakeOverCheckoutCancelled, so the existing checkout is never taken over. It only runs when
    /// called through an IDialogService reference.
    /// </summary>
    public TakeOverCheckoutDialogResult ShowTakeOverCheckoutDialog(EditLockSnapshot existing)
    {
        // The discard assignment has no runtime effect; it only marks the parameter as used.
        _ = existing;
        return new TakeOverCheckoutCancelled();
    }

    public RevisionConflictDialogResult ShowRevisionConflictDialog(RevisionInfo actual)
    {
        _ = actual;
        return new RevisionConflictCancel();
    }

    public OnClosingCheckoutDialogResult ShowOnClosingCheckoutDialog(string fileName)
    {
        _ = fileName;
        return new OnClosingCheckoutCancel();
    }

    public VagnBaseYearChangeDialogResult ShowVagnBaseYearChangeDialog()
    {
        return new VagnBaseYearChangeDialogCancelled();
    }

    /// <summary>
    /// Both years are ignored here, and the cancel result leaves the current first budget year in
    /// place.
    /// </summary>
    public BudgetYearChangeDialogResult ShowBudgetYearChangeDialog(int currentFirstYear, int newFirstYear)
    {
        _ = currentFirstYear;
        _ = newFirstYear;
        return new BudgetYearChangeDialogCancelled();
    }

    /// <summary>
    /// Adding and removing plan years share PlanYearCountDialogResult, so one caller-side match can
    /// handle both dialogs.
    /// </summary>
    public PlanYearCountDialogResult ShowAddPlanYearsDialog(int lastYear, int currentNrOfYears)
    {
        _ = lastYear;
        _ = currentNrOfYears;
        return new PlanYearCountDialogCancelled();
    }

    public PlanYearCountDialogResult ShowRemovePlanYearsDialog(int lastYear, int currentNrOfYears)
    {
        _ = lastYear;
        _ = currentNrOfYears;
        return new PlanYearCountDialogCancelled();
    }

    public GoalSeekCancelConfirmDialogResult ShowGoalSeekCancelConfirmDialog()
    {
        return new GoalSeekCancelConfirmDialogCancelled();
    }

    /// <summary>
    /// A null proposal means no investment stage is created; the proposal passed in is not
    /// returned.
    /// </summary>
    public InvestmentStageProposal? ShowCreateInvestmentStageForOccupancyDialog(InvestmentStageProposal proposal)
    {
        _ = proposal;
        return null;
    }

    public IReadOnlyList<string>? ShowProjektrapportRadValjare(
        CoreModel model,
        PlanState plan,
        IReadOnlyList<string>? currentSelection)
    {
        _ = model;
        _ = plan;
        _ = currentSelection;
        return null;
    }

    public EgenRapportRadValjareResult? ShowEgenRapportRadValjare(
        CoreModel model,
        PlanState plan,
        string? currentSheetId,
        string? currentRowId)
    {
        _ = model;
        _ = plan;
        _ = currentSheetId;
        _ = currentRowId;
        return null;
    }

    /// <summary>Kombodiagram i Projektrapport och Generell rapport: radurval (flik + rad). <c>null</c> ⇒ avbryt.</summary>
    public KombodiagramRadValjareResult? ShowKombodiagramRadValjare(
        CoreModel model,
        PlanState plan,
        string? currentSheetId,
        string? currentRowId)
    {
        _ = model;
        _ = plan;
        _ = currentSheetId;
        _ = currentRowId;
        return null;
    }

    /// <summary>
    /// Unlike the row pickers, this default returns a concrete report type and not null. A caller
    /// therefore goes ahead with AktuelltScenario without any user choice.
    /// </summary>
    public EgenRapportRapporttyp? ShowEgenRapportTypValjare()
    {
        return EgenRapportRapporttyp.AktuelltScenario;
    }

    public KoncernAnalyticsExportDialogParameters? ShowKoncernAnalyticsExportDialog(
        KoncernAnalyticsExportDialogParameters defaults)
    {
        // Returns the same instance it was given, so the export runs with the caller's company,
        // year and month unchanged.
        return defaults;
    }
}

/// <summary>
/// Positional record, so two parameter sets with equal Bolag, Year and Month compare equal.
/// </summary>
public sealed record KoncernAnalyticsExportDialogParameters(string Bolag, int Year, int Month);

/// <summary>Utfall från Generell rapport «Välj rad».</summary>
public sealed record EgenRapportRadValjareResult(string SheetId, string RowId, string Label);

/// <summary>Utfall från kombodiagram-rad-väljaren (Projektrapport och Generell rapport).</summary>
public sealed record KombodiagramRadValjareResult(
    string SheetId,
    string RowId,
    string Label,
    string SheetLabel,
    bool IsPercent);

/// <summary>
/// Both properties are required and init-only, so every object initializer must set Id and Label,
/// and neither can change afterwards.
/// </summary>
public sealed class KvmTemplateListItem
{
    public required string Id { get; init; }

    public required string Label { get; init; }
}

/// <summary>Tabellcellfärg: standardpalett, valfri färg, ta bort fyllning, avbryt.</summary>
public abstract record TabellFargDialogResult;

/// <summary>Stängt fönster eller Cancel — oförändrad data.</summary>
public sealed record TabellFargDialogCancelled : TabellFargDialogResult;

/// <summary>Ta bort cellfyllning.</summary>
public sealed record TabellFargDialogCleared : TabellFargDialogResult;

/// <summary>ARGB att sätta som eget värde.</summary>
public sealed record TabellFargDialogPicked(int Argb) : TabellFargDialogResult;

/// <summary>Resultat från etikettval för tidrad på vagn.</summary>
public sealed record EtikettVagnRadEditResult(string Name, bool PrimaryForVagnOnCurrentVagn);

/// <summary>
/// Abstract base, so a result is always one of its sealed subtypes. Callers pattern-match on it
/// instead of checking for null.
/// </summary>
public abstract record TakeOverCheckoutDialogResult;

/// <summary>
/// This has no data of its own; its type alone signals the cancel, and it is the value the default
/// implementation returns.
/// </summary>
public sealed record TakeOverCheckoutCancelled : TakeOverCheckoutDialogResult;
