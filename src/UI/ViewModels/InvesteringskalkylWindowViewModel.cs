/*
 * Backs the investment-calculation window for one sheet of the plan held by a PlanViewModel. It
 * exposes InvesteringskalkylParams as editable texts, runs InvesteringskalkylCalculator over the
 * plan's computed results, and publishes the outcome as table rows, formatted totals, tooltips and
 * colour brushes. Every accepted edit writes into _params, raises change notifications, asks the
 * plan view model to persist unless the plan is read-only, and then recomputes through Refresh.
 * The constructor subscribes to PlanResultsRecalculated and registers the window, so Dispose must
 * be called to undo both.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.UI.Formatting;

namespace Valravan.Welvoria.UI.ViewModels;

public sealed class InvesteringskalkylWindowViewModel : ViewModelBase, IDisposable
{
    private readonly PlanViewModel _planVm;
    private readonly string _sheetId;
    /// <summary>
    /// Taken once from plan.Investeringskalkyl in the constructor; every setter writes into this
    /// instance and then leaves persisting to _planVm.
    /// </summary>
    private readonly InvesteringskalkylParams _params;
    private int _selectedStartYear;
    /// <summary>
    /// True only while LoadParamTexts raises notifications, so PersistIfAllowed skips persisting
    /// during that span.
    /// </summary>
    private bool _suppressPersist;

    public InvesteringskalkylWindowViewModel(PlanViewModel planVm, string sheetId)
    {
        _planVm = planVm;
        _sheetId = sheetId;
        // The window cannot be built without a plan; a plan that disappears later only makes
        // Refresh return early.
        var plan = planVm.Plan ?? throw new InvalidOperationException("Plan saknas.");
        _params = plan.Investeringskalkyl;

        FirstYear = plan.Settings.FirstYear;
        NrOfYears = plan.Settings.NrOfYears;
        VagnBaseYear = InvestmentParametersBaseYear.ForSheet(plan, sheetId);
        StartYearChoices = plan.Settings.Years.ToList();
        // The start year begins equal to the base year, so OnVagnBaseYearChanged moves it along
        // until the user picks a different year.
        _selectedStartYear = VagnBaseYear;

        WindowTitle = BuildWindowTitle(plan, sheetId);
        TableRows = new ObservableCollection<InvesteringskalkylTableRowViewModel>();

        // Parameter texts are announced before the event subscription and the first Refresh, which
        // fills TableRows and the totals.
        LoadParamTexts();
        // From here on, every recalculation of the plan reruns Refresh; Dispose removes this
        // handler.
        _planVm.PlanResultsRecalculated += OnPlanResultsRecalculated;
        _planVm.RegisterInvesteringskalkylWindow(this);
        Refresh();
    }

    public string WindowTitle { get; }
    public string PlanDisplayName => _planVm.PlanDisplayName;
    public int FirstYear { get; }
    public int NrOfYears { get; }
    public int VagnBaseYear { get; private set; }
    public IReadOnlyList<int> StartYearChoices { get; }

    /// <summary>
    /// Always eleven consecutive years counted from the start year, e.g. start 2025 gives 2025 to
    /// 2035, regardless of NrOfYears.
    /// </summary>
    public IReadOnlyList<int> KalkylYears =>
        Enumerable.Range(SelectedStartYear, 11).ToList();

    public bool CanEdit => !_planVm.IsReadOnly;

    public int SelectedStartYear
    {
        get => _selectedStartYear;
        set
        {
            // Equal values and years outside StartYearChoices are ignored, so nothing is persisted
            // or recalculated for them.
            if (value == _selectedStartYear)
            {
                return;
            }

            if (!StartYearChoices.Contains(value))
            {
                return;
            }

            _selectedStartYear = value;
            // ArIndex is a 1-based offset from the plan's first year: FirstYear 2024 and value
            // 2026 give ArIndex 3.
            _params.ArIndex = value - FirstYear + 1;
            OnPropertyChanged();
            OnPropertyChanged(nameof(KalkylYears));
            PersistIfAllowed();
            Refresh();
        }
    }

    public string DirektavkastningskravText
    {
        // Shown as a percentage without a % sign: a stored fraction of 0.045 displays as 4.5 in
        // the current culture.
        get => FormatRatePercent(_params.Direktavkastningskrav);
        set
        {
            // Unparsable text is dropped silently; a change smaller than 1e-12 counts as no
            // change, so rebinding the same text triggers no persist or refresh.
            if (!TryParseRatePercent(value, out var fraction) ||
                Math.Abs(_params.Direktavkastningskrav - fraction) < 1e-12)
            {
                return;
            }

            _params.Direktavkastningskrav = fraction;
            OnPropertyChanged();
            PersistAndRefresh();
        }
    }

    public string KalkylrantaText
    {
        // The raw string, not a number, is the stored value; formatting and parsing live in
        // InvesteringskalkylParams.
        get => _params.FormatKalkylrantaUi();
        set
        {
            // Compared ordinally, so any difference in the parsed raw string counts as an edit.
            if (!InvesteringskalkylParams.TryParseKalkylrantaUi(value, out var raw) ||
                string.Equals(_params.KalkylrantaRaw, raw, StringComparison.Ordinal))
            {
                return;
            }

            _params.KalkylrantaRaw = raw;
            OnPropertyChanged();
            PersistAndRefresh();
        }
    }

    /// <summary>Förklaring av hur man kopplar kalkylräntan till direktavkastningskravet.</summary>
    public string KalkylrantaHintText =>
        "Använd + eller – framför talet för att koppla kalkylräntan till direktavkastningskravet";

    /// <summary>Sant när kalkylräntan anges som formel relativt direktavkastningskravet.</summary>
    public bool ShowResolvedKalkylrantaFormula =>
        (_params.KalkylrantaRaw ?? "").TrimStart()
            .StartsWith("=D8", StringComparison.OrdinalIgnoreCase);

    public string UpprakningIntakterText
    {
        get => FormatRatePercent(_params.UpprakningIntakter);
        // These four setters go through SetUpprakning, which has no equality check, so any
        // parsable text persists and refreshes even when the value is unchanged.
        set => SetUpprakning(value, v => _params.UpprakningIntakter = v, nameof(UpprakningIntakterText));
    }

    public string UpprakningUnderhallText
    {
        get => FormatRatePercent(_params.UpprakningUnderhall);
        set => SetUpprakning(value, v => _params.UpprakningUnderhall = v, nameof(UpprakningUnderhallText));
    }

    public string UpprakningDriftText
    {
        get => FormatRatePercent(_params.UpprakningDrift);
        set => SetUpprakning(value, v => _params.UpprakningDrift = v, nameof(UpprakningDriftText));
    }

    public string UpprakningSkattText
    {
        get => FormatRatePercent(_params.UpprakningSkatt);
        set => SetUpprakning(value, v => _params.UpprakningSkatt = v, nameof(UpprakningSkattText));
    }

    public string ManuellGrundinvesteringText
    {
        // ManuellGrundinvestering is used as an amount, not a fraction, and is parsed with the
        // looser SwedishCellNumberFormat parser.
        get => SwedishCellNumberFormat.Amount(_params.ManuellGrundinvestering);
        set
        {
            if (!SwedishCellNumberFormat.TryParseDoubleLoose(value, out var parsed))
            {
                return;
            }

            // A difference below 0.000001 is treated as unchanged.
            if (Math.Abs(_params.ManuellGrundinvestering - parsed) < 0.000001d)
            {
                return;
            }

            _params.ManuellGrundinvestering = parsed;
            OnPropertyChanged();
            PersistAndRefresh();
        }
    }

    /// <summary>
    /// Assigning false does nothing; only selecting a mode changes GrundinvesteringLage, after
    /// which SetGrundinvesteringLage notifies all three flags together.
    /// </summary>
    public bool IsGrundinvesteringManuell
    {
        get => _params.GrundinvesteringLage == GrundinvesteringLage.Manuell;
        set
        {
            if (value)
            {
                SetGrundinvesteringLage(GrundinvesteringLage.Manuell);
            }
        }
    }

    public bool IsGrundinvesteringValtAr
    {
        get => _params.GrundinvesteringLage == GrundinvesteringLage.ValtAr;
        set
        {
            if (value)
            {
                SetGrundinvesteringLage(GrundinvesteringLage.ValtAr);
            }
        }
    }

    public bool IsGrundinvesteringAllaAr
    {
        get => _params.GrundinvesteringLage == GrundinvesteringLage.AllaAr;
        set
        {
            if (value)
            {
                SetGrundinvesteringLage(GrundinvesteringLage.AllaAr);
            }
        }
    }

    /// <summary>
    /// Raised alongside the three mode flags whenever the mode changes.
    /// </summary>
    public bool ShowManuellGrundinvestering => _params.GrundinvesteringLage == GrundinvesteringLage.Manuell;

    public bool InkluderaAktieagartillskott
    {
        get => _params.InkluderaAktieagartillskott;
        set
        {
            if (_params.InkluderaAktieagartillskott == value)
            {
                return;
            }

            // Besides the calculation, this flag changes the Grundinvestering tooltip, but only in
            // the ValtAr and AllaAr modes.
            _params.InkluderaAktieagartillskott = value;
            OnPropertyChanged();
            PersistAndRefresh();
        }
    }

    public ObservableCollection<InvesteringskalkylTableRowViewModel> TableRows { get; }

    /// <summary>
    /// Written only by Refresh, so they stay empty until the first Refresh has run with a plan.
    /// </summary>
    public string SummaNuvardeDriftnettoText { get; private set; } = "";
    public string RestvardeText { get; private set; } = "";
    public string NuvardeRestvardeText { get; private set; } = "";
    public string AvkastningsvardeText { get; private set; } = "";
    public string GrundinvesteringText { get; private set; } = "";
    public string NuvardeNettoText { get; private set; } = "";
    public string NuvardeNettoProcentText { get; private set; } = "";
    public string YtaBoaLoaText { get; private set; } = "";
    public string ProduktionskostnadText { get; private set; } = "";
    public string ResolvedKalkylrantaText { get; private set; } = "";

    /// <summary>
    /// Start out transparent with the default text colour, the same as when no percentage can be
    /// computed.
    /// </summary>
    public Brush NuvardeNettoProcentBackground { get; private set; } = NuvardePctTransparentBg;
    public Brush NuvardeNettoProcentForeground { get; private set; } = NuvardePctDefaultFg;

    /// <summary>Tooltips för resultatsummans etiketter.</summary>
    public string SummaNuvardeDriftnettoToolTip { get; private set; } = "";
    public string NuvardeRestvardeToolTip { get; private set; } = "";
    public string GrundinvesteringToolTip { get; private set; } = "";
    public string NuvardeNettoProcentToolTip { get; private set; } = "";
    public string ProduktionskostnadToolTip { get; private set; } = "";
    public string RestvardeToolTip { get; private set; } = "";
    public string AvkastningsvardeToolTip { get; private set; } = "";
    public string NuvardeNettoToolTip { get; private set; } = "";
    public string YtaBoaLoaToolTip { get; private set; } = "";

    public void Refresh()
    {
        var plan = _planVm.Plan;
        // Without a plan, every previously shown value is kept unchanged.
        if (plan is null)
        {
            return;
        }

        var result = InvesteringskalkylCalculator.Calculate(
            _params,
            new InvesteringskalkylRequest { SheetId = _sheetId, StartYear = SelectedStartYear }, (rowId, year) =>
            {
                // Cells with an error are read as zero, so a broken formula on the sheet lowers
                // totals instead of stopping the calculation.
                var cell = plan.Results.Get(_sheetId, rowId, year);
                return cell.HasError ? 0d : cell.Value;
            },
            plan.Settings.FirstYear,
            plan.Settings.NrOfYears);

        RebuildTableRows(result);

        SummaNuvardeDriftnettoText = FormatAmount(result.SummaNuvardeDriftnetto);
        RestvardeText = FormatAmount(result.Restvarde);
        NuvardeRestvardeText = FormatAmount(result.NuvardeRestvarde);
        AvkastningsvardeText = FormatAmount(result.Avkastningsvarde);
        GrundinvesteringText = FormatAmount(result.Grundinvestering);
        NuvardeNettoText = FormatAmount(result.NuvardeNetto);
        // The ratio is null when Grundinvestering is exactly zero, to avoid dividing by zero. For
        // example, NuvardeNetto −50 000 over Grundinvestering 1 000 000 gives −0.05, shown as −5.0
        // %.
        double? nuvardeNettoProcent = result.Grundinvestering == 0d
            ? null
            : result.NuvardeNetto / result.Grundinvestering;
        NuvardeNettoProcentText = nuvardeNettoProcent.HasValue
            ? FormatNuvardeNettoProcent(nuvardeNettoProcent.Value)
            : "—";
        ApplyNuvardeNettoProcentStyle(nuvardeNettoProcent, result.NuvardeNetto);
        YtaBoaLoaText = SwedishCellNumberFormat.Amount(result.YtaBoaLoa);
        ProduktionskostnadText = SwedishCellNumberFormat.Amount(result.Produktionskostnad);
        ResolvedKalkylrantaText = _params.FormatKalkylrantaResolvedLine();

        UpdateSummaryToolTips();

        // Since the totals are plain auto-properties, each one must be announced here.
        // KalkylrantaText and ShowResolvedKalkylrantaFormula are included because Refresh also
        // follows edits to the rates.
        OnPropertyChanged(nameof(SummaNuvardeDriftnettoText));
        OnPropertyChanged(nameof(RestvardeText));
        OnPropertyChanged(nameof(NuvardeRestvardeText));
        OnPropertyChanged(nameof(AvkastningsvardeText));
        OnPropertyChanged(nameof(GrundinvesteringText));
        OnPropertyChanged(nameof(NuvardeNettoText));
        OnPropertyChanged(nameof(NuvardeNettoProcentText));
        OnPropertyChanged(nameof(NuvardeNettoProcentBackground));
        OnPropertyChanged(nameof(NuvardeNettoProcentForeground));
        OnPropertyChanged(nameof(YtaBoaLoaText));
        OnPropertyChanged(nameof(ProduktionskostnadText));
        OnPropertyChanged(nameof(ResolvedKalkylrantaText));
        OnPropertyChanged(nameof(ShowResolvedKalkylrantaFormula));
        OnPropertyChanged(nameof(KalkylrantaText));
        OnPropertyChanged(nameof(KalkylYears));
        OnPropertyChanged(nameof(SummaNuvardeDriftnettoToolTip));
        OnPropertyChanged(nameof(NuvardeRestvardeToolTip));
        OnPropertyChanged(nameof(GrundinvesteringToolTip));
        OnPropertyChanged(nameof(NuvardeNettoProcentToolTip));
        OnPropertyChanged(nameof(ProduktionskostnadToolTip));
        OnPropertyChanged(nameof(RestvardeToolTip));
        OnPropertyChanged(nameof(AvkastningsvardeToolTip));
        OnPropertyChanged(nameof(NuvardeNettoToolTip));
        OnPropertyChanged(nameof(YtaBoaLoaToolTip));
    }

    /// <summary>
    /// Called by the owner when the sheet's base year moves. The start year follows only if it
    /// still equals the old base year: with base and start at 2025 and a new base of 2027, the
    /// start becomes 2027 and ArIndex becomes 4 when FirstYear is 2024. A start the user set to
    /// 2026 stays.
    /// </summary>
    public void OnVagnBaseYearChanged(int newBaseYear)
    {
        if (VagnBaseYear == newBaseYear)
        {
            return;
        }

        var previous = VagnBaseYear;
        VagnBaseYear = newBaseYear;
        OnPropertyChanged(nameof(VagnBaseYear));

        // This bypasses the SelectedStartYear setter, so the new base year is not checked against
        // StartYearChoices.
        if (_selectedStartYear == previous)
        {
            _selectedStartYear = newBaseYear;
            _params.ArIndex = newBaseYear - FirstYear + 1;
            OnPropertyChanged(nameof(SelectedStartYear));
            OnPropertyChanged(nameof(KalkylYears));
            PersistIfAllowed();
        }

        Refresh();
    }

    /// <summary>
    /// Undoes the constructor's subscription and registration; without this, the plan view model
    /// keeps a reference to the window and keeps refreshing it.
    /// </summary>
    public void Dispose()
    {
        _planVm.PlanResultsRecalculated -= OnPlanResultsRecalculated;
        _planVm.UnregisterInvesteringskalkylWindow(this);
    }

    private void OnPlanResultsRecalculated() => Refresh();

    /// <summary>
    /// Picking the current mode is a no-op; otherwise all mode-dependent flags are announced before
    /// persisting and recalculating.
    /// </summary>
    private void SetGrundinvesteringLage(GrundinvesteringLage lage)
    {
        if (_params.GrundinvesteringLage == lage)
        {
            return;
        }

        _params.GrundinvesteringLage = lage;
        OnPropertyChanged(nameof(IsGrundinvesteringManuell));
        OnPropertyChanged(nameof(IsGrundinvesteringValtAr));
        OnPropertyChanged(nameof(IsGrundinvesteringAllaAr));
        OnPropertyChanged(nameof(ShowManuellGrundinvestering));
        PersistAndRefresh();
    }

    /// <summary>
    /// Stores the parsed fraction through the supplied assignment and announces the property named
    /// by the caller.
    /// </summary>
    private void SetUpprakning(string text, Action<double> assign, string propertyName)
    {
        if (!TryParseRatePercent(text, out var fraction))
        {
            return;
        }

        assign(fraction);
        OnPropertyChanged(propertyName);
        PersistAndRefresh();
    }

    /// <summary>
    /// Persisting comes before Refresh, so the saved parameters never lag behind the displayed
    /// result.
    /// </summary>
    private void PersistAndRefresh()
    {
        PersistIfAllowed();
        Refresh();
    }

    private void PersistIfAllowed()
    {
        // On a read-only plan, edits still change _params and the display, but they are never
        // persisted.
        if (_suppressPersist || !CanEdit)
        {
            return;
        }

        _planVm.PersistInvesteringskalkylParams();
    }

    /// <summary>
    /// The try/finally ensures persisting is switched back on even if a notification handler
    /// throws.
    /// </summary>
    private void LoadParamTexts()
    {
        _suppressPersist = true;
        try
        {
            OnPropertyChanged(nameof(DirektavkastningskravText));
            OnPropertyChanged(nameof(KalkylrantaText));
            OnPropertyChanged(nameof(UpprakningIntakterText));
            OnPropertyChanged(nameof(UpprakningUnderhallText));
            OnPropertyChanged(nameof(UpprakningDriftText));
            OnPropertyChanged(nameof(UpprakningSkattText));
            OnPropertyChanged(nameof(ManuellGrundinvesteringText));
            OnPropertyChanged(nameof(IsGrundinvesteringManuell));
            OnPropertyChanged(nameof(IsGrundinvesteringValtAr));
            OnPropertyChanged(nameof(IsGrundinvesteringAllaAr));
            OnPropertyChanged(nameof(ShowManuellGrundinvestering));
            OnPropertyChanged(nameof(InkluderaAktieagartillskott));
        }
        finally
        {
            _suppressPersist = false;
        }
    }

    /// <summary>
    /// Clears and refills the rows in a fixed order of seven, giving one collection-change
    /// notification per step.
    /// </summary>
    private void RebuildTableRows(InvesteringskalkylResult result)
    {
        TableRows.Clear();
        TableRows.Add(BuildYearRow("Intäkter", result, y => y.Intakter));
        TableRows.Add(BuildYearRow("Underhåll", result, y => y.Underhall));
        TableRows.Add(BuildYearRow("Drift", result, y => y.Drift));
        TableRows.Add(BuildYearRow("Fastighetsskatt", result, y => y.Fastighetsskatt));
        TableRows.Add(BuildYearRow("DRIFTNETTO", result, y => y.Driftnetto, isBold: true));
        TableRows.Add(BuildYearRow("Nuvärde driftnetto", result, y => y.NuvardeDriftnetto));
        TableRows.Add(BuildYearRow("Restvärde", result, y => y.Restvarde));
    }

    /// <summary>
    /// Cells are keyed by each result year's CalendarYear; years without a result show a dash
    /// through the row indexer.
    /// </summary>
    private InvesteringskalkylTableRowViewModel BuildYearRow(
        string label,
        InvesteringskalkylResult result,
        Func<InvesteringskalkylYearRow, double> selector,
        bool isBold = false)
    {
        var values = new Dictionary<int, string>();
        foreach (var year in result.Years)
        {
            values[year.CalendarYear] = FormatAmount(selector(year));
        }

        return new InvesteringskalkylTableRowViewModel(label, values, isBold);
    }

    /// <summary>
    /// The sheet id is matched case-insensitively; a missing or blank label gives the bare title.
    /// </summary>
    private static string BuildWindowTitle(PlanState plan, string sheetId)
    {
        var label = plan.Sheets
            .FirstOrDefault(s => string.Equals(s.Id, sheetId, StringComparison.OrdinalIgnoreCase))
            ?.Label;
        return string.IsNullOrWhiteSpace(label)
            ? "Investeringskalkyl"
            : $"Investeringskalkyl — {label.Trim()}";
    }

    /// <summary>Parametrar för utskrift (baserat på upplöst kalkylränta).</summary>
    public IReadOnlyList<(string Label, string Value)> GetPrintParameterRows()
    {
        // Unlike FormatRatePercent, this always shows one decimal and a % sign. It uses
        // ResolveKalkylranta, so a rate defined relative to Direktavkastningskrav prints as its
        // resolved number.
        string FormatParamPercent(double fraction)
        {
            var p = fraction * 100d;
            return p.ToString("0.0", CultureInfo.CurrentCulture) + " %";
        }

        return
        [
            ("Direktavkastningskrav", FormatParamPercent(_params.Direktavkastningskrav)),
            ("Kalkylränta", FormatParamPercent(_params.ResolveKalkylranta())),
            ("Uppräkning intäkter", FormatParamPercent(_params.UpprakningIntakter)),
            ("Uppräkning underhåll", FormatParamPercent(_params.UpprakningUnderhall)),
            ("Uppräkning drift", FormatParamPercent(_params.UpprakningDrift)),
            ("Uppräkning skatt", FormatParamPercent(_params.UpprakningSkatt))
        ];
    }

    private static string FormatAmount(double value) =>
        SwedishCellNumberFormat.Amount(value);

    /// <summary>
    /// Up to two decimals with trailing zeros dropped: 0.0425 gives 4.25, and 0.05 gives 5.
    /// </summary>
    private static string FormatRatePercent(double fraction) =>
        (fraction * 100d).ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>Visa bråket som procent med en decimal, t.ex. 0,123 → "12,3 %".</summary>
    private static string FormatNuvardeNettoProcent(double ratio) =>
        (ratio * 100d).ToString("0.0", CultureInfo.CurrentCulture) + " %";

    /// <summary>
    /// A null ratio resets to transparent with the default text colour. Otherwise Classify gets
    /// both the ratio and the amount, and any band not listed below falls back to the same neutral
    /// look.
    /// </summary>
    private void ApplyNuvardeNettoProcentStyle(double? ratio, double nuvardeNetto)
    {
        if (ratio is null)
        {
            NuvardeNettoProcentBackground = NuvardePctTransparentBg;
            NuvardeNettoProcentForeground = NuvardePctDefaultFg;
            return;
        }

        var band = InvesteringskalkylNuvardeNettoProcentStyle.Classify(ratio.Value, nuvardeNetto);
        switch (band)
        {
            case InvesteringskalkylNuvardeNettoProcentBand.BelowMinusTenPercent:
                NuvardeNettoProcentBackground = NuvardePctBelowMinus10Bg;
                NuvardeNettoProcentForeground = NuvardePctBelowMinus10Fg;
                break;
            case InvesteringskalkylNuvardeNettoProcentBand.NonNegative:
                NuvardeNettoProcentBackground = NuvardePctNonNegativeBg;
                NuvardeNettoProcentForeground = NuvardePctNonNegativeFg;
                break;
            case InvesteringskalkylNuvardeNettoProcentBand.NearZeroNegative:
                NuvardeNettoProcentBackground = NuvardePctNearZeroBg;
                NuvardeNettoProcentForeground = NuvardePctDefaultFg;
                break;
            default:
                NuvardeNettoProcentBackground = NuvardePctTransparentBg;
                NuvardeNettoProcentForeground = NuvardePctDefaultFg;
                break;
        }
    }

    /// <summary>
    /// Only the Grundinvestering tooltip varies, with the mode and the shareholder-contribution
    /// flag; the other tooltips are fixed texts assigned again on each refresh.
    /// </summary>
    private void UpdateSummaryToolTips()
    {
        string grundinvLabel;
        switch (_params.GrundinvesteringLage)
        {
            case GrundinvesteringLage.Manuell:
                grundinvLabel = "manuellt angivet belopp";
                break;
            case GrundinvesteringLage.ValtAr:
                grundinvLabel = "summa investeringar på vagnen för startåret";
                break;
            case GrundinvesteringLage.AllaAr:
                grundinvLabel = "summa investeringar på vagnen för alla planår";
                break;
            default:
                grundinvLabel = "enligt valt läge";
                break;
        }

        // Parsed as (mode is ValtAr or AllaAr) && flag, so the suffix is added only in those two
        // modes with the flag set.
        var grundinvInclusion = _params.GrundinvesteringLage
            is GrundinvesteringLage.ValtAr or GrundinvesteringLage.AllaAr
            && _params.InkluderaAktieagartillskott
            ? "; plus aktieägartillskott på vagnen"
            : "";

        SummaNuvardeDriftnettoToolTip =
            "Summa av diskonterade driftnetton för år 1–10 (varje års driftnetto / (1 + kalkylränta)^t).";
        NuvardeRestvardeToolTip =
            "Restvärdet diskonterat med kalkylräntan över 11 år: restvärde / (1 + kalkylränta)^11.";
        GrundinvesteringToolTip =
            $"Grundinvestering enligt valt läge ({grundinvLabel}{grundinvInclusion}).";
        NuvardeNettoProcentToolTip =
            "Nuvärde, netto dividerat med grundinvestering (andel av grundinvesteringen).";
        ProduktionskostnadToolTip =
            "Grundinvestering / (Boa + Loa m²) × 1 000 (samma skala som i Excel).";
        RestvardeToolTip =
            "Sista årets driftnetto / direktavkastningskrav.";
        AvkastningsvardeToolTip =
            "Summa nuvärde driftnetto (år 1–10) + nuvärde restvärde.";
        NuvardeNettoToolTip =
            "Avkastningsvärde − grundinvestering.";
        YtaBoaLoaToolTip =
            "Boa + Loa (summa förändrad yta) från vagnen vid kalkylens startår.";
    }

    /// <summary>
    /// Accepts comma or dot as the decimal separator by replacing commas and parsing invariantly,
    /// so 4,5 gives 4.5 and then 0.045. Text with both separators, such as 1.234,5, fails to parse.
    /// </summary>
    private static bool TryParseRatePercent(string text, out double fraction)
    {
        fraction = 0d;
        if (!double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var p))
        {
            return false;
        }

        fraction = p / 100d;
        return true;
    }

    /// <summary>
    /// Freezing makes the brush immutable, which lets one static instance be shared by every
    /// window.
    /// </summary>
    private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Shared by all instances; the transparent brush comes straight from the framework's Brushes.
    /// </summary>
    private static readonly SolidColorBrush NuvardePctBelowMinus10Bg = CreateFrozenBrush(253, 233, 217);
    private static readonly SolidColorBrush NuvardePctBelowMinus10Fg = CreateFrozenBrush(99, 37, 35);
    private static readonly SolidColorBrush NuvardePctNonNegativeBg = CreateFrozenBrush(68, 221, 155);
    private static readonly SolidColorBrush NuvardePctNonNegativeFg = CreateFrozenBrush(79, 98, 40);
    private static readonly SolidColorBrush NuvardePctNearZeroBg = CreateFrozenBrush(255, 255, 0);
    private static readonly SolidColorBrush NuvardePctDefaultFg = CreateFrozenBrush(33, 33, 33);
    private static readonly SolidColorBrush NuvardePctTransparentBg = Brushes.Transparent;
}
