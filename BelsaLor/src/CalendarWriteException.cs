using System.Net;
using System.Net.Http;

namespace BelsaLor;

/// <summary>A Google Calendar write that the API refused (403/429). Throwing this - instead of
/// logging and carrying on - is what lets a rate limit fail the pass properly rather than reading
/// as "done". <c>RetryAfter</c> carries the Google-suggested wait when there is one.</summary>
public sealed class CalendarWriteException : HttpRequestException
{
    /// <summary>
    /// Server-advised wait before retrying, when the API suggested one.
    /// </summary>
    public TimeSpan? RetryAfter { get; }
    /// <summary>
    /// The HTTP status is passed to the base exception so callers can tell the refusal apart by
    /// StatusCode.
    /// </summary>
    public CalendarWriteException(string message, HttpStatusCode status, TimeSpan? retryAfter = null)
        : base(message, null, status)
    {
        RetryAfter = retryAfter;
    }
}
