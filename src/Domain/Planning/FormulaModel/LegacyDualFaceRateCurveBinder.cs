/*
 * Turns the percent series typed into formula-input rows of ao and vagn sheets into rate curves,
 * and binds each row to one of them. Apply runs a fixed pipeline. It ensures default curves, then
 * matches each qualifying row's series against existing curves of its type or copies it into a new
 * curve. Next it drops the standard curve of any type that received a new curve, unless an import
 * bound to it, and merges away curves whose values another curve of the same type already covers.
 * Sort orders are reassigned last. Curve values live in the plan's cell store under the sheet id
 * "__procentkurvor__", keyed by curve id and year, while row and scenario bindings map to curve
 * ids.
 */
using Valravan.Welvoria.Domain.Planning;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Binds imported MetaSheets kurvvärden to real rate curves (interest + cost), not bootstrap standard.
/// </summary>
public static class LegacyDualFaceRateCurveBinder
{
    public static void Apply(PlanState plan, CoreModel model)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(model);

        // Called before anything else so that matching below sees whatever curves it adds; a model
        // with no rate curve types stops right after it.
        RateCurveBootstrap.EnsureDefaults(plan, model);
        if (model.RateCurveTypes.Count == 0)
        {
            return;
        }

        // Filled by CreateCurveWithSeries, so it holds only types where some row's series matched
        // no existing curve.
        var typesWithNewlyCreatedCurve = new HashSet<string>(StringComparer.Ordinal);
        // Every curve id any row was bound to, whether matched or newly created; a standard curve
        // listed here survives the removal step.
        var importBoundCurveIds = new HashSet<string>(StringComparer.Ordinal);
        BindAoSheets(plan, model, typesWithNewlyCreatedCurve, importBoundCurveIds);
        BindVagnSheets(plan, model, typesWithNewlyCreatedCurve, importBoundCurveIds);

        // Om import skapade nya kurvor: ta bort standardkurvorna för de typerna.
        RemoveBootstrapStandardCurvesAfterImport(plan, typesWithNewlyCreatedCurve, importBoundCurveIds);
        // Runs after standard curves are removed, so a removed standard curve can never be chosen
        // as a merge target.
        ConsolidateSubsetDuplicateCurves(plan);

        // Renumbers after rows were added and removed; the consolidation above still used the
        // earlier SortOrder values for its tie-break.
        RateCurveBootstrap.ReassignSortOrdersPublic(plan.RateCurves);
    }

    /// <summary>
    /// Om kurvan A är en delmängd av kurva B (alla år med värde i A har samma värde i B, avrundat till en decimal),
    /// peka om alla poster med A-id till B och ta bort A.
    /// Vi loopar tills inga fler förändringar görs.
    /// </summary>
    private static void ConsolidateSubsetDuplicateCurves(PlanState plan)
    {
        // Vi gör detta per typ för att undvika onödiga korsjämförelser
        foreach (var typeId in plan.RateCurves.Rows.Select(r => r.TypeId).Distinct().ToList())
        {
            ConsolidateSubsetDuplicateCurvesForType(plan, typeId);
        }
    }

    /// <summary>
    /// Repeats passes until a pass merges nothing; each merge removes one row, so the loop ends
    /// after at most as many merges as the type has curves.
    /// </summary>
    private static void ConsolidateSubsetDuplicateCurvesForType(PlanState plan, string typeId)
    {
        bool changed = true;
        while (changed)
        {
            changed = false;
            // Ordered by SortOrder then Id, so earlier curves are tried first both as subset and
            // as candidate.
            var rows = plan.RateCurves.Rows.Where(r => r.TypeId == typeId).OrderBy(r => r.SortOrder).ThenBy(r => r.Id, StringComparer.Ordinal).ToList();
            
            foreach (var subsetRow in rows)
            {
                // Välj en större kurva som kandidat om subset-kurvan är en delmängd av den.
                RateCurveRow? supersetRow = null;
                foreach (var candidate in rows)
                {
                    if (string.Equals(candidate.Id, subsetRow.Id, StringComparison.Ordinal)) continue;
                    
                    if (IsSubsetMatch(plan, subsetRow.Id, candidate.Id))
                    {
                        // Tie-breaker: om de är semantiskt lika i båda riktningar, behåll den som ligger först i ordningen
                        if (!IsSubsetMatch(plan, candidate.Id, subsetRow.Id) || CompareCurveRowOrder(subsetRow, candidate) >= 0)
                        {
                            supersetRow = candidate;
                            break;
                        }
                    }
                }

                if (supersetRow != null)
                {
                    // Bindings are redirected before the row and its cells are removed, so no row
                    // or scenario is left pointing at the deleted id.
                    RedirectCurveIdEverywhere(plan, subsetRow.Id, supersetRow.Id);
                    
                    // Ta bort cells för den subsetRow
                    foreach (var y in plan.Settings.Years)
                    {
                        // Clears the merged curve's value for every plan year so no cells remain
                        // under its id.
                        plan.Cells.Remove("__procentkurvor__", subsetRow.Id, y);
                    }
                    
                    plan.RateCurves.Rows.RemoveAll(r => r.Id == subsetRow.Id);
                    changed = true;
                    // The row list is stale after removal, so the pass restarts from a fresh
                    // query.
                    break; // Börja om listan efter modifiering
                }
            }
        }
    }

    /// <summary>
    /// True when the subset curve has at least one parseable value and each one equals the
    /// superset's value for that year once both are rounded to one decimal; a curve with no values
    /// is never a subset. Example: subset {2025: 2.04, 2026: 3} against superset {2025: 2.0, 2026:
    /// 2.96, 2027: 4} rounds to 2.0 and 3.0 on both sides and matches.
    /// </summary>
    private static bool IsSubsetMatch(PlanState plan, string subsetCurveId, string supersetCurveId)
    {
        bool hasValues = false;
        foreach (var y in plan.Settings.Years)
        {
            string subRaw = plan.Cells.Get("__procentkurvor__", subsetCurveId, y);
            if (!string.IsNullOrWhiteSpace(subRaw) && TryParseDouble(subRaw, out double subVal))
            {
                hasValues = true;
                // Om det finns ett värde i subset, måste superset ha ett matchande värde
                string supRaw = plan.Cells.Get("__procentkurvor__", supersetCurveId, y);
                // An empty or unparseable superset cell counts as 0, so it matches a subset value
                // that rounds to 0.0.
                double supVal = TryParseDouble(supRaw, out double val) ? val : 0;
                
                // Jämför med en avrundning till 1 decimal (model precision) för att ignorera lagrade decimalfel
                double sRounded = Math.Round(subVal, 1, MidpointRounding.AwayFromZero);
                double supRounded = Math.Round(supVal, 1, MidpointRounding.AwayFromZero);
                
                // The tolerance absorbs floating-point noise between the two rounded values.
                if (Math.Abs(sRounded - supRounded) > 1e-9)
                {
                    return false;
                }
            }
        }
        return hasValues;
    }

    /// <summary>Redirects all row bindings and policies pointing to fromId to toId.</summary>
    private static void RedirectCurveIdEverywhere(PlanState plan, string fromId, string toId)
    {
        // Keys are copied to a list because values are reassigned while iterating.
        foreach (var key in plan.RateCurves.RowBindings.Keys.ToList())
        {
            if (plan.RateCurves.RowBindings[key] == fromId)
            {
                plan.RateCurves.RowBindings[key] = toId;
            }
        }

        // Scenario-level bindings are redirected the same way as the plan-level row bindings.
        foreach (var scenario in plan.Scenarios)
        {
            foreach (var key in scenario.RateCurveBindings.Keys.ToList())
            {
                if (scenario.RateCurveBindings[key] == fromId)
                {
                    scenario.RateCurveBindings[key] = toId;
                }
            }
        }
    }

    /// <summary>
    /// Same ordering as the row listing in consolidation: SortOrder first, then ordinal Id.
    /// </summary>
    private static int CompareCurveRowOrder(RateCurveRow a, RateCurveRow b)
    {
        int c = a.SortOrder.CompareTo(b.SortOrder);
        return c != 0 ? c : string.Compare(a.Id, b.Id, StringComparison.Ordinal);
    }

    /// <summary>Remove synthetic standard curves for types that got imported curve rows.</summary>
    private static void RemoveBootstrapStandardCurvesAfterImport(PlanState plan, IReadOnlyCollection<string> typesWithNewlyCreatedCurve, HashSet<string> importBoundCurveIds)
    {
        // Only types where at least one row needed a new curve are considered, so a type whose
        // rows all matched existing curves keeps its standard curve.
        foreach (var typeId in typesWithNewlyCreatedCurve)
        {
            var standardId = "rc_" + typeId + "_standard";
            var keepImportedOnly = plan.RateCurves.Rows.All(r => r.Id != standardId);
            // Skipped when the type has no standard curve row, or when an imported row was bound
            // to it, since removing it would strip that row's binding.
            if (keepImportedOnly || importBoundCurveIds.Contains(standardId))
            {
                continue;
            }

            // Every binding still pointing at the standard curve gets the no-curve marker.
            foreach (var key in plan.RateCurves.RowBindings.Keys.ToList())
            {
                if (plan.RateCurves.RowBindings[key] == standardId)
                {
                    // Bindings to the standard curve get the store's no-curve marker before the
                    // row itself is removed.
                    plan.RateCurves.RowBindings[key] = RateCurveStore.NoCurveBindingId;
                }
            }

            RateCurveRowOperations.RemoveCurveRow(plan, standardId);
        }
    }

    private static void BindAoSheets(PlanState plan, CoreModel model, HashSet<string> typesWithNewlyCreatedCurve, HashSet<string> importBoundCurveIds)
    {
        // Does nothing when the model has no ao sheet type or that type has no sections.
        if (!model.SheetTypes.TryGetValue("ao", out var aoType) || aoType.Sections is null)
        {
            return;
        }

        var planFirstYear = plan.Settings.FirstYear;
        // Summary rows of the ao tree are not bound.
        foreach (var sheet in plan.Sheets.Where(s => s.SheetTypeId == "ao" && !SheetNavigatorVisibility.IsSummaAoTreeRow(s)))
        {
            foreach (var row in aoType.Sections.SelectMany(s => s.Rows))
            {
                // Only formula-input rows that name a rate curve type become curves.
                if (row.Type != "input_formula" || string.IsNullOrEmpty(row.RateCurveType))
                {
                    continue;
                }

                var baseYear = ResolveRowInputBaseYear(plan, sheet.Id, row.Id, planFirstYear);
                // Rows without SubsequentInput take every parseable year; rows with it take only
                // years after the first year that has any input. Example: cells 2024 = 2 and 2026
                // = 3 give base 2024, and series {2026: 3} with SubsequentInput or {2024: 2, 2026:
                // 3} without.
                var series = !row.SubsequentInput
                    ? ExtractPercentSeriesAllYears(plan, sheet.Id, row.Id)
                    : ExtractPercentSeriesAfterBase(plan, sheet.Id, row.Id, baseYear);
                // A row with no numeric values is skipped and any binding it already has stays as
                // it is.
                if (series.Count == 0)
                {
                    continue;
                }

                var typeId = row.RateCurveType;
                // Reuses the first curve of the same type that holds every series value; otherwise
                // creates one, which also records the type as having a new curve.
                var curveId = FindMatchingCurve(plan, typeId, series)
                              ?? CreateCurveWithSeries(plan, typeId, series, model, typesWithNewlyCreatedCurve);
                plan.RateCurves.RowBindings[RateCurveStore.BindingKey(sheet.Id, row.Id)] = curveId;
                importBoundCurveIds.Add(curveId);

                // Ta bort de inlästa värdena från arkets celler; kurvan bär dem nu
                foreach (var year in series.Keys)
                {
                    // Only the years copied into the curve are cleared; the base-year cell of a
                    // SubsequentInput row stays.
                    plan.Cells.Remove(sheet.Id, row.Id, year);
                }
            }
        }
    }

    private static void BindVagnSheets(PlanState plan, CoreModel model, HashSet<string> typesWithNewlyCreatedCurve, HashSet<string> importBoundCurveIds)
    {
        if (!model.SheetTypes.TryGetValue("vagn", out var vagnType) || vagnType.Sections is null)
        {
            return;
        }

        var planFirstYear = plan.Settings.FirstYear;
        // Unlike ao sheets, every vagn sheet is processed and its row cells stay in place after
        // binding.
        foreach (var sheet in plan.Sheets.Where(s => s.SheetTypeId == "vagn"))
        {
            foreach (var section in vagnType.Sections)
            {
                foreach (var row in section.Rows)
                {
                    if (row.Type != "input_formula" || string.IsNullOrEmpty(row.RateCurveType))
                    {
                        continue;
                    }

                    // StartYearSensitive sections use the sheet's own start year, or the plan's
                    // first year when unset, as base; other sections use the first year with
                    // input, as for ao rows.
                    var baseYear = section.StartYearSensitive
                        ? sheet.StartYear ?? planFirstYear
                        : ResolveRowInputBaseYear(plan, sheet.Id, row.Id, planFirstYear);
                    var series = !row.SubsequentInput
                        ? ExtractPercentSeriesAllYears(plan, sheet.Id, row.Id)
                        : ExtractPercentSeriesAfterBase(plan, sheet.Id, row.Id, baseYear);
                    if (series.Count == 0)
                    {
                        continue;
                    }

                    var typeId = row.RateCurveType;
                    var curveId = FindMatchingCurve(plan, typeId, series)
                                  ?? CreateCurveWithSeries(plan, typeId, series, model, typesWithNewlyCreatedCurve);
                    plan.RateCurves.RowBindings[RateCurveStore.BindingKey(sheet.Id, row.Id)] = curveId;
                    importBoundCurveIds.Add(curveId);
                }
            }
        }
    }

    /// <summary>
    /// Första år med inmatning i MetaSheets (i årsordning). Excel lagrar ofta
    /// brytpunkten för kurvan på ett annat år än arksektionens <c>startYearSensitive</c>,
    /// så vi utgår från faktiska cellvärden.
    /// </summary>
    private static int ResolveRowInputBaseYear(PlanState plan, string sheetId, string rowId, int planFirstYear)
    {
        // Sorted here so the earliest year is found whatever order Settings.Years has; a non-blank
        // cell counts even if it does not parse as a number.
        foreach (var y in plan.Settings.Years.OrderBy(y => y))
        {
            var raw = plan.Cells.Get(sheetId, rowId, y);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                return y;
            }
        }

        return planFirstYear;
    }

    /// <summary>Serie efter <paramref name="baseYear"/>: endast cellvärden (ingen carry från tidigare år utan inmatning).</summary>
    private static Dictionary<int, double> ExtractPercentSeriesAfterBase(PlanState plan, string sheetId, string rowId, int baseYear)
    {
        var result = new Dictionary<int, double>();
        foreach (var y in plan.Settings.Years)
        {
            // The base year itself is excluded along with earlier years.
            if (y <= baseYear)
            {
                continue;
            }

            var raw = plan.Cells.Get(sheetId, rowId, y);
            if (string.IsNullOrWhiteSpace(raw) || !TryParseDouble(raw, out var v))
            {
                continue;
            }

            result[y] = v;
        }

        return result;
    }

    /// <summary>Alla år i planen med siffervärde (ingen carry, ingen 0-för-tomt).</summary>
    private static Dictionary<int, double> ExtractPercentSeriesAllYears(PlanState plan, string sheetId, string rowId)
    {
        var result = new Dictionary<int, double>();
        foreach (var y in plan.Settings.Years)
        {
            var raw = plan.Cells.Get(sheetId, rowId, y);
            if (string.IsNullOrWhiteSpace(raw) || !TryParseDouble(raw, out var v))
            {
                continue;
            }

            result[y] = v;
        }

        return result;
    }

    private static string? FindMatchingCurve(PlanState plan, string typeId, Dictionary<int, double> rowSeries)
    {
        // Curves are tried in list order and the first match wins.
        foreach (var curveRow in plan.RateCurves.Rows.Where(r => r.TypeId == typeId))
        {
            if (CurveMatchesSeries(plan, curveRow.Id, rowSeries))
            {
                return curveRow.Id;
            }
        }

        return null;
    }

    /// <summary>
    /// Every series year needs a parseable curve value within 1e-9 of the row's value; the curve
    /// may hold extra years the series lacks, and an empty series matches any curve.
    /// </summary>
    private static bool CurveMatchesSeries(PlanState plan, string curveRowId, Dictionary<int, double> rowSeries)
    {
        foreach (var kvp in rowSeries)
        {
            var curveRaw = plan.Cells.Get("__procentkurvor__", curveRowId, kvp.Key);
            if (!TryParseDouble(curveRaw, out var cv))
            {
                return false;
            }

            if (Math.Abs(cv - kvp.Value) > 1e-9)
            {
                return false;
            }
        }

        return true;
    }

    private static string CreateCurveWithSeries(
        PlanState plan,
        string typeId,
        Dictionary<int, double> series,
        CoreModel model,
        HashSet<string> typesWithNewlyCreatedCurve)
    {
        // Recorded here so the standard-curve removal step knows this type received an imported
        // curve.
        typesWithNewlyCreatedCurve.Add(typeId);
        var label = NextImportLabel(plan, typeId, model);
        // One past the highest SortOrder of the type, or 0 when the type has no curves yet.
        var maxSort = plan.RateCurves.Rows.Where(r => r.TypeId == typeId).Select(r => r.SortOrder).DefaultIfEmpty(-1).Max();
        var id = NewUniqueCurveId(plan, typeId);
        plan.RateCurves.Rows.Add(new RateCurveRow
        {
            Id = id,
            TypeId = typeId,
            Label = label,
            SortOrder = maxSort + 1
        });
        foreach (var kvp in series)
        {
            // Stored as invariant G15 text, which TryParseDouble reads back.
            plan.Cells.Set("__procentkurvor__", id, kvp.Key, FormatInvariant(kvp.Value));
        }

        return id;
    }

    private static string NextImportLabel(PlanState plan, string typeId, CoreModel model)
    {
        var prefix = LabelPrefix(typeId, model);
        var exact = new System.Text.RegularExpressions.Regex(
            "^" + System.Text.RegularExpressions.Regex.Escape(prefix) + " \\[(\\d+)\\]$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        // Labels must match prefix, space and a bracketed number exactly after trimming. Example:
        // existing labels ending in [1] and [3] give [4]; with none the result ends in [1].
        var max = 0;
        foreach (var row in plan.RateCurves.Rows.Where(x => x.TypeId == typeId))
        {
            var m = exact.Match(row.Label.Trim());
            if (m.Success && int.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n))
            {
                max = Math.Max(max, n);
            }
        }

        return $"{prefix} [{max + 1}]";
    }

    private static string LabelPrefix(string typeId, CoreModel model)
    {
        // The model's label for the type wins; the fixed map below applies only when that label is
        // missing or blank, and unknown ids fall back to the id itself.
        var def = model.RateCurveTypes.FirstOrDefault(x => x.Id == typeId);
        if (def is not null && !string.IsNullOrWhiteSpace(def.Label))
        {
            return def.Label.Trim();
        }

        return typeId switch
        {
            "intakter_kostnader" => "Intäkter/Kostnader",
            "intakter" => "Intäkter",
            "kostnader" => "Kostnader",
            "ranter" => "Räntor",
            "vakanser" => "Vakanser",
            _ => typeId
        };
    }

    private static string NewUniqueCurveId(PlanState plan, string typeId)
    {
        // Tries suffixes 0 upward and returns the first id not in use; after 1000 taken ids a GUID
        // suffix is used instead.
        for (var attempt = 0; attempt < 1000; attempt++)
        {
            var id = $"rc_imp_{typeId}_{attempt}";
            if (plan.RateCurves.Rows.All(r => r.Id != id))
            {
                return id;
            }
        }

        return $"rc_imp_{typeId}_{Guid.NewGuid():N}";
    }

    private static bool TryParseDouble(string? raw, out double v)
    {
        v = 0;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Invariant culture with NumberStyles.Any, so '.' is the decimal point and ',' is read as
        // a group separator.
        return double.TryParse(raw.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v);
    }

    /// <summary>
    /// G15 keeps 15 significant digits with invariant formatting.
    /// </summary>
    private static string FormatInvariant(double v) =>
        v.ToString("G15", System.Globalization.CultureInfo.InvariantCulture);
}
