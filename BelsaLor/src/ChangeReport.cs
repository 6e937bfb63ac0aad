using System.Collections.Generic;

namespace BelsaLor;

/// <summary>
/// Messages and Categories are parallel lists, where index i of Categories classifies message i.
/// </summary>
public sealed record ChangeReport(
    bool Changed,
    string OldHash,
    string NewHash,
    List<string> Messages,
    List<ChangeCategory> Categories,
    int Kept, int Added, int Removed)
{
    // Which of <see cref="Messages"/> survive a prefs filter. Event messages follow the
    // trips setting. When Categories and Messages differ in length every message is shown:
    // filtering is a UI nicety and never worth risking a missed notification.
    public List<string> Shown(bool trips, bool codes, bool hotel)
    {
        // A length mismatch means categories can't be paired with messages, so everything is shown
        // rather than risking a dropped notification.
        if (Categories.Count != Messages.Count) return new(Messages);
        List<string> shown = new();
        for (int i = 0; i < Messages.Count; i++)
        {
            // An unlisted category is always kept, so a new category shows until it gets a pref.
            bool keep = Categories[i] switch
            {
                ChangeCategory.Trip => trips,
                ChangeCategory.Code => codes,
                ChangeCategory.Hotel => hotel,
                ChangeCategory.Event => trips,
                _ => true
            };
            if (keep) shown.Add(Messages[i]);
        }
        return shown;
    }
}
