using System.Reflection;

namespace BelsaLor;

/// <summary>
/// The build's identity: installed version plus the build ID embedded at compile time
/// (the MVID), so builds of the same version from different code can be told apart.
/// Shown in the header line and the log header.
/// </summary>
public static class Build
{
    /// <summary>
    /// Computed once, on first use of the class.
    /// </summary>
    public static string Stamp { get; } = Compute();

    static string Compute()
    {
        try
        {
            var asm = typeof(Build).Assembly;
            var version = asm.GetName().Version?.ToString(3) ?? "?";
            // The module version ID changes with every compile, so two builds of one version show
            // different stamps.
            var id = asm.ManifestModule.ModuleVersionId.ToString("N");
            // Example: version 1.2.3 gives "v1.2.3 build " plus the first 8 hex digits of the ID.
            return $"v{version} build {id[..8]}";
        }
        catch { return "v?"; }
    }
}
