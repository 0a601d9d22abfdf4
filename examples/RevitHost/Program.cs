using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    // Does Revit's part for add-ins: reads their .addin manifests, loads each assembly and starts its
    // IExternalApplication (a Command entry becomes a button on "External Tools"), opens a model, lets
    // Revit go idle, and runs the ribbon button named with --run, as a click would.
    //   mono RevitHost.exe <manifest.addin>... [--open model.rvt] [--run "Button text"]
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var manifests = new List<string>();
            string model = "Project1.rvt", run = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--open" && i + 1 < args.Length) model = args[++i];
                else if (args[i] == "--run" && i + 1 < args.Length) run = args[++i];
                else manifests.Add(args[i]);
            }
            if (manifests.Count == 0)
            {
                Console.Error.WriteLine("Usage: RevitHost <manifest.addin>... [--open model.rvt] [--run \"Button text\"]");
                return 2;
            }

            var ui = new UIApplication(new Application());
            var controlled = new UIControlledApplication(ui);
            var started = new List<IExternalApplication>();
            RibbonPanel tools = null;
            foreach (string manifest in manifests)
            {
                foreach (XElement addIn in XDocument.Load(manifest).Root.Elements("AddIn"))
                {
                    string type = (string)addIn.Attribute("Type"), className = (string)addIn.Element("FullClassName");
                    string assembly = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifest)), (string)addIn.Element("Assembly"));
                    try
                    {
                        if (type == "Command")
                        {
                            tools = tools ?? controlled.CreateRibbonPanel("External Tools");
                            string text = (string)addIn.Element("Text") ?? (string)addIn.Element("Name") ?? className;
                            tools.AddItem(new PushButtonData(className, text, assembly, className) { AvailabilityClassName = (string)addIn.Element("AvailabilityClassName") });
                            continue;
                        }
                        var application = (IExternalApplication)Assembly.LoadFrom(assembly).CreateInstance(className, false);
                        if (application == null) throw new TypeLoadException(className + " is not in " + assembly + ".");
                        Console.WriteLine("Started " + className + ": " + application.OnStartup(controlled));
                        started.Add(application);
                    }
                    catch (Exception ex)
                    {
                        // Mono has no WPF: a start-up that names WPF types cannot be compiled here, so the add-in cannot start.
                        if (ex.GetBaseException() is FileNotFoundException wpf && (wpf.FileName ?? "").StartsWith("Presentation", StringComparison.Ordinal))
                        {
                            Console.WriteLine(className + ".OnStartup uses WPF (" + wpf.FileName.Split(',')[0] + "), which Mono does not have: the add-in cannot start here.");
                            return 3;
                        }
                        Console.WriteLine("Could not load " + className + ": " + (ex.GetBaseException().Message));
                    }
                }
            }
            var buttons = controlled.GetRibbonPanels().SelectMany(p => p.GetItems().OfType<PushButton>().Select(b => new { Panel = p, Button = b })).ToList();
            foreach (var item in buttons) Console.WriteLine("Ribbon: " + item.Panel.Name + " > " + Text(item.Button));

            ui.OpenAndActivateDocument(model);
            Console.WriteLine("Opened " + model);
            ui.RaiseIdling();

            int code = 0;
            if (run != null)
            {
                var found = buttons.FirstOrDefault(b => string.Equals(Text(b.Button), run, StringComparison.OrdinalIgnoreCase) || b.Button.Name == run);
                if (found == null) { Console.WriteLine("No ribbon button \"" + run + "\"."); code = 2; }
                else
                {
                    Result result = Click(ui, found.Button, out string message);
                    Console.WriteLine(run + ": " + result + (string.IsNullOrEmpty(message) ? "" : ". " + message));
                    code = result == Result.Succeeded ? 0 : 1;
                }
            }
            ui.RaiseIdling();
            foreach (var application in started) application.OnShutdown(controlled);
            return code;
        }

        private static string Text(PushButton button) => (button.ItemText ?? button.Name).Replace("\r", "").Replace('\n', ' ');

        private static Result Click(UIApplication ui, PushButton button, out string message)
        {
            message = "";
            Assembly assembly = Assembly.LoadFrom(button.AssemblyName);
            if (!string.IsNullOrEmpty(button.AvailabilityClassName))
            {
                var availability = (IExternalCommandAvailability)assembly.CreateInstance(button.AvailabilityClassName, false);
                if (availability == null) { message = button.AvailabilityClassName + " is not in " + button.AssemblyName + "."; return Result.Failed; }
                if (!availability.IsCommandAvailable(ui, new CategorySet())) { message = "The command is not available now."; return Result.Cancelled; }
            }
            var command = (IExternalCommand)assembly.CreateInstance(button.ClassName, false);
            if (command == null) { message = button.ClassName + " is not in " + button.AssemblyName + "."; return Result.Failed; }
            return command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
        }
    }
}
