namespace Momentum.Core
{
    /// <summary>One open Revit view, as listed in the session snapshot's openViews.</summary>
    public sealed class OpenViewInfo
    {
        public string Document { get; set; }
        public string ViewName { get; set; }
        public string ViewType { get; set; }
        public bool IsActive { get; set; }
    }
}
