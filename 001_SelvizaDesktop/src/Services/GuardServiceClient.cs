/*
 * Sends one JSON request to a local protection service over a named pipe and turns its one-line
 * JSON reply into a GuardServiceResponse. Each public method picks an action word and passes it to
 * SendAsync, which opens a new connection, writes one line, reads one line and then disposes
 * everything. Every failure path, including timeouts and unreadable replies, returns a response
 * with Success and Configured false plus a code, so callers get a result instead of an exception.
 */
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Selviza.Desktop.Services;

public sealed class GuardServiceResponse
{
    public bool Success { get; set; }
    public bool Configured { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public static class GuardServiceClient
{
    private const string PipeName = "Selviza.LearningGuard.v1";

    /// <summary>
    /// The flag only chooses which action word travels with the PIN: "exit" when true, "verify"
    /// when false.
    /// </summary>
    public static Task<GuardServiceResponse> VerifyPinAsync(string pin, bool authorizeParentSession) =>
        SendAsync(authorizeParentSession ? "exit" : "verify", pin);

    public static Task<GuardServiceResponse> ResumeChildModeAsync() => SendAsync("resume", string.Empty);

    public static Task<GuardServiceResponse> GetStatusAsync() => SendAsync("status", string.Empty);

    private static async Task<GuardServiceResponse> SendAsync(string action, string pin)
    {
        try
        {
            await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Waits up to 3000 ms for a listener; if none appears, a TimeoutException is thrown
            // and reported as guard_timeout.
            await pipe.ConnectAsync(3000);
            using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);
            // Encoding without a byte-order mark keeps the request line free of a BOM prefix, and
            // AutoFlush sends the line as soon as it is written.
            await using var writer = new StreamWriter(pipe, new System.Text.UTF8Encoding(false), bufferSize: 4096, leaveOpen: true) { AutoFlush = true };
            var request = JsonSerializer.Serialize(new { Action = action, Pin = pin });
            await writer.WriteLineAsync(request);
            // If no reply arrives within 5 seconds, WaitAsync throws TimeoutException, which is
            // also reported as guard_timeout.
            var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
            if (string.IsNullOrWhiteSpace(line))
            {
                return Failure("guard_empty_response", "Windows koruma servisinden cevap alınamadı.");
            }
            // Property names match case-insensitively; a literal null reply falls back to
            // guard_invalid_response, and malformed JSON throws into the general catch as
            // guard_unavailable.
            return JsonSerializer.Deserialize<GuardServiceResponse>(line, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? Failure("guard_invalid_response", "Windows koruma servisi geçersiz cevap verdi.");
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

    private static GuardServiceResponse Failure(string code, string message) => new()
    {
        Success = false,
        Code = code,
        Message = message,
        Configured = false
    };
}
