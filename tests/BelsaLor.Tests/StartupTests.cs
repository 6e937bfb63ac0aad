using BelsaLor;
using Xunit;

namespace BelsaLor.Tests;

/// <summary>What App.OnStartup reads first: the command line, and when the wake timer fires.</summary>
public class StartupTests
{
    static readonly string[] AppFlags = { "--startup", "--exit" };

    [Fact]
    public void CommandLine_TakesTheProfileAndLeavesTheRest()
    {
        var parsed = CommandLine.Parse(new[] { "--profile", "dev", "--startup" }, AppFlags);

        Assert.True(parsed.Ok);
        Assert.Equal("dev", parsed.Profile);
        Assert.Equal(new[] { "--startup" }, parsed.Rest);
    }

    [Theory]
    [InlineData("--profile")]
    [InlineData("--profile", "--exit")]
    [InlineData("--sync")]
    public void CommandLine_RefusesAProfileWithoutAName_AndAnUnknownOption(params string[] args)
    {
        var parsed = CommandLine.Parse(args, AppFlags);

        Assert.False(parsed.Ok);
        Assert.Null(parsed.Profile);
        Assert.Empty(parsed.Rest);
    }

    [Fact]
    public void WakeSchedule_NextWake_FollowsTheLastPass_AndNeverWakesFasterThanSync()
    {
        var now = new DateTime(2026, 12, 13, 10, 0, 0);
        var hours = WakeSchedule.Hours("Every 4 hours");

        Assert.Equal(4, hours);
        Assert.Null(WakeSchedule.Hours("Off"));
        // Only a level Settings offers arms the timer: a stored "4" reads as Off there.
        Assert.Null(WakeSchedule.Hours("4"));
        Assert.Null(WakeSchedule.NextWake(now, null, WakeSchedule.Hours("Off"), TimeSpan.FromMinutes(5)));
        // Four hours after the last completed pass...
        Assert.Equal(now.AddHours(3), WakeSchedule.NextWake(now, now.AddHours(-1), hours, TimeSpan.FromMinutes(5)));
        // ...or after now, when that time has already gone while the PC slept.
        Assert.Equal(now.AddHours(4), WakeSchedule.NextWake(now, now.AddHours(-9), hours, TimeSpan.FromMinutes(5)));
        // A sync interval longer than the wake setting sets the pace.
        Assert.Equal(now.AddHours(8), WakeSchedule.NextWake(now, null, hours, TimeSpan.FromHours(8)));
    }

    [Fact]
    public void WakeSchedule_FiredLate_OnlyWhenThePcWasResumedByHandLongAfterTheTimer()
    {
        var armedFor = new DateTime(2026, 12, 13, 3, 0, 0);

        Assert.False(WakeSchedule.FiredLate(armedFor.AddMinutes(1), armedFor));
        Assert.True(WakeSchedule.FiredLate(armedFor.AddHours(5), armedFor));
        Assert.False(WakeSchedule.FiredLate(armedFor.AddHours(5), null));
    }
}
