/*
 * Saves and loads the app's settings as config.json in the SelvizaDesktop folder under local
 * application data, beside the state, cache and ledger folders.
 */
using System.IO;
using System.Text.Json;
using Selviza.Desktop.Models;

namespace Selviza.Desktop.Services;

public static class ConfigService
{
    private static readonly string ConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelvizaDesktop", "config.json");

    /// <summary>
    /// A missing or unreadable file gives a new AppConfig with its defaults.
    /// </summary>
    public static AppConfig Load()
    {
        try
        {
            return File.Exists(ConfigPath) ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig() : new AppConfig();
        }
        catch
        {
            return new AppConfig();
        }
    }

    public static void Save(AppConfig config)
        => FamilyLedger.AtomicWrite(ConfigPath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
}
