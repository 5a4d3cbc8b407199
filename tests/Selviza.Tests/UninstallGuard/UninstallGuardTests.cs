/*
 * Drives the uninstall guard's PIN form end to end. Each test instance gets its own Xvfb display
 * and its own temporary Mono registry folder. Every child process is started through Start, so it
 * gets that display and is tracked for cleanup. Tests start the guard service where needed, type
 * into the form with xdotool and check exit codes, window titles and files. The base class
 * restores the secure folder, which undoes the PIN that StartServiceAsync configures.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Selviza.LearningGuardService;
using Selviza.Tests.Guard;

namespace Selviza.Tests.UninstallGuard;

/// <summary>
/// Runs Selviza.UninstallGuard.exe under Mono on its own Xvfb display and types into its PIN form
/// with xdotool, against the guard service started with the PIN 1234.
/// </summary>
public class UninstallGuardTests : GuardStateScope, IAsyncLifetime
{
    // tests/Selviza.Tests/bin/<configuration>/net10.0/ → the repository root.
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    /// <summary>
    /// The configuration folder name is reused for the guard's build, e.g. bin/Debug/net10.0 in the
    /// tests gives 003_part/bin/Debug/net48/Selviza.UninstallGuard.exe.
    /// </summary>
    private static readonly string UninstallGuardExe = Path.Combine(Root, "003_part/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48/Selviza.UninstallGuard.exe");

    private readonly List<Process> _started = new();
    private readonly string _registry = Directory.CreateTempSubdirectory().FullName;
    private string _display = "";
    private Process? _xvfb;

    public async Task InitializeAsync()
    {
        // Takes the first display number from 90 to 189 that has no X lock file; First throws if
        // all of them are taken.
        var number = Enumerable.Range(90, 100).First(n => !File.Exists($"/tmp/.X{n}-lock"));
        _display = $":{number}";
        // No reset when the last client leaves: between two forms Xvfb would otherwise regenerate,
        // and a form that starts then may find no display.
        _xvfb = Process.Start("Xvfb", [_display, "-nolisten", "tcp", "-noreset"])!;
        // Polls up to 50 times at 100 ms, which is about five seconds, for the display's socket,
        // and goes on even if it never appears.
        for (var i = 0; i < 50 && !File.Exists($"/tmp/.X11-unix/X{number}"); i++) await Task.Delay(100);
    }

    public Task DisposeAsync()
    {
        foreach (var process in _started)
        {
            // Closes processes a test left running, such as the service or the form still open
            // after the missing-uninstaller case.
            if (!process.HasExited) { process.Kill(); process.WaitForExit(); }
        }
        Directory.Delete(_registry, true);
        // Terminated, not killed, so that Xvfb removes its lock file.
        Process.Start("kill", ["-TERM", _xvfb!.Id.ToString()])!.WaitForExit();
        return _xvfb.WaitForExitAsync();
    }

    [Fact]
    public void Register_WritesUninstallEntryToMachineRegistry()
    {
        Assert.Equal(0, ExitCodeOf(StartUninstallGuard("/register", "/opt/selviza/unins000.exe")));
        // Single fails unless /register wrote exactly one values.xml anywhere under this test's
        // registry folder.
        var file = Directory.GetFiles(_registry, "values.xml", SearchOption.AllDirectories).Single();
        Assert.EndsWith("uninstall/{b4b2dba0-8cc5-4f7b-98ae-8b4d9c202631}_is1/values.xml", file);
        var values = XDocument.Load(file).Root!.Elements("value").ToDictionary(v => (string)v.Attribute("name")!, v => v.Value);
        Assert.Equal("Selviza Çocuk Modu", values["DisplayName"]);
        Assert.Equal("66.0.3", values["DisplayVersion"]);
        Assert.Equal("Örnek Yazılım Ltd.", values["Publisher"]);
        // The icon is expected to be Selviza.Desktop.exe beside the guard executable.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(UninstallGuardExe)!, "Selviza.Desktop.exe"), values["DisplayIcon"]);
        // The uninstall command runs the guard itself with the quoted installer path; the quiet
        // variant adds /silent.
        Assert.Equal($"\"{UninstallGuardExe}\" \"/opt/selviza/unins000.exe\"", values["UninstallString"]);
        Assert.Equal($"\"{UninstallGuardExe}\" \"/opt/selviza/unins000.exe\" /silent", values["QuietUninstallString"]);
    }

    [Fact]
    public async Task AuthorizeOnly_RightPinExitsZero_WrongPinStays_EscapeExitsTwo()
    {
        await StartServiceAsync();
        var form = StartUninstallGuard("/authorize-only");
        await EnterPinAsync("9999");
        // A wrong PIN keeps the form open and shows a window whose title contains this text.
        await WaitForWindowAsync("PIN hatal");
        // Four backspaces clear the rejected 9999, so the next entry is exactly 1234.
        Xdo("key", "BackSpace", "BackSpace", "BackSpace", "BackSpace");
        await EnterPinAsync("1234");
        Assert.Equal(0, ExitCodeOf(form));

        var cancelled = StartUninstallGuard("/authorize-only");
        await WaitForFormAsync();
        Xdo("key", "Escape");
        // Escape cancels the form, and cancelling exits with code 2.
        Assert.Equal(2, ExitCodeOf(cancelled));
    }

    [Fact]
    public async Task PinForm_ShortPinAndNoService_KeepTheFormOpen()
    {
        // No service runs here, since each earlier test's processes were killed in DisposeAsync.
        var form = StartUninstallGuard("/authorize-only");
        await EnterPinAsync("12");
        await WaitForWindowAsync("rakam olmal");
        // The box still holds 12, so typing 34 makes 1234. That passes the length check, and the
        // form then fails to reach the service.
        await EnterPinAsync("34");
        await WaitForWindowAsync("servisine ula");
        Assert.False(form.HasExited);
        Xdo("key", "Escape");
        Assert.Equal(2, ExitCodeOf(form));
    }

    [Fact]
    public async Task Uninstall_StopsProductProcesses_StartsUninstallerSilently()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.Copy(Path.Combine(Root, "stubs/unins000.exe"), Path.Combine(directory, "unins000.exe"));
            // A copy of sleep named Selviza.Desktop stands in for a running product process that
            // the guard must stop.
            File.Copy("/bin/sleep", Path.Combine(directory, "Selviza.Desktop"));
            var desktop = Start(new ProcessStartInfo(Path.Combine(directory, "Selviza.Desktop"), "300"));
            var service = await StartServiceAsync();
            var form = StartUninstallGuard(Path.Combine(directory, "unins000.exe"));
            await EnterPinAsync("1234");
            Assert.Equal(0, ExitCodeOf(form));
            // A correct PIN makes the guard stop both the product process and the service before
            // exiting.
            Assert.True(desktop.HasExited && service.HasExited);
            // Polls for about five seconds for the args file that the stub uninstaller writes with
            // the arguments it received.
            for (var i = 0; i < 50 && !File.Exists(Path.Combine(directory, "unins000.args")); i++) await Task.Delay(100);
            Assert.Equal("/SILENT", File.ReadAllText(Path.Combine(directory, "unins000.args")).Trim());

            // A new service is needed because the guard stopped the previous one.
            await StartServiceAsync();
            var missing = StartUninstallGuard(Path.Combine(directory, "missing", "unins000.exe"));
            await EnterPinAsync("1234");
            // The message box "Kaldırıcı bulunamadı: <path>", titled Selviza.
            await WaitForWindowAsync("^Selviza$");
            Assert.False(missing.HasExited);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    private async Task<Process> StartServiceAsync()
    {
        // Writes the PIN record into the secure folder before the service starts, so the service
        // reports itself as configured.
        Assert.True(SecurePinStore.Configure("1234", out _));
        // The apphost, so that the process is named LearningGuardService as on Windows.
        var service = Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LearningGuardService"), "--console"));
        // The 5 s connect timeout in AskAsync also covers the time the service needs to open its
        // pipe.
        Assert.True((await AskAsync(new { Action = "status" })).GetProperty("Configured").GetBoolean());
        return service;
    }

    private Process StartUninstallGuard(params string[] args)
    {
        var info = new ProcessStartInfo("mono") { ArgumentList = { UninstallGuardExe } };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // Mono keeps HKLM in files under this folder.
        info.Environment["MONO_REGISTRY_PATH"] = _registry;
        return Start(info);
    }

    private Process Start(ProcessStartInfo info)
    {
        info.Environment["DISPLAY"] = _display;
        var process = Process.Start(info)!;
        _started.Add(process);
        return process;
    }

    private static int ExitCodeOf(Process process)
    {
        // Fails the test if the process is still running after 30 seconds.
        Assert.True(process.WaitForExit(30_000));
        return process.ExitCode;
    }

    /// <summary>Clicks into the PIN box of the form, types the text and presses Enter.</summary>
    private async Task EnterPinAsync(string text)
    {
        var form = await WaitForFormAsync();
        // Clicks at offset 100,95 inside the form, where the PIN box is expected to be.
        Xdo("mousemove", "--window", form, "100", "95", "click", "1");
        Xdo("type", text);
        Xdo("key", "Return");
    }

    private async Task<string> WaitForFormAsync()
    {
        var form = await WaitForWindowAsync("^Selviza Kald");
        // Mono names and shows the window before it takes input; keys sent at once are lost, and a
        // second click into the box right after the first is a double click that drops the typing.
        await Task.Delay(1000);
        return form;
    }

    private async Task<string> WaitForWindowAsync(string name)
    {
        // Searches 100 times at 200 ms, about 20 seconds in all. The name is a pattern, and the
        // first window id in the output is returned.
        for (var i = 0; i < 100; i++)
        {
            var found = Xdo("search", "--name", name);
            if (found.Length > 0) return found.Split('\n')[0];
            await Task.Delay(200);
        }
        throw new TimeoutException("No window named " + name);
    }

    private string Xdo(params string[] args)
    {
        var info = new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true };
        info.Environment["DISPLAY"] = _display;
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
