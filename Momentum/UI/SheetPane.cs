/*
 * Hosts a web workspace page in a Revit dockable pane and connects page messages to Revit API
 * code. The one pane instance starts its WebView2 core lazily on first load. It maps a local
 * folder to a virtual https host and navigates there, appending any route stored by ShowSheet or
 * ShowFamilyLibrary. Incoming messages are parsed, queued and signalled through an ExternalEvent.
 * The event's handler drains the queue in API context by calling the bound MessageHandler and
 * posts each reply back through the dispatcher. RegisterApiContext must run from an API context
 * first; until it does, messages are queued but nothing raises a drain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Momentum.Core;

namespace Momentum.UI
{
    /// <summary>
    /// Dockable sheets pane: hosts the WebView2 workspace page.
    /// JS messages arrive via CoreWebView2.WebMessageReceived, are queued
    /// and drained through an ExternalEvent in API context; replies post
    /// back as web messages.
    /// </summary>
    public class SheetPane : Page, IDockablePaneProvider
    {
        /// <summary>
        /// Fixed identifier used to register and look up this pane; changing it makes it a
        /// different pane for Revit.
        /// </summary>
        public static readonly DockablePaneId PaneId =
            new DockablePaneId(new Guid("A0F0B17E-7C21-4E2A-9E31-B0B0E17A0001"));

        private static SheetPane _instance;
        public static SheetPane Instance
        {
            // Created on first access; the private constructor means every caller shares this one
            // instance.
            get { return _instance ?? (_instance = new SheetPane()); }
        }

        private readonly WebView2 _webView;
        private MessageHandler _handler;
        private bool _coreReady;
        private string _lastError;
        /// <summary>
        /// The route fragment to apply; it is empty for the workspace root and is appended to the
        /// first navigation URL.
        /// </summary>
        private string _pendingHash = "";
        /// <summary>
        /// Concurrent because web messages are enqueued from the UI side while DrainQueue dequeues
        /// in the API context.
        /// </summary>
        private readonly ConcurrentQueue<Pending> _queue = new ConcurrentQueue<Pending>();
        private ExternalEvent _externalEvent;
        private ApiContextEventHandler _apiHandler;

        /// <summary>
        /// Forgets the remembered route and re-navigates to the workspace root.
        /// </summary>
        internal static void ResetConnection()
        {
            var inst = _instance;
            if (inst == null) return;
            // Clearing the route first also means a core that is not ready yet will start at the
            // root when it initializes.
            inst._pendingHash = "";
            if (inst._coreReady && inst._webView.CoreWebView2 != null)
            {
                // The query carries the assembly version, while EnsureCoreAsync uses a tick count;
                // both end in the same page path.
                string ver = (Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "");
                inst._webView.CoreWebView2.Navigate(
                    "https://momentum-sheets.local/workspace/revit.html?v=" + Uri.EscapeDataString(ver));
            }
        }

        private SheetPane()
        {
            _webView = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.White };
            Content = _webView;
            Background = Brushes.White;
            // Lazy init: initialize the WebView2 core only once the pane is
            // actually shown, so the pane DLL never loads WebView2 runtime
            // at Revit startup if the user never opens it.
            Loaded += async (_, __) => await EnsureCoreAsync();
        }

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Right,
                MinimumWidth = 380
            };
            // The pane starts hidden and docked on the right, at least 380 wide, and appears only
            // when shown explicitly.
            data.VisibleByDefault = false;
        }

        /// <summary>Binds the handler for pane-originated messages.</summary>
        public void BindHandler(MessageHandler handler) { _handler = handler ?? _handler; }

        /// <summary>
        /// Show a specific workspace view. projectId + fileId build a route
        /// straight into the sheet; fileId=null lands on the project's sheets
        /// list. The route is kept until the WebView2 core is ready; once it
        /// is, the running view is re-targeted directly.
        /// </summary>
        public void ShowSheet(string projectId, string fileId, MessageHandler handler, string filter = null)
        {
            _handler = handler ?? _handler;
            // Example: projectId "p 1", fileId "f/2", filter "abc" gives
            // "#/sheet/p%201/f%2F2?f=abc". With fileId null the route is "#/project/p%201", and
            // the filter can be appended there too.
            _pendingHash = string.IsNullOrEmpty(fileId)
                ? "#/project/" + Uri.EscapeDataString(projectId ?? "")
                : "#/sheet/" + Uri.EscapeDataString(projectId ?? "") + "/" + Uri.EscapeDataString(fileId);
            if (!string.IsNullOrEmpty(filter))
                _pendingHash += "?f=" + Uri.EscapeDataString(filter);   // search/filter across this project's sheets
            if (_coreReady && _webView.CoreWebView2 != null)
            {
                // Hash route updates the same running view directly.
                try
                {
                    string js = "window.location.hash = " + JsString(_pendingHash) + ";";
                    // The script result is not awaited, so only synchronous exceptions reach the
                    // catch below.
                    _webView.CoreWebView2.ExecuteScriptAsync(js);
                }
                catch (Exception ex) { WebViewEnv.Log("ShowSheet re-target failed: " + ex.Message); }
            }
        }

        /// <summary>Jump to the built-in Family library page.</summary>
        public void ShowFamilyLibrary(MessageHandler handler)
        {
            _handler = handler ?? _handler;
            _pendingHash = "#/library";
            if (_coreReady && _webView.CoreWebView2 != null)
            {
                try
                {
                    string js = "window.location.hash = " + JsString(_pendingHash) + ";";
                    _webView.CoreWebView2.ExecuteScriptAsync(js);
                }
                catch (Exception ex) { WebViewEnv.Log("ShowFamilyLibrary re-target failed: " + ex.Message); }
            }
        }

        /// <summary>Creates the ExternalEvent that drains queued web messages;
        /// must be called from a Revit API context.</summary>
        public void RegisterApiContext()
        {
            // Runs once: a second call does nothing. After a failed create, _externalEvent stays
            // null, so a later call tries again.
            if (_externalEvent != null) return;
            try
            {
                _apiHandler = new ApiContextEventHandler(this);
                _externalEvent = ExternalEvent.Create(_apiHandler);
            }
            catch (Exception ex) { WebViewEnv.Log("ExternalEvent.Create failed in API context: " + ex.Message); }
        }

        private async Task EnsureCoreAsync()
        {
            if (_coreReady) return;
            try
            {
                var env = await WebViewEnv.GetAsync();
                await _webView.EnsureCoreWebView2Async(env);

                // Map the workspace dist folder to a virtual host so the page
                // loads from an https:// origin.
                string asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Environment.CurrentDirectory;
                string distDir = Path.Combine(asmDir, "webui-dist");
                if (!Directory.Exists(distDir))
                {
                    // When the folder is missing, an error page is shown and _coreReady is still
                    // set, so no message handler is attached and later calls do not retry
                    // initialization.
                    _lastError = "webui-dist is missing next to the add-in DLL: " + distDir;
                    WebViewEnv.Log(_lastError);
                    _webView.CoreWebView2.NavigateToString(ErrorHtml(_lastError));
                    _coreReady = true;
                    return;
                }
                _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "momentum-sheets.local", distDir,
                    CoreWebView2HostResourceAccessKind.Allow);
                _webView.CoreWebView2.WebMessageReceived += OnWebMessage;
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // The tick count gives a different query on each initialization, and the stored
                // route is applied as the URL fragment.
                string url = "https://momentum-sheets.local/workspace/revit.html?v=" + DateTime.UtcNow.Ticks + _pendingHash;
                _webView.CoreWebView2.Navigate(url);
                _coreReady = true;
            }
            catch (Exception ex)
            {
                // _coreReady stays false here, so the next Loaded event retries the whole
                // initialization.
                _lastError = ex.Message;
                WebViewEnv.Log("EnsureCoreAsync failed: " + ex);
                try { _webView.CoreWebView2?.NavigateToString(ErrorHtml(ex.Message)); } catch { }
            }
        }

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json;
            // TryGetWebMessageAsString throws when the page posted a non-string value; the JSON
            // form is used instead.
            try { json = e.TryGetWebMessageAsString(); }
            catch { json = e.WebMessageAsJson; }
            if (string.IsNullOrWhiteSpace(json)) return;

            // Correlate reply by an opaque id the workspace adds to every message.
            string id = "?";
            try
            {
                var obj = JsonMini.ParseFlatObject(json) ?? new Dictionary<string, string>();
                // TryGetValue sets id to null when the key is missing, which is why "?" is
                // substituted when enqueuing and replying.
                obj.TryGetValue("id", out id);
                obj.TryGetValue("action", out string action);
                _queue.Enqueue(new Pending { Id = id ?? "?", Action = action ?? "", Args = obj });
                try { _externalEvent?.Raise(); }
                catch (Exception ex) { PostReply(id, false, "ExternalEvent.Raise: " + ex.Message, null); }
            }
            catch (Exception ex) { PostReply(id, false, "bridge parse: " + ex.Message, null); }
        }

        /// <summary>
        /// Empties the whole queue in one call. The handler is read again for each item, and each
        /// item gets its own reply, so one failure does not stop the rest.
        /// </summary>
        internal void DrainQueue(UIApplication app)
        {
            Pending p;
            while (_queue.TryDequeue(out p))
            {
                try
                {
                    var h = _handler;
                    if (h == null) { PostReply(p.Id, false, "no handler bound", null); continue; }
                    var data = h(app, p.Action, p.Args);
                    PostReply(p.Id, true, null, data);
                }
                catch (Exception ex)
                {
                    PostReply(p.Id, false, ex.Message, null);
                }
            }
        }

        private void PostReply(string id, bool ok, string error, Dictionary<string, object> data)
        {
            try
            {
                // Keys from the handler's result are merged after id, ok and error, so a key with
                // the same name replaces those values.
                var payload = new Dictionary<string, object>
                {
                    ["id"] = id ?? "?",
                    ["ok"] = ok,
                };
                if (!string.IsNullOrEmpty(error)) payload["error"] = error;
                if (data != null) foreach (var kv in data) payload[kv.Key] = kv.Value;
                string json = JsonMini.Serialize(payload);
                // DrainQueue runs in the Revit API context, and WebView2 must be used on its
                // owning UI thread, so the post is dispatched there asynchronously.
                _webView.Dispatcher.BeginInvoke((Action)(() =>
                {
                    try { _webView.CoreWebView2?.PostWebMessageAsString(json); }
                    catch { }
                }));
            }
            catch (Exception ex) { WebViewEnv.Log("PostReply failed: " + ex.Message); }
        }

        private static string JsString(string s)
        {
            // Backslashes are escaped before quotes; the other order would double the backslashes
            // added for quotes. Example: a"b\ becomes "a\"b\\".
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string ErrorHtml(string message)
        {
            // & is replaced before < so that the &lt; entities produced here are not escaped a
            // second time.
            string m = (message ?? "").Replace("&", "&amp;").Replace("<", "&lt;");
            return "<html><body style=\"font:13px system-ui;padding:24px;color:#334\">"
                 + "<h3 style=\"margin:0 0 8px\">Momentum sheets couldn't start</h3>"
                 + "<p style=\"margin:0 0 12px;color:#667\">" + m + "</p>"
                 + "<p style=\"margin:0;color:#889\">Details in %APPDATA%\\Momentum\\logs\\webview-host.log</p></body></html>";
        }

        /// <summary>
        /// Receives the action name and every parsed field, including id and action; the returned
        /// entries become the reply body, and null returns a bare success reply.
        /// </summary>
        public delegate Dictionary<string, object> MessageHandler(
            UIApplication uiapp, string action, Dictionary<string, string> args);

        private sealed class Pending
        {
            public string Id, Action;
            public Dictionary<string, string> Args;
        }

        private sealed class ApiContextEventHandler : IExternalEventHandler
        {
            private readonly SheetPane _pane;
            public ApiContextEventHandler(SheetPane pane) { _pane = pane; }
            /// <summary>
            /// Revit calls this in API context after Raise; exceptions are logged here so they do
            /// not reach Revit.
            /// </summary>
            public void Execute(UIApplication app)
            {
                try { _pane.DrainQueue(app); }
                catch (Exception ex) { WebViewEnv.Log("DrainQueue failed: " + ex.Message); }
            }
            public string GetName() { return "Momentum sheet bridge"; }
        }
    }
}
