/*
 * Saves a plan's settings, investment calculation, sheets, embedded rows, user blocks and rate
 * curve data into SQLite tables, and reads the investment calculation and user blocks back. Each
 * writer prepares one parameterized INSERT, binds its parameters once, then rebinds values and
 * executes it again for each item. Plan settings and the investment calculation share the
 * key/value table plan_settings, so the investment values carry an inv_kalkyl_ prefix and can be
 * selected by pattern. The readers first check which tables and columns exist, so files without
 * newer columns or tables still load. Where the database holds no investment values, they can be
 * backfilled from an older XML file next to the plan.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public partial class PlanRepository
{
    /// <summary>
    /// Writes each plan setting as one text key/value row in plan_settings, reusing a single
    /// prepared command for every key.
    /// </summary>
    private static void WritePlanSettings(SqliteConnection conn, PlanSettings settings)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO plan_settings (key, value) VALUES ($k, $v)";
        var pKey = cmd.Parameters.Add("$k", SqliteType.Text);
        var pVal = cmd.Parameters.Add("$v", SqliteType.Text);
        // The local helper captures the command and both parameters, so each call only swaps the
        // bound key and value and runs the same INSERT again.
        void Put(string key, string value)
        {
            pKey.Value = key;
            pVal.Value = value;
            cmd.ExecuteNonQuery();
        }

        // The schema version is written together with the settings, so it is stored on every save.
        Put("schema_version", SchemaVersion.ToString());
        Put("plan_name", settings.PlanName ?? "");
        Put("first_year", settings.FirstYear.ToString());
        Put("nr_of_years", settings.NrOfYears.ToString());
        // Booleans are stored as "1" or "0" text, because the value column is bound as text.
        Put("bl_auto", settings.BLAuto ? "1" : "0");
        Put("bl_goal", settings.BLGoal.ToString(CultureInfo.InvariantCulture));
        Put("finansiering_start_year", settings.FinansieringStartYear.ToString());
        // A null width or amount is stored as an empty string rather than SQL NULL; a value such
        // as 12.5 is written with the invariant culture as "12.5", whatever the current culture
        // is.
        Put(
            "ub_likvida_medel_tkr",
            settings.UbLikvidaMedelTkr is { } ulmMan
                ? ulmMan.ToString(CultureInfo.InvariantCulture)
                : "");
        Put("inkludera_vagnar", settings.InkluderaVagnarIFinansiering ? "1" : "0");
        Put("skatteberakning", settings.SkatteberakningActive ? "1" : "0");
        Put("berakna_vid_varje_forandring", settings.BeraknaVidVarjeForandring ? "1" : "0");
        Put("model_dirty", settings.ModelDirty ? "1" : "0");
        // The navigator order mode is stored as a token from VagnNavOrderToToken, not as its
        // numeric enum value.
        Put("vagn_nav_order", VagnNavOrderToToken(settings.VagnNavigatorOrderMode));
        Put("vagn_gruppfarg_aktiv", settings.VagnGruppfargAktiv ? "1" : "0");
        Put("last_selected_sheet_id", settings.LastSelectedSheetId ?? "");
        Put("overblick_valda_vagnar_selected_row_id", settings.OverblickValdaVagnarSelectedRowId ?? "");
        Put("dupont_selected_year", settings.DupontSelectedYear.ToString());
        Put("dupont_use_marknadsvarde", settings.DupontUseMarknadsvarde ? "1" : "0");
        Put(
            "tree_nav_panel_width_px",
            settings.TreeNavPanelWidthPx is { } tw
                ? tw.ToString(CultureInfo.InvariantCulture)
                : "");
        Put(
            "vagn_tools_panel_width_px",
            settings.VagnToolsPanelWidthPx is { } vtw
                ? vtw.ToString(CultureInfo.InvariantCulture)
                : "");
        Put(
            "formula_ref_panel_width_px",
            settings.FormulaRefPanelWidthPx is { } frw
                ? frw.ToString(CultureInfo.InvariantCulture)
                : "");
    }

    /// <summary>
    /// Writes the investment calculation as ten numbered inv_kalkyl_ rows in plan_settings, in the
    /// same key/value form that ReadInvesteringskalkylFromSettings parses back.
    /// </summary>
    private static void WriteInvesteringskalkyl(SqliteConnection conn, InvesteringskalkylParams p)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "INSERT INTO plan_settings (key, value) VALUES ($k, $v)";
        var pKey = cmd.Parameters.Add("$k", SqliteType.Text);
        var pVal = cmd.Parameters.Add("$v", SqliteType.Text);
        void Put(string key, string value)
        {
            pKey.Value = key;
            pVal.Value = value;
            cmd.ExecuteNonQuery();
        }

        var c = CultureInfo.InvariantCulture;
        Put("inv_kalkyl_1", p.Direktavkastningskrav.ToString(c));
        // The interest rate text is stored exactly as entered, with null written as an empty
        // string, so no number parsing happens on save.
        Put("inv_kalkyl_2", p.KalkylrantaRaw ?? "");
        Put("inv_kalkyl_3", p.UpprakningIntakter.ToString(c));
        Put("inv_kalkyl_4", p.UpprakningUnderhall.ToString(c));
        Put("inv_kalkyl_5", p.UpprakningDrift.ToString(c));
        Put("inv_kalkyl_6", p.UpprakningSkatt.ToString(c));
        Put("inv_kalkyl_7", p.ManuellGrundinvestering.ToString(c));
        Put("inv_kalkyl_8", p.ArIndex.ToString(c));
        // The enum is stored as its integer value; on load it is accepted only if Enum.IsDefined
        // recognises that integer.
        Put("inv_kalkyl_9", ((int)p.GrundinvesteringLage).ToString(c));
        Put("inv_kalkyl_10", p.Flagga.ToString(c));
    }

    /// <summary>
    /// Convenience overload for callers that don't need to know whether any inv_kalkyl_ rows were
    /// found.
    /// </summary>
    private static InvesteringskalkylParams? ReadInvesteringskalkylIfPresent(SqliteConnection conn)
        => ReadInvesteringskalkylIfPresent(conn, out _);

    /// <summary>
    /// Läser investeringskalkyl från SQLite.
    /// <paramref name="hadAnyKeys"/> anger att frågan gav minst en rad.
    /// </summary>
    private static InvesteringskalkylParams? ReadInvesteringskalkylIfPresent(SqliteConnection conn, out bool hadAnyKeys)
    {
        // All matching rows are gathered into a dictionary first, so the parser below works the
        // same way whether the values come from SQLite or from another key/value source.
        var kv = new Dictionary<string, string>();
        using (var read = conn.CreateCommand())
        {
            read.CommandText =
                "SELECT key, value FROM plan_settings WHERE key LIKE 'inv_kalkyl_%'";
            using var reader = read.ExecuteReader();
            while (reader.Read())
                kv[reader.GetString(0)] = reader.GetString(1);

            // hadAnyKeys tells the caller whether the database held any investment values, because
            // the parser below returns a filled object even when the dictionary is empty.
            hadAnyKeys = kv.Count > 0;
            return ReadInvesteringskalkylFromSettings(kv);
        }
    }

    /// <summary>
    /// Builds a params object from key/value text, field by field; a missing key or an unparsable
    /// value leaves that field at its default, so the result is never null.
    /// </summary>
    private static InvesteringskalkylParams? ReadInvesteringskalkylFromSettings(Dictionary<string, string> dict)
    {
        var res = new InvesteringskalkylParams();
        if (dict.TryGetValue("inv_kalkyl_1", out var a)
            && InvesteringskalkylParams.TryParseInvariantDouble(a, out var pK))
            res.Direktavkastningskrav = pK;

        // The raw interest rate text is copied without parsing, so any string, including an empty
        // one, is accepted.
        if (dict.TryGetValue("inv_kalkyl_2", out var r))
            res.KalkylrantaRaw = r ?? "";

        if (dict.TryGetValue("inv_kalkyl_3", out var ui)
            && InvesteringskalkylParams.TryParseInvariantDouble(ui, out var uIv))
            res.UpprakningIntakter = uIv;

        if (dict.TryGetValue("inv_kalkyl_4", out var uu)
            && InvesteringskalkylParams.TryParseInvariantDouble(uu, out var uUv))
            res.UpprakningUnderhall = uUv;

        if (dict.TryGetValue("inv_kalkyl_5", out var ud)
            && InvesteringskalkylParams.TryParseInvariantDouble(ud, out var uDv))
            res.UpprakningDrift = uDv;

        if (dict.TryGetValue("inv_kalkyl_6", out var us)
            && InvesteringskalkylParams.TryParseInvariantDouble(us, out var uSv))
            res.UpprakningSkatt = uSv;

        if (dict.TryGetValue("inv_kalkyl_7", out var a2)
            && InvesteringskalkylParams.TryParseInvariantDouble(a2, out var aM))
            res.ManuellGrundinvestering = aM;

        // The year index is parsed with int.TryParse, for example "3" gives ArIndex 3, while text
        // such as "3.0" fails and leaves the default.
        if (dict.TryGetValue("inv_kalkyl_8", out var ay)
            && int.TryParse(ay, out var aui))
            res.ArIndex = aui;

        // A stored integer that is not a defined GrundinvesteringLage member, for example one
        // written by a different enum layout, is ignored and the default stays.
        if (dict.TryGetValue("inv_kalkyl_9", out var g)
            && int.TryParse(g, out var gv)
            && Enum.IsDefined(typeof(GrundinvesteringLage), gv))
            res.GrundinvesteringLage = (GrundinvesteringLage)gv;

        if (dict.TryGetValue("inv_kalkyl_10", out var f)
            && int.TryParse(f, out var fi))
            res.Flagga = fi;

        return res;
    }

    /// <summary>Läser investeringskalkylen ur en äldre <c>.valravan</c>-fil bredvid planfilen, om en sådan finns.</summary>
    internal static void TryBackfillInvesteringskalkylFromLegacyValravan(string valravan2Path, PlanState plan)
    {
        // The older file sits next to the plan with only the extension changed. For example
        // "plan.valravan2" becomes "plan.valravan".
        string xmlPath = System.IO.Path.ChangeExtension(valravan2Path, ".valravan");
        // Without the older file there is nothing to import, and the plan is left unchanged.
        if (!System.IO.File.Exists(xmlPath))
            return;
        // Read and access errors on the legacy file are swallowed, so a broken or locked side file
        // leaves the plan unchanged instead of stopping the load.
        try
        {
            var root = System.Xml.Linq.XDocument.Load(xmlPath).Root;
            var el = root?.Element("Investeringskalkyl");
            if (el == null)
                return;
            plan.Investeringskalkyl = LegacyInvesteringskalkylImport.Parse(el, null);
        }
        catch (System.IO.IOException)
        {
        }
        catch (System.UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Reports whether every numeric field is zero and the interest rate text is blank;
    /// GrundinvesteringLage and Flagga are not checked, so a plan that differs only in those still
    /// counts as unset.
    /// </summary>
    internal static bool IsInvesteringskalkylEffectivelyUnset(InvesteringskalkylParams p)
        =>
            p.Direktavkastningskrav == 0d
            && string.IsNullOrWhiteSpace(p.KalkylrantaRaw)
            && p.UpprakningIntakter == 0d
            && p.UpprakningUnderhall == 0d
            && p.UpprakningDrift == 0d
            && p.UpprakningSkatt == 0d
            && p.ManuellGrundinvestering == 0d
            && p.ArIndex == 0;

	/// <summary>
	/// Writes one sheets row per sheet; optional values that are missing are stored as SQL NULL
	/// here, unlike the empty strings used in plan_settings.
	/// </summary>
	private static void WriteSheets(SqliteConnection conn, List<SheetInstance> sheets)
	{
		using var cmd = conn.CreateCommand();
		cmd.CommandText = """
			INSERT INTO sheets (id, sheet_type_id, label, summera, start_year, sort_order, vagn_template_id, tabell_farg_argb, primar_etikett_id)
			VALUES ($id, $type, $label, $summera, $start, $sort, $tmpl, $tf, $pe)
			""";
		var pId = cmd.Parameters.Add("$id", SqliteType.Text);
		var pType = cmd.Parameters.Add("$type", SqliteType.Text);
		var pLabel = cmd.Parameters.Add("$label", SqliteType.Text);
		var pSum = cmd.Parameters.Add("$summera", SqliteType.Integer);
		var pStart = cmd.Parameters.Add("$start", SqliteType.Integer);
		var pSort = cmd.Parameters.Add("$sort", SqliteType.Integer);
		var pTmpl = cmd.Parameters.Add("$tmpl", SqliteType.Text);
		var pTabFarg = cmd.Parameters.Add("$tf", SqliteType.Integer);
		var pPrimEtik = cmd.Parameters.Add("$pe", SqliteType.Text);
		for (int i = 0; i < sheets.Count; i++)
		{
			var s = sheets[i];
			pId.Value = s.Id;
			pType.Value = s.SheetTypeId;
			pLabel.Value = s.Label;
			pSum.Value = s.Summera ? 1 : 0;
			pStart.Value = (object?)s.StartYear ?? DBNull.Value;
			// sort_order comes from the sheet's position in the list, not from a stored property,
			// so the third sheet is saved with sort_order 2 and reordering the list reorders the
			// file.
			pSort.Value = i;
			// A blank or whitespace-only template id is stored as NULL, so the file never holds an
			// empty string for it.
			pTmpl.Value = string.IsNullOrWhiteSpace(s.VagnTemplateId) ? DBNull.Value : s.VagnTemplateId;
			pTabFarg.Value = (object?)s.TabellFargArgb ?? DBNull.Value;
			pPrimEtik.Value = string.IsNullOrWhiteSpace(s.PrimarEtikettId) ? DBNull.Value : s.PrimarEtikettId;
			cmd.ExecuteNonQuery();
		}
	}

	/// <summary>
	/// Writes one embedded_rows row per embedded row, binding the id, label and subtotal group as
	/// text.
	/// </summary>
	private static void WriteEmbeddedRows(SqliteConnection conn, List<EmbeddedRowInstance> rows)
	{
		using var cmd = conn.CreateCommand();
		cmd.CommandText = """
			INSERT INTO embedded_rows (id, label, subtotal_group)
			VALUES ($id, $label, $group)
			""";
		var pId = cmd.Parameters.Add("$id", SqliteType.Text);
		var pLabel = cmd.Parameters.Add("$label", SqliteType.Text);
		var pGroup = cmd.Parameters.Add("$group", SqliteType.Text);
		foreach (var r in rows)
		{
			pId.Value = r.Id;
			pLabel.Value = r.Label;
			pGroup.Value = r.SubtotalGroup;
			cmd.ExecuteNonQuery();
		}
	}

	/// <summary>
	/// Any region kind other than Bottom maps to "right"; the same tokens are used as lookup keys
	/// when reading the regions back.
	/// </summary>
	private static string RegionToken(UserBlockRegionKind kind)
		=> kind == UserBlockRegionKind.Bottom ? "bottom" : "right";

	/// <summary>
	/// Writes each sheet's user block regions into user_blocks and their cells into
	/// user_block_cells, sharing two prepared commands across all sheets.
	/// </summary>
	private static void WriteUserBlocks(SqliteConnection conn, List<SheetInstance> sheets)
	{
		using var regionCmd = conn.CreateCommand();
		regionCmd.CommandText = """
			INSERT INTO user_blocks (sheet_id, region, excel_start_row, excel_start_col, row_count, col_count, is_collapsed)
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
			INSERT INTO user_block_cells (sheet_id, region, row, col, value, value_kind, horizontal_align, decimal_places, show_percent_suffix)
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

		// The helper is a static local function, so it cannot capture the commands and parameters
		// and receives all of them as arguments.
		static void InsertRegion(
			string sheetId,
			UserBlockRegion? region,
			SqliteCommand rc,
			SqliteParameter rSheet,
			SqliteParameter rRegion,
			SqliteParameter rSr,
			SqliteParameter rSc,
			SqliteParameter rRc,
			SqliteParameter rCc,
			SqliteParameter rIc,
			SqliteCommand cc,
			SqliteParameter cSheet,
			SqliteParameter cRegion,
			SqliteParameter cRow,
			SqliteParameter cCol,
			SqliteParameter cValue,
			SqliteParameter cVk,
			SqliteParameter cHa,
			SqliteParameter cDp,
			SqliteParameter cPct)
		{
			// A sheet may have only one of its two regions.
			if (region is null)
				return;
			rSheet.Value = sheetId;
			rRegion.Value = RegionToken(region.Kind);
			rSr.Value = region.ExcelStartRow;
			rSc.Value = region.ExcelStartCol;
			rRc.Value = region.RowCount;
			rCc.Value = region.ColCount;
			rIc.Value = region.IsCollapsed ? 1 : 0;
			// The region row is inserted before its cells, and each cell repeats the sheet id and
			// region token, so the reader can match cells to their region by that pair.
			rc.ExecuteNonQuery();
			foreach (var cell in region.Cells)
			{
				cSheet.Value = sheetId;
				cRegion.Value = RegionToken(region.Kind);
				cRow.Value = cell.Row;
				cCol.Value = cell.Col;
				cValue.Value = cell.Value;
				cVk.Value = ValueKindToken(cell.ValueKind);
				cHa.Value = HorizontalAlignToken(cell.HorizontalAlign);
				cDp.Value = (object?)cell.DecimalPlaces ?? DBNull.Value;
				cPct.Value = cell.ShowPercentSuffix ? 1 : 0;
				cc.ExecuteNonQuery();
			}
		}

		// Sheets without user blocks add no rows to either table.
		foreach (var sheet in sheets)
		{
			if (sheet.UserBlocks == null)
				continue;
			// The right region is written before the bottom one; the reader does not depend on
			// this order.
			InsertRegion(
				sheet.Id, sheet.UserBlocks.Right,
				regionCmd, rSheet, rRegion, rSr, rSc, rRc, rCc, rIc, cellCmd, cSheet, cRegion, cRow, cCol, cValue, cVk, cHa, cDp, cPct);
			InsertRegion(
				sheet.Id, sheet.UserBlocks.Bottom,
				regionCmd, rSheet, rRegion, rSr, rSc, rRc, rCc, rIc, cellCmd, cSheet, cRegion, cRow, cCol, cValue, cVk, cHa, cDp, cPct);
		}
	}

	/// <summary>
	/// Maps a value kind to the text stored in the file; any kind other than Text or Number,
	/// including Auto, is written as "auto".
	/// </summary>
	private static string ValueKindToken(UserBlockCellValueKind kind)
		=> kind switch
		{
			UserBlockCellValueKind.Text => "text",
			UserBlockCellValueKind.Number => "number",
			_ => "auto",
		};

	private static string HorizontalAlignToken(UserBlockCellHorizontalAlign align)
		=> align switch
		{
			UserBlockCellHorizontalAlign.Left => "left",
			UserBlockCellHorizontalAlign.Right => "right",
			_ => "auto",
		};

	/// <summary>
	/// Reverses ValueKindToken; null or any unknown token, such as one from a newer file, becomes
	/// Auto.
	/// </summary>
	private static UserBlockCellValueKind ParseValueKind(string? token)
		=> token switch
		{
			"text" => UserBlockCellValueKind.Text,
			"number" => UserBlockCellValueKind.Number,
			_ => UserBlockCellValueKind.Auto,
		};

	/// <summary>
	/// Reverses HorizontalAlignToken; null or any unknown token falls back to Auto.
	/// </summary>
	private static UserBlockCellHorizontalAlign ParseHorizontalAlign(string? token)
		=> token switch
		{
			"left" => UserBlockCellHorizontalAlign.Left,
			"right" => UserBlockCellHorizontalAlign.Right,
			_ => UserBlockCellHorizontalAlign.Auto,
		};

	/// <summary>
	/// Rebuilds each sheet's user blocks from user_blocks and user_block_cells, tolerating files
	/// where either table or the newer columns are absent.
	/// </summary>
	private static void ReadUserBlocksIfPresent(SqliteConnection conn, PlanState plan)
	{
		// Files without this table have no user blocks, and the sheets are left as they are.
		if (!TableExists(conn, "user_blocks"))
			return;

		var regions = new Dictionary<(string sheetId, string region), UserBlockRegion>();

		// Older files lack is_collapsed, so it is selected only when present, and regions from
		// such files load as expanded.
		bool hasIsCollapsed = ColumnExists(conn, "user_blocks", "is_collapsed");
		using (var cmd = conn.CreateCommand())
		{
			cmd.CommandText = hasIsCollapsed
				? "SELECT sheet_id, region, excel_start_row, excel_start_col, row_count, col_count, is_collapsed FROM user_blocks"
				: "SELECT sheet_id, region, excel_start_row, excel_start_col, row_count, col_count FROM user_blocks";
			using var r = cmd.ExecuteReader();
			while (r.Read())
			{
				var sheetId = r.GetString(0);
				var region = r.GetString(1);
				// The region kind is matched case-insensitively, but the dictionary key keeps the
				// raw region text, so cells and sheets are matched by the exact stored string.
				var kind = string.Equals(region, RegionToken(UserBlockRegionKind.Bottom), StringComparison.OrdinalIgnoreCase)
					? UserBlockRegionKind.Bottom
					: UserBlockRegionKind.Right;
				// A repeated sheet and region pair replaces the earlier region.
				regions[(sheetId, region)] = new UserBlockRegion
				{
					Kind = kind,
					ExcelStartRow = r.GetInt32(2),
					ExcelStartCol = r.GetInt32(3),
					RowCount = r.GetInt32(4),
					ColCount = r.GetInt32(5),
					IsCollapsed = hasIsCollapsed && !r.IsDBNull(6) && r.GetInt32(6) != 0,
				};
			}
		}

		// Without any region rows the cells could not be attached to anything, so the cell query
		// is skipped.
		if (regions.Count == 0)
			return;

		if (TableExists(conn, "user_block_cells"))
		{
			// value_kind serves as the marker for all four formatting columns; without it, cells
			// keep UserBlockCell's default formatting.
			bool hasTypedCols = ColumnExists(conn, "user_block_cells", "value_kind");
			using var cmd = conn.CreateCommand();
			cmd.CommandText = hasTypedCols
				? "SELECT sheet_id, region, row, col, value, value_kind, horizontal_align, decimal_places, show_percent_suffix FROM user_block_cells"
				: "SELECT sheet_id, region, row, col, value FROM user_block_cells";
			using var r = cmd.ExecuteReader();
			while (r.Read())
			{
				var key = (r.GetString(0), r.GetString(1));
				// Cells whose sheet and region have no region row are dropped.
				if (!regions.TryGetValue(key, out var region))
					continue;
				int row = r.GetInt32(2);
				int col = r.GetInt32(3);
				var cell = new UserBlockCell
				{
					Row = row,
					Col = col,
					Id = UserBlockRegion.MakeCellId(region.Kind, row, col),
					Value = r.GetString(4),
				};
				// NULL formatting columns fall back to Auto, no fixed decimal places, and no
				// percent suffix.
				if (hasTypedCols)
				{
					cell.ValueKind = ParseValueKind(r.IsDBNull(5) ? null : r.GetString(5));
					cell.HorizontalAlign = ParseHorizontalAlign(r.IsDBNull(6) ? null : r.GetString(6));
					cell.DecimalPlaces = r.IsDBNull(7) ? (int?)null : r.GetInt32(7);
					cell.ShowPercentSuffix = !r.IsDBNull(8) && r.GetInt32(8) != 0;
				}
				region.Cells.Add(cell);
			}
		}

		// Regions whose sheet id is missing from plan.Sheets are never attached and are lost here.
		foreach (var sheet in plan.Sheets)
		{
			regions.TryGetValue((sheet.Id, RegionToken(UserBlockRegionKind.Right)), out var right);
			regions.TryGetValue((sheet.Id, RegionToken(UserBlockRegionKind.Bottom)), out var bottom);
			// A sheet that has neither region keeps whatever UserBlocks it already had instead of
			// being reset to null.
			if (right != null || bottom != null)
				sheet.UserBlocks = new SheetUserBlocks { Right = right, Bottom = bottom };
		}
	}

	/// <summary>
	/// Writes one rate_curve_rows row per curve row, keeping each row's own SortOrder rather than
	/// its position in the list.
	/// </summary>
	private static void WriteRateCurveRows(SqliteConnection conn, List<RateCurveRow> rows)
	{
		using var cmd = conn.CreateCommand();
		cmd.CommandText = """
			INSERT INTO rate_curve_rows (id, type_id, label, sort_order)
			VALUES ($id, $type, $label, $sort)
			""";
		var pId = cmd.Parameters.Add("$id", SqliteType.Text);
		var pType = cmd.Parameters.Add("$type", SqliteType.Text);
		var pLabel = cmd.Parameters.Add("$label", SqliteType.Text);
		var pSort = cmd.Parameters.Add("$sort", SqliteType.Integer);
		foreach (var r in rows)
		{
			pId.Value = r.Id;
			pType.Value = r.TypeId;
			pLabel.Value = r.Label;
			pSort.Value = r.SortOrder;
			cmd.ExecuteNonQuery();
		}
	}

	/// <summary>
	/// Each binding key joins a sheet id and a row id with the U+001F unit separator, and the value
	/// is the id of the curve row it is bound to.
	/// </summary>
	private static void WriteRateCurveBindings(SqliteConnection conn, Dictionary<string, string> bindings)
	{
		using var cmd = conn.CreateCommand();
		cmd.CommandText = """
			INSERT INTO rate_curve_bindings (sheet_id, row_id, curve_row_id)
			VALUES ($sheet, $row, $curve)
			""";
		var pS = cmd.Parameters.Add("$sheet", SqliteType.Text);
		var pR = cmd.Parameters.Add("$row", SqliteType.Text);
		var pC = cmd.Parameters.Add("$curve", SqliteType.Text);
		foreach (var (k, v) in bindings)
		{
			int sep = k.IndexOf('\u001F');
			// Keys without a separator, or with an empty sheet part where the separator is at
			// index 0, are skipped and not written.
			if (sep > 0)
			{
				pS.Value = k[..sep];
				pR.Value = k[(sep + 1)..];
				pC.Value = v;
				cmd.ExecuteNonQuery();
			}
		}
	}
}
