// Stands in for the Revit API (RevitAPIUI.dll): ribbon tabs, panels on a tab, pull-down buttons and the
// texts and images a button carries. Images are kept as given (Revit takes a WPF ImageSource).
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public partial class UIControlledApplication
    {
        private readonly List<string> tabs = new List<string>();
        private readonly Dictionary<string, List<RibbonPanel>> tabPanels = new Dictionary<string, List<RibbonPanel>>();

        public void CreateRibbonTab(string tabName)
        {
            if (tabs.Contains(tabName)) throw new System.ArgumentException("A tab named \"" + tabName + "\" already exists.");
            tabs.Add(tabName);
            tabPanels[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!tabPanels.TryGetValue(tabName, out var onTab)) throw new System.ArgumentException("There is no tab named \"" + tabName + "\".");
            if (onTab.Exists(p => p.Name == panelName)) throw new System.ArgumentException("A panel named \"" + panelName + "\" already exists.");
            var panel = new RibbonPanel(panelName);
            onTab.Add(panel);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            if (!tabPanels.TryGetValue(tabName, out var onTab)) throw new System.ArgumentException("There is no tab named \"" + tabName + "\".");
            return new List<RibbonPanel>(onTab);
        }
    }

    public abstract partial class RibbonItemData
    {
        public string LongDescription { get; set; }
    }

    public partial class RibbonItem
    {
        public object Image { get; set; }
        public object LargeImage { get; set; }
    }

    public partial class PulldownButtonData : RibbonItemData
    {
        public PulldownButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
        internal override RibbonItem Create() => new PulldownButton(Name) { ItemText = Text, ToolTip = ToolTip };
    }

    public partial class PulldownButton : RibbonItem
    {
        internal PulldownButton(string name) : base(name) { }
        public PushButton AddPushButton(PushButtonData buttonData) => (PushButton)buttonData.Create();
        public void AddSeparator() { }
    }
}
