namespace BelsaLor;

/// <summary>What the tray shows for a status: which icon, and the tooltip.</summary>
public static class TrayPresentation
{
    /// <summary>The longest text Windows takes for a notification-area tooltip.</summary>
    public const int TooltipLimit = 127;

    /// <summary>The profile this copy runs under; empty for the installed product.</summary>
    public static string ProfileLabel() => AppPaths.Profile;

    /// <summary>The icon for a level. Off, no calendar chosen and unlicensed are choices, not
    /// faults, so they show the idle icon rather than an alarm.</summary>
    public static TrayIconKind KindFor(StatusLevel level) => level switch
    {
        StatusLevel.Healthy => TrayIconKind.Healthy,
        StatusLevel.Stale => TrayIconKind.Warning,
        StatusLevel.Stopped => TrayIconKind.Problem,
        _ => TrayIconKind.Idle,
    };

    /// <summary>"BelsaLor [profile]: headline · last synced", cut to the tooltip limit.</summary>
    public static string TooltipFor(StatusReport st)
    {
        var profile = ProfileLabel();
        var tip = Product.Current.Name + (profile.Length > 0 ? $" [{profile}]" : "") + ": " + st.Headline +
                  (st.LastSync is null ? "" : " · " + st.AgeLabel);
        return tip.Length <= TooltipLimit ? tip : tip[..(TooltipLimit - 1)] + "…";
    }
}
