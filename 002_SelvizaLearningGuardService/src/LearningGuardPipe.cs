/*
 * Implements the service side of the parent PIN protocol. A named-pipe server reads one JSON
 * request per connection and passes PIN actions to SecurePinStore, which checks the PIN against a
 * salted PBKDF2-SHA256 hash kept in a JSON file. Failed attempts are stored as UTC timestamps in a
 * second file, and five of them within fifteen minutes block verification. A verified exit or
 * uninstall request writes a parent-session file stamped with the current boot time, which stays
 * valid only until the next reboot, and a resume request deletes that file.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace Selviza.LearningGuardService;

/// <summary>
/// With System.Text.Json's default case-sensitive matching, the JSON properties must be named
/// exactly Action and Pin; absent ones keep their empty-string defaults.
/// </summary>
internal sealed class GuardRequest
{
    public string Action { get; set; } = string.Empty;
    public string Pin { get; set; } = string.Empty;
}

/// <summary>
/// Sent back as one JSON line. Code is the machine-readable result, such as verified, rate_limited
/// or invalid_pin. Configured is left false on invalid_request and unknown_action whatever the
/// store holds.
/// </summary>
internal sealed class GuardResponse
{
    public bool Success { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool Configured { get; set; }
}

/// <summary>
/// Load accepts this record only when Iterations is at least 100,000 and both the salt and the hash
/// are present.
/// </summary>
internal sealed class GuardPinConfiguration
{
    public int Version { get; set; } = 1;
    public int Iterations { get; set; } = 600_000;
    public string SaltBase64 { get; set; } = string.Empty;
    public string HashBase64 { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>
/// All state files sit in one folder under the machine-wide application data directory. Writers
/// create that folder before writing.
/// </summary>
internal static class GuardPaths
{
    public static readonly string SecureDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelvizaSecure");
    public static readonly string PinConfigurationPath = Path.Combine(SecureDataDirectory, "guard-pin.json");
    public static readonly string ParentSessionPath = Path.Combine(SecureDataDirectory, "parent-session.json");
    public static readonly string FailedAttemptsPath = Path.Combine(SecureDataDirectory, "guard-failed-attempts.json");
}

/// <summary>
/// All state lives in files, not in memory. AttemptSync serializes the read-modify-write of the
/// attempt file, but only among threads of this process.
/// </summary>
internal static class SecurePinStore
{
    /// <summary>
    /// Example: failures at 10:00 through 10:04 make a check at 10:10 return rate_limited. At
    /// 10:15:01 the 10:00 entry falls before the cutoff and is pruned, so the count drops to 4 and
    /// checking resumes.
    /// </summary>
    private const int MaximumAttempts = 5;
    private static readonly TimeSpan AttemptWindow = TimeSpan.FromMinutes(15);
    private static readonly object AttemptSync = new();

    /// <summary>
    /// Validates the PIN, draws a random 16-byte salt and derives a 32-byte hash with 600,000
    /// iterations. It then stores the record and clears past failures; any exception becomes false
    /// with a generic error message.
    /// </summary>
    public static bool Configure(string pin, out string error)
    {
        error = string.Empty;
        if (!IsValidPin(pin))
        {
            error = "PIN 4-6 rakam olmalıdır.";
            return false;
        }

        try
        {
            Directory.CreateDirectory(GuardPaths.SecureDataDirectory);
            var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
            var iterations = 600_000;
            var hash = Derive(pin, salt, iterations);
            var configuration = new GuardPinConfiguration
            {
                Iterations = iterations,
                SaltBase64 = Convert.ToBase64String(salt),
                HashBase64 = Convert.ToBase64String(hash),
                UpdatedAtUtc = DateTime.UtcNow
            };
            // Writes to a fixed .tmp name first and then moves it over the real path with
            // overwrite, so the real file is only replaced by a fully written one.
            var temporaryPath = GuardPaths.PinConfigurationPath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(configuration, new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false));
            File.Move(temporaryPath, GuardPaths.PinConfigurationPath, true);
            // Failures recorded against the previous PIN would otherwise still count against the
            // new one.
            ResetAttempts();
            return true;
        }
        catch
        {
            error = "Güvenli PIN kaydı oluşturulamadı.";
            return false;
        }
    }

    /// <summary>
    /// Reads the PIN from a file and delegates to Configure. The finally block deletes the file
    /// whatever the outcome, so the plain-text PIN does not stay on disk, and errors from that
    /// delete are ignored.
    /// </summary>
    public static bool ConfigureFromFile(string path, out string error)
    {
        error = string.Empty;
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                error = "Güvenli PIN aktarım dosyası bulunamadı.";
                return false;
            }

            // Trim drops a trailing newline, so a file holding "1234\r\n" yields "1234" and passes
            // validation.
            var pin = File.ReadAllText(path, System.Text.Encoding.UTF8).Trim();
            return Configure(pin, out error);
        }
        catch
        {
            error = "Güvenli PIN aktarımı tamamlanamadı.";
            return false;
        }
        finally
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A missing, unparsable or too-weak record all count as not configured.
    /// </summary>
    public static bool IsConfigured() => Load() is not null;

    /// <summary>
    /// Order matters: store check, then PIN format, then rate limit, then hash comparison. Only a
    /// well-formed PIN reaches the expensive PBKDF2 step.
    /// </summary>
    public static GuardResponse Verify(string pin)
    {
        var configuration = Load();
        if (configuration is null)
        {
            return new GuardResponse { Success = false, Code = "pin_not_configured", Message = "PC veli PIN'i kurulumda yapılandırılmamış.", Configured = false };
        }

        if (!IsValidPin(pin))
        {
            // A badly formatted PIN is recorded as a failure and returns before the rate-limit
            // check.
            RegisterFailure();
            return InvalidPin(configured: true);
        }

        lock (AttemptSync)
        {
            var attempts = LoadAttempts();
            PruneAttempts(attempts);
            // Saving right after pruning persists the removal of expired entries even when no new
            // failure follows.
            SaveAttempts(attempts);
            if (attempts.Count >= MaximumAttempts)
            {
                return new GuardResponse { Success = false, Code = "rate_limited", Message = "Çok fazla hatalı deneme. 15 dakika sonra yeniden deneyin.", Configured = true };
            }
        }

        try
        {
            var salt = Convert.FromBase64String(configuration.SaltBase64);
            var expected = Convert.FromBase64String(configuration.HashBase64);
            // Re-derives with the stored salt and iteration count, so records made with a
            // different count still verify.
            var actual = Derive(pin, salt, Math.Max(100_000, configuration.Iterations));
            // FixedTimeEquals takes the same time wherever the bytes differ; the length check
            // comes first because it compares only equal-length spans.
            var matches = expected.Length == actual.Length && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expected, actual);
            // Clears the derived bytes from memory once the comparison is done.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(actual);
            if (!matches)
            {
                RegisterFailure();
                return InvalidPin(configured: true);
            }

            // A correct PIN wipes every recorded failure, not just the latest one.
            ResetAttempts();
            return new GuardResponse { Success = true, Code = "verified", Message = "PIN doğrulandı.", Configured = true };
        }
        catch
        {
            // Reached when, for example, the stored salt or hash is not valid Base64; no failure
            // is recorded in that case.
            return new GuardResponse { Success = false, Code = "pin_store_error", Message = "Güvenli PIN kaydı okunamadı.", Configured = true };
        }
    }

    /// <summary>
    /// Returns null for a missing file, unparsable JSON or a record that fails the minimum checks;
    /// it never throws.
    /// </summary>
    private static GuardPinConfiguration? Load()
    {
        try
        {
            if (!File.Exists(GuardPaths.PinConfigurationPath)) return null;
            var configuration = JsonSerializer.Deserialize<GuardPinConfiguration>(File.ReadAllText(GuardPaths.PinConfigurationPath, System.Text.Encoding.UTF8));
            return configuration is { Iterations: >= 100_000 } && !string.IsNullOrWhiteSpace(configuration.SaltBase64) && !string.IsNullOrWhiteSpace(configuration.HashBase64)
                ? configuration
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// PBKDF2 with HMAC-SHA256 and a 32-byte output; the API encodes the PIN string as UTF-8 before
    /// hashing.
    /// </summary>
    private static byte[] Derive(string pin, byte[] salt, int iterations)
        => System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// char.IsDigit accepts any Unicode decimal digit, not only 0-9, so for example Arabic-Indic
    /// digits also pass.
    /// </summary>
    private static bool IsValidPin(string pin) => pin.Length is >= 4 and <= 6 && pin.All(char.IsDigit);

    private static GuardResponse InvalidPin(bool configured)
        => new() { Success = false, Code = "invalid_pin", Message = "PIN hatalı.", Configured = configured };

    /// <summary>
    /// Loads, prunes, appends the current UTC time and saves while holding the lock, so concurrent
    /// failures in this process are not lost.
    /// </summary>
    private static void RegisterFailure()
    {
        lock (AttemptSync)
        {
            var attempts = LoadAttempts();
            PruneAttempts(attempts);
            attempts.Add(DateTime.UtcNow);
            SaveAttempts(attempts);
        }
    }

    /// <summary>
    /// Deleting the file resets the count to zero; if the delete fails, the old entries stay in
    /// place.
    /// </summary>
    private static void ResetAttempts()
    {
        lock (AttemptSync)
        {
            try
            {
                if (File.Exists(GuardPaths.FailedAttemptsPath)) File.Delete(GuardPaths.FailedAttemptsPath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A missing or unreadable file yields an empty list, which counts as no failures.
    /// </summary>
    private static List<DateTime> LoadAttempts()
    {
        try
        {
            if (!File.Exists(GuardPaths.FailedAttemptsPath)) return [];
            return JsonSerializer.Deserialize<List<DateTime>>(File.ReadAllText(GuardPaths.FailedAttemptsPath, System.Text.Encoding.UTF8)) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Uses the same temp-then-replace write as Configure. Errors are swallowed, so a failed write
    /// leaves the previous list in place.
    /// </summary>
    private static void SaveAttempts(List<DateTime> attempts)
    {
        try
        {
            Directory.CreateDirectory(GuardPaths.SecureDataDirectory);
            var temporaryPath = GuardPaths.FailedAttemptsPath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(attempts), new System.Text.UTF8Encoding(false));
            File.Move(temporaryPath, GuardPaths.FailedAttemptsPath, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Example: at 10:20 the cutoff is 10:05, so entries before 10:05 and entries later than 10:21
    /// are both removed.
    /// </summary>
    private static void PruneAttempts(List<DateTime> attempts)
    {
        var cutoff = DateTime.UtcNow - AttemptWindow;
        attempts.RemoveAll(value => value < cutoff || value > DateTime.UtcNow.AddMinutes(1));
    }
}

/// <summary>
/// The parent-session file is the only shared state here. The guard loop pauses while it holds the
/// current boot's marker.
/// </summary>
internal static class GuardSecurityState
{
    /// <summary>
    /// Unlike the other members, I/O errors here propagate to the caller.
    /// </summary>
    public static void AuthorizeParentSession()
    {
        Directory.CreateDirectory(GuardPaths.SecureDataDirectory);
        File.WriteAllText(GuardPaths.ParentSessionPath, CurrentBootMarker(), new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Once the file is gone, the guard loop's next pass relaunches the desktop app.
    /// </summary>
    public static void ResumeChildMode()
    {
        try
        {
            if (File.Exists(GuardPaths.ParentSessionPath)) File.Delete(GuardPaths.ParentSessionPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true only when the stored marker equals this boot's marker. A marker from an earlier
    /// boot is deleted, and any error counts as not authorized.
    /// </summary>
    public static bool IsParentSessionAuthorizedForCurrentBoot()
    {
        try
        {
            if (!File.Exists(GuardPaths.ParentSessionPath)) return false;
            var marker = File.ReadAllText(GuardPaths.ParentSessionPath, System.Text.Encoding.UTF8).Trim();
            if (string.Equals(marker, CurrentBootMarker(), StringComparison.Ordinal))
            {
                return true;
            }

            File.Delete(GuardPaths.ParentSessionPath);
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Boot time is the current UTC time minus the uptime in milliseconds, cut to the minute.
    /// Example: 12:30:20 minus 2 h 0 m 5 s gives 10:30:15, so the marker ends in 1030.
    /// </summary>
    private static string CurrentBootMarker()
    {
        var bootTime = DateTime.UtcNow.AddMilliseconds(-Environment.TickCount64);
        return bootTime.ToString("yyyyMMddHHmm");
    }
}

/// <summary>
/// Accept loop for the guard pipe. Each connection carries one request and one response before its
/// instance is disposed.
/// </summary>
internal static class GuardPipeServer
{
    public static async Task RunAsync(CancellationToken token)
    {
        // Serves one connection at a time and builds a fresh pipe instance for each. The next
        // instance is made before the served one closes: on Unix the pipe is one socket, which
        // would otherwise close under a client that connects in between.
        NamedPipeServerStream? next = null;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // await using disposes the served instance at the end of every iteration,
                // including after errors, which closes the client's end.
                await using var pipe = next ?? CreatePipe();
                // Cleared at once so a later iteration never reuses the instance this iteration
                // now owns and disposes.
                next = null;
                await pipe.WaitForConnectionAsync(token);
                next = CreatePipe();
                await HandleConnectionAsync(pipe, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation of this token ends the loop; any other cancellation falls
                // through to the general catch.
                break;
            }
            catch
            {
                // Other failures wait 500 ms so a persistent error does not spin. A cancelled
                // delay ends the loop.
                try { await Task.Delay(500, token); } catch { break; }
            }
        }
        // Disposes a prepared instance that was never served.
        next?.Dispose();
    }

    private static NamedPipeServerStream CreatePipe()
    {
        // The ACL types exist only on Windows; elsewhere the same pipe is created without one.
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(GuardProtocol.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096);
        }

        var security = new PipeSecurity();
        var authenticatedUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
        var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        // Signed-in users may read and write; LocalSystem and Administrators get full control.
        security.AddAccessRule(new PipeAccessRule(authenticatedUsers, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(localSystem, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(administrators, PipeAccessRights.FullControl, AccessControlType.Allow));
        // Uses the same settings as the non-Windows branch: unlimited instances, byte mode,
        // asynchronous I/O and 4096-byte buffers.
        return NamedPipeServerStreamAcl.Create(
            GuardProtocol.PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            4096,
            4096,
            security);
    }

    /// <summary>
    /// Reads one line of JSON and writes one line back. Exceptions propagate to RunAsync, which
    /// pauses briefly and keeps serving.
    /// </summary>
    private static async Task HandleConnectionAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        // leaveOpen keeps the pipe open when the reader and writer are disposed; RunAsync owns and
        // disposes the pipe.
        using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: false, 4096, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, new System.Text.UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };

        // WaitAsync lets service shutdown abandon a client that never sends a full line.
        var line = await reader.ReadLineAsync().WaitAsync(token);
        // The length limit applies after the whole line has been read; null means the client
        // closed before sending a line.
        if (line is null || line.Length > 2048)
        {
            await WriteAsync(writer, new GuardResponse { Success = false, Code = "invalid_request", Message = "Geçersiz istek." });
            return;
        }

        GuardRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<GuardRequest>(line);
        }
        catch
        {
            request = null;
        }

        if (request is null)
        {
            await WriteAsync(writer, new GuardResponse { Success = false, Code = "invalid_request", Message = "Geçersiz istek." });
            return;
        }

        // Normalized so " Exit " and "exit" match the same branch.
        var action = request.Action.Trim().ToLowerInvariant();
        if (action == "status")
        {
            // The status check needs no PIN and only reports whether a usable PIN record exists.
            await WriteAsync(writer, new GuardResponse { Success = true, Code = "ok", Message = "Learning Guard hazır.", Configured = SecurePinStore.IsConfigured() });
            return;
        }

        if (action == "resume")
        {
            // Resume needs no PIN, since it only ends the parent pause.
            GuardSecurityState.ResumeChildMode();
            await WriteAsync(writer, new GuardResponse { Success = true, Code = "resumed", Message = "Çocuk modu etkin.", Configured = SecurePinStore.IsConfigured() });
            return;
        }

        if (action != "verify" && action != "exit" && action != "uninstall")
        {
            await WriteAsync(writer, new GuardResponse { Success = false, Code = "unknown_action", Message = "Desteklenmeyen işlem." });
            return;
        }

        // verify, exit and uninstall all go through the same PIN check and rate limit.
        var response = SecurePinStore.Verify(request.Pin.Trim());
        // Only exit and uninstall open a parent session; a plain verify just reports the result.
        if (response.Success && (action == "exit" || action == "uninstall"))
        {
            GuardSecurityState.AuthorizeParentSession();
            response.Code = "parent_session_authorized";
            response.Message = "Veli oturumu açıldı.";
        }
        await WriteAsync(writer, response);
    }

    /// <summary>
    /// AutoFlush sends each line to the client immediately.
    /// </summary>
    private static Task WriteAsync(StreamWriter writer, GuardResponse response)
        => writer.WriteLineAsync(JsonSerializer.Serialize(response));
}
