using System;
using System.Windows;
using System.Windows.Controls;
using Selviza.Desktop.Models;
using Selviza.Desktop.Services;
using Selviza.Desktop.Views;

namespace Selviza.Desktop.Pages;

public partial class ResultPage : Page
{
    private readonly RewardResult _result;

    public ResultPage(RewardResult result)
    {
        InitializeComponent();
        _result = result;
        Loaded += ResultPage_Loaded;
    }

    private void ResultPage_Loaded(object sender, RoutedEventArgs e)
    {
        var child = SessionState.Instance.CurrentChild;
        // Falls back to a generic word when no child is in the session, so the titles never start
        // with an empty name.
        var childName = child?.Name ?? "Harika";
        // EarnedSeconds takes precedence; EarnedMinutes is used only when no seconds were
        // reported, and "Yok" only when both are zero or below.
        var earnedText = _result.EarnedSeconds > 0
            ? FormatSeconds(_result.EarnedSeconds)
            : _result.EarnedMinutes > 0 ? $"{_result.EarnedMinutes} dk" : "Yok";
        var balanceText = FormatSeconds(_result.BalanceSeconds);

        // CanOpenPc is checked before DailyLocked in every branch, so if both are set the page
        // shows the success state.
        SmallTitle.Text = _result.CanOpenPc ? "Harika! Doğru cevaplar süreye dönüştü" :
                          _result.DailyLocked ? "Bugün bu ders kapandı" : "Hedefe az kaldı";
        BigTitle.Text = _result.CanOpenPc ? $"{childName}, bilgisayar süren hazır." :
                        _result.DailyLocked ? $"{childName}, yarın tekrar denersin." :
                        $"{childName}, bir tur daha çözebilirsin.";
        SummaryText.Text = $"{_result.TotalCount} soruda {_result.CorrectCount} doğru";
        RewardText.Text = earnedText;
        BalanceText.Text = balanceText;

        if (_result.CanOpenPc)
        {
            HintText.Text = _result.AlreadyEarnedToday
                ? "Bu ders bugün zaten tamamlanmıştı. Mevcut bakiyeni kullanabilirsin."
                : "Süre bakiyene eklendi. İstersen şimdi aç, istersen sonra kullan.";
            BodyText.Text = string.IsNullOrWhiteSpace(_result.Message)
                ? "Süre gece 24:00'te sıfırlanır; devretmez."
                : _result.Message + " Süre gece 24:00'te sıfırlanır; devretmez.";
        }
        else if (_result.DailyLocked)
        {
            HintText.Text = "Bu ders için bugünkü deneme hakkın doldu.";
            BodyText.Text = string.IsNullOrWhiteSpace(_result.Message)
                ? "Bu dersi yarın tekrar deneyebilirsin. Bugün diğer derslerden süre kazanmayı dene."
                : _result.Message;
        }
        else
        {
            HintText.Text = "Birkaç doğru cevap daha süre kazandırabilir.";
            BodyText.Text = string.IsNullOrWhiteSpace(_result.Message)
                ? $"En az {_result.MinCorrect} doğru gerekli. Kalan deneme: {_result.AttemptsLeft}."
                : _result.Message;
        }

        OpenPcButton.Visibility = _result.CanOpenPc ? Visibility.Visible : Visibility.Collapsed;
        OpenPcButton.Content = _result.CanOpenPc ? "🚀 PC’yi Aç" : "PC’yi Aç";
        // Retry stays visible in the success state too, relabelled as a new round; it is hidden
        // only when the lesson is locked for today.
        RetryButton.Visibility = _result.DailyLocked ? Visibility.Collapsed : Visibility.Visible;
        RetryButton.Content = _result.CanOpenPc ? "Yeni Tur Çöz" : "Tekrar Dene";
    }

    private async void OpenPcButton_Click(object sender, RoutedEventArgs e)
    {
        var mainWindow = (MainWindow)Application.Current.MainWindow!;
        // Earned time starts only from this button; the balance is otherwise kept for later.
        await mainWindow.StartAvailableTimeAsync();
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        var mainWindow = (MainWindow)Application.Current.MainWindow!;
        mainWindow.NavigateToSubjects();
    }

    /// <summary>
    /// Retry and Derslere Dön both return to the lesson list; the retry itself starts from there.
    /// </summary>
    private void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        var mainWindow = (MainWindow)Application.Current.MainWindow!;
        mainWindow.NavigateToSubjects();
    }

    private static string FormatSeconds(int seconds)
    {
        // Negative seconds are clamped to zero, so a negative balance shows "0dk" rather than a
        // negative duration.
        seconds = Math.Max(0, seconds);
        var ts = TimeSpan.FromSeconds(seconds);
        // Examples: 3900 → "1s 5dk"; 125 → "2dk" (leftover seconds are dropped); 45 → "45sn"; 0 →
        // "0dk".
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}s {ts.Minutes}dk";
        if (ts.Minutes > 0) return $"{ts.Minutes}dk";
        return seconds <= 0 ? "0dk" : $"{seconds}sn";
    }
}
