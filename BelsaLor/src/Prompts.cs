namespace BelsaLor;

/// <summary>
/// Choosing what to say about the first problem a sync finds. The order of the checks is deliberate:
/// the first one that applies wins.
/// </summary>
public static class Prompts
{
    /// <summary>
    /// <paramref name="credentialMissing"/>, <paramref name="providersUnchosen"/> and the sign-in and
    /// calendar questions are asked in this order; "nothing ran" is only said when no other need applies.
    /// </summary>
    public static SyncPrompt InOrder(
        bool credentialMissing, bool providersUnchosen,
        bool outlookSignIn, bool googleSignIn, bool outlookCalendar, bool googleCalendar, bool nothingRan)
    {
        // Each check is tried in turn and the first true one wins. The missing-credential prompt
        // must stay first because nothing later can work without it.
        if (credentialMissing)
        {
            return SyncPrompt.Credential;
        }

        if (providersUnchosen)
        {
            return SyncPrompt.Providers;
        }

        if (outlookSignIn)
        {
            return SyncPrompt.OutlookSignIn;
        }

        if (googleSignIn)
        {
            return SyncPrompt.GoogleSignIn;
        }

        if (outlookCalendar)
        {
            return SyncPrompt.OutlookCalendar;
        }

        if (googleCalendar)
        {
            return SyncPrompt.GoogleCalendar;
        }

        // Nothing is reported as having run only when no earlier need applies. An empty result
        // means nothing needs saying.
        return nothingRan ? SyncPrompt.NothingRan : SyncPrompt.Nothing;
    }
}
