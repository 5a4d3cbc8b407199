using System.Text.Json.Nodes;
using Selviza.Desktop.Models;
using Selviza.Desktop.Services;

namespace Selviza.Tests.Desktop;

public class FamilyLedgerTests : IDisposable
{
    private const int Child = 4;
    private readonly string _directory = Directory.CreateTempSubdirectory("ledger-").FullName;
    private long _now = DateTimeOffset.Parse("2026-03-10T10:00:00+03:00").ToUnixTimeMilliseconds();
    private readonly FamilyLedger _ledger;

    public FamilyLedgerTests() => _ledger = new FamilyLedger(_directory, () => _now);

    public void Dispose() => Directory.Delete(_directory, true);

    private static long N(JsonNode? value) => FamilyLedger.N(value);

    private JsonObject Permit(long balance = 1800, long expiresInSeconds = 3600, int child = Child) => new()
    {
        ["child_id"] = child, ["budget_id"] = 11, ["budget_token"] = "token", ["instance_id"] = _ledger.Instance,
        ["budget_active"] = true, ["budget_date"] = FamilyLedger.Day(_now), ["expires_at_ms"] = _now + expiresInSeconds * 1000,
        ["balance_seconds"] = balance,
        ["reward_rules"] = JsonNode.Parse("""
            {"pass_percent":70,"max_failed_attempts":2,"perfect_bonus_minutes":5,"max_single_reward_minutes":20,"max_daily_reward_minutes":30,
             "subjects":{"matematik":{"question_count":10,"minutes":20},"turkce":{"question_count":10,"minutes":20},"ingilizce":{"question_count":10,"minutes":20}}}
            """)
    };

    private void Activate(JsonObject? permit = null) => _ledger.Activate(Child, permit ?? Permit(), _ledger.Revision(Child));

    private JsonObject Quiz(string id, string subject, int correct, JsonObject? server = null) => _ledger.Quiz(Child, new JsonObject
    {
        ["client_quiz_id"] = id, ["client_quiz_date"] = FamilyLedger.Day(_now), ["subject"] = subject, ["total_count"] = 10, ["correct_count"] = correct
    }, server);

    [Fact]
    public void Permit_IsCheckedOnActivateAndUse()
    {
        Assert.Throws<InvalidOperationException>(() => Activate(Permit(child: 5)));
        var otherDay = Permit(); otherDay["budget_date"] = "2026-03-09";
        Assert.Throws<InvalidOperationException>(() => Activate(otherDay));
        var otherInstance = Permit(); otherInstance["instance_id"] = "elsewhere";
        Assert.Throws<InvalidOperationException>(() => Activate(otherInstance));
        Assert.Throws<InvalidOperationException>(() => _ledger.Activate(Child, Permit(), _ledger.Revision(Child) + 1));

        Activate(Permit(balance: 900, expiresInSeconds: 600));
        Assert.NotNull(_ledger.Budget(Child));
        Assert.Equal(900, _ledger.Balance(Child));
        _now -= 6000;
        Assert.Null(_ledger.Budget(Child));
        _now += 6000 + 600_000;
        Assert.Null(_ledger.Budget(Child));
    }

    [Fact]
    public void Quiz_ScoresOncePerSubjectWithinCaps()
    {
        Activate(Permit(balance: 0));
        var first = Quiz("q1", "Matematik", 8);
        Assert.Equal(("queued", 960L, true), (first["status"]!.ToString(), N(first["earned_seconds"]), FamilyLedger.B(first["daily_completed"])));
        Assert.Equal(first.ToJsonString(), Quiz("q1", "Matematik", 10).ToJsonString());
        var again = Quiz("q2", "matematik", 10);
        Assert.Equal((0L, true), (N(again["earned_seconds"]), FamilyLedger.B(again["already_earned_today"])));

        // A perfect score is 20 + 5 minutes, capped at 20 by the single reward cap and at the
        // 840 seconds left of the 30-minute daily cap.
        Assert.Equal(840L, N(Quiz("q3", "Türkçe", 10)["earned_seconds"]));
        Assert.Equal(1800, _ledger.Balance(Child));

        Assert.Equal(1L, N(Quiz("q4", "İngilizce", 5)["attempts_left"]));
        var locked = Quiz("q5", "İngilizce", 9);
        Assert.Equal((0L, true, 0L), (N(locked["earned_seconds"]), FamilyLedger.B(locked["daily_locked"]), N(locked["attempts_left"])));

        var server = Quiz("q6", "İngilizce", 9, new JsonObject { ["earned_seconds"] = 300, ["failed_attempts"] = 1, ["message"] = "ok" });
        Assert.Equal(("success", 300L), (server["status"]!.ToString(), N(server["earned_seconds"])));
    }

    [Fact]
    public void Sessions_ReserveBalanceAndRefundTheRest()
    {
        Activate(Permit(balance: 1800, expiresInSeconds: 900));
        Assert.Equal(900, _ledger.OfflineStart(Child, "dev"));
        Assert.Equal(900, _ledger.Balance(Child));
        Assert.Throws<InvalidOperationException>(() => _ledger.OfflineStart(Child, "dev"));
        _now += 300_000;
        Assert.Equal(1500, _ledger.Stop(Child, "dev"));
        var receipt = _ledger.Receipts(Child).Single()!;
        Assert.Equal(("used", 300L), (receipt["event_type"]!.ToString(), N(receipt["used_seconds"])));

        _ledger.OnlineStart(Child, new JsonObject { ["timer_id"] = 9, ["remaining_seconds"] = 600, ["balance_seconds"] = 1000 });
        _ledger.OnlineStart(Child, new JsonObject { ["timer_id"] = 9, ["remaining_seconds"] = 600, ["balance_seconds"] = 1000 });
        Assert.Equal(1000, _ledger.Balance(Child));
        _now += 100_000;
        Assert.Equal(1500, _ledger.Stop(Child, "dev"));
        Assert.Equal(500L, N(_ledger.Receipts(Child).Last()!["client_remaining_seconds"]));

        _ledger.BeginEmergency(Child, 180);
        Assert.Equal(1500, _ledger.Stop(Child, "dev"));
        Assert.Equal(2, _ledger.Receipts(Child).Count);

        Assert.True(_ledger.ApplyParentControl(Child, "dev", 5, locked: true));
        Assert.False(_ledger.ApplyParentControl(Child, "dev", 5, locked: false));
        Assert.Equal(FamilyLedger.ParentLockMessage, Assert.Throws<InvalidOperationException>(() => _ledger.OfflineStart(Child, "dev")).Message);
    }

    [Fact]
    public void Receipts_AckClearsPendingAndAllowsRelease()
    {
        Activate();
        _ledger.OfflineStart(Child, "dev");
        _now += 60_000;
        _ledger.Stop(Child, "dev");
        Assert.True(_ledger.Pending(Child));
        Assert.Throws<InvalidOperationException>(() => _ledger.BeginRelease(Child));
        Assert.Throws<InvalidOperationException>(() => Activate());

        _ledger.Ack(Child, [_ledger.Receipts(Child).Single()!["event_uuid"]!.ToString()]);
        Assert.False(_ledger.Pending(Child));
        var permit = _ledger.BeginRelease(Child);
        Assert.Null(_ledger.Budget(Child));
        Assert.Equal(11L, N(_ledger.Releasing(Child)!["budget_id"]));
        _ledger.Released(Child, permit);
        Assert.True(_ledger.OptedOut(Child));
        Assert.Equal(0, _ledger.Balance(Child));
        Assert.Null(_ledger.Releasing(Child));
    }

    [Fact]
    public void Holiday_RunsInsideItsWindowAndPausesAfterStop()
    {
        _ledger.SavePolicy(Child, new JsonObject { ["mode_windows"] = new JsonArray(new JsonObject { ["start_ms"] = _now - 1000, ["end_ms"] = _now + 1_200_000 }) });
        Assert.Equal(1200, _ledger.HolidaySeconds(Child));
        Assert.True(_ledger.HolidayAuto(Child));
        _ledger.BeginHoliday(Child);
        _now += 200_000;
        Assert.Equal(0, _ledger.Stop(Child, "dev"));
        Assert.Empty(_ledger.Receipts(Child));
        Assert.False(_ledger.HolidayAuto(Child));
        _now += 1_100_000;
        Assert.Throws<InvalidOperationException>(() => _ledger.BeginHoliday(Child));
    }

    [Fact]
    public void Pool_SelectsUsableLeastSeenQuestionsWithAPermit()
    {
        var questions = new List<QuestionItem>
        {
            new() { Id = 1, CorrectAnswer = "a", Options = ["a", "b"], OptionImages = ["", "/missing.png"] },
            new() { Id = 2, CorrectAnswer = "a", Options = ["a", "b", "c"] },
            new() { Id = 3, CorrectAnswer = "b", Options = ["a", "b"] },
            new() { Id = 0, CorrectAnswer = "a", Options = ["a", "b"] }
        };
        _ledger.SavePool(Child, "Matematik", questions);
        Assert.True(_ledger.HasAnyPool(Child));
        Assert.Empty(_ledger.SelectQuestions(Child, "Matematik", 2));

        Activate();
        var picked = _ledger.SelectQuestions(Child, "Matematik", 3);
        Assert.Equal(3, picked.Count);
        Assert.DoesNotContain(picked, q => q.Id is 0 or 1);
        Assert.Equal([2, 3], picked.Take(2).Select(q => q.Id).Order());
        Assert.Equal(["a", "b", "c"], picked.First(q => q.Id == 2).Options.Order());

        _now += 86_400_000;
        Assert.Empty(_ledger.SelectQuestions(Child, "Matematik", 1));
    }

    [Fact]
    public void Clock_NeverFallsBehindObservedServerTime()
    {
        var server = _now + 60_000;
        _ledger.ObserveClock(server);
        _now -= 3_600_000;
        Assert.True(_ledger.Now >= server);
    }
}
