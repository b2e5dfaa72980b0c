/*
 * Supplies the customer name and version the application shows, and whether the build counts as
 * customer-branded. The public constructor reads distribution.json from the application base
 * directory and falls back to the default customer name when the file is missing, unreadable or
 * has no name. It takes the version from the informational version or else the assembly version.
 * Instance lazily builds one shared object; the internal constructor takes values directly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valravan.Welvoria.Services;

public sealed class DistributionIdentityService : IDistributionIdentityService
{
    public const string DefaultCustomerDisplayName = "Tordetec AB";

    public const string ConfigFileName = "distribution.json";

    private const string FallbackVersionString = "0.0.0";

    private static readonly object Lock = new();
    private static IDistributionIdentityService? _instance;

    /// <summary>
    /// Fixed true, so objects from the public constructor always report IsDistributionBuild and
    /// therefore IsCustomerBranded, whatever the config says.
    /// </summary>
    private const bool CompiledAsDistribution = true;

    public string CustomerDisplayName { get; }

    public string VersionString { get; }

    public bool IsDistributionBuild { get; }

    public bool HasDistributionConfig { get; }

    public bool IsCustomerBranded => IsDistributionBuild || HasDistributionConfig;

    public DistributionIdentityService()
    {
        // HasConfig is true only when the file exists and yields a non-blank, already trimmed
        // customerDisplayName.
        var (customerDisplayName, hasConfig) = ReadConfig(AppContext.BaseDirectory);
        CustomerDisplayName = NormalizeCustomerDisplayName(customerDisplayName);
        VersionString = ResolveVersionString();
        IsDistributionBuild = CompiledAsDistribution;
        HasDistributionConfig = hasConfig;
    }

    internal DistributionIdentityService(
        string? customerDisplayName,
        string? versionString,
        bool isDistributionBuild,
        bool hasDistributionConfig = false)
    {
        CustomerDisplayName = NormalizeCustomerDisplayName(customerDisplayName);
        VersionString = string.IsNullOrWhiteSpace(versionString)
            ? FallbackVersionString
            : versionString.Trim();
        IsDistributionBuild = isDistributionBuild;
        HasDistributionConfig = hasDistributionConfig;
    }

    public static IDistributionIdentityService Instance
    {
        get
        {
            // Double-checked locking: the unlocked read skips the lock once set, and ??= inside
            // the lock stops two first callers from each building an instance.
            if (_instance is not null)
                return _instance;
            lock (Lock)
            {
                _instance ??= new DistributionIdentityService();
            }
            return _instance;
        }
    }

    internal static string NormalizeCustomerDisplayName(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? DefaultCustomerDisplayName
            : value.Trim();

    internal static string? ParseCustomerDisplayName(string? json)
    {
        // Blank input, malformed JSON, a JSON null and a missing or blank name all return null, so
        // callers cannot tell them apart.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            var doc = JsonSerializer.Deserialize<DistributionConfig>(json);
            var name = doc?.CustomerDisplayName;
            return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static (string CustomerDisplayName, bool HasConfig) ReadConfig(string baseDirectory)
    {
        try
        {
            var path = Path.Combine(baseDirectory, ConfigFileName);
            if (!File.Exists(path))
                return (DefaultCustomerDisplayName, false);
            var content = File.ReadAllText(path);
            var name = ParseCustomerDisplayName(content);
            return name is null
                ? (DefaultCustomerDisplayName, false)
                : (name, true);
        }
        catch
        {
            // Any failure while reading, such as an unreadable file, is treated like a missing
            // file.
            return (DefaultCustomerDisplayName, false);
        }
    }

    internal static string StripBuildMetadata(string? informationalVersion)
    {
        if (string.IsNullOrWhiteSpace(informationalVersion))
            return FallbackVersionString;
        var text = informationalVersion.Trim();
        // Drops build metadata from the first plus on: "1.4.2+abc123" gives "1.4.2".
        var plus = text.IndexOf('+');
        return plus < 0 ? text : text[..plus];
    }

    private static string ResolveVersionString()
    {
        var asm = typeof(DistributionIdentityService).Assembly;
        var informational = asm
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return StripBuildMetadata(informational);
        var version = asm.GetName().Version;
        return version is null
            ? FallbackVersionString
            : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Property matching is case-sensitive by default, so only the exact key customerDisplayName is
    /// read.
    /// </summary>
    private sealed class DistributionConfig
    {
        [JsonPropertyName("customerDisplayName")]
        public string? CustomerDisplayName { get; set; }
    }
}
