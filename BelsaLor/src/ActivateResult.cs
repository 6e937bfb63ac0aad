namespace BelsaLor;

/// <summary>What the licence server said to a key that was sent in.</summary>
public enum ActivateResult
{
    Activated,
    InvalidKey,
    LimitReached,
    NetworkError,
}
