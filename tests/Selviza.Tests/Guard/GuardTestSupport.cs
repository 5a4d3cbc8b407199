/*
 * Snapshots the guard's secure data folder for the length of a test and talks to the guard as a
 * client would, either with one JSON line over its named pipe or by running the guard assembly as
 * a fresh process. Tests derive from GuardStateScope, so the constructor takes its snapshot before
 * the test writes anything, and Dispose restores it afterwards.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Selviza.LearningGuardService;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selviza.Tests.Guard;

/// <summary>
/// Keeps a copy of the guard's SelvizaSecure folder and puts it back when the test ends, so the
/// tests may write PIN records, attempt lists and pause markers freely.
/// </summary>
public class GuardStateScope : IDisposable
{
    private readonly Dictionary<string, byte[]> _saved = new();

    public GuardStateScope()
    {
        Directory.CreateDirectory(GuardPaths.SecureDataDirectory);
        foreach (var file in Directory.GetFiles(GuardPaths.SecureDataDirectory)) _saved[file] = File.ReadAllBytes(file);
    }

    public void Dispose()
    {
        foreach (var file in Directory.GetFiles(GuardPaths.SecureDataDirectory))
        {
            // Files that appeared during the test are removed; the saved ones are then rewritten,
            // which also restores any that the test deleted. Subfolders are not covered.
            if (!_saved.ContainsKey(file)) File.Delete(file);
        }
        foreach (var (file, bytes) in _saved) File.WriteAllBytes(file, bytes);
    }

    /// <summary>Sends one JSON line on the guard pipe and reads the one-line reply.</summary>
    public static async Task<JsonElement> AskAsync(object request)
    {
        await using var pipe = new NamedPipeClientStream(".", GuardProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
        // A string is sent unchanged, so a test can send raw or malformed text; any other object
        // is serialized to JSON.
        await writer.WriteLineAsync(request as string ?? JsonSerializer.Serialize(request));
        // A guard that never answers ends the wait with a TimeoutException after ten seconds.
        var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
        return JsonDocument.Parse(line!).RootElement.Clone();
    }

    public static (int ExitCode, string StandardError) RunGuard(params string[] args)
    {
        using var process = StartGuard(AppContext.BaseDirectory, args);
        // Standard error is read to the end before waiting, so a full pipe buffer cannot stall the
        // child process.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error);
    }

    public static Process StartGuard(string directory, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(directory, "LearningGuardService.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }
}
