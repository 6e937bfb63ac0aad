using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BelsaLor
{
    /// <summary>The outcome of reading a licence, and what to tell the user about it.</summary>
    public sealed record LicenceStatus(LicenceState State, string? Subject, DateTimeOffset? Expires, int DaysLeft, string Detail)
    {
        /// <summary>A build that checks no licences syncs, and so does a valid licence.</summary>
        public bool AllowsSync => State is LicenceState.NotConfigured or LicenceState.Valid;

        /// <summary>
        /// Counts as soon only while valid; with WarnWithinDays at 3, a DaysLeft of 3, 2, 1 or 0
        /// warns and 4 does not.
        /// </summary>
        public bool ExpiringSoon => State == LicenceState.Valid && DaysLeft <= Licence.WarnWithinDays;
    }

    /// <summary>Reads and verifies the signed licence file.</summary>
    public static class Licence
    {
        /// <summary>The licence public key.</summary>
        public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEce1tliNIuV96y48ZXcJF3ny19+E0\nFoCVvc4XV6EzPrwtxuSgihlMqBvq0qH28c6JaZVxrRWcEuK5vW2pgtFPGA==\n-----END PUBLIC KEY-----\n";


        public const string Header = "BELSALOR-LICENCE-1";
        public const string Separator = "--";
        public const string Algorithm = "ecdsa-p256-sha256";

        /// <summary>The fingerprint value that makes a licence valid on any PC.</summary>
        public const string AnyMachine = "any";

        /// <summary>The warning counts whole days left, not the fraction - a 3.4-day grant is not 3.4 of anything.</summary>
        public const int WarnWithinDays = 3;

        /// <summary>How far in the future an issue date may lie before the
        /// licence counts as not yet valid.</summary>
        public static readonly TimeSpan FutureSkew = TimeSpan.FromDays(1);

        /// <summary>The single decision. Everything that uses or reports the
        /// licence goes through here - the sync gate, Status, Verify. A second
        /// rule somewhere else would let those three disagree with each other,
        /// which is worse than the feature being absent.
        /// </summary>
        public static LicenceStatus Read(string? text, string publicKeyPem, DateTimeOffset now, string machine)
        {
            // An empty key is checked before the file, so a build with no key reports
            // NotConfigured even when no licence file exists.
            if (string.IsNullOrWhiteSpace(publicKeyPem))
                return new LicenceStatus(LicenceState.NotConfigured, null, null, 0,
                    "This build does not check licences.");

            // Null means no file at all; an empty or garbled file falls through and is reported as
            // Unreadable instead.
            if (text is null)
                return new LicenceStatus(LicenceState.Missing, null, null, 0,
                    Product.Current.Name + " has not been licensed on this PC yet, so it is not syncing.");

            // CRLF is normalised before the split and before the signature is
            // hashed: a file that round-trips through a text-mode transfer
            // must still verify.
            var normalised = text.Replace("\r\n", "\n").Replace("\r", "\n");
            // The separator must sit on a line of its own, with a newline on both sides, so a "--"
            // inside a field value does not split the file.
            var split = normalised.IndexOf("\n" + Separator + "\n", StringComparison.Ordinal);
            if (!normalised.StartsWith(Header + "\n", StringComparison.Ordinal) || split < 0)
                return new LicenceStatus(LicenceState.Unreadable, null, null, 0,
                    "The licence file is not in a form " + Product.Current.Name + " recognises.");

            // The signed part runs through the newline just before the separator, so the bytes
            // verified end in "\n" and exclude the separator line.
            var unsigned = normalised[..(split + 1)];
            // Skips the "\n--\n" marker: Separator.Length plus the two newlines around it.
            var signatureBlock = normalised[(split + Separator.Length + 2)..];

            // Fields are read before the signature is checked so that refusals can still name the
            // subject and expiry, but none of them decides a Valid result until the signature
            // passes.
            var subject = Field(unsigned, "subject");
            var expires = ParseUtc(Field(unsigned, "expires"));
            var issued = ParseUtc(Field(unsigned, "issued"));
            var alg = Field(unsigned, "alg");
            var fingerprint = Field(unsigned, "fingerprint");

            // A missing alg line is accepted and treated as the one algorithm this build knows;
            // only a different named algorithm is refused.
            if (alg is not null && !alg.Equals(Algorithm, StringComparison.OrdinalIgnoreCase))
                return new LicenceStatus(LicenceState.Unreadable, subject, expires, 0,
                    "This licence needs a newer version of " + Product.Current.Name + ".");

            // The signature is looked up only after the separator, so a "signature:" line in the
            // signed part is never used.
            var sigText = Field(signatureBlock, "signature");
            if (sigText is null)
                return new LicenceStatus(LicenceState.Unreadable, subject, expires, 0,
                    "The licence file has no signature.");

            byte[] signature;
            try { signature = Convert.FromBase64String(sigText); }
            catch { return new LicenceStatus(LicenceState.Unreadable, subject, expires, 0, "The licence signature is not readable."); }

            // A licence the key cannot check is "unreadable on this build",
            // not an opinion about the licence.
            bool good;
            try
            {
                // A key that will not import and a signature the key rejects are kept apart: the
                // first throws here and becomes Unreadable, the second returns false and becomes
                // Invalid.
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportFromPem(publicKeyPem.AsSpan());
                good = ecdsa.VerifyData(Encoding.UTF8.GetBytes(unsigned), signature,
                    HashAlgorithmName.SHA256);
            }
            catch
            {
                return new LicenceStatus(LicenceState.Unreadable, subject, expires, 0,
                    "The licence could not be checked on this PC.");
            }
            // No field is trusted past this point unless the signature covered it.
            if (!good)
                return new LicenceStatus(LicenceState.Invalid, subject, expires, 0,
                    "This licence file has been altered, or was not issued by "
                    + Product.Current.Name + ".");

            // A licence with no expiry is refused: accepting one means one
            // pasted file could not be revoked on a PC that still trusts it.
            if (expires is null)
                return new LicenceStatus(LicenceState.Unreadable, subject, null, 0,
                    "The licence does not say when it expires.");

            // Only an issue date more than FutureSkew ahead is refused, which allows for a clock
            // up to a day slow. A missing or unparseable issued field skips the check.
            if (issued is not null && issued.Value - now > FutureSkew)
                return new LicenceStatus(LicenceState.NotYetValid, subject, expires, 0,
                    "This licence starts in the future. Check the date and time on this PC.");

            // An empty or missing fingerprint, or "any", matches every PC. Because ThisMachine
            // returns "" when it cannot read the GUID, a fingerprinted licence then counts as
            // WrongMachine.
            if (fingerprint is not null && fingerprint.Length > 0
                && !fingerprint.Equals(AnyMachine, StringComparison.OrdinalIgnoreCase)
                && !fingerprint.Equals(machine, StringComparison.OrdinalIgnoreCase))
                return new LicenceStatus(LicenceState.WrongMachine, subject, expires, 0,
                    "This licence belongs to a different PC. Release it there, or ask for it to be moved to this one.");

            // Truncation, never rounding, so a 3.6-day tail is not "4 days".
            int daysLeft = (int)Math.Floor((expires.Value - now).TotalDays);

            // The expiry instant itself is still valid. Once past it, daysLeft is negative; for
            // example, 1.5 days past floors to -2.
            if (now > expires.Value)
                return new LicenceStatus(LicenceState.Expired, subject, expires, daysLeft,
                    $"The {Product.Current.Name} subscription has ended. Your {FeedProvider.Current.EventNounPlural} are still in your "
                    + "calendar, but they are no longer being updated.");

            // A valid licence carries an empty Detail; callers read DaysLeft and ExpiringSoon for
            // any warning.
            return new LicenceStatus(LicenceState.Valid, subject, expires, daysLeft, "");
        }

        /// <summary>Reads it from wherever this PC keeps it. A missing file is
        /// not an error - it is how a legitimate unlicensed install looks.
        /// </summary>
        public static LicenceStatus Current()
            => Read(ReadFileOrNull(AppPaths.Licence), PublicKeyPem, DateTimeOffset.UtcNow, ThisMachine());

        /// <summary>A short identifier for this machine, never the raw GUID. The
        /// raw value ends up in a plain-text log and in a paste of it, and a
        /// fingerprint that identifies a person is worth less than one that
        /// only has to match.
        /// </summary>
        public static string ThisMachine()
        {
            try
            {
                // MachineGuid is read from the 64-bit or 32-bit view of HKLM according to how the
                // process runs, and it is per-PC, not per-user.
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var raw = key?.GetValue("MachineGuid") as string ?? "";
                // An empty or missing GUID yields "", never a hash of nothing, so every PC without
                // a GUID does not share one fingerprint.
                if (raw.Trim().Length == 0) return "";
                // The fixed prefix and the lower-casing make the same GUID hash to the same value
                // in any case. Only the first 8 bytes are kept, giving 16 hex characters.
                var hash = System.Security.Cryptography.SHA256.HashData(
                    Encoding.UTF8.GetBytes("BelsaLor-machine-v1:" + raw.Trim().ToLowerInvariant()));
                return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
            }
            catch { return ""; }
        }

        static string? ReadFileOrNull(string path)
        {
            // An unreadable file is treated like an absent one, so it reports Missing rather than
            // Unreadable.
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch { return null; }
        }


        static DateTimeOffset? ParseUtc(string? s)
        {
            if (s is null) return null;
            // A date with no offset is read as UTC, so a licence file means the same instant on
            // every PC's time zone.
            return DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var d) ? d : null;
        }

        /// <summary>
        /// The first matching line wins, and names are matched case-insensitively. Because this is
        /// a prefix match, a field named "subject" would also match a line such as "subjectx:".
        /// </summary>
        internal static string? Field(string block, string name)
        {
            foreach (var line in block.Split('\n'))
            {
                var t = line.Trim();
                if (t.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                    return t.Substring(name.Length + 1).Trim();
            }
            return null;
        }
    }
}
