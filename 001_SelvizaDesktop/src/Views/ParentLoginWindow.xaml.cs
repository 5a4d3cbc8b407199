/*
 * Pairs this PC with a parent account and completes setup. Login_Click checks the six-digit code
 * unless a pairing setup is already pending, then calls the main window's API. It copies the
 * account and licence fields into the shared SessionState config and stops early, with the config
 * saved, when the subscription is inactive. If stored consent is not valid, it shows ConsentWindow
 * and records the acceptance on the server. After that it clears the pending flag, saves,
 * refreshes host services, starts prefetching and the heartbeat, and closes with a true dialog
 * result. RefreshPairingControls keeps the code box and button label in step with the pending
 * flag.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Selviza.Desktop.Services;

namespace Selviza.Desktop.Views;

public partial class ParentLoginWindow : Window
{
    /// <summary>
    /// Blocks a second pairing while one is still awaiting, since clicks or Enter on the default
    /// button can fire again during the await.
    /// </summary>
    private bool _busy;

    public ParentLoginWindow()
    {
        InitializeComponent();
        RefreshPairingControls();
        // Focus is queued at Input priority after Loaded, so it is applied only once the window is
        // shown and activated.
        Loaded += (_, _) => Dispatcher.BeginInvoke(
            new Action(() =>
            {
                Activate();
                LoginBox.Focus();
                Keyboard.Focus(LoginBox);
            }),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        StatusText.Text = string.Empty;
        // Keeps digits only, so "123 456" becomes "123456". While setup is pending the box is
        // disabled, so an empty code can pass and the length check is skipped.
        var pairingInput = new string(LoginBox.Text.Where(char.IsDigit).ToArray());
        if (!SessionState.Instance.Config.PairingSetupPending && pairingInput.Length != 6)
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
            // The cast assumes the main window is MainWindow; any other type throws and ends in
            // the generic catch below.
            var host = (MainWindow)Application.Current.MainWindow;
            var result = await host.Api.RegisterOrPairDeviceAsync(
                SessionState.Instance.Config,
                pairingInput);
            if (!result.Success)
            {
                StatusText.Text = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "Eşleme başarısız."
                    : result.ErrorMessage;
                return;
            }

            // Account and licence fields are stored even when the subscription turns out inactive,
            // so the saved config records the latest check.
            SessionState.Instance.Config.ParentUserId = result.UserId;
            SessionState.Instance.Config.ParentDisplayName = result.FullName;
            SessionState.Instance.Config.SubscriptionActive = result.SubscriptionActive;
            SessionState.Instance.Config.PackageEnd = result.PackageEnd;
            SessionState.Instance.Config.LicenseMessage = result.LicenseMessage;
            SessionState.Instance.Config.LicenseCheckedAt = DateTime.Now;
            if (!result.SubscriptionActive)
            {
                StatusText.Text = string.IsNullOrWhiteSpace(result.LicenseMessage)
                    ? "Paket süreniz dolmuş. Lütfen yenileme yapın."
                    : result.LicenseMessage;
                // Saved before returning so the inactive licence state persists;
                // PairingSetupPending is left as it was.
                ConfigService.Save(SessionState.Instance.Config);
                return;
            }

            // Keeps the existing install token when the response carries none.
            SessionState.Instance.Config.InstallToken = string.IsNullOrWhiteSpace(result.InstallToken)
                ? SessionState.Instance.Config.InstallToken
                : result.InstallToken;
            SessionState.Instance.LoadedChildren = result.Children;
            // Services are refreshed here, before the consent step, and again after the config is
            // saved below.
            host.RefreshServices();

            var firstSyncAttempted = false;
            // Declining consent or a failed server acceptance returns without clearing the pending
            // flag or saving, so the next attempt asks for consent again.
            if (!SessionState.Instance.Config.IsConsentValid())
            {
                var consent = new ConsentWindow(result.Children) { Owner = this };
                var accepted = consent.ShowDialog() == true;
                if (!accepted)
                {
                    StatusText.Text = "Kurulum onayı verilmeden çocuk modu başlatılamaz.";
                    return;
                }
                // When the consent window already ran a first sync, the prefetch near the end is
                // skipped.
                firstSyncAttempted = consent.FirstSyncAttempted;

                var acceptance = await host.Api.AcceptDesktopConsentAsync(
                    SessionState.Instance.Config);
                if (!acceptance.Success)
                {
                    StatusText.Text = string.IsNullOrWhiteSpace(acceptance.ErrorMessage)
                        ? "Sözleşme onayı sunucuya kaydedilemedi."
                        : acceptance.ErrorMessage;
                    return;
                }
                // Local consent fields are set only after the server accepts, with the accepted
                // version copied from the current ConsentVersion.
                SessionState.Instance.Config.ConsentAccepted = true;
                SessionState.Instance.Config.ConsentAcceptedVersion =
                    SessionState.Instance.Config.ConsentVersion;
                SessionState.Instance.Config.ConsentAcceptedAt = DateTime.Now;
            }
            // Reached only after the licence and consent checks pass.
            SessionState.Instance.Config.PairingSetupPending = false;
            ConfigService.Save(SessionState.Instance.Config);
            SessionState.Instance.LoadedChildren = result.Children;
            new CacheService().SaveChildren(SessionState.Instance.Config.ParentUserId, result.Children);
            host.RefreshServices();
            if (!firstSyncAttempted)
            {
                // The call is not awaited, so the window closes without waiting for it.
                host.Questions.PrefetchAllChildrenAsync(result.Children, null);
            }
            host.StartHeartbeatAfterLogin();

            DialogResult = true;
            Close();
        }
        catch (Exception)
        {
            // Every exception, whether from the cast or an API call, ends in this one generic
            // message.
            StatusText.Text = "Eşleme sırasında beklenmeyen bir hata oluştu.";
        }
        finally
        {
            // Also runs after the early returns. RefreshPairingControls replaces the "connecting"
            // label with the one that matches the pending flag.
            Cursor = null;
            RefreshPairingControls();
            LoginButton.IsEnabled = true;
            _busy = false;
        }
    }

    /// <summary>
    /// The pending hint is written only when no other status is showing, so an error message from
    /// Login_Click is not overwritten.
    /// </summary>
    private void RefreshPairingControls()
    {
        var pending = SessionState.Instance.Config.PairingSetupPending;
        LoginBox.IsEnabled = !pending;
        LoginButton.Content = pending ? "Kurulumu Tamamla" : "Cihazı Eşleştir";
        if (pending && string.IsNullOrWhiteSpace(StatusText.Text))
        {
            StatusText.Text = "Eşleşme kaydedildi. Kod girmeden kuruluma devam edebilirsiniz.";
        }
    }

    /// <summary>
    /// Shows recovery instructions only; no call is made and no state changes.
    /// </summary>
    private void PasswordRecovery_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this,
            "Veli telefonunuzda Selviza Veli giriş ekranından Şifremi unuttum seçeneğini açın.\n\n" +
            "Tarayıcı adresi: https://parent-portal.example/panel/password-reset.php\n\n" +
            "Hesap şifreniz yenilendikten sonra veli hesabınıza giriş yapıp Cihaz Ekle bölümünden yeni eşleme kodu oluşturun.\n\n" +
            "Hesap şifresi ile Windows koruma PIN'i farklıdır. PIN'i veli hesabınızdan yönetin.",
            "Veli hesabına yeniden erişim",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Closes with a false dialog result and leaves the config untouched.
        DialogResult = false;
        Close();
    }
}
