/*
 * Builds a read-only Du Pont breakdown tree from results already calculated on the plan's
 * "balanslikviditet" sheet, for one selected year. The constructor restores the year and the
 * market-value choice from the plan settings, subscribes to the plan's recalculation and
 * scenario-switch events, and builds the first tree. Each setter writes its choice back through
 * the plan view model and then rebuilds. Refresh reads fixed row ids, formats each value and
 * replaces RootNode with a new tree. Each node carries a label, a formatted value and the operator
 * that joins its children. Dispose removes both event subscriptions.
 */
using System.Globalization;
using System.Linq;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.UI.Formatting;

namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>
/// Editor/analys-panel för Du Pont-modellen. Använder balanslikviditet-bladets färdigberäknade
/// nyckeltal (read-only) — formler, formeltext och inmatningsceller för dessa rader ligger i
/// built-in-templaten, så denna panel är bara visning, inte beräkning.
/// </summary>
public sealed class DupontPanelViewModel : ViewModelBase, IDisposable
{
    private readonly PlanViewModel _planVm;
    private int _selectedYear;
    private bool _useMarknadsvarde;
    private DupontTreeNode? _rootNode;

    public DupontPanelViewModel(PlanViewModel planVm)
    {
        _planVm = planVm;

        var plan = _planVm.Plan;
        // The stored year is used only if it is still one of the plan's years; otherwise the first
        // year is used, or 0 when there is no plan.
        _selectedYear = plan != null && plan.Settings.Years.Contains(plan.Settings.DupontSelectedYear)
            ? plan.Settings.DupontSelectedYear
            : (plan?.Settings.FirstYear ?? 0);
        _useMarknadsvarde = plan?.Settings.DupontUseMarknadsvarde ?? false;

        // Both events call the same rebuild, since either one can change the values read from the
        // sheet.
        _planVm.PlanResultsRecalculated += OnPlanResultsRecalculated;
        _planVm.PlanScenarioSwitched += OnPlanResultsRecalculated;
        Refresh();
    }

    public IEnumerable<int> Years => _planVm.Plan?.Settings.Years ?? Enumerable.Empty<int>();

    public bool CanEdit => !_planVm.IsReadOnly;

    public int SelectedYear
    {
        get => _selectedYear;
        set
        {
            if (_selectedYear == value)
                return;
            // A year outside the plan, or any year when there is no plan, is ignored and the old
            // selection stays.
            if (_planVm.Plan == null || !_planVm.Plan.Settings.Years.Contains(value))
                return;
            _selectedYear = value;
            // The choice is written to the plan settings through the plan view model before the
            // tree is rebuilt.
            _planVm.SetDupontSelectedYear(value);
            OnPropertyChanged();
            Refresh();
        }
    }

    public bool UseMarknadsvarde
    {
        get => _useMarknadsvarde;
        set
        {
            if (_useMarknadsvarde == value)
                return;
            _useMarknadsvarde = value;
            // Switching changes which capital, turnover and return rows are read; the market-value
            // variant also adds the property surplus as a second capital child.
            _planVm.SetDupontUseMarknadsvarde(value);
            OnPropertyChanged();
            Refresh();
        }
    }

    public DupontTreeNode? RootNode
    {
        get => _rootNode;
        // Nodes are init-only, so the tree is only ever replaced whole, and a single notification
        // here refreshes the entire view.
        private set => SetProperty(ref _rootNode, value);
    }

    public string ExplanatoryText =>
@"Du Pont-modellen är ett kraftfullt verktyg för att analysera ett företags finansiella prestation genom att bryta ner avkastning på totalt kapital i dess beståndsdelar.

# Huvudkomponenter

**Avkastning på totalt kapital** beräknas genom att multiplicera två nyckeltal:
- Vinstmarginalen
- Kapitalomsättningshastigheten

Extern placeringsränta är en vanlig referens för detta nyckeltal.

**Vinstmarginal** visar hur stor del av intäkterna som blir vinst och beräknas genom:
- Resultat före finansiella kostnader dividerat med **Summa intäkter**

**Kapitalomsättningshastighet** visar hur effektivt företaget använder sitt kapital och beräknas genom:
- **Summa intäkter** dividerat med **Totalt kapital**

Notera att beloppen för kapital baseras på medelvärdet av valt år IB och UB.

Välj om du vill analysera dessa nyckeltal med (välj *Totalt kapital marknadsvärde*) eller utan (välj *Totalt kapital*) **Övervärde i fastigheter** inkluderat i **Totalt kapital**.";

    private void OnPlanResultsRecalculated()
    {
        Refresh();
    }

    private void Refresh()
    {
        var plan = _planVm.Plan;
        // With no plan, or no matching sheet, the tree is cleared instead of keeping values from
        // before.
        if (plan == null)
        {
            RootNode = null;
            return;
        }

        // The sheet is matched by type id, ignoring case; if several sheets match, the first one
        // is used.
        var sheetId = plan.Sheets
            .FirstOrDefault(s => string.Equals(s.SheetTypeId, "balanslikviditet", StringComparison.OrdinalIgnoreCase))?.Id;
        if (sheetId == null)
        {
            RootNode = null;
            return;
        }

        // Checks the year again in case it was removed from the plan after it was chosen, and
        // falls back to the first year.
        var year = plan.Settings.Years.Contains(_selectedYear) ? _selectedYear : plan.Settings.FirstYear;
        // Each local helper reads one result cell for the chosen sheet and year and formats it;
        // Leaf builds a childless node that shows an amount.
        string Amount(string rowId) => FormatAmount(plan.Results.Get(sheetId, rowId, year));
        string Ratio(string rowId) => FormatRatio(plan.Results.Get(sheetId, rowId, year));
        string Percent(string rowId) => FormatPercent(plan.Results.Get(sheetId, rowId, year));
        DupontTreeNode Leaf(string label, string rowId) => new() { Label = label, ValueText = Amount(rowId) };

        var resultat = Leaf("Resultat efter finansiella poster", "dupont_resultat_efter_finansposter");
        var rantekostnader = Leaf("Räntekostnader", "dupont_rantekostnader");
        var resultatPlusRanta = new DupontTreeNode
        {
            Label = "Resultat + räntekostnader",
            ValueText = Amount("dupont_resultat_plus_ranta"),
            Operator = "+",
            Children = new[] { resultat, rantekostnader }
        };
        // Net sales appears twice, as separate leaf instances, because it feeds both the margin
        // branch and the turnover branch.
        var nettoomsattningVinstmarginal = Leaf("Nettoomsättning", "dupont_nettomsattning");
        var vinstmarginal = new DupontTreeNode
        {
            Label = "Vinstmarginal",
            ValueText = Percent("dupont_vinstmarginal"),
            Operator = "÷",
            Children = new[] { resultatPlusRanta, nettoomsattningVinstmarginal }
        };
        var nettoomsattningKapital = Leaf("Nettoomsättning", "dupont_nettomsattning");

        string kapitalRowId;
        string kapitalLabel;
        string kapitalomsattningRowId;
        string avkastningRowId;
        DupontTreeNode kapital;
        // The market-value variant reads the "_marknad" rows and shows capital as average debt and
        // equity plus property surplus. The book variant has a single child and no operator.
        if (_useMarknadsvarde)
        {
            kapitalRowId = "dupont_totalt_kapital_marknad";
            kapitalLabel = "Totalt kapital marknadsvärde";
            kapitalomsattningRowId = "dupont_kapitalomsattning_marknad";
            avkastningRowId = "dupont_avkastning_totalt_kapital_marknad";
            var summaSkulderEk = Leaf("Summa skulder och eget kapital (snitt)", "dupont_summa_skulder_ek_snitt");
            var overvarde = Leaf("Övervärde i fastigheter", "dupont_overvarde_fastigheter");
            kapital = new DupontTreeNode
            {
                Label = kapitalLabel,
                ValueText = Amount(kapitalRowId),
                Operator = "+",
                Children = new[] { summaSkulderEk, overvarde }
            };
        }
        else
        {
            kapitalRowId = "dupont_totalt_kapital_bokfort";
            kapitalLabel = "Totalt kapital";
            kapitalomsattningRowId = "dupont_kapitalomsattning_bokfort";
            avkastningRowId = "dupont_avkastning_totalt_kapital";
            var summaSkulderEk = Leaf("Summa skulder och eget kapital (snitt)", "dupont_summa_skulder_ek_snitt");
            kapital = new DupontTreeNode
            {
                Label = kapitalLabel,
                ValueText = Amount(kapitalRowId),
                Children = new[] { summaSkulderEk }
            };
        }

        // Turnover is net sales divided by the chosen capital, shown as a ratio rather than as a
        // percentage.
        var kapitalomsattning = new DupontTreeNode
        {
            Label = "Kapitalomsättningshastighet",
            ValueText = Ratio(kapitalomsattningRowId),
            Operator = "÷",
            Children = new[] { nettoomsattningKapital, kapital }
        };

        // The root multiplies margin by turnover; its label and return row follow the same
        // market-value choice as the capital branch.
        RootNode = new DupontTreeNode
        {
            Label = _useMarknadsvarde ? "Avkastning Totalt kapital (marknadsvärde)" : "Avkastning Totalt kapital",
            ValueText = Percent(avkastningRowId),
            Operator = "×",
            Children = new[] { vinstmarginal, kapitalomsattning }
        };
    }

    static string FormatAmount(CellValue cell)
    {
        // Only a division-by-zero error shows "#DIV/0!"; every other cell is formatted from its
        // Value.
        return cell.Error == CellError.DivZero ? "#DIV/0!" : SwedishCellNumberFormat.Amount(cell.Value);
    }

    static string FormatPercent(CellValue cell)
    {
        // The value is scaled before formatting, so a cell value of 0.075 is passed on as 7.5.
        return cell.Error == CellError.DivZero ? "#DIV/0!" : SwedishCellNumberFormat.Percent(cell.Value * 100d);
    }

    static string FormatRatio(CellValue cell)
    {
        // Always two decimals in Swedish culture, so 1.5 shows as "1,50".
        return cell.Error == CellError.DivZero ? "#DIV/0!" : cell.Value.ToString("0.00", CultureInfo.GetCultureInfo("sv-SE"));
    }

    /// <summary>
    /// Without this, the plan view model's events keep a reference to the panel, and it would go on
    /// rebuilding after it is closed.
    /// </summary>
    public void Dispose()
    {
        _planVm.PlanResultsRecalculated -= OnPlanResultsRecalculated;
        _planVm.PlanScenarioSwitched -= OnPlanResultsRecalculated;
    }
}

/// <summary>
/// Immutable node of the Du Pont tree. Operator, when set, is the symbol that combines Children
/// into this node's value; leaves have no operator and an empty child list.
/// </summary>
public sealed class DupontTreeNode
{
    public required string Label { get; init; }
    public required string ValueText { get; init; }
    public string? Operator { get; init; }
    public IReadOnlyList<DupontTreeNode> Children { get; init; } = Array.Empty<DupontTreeNode>();
}
