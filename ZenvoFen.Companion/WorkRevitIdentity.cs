using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace ZenvoFen.Companion
{
    /// <summary>Names a running work application by what cannot be reused: its process,
    /// its start time and its program file.</summary>
    internal static class WorkRevitIdentity
    {
        /// <summary>The identity of a Navisworks (Roamer.exe by Autodesk) process; null for any other process.</summary>
        internal static string VerifyNavis(int processId)
        {
            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    var file = process.MainModule.FileName;
                    if (!string.Equals(Path.GetFileName(file), "Roamer.exe", StringComparison.OrdinalIgnoreCase)) return null;
                    var company = FileVersionInfo.GetVersionInfo(file).CompanyName ?? "";
                    if (company.IndexOf("Autodesk", StringComparison.OrdinalIgnoreCase) < 0) return null;
                    return processId.ToString(CultureInfo.InvariantCulture) + "|"
                        + process.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) + "|" + file;
                }
            }
            catch (Exception) { return null; }
        }
    }
}
