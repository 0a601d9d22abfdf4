/*
 * Decides whether a process is on a fixed allow-list of work applications, matching process names
 * without regard to case. IsForegroundSupported asks Windows for the foreground window, finds the
 * process that owns it, and checks that process's name against the same list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Momentum.Core
{
    /// <summary>
    /// The v1 supported app set. This is a workflow boundary, not a registry of every app
    /// that could be inspected.
    /// </summary>
    internal static class SupportedWorkApplication
    {
        internal const string PolicyId = "revit-navisworks-outlook-verified-pdf-meetings-v2";

        /// <summary>
        /// Entries are process names without the .exe extension, which is how Process.ProcessName
        /// reports them.
        /// </summary>
        private static readonly HashSet<string> Allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Revit", "Outlook", "olk", "Revu", "Revu32",
            "Acrobat", "AcroRd32", "SumatraPDF",
            "FoxitPDFReader", "FoxitReader",
            "PDFXEdit", "PDFXCview", "NitroPDF", "NitroPDFReader", "PDFPro"
        };

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        internal static bool IsSupportedProcess(string processName)
            => !string.IsNullOrWhiteSpace(processName) && Allowed.Contains(processName);

        /// <summary>Null means the foreground process could not be identified.</summary>
        internal static bool? IsForegroundSupported()
        {
            try
            {
                var foreground = GetForegroundWindow();
                // A zero window, a failed thread lookup or a zero process id all return null, not
                // false, so callers can tell "unknown" apart from "unsupported".
                if (foreground == IntPtr.Zero ||
                    GetWindowThreadProcessId(foreground, out uint processId) == 0 ||
                    processId == 0)
                    return null;
                // If the process exits before it can be opened, the exception is caught and the
                // method also returns null.
                using (var process = System.Diagnostics.Process.GetProcessById((int)processId))
                    return IsSupportedProcess(process.ProcessName);
            }
            catch { return null; }
        }
    }
}
