/*
 * Keeps each child's daily quiz progress, subject rules, command and notification history, offline
 * event outboxes and running time sessions as JSON files in one folder under local application
 * data. All file access is serialized through a single static lock. Daily state is a loose
 * dictionary: each change loads it with LoadDaily, edits it in memory and writes it back with
 * SaveDaily. Outboxes are lists that grow at the end, are read in batches from the front, and
 * shrink by count or by event_uuid. The balance is FamilyLedger.Shared's while it holds a permit.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selviza.Desktop.Services;

/// <summary>
/// Persisted in active_time_{childId}.json while a session runs. StartedSeconds is the length of
/// the session and StartedAt is local clock time. Only these two properties have explicit JSON
/// names; the serializer options set no naming policy, so the others keep their property names.
/// </summary>
public sealed class LocalActiveTimeSession
{
    public string SessionId { get; set; } = string.Empty;
    public int ChildId { get; set; }
    [JsonPropertyName("started_seconds")]
    public int StartedSeconds { get; set; }
    [JsonPropertyName("started_at")]
    public DateTime StartedAt { get; set; }
    public string Source { get; set; } = string.Empty;
}

/// <summary>
/// One entry per session file handled by RecoverInterruptedTimeSessions. RemainingSeconds is always
/// StartedSeconds minus UsedSeconds, floored at zero.
/// </summary>
public sealed class RecoveredLocalTimeSession
{
    public int ChildId { get; set; }
    public int UsedSeconds { get; set; }
    public int RemainingSeconds { get; set; }
    public string Source { get; set; } = string.Empty;
}

public static partial class LocalStateService
{
    /// <summary>
    /// One lock guards every file in Root. Monitor locks are reentrant, so AddBalance and
    /// ConsumeBalance can call GetBalance and SetBalance while they already hold it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Every state file sits directly in this folder, and each file helper calls
    /// Directory.CreateDirectory before touching it.
    /// </summary>
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelvizaDesktop", "state");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Uses a fixed UTC+3 offset with no daylight saving, so 21:30 UTC already counts as the next
    /// day (00:30).
    /// </summary>
    public static string TodayKey()
        => DateTime.UtcNow.AddHours(3).ToString("yyyy-MM-dd");

    /// <summary>
    /// Default quiet hours run from 22:00 to 08:00 and are always active.
    /// </summary>
    public static bool IsSleepTimeNow() => IsSleepTimeNow("22:00", "08:00", true);

    public static bool IsSleepTimeNow(string start, string end, bool active)
    {
        if (!active)
            return false;
        var now = DateTime.UtcNow.AddHours(3);
        var startTime = ParseClockSeconds(start, 22 * 3600);
        var endTime = ParseClockSeconds(end, 8 * 3600);
        // Equal start and end make a zero-length window, so quiet time never applies.
        if (startTime == endTime)
            return false;
        var nowSeconds = now.Hour * 3600 + now.Minute * 60 + now.Second;
        // With start 22:00 (79200) and end 08:00 (28800), start is greater, so the window wraps
        // past midnight. 23:00 (82800) and 07:59 are inside it; 12:00 is not. With start earlier
        // than end, such as 13:00–15:00, it is a plain range whose end is exclusive.
        return startTime < endTime
            ? nowSeconds >= startTime && nowSeconds < endTime
            : nowSeconds >= startTime || nowSeconds < endTime;
    }

    /// <summary>
    /// Accepts "HH:mm" or "HH:mm:ss" with ':' or '.' as separator. Out-of-range parts are clamped
    /// rather than rejected, so "25:70" gives 23*3600 + 59*60 = 86340. A value with fewer than two
    /// parts, or with a non-numeric part that makes int.Parse throw, returns the fallback.
    /// </summary>
    private static int ParseClockSeconds(string value, int fallback)
    {
        try
        {
            var parts = (value ?? "").Trim().Split(':', '.');
            if (parts.Length < 2)
                return fallback;
            var hour = Math.Clamp(int.Parse(parts[0]), 0, 23);
            var minute = Math.Clamp(int.Parse(parts[1]), 0, 59);
            var second = parts.Length > 2 ? Math.Clamp(int.Parse(parts[2]), 0, 59) : 0;
            return hour * 3600 + minute * 60 + second;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Uses Turkish unit suffixes. Whole hours show only with minutes, and bare seconds show only
    /// below one minute. For example, 3725 gives "1s 2dk" (the leftover 5 seconds are dropped), 90
    /// gives "1dk", 45 gives "45sn", and any negative value gives "0dk".
    /// </summary>
    public static string FormatSeconds(int seconds)
    {
        seconds = Math.Max(0, seconds);
        var span = TimeSpan.FromSeconds(seconds);
        if (span.TotalHours >= 1) return $"{(int)span.TotalHours}s {span.Minutes}dk";
        if (span.Minutes > 0) return $"{span.Minutes}dk";
        return seconds <= 0 ? "0dk" : $"{seconds}sn";
    }

    /// <summary>
    /// The ledger owns the balance while it holds today's permit for the child; otherwise the
    /// balance is balance_seconds in today's daily file.
    /// </summary>
    public static int GetBalance(int childId)
    {
        if (FamilyLedger.Shared.Budget(childId) is not null) return FamilyLedger.Shared.Balance(childId);
        lock (Gate) return Math.Max(0, GetInt(LoadDaily(childId), "balance_seconds"));
    }

    /// <summary>
    /// Stores the value clamped at zero under balance_seconds in today's daily file and returns
    /// that same clamped value.
    /// </summary>
    public static int SetBalance(int childId, int seconds)
    {
        lock (Gate)
        {
            var state = LoadDaily(childId);
            state["balance_seconds"] = Math.Max(0, seconds);
            SaveDaily(childId, state);
            return Math.Max(0, seconds);
        }
    }

    /// <summary>
    /// Without a ledger permit the server's balance is stored, except that pending local usage
    /// keeps the larger of the two.
    /// </summary>
    public static int MergeServerBalance(int childId, int serverBalance, bool hasPending)
    {
        if (FamilyLedger.Shared.Budget(childId) is not null) return FamilyLedger.Shared.Balance(childId);
        lock (Gate) return SetBalance(childId, hasPending ? Math.Max(GetBalance(childId), serverBalance) : Math.Max(0, serverBalance));
    }

    /// <summary>
    /// Negative amounts count as zero, so this can only raise the stored value. The starting value
    /// comes from GetBalance.
    /// </summary>
    public static int AddBalance(int childId, int seconds)
    {
        lock (Gate)
        {
            var balance = GetBalance(childId);
            return SetBalance(childId, balance + Math.Max(0, seconds));
        }
    }

    /// <summary>
    /// The amount used is capped at the current balance, so the result never goes below zero. A
    /// balance of 100 with a request of 250 uses 100 and stores 0.
    /// </summary>
    public static int ConsumeBalance(int childId, int seconds)
    {
        lock (Gate)
        {
            var balance = GetBalance(childId);
            var use = Math.Min(balance, Math.Max(0, seconds));
            return SetBalance(childId, balance - use);
        }
    }

    /// <summary>
    /// Returns a fresh, case-insensitive set of SubjectKey-normalized names. Changing the set does
    /// not save anything.
    /// </summary>
    public static HashSet<string> CompletedSubjects(int childId)
    {
        lock (Gate) return ReadStringSet(LoadDaily(childId), "completed_subjects");
    }

    public static HashSet<string> LockedSubjects(int childId)
    {
        lock (Gate) return ReadStringSet(LoadDaily(childId), "locked_subjects");
    }

    public static Dictionary<string, int> FailedAttempts(int childId)
    {
        lock (Gate) return ReadIntMap(LoadDaily(childId), "failed_attempts");
    }

    /// <summary>
    /// Negative counters, for example from a hand-edited file, are reported as zero.
    /// </summary>
    public static LocalDailyStats GetDailyStats(int childId)
    {
        lock (Gate)
        {
            var state = LoadDaily(childId);
            return new LocalDailyStats
            {
                TotalSolved = Math.Max(0, GetInt(state, "total_solved")),
                Correct = Math.Max(0, GetInt(state, "correct_count")),
                Wrong = Math.Max(0, GetInt(state, "wrong_count")),
                EarnedSeconds = Math.Max(0, GetInt(state, "earned_seconds"))
            };
        }
    }

    /// <summary>
    /// Correct answers are clamped to the range 0 to total, and wrong answers are derived from
    /// them. Correct 12 of total 10 records 10 correct and 0 wrong; 7 of 10 records 7 and 3. Every
    /// counter adds to the day's running totals.
    /// </summary>
    public static void AddQuizStats(int childId, int correct, int total, int earnedSeconds)
    {
        lock (Gate)
        {
            var state = LoadDaily(childId);
            var normalizedTotal = Math.Max(0, total);
            var normalizedCorrect = Math.Max(0, Math.Min(correct, normalizedTotal));
            var normalizedWrong = Math.Max(0, normalizedTotal - normalizedCorrect);
            state["total_solved"] = GetInt(state, "total_solved") + normalizedTotal;
            state["correct_count"] = GetInt(state, "correct_count") + normalizedCorrect;
            state["wrong_count"] = GetInt(state, "wrong_count") + normalizedWrong;
            state["earned_seconds"] = GetInt(state, "earned_seconds") + Math.Max(0, earnedSeconds);
            SaveDaily(childId, state);
        }
    }

    /// <summary>
    /// Replaces the locked list with exactly these three subject keys, dropping any other key that
    /// was already locked.
    /// </summary>
    public static void MarkAllSubjectsLocked(int childId)
    {
        lock (Gate)
        {
            var state = LoadDaily(childId);
            state["locked_subjects"] = new List<string> { "turkce", "matematik", "ingilizce" };
            SaveDaily(childId, state);
        }
    }

    /// <summary>
    /// The set ignores a subject that is already completed. The set is stored back as a list so it
    /// serializes as a JSON array.
    /// </summary>
    public static void MarkCompleted(int childId, string subject)
    {
        lock (Gate)
        {
            var state = LoadDaily(childId);
            var set = ReadStringSet(state, "completed_subjects");
            set.Add(SubjectKey(subject));
            state["completed_subjects"] = set.ToList();
            SaveDaily(childId, state);
        }
    }

    public static void MarkLocked(int childId, string subject)
    {
        lock (Gate)
        {
            var state = LoadDaily(childId);
            var set = ReadStringSet(state, "locked_subjects");
            set.Add(SubjectKey(subject));
            state["locked_subjects"] = set.ToList();
            SaveDaily(childId, state);
        }
    }

    /// <summary>
    /// Raises the subject's failure count for the day and locks the subject once the count reaches
    /// maxFailedAttempts, which has a floor of 1. With a limit of 3, the third failure returns 3
    /// and locks the subject; a limit of 0 locks on the first failure. The count is never reset
    /// here, so later failures keep the subject locked.
    /// </summary>
    public static int RecordFailedAttempt(int childId, string subject, int maxFailedAttempts)
    {
        lock (Gate)
        {
            var subjectKey = SubjectKey(subject);
            var state = LoadDaily(childId);
            var attempts = ReadIntMap(state, "failed_attempts");
            attempts[subjectKey] = Math.Max(0, attempts.TryGetValue(subjectKey, out var old) ? old + 1 : 1);
            state["failed_attempts"] = attempts;
            if (attempts[subjectKey] >= Math.Max(1, maxFailedAttempts))
            {
                var locked = ReadStringSet(state, "locked_subjects");
                locked.Add(subjectKey);
                state["locked_subjects"] = locked.ToList();
            }
            SaveDaily(childId, state);
            return attempts[subjectKey];
        }
    }

    /// <summary>
    /// Each value goes through Clamp, which first replaces zero or negative input with the default.
    /// requiredCount 0 becomes 10 and 80 becomes 50. The file is keyed by child and subject but not
    /// by date, so the rules carry over from day to day.
    /// </summary>
    public static void SaveRules(int childId, string subject, int requiredCount, int rewardMinutes, int passPercent, int perfectBonusMinutes, int maxFailedAttempts)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Root);
            var snapshot = new SubjectRuleSnapshot
            {
                RequiredCount = Clamp(requiredCount, 1, 50, 10),
                RewardMinutes = Clamp(rewardMinutes, 1, 240, 30),
                PassPercent = Clamp(passPercent, 1, 100, 70),
                PerfectBonusMinutes = Clamp(perfectBonusMinutes, 0, 120, 0),
                MaxFailedAttempts = Clamp(maxFailedAttempts, 1, 10, 3),
                SavedAt = DateTime.Now
            };
            FamilyLedger.AtomicWrite(RulesPath(childId, subject), JsonSerializer.Serialize(snapshot, JsonOptions));
        }
    }

    /// <summary>
    /// A missing file, unreadable JSON or a JSON null all yield a new SubjectRuleSnapshot with its
    /// default values.
    /// </summary>
    public static SubjectRuleSnapshot GetRules(int childId, string subject)
    {
        lock (Gate)
        {
            try
            {
                var path = RulesPath(childId, subject);
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<SubjectRuleSnapshot>(File.ReadAllText(path)) ?? new SubjectRuleSnapshot()
                    : new SubjectRuleSnapshot();
            }
            catch { return new SubjectRuleSnapshot(); }
        }
    }

    /// <summary>
    /// Non-positive ids are never reported as handled, and MarkCommandHandled never records them.
    /// </summary>
    public static bool WasCommandHandled(int commandId)
    {
        if (commandId <= 0) return false;
        lock (Gate) return ReadIntSet(CommandHistoryPath()).Contains(commandId);
    }

    /// <summary>
    /// The history shared by all children keeps only the highest 500 ids (see SaveIntSet).
    /// </summary>
    public static void MarkCommandHandled(int commandId)
    {
        if (commandId <= 0) return;
        lock (Gate)
        {
            var set = ReadIntSet(CommandHistoryPath());
            set.Add(commandId);
            SaveIntSet(CommandHistoryPath(), set, 500);
        }
    }

    /// <summary>
    /// Works like the command history, but keeps one file per child and ignores non-positive child
    /// or notification ids.
    /// </summary>
    public static bool WasNotificationShown(int childId, int notificationId)
    {
        if (childId <= 0 || notificationId <= 0) return false;
        lock (Gate) return ReadIntSet(NotificationHistoryPath(childId)).Contains(notificationId);
    }

    public static void MarkNotificationShown(int childId, int notificationId)
    {
        if (childId <= 0 || notificationId <= 0) return;
        lock (Gate)
        {
            var set = ReadIntSet(NotificationHistoryPath(childId));
            set.Add(notificationId);
            SaveIntSet(NotificationHistoryPath(childId), set, 500);
        }
    }

    /// <summary>
    /// True when either outbox file exists, when any active session file is left over, or when the
    /// ledger reports pending work for any child.
    /// </summary>
    public static bool HasPendingEvents() => HasLegacyPendingEvents() || FamilyLedger.Shared.Children().Any(FamilyLedger.Shared.Pending);

    /// <summary>
    /// A leftover active_time_ file counts as pending because RecoverInterruptedTimeSessions will
    /// turn it into a usage event.
    /// </summary>
    public static bool HasLegacyPendingEvents()
    {
        lock (Gate)
            return File.Exists(PendingQuizPath()) || File.Exists(PendingTimePath()) || Directory.Exists(Root) && Directory.GetFiles(Root,"active_time_*.json").Length > 0;
    }

    /// <summary>
    /// The payload is serialized and then deserialized so that every queued entry is a plain
    /// dictionary. Default options are used, so the payload's declared property names are kept. A
    /// JSON null payload is stored as an empty dictionary.
    /// </summary>
    public static void AddPendingQuiz(object payload)
    {
        lock (Gate)
        {
            var list = LoadList(PendingQuizPath());
            list.Add(JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(payload)) ?? new Dictionary<string, object?>());
            SaveList(PendingQuizPath(), list);
        }
    }

    /// <summary>
    /// Zero or negative usage and non-positive child ids are ignored. Without sessionStart, the
    /// usage is taken to end now, so start is now minus usedSeconds. event_date is the start's
    /// UTC+3 date, so a session that crosses midnight is dated by the day it started. outboxPath
    /// lets a caller write to a different file.
    /// </summary>
    public static void AddPendingTimeUsage(int childId, string deviceId, int usedSeconds, string source, string? eventId = null, DateTimeOffset? sessionStart = null, string? outboxPath = null)
    {
        if (childId <= 0 || usedSeconds <= 0) return;
        lock (Gate)
        {
            var start = sessionStart ?? DateTimeOffset.UtcNow.AddSeconds(-usedSeconds);
            var end = start.AddSeconds(usedSeconds);
            var eventDate = start.ToOffset(TimeSpan.FromHours(3)).ToString("yyyy-MM-dd");
            var identity = eventId ?? $"win-{deviceId}-{childId}-used-{Guid.NewGuid():N}";
            var path = outboxPath ?? PendingTimePath();
            var list = LoadList(path);
            // A caller-supplied eventId makes a repeated call a no-op as long as that event is
            // still in this outbox. Generated ids are always new.
            if (list.Any(e => GetString(e, "event_uuid") == identity)) return;
            list.Add(new()
            {
                ["child_id"] = childId, ["device_id"] = deviceId, ["event_uuid"] = identity,
                ["event_type"] = "used", ["event_date"] = eventDate, ["used_seconds"] = Math.Max(0, usedSeconds),
                ["source"] = string.IsNullOrWhiteSpace(source) ? "offline_time_usage" : source,
                ["started_at"] = start.ToString("O"), ["ended_at"] = end.ToString("O"),
                ["event_time"] = end.ToString("O"), ["client_date"] = eventDate, ["platform"] = "windows"
            });
            SaveList(path, list);
        }
    }

    /// <summary>
    /// Each call generates a new event_uuid, so repeated calls queue separate grants with no
    /// deduplication.
    /// </summary>
    public static void AddPendingParentGrant(int childId, string deviceId, int grantedSeconds, string source)
    {
        if (childId <= 0 || grantedSeconds <= 0) return;
        lock (Gate)
        {
            var now = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3));
            var list = LoadList(PendingTimePath());
            list.Add(new()
            {
                ["child_id"] = childId,
                ["device_id"] = deviceId,
                ["event_uuid"] = $"win-{deviceId}-{childId}-grant-{Guid.NewGuid():N}",
                ["event_type"] = "parent_grant",
                ["event_date"] = TodayKey(),
                ["granted_seconds"] = Math.Max(0, grantedSeconds),
                ["source"] = string.IsNullOrWhiteSpace(source) ? "local_parent_panel" : source,
                ["started_at"] = now.ToString("O"),
                ["ended_at"] = now.ToString("O"),
                ["event_time"] = now.ToString("O"),
                ["client_date"] = TodayKey(),
                ["platform"] = "windows"
            });
            SaveList(PendingTimePath(), list);
        }
    }

    /// <summary>
    /// Returns the oldest entries without removing them. The caller removes the same count with
    /// RemovePendingQuizBatch. New entries are only ever added at the end, so skipping from the
    /// front still removes exactly the entries that were read.
    /// </summary>
    public static List<Dictionary<string, object?>> ReadPendingQuizBatch(int max = 25)
    {
        lock (Gate) return LoadList(PendingQuizPath()).Take(max).ToList();
    }

    public static List<Dictionary<string, object?>> ReadPendingTimeBatch(int max = 25)
    {
        lock (Gate) return LoadList(PendingTimePath()).Take(max).ToList();
    }

    public static void RemovePendingQuizBatch(int count)
    {
        lock (Gate)
        {
            var list = LoadList(PendingQuizPath());
            SaveList(PendingQuizPath(), list.Skip(Math.Max(0, count)).ToList());
        }
    }

    /// <summary>
    /// Removes entries by event_uuid rather than by position. Entries whose id is not in the set
    /// stay queued in their original order.
    /// </summary>
    public static void AckLegacyTimeEvents(HashSet<string> ids)
    {
        lock (Gate) { var list=LoadList(PendingTimePath()); SaveList(PendingTimePath(), list.Where(e=>!ids.Contains(GetString(e,"event_uuid"))).ToList()); }
    }

    /// <summary>
    /// Drops the oldest count entries. Once the list is empty, SaveList deletes the file.
    /// </summary>
    public static void RemovePendingTimeBatch(int count)
    {
        lock (Gate)
        {
            var list = LoadList(PendingTimePath());
            SaveList(PendingTimePath(), list.Skip(Math.Max(0, count)).ToList());
        }
    }

    /// <summary>
    /// There is one file per child, so starting a session replaces any unfinished one for that
    /// child. StartedAt is local time and is converted to UTC during recovery.
    /// </summary>
    public static string StartLocalTimeSession(int childId, int seconds, string source)
    {
        var session = new LocalActiveTimeSession
        {
            SessionId = Guid.NewGuid().ToString("N"), ChildId=childId, StartedSeconds=Math.Max(0,seconds), StartedAt=DateTime.Now, Source=source
        };
        lock (Gate)
        {
            Directory.CreateDirectory(Root);
            FamilyLedger.AtomicWrite(ActiveSessionPath(childId), JsonSerializer.Serialize(session, JsonOptions));
        }
        return session.SessionId;
    }

    /// <summary>
    /// Returns null when the file is missing or cannot be read.
    /// </summary>
    public static LocalActiveTimeSession? GetActiveTimeSession(int childId)
    {
        lock (Gate) { try { var path=ActiveSessionPath(childId); return File.Exists(path) ? JsonSerializer.Deserialize<LocalActiveTimeSession>(File.ReadAllText(path)) : null; } catch { return null; } }
    }

    public static void ClearActiveTimeSession(int childId)
    {
        lock (Gate) { try { var path=ActiveSessionPath(childId); if(File.Exists(path))File.Delete(path); } catch {} }
    }

    /// <summary>
    /// For each leftover session file, used time is the smallest of three values: the session
    /// length, the time elapsed since start, and the seconds left until UTC+3 midnight of the start
    /// day. A 3600-second session started at 23:30 and found two hours later gives min(3600, 7200,
    /// 1800) = 1800 used and 1800 remaining.
    /// </summary>
    public static List<RecoveredLocalTimeSession> RecoverInterruptedTimeSessions(string deviceId)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Root);
            var recovered = new List<RecoveredLocalTimeSession>();
            foreach (var file in Directory.GetFiles(Root, "active_time_*.json"))
            {
                LocalActiveTimeSession? session = null;
                try { session = JsonSerializer.Deserialize<LocalActiveTimeSession>(File.ReadAllText(file)); } catch {}
                // Unreadable files and sessions with no child or no length are skipped and not
                // deleted.
                if (session is null || session.ChildId <= 0 || session.StartedSeconds <= 0)
                    continue;
                var startedUtc = new DateTimeOffset(session.StartedAt.ToUniversalTime());
                var turkeyDate = startedUtc.ToOffset(TimeSpan.FromHours(3)).Date;
                // Parsing the date with an explicit +03:00 offset gives midnight of the start day
                // in UTC+3.
                var dayStart = DateTimeOffset.Parse(turkeyDate.ToString("yyyy-MM-dd") + "T00:00:00+03:00");
                var dayEnd = dayStart.AddDays(1);
                var observedElapsed = (int)Math.Max(0, (DateTimeOffset.UtcNow - startedUtc).TotalSeconds);
                var usedSeconds = (int)Math.Max(0, Math.Min(Math.Min(session.StartedSeconds, observedElapsed), (dayEnd - startedUtc).TotalSeconds));
                var remainingSeconds = Math.Max(0, session.StartedSeconds - usedSeconds);
                // The usage event is queued only when the source does not contain "emergency". Its
                // fixed id, built from child and session, means a second recovery of the same
                // file, for example after the delete below fails, adds no duplicate while the
                // first event is still queued.
                if (usedSeconds > 0 && ShouldReturnRemainingToBalance(session.Source))
                    AddPendingTimeUsage(session.ChildId, deviceId, usedSeconds, "legacy_recovered_time", $"legacy-{session.ChildId}-{session.SessionId}", startedUtc);
                recovered.Add(new RecoveredLocalTimeSession
                {
                    ChildId = session.ChildId,
                    UsedSeconds = usedSeconds,
                    RemainingSeconds = remainingSeconds,
                    Source = session.Source ?? ""
                });
                try { File.Delete(file); } catch {}
            }
            return recovered;
        }
    }

    /// <summary>
    /// Returns false only when the trimmed, lowercased source contains "emergency"; null or empty
    /// sources return true.
    /// </summary>
    public static bool ShouldReturnRemainingToBalance(string source)
    {
        return !(source??"").Trim().ToLowerInvariant().Contains("emergency");
    }

    /// <summary>
    /// Lowercases the name, folds Turkish letters to ASCII, then maps any name containing "mat",
    /// "turk" or "ing"/"eng" to a canonical key, checked in that order. "Türkçe" becomes "turkce",
    /// and "Matematik ingilizce" becomes "matematik" because "mat" is checked first. Any other name
    /// is returned in its normalized form.
    /// </summary>
    public static string SubjectKey(string? subject)
    {
        subject = (subject ?? "").Trim().ToLowerInvariant()
            .Replace('ı','i').Replace('İ','i').Replace('ö','o').Replace('ü','u').Replace('ş','s').Replace('ğ','g').Replace('ç','c');
        if (subject.Contains("mat")) return "matematik";
        if (subject.Contains("turk") || subject.Contains("türk")) return "turkce";
        if (subject.Contains("ing") || subject.Contains("eng")) return "ingilizce";
        return subject;
    }

    /// <summary>
    /// A missing or unreadable file gives an empty set, and non-positive ids are dropped.
    /// </summary>
    private static HashSet<int> ReadIntSet(string path)
    {
        Directory.CreateDirectory(Root);
        try { return File.Exists(path) ? (JsonSerializer.Deserialize<List<int>>(File.ReadAllText(path)) ?? new()).Where(x => x > 0).ToHashSet() : new(); }
        catch { return new(); }
    }

    private static void SaveIntSet(string path, HashSet<int> set, int maxItems)
    {
        Directory.CreateDirectory(Root);
        // Keeps the largest Math.Max(50, maxItems) ids and stores them in ascending order. With
        // 501 ids and a limit of 500, the smallest id is dropped.
        var trimmed = set.Where(x => x > 0).Distinct().OrderByDescending(x => x).Take(Math.Max(50, maxItems)).OrderBy(x => x).ToList();
        FamilyLedger.AtomicWrite(path, JsonSerializer.Serialize(trimmed, JsonOptions));
    }

    /// <summary>
    /// The file name already contains today's key, and the stored "date" is also compared with it.
    /// A mismatch, a missing file or unreadable JSON returns a new NewDaily dictionary.
    /// </summary>
    private static Dictionary<string, object?> LoadDaily(int childId)
    {
        Directory.CreateDirectory(Root);
        var file = DailyPath(childId);
        try
        {
            if (File.Exists(file))
            {
                var state = JsonSerializer.Deserialize<Dictionary<string, object?>>(File.ReadAllText(file)) ?? NewDaily();
                var fileDate=GetString(state,"date").Trim();
                if(!string.Equals(fileDate,TodayKey(),StringComparison.OrdinalIgnoreCase))return NewDaily();
                return state;
            }
        }
        catch { }
        return NewDaily();
    }

    /// <summary>
    /// Values here are CLR objects (int, List&lt;string&gt;, Dictionary&lt;string,int&gt;), while
    /// values loaded from disk are JsonElement. That is why ReadStringSet, ReadIntMap, GetString
    /// and GetInt accept both forms.
    /// </summary>
    private static Dictionary<string, object?> NewDaily() => new()
    {
        ["date"] = TodayKey(), ["balance_seconds"] = 0,
        ["completed_subjects"] = new List<string>(), ["locked_subjects"] = new List<string>(),
        ["failed_attempts"] = new Dictionary<string,int>(),
        ["total_solved"] = 0, ["correct_count"] = 0, ["wrong_count"] = 0, ["earned_seconds"] = 0
    };

    private static void SaveDaily(int childId, Dictionary<string, object?> state)
    {
        Directory.CreateDirectory(Root);
        // Stamps the current day key so LoadDaily's date check accepts the file.
        state["date"] = TodayKey();
        FamilyLedger.AtomicWrite(DailyPath(childId), JsonSerializer.Serialize(state, JsonOptions));
    }

    private static List<Dictionary<string, object?>> LoadList(string path)
    {
        Directory.CreateDirectory(Root);
        // A file holding JSON null throws instead of returning an empty list, so a caller's
        // following SaveList never replaces that file. Malformed JSON throws from the serializer.
        // Both exceptions pass up to the caller.
        if (!File.Exists(path)) return new();
        return JsonSerializer.Deserialize<List<Dictionary<string, object?>>>(File.ReadAllText(path))
               ?? throw new InvalidDataException("Eski çevrimdışı kayıt okunamadı; özgün dosya korunuyor.");
    }

    private static void SaveList(string path, List<Dictionary<string, object?>> list)
    {
        Directory.CreateDirectory(Root);
        // An empty list deletes the file rather than writing "[]", which lets
        // HasLegacyPendingEvents report false once an outbox is drained.
        if (list.Count == 0)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
            return;
        }
        FamilyLedger.AtomicWrite(path, JsonSerializer.Serialize(list, JsonOptions));
    }

    /// <summary>
    /// Handles both a JsonElement array read from disk and an in-memory IEnumerable&lt;string&gt;.
    /// Each item is normalized with SubjectKey and blanks are skipped. A non-string array item
    /// makes GetString throw; the catch keeps the items gathered before it.
    /// </summary>
    private static HashSet<string> ReadStringSet(Dictionary<string, object?> state, string key)
    {
        var output = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!state.TryGetValue(key, out var raw) || raw is null) return output;
        try
        {
            if (raw is JsonElement element && element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    var normalized = SubjectKey(item.GetString() ?? "");
                    if (!string.IsNullOrWhiteSpace(normalized)) output.Add(normalized);
                }
            }
            else if (raw is IEnumerable<string> strings)
            {
                foreach (var item in strings.Select(SubjectKey).Where(x => !string.IsNullOrWhiteSpace(x))) output.Add(item);
            }
        }
        catch { }
        return output;
    }

    /// <summary>
    /// Accepts JSON numbers or numeric strings and skips other values. Keys are normalized, so
    /// "Matematik" and "matematik" merge into one entry, and the later value wins.
    /// </summary>
    private static Dictionary<string, int> ReadIntMap(Dictionary<string, object?> state, string key)
    {
        var output = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (!state.TryGetValue(key, out var raw) || raw is null) return output;
        try
        {
            if (raw is JsonElement element && element.ValueKind == JsonValueKind.Object)
            {
                foreach (var item in element.EnumerateObject())
                {
                    var normalized = SubjectKey(item.Name);
                    if (item.Value.ValueKind == JsonValueKind.Number && item.Value.TryGetInt32(out var number)) output[normalized] = number;
                    else if (item.Value.ValueKind == JsonValueKind.String && int.TryParse(item.Value.GetString(), out var parsed)) output[normalized] = parsed;
                }
            }
            else if (raw is Dictionary<string, int> dict)
            {
                foreach (var item in dict) output[SubjectKey(item.Key)] = item.Value;
            }
        }
        catch { }
        return output;
    }

    /// <summary>
    /// JSON strings are unwrapped; numbers and booleans come back as their raw JSON text. Anything
    /// else falls back to ToString().
    /// </summary>
    private static string GetString(Dictionary<string, object?> state, string key)
    {
        if (!state.TryGetValue(key, out var raw) || raw is null)
            return string.Empty;
        try
        {
            if (raw is string s)
                return s;
            if (raw is JsonElement element)
            {
                if (element.ValueKind == JsonValueKind.String)
                    return element.GetString() ?? string.Empty;
                if (element.ValueKind == JsonValueKind.Number ||
                    element.ValueKind == JsonValueKind.True ||
                    element.ValueKind == JsonValueKind.False)
                    return element.GetRawText();
            }
            return raw.ToString() ?? string.Empty;
        }
        catch { }
        return string.Empty;
    }

    /// <summary>
    /// A long is truncated by the cast. A JSON number outside int range fails TryGetInt32 and ends
    /// up as 0.
    /// </summary>
    private static int GetInt(Dictionary<string, object?> state, string key)
    {
        if (!state.TryGetValue(key, out var raw) || raw is null)
            return 0;
        try
        {
            if (raw is int i) return i;
            if (raw is long l) return (int)l;
            if (raw is JsonElement element)
            {
                if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var number))
                    return number;
                if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out var parsed))
                    return parsed;
            }
            if (int.TryParse(raw.ToString(), out var p))
                return p;
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Non-positive input is replaced by the fallback before clamping: (0, 1, 50, 10) gives 10, and
    /// (300, 1, 240, 30) gives 240.
    /// </summary>
    private static int Clamp(int value, int min, int max, int fallback)
    {
        if (value <= 0)
            value = fallback;
        return Math.Max(min, Math.Min(max, value));
    }

    /// <summary>
    /// The date is part of the name, so each day starts a new file and earlier days' files are
    /// never read again.
    /// </summary>
    private static string DailyPath(int childId) => Path.Combine(Root, $"daily_{childId}_{TodayKey()}.json");
    private static string RulesPath(int childId, string subject) => Path.Combine(Root, $"rules_{childId}_{SubjectKey(subject)}.json");
    private static string PendingQuizPath() => Path.Combine(Root, "pending_quiz.json");
    private static string CommandHistoryPath() => Path.Combine(Root, "handled_commands.json");
    private static string NotificationHistoryPath(int childId) => Path.Combine(Root, $"shown_notifications_{childId}.json");
    private static string PendingTimePath() => Path.Combine(Root, "pending_time_usage.json");
    private static string ActiveSessionPath(int childId) => Path.Combine(Root, $"active_time_{childId}.json");
}
