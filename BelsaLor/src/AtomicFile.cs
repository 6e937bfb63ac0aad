using System.Text;

namespace BelsaLor;

/// <summary>
/// Atomically writes a file: write to a temp file, flush, verify, then atomically replace.
/// </summary>
public static class AtomicFile
{
    public const int Attempts = 4;

    public static void Write(string path, string text)
    {
        // No byte-order mark, so the file starts exactly with the text.
        Write(path, new UTF8Encoding(false).GetBytes(text));
    }

    public static void Write(string path, byte[] bytes)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The temp file sits beside the target so the move stays on one volume; a leftover from an
        // earlier failed run is overwritten by FileMode.Create.
        var temp = path + ".tmp";
        try
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    WriteAndFlush(temp, bytes);
                    Verify(temp, bytes);
                    // Runs only after verification, so the real file is never replaced by a short
                    // or corrupt copy.
                    File.Move(temp, path, overwrite: true);
                    return;
                }
                catch (Exception ex) when (attempt < Attempts && (ex is IOException || ex is UnauthorizedAccessException))
                {
                    // A brief lock: wait a little longer each time, then give up below.
                    Thread.Sleep(attempt * 25);
                }
            }
        }
        catch
        {
            // Cleanup errors are swallowed so the original failure is what the caller sees.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            throw;
        }
    }

    private static void WriteAndFlush(string path, byte[] bytes)
    {
        using var f = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        f.Write(bytes, 0, bytes.Length);
        f.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Reads the file back and requires it to be byte-identical before we replace the real one.
    /// This catches a write that left a 0-byte or truncated file.
    /// </summary>
    private static void Verify(string path, byte[] expected)
    {
        var actual = File.ReadAllBytes(path);
        if (!actual.AsSpan().SequenceEqual(expected))
        {
            throw new IOException(
                $"Atomic write verification failed for {Path.GetFileName(path)}: {actual.Length} bytes on disk against {expected.Length} expected. " +
                "Nothing was moved into place."); // rides the Attempts retry above
        }
    }
}
