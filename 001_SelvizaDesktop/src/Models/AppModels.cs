/*
 * Holds the data shapes the desktop client keeps and passes around: a persisted settings object,
 * result objects for login, reward, timer, heartbeat and update checks, and records for children,
 * questions, notifications and device commands. Most classes are plain property bags whose
 * defaults (empty strings, empty lists, true flags) apply until data is assigned. AppConfig builds
 * its own device identity when constructed and decides whether consent is still current.
 * ChildProfile and RewardResult derive display values from their stored fields. DeviceCommand runs
 * a command through caller-supplied callbacks that own the record of handled ids.
 */
using System.Security.Cryptography;
using System.Text;

namespace Selviza.Desktop.Models;

public class AppConfig
{
    public string BaseApiUrl { get; set; } = "https://service.example/panel/api/desktop/v1/";
    public string AuthToken { get; set; } = string.Empty;
    public int ParentUserId { get; set; }
    public string ParentDisplayName { get; set; } = string.Empty;
    public string ParentEmail { get; set; } = string.Empty;
    public int? LastSelectedChildId { get; set; }
    public bool DarkModeEnabled { get; set; }
    /// <summary>
    /// Each new AppConfig draws a fresh random token here, and keeps it only if nothing assigns
    /// InstallToken afterwards.
    /// </summary>
    public string InstallToken { get; set; } = BuildInstallToken();
    /// <summary>
    /// Unlike InstallToken, this default comes from the machine, user and OS version, so separate
    /// instances built on the same machine under the same account get the same id.
    /// </summary>
    public string DeviceId { get; set; } = BuildStableDeviceId();
    public string DeviceName { get; set; } = Environment.MachineName;
    public string AppVersion { get; set; } = "66.0.3";
    public string CurrentMode { get; set; } = "child_select";
    public DateTime? LastSyncAt { get; set; }
    public DateTime? LastHeartbeatAt { get; set; }
    public bool AutoStartEnabled { get; set; } = true;
    public bool SubscriptionActive { get; set; } = true;
    public string PackageEnd { get; set; } = string.Empty;
    public string LicenseMessage { get; set; } = string.Empty;
    public DateTime? LicenseCheckedAt { get; set; }
    public string ConsentVersion { get; set; } = "2026-05-14-v2";
    public string ConsentAcceptedVersion { get; set; } = string.Empty;
    public bool ConsentAccepted { get; set; }
    public DateTime? ConsentAcceptedAt { get; set; }
    /// <summary>
    /// Set once the device is registered and cleared after consent, so an interrupted pairing can
    /// finish without a new code.
    /// </summary>
    public bool PairingSetupPending { get; set; }

    /// <summary>
    /// All three checks must hold: the accepted flag, a non-blank accepted version, and that
    /// version equal to ConsentVersion ignoring case. Accepting "v1" stays valid if ConsentVersion
    /// is "V1", but raising ConsentVersion to "v2" makes this false until consent is accepted
    /// again, even while ConsentAccepted stays true.
    /// </summary>
    public bool IsConsentValid()
    {
        return ConsentAccepted
            && !string.IsNullOrWhiteSpace(ConsentAcceptedVersion)
            && string.Equals(ConsentAcceptedVersion, ConsentVersion, StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildStableDeviceId()
    {
        // The three values are joined with pipes before hashing, so a different user account or a
        // changed OS version string yields a different id.
        var raw = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.VersionString}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // ToHexString gives 64 uppercase hex characters; keeping the first 24 (96 bits) plus the
        // prefix makes a 28-character id.
        return "WIN-" + Convert.ToHexString(hash)[..24];
    }

    public static string BuildInstallToken()
    {
        // 32 random bytes become 64 lowercase hex characters, so the token with its prefix is 68
        // characters long and differs on every call.
        return "win-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    }
}

public class ParentLoginResult
{
    public bool Success { get; set; }
    public int UserId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string AuthToken { get; set; } = string.Empty;
    public string InstallToken { get; set; } = string.Empty;
    public bool SubscriptionActive { get; set; } = true;
    public string PackageEnd { get; set; } = string.Empty;
    public string LicenseMessage { get; set; } = string.Empty;
    public List<ChildProfile> Children { get; set; } = new();
    public string ErrorMessage { get; set; } = string.Empty;
}

public class ChildProfile
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ClassLevel { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public string AvatarId { get; set; } = string.Empty;
    public string PhotoPath { get; set; } = string.Empty;
    /// <summary>
    /// The grade suffix is added only when ClassLevel has text: "4" gives "4. sınıf", and a blank
    /// level gives an empty string.
    /// </summary>
    public string GradeLabel => string.IsNullOrWhiteSpace(ClassLevel) ? string.Empty : ClassLevel + ". sınıf";
    public string Initials
    {
        get
        {
            // Splits only on the space character and drops empty entries, so doubled spaces do not
            // create empty parts.
            var parts = Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A blank name falls back to the letter "O".
            if (parts.Length == 0) return "O";
            if (parts.Length == 1) return parts[0][0].ToString().ToUpperInvariant();
            // Two or more words use the first letter of the first two only: "blue sky day" gives
            // "BS".
            return string.Concat(parts.Take(2).Select(x => char.ToUpperInvariant(x[0])));
        }
    }
    public string SleepModeStart { get; set; } = "22:00";
    public string SleepModeEnd { get; set; } = "08:00";
    public bool IsSleepModeActive { get; set; } = true;
}

public class RewardResult
{
    public string Subject { get; set; } = string.Empty;
    public int CorrectCount { get; set; }
    public int TotalCount { get; set; }
    public int EarnedMinutes { get; set; }
    public int EarnedSeconds { get; set; }
    public int BalanceSeconds { get; set; }
    public int AttemptsLeft { get; set; }
    public int MinCorrect { get; set; }
    public bool AlreadyEarnedToday { get; set; }
    public bool DailyCompleted { get; set; }
    public bool DailyLocked { get; set; }
    public string Message { get; set; } = string.Empty;
    public bool OfflineQueued { get; set; }
    /// <summary>
    /// True when any of the three amounts is above zero, so a result with no earned time still
    /// allows opening the PC while a balance remains.
    /// </summary>
    public bool CanOpenPc => BalanceSeconds > 0 || EarnedMinutes > 0 || EarnedSeconds > 0;
}

public class TimerStatus
{
    public bool Success { get; set; }
    public bool Unlocked { get; set; }
    public bool Emergency { get; set; }
    public bool PenaltyActive { get; set; }
    public bool SleepLock { get; set; }
    public int RemainingSeconds { get; set; }
    public int BalanceSeconds { get; set; }
    public int AvailableSeconds { get; set; }
    public int ActiveTimerRemainingSeconds { get; set; }
    public int EarnedActiveRemainingSeconds { get; set; }
    public string Message { get; set; } = string.Empty;
    public string SleepModeStart { get; set; } = string.Empty;
    public string SleepModeEnd { get; set; } = string.Empty;
    public bool IsSleepModeActive { get; set; } = true;
}

public class HeartbeatResult
{
    public bool Success { get; set; }
    public bool SyncDue { get; set; }
    public bool TimerStatePresent { get; set; }
    public bool TimerUnlocked { get; set; }
    public int TimerRemainingSeconds { get; set; }
    public bool TimerEmergency { get; set; }
    public bool PenaltyActive { get; set; }
    public bool SleepLock { get; set; }

    public List<DeviceCommand> Commands { get; set; } = new();

    public bool LicenseActive { get; set; } = true;
    public string LicenseMessage { get; set; } = string.Empty;
    public string PackageEnd { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string StateMessage { get; set; } = string.Empty;
    public string SleepModeStart { get; set; } = string.Empty;
    public string SleepModeEnd { get; set; } = string.Empty;
    public bool IsSleepModeActive { get; set; } = true;
}

public class QuestionItem
{
    public int Id { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Paragraph { get; set; } = string.Empty;
    public string QuestionText { get; set; } = string.Empty;
    public string CorrectAnswer { get; set; } = string.Empty;
    public List<string> Options { get; set; } = new();
    public List<string> OptionImages { get; set; } = new();
    public string ImageUrl { get; set; } = string.Empty;
    public string Explanation { get; set; } = string.Empty;
    public int WeekNumber { get; set; }
    public string Topic { get; set; } = string.Empty;
}

public class ChildNotification
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Priority { get; set; } = string.Empty;
    public bool IsRead { get; set; }
}

public class UpdateInfo
{
    public bool Success { get; set; }
    public bool UpdateAvailable { get; set; }
    public bool ForceUpdate { get; set; }
    public string LatestVersion { get; set; } = string.Empty;
    public string MinRequiredVersion { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string Notes { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
}

/// <summary>
/// MatchMode is "phrase" (contained anywhere) or "word" (a whole word).
/// </summary>
public sealed record SafetyKeyword(string Category, string Keyword, int RiskScore, string MatchMode, int ContextWords, string DetectorVersion);

public class DeviceCommand
{
    public int Id { get; set; }
    public string CommandType { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = "{}";

    /// <summary>
    /// Runs the command once per id: an id already handled is not run again and reports
    /// "already_handled_locally". A positive id is marked handled only after it ran without
    /// throwing; an exception passes to the caller.
    /// </summary>
    public async Task<string?> ApplyOnceAsync(Func<DeviceCommand, Task> execute, Func<int, bool> wasHandled, Action<int> markHandled)
    {
        // Ids of zero or below skip the lookup and are never marked, so such commands run on every
        // call.
        if (Id > 0 && wasHandled(Id)) return "already_handled_locally";
        await execute(this);
        // Because marking follows execute, a throw leaves the id unmarked and a later call runs
        // the command again.
        if (Id > 0) markHandled(Id);
        return null;
    }
}
