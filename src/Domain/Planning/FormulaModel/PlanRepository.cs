/*
 * Writes a PlanState to one SQLite file and rebuilds a PlanState from such a file. Save opens the
 * file for writing and creates or upgrades the schema. It then empties the data tables and writes
 * the whole plan back, all inside one transaction that ends with a file revision bump. Load opens
 * the file read-only and reads the core tables directly. It reads later tables through IfPresent
 * readers that cope with their absence, then repairs vagn sheets, backfills the investment
 * calculation and resyncs the providers. CreateSchema and EnsureMigrated together define the table
 * layout that the readers and writers rely on.
 */
using System;
using Microsoft.Data.Sqlite;
using Valravan.Welvoria.Domain.Planning;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public partial class PlanRepository
{
    private const int SchemaVersion = 20;

    /// <summary>
    /// Pooling is turned off, so disposing a connection closes the underlying SQLite handle instead
    /// of parking it in a pool. The file is therefore released as soon as Save or Load returns.
    /// </summary>
    private static string BuildConnectionString(string filePath, SqliteOpenMode mode)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = filePath,
            Mode = mode,
            Pooling = false
        };
        return builder.ToString();
    }

    /// <summary>
    /// Overwrites the file with the complete plan rather than merging into it. Anything in the data
    /// tables that the Write steps do not emit again is gone after a successful save.
    /// </summary>
    public void Save(PlanState plan, string filePath)
    {
        // ReadWriteCreate creates the file if it does not exist yet, so a new plan can be saved to
        // a fresh path. On that path CreateSchema builds every table from scratch.
        using var conn = new SqliteConnection(BuildConnectionString(filePath, SqliteOpenMode.ReadWriteCreate));
        conn.Open();

        // The transaction is opened before migration, so schema upgrades, the wipe and the rewrite
        // all commit together. A failure at any step leaves the earlier file contents in place.
        using var tx = conn.BeginTransaction();
        // Migration has to run before ClearData because ClearData deletes from every listed table.
        // On a new or older file some of those tables would not exist until CreateSchema adds
        // them.
        EnsureMigrated(conn);
        // After this call the data tables are empty, and the following Write calls fill them in
        // the order shown. The edit_lock and file_revision tables are not in ClearData's list, so
        // a held lock and the revision counter survive the wipe.
        ClearData(conn);
        WritePlanSettings(conn, plan.Settings);
        WriteInvesteringskalkyl(conn, plan.Investeringskalkyl);
        WriteSheets(conn, plan.Sheets);
        WriteUserBlocks(conn, plan.Sheets);
        WriteEmbeddedRows(conn, plan.EmbeddedRows);
        WriteRateCurveRows(conn, plan.RateCurves.Rows);
        WriteRateCurveBindings(conn, plan.RateCurves.RowBindings);
        WriteCells(conn, plan.Cells);
        WriteCellComments(conn, plan.CellComments);
        WriteKvmTemplates(conn, plan.KvmTemplates);
        WriteVagnTemplates(conn, plan.VagnTemplates);
        WriteEtiketter(conn, plan.Etiketter);
        WriteSheetEtiketter(conn, plan.Sheets);
        WriteScenarios(conn, plan.Scenarios);
        WriteCharts(conn, plan.Charts);
        WriteVagnDualFaceSectionUi(conn, plan);
        WriteVagnPlainInputRows(conn, plan);
        WriteAoPlainInputRows(conn, plan);
        WriteVacancyCurves(conn, plan);
        WriteInvestmentParameters(conn, plan.InvestmentParametersBySheet);
        WriteProjektrapporter(conn, plan.ProjektrapportConfigBySheet);
        WriteEgenRapporter(conn, plan.EgenRapportConfigBySheet);
        // The revision bump runs last and inside the same transaction, so the new revision becomes
        // visible only together with the data it describes. EnsureMigrated has already guaranteed
        // that the file_revision singleton row exists by this point.
        BumpFileRevisionWithoutChecks(conn, "");
        // If any earlier call throws, Commit is never reached. The using declaration then disposes
        // the transaction uncommitted, which rolls everything back, including columns that the
        // migration added.
        tx.Commit();
    }

    /// <summary>
    /// Builds a PlanState in several phases because later phases depend on earlier ones. Sheets and
    /// etiketter must exist before per-sheet extras are attached, and everything must be loaded
    /// before the providers are synced.
    /// </summary>
    public PlanState Load(string filePath)
    {
        // The connection is read-only and EnsureMigrated is not called, so a file written by an
        // older schema is read exactly as it is. The file must already exist for the open to
        // succeed.
        using var conn = new SqliteConnection(BuildConnectionString(filePath, SqliteOpenMode.ReadOnly));
        conn.Open();

        // Settings, sheets, embedded rows and cells are read with plain readers, so these tables
        // are expected in every file. The IfPresent readers fall back when a table is missing from
        // an older file.
        var plan = new PlanState
        {
            Settings = ReadPlanSettings(conn),
            Sheets = ReadSheets(conn),
            EmbeddedRows = ReadEmbeddedRows(conn),
            RateCurves = ReadRateCurveStoreIfPresent(conn),
            KvmTemplates = ReadKvmTemplateStoreIfPresent(conn),
            Cells = ReadCells(conn),
            CellComments = ReadCellCommentsIfPresent(conn),
            VagnTemplates = ReadVagnTemplatesIfPresent(conn),
            Etiketter = ReadEtiketterIfPresent(conn)
        };
        // These two readers take the plan rather than returning a value, because they attach their
        // rows to sheets that the initializer above has already loaded.
        ReadSheetEtiketterIfPresent(conn, plan);
        ReadUserBlocksIfPresent(conn, plan);
        // Only vagn sheets are adjusted, and the type id is compared case-insensitively, so "Vagn"
        // and "VAGN" also match. Both helpers run after the etiketter and the sheet etiketter are
        // loaded, and the backfill runs before Normalize.
        foreach (var sh in plan.Sheets)
        {
            if (string.Equals(sh.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            {
                VagnMallEtikettCorrelation.BackfillTrioEtikettFromMallIfMissing(sh);
                VagnPrimarEtikettHelper.Normalize(plan, sh);
            }
        }

        // Scenarios, charts and the per-sheet settings below are read after the vagn repair. Each
        // reader tolerates a file that lacks its table.
        plan.Scenarios = ReadScenariosIfPresent(conn);
        plan.Charts = ReadChartsIfPresent(conn);
        ReadVagnDualFaceSectionUiIfPresent(conn, plan);
        ReadVagnPlainInputRowsIfPresent(conn, plan);
        ReadAoPlainInputRowsIfPresent(conn, plan);
        ReadVacancyCurvesIfPresent(conn, plan);
        ReadInvestmentParametersIfPresent(conn, plan);
        ReadProjektrapporterIfPresent(conn, plan);
        ReadEgenRapporterIfPresent(conn, plan);
        // invPresent reports whether the investment calculation was found in the file, separately
        // from whether its content is empty.
        plan.Investeringskalkyl = ReadInvesteringskalkylIfPresent(conn, out var invPresent);
        // A backfill from the legacy source at filePath is attempted in two cases: when the
        // calculation is absent, or when it is present but effectively unset. A stored but empty
        // calculation is treated like a missing one here.
        if (!invPresent || IsInvesteringskalkylEffectivelyUnset(plan.Investeringskalkyl))
        {
            TryBackfillInvesteringskalkylFromLegacyValravan(filePath, plan);
        }

        // Provider sync runs only after every reader and the backfill have finished, so it sees
        // the final investment parameters and the final calculation.
        InvestmentParametersProviderManager.SyncAll(plan);
        SkatteberakningProviderManager.Sync(plan);
        return plan;
    }

    /// <summary>
    /// Every statement uses CREATE TABLE IF NOT EXISTS, so running it again is harmless. Tables
    /// that already exist are left unchanged, which is why later columns must be added separately
    /// in EnsureMigrated.
    /// </summary>
    private static void CreateSchema(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // edit_lock and file_revision use CHECK (singleton_key = 1), so each holds at most one
        // row. The projektrapport and egen_rapport child tables declare ON DELETE CASCADE foreign
        // keys to their parents.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS plan_settings (
    key   TEXT PRIMARY KEY,
    value TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS sheets (
    id            TEXT PRIMARY KEY,
    sheet_type_id TEXT NOT NULL,
    label         TEXT NOT NULL DEFAULT '',
    summera       INTEGER NOT NULL DEFAULT 1,
    start_year    INTEGER,
    sort_order    INTEGER NOT NULL DEFAULT 0,
    vagn_template_id TEXT,
    tabell_farg_argb INTEGER,
    primar_etikett_id TEXT
);

CREATE TABLE IF NOT EXISTS embedded_rows (
    id             TEXT PRIMARY KEY,
    label          TEXT NOT NULL DEFAULT '',
    subtotal_group TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS user_blocks (
    sheet_id        TEXT NOT NULL,
    region          TEXT NOT NULL,
    excel_start_row INTEGER NOT NULL DEFAULT 0,
    excel_start_col INTEGER NOT NULL DEFAULT 0,
    row_count       INTEGER NOT NULL DEFAULT 0,
    col_count       INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (sheet_id, region)
);

CREATE TABLE IF NOT EXISTS user_block_cells (
    sheet_id TEXT NOT NULL,
    region   TEXT NOT NULL,
    row      INTEGER NOT NULL,
    col      INTEGER NOT NULL,
    value    TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (sheet_id, region, row, col)
);

CREATE TABLE IF NOT EXISTS rate_curve_rows (
    id          TEXT PRIMARY KEY,
    type_id     TEXT NOT NULL,
    label       TEXT NOT NULL,
    sort_order  INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS rate_curve_bindings (
    sheet_id      TEXT NOT NULL,
    row_id        TEXT NOT NULL,
    curve_row_id  TEXT NOT NULL,
    PRIMARY KEY (sheet_id, row_id)
);

CREATE TABLE IF NOT EXISTS cells (
    sheet_id TEXT NOT NULL,
    row_id   TEXT NOT NULL,
    year     INTEGER NOT NULL,
    value    TEXT NOT NULL,
    PRIMARY KEY (sheet_id, row_id, year)
);

CREATE TABLE IF NOT EXISTS cell_comments (
    sheet_id TEXT NOT NULL,
    row_id   TEXT NOT NULL,
    year     INTEGER NOT NULL,
    text     TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (sheet_id, row_id, year)
);

CREATE TABLE IF NOT EXISTS vagn_templates (
    id          TEXT PRIMARY KEY,
    name        TEXT NOT NULL,
    sort_order  INTEGER NOT NULL,
    is_system   INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS vagn_template_visibility (
    template_id TEXT NOT NULL,
    row_id      TEXT NOT NULL,
    visible     INTEGER NOT NULL,
    PRIMARY KEY (template_id, row_id)
);

CREATE TABLE IF NOT EXISTS etiketter (
    id          TEXT PRIMARY KEY,
    name        TEXT NOT NULL,
    sort_order  INTEGER NOT NULL,
    is_system   INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS sheet_etiketter (
    sheet_id    TEXT NOT NULL,
    etikett_id  TEXT NOT NULL,
    PRIMARY KEY (sheet_id, etikett_id)
);

CREATE TABLE IF NOT EXISTS kvm_templates (
    id          TEXT PRIMARY KEY,
    label       TEXT NOT NULL,
    sort_order  INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS kvm_template_values (
    template_id TEXT NOT NULL,
    row_id      TEXT NOT NULL,
    value       REAL NOT NULL,
    PRIMARY KEY (template_id, row_id)
);

CREATE TABLE IF NOT EXISTS kvm_template_bindings (
    sheet_id    TEXT NOT NULL,
    section     TEXT NOT NULL,
    template_id TEXT NOT NULL,
    PRIMARY KEY (sheet_id, section)
);

CREATE TABLE IF NOT EXISTS scenarios (
    id                        TEXT PRIMARY KEY,
    name                      TEXT NOT NULL,
    is_current_state          INTEGER NOT NULL DEFAULT 0,
    created_at                TEXT NOT NULL,
    sort_order                INTEGER NOT NULL DEFAULT 0,
    is_legacy_excel_import    INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS scenario_cells (
    scenario_id  TEXT NOT NULL,
    sheet_id     TEXT NOT NULL,
    row_id       TEXT NOT NULL,
    year         INTEGER NOT NULL,
    value        TEXT NOT NULL,
    PRIMARY KEY (scenario_id, sheet_id, row_id, year)
);

CREATE TABLE IF NOT EXISTS scenario_results (
    scenario_id  TEXT NOT NULL,
    sheet_id     TEXT NOT NULL,
    row_id       TEXT NOT NULL,
    year         INTEGER NOT NULL,
    value        REAL NOT NULL,
    PRIMARY KEY (scenario_id, sheet_id, row_id, year)
);

CREATE TABLE IF NOT EXISTS scenario_plan_settings (
    scenario_id  TEXT NOT NULL,
    key          TEXT NOT NULL,
    value        TEXT NOT NULL,
    PRIMARY KEY (scenario_id, key)
);

CREATE TABLE IF NOT EXISTS scenario_rate_curve_bindings (
    scenario_id   TEXT NOT NULL,
    sheet_id      TEXT NOT NULL,
    row_id        TEXT NOT NULL,
    curve_row_id  TEXT NOT NULL,
    PRIMARY KEY (scenario_id, sheet_id, row_id)
);

CREATE TABLE IF NOT EXISTS scenario_kvm_template_values (
    scenario_id TEXT NOT NULL,
    template_id TEXT NOT NULL,
    row_id      TEXT NOT NULL,
    value       REAL NOT NULL,
    PRIMARY KEY (scenario_id, template_id, row_id)
);

CREATE TABLE IF NOT EXISTS scenario_kvm_template_bindings (
    scenario_id TEXT NOT NULL,
    sheet_id    TEXT NOT NULL,
    section     TEXT NOT NULL,
    template_id TEXT NOT NULL,
    PRIMARY KEY (scenario_id, sheet_id, section)
);

CREATE TABLE IF NOT EXISTS charts (
    id          TEXT PRIMARY KEY,
    name        TEXT NOT NULL,
    chart_type  TEXT NOT NULL,
    kind        TEXT NOT NULL,
    sort_order  INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS chart_rows (
    chart_id           TEXT NOT NULL,
    sheet_id           TEXT NOT NULL,
    row_id             TEXT NOT NULL,
    seq                INTEGER NOT NULL,
    series_chart_type  TEXT NOT NULL DEFAULT 'Bar',
    axis               TEXT NOT NULL DEFAULT 'Left',
    series_rubrik      TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (chart_id, seq)
);

CREATE TABLE IF NOT EXISTS chart_scenarios (
    chart_id     TEXT NOT NULL,
    scenario_id  TEXT NOT NULL,
    PRIMARY KEY (chart_id, scenario_id)
);

CREATE TABLE IF NOT EXISTS vagn_dual_face_section (
    section_key    TEXT PRIMARY KEY,
    is_input_mode  INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS vagn_plain_input_rows (
    sheet_id  TEXT NOT NULL,
    row_id    TEXT NOT NULL,
    PRIMARY KEY (sheet_id, row_id)
);

CREATE TABLE IF NOT EXISTS ao_plain_input_rows (
    sheet_id  TEXT NOT NULL,
    row_id    TEXT NOT NULL,
    PRIMARY KEY (sheet_id, row_id)
);

CREATE TABLE IF NOT EXISTS vacancy_curves (
    sheet_id  TEXT NOT NULL PRIMARY KEY,
    curve_id  TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS edit_lock (
    singleton_key       INTEGER PRIMARY KEY CHECK (singleton_key = 1),
    lock_token          TEXT NOT NULL,
    holder_display      TEXT NOT NULL,
    issued_at_utc       TEXT NOT NULL,
    base_revision       INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS file_revision (
    singleton_key            INTEGER PRIMARY KEY CHECK (singleton_key = 1),
    revision                 INTEGER NOT NULL,
    last_saved_by_display    TEXT NOT NULL DEFAULT '',
    last_saved_at_utc        TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS investment_params (
    sheet_id                            TEXT PRIMARY KEY,
    is_active                           INTEGER NOT NULL DEFAULT 0,
    building_depreciation_rate          REAL NOT NULL DEFAULT 0,
    land_improvement_depreciation_rate  REAL NOT NULL DEFAULT 0,
    land_improvement_share              REAL NOT NULL DEFAULT 0,
    area_kind                           TEXT NOT NULL DEFAULT 'boa'
);

CREATE TABLE IF NOT EXISTS investment_params_stage (
    id                      TEXT PRIMARY KEY,
    sheet_id                TEXT NOT NULL,
    name                    TEXT NOT NULL DEFAULT '',
    cost_per_square_meter   REAL NOT NULL DEFAULT 0,
    length_months           INTEGER NOT NULL DEFAULT 0,
    before_first_occupancy  INTEGER NOT NULL DEFAULT 0,
    sort_order              INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS investment_params_occupancy_stage (
    id                  TEXT PRIMARY KEY,
    sheet_id            TEXT NOT NULL,
    name                TEXT NOT NULL DEFAULT '',
    boa_square_meters   REAL NOT NULL DEFAULT 0,
    loa_square_meters   REAL NOT NULL DEFAULT 0,
    plan_year           INTEGER NOT NULL DEFAULT 1,
    month               INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS investment_params_stage_link (
    investment_stage_id  TEXT PRIMARY KEY,
    occupancy_stage_id   TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS projektrapporter (
    sheet_id                    TEXT PRIMARY KEY,
    name                        TEXT NOT NULL,
    inkludera_ao_rad            INTEGER NOT NULL DEFAULT 0,
    inkludera_bara_valda_vagnar INTEGER NOT NULL DEFAULT 1,
    dolj_tomma                  INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS projektrapport_sektioner (
    id                  TEXT PRIMARY KEY,
    sheet_id            TEXT NOT NULL,
    sort_order          INTEGER NOT NULL,
    flera_etiketter     INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY (sheet_id) REFERENCES projektrapporter(sheet_id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS projektrapport_sektion_etiketter (
    sektion_id  TEXT NOT NULL,
    etikett_id  TEXT NOT NULL,
    PRIMARY KEY (sektion_id, etikett_id),
    FOREIGN KEY (sektion_id) REFERENCES projektrapport_sektioner(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS projektrapport_sektion_rader (
    id              TEXT PRIMARY KEY,
    sektion_id      TEXT NOT NULL,
    vagn_row_id     TEXT NOT NULL,
    kolumn_lage     INTEGER NOT NULL DEFAULT 0,
    sort_order      INTEGER NOT NULL,
    FOREIGN KEY (sektion_id) REFERENCES projektrapport_sektioner(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS egen_rapport (
    sheet_id    TEXT PRIMARY KEY,
    name        TEXT NOT NULL,
    rapporttyp  INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS egen_rapport_rad (
    id               TEXT PRIMARY KEY,
    sheet_id         TEXT NOT NULL,
    sort_order       INTEGER NOT NULL,
    kind             INTEGER NOT NULL,
    label            TEXT NOT NULL DEFAULT '',
    source_sheet_id  TEXT,
    source_row_id    TEXT,
    source_display   TEXT,
    font_bold        INTEGER NOT NULL DEFAULT 0,
    font_italic      INTEGER NOT NULL DEFAULT 0,
    font_large       INTEGER NOT NULL DEFAULT 0,
    number_format    TEXT,
    FOREIGN KEY (sheet_id) REFERENCES egen_rapport(sheet_id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS egen_rapport_scenario (
    sheet_id     TEXT NOT NULL,
    scenario_id  TEXT NOT NULL,
    sort_order   INTEGER NOT NULL,
    PRIMARY KEY (sheet_id, scenario_id),
    FOREIGN KEY (sheet_id) REFERENCES egen_rapport(sheet_id) ON DELETE CASCADE
);";
        // The whole multi-statement script runs through a single ExecuteNonQuery call.
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Brings any file up to the current layout. CreateSchema adds missing tables, then each column
    /// check adds a column that older files lack. Some of these columns are absent even from a
    /// newly created table, such as is_collapsed on user_blocks and area_kind on the occupancy
    /// stage table.
    /// </summary>
    private static void EnsureMigrated(SqliteConnection conn)
    {
        CreateSchema(conn);

        // SQLite's ALTER TABLE ADD COLUMN leaves existing rows with NULL in the new column, which
        // is acceptable here because these sheet columns are nullable.
        if (!ColumnExists(conn, "sheets", "vagn_template_id"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE sheets ADD COLUMN vagn_template_id TEXT";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "sheets", "tabell_farg_argb"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE sheets ADD COLUMN tabell_farg_argb INTEGER";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "sheets", "primar_etikett_id"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE sheets ADD COLUMN primar_etikett_id TEXT";
            cmd.ExecuteNonQuery();
        }

        // Only series_chart_type is probed, and axis is added in the same step. The two columns
        // are therefore expected to be missing or present together. Existing chart rows receive
        // 'Bar' and 'Left'.
        if (TableExists(conn, "chart_rows") && !ColumnExists(conn, "chart_rows", "series_chart_type"))
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "ALTER TABLE chart_rows ADD COLUMN series_chart_type TEXT NOT NULL DEFAULT 'Bar'";
                cmd.ExecuteNonQuery();
            }

            using var cmd2 = conn.CreateCommand();
            cmd2.CommandText = "ALTER TABLE chart_rows ADD COLUMN axis TEXT NOT NULL DEFAULT 'Left'";
            cmd2.ExecuteNonQuery();
        }

        if (TableExists(conn, "chart_rows") && !ColumnExists(conn, "chart_rows", "series_rubrik"))
        {
            using var r = conn.CreateCommand();
            r.CommandText = "ALTER TABLE chart_rows ADD COLUMN series_rubrik TEXT NOT NULL DEFAULT ''";
            r.ExecuteNonQuery();
        }

        if (TableExists(conn, "scenarios") && !ColumnExists(conn, "scenarios", "is_legacy_excel_import"))
        {
            using var m = conn.CreateCommand();
            m.CommandText = "ALTER TABLE scenarios ADD COLUMN is_legacy_excel_import INTEGER NOT NULL DEFAULT 0";
            m.ExecuteNonQuery();
        }

        if (TableExists(conn, "projektrapport_sektioner") && !ColumnExists(conn, "projektrapport_sektioner", "flera_etiketter"))
        {
            using var p = conn.CreateCommand();
            p.CommandText = "ALTER TABLE projektrapport_sektioner ADD COLUMN flera_etiketter INTEGER NOT NULL DEFAULT 0";
            p.ExecuteNonQuery();
        }

        // SQLite requires a non-null default when adding a NOT NULL column, so every existing user
        // block becomes is_collapsed = 0.
        if (TableExists(conn, "user_blocks") && !ColumnExists(conn, "user_blocks", "is_collapsed"))
        {
            using var q = conn.CreateCommand();
            q.CommandText = "ALTER TABLE user_blocks ADD COLUMN is_collapsed INTEGER NOT NULL DEFAULT 0";
            q.ExecuteNonQuery();
        }

        if (TableExists(conn, "egen_rapport_rad") && !ColumnExists(conn, "egen_rapport_rad", "source_display"))
        {
            using var r = conn.CreateCommand();
            r.CommandText = "ALTER TABLE egen_rapport_rad ADD COLUMN source_display TEXT";
            r.ExecuteNonQuery();
        }

        // value_kind is the only column probed, and the three formatting columns are added with
        // it. Existing cells get 'auto', 'auto', NULL decimal places and show_percent_suffix 0.
        if (TableExists(conn, "user_block_cells") && !ColumnExists(conn, "user_block_cells", "value_kind"))
        {
            using var c = conn.CreateCommand();
            c.CommandText = "ALTER TABLE user_block_cells ADD COLUMN value_kind TEXT NOT NULL DEFAULT 'auto'";
            c.ExecuteNonQuery();

            using var ha = conn.CreateCommand();
            ha.CommandText = "ALTER TABLE user_block_cells ADD COLUMN horizontal_align TEXT NOT NULL DEFAULT 'auto'";
            ha.ExecuteNonQuery();

            using var dp = conn.CreateCommand();
            dp.CommandText = "ALTER TABLE user_block_cells ADD COLUMN decimal_places INTEGER";
            dp.ExecuteNonQuery();

            using var pct = conn.CreateCommand();
            pct.CommandText = "ALTER TABLE user_block_cells ADD COLUMN show_percent_suffix INTEGER NOT NULL DEFAULT 0";
            pct.ExecuteNonQuery();
        }

        if (TableExists(conn, "investment_params") && !ColumnExists(conn, "investment_params", "area_kind"))
        {
            using var ik = conn.CreateCommand();
            ik.CommandText = "ALTER TABLE investment_params ADD COLUMN area_kind TEXT NOT NULL DEFAULT 'boa'";
            ik.ExecuteNonQuery();
        }

        // The occupancy stage table gets area_kind only through this migration, because
        // CreateSchema does not declare it. Existing stages default to 'boa', matching the default
        // on investment_params.
        if (TableExists(conn, "investment_params_occupancy_stage") && !ColumnExists(conn, "investment_params_occupancy_stage", "area_kind"))
        {
            using var ok = conn.CreateCommand();
            ok.CommandText = "ALTER TABLE investment_params_occupancy_stage ADD COLUMN area_kind TEXT NOT NULL DEFAULT 'boa'";
            ok.ExecuteNonQuery();
        }

        // This runs last so that the file_revision table is guaranteed to exist before its
        // singleton row is seeded.
        EnsureFileRevisionSingleton(conn);
    }

    /// <summary>Gammal .ptsm ska ha en rad med revision 0 så avläsning av nuvarande revision alltid fungerar efter INSERT.</summary>
    private static void EnsureFileRevisionSingleton(SqliteConnection conn)
    {
        // The early return covers a missing file_revision table, in which case nothing is
        // inserted.
        if (!TableExists(conn, "file_revision"))
        {
            return;
        }

        using var cmd = conn.CreateCommand();
        // INSERT OR IGNORE leaves an existing singleton row, with its revision and saved-by
        // fields, untouched. The row with revision 0 is added only when none exists yet.
        cmd.CommandText = """
            INSERT OR IGNORE INTO file_revision (singleton_key, revision, last_saved_by_display, last_saved_at_utc)
            VALUES (1, 0, '', '')
            """;
        cmd.ExecuteNonQuery();
    }

    private static bool ColumnExists(SqliteConnection conn, string table, string column)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({table})";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Column 1 of each table_info row is the column name. The comparison ignores case,
            // matching SQLite's case-insensitive identifiers, so "Axis" counts as a match for
            // axis.
            if (reader.GetString(1).Equals(column, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Empties every data table so that Save can rewrite the plan from scratch. Any new table
    /// written by Save must also be added to this list, or its old rows will be kept next to the
    /// new ones.
    /// </summary>
    private static void ClearData(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // All statements run as one command. Child tables such as projektrapport_sektion_rader and
        // egen_rapport_rad are emptied before their parent tables. The edit_lock and file_revision
        // tables are deliberately absent from the list.
        cmd.CommandText = @"DELETE FROM plan_settings;
DELETE FROM sheets;
DELETE FROM user_blocks;
DELETE FROM user_block_cells;
DELETE FROM embedded_rows;
DELETE FROM rate_curve_rows;
DELETE FROM rate_curve_bindings;
DELETE FROM cells;
DELETE FROM cell_comments;
DELETE FROM vagn_template_visibility;
DELETE FROM vagn_templates;
DELETE FROM sheet_etiketter;
DELETE FROM etiketter;
DELETE FROM kvm_templates;
DELETE FROM kvm_template_values;
DELETE FROM kvm_template_bindings;
DELETE FROM scenario_kvm_template_values;
DELETE FROM scenario_kvm_template_bindings;
DELETE FROM scenario_rate_curve_bindings;
DELETE FROM scenario_plan_settings;
DELETE FROM scenario_results;
DELETE FROM scenario_cells;
DELETE FROM scenarios;
DELETE FROM chart_scenarios;
DELETE FROM chart_rows;
DELETE FROM charts;
DELETE FROM vagn_dual_face_section;
DELETE FROM vagn_plain_input_rows;
DELETE FROM ao_plain_input_rows;
DELETE FROM vacancy_curves;
DELETE FROM investment_params_stage_link;
DELETE FROM investment_params_stage;
DELETE FROM investment_params_occupancy_stage;
DELETE FROM investment_params;
DELETE FROM projektrapport_sektion_rader;
DELETE FROM projektrapport_sektion_etiketter;
DELETE FROM projektrapport_sektioner;
DELETE FROM projektrapporter;
DELETE FROM egen_rapport_scenario;
DELETE FROM egen_rapport_rad;
DELETE FROM egen_rapport;";
        cmd.ExecuteNonQuery();
    }
}
