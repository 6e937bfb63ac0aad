namespace BelsaLor;

/// <summary>The result of reading the global options: the profile, what is left for the caller, or why it failed.</summary>
public sealed record ArgParse(string? Profile, string[] Rest, string? Error)
{
    public bool Ok => Error is null;
}

public static class CommandLine
{
    public const string ProfileFlag = "--profile";

    /// <summary>
    /// Takes --profile out of the list and leaves everything else for the caller. Any other option that is not
    /// in <paramref name="knownFlags"/> is an error rather than silently ignored.
    /// </summary>
    public static ArgParse Parse(IReadOnlyList<string> args, params string[] knownFlags)
    {
        // A failure returns no profile and no rest, so callers cannot act on a half-read command
        // line.
        static ArgParse Fail(string message) => new(null, Array.Empty<string>(), message);

        string? profile = null;
        var rest = new List<string>();
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            if (arg.Equals(ProfileFlag, StringComparison.OrdinalIgnoreCase))
            {
                if (profile is not null)
                    return Fail("--profile was given more than once.");
                // A following "--" token is taken as a missing name, not as the name itself.
                if (i + 1 >= args.Count || args[i + 1].StartsWith("--", StringComparison.Ordinal))
                    return Fail("--profile requires a name, for example:  --profile dev");

                var given = args[i + 1];
                var name = ProfileName.Sanitize(given);
                // Refused here because an empty name would otherwise fall back to the default
                // profile.
                if (name.Length == 0)
                    return Fail($"'{given}' is not a usable profile name. Only letters, digits, dash and underscore are kept, and that leaves nothing - which would silently mean the default profile.");

                profile = name;
                // Skips the name just consumed.
                i++;
            }
            else
            {
                // Only "--" options are checked against knownFlags; anything else is passed
                // through in order. Matching ignores case.
                if (arg.StartsWith("--", StringComparison.Ordinal) &&
                    !knownFlags.Any(k => k.Equals(arg, StringComparison.OrdinalIgnoreCase)))
                    return Fail($"Unrecognised option '{arg}'.");
                rest.Add(arg);
            }
        }

        return new ArgParse(profile, rest.ToArray(), null);
    }
}
