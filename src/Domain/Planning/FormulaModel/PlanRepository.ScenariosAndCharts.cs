/*
 * Saves and loads parts of a plan in a SQLite file: per-scenario plan settings stored as key/value
 * strings, scenarios with their cells, results, bindings and template values, charts with their
 * row references and scenario links, and per-section and per-row Vagn/Ao flags. Each writer
 * prepares one parameterized insert, rebinds the parameter values for every item and runs it once
 * per item. Each reader first checks with TableExists or ColumnExists, so a file without a table
 * or column still loads, with that part left out or defaulted. Parent rows are read first into an
 * id dictionary, and child rows are then attached by id, skipping any whose parent is unknown.
 * Booleans are stored as "1"/"0", and decimals use invariant culture so the write and read sides
 * agree.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public partial class PlanRepository
{
    /// <summary>
    /// Expects cmd's text to use pSid, pKey and pVal, and only sets their values, running cmd
    /// fifteen times per call, once per key. The stored strings are read back by ParsePlanSettings
    /// in ReadScenariosIfPresent.
    /// </summary>
    private static void WriteScenarioPlanSettings(SqliteCommand cmd, SqliteParameter pSid, SqliteParameter pKey, SqliteParameter pVal,
        string scenarioId, PlanSettings settings)
    {
        // All three parameters are shared across calls, so each Put assigns every value before
        // executing; assigning only the key would reuse the previous value.
        void Put(string key, string value)
        {
            pSid.Value = scenarioId; pKey.Value = key; pVal.Value = value;
            cmd.ExecuteNonQuery();
        }

        Put("plan_name", settings.PlanName ?? "");
        // Read back with int.Parse, so a value that does not parse makes the load throw rather
        // than fall back to a default.
        Put("first_year", settings.FirstYear.ToString());
        Put("nr_of_years", settings.NrOfYears.ToString());
        Put("bl_auto", settings.BLAuto ? "1" : "0");
        // Invariant culture keeps "." as the decimal separator, so a goal of 0.35 is written
        // "0.35" on any locale and double.Parse with InvariantCulture reads it back.
        Put("bl_goal", settings.BLGoal.ToString(CultureInfo.InvariantCulture));
        Put("finansiering_start_year", settings.FinansieringStartYear.ToString());
        // A null amount is written as "", and ParsePlanSettings turns a blank value back into
        // null, so null survives a save and load.
        Put("ub_likvida_medel_tkr", settings.UbLikvidaMedelTkr is { } ub
            ? ub.ToString(CultureInfo.InvariantCulture)
            : "");
        Put("inkludera_vagnar", settings.InkluderaVagnarIFinansiering ? "1" : "0");
        Put("berakna_vid_varje_forandring", settings.BeraknaVidVarjeForandring ? "1" : "0");
        // Stored as a token and read back through ParseVagnNavOrderToken.
        Put("vagn_nav_order", VagnNavOrderToToken(settings.VagnNavigatorOrderMode));
        Put("vagn_gruppfarg_aktiv", settings.VagnGruppfargAktiv ? "1" : "0");
        // Null ids are written as "" and load back as "", not null.
        Put("last_selected_sheet_id", settings.LastSelectedSheetId ?? "");
        Put("overblick_valda_vagnar_selected_row_id", settings.OverblickValdaVagnarSelectedRowId ?? "");
        // Loaded with int.TryParse and falls back to 0.
        Put("dupont_selected_year", settings.DupontSelectedYear.ToString());
        Put("dupont_use_marknadsvarde", settings.DupontUseMarknadsvarde ? "1" : "0");
    }

    /// <summary>
    /// Läser <c>scenarios</c> och tillhörande celler/resultat/planinställningar om tabellen finns.
    /// </summary>
    private static List<Scenario> ReadScenariosIfPresent(SqliteConnection conn)
    {
        // An absent scenarios table yields an empty list, and no child table is read.
        var list = new List<Scenario>();
        if (!TableExists(conn, "scenarios")) return list;

        // Uses ordinal keys, so ids differing only in case are separate scenarios. With duplicate
        // ids both go into the list but only the last one is in byId and receives child rows.
        var byId = new Dictionary<string, Scenario>(StringComparer.Ordinal);
        // The && on IsFromLegacyExcelImport below means column 5 is only read when this query
        // selected it.
        bool hasLegacyImportFlag = ColumnExists(conn, "scenarios", "is_legacy_excel_import");
        using (var cmd = conn.CreateCommand())
        {
            // COALESCE turns a NULL flag into 0, so GetInt32(5) never meets a null.
            cmd.CommandText = hasLegacyImportFlag
                ? @"SELECT id, name, is_current_state, created_at, sort_order,
       COALESCE(is_legacy_excel_import, 0)
FROM scenarios ORDER BY sort_order"
                : "SELECT id, name, is_current_state, created_at, sort_order FROM scenarios ORDER BY sort_order";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Only the exact value 1 marks the current state. RoundtripKind keeps the kind
                // that an ISO 8601 string carries, such as UTC for a trailing "Z". An unparsable
                // timestamp becomes the current UTC time, so it differs on each load.
                var s = new Scenario
                {
                    Id = r.GetString(0),
                    Name = r.GetString(1),
                    IsCurrentState = r.GetInt32(2) == 1,
                    CreatedAt = DateTime.TryParse(r.GetString(3), null,
                        DateTimeStyles.RoundtripKind, out var dt) ? dt : DateTime.UtcNow,
                    SortOrder = r.GetInt32(4),
                    IsFromLegacyExcelImport = hasLegacyImportFlag && r.GetInt32(5) == 1,
                };
                byId[s.Id] = s;
                list.Add(s);
            }
        }

        // With no scenarios, every child row would be skipped anyway, so the child tables are not
        // queried.
        if (list.Count == 0) return list;

        if (TableExists(conn, "scenario_cells"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT scenario_id, sheet_id, row_id, year, value FROM scenario_cells";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Rows whose scenario id is not among the loaded scenarios are ignored.
                if (!byId.TryGetValue(r.GetString(0), out var s)) continue;
                // Input cells are stored as text, while results below are read as doubles through
                // CellValue.FromNumber.
                s.Cells.Set(r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetString(4));
            }
        }

        if (TableExists(conn, "scenario_results"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT scenario_id, sheet_id, row_id, year, value FROM scenario_results";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (!byId.TryGetValue(r.GetString(0), out var s)) continue;
                s.Results.Set(r.GetString(1), r.GetString(2), r.GetInt32(3), CellValue.FromNumber(r.GetDouble(4)));
            }
        }

        if (TableExists(conn, "scenario_plan_settings"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT scenario_id, key, value FROM scenario_plan_settings";
            using var r = cmd.ExecuteReader();
            // Settings are grouped per scenario before parsing. A repeated key for the same
            // scenario keeps the last value read.
            var rows = new Dictionary<string, Dictionary<string, string>>();
            while (r.Read())
            {
                var sid = r.GetString(0);
                if (!rows.ContainsKey(sid)) rows[sid] = new Dictionary<string, string>();
                rows[sid][r.GetString(1)] = r.GetString(2);
            }

            // A scenario with no settings rows keeps whatever Settings it was constructed with.
            foreach (var (sid, dict) in rows)
            {
                if (!byId.TryGetValue(sid, out var s)) continue;
                // ParsePlanSettings reads only named keys, so the prefixed keys are handled
                // separately here. For example, key "sheet_summera:s7" with value "1" sets
                // SheetSummera["s7"] to true, and any value other than "1" sets false.
                s.Settings = ParsePlanSettings(dict);
                // Reconstruct SheetSummera dict from keys with the "sheet_summera:" prefix
                foreach (var (key, val) in dict)
                    if (key.StartsWith("sheet_summera:", StringComparison.Ordinal))
                        s.SheetSummera[key["sheet_summera:".Length..]] = val == "1";
            }
        }

        if (TableExists(conn, "scenario_rate_curve_bindings"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT scenario_id, sheet_id, row_id, curve_row_id FROM scenario_rate_curve_bindings";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (!byId.TryGetValue(r.GetString(0), out var s)) continue;
                // The key comes from RateCurveStore.BindingKey on sheet and row, so a later row
                // for the same sheet and row replaces the earlier curve id.
                var bk = RateCurveStore.BindingKey(r.GetString(1), r.GetString(2));
                s.RateCurveBindings[bk] = r.GetString(3);
            }
        }

        if (TableExists(conn, "scenario_kvm_template_values"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT scenario_id, template_id, row_id, value FROM scenario_kvm_template_values";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (!byId.TryGetValue(r.GetString(0), out var s)) continue;
                var key = r.GetString(1) + "\u001F" + r.GetString(2);
                s.KvmTemplateValues[key] = r.GetDouble(3);
            }
        }

        if (TableExists(conn, "scenario_kvm_template_bindings"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT scenario_id, sheet_id, section, template_id FROM scenario_kvm_template_bindings";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (!byId.TryGetValue(r.GetString(0), out var s)) continue;
                // Keyed by KvmTemplateStore.BindingKey on sheet and section, and a later row for
                // the same pair replaces the template id.
                var bk = KvmTemplateStore.BindingKey(r.GetString(1), r.GetString(2));
                s.KvmTemplateSectionBindings[bk] = r.GetString(3);
            }
        }

        return list;
    }

    private static PlanSettings ParsePlanSettings(Dictionary<string, string> dict)
    {
        // A missing first_year defaults to 2025, but a present value that does not parse makes
        // int.Parse throw a FormatException.
        var firstYear = dict.TryGetValue("first_year", out var fy) ? int.Parse(fy) : 2025;
        var finansieringStartYear = 0;
        // A finansiering_start_year that is missing, unparsable or "0" leaves finansieringStartYear at 0, and the
        // next line then falls back to the first year. For example, first_year "2027" with
        // finansiering_start_year "0" loads as 2027.
        if (dict.TryGetValue("finansiering_start_year", out var fsy) && int.TryParse(fsy, out var fi))
            finansieringStartYear = fi;
        if (finansieringStartYear == 0) finansieringStartYear = firstYear;
        // Stays null when the key is missing, blank or not an invariant-culture number.
        double? ubLikvida = null;
        if (dict.TryGetValue("ub_likvida_medel_tkr", out var ubStr) && !string.IsNullOrWhiteSpace(ubStr)
            && double.TryParse(ubStr, CultureInfo.InvariantCulture, out var ub))
            ubLikvida = ub;
        var navOrder = ParseVagnNavOrderToken(
            dict.TryGetValue("vagn_nav_order", out var navTok) ? navTok : null);
        // Missing keys fall back to: name "", 10 years, goal 0.0, ids "", Dupont year 0, and false
        // for the other flags. BeraknaVidVarjeForandring is the exception and defaults to true,
        // being false only when the key is present with a value other than "1". nr_of_years and
        // bl_goal use Parse, so bad text throws, while dupont_selected_year uses TryParse.
        // skatteberakning, model_dirty and the panel widths load as false or null unless a row
        // with that key exists.
        return new PlanSettings
        {
            PlanName = dict.TryGetValue("plan_name", out var pn) ? pn : "",
            FirstYear = firstYear,
            NrOfYears = dict.TryGetValue("nr_of_years", out var ny) ? int.Parse(ny) : 10,
            BLAuto = dict.TryGetValue("bl_auto", out var ba) && ba == "1",
            BLGoal = dict.TryGetValue("bl_goal", out var bg) ? double.Parse(bg, CultureInfo.InvariantCulture) : 0.0,
            FinansieringStartYear = finansieringStartYear,
            UbLikvidaMedelTkr = ubLikvida,
            InkluderaVagnarIFinansiering =
                dict.TryGetValue("inkludera_vagnar", out var inc) && inc == "1",
            SkatteberakningActive = dict.TryGetValue("skatteberakning", out var sb) && sb == "1",
            BeraknaVidVarjeForandring =
                !dict.TryGetValue("berakna_vid_varje_forandring", out var beraknaVdf) || beraknaVdf == "1",
            ModelDirty = dict.TryGetValue("model_dirty", out var md) && md == "1",
            VagnNavigatorOrderMode = navOrder,
            VagnGruppfargAktiv = dict.TryGetValue("vagn_gruppfarg_aktiv", out var vgf) && vgf == "1",
            LastSelectedSheetId = dict.TryGetValue("last_selected_sheet_id", out var lsid) ? lsid : "",
            OverblickValdaVagnarSelectedRowId = dict.TryGetValue("overblick_valda_vagnar_selected_row_id", out var oid) ? oid : "",
            DupontSelectedYear = dict.TryGetValue("dupont_selected_year", out var dsy) && int.TryParse(dsy, out var dsyVal) ? dsyVal : 0,
            DupontUseMarknadsvarde = dict.TryGetValue("dupont_use_marknadsvarde", out var dumv) && dumv == "1",
            TreeNavPanelWidthPx = ParseOptionalDoubleSetting(dict, "tree_nav_panel_width_px"),
            VagnToolsPanelWidthPx = ParseOptionalDoubleSetting(dict, "vagn_tools_panel_width_px"),
            FormulaRefPanelWidthPx = ParseOptionalDoubleSetting(dict, "formula_ref_panel_width_px"),
        };
    }

    /// <summary>
    /// Returns null for a missing, blank or unparsable value. For example, "12.5" gives 12.5 and
    /// "abc" gives null.
    /// </summary>
    private static double? ParseOptionalDoubleSetting(Dictionary<string, string> dict, string key)
    {
        if (!dict.TryGetValue(key, out var s) || string.IsNullOrWhiteSpace(s)) return null;
        return double.TryParse(s, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>
    /// Inserts each chart, then its row references, then its scenario links, through three commands
    /// prepared once. The chart rows are inserted before their children. An empty list writes
    /// nothing. Enum values are stored by name and parsed back by name in ReadChartsIfPresent.
    /// </summary>
    private static void WriteCharts(SqliteConnection conn, List<ChartDefinition> charts)
    {
        if (charts.Count == 0) return;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO charts (id, name, chart_type, kind, sort_order)
VALUES ($id, $name, $ct, $kind, $sort)";
        var pId = cmd.Parameters.Add("$id", SqliteType.Text);
        var pName = cmd.Parameters.Add("$name", SqliteType.Text);
        var pCt = cmd.Parameters.Add("$ct", SqliteType.Text);
        var pKind = cmd.Parameters.Add("$kind", SqliteType.Text);
        var pSort = cmd.Parameters.Add("$sort", SqliteType.Integer);

        using var cmdRow = conn.CreateCommand();
        cmdRow.CommandText =
            @"INSERT INTO chart_rows (chart_id, sheet_id, row_id, seq, series_chart_type, axis, series_rubrik)
VALUES ($cid, $sid, $rid, $seq, $sct, $ax, $rub)";
        var qcid = cmdRow.Parameters.Add("$cid", SqliteType.Text);
        var qsid = cmdRow.Parameters.Add("$sid", SqliteType.Text);
        var qrid = cmdRow.Parameters.Add("$rid", SqliteType.Text);
        var qseq = cmdRow.Parameters.Add("$seq", SqliteType.Integer);
        var qsct = cmdRow.Parameters.Add("$sct", SqliteType.Text);
        var qax = cmdRow.Parameters.Add("$ax", SqliteType.Text);
        var qrub = cmdRow.Parameters.Add("$rub", SqliteType.Text);

        using var cmdScen = conn.CreateCommand();
        cmdScen.CommandText = @"INSERT INTO chart_scenarios (chart_id, scenario_id)
VALUES ($cid, $scenid)";
        var pScenChartId = cmdScen.Parameters.Add("$cid", SqliteType.Text);
        var sscen = cmdScen.Parameters.Add("$scenid", SqliteType.Text);

        for (int i = 0; i < charts.Count; i++)
        {
            var c = charts[i];
            pId.Value = c.Id;
            pName.Value = c.Name;
            pCt.Value = c.ChartType.ToString();
            pKind.Value = c.Kind.ToString();
            // sort_order is the list position, not c.SortOrder, so reading with ORDER BY
            // sort_order restores the list order; the third chart gets 2.
            pSort.Value = i;
            cmd.ExecuteNonQuery();
            for (int j = 0; j < c.RowReferences.Count; j++)
            {
                var rr = c.RowReferences[j];
                qcid.Value = c.Id;
                qsid.Value = rr.SheetId;
                qrid.Value = rr.RowId;
                // seq keeps the reference order, which the reader restores with ORDER BY chart_id,
                // seq.
                qseq.Value = j;
                qsct.Value = rr.SeriesChartType.ToString();
                qax.Value = rr.Axis.ToString();
                // A null heading is stored as "", and the reader treats a blank heading as unset.
                qrub.Value = rr.SeriesRubrik ?? "";
                cmdRow.ExecuteNonQuery();
            }

            foreach (var sid in c.ScenarioIds)
            {
                pScenChartId.Value = c.Id;
                sscen.Value = sid;
                cmdScen.ExecuteNonQuery();
            }
        }
    }

    private static List<ChartDefinition> ReadChartsIfPresent(SqliteConnection conn)
    {
        var list = new List<ChartDefinition>();
        if (!TableExists(conn, "charts")) return list;
        var byId = new Dictionary<string, ChartDefinition>(StringComparer.Ordinal);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT id, name, chart_type, kind, sort_order FROM charts ORDER BY sort_order";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var c = new ChartDefinition
                {
                    Id = r.GetString(0),
                    Name = r.GetString(1),
                    ChartType = Enum.TryParse<ChartType>(r.GetString(2), true, out var ct) ? ct : default,
                    Kind = Enum.TryParse<ChartKind>(r.GetString(3), true, out var k) ? k : default,
                    SortOrder = r.GetInt32(4),
                };
                byId[c.Id] = c;
                list.Add(c);
            }
        }

        if (list.Count == 0) return list;
        if (TableExists(conn, "chart_rows"))
        {
            // Older files may lack these columns. series_rubrik is only read when
            // series_chart_type also exists; otherwise the two-column or plain query is chosen.
            bool hasSeries = ColumnExists(conn, "chart_rows", "series_chart_type");
            bool hasSeriesRubrik = ColumnExists(conn, "chart_rows", "series_rubrik");
            using var cmd = conn.CreateCommand();
            cmd.CommandText = hasSeries && hasSeriesRubrik
                ? "SELECT chart_id, sheet_id, row_id, series_chart_type, axis, series_rubrik FROM chart_rows ORDER BY chart_id, seq"
                : hasSeries
                    ? "SELECT chart_id, sheet_id, row_id, series_chart_type, axis FROM chart_rows ORDER BY chart_id, seq"
                    : "SELECT chart_id, sheet_id, row_id FROM chart_rows ORDER BY chart_id, seq";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (!byId.TryGetValue(r.GetString(0), out var c)) continue;
                var rr = new ChartRowReference { SheetId = r.GetString(1), RowId = r.GetString(2) };
                if (hasSeries)
                {
                    // A name that does not parse leaves that property of the new reference
                    // unchanged.
                    if (Enum.TryParse<ChartType>(r.GetString(3), out var sct))
                        rr.SeriesChartType = sct;
                    if (Enum.TryParse<ChartAxis>(r.GetString(4), out var ax))
                        rr.Axis = ax;
                    // The NULL check is needed because GetString throws on a database NULL. A
                    // non-blank heading is trimmed, so "  Intäkter " becomes "Intäkter".
                    if (hasSeriesRubrik && !r.IsDBNull(5))
                    {
                        var rub = r.GetString(5);
                        if (!string.IsNullOrWhiteSpace(rub))
                            rr.SeriesRubrik = rub.Trim();
                    }
                }

                c.RowReferences.Add(rr);
            }
        }

        if (TableExists(conn, "chart_scenarios"))
        {
            using var cmd = conn.CreateCommand();
            // The query has no ORDER BY, so it does not fix the order of ScenarioIds.
            cmd.CommandText = "SELECT chart_id, scenario_id FROM chart_scenarios";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (!byId.TryGetValue(r.GetString(0), out var c)) continue;
                c.ScenarioIds.Add(r.GetString(1));
            }
        }

        return list;
    }

    /// <summary>
    /// Writes one row per section key with the flag as 1 or 0. An empty map writes nothing.
    /// </summary>
    private static void WriteVagnDualFaceSectionUi(SqliteConnection conn, PlanState plan)
    {
        if (plan.VagnDualFaceSectionIsInputMode.Count == 0) return;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO vagn_dual_face_section (section_key, is_input_mode)
VALUES ($k, $m)";
        var pk = cmd.Parameters.Add("$k", SqliteType.Text);
        var pm = cmd.Parameters.Add("$m", SqliteType.Integer);
        foreach (var kv in plan.VagnDualFaceSectionIsInputMode)
        {
            pk.Value = kv.Key;
            pm.Value = kv.Value ? 1 : 0;
            cmd.ExecuteNonQuery();
        }
    }

    private static void ReadVagnDualFaceSectionUiIfPresent(SqliteConnection conn, PlanState plan)
    {
        if (!TableExists(conn, "vagn_dual_face_section")) return;
        // Cleared only once the table is known to exist. A missing table leaves the in-memory map
        // as it was, while an existing empty table empties it.
        plan.VagnDualFaceSectionIsInputMode.Clear();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT section_key, is_input_mode FROM vagn_dual_face_section";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            plan.VagnDualFaceSectionIsInputMode[r.GetString(0)] = r.GetInt32(1) == 1;
    }

    /// <summary>
    /// Flattens the per-sheet row sets into one row per sheet and row pair. For example, sheet "s1"
    /// with rows {"a","b"} writes two rows, and an empty row set writes none.
    /// </summary>
    private static void WriteVagnPlainInputRows(SqliteConnection conn, PlanState plan)
    {
        if (plan.VagnPlainInputRows.Count == 0) return;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO vagn_plain_input_rows (sheet_id, row_id) VALUES ($s, $r)";
        var ps = cmd.Parameters.Add("$s", SqliteType.Text);
        var pr = cmd.Parameters.Add("$r", SqliteType.Text);
        foreach (var (sheetId, rowIds) in plan.VagnPlainInputRows)
        {
            foreach (var rowId in rowIds)
            {
                ps.Value = sheetId;
                pr.Value = rowId;
                cmd.ExecuteNonQuery();
            }
        }
    }

    private static void ReadVagnPlainInputRowsIfPresent(SqliteConnection conn, PlanState plan)
    {
        if (!TableExists(conn, "vagn_plain_input_rows")) return;
        // As with the section map, clearing happens only when the table exists.
        plan.VagnPlainInputRows.Clear();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT sheet_id, row_id FROM vagn_plain_input_rows";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            plan.SetVagnRowPlainInput(r.GetString(0), r.GetString(1), true);
    }

    /// <summary>
    /// Mirrors WriteVagnPlainInputRows for the Ao rows, writing one row per sheet and row pair.
    /// </summary>
    private static void WriteAoPlainInputRows(SqliteConnection conn, PlanState plan)
    {
        if (plan.AoPlainInputRows.Count == 0) return;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO ao_plain_input_rows (sheet_id, row_id) VALUES ($s, $r)";
        var ps = cmd.Parameters.Add("$s", SqliteType.Text);
        var pr = cmd.Parameters.Add("$r", SqliteType.Text);
        foreach (var (sheetId, rowIds) in plan.AoPlainInputRows)
        {
            foreach (var rowId in rowIds)
            {
                ps.Value = sheetId;
                pr.Value = rowId;
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Mirrors ReadVagnPlainInputRowsIfPresent: a missing table leaves AoPlainInputRows untouched,
    /// and each stored pair is re-added through SetAoRowPlainInput.
    /// </summary>
    private static void ReadAoPlainInputRowsIfPresent(SqliteConnection conn, PlanState plan)
    {
        if (!TableExists(conn, "ao_plain_input_rows")) return;
        plan.AoPlainInputRows.Clear();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT sheet_id, row_id FROM ao_plain_input_rows";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            plan.SetAoRowPlainInput(r.GetString(0), r.GetString(1), true);
    }
}
