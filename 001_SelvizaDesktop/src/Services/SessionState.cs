/*
 * The session shared by every window: the saved config, the loaded children, the child playing now
 * and the questions of the running quiz. Also plain data holders for per-subject rule snapshots
 * and daily answer counts.
 */
using Selviza.Desktop.Models;

namespace Selviza.Desktop.Services;

public sealed class SessionState
{
    public static SessionState Instance { get; } = new();

    public AppConfig Config { get; set; } = new();
    public ChildProfile? CurrentChild { get; set; }
    public List<ChildProfile> LoadedChildren { get; set; } = new();
    public List<QuestionItem> CurrentQuestions { get; set; } = new();
}

public sealed class SubjectRuleSnapshot
{
    /// <summary>
    /// Defaults apply when no saved rule exists: 10 questions, 30 reward minutes, 70 percent to
    /// pass and 3 failed attempts.
    /// </summary>
    public int RequiredCount { get; set; } = 10;
    public int RewardMinutes { get; set; } = 30;
    public int PassPercent { get; set; } = 70;
    public int MaxFailedAttempts { get; set; } = 3;
    public int PerfectBonusMinutes { get; set; }
    public DateTime SavedAt { get; set; } = DateTime.Now;
}

public sealed class LocalDailyStats
{
    public int TotalSolved { get; set; }
    public int Correct { get; set; }
    public int Wrong { get; set; }
    public int EarnedSeconds { get; set; }
}
