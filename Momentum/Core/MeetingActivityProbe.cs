using System;
using System.Linq;
using Microsoft.Win32;

namespace Momentum.Core
{
    /// <summary>
    /// Confirms a work meeting: a meeting application (Teams, Zoom, Webex) is holding the
    /// microphone right now. Windows records each application's microphone use under the
    /// CapabilityAccessManager consent store; LastUsedTimeStop is 0 while it is in use.
    /// Read at most every 5 s.
    /// </summary>
    internal sealed class MeetingActivityProbe : IDisposable
    {
        private const string MicrophoneStore = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";
        private static readonly string[] MeetingApps = { "teams", "zoom", "webex", "atmgr" };
        private DateTime _checkedUtc = DateTime.MinValue;
        private bool _confirmed;

        internal bool IsConfirmedMeeting
        {
            get
            {
                var now = DateTime.UtcNow;
                if (now - _checkedUtc < TimeSpan.FromSeconds(5)) return _confirmed;
                _checkedUtc = now;
                try { _confirmed = MicrophoneInUseByMeeting(); }
                catch (Exception ex) { Logger.Warn("Meeting observation could not read microphone use", ex); _confirmed = false; }
                return _confirmed;
            }
        }

        private static bool MicrophoneInUseByMeeting()
        {
            using (var store = Registry.CurrentUser.OpenSubKey(MicrophoneStore))
            {
                if (store == null) return false;
                foreach (string app in store.GetSubKeyNames().Concat(SubKeyPaths(store, "NonPackaged")))
                {
                    if (!MeetingApps.Any(m => app.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    using (var key = store.OpenSubKey(app))
                        if (key?.GetValue("LastUsedTimeStop") is long stop && stop == 0 && key.GetValue("LastUsedTimeStart") is long start && start > 0)
                            return true;
                }
            }
            return false;
        }

        private static string[] SubKeyPaths(RegistryKey store, string name)
        {
            using (var key = store.OpenSubKey(name))
                return key == null ? new string[0] : key.GetSubKeyNames().Select(n => name + @"\" + n).ToArray();
        }

        public void Dispose() { }
    }
}
