using System.Collections.Generic;

namespace BelsaLor;

/// <summary>
/// What to ask the person to do, worked out from the stored settings rather than from a sync result,
/// using the same order as <see cref="Prompts.InOrder"/>.
/// </summary>
public static class SetupState
{
    public static SyncPrompt Needs(IDictionary<string, string> settings, bool credentialStored)
    {
        // Worked out from settings alone, so the prompt can be shown before any sync has run.
        var outlook = Providers.IsEnabled(settings, "outlook");
        var google = Providers.IsEnabled(settings, "google");
        var anyEnabled = outlook || google;
        return Prompts.InOrder(
            credentialMissing: !credentialStored,
            providersUnchosen: !Providers.EverChosen(settings),
            outlookSignIn: outlook && Providers.IsSignInRequired(settings, "outlook"),
            googleSignIn: google && Providers.IsSignInRequired(settings, "google"),
            outlookCalendar: outlook && Get(settings, "CalendarName").Trim().Length == 0 && Get(settings, "CalendarId").Length == 0,
            googleCalendar: google && Get(settings, "GoogleCalendarId").Trim().Length == 0,
            nothingRan: !anyEnabled);
    }

    private static string Get(IDictionary<string, string> settings, string key)
    {
        return settings.TryGetValue(key, out var v) ? (v ?? "") : "";
    }
}
