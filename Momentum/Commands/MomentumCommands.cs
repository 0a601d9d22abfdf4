/*
 * Revit external commands behind the Momentum ribbon buttons. Every command first reads
 * TrackerApplication.Current and stops with a dialog when it is null. Task shortcuts open
 * MyTasksWindow on a given tab key. The Sheets, Submittals and trade sheet-set commands all funnel
 * into OpenSheetsCommand.Open with a TradeScopes filter, which refreshes the linked project, hands
 * SheetPane a bridge handler picked by that filter and shows the dockable pane. The bridge
 * handlers then answer requests from the sheet viewer by returning dictionaries or throwing
 * InvalidOperationException, and the mail, activity, settings and schedule commands show modal WPF
 * windows owned by Revit's main window.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Momentum.Core;
using WpfWindow = System.Windows.Window;
using Momentum.UI;

namespace Momentum.Commands
{
    // ────────────────────────  Task shortcuts  ────────────────────────
    [Transaction(TransactionMode.Manual)]
    public class OpenTasksInReviewCommand : IExternalCommand
    {
        /// <summary>
        /// Returns Failed with a dialog when the add-in isn't up; otherwise opens or focuses the
        /// tasks window on the "review" key. The next two commands repeat this and differ only in
        /// the key string.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
        {
            var app = TrackerApplication.Current;
            if (app == null) { TaskDialog.Show("Momentum", "Addin not initialized."); return Result.Failed; }
            // The key string is the only thing that tells the window which tab to show.
            MyTasksWindow.ShowOrFocus(app, "review");
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenTasksCompletedCommand : IExternalCommand
    {
        /// <summary>
        /// Same pattern as the review shortcut, keyed "done".
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
        {
            var app = TrackerApplication.Current;
            if (app == null) { TaskDialog.Show("Momentum", "Addin not initialized."); return Result.Failed; }
            MyTasksWindow.ShowOrFocus(app, "done");
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenTasksRejectedCommand : IExternalCommand
    {
        /// <summary>
        /// Same pattern again, keyed "rejected".
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
        {
            var app = TrackerApplication.Current;
            if (app == null) { TaskDialog.Show("Momentum", "Addin not initialized."); return Result.Failed; }
            MyTasksWindow.ShowOrFocus(app, "rejected");
            return Result.Succeeded;
        }
    }

    // ────────────────────────  Sheets  ────────────────────────
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class OpenSheetsCommand : IExternalCommand
    {
        /// <summary>
        /// A null filter can never equal TradeScopes.Submittals under ordinal comparison, so the
        /// plain Sheets button always gets the full bridge handler.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        {
            return Open(cd, ref message, null);
        }

        /// <summary>
        /// Shared entry for Sheets, Submittals and every trade command, with filter being a
        /// TradeScopes value or null. It returns Cancelled rather than Failed when the add-in is
        /// missing or the model is unlinked. It returns Failed only when showing the pane throws,
        /// and then ex.Message goes back to Revit through the ref message parameter.
        /// </summary>
        internal static Result Open(ExternalCommandData cd, ref string message, string filter)
        {
            var uiapp = cd.Application;
            var app = TrackerApplication.Current;
            if (app == null)
            {
                TaskDialog.Show("Momentum", "Momentum isn't running in this session.");
                // Unlike the other commands' identical null check, this path reports Cancelled,
                // not Failed.
                return Result.Cancelled;
            }

            // Re-read the markup so an address-bar project switch made while this window was closed
            // doesn't show the previously-linked project's sheets.
            app.RefreshActiveProjectConnection(uiapp);
            // Read only after the refresh above; a null or empty id means the open model has no
            // linked project.
            var projectId = app.ActiveLinkedProjectId;
            if (string.IsNullOrEmpty(projectId))
            {
                TaskDialog.Show("Momentum",
                    "The open model isn't linked to a Momentum project yet.\n\n" +
                    "Open Sync / Link Project on the Momentum tab, confirm the project this model belongs to, then try again.");
                return Result.Cancelled;
            }

            try
            {
                var pane = SheetPane.Instance;
                // Only an exact, case-sensitive match on the Submittals scope picks the read-only
                // handler; every other filter, including null, gets the full handler.
                SheetPane.MessageHandler bridge = string.Equals(filter, TradeScopes.Submittals, StringComparison.Ordinal)
                    ? HandleSubmittalsBridgeMessage
                    : HandleBridgeMessage;
                // The pane receives the project, handler and filter before the dockable pane
                // registered under SheetPane.PaneId is brought into view on the next line.
                pane.ShowSheet(projectId, null, bridge, filter);
                uiapp.GetDockablePane(SheetPane.PaneId).Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The exception text is handed back to Revit and also logged.
                message = ex.Message;
                Logger.Warn("OpenSheetsCommand failed", ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// The Submittals pane is a reviewer's window onto the drawing set — read-only. This handler
        /// answers only what the viewer needs: ping, token, identity, reveal.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<string, object> HandleSubmittalsBridgeMessage(
            UIApplication uiapp, string action, System.Collections.Generic.Dictionary<string, string> args)
        {
            // Allow-list: the four read actions are delegated unchanged to the full handler.
            // Anything else, such as "family/load", throws before any model code runs.
            switch (action)
            {
                case "ping":
                case "auth/token":
                case "whoami":
                case "sheet/reveal":
                    return HandleBridgeMessage(uiapp, action, args);
                default:
                    throw new System.InvalidOperationException("Project Submittals is read-only. Use Momentum Workspace to make changes.");
            }
        }

        /// <summary>
        /// The pane's window into Revit — the actions the sheet viewer can only get answered
        /// through here.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<string, object> HandleBridgeMessage(
            UIApplication uiapp, string action, System.Collections.Generic.Dictionary<string, string> args)
        {
            // Each action returns a string-keyed dictionary for the viewer. Failures and unknown
            // actions are reported by throwing InvalidOperationException with user-readable text
            // instead of returning an error payload.
            switch (action)
            {
                case "ping":
                    // Reports the Revit version number and the active document title, falling back
                    // to "" when no document is open.
                    return new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["revit"] = uiapp.Application.VersionNumber,
                        ["doc"] = uiapp.ActiveUIDocument?.Document?.Title ?? ""
                    };
                case "sheet/reveal":
                    return RevealMarkup(uiapp, args);
                case "auth/token":
                {
                    var app = TrackerApplication.Current;
                    var fb = app?.Firebase;
                    if (fb == null) throw new InvalidOperationException("Momentum isn't connected to the workspace on this machine (no tenant key).");
                    // Blocks the calling thread on the async token fetch. GetAwaiter().GetResult()
                    // rethrows the task's own exception rather than an AggregateException.
                    var token = fb.GetApiTokenAsync().GetAwaiter().GetResult();
                    if (string.IsNullOrEmpty(token)) throw new InvalidOperationException("Couldn't get a workspace token — check the network and the tenant key.");
                    // expiresIn is the fixed value 240 whatever token was issued; backend is the
                    // broker's base address.
                    return new System.Collections.Generic.Dictionary<string, object> { ["token"] = token, ["expiresIn"] = 240, ["backend"] = fb.Broker.BaseAddress };
                }
                case "whoami":
                {
                    var app = TrackerApplication.Current;
                    // Falls back to the Windows user name when the add-in, its log or the Autodesk
                    // name is missing or whitespace; the ?? "" keeps the reply non-null.
                    var name = app?.Log?.AutodeskUserName;
                    if (string.IsNullOrWhiteSpace(name)) name = Environment.UserName;
                    return new System.Collections.Generic.Dictionary<string, object> { ["name"] = name ?? "" };
                }
                case "family/load":
                {
                    // Load a family into the open model.
                    var doc = uiapp.ActiveUIDocument?.Document;
                    if (doc == null) throw new InvalidOperationException("Open a model first.");
                    // TryGetValue leaves absent keys null, so FamilyLoader.Load can receive null
                    // for any of name, url and sidecarUrl. A failure with a null err falls back to
                    // a generic message.
                    args.TryGetValue("name", out var famName);
                    args.TryGetValue("url", out var url);
                    args.TryGetValue("sidecarUrl", out var sidecarUrl);
                    if (!FamilyLoader.Load(doc, famName, url, sidecarUrl,
                        out var symbols, out var warning, out var err))
                        throw new InvalidOperationException(err ?? "Couldn't load that family.");
                    // symbols is sent as its ToString text, and warning is added only when it is
                    // non-empty.
                    var r = new System.Collections.Generic.Dictionary<string, object> { ["symbols"] = symbols.ToString() };
                    if (!string.IsNullOrEmpty(warning)) r["warning"] = warning;
                    return r;
                }
                default:
                    throw new InvalidOperationException("Unknown action: " + action);
            }
        }

        /// <summary>
        /// The "revisit" jump: a click on the sheet arrives with its sheet position plus whatever the
        /// markup carried (an element id, a file name). Resolution order is deliberate — element
        /// first (it highlights and zooms, so it's exact), then a location hop knowing only the view.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> RevealMarkup(
            UIApplication uiapp, System.Collections.Generic.Dictionary<string, string> args)
        {
            // Both the element and the location paths need an open document, so a missing one
            // throws before either is tried.
            var uidoc = uiapp.ActiveUIDocument;
            var doc = uidoc?.Document;
            if (doc == null) throw new InvalidOperationException("Open the model this sheet belongs to first.");

            // 1) Element by its UniqueId.
            string elementId = args.TryGetValue("uniqueId", out var u) ? u : "";
            // doc.GetElement(string) looks the id up as a UniqueId. An id that no longer resolves
            // falls through to the location path instead of failing.
            if (!string.IsNullOrEmpty(elementId))
            {
                var el = doc.GetElement(elementId);
                if (el != null)
                {
                    // The reply names the element, with "" when its Name is null.
                    uidoc.ShowElements(el.Id);
                    return new System.Collections.Generic.Dictionary<string, object>
                        { ["revealed"] = "element", ["element"] = el.Name ?? "" };
                }
            }

            // 2) No element → hop to the view under the clicked point on the sheet, framing
            //    what's at that point. The pane stays put.
            string fileName = args.TryGetValue("fileName", out var fn) ? fn : "";
            // The sheet is identified only by the markup's file name; an empty or whitespace name
            // yields "" and throws below.
            var sheetNumber = SheetNumberFromFileName(fileName);
            if (string.IsNullOrEmpty(sheetNumber))
                throw new InvalidOperationException("Couldn't tell which sheet this markup is on.");

            // Missing or unparseable coordinates silently become 0.0 instead of throwing.
            double nx = ParseD(args, "nx");
            double ny = ParseD(args, "ny");

            // Placeholder sheets are skipped and the number match ignores case, so "m1.01" finds
            // sheet "M1.01"; the first match wins.
            var sheet = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .FirstOrDefault(vs => vs != null && !vs.IsPlaceholder
                    && string.Equals(vs.SheetNumber, sheetNumber, StringComparison.OrdinalIgnoreCase));
            if (sheet == null)
                throw new InvalidOperationException("Sheet " + sheetNumber + " isn't in the open model.");

            // A null result means the point isn't over any placed view; otherwise the hit carries
            // the view id and the model point used below.
            var hit = SheetTransform.PaperToModel(sheet, nx, ny);
            if (hit == null)
                throw new InvalidOperationException("That spot is on the sheet's border, not over a drawing view.");

            // switch to its view first (ZoomAndCenterRectangle works on the UIView of the ACTIVE
            // view), then frame a few feet around the point — comfortably visible, not crushed
            var view = doc.GetElement(hit.ViewId) as View;
            // The reply's viewName stays the sheet name unless activating the target view
            // succeeds; an activation failure is swallowed.
            string viewName = sheet.Name;
            if (view != null && view.Id != uidoc.ActiveView.Id)
            {
                try { uidoc.ActiveView = view; viewName = view.Name; } catch { }
            }
            try
            {
                // Builds a 10 ft cube around the hit, in Revit's internal feet. For a point at
                // (10, 20, 0) the box runs from (5, 15, -5) to (15, 25, 5).
                const double half = 5.0; // ±5 ft around the point
                var c = hit.ModelPoint;
                var min = new XYZ(c.X - half, c.Y - half, c.Z - half);
                var max = new XYZ(c.X + half, c.Y + half, c.Z + half);
                // Zooms only the first open UIView showing the target view, or the active view
                // when the hit's element isn't a View. If none is open, nothing is framed.
                foreach (var uiv in uidoc.GetOpenUIViews())
                {
                    if (uiv.ViewId == (view != null ? view.Id : uidoc.ActiveView.Id))
                    { uiv.ZoomAndCenterRectangle(min, max); break; }
                }
            }
            catch { /* viewport framing is best effort */ }

            // The location reply always carries the warning, even when the framing step failed
            // silently.
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["revealed"] = "location",
                ["viewName"] = viewName,
                ["warning"] = "Shown as a location — confirm the element in Revit to make future jumps exact."
            };
        }

        /// <summary>
        /// Example: "M1.01 - Level 1 Plan.PDF" loses the text from its last ".pdf" (any case) to
        /// give "M1.01 - Level 1 Plan", and the first " - " then yields "M1.01". Without " - ", or
        /// with it at position 0, the whole trimmed remainder is returned.
        /// </summary>
        private static string SheetNumberFromFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return "";
            var s = fileName;
            int p = s.LastIndexOf(".pdf", StringComparison.OrdinalIgnoreCase);
            if (p >= 0) s = s.Substring(0, p);
            // "E0.02 - Title" → "E0.02"
            int dash = s.IndexOf(" - ", StringComparison.Ordinal);
            return (dash > 0 ? s.Substring(0, dash) : s).Trim();
        }

        /// <summary>
        /// Parsing uses the invariant culture, so "1.5" reads the same on every machine locale.
        /// "1,5" or a missing key returns 0.0.
        /// </summary>
        private static double ParseD(System.Collections.Generic.Dictionary<string, string> args, string key)
        {
            return args.TryGetValue(key, out var s)
                && double.TryParse(s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d)
                    ? d : 0.0;
        }
    }

    /// <summary>
    /// The only command here declared with a ReadOnly transaction; its Submittals filter is what
    /// routes the pane to the read-only bridge handler.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class OpenSubmittalsCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        {
            return OpenSheetsCommand.Open(cd, ref message, TradeScopes.Submittals);
        }
    }

    // ────────────────────────  Mail  ────────────────────────
    [Transaction(TransactionMode.Manual)]
    public class SendReportNowCommand : IExternalCommand
    {
        /// <summary>
        /// Checks the settings before asking for confirmation. Any answer other than Yes returns
        /// Cancelled, and the send result's Success and Error decide both the closing dialog and
        /// the Result.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
        {
            var app = TrackerApplication.Current;
            if (app == null) { TaskDialog.Show("Momentum", "Addin not initialized."); return Result.Failed; }
            if (!app.Settings.IsConfigured)
            {
                TaskDialog.Show("Momentum", "Email settings are incomplete. Open 'Settings' and fill in SMTP host, From, and To.");
                return Result.Cancelled;
            }

            var confirm = new TaskDialog("Send report now?")
            {
                MainInstruction = "Send session report to configured recipients?",
                MainContent = $"SMTP: {app.Settings.SmtpHost}:{app.Settings.SmtpPort}\n" +
                              $"From: {app.Settings.FromAddress}\n" +
                              $"To:   {app.Settings.ToAddresses}",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Yes
            };
            // The confirmation above lists the SMTP host and port, the sender and the recipients.
            if (confirm.Show() != TaskDialogResult.Yes) return Result.Cancelled;

            // "Manual" is the label passed to the send call; the next lines wait on its result.
            var r = app.SendReportBlocking("Manual");
            if (r.Success)
            {
                TaskDialog.Show("Momentum", "Report sent.");
                return Result.Succeeded;
            }
            TaskDialog.Show("Momentum", "Send failed:\n\n" + r.Error);
            return Result.Failed;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class ShowActivityCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
        {
            var app = TrackerApplication.Current;
            if (app == null) { TaskDialog.Show("Momentum", "Addin not initialized."); return Result.Failed; }

            // The WindowInteropHelper owner ties the modal WPF window to the current process's
            // main window handle, so it opens over Revit.
            var win = new ActivityWindow(app);
            new System.Windows.Interop.WindowInteropHelper(win).Owner = Process.GetCurrentProcess().MainWindowHandle;
            win.ShowDialog();
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenSettingsCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
        {
            var app = TrackerApplication.Current;
            if (app == null) { TaskDialog.Show("Momentum", "Addin not initialized."); return Result.Failed; }

            // Save runs only when the dialog returns true; closing or cancelling it returns
            // Succeeded without saving.
            var win = new SettingsWindow(app.Settings);
            new System.Windows.Interop.WindowInteropHelper(win).Owner = Process.GetCurrentProcess().MainWindowHandle;
            if (win.ShowDialog() == true) app.Settings.Save();
            return Result.Succeeded;
        }
    }

    // ────────────────────────  Trade Sheet Sets  ────────────────────────
    [Transaction(TransactionMode.Manual)]
    public class OpenTradeMechanicalCommand : IExternalCommand
    {
        /// <summary>
        /// Each trade command passes one TradeScopes constant to OpenSheetsCommand.Open; only the
        /// Submittals scope changes the bridge handler, so all of these get the full one.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        { return OpenSheetsCommand.Open(cd, ref message, TradeScopes.Mechanical); }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenTradeMechPipingCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        { return OpenSheetsCommand.Open(cd, ref message, TradeScopes.MechPiping); }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenTradeMechDemoCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        { return OpenSheetsCommand.Open(cd, ref message, TradeScopes.MechDemo); }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenTradePlumbingCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        { return OpenSheetsCommand.Open(cd, ref message, TradeScopes.Plumbing); }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenTradePlumbDemoCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        { return OpenSheetsCommand.Open(cd, ref message, TradeScopes.PlumbDemo); }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenTradeElectricalCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        { return OpenSheetsCommand.Open(cd, ref message, TradeScopes.Electrical); }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenTradeFireProtectionCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        { return OpenSheetsCommand.Open(cd, ref message, TradeScopes.FireProtection); }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenTradeFireAlarmCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        { return OpenSheetsCommand.Open(cd, ref message, TradeScopes.FireAlarm); }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenTradeArchitecturalCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        { return OpenSheetsCommand.Open(cd, ref message, TradeScopes.Architectural); }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenTradeStructuralCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        { return OpenSheetsCommand.Open(cd, ref message, TradeScopes.Structural); }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenTradeCivilCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        { return OpenSheetsCommand.Open(cd, ref message, TradeScopes.Civil); }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenTradeLowVoltageCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        { return OpenSheetsCommand.Open(cd, ref message, TradeScopes.LowVoltage); }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenTradeGeneralCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        { return OpenSheetsCommand.Open(cd, ref message, TradeScopes.General); }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenProjectScheduleCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
        {
            // The two phrases are spliced into the messages: unavailable into the no-workspace
            // dialog, window into the log entry and the error dialog.
            return Open(data.Application, ProjectWindowMode.Schedule, "project schedules aren't available", "the Project Schedule window");
        }

        /// <summary>The project window in any mode: Project Checklist and Sync / Link Project open it the same way.</summary>
        internal static Result Open(UIApplication uiapp, ProjectWindowMode mode, string unavailable, string window)
        {
            // Only a missing add-in returns Failed here. The no-workspace case and any exception
            // while building or showing the window both end in a dialog and Succeeded.
            var app = TrackerApplication.Current;
            if (app == null) { TaskDialog.Show("Momentum", "Addin not initialized."); return Result.Failed; }
            // Project Schedule is a Firebase-only feature — there's no email counterpart.
            if (app.Firebase == null)
            {
                // With this command's phrases the text ends "…, so project schedules aren't
                // available on this PC."
                TaskDialog.Show("Momentum", "Momentum isn't connected to your studio workspace (no tenant key found), so " + unavailable + " on this PC.");
                return Result.Succeeded;
            }
            try
            {
                // doc is null when no model is open and is passed to the window as is.
                var doc = uiapp?.ActiveUIDocument?.Document;
                // Resolve the current user once — keeps every comparison downstream seeing a
                // concrete, never-null value.
                var userEmail = !string.IsNullOrWhiteSpace(app.Log?.AutodeskUserId) ? app.Log.AutodeskUserId : System.Environment.UserName;
                // userName tries the Autodesk user name, then the log's UserName, then the Windows
                // user name. userEmail, just above, takes the Autodesk user id, with the same
                // Windows fallback.
                var userName = !string.IsNullOrWhiteSpace(app.Log?.AutodeskUserName) ? app.Log.AutodeskUserName
                    : !string.IsNullOrWhiteSpace(app.Log?.UserName) ? app.Log.UserName
                    : System.Environment.UserName;
                // The window is given the Firebase client, project data, document, user values and
                // mode, then shown modally over Revit's main window.
                var win = new ProjectScheduleWindow(app.Firebase, app.Projects, doc, userEmail, userName, mode);
                new System.Windows.Interop.WindowInteropHelper(win).Owner = Process.GetCurrentProcess().MainWindowHandle;
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                Logger.Warn(window + " failed", ex);
                TaskDialog.Show("Momentum", "Couldn't open " + window + ":\n" + ex.Message);
            }
            return Result.Succeeded;
        }
    }
}
