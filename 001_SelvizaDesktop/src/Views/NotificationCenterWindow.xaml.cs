/*
 * Shows one child's recent notifications as cards in a scrollable panel, swapping in an empty
 * panel when there are none. LoadAsync fetches them from the API, drops any the child dismissed
 * locally, builds a card for each with CreateCard, and then marks unread ones as shown locally and
 * read on the server. The remove button on a card and Clear_Click both dismiss locally and mark
 * read remotely, and they share _visibleNotifications with LoadAsync so the empty state appears
 * once nothing is left.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selviza.Desktop.Models;
using Selviza.Desktop.Services;

namespace Selviza.Desktop.Views;

public partial class NotificationCenterWindow : Window
{
    private readonly ChildProfile _child;
    private readonly ApiClient _api;
    /// <summary>
    /// Set while a load runs so a refresh clicked during a load returns at once instead of building
    /// a second set of cards.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Holds the notifications that currently have cards; the remove button and Clear_Click read
    /// and shrink it.
    /// </summary>
    private List<ChildNotification> _visibleNotifications = [];

    public NotificationCenterWindow(ChildProfile child, ApiClient api)
    {
        _child = child;
        _api = api;
        // Must run before SubtitleText is touched, because the named XAML elements are created
        // here.
        InitializeComponent();
        SubtitleText.Text = $"{_child.Name} için son mesajlar";
        // The first load waits for the window's Loaded event, so the API call starts only once the
        // window is shown.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_loading)
            return;

        _loading = true;
        NotificationsPanel.Children.Clear();
        EmptyPanel.Visibility = Visibility.Collapsed;
        NotificationScroll.Visibility = Visibility.Visible;

        try
        {
            // Notifications with an Id of zero or less are dropped, as are any the child already
            // dismissed on this machine.
            var notifications = (await _api.GetChildNotificationsAsync(_child.Id, 30))
                .Where(x => x.Id > 0 && !LocalStateService.WasNotificationDismissed(_child.Id, x.Id))
                .ToList();
            _visibleNotifications = notifications;

            if (notifications.Count == 0)
            {
                EmptyPanel.Visibility = Visibility.Visible;
                NotificationScroll.Visibility = Visibility.Collapsed;
                return;
            }

            // Cards are ordered by descending Id, so the highest Id appears at the top.
            foreach (var notification in notifications.OrderByDescending(x => x.Id))
                NotificationsPanel.Children.Add(CreateCard(notification));

            // Cards are built before this loop, so a card that was unread still shows its badge
            // during this load. After this loop, WasNotificationShown is true for those Ids, so
            // later loads show no badge for them.
            foreach (var notification in notifications.Where(x => x.Id > 0 && !x.IsRead))
            {
                LocalStateService.TryMarkNotificationShown(_child.Id, notification.Id);
                await _api.MarkChildNotificationReadAsync(_child.Id, notification.Id);
                notification.IsRead = true;
            }
        }
        catch
        {
            // Any exception lands here and hides the list, even one thrown while marking after the
            // cards were built.
            EmptyPanel.Visibility = Visibility.Visible;
            NotificationScroll.Visibility = Visibility.Collapsed;
        }
        finally
        {
            // Cleared on every path, including the early empty return, so later refreshes are not
            // blocked.
            _loading = false;
        }
    }

    private UIElement CreateCard(ChildNotification item)
    {
        // The priority check ignores case, so "High" and "HIGH" also get the warning look.
        bool high = string.Equals(item.Priority, "high", StringComparison.OrdinalIgnoreCase);
        // A card gets the badge only if the server says unread and this machine has not yet
        // recorded it as shown.
        bool unread = !item.IsRead && !LocalStateService.WasNotificationShown(_child.Id, item.Id);
        var border = new Border
        {
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(22),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(high ? Color.FromRgb(255, 192, 112) : Color.FromRgb(221, 230, 243)),
        };
        // A resource reference is resolved from the resources at run time and follows later
        // changes to that resource.
        border.SetResourceReference(Border.BackgroundProperty, high ? "SoftOrangeGradientBrush" : "CardBrush");

        var row = new Grid();
        // Four columns hold the icon at a fixed 54, the text taking the remaining width, then the
        // optional badge and the remove button, each sized to its content.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconHost = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(15),
            VerticalAlignment = VerticalAlignment.Top
        };
        iconHost.SetResourceReference(Border.BackgroundProperty, high ? "WarningCardBrush" : "ChipBrush");
        var icon = new TextBlock
        {
            Text = high ? "!" : "🔔",
            FontSize = high ? 23 : 20,
            FontWeight = FontWeights.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconHost.Child = icon;
        row.Children.Add(iconHost);

        var text = new StackPanel { Margin = new Thickness(2, 0, 14, 0) };
        var title = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(item.Title) ? "SELVIZA" : item.Title,
            FontSize = 15,
            FontWeight = FontWeights.Black
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        var body = new TextBlock
        {
            Text = item.Body,
            Margin = new Thickness(0, 5, 0, 0),
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21
        };
        body.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        text.Children.Add(title);
        text.Children.Add(body);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        if (unread)
        {
            var badge = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(255, 146, 2)),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(9, 5, 9, 5),
                VerticalAlignment = VerticalAlignment.Top
            };
            badge.Child = new TextBlock
            {
                Text = "Yeni",
                Foreground = Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.Black
            };
            Grid.SetColumn(badge, 2);
            row.Children.Add(badge);
        }

        var remove = new Button
        {
            Content = "Sil",
            Width = 54,
            Height = 36,
            Padding = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            FontSize = 12,
            FontWeight = FontWeights.Bold
        };
        remove.SetResourceReference(StyleProperty, "GhostButtonStyle");
        remove.Padding = new Thickness(0);
        // The handler captures this card's border, so it removes exactly this card. When the last
        // card goes, the empty panel replaces the scroll view.
        remove.Click += async (_, _) =>
        {
            LocalStateService.DismissNotification(_child.Id, item.Id);
            await _api.MarkChildNotificationReadAsync(_child.Id, item.Id);
            _visibleNotifications.RemoveAll(x => x.Id == item.Id);
            NotificationsPanel.Children.Remove(border);
            if (_visibleNotifications.Count == 0)
            {
                EmptyPanel.Visibility = Visibility.Visible;
                NotificationScroll.Visibility = Visibility.Collapsed;
            }
        };
        Grid.SetColumn(remove, 3);
        row.Children.Add(remove);

        border.Child = row;
        return border;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Each visible notification is dismissed locally before the reload. LoadAsync then filters
        // them all out, and the window normally ends on the empty panel.
        foreach (var notification in _visibleNotifications.Where(x => x.Id > 0))
        {
            LocalStateService.DismissNotification(_child.Id, notification.Id);
            await _api.MarkChildNotificationReadAsync(_child.Id, notification.Id);
        }

        await LoadAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
