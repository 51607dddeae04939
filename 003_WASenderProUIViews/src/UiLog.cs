using System.Windows;

namespace WASenderPro.UI;

/// <summary>Appends a line to the main window's log; callable from any thread.</summary>
public static class UiLog
{
    public static void Log(string line)
        => Application.Current?.Dispatcher.BeginInvoke(() => (Application.Current.MainWindow as MainWindow)?.AppendLog(line));
}
