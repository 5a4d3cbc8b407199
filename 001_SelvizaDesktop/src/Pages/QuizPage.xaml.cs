/*
 * One quiz of one subject for the current child. The questions come from the server with the
 * subject's required count, or else from this PC's offline cache, and stand in the session while
 * the quiz runs. Each question shows with its paragraph and image and its options with theirs; an
 * answer is sent and counted, and the last one finishes the quiz and opens the result page. A
 * question can be reported as faulty. Without any questions the page says so and goes back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Selviza.Desktop.Models;
using Selviza.Desktop.Services;
using Selviza.Desktop.Views;

namespace Selviza.Desktop.Pages;

public partial class QuizPage : Page
{
    private readonly string _subject;
    private int _index;
    private int _correct;
    private DateTime _shownAt;
    /// <summary>
    /// Set while an answer is being sent, so a second click cannot answer twice.
    /// </summary>
    private bool _busy;

    public QuizPage(string subject)
    {
        InitializeComponent();
        _subject = subject;
        SubjectText.Text = subject;
        Loaded += QuizPage_Loaded;
    }

    private static MainWindow Host => (MainWindow)Application.Current.MainWindow;
    private static List<QuestionItem> Questions => SessionState.Instance.CurrentQuestions;

    private async void QuizPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can come again when the page is shown again; the quiz starts once.
        Loaded -= QuizPage_Loaded;
        var child = SessionState.Instance.CurrentChild;
        if (child == null)
        {
            Host.NavigateToSubjects();
            return;
        }

        StatusText.Text = "Sorular hazırlanıyor...";
        var required = LocalStateService.GetRules(child.Id, _subject).RequiredCount;
        var questions = await Host.Api.GetQuestionsOnlineAsync(child.Id, _subject, required);
        if (questions.Count == 0)
            questions = new CacheService().LoadQuestions(child.Id, _subject).Take(required).ToList();
        SessionState.Instance.CurrentQuestions = questions;

        if (questions.Count == 0)
        {
            MessageBox.Show("Bu ders için şu an soru bulunamadı. Biraz sonra tekrar dene.", "Selviza",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Host.NavigateToSubjects();
            return;
        }

        StatusText.Text = string.Empty;
        ShowQuestion();
    }

    private void ShowQuestion()
    {
        var question = Questions[_index];
        ProgressText.Text = $"{_index + 1}/{Questions.Count}";
        ParagraphText.Text = question.Paragraph;
        ParagraphText.Visibility = string.IsNullOrWhiteSpace(question.Paragraph) ? Visibility.Collapsed : Visibility.Visible;
        QuestionImage.Source = LoadImage(question.ImageUrl);
        QuestionImage.Visibility = QuestionImage.Source == null ? Visibility.Collapsed : Visibility.Visible;
        QuestionText.Text = question.QuestionText;

        OptionsPanel.Children.Clear();
        for (var i = 0; i < question.Options.Count; i++)
        {
            var option = question.Options[i];
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new TextBlock
            {
                Text = $"{(char)('A' + i)})  {option}",
                FontSize = 18,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });
            var image = i < question.OptionImages.Count ? LoadImage(question.OptionImages[i]) : null;
            if (image != null)
                content.Children.Add(new Image { Source = image, MaxHeight = 120, Margin = new Thickness(16, 0, 0, 0) });

            var button = new Button
            {
                Content = content,
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(16, 10, 16, 10),
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            button.Click += async (_, _) => await AnswerAsync(question, option);
            OptionsPanel.Children.Add(button);
        }
        _shownAt = DateTime.Now;
    }

    /// <summary>
    /// The options are texts and the correct answer is one of them.
    /// </summary>
    private async Task AnswerAsync(QuestionItem question, string option)
    {
        if (_busy) return;
        _busy = true;
        var child = SessionState.Instance.CurrentChild!;
        if (string.Equals(option, question.CorrectAnswer, StringComparison.Ordinal)) _correct++;
        await Host.Api.SubmitAnswerAsync(child.Id, question, option, (int)(DateTime.Now - _shownAt).TotalSeconds);

        if (++_index < Questions.Count)
        {
            ShowQuestion();
            _busy = false;
            return;
        }

        StatusText.Text = "Sonuç hesaplanıyor...";
        var result = await Host.Api.FinishQuizAsync(child.Id, _subject, _correct, Questions.Count);
        SessionState.Instance.CurrentQuestions = new List<QuestionItem>();
        NavigationService?.Navigate(new ResultPage(result));
    }

    private async void Report_Click(object sender, RoutedEventArgs e)
    {
        var child = SessionState.Instance.CurrentChild;
        if (child == null || _index >= Questions.Count) return;
        ReportButton.IsEnabled = false;
        await Host.Api.ReportQuestionAsync(child.Id, Questions[_index], "wrong_question", "Çocuk ekranından bildirildi.");
        StatusText.Text = "Soru veliye ve ekibe bildirildi. Teşekkürler!";
        ReportButton.IsEnabled = true;
    }

    /// <summary>
    /// Remote addresses and the offline cache's file addresses both load; a bad one shows nothing.
    /// </summary>
    private static BitmapImage? LoadImage(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        try
        {
            return new BitmapImage(uri);
        }
        catch
        {
            return null;
        }
    }
}
