using Selviza.Desktop.Models;
using Selviza.Desktop.Services;
using Selviza.Desktop.Views;
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Selviza.Desktop.Services;

/// <summary>
/// Cihaz heartbeat ve uzak komut polling servisi.
/// </summary>
public class HeartbeatService
{
    private readonly MainWindow _host;
    private readonly DispatcherTimer _timer;
    private bool _busy;

    public HeartbeatService(MainWindow host)
    {
        _host = host;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // Ticks every 3 seconds; a tick that arrives while a pulse is still running returns at
        // once through the busy flag.
        _timer.Tick += async (_, _) => await PulseOnceAsync();
    }

    public void Start()
    {
        if (!_timer.IsEnabled)
            _timer.Start();

        // The first pulse runs immediately instead of waiting one interval.
        _ = PulseOnceAsync();
    }

    public void Stop()
    {
        if (_timer.IsEnabled)
            _timer.Stop();
    }

    public async Task PulseOnceAsync()
    {
        // The flag is only touched on the dispatcher thread, so a plain bool is enough to stop
        // overlapping pulses.
        if (_busy) return;
        _busy = true;

        try
        {
            var config = SessionState.Instance.Config;
            var currentChildId = SessionState.Instance.CurrentChild?.Id;

            await _host.Api.DevicePingAsync(config, currentChildId, _host.CurrentMode, _host.CurrentRemainingSeconds);
            await _host.Api.FlushPendingOfflineEventsAsync(currentChildId ?? 0);

            var result = await _host.Api.DeviceHeartbeatAsync(config, currentChildId, _host.CurrentMode);
            // A failed heartbeat leaves stored licence data unchanged and skips commands for this
            // round.
            if (!result.Success) return;

            // Heartbeat her geldiğinde abonelik ve bitiş tarihi güncellenir.
            // 200 dönse bile abonelik bitmişse kilit ekranı göstermeliyiz.
            config.SubscriptionActive = result.LicenseActive;
            config.PackageEnd = result.PackageEnd;
            config.LicenseMessage = result.LicenseMessage;
            config.LicenseCheckedAt = DateTime.Now;
            ConfigService.Save(config);

            // With the licence inactive, polling stops before any command is run, and the lock
            // screen shows the server's message or a default.
            if (!result.LicenseActive)
            {
                Stop();
                _host.BlockDueToLicense(string.IsNullOrWhiteSpace(result.LicenseMessage)
                    ? "Paket süreniz dolmuş. Lütfen yenileme yapın."
                    : result.LicenseMessage);
                return;
            }

            foreach (var command in result.Commands)
            {
                // Commands already marked as handled are acknowledged again without re-running, so
                // a repeated delivery after a lost ack has no second effect.
                if (command.Id > 0 && LocalStateService.WasCommandHandled(command.Id))
                {
                    await _host.Api.AckCommandAsync(config, command.Id, true, "already_handled_locally");
                    continue;
                }

                var ok = true;
                string? message = null;

                try
                {
                    await _host.ExecuteCommandAsync(command);
                    // A command is marked handled only after it ran without throwing; commands
                    // with id 0 or below are never recorded and so run each time they arrive.
                    if (command.Id > 0)
                        LocalStateService.MarkCommandHandled(command.Id);
                }
                catch (Exception ex)
                {
                    ok = false;
                    message = ex.Message;
                }

                await _host.Api.AckCommandAsync(config, command.Id, ok, message);
            }

            // Runtime state and notifications are applied only while a child is selected.
            if (currentChildId.HasValue)
            {
                await _host.ApplyServerRuntimeStateAsync(result);
                await _host.PollChildNotificationsAsync();
            }

            if (result.SyncDue)
            {
                await _host.RefreshChildrenAndCurrentChildAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Accepts "minutes" as a JSON number or numeric string, for example {"minutes":"15"} gives 15;
    /// anything else returns the fallback.
    /// </summary>
    public static int ReadMinutesFromPayload(string? payloadJson, int fallback)
    {
        if (string.IsNullOrWhiteSpace(payloadJson)) return fallback;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(payloadJson);
            if (doc.RootElement.TryGetProperty("minutes", out var minutes))
            {
                if (minutes.ValueKind == System.Text.Json.JsonValueKind.Number && minutes.TryGetInt32(out var value))
                    return value;
                if (minutes.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(minutes.GetString(), out value))
                    return value;
            }
        }
        catch
        {
            // Payload JSON değilse komutU varsayılan süreyle çalıştır.
        }

        return fallback;
    }
}
