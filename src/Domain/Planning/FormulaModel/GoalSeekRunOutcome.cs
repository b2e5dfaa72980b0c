namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Hur Måldriven analys avslutades (slutförd körning eller avbryt).</summary>
public enum GoalSeekRunOutcome
{
    /// <summary>Körningen slutfördes — Undo/Redo eller konvergensstatus kan gälla.</summary>
    Completed,

    /// <summary>Avbrutet under pågående lösning — indata återställs.</summary>
    Cancelled,
}
