using System;
using System.IO;
using System.Text.Json;

namespace Valravan.Welvoria.UI.Diagnostics;

/// <summary>Temporär NDJSON-logg till repo-root när lösningsfilen hittas.</summary>
internal static class DebugAgentLog
{
    /// <summary>
    /// The path is resolved once, at type initialization. A solution file created later is not
    /// picked up.
    /// </summary>
    private static readonly string? LogPath = ResolveLogPath();

    private static string? ResolveLogPath()
    {
        try
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the base directory. Logging is on only if Valravan.sln lies in some
            // ancestor; otherwise Write does nothing.
            while (dir != null)
            {
                if (File.Exists(Path.Combine(dir.FullName, "Valravan.sln")))
                    return Path.Combine(dir.FullName, "debug-f52d95.log");
                dir = dir.Parent;
            }
        }
        catch
        {
            // best-effort
        }

        return null;
    }

    public static void Write<T>(string hypothesisId, string location, string message, T? data = default)
    {
        if (LogPath is null)
            return;
        try
        {
            var line = JsonSerializer.Serialize(new
            {
                sessionId = "f52d95",
                hypothesisId,
                location,
                message,
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                data
            });
            // Each call appends one JSON object on its own line. Failures are swallowed, so
            // logging never throws into the caller.
            File.AppendAllText(LogPath, line + "\n");
        }
        catch
        {
            // best-effort
        }
    }
}
