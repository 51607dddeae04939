using System.Windows;
using WASenderPro.Core;
using WASenderPro.Engine;
using WASenderPro.License;
using WASenderPro.Stubs;

namespace WASenderPro.UI;

/// <summary>The program's start: settings, history, licence and engine, shared by every view.</summary>
public partial class App : Application
{
    public static AppConfig Config { get; } = AppConfig.Load();
    public static AppState State { get; } = new();
    public static HistoryStore History { get; } = new();
    public static IWhatsAppEngine Engine { get; } =
        new PlaywrightEngine(new LicenseManager(new LicenseServerStandIn()), Config) { CdpPort = Config.CdpPort };

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }
}

/// <summary>What the views share while the program runs.</summary>
public sealed class AppState
{
    public List<Contact> Contacts { get; } = new();
}
