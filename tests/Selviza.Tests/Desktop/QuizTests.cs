/*
 * Tests question delivery and quiz finishing through ApiClient, online against the panel served by
 * Stub and offline after Stub.Stop, with LocalStateService and CacheService holding what the
 * device keeps. A fetch stores the subject's rules and caches its questions, and the offline paths
 * rely on both, so offline tests fetch first. Finishes earn seconds into the local balance, count
 * failed attempts toward a daily lock, and queue offline results for
 * FlushPendingOfflineEventsAsync to send once.
 */
using Selviza.Desktop.Services;

namespace Selviza.Tests.Desktop;

public class QuizTests : PanelStubTest
{
    [Fact]
    public async Task QuestionsOnline_ComeWithTheirRules_AndAnImageFromThePanel()
    {
        await PairAsync();

        var questions = await Api.GetQuestionsOnlineAsync(Ada, "Matematik", 3);

        Assert.Equal([201, 202, 203], questions.Select(q => q.Id));
        Assert.All(questions, q => Assert.Contains(q.CorrectAnswer, q.Options));
        Assert.Equal(4, questions[0].Options.Count);
        // Question images come back as absolute URLs on the panel's port.
        Assert.Equal($"http://127.0.0.1:{Stub.Port}/media/star.png", questions[2].ImageUrl);
        // The fetch stored the subject's rules locally: 3 questions, 20 minutes, 60 percent to
        // pass and a 5-minute perfect bonus.
        var rules = LocalStateService.GetRules(Ada, "Matematik");
        Assert.Equal((3, 20, 60, 5), (rules.RequiredCount, rules.RewardMinutes, rules.PassPercent, rules.PerfectBonusMinutes));

        // Each option keeps its own picture, and the correct one is not always first.
        var orders = new HashSet<string>();
        for (var i = 0; i < 20; i++)
        {
            var cat = (await Api.GetQuestionsOnlineAsync(Ada, "İngilizce", 3)).Single(q => q.Id == 303);
            // Option images follow the shuffled order, so each ?option suffix still matches its
            // option. Across 20 fetches, more than one first option shows that the order is
            // shuffled.
            Assert.Equal(cat.Options.Select(o => $"http://127.0.0.1:{Stub.Port}/media/star.png?{o}"), cat.OptionImages);
            orders.Add(cat.Options[0]);
        }
        Assert.True(orders.Count > 1);
    }

    [Fact]
    public async Task Prefetch_FillsPoolsCachesAndImagesForEveryChild()
    {
        await PairAsync();
        var progress = new List<(int, int)>();

        var saved = await new QuestionService(Api).PrefetchAllChildrenAsync(SessionState.Instance.LoadedChildren, (_, done, total) => progress.Add((done, total)));

        // 18 questions are saved. Progress is reported before any child and after each one, with a
        // total of 2.
        Assert.Equal(18, saved);
        Assert.Equal([(0, 2), (1, 2), (2, 2)], progress);
        Assert.True(FamilyLedger.Shared.HasAnyPool(12));
        var cached = new CacheService().LoadQuestions(Ada, "Matematik").Single(q => q.Id == 203);
        // Cached image URLs point to a downloaded local file of 75 bytes.
        Assert.StartsWith("file://", cached.ImageUrl);
        Assert.Equal(75, new FileInfo(new Uri(cached.ImageUrl).LocalPath).Length);
        // A child who has pools is left alone when the heartbeat asks without forcing.
        Assert.Equal(0, await Api.EnsureFamilyAsync(Ada, forceGenerate: false));
    }

    [Fact]
    public async Task QuestionsWhenThePanelIsDown_AreTheCachedOnes()
    {
        await PairAsync();
        await Api.EnsureFamilyAsync(Ada, forceGenerate: false);
        Stub.Stop();

        // With the panel stopped the online call returns nothing, while the cache from the earlier
        // fetch still holds questions 301-303.
        Assert.Empty(await Api.GetQuestionsOnlineAsync(Ada, "İngilizce", 3));
        Assert.Equal([301, 302, 303], new CacheService().LoadQuestions(Ada, "İngilizce").Select(q => q.Id));
    }

    [Fact]
    public async Task FinishOnline_PassEarnsIntoTheBalance_FailuresLockAtTheCap()
    {
        await PairAsync();
        var question = (await Api.GetQuestionsOnlineAsync(Ada, "Türkçe", 3))[0];
        await Api.SubmitAnswerAsync(Ada, question, question.CorrectAnswer, 12);
        await Api.ReportQuestionAsync(Ada, question, "wrong_answer", "");

        var pass = await Api.FinishQuizAsync(Ada, "Matematik", 3, 3);
        // 3 of 3 earns the 20 reward minutes plus the 5-minute perfect bonus, so 25 minutes or
        // 1500 seconds, on panel and device alike, with nothing queued.
        Assert.Equal((25, 1500, 1500, false), (pass.EarnedMinutes, pass.BalanceSeconds, LocalStateService.GetBalance(Ada), pass.OfflineQueued));
        Assert.Contains("matematik", LocalStateService.CompletedSubjects(Ada));

        var attemptsLeft = new List<int>();
        for (var i = 0; i < 3; i++) attemptsLeft.Add((await Api.FinishQuizAsync(Ada, "Türkçe", 1, 3)).AttemptsLeft);
        // With a cap of 3 the attempts left fall 2, 1, 0. After that even a full score is refused
        // as daily locked, and the panel balance stays at 1500.
        Assert.Equal([2, 1, 0], attemptsLeft);
        Assert.Contains("turkce", LocalStateService.LockedSubjects(Ada));
        Assert.True((await Api.FinishQuizAsync(Ada, "Türkçe", 3, 3)).DailyLocked);
        Assert.Equal(1500, Stub.Balance(Ada));

        // A finish the panel refuses is final: nothing is earned on the device or queued.
        var refused = await Api.FinishQuizAsync(99, "Matematik", 3, 3);
        Assert.Equal(("Çocuk profili bulunamadı.", 0, false, 0), (refused.Message, refused.EarnedSeconds, refused.OfflineQueued, LocalStateService.GetBalance(99)));
        Assert.Empty(LocalStateService.ReadPendingQuizBatch());
    }

    [Fact]
    public async Task FinishOffline_IsQueuedAndEarnedOnTheDevice_FailuresLockAtTheCap()
    {
        await PairAsync();
        await Api.GetQuestionsOnlineAsync(Ada, "Matematik", 3);
        Stub.Stop();

        // Offline, 2 of 3 is 66.7 percent, above the 60 percent pass mark, so it earns the 20
        // minutes without the bonus: 1200 seconds on the device, queued.
        var pass = await Api.FinishQuizAsync(Ada, "Matematik", 2, 3);
        Assert.True(pass.OfflineQueued);
        Assert.Equal((20, 1200), (pass.EarnedMinutes, LocalStateService.GetBalance(Ada)));

        var results = new List<(int, bool)>();
        for (var i = 0; i < 3; i++)
        {
            var fail = await Api.FinishQuizAsync(Ada, "İngilizce", 0, 3);
            results.Add((fail.AttemptsLeft, fail.DailyLocked));
        }
        Assert.Equal([(2, false), (1, false), (0, true)], results);
        // Four finishes are queued: the pass and three failures.
        Assert.Equal(4, LocalStateService.ReadPendingQuizBatch().Count);

        var state = await Api.GetChildDailyStateAsync(Ada);
        // The device's day state counts 3 + 3 × 3 = 12 solved and 2 correct.
        Assert.Equal((1200, 12, 2), (state.BalanceSeconds, state.TotalSolved, state.CorrectCount));
        Assert.Contains("ingilizce", state.LockedSubjectKeys);
    }

    [Fact]
    public async Task OfflineFlush_SendsTheQueueOnce_AndThePanelKeepsTheLocalBalance()
    {
        await PairAsync();
        await Api.GetQuestionsOnlineAsync(Ada, "Matematik", 3);
        Stub.Stop();
        await Api.FinishQuizAsync(Ada, "Matematik", 3, 3);
        var queued = LocalStateService.ReadPendingQuizBatch().Single();
        Stub.Start();

        await Api.FlushPendingOfflineEventsAsync(Ada);
        Assert.Empty(LocalStateService.ReadPendingQuizBatch());
        // A finish sent again with the same client_event_id is answered once.
        LocalStateService.AddPendingQuiz(queued);
        await Api.FlushPendingOfflineEventsAsync(Ada);

        // Both posts reach quiz_finish.php, but the repeated client_event_id leaves the panel
        // balance at 1500. The day state then reads as synced, with matematik completed.
        Assert.Equal(2, Sent("quiz_finish.php"));
        Assert.Equal(1500, Stub.Balance(Ada));
        var state = await Api.GetChildDailyStateAsync(Ada);
        Assert.Equal((1500, "Sunucu ile güncel"), (state.BalanceSeconds, state.LastSyncText));
        Assert.Contains("matematik", state.CompletedSubjectKeys);
    }
}
