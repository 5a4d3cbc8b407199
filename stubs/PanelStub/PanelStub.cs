/*
 * PanelStub: a plain stand-in of the Selviza panel server, the server that commands the devices,
 * which is not rebuilt here. It keeps its state in memory, seeded from seed.json beside this file,
 * and answers every endpoint the desktop's ApiClient calls with the fields ApiClient reads,
 * computed from the requests. Subscription and licence answer inactive: only test code sets
 * SubscriptionActive. Start: dotnet run --project stubs/PanelStub -- --port 5080
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Selviza.Stubs;

public sealed class PanelStub : IDisposable
{
    sealed class ChildDay
    {
        public string Day = "";
        public int Balance, Solved, Correct, QuestionEarned, Granted, Used, EmergencyUsed, EmergencyCredit;
        public HashSet<string> Completed = new(), Locked = new();
        public Dictionary<string, int> Failed = new();
        public long TimerStartMs; public int TimerSeconds; public bool TimerEmergency;
    }

    readonly object _gate = new();
    readonly HttpListener _listener = new();
    readonly JsonObject _seed;
    readonly JsonObject _rules;
    readonly Dictionary<string, string> _tokens = new();
    readonly Dictionary<int, ChildDay> _days = new();
    readonly Dictionary<string, string> _finishes = new();
    readonly HashSet<string> _timeEvents = new();
    readonly List<JsonObject> _notifications = new();
    readonly List<(int Id, string Type, string Payload)> _commands = new();
    readonly HashSet<string> _acked = new();
    readonly Dictionary<string, int> _questionTurns = new();
    readonly HashSet<string> _childrenSeen = new();

    /// <summary>Subscription and licence answer inactive unless test code sets this.</summary>
    public bool SubscriptionActive { get; set; }
    public int Port { get; }
    public string BaseApiUrl => $"http://127.0.0.1:{Port}/panel/api/desktop/v1/";
    /// <summary>Every request the stub answered: the endpoint's file name and its arguments.</summary>
    public List<(string Endpoint, JsonObject Args)> Requests { get; } = new();

    public PanelStub(int port = 0)
    {
        using (var stream = typeof(PanelStub).Assembly.GetManifestResourceStream("seed.json")!)
            _seed = JsonNode.Parse(stream)!.AsObject();
        _rules = _seed["rules"]!.AsObject();
        foreach (var n in _seed["notifications"]!.AsArray())
        {
            var copy = n!.DeepClone().AsObject();
            copy["id"] = _notifications.Count + 1;
            copy["is_read"] = false;
            _notifications.Add(copy);
        }
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        Start();
    }

    /// <summary>Start and Stop take the server on and off line on the same port; its state stays.</summary>
    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Stop() => _listener.Stop();

    public static async Task Main(string[] args)
    {
        var i = Array.IndexOf(args, "--port");
        var port = i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : int.TryParse(Environment.GetEnvironmentVariable("PANEL_STUB_PORT"), out var p) ? p : 5080;
        using var stub = new PanelStub(port);
        Console.WriteLine($"PanelStub listening. BaseApiUrl: {stub.BaseApiUrl} (Ctrl+C stops)");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
    }

    /// <summary>Queues a remote command for every device; it is delivered until the device acks it.</summary>
    public int QueueCommand(string type, string payloadJson = "{}")
    {
        lock (_gate) { _commands.Add((_commands.Count + 1, type, payloadJson)); return _commands.Count; }
    }

    public int Balance(int childId) { lock (_gate) return Day(childId).Balance; }

    public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { } }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch { return; }
            try { Answer(context); } catch { context.Response.StatusCode = 500; }
            try { context.Response.Close(); } catch { }
        }
    }

    void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        if (path.StartsWith("/media/"))
        {
            using var image = path.EndsWith(".png") ? typeof(PanelStub).Assembly.GetManifestResourceStream(Path.GetFileName(path)) : null;
            if (image is null) { context.Response.StatusCode = 404; return; }
            context.Response.ContentType = "image/png";
            image.CopyTo(context.Response.OutputStream);
            return;
        }
        var args = new JsonObject();
        foreach (var key in request.QueryString.AllKeys.OfType<string>()) args[key] = request.QueryString[key];
        if (request.HasEntityBody)
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            if (JsonNode.Parse(reader.ReadToEnd()) is JsonObject body)
                foreach (var (key, value) in body) args[key] = value?.DeepClone();
        }
        var endpoint = Path.GetFileName(path);
        var token = (request.Headers["Authorization"] ?? "").Replace("Bearer ", "").Trim();
        JsonObject reply;
        lock (_gate)
        {
            Requests.Add((endpoint, args));
            if (endpoint != "pair.php" && !_tokens.ContainsKey(token))
            {
                context.Response.StatusCode = 401;
                reply = Error("Oturum geçersiz. Cihazı yeniden eşleyin.");
            }
            else reply = Handle(endpoint, args, token, request.HttpMethod == "POST");
        }
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.OutputStream.Write(bytes);
    }

    JsonObject Handle(string endpoint, JsonObject a, string token, bool post)
    {
        var child = Int(a, "child_id");
        if (child > 0 && Child(child) is null) return Error("Çocuk profili bulunamadı.");
        switch (endpoint)
        {
            case "pair.php":
            {
                var code = Str(a, "pairing_code");
                var device = Str(a, "device_id");
                if (code.Length > 0 ? code != Str(_seed, "pairing_code") : !(_tokens.TryGetValue(token, out var owner) && owner == device))
                    return Error(code.Length > 0 ? "Eşleme kodu geçersiz veya süresi dolmuş." : "Eşleme kodu gerekli.");
                if (code.Length > 0) { token = "tok-" + Guid.NewGuid().ToString("N"); _tokens[token] = device; }
                var user = _seed["user"]!.DeepClone().AsObject();
                user["subscription_active"] = SubscriptionActive;
                user["license_active"] = SubscriptionActive;
                user["license_message"] = LicenseMessage();
                return Ok(new() { ["token"] = token, ["user"] = user });
            }
            case "device_register.php":
            {
                if (Int(a, "user_id") != UserId || Str(a, "device_id").Length == 0) return Error("Cihaz bu hesaba kaydedilemedi.");
                var install = Str(a, "install_token");
                return Ok(new() { ["install_token"] = install.Length > 0 ? install : "win-" + Guid.NewGuid().ToString("N") });
            }
            case "get_children_api.php":
            {
                _childrenSeen.Add(token);
                var list = Int(a, "user_id") == UserId ? _seed["children"]!.AsArray().Select(c => c!.DeepClone()).ToArray() : [];
                return Ok(new() { ["children"] = new JsonArray(list) });
            }
            case "daily_subjects.php":
            {
                var d = Day(child);
                var sleep = SleepFields(child);
                var reply = Ok(new()
                {
                    ["balance_seconds"] = d.Balance, ["available_seconds"] = d.Balance + Remaining(d), ["sleep_lock"] = sleep["sleep_lock"]!.DeepClone(),
                    ["pass_percent"] = Int(_rules, "pass_percent"), ["max_failed_attempts"] = Int(_rules, "max_failed_attempts"),
                    ["total_solved"] = d.Solved, ["correct_count"] = d.Correct, ["wrong_count"] = d.Solved - d.Correct,
                    ["question_earned_seconds_today"] = d.QuestionEarned, ["granted_seconds_today"] = d.Granted,
                    ["earned_seconds_today"] = d.QuestionEarned + d.Granted, ["used_seconds_today"] = d.Used,
                    ["emergency_used_seconds_today"] = d.EmergencyUsed, ["emergency_unlock_seconds"] = Int(_rules, "emergency_unlock_seconds"),
                    ["completed_subject_keys"] = new JsonArray(d.Completed.Select(x => (JsonNode?)x).ToArray()),
                    ["locked_subject_keys"] = new JsonArray(d.Locked.Select(x => (JsonNode?)x).ToArray()),
                    ["failed_attempts"] = new JsonObject(d.Failed.Select(x => KeyValuePair.Create(x.Key, (JsonNode?)x.Value)))
                });
                foreach (var (key, value) in sleep) if (key != "sleep_lock") reply[key] = value!.DeepClone();
                return reply;
            }
            case "questions.php":
            case "get_question.php":
            {
                var pool = (_seed["questions"]![SubjectKey(Str(a, "subject"))] as JsonArray ?? new()).Select(q => Question(q!.AsObject(), Str(a, "subject"))).ToList();
                var reply = Ok(_rules.DeepClone().AsObject());
                if (endpoint == "questions.php")
                    reply["questions"] = new JsonArray(pool.Take(Math.Max(1, Int(a, "limit"))).ToArray<JsonNode?>());
                else if (pool.Count > 0)
                {
                    var turn = $"{child}|{SubjectKey(Str(a, "subject"))}";
                    _questionTurns[turn] = _questionTurns.GetValueOrDefault(turn) + 1;
                    reply["question"] = pool[(_questionTurns[turn] - 1) % pool.Count];
                }
                return reply;
            }
            case "answer.php":
            {
                var question = _seed["questions"]!.AsObject().SelectMany(s => s.Value!.AsArray()).FirstOrDefault(q => Int(q!.AsObject(), "id") == Int(a, "question_id"));
                return question is null ? Error("Soru bulunamadı.") : Ok(new() { ["correct"] = Str(question.AsObject(), "correct_answer") == Str(a, "answer") });
            }
            case "quiz_finish.php":
            {
                var eventId = Str(a, "client_event_id");
                if (eventId.Length > 0 && _finishes.TryGetValue(eventId, out var earlier)) return JsonNode.Parse(earlier)!.AsObject();
                if (IsSleep(child)) return Error("Uyku Saati aktif. Bu saatte soru çözülemez.", new() { ["code"] = "sleep_lock", ["sleep_lock"] = true });
                var reply = Finish(child, SubjectKey(Str(a, "subject")), Int(a, "correct_count"), Int(a, "total_count"));
                if (eventId.Length > 0) _finishes[eventId] = reply.ToJsonString();
                return reply;
            }
            case "time_status.php":
                return TimerReply(child, Day(child));
            case "time_start.php":
            {
                if (IsSleep(child)) return TimerReply(child, Day(child), false, "Uyku Saati aktif. Bu saatte süre açılamaz.");
                var d = Day(child);
                if (Remaining(d) > 0) return TimerReply(child, d);
                var minutes = Int(a, "duration_minutes");
                if (minutes <= 0 && d.Balance <= 0) return TimerReply(child, d, false, "Kullanılabilir süre yok. Soru çözerek süre kazanabilirsin.");
                var seconds = minutes > 0 ? minutes * 60 : d.Balance;
                if (minutes > 0) d.Granted += seconds; else d.Balance = 0;
                StartTimer(d, seconds, false);
                return TimerReply(child, d, true, minutes > 0 ? $"Velin {minutes} dakika açtı." : "Süre başladı.");
            }
            case "time_stop.php":
            {
                var d = Day(child);
                var remaining = Remaining(d);
                if (remaining > 0)
                {
                    var asked = Int(a, "remaining_seconds");
                    var rest = asked > 0 ? Math.Min(asked, remaining) : remaining;
                    if (d.TimerEmergency) d.EmergencyUsed += d.TimerSeconds - rest;
                    else { d.Balance += rest; d.Used += d.TimerSeconds - rest; }
                }
                d.TimerSeconds = 0;
                return TimerReply(child, d, true, "Süre durduruldu; kalan süre bakiyende.");
            }
            case "emergency_unlock.php":
            {
                if (IsSleep(child)) return TimerReply(child, Day(child), false, "Uyku Saati aktif.");
                var d = Day(child);
                if (Remaining(d) <= 0) StartTimer(d, Int(_rules, "emergency_unlock_seconds"), true);
                return TimerReply(child, d, true, "Acil açma başladı; velin bilgilendirildi.");
            }
            case "child_notifications.php":
            {
                var mine = _notifications.Where(n => Int(n, "child_id") == child).ToList();
                if (post && Str(a, "action") == "mark_read")
                {
                    var target = mine.FirstOrDefault(n => Int(n, "id") == Int(a, "notification_id"));
                    if (target is null) return Error("Bildirim bulunamadı.");
                    target["is_read"] = true;
                    return Ok(new());
                }
                var limit = Int(a, "limit") > 0 ? Int(a, "limit") : 5;
                return Ok(new() { ["notifications"] = new JsonArray(mine.OrderByDescending(n => Int(n, "id")).Take(limit).Select(n => n.DeepClone()).ToArray()) });
            }
            case "app_rules.php":
            {
                var rules = _seed["app_rules"]!.AsArray().Where(r => Int(r!.AsObject(), "child_id") == child).Select(r =>
                {
                    var rule = r!.DeepClone().AsObject();
                    rule["is_blocked"] = Str(rule, "rule_type") == "blocked";
                    return (JsonNode?)rule;
                });
                return Ok(new() { ["rules"] = new JsonArray(rules.ToArray()) });
            }
            case "device_heartbeat.php":
            {
                var device = Str(a, "device_id");
                var reply = Ok(new()
                {
                    ["sync_due"] = !_childrenSeen.Contains(token),
                    ["license_active"] = SubscriptionActive, ["subscription_active"] = SubscriptionActive,
                    ["license_message"] = LicenseMessage(), ["package_end"] = Str(_seed["user"]!.AsObject(), "package_end"),
                    ["commands"] = new JsonArray(_commands.Where(c => !_acked.Contains($"{device}|{c.Id}"))
                        .Select(c => (JsonNode?)new JsonObject { ["id"] = c.Id, ["command_type"] = c.Type, ["payload_json"] = c.Payload }).ToArray())
                });
                if (child <= 0) return reply;
                reply["timer"] = TimerReply(child, Day(child));
                foreach (var (key, value) in SleepFields(child)) reply[key] = value!.DeepClone();
                return reply;
            }
            case "device_ack_command.php":
                if (!_commands.Any(c => c.Id == Int(a, "command_id"))) return Error("Komut bulunamadı.");
                _acked.Add($"{Str(a, "device_id")}|{Int(a, "command_id")}");
                return Ok(new());
            case "desktop_consent_accept.php":
                return new[] { "usage_consent", "safety_consent", "quiz_rules_consent", "terms_accepted" }.All(k => Int(a, k) == 1) && Str(a, "consent_version").Length > 0
                    ? Ok(new() { ["consent_version"] = Str(a, "consent_version") })
                    : Error("Tüm onaylar gerekli.");
            case "safety_sync_keywords.php":
                return Ok(new() { ["keywords"] = _seed["safety_keywords"]!.DeepClone() });
            case "offline_time_sync.php":
            {
                int accepted = 0;
                foreach (var e in (a["events"] as JsonArray ?? new()).OfType<JsonObject>())
                {
                    if (!_timeEvents.Add(Str(e, "event_uuid"))) continue;
                    accepted++;
                    var d = Day(Int(e, "child_id") > 0 ? Int(e, "child_id") : child);
                    if (Str(e, "event_type") == "parent_grant")
                    {
                        var granted = Int(e, "granted_seconds");
                        if (Str(e, "source").Contains("emergency")) d.EmergencyCredit += granted;
                        else { d.Granted += granted; d.Balance += granted; }
                    }
                    else
                    {
                        // An offline emergency session ends with this usage: its grant covers it.
                        var used = Int(e, "used_seconds");
                        var covered = Math.Min(used, d.EmergencyCredit);
                        d.EmergencyCredit = 0;
                        d.EmergencyUsed += covered;
                        d.Used += used - covered;
                        d.Balance = Math.Max(0, d.Balance - (used - covered));
                    }
                }
                return Ok(new() { ["accepted"] = accepted, ["balance_seconds"] = Day(child).Balance });
            }
            case "update_check.php":
            {
                var latest = _seed["latest_version"]!.AsObject();
                var current = Version.TryParse(Str(a, "current_version"), out var v) ? v : new Version(0, 0);
                return Ok(new()
                {
                    ["update_available"] = current < Version.Parse(Str(latest, "version")),
                    ["force_update"] = current < Version.Parse(Str(latest, "min_required_version")),
                    ["latest_version"] = Str(latest, "version"), ["min_required_version"] = Str(latest, "min_required_version"),
                    ["download_url"] = $"http://127.0.0.1:{Port}/media/{Str(latest, "download_url")}",
                    ["sha256"] = Str(latest, "sha256"), ["size_bytes"] = Int(latest, "size_bytes"), ["notes"] = Str(latest, "notes")
                });
            }
            case "question_report.php":
            case "safety_report_event.php":
            case "device_ping.php":
            case "client_log.php":
                return Ok(new());
            default:
                return Error("Bilinmeyen uç nokta.");
        }
    }

    JsonObject Finish(int child, string subject, int correct, int total)
    {
        var d = Day(child);
        var max = Int(_rules, "max_failed_attempts");
        var minCorrect = Math.Max(1, (int)Math.Ceiling(Math.Max(1, total) * Int(_rules, "pass_percent") / 100.0));
        var reply = Ok(new() { ["min_correct"] = minCorrect });
        if (d.Locked.Contains(subject))
        {
            reply["earned_minutes"] = 0; reply["attempts_left"] = 0; reply["daily_locked"] = true; reply["balance_seconds"] = d.Balance;
            reply["message"] = "Bu ders için bugünkü deneme hakkın doldu.";
            return reply;
        }
        d.Solved += total; d.Correct += Math.Clamp(correct, 0, total);
        var minutes = 0;
        var already = d.Completed.Contains(subject);
        if (correct >= minCorrect && !already)
        {
            minutes = Int(_rules, "reward_minutes") + (correct >= total ? Int(_rules, "perfect_bonus_minutes") : 0);
            d.Balance += minutes * 60; d.QuestionEarned += minutes * 60;
            d.Completed.Add(subject);
        }
        else if (correct < minCorrect)
        {
            d.Failed[subject] = d.Failed.GetValueOrDefault(subject) + 1;
            if (d.Failed[subject] >= max) d.Locked.Add(subject);
        }
        reply["earned_minutes"] = minutes; reply["earned_seconds"] = minutes * 60; reply["balance_seconds"] = d.Balance;
        reply["attempts_left"] = Math.Max(0, max - d.Failed.GetValueOrDefault(subject));
        reply["already_earned_today"] = already; reply["daily_completed"] = d.Completed.Contains(subject);
        reply["daily_locked"] = d.Locked.Contains(subject); reply["subject_locked_today"] = d.Locked.Contains(subject);
        reply["message"] = minutes > 0 ? $"{minutes} dakika kazandın." : already ? "Bu dersten bugün süre kazanıldı." : $"En az {minCorrect} doğru gerekli.";
        return reply;
    }

    JsonObject Question(JsonObject seeded, string subject)
    {
        var q = seeded.DeepClone().AsObject();
        q["subject"] = subject;
        if (q.Remove("image", out var image)) q["image_url"] = $"http://127.0.0.1:{Port}/media/{image}";
        foreach (var key in q.Select(x => x.Key).Where(k => k.EndsWith("_image")).ToList()) q[key] = $"http://127.0.0.1:{Port}/media/{q[key]}";
        return q;
    }

    JsonObject TimerReply(int child, ChildDay d, bool success = true, string message = "")
    {
        var remaining = Remaining(d);
        var reply = new JsonObject
        {
            ["status"] = success ? "success" : "error", ["unlocked"] = remaining > 0, ["emergency"] = remaining > 0 && d.TimerEmergency,
            ["penalty_active"] = false, ["remaining_seconds"] = remaining, ["active_timer_remaining_seconds"] = remaining,
            ["earned_remaining_seconds"] = d.TimerEmergency ? 0 : remaining, ["balance_seconds"] = d.Balance,
            ["available_seconds"] = d.Balance + remaining, ["message"] = message
        };
        foreach (var (key, value) in SleepFields(child)) reply[key] = value!.DeepClone();
        return reply;
    }

    static void StartTimer(ChildDay d, int seconds, bool emergency)
    {
        d.TimerStartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        d.TimerSeconds = seconds;
        d.TimerEmergency = emergency;
    }

    /// <summary>A timer that ran out is closed here, its whole length counted as used.</summary>
    static int Remaining(ChildDay d)
    {
        if (d.TimerSeconds <= 0) return 0;
        var left = d.TimerSeconds - (int)((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - d.TimerStartMs) / 1000);
        if (left > 0) return left;
        if (d.TimerEmergency) d.EmergencyUsed += d.TimerSeconds; else d.Used += d.TimerSeconds;
        d.TimerSeconds = 0;
        return 0;
    }

    ChildDay Day(int child)
    {
        var today = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3)).ToString("yyyy-MM-dd");
        if (!_days.TryGetValue(child, out var d) || d.Day != today) _days[child] = d = new ChildDay { Day = today };
        return d;
    }

    JsonObject? Child(int id) => _seed["children"]!.AsArray().OfType<JsonObject>().FirstOrDefault(c => Int(c, "id") == id);

    JsonObject SleepFields(int child)
    {
        var c = Child(child) ?? new JsonObject();
        var active = c["is_sleep_mode_active"]?.GetValue<bool>() ?? true;
        var fields = new JsonObject { ["is_sleep_mode_active"] = active, ["sleep_lock"] = IsSleep(child) };
        // A window the panel has not set is left out of the replies.
        foreach (var key in new[] { "sleep_mode_start", "sleep_mode_end" }) if (c[key] is not null) fields[key] = Str(c, key);
        return fields;
    }

    /// <summary>The child's sleep window, in Turkey's time (UTC+3), when it is switched on.</summary>
    bool IsSleep(int child)
    {
        var c = Child(child) ?? new JsonObject();
        if (!(c["is_sleep_mode_active"]?.GetValue<bool>() ?? true)) return false;
        var now = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3)).TimeOfDay;
        var start = TimeSpan.Parse(Str(c, "sleep_mode_start", "22:00"));
        var end = TimeSpan.Parse(Str(c, "sleep_mode_end", "08:00"));
        return start == end ? false : start < end ? now >= start && now < end : now >= start || now < end;
    }

    int UserId => Int(_seed["user"]!.AsObject(), "id");
    string LicenseMessage() => SubscriptionActive ? "" : Str(_seed, "inactive_message");

    static JsonObject Ok(JsonObject fields) { fields["status"] = "success"; return fields; }
    static JsonObject Error(string message, JsonObject? fields = null)
    {
        fields ??= new();
        fields["status"] = "error";
        fields["message"] = message;
        return fields;
    }

    static string Str(JsonObject o, string key, string fallback = "") => o[key] is JsonValue v ? v.ToString() : fallback;
    static int Int(JsonObject o, string key) => int.TryParse(Str(o, key), out var n) ? n : 0;

    static string SubjectKey(string subject)
    {
        var s = subject.Trim().ToLowerInvariant().Replace('İ', 'i').Replace('ı', 'i').Replace('ö', 'o').Replace('ü', 'u').Replace('ş', 's').Replace('ğ', 'g').Replace('ç', 'c');
        return s.Contains("mat") ? "matematik" : s.Contains("turk") ? "turkce" : s.Contains("ing") || s.Contains("eng") ? "ingilizce" : s;
    }
}
