/*
 * The day and night colour sets of the app. Apply writes every brush the views name into a
 * resource dictionary; views take them through DynamicResource or SetResourceReference, so a
 * switch restyles open pages at once. AvatarKeys names the brush pair of a profile card's avatar.
 */
using System.Windows;
using System.Windows.Media;

namespace Selviza.Desktop;

public static class ThemePalette
{
    /// <summary>
    /// Key, day colour, night colour.
    /// </summary>
    private static readonly (string Key, string Day, string Night)[] Colors =
    [
        ("PageBackgroundBrush", "#F4F7FB", "#0F172A"),
        ("ProfileCardBrush", "#1D2B4F", "#1E293B"),
        ("NavyPanelSoftBrush", "#2F4170", "#334155"),
        ("OnNavyMutedBrush", "#C8D3EA", "#CBD5E1"),
        ("ProfileMutedBrush", "#AEBBD6", "#94A3B8"),
        ("ProfileFaintBrush", "#7C879C", "#64748B"),
        ("PrimaryTextBrush", "#14213D", "#F1F5F9"),
        ("MutedTextBrush", "#5B6679", "#A3AEC2"),
        ("CardBrush", "#FFFFFF", "#1E293B"),
        ("ChipBrush", "#E8EEF8", "#273449"),
        ("BorderBrushLight", "#DDE6F3", "#334155"),
        ("AccentBrush", "#FF9202", "#FFA62B"),
        ("AccentTextBrush", "#B35F00", "#FFC070"),
        ("OnAccentBrush", "#FFFFFF", "#1A1206"),
        ("SuccessBrush", "#22A559", "#34D399"),
        ("SuccessSoftBrush", "#E6F6EC", "#123326"),
        ("SuccessTextBrush", "#17733E", "#6EE7B7"),
        ("WarningCardBrush", "#FFF1DD", "#3A2A12"),
    ];

    /// <summary>
    /// Avatar background and initials colours, the same by day and by night.
    /// </summary>
    private static readonly (string Background, string Foreground)[] Avatars =
    [
        ("#FFE1B8", "#A85400"),
        ("#D6E6FF", "#1D4ED8"),
        ("#D9F5E3", "#15803D"),
        ("#F3DDFB", "#7E22CE"),
    ];

    public static void Apply(ResourceDictionary resources, bool dark)
    {
        foreach (var (key, day, night) in Colors)
            resources[key] = Brush(dark ? night : day);
        for (var i = 0; i < Avatars.Length; i++)
        {
            var (backgroundKey, foregroundKey) = AvatarKeys(i);
            resources[backgroundKey] = Brush(Avatars[i].Background);
            resources[foregroundKey] = Brush(Avatars[i].Foreground);
        }
        var orange = new LinearGradientBrush(Parse(dark ? "#3A2A12" : "#FFF4E2"), Parse(dark ? "#2A1F10" : "#FFE2B8"), 90);
        orange.Freeze();
        resources["SoftOrangeGradientBrush"] = orange;
    }

    /// <summary>
    /// The colours cycle by position: index 5 takes the same pair as index 1.
    /// </summary>
    public static (string BackgroundKey, string ForegroundKey) AvatarKeys(int index)
    {
        var n = Math.Abs(index % Avatars.Length);
        return ($"Avatar{n}BackgroundBrush", $"Avatar{n}ForegroundBrush");
    }

    private static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush(Parse(hex));
        brush.Freeze();
        return brush;
    }

    private static Color Parse(string hex) => (Color)ColorConverter.ConvertFromString(hex);
}
