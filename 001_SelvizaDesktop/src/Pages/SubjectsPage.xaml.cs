/*
 * The current child's day: the time balance, the server's or the device's message and one card a
 * subject, marked done, locked for today or with the attempts left. A locked subject does not
 * open, and during a sleep lock, a penalty or an inactive licence none does. "Bilgisayarı aç"
 * starts the balance through the main window, and the emergency unlock starts its short time the
 * same way.
 */
using System.Windows;
using System.Windows.Controls;
using Selviza.Desktop.Models;
using Selviza.Desktop.Services;
using Selviza.Desktop.Views;

namespace Selviza.Desktop.Pages;

public partial class SubjectsPage : Page
{
    public SubjectsPage()
    {
        InitializeComponent();
        // The handler stays attached, so every Loaded reloads the day's state from the server and
        // redraws all the cards.
        Loaded += async (_, _) => await LoadAsync();
    }

    private static MainWindow Host => (MainWindow)Application.Current.MainWindow;

    private async Task LoadAsync()
    {
        var child = SessionState.Instance.CurrentChild;
        // Without a chosen child there is no day to show, so the page goes back to the child
        // picker.
        if (child == null)
        {
            NavigationService?.Navigate(new ChildSelectPage());
            return;
        }

        TitleText.Text = child.Name;
        var state = await Host.Api.GetChildDailyStateAsync(child.Id);
        var licensed = SessionState.Instance.Config.SubscriptionActive;
        BalanceText.Text = "Süren: " + LocalStateService.FormatSeconds(state.BalanceSeconds);
        // The first case that holds wins: an inactive licence hides a sleep lock, a sleep lock
        // hides a penalty, and only when none holds does the state's own message show.
        MessageText.Text = !licensed ? "Paket aktif değil. Veliden yenilemesini iste."
            : state.SleepLock ? $"Uyku saati ({state.SleepModeStart} - {state.SleepModeEnd}). Dersler sabah açılır."
            : state.PenaltyActive ? "Bugün ceza süresi var; dersler şimdilik kapalı."
            : state.Message;

        // Closed turns off every card and both time buttons at once; a single card can still be
        // locked on its own below.
        var closed = !licensed || state.SleepLock || state.PenaltyActive;
        SubjectsPanel.Children.Clear();
        foreach (var subject in ApiClient.Subjects)
            SubjectsPanel.Children.Add(CreateSubjectCard(subject, state, closed));
        OpenPcButton.IsEnabled = !closed;
        EmergencyButton.IsEnabled = !closed;
    }

    private Button CreateSubjectCard(string subject, ChildDailyState state, bool closed)
    {
        var key = LocalStateService.SubjectKey(subject);
        // A subject missing from FailedAttempts counts as 0 failures.
        var failed = state.FailedAttempts.GetValueOrDefault(key);
        // With MaxFailedAttempts 3, three failures lock the subject, and one failure shows "Kalan
        // deneme: 2".
        var locked = state.LockedSubjectKeys.Contains(key) || failed >= state.MaxFailedAttempts;
        // Done takes priority over locked in the text only; whether the card opens depends just on
        // closed and locked.
        var status = state.CompletedSubjectKeys.Contains(key) ? "Bugün tamamlandı"
            : locked ? "Yarın yeniden"
            : $"Kalan deneme: {state.MaxFailedAttempts - failed}";

        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = subject,
            FontSize = 26,
            FontWeight = FontWeights.Black,
            Foreground = System.Windows.Media.Brushes.White,
            TextAlignment = TextAlignment.Center
        });
        var statusText = new TextBlock
        {
            Text = status,
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center
        };
        // A resource reference, not a fixed brush, so a theme switch recolours this text on a page
        // that is already open.
        statusText.SetResourceReference(TextBlock.ForegroundProperty, "ProfileMutedBrush");
        stack.Children.Add(statusText);

        var card = new Button
        {
            Width = 240,
            Height = 180,
            Margin = new Thickness(14),
            BorderThickness = new Thickness(2),
            Style = (Style)FindResource("ProfileCardButtonStyle"),
            IsEnabled = !closed && !locked,
            Content = stack
        };
        // Each card's handler holds its own subject, so the quiz opens for that card's subject.
        card.Click += (_, _) => NavigationService?.Navigate(new QuizPage(subject));
        return card;
    }

    private async void OpenPc_Click(object sender, RoutedEventArgs e)
    {
        // The main window checks for a child and an active licence before it asks for time.
        await Host.StartAvailableTimeAsync();
    }

    private async void Emergency_Click(object sender, RoutedEventArgs e)
    {
        var child = SessionState.Instance.CurrentChild;
        if (child == null) return;
        // Turned off while the request runs, so a second click cannot ask twice; ApplyStartedTimer
        // either hides the kiosk for the time or shows the refusal.
        EmergencyButton.IsEnabled = false;
        Host.ApplyStartedTimer(await Host.Api.EmergencyUnlockAsync(child.Id));
        EmergencyButton.IsEnabled = true;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new ChildSelectPage());
    }
}
