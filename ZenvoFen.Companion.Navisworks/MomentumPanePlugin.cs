/*
 * Registers a dockable clash pane and a command with Navisworks. When the host asks for the pane's
 * control, the pane plugin starts the shared companion session, marks the pane as created and
 * keeps the new CoordinationPane until the host destroys it. The command checks the build, starts
 * the session and opens the pane. It shows any failure in a message box instead of letting the
 * exception reach the host.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Navisworks
{
    [Plugin("MomentumBeta.Pane", "GMMB",
        DisplayName = "Momentum clashes")]
    [DockPanePlugin(650, 760, MinimumWidth = 430, MinimumHeight = 450,
        FixedSize = false, AutoScroll = true)]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class MomentumPanePlugin : DockPanePlugin
    {
        internal CoordinationPane Pane { get; private set; }
        internal static bool CreatedThisSession { get; private set; }

        public override System.Windows.Forms.Control CreateControlPane()
        {
            // A failed session start is only recorded, so the pane is still built and returned to
            // the host.
            try { CompanionSession.Start(); } catch (Exception ex)
            { AdapterDiagnostics.Record("startup", ex.Message); }
            // Static and set only here, so it stays true after DestroyControlPane runs.
            CreatedThisSession = true;
            Pane = new CoordinationPane();
            return Pane;
        }

        public override void DestroyControlPane(
            System.Windows.Forms.Control pane)
        {
            pane?.Dispose();
            // Cleared after disposal so Pane never refers to a disposed control.
            Pane = null;
        }
    }

    [Plugin("MomentumBeta.Open", "GMMB",
        DisplayName = "Momentum clashes",
        ToolTip = "Show the clashes of the open NWD.")]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class MomentumOpenCommand : AddInPlugin
    {
        public override int Execute(params string[] parameters)
        {
            try
            {
                // The build check runs before the session starts, so an invalid build stops the
                // command before anything else is done.
                PilotBuild.EnsureValid();
                CompanionSession.Start();
                MomentumCommands.OpenPane();
                return 0;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    ex.Message, "Momentum Beta");
                // -1 reports the failure to the host after the message is shown, and 0 above
                // reports success.
                return -1;
            }
        }
    }
}
