/*
 * Puts a parent PIN in front of an uninstaller, and the PIN is checked by a local service over a
 * named pipe. With "/register <path>", Main writes a machine-wide uninstall registry entry whose
 * commands launch this executable with that path, then exits. Otherwise it shows PinForm. Once the
 * PIN is accepted, it either exits with code 0 in /authorize-only mode or stops the related
 * processes and starts the uninstaller elevated. PinForm checks the PIN format locally and then
 * calls VerifyWithServiceAsync, which turns every failure into a failed GuardResponse so the
 * dialog stays open for another try.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Registration needs the path as the second argument, and it returns before any PIN dialog
        // is shown.
        if (args.Length >= 2 && args[0].Equals("/register", StringComparison.OrdinalIgnoreCase))
        {
            RegisterProtectedUninstall(args[1]);
            return;
        }

        // In this mode the caller learns only the PIN outcome: exit code 0 after OK, 2 after
        // cancel.
        bool authorizeOnly = args.Any(a => a.Equals("/authorize-only", StringComparison.OrdinalIgnoreCase));

        // The registered uninstall command passes the uninstaller path as an argument, and this
        // search picks it up; otherwise the default sits beside this executable.
        string uninstallerPath = args.FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            ?? Path.Combine(AppContext.BaseDirectory, "unins000.exe");

        // Kills every process with these names except this one and waits up to 2.5 s for each;
        // errors are ignored so one failure doesn't block the rest.
        void StopSelvizaProcesses()
        {
            foreach (var name in new[] { "Selviza.Desktop", "Selviza.Watchdog", "LearningGuardService" })
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try { if (p.Id != Process.GetCurrentProcess().Id) { p.Kill(); p.WaitForExit(2500); } }
                    catch { }
                }
            }
        }

        using var pinForm = new PinForm();
        // Any result other than OK, including the Cancel button or closing the window, ends with
        // exit code 2.
        if (pinForm.ShowDialog() != DialogResult.OK)
        {
            Environment.ExitCode = 2;
            return;
        }

        if (authorizeOnly)
        {
            Environment.ExitCode = 0;
            return;
        }

        StopSelvizaProcesses();

        if (!File.Exists(uninstallerPath))
        {
            MessageBox.Show("Kaldırıcı bulunamadı: " + uninstallerPath, "Selviza", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        try
        {
            // UseShellExecute is required for the runas verb, which requests elevation; a declined
            // prompt throws and is reported below. /SILENT is passed even if the registered
            // command didn't include /silent.
            Process.Start(new ProcessStartInfo
            {
                FileName = uninstallerPath,
                Arguments = "/SILENT",
                UseShellExecute = true,
                Verb = "runas"
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Kaldırma başlatılamadı: " + ex.Message, "Selviza", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    internal static void RegisterProtectedUninstall(string uninstallerPath)
    {
        const string productUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B4B2DBA0-8CC5-4F7B-98AE-8B4D9C202631}_is1";
        try
        {
            var guard = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? Path.Combine(AppContext.BaseDirectory, "Selviza.UninstallGuard.exe");
            // Writing under HKLM needs administrator rights; any exception is swallowed, so
            // registration can fail without notice.
            using var key = Registry.LocalMachine.CreateSubKey(productUninstallKey);
            if (key == null) return;

            key.SetValue("DisplayName", "Selviza Çocuk Modu", RegistryValueKind.String);
            key.SetValue("DisplayVersion", "66.0.3", RegistryValueKind.String);
            key.SetValue("Publisher", "Örnek Yazılım Ltd.", RegistryValueKind.String);
            key.SetValue("DisplayIcon", Path.Combine(AppContext.BaseDirectory, "Selviza.Desktop.exe"), RegistryValueKind.String);
            // Both paths are quoted so spaces survive, and Main's ".exe" search then finds the
            // uninstaller argument.
            key.SetValue("UninstallString", $"\"{guard}\" \"{uninstallerPath}\"", RegistryValueKind.String);
            key.SetValue("QuietUninstallString", $"\"{guard}\" \"{uninstallerPath}\" /silent", RegistryValueKind.String);
        }
        catch
        {
        }
    }
}

internal sealed class PinForm : Form
{
    /// <summary>
    /// MaxLength 6 matches the upper bound checked in ValidatePinAsync.
    /// </summary>
    private readonly TextBox _pinBox = new() { UseSystemPasswordChar = true, MaxLength = 6 };
    private readonly Label _status = new() { ForeColor = Color.Firebrick };
    private readonly Button _ok;
    /// <summary>
    /// Together with disabling _ok, this stops a second pipe request while one is pending, for
    /// example Enter pressed twice through AcceptButton.
    /// </summary>
    private bool _busy;

    public PinForm()
    {
        Text = "Selviza Kaldırma Koruması";
        Width = 460; Height = 245;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        var label = new Label { Left = 24, Top = 20, Width = 395, Height = 52, Text = "Selviza'yı kaldırmak için veli PIN girin.", Font = new Font("Segoe UI", 10f) };
        _pinBox.Left = 24; _pinBox.Top = 78; _pinBox.Width = 395; _pinBox.Font = new Font("Segoe UI", 16f);
        _status.Left = 24; _status.Top = 122; _status.Width = 395;
        _ok = new Button { Text = "Kaldır", Left = 235, Top = 160, Width = 88, Height = 32 };
        var cancel = new Button { Text = "İptal", Left = 331, Top = 160, Width = 88, Height = 32 };
        _ok.Click += async (_, _) => await ValidatePinAsync();
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.AddRange(new Control[] { label, _pinBox, _status, _ok, cancel });
        AcceptButton = _ok; CancelButton = cancel;
    }

    private async Task ValidatePinAsync()
    {
        if (_busy) return;
        var pin = _pinBox.Text.Trim();
        // Trimmed input must be 4–6 digits. "123" or "12a4" is rejected without contacting the
        // service.
        if (pin.Length is < 4 or > 6 || !pin.All(char.IsDigit))
        {
            _status.Text = "PIN 4-6 rakam olmalıdır.";
            return;
        }

        _busy = true;
        _ok.Enabled = false;
        _status.Text = "PIN doğrulanıyor...";
        try
        {
            var response = await VerifyWithServiceAsync(pin);
            if (response.Success)
            {
                // Setting DialogResult and closing makes ShowDialog in Main return OK.
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // Shows the service's own message when it sends one.
            _status.Text = string.IsNullOrWhiteSpace(response.Message) ? "PIN doğrulanamadı." : response.Message;
            _pinBox.SelectAll();
            _pinBox.Focus();
        }
        finally
        {
            // Runs after a failure or after a successful Close, so the button is always
            // re-enabled.
            _busy = false;
            _ok.Enabled = true;
        }
    }

    private static async Task<GuardResponse> VerifyWithServiceAsync(string pin)
    {
        try
        {
            // "." means this machine. ConnectAsync throws if no server accepts within 3 s, and the
            // catch below handles it.
            using var pipe = new NamedPipeClientStream(".", "Selviza.LearningGuard.v1", PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(3000);
            // leaveOpen keeps the reader and writer from closing the pipe; the pipe is disposed
            // last through its own using.
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
            // UTF8Encoding(false) writes no BOM ahead of the JSON, and AutoFlush sends the line at
            // once.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
            // Sends one line such as {"Action":"uninstall","Pin":"1234"}.
            await writer.WriteLineAsync(JsonSerializer.Serialize(new { Action = "uninstall", Pin = pin }));
            var read = reader.ReadLineAsync();
            // Races the read against a 5 s delay. If the delay wins, the thrown TimeoutException
            // becomes a failed response.
            var line = await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(5))) == read ? await read : throw new TimeoutException();
            // An empty reply or the JSON literal null gives a failure message; malformed JSON
            // throws and reaches the catch.
            return string.IsNullOrWhiteSpace(line)
                ? GuardResponse.Fail("Windows koruma servisinden cevap alınamadı.")
                : JsonSerializer.Deserialize<GuardResponse>(line, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                  ?? GuardResponse.Fail("Windows koruma servisi geçersiz cevap verdi.");
        }
        catch
        {
            return GuardResponse.Fail("Windows koruma servisine ulaşılamadı. Kurulumu onarın.");
        }
    }
}

/// <summary>
/// Matches the service's one-line JSON reply. Case-insensitive binding lets {"success":true} set
/// Success.
/// </summary>
internal sealed class GuardResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public static GuardResponse Fail(string message) => new() { Success = false, Message = message };
}
