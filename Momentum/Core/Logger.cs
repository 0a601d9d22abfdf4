using System;
using System.Globalization;
using System.IO;

namespace Momentum.Core
{
    /// <summary>
    /// Thread-safe file log under %APPDATA%\Momentum\logs. Never throws: a failed
    /// write is dropped so logging can't take recording down with it.
    /// </summary>
    public static class Logger
    {
        private static readonly object _gate = new object();
        private static string _dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Momentum", "logs");

        private static string LogPath => Path.Combine(_dir, "momentum-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");

        public static void Init(string dir)
        {
            if (!string.IsNullOrWhiteSpace(dir)) lock (_gate) _dir = dir;
            Info("Logger started");
        }

        public static void Info(string message) => Write("INFO", message, null);

        public static void Warn(string message, Exception ex = null) => Write("WARN", message, ex);

        public static void Error(string message, Exception ex) => Write("ERROR", message, ex);

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                         + " [" + level + "] " + message
                         + (ex != null ? Environment.NewLine + "    " + ex : "")
                         + Environment.NewLine;
                lock (_gate)
                {
                    Directory.CreateDirectory(_dir);
                    File.AppendAllText(LogPath, line);
                }
            }
            catch
            {
                // Logging must never break the add-in.
            }
        }
    }
}
