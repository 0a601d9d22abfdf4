using System;
using System.Diagnostics;
using System.IO;

namespace ZenvoFen.Companion.Shared
{
    // Starts the Momentum Companion that setup installed for this user.
    public static class VerifiedCompanion
    {
        // The Companion starts in the Windows tray, without its window, when it is given this argument.
        public const string BackgroundArgument = "--background";

        private static string ExePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\ZenvoFen\\CompanionBeta\\ZenvoFen.Companion.exe"); }
        }

        public static bool IsInstalled
        {
            get { return File.Exists(ExePath); }
        }

        public static void Start(bool background)
        {
            string exe = ExePath;
            if (!File.Exists(exe)) throw new FileNotFoundException("Momentum Companion is not installed on this computer. Run its installer.", exe);
            var start = new ProcessStartInfo(exe, background ? BackgroundArgument : "") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            using (Process.Start(start)) { }
        }
    }
}
