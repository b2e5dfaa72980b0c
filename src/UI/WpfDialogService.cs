using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.Services;

// SKELETON: to be written (issue 9).
public sealed class WpfDialogService : IDialogService
{
    public string? ShowOpenDialog(string filter, string title, string? initialDirectory = null) => throw new NotImplementedException();
    public string? ShowSaveDialog(string filter, string title, string? fileName = null) => throw new NotImplementedException();
    public void ShowError(string message, string title) => throw new NotImplementedException();
    public bool ShowYesNo(string message, string title) => throw new NotImplementedException();
    public SavePromptResult ShowSaveDiscardCancel(string message, string title) => throw new NotImplementedException();
    public string? PromptForText(string title, string message, string defaultText = "") => throw new NotImplementedException();
    public NewPlanParameters? ShowNewPlanDialog(NewPlanParameters defaults) => throw new NotImplementedException();
    public RateCurvePickListResult? ShowRateCurvePickList(string title, IReadOnlyList<RateCurveListItem> items, string? selectedCurveRowId = null) => throw new NotImplementedException();
    public VagnTemplateEditResult? ShowVagnTemplateEdit(string title, string initialName, HashSet<string> initialVisibleRowIds, CoreModel model, PlanState plan) => throw new NotImplementedException();
    public TabellFargDialogResult PickTabellFargArgb(int? currentArgb) => throw new NotImplementedException();
    public string? PickKvmTemplate(string title, IReadOnlyList<KvmTemplateListItem> items) => throw new NotImplementedException();
    public EtikettVagnRadEditResult? ShowEtikettVagnRadEdit(string? currentEtikettName, bool showPrimaryForVagnOption, bool isPrimaryOnCurrentVagn) => throw new NotImplementedException();
}
