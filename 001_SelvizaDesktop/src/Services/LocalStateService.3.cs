using Selviza.Desktop.Models;
using System;
using System.Text.Json;

namespace Selviza.Desktop.Services;

public sealed class SubjectRuleSnapshot
{
    /// <summary>
    /// Defaults apply when a stored snapshot lacks a field: 10 questions, 30 reward minutes, 70
    /// percent to pass and 3 failed attempts.
    /// </summary>
    public int RequiredCount { get; set; } = 10;
    public int RewardMinutes { get; set; } = 30;
    public int PassPercent { get; set; } = 70;
    public int PerfectBonusMinutes { get; set; }
    public int MaxFailedAttempts { get; set; } = 3;
    public DateTime SavedAt { get; set; } = DateTime.Now;
}

public sealed class LocalActiveTimeSession
{
    public int ChildId { get; set; }
    public string SessionId { get; set; } = string.Empty;
    /// <summary>
    /// Seconds available when the session began; used against elapsed time from StartedAt when a
    /// session is recovered.
    /// </summary>
    public int StartedSeconds { get; set; }
    public DateTime StartedAt { get; set; } = DateTime.Now;
    public string Source { get; set; } = "earned_time";
}

public sealed class RecoveredLocalTimeSession
{
    public int ChildId { get; set; }
    public int UsedSeconds { get; set; }
    public int RemainingSeconds { get; set; }
    public string Source { get; set; } = string.Empty;
}

public sealed class LocalDailyStats
{
    public int TotalSolved { get; set; }
    public int Correct { get; set; }
    public int Wrong { get; set; }
    public int EarnedSeconds { get; set; }
}
