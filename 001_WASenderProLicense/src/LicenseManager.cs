/*
 * Loads the saved activation state once, at construction, and turns it into a LicenseStatus.
 * Activate checks a key's signature and expiry, then records the key, its id, this machine's
 * fingerprint and the check-in time, and saves them. Evaluate checks the stored key again on each
 * call, then applies expiry, machine binding and an offline grace window counted from the last
 * successful check-in. Both start a check-in without awaiting it; if a client was supplied and the
 * server answers Ok, the check-in time is refreshed and saved, which extends the grace window.
 */
using System.Text.Json;
using WASenderPro.Core;

namespace WASenderPro.License;

/// <summary>Persists the activated license key and exposes trial/licensed status.</summary>
public sealed class LicenseManager
{
    public const int GraceDays = 30;

    /// <summary>
    /// Activate, Evaluate and the background check-in all share this one in-memory copy, and each
    /// change is written to disk at once through Save.
    /// </summary>
    private readonly ActivationState _state;
    private readonly IActivationClient? _activationClient;

    public LicenseManager(IActivationClient? activationClient = null)
    {
        _activationClient = activationClient;
        _state = ActivationState.Load();
    }

    public ActivationState State => _state;

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>Try to activate with a raw license-key string.</summary>
    public LicenseStatus Activate(string key)
    {
        // Verify returns null for a blank, malformed or wrongly signed key, so all of these report
        // Trial rather than Expired.
        var payload = LicenseCrypto.Verify(key);
        if (payload is null)
            return new LicenseStatus(LicenseMode.Trial, "Invalid license key.");

        // Both sides are midnight dates, so a key is still accepted on its expiry day itself.
        if (payload.Expiry < DateTime.UtcNow.Date)
            return new LicenseStatus(LicenseMode.Expired, "This license key has expired.");

        // Store
        _state.LicenseKey        = key.Trim();
        _state.LicenseId         = payload.LicenseId;
        // Evaluate later compares the current machine against this stored fingerprint.
        _state.MachineFingerprint= MachineFingerprint.Get();
        _state.LastCheckInUtc    = DateTime.UtcNow;
        _state.Save();

        // Best-effort first check-in (succeeds if the license server is reachable)
        _ = TryCheckInAsync();

        return new LicenseStatus(LicenseMode.Licensed,
            Message: "License activated.", KeyExpiry: payload.Expiry,
            GraceDaysRemaining: GraceDays, LicenseId: payload.LicenseId);
    }

    /// <summary>Evaluate current license state (called on startup and periodically).</summary>
    public LicenseStatus Evaluate()
    {
        var payload = LicenseCrypto.Verify(_state.LicenseKey);
        if (payload is null)
            return new LicenseStatus(LicenseMode.Trial, "Trial mode — enter a license key to unlock.");

        if (payload.Expiry < DateTime.UtcNow.Date)
            return new LicenseStatus(LicenseMode.Expired, "License expired. Renew to continue.");

        // Machine binding check
        if (_state.MachineFingerprint is not null && _state.MachineFingerprint != MachineFingerprint.Get())
            return new LicenseStatus(LicenseMode.Trial, "License is bound to another machine.");

        // Grace period computation
        DateTime lastCheck = _state.LastCheckInUtc ?? DateTime.UtcNow;
        // The grace window is measured from the last check-in; with none recorded it counts from
        // now and yields 30. If the last check-in was 10.5 days ago, 19.5 rounds up to 20. At 30.2
        // days, -0.2 rounds up to 0, so the license still counts as Licensed. Only at 31 days or
        // more does the result reach -1, which fails the check below.
        int graceRemain = (int)Math.Ceiling((lastCheck.AddDays(GraceDays) - DateTime.UtcNow).TotalDays);

        if (graceRemain < 0)
            return new LicenseStatus(LicenseMode.Expired,
                "Offline grace period ended — reconnect to re-validate the license.");

        // Optionally try a background check-in (non-blocking)
        _ = TryCheckInAsync();

        return new LicenseStatus(LicenseMode.Licensed,
            KeyExpiry: payload.Expiry,
            GraceDaysRemaining: graceRemain,
            LicenseId: payload.LicenseId);
    }

    /// <summary>
    /// Each read runs a full Evaluate, which also starts a background check-in.
    /// </summary>
    public bool IsTrial => Evaluate().Mode == LicenseMode.Trial;

    // ── Internals ─────────────────────────────────────────────────────────────

    private async Task TryCheckInAsync()
    {
        // With no client or no stored license id there is nothing to check in, so the grace window
        // only runs down.
        if (_activationClient is null || _state.LicenseId is null) return;
        try
        {
            var resp = await _activationClient.CheckInAsync(_state.LicenseId,
                                    MachineFingerprint.Get());
            // A null or non-Ok response leaves LastCheckInUtc unchanged, so the countdown
            // continues.
            if (resp is not null && resp.Ok)
            {
                _state.LastCheckInUtc = DateTime.UtcNow;
                _state.Save();
            }
        }
        catch { /* silent — offline is fine until grace expires */ }
    }
}
