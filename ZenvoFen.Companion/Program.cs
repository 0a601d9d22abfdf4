using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion
{
    // The Companion's start: one per user, in the Windows tray, with the pipe the
    // add-ins talk to. "--background" (as the add-ins start it) keeps the window hidden.
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            using (var single = new Mutex(true, "ZenvoFen.Companion.Beta." + Environment.UserName, out var first))
            {
                if (!first)
                {
                    // Already running: that one brings its window forward.
                    try { WireClient.Send(new WireRequest { Operation = "show" }); }
                    catch (Exception) { }
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // The logs sit in CompanionBeta\logs; the clashes and reviews in their own folder beside them.
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenvoFen", "CompanionBeta");
                var broker = new Broker(new LocalStore(Path.Combine(folder, "data")));
                PipeServer pipe = null;
                try
                {
                    pipe = new PipeServer(broker, WireClient.PipeName);
                    pipe.Start();
                }
                catch (Exception ex)
                {
                    broker.Say("Navisworks and Revit cannot connect to Momentum Companion on this computer. " + ex.Message, true);
                }

                Func<int, string> documentOf = processId => broker.Hosts()
                    .Where(h => h.Host == "Navisworks" && h.ProcessId == processId)
                    .Select(h => string.IsNullOrWhiteSpace(h.DocumentPath) ? h.DocumentTitle : h.DocumentPath).FirstOrDefault();
                using (var evidence = new ForegroundWorkEvidenceProvider(() => broker.Hosts().Where(h => h.Host == "Navisworks")
                    .Select(h => new NavisWorkHost { Context = h, ProcessIdentity = WorkRevitIdentity.VerifyNavis(h.ProcessId) }).ToList()))
                using (var activity = new ActivityRecorder(folder, evidence.Read, documentOf))
                using (var workContext = new WorkContextController(folder, evidence.Read, documentOf))
                using (var form = new MainForm(broker, activity, false, workContext))
                using (var menu = new ContextMenuStrip())
                using (var tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "Momentum Companion", ContextMenuStrip = menu })
                using (var trayText = new System.Windows.Forms.Timer { Interval = 3000 })
                {
                    var handle = form.Handle;
                    broker.WorkEvidence = evidence.Read;
                    Action<string> open = issueId =>
                    {
                        form.Show();
                        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
                        form.Activate();
                        if (issueId != null) form.SelectIssue(issueId);
                    };
                    broker.ShowRequested += issueId => form.BeginInvoke(open, issueId);
                    Theme.Dark(menu);
                    menu.Items.Add("Open Momentum Companion", null, (_, __) => open(null));
                    menu.Items.Add("Exit", null, (_, __) =>
                    {
                        var unsaved = form.UnsavedCount;
                        if (unsaved > 0)
                        {
                            open(null);
                            if (MessageBox.Show(form, (unsaved == 1 ? "One clash has changes" : unsaved + " clashes have changes")
                                    + " that are not saved. Exit anyway and lose them?", "Exit Momentum Companion",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                                return;
                        }
                        form.AllowExit = true;
                        Application.Exit();
                    });
                    tray.DoubleClick += (_, __) => open(null);
                    trayText.Tick += (_, __) => tray.Text = MainForm.Snapshot(broker).TrayText ?? "Momentum Companion";
                    trayText.Start();
                    tray.Visible = true;
                    if (!args.Contains(VerifiedCompanion.BackgroundArgument)) open(null);
                    Application.Run(new ApplicationContext());
                    tray.Visible = false;
                }
                pipe?.Dispose();
            }
        }
    }
}
