/*
 * Routes cell reads to pluggable providers that compute certain rows themselves. Callers ask
 * whether a sheet/row/year cell is owned by some provider and, if so, read its value through the
 * first provider that claims it.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public class ComputedRowRegistry
{
    private readonly List<IComputedRowProvider> _providers = new();

    public bool HasProviders => _providers.Count > 0;

    /// <summary>
    /// Registering again with an existing ProviderId replaces the earlier provider. The new one is
    /// always placed last, so it is consulted after all the others.
    /// </summary>
    public void Register(IComputedRowProvider provider)
    {
        _providers.RemoveAll(p => string.Equals(p.ProviderId, provider.ProviderId, StringComparison.Ordinal));
        _providers.Add(provider);
    }

    public void Unregister(string providerId)
        => _providers.RemoveAll(p => string.Equals(p.ProviderId, providerId, StringComparison.Ordinal));

    /// <summary>
    /// Providers are checked in registration order, and the first one whose OwnsCell returns true
    /// supplies the value, even if later providers also claim the cell. With no owner the result is
    /// false and value is Zero.
    /// </summary>
    public bool TryGetValue(string sheetId, string rowId, int year, out CellValue value)
    {
        foreach (var provider in _providers)
        {
            if (provider.OwnsCell(sheetId, rowId, year))
            {
                value = provider.GetValue(sheetId, rowId, year);
                return true;
            }
        }
        value = CellValue.Zero;
        return false;
    }

    public bool IsOwned(string sheetId, string rowId, int year)
    {
        foreach (var provider in _providers)
        {
            if (provider.OwnsCell(sheetId, rowId, year))
                return true;
        }
        return false;
    }
}
