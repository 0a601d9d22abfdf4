using System;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Momentum.Core;
using Momentum.UI;

namespace Momentum.Commands
{
    // ────────────────────────  Connection and tasks  ────────────────────────
    [Transaction(TransactionMode.Manual)]
    public class ConnectMomentumCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
        {
            var app = TrackerApplication.Current;
            if (app == null) { TaskDialog.Show("Momentum", "Addin not initialized."); return Result.Failed; }
            var win = new ConnectMomentumWindow(app.Connection, app.SyncConnectionAsync);
            new System.Windows.Interop.WindowInteropHelper(win).Owner = Process.GetCurrentProcess().MainWindowHandle;
            win.ShowDialog();
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class OpenMyTasksCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
        {
            var app = TrackerApplication.Current;
            if (app == null) { TaskDialog.Show("Momentum", "Addin not initialized."); return Result.Failed; }
            MyTasksWindow.ShowOrFocus(app);
            return Result.Succeeded;
        }
    }

    // ────────────────────────  Project  ────────────────────────
    [Transaction(TransactionMode.Manual)]
    public class OpenChecklistCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
        {
            return OpenProjectScheduleCommand.Open(data.Application, ProjectWindowMode.Checklist, "Project Checklist isn't available", "Project Checklist");
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class LinkProjectCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
        {
            return Open(data.Application);
        }

        /// <summary>The link picker without command data: also opened from the link-invite ExternalEvent.</summary>
        public static Result Open(UIApplication uiapp)
        {
            return OpenProjectScheduleCommand.Open(uiapp, ProjectWindowMode.Link, "Sync / Link Project isn't available", "Sync / Link Project");
        }
    }

    // ────────────────────────  Family library  ────────────────────────
    [Transaction(TransactionMode.Manual)]
    public class OpenFamilyLibraryCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string message, ElementSet elements)
        {
            if (TrackerApplication.Current == null)
            {
                TaskDialog.Show("Momentum", "Momentum isn't running in this session.");
                return Result.Cancelled;
            }
            try
            {
                SheetPane.Instance.ShowFamilyLibrary(OpenSheetsCommand.HandleBridgeMessage);
                cd.Application.GetDockablePane(SheetPane.PaneId).Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Logger.Warn("OpenFamilyLibraryCommand failed", ex);
                return Result.Failed;
            }
        }
    }
}
