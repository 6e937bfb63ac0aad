using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace BelsaLor
{

    public static class Logger
    {
        /// <summary>The size at which the log is moved aside to ".old".</summary>
        public const long MaxBytes = 5L * 1024 * 1024;

        /// <summary>The failures are logged in full for this long, then
        /// summarised.
        /// </summary>
        public const int FirstFailuresLogged = 3;

        // Named per product so the two builds can never contend on the same
        // lock, and so the name is valid on every build (the apostrophe in
        // "VELRANEX's" is not a legal kernel-object name).
        static string RotateMutexName => @"Local\" + Product.Current.Name + "LogRotate";

        public static Action<string>? Echo { get; set; } = Console.WriteLine;

        public static void Log(string msg)
        {
            // Local time is used, and it is stamped before the write; lines from two processes can
            // land out of order.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {msg}";
            // The echo runs even when the file write later fails, so console output never depends
            // on disk access.
            Echo?.Invoke(line);
            try
            {
                Directory.CreateDirectory(AppPaths.Root);
                // Rotation is checked before every append, so a line is never lost to a move; at
                // worst the file exceeds MaxBytes by one line.
                RotateIfLarge();
                File.AppendAllText(AppPaths.Log, line + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>What a user copies when something is off. No filesystem
        /// admin is needed to find these: they are in the folder the app
        /// says it uses, and it never touches the case data.
        /// </summary>
        public static string[] Tail(int lines = 20)
        {
            try
            {
                var path = AppPaths.Log;
                if (!File.Exists(path)) return Array.Empty<string>();
                // Read only the end of the file, not the whole thing - this
                // runs on the UI side (the Activity window) and the file can
                // grow to MaxBytes. 64 KB comfortably holds 20 lines.
                // ReadWrite|Delete, not just ReadWrite: a status refresh or a
                // second "Show recent activity" opening must not fail with a
                // sharing violation against the sync writing this file.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // A seek can land in the middle of a multi-byte UTF-8 sequence. Its damage stays
                // in the first line, which is dropped below.
                var tailed = fs.Length > TailWindowBytes;
                if (tailed) fs.Seek(-TailWindowBytes, SeekOrigin.End);
                using var sr = new StreamReader(fs);
                var whole = sr.ReadToEnd().Split('\n');
                // The first line of a tail that does not begin at the file's
                // start may be cut mid-way.
                int first = tailed ? 1 : 0;
                var taken = new List<string>(lines);
                // Walks back from the end and stops at `lines`, so a 64 KB window holding fewer
                // lines returns what it has.
                for (int i = whole.Length - 1; i >= first && taken.Count < lines; i--)
                {
                    var ln = whole[i].TrimEnd('\r');
                    // Only the final empty piece is skipped; blank lines inside the log are kept.
                    if (i == whole.Length - 1 && ln.Length == 0) continue; // trailing newline
                    taken.Add(ln);
                }
                taken.Reverse();
                return taken.ToArray();
            }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>Small on purpose: Tail needs only the last 20 lines, and
        /// a window much larger than that only slows the read down.
        /// </summary>
        public const int TailWindowBytes = 64 * 1024;

        /// <summary>Serialised across processes, because two processes passing
        /// the size check at once is the normal case, and the loser's move
        /// then deletes the surviving lines. When the lock cannot be had in
        /// time, the rotation is left to the next log line.
        /// </summary>
        public static void RotateIfLarge()
        {
            try
            {
                var path = AppPaths.Log;
                var info = new FileInfo(path);
                if (!info.Exists || info.Length < MaxBytes) return;

                // A named mutex, not a file lock, is used so the log file stays free for other
                // writers during the move.
                using var lockMutex = new Mutex(false, RotateMutexName);
                bool have = false;
                try
                {
                    try { have = lockMutex.WaitOne(TimeSpan.FromSeconds(2)); }
                    catch (AbandonedMutexException) { have = true; } // a dead holder is data, not a deadlock

                    if (!have) return;

                    // Double-check under the lock: another process may have
                    // just moved the log away.
                    info.Refresh();
                    if (!info.Exists || info.Length < MaxBytes) return;

                    var old = path + ".old";
                    // Only one generation is kept: the previous .old is discarded. Disk use
                    // therefore stays near 2 x MaxBytes.
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(path, old);
                }
                finally { if (have) lockMutex.ReleaseMutex(); }
            }
            catch { }
        }
    }
}
