/*
 * Drives the app's regular server contact on the UI dispatcher, once when started and then every 3
 * seconds. Each pulse sends a device heartbeat, saves the license state, runs queued remote
 * commands and acknowledges them, refreshes the current child's questions and timer state, and
 * starts a background sync. _busy drops a pulse while another is still running, and
 * _backgroundSyncBusy does the same for the sync. A failed heartbeat still pulls timer state for
 * the selected child so the host keeps applying it. An inactive license stops the timer and blocks
 * the host. Errors are swallowed, and the next tick retries.
 */
using System.Windows.Threading;
using Selviza.Desktop.Models;
using Selviza.Desktop.Views;

namespace Selviza.Desktop.Services;

public class HeartbeatService
{
    private readonly DispatcherTimer _timer;
    private readonly MainWindow _host;
    private bool _busy;
    private bool _backgroundSyncBusy;

    public HeartbeatService(MainWindow host)
    {
        _host = host;
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        _timer.Tick += async (_, _) => await PulseOnceAsync();
    }

    public void Start()
    {
        if (!_timer.IsEnabled)
        {
            _timer.Start();
        }
        // The task is discarded; a tick that fires while this first pulse runs sees _busy and
        // returns.
        _ = PulseOnceAsync(); // Connect immediately.
    }

    public void Stop()
    {
        if (_timer.IsEnabled)
        {
            _timer.Stop();
        }
    }

    public async Task PulseOnceAsync()
    {
        // Overlapping pulses are skipped, not queued, so a long pulse simply costs the ticks it
        // overlaps.
        if (_busy)
        {
            return;
        }

        _busy = true;
        try
        {
            var config = SessionState.Instance.Config;
            var currentChildId = SessionState.Instance.CurrentChild?.Id;
            var result = await _host.Api.DeviceHeartbeatAsync(
                config,
                currentChildId,
                _host.CurrentMode);

            if (!result.Success)
            {
                if (currentChildId.HasValue)
                {
                    var timer = await _host.Api.GetTimerStatusAsync(currentChildId.Value);
                    // Carries only timer fields, so ApplyServerRuntimeStateAsync sees default
                    // values for everything else in the result.
                    await _host.ApplyServerRuntimeStateAsync(new HeartbeatResult
                    {
                        TimerStatePresent = timer.Success,
                        TimerUnlocked = timer.Unlocked,
                        TimerRemainingSeconds = timer.RemainingSeconds,
                        TimerEmergency = timer.Emergency,
                        SleepLock = timer.SleepLock,
                        PenaltyActive = timer.PenaltyActive
                    });
                }
                return;
            }
            // License fields are saved on every successful heartbeat before they are checked, so
            // the stored config always reflects the latest answer.
            config.SubscriptionActive = result.LicenseActive;
            config.PackageEnd = result.PackageEnd;
            config.LicenseMessage = result.LicenseMessage;
            config.LicenseCheckedAt = DateTime.Now;
            ConfigService.Save(config);

            if (!result.LicenseActive)
            {
                // Stopping first keeps further ticks from running; pulses resume only after
                // another Start.
                Stop();
                _host.BlockDueToLicense(string.IsNullOrWhiteSpace(result.LicenseMessage)
                    ? "Paket süreniz dolmuş. Lütfen yenileme yapın."
                    : result.LicenseMessage);
                return;
            }
            
            foreach (var command in result.Commands)
            {
                // ok turns false only when ApplyOnceAsync throws; a returned error string still
                // counts as ok, and every command is acknowledged either way.
                bool ok = true;
                string? error = null;
                try
                {
                    error = await command.ApplyOnceAsync(
                        _host.ExecuteCommandAsync,
                        LocalStateService.WasCommandHandled,
                        LocalStateService.MarkCommandHandled);
                }
                catch (Exception ex)
                {
                    ok = false;
                    error = ex.Message;
                }
                await _host.Api.AckCommandAsync(config, command.Id, ok, error);
            }

            if (currentChildId.HasValue)
            {
                // The question queue is requested only when it is empty, and a failure here does
                // not stop the timer refresh below.
                if (SessionState.Instance.CurrentQuestions.Count == 0)
                {
                    try
                    {
                        await _host.Api.EnsureFamilyAsync(currentChildId.Value, forceGenerate: false);
                    }
                    catch
                    {
                        // Question queue refresh is retried by later pulses; never interrupt child mode.
                    }
                }

                // Timer fields overwrite the heartbeat result, so the host applies license,
                // command and timer data as one state.
                var timer = await _host.Api.GetTimerStatusAsync(currentChildId.Value);
                result.TimerStatePresent = timer.Success;
                result.TimerUnlocked = timer.Unlocked;
                result.TimerRemainingSeconds = timer.RemainingSeconds;
                result.TimerEmergency = timer.Emergency;
                result.SleepLock = timer.SleepLock;
                result.PenaltyActive = timer.PenaltyActive;
                await _host.ApplyServerRuntimeStateAsync(result);
                await _host.PollChildNotificationsAsync();
            }

            // Not awaited, so slow uploads don't delay the rest of the pulse; 0 stands for no
            // child and becomes null in the ping.
            SyncBackgroundAsync(currentChildId ?? 0);

            if (result.SyncDue)
            {
                await _host.RefreshChildrenAndCurrentChildAsync();
            }
        }
        catch (Exception)
        {
            // Silent retry next tick.
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task SyncBackgroundAsync(int childId)
    {
        if (_backgroundSyncBusy)
        {
            return;
        }

        _backgroundSyncBusy = true;
        try
        {
            // Ping, safety flush, offline-event flush and usage sync run in this order; if one
            // throws, the rest wait for the next pulse.
            await _host.Api.DevicePingAsync(
                SessionState.Instance.Config,
                childId > 0 ? childId : null,
                _host.CurrentMode,
                _host.CurrentRemainingSeconds);
            await _host.Api.FlushSafetyMatchesAsync();
            await _host.Api.FlushPendingOfflineEventsAsync(childId);
            await _host.SyncAppUsageAsync();
        }
        catch
        {
            // Local-first usage/safety caches retry on the next pulse.
        }
        finally
        {
            _backgroundSyncBusy = false;
        }
    }

    /// <summary>
    /// Example: {"minutes":15} gives 15, {"minutes":"20"} gives 20, while {"minutes":1.5}, a
    /// missing key or invalid JSON gives the fallback.
    /// </summary>
    public static int ReadMinutesFromPayload(string? payloadJson, int fallback)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return fallback;
        }
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(payloadJson);
            if (doc.RootElement.TryGetProperty("minutes", out var el))
            {
                if (el.ValueKind == System.Text.Json.JsonValueKind.Number && el.TryGetInt32(out var v))
                {
                    return v;
                }
                if (el.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(el.GetString(), out var s))
                {
                    return s;
                }
            }
        }
        catch
        {
        }
        return fallback;
    }
}
