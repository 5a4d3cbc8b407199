/*
 * Covers the play timer through ApiClient: starting from the earned balance, parent grants,
 * emergency unlocks and stopping, online against the panel served by Stub and offline on the
 * device. Offline starts open a local session whose usage is queued and later sent by
 * FlushPendingOfflineEventsAsync, where each event_uuid is charged once. Most tests first earn
 * 1500 seconds with a perfect Matematik quiz.
 */
using Selviza.Desktop.Services;

namespace Selviza.Tests.Desktop;

public class TimerTests : PanelStubTest
{
    /// <summary>
    /// Pairs, fetches Matematik so its rules are stored, and passes 3 of 3, leaving 1500 seconds in
    /// the balance.
    /// </summary>
    private async Task EarnOnlineAsync()
    {
        await PairAsync();
        await Api.GetQuestionsOnlineAsync(Ada, "Matematik", 3);
        await Api.FinishQuizAsync(Ada, "Matematik", 3, 3);
    }

    [Fact]
    public async Task Online_StartFromBalance_StopReturnsTheRest()
    {
        await EarnOnlineAsync();

        // Starting without minutes moves the whole balance into the timer. The range allows for
        // seconds passing on the panel.
        var started = await Api.StartTimerStatusAsync(Ada);
        Assert.True(started.Success && started.Unlocked);
        Assert.InRange(started.RemainingSeconds, 1490, 1500);
        Assert.Equal(0, LocalStateService.GetBalance(Ada));
        Assert.True((await Api.GetTimerStatusAsync(Ada)).Unlocked);

        // Stopping with 600 seconds left returns them to the balance, so 1500 - 600 = 900 count as
        // used today.
        var stopped = await Api.StopTimerAsync(Ada, 600);
        Assert.Equal((false, 600, 600), (stopped.Unlocked, stopped.BalanceSeconds, LocalStateService.GetBalance(Ada)));
        var state = await Api.GetChildDailyStateAsync(Ada);
        Assert.Equal((600, 900, false), (state.BalanceSeconds, state.UsedSecondsToday, state.Unlocked));
    }

    [Fact]
    public async Task Online_ParentGrant_LeavesTheBalance()
    {
        await EarnOnlineAsync();

        // A 30-minute grant gives 1800 seconds and leaves the 1500-second balance alone.
        var started = await Api.StartTimerStatusAsync(Ada, 30);

        Assert.InRange(started.RemainingSeconds, 1790, 1800);
        Assert.Equal((1500, 1500), (started.BalanceSeconds, LocalStateService.GetBalance(Ada)));
        Assert.Equal(1800, (await Api.GetChildDailyStateAsync(Ada)).GrantedSecondsToday);
    }

    [Fact]
    public async Task Offline_StartFromBalance_StopRefunds_AndTheUsageSyncsOnce()
    {
        await EarnOnlineAsync();
        Stub.Stop();
        // The subjects page reads the day's state first; offline it is the device's own.
        Assert.Equal(1500, (await Api.GetChildDailyStateAsync(Ada)).BalanceSeconds);

        var started = await Api.StartTimerStatusAsync(Ada);
        // Offline the device computes the session itself, so exactly 1500 seconds remain.
        Assert.Equal((true, 1500, 0), (started.Unlocked, started.RemainingSeconds, LocalStateService.GetBalance(Ada)));
        var stopped = await Api.StopTimerAsync(Ada, 500);
        Assert.Equal(500, stopped.BalanceSeconds);
        Assert.Null(LocalStateService.GetActiveTimeSession(Ada));

        Stub.Start();
        // The stop queued 1500 - 500 = 1000 used seconds. After the flush the same event_uuid is
        // queued again, yet the panel balance still ends at 1500 - 1000 = 500.
        var usage = LocalStateService.ReadPendingTimeBatch().Single();
        await Api.FlushPendingOfflineEventsAsync(Ada);
        LocalStateService.AddPendingTimeUsage(Ada, Config.DeviceId, 1000, "retry", usage["event_uuid"]!.ToString());
        await Api.FlushPendingOfflineEventsAsync(Ada);
        Assert.Empty(LocalStateService.ReadPendingTimeBatch());
        Assert.Equal(500, Stub.Balance(Ada));
    }

    [Fact]
    public async Task Offline_CountdownEnd_QueuesTheUsageUpToTheSessionLength()
    {
        await EarnOnlineAsync();
        Stub.Stop();
        await Api.StartTimerStatusAsync(Ada);

        // Reporting 1600 seconds against a 1500-second session queues only 1500, so both balances
        // reach 0.
        Api.CompleteLocalTimeSession(Ada, 1600, "offline_time_end");

        Assert.Null(LocalStateService.GetActiveTimeSession(Ada));
        Stub.Start();
        await Api.FlushPendingOfflineEventsAsync(Ada);
        Assert.Equal((0, 0), (LocalStateService.GetBalance(Ada), Stub.Balance(Ada)));
    }

    [Fact]
    public async Task Offline_ParentGrant_IsQueuedAndItsRestGoesToTheBalance()
    {
        await PairAsync();
        Stub.Stop();

        var started = await Api.StartTimerStatusAsync(Ada, 15);
        // 15 minutes is 900 seconds, none of it taken from the balance, and the session is
        // recorded as a parent or command grant.
        Assert.Equal((true, 900, 0), (started.Success, started.RemainingSeconds, started.BalanceSeconds));
        Assert.Equal("parent_bonus_or_command", LocalStateService.GetActiveTimeSession(Ada)!.Source);
        await Api.StopTimerAsync(Ada, 300);

        // Without a current child the batch goes under the first event's child.
        Stub.Start();
        await Api.FlushPendingOfflineEventsAsync(0);
        // The 300 seconds left at the stop went to the balance on device and panel. The grant's
        // event time is the moment it was granted, within the last minute.
        Assert.Equal((300, 300), (LocalStateService.GetBalance(Ada), Stub.Balance(Ada)));
        var grant = Stub.Requests.Single(r => r.Endpoint == "offline_time_sync.php").Args["events"]!.AsArray().Single(e => e!["event_type"]!.ToString() == "parent_grant")!;
        Assert.InRange(DateTimeOffset.Parse(grant["event_time"]!.ToString()), DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task Offline_WithoutBalance_NothingStarts()
    {
        await PairAsync();
        Stub.Stop();

        var started = await Api.StartTimerStatusAsync(Ada);

        // With no balance and no grant, nothing starts and no session is written.
        Assert.False(started.Success || started.Unlocked);
        Assert.Null(LocalStateService.GetActiveTimeSession(Ada));
    }

    [Fact]
    public async Task Emergency_Online_ThreeMinutes_StopReturnsNothing()
    {
        await EarnOnlineAsync();

        var unlocked = await Api.EmergencyUnlockAsync(Ada);
        Assert.True(unlocked.Emergency && unlocked.Unlocked);
        // An emergency unlock gives 180 seconds without touching the balance, and stopping returns
        // nothing to it.
        Assert.InRange(unlocked.RemainingSeconds, 170, 180);

        var stopped = await Api.StopTimerAsync(Ada, 100);
        Assert.Equal((1500, 1500), (stopped.BalanceSeconds, LocalStateService.GetBalance(Ada)));
    }

    [Fact]
    public async Task Emergency_Offline_ThreeMinutesFromTheDevice_ReportedWhenOnline()
    {
        await EarnOnlineAsync();
        Stub.Stop();

        var unlocked = await Api.EmergencyUnlockAsync(Ada);
        Assert.Equal((true, 180), (unlocked.Emergency, unlocked.RemainingSeconds));
        await Api.StopTimerAsync(Ada, 100);
        Assert.Equal(1500, LocalStateService.GetBalance(Ada));

        Stub.Start();
        await Api.FlushPendingOfflineEventsAsync(Ada);
        var state = await Api.GetChildDailyStateAsync(Ada);
        // 180 - 100 = 80 emergency seconds are reported once the panel is back.
        Assert.Equal((1500, 80), (state.BalanceSeconds, state.EmergencyUsedSecondsToday));
    }
}
