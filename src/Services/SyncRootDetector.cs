/*
 * Decides whether a path lies inside a OneDrive or SharePoint sync folder and returns a
 * SyncProviderInfo for the matching root, or null. Detect resolves the input to a full path and
 * hands it to DetectOneDriveStyleRoots. That method walks candidate roots gathered from the
 * OneDrive environment variables and from the current user's OneDrive Accounts registry keys, and
 * takes the first root that contains the path. ClassifyOneDriveRoot then labels that root by
 * matching it against each account's UserFolder. Path and registry exceptions are caught along the
 * way, so a failure ends in null, a skipped entry or a Business label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Valravan.Welvoria.Services;

/// <summary>Upptäcker OneDrive / SharePoint via registret (för SQLite-varning).</summary>
public sealed class SyncRootDetector : ISyncRootDetector
{
    public SyncProviderInfo? Detect(string absolutePath)
    {
        if (string.IsNullOrWhiteSpace(absolutePath))
            return null;

        string full;
        try
        {
            // GetFullPath throws on malformed paths or invalid characters, and such input is
            // reported as not synced instead of failing.
            full = Path.GetFullPath(absolutePath);
        }
        catch
        {
            return null;
        }

        try
        {
            // An exception raised while enumerating or classifying roots falls through to null.
            var od = DetectOneDriveStyleRoots(full);
            if (od != null)
                return od;
        }
        catch
        {
            // ignorera rotfel — kör vidare
        }

        return null;
    }

    /// <summary>
    /// Med registret inne finns konto-nycklar (Personal, Business1, …) där <c>UserFolder</c> är roten för
    /// <b>just det kontot</b> (t.ex. personligt OneDrive vs OneDrive för jobbet). Det ska mappas rakt av.
    /// Sökvägar under <c>…\SharePoint\</c> i den rooten kombineras med SharePoint-verifieringen.
    /// </summary>
    private static SyncProviderInfo? DetectOneDriveStyleRoots(string fullFilePath)
    {
        // Environment-variable roots come before registry roots and the first match wins, so when
        // roots are nested the earlier-listed one decides the label.
        foreach (var root in EnumerateOneDriveStyleRootPaths())
        {
            if (!IsPathUnderRoot(fullFilePath, root))
                continue;

            // The root is classified by reading the registry again, because the enumerated list
            // keeps only path strings and not the account key each one came from.
            var kind = ClassifyOneDriveRoot(root);
            var docLabel = kind switch
            {
                SyncProviderKind.OneDrivePersonal => "OneDrive (personlig)",
                SyncProviderKind.SharePoint => "SharePoint / OneDrive (företag)",
                SyncProviderKind.OneDriveBusiness => "OneDrive (företag)",
                _ => "OneDrive",
            };
            // "OneDriveRegistry" is recorded as the source even when the root came from an
            // environment variable.
            return new SyncProviderInfo(kind, docLabel, root, "OneDriveRegistry");
        }

        return null;
    }

    private static SyncProviderKind ClassifyOneDriveRoot(string rootNormalized)
    {
        try
        {
            using var accounts = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\OneDrive\Accounts");
            // A missing Accounts key, no matching account, or an error all fall back to
            // OneDriveBusiness.
            if (accounts == null)
                return SyncProviderKind.OneDriveBusiness;

            foreach (var keyName in accounts.GetSubKeyNames())
            {
                using var acct = accounts.OpenSubKey(keyName);
                var folder = acct?.GetValue("UserFolder") as string;
                if (string.IsNullOrEmpty(folder))
                    continue;
                // Only an account whose UserFolder normalizes to exactly this root decides the
                // kind, so roots found only through Tenants values or environment variables match
                // no account and get the fallback.
                if (!string.Equals(NormalizeRoot(folder), rootNormalized, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (keyName.Equals("Personal", StringComparison.OrdinalIgnoreCase))
                    return SyncProviderKind.OneDrivePersonal;

                if (keyName.StartsWith("Business", StringComparison.OrdinalIgnoreCase))
                {
                    // A Business account root with a \SharePoint\ segment is reported as
                    // SharePoint; otherwise it is OneDriveBusiness.
                    if (rootNormalized.Contains(@"\SharePoint\", StringComparison.OrdinalIgnoreCase))
                        return SyncProviderKind.SharePoint;
                    return SyncProviderKind.OneDriveBusiness;
                }
            }
        }
        catch
        {
            // följ nedan
        }

        return SyncProviderKind.OneDriveBusiness;
    }

    private static IReadOnlyList<string> EnumerateOneDriveStyleRootPaths()
    {
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string? p)
        {
            if (string.IsNullOrWhiteSpace(p))
                return;
            try
            {
                var n = NormalizeRoot(p);
                if (seen.Add(n))
                    list.Add(n);
            }
            catch
            {
                // ignorera ogiltig sökväg
            }
        }

        // Miljövariabler kan vara oexpanderade i Windows — %OneDrive% → “finns inte”/tom path.
        foreach (var name in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            string p;
            try
            {
                p = Environment.ExpandEnvironmentVariables($"%{name}%");
            }
            catch
            {
                continue;
            }

            // An undefined variable comes back unexpanded, for example "%OneDrive%", so a
            // remaining percent sign means the variable is not set.
            if (string.IsNullOrEmpty(p) || p.Contains('%'))
                continue;

            Add(p);
        }

        try
        {
            using var accounts = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\OneDrive\Accounts");
            // Returning the partial list keeps the environment-variable roots when the registry
            // key is absent.
            if (accounts == null)
                return list;

            foreach (var keyName in accounts.GetSubKeyNames())
            {
                using var acct = accounts.OpenSubKey(keyName);
                Add(acct?.GetValue("UserFolder") as string);

                using var tenants = acct?.OpenSubKey("Tenants");
                if (tenants == null)
                    continue;

                foreach (var tkn in tenants.GetSubKeyNames())
                {
                    using var tk = tenants.OpenSubKey(tkn);
                    if (tk == null)
                        continue;
                    foreach (var valueName in tk.GetValueNames())
                    {
                        // Tenant values are taken only when their name contains "Path" or "Mount",
                        // and their data must be a string to be added.
                        if (!valueName.Contains("Path", StringComparison.OrdinalIgnoreCase)
                            && !valueName.Contains("Mount", StringComparison.OrdinalIgnoreCase))
                            continue;
                        Add(tk.GetValue(valueName) as string);
                    }
                }
            }
        }
        catch
        {
            // ignorera registerfel
        }

        return list;
    }

    /// <summary>
    /// Trimming the trailing separator makes "C:\OneDrive\" and "C:\OneDrive" compare equal;
    /// GetFullPath can throw here, and Detect's try block catches it.
    /// </summary>
    internal static string NormalizeRoot(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    internal static bool IsPathUnderRoot(string absoluteFilePath, string absoluteRoot)
    {
        var f = NormalizeRoot(absoluteFilePath);
        var r = NormalizeRoot(absoluteRoot);
        if (f.Length < r.Length)
            return false;
        if (!f.StartsWith(r, StringComparison.OrdinalIgnoreCase))
            return false;
        if (f.Length == r.Length)
            return true;
        // After a prefix match the next character must be a separator. With root C:\OneDrive,
        // C:\OneDriveBackup\x.db fails because that character is 'B', while C:\OneDrive\x.db
        // passes.
        var c = f[r.Length];
        return c == '/' || c == '\\';
    }
}
