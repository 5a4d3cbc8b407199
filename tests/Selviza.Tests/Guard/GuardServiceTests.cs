/*
 * Tests the LearningGuardService guard in three ways: as a separate process run with command-line
 * switches, through the pipe requests GuardPipeServer answers, and through SecurePinStore and
 * GuardSecurityState directly. Each class inherits GuardStateScope, and AskAsync sends a request
 * object or raw string and returns the JSON reply. The rules shown are 4-6 digit PINs, a stored
 * record of 600,000 iterations, a rate limit after five recent failures, and a parent session tied
 * to the current boot.
 */
using System.Diagnostics;
using System.Text.Json;
using Selviza.LearningGuardService;

namespace Selviza.Tests.Guard;

public class GuardCommandLineTests : GuardStateScope
{
    /// <summary>
    /// The guard's log file under common application data. Tests read only the text appended after
    /// a recorded length.
    /// </summary>
    private static readonly string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Selviza", "learning_guard.log");

    [Fact]
    public void ConfigurePin_WritesPbkdf2Record_BadPinExitsTwo()
    {
        // Configuring writes a record with 600,000 iterations and a 32-byte hash. A PIN containing
        // a letter exits with code 2 and the PIN format message.
        Assert.Equal(0, RunGuard("--configure-pin", "1234").ExitCode);
        var record = JsonSerializer.Deserialize<GuardPinConfiguration>(File.ReadAllText(GuardPaths.PinConfigurationPath))!;
        Assert.Equal(600_000, record.Iterations);
        Assert.Equal(32, Convert.FromBase64String(record.HashBase64).Length);

        var (code, error) = RunGuard("--configure-pin", "12a");
        Assert.Equal(2, code);
        Assert.Contains("PIN 4-6 rakam olmalıdır.", error);
    }

    [Fact]
    public void ConfigurePinFile_DeletesFile_MissingFileExitsTwo()
    {
        // The PIN file's surrounding space and newline are trimmed, and the file is deleted after
        // use, so a second run finds nothing and exits 2.
        var file = Path.GetTempFileName();
        File.WriteAllText(file, " 4321\n");
        Assert.Equal(0, RunGuard("--configure-pin-file", file).ExitCode);
        Assert.False(File.Exists(file));
        Assert.True(SecurePinStore.Verify("4321").Success);

        var (code, error) = RunGuard("--configure-pin-file", file);
        Assert.Equal(2, code);
        Assert.Contains("Güvenli PIN aktarım dosyası bulunamadı.", error);
    }

    [Fact]
    public async Task Console_RunsLoopUntilCtrlC()
    {
        // Run from the test output folder, the console guard finds no desktop executable but still
        // answers status on the pipe, and it logs its stop after SIGINT.
        var start = LogLength();
        using var guard = StartGuard(AppContext.BaseDirectory, "--console");
        await WaitForLogAsync(start, "Desktop executable not found");
        Assert.Equal("ok", (await AskAsync(new { Action = "status" })).GetProperty("Code").GetString());

        await StopAsync(guard);
        Assert.Contains("LearningGuard stopped.", NewLog(start));
    }

    [Fact]
    public async Task Console_ParentExitPausesLoop()
    {
        Assert.True(SecurePinStore.Configure("1234", out _));
        var directory = Directory.CreateTempSubdirectory().FullName;
        // Copies the guard's binaries to a temporary folder next to an empty Selviza.Desktop.exe,
        // so the desktop-executable check passes.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "LearningGuardService.*").Append(Path.Combine(AppContext.BaseDirectory, "System.ServiceProcess.ServiceController.dll")))
        {
            File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
        }
        File.WriteAllText(Path.Combine(directory, "Selviza.Desktop.exe"), "");
        var start = LogLength();
        using var guard = StartGuard(directory, "--console");
        try
        {
            var reply = await AskAsync(new { Action = "exit", Pin = "1234" });
            // An exit with the right PIN authorises a parent session and the loop logs pause mode.
            // Resume then ends the session and deletes its marker.
            Assert.Equal("parent_session_authorized", reply.GetProperty("Code").GetString());
            await WaitForLogAsync(start, "Guard pause mode.");
            Assert.Equal("resumed", (await AskAsync(new { Action = "resume" })).GetProperty("Code").GetString());
            Assert.False(File.Exists(GuardPaths.ParentSessionPath));
        }
        finally
        {
            await StopAsync(guard);
            Directory.Delete(directory, true);
        }
    }

    private static long LogLength() => File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;

    private static string NewLog(long start)
    {
        // ReadWrite sharing lets the running guard keep writing while the test reads from the
        // start offset.
        using var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Seek(start, SeekOrigin.Begin);
        return new StreamReader(stream).ReadToEnd();
    }

    private static async Task WaitForLogAsync(long start, string text)
    {
        // Polls every 100 ms for at most 100 rounds, about 10 seconds. The assert after the loop
        // reports the text if it never appeared.
        for (var i = 0; i < 100 && !(File.Exists(LogPath) && NewLog(start).Contains(text)); i++) await Task.Delay(100);
        Assert.Contains(text, NewLog(start));
    }

    private static async Task StopAsync(Process guard)
    {
        // Ctrl+C reaches a console program as SIGINT.
        Process.Start("kill", ["-INT", guard.Id.ToString()])!.WaitForExit();
        // The kill command ties this helper to Unix-like systems. The guard must exit with code 0
        // within 15 seconds.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await guard.WaitForExitAsync(timeout.Token);
        Assert.Equal(0, guard.ExitCode);
    }
}

/// <summary>
/// xUnit calls InitializeAsync before each test and DisposeAsync after it. Each test therefore gets
/// a fresh pipe server with no PIN record and no failed attempts.
/// </summary>
public class GuardPipeTests : GuardStateScope, IAsyncLifetime
{
    private readonly CancellationTokenSource _stop = new();
    private Task _server = Task.CompletedTask;

    public Task InitializeAsync()
    {
        File.Delete(GuardPaths.PinConfigurationPath);
        File.Delete(GuardPaths.FailedAttemptsPath);
        _server = GuardPipeServer.RunAsync(_stop.Token);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        _stop.Cancel();
        await _server;
    }

    private static async Task<string?> CodeAsync(object request) => (await AskAsync(request)).GetProperty("Code").GetString();

    [Fact]
    public async Task Status_TellsWhetherPinIsConfigured()
    {
        // Before a PIN exists, status reports Configured false and verify answers
        // pin_not_configured.
        Assert.False((await AskAsync(new { Action = "status" })).GetProperty("Configured").GetBoolean());
        Assert.Equal("pin_not_configured", await CodeAsync(new { Action = "verify", Pin = "1234" }));
        SecurePinStore.Configure("1234", out _);
        var reply = await AskAsync(new { Action = "status" });
        Assert.True(reply.GetProperty("Success").GetBoolean());
        Assert.True(reply.GetProperty("Configured").GetBoolean());
    }

    [Fact]
    public async Task Verify_RightWrongAndRateLimited()
    {
        SecurePinStore.Configure("1234", out _);
        // Spaces around the PIN are ignored. After five wrong PINs even the right one is refused
        // as rate_limited.
        Assert.Equal("verified", await CodeAsync(new { Action = "verify", Pin = " 1234 " }));
        for (var i = 0; i < 5; i++) Assert.Equal("invalid_pin", await CodeAsync(new { Action = "verify", Pin = "9999" }));
        Assert.Equal("rate_limited", await CodeAsync(new { Action = "verify", Pin = "1234" }));
    }

    [Fact]
    public async Task ExitAndUninstall_OpenParentPause_ResumeEndsIt()
    {
        SecurePinStore.Configure("1234", out _);
        Assert.Equal("invalid_pin", await CodeAsync(new { Action = "exit", Pin = "9999" }));
        Assert.False(GuardSecurityState.IsParentSessionAuthorizedForCurrentBoot());

        // Action names match without regard to case. Both exit and UNINSTALL open a parent
        // session, and resume deletes ParentSessionPath.
        foreach (var action in new[] { "exit", "UNINSTALL" })
        {
            Assert.Equal("parent_session_authorized", await CodeAsync(new { Action = action, Pin = "1234" }));
            Assert.True(GuardSecurityState.IsParentSessionAuthorizedForCurrentBoot());
            Assert.Equal("resumed", await CodeAsync(new { Action = "resume" }));
            Assert.False(File.Exists(GuardPaths.ParentSessionPath));
        }
    }

    [Fact]
    public async Task UnknownAndMalformedRequests_AreRefused()
    {
        Assert.Equal("unknown_action", await CodeAsync(new { Action = "shutdown", Pin = "1234" }));
        // Unknown action names and unknown property names get unknown_action. Text that is not
        // JSON, or a 2100-character PIN, gets invalid_request.
        Assert.Equal("unknown_action", await CodeAsync(new { command = "uninstall", secret = "1234" }));
        Assert.Equal("invalid_request", await CodeAsync("{not json"));
        Assert.Equal("invalid_request", await CodeAsync(JsonSerializer.Serialize(new { Action = "status", Pin = new string('1', 2100) })));
    }
}

public class GuardRuleTests : GuardStateScope
{
    [Fact]
    public void PinFormat_BadPinNeverReplacesRecordAndCountsAsFailure()
    {
        Assert.True(SecurePinStore.Configure("123456", out _));
        File.Delete(GuardPaths.FailedAttemptsPath);
        // Too short, too long, non-digit and empty PINs are all refused with the same message, and
        // the stored record is kept, as the later verify shows.
        foreach (var pin in new[] { "123", "1234567", "12a4", "" })
        {
            Assert.False(SecurePinStore.Configure(pin, out var error));
            Assert.Equal("PIN 4-6 rakam olmalıdır.", error);
        }
        // A malformed verify still records one failure, and a right PIN then deletes the attempts
        // file.
        Assert.Equal("invalid_pin", SecurePinStore.Verify("12a").Code);
        Assert.Single(JsonSerializer.Deserialize<List<DateTime>>(File.ReadAllText(GuardPaths.FailedAttemptsPath))!);
        Assert.True(SecurePinStore.Verify("123456").Success);
        Assert.False(File.Exists(GuardPaths.FailedAttemptsPath));
    }

    [Fact]
    public void AttemptWindow_PrunesOldAndFutureEntries()
    {
        SecurePinStore.Configure("1234", out _);
        var now = DateTime.UtcNow;
        // Entries 20 minutes old or 10 minutes in the future are pruned, so only the new failure
        // remains. Five entries 14 minutes old still rate-limit the right PIN, so the window
        // reaches back past 14 minutes but not 20.
        WriteAttempts(Enumerable.Repeat(now.AddMinutes(-20), 5).Append(now.AddMinutes(10)));
        Assert.Equal("invalid_pin", SecurePinStore.Verify("9999").Code);
        Assert.Single(JsonSerializer.Deserialize<List<DateTime>>(File.ReadAllText(GuardPaths.FailedAttemptsPath))!);

        WriteAttempts(Enumerable.Repeat(now.AddMinutes(-14), 5));
        Assert.Equal("rate_limited", SecurePinStore.Verify("1234").Code);
    }

    [Fact]
    public void CorruptOrWeakRecord_CountsAsNotConfigured()
    {
        SecurePinStore.Configure("1234", out _);
        var record = JsonSerializer.Deserialize<GuardPinConfiguration>(File.ReadAllText(GuardPaths.PinConfigurationPath))!;
        // A record lowered to 1000 iterations counts as not configured, as does a file that is not
        // JSON.
        record.Iterations = 1000;
        File.WriteAllText(GuardPaths.PinConfigurationPath, JsonSerializer.Serialize(record));
        Assert.False(SecurePinStore.IsConfigured());
        Assert.Equal("pin_not_configured", SecurePinStore.Verify("1234").Code);

        File.WriteAllText(GuardPaths.PinConfigurationPath, "{ broken");
        Assert.False(SecurePinStore.IsConfigured());
    }

    [Fact]
    public void BootMarker_FromEarlierBootIsDropped()
    {
        // A marker that does not match the current boot is refused and its file deleted.
        File.WriteAllText(GuardPaths.ParentSessionPath, "200001010000");
        Assert.False(GuardSecurityState.IsParentSessionAuthorizedForCurrentBoot());
        Assert.False(File.Exists(GuardPaths.ParentSessionPath));
    }

    private static void WriteAttempts(IEnumerable<DateTime> attempts)
        => File.WriteAllText(GuardPaths.FailedAttemptsPath, JsonSerializer.Serialize(attempts.ToList()));
}
