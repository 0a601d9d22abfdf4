// Stands in for the Revit API (RevitAPIUI.dll): dockable panes. An add-in registers a pane provider at
// start-up; Revit asks the provider to set the pane up and shows or hides it on request.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public enum DockPosition { Top, Left, Right, Bottom, Floating, Tabbed }

    public partial class DockablePaneState
    {
        public DockPosition DockPosition { get; set; } = DockPosition.Tabbed;
        public int MinimumWidth { get; set; }
    }

    public partial class DockablePaneProviderData
    {
        // Revit takes the WPF element (System.Windows.FrameworkElement) the pane shows.
        public object FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
        public bool VisibleByDefault { get; set; } = true;
    }

    public partial class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is DockablePaneId other && other.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public partial class DockablePane
    {
        internal DockablePane(DockablePaneId id) { Id = id; }
        public DockablePaneId Id { get; }
        public void Show() { }
    }

    public partial class UIApplication
    {
        internal readonly Dictionary<DockablePaneId, DockablePane> Panes = new Dictionary<DockablePaneId, DockablePane>();
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;

        public DockablePane GetDockablePane(DockablePaneId id)
        {
            if (!Panes.TryGetValue(id, out var pane)) throw new InvalidOperationException("No dockable pane is registered with id " + id.Guid + ".");
            return pane;
        }
    }

    public partial class UIControlledApplication
    {
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (application.Panes.ContainsKey(id)) throw new ArgumentException("A dockable pane with id " + id.Guid + " is already registered.");
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            application.Panes[id] = new DockablePane(id);
        }
    }
}
