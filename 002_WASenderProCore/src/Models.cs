/*
 * Immutable records passed between import, verification, sending and export. They hold a
 * normalized contact with an optional name and verification status, a verification result, a
 * message with an optional attachment, and the outcome of each send.
 */
namespace WASenderPro.Core;

// ======================== CONTACTO ========================

/// <summary>Contacto normalizado.</summary>
public sealed record Contact(
    string Number,
    string? Name = null,
    ContactVerifyStatus Verify = ContactVerifyStatus.Unknown
)
{
    /// <summary>
    /// Maps the verification status to localized text. Unknown, and any value not listed, shows as
    /// not checked.
    /// </summary>
    public string StatusText => Verify switch
    {
        ContactVerifyStatus.OnWhatsApp    => SR.Get("Status_OnWhatsApp"),
        ContactVerifyStatus.NotOnWhatsApp => SR.Get("Status_NotOnWhatsApp"),
        _                                 => SR.Get("Status_NotChecked"),
    };
}

public sealed record ContactVerifyResult(
    Contact Contact,
    ContactVerifyStatus Status,
    string? WhatsAppName = null
);

// ======================== MENSAJE Y RESULTADO ========================

/// <summary>Un mensaje listo para enviar.</summary>
public sealed record Message(
    Contact To,
    string Body,
    string? AttachmentPath = null
);

public sealed record SendOutcome(
    Message Message,
    MessageStatus Status,
    string? Error = null,
    DateTime? Timestamp = null
);
