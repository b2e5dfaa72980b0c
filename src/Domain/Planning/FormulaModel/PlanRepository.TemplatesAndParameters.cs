/*
 * Saves KVM templates, per-sheet investment parameters and project report settings to SQLite, and
 * loads the first two back. Each writer builds one parameterized INSERT per table, then reuses it
 * for every row by reassigning the parameter values. Parent rows are written before their child
 * rows. Each reader first checks with TableExists that a table is present, so a database without
 * these tables still loads. Readers fill ordinal-keyed dictionaries so that child rows (values,
 * stages, links) can be attached to the parent objects read before them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel
{
    public partial class PlanRepository
    {
        // ------------------------------------------------------------ KVM

        private static void WriteKvmTemplates(SqliteConnection conn, KvmTemplateStore store)
        {
            // The template command and the value command are each created once and reused for all
            // templates, so only the parameter values change per row.
            using var templateCmd = conn.CreateCommand();
            templateCmd.CommandText = "INSERT INTO kvm_templates (id, label, sort_order)\r\n" +
                                 "VALUES ($id, $label, $sort)";
            var pId = templateCmd.Parameters.Add("$id", SqliteType.Text);
            var pLabel = templateCmd.Parameters.Add("$label", SqliteType.Text);
            var pSort = templateCmd.Parameters.Add("$sort", SqliteType.Integer);

            using var valCmd = conn.CreateCommand();
            valCmd.CommandText = "INSERT INTO kvm_template_values (template_id, row_id, value)\r\n" +
                                 "VALUES ($tid, $row, $val)";
            var vTid = valCmd.Parameters.Add("$tid", SqliteType.Text);
            var vRow = valCmd.Parameters.Add("$row", SqliteType.Text);
            var vVal = valCmd.Parameters.Add("$val", SqliteType.Real);

            // Each template row is written before its value rows. A template with an empty Values
            // map produces only the template row.
            foreach (KvmTemplate tmpl in store.Templates)
            {
                pId.Value = tmpl.Id;
                pLabel.Value = tmpl.Label;
                pSort.Value = tmpl.SortOrder;
                templateCmd.ExecuteNonQuery();
                foreach ((string row, double value) in tmpl.Values)
                {
                    vTid.Value = tmpl.Id;
                    vRow.Value = row;
                    vVal.Value = value;
                    valCmd.ExecuteNonQuery();
                }
            }

            // Bindings are stored after all templates, one row per entry in SectionBindings, with
            // the combined key split back into sheet and section columns.
            using var bindCmd = conn.CreateCommand();
            bindCmd.CommandText = "INSERT INTO kvm_template_bindings (sheet_id, section, template_id)\r\n" +
                                  "VALUES ($sheet, $section, $tid)";
            var bSheet = bindCmd.Parameters.Add("$sheet", SqliteType.Text);
            var bSection = bindCmd.Parameters.Add("$section", SqliteType.Text);
            var bTid = bindCmd.Parameters.Add("$tid", SqliteType.Text);
            foreach ((string key, string templateId) in store.SectionBindings)
            {
                int sep = key.IndexOf('\u001F');
                if (sep <= 0)
                {
                    continue;
                }
                bSheet.Value = key.Substring(0, sep);
                bSection.Value = key.Substring(sep + 1);
                bTid.Value = templateId;
                bindCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rebuilds the store written by WriteKvmTemplates. Without a kvm_templates table the
        /// result is an empty store. The value and binding tables are read only if they exist.
        /// </summary>
        private static KvmTemplateStore ReadKvmTemplateStoreIfPresent(SqliteConnection conn)
        {
            var store = new KvmTemplateStore();
            if (!TableExists(conn, "kvm_templates"))
            {
                return store;
            }
            // Maps template id to the object already added to Templates, so value rows can be
            // attached by id in a second pass.
            var byId = new Dictionary<string, KvmTemplate>(StringComparer.Ordinal);
            using (var cmd = conn.CreateCommand())
            {
                // The ORDER BY decides the order of store.Templates on load: by sort_order, then
                // by id when sort orders are equal.
                cmd.CommandText = "SELECT id, label, sort_order FROM kvm_templates ORDER BY sort_order, id";
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var tmpl = new KvmTemplate
                        {
                            Id = r.GetString(0),
                            Label = r.GetString(1),
                            SortOrder = r.GetInt32(2)
                        };
                        store.Templates.Add(tmpl);
                        // If two rows share an id, both stay in Templates, but this lookup keeps
                        // the later one, so values attach only to that one.
                        byId[tmpl.Id] = tmpl;
                    }
                }
            }
            if (TableExists(conn, "kvm_template_values"))
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT template_id, row_id, value FROM kvm_template_values";
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Value rows whose template_id matches no loaded template are dropped.
                            // A repeated row_id for the same template overwrites the earlier
                            // value.
                            if (byId.TryGetValue(r.GetString(0), out KvmTemplate tmpl))
                            {
                                tmpl.Values[r.GetString(1)] = r.GetDouble(2);
                            }
                        }
                    }
                }
            }
            if (TableExists(conn, "kvm_template_bindings"))
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT sheet_id, section, template_id FROM kvm_template_bindings";
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // The key is rebuilt through KvmTemplateStore.BindingKey, not split
                            // here. If two rows give the same key, the later one wins.
                            string key = KvmTemplateStore.BindingKey(r.GetString(0), r.GetString(1));
                            store.SectionBindings[key] = r.GetString(2);
                        }
                    }
                }
            }
            return store;
        }

        // ------------------------ investering ------------------------

        private static void WriteInvestmentParameters(SqliteConnection conn,
            Dictionary<string, InvestmentParameters> bySheet)
        {
            // One parameter row per sheet goes to investment_params. Stages, links and occupancy
            // stages go to their own tables, keyed by sheet id or stage id.
            using var ipCmd = conn.CreateCommand();
            ipCmd.CommandText = "INSERT INTO investment_params (\r\n" +
                                "    sheet_id, is_active, building_depreciation_rate,\r\n" +
                                "    land_improvement_depreciation_rate, land_improvement_share, area_kind)\r\n" +
                                "VALUES ($sheet, $active, $bdr, $lidr, $lis, $kind)";
            var ipSheet = ipCmd.Parameters.Add("$sheet", SqliteType.Text);
            var ipActive = ipCmd.Parameters.Add("$active", SqliteType.Integer);
            var ipBdr = ipCmd.Parameters.Add("$bdr", SqliteType.Real);
            var ipLidr = ipCmd.Parameters.Add("$lidr", SqliteType.Real);
            var ipLis = ipCmd.Parameters.Add("$lis", SqliteType.Real);
            var ipKind = ipCmd.Parameters.Add("$kind", SqliteType.Text);

            using var stageCmd = conn.CreateCommand();
            stageCmd.CommandText =
                "INSERT INTO investment_params_stage (\r\n" +
                "    id, sheet_id, name, cost_per_square_meter, length_months,\r\n" +
                "    before_first_occupancy, sort_order)\r\n" +
                "VALUES ($id, $sheet, $name, $cost, $len, $before, $sort)";
            var sId = stageCmd.Parameters.Add("$id", SqliteType.Text);
            var sSheet = stageCmd.Parameters.Add("$sheet", SqliteType.Text);
            var sName = stageCmd.Parameters.Add("$name", SqliteType.Text);
            var sCost = stageCmd.Parameters.Add("$cost", SqliteType.Real);
            var sLen = stageCmd.Parameters.Add("$len", SqliteType.Integer);
            var sBefore = stageCmd.Parameters.Add("$before", SqliteType.Integer);
            var sSort = stageCmd.Parameters.Add("$sort", SqliteType.Integer);

            using var ost = conn.CreateCommand();
            ost.CommandText = "INSERT INTO investment_params_occupancy_stage (\r\n" +
                              "    id, sheet_id, name, boa_square_meters, loa_square_meters, plan_year, month)\r\n" +
                              "VALUES ($id, $sheet, $name, $boa, $loa, $year, $month)";
            var oId = ost.Parameters.Add("$id", SqliteType.Text);
            var oSheet = ost.Parameters.Add("$sheet", SqliteType.Text);
            var oName = ost.Parameters.Add("$name", SqliteType.Text);
            var oBoa = ost.Parameters.Add("$boa", SqliteType.Real);
            var oLoa = ost.Parameters.Add("$loa", SqliteType.Real);
            var oYear = ost.Parameters.Add("$year", SqliteType.Integer);
            var oMonth = ost.Parameters.Add("$month", SqliteType.Integer);

            using var linkCmd = conn.CreateCommand();
            linkCmd.CommandText = "INSERT INTO investment_params_stage_link (investment_stage_id, occupancy_stage_id)\r\n" +
                                  "VALUES ($inv, $occ)";
            var lInv = linkCmd.Parameters.Add("$inv", SqliteType.Text);
            var lOcc = linkCmd.Parameters.Add("$occ", SqliteType.Text);

            // For each sheet the order is: parameter row, then each investment stage with its
            // optional link, then the occupancy stages.
            foreach ((string sheetId, InvestmentParameters ip) in bySheet)
            {
                ipSheet.Value = sheetId;
                // Booleans are stored as 1 or 0, and the reader treats any nonzero integer as
                // true.
                ipActive.Value = ip.IsActive ? 1 : 0;
                ipBdr.Value = ip.Depreciation.BuildingDepreciationRate;
                ipLidr.Value = ip.Depreciation.LandImprovementDepreciationRate;
                ipLis.Value = ip.Depreciation.LandImprovementShare;
                // The area kind is stored as whatever OccupancyAreaKindStorage.ToStorage returns;
                // the reader reverses it with FromStorage.
                ipKind.Value = OccupancyAreaKindStorage.ToStorage(ip.AreaKind);
                ipCmd.ExecuteNonQuery();

                foreach (InvestmentStage st in ip.InvestmentStages)
                {
                    sId.Value = st.Id;
                    sSheet.Value = sheetId;
                    sName.Value = st.Name;
                    sCost.Value = st.CostPerSquareMeter;
                    sLen.Value = st.LengthMonths;
                    sBefore.Value = st.BeforeFirstOccupancy ? 1 : 0;
                    // sort_order takes the stage's own Order value, not its list position. The
                    // reader sorts by this column and then by id.
                    sSort.Value = st.Order;
                    stageCmd.ExecuteNonQuery();

                    // A link row is written only when the linked occupancy stage id is non-blank,
                    // so a null, empty or whitespace id leaves the stage unlinked.
                    if (!string.IsNullOrWhiteSpace(st.LinkedOccupancyStageId))
                    {
                        lInv.Value = st.Id;
                        lOcc.Value = st.LinkedOccupancyStageId;
                        linkCmd.ExecuteNonQuery();
                    }
                }

                foreach (OccupancyStage os in ip.OccupancyStages)
                {
                    oId.Value = os.Id;
                    oSheet.Value = sheetId;
                    oName.Value = os.Name;
                    oBoa.Value = os.BoaSquareMeters;
                    oLoa.Value = os.LoaSquareMeters;
                    oYear.Value = os.PlanYear;
                    oMonth.Value = os.Month;
                    ost.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Replaces plan.InvestmentParametersBySheet with what is stored. If investment_params is
        /// missing it returns early and leaves the plan unchanged, even when the stage tables
        /// exist.
        /// </summary>
        private static void ReadInvestmentParametersIfPresent(SqliteConnection conn, PlanState plan)
        {
            if (!TableExists(conn, "investment_params"))
            {
                return;
            }
            var bySheet = new Dictionary<string, InvestmentParameters>(StringComparer.Ordinal);
            // Investment stages from all sheets are keyed by id alone, for the link pass at the
            // end. A stage id repeated across sheets resolves to the stage read last.
            var stagesById = new Dictionary<string, InvestmentStage>(StringComparer.Ordinal);

            using (var cmd = conn.CreateCommand())
            {
                // Databaser sparade innan kolumnen area_kind fanns läses med ett snävare SELECT.
                bool hasKind = ColumnExists(conn, "investment_params", "area_kind");
                // The two SELECTs differ only in the trailing area_kind column, so the column
                // indexes 0 to 4 are the same in both.
                cmd.CommandText = hasKind
                    ? "SELECT sheet_id, is_active, building_depreciation_rate,\r\n" +
                      "       land_improvement_depreciation_rate, land_improvement_share, area_kind\r\n" +
                      "FROM investment_params"
                    : "SELECT sheet_id, is_active, building_depreciation_rate,\r\n" +
                      "       land_improvement_depreciation_rate, land_improvement_share\r\n" +
                      "FROM investment_params";
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // A repeated sheet_id overwrites the earlier entry. Without the area_kind
                        // column the kind starts as Boa, and the inference pass below may change
                        // it.
                        bySheet[r.GetString(0)] = new InvestmentParameters
                        {
                            IsActive = r.GetInt32(1) != 0,
                            Depreciation = new DepreciationParameters
                            {
                                BuildingDepreciationRate = r.GetDouble(2),
                                LandImprovementDepreciationRate = r.GetDouble(3),
                                LandImprovementShare = r.GetDouble(4)
                            },
                            AreaKind = hasKind
                                ? OccupancyAreaKindStorage.FromStorage(r.IsDBNull(5) ? null : r.GetString(5))
                                : OccupancyAreaKind.Boa
                        };
                    }
                }
            }

            // Investment stages are read in sheet, sort_order, id order, which sets the order of
            // each sheet's InvestmentStages list.
            if (TableExists(conn, "investment_params_stage"))
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText =
                    "SELECT id, sheet_id, name, cost_per_square_meter, length_months,\r\n" +
                    "       before_first_occupancy, sort_order\r\n" +
                    "FROM investment_params_stage\r\n" +
                    "ORDER BY sheet_id, sort_order, id";
                using SqliteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string sheetId = r.GetString(1);
                    // A stage whose sheet has no parameter row still loads: a new
                    // InvestmentParameters is created for that sheet and added to the result.
                    if (!bySheet.TryGetValue(sheetId, out InvestmentParameters ip))
                    {
                        ip = new InvestmentParameters();
                        bySheet[sheetId] = ip;
                    }
                    var st = new InvestmentStage
                    {
                        Id = r.GetString(0),
                        Name = r.GetString(2),
                        CostPerSquareMeter = r.GetDouble(3),
                        LengthMonths = r.GetInt32(4),
                        Order = r.GetInt32(6)
                    };
                    ip.InvestmentStages.Add(st);
                    stagesById[st.Id] = st;
                }
            }

            // Occupancy stages are read in chronological order per sheet: by plan year, then
            // month, then id.
            if (TableExists(conn, "investment_params_occupancy_stage"))
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText =
                    "SELECT id, sheet_id, name, boa_square_meters, loa_square_meters, plan_year, month\r\n" +
                    "FROM investment_params_occupancy_stage\r\n" +
                    "ORDER BY sheet_id, plan_year, month, id";
                using SqliteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string sheetId = r.GetString(1);
                    // As with investment stages, a sheet that appears only here gets a new
                    // InvestmentParameters entry.
                    if (!bySheet.TryGetValue(sheetId, out InvestmentParameters ip))
                    {
                        ip = new InvestmentParameters();
                        bySheet[sheetId] = ip;
                    }
                    ip.OccupancyStages.Add(new OccupancyStage
                    {
                        Id = r.GetString(0),
                        Name = r.GetString(2),
                        BoaSquareMeters = r.GetDouble(3),
                        LoaSquareMeters = r.GetDouble(4),
                        PlanYear = r.GetInt32(5),
                        Month = r.GetInt32(6)
                    });
                }
            }

            // Blad utan vald area räknas mot LOA när inflyttningsetapperna pekar dit.
            foreach (InvestmentParameters ip in bySheet.Values)
            {
                // This runs after the occupancy stages are loaded, because Infer looks at them. It
                // only changes Boa to Loa, never the reverse. It applies to every sheet whose kind
                // is Boa, including sheets where Boa was read from the area_kind column.
                if (ip.AreaKind == OccupancyAreaKind.Boa
                    && OccupancyAreaKindStorage.Infer(ip.OccupancyStages) == OccupancyAreaKind.Loa)
                {
                    ip.AreaKind = OccupancyAreaKind.Loa;
                }
            }

            // Links are applied last, because the lookup needs every investment stage already in
            // stagesById.
            if (TableExists(conn, "investment_params_stage_link"))
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT investment_stage_id, occupancy_stage_id FROM investment_params_stage_link";
                using SqliteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // A link whose investment stage id is unknown is ignored. The occupancy stage
                    // id is copied as stored, without checking that such a stage exists.
                    if (stagesById.TryGetValue(r.GetString(0), out InvestmentStage st))
                    {
                        st.LinkedOccupancyStageId = r.GetString(1);
                    }
                }
            }

            plan.InvestmentParametersBySheet = bySheet;
        }

        /// <summary>
        /// Writes each sheet's report settings, its sections, each section's label ids and each
        /// section's rows. Position in the lists is saved as sort_order so list order can be
        /// restored.
        /// </summary>
        private static void WriteProjektrapporter(SqliteConnection conn,
            IReadOnlyDictionary<string, ProjektrapportConfig> bySheet)
        {
            using var repCmd = conn.CreateCommand();
            repCmd.CommandText = "INSERT INTO projektrapporter (\r\n" +
                                 "    sheet_id, name, inkludera_ao_rad, inkludera_bara_valda_vagnar, dolj_tomma)\r\n" +
                                 "VALUES ($sheet, $name, $ao, $valda, $dolj)";
            var rSheet = repCmd.Parameters.Add("$sheet", SqliteType.Text);
            var rName = repCmd.Parameters.Add("$name", SqliteType.Text);
            var rAo = repCmd.Parameters.Add("$ao", SqliteType.Integer);
            var rValda = repCmd.Parameters.Add("$valda", SqliteType.Integer);
            var rDolj = repCmd.Parameters.Add("$dolj", SqliteType.Integer);

            using var secCmd = conn.CreateCommand();
            secCmd.CommandText = "INSERT INTO projektrapport_sektioner (id, sheet_id, sort_order, flera_etiketter)\r\n" +
                                 "VALUES ($id, $sheet, $sort, $multi)";
            var sId = secCmd.Parameters.Add("$id", SqliteType.Text);
            var sSheet = secCmd.Parameters.Add("$sheet", SqliteType.Text);
            var sSort = secCmd.Parameters.Add("$sort", SqliteType.Integer);
            var sMulti = secCmd.Parameters.Add("$multi", SqliteType.Integer);
            using var secEt = conn.CreateCommand();
            secEt.CommandText =
                "INSERT INTO projektrapport_sektion_etiketter (sektion_id, etikett_id)\r\n" +
                "VALUES ($sektion, $etikett)";
            var seSek = secEt.Parameters.Add("$sektion", SqliteType.Text);
            var seEt = secEt.Parameters.Add("$etikett", SqliteType.Text);
            using var rowCmd = conn.CreateCommand();
            rowCmd.CommandText = "INSERT INTO projektrapport_sektion_rader (\r\n" +
                                 "    id, sektion_id, vagn_row_id, kolumn_lage, sort_order)\r\n" +
                                 "VALUES ($id, $sektion, $row, $lage, $sort)";
            var rwId = rowCmd.Parameters.Add("$id", SqliteType.Text);
            var rwSek = rowCmd.Parameters.Add("$sektion", SqliteType.Text);
            var rwRow = rowCmd.Parameters.Add("$row", SqliteType.Text);
            var rwLage = rowCmd.Parameters.Add("$lage", SqliteType.Integer);
            var rwSort = rowCmd.Parameters.Add("$sort", SqliteType.Integer);

            foreach ((string sheetId, ProjektrapportConfig cfg) in bySheet)
            {
                rSheet.Value = sheetId;
                // A null name is stored as an empty string.
                rName.Value = cfg.Name ?? "";
                rAo.Value = cfg.InkluderaResultatForsaljningAo ? 1 : 0;
                rValda.Value = cfg.InkluderaBaraValdaVagnar ? 1 : 0;
                rDolj.Value = cfg.DoljTommaRaderOchSektioner ? 1 : 0;
                repCmd.ExecuteNonQuery();

                // A section's sort_order is its index in Sektioner: the first section gets 0, the
                // second 1, and so on.
                for (int order = 0; order < cfg.Sektioner.Count; order++)
                {
                    ProjektrapportSektion sektion = cfg.Sektioner[order];
                    sId.Value = sektion.Id;
                    sSheet.Value = sheetId;
                    sSort.Value = order;
                    sMulti.Value = sektion.FleraEtiketter ? 1 : 0;
                    secCmd.ExecuteNonQuery();
                    // One row is written per label id, in list order. A repeated id produces a
                    // repeated row.
                    foreach (string etikettId in sektion.EtikettIds)
                    {
                        seSek.Value = sektion.Id;
                        seEt.Value = etikettId;
                        secEt.ExecuteNonQuery();
                    }
                    for (int i = 0; i < sektion.Rader.Count; i++)
                    {
                        ProjektrapportRadSpec rad = sektion.Rader[i];
                        // The row id combines section id, list index and vagn row id. For example,
                        // section "s1", index 2 and row "r7" give "s1_2_r7". Because the index is
                        // included, the same vagn row can appear twice in a section and still get
                        // distinct ids.
                        rwId.Value = $"{sektion.Id}_{i}_{rad.VagnRowId}";
                        rwSek.Value = sektion.Id;
                        rwRow.Value = rad.VagnRowId;
                        // KolumnLage is stored as its numeric enum value, so the stored numbers
                        // depend on the enum's member values.
                        rwLage.Value = (int)rad.KolumnLage;
                        // The row's sort_order is its index within the section, starting at 0.
                        rwSort.Value = i;
                        rowCmd.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
