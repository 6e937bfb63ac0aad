/*
 * Checks the rules the tray and the wake timer rest on, without opening a window. TooltipFor turns
 * a StatusReport into tooltip text capped at TooltipLimit, and KindFor maps each StatusLevel to a
 * TrayIconKind. WakePolicy turns a WakeReading into a warning or a description. Each test builds
 * its inputs directly, so only these functions are exercised.
 */
using BelsaLor;
using Xunit;

namespace BelsaLor.Tests;

/// <summary>The plain rules the tray and the wake timer rest on; no window is opened.</summary>
public class TrayAndWakeTests
{
    public TrayAndWakeTests() => TestHome.Clean();

    /// <summary>
    /// Only the level, headline and last sync are filled; every other text is empty and there are
    /// no provider rows, so the tooltip can depend on nothing else.
    /// </summary>
    static StatusReport Report(StatusLevel level, string headline, DateTime? lastSync = null)
        => new(level, headline, "", lastSync, "", "", "", Array.Empty<ProviderStatus>());

    [Fact]
    public void TheTooltip_NamesTheProductAndTheState_WithinTheTraysLimit()
    {
        var shortTip = TrayPresentation.TooltipFor(Report(StatusLevel.Healthy, "Up to date", DateTime.Now.AddMinutes(-5)));
        // A 300-character headline is longer than the limit, so the tooltip is cut to exactly
        // TooltipLimit characters and ends with an ellipsis.
        var longTip = TrayPresentation.TooltipFor(Report(StatusLevel.Stopped, new string('x', 300)));

        Assert.Equal("BelsaLor: Up to date · 5 minutes ago", shortTip);
        Assert.Equal(TrayPresentation.TooltipLimit, longTip.Length);
        Assert.EndsWith("…", longTip);
    }

    [Theory]
    [InlineData(StatusLevel.Healthy, TrayIconKind.Healthy)]
    [InlineData(StatusLevel.Stale, TrayIconKind.Warning)]
    [InlineData(StatusLevel.Stopped, TrayIconKind.Problem)]
    [InlineData(StatusLevel.Unlicensed, TrayIconKind.Idle)]
    [InlineData(StatusLevel.Off, TrayIconKind.Idle)]
    public void TheTrayIcon_RaisesAnAlarmOnlyForAFault(StatusLevel level, TrayIconKind kind)
        => Assert.Equal(kind, TrayPresentation.KindFor(level));

    [Fact]
    public void WakePolicy_WarnsWhenThePowerPlanWillNotHonourTheTimer()
    {
        var off = WakePolicy.Warning(new WakeReading(0, false));

        Assert.StartsWith("but this PC's power plan has wake timers turned off", off);
        // A first value of 0 or 2 warns while the second value is false, but the reading 1, true
        // gives no warning.
        Assert.NotNull(WakePolicy.Warning(new WakeReading(2, false)));
        Assert.Null(WakePolicy.Warning(new WakeReading(1, true)));
        Assert.Contains("Modern Standby", WakePolicy.Describe(new WakeReading(1, true)));
        Assert.StartsWith("This PC will not honour it yet: this PC's power plan", WakePolicy.Describe(new WakeReading(0, false)));
        // Off this PC (no power plan to read) nothing is claimed.
        Assert.Equal(new WakeReading(null, null), WakePolicy.Read());
    }
}
