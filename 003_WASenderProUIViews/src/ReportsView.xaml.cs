/*
 * Shows up to the 50 most recent campaign batches in a grid with summary totals. One Refresh
 * method rebuilds everything, and it runs on load, on language change, on the refresh button and
 * after the history is cleared.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WASenderPro.UI.Views
{
    // Vue 'Rapports' : l'historique des campagnes passées —
    // date, total, envoyés, échecs, ignorés, opt-out.
    public partial class ReportsView : UserControl, ILocalizable
    {
        public ReportsView()
        {
            InitializeComponent();
            // Loaded can fire again whenever the view re-enters the visual tree, so the history is
            // re-read each time.
            Loaded += (_, _) => Refresh();
        }

        public void ApplyLanguage() => Refresh();

        private void Refresh()
        {
            var batches = App.History.Recent(50);
            // Dates use a fixed 24-hour pattern such as year-month-day hour:minute, and ToList
            // hands the grid a finished list.
            BatchesGrid.ItemsSource = batches.Select(b => new BatchRow(
                b.FinishedAt.ToString("yyyy-MM-dd HH:mm"), b.Total, b.Sent, b.Failed, b.Skipped, b.OptedOut)).ToList();
            EmptyText.Visibility = batches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Bandeau de synthèse : somme sur tout l'historique affiché.
            TotalSentText.Text = batches.Sum(b => b.Sent).ToString();
            TotalFailedText.Text = batches.Sum(b => b.Failed).ToString();
            // Counts only the rows fetched, so this never exceeds 50 even if the history holds
            // more.
            TotalBatchesText.Text = batches.Count.ToString();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e) => Refresh();

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Any answer but Yes leaves the history untouched.
            if (MessageBox.Show(Loc.T("Rpt_ClearConfirm"), Loc.T("Rpt_ClearTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            App.History.Clear();
            // Re-reading after the clear shows the empty message and zero totals.
            Refresh();
            UiLog.Log(Loc.T("Rpt_Cleared"));
        }
    }

    // Ligne affichée dans la grille — miroir de WASenderPro.Core.BatchRecord avec la date pré-formatée.
    public sealed record BatchRow(string FinishedAtText, int Total, int Sent, int Failed, int Skipped, int OptedOut);
}
