using Microsoft.Playwright;
using WASenderPro.Core;
using WASenderPro.License;

namespace WASenderPro.Engine;

/// <summary>
/// Automates the official WhatsApp Web panel via Playwright.
///
/// The Chat, New-chat, message box and attach button are lazy-mounted:
/// they are not in the DOM until views are navigated. So this engine uses,
/// for every element, the same pattern:
///
///   1. WaitDom        — poll a selector ANYWHERE in the document.
///   2. JsClick / JsSet— interact with the DOM node directly (no semantic-locator
///                       visibility precheck).
///
/// The engine attaches to an already running Chrome over its CDP port
/// (Playwright.Chromium.ConnectOverCDPAsync) and reuses the WhatsApp Web
/// tab open there.
///
/// Sends are throttled: SendOpts.DelaySeconds, clamped to at least 1 second.
/// </summary>
public sealed class PlaywrightEngine : IWhatsAppEngine, IDisposable
{
    private IPlaywright? _playwright;
    private IBrowser? _browser;
    private IBrowserContext? _context;
    private IPage? _page;

    private readonly LicenseManager? _license;
    private readonly AppConfig       _config;

    /// <summary>
    /// CDP port of the user's Chrome (set by the app before Connect, or
    /// taken from ConnectOpts.CdpPort).
    /// </summary>
    public int? CdpPort { get; set; }

    public PlaywrightEngine(LicenseManager? license = null, AppConfig? config = null)
    {
        _license = license;
        _config  = config ?? AppConfig.Load();
    }

    public event Action<ConnState>? StateChanged;

    // ----- connection ------------------------------------------------------

    /// <summary>
    /// Establish a WhatsApp Web session over the user's Chrome: EnsureSession
    /// (attach to the WhatsApp Web tab), then wait for an existing
    /// session or a QR scan.
    /// </summary>
    public async Task<ConnState> ConnectAsync(ConnectOpts opts, Action<string> log)
    {
        SetState(ConnState.Launching, opts, log);
        log(SR.Get("Log_AttachingBrowser"));

        // A port already set on the engine takes precedence over opts.CdpPort.
        if (CdpPort is not > 0)
        {
            if (opts.CdpPort > 0) CdpPort = opts.CdpPort;
            else throw new InvalidOperationException(SR.Get("Err_NoBrowserPort"));
        }

        if (await EnsureSessionAsync(log))
        {
            SetState(ConnState.LoggedIn, opts, log);
            log(SR.Get("Log_SessionRestored"));
            return ConnState.LoggedIn;
        }

        SetState(ConnState.QrPending, opts, log);
        log(SR.Get("Log_QrShown"));

        // This 3-minute QR wait comes after EnsureSessionAsync has already spent up to 45 s
        // polling for login.
        var deadline = DateTime.UtcNow.AddMinutes(3);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            // With no WhatsApp tab attached yet, look for one again: it may have been opened since.
            if (_page is null ? await EnsureSessionAsync(log) : await IsLoggedInAsync()) break;
        }

        // Re-checked after the loop because the deadline can expire right after a failed poll.
        if (!await IsLoggedInAsync())
            throw new TimeoutException(SR.Get("Err_LoginTimeout"));

        StateChanged?.Invoke(ConnState.LoggedIn);
        SetState(ConnState.LoggedIn, opts, log);
        log(SR.Get("Log_LoggedIn"));
        return ConnState.LoggedIn;
    }

    private async Task<bool> EnsureSessionAsync(Action<string> log)
    {
        // Already attached to a live WhatsApp page?
        if (_page is not null && await IsLoggedInAsync())
            return true;

        if (CdpPort is not > 0)
            throw new InvalidOperationException(SR.Get("Err_NoEmbeddedBrowser"));
        var port = CdpPort.Value;
        _playwright ??= await Playwright.CreateAsync();

        // Keep attaching until a WhatsApp Web tab shows up.
        var deadline = DateTime.UtcNow.AddSeconds(45);
        while (true)
        {
            // Every pass closes the previous CDP connection, reconnects and replaces the references.
            // Only the first context's pages are searched.
            if (_browser is not null) await _browser.CloseAsync();
            _browser  = await _playwright.Chromium.ConnectOverCDPAsync($"http://127.0.0.1:{port}");
            _context  = _browser.Contexts.FirstOrDefault();
            _page     = null;
            foreach (var candidate in _context?.Pages ?? Enumerable.Empty<IPage>())
            {
                try
                {
                    var href = (await candidate.EvaluateAsync<string>("location.href")) ?? "";
                    // Any tab whose URL contains the host matches; the first one found wins.
                    if (href.Contains("web.whatsapp.com")) { _page = candidate; break; }
                }
                catch { /* closed/navigating page — ignore and keep looking */ }
            }

            if (_page is not null) break;
            // The deadline is checked only after a full scan, so at least one scan always happens.
            if (DateTime.UtcNow > deadline)
            {
                log(SR.Get("Log_PanelNotLoaded"));
                return false;
            }
            await Task.Delay(TimeSpan.FromSeconds(3));
        }

        // Logged in?
        var loginDeadline = DateTime.UtcNow.AddSeconds(45);
        while (DateTime.UtcNow < loginDeadline)
        {
            if (await IsLoggedInAsync())
            {
                // StateChanged is raised here and on a login in ConnectAsync's QR wait; SetState
                // notifies opts.OnStateChange instead.
                StateChanged?.Invoke(ConnState.LoggedIn);
                return true;
            }
            await Task.Delay(TimeSpan.FromSeconds(2));
        }
        StateChanged?.Invoke(ConnState.QrPending);
        return false;
    }

    public async Task<bool> TryRestoreSessionAsync(Action<string> log)
    {
        // Any failure, including a missing port, is logged and reported as no session.
        try { return await EnsureSessionAsync(log); }
        catch (Exception ex)
        {
            log(SR.Get("Err_SessionCheckFailed", ex.Message));
            return false;
        }
    }

    // ----- import ----------------------------------------------------------

    public Task<ImportResult> ImportNumbersAsync(string sourcePath, ImportOpts opts, Action<string> log)
    {
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        log(SR.Get("Log_ImportingFrom", Path.GetFileName(sourcePath)));

        var result = ext switch
        {
            ".csv"            => DataIO.ImportFromCsv(sourcePath, opts),
            ".xlsx" or ".xlsm" => DataIO.ImportFromExcel(sourcePath, opts),
            _                 => DataIO.ImportFromText(File.ReadAllText(sourcePath), opts)
        };
        log(SR.Get("Log_ImportDone", result.CleanCount, result.Warnings.Count));
        return Task.FromResult(result);
    }

    public Task<ImportResult> ImportTextAsync(string text, ImportOpts opts, Action<string> log)
    {
        var result = DataIO.ImportFromText(text, opts);
        log(SR.Get("Log_ImportDone", result.CleanCount, result.Warnings.Count));
        return Task.FromResult(result);
    }

    // ----- send ------------------------------------------------------------

    public async Task<SendResult> SendMessagesAsync(
        IReadOnlyList<Core.Message> messages, SendOpts opts, CancellationToken ct, Action<string> log)
    {
        if (!await EnsureSessionAsync(log))
            throw new InvalidOperationException(SR.Get("Err_NotLoggedIn"));

        IReadOnlyList<Core.Message> toSend = messages;

        if (_license is not null)
        {
            var status = _license.Evaluate();
            // An expired licence fails the batch before anything is sent. Without a LicenseManager
            // no cap applies.
            if (status.Mode == LicenseMode.Expired)
                throw new InvalidOperationException(status.Message ?? "License expired.");
            // A trial does not refuse an oversized batch. Only the first TrialMaxSends messages
            // are kept, so the result has fewer outcomes than the input.
            if (status.Mode == LicenseMode.Trial && toSend.Count > _config.TrialMaxSends)
            {
                log(SR.Get("Log_TrialLimit", _config.TrialMaxSends));
                toSend = toSend.Take(_config.TrialMaxSends).ToList();
            }
        }

        var outcomes = new List<SendOutcome>();
        // A DelaySeconds of 0 or less becomes 1 s.
        var delay    = TimeSpan.FromSeconds(Math.Max(1, opts.DelaySeconds));

        foreach (var (message, index) in toSend.Select((m, i) => (m, i)))
        {
            ct.ThrowIfCancellationRequested();

            // Pause is honoured only at item boundaries, never during a send or the inter-item
            // delay.
            if (opts.Pause is not null)
            {
                if (opts.Pause.IsPaused) log(SR.Get("Log_Paused"));
                await opts.Pause.WaitIfPausedAsync(ct);
            }

            log(SR.Get("Log_SendItem", index + 1, toSend.Count, message.To.Number));
            var outcome = await SendOneAsync(message, opts, ct, log);
            outcomes.Add(outcome);

            // The delay only runs between items, never after the last. Example: 3 messages at 5 s
            // wait twice, 10 s in total.
            if (index < toSend.Count - 1)
                await Task.Delay(delay, ct);
        }

        var result = new SendResult(outcomes);
        log(SR.Get("Log_BatchFinished", result.SentCount, result.FailedCount, result.SkippedCount));
        return result;
    }

    private async Task<SendOutcome> SendOneAsync(
        Core.Message message, SendOpts opts, CancellationToken ct, Action<string> log)
    {
        // A path that is blank or names a missing file is sent as text only, with no error.
        bool hasAttachment = !string.IsNullOrWhiteSpace(message.AttachmentPath)
                             && File.Exists(message.AttachmentPath);

        string url = $"https://web.whatsapp.com/send?phone={message.To.Number.TrimStart('+')}";

        // At least one attempt runs even when MaxRetries is 0 or negative. The backoff test below
        // uses the raw MaxRetries, so in that case no backoff follows.
        for (int attempt = 1; attempt <= Math.Max(1, opts.MaxRetries); attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Closes any modal left over from the previous item before navigating, so the chat
                // can open.
                await DismissDialogIfOpenAsync();
                await _page!.GotoAsync(url, new PageGotoOptions
                {
                    WaitUntil = WaitUntilState.Load,
                    Timeout   = 45_000
                });

                // Fast invalid-number check: a dialog naming the number
                // means WhatsApp rejected it.
                if (await IsNotOnWhatsAppAsync(message.To.Number, ct))
                {
                    await DismissDialogIfOpenAsync();
                    return new SendOutcome(message, MessageStatus.Failed,
                        SR.Get("Err_NumberNotOnWhatsApp"), DateTime.Now);
                }

                // Wait for the chat header.
                bool chatOpened = await WaitDomAsync(Selectors.ChatHeaderTitle, 25_000, ct);
                if (!chatOpened)
                    throw new TimeoutException(SR.Get("Err_ChatNeverOpened"));

                // --- Attachment (attach button, then file input) -----------------
                if (hasAttachment)
                {
                    if (!await WaitDomAsync(Selectors.AttachButton, 25_000, ct))
                        throw new TimeoutException(SR.Get("Err_AttachButtonMissing"));
                    await JsClickAsync(Selectors.AttachButton);

                    // After the attach click, a file input appears in the DOM.
                    if (!await WaitDomAsync(Selectors.FileInput, 15_000, ct))
                        throw new TimeoutException(SR.Get("Err_FileInputMissing"));

                    await SetFileInputAsync(message.AttachmentPath!);
                    await Task.Delay(1500, ct);
                }

                // --- Type the body --------------------------------------------------
                if (!string.IsNullOrWhiteSpace(message.Body))
                {
                    if (!await WaitDomAsync(Selectors.MessageBox, 20_000, ct))
                        throw new TimeoutException(SR.Get("Err_ComposerMissing"));

                    await JsFocusAsync(Selectors.MessageBox);
                    await InsertTextViaCdpAsync(message.Body);
                    await Task.Delay(800, ct);
                }

                // --- Send -----------------------------------------------------------
                if (!await WaitDomAsync(Selectors.SendButton, 20_000, ct))
                    throw new TimeoutException(SR.Get("Err_SendButtonMissing"));

                await JsClickAsync(Selectors.SendButton);
                await Task.Delay(1500, ct);

                return new SendOutcome(message, MessageStatus.Sent, null, DateTime.Now);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                log(SR.Get("Log_AttemptFailed", attempt, opts.MaxRetries, ex.Message));
                if (attempt < opts.MaxRetries)
                {
                    // Backoff grows linearly with the attempt number. Example: RetryBackoffSeconds
                    // = 5 waits 5 s after the first failure and 10 s after the second.
                    var backoff = TimeSpan.FromSeconds(opts.RetryBackoffSeconds * attempt);
                    log(SR.Get("Log_Backoff", backoff.TotalSeconds.ToString("0")));
                    await Task.Delay(backoff, ct);
                }
            }
        }

        return new SendOutcome(message, MessageStatus.Failed, SR.Get("Err_RetriesExhausted"), DateTime.Now);
    }

    // ----- verify ----------------------------------------------------------

    /// <summary>
    /// Pre-send WhatsApp-presence check. For each number: open the raw chat
    /// URL; a dialog naming the number means not on WhatsApp, an opened chat
    /// header means on WhatsApp (its title is reported as the display name).
    /// </summary>
    public async Task<IReadOnlyList<ContactVerifyResult>> VerifyNumbersAsync(
        IReadOnlyList<Core.Contact> contacts, SendOpts opts, CancellationToken ct, Action<string> log)
    {
        if (!await EnsureSessionAsync(log))
            throw new InvalidOperationException(SR.Get("Err_NotLoggedIn"));

        var results = new List<ContactVerifyResult>();
        var delay   = TimeSpan.FromSeconds(Math.Max(1, opts.DelaySeconds));

        foreach (var (contact, index) in contacts.Select((c, i) => (c, i)))
        {
            ct.ThrowIfCancellationRequested();

            if (opts.Pause is not null)
            {
                if (opts.Pause.IsPaused) log(SR.Get("Log_Paused"));
                await opts.Pause.WaitIfPausedAsync(ct);
            }
            log(SR.Get("Log_CheckItem", index + 1, contacts.Count, contact.Number));
            var (status, displayName) = await ProbeNumberAsync(contact.Number, ct, log);
            results.Add(new ContactVerifyResult(contact, status, displayName));
            log(status == ContactVerifyStatus.OnWhatsApp
                ? (displayName is null ? SR.Get("Log_OnWaUnnamed", contact.Number) : SR.Get("Log_OnWaNamed", contact.Number, displayName))
                : SR.Get("Log_NotOnWa", contact.Number));

            if (index < contacts.Count - 1)
                await Task.Delay(delay, ct);
        }

        var onWa = results.Count(r => r.Status == ContactVerifyStatus.OnWhatsApp);
        log(SR.Get("Log_VerifyFinished", onWa, results.Count - onWa));
        return results;
    }

    private async Task<(ContactVerifyStatus status, string? displayName)> ProbeNumberAsync(
        string number, CancellationToken ct, Action<string> log)
    {
        // The probe has a fixed 3 attempts with waits of 5 s and then 10 s between them.
        const int Attempts = 3;
        string url = $"https://web.whatsapp.com/send?phone={number.TrimStart('+')}";

        for (int attempt = 1; attempt <= Attempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await DismissDialogIfOpenAsync();
                await _page!.GotoAsync(url, new PageGotoOptions
                {
                    WaitUntil = WaitUntilState.Load,
                    Timeout   = 45_000
                });

                // Definitive not-on-WhatsApp: a dialog naming the number.
                if (await IsNotOnWhatsAppAsync(number, ct))
                {
                    await DismissDialogIfOpenAsync();
                    return (ContactVerifyStatus.NotOnWhatsApp, null);
                }

                if (await WaitDomAsync(Selectors.ChatHeaderTitle, 25_000, ct))
                {
                    // The chat header title is reported as the display name,
                    // unless it is empty or just the number itself.
                    var title       = await JsReadAsync("el.getAttribute('title')", Selectors.ChatHeaderTitle);
                    // The title is compared with the number exactly as given. A formatted title
                    // such as one with spaces is not equal to it and is reported as the name.
                    var displayName = string.IsNullOrWhiteSpace(title) || title == number ? null : title.Trim();
                    return (ContactVerifyStatus.OnWhatsApp, displayName);
                }
                // Neither the dialog nor the header appeared, so this goes to the retry path.
                throw new TimeoutException(SR.Get("Err_NeitherHeaderNorDialog"));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                log(SR.Get("Log_AttemptFailed", attempt, Attempts, ex.Message));
                if (attempt < Attempts)
                    await Task.Delay(TimeSpan.FromSeconds(5 * attempt), ct);
            }
        }

        // Unknown is separate from NotOnWhatsApp and is returned only after all attempts failed.
        log(SR.Get("Log_CouldNotDetermine"));
        return (ContactVerifyStatus.Unknown, null);
    }

    // ----- group (best-effort) ---------------------------------------------

    public async Task<GroupResult> CreateGroupAsync(string name, IReadOnlyList<string> members, Action<string> log)
    {
        if (!await EnsureSessionAsync(log))
            throw new InvalidOperationException(SR.Get("Err_NotLoggedIn"));

        log(SR.Get("Log_GroupBestEffort"));

        try
        {
            // "New chat" is lazy-mounted; click via JS and wait for the sheet.
            if (!await WaitDomAsync(Selectors.NewChatButton, 10_000, default))
                throw new TimeoutException(SR.Get("Err_NewChatButtonMissing"));
            await JsClickAsync(Selectors.NewChatButton);

            if (!await WaitDomAsync(new[] { "div[title='New group']", "[data-testid='new-group']" }, 8_000, default))
                throw new TimeoutException(SR.Get("Err_NewGroupOptionMissing"));
            await JsClickAsync("div[title='New group']", "[data-testid='new-group']");

            // Group-name box lazy-mounts separately.
            if (!await WaitDomAsync(Selectors.GroupNameBox, 8_000, default))
                throw new TimeoutException(SR.Get("Err_GroupNameBoxMissing"));
            await JsFocusAsync(Selectors.GroupNameBox);
            await InsertTextViaCdpAsync(name);

            // Add members one at a time: search each number and select the contact it finds.
            int added = 0;
            foreach (var member in members)
            {
                if (!await WaitDomAsync(Selectors.MemberSearchBox, 5_000, default))
                    break;   // panel may not accept further members — bail gracefully.
                await JsFocusAsync(Selectors.MemberSearchBox);
                await InsertTextViaCdpAsync(member);
                await Task.Delay(500);
                if (await WaitDomAsync(Selectors.MemberResult, 5_000, default) && await JsClickAsync(Selectors.MemberResult))
                    added++;
            }

            if (!await WaitDomAsync(new[] { "div[title='Create group']", "text=Create group" }, 6_000, default))
                throw new TimeoutException(SR.Get("Err_GroupConfirmMissing"));
            // Only the first selector is clicked here.
            await JsClickAsync("div[title='Create group']");

            await Task.Delay(3000);
            log(SR.Get("Log_GroupCreated", name, added));
            return new GroupResult(true, name, added, members.Count - added, null);
        }
        catch (Exception ex)
        {
            log(SR.Get("Log_GroupFailed", ex.Message));
            return new GroupResult(false, name, 0, 0, ex.Message);
        }
    }

    // ----- export ----------------------------------------------------------

    public Task<ExportResult> ExportResultsAsync(SendResult result, string outPath, Action<string> log)
    {
        var export = DataIO.ExportResults(result, outPath);
        log(export.Success ? SR.Get("Log_Exported", export.RowsWritten, export.OutputPath) : SR.Get("Log_ExportFailed", export.Error ?? ""));
        return Task.FromResult(export);
    }

    // ----- disconnect ------------------------------------------------------

    public async Task DisconnectAsync()
    {
        // The attached Chrome is the user's browser and may host other
        // tabs — only the references are dropped, the browser stays open.
        _browser = null;
        _context = null;
        _page    = null;
        await Task.CompletedTask;
    }

    public void Dispose()
    {
        _playwright?.Dispose();
    }

    // ===================================================================
    // Shared DOM helpers
    // ===================================================================
    //
    // Everything below reaches into the WhatsApp Web page and pokes its DOM
    // directly: selector strings are interpolated into small JavaScript
    // functions run in page context (page.EvaluateAsync).
    //
    // Direct DOM clicks are used instead of Playwright's locator clicks,
    // which apply visibility/stability preconditions first.

    private static string JsQuote(string s) => s.Replace("\\", "\\\\").Replace("'", "\\'");

    private async Task<bool> AnyExistsAsync(params string[] selectors)
    {
        string list = string.Join(",", selectors.Select(s => $"'{JsQuote(s)}'"));
        string js = $"() => [{list}].some(sel => !!document.querySelector(sel))";
        // Any evaluation error, such as mid-navigation, reads as absent, so WaitDomAsync keeps
        // polling.
        try { return await _page!.EvaluateAsync<bool>(js); } catch { return false; }
    }

    /// <summary>
    /// Polls every 500 ms. A timeout of 0 or less returns false without checking once.
    /// </summary>
    private async Task<bool> WaitDomAsync(string[] selectors, int timeoutMs, CancellationToken ct = default)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            if (await AnyExistsAsync(selectors)) return true;
            await Task.Delay(500, ct);
        }
        return false;
    }

    private async Task<bool> JsClickAsync(params string[] selectors)
    {
        string list = string.Join(",", selectors.Select(s => $"'{JsQuote(s)}'"));
        // Clicks the first selector that matches, in the order given, and ignores the rest.
        string js = $"() => {{ for (const sel of [{list}]) {{ const el = document.querySelector(sel); if (el) {{ el.click(); return true; }} }} return false; }}";
        try { return await _page!.EvaluateAsync<bool>(js); } catch { return false; }
    }

    private async Task<string?> JsReadAsync(string jsExpression, params string[] selectors)
    {
        string list = string.Join(",", selectors.Select(s => $"'{JsQuote(s)}'"));
        // jsExpression is evaluated with el bound to the first matching element.
        string js = $"() => {{ for (const sel of [{list}]) {{ const el = document.querySelector(sel); if (el) {{ return {jsExpression}; }} }} return null; }}";
        try { return await _page!.EvaluateAsync<string?>(js); } catch { return null; }
    }

    private async Task<bool> IsLoggedInAsync()
        => await AnyExistsAsync(Selectors.LoggedIn);

    /// <summary>Text of the modal dialog on screen, or null if none.</summary>
    private async Task<string?> DialogTextAsync()
    {
        // Either modal selector matches, and the first one in document order is read.
        const string js = "() => { const dlg = document.querySelector(\"div[data-animate-modal-body='true'],div[role='dialog']\"); return dlg && dlg.innerText ? dlg.innerText : null; }";
        try { return await _page!.EvaluateAsync<string?>(js); } catch { return null; }
    }

    private async Task<bool> IsNotOnWhatsAppAsync(string number, CancellationToken ct)
    {
        // The dialog may render the number with spaces, dots or dashes;
        // these are stripped and the last 9 digits are matched.
        string digits = number.TrimStart('+');
        // Only the last 9 digits are matched, so country-code formatting in the dialog doesn't
        // matter. Example: "+441234567890" becomes "441234567890" (12 digits) and the tail is
        // "234567890"; a number of 9 digits or fewer is matched whole.
        string tail   = digits.Length <= 9 ? digits : digits[^9..];

        // This poll always runs the full 8 s when no dialog appears, so every valid number waits
        // about 8 s before the chat header is even checked.
        var deadline = DateTime.UtcNow.AddMilliseconds(8000);
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            var text = await DialogTextAsync();
            if (!string.IsNullOrEmpty(text) &&
                text.Replace(" ", "").Replace("\u202F", "").Replace(".", "").Replace("-", "").Contains(tail))
                return true;
            await Task.Delay(500, ct);
        }
        return false;
    }

    private async Task DismissDialogIfOpenAsync()
    {
        // Clicks the first button inside the dialog. The 600 ms pause happens only when a button
        // was clicked.
        const string js = "() => { const dlg = document.querySelector(\"div[data-animate-modal-body='true'],div[role='dialog']\"); if (!dlg) return false; const btn = dlg.querySelector('button'); if (btn) { btn.click(); return true; } return false; }";
        try
        {
            if (await _page!.EvaluateAsync<bool>(js))
                await Task.Delay(600);
        }
        catch { /* no dialog / page navigating — fine */ }
    }

    private async Task<bool> JsFocusAsync(string[] selectors)
    {
        string list = string.Join(",", selectors.Select(s => $"'{JsQuote(s)}'"));
        string js = $"() => {{ for (const sel of [{list}]) {{ const el = document.querySelector(sel); if (el) {{ el.focus(); return true; }} }} return false; }}";
        try { return await _page!.EvaluateAsync<bool>(js); } catch { return false; }
    }

    /// <summary>
    /// Types text into the focused element through the browser's input
    /// pipeline (CDP Input.insertText).
    /// </summary>
    private async Task InsertTextViaCdpAsync(string text)
    {
        // A new CDP session is opened per call and always detached in finally, even when the
        // insert fails.
        var cdp = await _page!.Context.NewCDPSessionAsync(_page);
        try
        {
            await cdp.SendAsync("Input.insertText", new Dictionary<string, object?> { ["text"] = text });
        }
        finally
        {
            await cdp.DetachAsync();
        }
    }

    private async Task SetFileInputAsync(string path)
    {
        var cdp = await _page!.Context.NewCDPSessionAsync(_page);
        try
        {
            // Node ids come from this session's DOM.getDocument, so they are valid only within
            // this session.
            var docResult = await cdp.SendAsync("DOM.getDocument");
            long rootNodeId = docResult!.Value.GetProperty("root").GetProperty("nodeId").GetInt64();

            // Every file input in the document is targeted. If two are present, both receive the
            // file.
            var queryResult = await cdp.SendAsync("DOM.querySelectorAll", new Dictionary<string, object?>
            {
                ["nodeId"]   = rootNodeId,
                ["selector"] = "input[type='file']"
            });
            var nodeIds = queryResult!.Value.GetProperty("nodeIds");
            long[] inputNodeIds = nodeIds.EnumerateArray().Select(n => n.GetInt64()).ToArray();
            // Thrown as a timeout so it takes the same retry path as the other missing-element
            // waits.
            if (inputNodeIds.Length == 0)
                throw new TimeoutException(SR.Get("Err_NoFileInput"));

            foreach (long nodeId in inputNodeIds)
                await cdp.SendAsync("DOM.setFileInputFiles", new Dictionary<string, object?>
                {
                    ["files"]  = new[] { path },
                    ["nodeId"] = nodeId
                });
        }
        finally
        {
            await cdp.DetachAsync();
        }
    }

    private void SetState(ConnState state, ConnectOpts opts, Action<string> log)
    {
        log(SR.Get("Log_State", SR.ConnStateText(state)));
        opts.OnStateChange?.Invoke(state);
    }
}
