/*
 * Loads and saves parts of a plan in a SQLite file: project report settings, custom reports with
 * their rows and scenarios, cell values, cell comments, plan settings and sheets. Before reading,
 * the readers check with TableExists and ColumnExists whether each table or column is there, so
 * files without the newer tables or columns still load and the missing values get defaults. Parent
 * tables are read first into dictionaries keyed by id, and child rows are then attached through
 * those dictionaries; a child whose parent is not loaded is dropped. The writers prepare one
 * parameterised INSERT per table and rebind its parameter values for each record.
 */
using Microsoft.Data.Sqlite;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// SQLite-baserat planlagringsformat med normaliserat schema.
/// </summary>
public partial class PlanRepository
{
    /// <summary>
    /// Läser projektrapport-konfiguration från normaliserade tabeller (rapport-, sektion-, etikett-
    /// och kolumnrad-tabeller). Gör ingenting om tabellen för projektrapporter saknas i filen.
    /// </summary>
    private static void ReadProjektrapporterIfPresent(SqliteConnection conn, PlanState plan)
    {
        // If the table is missing, the method returns before the assignment at the end, so
        // plan.ProjektrapportConfigBySheet keeps whatever value it had.
        if (!TableExists(conn, "projektrapporter"))
        {
            return;
        }

        // Keyed by sheet id with ordinal, case-sensitive comparison; if two rows share a sheet_id,
        // the later row overwrites the earlier config.
        var configs = new Dictionary<string, ProjektrapportConfig>(StringComparer.Ordinal);
        // Lets the label and row passes below find a section by its id without searching every
        // config's Sektioner list.
        var sektionById = new Dictionary<string, ProjektrapportSektion>(StringComparer.Ordinal);
        var sektionIdsBySheet = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText =
                @"SELECT sheet_id, name, inkludera_ao_rad, inkludera_bara_valda_vagnar, dolj_tomma
FROM projektrapporter";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // The flag columns are integers, and any nonzero value counts as true.
                configs[r.GetString(0)] = new ProjektrapportConfig
                {
                    Name = r.GetString(1),
                    InkluderaResultatForsaljningAo = r.GetInt32(2) != 0,
                    InkluderaBaraValdaVagnar = r.GetInt32(3) != 0,
                    DoljTommaRaderOchSektioner = r.GetInt32(4) != 0,
                };
            }
        }

        if (TableExists(conn, "projektrapport_sektioner"))
        {
            // Files without the flera_etiketter column take the shorter query, and every section
            // then gets FleraEtiketter = false.
            var harFleraEtiketter = ColumnExists(conn, "projektrapport_sektioner", "flera_etiketter");
            using (var cmd = conn.CreateCommand())
            {
                // Sorting by sheet_id, sort_order and then id means Sektioner is appended in
                // display order for each sheet, and id decides ties.
                cmd.CommandText = harFleraEtiketter
                    ? @"SELECT id, sheet_id, sort_order, flera_etiketter
FROM projektrapport_sektioner
ORDER BY sheet_id, sort_order, id"
                    : @"SELECT id, sheet_id, sort_order
FROM projektrapport_sektioner
ORDER BY sheet_id, sort_order, id";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var sheetId = r.GetString(1);
                    // A section whose sheet has no report row is skipped, so it never enters
                    // sektionById, and its labels and rows are discarded in the later passes.
                    if (!configs.TryGetValue(sheetId, out var config))
                    {
                        continue;
                    }

                    var sektion = new ProjektrapportSektion
                    {
                        Id = r.GetString(0),
                        FleraEtiketter = harFleraEtiketter && r.GetInt32(3) != 0,
                    };
                    config.Sektioner.Add(sektion);
                    // If two sections share an id, both are added to Sektioner, but lookups find
                    // only the last one, so labels and rows attach to that one.
                    sektionById[sektion.Id] = sektion;
                    if (!sektionIdsBySheet.TryGetValue(sheetId, out var ids))
                    {
                        ids = new List<string>();
                        sektionIdsBySheet[sheetId] = ids;
                    }
                    ids.Add(sektion.Id);
                }
            }
        }

        if (TableExists(conn, "projektrapport_sektion_etiketter"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT sektion_id, etikett_id FROM projektrapport_sektion_etiketter";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // This query has no ORDER BY, so EtikettIds follows the order in which SQLite
                // returns rows; labels that point at unknown sections are ignored.
                if (sektionById.TryGetValue(r.GetString(0), out var sektion))
                {
                    sektion.EtikettIds.Add(r.GetString(1));
                }
            }
        }

        if (TableExists(conn, "projektrapport_sektion_rader"))
        {
            // Rows are grouped per section together with their sort_order and attached only after
            // the reader has finished.
            var raderPerSektion = new Dictionary<string, List<(int Ordning, ProjektrapportRadSpec Rad)>>(StringComparer.Ordinal);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText =
                    @"SELECT sektion_id, vagn_row_id, kolumn_lage, sort_order
FROM projektrapport_sektion_rader
ORDER BY sektion_id, sort_order, id";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var sektionId = r.GetString(0);
                    if (!raderPerSektion.TryGetValue(sektionId, out var list))
                    {
                        list = new List<(int, ProjektrapportRadSpec)>();
                        raderPerSektion[sektionId] = list;
                    }

                    list.Add((
                        r.GetInt32(3),
                        new ProjektrapportRadSpec
                        {
                            VagnRowId = r.GetString(1),
                            KolumnLage = (ProjektrapportKolumnLage)r.GetInt32(2),
                        }));
                }
            }

            foreach (var (sektionId, list) in raderPerSektion)
            {
                // Rows whose section was not loaded, whether missing or belonging to a sheet
                // without a report, are discarded here.
                if (!sektionById.TryGetValue(sektionId, out var sektion))
                {
                    continue;
                }

                // OrderBy is stable, so rows with equal sort_order keep the id order from the
                // query. Example: sort_order values 2, 0, 1 are added in the order 0, 1, 2.
                foreach (var (_, spec) in list.OrderBy(x => x.Ordning))
                {
                    sektion.Rader.Add(spec);
                }
            }
        }

        // The whole dictionary is replaced, so any earlier project report settings on the plan are
        // not merged with the ones read here.
        plan.ProjektrapportConfigBySheet = configs;
    }
    /// <summary>
    /// Skriver egna rapporter med deras rader och valda scenarier.
    /// </summary>
    private static void WriteEgenRapporter(SqliteConnection conn,
        IReadOnlyDictionary<string, EgenRapportConfig> bySheet)
    {
        // Three commands are prepared once, and only their parameter values change for each
        // report, row and scenario.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText =
                @"INSERT INTO egen_rapport (sheet_id, name, rapporttyp)
VALUES ($sheet, $name, $typ)";
            var pSheet = cmd.Parameters.Add("$sheet", SqliteType.Text);
            var pName = cmd.Parameters.Add("$name", SqliteType.Text);
            var pTyp = cmd.Parameters.Add("$typ", SqliteType.Integer);

            using var radCmd = conn.CreateCommand();
            radCmd.CommandText =
                @"INSERT INTO egen_rapport_rad (
    id, sheet_id, sort_order, kind, label, source_sheet_id, source_row_id, source_display,
    font_bold, font_italic, font_large, number_format)
VALUES ($id, $sheet, $sort, $kind, $label, $srcSheet, $srcRow, $srcDisplay, $bold, $italic, $large, $fmt)";
            var pRId = radCmd.Parameters.Add("$id", SqliteType.Text);
            var pRSheet = radCmd.Parameters.Add("$sheet", SqliteType.Text);
            var pRSort = radCmd.Parameters.Add("$sort", SqliteType.Integer);
            var pRKind = radCmd.Parameters.Add("$kind", SqliteType.Integer);
            var pRLabel = radCmd.Parameters.Add("$label", SqliteType.Text);
            var pRSrcSheet = radCmd.Parameters.Add("$srcSheet", SqliteType.Text);
            var pRSrcRow = radCmd.Parameters.Add("$srcRow", SqliteType.Text);
            var pRSrcDisp = radCmd.Parameters.Add("$srcDisplay", SqliteType.Text);
            var pRBold = radCmd.Parameters.Add("$bold", SqliteType.Integer);
            var pRItal = radCmd.Parameters.Add("$italic", SqliteType.Integer);
            var pRLarge = radCmd.Parameters.Add("$large", SqliteType.Integer);
            var pRFmt = radCmd.Parameters.Add("$fmt", SqliteType.Text);

            using var scCmd = conn.CreateCommand();
            scCmd.CommandText =
                @"INSERT INTO egen_rapport_scenario (sheet_id, scenario_id, sort_order)
VALUES ($sheet, $scen, $sort)";
            var pScSheet = scCmd.Parameters.Add("$sheet", SqliteType.Text);
            var pScScen = scCmd.Parameters.Add("$scen", SqliteType.Text);
            var pScSort = scCmd.Parameters.Add("$sort", SqliteType.Integer);

            // For each report, one egen_rapport row is written, then its rows, then its chosen
            // scenarios.
            foreach (var (sheetId, conf) in bySheet)
            {
                pSheet.Value = sheetId;
                // A null name is stored as an empty string, and the reader reads it back as "".
                pName.Value = conf.Name ?? "";
                pTyp.Value = (int)conf.Rapporttyp;
                cmd.ExecuteNonQuery();
                for (var ri = 0; ri < conf.Rader.Count; ri++)
                {
                    var radSpec = conf.Rader[ri];
                    pRId.Value = radSpec.Id;
                    pRSheet.Value = sheetId;
                    // sort_order is the list index, so reading back by sort_order restores the
                    // original list order.
                    pRSort.Value = ri;
                    pRKind.Value = (int)radSpec.Kind;
                    pRLabel.Value = radSpec.Label ?? "";
                    // The cast to object? lets ?? pick DBNull.Value, which SQLite stores as NULL;
                    // a plain string null would not be bound as NULL.
                    pRSrcSheet.Value = (object?)radSpec.SourceSheetId ?? DBNull.Value;
                    pRSrcRow.Value = (object?)radSpec.SourceRowId ?? DBNull.Value;
                    pRSrcDisp.Value = (object?)radSpec.SourceDisplay ?? DBNull.Value;
                    // Each font flag is stored as 1 unless it equals false; the reader turns any
                    // nonzero value back into true.
                    pRBold.Value = radSpec.FontBold != false ? 1 : 0;
                    pRItal.Value = radSpec.FontItalic != false ? 1 : 0;
                    pRLarge.Value = radSpec.FontLarge != false ? 1 : 0;
                    pRFmt.Value = (object?)radSpec.NumberFormat ?? DBNull.Value;
                    radCmd.ExecuteNonQuery();
                }

                for (var si = 0; si < conf.ScenarioIds.Count; si++)
                {
                    var scenId = conf.ScenarioIds[si];
                    // Blank scenario ids are skipped, but si still advances, so sort_order can
                    // have gaps. Example: ["a", " ", "b"] stores a with 0 and b with 2; the reader
                    // only sorts, so the gaps do no harm.
                    if (string.IsNullOrWhiteSpace(scenId))
                    {
                        continue;
                    }
                    pScSheet.Value = sheetId;
                    pScScen.Value = scenId;
                    pScSort.Value = si;
                    scCmd.ExecuteNonQuery();
                }
            }
        }
    }

    private static void ReadEgenRapporterIfPresent(SqliteConnection conn, PlanState plan)
    {
        // As with project reports, a file without this table leaves plan.EgenRapportConfigBySheet
        // as it was.
        if (!TableExists(conn, "egen_rapport"))
        {
            return;
        }

        var configs = new Dictionary<string, EgenRapportConfig>(StringComparer.Ordinal);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"SELECT sheet_id, name, rapporttyp FROM egen_rapport";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Duplicate sheet_id rows overwrite each other, so the last one read wins.
                configs[r.GetString(0)] = new EgenRapportConfig
                {
                    Name = r.GetString(1),
                    Rapporttyp = (EgenRapportRapporttyp)r.GetInt32(2),
                };
            }
        }

        if (TableExists(conn, "egen_rapport_rad"))
        {
            var byRapport = new Dictionary<string, List<(int Ordning, EgenRapportRadSpec Rad)>>(StringComparer.Ordinal);
            using (var cmd = conn.CreateCommand())
            {
                // Äldre filversioner saknar kolumnen source_display.
                var hasSourceDisplay = ColumnExists(conn, "egen_rapport_rad", "source_display");
                cmd.CommandText = hasSourceDisplay
                    ? @"SELECT id, sheet_id, sort_order, kind, label, source_sheet_id, source_row_id,
       font_bold, font_italic, font_large, number_format, source_display
FROM egen_rapport_rad
ORDER BY sheet_id, sort_order, id"
                    : @"SELECT id, sheet_id, sort_order, kind, label, source_sheet_id, source_row_id,
       font_bold, font_italic, font_large, number_format
FROM egen_rapport_rad
ORDER BY sheet_id, sort_order, id";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var sheetId = r.GetString(1);
                    // Rows of a report that is not loaded are skipped, so every key in byRapport
                    // has a config.
                    if (!configs.TryGetValue(sheetId, out var config))
                    {
                        continue;
                    }

                    var radSpec = new EgenRapportRadSpec
                    {
                        Id = r.GetString(0),
                        Kind = (EgenRapportRadKind)r.GetInt32(3),
                        Label = r.GetString(4),
                        SourceSheetId = r.IsDBNull(5) ? null : r.GetString(5),
                        SourceRowId = r.IsDBNull(6) ? null : r.GetString(6),
                        FontBold = r.GetInt32(7) != 0,
                        FontItalic = r.GetInt32(8) != 0,
                        FontLarge = r.GetInt32(9) != 0,
                        NumberFormat = r.IsDBNull(10) ? null : r.GetString(10),
                        SourceDisplay = hasSourceDisplay && !r.IsDBNull(11) ? r.GetString(11) : null,
                    };
                    if (!byRapport.TryGetValue(sheetId, out var list))
                    {
                        list = new List<(int, EgenRapportRadSpec)>();
                        byRapport[sheetId] = list;
                    }
                    list.Add((r.GetInt32(2), radSpec));
                }
            }

            foreach (var (sheetId, list) in byRapport)
            {
                if (!configs.TryGetValue(sheetId, out var config))
                {
                    continue;
                }
                // The stable sort by sort_order restores the written list order, and equal values
                // keep the id order from the query.
                foreach (var (_, spec) in list.OrderBy(x => x.Ordning))
                {
                    config.Rader.Add(spec);
                }
            }
        }

        if (TableExists(conn, "egen_rapport_scenario"))
        {
            var scenPerRapport = new Dictionary<string, List<(int Ordning, string ScenarioId)>>(StringComparer.Ordinal);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText =
                    @"SELECT sheet_id, scenario_id, sort_order
FROM egen_rapport_scenario
ORDER BY sheet_id, sort_order, scenario_id";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var sheetId = r.GetString(0);
                    // Scenarios of reports that are not loaded are dropped before they are
                    // grouped.
                    if (!configs.ContainsKey(sheetId))
                    {
                        continue;
                    }
                    if (!scenPerRapport.TryGetValue(sheetId, out var list))
                    {
                        list = new List<(int, string)>();
                        scenPerRapport[sheetId] = list;
                    }
                    list.Add((r.GetInt32(2), r.GetString(1)));
                }
            }

            foreach (var (sheetId, list) in scenPerRapport)
            {
                if (!configs.TryGetValue(sheetId, out var config))
                {
                    continue;
                }
                // Gaps left by skipped blank ids during writing do not matter here, because only
                // the relative order of sort_order is used.
                foreach (var (_, scenarioId) in list.OrderBy(x => x.Ordning))
                {
                    config.ScenarioIds.Add(scenarioId);
                }
            }
        }

        // Replaces any existing dictionary rather than merging into it.
        plan.EgenRapportConfigBySheet = configs;
    }
    /// <summary>
    /// Writes one cells row for each entry that CellStore.GetAll returns; the value is bound as
    /// text and the year as an integer.
    /// </summary>
    private static void WriteCells(SqliteConnection conn, CellStore cells)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            @"INSERT INTO cells (sheet_id, row_id, year, value)
VALUES ($sheet, $row, $year, $val)";
        var pSheet = cmd.Parameters.Add("$sheet", SqliteType.Text);
        var pRow = cmd.Parameters.Add("$row", SqliteType.Text);
        var pYear = cmd.Parameters.Add("$year", SqliteType.Integer);
        var pVal = cmd.Parameters.Add("$val", SqliteType.Text);

        foreach (var (sheetId, rowId, year, text) in cells.GetAll())
        {
            pSheet.Value = sheetId;
            pRow.Value = rowId;
            pYear.Value = year;
            pVal.Value = text;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes one cell_comments row for each comment, in the same way that WriteCells writes cells.
    /// </summary>
    private static void WriteCellComments(SqliteConnection conn, CellCommentStore comments)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            @"INSERT INTO cell_comments (sheet_id, row_id, year, text)
VALUES ($sheet, $row, $year, $text)";
        var pSheet = cmd.Parameters.Add("$sheet", SqliteType.Text);
        var pRow = cmd.Parameters.Add("$row", SqliteType.Text);
        var pYear = cmd.Parameters.Add("$year", SqliteType.Integer);
        var pText = cmd.Parameters.Add("$text", SqliteType.Text);

        foreach (var (sheetId, rowId, year, text) in comments.GetAll())
        {
            pSheet.Value = sheetId;
            pRow.Value = rowId;
            pYear.Value = year;
            pText.Value = text;
            cmd.ExecuteNonQuery();
        }
    }

    private static PlanSettings ReadPlanSettings(SqliteConnection conn)
    {
        // Uses the default ordinal comparer; if a key repeats, the last row read wins before
        // ParsePlanSettings turns the pairs into a PlanSettings.
        var kv = new Dictionary<string, string>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT key, value FROM plan_settings";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            kv[r.GetString(0)] = r.GetString(1);
        }

        return ParsePlanSettings(kv);
    }
    private static List<SheetInstance> ReadSheets(SqliteConnection conn)
    {
        var result = new List<SheetInstance>();
        // Each probe tracks one newer column; the queries below add them in a fixed order, so each
        // column's index depends on the ones before it.
        var harVagn = ColumnExists(conn, "sheets", "vagn_template_id");
        var harTabellFarg = ColumnExists(conn, "sheets", "tabell_farg_argb");
        var harPrimarEtikett = ColumnExists(conn, "sheets", "primar_etikett_id");
        using var cmd = conn.CreateCommand();
        // Chooses the widest query that the file supports. A file with tabell_farg_argb but
        // without vagn_template_id falls to the last branch, so its colour is not read.
        if (harVagn && harTabellFarg && harPrimarEtikett)
        {
            cmd.CommandText =
                @"SELECT id, sheet_type_id, label, summera, start_year, vagn_template_id, tabell_farg_argb, primar_etikett_id FROM sheets ORDER BY sort_order";
        }
        else if (harVagn && harTabellFarg)
        {
            cmd.CommandText =
                @"SELECT id, sheet_type_id, label, summera, start_year, vagn_template_id, tabell_farg_argb FROM sheets ORDER BY sort_order";
        }
        else if (harVagn)
        {
            cmd.CommandText =
                @"SELECT id, sheet_type_id, label, summera, start_year, vagn_template_id FROM sheets ORDER BY sort_order";
        }
        else
        {
            cmd.CommandText =
                @"SELECT id, sheet_type_id, label, summera, start_year FROM sheets ORDER BY sort_order";
        }

        // ORDER BY sort_order makes the returned list follow the stored sheet order.
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string? vagn = null;
            int? argb = null;
            string? primarEtikett = null;
            if (harVagn && !r.IsDBNull(5))
            {
                vagn = r.GetString(5);
            }

            // Column 6 is read only when the query includes both vagn_template_id and
            // tabell_farg_argb, which matches the branches above.
            if (harVagn && harTabellFarg && !r.IsDBNull(6))
            {
                argb = r.GetInt32(6);
            }

            if (harVagn && harTabellFarg && harPrimarEtikett && !r.IsDBNull(7))
            {
                primarEtikett = r.GetString(7);
            }

            result.Add(new SheetInstance
            {
                Id = r.GetString(0),
                SheetTypeId = r.GetString(1),
                Label = r.GetString(2),
                Summera = r.GetInt32(3) == 1,
                StartYear = r.IsDBNull(4) ? null : r.GetInt32(4),
                VagnTemplateId = vagn,
                TabellFargArgb = argb,
                PrimarEtikettId = primarEtikett,
            });
        }

        return result;
    }
}
