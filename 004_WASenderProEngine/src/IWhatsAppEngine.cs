using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using WASenderPro.Core;

namespace WASenderPro.Engine
{
    /// <summary>The whole automation surface the UI needs.</summary>
    public interface IWhatsAppEngine
    {
        /// <summary>Connects to WhatsApp Web.</summary>
        Task<ConnState> ConnectAsync(ConnectOpts opts, System.Action<string> log);

        /// <summary>Tries to restore a previously logged-in session.</summary>
        Task<bool> TryRestoreSessionAsync(System.Action<string> log);

        Task DisconnectAsync();

        /// <summary>
        /// Nullable and settable, so callers can set or clear it.
        /// </summary>
        int? CdpPort { get; set; }

        /// <summary>Fires whenever the connection state changes.</summary>
        event System.Action<ConnState>? StateChanged;

        /// <summary>
        /// Reads from a file path, while ImportTextAsync takes the text itself; both use the same
        /// ImportOpts.
        /// </summary>
        Task<ImportResult> ImportNumbersAsync(string sourcePath, ImportOpts opts, System.Action<string> log);

        /// <summary>Imports numbers from text.</summary>
        Task<ImportResult> ImportTextAsync(string text, ImportOpts opts, System.Action<string> log);

        /// <summary>
        /// Only this method and VerifyNumbersAsync take a CancellationToken. Imports, group
        /// creation and export cannot be cancelled through this interface.
        /// </summary>
        Task<SendResult> SendMessagesAsync(IReadOnlyList<Message> messages, SendOpts opts, CancellationToken ct, System.Action<string> log);

        /// <summary>Verifies numbers without sending messages.</summary>
        Task<IReadOnlyList<ContactVerifyResult>> VerifyNumbersAsync(IReadOnlyList<Contact> contacts, SendOpts opts, CancellationToken ct, System.Action<string> log);

        /// <summary>Creates a WhatsApp group.</summary>
        Task<GroupResult> CreateGroupAsync(string name, IReadOnlyList<string> members, System.Action<string> log);

        /// <summary>Exports a run's results to a file.</summary>
        Task<ExportResult> ExportResultsAsync(SendResult result, string outPath, System.Action<string> log);
    }
}
