/*
 * Sorts contacts into three lists in one pass, keeping input order. Each contact lands in exactly
 * one list. An opted-out number is checked first, then known non-WhatsApp numbers when
 * verifiedOnly is set, and the rest go to send.
 */
namespace WASenderPro.Core;

/// <summary>
/// Pure-logic contact partitioner. Splits a contact list into send-ready,
/// not-on-WhatsApp, and opted-out buckets.
/// </summary>
public static class ContactFilter
{
    public sealed record FilterOutcome(
        List<Contact> ToSend,
        List<Contact> SkippedNotOnWhatsApp,
        List<Contact> SkippedOptedOut);

    public static FilterOutcome Apply(
        IEnumerable<Contact> contacts,
        bool                 verifiedOnly,
        OptOutStore?         optOut)
    {
        var send    = new List<Contact>();
        var skipNot = new List<Contact>();
        var skipOpt = new List<Contact>();

        // A null store gives an empty set, so nothing counts as opted out; number matching ignores
        // case.
        var optOutSet = optOut?.All().ToHashSet(StringComparer.OrdinalIgnoreCase)
                        ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var c in contacts)
        {
            // Opt-out wins over everything — compliance.
            if (optOutSet.Contains(c.Number)) { skipOpt.Add(c); continue; }

            // Unknown status still goes to send; only NotOnWhatsApp is dropped, and only when
            // verifiedOnly is true.
            if (verifiedOnly && c.Verify == ContactVerifyStatus.NotOnWhatsApp)
            {
                skipNot.Add(c);
                continue;
            }
            send.Add(c);
        }

        return new FilterOutcome(send, skipNot, skipOpt);
    }
}
