/*
 * Starts a bash script with a numbers file, an empty record file and two free ports. It then
 * connects to Chromium over CDP on the first port, retrying for up to three minutes, until a
 * WhatsApp Web page shows either the QR canvas or the chat pane. That page drives the scan, login
 * and logout helpers. Records reads back the record file as one JSON document per line.
 * DisposeAsync sends SIGTERM to the script process and waits for it to exit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Playwright;
using Xunit;

namespace WASenderPro.Tests;

/// <summary>
/// Runs stubs/WhatsAppWeb/start.sh (the WhatsApp Web stand-in and Chromium) for the engine tests,
/// and holds a CDP connection of its own that stands in for the user: scanning, logging out.
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public readonly string Dir = Directory.CreateTempSubdirectory("wasender").FullName;
    public readonly int CdpPort = FreePort();
    private Process? _start;
    private IPlaywright? _playwright;
    public IPage Page { get; private set; } = null!;

    private string RecordFile => Path.Combine(Dir, "record.jsonl");

    public async Task InitializeAsync()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "WASenderPro.slnx"))) root = Path.GetDirectoryName(root)!;
        var numbers = Path.Combine(Dir, "numbers.txt");
        // Two entries: one with spaces and a name after a comma, one bare digits with no name.
        File.WriteAllText(numbers, "+34 600 000 001,Ana\n34600000002\n");
        File.WriteAllText(RecordFile, "");
        _start = Process.Start("bash", [Path.Combine(root, "stubs/WhatsAppWeb/start.sh"), numbers, RecordFile, CdpPort.ToString(), FreePort().ToString()]);

        _playwright = await Playwright.CreateAsync();
        var deadline = DateTime.UtcNow.AddMinutes(3);
        while (true)
        {
            try
            {
                var browser = await _playwright.Chromium.ConnectOverCDPAsync($"http://127.0.0.1:{CdpPort}");
                var page = browser.Contexts[0].Pages.FirstOrDefault(p => p.Url.Contains("web.whatsapp.com"));
                // The canvas appears when logged out and the chat pane when logged in; either one
                // means the page has loaded.
                if (page is not null && await page.Locator("canvas, #pane-side").CountAsync() > 0) { Page = page; return; }
            }
            catch (PlaywrightException) when (DateTime.UtcNow < deadline) { }
            Assert.True(DateTime.UtcNow < deadline, "Chromium with the WhatsApp Web stand-in did not start");
            await Task.Delay(500);
        }
    }

    public async Task DisposeAsync()
    {
        _playwright?.Dispose();
        if (_start is null) return;
        // Waits for the kill command itself, then for the script process to exit.
        Process.Start("kill", ["-TERM", _start.Id.ToString()]).WaitForExit();
        await _start.WaitForExitAsync();
    }

    /// <summary>The phone's scan of the QR code.</summary>
    public async Task ScanAsync()
    {
        await Page.ClickAsync("canvas");
        await Page.WaitForSelectorAsync("#pane-side");
    }

    public async Task LogInAsync()
    {
        await Page.GotoAsync("https://web.whatsapp.com/");
        // Scans only when the QR canvas shows; a live session goes straight to the chat pane.
        if (await Page.Locator("canvas").CountAsync() > 0) await ScanAsync();
    }

    /// <summary>A browser without the session, as after logging out.</summary>
    public async Task LogOutAsync()
    {
        // Without cookies, the reload lands on the QR canvas again.
        await Page.Context.ClearCookiesAsync();
        await Page.GotoAsync("https://web.whatsapp.com/");
    }

    public List<JsonElement> Records() =>
        File.ReadAllLines(RecordFile).Select(l => JsonDocument.Parse(l).RootElement).ToList();

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port; disposing the listener on return releases
        // it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
