/*
 * Stores a single-row edit lock and a file revision counter in a SQLite plan file, and uses them
 * to guard saves. It also writes the vacancy-curve and user-block tables that are part of a save.
 * Each public method opens its own connection to the given path. Every method that writes calls
 * EnsureMigrated and works inside a serializable transaction, so checking the lock and revision
 * happens in the same transaction as the write. A session runs checkout (TryAcquireCheckout or
 * ForceTakeOverCheckout), then SaveWithCheckout with the token and a base revision, then release.
 * Each save bumps the revision and either drops the lock or moves its base_revision forward.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public partial class PlanRepository {
    /// <summary>
    /// Inserts one row per sheet-to-curve entry, reusing one command and rebinding its two
    /// parameters for each row. It only inserts; in SaveWithCheckout it runs after ClearData.
    /// </summary>
    private static void WriteVacancyCurves(SqliteConnection conn, PlanState plan) {
        if (plan.VacancyCurveIdBySheet.Count == 0)
            return;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO vacancy_curves (sheet_id, curve_id) VALUES ($s, $c)";
        var pS = cmd.Parameters.Add("$s", SqliteType.Text);
        var pC = cmd.Parameters.Add("$c", SqliteType.Text);
        foreach (var kv in plan.VacancyCurveIdBySheet) {
            var (shId, curId) = kv;
            pS.Value = shId;
            pC.Value = curId;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// If the table is absent, the dictionary is left untouched and keeps any existing entries.
    /// Otherwise it is cleared and refilled, and if a sheet_id appears twice the last row read wins
    /// through the indexer.
    /// </summary>
    private static void ReadVacancyCurvesIfPresent(SqliteConnection conn, PlanState plan) {
        if (!TableExists(conn, "vacancy_curves"))
            return;
        plan.VacancyCurveIdBySheet.Clear();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT sheet_id, curve_id FROM vacancy_curves";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            plan.VacancyCurveIdBySheet[r.GetString(0)] = r.GetString(1);
    }

    /// <summary>
    /// Every mode other than GroupByPrimarEtikett is stored as "alphabetical".
    /// </summary>
    private static string VagnNavOrderToToken(VagnNavigatorOrderMode mode) =>
        mode == VagnNavigatorOrderMode.GroupByPrimarEtikett ? "etikett" : "alphabetical";

    /// <summary>
    /// Null, empty or unknown tokens fall back to Alphabetical. Both "etikett" and "mall" map to
    /// grouping, so a file holding "mall" is written back as "etikett".
    /// </summary>
    private static VagnNavigatorOrderMode ParseVagnNavOrderToken(string? vno) {
        if (string.IsNullOrEmpty(vno))
            return VagnNavigatorOrderMode.Alphabetical;
        if (vno == "etikett" || vno == "mall")
            return VagnNavigatorOrderMode.GroupByPrimarEtikett;
        return VagnNavigatorOrderMode.Alphabetical;
    }

    /// <summary>Öppnar readonly — läser bara metadata, ingen ClearData, ingen migration.</summary>
    public FileMetaSnapshot ReadFileMeta(string filePath) {
        // The file is opened read-only and no migration runs, so tables may be missing;
        // ReadEditLock and ReadFileRevision return null or revision 0 in that case instead of
        // failing.
        using var conn = new SqliteConnection(BuildConnectionString(filePath, SqliteOpenMode.ReadOnly));
        conn.Open();
        var lockSnap = ReadEditLock(conn);
        var revInfo = ReadFileRevision(conn);
        return new FileMetaSnapshot(lockSnap, revInfo);
    }

    /// <summary>
    /// Atomär take-over: i EN transaktion läs lock-läget, och om ingen har låset,
    /// sätt ett nytt lock med aktuell revision.
    /// </summary>
    public EditLockSnapshot TryAcquireCheckout(string filePath, string holderDisplay) {
        using var conn = new SqliteConnection(BuildConnectionString(filePath, SqliteOpenMode.ReadWrite));
        conn.Open();
        EnsureMigrated(conn);
        // The lock check and the insert of the new row share this transaction, so no other write
        // can come between them.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        var lockSnap = ReadEditLock(conn);
        // Carries the current lock snapshot so the caller can show its holder and offer
        // ForceTakeOverCheckout.
        if (lockSnap != null)
            throw new CheckoutFailedAlreadyLockedException { Existing = lockSnap };
        var rev = ReadFileRevision(conn);
        // The token is 32 hex digits with no dashes. Callers must keep it for SaveWithCheckout and
        // ReleaseCheckout.
        var token = Guid.NewGuid().ToString("N");
        var issuedUtc = DateTime.UtcNow;
        // Records the revision current at checkout. SaveWithCheckout compares the caller's
        // expectedBaseRevision with the file revision, not with this column.
        WriteEditLockNew(conn, token, holderDisplay, issuedUtc, rev.Revision);
        tx.Commit();
        return new EditLockSnapshot(token, holderDisplay, issuedUtc, rev.Revision);
    }

    /// <summary>Caller har bekräftat take-over. Skriv över befintligt lock.</summary>
    public EditLockSnapshot ForceTakeOverCheckout(string filePath, string holderDisplay, string reason) {
        // The reason is accepted but not stored anywhere.
        _ = reason;
        using var conn = new SqliteConnection(BuildConnectionString(filePath, SqliteOpenMode.ReadWrite));
        conn.Open();
        EnsureMigrated(conn);
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        var rev = ReadFileRevision(conn);
        var token = Guid.NewGuid().ToString("N");
        var issuedUtc = DateTime.UtcNow;
        using (var cmd = conn.CreateCommand()) {
            // Removes whatever lock row exists, so after the insert only the new holder's row
            // remains. The previous holder's token then no longer matches in SaveWithCheckout.
            cmd.CommandText = "DELETE FROM edit_lock";
            cmd.ExecuteNonQuery();
        }
        WriteEditLockNew(conn, token, holderDisplay, issuedUtc, rev.Revision);
        tx.Commit();
        return new EditLockSnapshot(token, holderDisplay, issuedUtc, rev.Revision);
    }

    /// <summary>Tar bort <c>edit_lock</c>-raden helt (inget revisionskrav).</summary>
    public void ClearEditLock(string filePath) {
        // Unlike ReleaseCheckout, this deletes the lock regardless of which token owns it.
        using var conn = new SqliteConnection(BuildConnectionString(filePath, SqliteOpenMode.ReadWrite));
        conn.Open();
        EnsureMigrated(conn);
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        using (var cmd = conn.CreateCommand()) {
            cmd.CommandText = "DELETE FROM edit_lock";
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Släpper låset per token, oavsett revision.
    /// </summary>
    public void ReleaseCheckout(string filePath, string lockToken) {
        // Without a token there is nothing to match, so the file is not even opened.
        if (string.IsNullOrEmpty(lockToken))
            return;
        using var conn = new SqliteConnection(BuildConnectionString(filePath, SqliteOpenMode.ReadWrite));
        conn.Open();
        EnsureMigrated(conn);
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        using var del = conn.CreateCommand();
        // Deletes only when the token matches. After a forced take-over the old holder's token
        // matches nothing, so the new lock survives.
        del.CommandText = "DELETE FROM edit_lock WHERE lock_token = $t";
        del.Parameters.AddWithValue("$t", lockToken);
        del.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// Spara med koppling till **check-in** på samma fil och plan: låsrader måste matcha
    /// <paramref name="lockToken"/> och basrevisionen vara oförändrad (annars undantag).
    /// <paramref name="releaseLockOnSave"/> — om <c>true</c> tar vi bort låsraden i samma transaktion,
    /// annars uppdateras bara <c>base_revision</c> på raden så att nästa spar i samma session
    /// inte kolliderar mot sin egen föregående commit.
    /// </summary>
    public long SaveWithCheckout(PlanState plan, string filePath, string lockToken, long expectedBaseRevision,
        string saverDisplay, bool releaseLockOnSave = false) {
        using var conn = new SqliteConnection(BuildConnectionString(filePath, SqliteOpenMode.ReadWrite));
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        EnsureMigrated(conn);

        var currentLock = ReadEditLock(conn);
        // Ordinal comparison. A missing lock, including a missing table, also throws, with
        // Existing set to null.
        if (currentLock == null || !string.Equals(currentLock.LockToken, lockToken, StringComparison.Ordinal))
            throw new SaveFailedLockMissingException { Existing = currentLock };
        var rev = ReadFileRevision(conn);
        // Example: a session checked out at revision 7 and someone else has since saved, making it
        // 8; this throws with Actual.Revision 8 and nothing is written.
        if (rev.Revision != expectedBaseRevision)
            throw new SaveFailedRevisionConflictException { ExpectedRevision = expectedBaseRevision, Actual = rev };

        // The whole plan is rewritten after ClearData. If any write throws, tx is disposed without
        // Commit and the transaction rolls back, leaving the old data, revision and lock as they
        // were.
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
        // Example: revision 7 becomes 8, and the saver name and time are updated.
        BumpFileRevisionWithoutChecks(conn, saverDisplay);
        // Read back from the file rather than computed, so it reflects what the UPDATE actually
        // stored.
        var newRev = ReadFileRevision(conn).Revision;
        if (releaseLockOnSave) {
            // Släpp direkt så nästa användare kan öppna utan Tvinga.
            using var del = conn.CreateCommand();
            del.CommandText = "DELETE FROM edit_lock";
            del.ExecuteNonQuery();
        } else {
            // Uppdatera basrevisionen på låsraden så att nästa spar i samma session
            // inte krockar med vår egen föregående commit.
            using var bump = conn.CreateCommand();
            bump.CommandText = "UPDATE edit_lock SET base_revision = $r WHERE singleton_key = 1";
            bump.Parameters.AddWithValue("$r", newRev);
            bump.ExecuteNonQuery();
        }
        tx.Commit();
        // The caller must pass this value as expectedBaseRevision on its next save, or that save
        // fails the revision check.
        return newRev;
    }

    /// <summary>
    /// Returns null when the table is missing or has no singleton_key 1 row. Column indexes follow
    /// the SELECT order.
    /// </summary>
    private static EditLockSnapshot? ReadEditLock(SqliteConnection conn) {
        if (!TableExists(conn, "edit_lock"))
            return null;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT lock_token, holder_display, issued_at_utc, base_revision
            FROM edit_lock WHERE singleton_key = 1
            """;
        using var r = cmd.ExecuteReader();
        if (!r.Read())
            return null;
        var token = r.GetString(0);
        var holderDisplay = r.GetString(1);
        // A stored time that cannot be parsed becomes the current time (see ParseUtc).
        var issuedAt = ParseUtc(r.GetString(2));
        var baseRev = r.GetInt64(3);
        return new EditLockSnapshot(token, holderDisplay, issuedAt, baseRev);
    }

    /// <summary>
    /// A missing table or row reads as revision 0 with an empty saver name and no time.
    /// </summary>
    private static RevisionInfo ReadFileRevision(SqliteConnection conn) {
        if (!TableExists(conn, "file_revision"))
            return new RevisionInfo(0L, "", null);

        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT revision, last_saved_by_display, last_saved_at_utc
            FROM file_revision WHERE singleton_key = 1
            """;
        using var r = cmd.ExecuteReader();
        if (!r.Read())
            return new RevisionInfo(0L, "", null);

        var raw = r.GetString(2);
        // An empty last_saved_at_utc means no recorded save time, so it yields null instead of
        // going through ParseUtc.
        DateTime? at = string.IsNullOrEmpty(raw) ? (DateTime?)null : ParseUtc(raw);
        return new RevisionInfo(r.GetInt64(0), r.GetString(1), at);
    }

    private static void WriteEditLockNew(SqliteConnection conn, string token, string holderDisplay,
        DateTime issuedAtUtc, long baseRevision) {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO edit_lock (singleton_key, lock_token, holder_display, issued_at_utc, base_revision)
            VALUES (1, $t, $h, $i, $b)
            """;
        cmd.Parameters.AddWithValue("$t", token);
        // A null holder is stored as an empty string, so the GetString read in ReadEditLock gets
        // text.
        cmd.Parameters.AddWithValue("$h", holderDisplay ?? "");
        // Round-trip "O" format keeps the UTC marker, so ParseUtc reads it back with Kind Utc.
        cmd.Parameters.AddWithValue("$i", issuedAtUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$b", baseRevision);
        cmd.ExecuteNonQuery();
    }

    private static void BumpFileRevisionWithoutChecks(SqliteConnection conn, string savedByDisplay) {
        // Runs first because the UPDATE below only touches the singleton_key 1 row and changes
        // nothing if that row is absent.
        EnsureFileRevisionSingleton(conn);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE file_revision
            SET revision = revision + 1,
                last_saved_by_display = $name,
                last_saved_at_utc     = $when
            WHERE singleton_key = 1
            """;
        cmd.Parameters.AddWithValue("$name", savedByDisplay ?? "");
        cmd.Parameters.AddWithValue("$when", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    private static DateTime ParseUtc(string raw) {
        // RoundtripKind keeps a trailing "Z" as Utc. Text without an offset comes back
        // Unspecified, and ToUniversalTime treats that as local time.
        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
            return dt.Kind == DateTimeKind.Utc ? dt : dt.ToUniversalTime();
        // Unparseable text yields the current time, so a damaged lock timestamp looks freshly
        // issued.
        return DateTime.UtcNow;
    }

    /// <summary>
    /// Prepares one command for region rows and one for cell rows, then rebinds their parameters
    /// for each item. INSERT OR REPLACE makes a row that hits a unique constraint replace the
    /// stored one instead of aborting the save.
    /// </summary>
    private static void WriteUserBlocks(SqliteConnection conn, IEnumerable<SheetInstance> sheets) {
        using var regionCmd = conn.CreateCommand();
        regionCmd.CommandText = """
            INSERT OR REPLACE INTO user_block_region
              (sheet_id, region, excel_start_row, excel_start_col, row_count, col_count, is_collapsed)
            VALUES ($sheet, $region, $sr, $sc, $rc, $cc, $ic)
            """;
        var rSheet = regionCmd.Parameters.Add("$sheet", SqliteType.Text);
        var rRegion = regionCmd.Parameters.Add("$region", SqliteType.Text);
        var rSr = regionCmd.Parameters.Add("$sr", SqliteType.Integer);
        var rSc = regionCmd.Parameters.Add("$sc", SqliteType.Integer);
        var rRc = regionCmd.Parameters.Add("$rc", SqliteType.Integer);
        var rCc = regionCmd.Parameters.Add("$cc", SqliteType.Integer);
        var rIc = regionCmd.Parameters.Add("$ic", SqliteType.Integer);

        using var cellCmd = conn.CreateCommand();
        cellCmd.CommandText = """
            INSERT OR REPLACE INTO user_block_cell
              (sheet_id, region, row, col, cell_value, value_kind, horizontal_align,
               decimal_places, show_percent_suffix)
            VALUES ($sheet, $region, $row, $col, $value, $vk, $ha, $dp, $pct)
            """;
        var cSheet = cellCmd.Parameters.Add("$sheet", SqliteType.Text);
        var cRegion = cellCmd.Parameters.Add("$region", SqliteType.Text);
        var cRow = cellCmd.Parameters.Add("$row", SqliteType.Integer);
        var cCol = cellCmd.Parameters.Add("$col", SqliteType.Integer);
        var cValue = cellCmd.Parameters.Add("$value", SqliteType.Text);
        var cVk = cellCmd.Parameters.Add("$vk", SqliteType.Text);
        var cHa = cellCmd.Parameters.Add("$ha", SqliteType.Text);
        var cDp = cellCmd.Parameters.Add("$dp", SqliteType.Integer);
        var cPct = cellCmd.Parameters.Add("$pct", SqliteType.Integer);

        foreach (var sheet in sheets) {
            var ub = sheet.UserBlocks;
            // Sheets without user blocks write nothing.
            if (ub == null)
                continue;

            // The right region is written before the bottom one; a null region is skipped inside
            // WriteRegion.
            foreach (var region in new[] { ub.Right, ub.Bottom })
                WriteRegion(sheet.Id, region);
        }

        // A local function, so it can share the prepared commands and parameter objects. Each
        // region row is followed by its cells, tagged with the same sheet id and region token.
        void WriteRegion(string sheetId, UserBlockRegion? region) {
            if (region == null)
                return;

            var regionToken = RegionToken(region.Kind);
            rSheet.Value = sheetId;
            rRegion.Value = regionToken;
            rSr.Value = region.ExcelStartRow;
            rSc.Value = region.ExcelStartCol;
            rRc.Value = region.RowCount;
            rCc.Value = region.ColCount;
            // Booleans are stored as 1 and 0.
            rIc.Value = region.IsCollapsed ? 1 : 0;
            regionCmd.ExecuteNonQuery();

            foreach (var cell in region.Cells) {
                cSheet.Value = sheetId;
                cRegion.Value = regionToken;
                cRow.Value = cell.Row;
                cCol.Value = cell.Col;
                // A null cell value is stored as an empty string.
                cValue.Value = cell.Value ?? "";
                cVk.Value = ValueKindToken(cell.ValueKind);
                cHa.Value = HorizontalAlignToken(cell.HorizontalAlign);
                // A missing decimal count is stored as SQL NULL through DBNull.Value rather than
                // as 0.
                cDp.Value = cell.DecimalPlaces.HasValue ? cell.DecimalPlaces.Value : DBNull.Value;
                cPct.Value = cell.ShowPercentSuffix ? 1 : 0;

                cellCmd.ExecuteNonQuery();
            }
        }
    }
}
