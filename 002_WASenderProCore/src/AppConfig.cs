/*
 * Holds user settings saved as indented JSON in the config file under the data folder. Load falls
 * back to defaults when the file is missing, fails to parse or deserializes to null, and Save
 * creates the data folder before writing. It also keeps a daily send counter keyed by the local
 * date.
 */
using System.Text.Json;

namespace WASenderPro.Core;

public sealed class AppConfig
{
    public int  DefaultDelaySeconds  { get; set; } = 5;
    public int  MaxRetries           { get; set; } = 3;
    public int  RetryBackoffSeconds  { get; set; } = 10;
    public string DefaultCountryCode { get; set; } = "";
    public string Language           { get; set; } = "en";

    /// <summary>Remote-debugging port of the user's Chrome, which the engine attaches to.</summary>
    public int CdpPort { get; set; } = 9222;

    // Límites de cuenta TRIAL
    public int TrialMaxNumbers { get; set; } = 20;
    public int TrialMaxSends   { get; set; } = 5;

    // Límite diario sugerido
    public int SuggestedDailyCap { get; set; } = 250;

    // Contador diario de mensajes enviados
    public int  SendsToday { get; set; } = 0;
    public string SendsDate { get; set; } = "";

    public void CountSends(int count)
    {
        var today = System.DateTime.Now.ToString("yyyy-MM-dd");
        // The counter resets when the stored date is not today's local date. So a SendsToday of
        // 240 from the previous day becomes 0 before the new count is added.
        if (SendsDate != today) { SendsDate = today; SendsToday = 0; }
        SendsToday += count;
    }

    public static AppConfig Load()
    {
        try
        {
            var f = AppPaths.ConfigFile;
            if (System.IO.File.Exists(f))
                return JsonSerializer.Deserialize<AppConfig>(System.IO.File.ReadAllText(f)) ?? new AppConfig();
        }
        catch { /* corrupt config → reemplazar con defaults */ }
        return new AppConfig();
    }

    public void Save()
    {
        AppPaths.EnsureDataFolder();
        System.IO.File.WriteAllText(AppPaths.ConfigFile, JsonSerializer.Serialize(this, JsonOpts));
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
}
