/*
 * Holds the program's fixed English texts: log lines, error messages, export headers, status
 * labels and import warnings. Get looks a key up in Table and runs string.Format only when
 * arguments are passed, so a text fetched without arguments comes back as written, braces and all.
 * For example, Get("Log_BatchFinished", 3, 1, 0) gives "Batch finished: 3 sent, 1 failed, 0
 * skipped.", while an unknown key such as "Foo" comes back as "Foo". Passing fewer arguments than
 * a text has placeholders makes string.Format throw a FormatException. There is no per-language
 * table here, so every caller gets English.
 */
namespace WASenderPro.Core;

/// <summary>The program's English text table, looked up by key and formatted with the args.</summary>
public static class SR
{
    /// <summary>An unknown key comes back as the key itself.</summary>
    public static string Get(string key, params object[] args)
        => Table.TryGetValue(key, out var text) ? (args.Length == 0 ? text : string.Format(text, args)) : key;

    /// <summary>
    /// A state not listed falls back to its enum name through ToString, so a new state shows as its
    /// identifier instead of failing; these labels do not go through Table or Get.
    /// </summary>
    public static string ConnStateText(ConnState state) => state switch
    {
        ConnState.Disconnected => "Disconnected",
        ConnState.Launching    => "Attaching to Chrome",
        ConnState.QrPending    => "Waiting for the QR code scan",
        ConnState.Connected    => "Connected",
        ConnState.LoggedIn     => "Logged in",
        _                      => state.ToString(),
    };

    /// <summary>
    /// Keys are compared case-sensitively by the default comparer, so a key must match exactly or
    /// Get returns the key itself. Texts with {0}, {1}… need at least that many arguments:
    /// Log_AttemptFailed needs three, as in Get("Log_AttemptFailed", 2, 3, "timeout") giving
    /// "Attempt 2/3 failed: timeout". PhoneNormalizer's warnings come from Warn_NotANumber and
    /// Warn_BadLength, each passed the raw value.
    /// </summary>
    private static readonly Dictionary<string, string> Table = new()
    {
        ["Err_AttachButtonMissing"]    = "The attach button did not appear.",
        ["Err_ChatNeverOpened"]        = "The chat did not open.",
        ["Err_ComposerMissing"]        = "The message box did not appear.",
        ["Err_FileInputMissing"]       = "The file input did not appear after the attach click.",
        ["Err_GroupConfirmMissing"]    = "The Create group button did not appear.",
        ["Err_GroupNameBoxMissing"]    = "The group name box did not appear.",
        ["Err_LoginTimeout"]           = "The QR code was not scanned within 3 minutes.",
        ["Err_NeitherHeaderNorDialog"] = "Neither the chat nor the not-on-WhatsApp dialog appeared.",
        ["Err_NewChatButtonMissing"]   = "The New chat button did not appear.",
        ["Err_NewGroupOptionMissing"]  = "The New group option did not appear.",
        ["Err_NoBrowserPort"]          = "No Chrome remote-debugging port is set.",
        ["Err_NoEmbeddedBrowser"]      = "No Chrome to attach to: set its remote-debugging port.",
        ["Err_NoFileInput"]            = "No file input found on the page.",
        ["Err_NotLoggedIn"]            = "WhatsApp Web is not logged in.",
        ["Err_NumberNotOnWhatsApp"]    = "The number is not on WhatsApp.",
        ["Err_RetriesExhausted"]       = "Every attempt failed.",
        ["Err_SendButtonMissing"]      = "The send button did not appear.",
        ["Err_SessionCheckFailed"]     = "Session check failed: {0}",
        ["Export_Error"]               = "Error",
        ["Export_MsgStatus"]           = "Message status",
        ["Export_Number"]              = "Number",
        ["Export_SheetContacts"]       = "Contacts",
        ["Export_SheetName"]           = "Results",
        ["Export_Timestamp"]           = "Time",
        ["Export_WaName"]              = "WhatsApp name",
        ["Export_WaStatus"]            = "WhatsApp status",
        ["Group_Created"]              = "Group \"{0}\" created with {1} members.",
        ["Group_Creating"]             = "Creating group \"{0}\" with {1} members…",
        ["Group_Failed"]               = "The group could not be created: {0}",
        ["Group_NameFirst"]            = "Enter a group name first.",
        ["Group_NoMembers"]            = "Paste at least one valid number, or load a contact list.",
        ["Log_AttachingBrowser"]       = "Attaching to Chrome over its debugging port…",
        ["Log_AttemptFailed"]          = "Attempt {0}/{1} failed: {2}",
        ["Log_Backoff"]                = "Retrying in {0} s…",
        ["Log_BatchFinished"]          = "Batch finished: {0} sent, {1} failed, {2} skipped.",
        ["Log_CheckItem"]              = "Checking {0}/{1}: {2}",
        ["Log_CouldNotDetermine"]      = "Could not tell whether the number is on WhatsApp.",
        ["Log_Exported"]               = "Exported {0} rows to {1}.",
        ["Log_ExportFailed"]           = "Export failed: {0}",
        ["Log_GroupBestEffort"]        = "Creating the group (best effort: WhatsApp Web may change its layout).",
        ["Log_GroupCreated"]           = "Group \"{0}\" created with {1} members.",
        ["Log_GroupFailed"]            = "Group creation failed: {0}",
        ["Log_ImportDone"]             = "Import done: {0} numbers, {1} warnings.",
        ["Log_ImportingFrom"]          = "Importing from {0}…",
        ["Log_LoggedIn"]               = "Logged in.",
        ["Log_NotOnWa"]                = "{0} is not on WhatsApp.",
        ["Log_OnWaNamed"]              = "{0} is on WhatsApp as {1}.",
        ["Log_OnWaUnnamed"]            = "{0} is on WhatsApp.",
        ["Log_PanelNotLoaded"]         = "No WhatsApp Web tab was found in Chrome.",
        ["Log_Paused"]                 = "Paused: waiting to resume…",
        ["Log_QrShown"]                = "Scan the QR code with your phone.",
        ["Log_SendItem"]               = "Sending {0}/{1} to {2}",
        ["Log_SessionRestored"]        = "Session restored.",
        ["Log_State"]                  = "State: {0}",
        ["Log_TrialLimit"]             = "Trial mode: only the first {0} messages are sent.",
        ["Log_VerifyFinished"]         = "Check finished: {0} on WhatsApp, {1} not or unknown.",
        ["Rpt_ClearConfirm"]           = "Delete the whole campaign history?",
        ["Rpt_ClearTitle"]             = "Clear history",
        ["Rpt_Cleared"]                = "Campaign history cleared.",
        ["Status_NotChecked"]          = "Not checked",
        ["Status_NotOnWhatsApp"]       = "Not on WhatsApp",
        ["Status_OnWhatsApp"]          = "On WhatsApp",
        ["Warn_BadLength"]             = "\"{0}\" is not 8 to 15 digits long.",
        ["Warn_NotANumber"]            = "\"{0}\" is not a phone number.",
    };
}
