/*
 * Keeps one JSON file per child holding dated day buckets, each with a permit, a balance,
 * counters, at most one running session and a queue of receipts. Every public call takes a single
 * lock and either reads the file or runs a read-modify-write through Change. Change always bumps
 * "revision", which Activate and Merge compare to detect state that changed underneath them.
 * Sessions reserve or bound time locally, and stopping one queues a receipt for sync. Quiz results
 * and question pools are also kept in the same directory.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selviza.Desktop.Services;

/// <summary>
/// The clock delegate returns Unix milliseconds and can be replaced for tests. Every timestamp
/// compared below comes from Now, never straight from the delegate.
/// </summary>
public sealed class FamilyLedger(string directory, Func<long>? clock = null)
{
    /// <summary>
    /// RequireParentUnlock throws this text, so callers can match it against the exception message.
    /// </summary>
    public const string ParentLockMessage = "Bilgisayar velin tarafından kilitlendi. Kalan süren bakiyende.";
    /// <summary>
    /// Serialises every file access in this instance, so read-modify-write cycles never interleave.
    /// </summary>
    readonly object gate = new();
    readonly Func<long> clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    /// <summary>
    /// These hold the last server time accepted by ObserveClock and the Environment.TickCount64
    /// value at that moment. An anchorUtc of zero means no server time has been seen yet.
    /// </summary>
    long anchorUtc, anchorTick;
    /// <summary>
    /// Takes the larger of the local clock and the server anchor plus elapsed monotonic ticks, so
    /// setting the system clock back cannot go behind server time. For example, with an anchor of
    /// 1,000,000 ms set at tick 500, at tick 2,500 a local clock reading 900,000 still gives
    /// 1,002,000.
    /// </summary>
    public long Now => Math.Max(clock(), anchorUtc == 0 ? 0 : anchorUtc + Math.Max(0, Environment.TickCount64 - anchorTick));
    /// <summary>
    /// Non-positive server times are ignored. The anchor is raised to at least the current Now, so
    /// observing an older server time never moves Now backwards.
    /// </summary>
    public void ObserveClock(long server)
    {
        if (server <= 0) return;
        lock (gate) { anchorUtc = Math.Max(Now, server); anchorTick = Environment.TickCount64; }
    }
    /// <summary>
    /// Parses the node's text as a long. Null, fractional or non-numeric values all become 0, so
    /// missing counters act as zero throughout.
    /// </summary>
    public static long N(JsonNode? x) => long.TryParse(x?.ToString(), out var value) ? value : 0;
    public static string S(JsonNode? x) => x?.ToString() ?? "";
    /// <summary>
    /// Only "true" in any case, or "1", counts as set. A missing node is false.
    /// </summary>
    public static bool B(JsonNode? x) => S(x).Equals("true", StringComparison.OrdinalIgnoreCase) || S(x) == "1";
    public static JsonObject Object(JsonElement value) => JsonNode.Parse(value.GetRawText())!.AsObject();
    /// <summary>
    /// Buckets are keyed by the calendar date at a fixed +3 hour offset, not the machine's time
    /// zone. So 21:30 UTC already falls on the next day's key.
    /// </summary>
    public static string Day(long now) => DateTimeOffset.FromUnixTimeMilliseconds(now).ToOffset(TimeSpan.FromHours(3)).ToString("yyyy-MM-dd");
    public static string Iso(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToString("O");
    /// <summary>
    /// A key holding a value of the wrong type is replaced by an empty object, discarding that
    /// value. Arr below does the same for arrays.
    /// </summary>
    static JsonObject Obj(JsonObject parent, string key)
    { if (parent[key] is not JsonObject) parent[key] = new JsonObject(); return parent[key]!.AsObject(); }
    static JsonArray Arr(JsonObject parent, string key)
    { if (parent[key] is not JsonArray) parent[key] = new JsonArray(); return parent[key]!.AsArray(); }
    /// <summary>
    /// Copies the three identifiers that tie a session, intent or receipt back to the permit it was
    /// issued under.
    /// </summary>
    public static JsonObject Context(JsonObject permit) => new()
    { ["budget_id"] = N(permit["budget_id"]), ["budget_token"] = S(permit["budget_token"]), ["instance_id"] = S(permit["instance_id"]) };
    string PathFor(int child) => Path.Combine(directory, $"child-{child}.json");
    /// <summary>
    /// A missing file yields an empty root, so a new child starts with no days, no revision and no
    /// lock.
    /// </summary>
    JsonObject Read(int child) => File.Exists(PathFor(child)) ? JsonNode.Parse(File.ReadAllText(PathFor(child)))!.AsObject() : new();
    /// <summary>
    /// Writes to a uniquely named temp file, flushes it to disk and then renames it over the
    /// target. Readers therefore see either the old content or the complete new content, never a
    /// partial file.
    /// </summary>
    public static void AtomicWrite(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails rather than reusing an existing file, and the GUID makes such a
            // collision practically impossible.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { var bytes = Encoding.UTF8.GetBytes(content); stream.Write(bytes); stream.Flush(true); }
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    T Read<T>(int child, Func<JsonObject, T> read)
    {
        // Mutations made by the delegate here, such as buckets created by Today, are never
        // persisted.
        lock (gate) return read(Read(child));
    }
    T Change<T>(int child, Func<JsonObject, T> change)
    {
        lock (gate)
        {
            var root = Read(child);
            var result = change(root);
            SaveChange(child, root);
            return result;
        }
    }
    void SaveChange(int child, JsonObject root)
    {
        // The revision counts every saved change and starts from 1 on a new file.
        root["revision"] = N(root["revision"]) + 1;
        // last_now is a high-water mark of Now. Permit and HolidaySeconds refuse to work once Now
        // falls more than 5 seconds below it.
        root["last_now"] = Math.Max(N(root["last_now"]), Now);
        AtomicWrite(PathFor(child), root.ToJsonString());
    }
    /// <summary>
    /// Returns today's bucket, creating an empty one if needed. It only rebuilds a budget from the
    /// stored authority when no bucket exists yet and no release is in progress.
    /// </summary>
    JsonObject Today(JsonObject root)
    {
        var days = Obj(root, "days");
        var today = Day(Now);
        if (days[today] is not JsonObject && !B(root["owner_releasing"]))
        {
            // The single signed set-up write is the password-equivalent boundary.
            // If its stored ledger is separately destroyed, recreate that same
            // active budget in a fresh bucket rather than falling back to free time.
            if (root["authority"] is JsonObject authority && B(authority["persistent_owner"]) && B(authority["budget_active"]))
            {
                var permit = authority.DeepClone().AsObject();
                permit["budget_date"] = today;
                // The rebuilt permit expires at the next local midnight under the same +3 offset
                // that Day uses.
                permit["expires_at_ms"] = DateTimeOffset.Parse(today + "T00:00:00+03:00").AddDays(1).ToUnixTimeMilliseconds();
                // The recreated bucket restarts every counter at zero and keeps only the standing
                // budget settings.
                permit["balance_seconds"] = 0;
                permit["earned_seconds"] = 0;
                permit["bonus_credited_seconds"] = 0;
                permit["completed_subjects"] = new JsonArray();
                permit["failed_attempts"] = new JsonObject();
                days[today] = new JsonObject { ["permit"] = permit, ["balance"] = 0, ["earned"] = 0, ["bonus"] = 0 };
            }
        }
        return Obj(days, today);
    }
    /// <summary>
    /// Returns the usable permit, or null in any of these cases: the permit is missing, the day is
    /// releasing, the budget is inactive, the permit is dated for another day, the permit has
    /// expired, or the clock has moved back more than 5 s from last_now. Callers use null to demand
    /// an online refresh.
    /// </summary>
    JsonObject? Permit(JsonObject root)
    {
        var day = Today(root);
        if (day["permit"] is not JsonObject permit || B(day["releasing"]) || !B(permit["budget_active"]) ||
            S(permit["budget_date"]) != Day(Now) || N(permit["expires_at_ms"]) <= Now || Now < N(root["last_now"]) - 5000) return null;
        return permit;
    }
    /// <summary>
    /// A machine-wide identifier made of two GUIDs, 64 hex characters in all. It is created on
    /// first use and then read back unchanged. Activate rejects permits issued for any other value.
    /// </summary>
    public string Instance
    {
        get
        {
            lock (gate)
            {
                var path = Path.Combine(directory, "instance.txt");
                if (File.Exists(path)) return File.ReadAllText(path);
                var value = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                AtomicWrite(path, value);
                return value;
            }
        }
    }
    public JsonObject? Budget(int child) => Read(child, r => Permit(r)?.DeepClone().AsObject());
    public long Revision(int child) => Read(child, r => N(r["revision"]));
    /// <summary>
    /// Clamps a negative stored balance to zero and reports today's bucket only.
    /// </summary>
    public int Balance(int child) => Read(child, r => (int)Math.Max(0, N(Today(r)["balance"])));
    public bool ParentLocked(int child) => Read(child, root => B(root["parent_locked"]));
    /// <summary>
    /// Command ids must strictly increase per child. A repeated or older id returns false without
    /// changing anything. A non-positive child or id throws.
    /// </summary>
    public bool ApplyParentControl(int child, string device, int commandId, bool locked)
    {
        if (child <= 0 || commandId <= 0) throw new InvalidOperationException("Veli komutu doğrulanamadı.");
        lock (gate)
        {
            var root = Read(child);
            if (commandId <= N(root["parent_control_id"])) return false;
            if (locked)
            {
                StopSession(child, device, root);
            }
            root["parent_control_id"] = commandId;
            root["parent_locked"] = locked;
            SaveChange(child, root);
            return true;
        }
    }
    /// <summary>
    /// Only session starts call this check. Stopping, quiz recording and syncing still work while
    /// the lock is set.
    /// </summary>
    static void RequireParentUnlock(JsonObject root)
    {
        if (B(root["parent_locked"])) throw new InvalidOperationException(ParentLockMessage);
    }

    public bool Penalty(int child) => Read(child, r => B(r["penalty"]));
    public void SetPenalty(int child, bool active) => Change(child, r => { r["penalty"] = active; return true; });
    public JsonObject Progress(int child) => Read(child, r => Today(r).DeepClone().AsObject());
    /// <summary>
    /// True while a start intent exists or any day holds a session, a release, or unacknowledged
    /// receipts. PendingRoot repeats the same test on an already loaded root.
    /// </summary>
    public bool Pending(int child) => Read(child, r => r["start"] != null ||
        (r["days"] as JsonObject ?? new()).Any(d => d.Value is JsonObject x && (x["session"] != null || B(x["releasing"]) || (x["receipts"] as JsonArray)?.Count > 0)));
    /// <summary>
    /// The server time is observed before the change, so Day(Now) inside it already uses the
    /// server-anchored clock.
    /// </summary>
    public void Activate(int child, JsonObject p, long revision)
    {
        ObserveClock(N(p["server_now_ms"]));
        Change(child, r =>
        {
            // The caller's revision must match the stored one, and nothing may be pending.
            // Otherwise a permit fetched earlier could overwrite later local spending or unsynced
            // receipts.
            if (N(r["revision"]) != revision || PendingRoot(r)) throw new InvalidOperationException("Bekleyen süre kayıtları eşitlenmeli.");
            if (S(p["budget_date"]) != Day(Now) || !B(p["budget_active"]) || S(p["instance_id"]) != Instance || N(p["child_id"]) != child)
                throw new InvalidOperationException("Günlük cihaz izni doğrulanamadı.");
            // A persistent-owner permit is also kept as authority, so Today can rebuild the budget
            // if the day bucket disappears. Any earlier release flag is cleared.
            if (B(p["persistent_owner"])) { r["authority"] = p.DeepClone(); r["owner_releasing"] = false; }
            var day = Today(r);
            day["permit"] = p.DeepClone();
            // The day's counters are replaced, not merged, with the server's figures.
            day["balance"] = N(p["balance_seconds"]);
            day["bonus"] = N(p["bonus_credited_seconds"]);
            day["earned"] = N(p["earned_seconds"]);
            day["completed"] = p["completed_subjects"]?.DeepClone() ?? new JsonArray();
            day["failed"] = p["failed_attempts"] is JsonObject ? p["failed_attempts"]!.DeepClone() : new JsonObject(); day["opted_out"] = false;
            return true;
        });
    }
    static bool PendingRoot(JsonObject r) => r["start"] != null || (r["days"] as JsonObject ?? new()).Any(d =>
        d.Value is JsonObject x && (x["session"] != null || B(x["releasing"]) || (x["receipts"] as JsonArray)?.Count > 0));
    public void Merge(int child, JsonObject response, long revision)
    {
        // The reply is ignored unless four things hold: the revision is unchanged, nothing is
        // pending, it is dated today, and it carries holiday_granted_seconds. The change is still
        // saved, so the revision moves on either way.
        Change(child, r =>
        {
            // A started session's reserve remains authoritative until its
            // signed receipt-acknowledging response is applied.
            if (revision == N(r["revision"]) && !PendingRoot(r) && S(response["balance_date"]) == Day(Now) && response.ContainsKey("holiday_granted_seconds"))
            {
                var day = Today(r);
                // A negative balance from the server is stored as zero.
                day["balance"] = Math.Max(0, N(response["balance_seconds"]));
                day["bonus"] = N(response["holiday_granted_seconds"]);
            }
            return true;
        });
    }
    public JsonObject? StartIntent(int child) => Read(child, r => r["start"]?.DeepClone().AsObject());
    /// <summary>
    /// Records a start intent before the server timer is requested, so an interrupted start stays
    /// visible through Pending. It refuses while a previous intent or session exists, or without a
    /// valid permit.
    /// </summary>
    public JsonObject BeginIntent(int child, string device) => Change(child, r =>
    {
        RequireParentUnlock(r);
        if (r["start"] != null || SessionRoot(r) != null) throw new InvalidOperationException("Önce önceki süreyi eşitleyin.");
        var intent = Context(Permit(r) ?? throw new InvalidOperationException("Günlük süre izni için internete bağlanın."));
        // The random start_request_id lets ClearIntent remove only this particular intent.
        intent["child_id"] = child; intent["device_id"] = device; intent["start_request_id"] = Guid.NewGuid().ToString("N");
        r["start"] = intent;
        return intent.DeepClone().AsObject();
    });
    public void ClearIntent(int child, string id) => Change(child, r =>
    {
        // An id that does not match leaves the current intent in place.
        if (S(r["start"]?["start_request_id"]) == id) r.Remove("start");
        return true;
    });
    /// <summary>
    /// Searches every day bucket, not just today, so a session begun before midnight is still found
    /// and stopped. At most one session is expected, and the first one found wins.
    /// </summary>
    static JsonObject? SessionRoot(JsonObject r)
    {
        var days = r["days"] as JsonObject ?? new();
        return days.Select(x => x.Value?["session"] as JsonObject).FirstOrDefault(x => x != null);
    }
    public JsonObject? Session(int child) => Read(child, r => SessionRoot(r)?.DeepClone().AsObject());
    /// <summary>
    /// Returns the smallest of three bounds: the seconds granted at start, the wall-clock deadline
    /// and elapsed monotonic ticks.
    /// </summary>
    public int Remaining(JsonObject session)
    {
        var initial = Math.Max(0, N(session["initial_seconds"]));
        // Rounds up to whole seconds. For example, 400,500 ms left gives 401 s.
        var wall = Math.Max(0, (N(session["deadline_ms"]) - Now + 999) / 1000);
        var tick = N(session["started_tick"]);
        // After a reboot the tick counter restarts below started_tick, so this bound falls back to
        // initial_seconds and the wall deadline limits the time instead.
        var monotonic = tick > 0 && Environment.TickCount64 >= tick ? Math.Max(0, initial - (Environment.TickCount64 - tick) / 1000) : initial;
        // If the start time lies more than 5 s ahead of Now, the clock has moved backwards, and
        // the session is treated as finished.
        if (N(session["observed_ms"]) > Now + 5000) return 0;
        return (int)Math.Min(int.MaxValue, Math.Min(initial, Math.Min(wall, monotonic)));
    }
    /// <summary>
    /// Stores the server's timer reply as the running session. The deadline is Now plus the
    /// server's remaining_seconds.
    /// </summary>
    public void OnlineStart(int child, JsonObject response)
    {
        Change(child, r =>
        {
            RequireParentUnlock(r);
            if (N(response["timer_id"]) <= 0) throw new InvalidOperationException("Süre kimliği eksik.");
            var day = Today(r); var active = SessionRoot(r);
            // Applying the same timer_id again is a no-op, so a retried reply cannot start a
            // second session.
            if (active != null && N(active["timer_id"]) == N(response["timer_id"])) return true;
            if (active != null) throw new InvalidOperationException("Önce çalışan süre durdurulmalı.");
            var session = response.DeepClone().AsObject();
            session["kind"] = "online"; session["session_id"] = "timer-" + N(response["timer_id"]); session["day"] = Day(Now);
            session["deadline_ms"] = Now + N(response["remaining_seconds"]) * 1000;
            session["initial_seconds"] = N(response["remaining_seconds"]); session["observed_ms"] = Now; session["started_tick"] = Environment.TickCount64;
            day["session"] = session;
            // The local balance can only drop to the server's figure here, never rise. The start
            // intent is cleared in the same save.
            day["balance"] = Math.Min(N(day["balance"]), Math.Max(0, N(response["balance_seconds"]))); r.Remove("start");
            return true;
        });
    }
    /// <summary>
    /// Starts a timer without the server. Today's balance, bounded by the time left before the
    /// permit expires, is moved into a session reserve. It returns the reserved seconds, or 0 when
    /// nothing can be reserved.
    /// </summary>
    public int OfflineStart(int child, string device) => Change(child, r =>
    {
        RequireParentUnlock(r);
        if (r["start"] != null || SessionRoot(r) != null || B(Today(r)["releasing"])) throw new InvalidOperationException("Bekleyen süre işlemi var.");
        var permit = Permit(r) ?? throw new InvalidOperationException("Bugünkü cihaz izni için internete bağlanın.");
        var day = Today(r);
        // A bedtime bonus is not contiguous daily balance; account it when the
        // preauthorized child opens the shared app after the server clock is
        // ready, even if the parent has not refreshed the budget first.
        ClaimBonusRoot(child, device, r, permit);
        // Any bonus is claimed before this line, so it is already in the balance. For example, a
        // balance of 1800 with 900 s until expiry reserves 900 and leaves 900 in the balance.
        var seconds = (int)Math.Min(N(day["balance"]), Math.Max(0, (N(permit["expires_at_ms"]) - Now) / 1000));
        // Even with a result of 0, any bonus claimed above is still saved.
        if (seconds <= 0) return 0;
        var session = Context(permit);
        session["kind"] = "offline"; session["session_id"] = "win-" + Guid.NewGuid().ToString("N"); session["day"] = Day(Now);
        session["initial_seconds"] = seconds; session["observed_ms"] = Now; session["started_tick"] = Environment.TickCount64; session["deadline_ms"] = Now + seconds * 1000L;
        day["balance"] = N(day["balance"]) - seconds; day["session"] = session; return seconds;
    });
    public int Stop(int child, string device, string? expectedSession = null) => Change(child, root => StopSession(child, device, root, expectedSession));

    /// <summary>
    /// Ends the running session if expectedSession is null or matches it. It queues a receipt where
    /// one applies, refunds unused time and returns today's balance.
    /// </summary>
    int StopSession(int child, string device, JsonObject r, string? expectedSession = null)
    {
        var session = SessionRoot(r);
        // With no session, or one with another id, nothing changes and today's balance is returned
        // as is.
        if (session == null || (expectedSession != null && S(session["session_id"]) != expectedSession)) return (int)N(Today(r)["balance"]);
        // Receipts and refunds go to the bucket of the day the session started, not necessarily
        // today.
        var day = Obj(Obj(r, "days"), S(session["day"]));
        var remaining = Remaining(session);
        // For example, 900 initial seconds with 300 remaining gives 600 used seconds.
        var used = Math.Max(0, N(session["initial_seconds"]) - remaining);
        JsonObject? receipt = null;
        if (S(session["kind"]) == "offline" && used > 0)
        {
            // An offline session only produces a "used" receipt when time was actually consumed.
            // Its end time is the start plus the seconds used.
            receipt = Context(session); receipt["event_type"] = "used"; receipt["event_uuid"] = S(session["session_id"]); receipt["event_date"] = S(session["day"]);
            receipt["used_seconds"] = used; receipt["started_at"] = Iso(N(session["observed_ms"])); receipt["ended_at"] = Iso(N(session["observed_ms"]) + used * 1000);
        }
        else if (S(session["kind"]) == "online")
            receipt = new JsonObject
            {
                ["event_type"] = "pause", ["event_uuid"] = S(session["session_id"]), ["timer_id"] = N(session["timer_id"]),
                ["lease_token"] = S(session["lease_token"]), ["timer_end_ms"] = N(session["timer_end_ms"]),
                ["paused_at_ms"] = Math.Max(N(session["timer_start_ms"]), N(session["server_now_ms"]) + Math.Max(0, Now - N(session["observed_ms"]))),
                ["client_remaining_seconds"] = remaining
            };
        // A stopped holiday session blocks HolidayAuto until its old deadline, so it is not
        // restarted automatically at once. Holiday and emergency sessions queue no receipt.
        if (S(session["kind"]) == "holiday") r["holiday_paused_until"] = N(session["deadline_ms"]);
        if (receipt != null)
        {
            receipt["child_id"] = child; receipt["device_id"] = device;
            Arr(day, "receipts").Add(receipt);
        }
        // Unused seconds are only refunded to a session that started today. Holiday and emergency
        // time never came from the balance, so none is refunded. Time from a session that crossed
        // midnight is not returned.
        if (S(session["day"]) == Day(Now) && S(session["kind"]) != "holiday" && !B(session["emergency"]))
            day["balance"] = N(day["balance"]) + remaining;
        day.Remove("session"); return (int)N(Today(r)["balance"]);
    }
    /// <summary>
    /// Copies the receipts of every day bucket into one array for sync, in day order.
    /// </summary>
    public JsonArray Receipts(int child) => Read(child, r => new JsonArray((r["days"] as JsonObject ?? new()).SelectMany(x => x.Value?["receipts"] as JsonArray ?? new()).Select(e => e.DeepClone()).ToArray()));
    public void Ack(int child, IEnumerable<string> ids) => Change(child, r =>
    {
        var set = ids.ToHashSet();
        foreach (var day in (r["days"] as JsonObject ?? new()).Select(x => x.Value.AsObject()))
        {
            var receipts = Arr(day, "receipts");
            // Walks backwards so each RemoveAt leaves the indices still to visit unchanged.
            for (var i = receipts.Count - 1; i >= 0; i--) if (set.Contains(S(receipts[i]?["event_uuid"]))) receipts.RemoveAt(i);
        }
        return true;
    });
    /// <summary>
    /// Queues the quiz payload as a receipt under its client_quiz_id. It refuses when the current
    /// permit's budget_id differs from the one the quiz was started under.
    /// </summary>
    public void PrepareQuiz(int child, JsonObject payload) => Change(child, r =>
    {
        var p = Permit(r) ?? throw new InvalidOperationException("Günlük cihaz izni gerekli.");
        if (N(p["budget_id"]) != N(payload["budget_id"])) throw new InvalidOperationException("Süre izni değişti.");
        var q = payload.DeepClone().AsObject(); q["event_type"] = "quiz"; q["event_uuid"] = S(payload["client_quiz_id"]);
        Arr(Today(r), "receipts").Add(q);
        return true;
    });
    /// <summary>
    /// Scores a quiz into the bucket of the quiz's own date. With no server reply it stores a local
    /// estimate marked queued; with a reply it applies the server's figures. Repeating a
    /// client_quiz_id returns the first stored result unchanged.
    /// </summary>
    public JsonObject Quiz(int child, JsonObject payload, JsonObject? server = null)
    {
        return Change(child, r =>
        {
            string day = S(payload["client_quiz_date"]); var bucket = Obj(Obj(r, "days"), day);
            if (bucket["permit"] is not JsonObject p) throw new InvalidOperationException("Günlük cihaz izni yok.");
            // Only local scoring needs a permit valid right now. A late server reply may still
            // settle an earlier day's bucket.
            if (server == null && Permit(r) == null) throw new InvalidOperationException("Günlük cihaz izninin süresi doldu.");
            string id = S(payload["client_quiz_id"]);
            var results = Obj(bucket, "results");
            if (results[id] is JsonObject existing) return existing.DeepClone().AsObject();
            var rules = p["reward_rules"]!.AsObject();
            string subject = LocalStateService.SubjectKey(S(payload["subject"]));
            var policy = rules["subjects"]![subject]!;
            int total = (int)N(payload["total_count"]), correct = (int)Math.Clamp(N(payload["correct_count"]), 0, total);
            // requiredCorrect rounds the pass percentage up. For example, 10 questions at 70
            // percent need 7 correct.
            int questionCount = (int)N(policy["question_count"]), requiredCorrect = (int)Math.Ceiling(total * N(rules["pass_percent"]) / 100.0), failCap = (int)N(rules["max_failed_attempts"]);
            var completed = Arr(bucket, "completed"); var failuresBySubject = Obj(bucket, "failed"); bool alreadyCompleted = completed.Any(x => S(x) == subject);
            int failed = (int)N(failuresBySubject[subject]);
            int earned = 0;
            if (server != null)
            {
                // Offline arithmetic is only a pending estimate; the latest signed
                // response is the authoritative ordinary/bonus split.
                earned = (int)Math.Max(0, N(server["quiz_credited_seconds"] ?? server["earned_seconds"]));
                failed = Math.Max(failed, (int)N(server["failed_attempts"]));
            }
            else if (!alreadyCompleted && failed < failCap)
            {
                // A pass earns minutes in proportion to the correct answers, or the full minutes
                // plus perfect_bonus_minutes for a full score. This is clamped between 1 and
                // max_single_reward_minutes and then capped by the daily allowance left. For
                // example, 8/10 on 20 minutes gives 16 min, 960 s, which becomes 600 s if only 600
                // s of the daily cap remain.
                if (total >= questionCount && total > 0 && correct >= requiredCorrect && N(policy["minutes"]) > 0)
                    earned = (int)Math.Min(Math.Clamp(correct == total ? N(policy["minutes"]) + N(rules["perfect_bonus_minutes"]) : N(policy["minutes"]) * correct / total, 1, N(rules["max_single_reward_minutes"])) * 60,
                        Math.Max(0, N(rules["max_daily_reward_minutes"]) * 60 - N(bucket["earned"])));
                // An attempt that earns nothing, including one blocked by the daily cap, counts as
                // a failure for this subject.
                if (earned <= 0) failed++;
            }
            // A subject already completed today never earns again, whatever the server says.
            if (alreadyCompleted) earned = 0;
            if (earned > 0 || (B(server?["daily_completed"]) || B(server?["already_earned_today"]))) { if (!alreadyCompleted) completed.Add(subject); }
            // The earned counter never falls below the server's daily_reward_seconds, so later
            // local caps use the larger figure.
            bucket["balance"] = N(bucket["balance"]) + earned; bucket["earned"] = Math.Max(N(bucket["earned"]) + earned, N(server?["daily_reward_seconds"]));
            failuresBySubject[subject] = failed;
            JsonObject result = new() { ["status"] = server == null ? "queued" : "success", ["earned_seconds"] = earned, ["balance_seconds"] = N(bucket["balance"]), ["daily_completed"] = completed.Any(x => S(x) == subject), ["daily_locked"] = failed >= failCap, ["attempts_left"] = Math.Max(0, failCap - failed), ["min_correct"] = requiredCorrect, ["already_earned_today"] = alreadyCompleted, ["message"] = server?["message"]?.DeepClone() ?? (earned > 0 ? "Kazandığın süre cihazda kaydedildi." : "Bu turda süre kazanılamadı.") };
            results[id] = result; return result.DeepClone().AsObject();
        });
    }
    /// <summary>
    /// Credits only the part of the largest active bonus window not yet credited, and records it in
    /// a receipt. For example, active windows of 30 and 45 minutes with 1800 s already credited add
    /// 900 s.
    /// </summary>
    void ClaimBonusRoot(int child, string device, JsonObject r, JsonObject p)
    {
        var day = Today(r); long target = 0;
        foreach (var w in p["bonus_windows"] as JsonArray ?? new()) if (N(w?["start_ms"]) <= Now && Now < N(w?["end_ms"])) target = Math.Max(target, N(w?["minutes"]) * 60);
        long delta = Math.Max(0, target - N(day["bonus"])); if (delta == 0) return;
        day["bonus"] = target; day["balance"] = N(day["balance"]) + delta;
        // The receipt id is built from the budget, the day and the target. A second claim for the
        // same target cannot produce a distinct receipt.
        var receipt = Context(p); receipt["event_type"] = "holiday_bonus"; receipt["event_uuid"] = $"bonus-{N(p["budget_id"])}-{Day(Now)}-{target}";
        receipt["child_id"] = child; receipt["device_id"] = device; receipt["event_date"] = Day(Now); receipt["claimed_at"] = Iso(Now);
        Arr(day, "receipts").Add(receipt);
    }
    /// <summary>
    /// Updates the running online session from a server status reply. It changes nothing when no
    /// online session with that timer_id is running.
    /// </summary>
    public void ReconcileOnline(int child, JsonObject response) => Change(child, r =>
    {
        var s = SessionRoot(r);
        if (s == null || S(s["kind"]) != "online" || N(s["timer_id"]) != N(response["timer_id"])) return false;
        var remote = Now + N(response["remaining_seconds"]) * 1000;
        // A changed, non-null end_time can move the deadline later, so initial_seconds is raised
        // by the same amount. Otherwise the monotonic bound in Remaining would cut the extension
        // short.
        if (S(response["end_time"]) != S(s["end_time"]) && response["end_time"] != null)
        {
            // End-time changes are mutable server facts; adopt them.
            var extension = Math.Max(0, remote - N(s["deadline_ms"]));
            // For example, a deadline 300 s away and a server remaining of 900 s raise
            // initial_seconds by 600.
            s["initial_seconds"] = N(s["initial_seconds"]) + extension / 1000;
            s["deadline_ms"] = remote; s["end_time"] = S(response["end_time"]);
        }
        else s["deadline_ms"] = Math.Min(N(s["deadline_ms"]), remote);
        // With an unchanged end_time the deadline can only move earlier.
        return true;
    });
    /// <summary>
    /// Starts a session that needs no permit and no balance, and skips the parent lock check.
    /// Stopping it refunds nothing and queues no receipt.
    /// </summary>
    public void BeginEmergency(int child, int seconds) => Change(child, r =>
    {
        if (SessionRoot(r) != null || seconds <= 0) throw new InvalidOperationException("Önce çalışan süre durdurulmalı.");
        Today(r)["session"] = new JsonObject
        {
            ["kind"] = "emergency", ["observed_ms"] = Now, ["started_tick"] = Environment.TickCount64, ["emergency"] = true,
            ["session_id"] = "emergency-" + Guid.NewGuid().ToString("N"), ["day"] = Day(Now), ["deadline_ms"] = Now + seconds * 1000L, ["initial_seconds"] = seconds
        };
        return true;
    });
    /// <summary>
    /// HolidaySeconds re-reads the saved file. The lock can be taken again here because the same
    /// thread already holds it.
    /// </summary>
    public bool HolidayAuto(int child) => Read(child, r => !B(r["parent_locked"]) && HolidaySeconds(child) > 0 && Now >= N(r["holiday_paused_until"]));
    public void SavePolicy(int child, JsonObject policy)
    {
        ObserveClock(N(policy["server_now_ms"]));
        Change(child, r =>
        {
            r["policy"] = policy.DeepClone();
            var session = SessionRoot(r);
            if (session != null && S(session["kind"]) == "holiday")
            {
                // A running holiday session is cut to the end of the latest window active now. If
                // no window is active, the end is Now, so the session ends at once.
                var end = (policy["mode_windows"] as JsonArray ?? new()).Where(w => N(w?["start_ms"]) <= Now && Now < N(w?["end_ms"])).Select(w => N(w?["end_ms"])).DefaultIfEmpty(Now).Max();
                session["deadline_ms"] = Math.Min(N(session["deadline_ms"]), end);
            }
            return true;
        });
    }
    public int HolidaySeconds(int child) => Read(child, r =>
    {
        // Returns 0 when the clock has moved back more than 5 s. Otherwise it returns the seconds
        // to the end of the first active window.
        if (Now < N(r["last_now"]) - 5000) return 0;
        foreach (var w in r["policy"]?["mode_windows"] as JsonArray ?? new())
            if (N(w?["start_ms"]) <= Now && Now < N(w?["end_ms"])) return (int)Math.Min(int.MaxValue, (N(w?["end_ms"]) - Now) / 1000);
        return 0;
    });
    public void BeginHoliday(int child)
    {
        Change(child, r =>
        {
            RequireParentUnlock(r);
            // Reads the policy from the saved file, not from r. Within this change the two are the
            // same.
            int seconds = HolidaySeconds(child);
            if (seconds <= 0 || SessionRoot(r) != null) throw new InvalidOperationException("Tatil modu açık değil.");
            Today(r)["session"] = new JsonObject { ["kind"] = "holiday", ["observed_ms"] = Now, ["started_tick"] = Environment.TickCount64, ["session_id"] = "holiday-" + Guid.NewGuid().ToString("N"), ["day"] = Day(Now), ["deadline_ms"] = Now + seconds * 1000L, ["initial_seconds"] = seconds }; return true;
        });
    }
    /// <summary>
    /// Starts handing back today's permit. It refuses while anything is pending, and returns a copy
    /// of the permit for the caller to report.
    /// </summary>
    public JsonObject BeginRelease(int child) => Change(child, r =>
    {
        if (PendingRoot(r)) throw new InvalidOperationException("Önce süreyi durdurup kayıtları eşitleyin.");
        var day = Today(r); var p = day["permit"]?.DeepClone().AsObject() ?? throw new InvalidOperationException("Bu cihazda süre izni yok.");
        // owner_releasing stops Today from rebuilding the budget from authority, and the releasing
        // flag makes Permit return null.
        day["releasing"] = true; r["owner_releasing"] = true; return p;
    });
    /// <summary>
    /// Returns the permit of the first day marked releasing, so an unfinished release can be
    /// completed after a restart.
    /// </summary>
    public JsonObject? Releasing(int child) => Read(child, r => (r["days"] as JsonObject ?? new())
        .Select(x => x.Value.AsObject()).Where(d => B(d["releasing"])).Select(d => d["permit"]!.DeepClone().AsObject()).FirstOrDefault());
    /// <summary>
    /// Finishes a release only when the stored permit for that budget_date has the same budget_id.
    /// Otherwise it saves without other changes.
    /// </summary>
    public void Released(int child, JsonObject p) => Change(child, r =>
    {
        var day = Obj(Obj(r, "days"), S(p["budget_date"]));
        if (N(day["permit"]?["budget_id"]) == N(p["budget_id"]))
        {
            day["permit"]!["budget_active"] = false; day["balance"] = 0; day["releasing"] = false;
            day["opted_out"] = true;
            // The authority is removed only when it belongs to the released budget, so Today can
            // no longer rebuild it.
            if (N(r["authority"]?["budget_id"]) == N(p["budget_id"])) r.Remove("authority");
            r["owner_releasing"] = false;
        }
        return true;
    });
    public bool OptedOut(int child) => Read(child, r => B(Today(r)["opted_out"]));
    /// <summary>
    /// Child ids come from file names. The [6..] slice drops the "child-" prefix.
    /// </summary>
    public IEnumerable<int> Children() { lock (gate) return Directory.Exists(directory) ? Directory.GetFiles(directory, "child-*.json").Select(p => int.Parse(Path.GetFileNameWithoutExtension(p)[6..])).ToArray() : Array.Empty<int>(); }
    string PoolPath(int child, string subject) => Path.Combine(directory, $"pool-{child}-{LocalStateService.SubjectKey(subject)}.json");
    public bool HasAnyPool(int child)
    {
        // Only the subjects in ApiClient.Subjects are checked. Each is mapped to its file name
        // through SubjectKey.
        lock (gate) return ApiClient.Subjects.Any(subject =>
            File.Exists(PoolPath(child, subject)));
    }
    public void SavePool(int child, string subject, List<Models.QuestionItem> questions, string? day = null, JsonObject? calendar = null)
    {
        // The previous calendar is kept only when the saved pool has the same date. Otherwise the
        // calendar argument, or null, is written.
        lock (gate) { var old = ReadPool(child, subject); var usedDay = day ?? Day(Now); var usedCalendar = calendar ?? (S(old?["date"]) == usedDay ? old?["calendar"] as JsonObject : null);
            AtomicWrite(PoolPath(child, subject), new JsonObject { ["date"] = usedDay, ["calendar"] = usedCalendar?.DeepClone(), ["questions"] = JsonSerializer.SerializeToNode(questions) }.ToJsonString()); }
    }
    JsonObject? ReadPool(int child, string subject)
    {
        // A missing, unreadable or malformed pool reads as null, and SelectQuestions then returns
        // no questions.
        try { var path = PoolPath(child, subject); return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() : null; }
        catch (JsonException) { return null; } catch (IOException) { return null; }
    }

    /// <summary>
    /// Counts teaching weeks from the school start up to today, then returns the last completed one
    /// and up to two before it. A week counts as teaching when at least 3 of its weekdays fall
    /// inside the term and outside every break, checked at local midday.
    /// </summary>
    HashSet<int> ReviewWeeks(JsonObject calendar)
    {
        // Steps back to Monday. A Sunday has DayOfWeek 0, so it goes back (0+6)%7 = 6 days.
        static DateOnly Monday(DateOnly date) => date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
        var start = DateOnly.Parse(S(calendar["school_start"])); var end = DateOnly.Parse(S(calendar["school_end"]));
        bool Teaching(DateOnly monday)
        {
            int teachingDays = 0;
            for (int offset = 0; offset < 5; offset++)
            {
                var day = monday.AddDays(offset);
                if (day < start || day > end) continue;
                var midday = DateTimeOffset.Parse(day.ToString("yyyy-MM-dd") + "T12:00:00+03:00").ToUnixTimeMilliseconds();
                if (!(calendar["breaks"] as JsonArray ?? new()).Any(t => N(t?["start_ms"]) <= midday && midday < N(t?["end_ms"])))
                    teachingDays++;
            }
            return teachingDays >= 3;
        }
        DateOnly currentDate = DateOnly.Parse(Day(Now));
        var clampedDate = currentDate < start ? start : currentDate > end ? end : currentDate;
        int teachingWeeks = 0;
        for (var week = Monday(start); week <= Monday(clampedDate); week = week.AddDays(7))
            if (Teaching(week)) teachingWeeks++;
        bool currentCounted = currentDate >= start && currentDate <= end && Teaching(Monday(clampedDate));
        // A teaching week still in progress is not counted as completed, and the result is at
        // least week 1.
        int latest = Math.Max(1, Math.Max(1, teachingWeeks) - (currentCounted ? 1 : 0));
        // For example, latest 9 gives {7, 8, 9}, and latest 2 gives {1, 2}.
        return Enumerable.Range(Math.Max(1, latest - 2), latest - Math.Max(1, latest - 2) + 1).ToHashSet();
    }
    static bool ImageReady(string value) => string.IsNullOrWhiteSpace(value) || File.Exists(value);
    /// <summary>
    /// An image path counts as ready when it is empty or names an existing file. Questions with
    /// missing images are skipped.
    /// </summary>
    internal static bool Usable(Models.QuestionItem q) => q.Id > 0 && q.Options.Count >= 2 && !string.IsNullOrWhiteSpace(q.CorrectAnswer) &&
        ImageReady(q.ImageUrl) && q.OptionImages.All(ImageReady);
    /// <summary>
    /// Runs through Change because the selection raises per-question "seen" counters. It returns an
    /// empty list without a valid permit or a usable pool.
    /// </summary>
    public List<Models.QuestionItem> SelectQuestions(int child, string subject, int count) => Change(child, r =>
    {
        var pool = ReadPool(child, subject);
        if (Permit(r) == null || pool == null) return new List<Models.QuestionItem>();
        HashSet<int>? weeks = null;
        if (pool["calendar"] is JsonObject calendar)
        {
            // A calendar with dates that cannot be parsed gives no questions rather than an error.
            // A pool without a calendar is only used on the day it was saved.
            try { weeks = ReviewWeeks(calendar); } catch (FormatException) { return new(); }
        }
        else if (S(pool["date"]) != Day(Now)) return new();
        var sourceNode = pool["questions"];
        var source = sourceNode == null ? null : JsonSerializer.Deserialize<List<Models.QuestionItem>>(sourceNode);
        source ??= new List<Models.QuestionItem>();
        // Questions with the same Id are reduced to their first occurrence.
        var eligible = source.Where(q => (weeks == null || weeks.Contains(q.WeekNumber)) && Usable(q)).GroupBy(q => q.Id).Select(g => g.First()).ToList();
        // When the review weeks hold no usable question, the three most recent earlier weeks that
        // have questions are used instead.
        if (eligible.Count == 0 && weeks is { Count: > 0 })
        {
            int earliest = weeks.Min();
            var older = source.Where(q => q.WeekNumber > 0 && q.WeekNumber < earliest).Select(q => q.WeekNumber).Distinct()
                .OrderByDescending(w => w).Take(3).ToHashSet();
            eligible = source.Where(q => older.Contains(q.WeekNumber) && Usable(q)).GroupBy(q => q.Id).Select(g => g.First()).ToList();
        }
        if (eligible.Count == 0) return new();
        var seen = Obj(r, "seen"); var selected = new List<Models.QuestionItem>();
        // The least-seen questions come first, with ties broken at random. When count exceeds the
        // number eligible, the list is walked again and questions repeat.
        while (selected.Count < count)
            foreach (var q in eligible.OrderBy(q => N(seen[q.Id.ToString()])).ThenBy(_ => Guid.NewGuid()).ToList())
            {
                if (selected.Count == count) break;
                // A serialisation round trip gives a separate copy, so shuffling options leaves
                // the pool's question unchanged.
                var copy = JsonSerializer.Deserialize<Models.QuestionItem>(JsonSerializer.Serialize(q))!;
                // One permutation reorders both options and option images, keeping each image with
                // its option. A missing image becomes an empty string.
                var order = Enumerable.Range(0, q.Options.Count).OrderBy(_ => Guid.NewGuid()).ToArray();
                copy.Options = order.Select(i => q.Options[i]).ToList();
                copy.OptionImages = order.Select(i => i < q.OptionImages.Count ? q.OptionImages[i] : "").ToList();
                selected.Add(copy); seen[q.Id.ToString()] = N(seen[q.Id.ToString()]) + 1;
            }
        return selected;
    });
    public int[] Seen(int child) => Read(child, r => (r["seen"] as JsonObject ?? new()).Select(x => int.Parse(x.Key)).ToArray());
    /// <summary>
    /// The process-wide instance stores its files under the user's local application data folder.
    /// </summary>
    public static FamilyLedger Shared { get; } = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvizaDesktop", "family-v1"));
}
