using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BelsaLor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelsaLor.Tests;

/// <summary>
/// Every test runs against a home folder of its own, set the way a developer sets one
/// (BELSALOR_HOME) before the first path is read, and a local-data folder of its own for what
/// lives outside the profile. DPAPI is Windows-only, so a pilot key seals the stored secrets.
/// </summary>
internal static class TestHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "belsalor-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, "local"));
        Directory.CreateDirectory(Path.Combine(Root, "Documents"));
        Environment.SetEnvironmentVariable("BELSALOR_HOME", Root);
        Environment.SetEnvironmentVariable("PORTALCAL_HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Logger.Echo = _ => { };
        CredentialProtection.SetPilotKey(RandomNumberGenerator.GetBytes(32));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
    }

    /// <summary>Empties the home folder, so a test starts as a new install does.</summary>
    public static void Clean()
    {
        foreach (var dir in new[] { Root, Path.Combine(Root, "local") })
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) System.IO.File.Delete(f);
        Product.Current = BelsaLorProduct.Instance;
        FeedProvider.Current = VelranexPlusProvider.Instance;
        // What an earlier test read stays in the engine's statics: the feed's zone and the
        // reading settings.
        FeedClock.Reset();
        DisplaySignature.ApplyReading(new());
    }

    /// <summary>A file in the test home.</summary>
    public static string File(string name, string text)
    {
        var path = Path.Combine(Root, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }
}
