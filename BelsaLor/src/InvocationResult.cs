namespace BelsaLor;

/// <summary>
/// What one invocation of the app had to say - one verdict per provider, because they can differ
/// (e.g. <c>Google = Disabled</c> is the normal state where the Google pass has not been set up).
/// </summary>
/// <param name="Outlook">how the Outlook pass went</param>
/// <param name="Google">how the Google pass went, or Disabled when it did not run at all</param>
public sealed record InvocationResult(SyncResult Outlook, SyncResult Google)
{
    /// <summary>Whether the Google pass was attempted this run.</summary>
    public bool GoogleRan => Google != SyncResult.Disabled;

    /// <summary>What to tell the person, given that at least one provider is enabled to sync.</summary>
    public SyncPrompt Needs()
    {
        // 'Nothing to do yet' is only the truth when every enabled provider had nothing to do, so it is
        // only said once neither pass RAN.
        return Prompts.InOrder(
            credentialMissing: Outlook == SyncResult.NoCredential || Google == SyncResult.NoCredential,
            providersUnchosen: false,
            outlookSignIn: Outlook == SyncResult.NeedsSignIn,
            googleSignIn: Google == SyncResult.NeedsSignIn,
            outlookCalendar: Outlook == SyncResult.NoCalendar,
            googleCalendar: Google == SyncResult.NoCalendar,
            nothingRan: Outlook == SyncResult.Disabled && !GoogleRan);
    }

    /// <summary>True when nothing here needs the person - i.e. neither pass ended in a warning.</summary>
    public bool Ok => Fine(Outlook) && Fine(Google);

    /// <summary>"Busy" is not an error (the other run will pick it up). Disabled is "not used".</summary>
    public static bool Fine(SyncResult x) => x is SyncResult.Ok or SyncResult.Busy or SyncResult.Disabled;
}
