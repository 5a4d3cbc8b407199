/*
 * Checks LocalStateService's file-backed state: sleep-window timing, per-subject rules and
 * failed-attempt locks, the time balance, the quiz and time outboxes, and recovery of timer
 * sessions left open by an interrupted run. Subject names fold to one key, so Matematik and
 * matematik share a rules file, and Türkçe, turkce and TÜRKÇE share a counter. Some tests write
 * the JSON files directly to show how broken or leftover files are handled.
 */
using System.Text.Json;
using Selviza.Desktop.Services;

namespace Selviza.Tests.Desktop;

public class LocalStateServiceTests : DesktopStateTest
{
    private static readonly string StateRoot = Path.Combine(DesktopTestFolder.Desktop, "state");

    [Fact]
    public void SleepWindow_PlainWrappedEqualAndInactive()
    {
        // Windows are placed around the present moment (UTC+3), so the result never depends on
        // the hour the test runs at.
        var now = DateTime.UtcNow.AddHours(3);
        string At(int hours) => now.AddHours(hours).ToString("HH:mm");
        Assert.True(LocalStateService.IsSleepTimeNow(At(-1), At(1), true));
        Assert.False(LocalStateService.IsSleepTimeNow(At(1), At(2), true));
        // When start is after end the window wraps past midnight. Here it runs from two hours
        // ahead round to one hour ahead, so it covers every moment except the hour between them,
        // including now.
        Assert.True(LocalStateService.IsSleepTimeNow(At(2), At(1), true));
        Assert.False(LocalStateService.IsSleepTimeNow(At(-1), At(1), false));
        // Equal start and end make an empty window, not a whole day.
        Assert.False(LocalStateService.IsSleepTimeNow(At(-1), At(-1), true));
        // Dot-separated times, with or without seconds, are read the same as HH:mm.
        Assert.True(LocalStateService.IsSleepTimeNow(now.AddHours(-1).ToString("HH.mm"), now.AddHours(1).ToString("HH.mm.ss"), true));
    }

    [Fact]
    public void Rules_AreClampedAndSharedBySubjectKey()
    {
        // Out-of-range values are clamped: 0, 300, 150, -5 and 20 come back as 10, 240, 100, 0 and
        // 10, and the lowercase subject finds them.
        LocalStateService.SaveRules(7, "Matematik", 0, 300, 150, -5, 20);
        var rules = LocalStateService.GetRules(7, "matematik");
        Assert.Equal((10, 240, 100, 0, 10), (rules.RequiredCount, rules.RewardMinutes, rules.PassPercent, rules.PerfectBonusMinutes, rules.MaxFailedAttempts));

        // A rules file that no longer parses falls back to the default 30 reward minutes instead
        // of throwing.
        File.WriteAllText(Path.Combine(StateRoot, "rules_7_matematik.json"), "{ broken");
        Assert.Equal(30, LocalStateService.GetRules(7, "Matematik").RewardMinutes);
    }

    [Fact]
    public void FailedAttempts_LockTheSubjectAtTheCap()
    {
        // All three spellings count on the turkce key, and the lock appears only when the count
        // reaches the cap of 3.
        Assert.Equal(1, LocalStateService.RecordFailedAttempt(7, "Türkçe", 3));
        Assert.Equal(2, LocalStateService.RecordFailedAttempt(7, "turkce", 3));
        Assert.DoesNotContain("turkce", LocalStateService.LockedSubjects(7));
        Assert.Equal(3, LocalStateService.RecordFailedAttempt(7, "TÜRKÇE", 3));
        Assert.Contains("turkce", LocalStateService.LockedSubjects(7));
        Assert.Equal(3, LocalStateService.FailedAttempts(7)["turkce"]);

        // A cap of 0 locks the subject on its first failure.
        LocalStateService.RecordFailedAttempt(7, "İngilizce", 0);
        Assert.Contains("ingilizce", LocalStateService.LockedSubjects(7));
    }

    [Fact]
    public void Balance_DayFileWithoutPermit_MergeKeepsPendingLocalTime()
    {
        // With no pending local events the server value wins (200). With pending events the larger
        // value is kept, so 100 leaves 200 and 900 replaces it. Consuming 5000 of 900 stops at 0.
        Assert.Equal(600, LocalStateService.AddBalance(7, 600));
        Assert.Equal(600, LocalStateService.GetBalance(7));
        Assert.Equal(200, LocalStateService.MergeServerBalance(7, 200, hasPending: false));
        Assert.Equal(200, LocalStateService.MergeServerBalance(7, 100, hasPending: true));
        Assert.Equal(900, LocalStateService.MergeServerBalance(7, 900, hasPending: true));
        Assert.Equal(0, LocalStateService.ConsumeBalance(7, 5000));
        Assert.Equal(0, LocalStateService.GetBalance(7));
    }

    [Fact]
    public void Outboxes_QueueInOrderAndDrain()
    {
        LocalStateService.AddPendingQuiz(new { client_event_id = "a" });
        LocalStateService.AddPendingQuiz(new { client_event_id = "b" });
        // The outbox is first in, first out: a batch of one returns a, and removing two drains
        // both.
        Assert.Equal("a", LocalStateService.ReadPendingQuizBatch(1).Single()["client_event_id"]!.ToString());
        LocalStateService.RemovePendingQuizBatch(2);
        Assert.Empty(LocalStateService.ReadPendingQuizBatch());

        // The repeated event-1 is stored once and the zero-second usage is dropped, leaving a used
        // event followed by the parent grant.
        LocalStateService.AddPendingTimeUsage(7, "dev", 120, "x", "event-1");
        LocalStateService.AddPendingTimeUsage(7, "dev", 120, "x", "event-1");
        LocalStateService.AddPendingTimeUsage(7, "dev", 0, "x");
        LocalStateService.AddPendingParentGrant(7, "dev", 1800, "");
        var batch = LocalStateService.ReadPendingTimeBatch();
        Assert.Equal(["used", "parent_grant"], batch.Select(e => e["event_type"]!.ToString()));
        Assert.True(LocalStateService.HasLegacyPendingEvents());
        // Acknowledging event-1 removes only that usage. The parent grant stays, with its
        // local_parent_panel source, until its batch is removed.
        LocalStateService.AckLegacyTimeEvents(["event-1"]);
        Assert.Equal("local_parent_panel", LocalStateService.ReadPendingTimeBatch().Single()["source"]!.ToString());
        LocalStateService.RemovePendingTimeBatch(1);
        Assert.False(LocalStateService.HasLegacyPendingEvents());
    }

    [Fact]
    public void InterruptedSessions_AreBoundedByTheStartDayAndQueued()
    {
        // Started at 23:50 (UTC+3) two days ago: only the 600 seconds to that midnight count.
        var started = DateTime.UtcNow.AddHours(3).Date.AddDays(-2).ToString("yyyy-MM-dd") + "T23:50:00+03:00";
        WriteSession(7, 3600, started, "offline_earned_time");
        WriteSession(8, 3600, started, "offline_emergency_unlock");
        WriteSession(0, 3600, started, "offline_earned_time");

        var recovered = LocalStateService.RecoverInterruptedTimeSessions("dev").OrderBy(x => x.ChildId).ToList();
        // 23:50 to midnight gives 600 used seconds and 3600 - 600 = 3000 remaining for both
        // children. The child 0 file is skipped and left on disk.
        Assert.Equal([(7, 600, 3000), (8, 600, 3000)], recovered.Select(x => (x.ChildId, x.UsedSeconds, x.RemainingSeconds)));
        // Only one usage is queued, from the earned-time session. The emergency session is
        // recovered without a usage event.
        var usage = LocalStateService.ReadPendingTimeBatch().Single();
        Assert.Equal("legacy_recovered_time", usage["source"]!.ToString());
        Assert.Equal(600, ((JsonElement)usage["used_seconds"]!).GetInt32());
        Assert.Null(LocalStateService.GetActiveTimeSession(7));
        Assert.True(File.Exists(Path.Combine(StateRoot, "active_time_0.json")));
    }

    private static void WriteSession(int childId, int seconds, string startedAt, string source)
    {
        Directory.CreateDirectory(StateRoot);
        // Writes the session file in the shape recovery reads, mixing PascalCase and snake_case
        // keys.
        File.WriteAllText(Path.Combine(StateRoot, $"active_time_{childId}.json"),
            JsonSerializer.Serialize(new Dictionary<string, object> { ["SessionId"] = "s" + childId, ["ChildId"] = childId, ["started_seconds"] = seconds, ["started_at"] = startedAt, ["Source"] = source }));
    }
}
