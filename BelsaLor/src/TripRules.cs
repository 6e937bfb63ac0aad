using System;

namespace BelsaLor
{
    public static class TripRules
    {
        /// <summary>Whether newCode renames oldCode: either one more
        /// upper-case letter appended, or the final letter swapped for
        /// another upper-case letter ("BN" to "BR").
        /// </summary>
        public static bool IsRelettering(string newCode, string oldCode)
        {
            // An empty code never renames and is never renamed.
            if (string.IsNullOrEmpty(newCode) || string.IsNullOrEmpty(oldCode))
                return false;

            // A genuine ADDITION: one more letter at the end. Covers the
            // suffix-append case ("BN" -> "BNB") and never mistakes the
            // reverse direction for one ("BNB" -> "BN" must NOT rename).
            if (newCode.Length == oldCode.Length + 1
                && newCode.StartsWith(oldCode, StringComparison.Ordinal)
                && char.IsAsciiLetterUpper(newCode[^1]))
                return true;

            // The same code with its final letter changed.
            if (newCode.Length == oldCode.Length && newCode.Length > 1
                && newCode != oldCode
                && newCode[..^1] == oldCode[..^1]
                && char.IsAsciiLetterUpper(newCode[^1]) && char.IsAsciiLetterUpper(oldCode[^1]))
                return true;

            return false;
        }
    }
}
