namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>Data-pane inline editor back-handoff to the command toolbar's last field.</summary>
public enum PaneBackRestoreKind
{
    /// <summary>
    /// LabelColumn is the default (0) when no restore kind is set.
    /// </summary>
    LabelColumn,
    AoRateCurveColumn,
    DataYearPlan,
    DataYearIb,
}
