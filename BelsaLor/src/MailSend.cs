using System.Net.Http;
using System.Text.Json;

namespace BelsaLor;

/// <summary>The outcome of one mail send.</summary>
public enum MailSend
{
    /// <summary>Accepted by the provider's Graph API.</summary>
    Sent,

    /// <summary>
    /// Only Sent is 0, so an unset MailSend reads as a successful send and not as a failure.
    /// </summary>
    Transient,

    /// <summary>No Edit access is not going to fix itself — stop, and say why.</summary>
    Revoked,

    /// <summary>No Exchange mailbox — a bookkeeping telemetry account.</summary>
    NoMailbox,
}
