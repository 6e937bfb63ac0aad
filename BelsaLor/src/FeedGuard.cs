namespace BelsaLor;

/// <summary>
/// The safety decision for an empty or cut-short feed: an empty calendar payload is never
/// read as "every event cancelled and removed". Kept as pure functions so they are testable
/// without a feed.
/// </summary>
public static class FeedGuard
{
    /// <summary>Log line the agent saves for an empty feed.</summary>
    public const string EmptyLogLine = "Feed empty - calendar left untouched (safety).";

    // Fail-reason sentences
    public const string EmptyFailReason = "Feed came back empty (zero events).";
    /// <summary>
    /// A cut-short feed blocks only removals; additions and updates still apply, as CutShortLogLine
    /// reports.
    /// </summary>
    public const string CutShortFailReason = "The feed arrived cut short - removals are held until a complete one arrives.";

    /// <summary>True for a zero-event feed (the safety case above); otherwise it is trustworthy.</summary>
    public static bool IsEmpty(int eventCount) => eventCount <= 0;

    /// <summary>The delete line's scale note: how many were deleted out of how many we own.
    /// Empty when nothing was deleted or nothing is owned.</summary>
    public static string DeleteScale(int deleted, int owned)
        => deleted > 0 && owned > 0 ? $" (of {owned} owned)" : "";

    /// <summary>What one strict feed check saw.
    ///
    /// <c>CutShort</c>: the feed is not terminated, a record was left open, or the record blocks
    /// do not add up to read + unreadable + incomplete. A cut-short feed withholds deletion for
    /// the whole fetch; additions and updates still run.
    /// </summary>
    public sealed record FeedCheck(int Blocks, int Read, int Unreadable, int Incomplete,
        bool Terminated, bool OpenBlock, IReadOnlyList<string> UnreadableUids)
    {
        /// <summary>
        /// None has zero blocks, so CutShort is false and Describe returns empty.
        /// </summary>
        public static readonly FeedCheck None = new(0, 0, 0, 0, false, false, Array.Empty<string>());

        /// <summary>
        /// Zero blocks is never cut short, so an empty feed is left to IsEmpty rather than reported
        /// here.
        /// </summary>
        public bool CutShort => Blocks > 0 && (!Terminated || OpenBlock
            || Blocks != Read + Unreadable + Incomplete);

        /// <summary>What was wrong with the feed, in words, "; "-separated.</summary>
        public string Describe()
        {
            var parts = new List<string>();
            // With no blocks, a missing terminator is not mentioned, which matches CutShort.
            if (Blocks > 0 && !Terminated) parts.Add("no END:VCALENDAR");
            if (OpenBlock) parts.Add("a record left open");
            if (Incomplete > 0) parts.Add($"{Incomplete} record(s) with no UID");
            if (Blocks > 0 && Blocks != Read + Unreadable + Incomplete)
                parts.Add($"{Blocks} records, {Read + Unreadable + Incomplete} accounted for");
            if (Unreadable > 0) parts.Add($"{Unreadable} record(s) unreadable");
            return string.Join("; ", parts);
        }
    }

    /// <summary>The accounting note appended to the fetch log line and to a
    /// cut-short failure reason, so a refused run says exactly what the feed delivered.</summary>
    public static string Accounting(FeedCheck? c)
        => c is { Unreadable: not 0 } or { Incomplete: not 0 } or { CutShort: true }
            ? " (" + (c.CutShort ? "CUT SHORT: " : "") + c.Describe() + ")" : "";

    /// <summary>Whether a feed event is protected from removal and rewriting: its uid is
    /// exactly one the parser withheld as unreadable, or a derived key of that record
    /// (<c>baseUid#1</c>, <c>baseUid#2</c>).</summary>
    public static bool IsProtected(string uid, IReadOnlyList<string> unreadableUids)
    {
        // Without a list of unreadable uids nothing is protected.
        if (string.IsNullOrEmpty(uid) || unreadableUids.Count == 0) return false;
        foreach (string u in unreadableUids)
            if (uid == u || uid.StartsWith(u + "#", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>The log line for a cut-short feed whose removals were held.</summary>
    public static string CutShortLogLine(FeedCheck c, int held)
        => "FEED CUT SHORT (" + c.Describe() + ") - " + held + " removal(s) HELD and nothing deleted; additions and "
        + "updates went in. The next complete feed clears this.";

    /// <summary>The log line when the feed has records but the reading options leave none to write.</summary>
    public static string FilteredToNothingLine(int records)
        => $"The feed has {records} record(s) but the reading options (Trips only) leave none to write - the calendar is updated to match.";
}
