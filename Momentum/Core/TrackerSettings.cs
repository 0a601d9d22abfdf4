using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Momentum.Core
{
    /// <summary>
    /// Add-in settings (SMTP, recipients, report cadence, tracking, shared folder,
    /// backend and device-link addresses), kept in %APPDATA%\Momentum\settings.json. The SMTP password
    /// is stored only encrypted for the current Windows user.
    /// </summary>
    public sealed class TrackerSettings
    {
        internal static string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Momentum", "settings.json");

        private static readonly byte[] PasswordEntropy = Encoding.UTF8.GetBytes("Momentum SMTP password v1");

        public string SmtpHost { get; set; } = "";
        public int SmtpPort { get; set; } = 587;
        public bool SmtpUseSsl { get; set; } = true;
        public string SmtpUser { get; set; } = "";
        public string SmtpPasswordEncrypted { get; set; } = "";
        public string FromAddress { get; set; } = "";
        /// <summary>Comma- or semicolon-separated recipients.</summary>
        public string ToAddresses { get; set; } = "";
        public string SubjectPrefix { get; set; } = "[Momentum]";
        public int InactivityMinutes { get; set; } = 10;
        public int AutoSendEveryHours { get; set; }
        /// <summary>Local time "h:mm" for the daily report; empty for none.</summary>
        public string DailyReportTime { get; set; } = "";
        public bool SendOnRevitClose { get; set; }
        public bool IncludeEventTimeline { get; set; } = true;
        public bool ShowRibbon { get; set; } = true;
        public string SharedSessionsDir { get; set; } = "";
        /// <summary>Autodesk user id → that modeler's report recipients (instead of ToAddresses).</summary>
        public Dictionary<string, string> RecipientRoutes { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Momentum Workspace backend base address (token exchange, documents, capture API).</summary>
        public string BackendAddress { get; set; } = "https://workspace.example/";
        /// <summary>Browser device-link service address (Connect Momentum).</summary>
        public string DeviceLinkAddress { get; set; } = "https://device-links.example/api/device-links/";

        public bool IsConfigured =>
            !string.IsNullOrWhiteSpace(SmtpHost) && !string.IsNullOrWhiteSpace(FromAddress) && !string.IsNullOrWhiteSpace(ToAddresses);

        /// <summary>Beside the sessions folder: &lt;parent&gt;\tasks.</summary>
        public string SharedTasksDir => Beside("tasks");

        /// <summary>Beside the sessions folder: &lt;parent&gt;\projects.</summary>
        public string SharedProjectsDir => Beside("projects");

        private string Beside(string name)
        {
            try
            {
                var dir = (SharedSessionsDir ?? "").Trim().TrimEnd('\\', '/');
                var parent = string.IsNullOrEmpty(dir) ? null : Path.GetDirectoryName(dir);
                return string.IsNullOrEmpty(parent) ? "" : Path.Combine(parent, name);
            }
            catch { return ""; }
        }

        /// <summary>Admin features show when an admin.flag file sits beside the settings.</summary>
        public static bool IsAdminMode() =>
            File.Exists(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(FilePath)), "admin.flag"));

        public void SetPassword(string password)
        {
            SmtpPasswordEncrypted = string.IsNullOrEmpty(password) ? "" :
                "DPAPI1:" + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password),
                    PasswordEntropy, DataProtectionScope.CurrentUser));
        }

        internal string GetPassword()
        {
            if (string.IsNullOrEmpty(SmtpPasswordEncrypted) || !SmtpPasswordEncrypted.StartsWith("DPAPI1:", StringComparison.Ordinal))
                return "";
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(SmtpPasswordEncrypted.Substring(7)),
                PasswordEntropy, DataProtectionScope.CurrentUser));
        }

        public static TrackerSettings Load()
        {
            var s = new TrackerSettings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                var d = JsonMini.Parse(File.ReadAllText(FilePath)) as Dictionary<string, object>;
                if (d == null) return s;
                s.SmtpHost = Text(d, "smtpHost", s.SmtpHost);
                s.SmtpPort = Number(d, "smtpPort", s.SmtpPort);
                s.SmtpUseSsl = Flag(d, "smtpUseSsl", s.SmtpUseSsl);
                s.SmtpUser = Text(d, "smtpUser", s.SmtpUser);
                s.SmtpPasswordEncrypted = Text(d, "smtpPasswordEncrypted", s.SmtpPasswordEncrypted);
                s.FromAddress = Text(d, "fromAddress", s.FromAddress);
                s.ToAddresses = Text(d, "toAddresses", s.ToAddresses);
                s.SubjectPrefix = Text(d, "subjectPrefix", s.SubjectPrefix);
                s.InactivityMinutes = Number(d, "inactivityMinutes", s.InactivityMinutes);
                s.AutoSendEveryHours = Number(d, "autoSendEveryHours", s.AutoSendEveryHours);
                s.DailyReportTime = Text(d, "dailyReportTime", s.DailyReportTime);
                s.SendOnRevitClose = Flag(d, "sendOnRevitClose", s.SendOnRevitClose);
                s.IncludeEventTimeline = Flag(d, "includeEventTimeline", s.IncludeEventTimeline);
                s.ShowRibbon = Flag(d, "showRibbon", s.ShowRibbon);
                s.SharedSessionsDir = Text(d, "sharedSessionsDir", s.SharedSessionsDir);
                s.BackendAddress = Text(d, "backendAddress", s.BackendAddress);
                s.DeviceLinkAddress = Text(d, "deviceLinkAddress", s.DeviceLinkAddress);
                if (d.TryGetValue("recipientRoutes", out var routes) && routes is Dictionary<string, object> map)
                    foreach (var route in map)
                        if (route.Value is string to) s.RecipientRoutes[route.Key] = to;
            }
            catch (Exception ex)
            {
                Logger.Warn("Settings could not be read; defaults are used", ex);
            }
            return s;
        }

        public void Save()
        {
            AtomicSessionFile.Write(FilePath, JsonMini.Serialize(new Dictionary<string, object>
            {
                ["smtpHost"] = SmtpHost,
                ["smtpPort"] = SmtpPort,
                ["smtpUseSsl"] = SmtpUseSsl,
                ["smtpUser"] = SmtpUser,
                ["smtpPasswordEncrypted"] = SmtpPasswordEncrypted,
                ["fromAddress"] = FromAddress,
                ["toAddresses"] = ToAddresses,
                ["subjectPrefix"] = SubjectPrefix,
                ["inactivityMinutes"] = InactivityMinutes,
                ["autoSendEveryHours"] = AutoSendEveryHours,
                ["dailyReportTime"] = DailyReportTime,
                ["sendOnRevitClose"] = SendOnRevitClose,
                ["includeEventTimeline"] = IncludeEventTimeline,
                ["showRibbon"] = ShowRibbon,
                ["sharedSessionsDir"] = SharedSessionsDir,
                ["recipientRoutes"] = RecipientRoutes,
                ["backendAddress"] = BackendAddress,
                ["deviceLinkAddress"] = DeviceLinkAddress
            }));
        }

        private static string Text(Dictionary<string, object> d, string key, string fallback) =>
            d.TryGetValue(key, out var v) && v is string s ? s : fallback;

        private static int Number(Dictionary<string, object> d, string key, int fallback) =>
            d.TryGetValue(key, out var v) && v is double n && n == Math.Truncate(n) && n >= int.MinValue && n <= int.MaxValue ? (int)n : fallback;

        private static bool Flag(Dictionary<string, object> d, string key, bool fallback) =>
            d.TryGetValue(key, out var v) && v is bool b ? b : fallback;
    }
}
