using System.Windows;
using System.Windows.Input;
using Selviza.Desktop.Models;
using Selviza.Desktop.Services;

namespace Selviza.Desktop.Views;

public partial class ParentLoginWindow : Window
{
    /// <summary>
    /// Blocks a second pairing attempt while one is in flight, for example from pressing Enter
    /// again on the default button.
    /// </summary>
    private bool _busy;

    public ParentLoginWindow()
    {
        InitializeComponent();
        // Deferred to ApplicationIdle so focus is taken after the window is fully shown; focusing
        // inside Loaded alone can be lost.
        Loaded += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            Activate();
            LoginBox.Focus();
            Keyboard.Focus(LoginBox);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        StatusText.Text = string.Empty;
        // Keeps only digits, so spaces or dashes typed into the code are accepted; exactly six
        // must remain.
        var pairingCode = new string(LoginBox.Text.Where(char.IsDigit).ToArray());
        if (pairingCode.Length != 6)
        {
            StatusText.Text = "Veli uygulamasındaki 6 haneli eşleme kodunu girin.";
            return;
        }

        _busy = true;
        LoginButton.IsEnabled = false;
        LoginButton.Content = "Bağlanıyor...";
        Cursor = Cursors.Wait;

        try
        {
            var host = (MainWindow)Application.Current.MainWindow;
            var loginTask = host.Api.RegisterOrPairDeviceAsync(SessionState.Instance.Config, pairingCode);
            // The pairing request is not cancelled on timeout; it may still complete in the
            // background after the message is shown.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(12));
            var completed = await Task.WhenAny(loginTask, timeoutTask);
            if (completed == timeoutTask)
            {
                StatusText.Text = "Sunucuya bağlanılamadı. İnternet/API yavaş veya cevap vermiyor.";
                return;
            }

            var result = await loginTask;
            if (!result.Success)
            {
                StatusText.Text = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "Eşleme başarısız."
                    : result.ErrorMessage;
                return;
            }

            SessionState.Instance.Config.ParentUserId = result.UserId;
            SessionState.Instance.Config.ParentDisplayName = result.FullName;
            // Licence fields are stored even when the subscription is inactive, so the expired
            // state and its message are saved below.
            SessionState.Instance.Config.SubscriptionActive = result.SubscriptionActive;
            SessionState.Instance.Config.PackageEnd = result.PackageEnd;
            SessionState.Instance.Config.LicenseMessage = result.LicenseMessage;
            SessionState.Instance.Config.LicenseCheckedAt = DateTime.Now;

            if (!result.SubscriptionActive)
            {
                StatusText.Text = string.IsNullOrWhiteSpace(result.LicenseMessage)
                    ? "Paket süreniz dolmuş. Lütfen yenileme yapın."
                    : result.LicenseMessage;
                ConfigService.Save(SessionState.Instance.Config);
                return;
            }

            // Keeps the existing install token when the server returns none.
            SessionState.Instance.Config.InstallToken = string.IsNullOrWhiteSpace(result.InstallToken)
                ? SessionState.Instance.Config.InstallToken
                : result.InstallToken;
            SessionState.Instance.LoadedChildren = result.Children;
            host.RefreshServices();
            bool firstSyncAttempted = false;
            if (!SessionState.Instance.Config.IsConsentValid())
            {
                var consent = new ConsentWindow(result.Children) { Owner = this };
                // Closing or declining the consent dialog stops setup before anything is sent to
                // the server.
                if (consent.ShowDialog() != true)
                {
                    StatusText.Text = "Kurulum onayı verilmeden çocuk modu başlatılamaz.";
                    return;
                }

                firstSyncAttempted = consent.FirstSyncAttempted;
                var accepted = await host.Api.AcceptDesktopConsentAsync(SessionState.Instance.Config);
                if (!accepted.Success)
                {
                    StatusText.Text = string.IsNullOrWhiteSpace(accepted.ErrorMessage)
                        ? "Sözleşme onayı sunucuya kaydedilemedi."
                        : accepted.ErrorMessage;
                    return;
                }

                SessionState.Instance.Config.ConsentAccepted = true;
                // Records which consent version was accepted, which IsConsentValid can later
                // compare against.
                SessionState.Instance.Config.ConsentAcceptedVersion = SessionState.Instance.Config.ConsentVersion;
                SessionState.Instance.Config.ConsentAcceptedAt = DateTime.Now;
            }

            // Saved only after consent is confirmed on the server, so a failed consent is not
            // persisted as accepted.
            ConfigService.Save(SessionState.Instance.Config);
            SessionState.Instance.LoadedChildren = result.Children;
            host.RefreshServices();
            // Skips the prefetch if the consent dialog already attempted a first sync; the
            // prefetch itself is not awaited.
            if (!firstSyncAttempted)
            {
                _ = host.Questions.PrefetchAllChildrenAsync(result.Children);
            }
            host.StartHeartbeatAfterLogin();
            DialogResult = true;
            Close();
        }
        catch (Exception)
        {
            StatusText.Text = "Eşleme sırasında beklenmeyen bir hata oluştu.";
        }
        finally
        {
            Cursor = null;
            LoginButton.Content = "Cihazı Eşleştir";
            LoginButton.IsEnabled = true;
            _busy = false;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
