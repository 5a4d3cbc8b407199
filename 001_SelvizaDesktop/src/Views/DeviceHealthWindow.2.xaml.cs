using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selviza.Desktop.Services;

namespace Selviza.Desktop.Views
{
    public partial class DeviceHealthWindow : Window
    {
        public DeviceHealthWindow()
        {
            InitializeComponent();
            // Rendering waits for Loaded so the rows reflect state at the moment the window is
            // shown.
            Loaded += (_, _) => Render();
        }

        private void Render()
        {
            HealthPanel.Children.Clear();
            var cfg = SessionState.Instance.Config;
            // When no child is selected, the first loaded child is used so per-child rows can
            // still appear.
            var child = SessionState.Instance.CurrentChild ?? SessionState.Instance.LoadedChildren.FirstOrDefault();

            // Each row pairs a display value with an Ok flag; the flag picks the green or orange
            // card and the check or warning mark.
            var rows = new List<(string Title, string Value, bool Ok)>
            {
                ("Veli eşleşmesi", cfg.ParentUserId > 0 ? "Hazır" : "Veli girişi gerekli", cfg.ParentUserId > 0),
                ("Cihaz kimliği", string.IsNullOrWhiteSpace(cfg.DeviceId) ? "Yok" : cfg.DeviceId, !string.IsNullOrWhiteSpace(cfg.DeviceId)),
                ("Aktif çocuk", child == null ? "Seçilmedi" : child.Name, child != null),
                ("Paket / lisans", cfg.SubscriptionActive ? "Aktif" : "Pasif", cfg.SubscriptionActive),
                ("Sözleşme", cfg.IsConsentValid() ? "Onaylı" : "Onay bekliyor", cfg.IsConsentValid()),
                ("Uyku saati", LocalStateService.IsSleepTimeNow() ? "Aktif: 00:00 - 08:00" : "Kapalı", !LocalStateService.IsSleepTimeNow()),
                ("Offline bekleyen kayıt", LocalStateService.HasPendingEvents() ? "Var, internet gelince gönderilecek" : "Yok", !LocalStateService.HasPendingEvents()),
            };

            // Per-child stats, balance and session rows are added only when a child is known and
            // are always shown as Ok.
            if (child != null)
            {
                var stats = LocalStateService.GetDailyStats(child.Id);
                rows.Add(("Bugünkü soru", $"{stats.TotalSolved} çözüm • {stats.Correct} doğru • {stats.Wrong} yanlış", true));
                rows.Add(("Yerel süre bakiyesi", LocalStateService.FormatSeconds(LocalStateService.GetBalance(child.Id)), true));
                rows.Add(("Aktif yerel süre oturumu", LocalStateService.GetActiveTimeSession(child.Id) == null ? "Yok" : "Var", true));
            }

            // Cache folders are checked on disk each render; a missing folder just means no
            // download has happened yet.
            rows.Add(("Soru cache klasörü", Directory.Exists(CacheService.CacheRootFolder) ? "Hazır" : "Henüz oluşmadı", Directory.Exists(CacheService.CacheRootFolder)));
            rows.Add(("Görsel cache klasörü", Directory.Exists(CacheService.ImageRootFolder) ? "Hazır" : "Henüz oluşmadı", Directory.Exists(CacheService.ImageRootFolder)));
            rows.Add(("Uygulama sürümü", cfg.AppVersion, true));

            foreach (var row in rows)
                HealthPanel.Children.Add(BuildRow(row.Title, row.Value, row.Ok));

            FooterText.Text = "Son kontrol: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
        }

        /// <summary>
        /// Column one is fixed at 210 so titles line up across cards, and the value column takes
        /// the remaining width and wraps.
        /// </summary>
        private static UIElement BuildRow(string title, string value, bool ok)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(ok ? Color.FromRgb(236, 253, 245) : Color.FromRgb(255, 247, 237)),
                CornerRadius = new CornerRadius(22),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 0, 0, 12),
                BorderBrush = new SolidColorBrush(ok ? Color.FromRgb(167, 243, 208) : Color.FromRgb(253, 186, 116)),
                BorderThickness = new Thickness(1)
            };

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            g.Children.Add(new TextBlock
            {
                Text = (ok ? "✓ " : "! ") + title,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42))
            });

            var right = new TextBlock
            {
                Text = value,
                FontSize = 15,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(right, 1);
            g.Children.Add(right);

            card.Child = g;
            return card;
        }

        private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Update checking runs through the owner; if the owner is not MainWindow, the click
            // does nothing.
            if (Owner is MainWindow mw)
            {
                FooterText.Text = "Güncelleme kontrol ediliyor...";
                await mw.CheckUpdatesNowAsync();
                // The footer time is refreshed after the check, but the rows are not re-rendered.
                FooterText.Text = "Son kontrol: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
