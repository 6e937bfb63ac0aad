/*
 * Keeps a growing .ics file of past events. Merge takes an event list, keeps the events that ended
 * at least SettleHours ago, and folds them into the stored records, keyed by their id with any
 * '::digits' suffix removed. It then rewrites the whole file through ToIcs. A named mutex
 * serialises merges, and a merge that cannot read every stored record writes nothing. Load and
 * Stats read the file back ordered by start, and Export copies its bytes elsewhere.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BelsaLor;

/// <summary>
/// A local .ics archive of past events, grown from each feed once an event
/// has settled.
/// </summary>
public static class EventArchive
{
    public const int SettleHours = 24;
    public const int LockSeconds = 10;

    /// <summary>
    /// The Local\ prefix scopes the named mutex to the current session, so processes in that
    /// session share one lock.
    /// </summary>
    static string MutexName => "Local\\" + Product.Current.Name + "ArchiveFile";

    static readonly Regex RowId = new Regex("::\\d+", RegexOptions.Compiled);

    public static string PathFor(string cacheDir) => Path.Combine(cacheDir, "archive.ics");

    public static bool HasPassed(CalEvent e, DateTime now)
    {
        // Uses End, or Start when End is missing; with neither, the event never passes. Example:
        // an end at 10:00 passes at 10:00 the next day.
        var end = e.End ?? e.Start;
        return end.HasValue && now >= end.Value.AddHours(SettleHours);
    }

    /// <summary>
    /// Removes every '::' plus digits run, so 'abc::12' and 'abc::34' share the key 'abc'; a null
    /// id gives the empty key.
    /// </summary>
    internal static string KeyOf(string uid) => RowId.Replace(uid ?? "", "");

    static bool SameRecord(CalEvent a, CalEvent b) =>
        a.Start == b.Start
        && a.End == b.End
        && a.AllDay == b.AllDay
        && string.Equals(a.Summary, b.Summary, StringComparison.Ordinal)
        && string.Equals(a.Location, b.Location, StringComparison.Ordinal)
        && string.Equals(a.Description, b.Description, StringComparison.Ordinal);

    /// <summary>
    /// Adds the settled events of <paramref name="current"/> to the archive.
    /// Returns the archive's record count, how many were added, and whether
    /// the merge ran.
    /// </summary>
    public static (int Total, int Added, bool Merged) Merge(string path, IReadOnlyList<CalEvent> current)
    {
        using var mutex = new Mutex(false, MutexName);
        var taken = false;
        try
        {
            try
            {
                taken = mutex.WaitOne(TimeSpan.FromSeconds(LockSeconds));
            }
            catch (AbandonedMutexException)
            {
                // WaitOne still grants ownership of an abandoned mutex, so it counts as taken and
                // must be released in finally.
                taken = true;
            }
            if (!taken)
            {
                Logger.Log($"Archive merge SKIPPED: could not take the archive lock within {LockSeconds}s. Nothing was written; the next changed feed merges " +
                           "the same events, which is the whole feed and not a delta.");
                return (0, 0, false);
            }

            var byKey = new Dictionary<string, CalEvent>(StringComparer.Ordinal);
            var duplicates = 0;
            if (File.Exists(path))
            {
                var text = File.ReadAllText(path);
                var stored = IcsParser.ParseAll(text);
                var blocks = CountVeventBlocks(text);
                // Fewer parsed records than raw BEGIN:VEVENT markers means some records could not
                // be read; rewriting would lose them, so the merge stops here.
                if (stored.Count < blocks)
                {
                    Logger.Log($"Archive merge SKIPPED: archive.ics holds {blocks} record(s) but only {stored.Count} could be read. Rewriting now would permanently drop the " +
                               "unreadable one(s), so nothing was written. The archive needs a human look before it will grow again; syncing is unaffected.");
                    return (blocks, 0, false);
                }
                foreach (var record in stored)
                {
                    var key = KeyOf(record.Uid);
                    if (byKey.ContainsKey(key))
                        duplicates++;
                    // A later stored record with the same key replaces the earlier one. Counting
                    // these forces a rewrite that drops the extras even when nothing new arrives.
                    byKey[key] = record;
                }
            }

            var now = DateTime.Now;
            var added = 0;
            var corrected = 0;
            foreach (var e in current)
            {
                if (!HasPassed(e, now))
                    continue;
                var key = KeyOf(e.Uid);
                if (!byKey.TryGetValue(key, out var existing))
                {
                    byKey[key] = e;
                    added++;
                }
                else if (!string.Equals(existing.Uid, e.Uid, StringComparison.Ordinal) && !SameRecord(existing, e))
                {
                    byKey[key] = e;
                    corrected++;
                }
            }

            // With nothing to change, the file is left untouched and the stored count is still
            // reported as merged.
            if (added == 0 && corrected == 0 && duplicates == 0)
                return (byKey.Count, 0, true);

            if (duplicates > 0)
                Logger.Log($"Archive: {duplicates} duplicate record(s) merged - {FeedProvider.Current.ServerName} had reissued " +
                           "the same day under a new id. See BELSALOR-REVIEW-20260813-ARCHIVE-DUPLICATES.md.");
            if (corrected > 0)
                Logger.Log($"Archive: {corrected} past event(s) corrected from the current feed.");

            var ordered = byKey.Values.OrderBy(v => v.Start ?? DateTime.MaxValue).ToList();
            AtomicFile.Write(path, new UTF8Encoding(false).GetBytes(ToIcs(ordered)));
            return (byKey.Count, added, true);
        }
        finally
        {
            // Releases only a mutex this thread owns; calling ReleaseMutex on one it does not hold
            // throws.
            if (taken)
                mutex.ReleaseMutex();
        }
    }

    internal static int CountVeventBlocks(string icsText)
    {
        const string marker = "BEGIN:VEVENT";
        var count = 0;
        var index = 0;
        // Ordinal, non-overlapping scan; an empty text gives 0.
        while ((index = icsText.IndexOf(marker, index, StringComparison.Ordinal)) >= 0)
        {
            count++;
            index += marker.Length;
        }
        return count;
    }

    public static bool Export(string archivePath, string exportPath)
    {
        // Returns false for a blank target, a missing archive or a failed copy; copy errors are
        // logged, not thrown.
        if (string.IsNullOrWhiteSpace(exportPath))
            return false;
        if (!File.Exists(archivePath))
            return false;
        try
        {
            AtomicFile.Write(exportPath, File.ReadAllBytes(archivePath));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Log(FeedProvider.Current.ArchiveName + " export failed (continuing): " + ex.Message);
            return false;
        }
    }

    public static List<CalEvent> Load(string path)
    {
        // A missing file gives an empty list; results are sorted by start, with undated records
        // last.
        if (!File.Exists(path))
            return new List<CalEvent>();
        return IcsParser.ParseAll(File.ReadAllText(path))
            .OrderBy(e => e.Start ?? DateTime.MaxValue)
            .ToList();
    }

    /// <summary>Record count, file size, and first and last start dates.</summary>
    public static (int Count, long Bytes, DateTime? First, DateTime? Last) Stats(string path)
    {
        // Any error yields the all-empty result. Count includes records without a start, while
        // First and Last come only from records that have one.
        try
        {
            if (!File.Exists(path))
                return (0, 0L, null, null);
            var events = Load(path);
            var starts = events.Where(e => e.Start.HasValue).Select(e => e.Start!.Value).ToList();
            var size = new FileInfo(path).Length;
            DateTime? first = starts.Count > 0 ? starts.Min() : null;
            DateTime? last = starts.Count > 0 ? starts.Max() : null;
            return (events.Count, size, first, last);
        }
        catch
        {
            return (0, 0L, null, null);
        }
    }

    public static string ToIcs(IEnumerable<CalEvent> events)
    {
        var sb = new StringBuilder();
        sb.Append("BEGIN:VCALENDAR\r\n");
        sb.Append("VERSION:2.0\r\n");
        sb.Append("PRODID:" + Product.Current.ArchiveProdId + "\r\n");
        sb.Append("CALSCALE:GREGORIAN\r\n");
        sb.Append("METHOD:PUBLISH\r\n");
        // One UTC DTSTAMP is shared by every event written in this call.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        foreach (var e in events)
            WriteEvent(sb, e, stamp);
        sb.Append("END:VCALENDAR\r\n");
        return sb.ToString();
    }

    static void WriteEvent(StringBuilder sb, CalEvent e, string stamp)
    {
        sb.Append("BEGIN:VEVENT\r\n");
        Fold(sb, "UID:" + e.Uid);
        Fold(sb, "DTSTAMP:" + stamp);

        // The date-only form needs AllDay and a midnight start, and a missing start counts as
        // midnight. An all-day event that starts at any other time is written with times.
        var dateOnly = e.AllDay && (e.Start?.TimeOfDay ?? TimeSpan.Zero) == TimeSpan.Zero;
        if (dateOnly)
        {
            var start = (e.Start ?? DateTime.Today).Date;
            var end = (e.End ?? start.AddDays(1)).Date;
            // Keeps the exclusive end after the start: an all-day event whose end falls on its
            // start date gets an end of start plus one day.
            if (end <= start)
                end = start.AddDays(1);
            Fold(sb, "DTSTART;VALUE=DATE:" + start.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            Fold(sb, "DTEND;VALUE=DATE:" + end.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        }
        else
        {
            // Times carry no Z or TZID, so they are floating local times; a missing start becomes
            // now, and a missing end becomes one hour after the start.
            var start = e.Start ?? DateTime.Now;
            var end = e.End ?? start.AddHours(1);
            Fold(sb, "DTSTART:" + start.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture));
            Fold(sb, "DTEND:" + end.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture));
        }

        if (!string.IsNullOrEmpty(e.Summary))
            Fold(sb, "SUMMARY:" + Esc(e.Summary));
        if (!string.IsNullOrEmpty(e.Description))
            Fold(sb, "DESCRIPTION:" + Esc(e.Description));
        if (!string.IsNullOrEmpty(e.Location))
            Fold(sb, "LOCATION:" + Esc(e.Location));
        sb.Append("END:VEVENT\r\n");
    }

    /// <summary>
    /// Backslashes are doubled first so the backslashes added by later escapes are not doubled
    /// again. CR is dropped and LF becomes \n, so 'a,b' followed by CRLF and 'c' becomes 'a\,b\nc'.
    /// </summary>
    static string Esc(string s) =>
        (s ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r", "").Replace("\n", "\\n");

    static void Fold(StringBuilder sb, string line)
    {
        // The first line holds 73 characters and each continuation holds a space plus up to 72.
        // Example: a 150-character line gives 73, then 72, then 5.
        if (line.Length <= 73)
        {
            sb.Append(line).Append("\r\n");
            return;
        }
        sb.Append(line, 0, 73).Append("\r\n");
        var pos = 73;
        while (pos < line.Length)
        {
            var take = Math.Min(72, line.Length - pos);
            sb.Append(' ').Append(line, pos, take).Append("\r\n");
            pos += take;
        }
    }
}
