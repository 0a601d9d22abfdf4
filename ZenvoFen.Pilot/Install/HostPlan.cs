/*
 * Builds an install plan for per-year host adapters plus a companion app. Inventory finds each
 * supported host year through the registry or a default folder. It then probes the executable's
 * file version, API assembly, runtime config and running processes, and hands these facts to
 * Decide. Decide turns them into a Skipped, Deferred or Ready decision. Main then reports whether
 * anything is deferred, runs fixed fixtures, or writes the decisions as an INI plan with a JSON
 * copy beside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace ZenvoFen.Pilot.Install
{
    /// <summary>
    /// Facts about one host slot before probing; Edition stays null for the first host family, so
    /// only second-family entries can hit the edition exclusion.
    /// </summary>
    public sealed class Candidate
    {
        public string Id, Product, Edition, Path, Runtime;
        /// <summary>
        /// ExpectedMajor is compared with the executable's file major version; Inventory derives it
        /// as year minus 2000 or year minus 2003, so 2025 gives 25 or 22.
        /// </summary>
        public int Year, ExpectedMajor;
    }
    public sealed class Decision
    {
        public string Id, Path, Status, Reason; public int Year;
        /// <summary>
        /// Only the exact string "Ready" counts, so Skipped and Deferred both become 0 in the plan.
        /// </summary>
        public bool Install { get { return Status == "Ready"; } }
    }
    public static class HostProbe
    {
        public static Decision Decide(Candidate c, bool exists, int major, bool apiExists,
            bool runtimeMatches, bool running, bool unknownProcess)
        {
            var d = new Decision { Id = c.Id, Year = c.Year, Path = c.Path };
            // The first failing check sets the status. An excluded edition is reported as excluded
            // even when absent, and a running host is only Deferred once every identity check has
            // passed.
            if (c.Edition == "Freedom" || c.Edition == "Simulate")
            { d.Status = "Skipped"; d.Reason = c.Edition + " is not supported by this Manage-only pilot."; }
            else if (!exists) { d.Status = "Skipped"; d.Reason = "Host is not installed."; }
            else if (major != c.ExpectedMajor || !apiExists)
            { d.Status = "Skipped"; d.Reason = "Host identity or API does not match the supported year."; }
            else if (!runtimeMatches) { d.Status = "Skipped"; d.Reason = "Installed host runtime is not supported by this payload."; }
            else if (running || unknownProcess)
            { d.Status = "Deferred"; d.Reason = running ? "Close this host and run setup again to add its adapter."
                : "Host process identity could not be confirmed; adapter deferred."; }
            else { d.Status = "Ready"; d.Reason = "Detected supported host; adapter will be installed."; }
            return d;
        }
        static string ReadPath(string key, string value)
        {
            // Tries the 64-bit view before the 32-bit one and returns the first non-blank string
            // value, with surrounding quotes stripped and %VAR% references expanded; null when
            // neither view has it.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var k = hklm.OpenSubKey(key)) {
                var v = k == null ? null : k.GetValue(value) as string;
                if (!string.IsNullOrWhiteSpace(v)) return Environment.ExpandEnvironmentVariables(v.Trim('"'));
            }
            return null;
        }
        static string FindRevit(int year)
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var root = hklm.OpenSubKey("SOFTWARE\\Autodesk\\Revit\\" + year)) {
                if (root == null) continue;
                // Each subkey may name an install folder; the first whose folder really contains
                // the executable wins, and at most 64 subkeys per view are read.
                foreach (var name in root.GetSubKeyNames().Take(64)) using (var k = root.OpenSubKey(name)) {
                    var p = k == null ? null : k.GetValue("InstallationLocation") as string;
                    if (!string.IsNullOrEmpty(p) && File.Exists(Path.Combine(p, "Revit.exe"))) return p;
                }
            }
            // The fallback folder is returned even if it does not exist; the caller's File.Exists
            // check then yields a Skipped decision.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "Revit " + year);
        }
        static string FindNavis(int year, string edition)
        {
            // The API number trails the year by 2003, so 2026 becomes 23; it is used in both key
            // names below and as the expected major version.
            int api = year - 2003;
            // Two registry locations are tried in order before falling back to a default folder
            // under Program Files.
            return ReadPath("SOFTWARE\\Autodesk\\Navisworks API Runtime\\" + api + "\\Navisworks " + edition, "Path")
                ?? ReadPath("SOFTWARE\\Autodesk\\Navisworks " + edition + "\\" + api + ".0\\Location", "Path")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "Navisworks " + edition + " " + year);
        }
        static bool IsRunning(string processName, string path, out bool unknown)
        {
            // Only processes with this name whose main module path equals the given path, ignoring
            // case, set same; a process whose module cannot be read sets unknown, which Decide
            // treats like running.
            unknown = false; bool same = false;
            foreach (var p in Process.GetProcessesByName(processName)) using (p) {
                try { if (string.Equals(p.MainModule.FileName, path, StringComparison.OrdinalIgnoreCase)) same = true; }
                catch { unknown = true; }
            }
            return same;
        }
        public static List<Decision> Inventory()
        {
            var decisions = new List<Decision>();
            foreach (int year in new[] { 2024, 2025, 2026 })
            {
                // exists gates the version lookup below, so a missing executable is never read.
                string root = FindRevit(year), exe = Path.Combine(root, "Revit.exe"); bool exists = File.Exists(exe);
                var c = new Candidate { Id = "Revit" + year, Product = "Revit", Year = year, ExpectedMajor = year - 2000, Path = exe };
                // Earlier years are assumed to match; for 2026 runtime stays false unless the
                // runtimeconfig declares a version starting with "10.", and a missing or
                // unparsable file also leaves it false.
                bool runtime = year != 2026;
                if (year == 2026) {
                    var cfg = Path.Combine(root, "RevitDBAPI.runtimeconfig.json");
                    if (File.Exists(cfg)) try {
                        var j = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(File.ReadAllText(cfg));
                        var opts = (Dictionary<string, object>)j["runtimeOptions"];
                        object framework, frameworks;
                        if (opts.TryGetValue("framework", out framework))
                            runtime = ((Dictionary<string, object>)framework)["version"].ToString().StartsWith("10.", StringComparison.Ordinal);
                        // When both keys exist, the result from the frameworks array overwrites
                        // the single framework result.
                        if (opts.TryGetValue("frameworks", out frameworks))
                            runtime = ((object[])frameworks).Cast<Dictionary<string, object>>().Any(f =>
                                f["name"].ToString() == "Microsoft.NETCore.App" && f["version"].ToString().StartsWith("10.", StringComparison.Ordinal));
                    } catch { runtime = false; }
                }
                bool running, unknown; running = IsRunning("Revit", exe, out unknown);
                // A missing executable passes major 0, but Decide stops earlier at the
                // not-installed check.
                decisions.Add(Decide(c, exists, exists ? FileVersionInfo.GetVersionInfo(exe).FileMajorPart : 0,
                    File.Exists(Path.Combine(root, "RevitAPI.dll")), runtime, running, unknown));
            }
            foreach (int year in new[] { 2025, 2026 }) foreach (string edition in new[] { "Manage", "Simulate", "Freedom" }) {
                string root = FindNavis(year, edition), exe = Path.Combine(root, "Roamer.exe");
                bool exists = File.Exists(exe);
                // Non-Manage editions are listed only when installed, so they appear as Skipped
                // entries that explain the exclusion; an absent Manage is still listed as not
                // installed.
                if (edition != "Manage" && !exists) continue;
                bool running, unknown; running = IsRunning("Roamer", exe, out unknown);
                // Manage keeps a bare prefix-plus-year Id while other editions append their name.
                var c = new Candidate { Id = "Navis" + year + (edition == "Manage" ? "" : edition), Product = "Navisworks", Edition = edition, Year = year, ExpectedMajor = year - 2003, Path = exe };
                // Runtime is passed as true because this family has no runtime check.
                decisions.Add(Decide(c, exists, exists ? FileVersionInfo.GetVersionInfo(exe).FileMajorPart : 0,
                    File.Exists(Path.Combine(root, "Autodesk.Navisworks.Api.dll")), true, running, unknown));
            }
            string companion = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\ZenvoFen\\CompanionBeta\\ZenvoFen.Companion.exe");
            bool unknownCompanion, companionRunning = IsRunning("ZenvoFen.Companion", companion, out unknownCompanion);
            // Inserted at index 0 so it leads both output files; it has no version or API checks
            // and is Deferred whenever a matching or unreadable process exists.
            decisions.Insert(0, new Decision { Id = "Companion", Path = companion,
                Status = companionRunning || unknownCompanion ? "Deferred" : "Ready",
                Reason = companionRunning || unknownCompanion ? "Close Momentum Companion Beta and run setup again."
                : "Connects supported Revit and Navisworks versions. Existing recorded work is retained." });
            return decisions;
        }
        static int SelfTest()
        {
            // Each passing fixture increments pass; the first failure throws, which Main reports
            // with exit code 2.
            int pass = 0; Action<bool, string> check = (v, label) => { if (!v) throw new Exception("Fixture failed: " + label); pass++; };
            var c = new Candidate { Id = "Revit2025", Path = @"D:\Custom Revit\Revit.exe", ExpectedMajor = 25 };
            check(Decide(c, true, 25, true, true, false, false).Install, "custom path accepted");
            check(Decide(c, false, 0, false, true, false, false).Status == "Skipped", "absent host skipped");
            check(!Decide(c, true, 24, true, true, false, false).Install, "wrong year rejected");
            check(!Decide(c, true, 25, false, true, false, false).Install, "missing API rejected");
            check(!Decide(c, true, 25, true, false, false, false).Install, "runtime mismatch rejected");
            check(Decide(c, true, 25, true, true, true, false).Status == "Deferred", "running host deferred");
            check(Decide(c, true, 25, true, true, false, true).Status == "Deferred", "unknown process deferred");
            // Edition is changed on the same candidate, so each later fixture sees the previous
            // edition until it is set again.
            c.Edition = "Freedom"; check(!Decide(c, true, 25, true, true, false, false).Install, "Freedom excluded");
            c.Edition = "Simulate"; check(!Decide(c, true, 25, true, true, false, false).Install, "Simulate excluded");
            c.Edition = "Manage"; check(Decide(c, true, 25, true, true, false, false).Install, "Manage accepted");
            Console.WriteLine("Host plan fixtures passed: " + pass); return 0;
        }
        public static int Main(string[] args)
        {
            try {
                // Handled before the date gate, so it works at any date; 17 means at least one
                // component is Deferred, 0 means none.
                if (args.Length == 1 && args[0] == "--assert-closed")
                    return Inventory().Any(d => d.Status == "Deferred") ? 17 : 0;
                // Outside a fixed UTC window every other mode fails with exit code 2.
                if (DateTime.UtcNow < new DateTime(2026, 9, 27, 0, 0, 0, DateTimeKind.Utc)
                    || DateTime.UtcNow > new DateTime(2026, 10, 28, 23, 59, 59, DateTimeKind.Utc))
                    throw new Exception("Beta pilot expired or system date incorrect.");
                if (args.Length == 1 && args[0] == "--self-test") return SelfTest();
                if (args.Length != 2 || args[0] != "--plan") throw new Exception("Expected --plan output.ini");
                var decisions = Inventory();
                var lines = new List<string> { "[Components]" };
                // One INI line per decision, such as Companion=1 when Ready and 0 otherwise.
                foreach (var d in decisions) lines.Add(d.Id + "=" + (d.Install ? "1" : "0"));
                lines.Add("[Summary]");
                // The whole summary stays on one Text line, with entries and a closing retention
                // note joined by " | ".
                lines.Add("Text=" + string.Join(" | ", decisions.Select(d => d.Id + ": " + d.Status + ". " + d.Reason))
                    + " | Existing Momentum, ForgeFab, settings and recorded hours are retained.");
                File.WriteAllLines(args[1], lines, new UTF8Encoding(false));
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // The JSON file sits beside the INI with ".json" appended and holds a round-trip
                // timestamp plus every decision's public fields and Install flag.
                File.WriteAllText(args[1] + ".json", serializer.Serialize(new {
                    generatedUtc = DateTime.UtcNow.ToString("o"), decisions = decisions }), new UTF8Encoding(false));
                return 0;
            } catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 2; }
        }
    }
}
