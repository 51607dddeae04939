namespace WASenderPro.Core;

/// <summary>
/// Unknown is 0, the default, so unchecked contacts still send.
/// </summary>
public enum ContactVerifyStatus
{
    Unknown,       // not checked yet
    OnWhatsApp,    // known-registered
    NotOnWhatsApp, // known-unregistered
}
