/*
 * Holds a child's time balances in seconds, quiz counts, per-subject key sets, failed-attempt
 * counts and rule settings, with no logic of its own; every value changes only by assignment.
 */
namespace Selviza.Desktop.Models;

public class ChildDailyState
{
    public int BalanceSeconds { get; set; }
    public int AvailableSeconds { get; set; }
    public int RemainingSeconds { get; set; }
    public int ActiveEarnedRemainingSeconds { get; set; }
    public bool Unlocked { get; set; }
    public bool Emergency { get; set; }
    public bool PenaltyActive { get; set; }
    public bool SleepLock { get; set; }

    public int TotalSolved { get; set; }
    public int CorrectCount { get; set; }
    public int WrongCount { get; set; }

    public int EarnedSecondsToday { get; set; }
    public int QuestionEarnedSecondsToday { get; set; }

    public int GrantedSecondsToday { get; set; }
    public int UsedSecondsToday { get; set; }
    public int EmergencyUsedSecondsToday { get; set; }
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Both sets use the default case-sensitive string comparer, so subject keys must keep one
    /// consistent casing to match.
    /// </summary>
    public HashSet<string> CompletedSubjectKeys { get; set; } = new();
    public HashSet<string> LockedSubjectKeys { get; set; } = new();
    /// <summary>
    /// Also keyed case-sensitively; a subject never attempted has no entry rather than a zero.
    /// </summary>
    public Dictionary<string, int> FailedAttempts { get; set; } = new();

    public int RequiredQuestionCount { get; set; } = 10;
    public int PassPercent { get; set; } = 70;
    public int RewardMinutes { get; set; } = 30;
    public int MaxFailedAttempts { get; set; } = 3;
    public string LastSyncText { get; set; } = string.Empty;
    public int EmergencyUnlockSeconds { get; set; } = 180;

    public string SleepModeStart { get; set; } = "22:00";
    public string SleepModeEnd { get; set; } = "08:00";
}
