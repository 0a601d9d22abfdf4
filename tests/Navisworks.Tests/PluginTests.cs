using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Navisworks.Api.Plugins;
using Xunit;
using ZenvoFen.Companion.Navisworks;
using Host = Autodesk.Navisworks.Api.Application;

// The plug-in keeps its connection, reading and host thread in static state, as Navisworks runs one of each.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Navisworks.Tests
{
    public class PluginTests
    {
        const string Beta = "Beta pilot expired or system date incorrect.";

        static PluginTests() { Host.Plugins.Load(typeof(MomentumStartup).Assembly); }

        static Plugin Load(string id) { return Host.Plugins.FindPlugin(id).LoadPlugin(); }

        // Runs a command and closes the message box it shows, returning the box's words.
        static string MessageOf(Func<int> command, out int result)
        {
            string shown = null;
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Momentum Beta");
                    if (box == null) return;
                    shown = box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                        .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box)).FirstOrDefault(t => t == Beta);
                    box.Close();
                };
                timer.Start();
                result = command();
            }
            return shown;
        }

        [Fact]
        public void StartupWatcherRecordsTheBetaMessageAndStaysDisconnected()
        {
            DateTime started = DateTime.UtcNow.AddMinutes(-2);
            ((EventWatcherPlugin)Load("MomentumBeta.Startup.GMMB")).OnLoaded();
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenvoFen", "CompanionBeta", "logs", "Navisworks-2026.log");
            Assert.Contains(File.ReadAllLines(log), line => line.EndsWith(" startup: " + Beta) && DateTime.Parse(line.Substring(0, 28)).ToUniversalTime() >= started);
            Assert.Equal("Waiting", CompanionSession.Link);
        }

        [Fact]
        public void RibbonCommandShowsTheBetaMessage()
        {
            var commands = (CommandHandlerPlugin)Load("MomentumBeta.Commands.GMMB");
            int result;
            Assert.Equal(Beta, MessageOf(() => commands.ExecuteCommand("MomentumBeta.Issues"), out result));
            Assert.Equal(-1, result);
        }

        [Fact]
        public void AddInCommandShowsTheBetaMessage()
        {
            var open = (AddInPlugin)Load("MomentumBeta.Open.GMMB");
            int result;
            Assert.Equal(Beta, MessageOf(() => open.Execute(), out result));
            Assert.Equal(-1, result);
        }

        [Fact]
        public void DockPaneOpensAlthoughTheConnectionCannotStart()
        {
            var pane = (MomentumPanePlugin)Load("MomentumBeta.Pane.GMMB");
            pane.Visible = true;
            Assert.NotNull(pane.Pane);
        }
    }
}
