// Stand-in for the licence server, which can't be had here: it answers every check-in with a
// refusal (Ok = false), so no licence is ever revalidated through it.
using WASenderPro.License;

namespace WASenderPro.Stubs;

public sealed class LicenseServerStandIn : IActivationClient
{
    public Task<ActivationResponse?> CheckInAsync(string licenseId, string machineFingerprint)
        => Task.FromResult<ActivationResponse?>(new ActivationResponse(false));
}
