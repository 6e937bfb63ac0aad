using System.Net;

namespace BelsaLor;

/// <summary>
/// Faults that pass on their own - a dropped connection, a timeout, a rate limit, a server
/// error - told apart from faults that do not. A write that fails for a passing reason is tried
/// again; a run of failures, or one that no retry can fix, stops the pass (the breaker).
/// </summary>
public static class Transient
{
    /// <summary>How many times a write is tried before its failure counts.</summary>
    public const int Attempts = 3;

    /// <summary>How many writes in a row may fail before the pass stops.</summary>
    public const int BreakerStreak = 5;

    /// <summary>The longest wait between tries, whatever the server asks for.</summary>
    private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(30);

    /// <summary>Runs a write, trying again after a passing failure - after the wait the server
    /// asked for (<see cref="CalendarWriteException.RetryAfter"/>), or a growing one of its own.</summary>
    public static async Task RunAsync(Func<Task> write, string what)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                await write();
                return;
            }
            catch (Exception ex) when (attempt < Attempts && IsPassing(ex))
            {
                var wait = (ex as CalendarWriteException)?.RetryAfter ?? TimeSpan.FromSeconds(2 * attempt);
                if (wait > MaxWait) wait = MaxWait;
                Logger.Log($"  {what}: {Status(ex)} - trying again in {wait.TotalSeconds:0} s.");
                await Task.Delay(wait);
            }
        }
    }

    /// <summary>Whether the pass should stop after this failure: the sign-in or the access is
    /// gone (every later write would fail the same way), or <see cref="BreakerStreak"/> writes
    /// in a row have failed.</summary>
    public static bool StopPass(Exception ex, int streak)
        => streak >= BreakerStreak || CodeOf(ex) is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden && !IsPassing(ex);

    /// <summary>The log line for a pass the breaker stopped.</summary>
    public static string StopPassLine(string provider, int streak, Exception ex)
        => $"{provider}: stopping this pass after {streak} failed write(s) in a row ({Describe(ex, provider) ?? ex.Message}). " +
           "Nothing more is written or removed until the next pass.";

    /// <summary>A short reason for a passing fault ("Outlook could not be reached (timed out)"),
    /// or null for any other fault.</summary>
    public static string? Describe(Exception ex, string label)
        => IsPassing(ex) ? $"{label} could not be reached ({Status(ex)})" : null;

    private static bool IsPassing(Exception ex) => ex switch
    {
        TaskCanceledException or TimeoutException or IOException => true,
        _ when CodeOf(ex) is { } code => code is HttpStatusCode.TooManyRequests or HttpStatusCode.RequestTimeout
            || (int)code >= 500 || ex is CalendarWriteException { RetryAfter: not null },
        HttpRequestException => true,
        _ => ex.InnerException is { } inner && IsPassing(inner),
    };

    private static HttpStatusCode? CodeOf(Exception ex) => ex switch
    {
        HttpRequestException { StatusCode: { } code } => code,
        Google.GoogleApiException g when g.HttpStatusCode != 0 => g.HttpStatusCode,
        _ => null,
    };

    private static string Status(Exception ex) => ex switch
    {
        TaskCanceledException or TimeoutException => "timed out",
        _ when CodeOf(ex) is { } code => $"{(int)code} {code}",
        _ => "no connection",
    };
}
