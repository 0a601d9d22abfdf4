// Stands in for the Revit API (RevitAPIUI.dll): ribbon panels and push buttons, which remember what an
// add-in put on them so a host can find a button and run its command.
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();
        public RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var item = itemData.Create();
            items.Add(item);
            return item;
        }
        public IList<RibbonItem> GetItems() => new List<RibbonItem>(items);
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
        internal abstract RibbonItem Create();
    }

    public partial class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string Text { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
        internal override RibbonItem Create()
            => new PushButton(Name) { ItemText = Text, ToolTip = ToolTip, AssemblyName = AssemblyName, ClassName = ClassName, AvailabilityClassName = AvailabilityClassName };
    }

    public partial class RibbonItem
    {
        internal RibbonItem(string name) { Name = name; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public partial class PushButton : RibbonItem
    {
        internal PushButton(string name) : base(name) { }
        public string AssemblyName { get; internal set; }
        public string ClassName { get; internal set; }
        public string AvailabilityClassName { get; set; }
    }
}
