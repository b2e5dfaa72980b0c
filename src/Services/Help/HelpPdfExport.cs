using System;

namespace Valravan.Welvoria.Services.Help;

/// <summary>Gemensamma hjälpare för PDF-export från hjälpfönstret.</summary>
public static class HelpPdfExport
{
    /// <summary>Standardfilnamn för ”Spara kopia av lathund …”.</summary>
    public static string DefaultSaveFileName(string? versionString)
    {
        // A blank version becomes "0.0.0". " 1.2.3 " gives "Valravan Lathund 1.2.3.pdf".
        var v = string.IsNullOrWhiteSpace(versionString) ? "0.0.0" : versionString.Trim();
        return $"Valravan Lathund {v}.pdf";
    }
}
