using System;
using System.Security.Principal;

namespace Valravan.Welvoria.Services
{
    /// <summary>
    /// Beräknar default för <c>UserPreferences.DisplayName</c> utifrån Windows-inloggningen.
    ///
    /// Regler:
    /// - DOMÄN\namn → namn
    /// - konto@domän → konto
    /// - saknas identitet används <c>Environment.UserName</c>, annars "Användare".
    /// </summary>
    public static class DisplayNameDefaultProvider
    {
        /// <summary>
        /// Läser aktuell Windows-identitet och bygger ett visningsnamn.
        /// </summary>
        public static string Compute()
        {
            string? raw = null;
            try
            {
                // GetCurrent can throw. On failure raw stays null and the environment name is
                // used.
                raw = WindowsIdentity.GetCurrent().Name;
            }
            catch
            {
                // ignore, fall back to Environment.UserName
            }

            return ComputeFrom(raw, Environment.UserName);
        }

        /// <summary>Ren funktion, testbar utan Windows-identitet.</summary>
        public static string ComputeFrom(string? windowsIdentityName, string? environmentUserName)
        {
            var raw = (windowsIdentityName ?? string.Empty).Trim();
            if (raw.Length > 0)
            {
                var backslashAt = raw.LastIndexOf('\\');
                // The domain is stripped only if something follows the backslash. A trailing
                // backslash leaves the text as it is.
                if (backslashAt >= 0 && backslashAt < raw.Length - 1)
                {
                    raw = raw[(backslashAt + 1)..];
                }

                // Backslash handling runs first, so "DOM\konto@x" gives "konto". A leading '@' (at
                // == 0) is kept.
                var at = raw.IndexOf('@');
                if (at > 0)
                {
                    raw = raw[..at];
                }

                // If stripping leaves only whitespace, e.g. "DOM\ @x", the environment name is
                // used instead.
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    return raw;
                }
            }

            var env = (environmentUserName ?? string.Empty).Trim();
            // The final fallback when both sources are null or blank.
            return env.Length > 0 ? env : "Användare";
        }
    }
}
