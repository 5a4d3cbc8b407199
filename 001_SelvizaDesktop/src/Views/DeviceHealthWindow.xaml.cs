/*
 * Builds a read-only checklist of device state each time the window loads. It draws on the shared
 * session config, the local state service and the cache folders, and shows each item as a card
 * marked ok or warning. The update button hands the check to the owner main window and only
 * restamps the footer; the rows are not rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selviza.Desktop.Services;

namespace Selviza.Desktop.Views;

public partial class DeviceHealthWindow : Window
{
    public DeviceHealthWindow()
    {
        InitializeComponent();
        // Rows are built on Loaded, so every time the window opens it reads the current state.
        Loaded += (_, _) => Render();
    }

    private void Render()
    {
        // Clearing first keeps a repeat Render from adding duplicate cards.
        HealthPanel.Children.Clear();
        var cfg = SessionState.Instance.Config;
        // Prefers the current child, otherwise the first loaded one. If both are null, the
        // per-child rows are skipped.
        var child = SessionState.Instance.CurrentChild ?? SessionState.Instance.LoadedChildren.FirstOrDefault();

        // Ok picks the success or warning styling in BuildRow; it does not change the text shown.
        var rows = new List<(string Title, string Value, bool Ok)>();
        rows.Add(("Veli eşleşmesi", cfg.ParentUserId > 0 ? "Hazır" : "Veli girişi gerekli", cfg.ParentUserId > 0));
        rows.Add(("Cihaz kimliği", string.IsNullOrWhiteSpace(cfg.DeviceId) ? "Yok" : cfg.DeviceId, !string.IsNullOrWhiteSpace(cfg.DeviceId)));
        rows.Add(("Aktif çocuk", child == null ? "Seçilmedi" : child.Name, child != null));
        rows.Add(("Paket / lisans", cfg.SubscriptionActive ? "Aktif" : "Pasif", cfg.SubscriptionActive));
        rows.Add(("Sözleşme", cfg.IsConsentValid() ? "Onaylı" : "Onay bekliyor", cfg.IsConsentValid()));
        // Ok is inverted here, so an active sleep period shows as a warning. The time range is
        // fixed text and is not read from the service.
        rows.Add(("Uyku saati", LocalStateService.IsSleepTimeNow() ? "Aktif: 00:00 - 08:00" : "Kapalı", !LocalStateService.IsSleepTimeNow()));
        // Pending offline records show as a warning until they are sent.
        rows.Add(("Offline bekleyen kayıt", LocalStateService.HasPendingEvents() ? "Var, internet gelince gönderilecek" : "Yok", !LocalStateService.HasPendingEvents()));
        if (child != null)
        {
            var daily = LocalStateService.GetDailyStats(child.Id);
            // Per-child figures are informational and always marked ok.
            rows.Add(("Bugünkü soru", $"{daily.TotalSolved} çözüm • {daily.Correct} doğru • {daily.Wrong} yanlış", true));
            rows.Add(("Yerel süre bakiyesi", LocalStateService.FormatSeconds(LocalStateService.GetBalance(child.Id)), true));
            // Only whether a session exists is shown, not its details.
            rows.Add(("Aktif yerel süre oturumu", LocalStateService.GetActiveTimeSession(child.Id) == null ? "Yok" : "Var", true));
        }
        // Only checks that the folder exists, not what is inside it.
        rows.Add(("Soru cache klasörü", Directory.Exists(CacheService.CacheRootFolder) ? "Hazır" : "Henüz oluşmadı", Directory.Exists(CacheService.CacheRootFolder)));
        rows.Add(("Görsel cache klasörü", Directory.Exists(CacheService.ImageRootFolder) ? "Hazır" : "Henüz oluşmadı", Directory.Exists(CacheService.ImageRootFolder)));
        rows.Add(("Uygulama sürümü", cfg.AppVersion, true));

        foreach (var row in rows)
            HealthPanel.Children.Add(BuildRow(row.Title, row.Value, row.Ok));

        FooterText.Text = "Son kontrol: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
    }

    /// <summary>
    /// Builds a two-column card: a fixed 230-pixel title column and a star-sized value column that
    /// wraps. Brushes are bound by resource key through SetResourceReference, so replacing a
    /// palette resource restyles existing cards.
    /// </summary>
    private static UIElement BuildRow(string title, string value, bool ok)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 0, 0, 10),
            BorderThickness = new Thickness(1)
        };
        border.SetResourceReference(Border.BackgroundProperty, ok ? "SuccessSoftBrush" : "WarningCardBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrushLight");

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The ✓ or ! prefix shows the state without relying on color.
        var left = new TextBlock { Text = (ok ? "✓  " : "!  ") + title, FontSize = 16, FontWeight = FontWeights.ExtraBold };
        left.SetResourceReference(TextBlock.ForegroundProperty, ok ? "SuccessTextBrush" : "AccentTextBrush");
        grid.Children.Add(left);

        var right = new TextBlock { Text = value, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        right.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        border.Child = grid;
        return border;
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // When the owner is not a MainWindow, the button does nothing and the footer stays as it
        // was.
        if (Owner is MainWindow main)
        {
            FooterText.Text = "Güncelleme kontrol ediliyor...";
            await main.CheckUpdatesNowAsync();
            // The footer is restamped only after the check finishes; the health rows still show
            // the values from the last Render.
            FooterText.Text = "Son kontrol: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
