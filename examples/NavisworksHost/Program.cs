using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Navisworks.Api.Plugins;
using Navisworks = Autodesk.Navisworks.Api.Application;

namespace NavisworksHost
{
    // Does Navisworks' part for the Momentum plug-in: opens a coordination model, loads the plug-in DLL
    // and its [Plugin] classes, starts the startup watcher, shows the dock pane and runs one ribbon command.
    //   mono NavisworksHost.exe [Clashes|Choose|Companion|Open] [name.nwd]
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "Clashes";
            string file = Path.GetFullPath(args.Length > 1 ? args[1] : "Coordination.nwd");
            Application.EnableVisualStyles();
            var window = new Form { Text = "Navisworks - " + Path.GetFileName(file), Width = 650, Height = 760 };
            DockPanePlugin.HostWindow = window;
            Navisworks.Plugins.Load(Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZenvoFen.Companion.Navisworks.dll")));
            Navisworks.Open(SampleModel.Build(file));

            var startup = (EventWatcherPlugin)Navisworks.Plugins.FindPlugin("MomentumBeta.Startup.GMMB").LoadPlugin();
            var pane = (DockPanePlugin)Navisworks.Plugins.FindPlugin("MomentumBeta.Pane.GMMB").LoadPlugin();
            window.Shown += (s, e) =>
            {
                startup.OnLoaded();
                pane.Visible = true;   // Navisworks shows the pane that was open when it last closed.
                int result;
                if (command == "Open")
                    result = ((AddInPlugin)Navisworks.Plugins.FindPlugin("MomentumBeta.Open.GMMB").LoadPlugin()).Execute();
                else
                    result = ((CommandHandlerPlugin)Navisworks.Plugins.FindPlugin("MomentumBeta.Commands.GMMB").LoadPlugin())
                        .ExecuteCommand(command == "Choose" ? "MomentumBeta.Import" : command == "Companion" ? "MomentumBeta.Companion" : "MomentumBeta.Issues");
                Console.WriteLine(command + " returned " + result);
            };
            Application.Run(window);
            try { startup.OnUnloading(); }
            catch (Exception error) { Console.WriteLine("Unloading failed: " + error.Message); }   // Navisworks reports a plug-in's error and goes on closing.
            pane.ClosePane();
            return 0;
        }
    }
}
