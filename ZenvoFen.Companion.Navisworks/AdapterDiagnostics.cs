/*
 * Appends one-line diagnostic records to a size-capped log file under the user's local application
 * data. Writes are serialised by a lock, and any failure is swallowed so logging never throws to
 * the caller. Each record is cut to 1500 characters with its line breaks flattened, and an
 * identical record repeated within a minute of the last write is dropped.
 */
using System;
using System.IO;
using System.Text;

namespace ZenvoFen.Companion.Navisworks
{
    internal static class AdapterDiagnostics
    {
        private static readonly object Gate = new object();
        private static string lastMessage;
        private static DateTime lastWrite;

        public static void Record(string phase, string detail)
        {
            try
            {
                lock (Gate)
                {
                    string message = ImportPolicy.Limit(phase + ": " + detail, 1500).Replace('\r', ' ').Replace('\n', ' ');
                    // Suppresses repeats: the same text written again within one minute of the
                    // last write is skipped, so one failure repeating in a loop adds at most one
                    // line a minute.
                    if (message == lastMessage && DateTime.UtcNow - lastWrite < TimeSpan.FromMinutes(1)) return;
                    // Deliberately not the local-data root: "Reset companion data" deletes that folder and
                    // would erase the field evidence recorded before a crash or a reset.
                    string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenvoFen", "CompanionBeta", "logs");
                    Directory.CreateDirectory(directory);
                    string current = Path.Combine(directory, "Navisworks-2026.log");
                    // Rotates once the file passes 256 KiB: the current log becomes the single
                    // .previous copy, replacing any older one, so the logs stay near two files'
                    // worth.
                    if (File.Exists(current) && new FileInfo(current).Length > 256 * 1024)
                    {
                        string previous = current + ".previous";
                        if (File.Exists(previous)) File.Delete(previous);
                        File.Move(current, previous);
                    }
                    File.AppendAllText(current, DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine, Encoding.UTF8);
                    lastMessage = message;
                    lastWrite = DateTime.UtcNow;
                }
            }
            catch { }
        }
    }
}
