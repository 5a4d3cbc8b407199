/*
 * Tells the parent what the safety watch covers: each category with the number of phrases it
 * watches for, from the server's list or, while that is empty or unreachable, the built-in one.
 * It reads only; opening it needs no PIN.
 */
using System.Windows;
using System.Windows.Controls;
using Selviza.Desktop.Services;

namespace Selviza.Desktop.Views;

public partial class SafetyContextWindow : Window
{
    private static readonly Dictionary<string, string> CategoryNames = new()
    {
        ["violence"] = "Şiddet",
        ["selfharm"] = "Kendine zarar",
        ["drugs"] = "Madde kullanımı",
        ["bullying"] = "Zorbalık",
        ["sexual"] = "Cinsel içerik",
        ["gambling"] = "Kumar"
    };

    private readonly ApiClient _api;

    public SafetyContextWindow(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        SourceText.Text = "Liste yükleniyor...";
        var keywords = await _api.SyncSafetyKeywordsAsync();
        var fromServer = keywords.Count > 0;
        SourceText.Text = fromServer ? "Sunucudaki güncel liste" : "Bu bilgisayardaki varsayılan liste";
        CategoriesPanel.Children.Clear();
        foreach (var group in (fromServer ? keywords : SafetyBaseline.Rules).GroupBy(k => k.Category).OrderBy(g => g.Key))
        {
            CategoriesPanel.Children.Add(new TextBlock
            {
                Text = $"{CategoryNames.GetValueOrDefault(group.Key, group.Key)}: {group.Count()} ifade",
                FontSize = 15,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
