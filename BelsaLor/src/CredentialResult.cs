namespace BelsaLor;

/// <summary>Outcome of a credential test, with the message to show the user.</summary>
public sealed record CredentialResult(bool Ok, string Message)
{
    /// <summary>True when the failure was an empty field rather than a rejection.</summary>
    public bool WasBlank { get; init; }
}
