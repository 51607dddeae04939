/*
 * Defines the license data types. ActivationState is the mutable record that is saved as indented
 * JSON in the license file and read back at startup. LicenseStatus is the computed result handed
 * to callers. ActivationResponse is what a check-in returns, and LicenseManager reads only its Ok
 * flag.
 */
namespace WASenderPro.License;

/// <summary>Persisted activation state (stored in the license file in the data folder).</summary>
public sealed class ActivationState
{
    public string? LicenseKey          { get; set; }
    public string? LicenseId           { get; set; }
    public string? MachineFingerprint  { get; set; }
    public DateTime? LastCheckInUtc    { get; set; }
    public int      SendsUsed          { get; set; }

    /// <summary>
    /// A missing file, a read error, invalid JSON or a JSON null all give a fresh, empty state,
    /// which Evaluate treats as Trial.
    /// </summary>
    public static ActivationState Load()
    {
        try
        {
            string path = WASenderPro.Core.AppPaths.LicenseFile;
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                return System.Text.Json.JsonSerializer
                    .Deserialize<ActivationState>(json) ?? new ActivationState();
            }
        }
        catch { }
        return new ActivationState();
    }

    /// <summary>
    /// The data folder is created first so the write has a place to land; any write error passes up
    /// to the caller.
    /// </summary>
    public void Save()
    {
        WASenderPro.Core.AppPaths.EnsureDataFolder();
        File.WriteAllText(
            WASenderPro.Core.AppPaths.LicenseFile,
            System.Text.Json.JsonSerializer.Serialize(this, JsonOpts));
    }

    /// <summary>
    /// One shared options instance is created once and used for every Save.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts =
        new() { WriteIndented = true };
}

/// <summary>Computed license state (not persisted).</summary>
public sealed record LicenseStatus(
    LicenseMode  Mode,
    string?      Message         = null,
    DateTime?    KeyExpiry       = null,
    int          GraceDaysRemaining = 0,
    string?      LicenseId       = null);

public enum LicenseMode { Trial, Licensed, Expired }

/// <summary>Activation server response (used by <see cref="IActivationClient"/>).</summary>
public sealed record ActivationResponse(
    bool  Ok,
    int?  RemainingMachines = null,
    int?  GraceDays         = null);
