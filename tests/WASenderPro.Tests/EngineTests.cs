using ClosedXML.Excel;
using WASenderPro.Core;
using WASenderPro.Engine;
using WASenderPro.License;
using Xunit;

namespace WASenderPro.Tests;

public class EngineTests : IClassFixture<StandInFixture>
{
    private readonly StandInFixture _standIn;
    private readonly List<string> _log = new();
    /// <summary>
    /// One second each for delay and backoff and a single retry keep runs short; the pause test's
    /// 3-second wait is measured against these.
    /// </summary>
    private static readonly SendOpts Fast = new(DelaySeconds: 1, MaxRetries: 1, RetryBackoffSeconds: 1);

    public EngineTests(StandInFixture standIn) => _standIn = standIn;

    /// <summary>
    /// Each engine gets a fresh LicenseManager and, unless given one, a default AppConfig, pointed
    /// at the fixture's port; engines built without CdpPort test the missing-port paths.
    /// </summary>
    private PlaywrightEngine NewEngine(AppConfig? config = null) =>
        new(new LicenseManager(), config ?? new AppConfig()) { CdpPort = _standIn.CdpPort };

    private static Message To(string number, string body = "hi", string? attachment = null) =>
        new(new Contact(number), body, attachment);

    [Fact]
    public async Task Connect_WaitsForTheScanWhenLoggedOut_AndIsLoggedInAtOnceAfter()
    {
        using var engine = NewEngine();
        await _standIn.LogOutAsync();
        var states = new List<ConnState>();
        var opts = new ConnectOpts("", OnStateChange: s =>
        {
            states.Add(s);
            // The scan is fired without awaiting so the callback returns at once and ConnectAsync
            // can go on waiting for the login it causes.
            if (s == ConnState.QrPending) _ = _standIn.ScanAsync();
        });
        Assert.Equal(ConnState.LoggedIn, await engine.ConnectAsync(opts, _log.Add));
        Assert.Equal(new[] { ConnState.Launching, ConnState.QrPending, ConnState.LoggedIn }, states);

        using var again = NewEngine();
        states.Clear();
        Assert.Equal(ConnState.LoggedIn, await again.ConnectAsync(opts, _log.Add));
        // The second engine finds the session left by the scan, so no QrPending state is expected.
        Assert.Equal(new[] { ConnState.Launching, ConnState.LoggedIn }, states);

        // No WhatsApp tab when Connect starts; the user opens it during the QR wait.
        await _standIn.LogOutAsync();
        await _standIn.Page.GotoAsync("about:blank");
        using var noTab = NewEngine();
        var openTab = new ConnectOpts("", OnStateChange: s => { if (s == ConnState.QrPending) _ = _standIn.LogInAsync(); });
        Assert.Equal(ConnState.LoggedIn, await noTab.ConnectAsync(openTab, _log.Add));

        using var noPort = new PlaywrightEngine(new LicenseManager(), new AppConfig());
        // Without CdpPort, ConnectAsync is expected to throw, whereas TryRestoreSessionAsync in
        // the next test reports false.
        await Assert.ThrowsAsync<InvalidOperationException>(() => noPort.ConnectAsync(new ConnectOpts(""), _log.Add));
    }

    [Fact]
    public async Task RestoreSession_TrueWhenLoggedIn_FalseWithoutPort()
    {
        await _standIn.LogInAsync();
        using var engine = NewEngine();
        Assert.True(await engine.TryRestoreSessionAsync(_log.Add));
        using var noPort = new PlaywrightEngine(new LicenseManager(), new AppConfig());
        Assert.False(await noPort.TryRestoreSessionAsync(_log.Add));
    }

    [Fact]
    public async Task Import_FromFileAndFromText()
    {
        using var engine = NewEngine();
        var csv = Path.Combine(_standIn.Dir, "numbers.csv");
        // Neither line has a +, so each number takes the 34 prefix; the names Ana and Luis are
        // expected as the two not-a-number warnings.
        File.WriteAllText(csv, "Ana;600000001\nLuis;600000002\n");
        var fromFile = await engine.ImportNumbersAsync(csv, new ImportOpts("+34"), _log.Add);
        Assert.Equal(new[] { "+34600000001", "+34600000002" }, fromFile.CleanNumbers.Select(c => c.Number));
        Assert.Equal(2, fromFile.Warnings.Count);
        // Both lines normalize to 34600000001, so one is clean and one a duplicate.
        var fromText = await engine.ImportTextAsync("+34600000001\n+34 600 000 001", new ImportOpts(), _log.Add);
        Assert.Equal((1, 1), (fromText.CleanCount, fromText.DuplicateCount));
    }

    [Fact]
    public async Task Send_TextAndAttachment_AndFailsANumberNotOnWhatsApp()
    {
        await _standIn.LogInAsync();
        using var engine = NewEngine();
        var attachment = Path.Combine(_standIn.Dir, "photo.png");
        File.WriteAllBytes(attachment, [1, 2, 3]);
        var before = _standIn.Records().Count;

        // 600000009 is expected to fail with the not-on-WhatsApp text, and only the first message
        // to reach the record file, carrying the attachment's file name.
        var result = await engine.SendMessagesAsync(
            [To("+34600000001", "Hola Ana", attachment), To("+34600000009")], Fast, default, _log.Add);

        Assert.Equal(new[] { MessageStatus.Sent, MessageStatus.Failed }, result.Outcomes.Select(o => o.Status));
        Assert.Equal("The number is not on WhatsApp.", result.Outcomes[1].Error);
        var sent = Assert.Single(_standIn.Records().Skip(before));
        Assert.Equal("+34600000001", sent.GetProperty("number").GetString());
        Assert.Equal("Hola Ana", sent.GetProperty("text").GetString());
        Assert.Equal("photo.png", sent.GetProperty("attachments")[0].GetString());
    }

    [Fact]
    public async Task Send_InTrial_KeepsOnlyTheFirstTrialMaxSends()
    {
        await _standIn.LogInAsync();
        using var engine = NewEngine(new AppConfig { TrialMaxSends = 2 });
        var result = await engine.SendMessagesAsync(
            [To("+34600000007"), To("+34600000008"), To("+34600000009")], Fast, default, _log.Add);
        // With TrialMaxSends 2 the third message gets no outcome at all, not a skipped one.
        Assert.Equal(new[] { "+34600000007", "+34600000008" }, result.Outcomes.Select(o => o.Message.To.Number));
    }

    [Fact]
    public async Task Send_WaitsWhilePaused_UntilCancelled()
    {
        await _standIn.LogInAsync();
        using var engine = NewEngine();
        var gate = new PauseGate();
        gate.Pause();
        using var cts = new CancellationTokenSource();
        var before = _standIn.Records().Count;
        var send = engine.SendMessagesAsync([To("+34600000001")], Fast with { Pause = gate }, cts.Token, _log.Add);
        // Three seconds exceed the one-second delay and backoff, so a send still running then is
        // taken as held by the gate.
        await Task.Delay(3000);
        Assert.False(send.IsCompleted);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => send);
        // Cancellation is expected to surface as OperationCanceledException with nothing recorded,
        // so no message went out while paused.
        Assert.Equal(before, _standIn.Records().Count);
    }

    [Fact]
    public async Task Verify_TellsNamedUnnamedAndNotOnWhatsApp()
    {
        await _standIn.LogInAsync();
        using var engine = NewEngine();
        var results = await engine.VerifyNumbersAsync(
            [new Contact("+34600000001"), new Contact("+34600000002"), new Contact("+34600000009")], Fast, default, _log.Add);
        Assert.Equal(
            new[] { (ContactVerifyStatus.OnWhatsApp, "Ana"), (ContactVerifyStatus.OnWhatsApp, null), (ContactVerifyStatus.NotOnWhatsApp, (string?)null) },
            results.Select(r => (r.Status, r.WhatsAppName)));
    }

    [Fact]
    public async Task CreateGroup_WithNameAndMembers()
    {
        await _standIn.LogInAsync();
        using var engine = NewEngine();
        var before = _standIn.Records().Count;
        var result = await engine.CreateGroupAsync("Team", ["+34600000001", "+34600000002"], _log.Add);
        Assert.True(result.Success, result.Error);
        var group = Assert.Single(_standIn.Records().Skip(before));
        Assert.Equal("Team", group.GetProperty("name").GetString());
        Assert.Equal(new[] { "+34600000001", "+34600000002" }, group.GetProperty("members").EnumerateArray().Select(m => m.GetString()));
    }

    [Fact]
    public async Task ExportResults_WritesTheRunsRows()
    {
        using var engine = NewEngine();
        var path = Path.Combine(_standIn.Dir, "run.xlsx");
        var run = new SendResult([new SendOutcome(To("+34600000001"), MessageStatus.Sent, null, DateTime.Now)]);
        Assert.Equal(1, (await engine.ExportResultsAsync(run, path, _log.Add)).RowsWritten);
        using var wb = new XLWorkbook(path);
        // No template is given, so row 1 holds headers and the one outcome's status lands in row
        // 2, column 4.
        Assert.Equal("Sent", wb.Worksheets.First().Cell(2, 4).GetString());
    }

    [Fact]
    public async Task Disconnect_LeavesTheBrowserAndItsTab()
    {
        await _standIn.LogInAsync();
        using var engine = NewEngine();
        Assert.True(await engine.TryRestoreSessionAsync(_log.Add));
        await engine.DisconnectAsync();
        // After DisconnectAsync the tab is expected to stay on the WhatsApp page, and the same
        // engine can restore the session again.
        Assert.Contains("web.whatsapp.com", await _standIn.Page.EvaluateAsync<string>("location.href"));
        Assert.True(await engine.TryRestoreSessionAsync(_log.Add));
    }
}
