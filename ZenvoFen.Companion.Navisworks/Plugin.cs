/*
 * Registers two Navisworks plugins: a startup watcher that starts the companion session on load
 * and stops it on unload, and a ribbon command handler whose three commands start the session,
 * open the Momentum dock pane and show the requested view. Both pane helpers locate the pane
 * through the host's plugin registry.
 */
using System;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using ZenvoFen.Companion.Shared;
using ZenvoFen.Companion.Navisworks;

namespace ZenvoFen.Companion.Navisworks
{
    [Plugin("MomentumBeta.Startup", "GMMB", DisplayName = "Momentum Companion Beta connection")]
    [global::System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class MomentumStartup : EventWatcherPlugin
    {
        public override void OnLoaded()
        {
            // A startup failure is recorded in the diagnostics rather than thrown into the host's
            // plugin loading.
            try { CompanionSession.Start(); }
            catch (Exception error) { AdapterDiagnostics.Record("startup", error.Message); }
        }

        public override void OnUnloading() { CompanionSession.Stop(); }
    }

    [Plugin("MomentumBeta.Commands", "GMMB", DisplayName = "Momentum Beta")]
    [RibbonTab("MomentumBeta.Tab", DisplayName = "Momentum Beta")]
    [Command("MomentumBeta.Import", DisplayName = "Choose what to read",
        ToolTip = "Pick the clash tests, groups or viewpoints to read from the open NWD. Only needed for very large files.")]
    [Command("MomentumBeta.Issues", DisplayName = "Clashes",
        ToolTip = "Show the clashes of the open NWD. Momentum reads them by itself.")]
    [Command("MomentumBeta.Companion", DisplayName = "Open Companion",
        ToolTip = "Open Momentum Companion. It starts by itself when it is not running.")]
    [RibbonLayout("MomentumRibbon.xaml")]
    [global::System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class MomentumCommands : CommandHandlerPlugin
    {
        /// <summary>
        /// Every command validates the build and starts the session before opening the pane;
        /// returns 0 on success, or -1 after showing the error message to the user.
        /// </summary>
        public override int ExecuteCommand(string name, params string[] parameters)
        {
            try
            {
                PilotBuild.EnsureValid();
                CompanionSession.Start();
                CoordinationPane pane = OpenPane();
                // Any command name other than Import and Companion, including Issues, shows the
                // clashes view.
                if (name == "MomentumBeta.Import") pane?.ShowImport();
                else if (name == "MomentumBeta.Companion") pane?.OpenCompanion();
                else pane?.ShowIssues();
                return 0;
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, "Momentum Beta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return -1;
            }
        }

        internal static CoordinationPane OpenPane()
        {
            // The lookup id must match the registered id of the pane plugin; a missing record or a
            // plugin of another type ends in the exception below.
            var record = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("MomentumBeta.Pane.GMMB") as DockPanePluginRecord;
            var loaded = record?.LoadPlugin() as MomentumPanePlugin;
            if (loaded == null) throw new InvalidOperationException("The Momentum pane could not be opened. Restart Navisworks and try again.");
            loaded.Visible = true;
            loaded.ActivatePane();
            return loaded.Pane;
        }

        /// <summary>
        /// Makes the pane visible if it has not been shown in this Navisworks
        /// session yet.
        /// </summary>
        internal static void ShowPaneOnce()
        {
            // Unlike OpenPane it neither activates the pane nor throws when the lookup fails.
            if (MomentumPanePlugin.CreatedThisSession) return;
            var record = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("MomentumBeta.Pane.GMMB") as DockPanePluginRecord;
            var loaded = record?.LoadPlugin() as MomentumPanePlugin;
            if (loaded == null || loaded.Visible) return;
            loaded.Visible = true;
        }
    }
}
