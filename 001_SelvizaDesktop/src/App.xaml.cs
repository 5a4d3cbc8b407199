/*
 * Allows one running copy per machine through a named mutex, then sets up the app font and theme
 * before normal startup and loads the saved config into the shared session. The mutex is held for
 * the life of the process and released on exit. A second copy shuts down at once, before any of
 * this setup runs.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Selviza.Desktop.Services;

namespace Selviza.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Stays null until startup; holding it marks this process as the running copy.
    /// </summary>
    private Mutex? _singleInstanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The "Global\\" prefix makes the name visible across user sessions, so a copy started
        // from another session also gets createdNew false.
        _singleInstanceMutex = new Mutex(true, "Global\\SelvizaDesktopSingleInstance", out var createdNew);
        if (!createdNew)
        {
            // Returns before base.OnStartup, so the second copy never reaches normal startup.
            Shutdown();
            return;
        }

        ApplyBrandFont();
        ThemePalette.Apply(Resources, false);
        base.OnStartup(e);
        // Fills the shared session config that other windows read, for example the device health
        // screen.
        SessionState.Instance.Config = ConfigService.Load();
    }

    private void ApplyBrandFont()
    {
        try
        {
            // If the "AppFont" resource is missing or is not a FontFamily, the font is left
            // unchanged.
            if (Resources["AppFont"] is not FontFamily font)
                return;

            // OverrideMetadata changes the default for every instance of these types and throws if
            // a type's metadata was already overridden; the empty catch absorbs that. The Inherits
            // flag on Window and Page passes the font down to their child elements.
            TextElement.FontFamilyProperty.OverrideMetadata(typeof(TextElement), new FrameworkPropertyMetadata(font));
            TextBlock.FontFamilyProperty.OverrideMetadata(typeof(TextBlock), new FrameworkPropertyMetadata(font));
            Control.FontFamilyProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata(font, FrameworkPropertyMetadataOptions.Inherits));
            Page.FontFamilyProperty.OverrideMetadata(typeof(Page), new FrameworkPropertyMetadata(font, FrameworkPropertyMetadataOptions.Inherits));
        }
        catch
        {
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Errors here are swallowed so that base.OnExit always runs.
            _singleInstanceMutex?.ReleaseMutex();
            _singleInstanceMutex?.Dispose();
        }
        catch
        {
        }
        base.OnExit(e);
    }
}
