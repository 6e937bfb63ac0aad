namespace BelsaLor;

/// <summary>What a change message is about, so the notification settings can filter it.</summary>
public enum ChangeCategory
{
    Trip,
    Code,
    Hotel,
    Event,
}
