/*
 * Writes a session JSON as UTF-8 without BOM into a ".tmp" sibling, flushes it to disk, then swaps
 * it over the destination with File.Replace, or moves it into place when no destination exists.
 * Callers such as ActivityLog.TryPersist catch the exceptions it throws. The optional beforeCommit
 * callback receives the pending path after the flush and before the swap.
 */
using System;
using System.IO;
using System.Text;

namespace Momentum.Core
{
    internal static class AtomicSessionFile
    {
        internal static void Write(string path, string json,
            Action<string> beforeCommit = null)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("A session file path is required.", nameof(path));
            if (json == null) throw new ArgumentNullException(nameof(json));
            var destination = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            var pending = destination + ".tmp";
            var bytes = new UTF8Encoding(false).GetBytes(json);
            using (var output = new FileStream(pending, FileMode.Create,
                FileAccess.Write, FileShare.None))
            {
                output.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to the disk, not just the OS cache, before the
                // rename step runs.
                output.Flush(true);
            }
            beforeCommit?.Invoke(pending);
            // File.Replace preserves the previous complete snapshot if the
            // destination is locked or replacement fails, unlike delete-then-move.
            if (File.Exists(destination))
                File.Replace(pending, destination, null);
            else
                File.Move(pending, destination);
        }
    }
}
