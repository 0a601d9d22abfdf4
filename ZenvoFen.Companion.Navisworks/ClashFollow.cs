using System;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop;
using System.Windows.Forms;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Navisworks
{
    /// <summary>
    /// Follows the current Clash Detective result. A debounce window
    /// collapses bursts of selection changes into one request carrying
    /// the final selection, which is then shown in Revit unless a veto
    /// answers for it first.
    /// </summary>
    internal static class ClashFollow
    {
        private const int DebounceMilliseconds = 400;
        private static bool subscribed;
        private static bool disabled;
        private static bool reported;
        private static Timer debounce;
        private static string pendingId, lastSentId, pendingPackage;
        private static DateTime lastSentUtc;

        /// <summary>Fires once a clash has been taken as the current one.
        /// Errors in a listener never reach the session.</summary>
        public static event Action<string> ClashShown;

        /// <summary>Fires on the Navisworks command thread with the outcome
        /// message of a push, and whether it reports a problem.</summary>
        public static event Action<string,bool> Result;

        /// <summary>Asked, on the Navisworks command thread, before every push
        /// is sent; a non-null return is the advice message for that clash
        /// and nothing is sent.</summary>
        public static Func<string,string> Veto { get; set; }

        /// <summary>False when subscribing failed or has not happened
        /// yet. The failure is reported once.</summary>
        public static bool IsAvailable { get { return subscribed && !disabled; } }

        /// <summary>A held debounce must never answer for a clash that is no
        /// longer the current one.</summary>
        public static void Invalidate()
        {
            if (null != debounce) debounce.Stop();
            pendingId = null; pendingPackage = null; lastSentId = null;
        }

        public static void Ensure()
        {
            if (subscribed || disabled || !HostThread.IsHostThread) return;
            try { subscribed = Subscribe(); }
            catch (Exception error) { Disable(error); }
        }

        public static void Stop()
        {
            try { if (debounce != null) { debounce.Stop(); debounce.Dispose(); } } catch { }
            debounce = null; pendingId = null;
            if (subscribed)
                try { Unsubscribe(); }
                catch (Exception error) { AdapterDiagnostics.Record("follow", "unsubscribe: " + error.GetType().Name + ": " + error.Message); }
            subscribed = false; ClashShown = null; Result = null; Veto = null;
        }

        /// <summary>Announces that a clash is on screen; hearing it never
        /// sends anything.</summary>
        public static void Shown(string issueId)
        {
            if (string.IsNullOrEmpty(issueId)) return;
            try { if (ClashShown != null) ClashShown(issueId); }
            catch (Exception error) { AdapterDiagnostics.Record("follow", "listener: " + error.Message); }
        }

        private static void Disable(Exception error)
        {
            disabled = true;
            if (reported) return;
            reported = true;
            AdapterDiagnostics.Record("follow", "Following Clash Detective is off for this session: " + error.GetType().Name + ": " + error.Message);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool Subscribe()
        {
            if (!ClashCurrentIssue.IsInitialised()) return false;
            ClashCurrentIssue.CurrentIssueChanged += CurrentIssueChanged;
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Unsubscribe()
        {
            if (!ClashCurrentIssue.IsInitialised()) return;
            ClashCurrentIssue.CurrentIssueChanged -= CurrentIssueChanged;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string ReadCurrentClashKey()
        {
            ClashResult current = Autodesk.Navisworks.Api.Interop.ClashCurrentIssue.CurrentIssue as ClashResult;
            return current == null ? null : NativeDocumentReader.Key(current);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void CurrentIssueChanged(object sender, Autodesk.Navisworks.Api.Interop.CurrentIssueChangedEventArgs e)
        {
            try { Follow(); }
            catch (TypeLoadException error) { Disable(error); }
            catch (MissingMemberException error) { Disable(error); }
            catch (Exception error) { AdapterDiagnostics.Record("follow", error.GetType().Name + ": " + error.Message); }
        }
        private static void Follow()
        {
            if (disabled || !HostThread.IsHostThread) return;
            if (!CompanionSession.Settings.RevitFollows || !CompanionSession.IsConnected)
                return;
            if (AutoImport.IsRunning)
                return;
            string packageId = CompanionSession.CurrentPackageId;
            if (string.IsNullOrEmpty(packageId)) return;
            string clashKey = ReadCurrentClashKey();
            if (clashKey == null) return;
            pendingId = ImportPolicy.IssueId(packageId, clashKey);
            pendingPackage = packageId;
            if (null == debounce)
            {
                debounce = new Timer { Interval = DebounceMilliseconds };
                debounce.Tick += DebounceElapsed;
            }
            debounce.Stop();
            debounce.Start();
        }

        private static async void DebounceElapsed(object sender, EventArgs e)
        {
            try
            {
                if (null != debounce) debounce.Stop();
                string id = pendingId, packageId = pendingPackage;
                pendingId = null; pendingPackage = null;
                if (string.IsNullOrEmpty(id) || disabled) return;
                if (packageId == null || packageId != CompanionSession.CurrentPackageId) return; // the reading changed meanwhile
                if (!CompanionSession.Settings.RevitFollows || !CompanionSession.IsConnected) return;
                if (id == lastSentId && DateTime.UtcNow - lastSentUtc < TimeSpan.FromSeconds(2)) return;
                if (AutoImport.IsRunning)
                    return;
                CompanionSession.SetActiveIssue(id);
                Shown(id);
                string message = null;
                try { if (Veto != null) message = Veto(id); }
                catch (Exception error) { AdapterDiagnostics.Record("follow", "veto: " + error.Message); }
                if (message != null) 
                    { try { if (Result != null) Result(message,false); } catch (Exception error) { AdapterDiagnostics.Record("follow", "listener: " + error.Message); } return; }
                lastSentId = id; lastSentUtc = DateTime.UtcNow;
                bool problem=false;
                try { message = await CompanionSession.ShowInRevitAsync(id); }
                catch (Exception error) { message = BoardText.RevitAnswer(error.Message, true, true, out problem); }
                await HostThread.SwitchTo();
                try { if (Result != null) Result(message, problem); } 
                catch (Exception error) { AdapterDiagnostics.Record("follow", "listener: " + error.Message); }
            }
            catch (Exception error) { AdapterDiagnostics.Record("follow", error.GetType().Name + ": " + error.Message); }
        }
    }
}
