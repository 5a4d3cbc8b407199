using System.Windows;
using Selviza.Desktop.Services;

namespace Selviza.Desktop
{
    /// <summary>
    /// Selviza Desktop entry point.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Held for the whole process lifetime; a second launch finds the named mutex already owned
        /// and shuts itself down.
        /// </summary>
        private System.Threading.Mutex? _singleInstanceMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Aynı cihazda ikinci Selviza Desktop penceresi açılmasını engelle.
            _singleInstanceMutex = new System.Threading.Mutex(true, @"Global\SelvizaDesktopSingleInstance", out var createdNew);
            if (!createdNew)
            {
                // Shutdown before base.OnStartup, so the second instance never loads config or
                // opens a window.
                Shutdown();
                return;
            }

            base.OnStartup(e);

            // Yerel config yüklenir — ilk render öncesinde.
            SessionState.Instance.Config = ConfigService.Load();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // ReleaseMutex throws when this thread does not own it, as in the second instance;
                // the catch absorbs that.
                _singleInstanceMutex?.ReleaseMutex();
                _singleInstanceMutex?.Dispose();
            }
            catch { }

            base.OnExit(e);
        }
    }
}
