using System;
using Microsoft.Win32;
using Microsoft.Toolkit.Uwp.Notifications;

namespace BelsaLor
{
    /// <summary>The per-user Run entry that starts the app at sign-in.
    /// </summary>
    public static class LogonEntry
    {
        // Per-user. No UAC prompt, no administrator rights in the environment.
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Each non-production profile gets its own Run value, so profiles never overwrite each
        /// other's start entry.
        /// </summary>
        public static string ValueName
            => AppPaths.IsProduction ? Product.Current.Name : Product.Current.Name + " (" + AppPaths.Profile + ")";

        /// <summary>The command written under Run, and the sync's first
        /// argument when signed-in catch-up launches it.
        /// </summary>
        public const string StartupFlag = "--startup";

        /// <summary>The exact command line the Run value should hold.</summary>
        public static string CommandFor(string exePath, string? profile)
        {
            // The path is quoted so a location containing spaces still parses as one executable.
            var cmd = "\"" + exePath + "\"";
            // The profile is not quoted, so a profile name containing spaces would split into
            // extra arguments.
            if (!string.IsNullOrWhiteSpace(profile)) cmd += " --profile " + profile;
            return cmd + " " + StartupFlag;
        }

        /// <summary>The command for the running executable and its profile.</summary>
        public static string ExpectedCommand()
            => CommandFor(Environment.ProcessPath ?? "",
                AppPaths.IsProduction ? null : AppPaths.Profile);

        /// <summary>Whether a stored Run value is the command this build would
        /// have written. Case and outer whitespace are ignored: Windows and
        /// this file both treat the value that way. What is NOT ignored is
        /// anything inside it - a different profile or a different path is
        /// exactly the divergence worth repairing.
        /// </summary>
        public static bool Matches(string? stored, string expected)
            => string.Equals((stored ?? "").Trim(), expected.Trim(),
                StringComparison.OrdinalIgnoreCase);

        public static bool IsEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
                // Any value under this name counts as enabled, even a stale one; use Current with
                // Matches to tell them apart.
                return key?.GetValue(ValueName) is not null;
            }
            catch { return false; }
        }

        /// <summary>null when there is no entry - distinct from an entry that
        /// exists but is stale, which callers need to tell apart.
        /// </summary>
        public static string? Current()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
                return key?.GetValue(ValueName) as string;
            }
            catch { return null; }
        }

        /// <summary>Brings the Run value into the asked-for state and says what
        /// it did, or returns null when nothing had to change. Safe to call
        /// repeatedly. A stale value is rewritten with the expected command.
        /// </summary>
        public static string? Sync(bool wanted)
        {
            // Both values are read before any change, so the returned message describes the state
            // found, not the state left.
            var expected = ExpectedCommand();
            var current = Current();
            try
            {
                if (!wanted)
                {
                    // Turning off an absent entry is a no-op and returns null, so repeated calls
                    // stay quiet.
                    if (current is null) return null;
                    using var k = Registry.CurrentUser.OpenSubKey(RunKey, true);
                    k?.DeleteValue(ValueName, false);
                    return "Start at sign-in: turned off.";
                }

                // A present but non-matching value falls through and is overwritten; this is the
                // repair case.
                if (current is not null && Matches(current, expected)) return null;

                using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
                key?.SetValue(ValueName, expected, RegistryValueKind.String);
                return current is null
                    ? "Start at sign-in: turned on."
                    : "Start at sign-in: entry updated for this build's location.";
            }
            catch (Exception e)
            {
                // Registry failures are reported as text rather than thrown, so a caller at
                // startup never crashes on a locked-down key.
                return "Start at sign-in: could not be changed (" + e.Message + ").";
            }
        }
    }
}
