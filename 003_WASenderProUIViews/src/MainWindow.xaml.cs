/*
 * Main window; AppendLog, which UiLog reaches on the UI thread, adds a line and scrolls to it.
 */
using System.Windows;

namespace WASenderPro.UI;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    public void AppendLog(string line)
    {
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    }
}
