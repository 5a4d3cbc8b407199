/*
 * Takes a four-to-six digit parent PIN from an on-screen keypad or the keyboard and reports the
 * chosen action through SelectedAction and DialogResult. The transparent PasswordBox holds the
 * real PIN. After every change, UpdatePinUi redraws the visible preview, a length counter and a
 * hint. Each action handler awaits ValidatePinAsync, which checks the format locally and disables
 * the action buttons while GuardServiceClient verifies the PIN. Only on success does the handler
 * set its action and close. Only the unlock action asks the service to authorize a parent session.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Selviza.Desktop.Services;

namespace Selviza.Desktop.Views;

public partial class ParentPinWindow : Window
{
    /// <summary>
    /// Changes only the preview text; the PasswordBox itself stays transparent.
    /// </summary>
    private bool _showPin;
    /// <summary>
    /// Set during service verification, so a second action or the safety window cannot start
    /// meanwhile.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set when the service rejects the PIN, so the next digit replaces it; any change clears it.
    /// </summary>
    private bool _replacePin;

    /// <summary>
    /// Read by the opener after ShowDialog returns; Cancel_Click sets it to None.
    /// </summary>
    public ParentPinAction SelectedAction { get; private set; }

    public ParentPinWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            Activate();
            PinBox.Focus();
            Keyboard.Focus(PinBox);
            UpdatePinUi();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Keypad buttons and digit keys both route here. The digit is trimmed and appended, then focus
    /// returns to the box so keyboard entry continues.
    /// </summary>
    private void AddDigit(string? digit)
    {
        if (string.IsNullOrWhiteSpace(digit)) return;
        if (_replacePin) PinBox.Password = string.Empty;
        // With "123456" already entered (MaxLength 6), a seventh digit is dropped.
        if (PinBox.Password.Length >= PinBox.MaxLength) return;

        PinBox.Password += digit.Trim();
        ClearStatus();
        UpdatePinUi();
        PinBox.Focus();
    }

    private void Digit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button) return;
        AddDigit(button.Content?.ToString());
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        PinBox.Password = string.Empty;
        ClearStatus();
        UpdatePinUi();
        PinBox.Focus();
    }

    private void Backspace_Click(object sender, RoutedEventArgs e)
    {
        if (PinBox.Password.Length > 0)
        {
            // The range ^1 drops the last character, so "1234" becomes "123".
            PinBox.Password = PinBox.Password[..^1];
        }

        ClearStatus();
        UpdatePinUi();
        PinBox.Focus();
    }

    private void ShowPin_Click(object sender, RoutedEventArgs e)
    {
        _showPin = !_showPin;
        UpdatePinUi();
        PinBox.Focus();
    }

    private void PinBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Keeps the preview in sync whatever route changed the box, including typing into it
        // directly.
        _replacePin = false;
        ClearStatus();
        UpdatePinUi();
    }

    /// <summary>
    /// Keys are handled at window level: Esc cancels, Backspace removes one digit, Delete clears
    /// and Enter runs the unlock action. Digit keys are marked handled so the box does not insert
    /// them a second time.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Cancel_Click(sender, e);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Back)
        {
            Backspace_Click(sender, e);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Delete)
        {
            Clear_Click(sender, e);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Return || e.Key == Key.Enter)
        {
            Exit_Click(sender, e);
            e.Handled = true;
            return;
        }

        var digit = KeyToDigit(e.Key);
        if (digit is not null)
        {
            AddDigit(digit);
            e.Handled = true;
        }
    }

    private static string? KeyToDigit(Key key)
    {
        // Relies on D0–D9 and NumPad0–NumPad9 being consecutive in the Key enum; for example,
        // NumPad7 minus NumPad0 gives 7, which becomes "7".
        if (key >= Key.D0 && key <= Key.D9) return ((int)key - (int)Key.D0).ToString();
        if (key >= Key.NumPad0 && key <= Key.NumPad9) return ((int)key - (int)Key.NumPad0).ToString();
        return null;
    }

    private async void Exit_Click(object sender, RoutedEventArgs e)
    {
        // Passing true asks the service to also authorize a parent session, which only this action
        // requests.
        if (!await ValidatePinAsync(true))
        {
            return;
        }

        SelectedAction = ParentPinAction.ExitToDesktop;
        DialogResult = true;
        Close();
    }

    private async void OpenThirtyMinutes_Click(object sender, RoutedEventArgs e)
    {
        // Passing false verifies the PIN without authorizing a parent session.
        if (!await ValidatePinAsync(false))
        {
            return;
        }

        SelectedAction = ParentPinAction.OpenThirtyMinutes;
        DialogResult = true;
        Close();
    }

    private async void DeviceHealth_Click(object sender, RoutedEventArgs e)
    {
        if (!await ValidatePinAsync(false)) return;

        SelectedAction = ParentPinAction.DeviceHealth;
        DialogResult = true;
        Close();
    }

    private void SafetyContext_Click(object sender, RoutedEventArgs e)
    {
        // Refused during verification. The window opens only when the main window is MainWindow,
        // and it needs no PIN.
        if (_busy) return;
        if (Application.Current.MainWindow is MainWindow host)
        {
            var window = new SafetyContextWindow(host.Api) { Owner = this };
            window.ShowDialog();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Refused during verification, whose action closes the window itself on success.
        if (_busy) return;
        SelectedAction = ParentPinAction.None;
        DialogResult = false;
        Close();
    }

    private void ClearStatus()
    {
        StatusText.Text = string.Empty;
    }

    private void UpdatePinUi()
    {
        var pin = PinBox.Password ?? string.Empty;
        var length = pin.Length;

        // An empty box shows a placeholder. Otherwise the digits or space-separated dots are
        // shown, so three hidden digits appear as "● ● ●".
        PinPreviewText.Text = length == 0
            ? "PIN girin"
            : _showPin ? pin : string.Join(" ", Enumerable.Repeat("●", length));
        PinPreviewText.Opacity = length == 0 ? 0.55 : 1.0;
        PinLengthText.Text = $"{length}/{PinBox.MaxLength}";
        ShowHideButton.Content = _showPin ? "Gizle" : "Göster";
        PinHintText.Text = length switch
        {
            0 => "PIN’i tuşla veya klavyeden yaz. Sonra işlem seç.",
            < 4 => "PIN en az 4 haneli olmalı.",
            _ => "Hazır. PC’yi veli için açabilir, 30 dk ek süre verebilir veya sağlık kontrolü yapabilirsin.",
        };
    }

    private async Task<bool> ValidatePinAsync(bool authorizeParentSession)
    {
        // Returns false silently while another verification is awaiting.
        if (_busy) return false;

        var pin = (PinBox.Password ?? string.Empty).Trim();
        var length = pin.Length;
        // Rejects entries like "123" or "12a4" before any service call is made.
        if (length < 4 || length > 6 || !pin.All(char.IsDigit))
        {
            StatusText.Text = "Veli PIN’i 4-6 rakam olmalı.";
            PinBox.Focus();
            return false;
        }

        _busy = true;
        ExitButton.IsEnabled = false;
        ExtraTimeButton.IsEnabled = false;
        HealthButton.IsEnabled = false;
        StatusText.Text = "PIN güvenli Windows servisiyle doğrulanıyor...";
        try
        {
            // On failure the service message, or a fallback, is shown, and the PIN is selected so
            // the next typing replaces it.
            var result = await GuardServiceClient.VerifyPinAsync(pin, authorizeParentSession);
            if (result.Success) return true;
            StatusText.Text = string.IsNullOrWhiteSpace(result.Message)
                ? "PIN doğrulanamadı."
                : result.Message;
            PinBox.SelectAll();
            _replacePin = true;
            UpdatePinUi();
            PinBox.Focus();
            return false;
        }
        finally
        {
            // Runs on every exit path, so the action buttons are always re-enabled after the
            // await.
            _busy = false;
            ExitButton.IsEnabled = true;
            ExtraTimeButton.IsEnabled = true;
            HealthButton.IsEnabled = true;
        }
    }
}
