/*
 * Turns a plan's report sheets into semicolon-separated CSV text, with one line for each row and
 * year that has a value. CollectRows walks the result, balance and key-figure sheet types in that
 * order and uses the first sheet of each type. AppendSheetRows reads each non-heading row's
 * computed value for each plan year. BuildCsv writes a header and then the collected rows,
 * repeating the Bolag field and plan date on each line. SuggestFileName builds a file name from
 * the same two values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Bygger CSV för «Spara för analys» med ett Bolag-fält.</summary>
public static class KoncernAnalyticsCsvExporter
{
    private static readonly string[] ReportSheetTypeIds =
    [
        "resultatrakning",
        "balansrakning",
        "nyckeltal"
    ];

    private static readonly string[] HeaderColumns =
    [
        "Bolag",
        "Planens datum",
        "Rad (label)",
        "Rad (id)",
        "År",
        "Värde",
        "Enhet"
    ];

    /// <summary>Bygger text med semikolon som fältavgränsare.</summary>
    public static string BuildCsv(
        CoreModel model,
        PlanState plan,
        KoncernAnalyticsExportParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(parameters);

        var sb = new StringBuilder();
        // The header goes through the same escaping as the data fields, so every line has seven
        // fields.
        sb.AppendLine(string.Join(';', HeaderColumns.Select(EscapeField)));

        var planDate = parameters.PlanYearMonth;
        var rows = CollectRows(model, plan, parameters);
        foreach (var row in rows)
        {
            var fields = new[]
            {
                EscapeField(row.Bolag),
                EscapeField(planDate),
                EscapeField(row.Label),
                EscapeField(row.RowId),
                row.Year.ToString(CultureInfo.InvariantCulture),
                EscapeField(row.Value),
                EscapeField(row.Unit)
            };
            sb.AppendLine(string.Join(';', fields));
        }

        return sb.ToString();
    }

    public static IReadOnlyList<KoncernAnalyticsCsvRow> CollectRows(
        CoreModel model,
        PlanState plan,
        KoncernAnalyticsExportParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(parameters);

        var target = new List<KoncernAnalyticsCsvRow>();
        var names = NameRegistry.Build(model, plan);

        foreach (var typeId in ReportSheetTypeIds)
        {
            // Sheet types that are missing from the model or have no sections are skipped, as are
            // types with no sheet in the plan.
            if (!model.SheetTypes.TryGetValue(typeId, out var typeDef) || typeDef.Sections is null)
            {
                continue;
            }

            var sheet = plan.SheetsOfType(typeId).FirstOrDefault();
            if (sheet is null)
            {
                continue;
            }

            AppendSheetRows(target, parameters.Bolag, sheet.Id, typeId, typeDef.Sections, plan, names);
        }

        return target;
    }

    /// <summary>Förslag på filnamn utan ändelse: «&lt;Bolag&gt; - &lt;år&gt;&lt;månad&gt;».</summary>
    public static string SuggestFileName(string bolag, string planYearMonth)
    {
        var bolagPart = SanitizeFileNameSegment(bolag);
        var datePart = SanitizeFileNameSegment(planYearMonth);
        return bolagPart + " - " + datePart;
    }

    private static void AppendSheetRows(
        List<KoncernAnalyticsCsvRow> target,
        string bolag,
        string sheetId,
        string sheetTypeId,
        IReadOnlyList<SectionDefinition> sections,
        PlanState plan,
        NameRegistry names)
    {
        var years = plan.Settings.Years.ToArray();
        // Balance rows also get a value for the year before the first plan year. The result sheet
        // stops after the row with id nettoresultat.
        var isBalance = string.Equals(sheetTypeId, "balansrakning", StringComparison.OrdinalIgnoreCase);
        var stopAfterNettoresultat =
            string.Equals(sheetTypeId, "resultatrakning", StringComparison.OrdinalIgnoreCase);
        var passedNettoresultat = false;

        foreach (var section in sections)
        {
            // This check ends the section loop once nettoresultat has been handled; the check
            // inside the row loop ends the current section.
            if (stopAfterNettoresultat && passedNettoresultat)
            {
                break;
            }

            foreach (var row in section.Rows)
            {
                if (row.Type == "heading")
                {
                    continue;
                }

                if (stopAfterNettoresultat && passedNettoresultat)
                {
                    break;
                }

                var rowLabel = ResolveRowLabel(row, names);
                var unit = ResolveUnit(row);

                if (isBalance && years.Length > 0)
                {
                    // Example: plan years 2025 to 2029 give a balance row at most six values, 2024
                    // through 2029.
                    TryAppendValue(target, bolag, sheetId, row.Id, rowLabel, years[0] - 1, unit, plan);
                }

                foreach (var year in years)
                {
                    TryAppendValue(target, bolag, sheetId, row.Id, rowLabel, year, unit, plan);
                }

                // The flag is set after the row's values are added, so nettoresultat itself is
                // included and every later row is left out.
                if (stopAfterNettoresultat
                    && string.Equals(row.Id, "nettoresultat", StringComparison.Ordinal))
                {
                    passedNettoresultat = true;
                }
            }
        }
    }

    private static void TryAppendValue(
        List<KoncernAnalyticsCsvRow> target,
        string bolag,
        string sheetId,
        string rowId,
        string label,
        int year,
        string unit,
        PlanState plan)
    {
        var text = FormatExportValue(plan, sheetId, rowId, year);
        // Empty text means there is nothing to export, so no row is added.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        target.Add(new KoncernAnalyticsCsvRow(bolag, label, rowId, year, text, unit));
    }

    private static string ResolveRowLabel(RowDefinition row, NameRegistry names)
    {
        // A non-blank label from the row definition wins; otherwise the registry's label for the
        // row id is used.
        if (!string.IsNullOrWhiteSpace(row.Label))
        {
            return row.Label.Trim();
        }

        return names.GetRowLabel(row.Id);
    }

    /// <summary>
    /// Rows displayed as percent get the unit %, and every other row gets Tkr.
    /// </summary>
    private static string ResolveUnit(RowDefinition row) =>
        string.Equals(row.Display, "percent", StringComparison.OrdinalIgnoreCase)
            ? "%"
            : "Tkr";

    private static string FormatExportValue(PlanState plan, string sheetId, string rowId, int year)
    {
        var cell = plan.Results.Get(sheetId, rowId, year);
        // Cells whose computed result is an error are left out.
        if (cell.HasError)
        {
            return string.Empty;
        }

        var raw = plan.Cells.Get(sheetId, rowId, year);
        // A zero result is exported only when the raw cell has content, so rows with nothing
        // entered add no lines. A nonzero result is exported even when the raw cell is empty.
        if (cell.Value == 0 && string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        return FormatNumericExport(cell.Value);
    }

    private static string FormatNumericExport(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return string.Empty;
        }

        // The current culture's number format is cloned so that its decimal separator stays while
        // the group separator is removed. G15 keeps up to 15 significant digits, so 1234567.5
        // becomes 1234567,5 under a culture that uses a decimal comma.
        var nf = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
        nf.NumberGroupSeparator = "";
        return value.ToString("G15", nf);
    }

    private static string EscapeField(string? value)
    {
        var s = value ?? string.Empty;
        // Whether to quote is decided on the original text. An embedded quote is doubled and the
        // field wrapped in quotes, so a"b becomes "a""b".
        var needsQuotes = s.IndexOfAny([';', '\r', '\n', '"']) >= 0;
        if (s.Contains('"', StringComparison.Ordinal))
        {
            s = s.Replace("\"", "\"\"", StringComparison.Ordinal);
        }

        if (!needsQuotes)
        {
            return s;
        }

        return "\"" + s + "\"";
    }

    private static string SanitizeFileNameSegment(string s)
    {
        // A blank input gives the fallback segment "Valravan".
        if (string.IsNullOrWhiteSpace(s))
        {
            return "Valravan";
        }

        // The text is trimmed, each character the platform forbids in file names is replaced by an
        // underscore, and the result is cut to 120 characters.
        var t = s.Trim();
        foreach (var ch in Path.GetInvalidFileNameChars())
        {
            t = t.Replace(ch, '_');
        }

        if (t.Length > 120)
        {
            t = t.Substring(0, 120);
        }

        return string.IsNullOrEmpty(t) ? "Valravan" : t;
    }
}
