namespace WASenderPro.License;

/// <summary>Optional online activation / revalidation client.</summary>
public interface IActivationClient
{
    /// <summary>Sends a check-in to revalidate the license against the server
    /// and bind this machine.</summary>
    Task<ActivationResponse?> CheckInAsync(string licenseId, string machineFingerprint);
}
