using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Selviza.Desktop.Models;

namespace Selviza.Desktop.Services;

/// <summary>
/// HTTP client for the desktop API. Most calls fall back to local state when the server fails, and
/// any missing JSON field falls back to a default value.
/// </summary>
public class ApiClient
{
    private readonly HttpClient _http;
    private readonly AppConfig _config;
    private List<SafetyKeyword>? _safetyKeywords;
    private readonly HashSet<string> _reportedSafetyMatches = new();

    public string LastRawResponse { get; private set; } = string.Empty;

    public ApiClient(AppConfig config)
    {
        _config = config;
        // The normalized URL is written back into the shared config, so any later save stores the
        // corrected address.
        var normalized = NormalizeBaseUrl(config.BaseApiUrl);
        config.BaseApiUrl = normalized;

        // Every request on this client times out after 10 seconds. A timeout raises an exception,
        // which each caller catches and treats as offline.
        _http = new HttpClient
        {
            BaseAddress = new Uri(normalized),
            Timeout = TimeSpan.FromSeconds(10)
        };
    }

    private static string NormalizeBaseUrl(string value)
    {
        var url = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(url)) url = "https://selviza.example/panel/api/desktop/v1/";
        // A mobile API path is rewritten to the desktop path. A URL that ends at "/panel/api"
        // without a version is replaced by the default desktop address.
        url = url.Replace("/panel/api/mobile/v1", "/panel/api/desktop/v1", StringComparison.OrdinalIgnoreCase);
        if (url.EndsWith("/panel/api", StringComparison.OrdinalIgnoreCase) || url.EndsWith("/panel/api/", StringComparison.OrdinalIgnoreCase))
            url = "https://selviza.example/panel/api/desktop/v1/";
        // A trailing slash is required so that relative paths such as "pair.php" are joined under
        // the last segment of BaseAddress rather than replacing it.
        if (!url.EndsWith('/')) url += "/";
        return url;
    }

    public async Task<ParentLoginResult> RegisterOrPairDeviceAsync(AppConfig config, string pairingCode)
    {
        var pairResult = await PairDeviceAsync(pairingCode);

        if (!pairResult.Success)
            return pairResult;

        // The pairing data is copied into the config before the device is registered, because
        // RegisterDeviceAsync sends config.ParentUserId. The token is already set on _config by
        // PairDeviceAsync.
        config.ParentUserId = pairResult.UserId;
        config.ParentDisplayName = pairResult.FullName;
        config.SubscriptionActive = pairResult.SubscriptionActive;
        config.PackageEnd = pairResult.PackageEnd;
        config.LicenseMessage = pairResult.LicenseMessage;
        config.LicenseCheckedAt = DateTime.Now;

        // A reply without a token keeps the earlier one, as PairDeviceAsync does.
        if (!string.IsNullOrWhiteSpace(pairResult.AuthToken)) config.AuthToken = pairResult.AuthToken;

        var deviceResult = await RegisterDeviceAsync(config);
        if (!deviceResult.Success)
            return deviceResult;

        // The config is saved after registration succeeds but before the children are loaded, so a
        // failed child list still leaves the device paired and stored, with setup pending until
        // consent.
        config.PairingSetupPending = true;
        ConfigService.Save(config);

        var children = await GetChildrenAsync(config.ParentUserId);
        // An empty list is returned both when the request fails and when the parent has no
        // children, and the two cases are reported the same way.
        if (children.Count == 0)
        {
            return new ParentLoginResult
            {
                ErrorMessage = "Cihaz eşleşti ancak çocuk profilleri alınamadı. İnternet bağlantısını kontrol edip uygulamayı yeniden açın."
            };
        }

        pairResult.Children = children;
        pairResult.InstallToken = config.InstallToken;
        return pairResult;
    }

    public async Task<ParentLoginResult> PairDeviceAsync(string pairingCode)
    {
        try
        {
            using var doc = await PostJsonAsync("pair.php", new
            {
                pairing_code = pairingCode,
                device_id = _config.DeviceId,
                device_name = _config.DeviceName,
                platform = "windows"
            });

            if (doc is null)
                return new ParentLoginResult { ErrorMessage = "Sunucudan eşleme cevabı alınamadı." };

            var root = doc.RootElement;
            var success = GetString(root, "status", "").Equals("success", StringComparison.OrdinalIgnoreCase)
                || GetBoolFlexible(root, "success", false);

            if (!success)
                return new ParentLoginResult { ErrorMessage = GetString(root, "message", "Eşleme başarısız.") };

            // Some replies nest the user fields under "user"; others put them at the top level.
            // The top-level object is used when "user" is missing or is not an object.
            var userElement = root.TryGetProperty("user", out var u) && u.ValueKind == JsonValueKind.Object ? u : root;

            // The "token" key is read first and "auth_token" second. An empty token leaves any
            // earlier _config.AuthToken in place, and AddHeaders keeps sending it.
            var token = GetString(root, "token", GetString(root, "auth_token", ""));
            if (!string.IsNullOrWhiteSpace(token))
                _config.AuthToken = token;

            return new ParentLoginResult
            {
                Success = true,
                UserId = GetInt(userElement, "id", GetInt(root, "user_id", 0)),
                FullName = GetString(userElement, "full_name", GetString(userElement, "name", "Veli")),
                SubscriptionActive = GetBoolFlexible(userElement, "subscription_active", GetBoolFlexible(userElement, "license_active", true)),
                PackageEnd = GetString(userElement, "package_end", GetString(root, "package_end", "")),
                LicenseMessage = GetString(userElement, "license_message", GetString(root, "license_message", "")),
                AuthToken = token
            };
        }
        catch (Exception ex)
        {
            return new ParentLoginResult { ErrorMessage = ex.Message };
        }
    }

    public async Task<ParentLoginResult> RegisterDeviceAsync(AppConfig config)
    {
        try
        {
            using var doc = await PostJsonAsync("device_register.php", new
            {
                user_id = config.ParentUserId,
                device_id = config.DeviceId,
                install_token = config.InstallToken,
                device_name = config.DeviceName,
                hostname = config.DeviceId,
                app_version = config.AppVersion,
                platform = "windows",
                status = "registered"
            });
            if (doc is null)
                return new ParentLoginResult { ErrorMessage = "Cihaz kayıt cevabı alınamadı." };
            var root = doc.RootElement;
            var ok = GetString(root, "status", "").Equals("success", StringComparison.OrdinalIgnoreCase)
                || GetBoolFlexible(root, "success", false);
            if (!ok)
                return new ParentLoginResult { ErrorMessage = GetString(root, "message", "Cihaz kaydedilemedi.") };

            // The server may issue a new install token. If it returns none, the existing one is
            // kept.
            config.InstallToken = GetString(root, "install_token", config.InstallToken);
            return new ParentLoginResult { Success = true, UserId = config.ParentUserId, FullName = config.ParentDisplayName, InstallToken = config.InstallToken };
        }
        catch (Exception ex)
        {
            return new ParentLoginResult { ErrorMessage = ex.Message };
        }
    }

    public async Task<List<ChildProfile>> GetChildrenAsync(int userId)
    {
        try
        {
            using var doc = await GetJsonAsync("get_children_api.php", new Dictionary<string, string> { ["user_id"] = userId.ToString() });
            if (doc is null) return new List<ChildProfile>();
            return ParseChildren(doc.RootElement);
        }
        catch
        {
            return new List<ChildProfile>();
        }
    }

    private static ChildProfile? CachedChild(int childId)
    {
        return SessionState.Instance.LoadedChildren.FirstOrDefault(x => x.Id == childId);
    }

    private static bool LocalSleepLockForChild(int childId)
    {
        var child = CachedChild(childId);
        if (child is not null)
            return LocalStateService.IsSleepTimeNow(child.SleepModeStart, child.SleepModeEnd, child.IsSleepModeActive);
        return LocalStateService.IsSleepTimeNow();
    }

    private static string LocalSleepMessageForChild(int childId)
    {
        var child = CachedChild(childId);
        var start = child?.SleepModeStart ?? "22:00";
        var end = child?.SleepModeEnd ?? "08:00";
        return $"Uyku Saati aktif. {start} - {end} arasında süre açılamaz.";
    }

    private static void UpdateCachedChildSleep(int childId, string? start, string? end, bool active)
    {
        // Both values are normalized first; null or blank input stays blank and takes the
        // fallbacks below.
        start = NormalizeTimeLabel(start);
        end = NormalizeTimeLabel(end);
        if (string.IsNullOrWhiteSpace(start)) start = "22:00";
        if (string.IsNullOrWhiteSpace(end)) end = "08:00";

        // CurrentChild is updated separately because it may be a different object from the one in
        // LoadedChildren.
        foreach (var child in SessionState.Instance.LoadedChildren.Where(x => x.Id == childId))
        {
            child.SleepModeStart = start;
            child.SleepModeEnd = end;
            child.IsSleepModeActive = active;
        }

        var current = SessionState.Instance.CurrentChild;
        if (current is not null && current.Id == childId)
        {
            current.SleepModeStart = start;
            current.SleepModeEnd = end;
            current.IsSleepModeActive = active;
        }
    }

    public async Task<ChildDailyState> GetChildDailyStateAsync(int childId)
    {
        var localStats = LocalStateService.GetDailyStats(childId);
        var cachedChild = CachedChild(childId);
        var state = new ChildDailyState
        {
            BalanceSeconds = LocalStateService.GetBalance(childId),
            CompletedSubjectKeys = LocalStateService.CompletedSubjects(childId),
            LockedSubjectKeys = LocalStateService.LockedSubjects(childId),
            FailedAttempts = LocalStateService.FailedAttempts(childId),
            SleepLock = LocalSleepLockForChild(childId),
            SleepModeStart = cachedChild?.SleepModeStart ?? "22:00",
            SleepModeEnd = cachedChild?.SleepModeEnd ?? "08:00",
            LastSyncText = LocalStateService.HasPendingEvents() ? "Offline kayıtlar bekliyor" : "Cihaz kaydı hazır",
            TotalSolved = localStats.TotalSolved,
            CorrectCount = localStats.Correct,
            WrongCount = localStats.Wrong,
            EarnedSecondsToday = localStats.EarnedSeconds
        };
        // Each server call has its own try block. If the daily request fails, the timer status can
        // still fill in its fields, and the local values read above remain as the baseline.
        try
        {
            using var doc = await GetJsonAsync("daily_subjects.php", new Dictionary<string, string> { ["child_id"] = childId.ToString() });
            if (doc is not null)
            {
                var root = doc.RootElement;
                // The server balance is merged with local state instead of replacing it, and the
                // pending-events flag is passed along, so time earned offline but not yet sent is
                // not overwritten.
                state.BalanceSeconds = LocalStateService.MergeServerBalance(childId, GetInt(root, "balance_seconds", 0), LocalStateService.HasPendingEvents());
                state.AvailableSeconds = Math.Max(0, GetInt(root, "available_seconds", state.BalanceSeconds));
                state.SleepLock = GetBoolFlexible(root, "sleep_lock", false);
                state.Message = GetString(root, "message", "");
                state.PassPercent = GetInt(root, "pass_percent", 70);
                state.MaxFailedAttempts = GetInt(root, "max_failed_attempts", 3);
                // These counters take the larger of the local and server values. Each side may
                // count answers the other has not seen yet, and a value should not go backward
                // after a sync.
                state.TotalSolved = Math.Max(state.TotalSolved, GetInt(root, "total_solved", state.TotalSolved));
                state.CorrectCount = Math.Max(state.CorrectCount, GetInt(root, "correct_count", state.CorrectCount));
                state.WrongCount = Math.Max(state.WrongCount, GetInt(root, "wrong_count", state.WrongCount));
                state.QuestionEarnedSecondsToday = Math.Max(0, GetInt(root, "question_earned_seconds_today", GetInt(root, "earned_seconds_today", state.QuestionEarnedSecondsToday)));
                state.GrantedSecondsToday = Math.Max(0, GetInt(root, "granted_seconds_today", state.GrantedSecondsToday));
                state.EarnedSecondsToday = Math.Max(state.EarnedSecondsToday, GetInt(root, "earned_seconds_today", state.QuestionEarnedSecondsToday + state.GrantedSecondsToday));
                state.UsedSecondsToday = Math.Max(state.UsedSecondsToday, GetInt(root, "used_seconds_today", state.UsedSecondsToday));
                state.EmergencyUsedSecondsToday = Math.Max(0, GetInt(root, "emergency_used_seconds_today", state.EmergencyUsedSecondsToday));
                // The emergency unlock length is never below 60 seconds, even if the server sends
                // 0 or a negative number.
                state.EmergencyUnlockSeconds = Math.Max(60, GetInt(root, "emergency_unlock_seconds", state.EmergencyUnlockSeconds));
                state.SleepModeStart = NormalizeTimeLabel(GetString(root, "sleep_mode_start", state.SleepModeStart));
                state.SleepModeEnd = NormalizeTimeLabel(GetString(root, "sleep_mode_end", state.SleepModeEnd));
                // The sleep window from the server is written back to the cached child profiles,
                // so later offline checks through LocalSleepLockForChild use it.
                UpdateCachedChildSleep(childId, state.SleepModeStart, state.SleepModeEnd, GetBoolFlexible(root, "is_sleep_mode_active", cachedChild?.IsSleepModeActive ?? true));

                var completed = ReadStringSet(root, "completed_subject_keys");
                // The local sets are merged into the server sets, so a subject finished or locked
                // offline stays finished or locked before its event is synced.
                foreach (var x in LocalStateService.CompletedSubjects(childId)) completed.Add(x);
                state.CompletedSubjectKeys = completed;

                var locked = ReadStringSet(root, "locked_subject_keys");
                foreach (var x in LocalStateService.LockedSubjects(childId)) locked.Add(x);
                state.LockedSubjectKeys = locked;

                var attempts = ReadIntMap(root, "failed_attempts");
                foreach (var kv in LocalStateService.FailedAttempts(childId))
                    attempts[kv.Key] = Math.Max(attempts.TryGetValue(kv.Key, out var v) ? v : 0, kv.Value);
                state.FailedAttempts = attempts;

                state.LastSyncText = LocalStateService.HasPendingEvents() ? "Offline kayıtlar internet gelince gönderilecek" : "Sunucu ile güncel";
            }
        }
        catch
        {
            // Providerless-first: Sunucu okunamazsa cihaz basit cache'i kullanmaya devam eder.
        }
        try
        {
            var timerStatus = await GetTimerStatusAsync(childId);
            // A timer status that could not be read keeps the local values, as the heartbeat does.
            if (!timerStatus.Success) return state;
            state.Unlocked = timerStatus.Unlocked;
            state.Emergency = timerStatus.Emergency;
            state.RemainingSeconds = timerStatus.RemainingSeconds;
            // During an emergency unlock, only the time left from earned time counts as active
            // earned time. Otherwise the active timer's remainder is used, falling back to the
            // overall remaining seconds when the active timer reports 0.
            state.ActiveEarnedRemainingSeconds = timerStatus.Emergency ? Math.Max(0, timerStatus.EarnedActiveRemainingSeconds) : Math.Max(0, timerStatus.ActiveTimerRemainingSeconds > 0 ? timerStatus.ActiveTimerRemainingSeconds : timerStatus.RemainingSeconds);
            state.BalanceSeconds = LocalStateService.MergeServerBalance(childId, timerStatus.BalanceSeconds, LocalStateService.HasPendingEvents());
            // The available time never drops below the value from the daily request. When the
            // timer endpoint reports 0, the fallback is the balance plus the active earned
            // remainder.
            state.AvailableSeconds = Math.Max(state.AvailableSeconds, timerStatus.AvailableSeconds > 0 ? timerStatus.AvailableSeconds : state.BalanceSeconds + state.ActiveEarnedRemainingSeconds);
            state.PenaltyActive = timerStatus.PenaltyActive;
            // The sleep lock is combined with OR, so either endpoint can set it and neither can
            // clear it. If the timer call fails, the sleep lock from the daily request remains.
            state.SleepLock = state.SleepLock || timerStatus.SleepLock;
            if (!string.IsNullOrWhiteSpace(timerStatus.SleepModeStart)) state.SleepModeStart = NormalizeTimeLabel(timerStatus.SleepModeStart);
            if (!string.IsNullOrWhiteSpace(timerStatus.SleepModeEnd)) state.SleepModeEnd = NormalizeTimeLabel(timerStatus.SleepModeEnd);
            if (!string.IsNullOrWhiteSpace(timerStatus.SleepModeStart) || !string.IsNullOrWhiteSpace(timerStatus.SleepModeEnd))
                UpdateCachedChildSleep(childId, state.SleepModeStart, state.SleepModeEnd, timerStatus.IsSleepModeActive);
            if (!string.IsNullOrWhiteSpace(timerStatus.Message)) state.Message = timerStatus.Message;
        }
        catch
        {
            // Timer durumu internetten okunamazsa lokal başlat/durdur providerless çalışır.
        }
        return state;
    }

    public async Task<List<QuestionItem>> GetQuestionsOnlineAsync(int childId, string subject, int desiredCount = 10)
    {
        try
        {
            using var doc = await GetJsonAsync("questions.php", new Dictionary<string, string>
            {
                ["child_id"] = childId.ToString(),
                ["subject"] = subject,
                ["limit"] = Math.Max(desiredCount, 10).ToString()
            });
            if (doc is not null)
            {
                // The rules returned with the questions are saved before parsing, so the count
                // below and a later offline FinishQuizAsync use them.
                SaveRuleSnapshotFromRoot(childId, subject, doc.RootElement);
                var parsed = ParseQuestions(doc.RootElement, subject);
                var rules = LocalStateService.GetRules(childId, subject);
                // The count is the larger of the desired count and the rule's required count, then
                // clamped to 1–50. The request itself asks for at least 10 questions.
                var requestedCount = Math.Max(1, Math.Min(Math.Max(desiredCount, rules.RequiredCount), 50));
                // When the batch endpoint returns no usable questions, the code falls through to
                // the per-question endpoint below rather than returning an empty list.
                if (parsed.Count > 0)
                    return parsed.Where(x => !string.IsNullOrWhiteSpace(x.QuestionText) && x.Options.Count >= 2).Take(requestedCount).ToList();
            }
        }
        catch
        {
            // Eski masaüstü sürümünden gelen backend veya atlanmış endpoint varsa provider fallback devam eder.
        }
        var results = new List<QuestionItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Questions are fetched one request at a time, up to max(desiredCount, 3) tries. They are
        // deduplicated by id plus text, because the same question can come back more than once. A
        // null answer or an exception stops the loop and keeps what was already gathered.
        for (var i = 0; i < Math.Max(desiredCount, 3); i++)
        {
            try
            {
                using var doc = await PostJsonAsync("get_question.php", new { child_id = childId, subject = subject });
                if (doc is null) break;
                foreach (var item in ParseQuestions(doc.RootElement, subject))
                {
                    var key = $"{item.Id}:{item.QuestionText}";
                    if (seen.Add(key)) results.Add(item);
                }
                if (results.Count >= desiredCount) break;
            }
            catch
            {
                break;
            }
        }
        return results.Where(x => !string.IsNullOrWhiteSpace(x.QuestionText) && x.Options.Count >= 2).Take(desiredCount).ToList();
    }

    /// <summary>
    /// The subjects whose question packs the device downloads and the subjects page shows.
    /// </summary>
    public static readonly string[] Subjects = ["Türkçe", "Matematik", "İngilizce"];

    /// <summary>
    /// Makes sure the child's question pools are on this PC. Unless forceGenerate, a child with
    /// any pool is left as it is. Each subject's questions go into the offline cache with their
    /// images and into the ledger's pool; a subject the server gives none for keeps what it had.
    /// </summary>
    public async Task<int> EnsureFamilyAsync(int childId, bool forceGenerate)
    {
        if (!forceGenerate && FamilyLedger.Shared.HasAnyPool(childId)) return 0;
        var cache = new CacheService();
        var saved = 0;
        foreach (var subject in Subjects)
        {
            var questions = await GetQuestionsOnlineAsync(childId, subject, LocalStateService.GetRules(childId, subject).RequiredCount);
            if (questions.Count == 0) continue;
            await cache.CacheImagesAsync(questions);
            cache.SaveQuestions(childId, subject, questions);
            FamilyLedger.Shared.SavePool(childId, subject, questions);
            saved += questions.Count;
        }
        return saved;
    }

    public async Task SubmitAnswerAsync(int childId, QuestionItem question, string answer, int secondsSpent)
    {
        try
        {
            await PostJsonAsync("answer.php", new
            {
                child_id = childId,
                question_id = question.Id,
                answer = answer,
                subject = question.Subject,
                seconds_spent = secondsSpent,
                device_id = _config.DeviceId,
                platform = "windows"
            });
        }
        catch
        {
            // Lokal dengeyle devam edilir.
        }
    }

    public async Task<RewardResult> FinishQuizAsync(int childId, string subject, int correctCount, int totalCount)
    {
        var rules = LocalStateService.GetRules(childId, subject);
        var local = BuildLocalReward(subject, correctCount, totalCount, rules);
        // The event id combines the device, child, subject key, UTC second and a GUID, so two
        // finishes in the same second still differ. The same payload object is queued below when
        // the server path does not return, so a retried send carries the same id.
        var clientEventId = $"{_config.DeviceId}-{childId}-{LocalStateService.SubjectKey(subject)}-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}";
        var payload = new { child_id = childId, subject, correct_count = correctCount, total_count = totalCount, device_id = _config.DeviceId, platform = "windows", client_event_id = clientEventId, day_key = LocalStateService.TodayKey() };
        try
        {
            using var doc = await PostJsonAsync("quiz_finish.php", payload);
            if (doc is not null)
            {
                var root = doc.RootElement;
                var status = GetString(root, "status", "");
                // Both "success" and "queued" count as accepted by the server. Only in these two
                // cases is the server's reward figure used; otherwise the code falls through to
                // the checks below and then to the local queue.
                if (status.Equals("success", StringComparison.OrdinalIgnoreCase) || status.Equals("queued", StringComparison.OrdinalIgnoreCase))
                {
                    var earnedMinutes = GetInt(root, "earned_minutes", local.EarnedMinutes);
                    // Missing fields fall back one step at a time. earned_seconds defaults to
                    // earned_minutes × 60, and balance_seconds defaults to the earned seconds. So
                    // a reply that carries only {"earned_minutes":5} reports 300 earned seconds
                    // and a balance of 300.
                    var earnedSeconds = GetInt(root, "earned_seconds", earnedMinutes * 60);
                    var balance = GetInt(root, "balance_seconds", earnedSeconds);
                    var attempts = GetInt(root, "attempts_left", local.AttemptsLeft);
                    // When the server grants time, the subject is marked complete and its balance
                    // is merged into local state. With no grant, the subject is marked locked only
                    // if the server says it is locked for the day.
                    if (earnedSeconds > 0 || earnedMinutes > 0)
                    {
                        LocalStateService.MarkCompleted(childId, subject);
                        balance = LocalStateService.MergeServerBalance(childId, balance, LocalStateService.HasPendingEvents());
                    }
                    else if (GetBoolFlexible(root, "daily_locked", false) || GetBoolFlexible(root, "subject_locked_today", false))
                    {
                        LocalStateService.MarkLocked(childId, subject);
                    }
                    LocalStateService.AddQuizStats(childId, correctCount, totalCount, earnedSeconds);
                    return new RewardResult
                    {
                        Subject = subject,
                        CorrectCount = correctCount,
                        TotalCount = totalCount,
                        EarnedMinutes = earnedMinutes,
                        EarnedSeconds = earnedSeconds,
                        BalanceSeconds = balance,
                        AttemptsLeft = attempts,
                        MinCorrect = GetInt(root, "min_correct", local.MinCorrect),
                        AlreadyEarnedToday = GetBoolFlexible(root, "already_earned_today", false),
                        DailyCompleted = GetBoolFlexible(root, "daily_completed", false) || earnedMinutes > 0,
                        DailyLocked = GetBoolFlexible(root, "daily_locked", false) || GetBoolFlexible(root, "subject_locked_today", false),
                        OfflineQueued = status.Equals("queued", StringComparison.OrdinalIgnoreCase),
                        Message = GetString(root, "message", earnedMinutes > 0 ? $"{earnedMinutes} dakika kazandın." : "Bu turda süre kazanılamadı.")
                    };
                }
                // A sleep lock or a penalty returns the locally computed result with a server
                // message, and nothing is queued. These are final refusals, not connection
                // failures.
                if (GetBoolFlexible(root, "sleep_lock", false) || GetString(root, "code", "").Equals("sleep_lock", StringComparison.OrdinalIgnoreCase))
                {
                    local.Message = GetString(root, "message", "Uyku Saati aktif. Bu saatte soru çözülemez.");
                    local.DailyLocked = true;
                    return local;
                }
                if (GetBoolFlexible(root, "penalty_active", false) || GetString(root, "code", "").Equals("child_penalty_active", StringComparison.OrdinalIgnoreCase))
                {
                    local.Message = GetString(root, "message", "Ceza modu aktif. Veli kaldırmadan soru çözülemez.");
                    local.DailyLocked = true;
                    return local;
                }
                // Any other error status is the server refusing the finish, not a lost connection.
                if (status.Equals("error", StringComparison.OrdinalIgnoreCase))
                {
                    local.Message = GetString(root, "message", "Sonuç sunucuda işlenemedi.");
                    local.EarnedMinutes = local.EarnedSeconds = 0;
                    local.BalanceSeconds = LocalStateService.GetBalance(childId);
                    local.DailyLocked = true;
                    return local;
                }
            }
        }
        catch
        {
            // İnternet/backend kapalıysa cevap kaybolmaz; daha sonra aynı istek backend'e işlenir.
        }
        // Any other outcome reaches this point: a null document, an unknown status, or an
        // exception. The finish is queued for a later send, and the reward is computed and applied
        // on the device at once.
        LocalStateService.AddPendingQuiz(payload);
        local.OfflineQueued = true;
        if (local.EarnedSeconds > 0)
        {
            local.BalanceSeconds = LocalStateService.AddBalance(childId, local.EarnedSeconds);
            LocalStateService.MarkCompleted(childId, subject);
            local.DailyCompleted = true;
            local.Message = $"İnternet yok. {local.EarnedMinutes} dakika cihazda kazandırıldı; internet gelince sunucuya işlenecek.";
        }
        else
        {
            // A failed offline attempt records the failure and checks the new count against the
            // maximum in the local rules. With a maximum of 3 and two earlier failures, this one
            // leaves 0 attempts and locks the subject for the day.
            var failed = LocalStateService.RecordFailedAttempt(childId, subject, rules.MaxFailedAttempts);
            local.AttemptsLeft = Math.Max(0, rules.MaxFailedAttempts - failed);
            local.DailyLocked = local.AttemptsLeft <= 0;
            local.BalanceSeconds = LocalStateService.GetBalance(childId);
            local.Message = local.DailyLocked ? "İnternet yok. Bu ders için bugünkü deneme hakkın doldu; yarın tekrar deneyebilirsin." : $"İnternet yok. Sonuç cihazda saklandı. Kalan deneme: {local.AttemptsLeft}/{rules.MaxFailedAttempts}.";
        }
        LocalStateService.AddQuizStats(childId, correctCount, totalCount, local.EarnedSeconds);
        return local;
    }


    public async Task<TimerStatus> GetTimerStatusAsync(int childId)
    {
        try
        {
            using var doc = await GetJsonAsync("time_status.php", new Dictionary<string, string> { ["child_id"] = childId.ToString() });
            if (doc is null) return new TimerStatus { Message = "Süre durumu alınamadı." };
            return ParseTimerStatus(doc.RootElement);
        }
        catch (Exception ex)
        {
            return new TimerStatus { Message = ex.Message };
        }
    }

    public async Task<TimerStatus> StartTimerStatusAsync(int childId, int durationMinutes = 0)
    {
        try
        {
            using var doc = await PostJsonAsync("time_start.php", new
            {
                child_id = childId,
                duration_minutes = durationMinutes,
                device_id = _config.DeviceId,
                platform = "windows"
            });
            if (doc is not null)
            {
                var status = ParseTimerStatus(doc.RootElement);
                if (status.Success && status.BalanceSeconds >= 0)
                    LocalStateService.MergeServerBalance(childId, status.BalanceSeconds, LocalStateService.HasPendingEvents());
                return status;
            }
        }
        catch
        {
            // Provider yok: lokal süre ile başlat.
        }

        // The local sleep window is checked only after the server call fails. When the server
        // answers, its own sleep-lock status is returned unchanged.
        if (LocalSleepLockForChild(childId))
            return new TimerStatus { SleepLock = true, Message = LocalSleepMessageForChild(childId) };

        var balance = LocalStateService.GetBalance(childId);
        // A duration request is recorded as a pending parent grant and does not draw on the
        // balance. A request with no duration uses the whole local balance.
        var seconds = durationMinutes > 0 ? durationMinutes * 60 : balance;
        if (seconds <= 0)
            return new TimerStatus { Success = false, Message = "İnternet yok ve cihazda kullanılabilir süre bulunamadı." };
        var source = durationMinutes > 0 ? "parent_bonus_or_command" : "offline_earned_time";
        if (durationMinutes > 0)
            LocalStateService.AddPendingParentGrant(childId, _config.DeviceId, seconds, "local_parent_unlock");
        else
            LocalStateService.ConsumeBalance(childId, seconds);
        LocalStateService.StartLocalTimeSession(childId, seconds, source);
        return new TimerStatus { Success = true, Unlocked = true, RemainingSeconds = seconds, BalanceSeconds = LocalStateService.GetBalance(childId), Message = "İnternet yok. Süre cihazdan başlatıldı; kullanım internet gelince senkronlanacak." };
    }

    public async Task StartTimerAsync(int childId, int durationMinutes)
    {
        _ = await StartTimerStatusAsync(childId, durationMinutes);
    }

    public async Task<TimerStatus> StopTimerAsync(int childId, int remainingSeconds = 0)
    {
        try
        {
            using var doc = await PostJsonAsync("time_stop.php", new
            {
                child_id = childId,
                device_id = _config.DeviceId,
                remaining_seconds = remainingSeconds,
                platform = "windows"
            });
            if (doc is not null)
            {
                var status = ParseTimerStatus(doc.RootElement);
                if (status.Success)
                {
                    LocalStateService.ClearActiveTimeSession(childId);
                    if (status.BalanceSeconds >= 0)
                        LocalStateService.MergeServerBalance(childId, status.BalanceSeconds, LocalStateService.HasPendingEvents());
                }
                return status;
            }
        }
        catch
        {
            // Provider yok veya internet kapalı: lokal oturumu kapat.
        }

        var session = LocalStateService.GetActiveTimeSession(childId);
        if (session is not null)
        {
            // The remaining time reported by the caller is clamped to the started length. For
            // example, a 600-second session stopped with 250 left records 350 used and returns 250
            // to the balance. A session whose source mentions "emergency" returns nothing to the
            // balance.
            var remaining = Math.Max(0, Math.Min(remainingSeconds, session.StartedSeconds));
            var used = Math.Max(0, session.StartedSeconds - remaining);
            if (remaining > 0)
            {
                var src = (session.Source ?? string.Empty).ToLowerInvariant();
                if (!src.Contains("emergency")) LocalStateService.AddBalance(childId, remaining);
            }
            LocalStateService.AddPendingTimeUsage(childId, _config.DeviceId, used, "offline_time_stop");
            LocalStateService.ClearActiveTimeSession(childId);
            return new TimerStatus { Success = true, Unlocked = false, RemainingSeconds = 0, BalanceSeconds = LocalStateService.GetBalance(childId), Message = "İnternet yok. Süre durduruldu, kalan süre cihazda saklandı." };
        }

        // With no local session to close, any remaining seconds passed in are added to the balance
        // as they are, and no usage event is queued.
        if (remainingSeconds > 0)
            LocalStateService.AddBalance(childId, remainingSeconds);
        return new TimerStatus { Success = true, BalanceSeconds = LocalStateService.GetBalance(childId), Message = "Süre cihazda durduruldu." };
    }

    public void CompleteLocalTimeSession(int childId, int usedSeconds, string source)
    {
        var session = LocalStateService.GetActiveTimeSession(childId);
        if (session is not null)
        {
            // The used time is clamped to 0 through the started seconds before it is queued.
            // Without an active session this call does nothing.
            var safeUsed = Math.Max(0, Math.Min(usedSeconds, session.StartedSeconds));
            LocalStateService.AddPendingTimeUsage(childId, _config.DeviceId, safeUsed, source);
            LocalStateService.ClearActiveTimeSession(childId);
        }
    }

    public async Task<TimerStatus> EmergencyUnlockAsync(int childId)
    {
        if (LocalSleepLockForChild(childId))
            return new TimerStatus { SleepLock = true, Message = LocalSleepMessageForChild(childId) };
        try
        {
            using var doc = await PostJsonAsync("emergency_unlock.php", new
            {
                child_id = childId,
                device_id = _config.DeviceId,
                platform = "windows"
            });
            if (doc is not null)
            {
                var status = ParseTimerStatus(doc.RootElement);
                // A server answer is accepted only when it grants time, or when it reports a
                // penalty or a sleep lock. Any other answer, including a success with 0 seconds,
                // falls through to the 180-second offline unlock.
                if ((status.Unlocked && status.RemainingSeconds > 0) || status.PenaltyActive || status.SleepLock)
                    return status;
            }
        }
        catch
        {
            // Sunucuya ulaşılamazsa acil açma cihazdan başlatılır.
        }

        // The offline emergency unlock is queued as a parent grant and started as a local session
        // of 180 seconds. Because of its source name, stopping it early returns no time to the
        // balance.
        LocalStateService.AddPendingParentGrant(childId, _config.DeviceId, 180, "offline_emergency_unlock");
        LocalStateService.StartLocalTimeSession(childId, 180, "offline_emergency_unlock");
        return new TimerStatus { Success = true, Unlocked = true, Emergency = true, RemainingSeconds = 180, BalanceSeconds = LocalStateService.GetBalance(childId), Message = "İnternet yok. Acil açma 3 dakika cihazdan başlatıldı; veliye internet gelince rapor düşecek." };
    }

    public async Task ReportQuestionAsync(int childId, QuestionItem question, string reason, string note)
    {
        try
        {
            await PostJsonAsync("question_report.php", new
            {
                child_id = childId,
                question_id = question.Id,
                subject = question.Subject,
                reason,
                note,
                device_id = _config.DeviceId,
                platform = "windows"
            });
        }
        catch
        {
            // Soru kilitlenmez; daha sonra tekrar denenebilir.
        }
    }


    public async Task<List<ChildNotification>> GetChildNotificationsAsync(int childId, int limit = 5)
    {
        var result = new List<ChildNotification>();
        try
        {
            using var doc = await GetJsonAsync("child_notifications.php", new Dictionary<string, string>
            {
                ["child_id"] = childId.ToString(),
                ["limit"] = limit.ToString(),
                ["delivery"] = "background",
                ["device_id"] = _config.DeviceId ?? string.Empty
            });
            if (doc is null) return result;
            var root = doc.RootElement;
            if (root.TryGetProperty("notifications", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    result.Add(new ChildNotification
                    {
                        Id = GetInt(item, "id", 0),
                        Title = GetString(item, "title", "SELVIZA"),
                        Body = GetString(item, "body", GetString(item, "message", "")),
                        Type = GetString(item, "type", ""),
                        Priority = GetString(item, "priority", "normal"),
                        IsRead = GetBoolFlexible(item, "is_read", false)
                    });
                }
            }
        }
        catch
        {
            // Bildirim endpoint'i yoksa liste boş kalır.
        }
        return result;
    }

    public async Task<List<AppRule>> GetAppRulesAsync(int childId)
    {
        var result = new List<AppRule>();
        // Non-positive child ids return an empty list without a request being sent.
        if (childId <= 0) return result;
        try
        {
            using var doc = await GetJsonAsync("app_rules.php", new Dictionary<string, string>
            {
                ["child_id"] = childId.ToString(),
                ["device_id"] = _config.DeviceId
            });
            if (doc is null) return result;
            var root = doc.RootElement;
            if (root.TryGetProperty("rules", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    var appName = GetString(item, "app_name", GetString(item, "name", ""));
                    var processName = GetString(item, "package_name", GetString(item, "process_name", appName));
                    // A rule is kept when it has either a process or an app name. The process name
                    // falls back to the app name.
                    if (!string.IsNullOrWhiteSpace(processName) || !string.IsNullOrWhiteSpace(appName))
                    {
                        result.Add(new AppRule
                        {
                            ProcessName = processName,
                            AppName = appName,
                            RuleType = GetString(item, "rule_type", GetBoolFlexible(item, "is_blocked", false) ? "blocked" : "controlled"),
                            IsBlocked = GetBoolFlexible(item, "is_blocked", false) || string.Equals(GetString(item, "rule_type", ""), "blocked", StringComparison.OrdinalIgnoreCase),
                            IsAlwaysAllowed = GetBoolFlexible(item, "is_always_allowed", false)
                        });
                    }
                }
            }
        }
        catch
        {
            // Uygulama kuralı endpoint'i ilk etapta yoksa masaüstü default korumalarıyla devam eder.
        }
        return result;
    }

    public async Task<HeartbeatResult> DeviceHeartbeatAsync(AppConfig config, int? childId, string currentMode)
    {
        // A heartbeat is not sent before pairing, which requires a device id and a positive parent
        // id.
        if (string.IsNullOrWhiteSpace(config.DeviceId) || config.ParentUserId <= 0)
            return new HeartbeatResult { Success = false, ErrorMessage = "Cihaz eşleşmemiş." };
        try
        {
            using var doc = await PostJsonAsync("device_heartbeat.php", new
            {
                user_id = config.ParentUserId,
                install_token = string.IsNullOrWhiteSpace(config.InstallToken) ? config.DeviceId : config.InstallToken,
                device_id = config.DeviceId,
                device_name = config.DeviceName,
                child_id = childId,
                current_mode = currentMode,
                mode = currentMode,
                app_version = config.AppVersion,
                platform = "windows",
                current_app_name = "json-cache-v48"
            });
            if (doc is null) return new HeartbeatResult { ErrorMessage = "Heartbeat cevabı alınamadı." };
            var root = doc.RootElement;
            var result = new HeartbeatResult
            {
                Success = GetString(root, "status", "").Equals("success", StringComparison.OrdinalIgnoreCase),
                SyncDue = GetBoolFlexible(root, "sync_due", false),
                LicenseActive = GetBoolFlexible(root, "license_active", true),
                LicenseMessage = GetString(root, "license_message", ""),
                PackageEnd = GetString(root, "package_end", ""),
                SleepModeStart = NormalizeTimeLabel(GetString(root, "sleep_mode_start", "")),
                SleepModeEnd = NormalizeTimeLabel(GetString(root, "sleep_mode_end", "")),
                IsSleepModeActive = GetBoolFlexible(root, "is_sleep_mode_active", true)
            };
            // The cached sleep window is updated here from root values, and again below after the
            // timer object may have filled in missing ones. The second call applies the final
            // values.
            if (childId.HasValue && (!string.IsNullOrWhiteSpace(result.SleepModeStart) || !string.IsNullOrWhiteSpace(result.SleepModeEnd)))
                UpdateCachedChildSleep(childId.Value, result.SleepModeStart, result.SleepModeEnd, result.IsSleepModeActive);

            if (root.TryGetProperty("timer", out var timer) && timer.ValueKind == JsonValueKind.Object)
            {
                result.TimerStatePresent = true;
                result.TimerUnlocked = GetBoolFlexible(timer, "unlocked", false);
                result.TimerRemainingSeconds = Math.Max(0, GetInt(timer, "remaining_seconds", GetInt(timer, "active_timer_remaining_seconds", 0)));
                result.TimerEmergency = GetBoolFlexible(timer, "emergency", false);
                result.SleepLock = GetBoolFlexible(timer, "sleep_lock", false);
                result.PenaltyActive = GetBoolFlexible(timer, "penalty_active", false);
                result.StateMessage = GetString(timer, "message", "");
                // Timer values fill only the fields the root left empty.
                if (string.IsNullOrWhiteSpace(result.SleepModeStart)) result.SleepModeStart = NormalizeTimeLabel(GetString(timer, "sleep_mode_start", ""));
                if (string.IsNullOrWhiteSpace(result.SleepModeEnd)) result.SleepModeEnd = NormalizeTimeLabel(GetString(timer, "sleep_mode_end", ""));
                result.IsSleepModeActive = GetBoolFlexible(timer, "is_sleep_mode_active", result.IsSleepModeActive);
            }

            // Sleep lock and penalty are combined with OR from the timer object and the root, so
            // either source can set them.
            result.SleepLock = result.SleepLock || GetBoolFlexible(root, "sleep_lock", false);
            result.PenaltyActive = result.PenaltyActive || GetBoolFlexible(root, "penalty_active", false);
            if (string.IsNullOrWhiteSpace(result.StateMessage))
                result.StateMessage = GetString(root, "message", "");

            if (childId.HasValue)
            {
                if (!string.IsNullOrWhiteSpace(result.SleepModeStart) || !string.IsNullOrWhiteSpace(result.SleepModeEnd))
                    UpdateCachedChildSleep(childId.Value, result.SleepModeStart, result.SleepModeEnd, result.IsSleepModeActive);
            }

            if (root.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
            {
                foreach (var cmd in commands.EnumerateArray())
                {
                    result.Commands.Add(new DeviceCommand
                    {
                        Id = GetInt(cmd, "id", 0),
                        CommandType = GetString(cmd, "command_type", GetString(cmd, "command", "")),
                        PayloadJson = GetPayloadJson(cmd)
                    });
                }
            }
            return result;
        }
        catch (Exception ex)
        {
            return new HeartbeatResult { ErrorMessage = ex.Message };
        }
    }

    public async Task AckCommandAsync(AppConfig config, int commandId, bool success, string? failReason = null)
    {
        // Non-positive command ids are never acknowledged.
        if (string.IsNullOrWhiteSpace(config.DeviceId) || commandId <= 0) return;
        try
        {
            await PostJsonAsync("device_ack_command.php", new
            {
                device_id = config.DeviceId,
                install_token = config.InstallToken,
                command_id = commandId,
                status = success ? "executed" : "failed",
                fail_reason = failReason ?? string.Empty
            });
        }
        catch
        {
            // Komut onayı gönderilemezse akış kesilmez.
        }
    }

    public async Task<ParentLoginResult> AcceptDesktopConsentAsync(AppConfig config)
    {
        try
        {
            using var doc = await PostJsonAsync("desktop_consent_accept.php", new
            {
                user_id = config.ParentUserId,
                device_id = config.DeviceId,
                install_token = string.IsNullOrWhiteSpace(config.InstallToken) ? config.DeviceId : config.InstallToken,
                app_version = config.AppVersion,
                consent_version = config.ConsentVersion,
                usage_consent = 1,
                safety_consent = 1,
                quiz_rules_consent = 1,
                terms_accepted = 1
            });
            if (doc is null)
                return new ParentLoginResult { ErrorMessage = "Sözleşme onayı cevabı alınamadı. Ham cevap: " + TrimForError(LastRawResponse) };
            var root = doc.RootElement;
            var ok = GetString(root, "status", "").Equals("success", StringComparison.OrdinalIgnoreCase)
                || GetBoolFlexible(root, "success", false);
            if (!ok)
                return new ParentLoginResult { ErrorMessage = GetString(root, "message", "Sözleşme onayı kaydedilemedi.") };
            return new ParentLoginResult { Success = true };
        }
        catch (Exception ex)
        {
            return new ParentLoginResult { ErrorMessage = "Sözleşme onayı kaydedilemedi: " + ex.Message };
        }
    }

    public async Task<List<SafetyKeyword>> SyncSafetyKeywordsAsync()
    {
        var result = new List<SafetyKeyword>();
        try
        {
            using var doc = await GetJsonAsync("safety_sync_keywords.php");
            if (doc is null) return result;
            var root = doc.RootElement;
            if (root.TryGetProperty("keywords", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    var category = GetString(item, "category", "general");
                    var keyword = GetString(item, "keyword", "");
                    var score = GetInt(item, "risk_score", 50);
                    var matchMode = GetString(item, "match_mode", "word").Equals("phrase", StringComparison.OrdinalIgnoreCase) ? "phrase" : "word";
                    // The context window is clamped to 2–10 words, with 7 when it is missing. Any
                    // match mode other than "phrase" becomes "word".
                    var contextWords = Math.Clamp(GetInt(item, "context_words", 7), 2, 10);
                    var detectorVersion = GetString(item, "detector_version", "windows-v2");
                    // Entries without a keyword are skipped, and an empty list means the device
                    // keeps its default list.
                    if (!string.IsNullOrWhiteSpace(keyword)) result.Add(new SafetyKeyword(category, keyword, score, matchMode, contextWords, detectorVersion));
                }
            }
        }
        catch
        {
            // Sunucuda safety tablosu henüz yoksa cihaz varsayılan güvenlik sözlüğüyle çalışır.
        }
        return result;
    }

    /// <summary>
    /// Matches the keyword list against the titles of the open windows, lower-cased with Turkish
    /// rules, and reports each match once for the current child. The list is fetched once per
    /// client; while it is empty the built-in baseline is used.
    /// </summary>
    public async Task FlushSafetyMatchesAsync()
    {
        var child = SessionState.Instance.CurrentChild;
        if (child is null) return;
        _safetyKeywords ??= await SyncSafetyKeywordsAsync();
        var keywords = _safetyKeywords.Count > 0 ? _safetyKeywords : SafetyBaseline.Rules.ToList();
        var turkish = CultureInfo.GetCultureInfo("tr-TR");
        foreach (var process in Process.GetProcesses())
        {
            string title;
            try { title = process.MainWindowTitle.ToLower(turkish); } catch { continue; }
            if (string.IsNullOrWhiteSpace(title)) continue;
            foreach (var keyword in keywords)
            {
                var phrase = keyword.Keyword.ToLower(turkish);
                var match = keyword.MatchMode == "phrase" ? title.Contains(phrase) : Regex.IsMatch(title, $@"(?<!\w){Regex.Escape(phrase)}(?!\w)");
                if (match && _reportedSafetyMatches.Add($"{child.Id}|{process.ProcessName}|{keyword.Category}|{phrase}"))
                    await ReportSafetyEventAsync(child.Id, keyword.Category, keyword.RiskScore, process.ProcessName, keyword.DetectorVersion);
            }
        }
    }

    public async Task ReportSafetyEventAsync(int childId, string category, int riskScore, string sourceApp, string detectorVersion = "windows-v2")
    {
        try
        {
            var now = DateTime.Now;
            var title = category.Equals("vpn_detected", StringComparison.OrdinalIgnoreCase) ? "VPN tespit edildi" : "SELVIZA güvenlik uyarısı";
            await PostJsonAsync("safety_report_event.php", new
            {
                event_uuid = Guid.NewGuid().ToString("D"),
                user_id = SessionState.Instance.Config.ParentUserId,
                child_id = childId,
                device_id = SessionState.Instance.Config.DeviceId,
                event_type = category,
                category,
                risk_score = riskScore,
                source_app = sourceApp,
                detected_app = sourceApp,
                title,
                is_blocked = false,
                action_taken = string.Empty,
                keyword_category = string.Empty,
                matched_keyword = string.Empty,
                normalized_keyword = string.Empty,
                detector_version = detectorVersion,
                occurred_at = now.ToString("yyyy-MM-dd HH:mm:ss"),
                platform = "windows"
            });
        }
        catch
        {
            // Safety olayları kritik akış değildir.
        }
    }

    public async Task MarkChildNotificationReadAsync(int childId, int notificationId)
    {
        // Non-positive ids are ignored without a request being sent.
        if (childId <= 0 || notificationId <= 0) return;
        try
        {
            await PostJsonAsync("child_notifications.php", new
            {
                action = "mark_read",
                child_id = childId,
                notification_id = notificationId,
                platform = "windows",
                device_id = _config.DeviceId
            });
        }
        catch
        {
            // Bildirim okundu işareti başarısız olsa uygulama akışı kesilmez.
        }
    }

    public async Task DevicePingAsync(AppConfig config, int? childId, string currentMode, int remainingSeconds = 0)
    {
        try
        {
            await PostJsonAsync("device_ping.php", new
            {
                user_id = config.ParentUserId,
                child_id = childId,
                device_id = config.DeviceId,
                install_token = string.IsNullOrWhiteSpace(config.InstallToken) ? config.DeviceId : config.InstallToken,
                platform = "windows",
                device_name = config.DeviceName,
                app_version = config.AppVersion,
                current_mode = currentMode,
                mode = currentMode,
                current_app_name = "Selviza.Desktop",
                remaining_seconds = remainingSeconds,
                active = true
            });
        }
        catch
        {
            // Device ping kritik değildir; sonraki heartbeat yeniden dener.
        }
    }

    public async Task FlushPendingOfflineEventsAsync(int childId)
    {
        try
        {
            // Each queued finish is sent one at a time in its stored order, and it is removed only
            // after the server answers "success". The first failure stops the loop, so the order
            // is kept and nothing after it is skipped. A "queued" reply here also stops the loop.
            var pending = LocalStateService.ReadPendingQuizBatch(25);
            foreach (var item in pending)
            {
                var doc = await PostJsonAsync("quiz_finish.php", item);
                if (doc is null) break;
                // Each document read in this loop is not disposed, unlike the using declarations
                // elsewhere in this class.
                if (!GetString(doc.RootElement, "status", "").Equals("success", StringComparison.OrdinalIgnoreCase)) break;
                // RemovePendingQuizBatch(1) removes one item each time an item is sent, which
                // matches the read order only while nothing else changes the queue during the
                // loop.
                LocalStateService.RemovePendingQuizBatch(1);
            }
        }
        catch
        {
            // Offline quiz kuyruğu sonraki denemede tekrar gönderilir.
        }

        try
        {
            var events = LocalStateService.ReadPendingTimeBatch(25);
            if (events.Count > 0)
            {
                // The time events are sent as one batch under a single child id. When no child is
                // given, the id is taken from the first event. If neither yields a positive id,
                // the batch is not sent and stays queued.
                var batchChildId = childId > 0 ? childId : ExtractChildIdFromEvent(events.FirstOrDefault());
                if (batchChildId <= 0) return;
                var doc = await PostJsonAsync("offline_time_sync.php", new { child_id = batchChildId, device_id = _config.DeviceId, events });
                // The batch is removed as a whole, and only on a "success" status. It removes
                // exactly as many events as were read, even if more were added since.
                if (doc is not null && GetString(doc.RootElement, "status", "").Equals("success", StringComparison.OrdinalIgnoreCase))
                    LocalStateService.RemovePendingTimeBatch(events.Count);
            }
        }
        catch
        {
            // Offline kayıtlar sonraki açılışta yeniden denenir; cihaz kendi özetini kaybetmez.
        }
    }

    /// <summary>
    /// The value may arrive as a boxed int or long, as a JsonElement after a round trip through
    /// storage, or as text. Anything that cannot be read as a positive integer gives 0, and 0 stops
    /// the batch sync.
    /// </summary>
    private static int ExtractChildIdFromEvent(Dictionary<string, object>? item)
    {
        if (item is null || !item.TryGetValue("child_id", out var value) || value is null) return 0;
        try
        {
            if (value is int i) return i;
            // A long outside the int range is cast without a check here, which wraps around.
            if (value is long l) return (int)l;
            if (value is JsonElement el)
            {
                if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n)) return n;
                if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out var s)) return s;
            }
            if (int.TryParse(value.ToString(), out var parsed)) return parsed;
        }
        catch { }
        return 0;
    }

    public async Task<UpdateInfo?> GetUpdateInfoAsync(string currentVersion)
    {
        try
        {
            using var doc = await GetJsonAsync("update_check.php", new Dictionary<string, string>
            {
                ["platform"] = "windows",
                ["current_version"] = currentVersion ?? string.Empty,
                ["device_id"] = _config.DeviceId ?? string.Empty
            });
            if (doc is null) return null;
            var root = doc.RootElement;
            return new UpdateInfo
            {
                Success = GetString(root, "status", "").Equals("success", StringComparison.OrdinalIgnoreCase) || GetBoolFlexible(root, "success", false),
                UpdateAvailable = GetBoolFlexible(root, "update_available", false),
                ForceUpdate = GetBoolFlexible(root, "force_update", false),
                LatestVersion = GetString(root, "latest_version", GetString(root, "version", "")),
                MinRequiredVersion = GetString(root, "min_required_version", ""),
                DownloadUrl = GetString(root, "download_url", ""),
                Sha256 = GetString(root, "sha256", ""),
                SizeBytes = GetLong(root, "size_bytes", 0),
                Notes = GetString(root, "notes", ""),
                ErrorMessage = GetString(root, "message", "")
            };
        }
        catch (Exception ex)
        {
            return new UpdateInfo { Success = false, ErrorMessage = ex.Message };
        }
    }

    public async Task ReportClientLogAsync(string eventType, string message)
    {
        try
        {
            await PostJsonAsync("client_log.php", new
            {
                user_id = _config.ParentUserId,
                device_id = _config.DeviceId,
                install_token = _config.InstallToken,
                platform = "windows",
                app_version = _config.AppVersion,
                event_type = eventType,
                message = message
            });
        }
        catch
        {
            // Log endpoint'i henüz yoksa masaüstü sessizce devam eder.
        }
    }

    private async Task<JsonDocument?> PostJsonAsync(string path, object payload)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path);
        request.Content = CreateJsonContent(payload);
        AddHeaders(request);
        using var response = await _http.SendAsync(request);
        return await ReadJsonAsync(response);
    }

    private async Task<JsonDocument?> GetJsonAsync(string path, Dictionary<string, string>? query = null)
    {
        var url = path;
        if (query is not null && query.Count > 0)
        {
            // Keys and values are escaped with EscapeDataString. A '&' is used when the path
            // already has a query part.
            var q = string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
            url += (url.Contains('?') ? "&" : "?") + q;
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        AddHeaders(request);
        using var response = await _http.SendAsync(request);
        return await ReadJsonAsync(response);
    }

    private void AddHeaders(HttpRequestMessage request)
    {
        request.Headers.Accept.Clear();
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The bearer header is added only when a token exists, so the pairing request before a
        // token is issued goes without one.
        if (!string.IsNullOrWhiteSpace(_config.AuthToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.AuthToken);
    }


    private static RewardResult BuildLocalReward(string subject, int correctCount, int totalCount, SubjectRuleSnapshot rules)
    {
        var total = Math.Max(1, totalCount);
        var passPercent = Math.Max(1, Math.Min(100, rules.PassPercent));
        // The minimum is the ceiling of the total times the pass percent, and never less than 1.
        // For example, 10 questions at 70 percent need 7 correct, and 3 questions at 70 percent
        // need ceil(2.1) = 3. The total is floored at 1 and the percent is clamped to 1–100, so a
        // zero total or an out-of-range rule cannot produce a zero minimum.
        var minCorrect = Math.Max(1, (int)Math.Ceiling(total * (passPercent / 100.0)));
        int minutes = 0;
        if (correctCount >= minCorrect)
        {
            minutes = rules.RewardMinutes;
            // The perfect bonus is added only when the correct count reaches the clamped total.
            // With totalCount = 0 the total is 1, so a single correct answer counts as perfect.
            if (correctCount >= total) minutes += Math.Max(0, rules.PerfectBonusMinutes);
        }
        return new RewardResult
        {
            Subject = subject,
            CorrectCount = correctCount,
            TotalCount = totalCount,
            EarnedMinutes = minutes,
            EarnedSeconds = minutes * 60,
            BalanceSeconds = minutes * 60,
            AttemptsLeft = correctCount >= minCorrect ? rules.MaxFailedAttempts : Math.Max(0, rules.MaxFailedAttempts - 1),
            MinCorrect = minCorrect,
            DailyCompleted = minutes > 0,
            Message = minutes > 0 ? $"{minutes} dakika kazandın." : $"Bu turda süre kazanılamadı. En az {minCorrect} doğru gerekli."
        };
    }

    private static void SaveRuleSnapshotFromRoot(int childId, string subject, JsonElement root)
    {
        // Each rule reads its primary key, then an alternative key, then a built-in default. For
        // example, a reply with no count, reward or pass fields saves 10 questions, 30 minutes and
        // 70 percent.
        var requiredCount = GetInt(root, "required_count", GetInt(root, "question_count", 10));
        var reward = GetInt(root, "reward_minutes", GetInt(root, "earned_minutes", 30));
        var passPercent = GetInt(root, "pass_percent", GetInt(root, "success_percent", 70));
        var perfectBonus = GetInt(root, "perfect_bonus_minutes", 0);
        var maxAttempts = GetInt(root, "max_failed_attempts", 3);
        LocalStateService.SaveRules(childId, subject, requiredCount, reward, passPercent, perfectBonus, maxAttempts);
    }

    private static TimerStatus ParseTimerStatus(JsonElement root)
    {
        return new TimerStatus
        {
            Success = GetString(root, "status", "").Equals("success", StringComparison.OrdinalIgnoreCase)
                || GetBoolFlexible(root, "success", false),
            Unlocked = GetBoolFlexible(root, "unlocked", false),
            Emergency = GetBoolFlexible(root, "emergency", false),
            PenaltyActive = GetBoolFlexible(root, "penalty_active", false),
            SleepLock = GetBoolFlexible(root, "sleep_lock", false),
            RemainingSeconds = GetInt(root, "remaining_seconds", GetInt(root, "active_timer_remaining_seconds", 0)),
            BalanceSeconds = GetInt(root, "balance_seconds", 0),
            AvailableSeconds = GetInt(root, "available_seconds", 0),
            ActiveTimerRemainingSeconds = GetInt(root, "active_timer_remaining_seconds", GetInt(root, "remaining_seconds", 0)),
            EarnedActiveRemainingSeconds = GetInt(root, "earned_remaining_seconds", 0),
            Message = GetString(root, "message", ""),
            SleepModeStart = NormalizeTimeLabel(GetString(root, "sleep_mode_start", "")),
            SleepModeEnd = NormalizeTimeLabel(GetString(root, "sleep_mode_end", "")),
            IsSleepModeActive = GetBoolFlexible(root, "is_sleep_mode_active", true)
        };
    }

    private static List<ChildProfile> ParseChildren(JsonElement root)
    {
        var list = new List<ChildProfile>();
        if (!root.TryGetProperty("children", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return list;

        foreach (var item in arr.EnumerateArray())
        {
            list.Add(new ChildProfile { Id = GetInt(item, "id", 0), Name = GetString(item, "name", GetString(item, "full_name", "Çocuk")), ClassLevel = GetString(item, "class_level", ""), IsActive = GetBoolFlexible(item, "is_active", true), AvatarId = GetString(item, "avatar_id", ""), PhotoPath = GetString(item, "photo_path", ""), SleepModeStart = NormalizeTimeLabel(GetString(item, "sleep_mode_start", "22:00")), SleepModeEnd = NormalizeTimeLabel(GetString(item, "sleep_mode_end", "08:00")), IsSleepModeActive = GetBoolFlexible(item, "is_sleep_mode_active", true) });
        }
        return list;
    }

    private static List<QuestionItem> ParseQuestions(JsonElement root, string subject)
    {
        var list = new List<QuestionItem>();

        if (root.TryGetProperty("questions", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
                list.Add(ParseQuestion(item, subject));
        }
        else if (root.TryGetProperty("question", out var q) && q.ValueKind == JsonValueKind.Object)
            list.Add(ParseQuestion(q, subject));
        else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("id", out _))
            list.Add(ParseQuestion(root, subject));

        // Boş/eksik soruları ebeveyn ekranına veya quiz akışındaki boş kartlara taşıma.
        return list.Where(IsDisplayableQuestion).ToList();
    }

    /// <summary>
    /// A question is dropped if it has no text, no correct answer, or fewer than two options. It is
    /// also dropped when its wording points at a passage or picture ("metindeki", " metne gore" and
    /// similar) and it has neither a paragraph nor an image URL.
    /// </summary>
    private static bool IsDisplayableQuestion(QuestionItem? q)
    {
        if (q is null) return false;
        if (string.IsNullOrWhiteSpace(q.QuestionText)) return false;
        if (string.IsNullOrWhiteSpace(q.CorrectAnswer)) return false;
        if (q.Options is null || q.Options.Count < 2) return false;
        var normalized = NormalizeForQuality(q.QuestionText);
        // The matches here are run on the lower-cased text with Turkish letters folded to ASCII,
        // so "Metne göre" is matched as " metne gore". The patterns that begin with a space do not
        // match at the very start of the text.
        var needsContext = normalized.StartsWith("metindeki ") || normalized.StartsWith("metinde ") || normalized.Contains(" metne gore") || normalized.Contains(" parcaya gore") || normalized.Contains(" gorsele gore") || normalized.Contains(" sekle gore");
        var hasContext = !string.IsNullOrWhiteSpace(q.Paragraph) || !string.IsNullOrWhiteSpace(q.ImageUrl);
        if (needsContext && !hasContext) return false;
        return true;
    }

    private static string NormalizeForQuality(string value)
    {
        value = Clean(value).ToLowerInvariant();
        // Lower-casing runs before the letter folding. ToLowerInvariant maps 'İ' to "i" plus a
        // combining dot, so the 'İ' replacement rarely finds anything; the invariant lower case of
        // 'I' is already 'i'.
        value = value.Replace('ı', 'i').Replace('İ', 'i').Replace('ö', 'o').Replace('ü', 'u').Replace('ş', 's').Replace('ğ', 'g').Replace('ç', 'c');
        return string.Join(" ", value.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries));
    }

    private static QuestionItem ParseQuestion(JsonElement item, string subject)
    {
        var correct = Clean(GetString(item, "correct_answer", GetString(item, "answer", "")));
        var options = new List<string>();
        var optionImages = new List<string>();
        var hasExplicitOptions = false;
        // "correct_answer" is read first, so in the flat layout the correct answer is option 0
        // before the shuffle. Duplicate texts are kept once, which can leave fewer than four
        // options.
        foreach (var key in new[] { "correct_answer", "wrong_1", "wrong_2", "wrong_3", "option_a", "option_b", "option_c", "option_d" })
        {
            var value = Clean(GetString(item, key, ""));
            if (!string.IsNullOrWhiteSpace(value) && !options.Contains(value)) options.Add(value);
        }
        // An "options" array replaces everything collected from the flat fields, and it does not
        // add the correct answer itself. If the array omits the correct answer, no option will
        // match it.
        if (item.TryGetProperty("options", out var optionsEl) && optionsEl.ValueKind == JsonValueKind.Array)
        {
            hasExplicitOptions = true;
            options.Clear();
            foreach (var option in optionsEl.EnumerateArray())
            {
                var text = option.ValueKind == JsonValueKind.String
                    ? Clean(option.GetString() ?? string.Empty)
                    : Clean(GetString(option, "text", GetString(option, "option", GetString(option, "label", ""))));
                if (!string.IsNullOrWhiteSpace(text) && !options.Contains(text)) options.Add(text);
                if (option.ValueKind == JsonValueKind.Object)
                {
                    var img = Clean(GetString(option, "image_url", GetString(option, "image_path", GetString(option, "option_image", ""))));
                    if (!string.IsNullOrWhiteSpace(img)) optionImages.Add(img);
                }
            }
        }

        // Images from "option_images" and from the per-key fields are appended after any images
        // taken from the option objects. If a response uses more than one of these sources, the
        // images shift out of position relative to the options. The per-key fields are read in
        // the same order as the flat option texts above.
        if (item.TryGetProperty("option_images", out var optionImagesEl) && optionImagesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var img in optionImagesEl.EnumerateArray())
                optionImages.Add(Clean(img.ValueKind == JsonValueKind.String ? img.GetString() ?? string.Empty : img.GetRawText()));
        }

        foreach (var key in new[] { "correct_image", "wrong_1_image", "wrong_2_image", "wrong_3_image", "option_a_image", "option_b_image", "option_c_image", "option_d_image" })
        {
            var img = Clean(GetString(item, key, ""));
            if (!string.IsNullOrWhiteSpace(img)) optionImages.Add(img);
        }

        // A fresh seed is built from a new GUID on every parse, so two questions parsed in the
        // same tick do not get the same order.
        var rng = new Random(Guid.NewGuid().GetHashCode());
        // Görsel T/Y soruları ve resimli ingilizce/çocuk sorularında metin/görsel indeksi asla ayrı karıştırılmaz.
        // One permutation reorders both, as the question pools do; explicit options keep their order.
        var order = Enumerable.Range(0, options.Count).ToList();
        if (!hasExplicitOptions) order = order.OrderBy(_ => rng.Next()).ToList();
        var shuffled = order.Select(i => options[i]).ToList();
        // OptionImages always has exactly as many entries as Options. Missing images become empty
        // strings, and extra images beyond the option count are dropped. For example, 4 options
        // and 2 images give two URLs and two empty strings, each beside its option.
        var aligned = order.Select(i => i < optionImages.Count ? NormalizeImageUrl(optionImages[i]) : string.Empty).ToList();

        return new QuestionItem
        {
            Id = GetInt(item, "id", 0),
            Subject = GetString(item, "subject", subject),
            Paragraph = Clean(GetString(item, "paragraph", GetString(item, "passage", GetString(item, "text", GetString(item, "reading_text", GetString(item, "context", "")))))),
            QuestionText = Clean(GetString(item, "question", GetString(item, "question_text", ""))),
            CorrectAnswer = correct,
            Options = shuffled,
            OptionImages = aligned,
            ImageUrl = NormalizeImageUrl(GetString(item, "image_url", GetString(item, "image_path", GetString(item, "question_image", GetString(item, "media_url", ""))))),
            Explanation = Clean(GetString(item, "explanation", GetString(item, "solution", ""))),
            WeekNumber = GetInt(item, "week_number", 0),
            Topic = Clean(GetString(item, "topic", GetString(item, "topic_name", "")))
        };
    }

    private static string NormalizeImageUrl(string value)
    {
        value = Clean(value);
        // A literal "null" string counts as no image. Relative paths are placed under the fixed
        // site root, and protocol-relative URLs get the https scheme.
        if (string.IsNullOrWhiteSpace(value) || value.Equals("null", StringComparison.OrdinalIgnoreCase)) return string.Empty;
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return value;
        if (value.StartsWith("//")) return "https:" + value;
        if (value.StartsWith("/")) return "https://selviza.example" + value;
        return "https://selviza.example/" + value.TrimStart('/');
    }

    private static HashSet<string> ReadStringSet(JsonElement root, string key)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!root.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array) return set;
        foreach (var item in arr.EnumerateArray())
        {
            var value = item.ValueKind == JsonValueKind.String ? item.GetString() : item.GetRawText();
            // Subject names from the server pass through the same SubjectKey mapping, so server
            // and local subject keys compare equal.
            value = SubjectKey(value ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(value)) set.Add(value);
        }
        return set;
    }

    private static Dictionary<string, int> ReadIntMap(JsonElement root, string key)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (!root.TryGetProperty(key, out var obj) || obj.ValueKind != JsonValueKind.Object) return map;
        foreach (var prop in obj.EnumerateObject())
        {
            var name = SubjectKey(prop.Name);
            if (string.IsNullOrWhiteSpace(name)) continue;
            var value = 0;
            if (prop.Value.ValueKind == JsonValueKind.Number) prop.Value.TryGetInt32(out value);
            if (prop.Value.ValueKind == JsonValueKind.String) int.TryParse(prop.Value.GetString(), out value);
            // Negative attempt counts become 0. Values that are not numbers are also treated as 0.
            map[name] = Math.Max(0, value);
        }
        return map;
    }

    private static string TrimForError(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "boş";
        value = value.Replace("\r", " ").Replace("\n", " ").Trim();
        // Newlines are flattened and the text is cut to 220 characters plus an ellipsis, so a
        // large HTML error page fits in a message.
        return value.Length <= 220 ? value : value[..220] + "...";
    }

    private static string Clean(string? value)
    {
        // HTML entities are decoded before trimming, so "&amp;" becomes "&" and the text is
        // compared and shown decoded.
        return System.Net.WebUtility.HtmlDecode(value ?? string.Empty).Trim();
    }

    private static StringContent CreateJsonContent(object payload)
    {
        return new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
    }

    private async Task<JsonDocument?> ReadJsonAsync(HttpResponseMessage response)
    {
        var raw = await response.Content.ReadAsStringAsync();
        // The raw body is stored before any parsing, so the consent flow can show it in its error
        // text even when parsing returns null. It holds only the most recent response of any call
        // on this instance.
        LastRawResponse = raw ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Server bazen önce HTML/warning yazıp sonra JSON basabiliyor.
        // İlk '{' ile son '}' arasını kurtararak cihaz bağlantısını güçlendirir.
        var trimmed = raw.Trim();
        // Parsing is tried on the whole body first, and only on failure is the text between the
        // first '{' and the last '}' parsed again. A body with a warning before the JSON, such as
        // "Notice: x {"status":"success"}", still yields the object. A body whose top-level value
        // is an array, or that has no braces at all, ends as null, and every caller treats null as
        // "no answer".
        try
        {
            return JsonDocument.Parse(trimmed);
        }
        catch
        {
            var start = trimmed.IndexOf('{');
            var end = trimmed.LastIndexOf('}');
            if (start >= 0 && end > start)
            {
                var slice = trimmed.Substring(start, end - start + 1);
                try { return JsonDocument.Parse(slice); } catch { }
            }
            return null;
        }
    }


    private static string NormalizeTimeLabel(string? value)
    {
        value = (value ?? string.Empty).Trim();
        // Only the first five characters are kept, so "22:00:00" becomes "22:00". Shorter text is
        // returned unchanged, and empty input stays empty, so a missing field still reads as
        // missing to the callers' checks and the "22:00" and "08:00" defaults in
        // UpdateCachedChildSleep.
        if (value.Length >= 5) return value[..5];
        return value;
    }

    private static string GetPayloadJson(JsonElement item)
    {
        if (item.TryGetProperty("payload_json", out var text) && text.ValueKind == JsonValueKind.String)
            return text.GetString() ?? "{}";
        if (item.TryGetProperty("payload", out var payload))
            return payload.ValueKind == JsonValueKind.String ? payload.GetString() ?? "{}" : payload.GetRawText();
        return "{}";
    }

    private static string GetString(JsonElement element, string propertyName, string fallback = "")
    {
        if (!element.TryGetProperty(propertyName, out var value)) return fallback;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? fallback,
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => fallback
        };
    }
    private static long GetLong(JsonElement element, string propertyName, long fallback = 0)
    {
        if (!element.TryGetProperty(propertyName, out var value)) return fallback;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var n)) return n;
        if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out var s)) return s;
        return fallback;
    }

    private static int GetInt(JsonElement element, string propertyName, int fallback = 0)
    {
        if (!element.TryGetProperty(propertyName, out var value)) return fallback;
        // A fractional or out-of-range number returns the fallback instead of throwing an error.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n)) return n;
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var s)) return s;
        return fallback;
    }

    private static bool GetBoolFlexible(JsonElement element, string propertyName, bool fallback = false)
    {
        if (!element.TryGetProperty(propertyName, out var value)) return fallback;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => value.GetString() != "0" && !string.Equals(value.GetString(), "false", StringComparison.OrdinalIgnoreCase),
            _ => fallback
        };
    }

    private static string SubjectKey(string subject)
    {
        subject = (subject ?? string.Empty).Trim().ToLowerInvariant();
        subject = subject.Replace('ı', 'i').Replace('İ', 'i').Replace('ö', 'o').Replace('ü', 'u').Replace('ş', 's').Replace('ğ', 'g').Replace('ç', 'c');
        // Matching is done on substrings, checked in this order. Any key containing "mat" maps to
        // "matematik", even if it also contains other words. Keys that match nothing are returned
        // trimmed and folded.
        if (subject.Contains("mat")) return "matematik";
        // Folding has already turned 'ü' into 'u', so the "türk" check matches only text the
        // folding did not change.
        if (subject.Contains("turk") || subject.Contains("türk")) return "turkce";
        if (subject.Contains("ing") || subject.Contains("eng")) return "ingilizce";
        return subject;
    }
}
