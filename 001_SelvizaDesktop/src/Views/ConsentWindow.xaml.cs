/*
 * Gets the parent's agreement, then asks the main window's question service to download packs for
 * the given children, showing progress. The window closes with DialogResult true whether the
 * download succeeds, fails or is skipped. Cancel returns false only before acceptance starts, and
 * FirstSyncAttempted tells the caller that a download was started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Selviza.Desktop.Models;
using Selviza.Desktop.Services;

namespace Selviza.Desktop.Views;

public partial class ConsentWindow : Window
{
    /// <summary>
    /// Keeps only children with a positive Id; a null argument gives an empty list.
    /// </summary>
    private readonly List<ChildProfile> _children;
    /// <summary>
    /// Blocks repeat clicks and Cancel while the download runs. It is never cleared because the
    /// window always closes afterwards.
    /// </summary>
    private bool _busy;
    public bool FirstSyncAttempted { get; private set; }

    public ConsentWindow(IEnumerable<ChildProfile>? children = null)
    {
        InitializeComponent();
        _children = (children ?? Enumerable.Empty<ChildProfile>())
            .Where(x => x.Id > 0)
            .ToList();
    }

    private async void Accept_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        StatusText.Text = string.Empty;

        if (!AcceptCheckBox.IsChecked.GetValueOrDefault())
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
            // Runs in finally, so the window closes as accepted even if the sync throws;
            // acceptance does not depend on how the download ends.
            DialogResult = true;
            Close();
        }
    }

    private async Task RunFirstSyncAsync()
    {
        try
        {
            // Without a MainWindow there is no question service to call, so the download is left
            // to the lesson screen.
            if (Application.Current.MainWindow is not MainWindow main)
            {
                SyncText.Text = "Kurulum onayı alındı. Soru paketi ders ekranında hazırlanacak.";
                SyncProgress.Value = 100;
                return;
            }

            // When the constructor received no valid children, the session's loaded children are
            // used instead.
            var children = _children.Count > 0 ? _children : SessionState.Instance.LoadedChildren;
            var saved = await main.Questions.PrefetchAllChildrenAsync(children, (message, completed, total) =>
            {
                // Dispatcher.Invoke marshals each progress report onto the UI thread. Because it
                // is synchronous, the prefetch waits until each update has been applied.
                Dispatcher.Invoke(() =>
                {
                    SyncText.Text = message;
                    // Percentage clamped to 0–100, and total ≤ 0 gives 0 instead of dividing by
                    // zero. Example: completed 3 of total 8 gives 37.5.
                    SyncProgress.Value = total <= 0 ? 0 : Math.Max(0, Math.Min(100, (completed * 100d) / total));
                });
            });

            SyncProgress.Value = 100;
            SyncText.Text = saved > 0
                ? $"Hazır. Bu bilgisayara {saved} soru ve varsa görselleri kaydedildi."
                : "Kurulum onayı alındı. Soru paketi ders ekranında tekrar hazırlanacak.";
            // A short pause keeps the final message visible before the window closes.
            await Task.Delay(450);
        }
        catch
        {
            // Any failure is shown as a deferred download rather than an error, and the window
            // still closes as accepted.
            SyncProgress.Value = 100;
            SyncText.Text = "Kurulum onayı alındı. İnternet/API hazır değilse soru paketi ders ekranında tekrar indirilecek.";
            await Task.Delay(450);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while the download runs, so the dialog cannot end as declined midway.
        if (_busy) return;
        DialogResult = false;
        Close();
    }
}
