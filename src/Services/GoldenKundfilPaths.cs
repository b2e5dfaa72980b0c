/*
 * Resolves locations for legacy customer import: the default import root under the user profile,
 * the CSV and patch file beside a chosen customer file, the enclosing _legacy_import folder, and
 * the folder a picker opens in.
 */
using System.IO;

namespace Valravan.Welvoria.Services;

public static class GoldenKundfilPaths
{
    public static string DefaultImportRoot
        => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
            "Dropbox", "Valravan", "_legacy_import");

    /// <summary>
    /// Only the extension changes: "C:\k\Acme.xlsx" gives "C:\k" and "C:\k\Acme.csv", with no
    /// existence check. On false, customerFolder may already be set.
    /// </summary>
    public static bool TryResolveCustomerCsv(string? selectedFilePath, out string customerFolder, out string csvPath)
    {
        customerFolder = "";
        csvPath = "";
        if (string.IsNullOrWhiteSpace(selectedFilePath))
            return false;
        var dir = Path.GetDirectoryName(selectedFilePath);
        if (string.IsNullOrEmpty(dir))
            return false;
        customerFolder = dir;
        var stem = Path.GetFileNameWithoutExtension(selectedFilePath);
        if (string.IsNullOrEmpty(stem))
            return false;
        csvPath = Path.Combine(dir, stem + ".csv");
        return true;
    }

    /// <summary>Letar uppåt till <c>_legacy_import</c> från en kund- eller utredningsmapp.</summary>
    public static string? TryResolveImportRoot(string? customerFolder)
    {
        if (string.IsNullOrWhiteSpace(customerFolder))
            return null;
        var dir = new DirectoryInfo(customerFolder);
        // Checks the starting folder first, then each parent, comparing names case-insensitively.
        while (dir != null)
        {
            if (string.Equals(dir.Name, "_legacy_import", System.StringComparison.OrdinalIgnoreCase))
                return dir.FullName;
            dir = dir.Parent;
        }

        return null;
    }

    public static string ResolvePatchFilePath(string customerFolder, string baseName)
        => Path.Combine(customerFolder, baseName + "_patches.json");

    public static string ResolveInitialPickerDirectory(UserPreferences prefs)
    {
        // Blank values are skipped, falling through to the next choice.
        if (!string.IsNullOrWhiteSpace(prefs.LegacyImportLastCustomerFolder))
            return prefs.LegacyImportLastCustomerFolder!;
        if (!string.IsNullOrWhiteSpace(prefs.LegacyImportRootPath))
            return prefs.LegacyImportRootPath!;
        return DefaultImportRoot;
    }
}
