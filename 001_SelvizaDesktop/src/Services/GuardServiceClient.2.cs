using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Selviza.Desktop.Services;

public sealed class GuardServiceResponse
{
    public bool Success { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool Configured { get; set; }
}

/// <summary>
/// Masaüstü UI'ı yalnızca Windows Service ile konuşur. PIN buradan gönderilir;
/// salt/hash UI bellek veya disk tarafından okunmaz.
/// </summary>
public static class GuardServiceClient
{
    private const string PipeName = "Selviza.LearningGuard.v1";

    /// <summary>
    /// "exit" asks the service to also authorise a parent session, while "verify" only checks the
    /// PIN.
    /// </summary>
    public static Task<GuardServiceResponse> VerifyPinAsync(string pin, bool authorizeParentSession)
        => SendAsync(authorizeParentSession ? "exit" : "verify", pin);

    public static Task<GuardServiceResponse> ResumeChildModeAsync()
        => SendAsync("resume", string.Empty);

    public static Task<GuardServiceResponse> GetStatusAsync()
        => SendAsync("status", string.Empty);

    private static async Task<GuardServiceResponse> SendAsync(string action, string pin)
    {
        try
        {
            await using var pipe = new NamedPipeClientStream(
                ".",
                PipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);
            // Connecting waits at most 3000 ms; if no server appears, the exception is caught and
            // reported as a failure.
            await pipe.ConnectAsync(3000);
            // Both reader and writer leave the pipe open, since the pipe is disposed separately
            // and each must not close it under the other.
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
            // UTF-8 is written without a byte order mark, so the first line the service reads
            // starts directly with the JSON.
            await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
            var request = JsonSerializer.Serialize(new { action, pin });
            await writer.WriteLineAsync(request);
            // The reply is one line, awaited for at most 5 seconds; a timeout there raises
            // TimeoutException and maps to "guard_timeout".
            var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
            if (string.IsNullOrWhiteSpace(line))
                return Failure("guard_empty_response", "Windows koruma servisinden cevap alınamadı.");
            return JsonSerializer.Deserialize<GuardServiceResponse>(line, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? Failure("guard_invalid_response", "Windows koruma servisi geçersiz cevap verdi.");
        }
        catch (TimeoutException)
        {
            return Failure("guard_timeout", "Windows koruma servisi zamanında cevap vermedi.");
        }
        catch
        {
            return Failure("guard_unavailable", "Windows koruma servisine ulaşılamadı. Kurulumu onarın.");
        }
    }

    /// <summary>
    /// Failures always report Configured as false.
    /// </summary>
    private static GuardServiceResponse Failure(string code, string message)
        => new()
        {
            Success = false,
            Code = code,
            Message = message,
            Configured = false
        };
}
