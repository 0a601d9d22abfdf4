// Stands in for the Revit API (RevitAPIUI.dll): the Revit user interface application, the start-up view
// of it an add-in gets, and the Idling event. RaiseIdling is what Revit does whenever it waits for the user.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public event EventHandler<IdlingEventArgs> Idling;

        public UIDocument OpenAndActivateDocument(string path)
        {
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(path));
            return ActiveUIDocument;
        }
        public void RaiseIdling() { Idling?.Invoke(this, new IdlingEventArgs()); ExternalEvent.RunRaised(this); }
    }

    public partial class UIControlledApplication
    {
        private readonly UIApplication application;
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();
        public UIControlledApplication(UIApplication application)
        {
            this.application = application;
            ControlledApplication = new ControlledApplication(application.Application);
        }
        public ControlledApplication ControlledApplication { get; }
        public event EventHandler<IdlingEventArgs> Idling { add { application.Idling += value; } remove { application.Idling -= value; } }

        // Without a tab name the panel goes on the Add-Ins tab.
        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }
        public List<RibbonPanel> GetRibbonPanels() => new List<RibbonPanel>(panels);
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : EventArgs
    {
    }
}
