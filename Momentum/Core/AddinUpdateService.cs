/*
 * Checks a fixed update manifest for a newer add-in version, downloads the installer into a temp
 * staging folder, verifies its SHA-256 checksum, and publishes the result through static
 * properties. RunStagedInstaller uses the staged file: it writes and starts a hidden PowerShell
 * helper that waits for Revit to exit, runs the installer silently and can reopen Revit.
 * RunStagedInstaller only acts after a check has set StagedInstaller. A per-user skip file
 * suppresses versions that are not mandatory. All state is static and shared by the whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Momentum.Core
{
    public static class AddinUpdateService
    {
        private const string ManifestUrl = "https://updates.example/downloads/momentum-latest.json";

        // Prevents the helper from being launched twice.
        private static bool _launched;

        public static bool UpdateReady { get; private set; }
        public static string AvailableVersion { get; private set; }
        public static string ReleaseNotes { get; private set; }
        public static bool Mandatory { get; private set; }
        public static string StagedInstaller { get; private set; }

        public static bool InstallOnExit { get; set; }

        /// <summary>
        /// Holds a single version string in the user's roaming application data folder.
        /// </summary>
        private static string SkipFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Momentum", "update-skip.txt");

        private static string StageDir =>
            Path.Combine(Path.GetTempPath(), "Momentum", "update");

        /// <summary>
        /// Catches every failure and logs it at Info level, so callers never see an exception. Any
        /// early return leaves UpdateReady and the other properties as they were.
        /// </summary>
        public static async Task CheckAndStageAsync(string runningVersion)
        {
            try
            {
                // Media/installer CDNs often return UTF-8 BOM; ParseFlatObject requires `{` first.
                var raw = await Http.GetStringAsync(ManifestUrl).ConfigureAwait(false);
                // Besides the BOM, this also strips zero-width spaces and ordinary whitespace
                // before the parser sees the body.
                raw = raw?.TrimStart('\uFEFF', '\u200B', ' ', '\t', '\r', '\n');
                if (string.IsNullOrEmpty(raw))
                {
                    // An empty body is treated as no update, without a warning.
                    return;
                }
                var manifest = JsonMini.ParseFlatObject(raw);
                if (manifest == null) return;

                var latest = manifest.TryGet("version");
                var url = manifest.TryGet("url");
                // Hyphens are removed so a checksum written as "AB-CD-…" compares equal to the
                // hyphen-free hex that HashMatches produces.
                var sha256 = (manifest.TryGet("sha256") ?? "").Replace("-", "").Trim();
                // Only a literal "true", in any case, makes the update mandatory; a missing field
                // defaults to "false".
                var mandatory = string.Equals(manifest.TryGet("mandatory", "false"), "true", StringComparison.OrdinalIgnoreCase);
                var notes = manifest.TryGet("notes");

                if (string.IsNullOrWhiteSpace(latest) || string.IsNullOrWhiteSpace(url)) return;
                // A download URL outside the fixed update prefix is ignored without a log entry.
                if (!url.StartsWith("https://updates.example/", StringComparison.OrdinalIgnoreCase))
                    return;
                if (string.IsNullOrEmpty(sha256))
                {
                    Logger.Warn("Update " + latest + ": manifest has no SHA-256 checksum — not staged");
                    return;
                }
                if (!IsNewer(latest, runningVersion)) return;
                // A mandatory version is staged even when the user has skipped it.
                if (!mandatory && IsSkipped(latest)) return;

                Directory.CreateDirectory(StageDir);
                var dest = Path.Combine(StageDir, "Momentum-Addin-Setup-" + latest + ".exe");

                // An installer already staged with a matching hash is reused without downloading
                // it again.
                if (!File.Exists(dest) || !HashMatches(dest, sha256))
                {
                    // Downloading to a ".part" file means the final name only ever receives a file
                    // that has passed the hash check.
                    var tmp = dest + ".part";
                    // Streamed to the file: the client's timeout covers the response headers, not the whole installer.
                    using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                        resp.EnsureSuccessStatusCode();
                        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                            await resp.Content.CopyToAsync(fs).ConfigureAwait(false);
                    }
                    if (!HashMatches(tmp, sha256))
                    {
                        try { File.Delete(tmp); } catch { }
                        Logger.Warn("Update " + latest + ": downloaded installer failed SHA-256 check — discarded");
                        return;
                    }
                    // File.Move fails when the target exists, so any stale installer is deleted
                    // first.
                    if (File.Exists(dest)) { try { File.Delete(dest); } catch { } }
                    File.Move(tmp, dest);
                }

                // These are set only after a verified installer sits at dest.
                AvailableVersion = latest;
                ReleaseNotes = notes;
                Mandatory = mandatory;
                StagedInstaller = dest;
                UpdateReady = true;
                Logger.Info("Update " + latest + " staged at " + dest);
            }
            catch (Exception ex)
            {
                Logger.Info("Update check: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts the installer + a watcher that reopens Revit.
        /// When <paramref name="closeRevitNow"/> is false the update applies on next manual Revit close.
        /// </summary>
        public static bool RunStagedInstaller(bool closeRevitNow = false)
        {
            // A second call returns true without starting another helper. It returns false when
            // nothing is staged or the staged file is gone.
            try
            {
                if (_launched) return true;
                if (string.IsNullOrEmpty(StagedInstaller) || !File.Exists(StagedInstaller)) return false;
                var self = Process.GetCurrentProcess();
                int revitPid = self.Id;
                string revitExe = null;
                try { revitExe = self.MainModule?.FileName; } catch { /* may be inaccessible */ }
                Directory.CreateDirectory(StageDir);
                // The process ID in the name keeps helpers from different Revit processes apart.
                string scriptPath = Path.Combine(StageDir, $"apply-update-{revitPid}.ps1");

                // Wait for this exact Revit process to exit, then run the silent installer.
                var script = new StringBuilder();
                script.AppendLine("$ErrorActionPreference = 'SilentlyContinue'");
                // Waits at most 600 seconds for this process to exit; a timeout error is swallowed
                // and the script continues.
                script.AppendLine($"try {{ Wait-Process -Id {revitPid} -Timeout 600 }} catch {{}}");
                // Record whether the original Revit process has exited; Revit is
                // only reopened in that case.
                script.AppendLine($"$promptClose = -not (Get-Process -Id {revitPid} -ErrorAction SilentlyContinue)");
                // Wait up to three hours for every Revit process to exit; give up
                // if one is still running.
                script.AppendLine("$limit = (Get-Date).AddHours(3)");
                // Polls every 3 seconds for any process named Revit, for up to three hours. If one
                // remains, the script exits without installing.
                script.AppendLine("while ((Get-Process -Name Revit -ErrorAction SilentlyContinue) -and ((Get-Date) -lt $limit)) { Start-Sleep -Seconds 3 }");
                script.AppendLine("if (Get-Process -Name Revit -ErrorAction SilentlyContinue) { exit }");
                script.AppendLine("Start-Sleep -Seconds 2");
                // The -Wait flag holds the script until the installer finishes, so a Revit restart
                // below starts only after installation.
                script.AppendLine($"Start-Process -FilePath {PsQuote(StagedInstaller)} -ArgumentList '/VERYSILENT','/SUPPRESSMSGBOXES','/NORESTART' -Wait");
                // Revit is reopened only when closeRevitNow is set, the executable path was
                // readable, and the original process had exited within the 600-second wait.
                if (closeRevitNow && !string.IsNullOrEmpty(revitExe))
                {
                    script.AppendLine("if ($promptClose) {");
                    script.AppendLine($"  Start-Process -FilePath {PsQuote(revitExe)}");
                    script.AppendLine("}");
                }
                File.WriteAllText(scriptPath, script.ToString());

                Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath + "\"",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                });
                _launched = true;
                Logger.Info("Update helper launched (closeRevitNow=" + closeRevitNow + ")");

                // PostMessage only queues WM_CLOSE and returns at once; the helper script then
                // waits for the process to exit.
                if (closeRevitNow)
                {
                    try
                    {
                        var h = Process.GetCurrentProcess().MainWindowHandle;
                        if (h != IntPtr.Zero) PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    }
                    catch { }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("RunStagedInstaller failed", ex);
                return false;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        private const uint WM_CLOSE = 0x0010;

        /// <summary>
        /// Produces a single-quoted PowerShell literal with embedded quotes doubled, so
        /// C:\It's\a.exe becomes 'C:\It''s\a.exe'. Null becomes ''.
        /// </summary>
        private static string PsQuote(string s) => "'" + (s ?? "").Replace("'", "''") + "'";

        /// <summary>
        /// Overwrites the file, so only the most recently skipped version is remembered. Write
        /// errors are swallowed.
        /// </summary>
        public static void SkipVersion(string version)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SkipFilePath));
                File.WriteAllText(SkipFilePath, version ?? "");
            }
            catch { }
        }

        private static bool IsSkipped(string version)
        {
            // The stored text is trimmed and compared without regard to case. Any read error
            // counts as not skipped.
            try { return File.Exists(SkipFilePath) && string.Equals(File.ReadAllText(SkipFilePath).Trim(), version, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Returns false when either version fails to parse, so an unreadable manifest version
        /// never counts as newer.
        /// </summary>
        internal static bool IsNewer(string candidate, string running)
        {
            Version c, r;
            return TryVer(candidate, out c) && TryVer(running, out r) && c > r;
        }

        /// <summary>
        /// Lenient version parse: strips a leading "V"/"v" and any pre-release
        /// suffix (e.g. "1.3.32.2026-beta" → 1.3.32.2026).
        /// </summary>
        private static bool TryVer(string s, out Version v)
        {
            v = null;
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim().TrimStart('v', 'V');                // "v1.2" -> "1.2"
            // The cut needs cut > 0, so a tag character at index 0 is left in place and the parse
            // below fails instead.
            int cut = s.IndexOfAny(new[] { '-', '+', ' ' }); // drop pre-release tag
            if (cut > 0) s = s.Substring(0, cut);
            // Version treats "1.2" as lower than "1.2.0", because an unset build part compares
            // below 0. Padding makes "v1.2-beta" parse as 1.2.0 and compare equal to "1.2.0".
            if (s.Split('.').Length == 2) s += ".0";         // "1.2" -> "1.2.0"
            return Version.TryParse(s, out v);
        }

        private static bool HashMatches(string path, string expectedHex)
        {
            // An empty expected value never matches, so a file without a published checksum is
            // never treated as verified.
            if (string.IsNullOrEmpty(expectedHex)) return false; // no checksum published
            try
            {
                using (var sha = SHA256.Create())
                using (var fs = File.OpenRead(path))
                {
                    // BitConverter gives uppercase hex with hyphens; the hyphens are removed and
                    // the comparison ignores case.
                    var hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
                    return string.Equals(hash, expectedHex, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// A single client is shared by all calls. Its 30-second timeout covers the whole manifest
        /// download, but for the installer only the wait for response headers.
        /// </summary>
        private static readonly HttpClient Http =
            new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }
}
