/*
 * Fills a quiz result page from a RewardResult once the page has loaded. It formats the earned
 * reward and the remaining balance, shows the correct and wrong counts, and picks one of three
 * outcomes: earned (or already earned today), locked for the day, or not passed yet. The chosen
 * outcome sets the titles, hint, body and badge, and it also sets which action buttons are
 * visible, where they sit and which one gets focus. The buttons hand control to the main window,
 * either to start the available time or to return to the lesson list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selviza.Desktop.Models;
using Selviza.Desktop.Services;

namespace Selviza.Desktop.Pages
{
    public partial class ResultPage : Page
    {
        /// <summary>
        /// Supplied by the caller and read only inside the Loaded handler.
        /// </summary>
        private readonly RewardResult _result;

        public ResultPage(RewardResult result)
        {
            InitializeComponent();
            _result = result;
            // All texts are set in the Loaded handler, so they are written again each time the
            // page is loaded.
            Loaded += ResultPage_Loaded;
        }

        private void ResultPage_Loaded(object sender, RoutedEventArgs e)
        {
            string childName = SessionState.Instance.CurrentChild?.Name ?? string.Empty;
            string subject = string.IsNullOrWhiteSpace(_result.Subject) ? "Bu ders" : _result.Subject;
            // Seconds win over whole minutes. For example, EarnedSeconds 0 with EarnedMinutes 5
            // shows "+5 dk", while EarnedSeconds 90 shows "+1 dk" through FormatSeconds.
            string rewardText = _result.EarnedSeconds > 0
                ? "+" + FormatSeconds(_result.EarnedSeconds)
                : _result.EarnedMinutes > 0
                    ? $"+{_result.EarnedMinutes} dk"
                    : "0 dk";
            // An empty or blank name leaves the titles without the comma and name.
            string namePart = string.IsNullOrWhiteSpace(childName) ? string.Empty : ", " + childName;

            RewardText.Text = rewardText;
            RewardText.SetResourceReference(TextBlock.ForegroundProperty,
                _result.EarnedSeconds > 0 || _result.EarnedMinutes > 0 ? "SuccessBrush" : "MutedTextBrush");
            BalanceText.Text = FormatSeconds(_result.BalanceSeconds);
            CorrectCountText.Text = Math.Max(0, _result.CorrectCount).ToString();
            // The wrong count is derived and clamped at zero. For example, TotalCount 10 with
            // CorrectCount 7 shows 3.
            WrongCountText.Text = Math.Max(0, _result.TotalCount - _result.CorrectCount).ToString();

            // AlreadyEarnedToday counts as success even with zero reward, so it takes the trophy
            // branch and hides Retry.
            bool earned = _result.EarnedSeconds > 0 || _result.EarnedMinutes > 0 || _result.AlreadyEarnedToday;
            if (earned)
            {
                BigTitle.Text = "Harika iş" + namePart + "!";
                SmallTitle.Text = _result.AlreadyEarnedToday
                    ? subject + " bugün zaten tamamlanmıştı."
                    : subject + " testini geçtin.";
                HintText.Text = _result.AlreadyEarnedToday
                    ? "Mevcut süreni kullanabilirsin."
                    : "Süren hazır. İstersen şimdi aç, istersen sonra kullan.";
                BodyText.Text = string.IsNullOrWhiteSpace(_result.Message)
                    ? "Kazanılan süre gece 24:00'te sıfırlanır, ertesi güne devretmez."
                    : _result.Message + " Kazanılan süre gece 24:00'te sıfırlanır.";
                SetBadge("AccentBrush", "TrophyIconGeometry", "OnAccentBrush");
            }
            else if (_result.DailyLocked)
            {
                BigTitle.Text = "Yarın yeniden dene" + namePart;
                SmallTitle.Text = subject + " için bugünkü deneme hakkın doldu.";
                HintText.Text = "Bugün diğer derslerden süre kazanabilirsin.";
                BodyText.Text = string.IsNullOrWhiteSpace(_result.Message)
                    ? "Bu dersi yarın tekrar çözebilirsin."
                    : _result.Message;
                SetBadge("NavyPanelSoftBrush", "StarIconGeometry", "OnNavyMutedBrush");
            }
            else
            {
                BigTitle.Text = "Az kaldı" + namePart + "!";
                // Shows MinCorrect as at least 1 and AttemptsLeft as at least 0, so zero or
                // negative values never appear.
                SmallTitle.Text = $"{subject} için en az {Math.Max(1, _result.MinCorrect)} doğru gerekiyor.";
                HintText.Text = $"Kalan deneme hakkın: {Math.Max(0, _result.AttemptsLeft)}";
                BodyText.Text = string.IsNullOrWhiteSpace(_result.Message)
                    ? "Bir tur daha çözerek süre kazanabilirsin."
                    : _result.Message;
                SetBadge("NavyPanelSoftBrush", "StarIconGeometry", "AccentBrush");
            }

            // Every branch above assigns HintText before this append, so a repeated Loaded adds
            // the sentence only once.
            if (!earned && _result.CanOpenPc)
            {
                HintText.Text += " Daha önce kazandığın süreyi yine de açabilirsin.";
            }

            // Focus goes to the first visible action in order: Open PC, then Retry, then Back to
            // lessons.
            OpenPcButton.Visibility = _result.CanOpenPc ? Visibility.Visible : Visibility.Collapsed;
            bool canRetry = !earned && !_result.DailyLocked;
            RetryButton.Visibility = canRetry ? Visibility.Visible : Visibility.Collapsed;
            RetryButton.Content = "Tekrar dene";
            BackToSubjectsButton.Content = earned ? "Başka ders çöz" : "Ders ekranına dön";
            // Layout: when both utility buttons exist, show Back to Lesson on the far right.
            // When Retry is hidden, Back to Lesson spans the full action width.
            Grid.SetColumn(BackToSubjectsButton, canRetry ? 2 : 0);
            Grid.SetColumnSpan(BackToSubjectsButton, canRetry ? 1 : 3);
            (_result.CanOpenPc ? OpenPcButton : canRetry ? RetryButton : BackToSubjectsButton).Focus();
        }


        /// <summary>
        /// Background and stroke are resource references and follow later brush changes, while the
        /// geometry is looked up once. FindResource throws if the icon key is missing.
        /// </summary>
        private void SetBadge(string backgroundKey, string iconKey, string strokeKey)
        {
            BadgeCircle.SetResourceReference(Border.BackgroundProperty, backgroundKey);
            BadgeIcon.Data = (Geometry)FindResource(iconKey);
            BadgeIcon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, strokeKey);
        }

        private async void OpenPcButton_Click(object sender, RoutedEventArgs e)
        {
            // The cast assumes the application's main window is MainWindow and throws otherwise.
            await ((Views.MainWindow)Application.Current.MainWindow).StartAvailableTimeAsync();
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            ((Views.MainWindow)Application.Current.MainWindow).NavigateToSubjects();
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            ((Views.MainWindow)Application.Current.MainWindow).NavigateToSubjects();
        }

        /// <summary>
        /// Traces: 3725 s has TotalHours 1.03 and Minutes 2, giving "1 sa 2 dk". 3600 s gives "1
        /// sa". 90 s gives "1 dk", dropping the remaining seconds. 45 s gives "45 sn". Zero or
        /// negative input gives "0 dk".
        /// </summary>
        private static string FormatSeconds(int seconds)
        {
            seconds = Math.Max(0, seconds);
            TimeSpan value = TimeSpan.FromSeconds(seconds);
            if (value.TotalHours >= 1)
            {
                return value.Minutes > 0
                    ? $"{(int)value.TotalHours} sa {value.Minutes} dk"
                    : $"{(int)value.TotalHours} sa";
            }
            if (value.Minutes > 0) return $"{(int)value.TotalMinutes} dk";
            return seconds <= 0 ? "0 dk" : $"{seconds} sn";
        }
    }
}
