/*
 * Runs ApiClient's heartbeat-side calls against the panel served by Stub after PairAsync, and
 * checks how the replies land in SessionState and LocalStateService. A command arrives in a
 * heartbeat, is applied once through DeviceCommand.ApplyOnceAsync with the local handled-command
 * record, and is then acknowledged, after which the panel stops sending it. The other tests cover
 * the sleep window, notification read and dismiss state, app rules, update checks, safety keywords
 * and the background sync calls.
 */
using Selviza.Desktop.Models;
using Selviza.Desktop.Services;

namespace Selviza.Tests.Desktop;

public class HeartbeatTests : PanelStubTest
{
    [Fact]
    public async Task Heartbeat_ReportsTheInactiveLicence_ThenCommandsTimerAndAcks()
    {
        // Before pairing the heartbeat fails outright. After pairing it succeeds but reports an
        // inactive licence with a message.
        Assert.False((await Api.DeviceHeartbeatAsync(Config, Ada, "child_select")).Success);
        await PairAsync();

        var blocked = await Api.DeviceHeartbeatAsync(Config, Ada, "child_select");
        Assert.True(blocked.Success);
        Assert.False(blocked.LicenseActive);
        Assert.Contains("Paket", blocked.LicenseMessage);

        // Turning the subscription on, queuing an add_time command and starting a 10-minute grant
        // lets one heartbeat show an active licence, a running unlocked timer and that single
        // command.
        Stub.SubscriptionActive = true;
        var id = Stub.QueueCommand("add_time", "{\"minutes\":15}");
        await Api.StartTimerStatusAsync(Ada, 10);
        var beat = await Api.DeviceHeartbeatAsync(Config, Ada, "child_mode");
        Assert.True(beat.LicenseActive);
        Assert.False(beat.SyncDue);
        Assert.True(beat.TimerStatePresent && beat.TimerUnlocked);
        var command = beat.Commands.Single();
        Assert.Equal((id, "add_time", "{\"minutes\":15}"), (command.Id, command.CommandType, command.PayloadJson));

        // As HeartbeatService runs and acknowledges each command.
        var error = await command.ApplyOnceAsync(_ => Task.CompletedTask, LocalStateService.WasCommandHandled, LocalStateService.MarkCommandHandled);
        // The command is marked handled before the acknowledgement, so the next heartbeat carries
        // no commands and a repeat would also be refused locally.
        await Api.AckCommandAsync(Config, command.Id, true, error);
        Assert.True(LocalStateService.WasCommandHandled(id));
        Assert.Empty((await Api.DeviceHeartbeatAsync(Config, Ada, "child_mode")).Commands);
    }

    [Fact]
    public async Task SleepWindow_StaysWhenTheRepliesCarryNone()
    {
        // Ada's window is not set on the panel, so she keeps the device's 22:00-08:00.
        await PairAsync();
        var ada = SessionState.Instance.LoadedChildren[0];

        // A reply without window fields must not overwrite the loaded child. The daily state
        // likewise reports the device window and leaves the child object untouched.
        await Api.DeviceHeartbeatAsync(Config, Ada, "child_mode");
        Assert.Equal(("22:00", "08:00"), (ada.SleepModeStart, ada.SleepModeEnd));
        var state = await Api.GetChildDailyStateAsync(Ada);
        Assert.Equal(("22:00", "08:00", "22:00"), (state.SleepModeStart, state.SleepModeEnd, ada.SleepModeStart));
    }

    [Fact]
    public async Task ApplyOnce_RunsAnIdOnce_AndAFailureStaysUnhandled()
    {
        var runs = 0;
        var command = new DeviceCommand { Id = 41 };
        Task Run(DeviceCommand _) { runs++; return Task.CompletedTask; }

        // The first call runs the action and returns null. The second finds id 41 marked handled
        // and returns already_handled_locally without running it, so runs stays 1.
        Assert.Null(await command.ApplyOnceAsync(Run, LocalStateService.WasCommandHandled, LocalStateService.MarkCommandHandled));
        Assert.Equal("already_handled_locally", await command.ApplyOnceAsync(Run, LocalStateService.WasCommandHandled, LocalStateService.MarkCommandHandled));
        Assert.Equal(1, runs);

        var failing = new DeviceCommand { Id = 42 };
        // The action's exception propagates and id 42 is not marked, so a later heartbeat can
        // apply it again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => failing.ApplyOnceAsync(_ => throw new InvalidOperationException(), LocalStateService.WasCommandHandled, LocalStateService.MarkCommandHandled));
        Assert.False(LocalStateService.WasCommandHandled(42));
    }

    [Fact]
    public async Task Notifications_AsTheCentreShowsThem_ReadOnce_DeletedStayHidden()
    {
        await PairAsync();
        // Filters the way the notification centre does, keeping ids above zero that have not been
        // dismissed locally.
        async Task<List<ChildNotification>> LoadAsync() => (await Api.GetChildNotificationsAsync(Ada, 30))
            .Where(x => x.Id > 0 && !LocalStateService.WasNotificationDismissed(Ada, x.Id)).ToList();

        var first = await LoadAsync();
        Assert.Equal([("Yeni ders", false), ("Aferin!", false)], first.Select(n => (n.Title, n.IsRead)));
        foreach (var notification in first)
        {
            // Each notification is marked shown locally and read on the panel. Dismissing the
            // first then hides it, while the second comes back read and can no longer be marked
            // shown.
            Assert.True(LocalStateService.TryMarkNotificationShown(Ada, notification.Id));
            await Api.MarkChildNotificationReadAsync(Ada, notification.Id);
        }
        LocalStateService.DismissNotification(Ada, first[0].Id);

        var second = await LoadAsync();
        Assert.Equal([("Aferin!", true)], second.Select(n => (n.Title, n.IsRead)));
        Assert.False(LocalStateService.TryMarkNotificationShown(Ada, second[0].Id));
    }

    [Fact]
    public async Task AppRules_ForTheChild()
    {
        await PairAsync();

        var rules = await Api.GetAppRulesAsync(Ada);

        var game = rules.Single(r => r.IsBlocked);
        Assert.Equal(("Oyun Dünyası", "oyundunyasi"), (game.AppName, game.NormalizedProcessName));
        Assert.True(rules.Single(r => !r.IsBlocked).IsAlwaysAllowed);
        // Child id 0 yields no rules without reaching the panel, which is why app_rules.php counts
        // only one request.
        Assert.Empty(await Api.GetAppRulesAsync(0));
        Assert.Equal(1, Sent("app_rules.php"));
    }

    [Fact]
    public async Task UpdateCheck_AgainstTheLatestVersion()
    {
        await PairAsync();

        // The config version is behind 66.1.0 without being forced. Asking with 66.1.0 itself
        // reports no update, and 65.9.1 is marked as forced.
        var update = await Api.GetUpdateInfoAsync(Config.AppVersion);
        Assert.True(update!.Success && update.UpdateAvailable);
        Assert.Equal(("66.1.0", false), (update.LatestVersion, update.ForceUpdate));
        Assert.False((await Api.GetUpdateInfoAsync("66.1.0"))!.UpdateAvailable);
        Assert.True((await Api.GetUpdateInfoAsync("65.9.1"))!.ForceUpdate);
    }

    [Fact]
    public async Task SafetyKeywords_AndBackgroundSync()
    {
        await PairAsync();
        SessionState.Instance.CurrentChild = SessionState.Instance.LoadedChildren[0];

        var keywords = await Api.SyncSafetyKeywordsAsync();
        // Each keyword keeps the match mode and context-word count the panel sent.
        Assert.Equal([("kavga", "word", 5), ("free vpn", "phrase", 7)], keywords.Select(k => (k.Keyword, k.MatchMode, k.ContextWords)));

        // The heartbeat's background sync: ping, safety flush (no window titles off Windows), offline flush.
        await Api.DevicePingAsync(Config, Ada, "child_mode", 120);
        await Api.FlushSafetyMatchesAsync();
        await Api.FlushPendingOfflineEventsAsync(Ada);
        Assert.Equal((1, 0), (Sent("device_ping.php"), Sent("safety_report_event.php")));
    }
}
