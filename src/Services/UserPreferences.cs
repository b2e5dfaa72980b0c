using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valravan.Welvoria.Services;

/// <summary>
/// Per-maskin användarpreferens — sparas i %LOCALAPPDATA%\Valravan\user_prefs.json
/// och påverkar inte projektfilen.
/// </summary>
public sealed class UserPreferences
{
    private static UserPreferences? _instance;
    private static readonly object Lock = new();

    private static readonly string ValravanAppDataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valravan");
    /// <summary>
    /// Settings are per Windows user profile via LocalApplicationData.
    /// </summary>
    private static readonly string PrefsPath = Path.Combine(ValravanAppDataDir, "user_prefs.json");

    /// <summary>
    /// These two have no JsonPropertyName, so the JSON key is the C# name; renaming them drops
    /// saved values.
    /// </summary>
    public bool SuppressFormulaBarRedirectDialog { get; set; }
    public bool SuppressFormulaRefPanel { get; set; }

    /// <summary>
    /// Visa inte bekräftelsedialogen när basåret för vagnen ändras.
    /// </summary>
    [JsonPropertyName("suppress_vagn_base_year_change_dialog")]
    public bool SuppressVagnBaseYearChangeDialog { get; set; }

    /// <summary>
    /// Målsökning: visa inte bekräftelsedialogen innan målsökningen avbryts.
    /// </summary>
    [JsonPropertyName("skip_goal_seek_cancel_confirm")]
    public bool SuppressGoalSeekCancelConfirmDialog { get; set; }

    /// <summary>
    /// Väntetid i ms innan kalkylerings-overlayen visas (Ribbon Calculate / F9 / Formula Bar).
    /// null = standardfördröjning. 0 = visa direkt.
    /// </summary>
    [JsonPropertyName("delay_calculation_progress_overlay_ms")]
    public int? DelayCalculationProgressOverlayMs { get; set; }

    /// <summary>
    /// Namn i checkout-footern / «Välj app»-titeln. Null/tomt ⇒ härledd från
    /// <c>USERNAME</c> ("Förnamn Efternamn" från "fornamn.efternamn" osv.).
    /// </summary>
    [JsonPropertyName("checkout_display_name")]
    public string? CheckoutDisplayName { get; set; }

    /// <summary>
    /// Sökväg till kund­mappen som pekas ut senast via <b>Importera kalkyl</b>-dialogen
    /// så att nästa gång dialogen öppnas startar man direkt där — slipper blanda gamla
    /// och nya kunder i listan. Null/relativ ⇒ använd default-roten.
    /// </summary>
    [JsonPropertyName("legacy_import_root_path")]
    public string? LegacyImportRootPath { get; set; }

    /// <summary>
    /// Sökväg till den senast faktiskt importerade kund­mappen. Med denna vet vi att
    /// dialogen ska öppna <em>föräldern</em> (vilket är vad användaren typiskt vill
    /// byta till) istället för att sitta kvar i kund­mappen.
    /// </summary>
    [JsonPropertyName("legacy_import_last_customer_folder")]
    public string? LegacyImportLastCustomerFolder { get; set; }

    /// <summary>
    /// Namnet som visas i <c>audit_log.performed_by</c> och i checkout-footern. Har
    /// användaren satt eget namn används det — annars härleds det från <c>USERNAME</c>.
    /// </summary>
    [JsonIgnore]
    public string EffectiveCheckoutDisplayName
    {
        get
        {
            // Whitespace-only counts as unset; a set name is returned trimmed.
            if (!string.IsNullOrWhiteSpace(CheckoutDisplayName))
                return CheckoutDisplayName.Trim();
            return DisplayNameDefaultProvider.Compute();
        }
    }

    public static UserPreferences Instance
    {
        get
        {
            // The lock-free fast path is only taken after the instance exists; Load runs once,
            // under the lock.
            if (_instance != null) return _instance;
            lock (Lock)
            {
                _instance ??= Load();
            }
            return _instance;
        }
    }

    public void Save()
    {
        // Shares the Instance lock so concurrent saves don't interleave writes. Any failure (full
        // disk, access denied) is silently dropped and the preference is lost at exit.
        lock (Lock)
        {
            try
            {
                Directory.CreateDirectory(ValravanAppDataDir);
                // Serializes every public non-ignored property, so adding one adds a key; the
                // computed EffectiveCheckoutDisplayName is excluded by JsonIgnore.
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(PrefsPath, json);
            }
            catch
            {
                // ignore
            }
        }
    }

    private static UserPreferences Load()
    {
        try
        {
            if (!File.Exists(PrefsPath))
                return new UserPreferences();
            var json = File.ReadAllText(PrefsPath);
            // A file containing JSON "null" deserializes to null; fall back to defaults.
            return JsonSerializer.Deserialize<UserPreferences>(json) ?? new UserPreferences();
        }
        catch
        {
            // A corrupt or unreadable file gives defaults, and the next Save overwrites it.
            return new UserPreferences();
        }
    }
}
