/*
 * The child-mode kiosk: a maximized, borderless, topmost window holding the page frame. It creates
 * the API client, the question service and the heartbeat, recovers interrupted time sessions,
 * loads the cached children and the saved theme, turns the child-mode restrictions on, ends any
 * parent pause with the guard and opens the child picker; once paired the heartbeat starts. PC
 * time hides the window while a one-second countdown runs, and the window shows again at its end.
 * Pages, dialogs and the heartbeat reach the session through the members below.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Selviza.Desktop.Models;
using Selviza.Desktop.Pages;
using Selviza.Desktop.Services;

namespace Selviza.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every this many countdown seconds the running apps are checked and counted.
    /// </summary>
    private const int AppScanSeconds = 5;

    private readonly HeartbeatService _heartbeat;
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Dictionary<string, int> _appUsageSeconds = new();
    private List<AppRule> _appRules = new();
    private NotificationCenterWindow? _notificationWindow;
    private int _parentDialogs;
    private bool _unlockedByParent;

    public ApiClient Api { get; private set; }
    public QuestionService Questions { get; private set; }
    public int CurrentRemainingSeconds { get; private set; }

    /// <summary>
    /// The mode the heartbeat and the ping report: the running time, or the page on screen.
    /// </summary>
    public string CurrentMode => _countdown.IsEnabled
        ? (_unlockedByParent ? "parent_unlocked" : "unlocked")
        : MainFrame.Content switch
        {
            QuizPage => "quiz",
            SubjectsPage or ResultPage => "subjects",
            _ => "child_select"
        };

    public bool IsDarkModeEnabled => SessionState.Instance.Config.DarkModeEnabled;

    public MainWindow()
    {
        InitializeComponent();
        Api = new ApiClient(SessionState.Instance.Config);
        Questions = new QuestionService(Api);
        _heartbeat = new HeartbeatService(this);
        _countdown.Tick += async (_, _) => await CountdownTickAsync();
        MainFrame.Navigated += (_, e) =>
        {
            // The pages follow the theme's text colour whatever their own XAML sets.
            (e.Content as Page)?.SetResourceReference(Page.ForegroundProperty, "PrimaryTextBrush");
            // Pages are always opened anew: no back entries to pile up or to go back to by key.
            while (MainFrame.CanGoBack) MainFrame.RemoveBackEntry();
        };
        // A second copy calls Shutdown in App.OnStartup, yet WPF still builds this window from
        // StartupUri; its shutdown runs before Loaded, so the start work waits for Loaded.
        Loaded += (_, _) => StartChildMode();
    }

    private void StartChildMode()
    {
        var config = SessionState.Instance.Config;
        // The device took a session's whole length at its start, so the part a restart cut off
        // goes back to the balance.
        foreach (var session in LocalStateService.RecoverInterruptedTimeSessions(config.DeviceId))
            if (LocalStateService.ShouldReturnRemainingToBalance(session.Source))
                LocalStateService.AddBalance(session.ChildId, session.RemainingSeconds);
        SessionState.Instance.LoadedChildren = new CacheService().LoadChildren(config.ParentUserId);
        ThemePalette.Apply(Application.Current.Resources, config.DarkModeEnabled);
        LockdownService.EnableChildRestrictions();
        _ = GuardServiceClient.ResumeChildModeAsync();
        MainFrame.Navigate(new ChildSelectPage());

        if (config.ParentUserId <= 0 || config.PairingSetupPending) return;
        // A saved inactive licence blocks at once; the heartbeat still asks the panel, whose answer
        // is saved, so a renewed licence is seen.
        if (!config.SubscriptionActive)
            BlockDueToLicense(string.IsNullOrWhiteSpace(config.LicenseMessage)
                ? "Paket süreniz dolmuş. Lütfen yenileme yapın."
                : config.LicenseMessage);
        _heartbeat.Start();
    }

    public void ToggleDarkMode()
    {
        var config = SessionState.Instance.Config;
        config.DarkModeEnabled = !config.DarkModeEnabled;
        ConfigService.Save(config);
        ThemePalette.Apply(Application.Current.Resources, config.DarkModeEnabled);
    }

    public void NavigateToSubjects() => MainFrame.Navigate(new SubjectsPage());

    public async Task RefreshAppRulesForCurrentChildAsync()
    {
        var child = SessionState.Instance.CurrentChild;
        _appRules = child == null ? new List<AppRule>() : await Api.GetAppRulesAsync(child.Id);
    }

    /// <summary>
    /// After pairing the config holds a new address and account, so the clients are built anew.
    /// </summary>
    public void RefreshServices()
    {
        Api = new ApiClient(SessionState.Instance.Config);
        Questions = new QuestionService(Api);
    }

    public void StartHeartbeatAfterLogin() => _heartbeat.Start();

    /// <summary>
    /// While a scope is open the kiosk stays off the top, so the parent's dialog can be used.
    /// </summary>
    public IDisposable EnterParentDialogMode()
    {
        _parentDialogs++;
        Topmost = false;
        return new ParentDialogScope(this);
    }

    private sealed class ParentDialogScope(MainWindow window) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (--window._parentDialogs == 0) window.Topmost = true;
        }
    }

    /// <summary>
    /// The PIN window has already opened the parent pause with the guard, so the guard lets the
    /// app close.
    /// </summary>
    public async void ExitToDesktop()
    {
        _heartbeat.Stop();
        await StopTimeAsync();
        LockdownService.DisableChildRestrictions();
        Application.Current.Shutdown();
    }

    public void OpenDeviceHealth()
    {
        using (EnterParentDialogMode())
            new DeviceHealthWindow { Owner = this }.ShowDialog();
    }

    public async Task CheckUpdatesNowAsync()
    {
        var version = SessionState.Instance.Config.AppVersion;
        var info = await Api.GetUpdateInfoAsync(version);
        var text = info == null || !info.Success
            ? "Güncelleme kontrol edilemedi: " + (string.IsNullOrWhiteSpace(info?.ErrorMessage) ? "sunucu yanıt vermedi." : info.ErrorMessage)
            : info.UpdateAvailable
                ? $"Yeni sürüm var: {info.LatestVersion}\nİndirme adresi: {info.DownloadUrl}"
                : $"Uygulama güncel ({version}).";
        MessageBox.Show(text, "Selviza", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// PC time from the current child's balance.
    /// </summary>
    public async Task StartAvailableTimeAsync()
    {
        var child = SessionState.Instance.CurrentChild;
        if (child == null || !TimeAllowed()) return;
        _unlockedByParent = false;
        ApplyStartedTimer(await Api.StartTimerStatusAsync(child.Id));
    }

    /// <summary>
    /// Returns the refusal, or null when the time started.
    /// </summary>
    public async Task<string?> UnlockForMinutesAsync(int minutes, bool byParent)
    {
        var child = SessionState.Instance.CurrentChild;
        if (child == null) return "Seçili çocuk yok.";
        if (!TimeAllowed()) return InactiveLicenceMessage;
        _unlockedByParent = byParent;
        return ApplyStartedTimer(await Api.StartTimerStatusAsync(child.Id, minutes));
    }

    /// <summary>
    /// A started timer hides the kiosk for its seconds and gives null; a refusal shows its message
    /// and gives it back.
    /// </summary>
    public string? ApplyStartedTimer(TimerStatus status)
    {
        if (status.Success && status.Unlocked && status.RemainingSeconds > 0)
        {
            StartCountdown(status.RemainingSeconds);
            return null;
        }
        var message = string.IsNullOrWhiteSpace(status.Message) ? "Süre başlatılamadı." : status.Message;
        MessageBox.Show(this, message, "Selviza", MessageBoxButton.OK, MessageBoxImage.Information);
        return message;
    }

    private const string InactiveLicenceMessage = "Paket aktif değil; süre başlatılamaz.";

    private bool TimeAllowed()
    {
        if (SessionState.Instance.Config.SubscriptionActive) return true;
        MessageBox.Show(this, InactiveLicenceMessage, "Selviza", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private void StartCountdown(int seconds)
    {
        CurrentRemainingSeconds = seconds;
        _countdown.Start();
        Hide();
    }

    private async Task CountdownTickAsync()
    {
        CurrentRemainingSeconds = Math.Max(0, CurrentRemainingSeconds - 1);
        if (CurrentRemainingSeconds % AppScanSeconds == 0) ScanRunningApps(AppScanSeconds);
        if (CurrentRemainingSeconds == 0) await LockAsync();
    }

    /// <summary>
    /// Blocked apps that are not always allowed are closed; the other windowed apps are counted.
    /// </summary>
    private void ScanRunningApps(int seconds)
    {
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.Id == Environment.ProcessId || process.MainWindowHandle == IntPtr.Zero) continue;
                    var name = process.ProcessName.ToLowerInvariant();
                    var rule = _appRules.FirstOrDefault(r => r.NormalizedProcessName == name);
                    if (rule is { IsBlocked: true, IsAlwaysAllowed: false })
                        process.Kill();
                    else
                        _appUsageSeconds[name] = _appUsageSeconds.GetValueOrDefault(name) + seconds;
                }
                catch
                {
                    // A process that has ended or is protected is skipped.
                }
            }
        }
    }

    public async Task SyncAppUsageAsync()
    {
        if (_appUsageSeconds.Count == 0) return;
        var usage = new Dictionary<string, int>(_appUsageSeconds);
        _appUsageSeconds.Clear();
        await Api.ReportClientLogAsync("app_usage", JsonSerializer.Serialize(new
        {
            child_id = SessionState.Instance.CurrentChild?.Id ?? 0,
            apps = usage
        }));
    }

    /// <summary>
    /// Ends the running time and keeps what is left. Time the device started is closed on the
    /// device, its use queued for the offline flush and a non-emergency rest put back in the
    /// balance; time the panel started stops with the panel.
    /// </summary>
    private async Task StopTimeAsync()
    {
        if (!_countdown.IsEnabled) return;
        _countdown.Stop();
        var child = SessionState.Instance.CurrentChild;
        var session = child == null ? null : LocalStateService.GetActiveTimeSession(child.Id);
        if (session != null)
        {
            var remaining = Math.Clamp(CurrentRemainingSeconds, 0, session.StartedSeconds);
            Api.CompleteLocalTimeSession(session.ChildId, session.StartedSeconds - remaining, "offline_time_stop");
            if (LocalStateService.ShouldReturnRemainingToBalance(session.Source))
                LocalStateService.AddBalance(session.ChildId, remaining);
        }
        else if (child != null) await Api.StopTimerAsync(child.Id, CurrentRemainingSeconds);
        CurrentRemainingSeconds = 0;
        _unlockedByParent = false;
    }

    private async Task LockAsync()
    {
        var wasRunning = _countdown.IsEnabled;
        await StopTimeAsync();
        if (!wasRunning) return;
        Show();
        Activate();
        if (SessionState.Instance.CurrentChild != null) NavigateToSubjects();
    }

    public async Task ApplyServerRuntimeStateAsync(HeartbeatResult result)
    {
        // The panel never saw time that the device started, so its "not unlocked" leaves that running.
        var child = SessionState.Instance.CurrentChild;
        var deviceTimeRunning = child != null && LocalStateService.GetActiveTimeSession(child.Id) != null;
        if (result.SleepLock || result.PenaltyActive || (result.TimerStatePresent && !result.TimerUnlocked && !deviceTimeRunning))
        {
            await LockAsync();
            return;
        }
        if (!result.TimerStatePresent || !result.TimerUnlocked || result.TimerRemainingSeconds <= 0) return;
        if (_countdown.IsEnabled)
            CurrentRemainingSeconds = result.TimerRemainingSeconds;
        else if (SessionState.Instance.Config.SubscriptionActive)
            StartCountdown(result.TimerRemainingSeconds);
    }

    public async void BlockDueToLicense(string message)
    {
        await LockAsync();
        // A subjects page drawn before the block is drawn again, with every subject closed.
        if (MainFrame.Content is SubjectsPage) NavigateToSubjects();
        MessageBox.Show(this, message, "Selviza", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// "add_time" opens the payload's minutes (30 without one), "lock" ends the time; a refused
    /// "add_time" or any other type throws, so its ack reports the failure.
    /// </summary>
    public async Task ExecuteCommandAsync(DeviceCommand command)
    {
        switch (command.CommandType)
        {
            case "add_time":
                var refusal = await UnlockForMinutesAsync(HeartbeatService.ReadMinutesFromPayload(command.PayloadJson, 30), true);
                if (refusal != null) throw new InvalidOperationException(refusal);
                break;
            case "lock":
                await LockAsync();
                break;
            default:
                throw new NotSupportedException("Bilinmeyen komut: " + command.CommandType);
        }
    }

    public async Task PollChildNotificationsAsync()
    {
        var child = SessionState.Instance.CurrentChild;
        if (child == null || _notificationWindow != null) return;
        var notifications = await Api.GetChildNotificationsAsync(child.Id);
        if (!notifications.Any(n => n.Id > 0 && !n.IsRead
                && !LocalStateService.WasNotificationShown(child.Id, n.Id)
                && !LocalStateService.WasNotificationDismissed(child.Id, n.Id)))
            return;
        _notificationWindow = new NotificationCenterWindow(child, Api) { Owner = IsVisible ? this : null };
        _notificationWindow.Closed += (_, _) => _notificationWindow = null;
        _notificationWindow.Show();
    }

    public async Task RefreshChildrenAndCurrentChildAsync()
    {
        var config = SessionState.Instance.Config;
        var children = (await Api.GetChildrenAsync(config.ParentUserId)).Where(c => c.IsActive).ToList();
        // An empty answer (offline or failed) keeps the list that is there.
        if (children.Count == 0) return;
        SessionState.Instance.LoadedChildren = children;
        var current = SessionState.Instance.CurrentChild;
        if (current != null)
            SessionState.Instance.CurrentChild = children.FirstOrDefault(c => c.Id == current.Id) ?? current;
        new CacheService().SaveChildren(config.ParentUserId, children);
    }
}
