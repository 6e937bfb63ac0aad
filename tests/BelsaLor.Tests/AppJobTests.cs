using BelsaLor;
using Xunit;

namespace BelsaLor.Tests;

/// <summary>What the app does around a sync: one copy per profile, settings, updates and the log.</summary>
public class AppJobTests
{
    public AppJobTests() => TestHome.Clean();

    [Fact]
    public void ASecondCopyForTheSameProfile_IsNotFirst_AndExitWaitsForTheFirstToGo()
    {
        using (var first = SingleInstance.Acquire())
        {
            // A second launch is another process; another thread stands in for it here.
            bool second = true;
            var launch = new Thread(() => { using var s = SingleInstance.Acquire(); second = s.IsFirst; });
            launch.Start();
            launch.Join();

            Assert.True(first.IsFirst);
            Assert.False(second);
            Assert.False(SingleInstance.QuitExistingAndWait(TimeSpan.FromMilliseconds(300)));
        }
        Assert.True(SingleInstance.QuitExistingAndWait(TimeSpan.FromMilliseconds(300)));
    }

    [Fact]
    public void TwoProfiles_AreTwoInstances_ByTheRuleThatNamesThemAfterTheirFolder()
    {
        // --profile dev runs from "<data folder>-dev"; the instance is named after that folder.
        Assert.EndsWith(StableName.StableHash(AppPaths.Root), SingleInstance.InstanceName);
        Assert.NotEqual(StableName.StableHash(AppPaths.Root), StableName.StableHash(AppPaths.Root + "-dev"));
    }

    [Fact]
    public void SettingsMigration_MovesAnEarlierBuildsSettingsOnce_AndNotTwice()
    {
        AppSettings.Update(d => { d["SettingsVersion"] = "1"; d["CalendarId"] = "cal-1"; });

        Assert.Equal(SettingsMigration.Current, SettingsMigration.Apply());
        Assert.Equal("1", AppSettings.Load()["SyncOutlook"]);

        AppSettings.Set("SyncOutlook", "0");
        SettingsMigration.Apply();
        Assert.Equal("0", AppSettings.Load()["SyncOutlook"]);
    }

    [Fact]
    public void ASettingUnderASwitchThatIsOff_IsHidden_AndReadsAsItsDefaultWhenInvalid()
    {
        AppSettings.Update(d => { d["QuietEnabled"] = "0"; d["QuietStart"] = "99"; d["QuietEnd"] = "6"; });
        var settings = AppSettings.Load();

        Assert.False(SettingsSchema.IsShown(settings, "QuietStart"));
        Assert.Equal("22", SettingsSchema.Effective(settings, "QuietStart"));
        Assert.Equal("6", SettingsSchema.Effective(settings, "QuietEnd"));
    }

    [Fact]
    public void AppUpdate_TellsAFirstRunFromAnUpdate_AndOffersOnlyANewerVersion()
    {
        Assert.Equal((null, true), AppUpdate.VersionChange("", "1.2"));
        Assert.Equal(("1.1", true), AppUpdate.VersionChange("1.1", "1.2"));
        Assert.Equal((null, false), AppUpdate.VersionChange("1.2", "1.2"));

        static UpdateRecord Latest(string v) => new(v, AppUpdate.DownloadUrlPrefix + "setup.exe", "ab", DateTimeOffset.UtcNow, true);
        Assert.Equal(UpdateState.Available, AppUpdate.Evaluate(Latest("1.3"), new Version(1, 2)).State);
        Assert.Equal(UpdateState.UpToDate, AppUpdate.Evaluate(Latest("1.2.5"), new Version(1, 2)).State);
    }

    [Fact]
    public async Task AnUpdateWhoseInstallerLiesOutsideTheProductsSite_IsRefusedBeforeAnyDownload()
    {
        TestHome.File("update_check.json",
            $"{{\"LatestVersion\":\"99.0\",\"DownloadUrl\":\"https://elsewhere.example/setup.exe\",\"Sha256\":\"ab\"," +
            $"\"LastSuccessUtc\":\"{DateTimeOffset.UtcNow:O}\",\"LastCheckOk\":true}}");

        var (started, refused, message) = await AppUpdate.DownloadAndLaunchAsync();

        Assert.False(started);
        Assert.True(refused);
        Assert.Equal("The update pointed at an address that is not BelsaLor's own website, so nothing was downloaded.", message);
        Assert.False(Directory.Exists(AppPaths.Temp) && Directory.EnumerateFiles(AppPaths.Temp, "*99.0*").Any());
    }

    [Fact]
    public void TheLog_MovesAsideAtItsLimit_KeepingTheOlderPart()
    {
        File.WriteAllText(AppPaths.Log, new string('x', (int)Logger.MaxBytes));

        Logger.Log("after the limit");

        Assert.True(File.Exists(AppPaths.Log + ".old"));
        Assert.Equal(Logger.MaxBytes, new FileInfo(AppPaths.Log + ".old").Length);
        Assert.EndsWith("after the limit", Assert.Single(File.ReadAllLines(AppPaths.Log)));
    }
}
