/*
 * Edits a TrackerSettings object in place from a modal settings window and can send a test email
 * using the values on screen. The constructor fills the controls from the settings through Bind.
 * Save and Test both copy the controls back through Collect, and Cancel copies nothing. A native
 * shell folder picker, with a static callback that preselects the starting folder, fills the
 * shared sessions directory, and a label shows the tasks folder derived from that directory. The
 * test send runs on a thread-pool thread and hands its result back to the dispatcher thread.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Momentum.Core;

namespace Momentum.UI
{
    /// <summary>
    /// Settings window. Edits the email and tracking fields on TrackerSettings.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Never null after construction: a null argument is replaced with a default
        /// TrackerSettings, so every later read and write goes to one instance.
        /// </summary>
        private readonly TrackerSettings _settings;
        /// <summary>
        /// Computed once per window and read by both Bind and Collect; when true, the inactivity
        /// value is shown read-only and never written back.
        /// </summary>
        private readonly bool _companyTracking;
        // Sentinel rendered in the password box when an encrypted
        // password already exists. Real passwords never round-trip via the UI.
        private const string PasswordPlaceholder = "••••••••";
        // Native folder picker.
        private const uint BIF_RETURNONLYFSDIRS = 0x00000001;
        private const uint BIF_NEWDIALOGSTYLE = 0x00000040;
        private const uint BIF_EDITBOX = 0x00000010;
        /// <summary>
        /// BIF_RETURNONLYFSDIRS limits the picker to file-system folders, and this combined flag
        /// asks for the newer resizable dialog with an edit box.
        /// </summary>
        private const uint BIF_USENEWUI = BIF_NEWDIALOGSTYLE | BIF_EDITBOX;
        private const int BFFM_INITIALIZED = 1;
        /// <summary>
        /// BFFM_SETSELECTIONW selects a folder in the picker once it has initialized.
        /// </summary>
        private const int BFFM_SETSELECTIONW = 0x0467;
        /// <summary>
        /// Field order and sequential layout must match the native BROWSEINFO structure, because it
        /// is passed by reference to SHBrowseForFolder.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BROWSEINFO
        {
            public IntPtr hwndOwner;
            public IntPtr pidlRoot;
            public IntPtr pszDisplayName;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszTitle;
            public uint ulFlags;
            public IntPtr lpfn;
            public IntPtr lParam;
            public int iImage;
        }
        private delegate IntPtr BrowseCallbackProc(IntPtr hwnd, int msg, IntPtr lParam, IntPtr lpData);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHBrowseForFolder(ref BROWSEINFO lpbi);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SHGetPathFromIDList(IntPtr pidl, StringBuilder pszPath);
        [DllImport("ole32.dll")]
        private static extern void CoTaskMemFree(IntPtr ptr);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam,
            [MarshalAs(UnmanagedType.LPWStr)] string lParam);
        /// <summary>
        /// Static because the native callback is static; PickFolder sets it just before opening the
        /// picker and the callback reads it.
        /// </summary>
        private static string _pickerInitialPath;
        /// <summary>
        /// Runs on the picker's thread while the dialog is open. On initialization it sends a
        /// set-selection message, and wParam 1 means lParam is a path string rather than an item ID
        /// list.
        /// </summary>
        static IntPtr BrowseCallback(IntPtr hwnd, int msg, IntPtr lParam, IntPtr lpData)
        {
            if (msg == BFFM_INITIALIZED && !string.IsNullOrEmpty(_pickerInitialPath))
                SendMessage(hwnd, BFFM_SETSELECTIONW, (IntPtr)1, _pickerInitialPath);
            return IntPtr.Zero;
        }
        /// <summary>
        /// Returns the chosen file-system path, or null when the user cancels or picks an item that
        /// has no file-system path.
        /// </summary>
        string PickFolder(string title, string initialPath)
        {
            _pickerInitialPath = initialPath;
            BrowseCallbackProc cb = BrowseCallback;
            // Keep the delegate alive for the whole modal dialog.
            IntPtr cbPtr = Marshal.GetFunctionPointerForDelegate(cb);
            // The window handle makes the picker modal to this window; lpfn connects
            // BrowseCallback so the initial path can be preselected.
            var bi = new BROWSEINFO
            {
                hwndOwner = new WindowInteropHelper(this).Handle,
                lpszTitle = title,
                ulFlags = BIF_RETURNONLYFSDIRS | BIF_USENEWUI,
                lpfn = cbPtr
            };
            IntPtr pidl = SHBrowseForFolder(ref bi);
            // This reference after the blocking call keeps the delegate behind cbPtr reachable for
            // the whole time the dialog can call it.
            GC.KeepAlive(cb);
            if (pidl == IntPtr.Zero) return null;
            try
            {
                // The 512-character buffer is larger than the classic MAX_PATH of 260 characters.
                var sb = new StringBuilder(512);
                // The finally block frees the ID list returned by SHBrowseForFolder on both the
                // success path and the exception path.
                return SHGetPathFromIDList(pidl, sb) ? sb.ToString() : null;
            }
            finally { CoTaskMemFree(pidl); }
        }

        public SettingsWindow(TrackerSettings settings)
        {
            _settings = settings ?? new TrackerSettings();
            // Set before InitializeComponent and Bind, because Bind uses it to decide whether the
            // inactivity box is editable.
            _companyTracking = TrackerApplication.Current?.Firebase != null;
            InitializeComponent();
            Bind();
        }

        void Bind()
        {
            HostBox.Text = _settings.SmtpHost ?? "";
            PortBox.Text = _settings.SmtpPort.ToString(CultureInfo.InvariantCulture);
            SslBox.IsChecked = _settings.SmtpUseSsl;
            UserBox.Text = _settings.SmtpUser ?? "";
            // Only a placeholder is shown, never the stored value, so Collect can tell an
            // untouched box from a newly typed password.
            if (!string.IsNullOrEmpty(_settings.SmtpPasswordEncrypted))
                PassBox.Password = PasswordPlaceholder;
            FromBox.Text = _settings.FromAddress ?? "";
            ToBox.Text = _settings.ToAddresses ?? "";
            PrefixBox.Text = _settings.SubjectPrefix ?? "";
            InactBox.Text = _settings.InactivityMinutes.ToString(CultureInfo.InvariantCulture);
            var app = TrackerApplication.Current;
            TrackingPolicyText.Text = app?.TrackingPolicyStatus ?? "Tracking settings apply to the next Revit session.";
            // Under company tracking, the box shows the application's effective inactivity minutes
            // instead of the stored setting and is locked.
            if (_companyTracking)
            {
                InactBox.Text = app.EffectiveInactivityMinutes.ToString(CultureInfo.InvariantCulture);
                InactBox.IsReadOnly = true;
                InactBox.Background = System.Windows.Media.Brushes.AliceBlue;
                InactBox.ToolTip = "Company admins manage this in Admin Console > Setup. Changes apply after Revit restarts.";
            }
            EveryBox.Text = _settings.AutoSendEveryHours.ToString(CultureInfo.InvariantCulture);
            DailyBox.Text = _settings.DailyReportTime ?? "";
            SendOnCloseBox.IsChecked = _settings.SendOnRevitClose;
            IncludeTimelineBox.IsChecked = _settings.IncludeEventTimeline;
            SharedDirBox.Text = _settings.SharedSessionsDir ?? "";
            // The handler is attached after the initial text is assigned, and the hint is then
            // computed once explicitly.
            SharedDirBox.TextChanged += (_, __) => UpdateTasksHint();
            UpdateTasksHint();
        }

        /// <summary>
        /// Shows the sibling "tasks" folder of the shared directory. Example: "C:\Shared\sessions\"
        /// becomes "C:\Shared\sessions" after trimming, its parent is "C:\Shared", and the hint
        /// reads "C:\Shared\tasks". An empty box, a path with no parent, or a path that Path
        /// methods reject all clear the hint.
        /// </summary>
        void UpdateTasksHint()
        {
            string dir = (SharedDirBox.Text ?? "").Trim();
            if (string.IsNullOrEmpty(dir)) { TasksHintLbl.Text = ""; return; }
            string tasks;
            try
            {
                string parent = System.IO.Path.GetDirectoryName(dir.TrimEnd('\\', '/'));
                tasks = string.IsNullOrEmpty(parent) ? "" : System.IO.Path.Combine(parent, "tasks");
            }
            catch { tasks = ""; }
            TasksHintLbl.Text = string.IsNullOrEmpty(tasks)
                ? ""
                : ("Tasks folder (derived): " + tasks);
        }

        /// <summary>
        /// The string and checkbox fields are written to _settings before any validation, so they
        /// stay changed even when this returns false. Validation runs in order (port, inactivity,
        /// auto-send) and stops at the first error. The password changes only after all checks
        /// pass.
        /// </summary>
        bool Collect(out string error)
        {
            error = null;
            _settings.SmtpHost = HostBox.Text.Trim();
            _settings.SmtpUseSsl = SslBox.IsChecked == true;
            _settings.SmtpUser = UserBox.Text.Trim();
            _settings.FromAddress = FromBox.Text.Trim();
            _settings.ToAddresses = ToBox.Text.Trim();
            _settings.SubjectPrefix = PrefixBox.Text.Trim();
            _settings.DailyReportTime = DailyBox.Text.Trim();
            _settings.SendOnRevitClose = SendOnCloseBox.IsChecked == true;
            _settings.IncludeEventTimeline = IncludeTimelineBox.IsChecked == true;
            _settings.SharedSessionsDir = (SharedDirBox.Text ?? "").Trim();

            // Only the integer format is checked for the port; the parse uses the invariant
            // culture, matching how Bind formats the value.
            if (!int.TryParse(PortBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port))
            { error = "Port must be an integer."; return false; }
            _settings.SmtpPort = port;

            // When company tracking is on, InactivityMinutes keeps its stored value no matter what
            // the locked box shows.
            if (!_companyTracking)
            {
                if (int.TryParse(InactBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int inact) && inact >= 1)
                    _settings.InactivityMinutes = inact;
                else { error = "Inactivity threshold must be a positive integer."; return false; }
            }

            if (int.TryParse(EveryBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int every) && every >= 0)
                _settings.AutoSendEveryHours = every;
            else { error = "Auto-send hours must be zero or a positive integer."; return false; }

            // Only re-encrypt when the user actually typed something different
            // from the placeholder.
            var pw = PassBox.Password ?? "";
            // An empty box or the unchanged placeholder keeps the existing encrypted password; any
            // other text is passed to SetPassword.
            if (pw.Length > 0 && pw != PasswordPlaceholder)
                _settings.SetPassword(pw);

            return true;
        }

        void OnSave(object sender, RoutedEventArgs e)
        {
            // On failure the window stays open with the error shown, but the fields Collect wrote
            // before failing remain on _settings.
            if (!Collect(out var err))
            {
                StatusText.Text = err;
                StatusText.Foreground = System.Windows.Media.Brushes.Crimson;
                return;
            }
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Collect is not called here, but values that an earlier Test already copied into
        /// _settings are not rolled back.
        /// </summary>
        void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        void OnBrowse(object sender, RoutedEventArgs e)
        {
            try
            {
                string cur = (SharedDirBox.Text ?? "").Trim();
                // An empty box passes null, so the callback skips preselection and the picker
                // opens at its default location.
                string sel = PickFolder(
                    "Pick the Momentum shared sessions folder",
                    string.IsNullOrEmpty(cur) ? null : cur);
                if (!string.IsNullOrEmpty(sel))
                {
                    SharedDirBox.Text = sel;
                    UpdateTasksHint();
                }
            }
            catch (Exception ex)
            {
                StatusText.Foreground = System.Windows.Media.Brushes.Crimson;
                StatusText.Text = "Folder picker failed: " + ex.Message;
            }
        }

        void OnTest(object sender, RoutedEventArgs e)
        {
            // Test uses the same Collect path as Save, so it also writes the on-screen values into
            // _settings before sending.
            if (!Collect(out var err))
            {
                StatusText.Foreground = System.Windows.Media.Brushes.Crimson;
                StatusText.Text = err;
                return;
            }
            if (!_settings.IsConfigured)
            {
                StatusText.Foreground = System.Windows.Media.Brushes.Crimson;
                StatusText.Text = "Fill in Host, From, and To before sending a test.";
                return;
            }
            StatusText.Foreground = System.Windows.Media.Brushes.DimGray;
            StatusText.Text = "Sending test message...";
            // Disable both buttons during the async send so a double-click
            // can't fire two test messages.
            TestBtn.IsEnabled = false;
            SaveBtn.IsEnabled = false;

            // Off-thread to keep the dispatcher pumping during the SMTP round-trip.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                string html = "<p>This is a test from <b>Momentum</b>.</p>"
                            + "<p>If you see this, SMTP works.</p>";
                // Blocks this worker thread until the send finishes; the 30000 argument is passed
                // to EmailSender.Send as given.
                var r = EmailSender.Send(_settings, null, "Test", html, "Test from Momentum.", 30000);
                // Control updates must run on the dispatcher thread; both buttons are re-enabled
                // whether the send succeeded or failed.
                Dispatcher.Invoke(() =>
                {
                    TestBtn.IsEnabled = true;
                    SaveBtn.IsEnabled = true;
                    if (r.Success)
                    {
                        StatusText.Foreground = System.Windows.Media.Brushes.DarkGreen;
                        StatusText.Text = "Test email sent.";
                    }
                    else
                    {
                        StatusText.Foreground = System.Windows.Media.Brushes.Crimson;
                        StatusText.Text = "Test FAILED: " + r.Error;
                    }
                });
            });
        }
    }
}
