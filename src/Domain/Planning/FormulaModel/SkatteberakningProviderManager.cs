using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Håller <see cref="SkatteberakningRowProvider"/> synkad med <see cref="PlanSettings.SkatteberakningActive"/>:
/// registreras när omräkning slås på, avregistreras när den stängs av.
/// </summary>
public static class SkatteberakningProviderManager
{
    /// <summary>
    /// Call after every change to SkatteberakningActive. Unregister removes the provider by
    /// ProviderIdValue.
    /// </summary>
    public static void Sync(PlanState plan)
    {
        if (plan.Settings.SkatteberakningActive)
        {
            plan.ComputedRows.Register(new SkatteberakningRowProvider(plan));
        }
        else
        {
            plan.ComputedRows.Unregister(SkatteberakningRowProvider.ProviderIdValue);
        }
    }
}
