/*
 * Runs the guard either as a service or as a console process, or sets the parent PIN from the
 * command line and exits with code 0 or 2. Service and console runs both call GuardLoop.RunAsync,
 * which starts the pipe server and then checks every four seconds that the desktop executable is
 * running in the active console session. When it is missing, the loop launches it into that user's
 * session with a duplicated user token, and falls back to a normal process start if that fails.
 * The loop pauses while a parent session for the current boot exists.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Selviza.LearningGuardService;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Only args[0] selects a PIN mode, and the file variant is checked first; the value is
        // always args[1].
        if (args.Length >= 2 && args[0].Equals("--configure-pin-file", StringComparison.OrdinalIgnoreCase))
        {
            if (SecurePinStore.ConfigureFromFile(args[1].Trim(), out var fileError)) return 0;
            Console.Error.WriteLine(fileError);
            return 2;
        }

        if (args.Length >= 2 && args[0].Equals("--configure-pin", StringComparison.OrdinalIgnoreCase))
        {
            if (SecurePinStore.Configure(args[1].Trim(), out var pinError)) return 0;
            Console.Error.WriteLine(pinError);
            return 2;
        }

        // --console may appear anywhere in the arguments.
        if (args.Any(x => x.Equals("--console", StringComparison.OrdinalIgnoreCase)))
        {
            using var cts = new CancellationTokenSource();
            // Setting e.Cancel keeps the process alive so the loop can stop through the token and
            // log its shutdown.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
            GuardLoop.RunAsync(cts.Token).GetAwaiter().GetResult();
            return 0;
        }

        // Blocks until the service manager stops the service.
        ServiceBase.Run(new LearningGuardWindowsService());
        return 0;
    }
}

/// <summary>
/// Hosts GuardLoop under the service manager. _cts and _task let OnStop end the loop that OnStart
/// began.
/// </summary>
public sealed class LearningGuardWindowsService : ServiceBase
{
    private CancellationTokenSource? _cts;
    private Task? _task;

    public LearningGuardWindowsService()
    {
        ServiceName = "LearningGuard";
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        _cts = new CancellationTokenSource();
        // Runs the loop on the thread pool so OnStart returns promptly.
        _task = Task.Run(() => GuardLoop.RunAsync(_cts.Token));
    }

    protected override void OnStop()
    {
        try { _cts?.Cancel(); } catch { }
        // Waits at most 5 seconds for the loop and pipe server to finish; errors during stop are
        // ignored.
        try { _task?.Wait(TimeSpan.FromSeconds(5)); } catch { }
    }

    protected override void OnShutdown()
    {
        // Treats system shutdown like a normal stop.
        OnStop();
        base.OnShutdown();
    }
}

internal static class GuardLoop
{
    /// <summary>
    /// Win32 values: the first is the access mask requested for the duplicated token, the second is
    /// the creation flag that marks the environment block as Unicode.
    /// </summary>
    const int TOKEN_ALL_ACCESS = 0xF01FF;
    const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;

    enum TOKEN_TYPE
    {
        TokenPrimary = 1,
        TokenImpersonation = 2
    }

    enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous,
        SecurityIdentification,
        SecurityImpersonation,
        SecurityDelegation
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SECURITY_ATTRIBUTES
    {
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public bool bInheritHandle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO
    {
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [DllImport("kernel32.dll")]
    static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSQueryUserToken(uint sessionId, out IntPtr Token);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool DuplicateTokenEx(
        IntPtr hExistingToken,
        int dwDesiredAccess,
        ref SECURITY_ATTRIBUTES lpTokenAttributes,
        SECURITY_IMPERSONATION_LEVEL ImpersonationLevel,
        TOKEN_TYPE TokenType,
        out IntPtr phNewToken);

    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcessAsUser(
        IntPtr hToken,
        string lpApplicationName,
        string lpCommandLine,
        IntPtr lpProcessAttributes,
        IntPtr lpThreadAttributes,
        bool bInheritHandles,
        int dwCreationFlags,
        IntPtr lpEnvironment,
        string lpCurrentDirectory,
        ref STARTUPINFO lpStartupInfo,
        out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr hObject);

    static readonly string AppDir = AppContext.BaseDirectory;
    static readonly string DesktopExe = Path.Combine(AppDir, "Selviza.Desktop.exe");
    static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Selviza");
    static readonly string LogPath = Path.Combine(DataDir, "learning_guard.log");
    /// <summary>The copy started by the fallback, outside the console session.</summary>
    static Process? FallbackProcess;

    /// <summary>
    /// The pipe server runs concurrently and is only awaited after the watch loop ends. Each pass
    /// handles one of three cases, and an exception inside a pass is logged without ending the
    /// loop.
    /// </summary>
    public static async Task RunAsync(CancellationToken token)
    {
        Directory.CreateDirectory(DataDir);
        Log("LearningGuard started. AppDir=" + AppDir);
        var pipeTask = GuardPipeServer.RunAsync(token);

        while (!token.IsCancellationRequested)
        {
            try
            {
                if (!File.Exists(DesktopExe))
                {
                    Log("Desktop executable not found: " + DesktopExe);
                }
                else if (GuardSecurityState.IsParentSessionAuthorizedForCurrentBoot())
                {
                    // This message is written on every four-second pass while the pause lasts.
                    Log("Authorized parent session is active. Guard pause mode.");
                }
                else
                {
                    EnsureDesktopRunning();
                }
            }
            catch (Exception ex)
            {
                Log("Loop error: " + ex.Message);
            }

            try { await Task.Delay(TimeSpan.FromSeconds(4), token); }
            catch { break; }
        }

        try
        {
            // Waits for the pipe server to stop; its errors are ignored so the final log line is
            // still written.
            await pipeTask;
        }
        catch
        {
        }
        Log("LearningGuard stopped.");
    }

    /// <summary>
    /// A copy counts as running only when it is in the active console session and, where the path
    /// can be read, started from this service's folder.
    /// </summary>
    static void EnsureDesktopRunning()
    {
        var sessionId = WTSGetActiveConsoleSessionId();
        var processes = Process.GetProcessesByName("Selviza.Desktop");
        var alreadyRunning = processes.Any(p => ProcessMatches(p, sessionId));
        // Every handle returned by the name lookup is disposed, whether or not it matched.
        foreach (var process in processes) process.Dispose();

        if (alreadyRunning) return;

        Log("Selviza.Desktop is not running. Starting in session " + sessionId + ".");
        // If launching into the user session fails, fall back to a normal start, which runs under
        // the service's own account and session. That copy never matches the check above, so no
        // second one starts while it runs.
        if (!StartProcessInActiveSession(DesktopExe, AppDir))
        {
            // FallbackProcess is kept across passes so a copy that is still alive is not started
            // again.
            if (FallbackProcess is { HasExited: false }) return;
            try
            {
                FallbackProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = DesktopExe,
                    WorkingDirectory = AppDir,
                    UseShellExecute = true
                });
            }
            catch (Exception ex) { Log("Fallback start failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Reading MainModule can throw for processes in other sessions or without access. In that case
    /// a same-named process in the active session counts as a match.
    /// </summary>
    static bool ProcessMatches(Process process, uint activeSessionId)
    {
        try
        {
            if (process.SessionId != (int)activeSessionId) return false;
            return string.Equals(process.MainModule?.FileName, DesktopExe, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            try { return process.SessionId == (int)activeSessionId; }
            catch { return false; }
        }
    }

    /// <summary>
    /// Appends a local-time stamped line to the log file; logging errors are swallowed so they
    /// never stop the guard.
    /// </summary>
    static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Starts the executable as the user signed in to the console session and returns false at the
    /// first failed step, which makes the caller use the fallback. The finally block frees the
    /// environment block and both tokens on every path.
    /// </summary>
    static bool StartProcessInActiveSession(string fileName, string workingDirectory)
    {
        IntPtr hUserToken = IntPtr.Zero;
        IntPtr hDupedToken = IntPtr.Zero;
        IntPtr envBlock = IntPtr.Zero;

        try
        {
            uint sessionId = WTSGetActiveConsoleSessionId();
            // This value means no session is attached to the physical console.
            if (sessionId == 0xFFFFFFFF)
            {
                Log("No active console session.");
                return false;
            }

            if (!WTSQueryUserToken(sessionId, out hUserToken))
            {
                Log("WTSQueryUserToken failed: " + Marshal.GetLastWin32Error());
                return false;
            }

            var sa = new SECURITY_ATTRIBUTES();
            sa.nLength = Marshal.SizeOf(sa);

            // CreateProcessAsUser needs a primary token, so the session's token is duplicated as
            // one.
            if (!DuplicateTokenEx(
                hUserToken,
                TOKEN_ALL_ACCESS,
                ref sa,
                SECURITY_IMPERSONATION_LEVEL.SecurityIdentification,
                TOKEN_TYPE.TokenPrimary,
                out hDupedToken))
            {
                Log("DuplicateTokenEx failed: " + Marshal.GetLastWin32Error());
                return false;
            }

            if (!CreateEnvironmentBlock(out envBlock, hDupedToken, false))
            {
                Log("CreateEnvironmentBlock failed: " + Marshal.GetLastWin32Error());
                // Not fatal: a zero block means the new process inherits this process's
                // environment instead of the user's.
                envBlock = IntPtr.Zero;
            }

            var si = new STARTUPINFO();
            si.cb = Marshal.SizeOf(si);
            // Places the window on the interactive desktop of the user's session.
            si.lpDesktop = @"winsta0\default";

            // The path is quoted so spaces in it are not split into arguments; the application
            // name is null, so the first token names the program.
            string cmd = $"\"{fileName}\"";

            if (!CreateProcessAsUser(
                hDupedToken,
                null,
                cmd,
                IntPtr.Zero,
                IntPtr.Zero,
                false,
                CREATE_UNICODE_ENVIRONMENT,
                envBlock,
                workingDirectory,
                ref si,
                out var pi))
            {
                Log("CreateProcessAsUser failed: " + Marshal.GetLastWin32Error());
                return false;
            }

            // The handles are not needed afterwards; closing them leaves the started process
            // running.
            if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);
            if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread);
            Log("Desktop started.");
            return true;
        }
        catch (Exception ex)
        {
            Log("StartProcessInActiveSession exception: " + ex.Message);
            return false;
        }
        finally
        {
            if (envBlock != IntPtr.Zero) DestroyEnvironmentBlock(envBlock);
            if (hDupedToken != IntPtr.Zero) CloseHandle(hDupedToken);
            if (hUserToken != IntPtr.Zero) CloseHandle(hUserToken);
        }
    }
}
