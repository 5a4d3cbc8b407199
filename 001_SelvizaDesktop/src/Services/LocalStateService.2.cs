using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Selviza.Desktop.Services;

public static class LocalStateService
{
    private static readonly object Gate = new();
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelvizaDesktop", "state");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string TodayKey()
    {
        // Gun siniri Turkiye saatine (UTC+3) gore belirlenir.
        // Windows makinesi UTC olsa bile hak/baraj/cezasi verileri aynı cocugun aynı gununde kalir.
        var turkeyNow = DateTime.UtcNow.AddHours(3);
        return turkeyNow.ToString("yyyy-MM-dd");
    }

    public static bool IsSleepTimeNow()
    {
        return IsSleepTimeNow("22:00", "08:00", true);
    }

    public static bool IsSleepTimeNow(string start, string end, bool active)
    {
        if (!active)
            return false;

        // Sleep windows use the same fixed UTC+3 clock as the day key.
        var turkeyNow = DateTime.UtcNow.AddHours(3);
        int nowSeconds = turkeyNow.Hour * 3600 + turkeyNow.Minute * 60 + turkeyNow.Second;
        int startSeconds = ParseClockSeconds(start, 22 * 3600);
        int endSeconds = ParseClockSeconds(end, 8 * 3600);

        // Equal start and end means there is no window, not a window covering the whole day.
        if (startSeconds == endSeconds)
            return false;

        if (startSeconds < endSeconds)
            return nowSeconds >= startSeconds && nowSeconds < endSeconds;

        // Here start is later than end, so the window crosses midnight. With 22:00 to 08:00, 23:30
        // and 07:59 are inside and 08:00 is outside.
        return nowSeconds >= startSeconds || nowSeconds < endSeconds;
    }

    private static int ParseClockSeconds(string value, int fallback)
    {
        try
        {
            // Accepts either ':' or '.' as the separator, e.g. "22.30". Out-of-range fields are
            // clamped, so "25:70" becomes 23:59. Missing or non-numeric parts fall back to the
            // default.
            var parts = (value ?? string.Empty).Trim().Split(':', '.');
            if (parts.Length < 2)
                return fallback;
            int h = Math.Max(0, Math.Min(23, int.Parse(parts[0])));
            int m = Math.Max(0, Math.Min(59, int.Parse(parts[1])));
            int s = parts.Length > 2 ? Math.Max(0, Math.Min(59, int.Parse(parts[2]))) : 0;
            return h * 3600 + m * 60 + s;
        }
        catch
        {
            return fallback;
        }
    }

    public static string FormatSeconds(int seconds)
    {
        // Negative input shows as "0dk". Whole hours show hours and minutes, e.g. 3725 seconds
        // gives "1s 2dk", and anything under a minute shows seconds.
        seconds = Math.Max(0, seconds);
        TimeSpan t = TimeSpan.FromSeconds(seconds);
        if (t.TotalHours >= 1)
            return $"{(int)t.TotalHours}s {t.Minutes}dk";
        if (t.Minutes > 0)
            return $"{t.Minutes}dk";
        return seconds <= 0 ? "0dk" : $"{seconds}sn";
    }

    public static int GetBalance(int childId)
    {
        lock (Gate)
        {
            var state = LoadDaily(childId);
            return Math.Max(0, GetInt(state, "balance_seconds"));
        }
    }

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

    public static int MergeServerBalance(int childId, int serverBalance, bool hasPending)
    {
        lock (Gate)
        {
            // GetBalance and SetBalance take the same lock again. The nested lock is reentrant, so
            // the read and the write stay one atomic step.
            var local = GetBalance(childId);
            // Bekleyen kullanim varsa local hak sunucu cevabi ile eski degerle ezilmez.
            var merged = hasPending ? Math.Max(local, serverBalance) : Math.Max(0, serverBalance);
            return SetBalance(childId, merged);
        }
    }

    public static int AddBalance(int childId, int seconds)
    {
        lock (Gate)
        {
            var current = GetBalance(childId);
            return SetBalance(childId, current + Math.Max(0, seconds));
        }
    }

    public static int ConsumeBalance(int childId, int seconds)
    {
        lock (Gate)
        {
            var current = GetBalance(childId);
            // Consumption never takes the balance below 0. Asking for more than is left uses only
            // what remains, and the new balance is returned.
            var used = Math.Min(current, Math.Max(0, seconds));
            return SetBalance(childId, current - used);
        }
    }

    public static HashSet<string> CompletedSubjects(int childId)
    {
        lock (Gate)
        {
            var state = LoadDaily(childId);
            return ReadStringSet(state, "completed_subjects");
        }
    }

    public static HashSet<string> LockedSubjects(int childId)
    {
        lock (Gate)
        {
            var state = LoadDaily(childId);
            return ReadStringSet(state, "locked_subjects");
        }
    }

    public static Dictionary<string, int> FailedAttempts(int childId)
    {
        lock (Gate)
        {
            var state = LoadDaily(childId);
            return ReadIntMap(state, "failed_attempts");
        }
    }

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

    public static void AddQuizStats(int childId, int correct, int total, int earnedSeconds)
    {
        lock (Gate)
        {
            var state = LoadDaily(childId);
            total = Math.Max(0, total);
            // Correct answers are clamped into 0..total so the wrong count cannot go negative. For
            // 7 correct out of 5, 5 are counted correct and 0 wrong.
            correct = Math.Max(0, Math.Min(correct, total));
            var wrong = Math.Max(0, total - correct);
            state["total_solved"] = GetInt(state, "total_solved") + total;
            state["correct_count"] = GetInt(state, "correct_count") + correct;
            state["wrong_count"] = GetInt(state, "wrong_count") + wrong;
            state["earned_seconds"] = GetInt(state, "earned_seconds") + Math.Max(0, earnedSeconds);
            SaveDaily(childId, state);
        }
    }

    public static void MarkAllSubjectsLocked(int childId)
    {
        lock (Gate)
        {
            var state = LoadDaily(childId);
            // This replaces the whole locked list with the three fixed subject keys, dropping any
            // other locked keys.
            state["locked_subjects"] = new List<string> { "turkce", "matematik", "ingilizce" };
            SaveDaily(childId, state);
        }
    }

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

    public static int RecordFailedAttempt(int childId, string subject, int maxFailedAttempts)
    {
        lock (Gate)
        {
            var key = SubjectKey(subject);
            var state = LoadDaily(childId);
            var failed = ReadIntMap(state, "failed_attempts");
            // Counts are per normalized subject key, so "Matematik" and "mat" share one counter.
            failed[key] = Math.Max(0, (failed.TryGetValue(key, out var current) ? current : 0) + 1);
            state["failed_attempts"] = failed;

            // A limit of 0 or less is treated as 1, so the first failure locks the subject. The
            // lock is saved in the same write as the counter.
            if (failed[key] >= Math.Max(1, maxFailedAttempts))
            {
                var locked = ReadStringSet(state, "locked_subjects");
                locked.Add(key);
                state["locked_subjects"] = locked.ToList();
            }

            SaveDaily(childId, state);
            return failed[key];
        }
    }

    public static void SaveRules(int childId, string subject, int requiredCount, int rewardMinutes,
        int passPercent, int perfectBonusMinutes, int maxFailedAttempts)
    {
        lock (Gate)
        {
            // Rules files are not tied to a day, so they persist across days. Each value is
            // clamped; 0 or below takes the default, e.g. a pass percent of 0 becomes 70.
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
            File.WriteAllText(RulesPath(childId, subject), JsonSerializer.Serialize(snapshot, JsonOptions));
        }
    }

    public static SubjectRuleSnapshot GetRules(int childId, string subject)
    {
        lock (Gate)
        {
            try
            {
                var path = RulesPath(childId, subject);
                if (File.Exists(path))
                {
                    // A missing or unreadable rules file yields a default snapshot rather than an
                    // error.
                    return JsonSerializer.Deserialize<SubjectRuleSnapshot>(File.ReadAllText(path)) ?? new SubjectRuleSnapshot();
                }
            }
            catch { }
            return new SubjectRuleSnapshot();
        }
    }

    public static bool WasCommandHandled(int commandId)
    {
        // Ids of 0 or below are never recorded and always count as not handled.
        if (commandId <= 0)
            return false;
        lock (Gate)
        {
            return ReadIntSet(CommandHistoryPath()).Contains(commandId);
        }
    }

    public static void MarkCommandHandled(int commandId)
    {
        if (commandId <= 0)
            return;
        lock (Gate)
        {
            var set = ReadIntSet(CommandHistoryPath());
            set.Add(commandId);
            // Handled commands are one file shared by all children and keep only the 500 highest
            // ids.
            SaveIntSet(CommandHistoryPath(), set, 500);
        }
    }

    public static bool WasNotificationShown(int childId, int notificationId)
    {
        if (childId <= 0 || notificationId <= 0)
            return false;
        lock (Gate)
        {
            return ReadIntSet(NotificationHistoryPath(childId)).Contains(notificationId);
        }
    }

    public static void MarkNotificationShown(int childId, int notificationId)
    {
        if (childId <= 0 || notificationId <= 0)
            return;
        lock (Gate)
        {
            var set = ReadIntSet(NotificationHistoryPath(childId));
            set.Add(notificationId);
            SaveIntSet(NotificationHistoryPath(childId), set, 500);
        }
    }

    /// <summary>
    /// The check and the add happen under a single lock, so two callers cannot both get true for
    /// the same id.
    /// </summary>
    public static bool TryMarkNotificationShown(int childId, int notificationId)
    {
        if (childId <= 0 || notificationId <= 0)
            return false;
        lock (Gate)
        {
            var set = ReadIntSet(NotificationHistoryPath(childId));
            if (set.Contains(notificationId))
                return false;
            set.Add(notificationId);
            SaveIntSet(NotificationHistoryPath(childId), set, 500);
            return true;
        }
    }

    // Kapatilan bildirim ayni ID ile polling'de geri gelmesin; bu cocuk icin kalici olarak gizlenir.
    public static bool WasNotificationDismissed(int childId, int notificationId)
    {
        if (childId <= 0 || notificationId <= 0)
            return false;
        lock (Gate)
        {
            return ReadIntSet(DismissedNotificationPath(childId)).Contains(notificationId);
        }
    }

    public static void DismissNotification(int childId, int notificationId)
    {
        if (childId <= 0 || notificationId <= 0)
            return;
        lock (Gate)
        {
            var set = ReadIntSet(DismissedNotificationPath(childId));
            set.Add(notificationId);
            SaveIntSet(DismissedNotificationPath(childId), set, 500);
        }
    }

    public static bool HasPendingEvents()
    {
        lock (Gate)
        {
            // An empty queue file is deleted when saved, so the mere presence of a file means
            // events are waiting.
            return File.Exists(PendingQuizPath()) || File.Exists(PendingTimePath());
        }
    }

    public static void AddPendingQuiz(object payload)
    {
        lock (Gate)
        {
            var list = LoadList(PendingQuizPath());
            // The payload is round-tripped through JSON so it is stored in the same dictionary
            // shape as entries read back from disk.
            list.Add(JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(payload)) ?? new Dictionary<string, object?>());
            SaveList(PendingQuizPath(), list);
        }
    }

    public static void AddPendingTimeUsage(int childId, string deviceId, int usedSeconds, string source)
    {
        if (childId <= 0 || usedSeconds <= 0)
            return;
        lock (Gate)
        {
            var list = LoadList(PendingTimePath());
            var turkeyNow = DateTime.UtcNow.AddHours(3);
            // The start time is set back by the used seconds, and at least 1 second, from the
            // current UTC+3 time.
            var startedTurkey = turkeyNow.AddSeconds(-Math.Max(1, usedSeconds));
            list.Add(new Dictionary<string, object?>
            {
                ["child_id"] = childId,
                ["device_id"] = deviceId,
                ["event_uuid"] = $"win-{deviceId}-{childId}-used-{Guid.NewGuid():N}",
                ["event_type"] = "used",
                ["event_date"] = TodayKey(),
                ["used_seconds"] = Math.Max(0, usedSeconds),
                ["source"] = string.IsNullOrWhiteSpace(source) ? "offline_time_usage" : source,
                ["started_at"] = startedTurkey.ToString("O"),
                ["ended_at"] = turkeyNow.ToString("O"),
                ["event_time"] = turkeyNow.ToString("O"),
                ["client_date"] = TodayKey(),
                ["platform"] = "windows"
            });
            SaveList(PendingTimePath(), list);
        }
    }

    public static void AddPendingParentGrant(int childId, string deviceId, int grantedSeconds, string source)
    {
        if (childId <= 0 || grantedSeconds <= 0)
            return;
        lock (Gate)
        {
            var list = LoadList(PendingTimePath());
            var turkeyNow = DateTime.UtcNow.AddHours(3);
            list.Add(new Dictionary<string, object?>
            {
                ["child_id"] = childId,
                ["device_id"] = deviceId,
                ["event_uuid"] = $"win-{deviceId}-{childId}-grant-{Guid.NewGuid():N}",
                ["event_type"] = "parent_grant",
                ["event_date"] = TodayKey(),
                ["granted_seconds"] = Math.Max(0, grantedSeconds),
                ["source"] = string.IsNullOrWhiteSpace(source) ? "local_parent_panel" : source,
                ["started_at"] = turkeyNow.ToString("O"),
                ["ended_at"] = turkeyNow.ToString("O"),
                ["event_time"] = turkeyNow.ToString("O"),
                ["client_date"] = TodayKey(),
                ["platform"] = "windows"
            });
            SaveList(PendingTimePath(), list);
        }
    }

    /// <summary>
    /// Batches are read from the front. After a successful upload the caller removes the same count
    /// with RemovePending*Batch. Events added in between stay at the end and are kept.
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
            // Removal drops the first count entries by position, so it must follow a read of the
            // same queue.
            SaveList(PendingQuizPath(), list.Skip(Math.Max(0, count)).ToList());
        }
    }

    public static void RemovePendingTimeBatch(int count)
    {
        lock (Gate)
        {
            var list = LoadList(PendingTimePath());
            SaveList(PendingTimePath(), list.Skip(Math.Max(0, count)).ToList());
        }
    }

    public static string StartLocalTimeSession(int childId, int seconds, string source)
    {
        var session = new LocalActiveTimeSession
        {
            SessionId = Guid.NewGuid().ToString("N"),
            ChildId = childId,
            StartedSeconds = Math.Max(0, seconds),
            StartedAt = DateTime.Now,
            Source = source
        };
        lock (Gate)
        {
            Directory.CreateDirectory(Root);
            // Each child has one active session file, and starting a new session overwrites any
            // unfinished one.
            File.WriteAllText(ActiveSessionPath(childId), JsonSerializer.Serialize(session, JsonOptions));
        }
        return session.SessionId;
    }

    public static LocalActiveTimeSession? GetActiveTimeSession(int childId)
    {
        lock (Gate)
        {
            try
            {
                var path = ActiveSessionPath(childId);
                if (!File.Exists(path)) return null;
                return JsonSerializer.Deserialize<LocalActiveTimeSession>(File.ReadAllText(path));
            }
            catch { return null; }
        }
    }

    public static void ClearActiveTimeSession(int childId)
    {
        lock (Gate)
        {
            try
            {
                var path = ActiveSessionPath(childId);
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }
    }

    /// <summary>Uygulama kapaninca yarida kalan seanslarin kullanilan kismi bekleyen kullanim olarak kaydedilir,
    /// kalan kisim (acil kullanim seanslari haric) yerel hakka geri eklenir.</summary>
    public static List<RecoveredLocalTimeSession> RecoverInterruptedTimeSessions(string deviceId)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Root);
            var recovered = new List<RecoveredLocalTimeSession>();
            foreach (var file in Directory.GetFiles(Root, "active_time_*.json"))
            {
                LocalActiveTimeSession? session = null;
                // Every read, parse or delete failure is swallowed so one damaged session file
                // cannot stop recovery of the others; unreadable or empty sessions are deleted and
                // skipped.
                try { session = JsonSerializer.Deserialize<LocalActiveTimeSession>(File.ReadAllText(file)); } catch { }
                if (session == null || session.ChildId <= 0 || session.StartedSeconds <= 0)
                {
                    try { File.Delete(file); } catch { }
                    continue;
                }

                // Elapsed time is measured against StartedAt in local machine time, both here and
                // when the session starts. Used time is capped at the session length: a 600 second
                // session found 900 seconds later counts 600 used and 0 remaining.
                int elapsed = (int)Math.Max(0, (DateTime.Now - session.StartedAt).TotalSeconds);
                int used = Math.Max(0, Math.Min(session.StartedSeconds, elapsed));
                int remaining = Math.Max(0, session.StartedSeconds - used);

                // This call re-enters the lock already held by this thread, which works because C#
                // lock is reentrant. It queues the used part for upload under the session source
                // plus "_recovered".
                if (used > 0)
                    AddPendingTimeUsage(session.ChildId, deviceId, used, string.IsNullOrWhiteSpace(session.Source)
                        ? "offline_recovered_time"
                        : session.Source + "_recovered");

                // Only non-emergency sessions give their unused seconds back to today's balance.
                // An emergency session of 600 seconds stopped after 200 loses the other 400.
                if (remaining > 0 && ShouldReturnRemainingToBalance(session.Source))
                    AddBalance(session.ChildId, remaining);

                recovered.Add(new RecoveredLocalTimeSession
                {
                    ChildId = session.ChildId,
                    UsedSeconds = used,
                    RemainingSeconds = remaining,
                    Source = session.Source ?? string.Empty
                });
                // The file is deleted only after its usage and balance are recorded, so a crash
                // midway leaves the session to be recovered again on the next start.
                try { File.Delete(file); } catch { }
            }
            return recovered;
        }
    }

    private static bool ShouldReturnRemainingToBalance(string source)
    {
        source = (source ?? string.Empty).Trim().ToLowerInvariant();
        // Acil kullanim seanslarinin kalani geri eklenmez; digerleri geri eklenir.
        return !source.Contains("emergency");
    }

    public static string SubjectKey(string subject)
    {
        subject = (subject ?? string.Empty).Trim().ToLowerInvariant();
        // Turkish letters are folded to ASCII after lowercasing. Then any text containing "mat",
        // "turk" or "ing"/"eng" maps to one of the three canonical keys, and other text passes
        // through unchanged.
        subject = subject.Replace('ı', 'i').Replace('İ', 'i').Replace('ö', 'o').Replace('ü', 'u').Replace('ş', 's').Replace('ğ', 'g').Replace('ç', 'c');
        if (subject.Contains("mat")) return "matematik";
        if (subject.Contains("turk") || subject.Contains("türk")) return "turkce";
        if (subject.Contains("ing") || subject.Contains("eng")) return "ingilizce";
        return subject;
    }

    private static HashSet<int> ReadIntSet(string path)
    {
        Directory.CreateDirectory(Root);
        try
        {
            if (!File.Exists(path)) return new HashSet<int>();
            return (JsonSerializer.Deserialize<List<int>>(File.ReadAllText(path)) ?? new List<int>())
                .Where(x => x > 0)
                .ToHashSet();
        }
        catch { return new HashSet<int>(); }
    }

    private static void SaveIntSet(string path, HashSet<int> set, int maxItems)
    {
        Directory.CreateDirectory(Root);
        // Only ids above 0 are kept. The cap is never below 50. The largest ids are kept and
        // written in ascending order.
        var list = set.Where(x => x > 0).Distinct().OrderByDescending(x => x).Take(Math.Max(50, maxItems)).OrderBy(x => x).ToList();
        File.WriteAllText(path, JsonSerializer.Serialize(list, JsonOptions));
    }

    private static Dictionary<string, object?> LoadDaily(int childId)
    {
        Directory.CreateDirectory(Root);
        var path = DailyPath(childId);
        try
        {
            if (File.Exists(path))
            {
                // A file whose stored date is not today is treated as empty, so balances, locks
                // and counters start fresh each day.
                var loaded = JsonSerializer.Deserialize<Dictionary<string, object?>>(File.ReadAllText(path)) ?? NewDaily();
                var date = GetString(loaded, "date");
                if (!string.Equals((date ?? string.Empty).Trim(), TodayKey(), StringComparison.OrdinalIgnoreCase))
                    return NewDaily();
                return loaded;
            }
        }
        catch { }
        return NewDaily();
    }

    private static Dictionary<string, object?> NewDaily()
    {
        return new Dictionary<string, object?>
        {
            ["date"] = TodayKey(),
            ["balance_seconds"] = 0,
            ["completed_subjects"] = new List<string>(),
            ["locked_subjects"] = new List<string>(),
            ["failed_attempts"] = new Dictionary<string, int>(),
            ["total_solved"] = 0,
            ["correct_count"] = 0,
            ["wrong_count"] = 0,
            ["earned_seconds"] = 0
        };
    }

    private static void SaveDaily(int childId, Dictionary<string, object?> state)
    {
        Directory.CreateDirectory(Root);
        // The date is stamped on every save, so a state loaded before midnight is written under
        // today's date. DailyPath also changes with the day.
        state["date"] = TodayKey();
        File.WriteAllText(DailyPath(childId), JsonSerializer.Serialize(state, JsonOptions));
    }

    private static List<Dictionary<string, object?>> LoadList(string path)
    {
        Directory.CreateDirectory(Root);
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<List<Dictionary<string, object?>>>(File.ReadAllText(path)) ?? new();
        }
        catch { }
        return new List<Dictionary<string, object?>>();
    }

    private static void SaveList(string path, List<Dictionary<string, object?>> list)
    {
        Directory.CreateDirectory(Root);
        // An empty queue deletes its file instead of writing an empty list, which keeps
        // HasPendingEvents accurate.
        if (list.Count == 0)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
            return;
        }
        File.WriteAllText(path, JsonSerializer.Serialize(list, JsonOptions));
    }

    private static HashSet<string> ReadStringSet(Dictionary<string, object?> state, string key)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!state.TryGetValue(key, out object? value) || value == null)
            return set;
        try
        {
            // After loading from disk, values are JsonElement, while values set in memory are live
            // lists. Both forms are handled, and every entry goes through SubjectKey.
            if (value is JsonElement je && je.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in je.EnumerateArray())
                {
                    var subject = SubjectKey(item.GetString() ?? string.Empty);
                    if (!string.IsNullOrWhiteSpace(subject)) set.Add(subject);
                }
            }
            else if (value is IEnumerable<string> strings)
            {
                foreach (var s in strings.Select(SubjectKey).Where(x => !string.IsNullOrWhiteSpace(x)))
                    set.Add(s);
            }
        }
        catch { }
        return set;
    }

    private static Dictionary<string, int> ReadIntMap(Dictionary<string, object?> state, string key)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (!state.TryGetValue(key, out object? value) || value == null)
            return map;
        try
        {
            if (value is JsonElement je && je.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in je.EnumerateObject())
                {
                    var subject = SubjectKey(prop.Name);
                    if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out var iv))
                    {
                        map[subject] = iv;
                    }
                    else if (prop.Value.ValueKind == JsonValueKind.String && int.TryParse(prop.Value.GetString(), out var parsed))
                    {
                        map[subject] = parsed;
                    }
                }
            }
            else if (value is Dictionary<string, int> dict)
            {
                foreach (var kv in dict)
                    map[SubjectKey(kv.Key)] = kv.Value;
            }
        }
        catch { }
        return map;
    }

    private static string GetString(Dictionary<string, object?> state, string key)
    {
        if (!state.TryGetValue(key, out object? value) || value == null)
            return string.Empty;
        try
        {
            if (value is string s) return s;
            if (value is JsonElement je)
            {
                if (je.ValueKind == JsonValueKind.String) return je.GetString() ?? string.Empty;
                if (je.ValueKind == JsonValueKind.Number || je.ValueKind == JsonValueKind.True || je.ValueKind == JsonValueKind.False)
                    return je.GetRawText();
            }
            return value.ToString() ?? string.Empty;
        }
        catch { }
        return string.Empty;
    }

    private static int GetInt(Dictionary<string, object?> state, string key)
    {
        if (!state.TryGetValue(key, out object? value) || value == null)
            return 0;
        try
        {
            if (value is int i) return i;
            // A long beyond int range wraps when cast. JSON numbers that do not fit in an int fall
            // through and give 0.
            if (value is long l) return (int)l;
            if (value is JsonElement je)
            {
                if (je.ValueKind == JsonValueKind.Number && je.TryGetInt32(out var iv)) return iv;
                if (je.ValueKind == JsonValueKind.String && int.TryParse(je.GetString(), out var parsed)) return parsed;
            }
            if (int.TryParse(value.ToString(), out var p)) return p;
        }
        catch { }
        return 0;
    }

    private static int Clamp(int value, int min, int max, int fallback)
    {
        // Zero or negative input takes the fallback before clamping, so 0 never reaches the
        // minimum directly.
        if (value <= 0) value = fallback;
        return Math.Max(min, Math.Min(max, value));
    }

    private static string DailyPath(int childId)
    {
        return Path.Combine(Root, $"daily_{childId}_{TodayKey()}.json");
    }

    private static string RulesPath(int childId, string subject)
    {
        return Path.Combine(Root, $"rules_{childId}_{SubjectKey(subject)}.json");
    }

    private static string PendingQuizPath()
    {
        return Path.Combine(Root, "pending_quiz.json");
    }

    private static string CommandHistoryPath()
    {
        return Path.Combine(Root, "handled_commands.json");
    }

    private static string NotificationHistoryPath(int childId)
    {
        return Path.Combine(Root, $"shown_notifications_{childId}.json");
    }

    private static string DismissedNotificationPath(int childId)
    {
        return Path.Combine(Root, $"dismissed_notifications_{childId}.json");
    }

    private static string PendingTimePath()
    {
        return Path.Combine(Root, "pending_time_usage.json");
    }

    private static string ActiveSessionPath(int childId)
    {
        return Path.Combine(Root, $"active_time_{childId}.json");
    }
}
