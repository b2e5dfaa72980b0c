/*
 * Moves plan data between in-memory domain objects and a SQLite database. Each writer prepares one
 * parameterized INSERT per table, reuses its parameter objects, sets new values for each item and
 * executes the command again. Each reader runs a SELECT and builds domain objects row by row.
 * Readers for tables that older databases may lack first check sqlite_master through TableExists
 * and return empty results when the table is absent. The sheet-label reader attaches links to
 * sheets already present in the PlanState, so sheets must be loaded before it runs; the scenario
 * writer splits each scenario across several child tables keyed by scenario id.
 */
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel {

/// <summary>Persists the plan to / reads it from a SQLite database file.
/// The domain classes know nothing about persistence — this sits alongside
/// them and ties schema to code.</summary>
public partial class PlanRepository {

    /// <summary>Write the templates as rows of <c>vagn_templates</c> plus a row
    /// per visible row in <c>vagn_template_visibility</c>. Hidden rows are
    /// simply absent from the visibility table.</summary>
    private static void WriteVagnTemplates(SqliteConnection conn,
                                            System.Collections.Generic.List<VagnTemplateInstance> templates) {
        // The command and its four parameters are created once and then reused for every template;
        // only the parameter values change between executions.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO vagn_templates (id, name, sort_order, is_system)\r\n"
                        + "VALUES ($id, $name, $sort, $sys)";
        var pid   = cmd.Parameters.Add("$id",   SqliteType.Text);
        var pname = cmd.Parameters.Add("$name", SqliteType.Text);
        var psort = cmd.Parameters.Add("$sort", SqliteType.Integer);
        var psys  = cmd.Parameters.Add("$sys",  SqliteType.Integer);

        // A second command lives alongside the first so visibility rows can be inserted right
        // after their template row inside the same loop.
        using var visCmd = conn.CreateCommand();
        visCmd.CommandText = "INSERT INTO vagn_template_visibility (template_id, row_id, visible)\r\n"
                           + "VALUES ($tid, $rid, $vis)";
        var vtid = visCmd.Parameters.Add("$tid", SqliteType.Text);
        var vrid = visCmd.Parameters.Add("$rid", SqliteType.Text);
        var vv   = visCmd.Parameters.Add("$vis", SqliteType.Integer);

        // OrderBy is stable, so templates with equal SortOrder keep their list order here, whereas
        // the reader breaks such ties by id.
        foreach (var t in templates.OrderBy(x => x.SortOrder)) {
            pid.Value   = t.Id;
            pname.Value = t.Name;
            psort.Value = t.SortOrder;
            psys.Value  = t.IsSystem ? 1 : 0;
            cmd.ExecuteNonQuery();
            // Only visible rows are stored, always with visible = 1, so a template with an empty
            // VisibleRowIds set produces just its template row.
            foreach (var rowId in t.VisibleRowIds) {
                vtid.Value = t.Id;
                vrid.Value = rowId;
                vv.Value   = 1;
                visCmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>Read templates if present — older DBs predate the feature and
    /// have no such table.</summary>
    private static System.Collections.Generic.List<VagnTemplateInstance> ReadVagnTemplatesIfPresent(SqliteConnection conn) {
        var list = new System.Collections.Generic.List<VagnTemplateInstance>();
        // Without the templates table the method returns an empty list and never looks at the
        // visibility table.
        if (!TableExists(conn, "vagn_templates")) return list;
        // Case-insensitive lookup lets a visibility row attach to its template even when the two
        // ids differ only in letter case.
        var byId = new System.Collections.Generic.Dictionary<string, VagnTemplateInstance>(
            System.StringComparer.OrdinalIgnoreCase);

        using (var cmd = conn.CreateCommand()) {
            // Sorting by sort_order and then id gives a fixed order even when several templates
            // share a sort_order.
            cmd.CommandText = "SELECT id, name, sort_order, is_system FROM vagn_templates ORDER BY sort_order, id";
            using var r = cmd.ExecuteReader();
            while (r.Read()) {
                string id = r.GetString(0);
                var t = new VagnTemplateInstance {
                    Id          = id,
                    Name        = r.GetString(1),
                    SortOrder   = r.GetInt32(2),
                    IsSystem    = r.GetInt32(3) == 1,
                    VisibleRowIds = new System.Collections.Generic.HashSet<string>(
                        System.StringComparer.OrdinalIgnoreCase)
                };
                // If two rows share an id, ignoring case, both go into the list but the dictionary
                // keeps only the later one, so visibility rows attach only to that later template.
                byId[id] = t;
                list.Add(t);
            }
        }

        // Skipping here when no templates were read avoids scanning visibility rows that could
        // never match a template.
        if (!TableExists(conn, "vagn_template_visibility") || byId.Count == 0) return list;
        using (var cmd = conn.CreateCommand()) {
            cmd.CommandText = "SELECT template_id, row_id, visible FROM vagn_template_visibility";
            using var r = cmd.ExecuteReader();
            while (r.Read()) {
                string tid = r.GetString(0);
                string rid = r.GetString(1);
                bool vis   = r.GetInt32(2) == 1;
                // Rows whose visible value is not 1 and rows naming an unknown template are
                // dropped, and the case-insensitive HashSet collapses repeated row ids.
                if (vis && byId.TryGetValue(tid, out var t)) t.VisibleRowIds.Add(rid);
            }
        }
        return list;
    }

    /// <summary>
    /// Writes label definitions with the same reusable-command pattern as the templates, ordered by
    /// SortOrder.
    /// </summary>
    private static void WriteEtiketter(SqliteConnection conn,
                                        System.Collections.Generic.List<EtikettDefinition> etiketter) {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO etiketter (id, name, sort_order, is_system)\r\n"
                        + "VALUES ($id, $name, $sort, $sys)";
        var pid   = cmd.Parameters.Add("$id",   SqliteType.Text);
        var pname = cmd.Parameters.Add("$name", SqliteType.Text);
        var psort = cmd.Parameters.Add("$sort", SqliteType.Integer);
        var psys  = cmd.Parameters.Add("$sys",  SqliteType.Integer);
        foreach (var e in etiketter.OrderBy(x => x.SortOrder)) {
            pid.Value   = e.Id;
            pname.Value = e.Name;
            psort.Value = e.SortOrder;
            // is_system is stored as 1 or 0, which matches the reader's check for exactly 1.
            psys.Value  = e.IsSystem ? 1 : 0;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Write the M:n sheet↔etikett links. Only Vagn sheets carry
    /// labels.</summary>
    private static void WriteSheetEtiketter(SqliteConnection conn,
                                             System.Collections.Generic.List<SheetInstance> sheets) {
        // One command is shared by every sheet–label pair; each pair becomes its own row.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO sheet_etiketter (sheet_id, etikett_id)\r\nVALUES ($sid, $eid)";
        var psheet = cmd.Parameters.Add("$sid", SqliteType.Text);
        var peti   = cmd.Parameters.Add("$eid", SqliteType.Text);
        foreach (var s in sheets) {
            // Labels only exist on Vagn sheets; others contribute nothing.
            if (!string.Equals(s.SheetTypeId, "vagn", System.StringComparison.OrdinalIgnoreCase)) continue;
            // Each label id on a Vagn sheet is inserted as its own row, and a sheet with no labels
            // writes nothing.
            foreach (var eid in s.EtikettIds) {
                psheet.Value = s.Id;
                peti.Value   = eid;
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Returns label definitions ordered by sort_order then id, or an empty list when the etiketter
    /// table is absent.
    /// </summary>
    private static System.Collections.Generic.List<EtikettDefinition> ReadEtiketterIfPresent(SqliteConnection conn) {
        var list = new System.Collections.Generic.List<EtikettDefinition>();
        if (!TableExists(conn, "etiketter")) return list;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, name, sort_order, is_system FROM etiketter ORDER BY sort_order, id";
        using var r = cmd.ExecuteReader();
        while (r.Read()) {
            list.Add(new EtikettDefinition {
                Id        = r.GetString(0),
                Name      = r.GetString(1),
                SortOrder = r.GetInt32(2),
                IsSystem  = r.GetInt32(3) == 1
            });
        }
        return list;
    }

    /// <summary>
    /// Adds stored label ids to the matching sheets in the plan instead of returning them, so
    /// plan.Sheets must already be filled.
    /// </summary>
    private static void ReadSheetEtiketterIfPresent(SqliteConnection conn, PlanState plan) {
        if (!TableExists(conn, "sheet_etiketter")) return;
        // ToDictionary throws ArgumentException if two sheets have ids that differ only in letter
        // case.
        var bySheet = plan.Sheets.ToDictionary(s => s.Id, System.StringComparer.OrdinalIgnoreCase);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT sheet_id, etikett_id FROM sheet_etiketter";
        using var r = cmd.ExecuteReader();
        while (r.Read()) {
            string sid = r.GetString(0);
            string eid = r.GetString(1);
            // Links to sheets that are not in the plan, or to sheets that are not of type "vagn",
            // are skipped. This applies the same type rule as the writer.
            if (bySheet.TryGetValue(sid, out var s)
                && string.Equals(s.SheetTypeId, "vagn", System.StringComparison.OrdinalIgnoreCase)) {
                s.EtikettIds.Add(eid);
            }
        }
    }

    /// <summary>
    /// Unlike the IfPresent readers, this one does no TableExists check, so the embedded_rows table
    /// must exist or ExecuteReader throws a SqliteException.
    /// </summary>
    private static System.Collections.Generic.List<EmbeddedRowInstance> ReadEmbeddedRows(SqliteConnection conn) {
        var list = new System.Collections.Generic.List<EmbeddedRowInstance>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, label, subtotal_group FROM embedded_rows";
        using var r = cmd.ExecuteReader();
        while (r.Read()) {
            list.Add(new EmbeddedRowInstance { Id = r.GetString(0), Label = r.GetString(1), SubtotalGroup = r.GetString(2) });
        }
        return list;
    }

    /// <summary>
    /// Used by every IfPresent reader to decide between reading a table and returning an empty
    /// result.
    /// </summary>
    private static bool TableExists(SqliteConnection conn, string tableName) {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$n LIMIT 1";
        cmd.Parameters.AddWithValue("$n", tableName);
        // ExecuteScalar returns null when the query finds no row, so a missing table gives false;
        // for example, TableExists(conn, "cell_comments") on an older file returns false.
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>Read the saved rate-curve store, or an empty one when the tables
    /// are absent (databases written before this feature existed).</summary>
    private static RateCurveStore ReadRateCurveStoreIfPresent(SqliteConnection conn) {
        // Returns an empty store when neither table exists, a store with rows but no bindings when
        // only rate_curve_rows exists, and a fully filled store otherwise.
        var store = new RateCurveStore();
        if (!TableExists(conn, "rate_curve_rows")) return store;
        using (var cmd = conn.CreateCommand()) {
            // Rows come back grouped by type_id and, within each type, ordered by sort_order and
            // then id.
            cmd.CommandText = "SELECT id, type_id, label, sort_order FROM rate_curve_rows ORDER BY type_id, sort_order, id";
            using var r = cmd.ExecuteReader();
            while (r.Read()) {
                store.Rows.Add(new RateCurveRow {
                    Id = r.GetString(0), TypeId = r.GetString(1),
                    Label = r.GetString(2), SortOrder = r.GetInt32(3)
                });
            }
        }
        // Bindings are read only after rows exist; if the bindings table is absent, the rows read
        // so far are still returned.
        if (!TableExists(conn, "rate_curve_bindings")) return store;
        using (var cmd = conn.CreateCommand()) {
            cmd.CommandText = "SELECT sheet_id, row_id, curve_row_id FROM rate_curve_bindings";
            using var r = cmd.ExecuteReader();
            while (r.Read()) {
                // The sheet id and row id are combined through RateCurveStore.BindingKey, and a
                // repeated pair overwrites the earlier curve id because of indexer assignment.
                string key = RateCurveStore.BindingKey(r.GetString(0), r.GetString(1));
                store.RowBindings[key] = r.GetString(2);
            }
        }
        return store;
    }

    /// <summary>
    /// cells has no TableExists check and must exist; values are read as strings and handed to
    /// CellStore.Set together with sheet, row and year.
    /// </summary>
    private static CellStore ReadCells(SqliteConnection conn) {
        var store = new CellStore();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT sheet_id, row_id, year, value FROM cells";
        using var r = cmd.ExecuteReader();
        while (r.Read()) {
            store.Set(r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetString(3));
        }
        return store;
    }

    /// <summary>Older databases predate the comments table; missing is fine
    /// and yields an empty store.</summary>
    private static CellCommentStore ReadCellCommentsIfPresent(SqliteConnection conn) {
        var store = new CellCommentStore();
        if (!TableExists(conn, "cell_comments")) return store;
        using var cmd = conn.CreateCommand();
        // Comments use the same sheet, row and year addressing as cells, so each comment sits
        // alongside a cell coordinate.
        cmd.CommandText = "SELECT sheet_id, row_id, year, text FROM cell_comments";
        using var r = cmd.ExecuteReader();
        while (r.Read()) {
            store.Set(r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetString(3));
        }
        return store;
    }

    private static void WriteScenarios(SqliteConnection conn,
                                        System.Collections.Generic.List<Scenario> scenarios) {
        // With no scenarios, none of the seven commands is prepared and nothing is written.
        if (scenarios.Count == 0) return;
        using var insScenario = conn.CreateCommand();
        insScenario.CommandText =
            "INSERT INTO scenarios (id, name, is_current_state, created_at, sort_order, is_legacy_excel_import)\r\n" +
            "VALUES ($id, $name, $ics, $ca, $sort, $legacy)";
        var pSid     = insScenario.Parameters.Add("$id",     SqliteType.Text);
        var pName    = insScenario.Parameters.Add("$name",   SqliteType.Text);
        var pIcs     = insScenario.Parameters.Add("$ics",    SqliteType.Integer);
        var pCreated = insScenario.Parameters.Add("$ca",     SqliteType.Text);
        var pSort    = insScenario.Parameters.Add("$sort",   SqliteType.Integer);
        var pLegacy  = insScenario.Parameters.Add("$legacy", SqliteType.Integer);

        using var insCell = conn.CreateCommand();
        insCell.CommandText =
            "INSERT INTO scenario_cells (scenario_id, sheet_id, row_id, year, value)\r\n" +
            "VALUES ($sid, $sheet, $row, $year, $val)";
        var pcSid    = insCell.Parameters.Add("$sid",   SqliteType.Text);
        var pcSheet  = insCell.Parameters.Add("$sheet", SqliteType.Text);
        var pcRow    = insCell.Parameters.Add("$row",   SqliteType.Text);
        var pcYear   = insCell.Parameters.Add("$year",  SqliteType.Integer);
        var pcVal    = insCell.Parameters.Add("$val",   SqliteType.Text);

        using var insResult = conn.CreateCommand();
        insResult.CommandText =
            "INSERT INTO scenario_results (scenario_id, sheet_id, row_id, year, value)\r\n" +
            "VALUES ($sid, $sheet, $row, $year, $val)";
        var prSid   = insResult.Parameters.Add("$sid",   SqliteType.Text);
        var prSheet = insResult.Parameters.Add("$sheet", SqliteType.Text);
        var prRow   = insResult.Parameters.Add("$row",   SqliteType.Text);
        var prYear  = insResult.Parameters.Add("$year",  SqliteType.Integer);
        // Results are bound as Real, while scenario input cells above are bound as Text, matching
        // their in-memory types.
        var prVal   = insResult.Parameters.Add("$val",   SqliteType.Real);

        using var insSetting = conn.CreateCommand();
        insSetting.CommandText =
            "INSERT INTO scenario_plan_settings (scenario_id, key, value)\r\n" +
            "VALUES ($sid, $key, $val)";
        var psSid = insSetting.Parameters.Add("$sid", SqliteType.Text);
        var psKey = insSetting.Parameters.Add("$key", SqliteType.Text);
        var psVal = insSetting.Parameters.Add("$val", SqliteType.Text);

        using var insRcBind = conn.CreateCommand();
        insRcBind.CommandText =
            "INSERT INTO scenario_rate_curve_bindings (scenario_id, sheet_id, row_id, curve_row_id)\r\n" +
            "VALUES ($sid, $sheet, $row, $curve)";
        var prbSid   = insRcBind.Parameters.Add("$sid",   SqliteType.Text);
        var prbSheet = insRcBind.Parameters.Add("$sheet", SqliteType.Text);
        var prbRow   = insRcBind.Parameters.Add("$row",   SqliteType.Text);
        var prbCurve = insRcBind.Parameters.Add("$curve", SqliteType.Text);

        using var insKvmVal = conn.CreateCommand();
        insKvmVal.CommandText =
            "INSERT INTO scenario_kvm_template_values (scenario_id, template_id, row_id, value)\r\n" +
            "VALUES ($sid, $tid, $row, $val)";
        var pkvSid = insKvmVal.Parameters.Add("$sid", SqliteType.Text);
        var pkvTid = insKvmVal.Parameters.Add("$tid", SqliteType.Text);
        var pkvRow = insKvmVal.Parameters.Add("$row", SqliteType.Text);
        var pkvVal = insKvmVal.Parameters.Add("$val", SqliteType.Real);

        using var insKvmBind = conn.CreateCommand();
        insKvmBind.CommandText =
            "INSERT INTO scenario_kvm_template_bindings (scenario_id, sheet_id, section, template_id)\r\n" +
            "VALUES ($sid, $sheet, $section, $tid)";
        var pkbSid     = insKvmBind.Parameters.Add("$sid",     SqliteType.Text);
        var pkbSheet   = insKvmBind.Parameters.Add("$sheet",   SqliteType.Text);
        var pkbSection = insKvmBind.Parameters.Add("$section", SqliteType.Text);
        var pkbTid     = insKvmBind.Parameters.Add("$tid",     SqliteType.Text);

        for (int i = 0; i < scenarios.Count; i++) {
            var s = scenarios[i];
            pSid.Value     = s.Id;
            pName.Value    = s.Name;
            pIcs.Value     = s.IsCurrentState ? 1 : 0;
            // The "O" round-trip format writes the full date and time, including fractional
            // seconds and offset information, in ISO 8601 form.
            pCreated.Value = s.CreatedAt.ToString("O");
            // sort_order comes from the list position rather than from a stored property, so the
            // first scenario gets 0, the next 1, and so on.
            pSort.Value    = i;
            pLegacy.Value  = s.IsFromLegacyExcelImport ? 1 : 0;
            insScenario.ExecuteNonQuery();

            // Each scenario's input cells are inserted under its own id, so two scenarios can hold
            // different values for the same sheet, row and year.
            foreach (var (sheetId, rowId, year, value) in s.Cells.GetAll()) {
                pcSid.Value   = s.Id;
                pcSheet.Value = sheetId;
                pcRow.Value   = rowId;
                pcYear.Value  = year;
                pcVal.Value   = value;
                insCell.ExecuteNonQuery();
            }

            foreach (var (sheetId, rowId, year, cv) in s.Results.GetAll()) {
                prSid.Value   = s.Id;
                prSheet.Value = sheetId;
                prRow.Value   = rowId;
                prYear.Value  = year;
                // Only the numeric Value of each result entry is stored; any other members of that
                // entry are not written.
                prVal.Value   = cv.Value;
                insResult.ExecuteNonQuery();
            }

            // The helper shares insSetting and its parameters, and the SheetSummera flags then go
            // into the same table under a prefixed key; for example, key "abc" with true becomes
            // ("sheet_summera:abc", "1").
            WriteScenarioPlanSettings(insSetting, psSid, psKey, psVal, s.Id, s.Settings);
            foreach (var (key, value) in s.SheetSummera) {
                psSid.Value = s.Id;
                psKey.Value = "sheet_summera:" + key;
                psVal.Value = value ? "1" : "0";
                insSetting.ExecuteNonQuery();
            }

            // Rate-curve bindings: the scenario's overrides of which curve row
            // each row follows. Keys are "sheetId\x1FrowId".
            foreach (var kv in s.RateCurveBindings) {
                int sep = kv.Key.IndexOf('\u001F');
                if (sep <= 0) continue;
                prbSid.Value   = s.Id;
                prbSheet.Value = kv.Key.Substring(0, sep);
                prbRow.Value   = kv.Key.Substring(sep + 1);
                prbCurve.Value = kv.Value;
                insRcBind.ExecuteNonQuery();
            }

            // KVM template values: per-scenario copy. Key format is
            // templateId \x1F rowId.
            foreach (var kv in s.KvmTemplateValues) {
                int sep = kv.Key.IndexOf('\u001F');
                if (sep <= 0) continue;
                pkvSid.Value = s.Id;
                pkvTid.Value = kv.Key.Substring(0, sep);
                pkvRow.Value = kv.Key.Substring(sep + 1);
                pkvVal.Value = kv.Value;
                insKvmVal.ExecuteNonQuery();
            }

            // KVM template section bindings. Key format sheetId \x1F section.
            foreach (var kv in s.KvmTemplateSectionBindings) {
                int sep = kv.Key.IndexOf('\u001F');
                if (sep <= 0) continue;
                pkbSid.Value     = s.Id;
                pkbSheet.Value   = kv.Key.Substring(0, sep);
                pkbSection.Value = kv.Key.Substring(sep + 1);
                pkbTid.Value     = kv.Value;
                insKvmBind.ExecuteNonQuery();
            }
        }
    }
}
}
