using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Selviza.Desktop.Models;
using Selviza.Desktop.Services;

namespace Selviza.Desktop.Views
{
    public partial class ConsentWindow : Window
    {
        private readonly List<ChildProfile> _children;
        private bool _busy;
        public bool FirstSyncAttempted { get; private set; }

        public ConsentWindow(IEnumerable<ChildProfile>? children = null)
        {
            InitializeComponent();
            _children = (children ?? Enumerable.Empty<ChildProfile>()).Where(x => x.Id > 0).ToList();
        }

        private async void Accept_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a second click while the first sync is still awaiting.
            if (_busy) return;
            StatusText.Text = string.Empty;

            if (AcceptCheckBox.IsChecked != true)
            {
                StatusText.Text = "Devam etmek için onay kutusunu işaretleyin.";
                return;
            }

            _busy = true;
            AcceptButton.IsEnabled = false;
            AcceptButton.Content = "Hazırlanıyor...";
            AcceptCheckBox.IsEnabled = false;
            SyncPanel.Visibility = Visibility.Visible;
            SyncProgress.Value = 0;
            SyncText.Text = "İlk soru paketi, görseller ve offline kullanım dosyaları hazırlanıyor...";

            try
            {
                FirstSyncAttempted = true;
                await RunFirstSyncAsync();
            }
            finally
            {
                // Runs even if the sync throws, so accepting always closes with DialogResult true;
                // callers check FirstSyncAttempted to see whether a download was tried.
                DialogResult = true;
                Close();
            }
        }

        private async Task RunFirstSyncAsync()
        {
            try
            {
                var main = Application.Current.MainWindow as MainWindow;
                if (main == null)
                {
                    SyncText.Text = "Kurulum onayı alındı. Soru paketi ders ekranında hazırlanacak.";
                    SyncProgress.Value = 100;
                    return;
                }

                // Falls back to the session's loaded children when none with a positive Id were
                // passed in.
                var kids = _children.Count > 0 ? _children : SessionState.Instance.LoadedChildren;
                var cached = await main.Questions.PrefetchAllChildrenAsync(kids, (message, done, total) =>
                {
                    // The progress callback may come from a worker thread, so UI updates are
                    // marshalled to the dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        SyncText.Text = message;
                        // Progress is clamped to 0–100 and stays 0 when total is zero or negative;
                        // for example, done 3 of total 8 gives 37.5.
                        SyncProgress.Value = total <= 0 ? 0 : Math.Max(0, Math.Min(100, done * 100.0 / total));
                    });
                });

                SyncProgress.Value = 100;
                SyncText.Text = cached > 0
                    ? $"Hazır. Bu bilgisayara {cached} soru ve varsa görselleri kaydedildi."
                    : "Kurulum onayı alındı. Soru paketi ders ekranında tekrar hazırlanacak.";
                // The short pause keeps the final message visible before the dialog closes.
                await Task.Delay(450);
            }
            catch
            {
                SyncProgress.Value = 100;
                SyncText.Text = "Kurulum onayı alındı. İnternet/API hazır değilse soru paketi ders ekranında tekrar indirilecek.";
                await Task.Delay(450);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel is ignored once a sync has started, so the dialog cannot be dismissed
            // mid-download.
            if (_busy) return;
            DialogResult = false;
            Close();
        }
    }
}
