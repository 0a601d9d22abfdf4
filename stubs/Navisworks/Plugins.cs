// Stand-in for Autodesk Navisworks (Autodesk.Navisworks.Api.dll): the plug-in attributes, base classes and
// records. Navisworks finds plug-ins by their [Plugin] attribute and keeps one instance of each; setting a
// dock pane plug-in Visible creates its control at once and hosts it in DockPanePlugin.HostWindow.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Navisworks.Api.Plugins;

namespace Autodesk.Navisworks.Api.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId) { Name = name; DeveloperId = developerId; }
        public string Name { get; }
        public string DeveloperId { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DockPanePluginAttribute : Attribute
    {
        public DockPanePluginAttribute(int preferredWidth, int preferredHeight) { PreferredWidth = preferredWidth; PreferredHeight = preferredHeight; }
        public int PreferredWidth { get; }
        public int PreferredHeight { get; }
        public int MinimumWidth { get; set; }
        public int MinimumHeight { get; set; }
        public bool FixedSize { get; set; }
        public bool AutoScroll { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RibbonTabAttribute : Attribute
    {
        public RibbonTabAttribute(string id) { Id = id; }
        public string Id { get; }
        public string DisplayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(string id) { Id = id; }
        public string Id { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RibbonLayoutAttribute : Attribute
    {
        public RibbonLayoutAttribute(string xamlName) { XamlName = xamlName; }
        public string XamlName { get; }
    }

    public abstract class Plugin
    {
    }

    public abstract class EventWatcherPlugin : Plugin
    {
        public abstract void OnLoaded();
        public abstract void OnUnloading();
    }

    public abstract class CommandHandlerPlugin : Plugin
    {
        public abstract int ExecuteCommand(string name, params string[] parameters);
    }

    public abstract class AddInPlugin : Plugin
    {
        public abstract int Execute(params string[] parameters);
    }

    public abstract class DockPanePlugin : Plugin
    {
        // The window the host docks its panes in.
        public static Control HostWindow { get; set; }

        private Control pane;

        public abstract Control CreateControlPane();
        public abstract void DestroyControlPane(Control pane);

        public bool Visible
        {
            get { return pane != null && pane.Visible; }
            set
            {
                if (value && pane == null)
                {
                    pane = CreateControlPane();
                    pane.Dock = DockStyle.Fill;
                    if (HostWindow != null) HostWindow.Controls.Add(pane);
                }
                if (pane != null) pane.Visible = value;
            }
        }

        public void ActivatePane()
        {
            if (pane != null) pane.Focus();
        }

        // What closing Navisworks does to a pane that was created.
        public void ClosePane()
        {
            if (pane == null) return;
            Control closing = pane;
            pane = null;
            if (closing.Parent != null) closing.Parent.Controls.Remove(closing);
            DestroyControlPane(closing);
        }
    }

    public class PluginRecord
    {
        private Plugin loaded;

        internal PluginRecord(string id, Type type) { Id = id; Type = type; }

        public string Id { get; }
        public Type Type { get; }

        public Plugin LoadPlugin()
        {
            if (loaded == null) loaded = (Plugin)Activator.CreateInstance(Type);
            return loaded;
        }
    }

    public class DockPanePluginRecord : PluginRecord
    {
        internal DockPanePluginRecord(string id, Type type) : base(id, type) { }
    }
}

namespace Autodesk.Navisworks.Api.ApplicationParts
{
    public sealed class ApplicationPlugins
    {
        private readonly Dictionary<string, PluginRecord> records = new Dictionary<string, PluginRecord>(StringComparer.Ordinal);

        // The record of "Name.DeveloperId", or null.
        public PluginRecord FindPlugin(string id)
        {
            PluginRecord record;
            return id != null && records.TryGetValue(id, out record) ? record : null;
        }

        // Registers every public plug-in class of the assembly that carries a [Plugin] attribute.
        public void Load(Assembly assembly)
        {
            foreach (Type type in assembly.GetExportedTypes())
            {
                var plugin = type.GetCustomAttribute<PluginAttribute>();
                if (plugin == null || type.IsAbstract || !typeof(Plugin).IsAssignableFrom(type)) continue;
                string id = plugin.Name + "." + plugin.DeveloperId;
                records[id] = typeof(DockPanePlugin).IsAssignableFrom(type) ? new DockPanePluginRecord(id, type) : new PluginRecord(id, type);
            }
        }
    }
}
