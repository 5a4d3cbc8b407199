/*
 * Shows the active children as profile cards on a full-screen picker and turns a card click into
 * the current child before moving on to the subjects page. On load it starts the clock and the
 * status footer. It then shows one of three things: an empty pairing prompt, the cached child
 * list, or a list fetched from the API. The picked child's id is saved in the shared config so
 * that later renders can mark and focus that child's card. The parent chip opens the login window
 * or the PIN dialog, and every dialog runs inside the main window's parent-dialog mode.
 */
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selviza.Desktop.Models;
using Selviza.Desktop.Services;
using Selviza.Desktop.Views;

namespace Selviza.Desktop.Pages;

public partial class ChildSelectPage : Page
{
    /// <summary>
    /// The clock uses this culture so that day and month names come out in Turkish whatever the
    /// machine's culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Turkish =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// The timer ticks every 20 seconds, so the minutes shown can lag the real time by up to 20
    /// seconds.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _clockTimer =
        new() { Interval = TimeSpan.FromSeconds(20) };

    public ChildSelectPage()
    {
        InitializeComponent();
        // Loaded can fire again each time the page is shown, which restarts the timer. The Tick
        // handler is attached once here so that it is never added twice.
        Loaded += ChildSelectPage_Loaded;
        Unloaded += (_, _) => _clockTimer.Stop();
        _clockTimer.Tick += (_, _) => UpdateClock();
    }

    /// <summary>
    /// Pairing is checked before any API call, so an unpaired device never asks for children. A
    /// cached list is used without a fetch, and only an empty cache triggers the request.
    /// </summary>
    private async void ChildSelectPage_Loaded(object sender, RoutedEventArgs e)
    {
        ParentChipText.Text = "Veli girişi";
        UpdateThemeButtonText();
        UpdateClock();
        _clockTimer.Start();
        // Left unawaited so the guard-service call doesn't hold back drawing the cards.
        _ = RefreshStatusFooterAsync();

        // The empty state is shown if any one of these holds: setup is pending, there is no parent
        // id, or there is no token.
        if (SessionState.Instance.Config.PairingSetupPending
            || SessionState.Instance.Config.ParentUserId <= 0
            || string.IsNullOrWhiteSpace(SessionState.Instance.Config.AuthToken))
        {
            ShowEmptyState("Cihaz eşleme gerekli",
                "Veli uygulamasındaki tek kullanımlık kodla bu bilgisayarı aile hesabına bağlayın.");
            return;
        }

        if (SessionState.Instance.LoadedChildren.Count > 0)
        {
            // The cache may hold children from a login flow, so it is filtered to active ones
            // again here.
            RenderChildren(SessionState.Instance.LoadedChildren.Where(x => x.IsActive).ToList());
            return;
        }

        await LoadChildrenAsync();
    }

    private async Task LoadChildrenAsync()
    {
        var host = (MainWindow)System.Windows.Application.Current.MainWindow;
        var result = await host.Api.GetChildrenAsync(SessionState.Instance.Config.ParentUserId);
        // Only active children are cached, and other code in this file reads that cached list.
        SessionState.Instance.LoadedChildren = result.Where(c => c.IsActive).ToList();
        // Saved for a later start while the panel is down; an empty answer keeps the saved list.
        new CacheService().SaveChildren(SessionState.Instance.Config.ParentUserId, SessionState.Instance.LoadedChildren);
        RenderChildren(SessionState.Instance.LoadedChildren);
    }

    /// <summary>
    /// The panel is cleared first so that rendering again never duplicates cards. The loop index is
    /// passed on so that each card's avatar colours follow its position in the list.
    /// </summary>
    private void RenderChildren(List<ChildProfile> children)
    {
        if (children.Count == 0)
        {
            ShowEmptyState("Çocuk bulunamadı", "Panelde çocukların aktif ve doğru veliye bağlı olduğundan emin ol.");
            return;
        }

        EmptyStatePanel.Visibility = Visibility.Collapsed;
        ChildrenArea.Visibility = Visibility.Visible;
        ChildrenPanel.Children.Clear();

        for (var i = 0; i < children.Count; i++)
        {
            ChildrenPanel.Children.Add(CreateChildCard(children[i], i));
        }

        // Çocuk seçim ekranı: soru havuzunu cihaza indir + koruma servisini tazele:
        if (System.Windows.Application.Current.MainWindow is MainWindow host)
        {
            // Questions are fetched ahead for the first child in the list only, and each child
            // gets its own fetch once opened.
            var firstChildId = children[0].Id;
            _ = PrefetchAndRefreshAsync(host, firstChildId);
        }

        // Klavye odağı son seçilen çocuk kartına:
        Dispatcher.BeginInvoke(
            new Action(() =>
            {
                // This runs at Input priority, after the new buttons are in the visual tree. If no
                // card's Tag matches the saved id, for example when the id is 0 or belongs to a
                // child who is no longer active, no card gets focus.
                var focusTarget = ChildrenPanel.Children.OfType<Button>().FirstOrDefault(b =>
                    b.Tag is int id
                    && id == SessionState.Instance.Config.LastSelectedChildId);
                focusTarget?.Focus();
            }),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Errors from the fetch are swallowed. The footer is then redrawn so that the question-pack
    /// line reflects whatever is now on disk.
    /// </summary>
    private async Task PrefetchAndRefreshAsync(MainWindow host, int childId)
    {
        try { await host.Questions.PrefetchForChildAsync(childId); }
        catch { /* arka plan; seçim bunu beklemez */ }
        await RefreshStatusFooterAsync();
    }

    private UIElement CreateChildCard(ChildProfile child, int index)
    {
        // The last-picked card gets a thicker border (3 instead of 2) in the accent colour, and
        // its "Son kullanan" badge is shown.
        var isLast =
            child.Id == SessionState.Instance.Config.LastSelectedChildId;
        var card = new Button
        {
            Width = 260,
            Height = 300,
            Margin = new Thickness(14),
            Tag = child.Id,
            Style = (Style)FindResource("ProfileCardButtonStyle"),
            BorderThickness = new Thickness(isLast ? 3 : 2)
        };
        if (isLast)
            card.SetResourceReference(Control.BorderBrushProperty, "AccentBrush");
        System.Windows.Automation.AutomationProperties.SetName(card, child.Name + " profili");
        card.Click += (_, _) => OpenChild(child);

        var stack = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        // The colour keys depend only on the index, so a child's avatar colours change if the list
        // order changes.
        var (backgroundKey, foregroundKey) = ThemePalette.AvatarKeys(index);

        var avatar = new Border
        {
            Width = 120, Height = 120,
            CornerRadius = new CornerRadius(60),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            ClipToBounds = true
        };
        avatar.SetResourceReference(Border.BackgroundProperty, backgroundKey);

        var photo = CreateChildImage(child.PhotoPath);
        if (photo != null)
        {
            // The image from CreateChildImage is sized 126 with a clip of radius 63. It is resized
            // to 120 and clipped again here to fit the 120-pixel avatar.
            photo.Width = 120;
            photo.Height = 120;
            photo.Clip = new EllipseGeometry(new System.Windows.Point(60, 60), 60, 60);
            avatar.Child = photo;
        }
        else
        {
            var initials = new TextBlock
            {
                Text = child.Initials,
                FontSize = child.Initials.Length > 1 ? 44 : 52,
                FontWeight = FontWeights.Black,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            initials.SetResourceReference(TextBlock.ForegroundProperty, foregroundKey);
            avatar.Child = initials;
        }
        stack.Children.Add(avatar);

        stack.Children.Add(new TextBlock
        {
            Text = child.Name,
            Margin = new Thickness(0, 18, 0, 0),
            FontSize = 28,
            FontWeight = FontWeights.Black,
            Foreground = System.Windows.Media.Brushes.White,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            MaxWidth = 220
        });

        var gradeText = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(child.GradeLabel) ? "Profili aç" : child.GradeLabel,
            Margin = new Thickness(0, 6, 0, 0),
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            TextAlignment = System.Windows.TextAlignment.Center
        };
        gradeText.SetResourceReference(TextBlock.ForegroundProperty, "ProfileMutedBrush");
        stack.Children.Add(gradeText);

        var lastUsedBadge = new Border
        {
            Margin = new Thickness(0, 14, 0, 0),
            Padding = new Thickness(12, 4, 12, 5),
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Visibility = isLast ? Visibility.Visible : Visibility.Hidden
        };
        lastUsedBadge.SetResourceReference(Border.BackgroundProperty, "NavyPanelSoftBrush");
        var badgeText = new TextBlock
        {
            Text = "Son kullanan",
            FontSize = 13,
            FontWeight = System.Windows.FontWeights.ExtraBold
        };
        badgeText.SetResourceReference(TextBlock.ForegroundProperty, "OnNavyMutedBrush");
        lastUsedBadge.Child = badgeText;
        stack.Children.Add(lastUsedBadge);

        card.Content = stack;
        return card;
    }

    private void UpdateClock()
    {
        var now = DateTime.Now;
        var display = now.ToString("dddd d MMMM · HH:mm", Turkish);
        // ToTitleCase capitalises the first letter of each word in the formatted text, using
        // Turkish casing rules.
        ClockText.Text = Turkish.TextInfo.ToTitleCase(display);
    }

    /// <summary>Alt durum şeridi: internet, soru havuzu, koruma servisi.</summary>
    private async Task RefreshStatusFooterAsync()
    {
        var online = false;
        // This only tells whether some network interface is up, not whether the internet is
        // reachable. If the check throws, the footer shows offline.
        try { online = NetworkInterface.GetIsNetworkAvailable(); }
        catch { /* algılanamadı; çevrimdışı gibi göster */ }
        InternetStatusText.Text = online
            ? "İnternet bağlı"
            : "İnternet yok · sorular bu bilgisayardan";
        InternetDot.SetResourceReference(
            System.Windows.Shapes.Shape.FillProperty,
            online ? "SuccessBrush" : "AccentBrush");

        var children = SessionState.Instance.LoadedChildren;
        if (children.Count == 0)
        {
            QuestionPackStatusText.Text = string.Empty;
        }
        else
        {
            var ready = false;
            try
            {
                // One child with any local pool is enough to report the questions as ready.
                // Checking the cache before this means an empty list shows no text at all.
                ready = children.Any(c => FamilyLedger.Shared.HasAnyPool(c.Id));
            }
            catch { /* erişim hatası; hazır değil gibi göster */ }
            QuestionPackStatusText.Text = ready
                ? "Sorular bu bilgisayarda hazır"
                : "Soru paketi hazırlanıyor";
        }

        GuardServiceResponse guard;
        // If the call throws, a freshly built response takes its place, and that response's
        // Success value decides which text and colour are shown.
        try { guard = await GuardServiceClient.GetStatusAsync(); }
        catch { guard = new GuardServiceResponse(); }
        GuardStatusText.Text = guard.Success
            ? "Koruma hizmeti çalışıyor"
            : "Koruma hizmeti yanıt vermiyor";
        GuardStatusText.SetResourceReference(
            TextBlock.ForegroundProperty,
            guard.Success ? "ProfileFaintBrush" : "AccentBrush");
    }

    private static Image? CreateChildImage(string photoPath)
    {
        // A missing path returns null, which makes the card show initials instead.
        if (string.IsNullOrWhiteSpace(photoPath)) return null;

        try
        {
            Uri uri;
            // An absolute address is used as it is. A relative path is joined to BaseApiUrl with
            // exactly one slash between them, so the base "x/api" and the path "/p/a.jpg" become
            // "x/api/p/a.jpg". Any error while building the address also returns null.
            if (Uri.TryCreate(photoPath, UriKind.Absolute, out var absoluteUri))
            {
                uri = absoluteUri;
            }
            else
            {
                var baseUri = SessionState.Instance.Config.BaseApiUrl;
                uri = new Uri(new Uri(baseUri.EndsWith("/") ? baseUri : baseUri + "/"), photoPath.TrimStart('/'));
            }

            return new Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(uri),
                Stretch = System.Windows.Media.Stretch.UniformToFill,
                Clip = new EllipseGeometry(new System.Windows.Point(63, 63), 63, 63),
                Width = 126,
                Height = 126
            };
        }
        catch
        {
            return null;
        }
    }

    private async void OpenChild(ChildProfile child)
    {
        // A null child or an id of 0 or less is ignored.
        if (child == null || child.Id <= 0) return;

        SessionState.Instance.CurrentChild = child;
        // The selection is saved before navigating, so it survives a restart even if the later
        // steps fail.
        SessionState.Instance.Config.LastSelectedChildId = child.Id;
        ConfigService.Save(SessionState.Instance.Config);
        var host = (MainWindow)System.Windows.Application.Current.MainWindow;
        // Questions download in the background, but the app rules are awaited so they are in place
        // before the subjects page opens.
        _ = host.Questions.PrefetchForChildAsync(child.Id);

        await host.RefreshAppRulesForCurrentChildAsync();

        host.NavigateToSubjects();
    }

    private void ThemeToggle_Click(object sender, RoutedEventArgs e)
    {
        var host = (MainWindow)System.Windows.Application.Current.MainWindow;
        host.ToggleDarkMode();
        // The icon and tooltip are refreshed after the toggle so they offer the other mode.
        UpdateThemeButtonText();
    }

    private void UpdateThemeButtonText()
    {
        try
        {
            var host = (MainWindow)System.Windows.Application.Current.MainWindow;
            // In dark mode the button shows a sun and offers day mode; otherwise it shows a moon.
            // If a resource or the host can't be reached, the exception is swallowed.
            ThemeToggleButton.ToolTip = host.IsDarkModeEnabled
                ? "Gündüz moduna geç"
                : "Gece moduna geç";
            ThemeToggleIcon.Data = (System.Windows.Media.Geometry)FindResource(
                host.IsDarkModeEnabled ? "SunIconGeometry" : "MoonIconGeometry");
        }
        catch
        {
            // UI hazır değilse sessizce geç.
        }
    }

    private void ParentLoginButton_Click(object sender, RoutedEventArgs e)
    {
        OpenParentEntry();
    }

    private async void ParentChipButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // An unpaired or half-paired device gets the login window instead of the PIN dialog.
            if (SessionState.Instance.Config.ParentUserId <= 0
                || SessionState.Instance.Config.PairingSetupPending)
            {
                OpenParentEntry();
                return;
            }

            if (System.Windows.Application.Current.MainWindow is not MainWindow host)
            {
                return;
            }

            ParentPinAction selectedAction;
            // Dialog mode lasts only while the PIN window is open. It is disposed before the
            // chosen action runs, and also when the dialog is cancelled.
            using (host.EnterParentDialogMode())
            {
                var pinWindow = new ParentPinWindow
                {
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Topmost = true
                };

                if (pinWindow.ShowDialog() != true)
                {
                    return;
                }

                selectedAction = pinWindow.SelectedAction;
            }

            if (selectedAction == ParentPinAction.ExitToDesktop)
            {
                host.ExitToDesktop();
                return;
            }

            if (selectedAction == ParentPinAction.DeviceHealth)
            {
                host.OpenDeviceHealth();
                return;
            }

            if (selectedAction == ParentPinAction.OpenThirtyMinutes)
            {
                // The 30-minute unlock applies to the current child, or else the first loaded
                // child. With neither, nothing happens.
                var child = SessionState.Instance.CurrentChild
                            ?? SessionState.Instance.LoadedChildren.FirstOrDefault();
                if (child == null) return;

                SessionState.Instance.CurrentChild = child;
                await host.UnlockForMinutesAsync(30, true);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the dialogs or the actions ends up here and is shown to the
            // parent in a warning box.
            System.Windows.MessageBox.Show(
                "Veli ekranı açılamadı:\n" + ex.Message,
                "Selviza",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    private void OpenParentEntry()
    {
        bool? result;
        // Both branches open the same login window, but only a MainWindow host wraps it in
        // parent-dialog mode.
        if (System.Windows.Application.Current.MainWindow is MainWindow host)
        {
            using (host.EnterParentDialogMode())
            {
                var login = new ParentLoginWindow
                {
                    Owner = Window.GetWindow(this),
                    Topmost = true
                };
                result = login.ShowDialog();
            }
        }
        else
        {
            var login = new ParentLoginWindow
            {
                Owner = Window.GetWindow(this),
                Topmost = true
            };
            result = login.ShowDialog();
        }

        if (result == true)
        {
            // After a successful login the cards are redrawn from the cached list. If that list
            // has no active children, the "Çocuk bulunamadı" empty state is shown.
            RenderChildren(SessionState.Instance.LoadedChildren.Where(x => x.IsActive).ToList());
            ParentChipText.Text = "Veli girişi";
            _ = RefreshStatusFooterAsync();
        }
    }

    /// <summary>
    /// The title and message are written into the panel's first and second children by position, so
    /// the XAML must keep those two TextBlocks first and in that order. If there are fewer than two
    /// children, the panel is shown with its texts unchanged.
    /// </summary>
    private void ShowEmptyState(
        string title = "Cihaz eşleme gerekli",
        string message = "Veli uygulamasındaki tek kullanımlık kodla bu bilgisayarı aile hesabına bağlayın.")
    {
        EmptyStatePanel.Visibility = Visibility.Visible;
        ChildrenArea.Visibility = Visibility.Collapsed;

        if (EmptyStatePanel.Children.Count >= 2)
        {
            if (EmptyStatePanel.Children[0] is TextBlock titleText)
            {
                titleText.Text = title;
            }

            if (EmptyStatePanel.Children[1] is TextBlock messageText)
            {
                messageText.Text = message;
            }
        }
    }
}
