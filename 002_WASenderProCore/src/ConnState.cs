namespace WASenderPro.Core;

/// <summary>Lifecycle of the WhatsApp Web session.</summary>
public enum ConnState
{
    /// <summary>
    /// Disconnected is value 0, so an unset ConnState reads as disconnected.
    /// </summary>
    Disconnected,
    Launching,
    QrPending,
    Connected,
    LoggedIn,
}
