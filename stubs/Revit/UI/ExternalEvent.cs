// Stands in for the Revit API (RevitAPIUI.dll): external events. Raise asks Revit to call the handler
// in an API context; Revit does that the next time it goes idle (UIApplication.RaiseIdling).
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public partial class ExternalEvent
    {
        private static readonly List<ExternalEvent> raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler handler;
        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            lock (raised)
            {
                if (raised.Contains(this)) return ExternalEventRequest.Pending;
                raised.Add(this);
            }
            return ExternalEventRequest.Accepted;
        }

        internal static void RunRaised(UIApplication app)
        {
            List<ExternalEvent> due;
            lock (raised) { due = new List<ExternalEvent>(raised); raised.Clear(); }
            foreach (var e in due) e.handler.Execute(app);
        }
    }
}
