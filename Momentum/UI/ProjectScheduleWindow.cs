/*
 * Shows a Revit document's workspace projects in one of three modes: a month calendar of schedule
 * items, a tickable project checklist, or a picker that stores the chosen project on the model.
 * When the window loads, LoadDataAsync fetches projects on a thread-pool thread, plus schedule
 * items in calendar mode, and hands them back through the Dispatcher to PopulateCombo and
 * RenderAll. Each change of project, filter, month or day rebuilds the visible panel from the
 * cached _projects and _allItems lists. The link buttons, the status text and checklist ticks all
 * read shared flags such as _loadingData, _freshProjects and _storedLink, and those flags decide
 * which actions are allowed at any moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Momentum.Core;

namespace Momentum.UI
{
    /// <summary>
    /// Modeler-side tracking: pick one of the company's Momentum Workspace projects (schedule or checklist) and mirror it in Revit.
    /// </summary>
    public sealed class ProjectScheduleWindow : Window
    {
        /// <summary>
        /// Either service handle may be null: loading and ticking check _firebase before using it,
        /// and the resolver is only reached through a null-conditional call.
        /// </summary>
        private readonly FirebaseSync _firebase;
        private readonly ProjectResolver _resolver;
        private readonly Autodesk.Revit.DB.Document _doc;
        private readonly string _currentUser;
        private readonly string _displayName;
        /// <summary>
        /// These document facts are read once in the constructor and cached; if a read throws, the
        /// flag stays false and the title becomes an empty string.
        /// </summary>
        private readonly bool _docIsDetached;
        private readonly bool _docIsWorkshared;
        private readonly string _docTitle;
        private readonly bool _hasDocument;
        /// <summary>
        /// Ids of checklist items whose tick is still being written. An id in this set disables its
        /// checkbox and makes a repeated click return early. The id is removed on the UI thread
        /// once the write has finished, whether it succeeded or failed.
        /// </summary>
        private readonly HashSet<string> _ticksInFlight = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Set by the Closed handler. Both the load entry point and its UI callback check it, so
        /// nothing starts or renders after the window has closed.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// True from the start of LoadDataAsync until its UI callback runs. It blocks a second
        /// concurrent load and disables Link and Unlink in the meantime.
        /// </summary>
        private bool _loadingData;
        /// <summary>
        /// True only after the current load has succeeded. Link and Unlink therefore act on a
        /// project list read in this session, not on an empty or failed one.
        /// </summary>
        private bool _freshProjects;
        /// <summary>
        /// Holds the last tick failure and the project it belongs to. RenderChecklist shows the
        /// message only while that project is selected, and any new load or tick clears both
        /// fields.
        /// </summary>
        private string _checklistError, _checklistErrorProjectId;
        /// <summary>
        /// Incremented by each load and on close. A load's callback applies its results only if its
        /// captured number still matches, so results arriving after close are dropped.
        /// </summary>
        private int _loadVersion;
        private List<MomentumProject> _projects = new List<MomentumProject>();
        private List<ScheduleItemRecord> _allItems = new List<ScheduleItemRecord>();
        /// <summary>
        /// The project link read from the model at construction, or null when there is none. It is
        /// replaced after a successful Link and cleared after Unlink, so the status text and
        /// buttons follow what was last written.
        /// </summary>
        private ProjectLinkStore.LinkInfo _storedLink;
        private readonly ComboBox _projectCombo;
        private readonly TextBlock _linkStatus;
        private readonly Button _linkBtn, _unlinkBtn;
        private readonly CheckBox _allTypes;
        private readonly TextBlock _loading;
        private readonly StackPanel _scheduleHost, _checklistHost;
        private readonly Button _refresh;
        private readonly TextBlock _dataStatus;
        private readonly ProjectWindowMode _mode;
        /// <summary>
        /// Calendar state: _month is the first day of the month on screen, and _selectedDay is the
        /// day whose items fill the side panel. Both start from today.
        /// </summary>
        private DateTime _month = ProjectCalendar.MonthStart(DateTime.Today);
        private DateTime _selectedDay = DateTime.Today;

        /// <summary>
        /// Builds the whole layout in code for the chosen mode. Controls that don't apply to a mode
        /// are still created but collapsed, so shared methods can use every field without null
        /// checks.
        /// </summary>
        public ProjectScheduleWindow(FirebaseSync firebase, ProjectResolver resolver, Autodesk.Revit.DB.Document doc,
            string currentUser, string displayName = null, ProjectWindowMode mode = ProjectWindowMode.Schedule)
        {
            _firebase = firebase; _resolver = resolver; _doc = doc;
            _currentUser = currentUser ?? "";
            // An empty or whitespace display name falls back to the user id; this is the name that
            // checklist ticks record as DoneBy.
            _displayName = string.IsNullOrWhiteSpace(displayName) ? _currentUser : displayName;
            // Each document property is read in its own try block, so one failing read cannot
            // abort construction or affect the others.
            try { _docIsDetached = doc != null && doc.IsDetached; } catch { }
            try { _docIsWorkshared = doc != null && doc.IsWorkshared; } catch { }
            try { _docTitle = doc?.Title ?? ""; } catch { _docTitle = ""; }
            _hasDocument = doc != null;
            // The stored link is read before any control exists, so the first PopulateCombo can
            // prefer the linked project.
            _storedLink = ProjectLinkStore.TryRead(doc);
            _mode = mode;
            bool checklist = mode == ProjectWindowMode.Checklist;
            bool link = mode == ProjectWindowMode.Link;
            Title = checklist ? "Momentum - Checklist" : link ? "Momentum - Sync / Link project" : "Momentum - Project Calendar";
            // Calendar mode needs the widest window to fit the seven-column grid next to the
            // 294-pixel detail column; checklist and link modes use a narrow layout.
            Width = checklist ? 560 : link ? 600 : 1090; Height = checklist ? 660 : link ? 430 : 830;
            MinWidth = checklist || link ? 460 : 940; MinHeight = link ? 380 : 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // B turns hex text into a brush and returns gray when the text cannot be parsed.
            Background = B("#FAF9F7");

            var outer = new DockPanel { Margin = new Thickness(16) };

            // Top bar: project picker + actions
            var top = new StackPanel();
            DockPanel.SetDock(top, Dock.Top);

            // Small Momentum logo lockup
            var brandRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            try
            {
                _ = System.IO.Packaging.PackUriHelper.UriSchemePack; // keep WPF pack handler registration
                var bmp = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Momentum;component/Assets/momentum-mark.png"));
                var icon = new Image { Source = bmp, Width = 22, Height = 22, Margin = new Thickness(0, 0, 8, 0) };
                // If the image resource cannot be resolved, the exception skips only the icon; the
                // wordmark below is still added.
                brandRow.Children.Add(icon);
            }
            catch { /* asset unavailable - skip icon, keep wordmark */ }
            brandRow.Children.Add(new TextBlock
            {
                Text = "Momentum", FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = B("#1C1917"), VerticalAlignment = VerticalAlignment.Center
            });
            top.Children.Add(brandRow);

            var titleRow = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 10) };
            var heading = new TextBlock
            {
                Text = checklist ? "Checklist" : link ? "Sync / Link project" : "Project Calendar",
                FontSize = 23, FontWeight = FontWeights.Bold,
                Foreground = B("#1C1917")
            };
            DockPanel.SetDock(heading, Dock.Left);
            titleRow.Children.Add(heading);
            _refresh = ActionButton("Refresh");
            _refresh.ToolTip = "Read the latest project details from Momentum Workspace";
            // Refresh reruns the full load. While a load is running the button is disabled, and
            // LoadDataAsync would ignore the call anyway.
            _refresh.Click += (s, e) => LoadDataAsync();
            DockPanel.SetDock(_refresh, Dock.Right);
            titleRow.Children.Add(_refresh);
            top.Children.Add(titleRow);

            top.Children.Add(new TextBlock
            {
                Text = link
                    ? "Choose the Workspace project for this Revit model. This link scopes project tools and future task tracking."
                    : checklist ? "Project checklists shared with your team in Momentum Workspace." : "Schedule dates from Momentum Workspace. Select a day to see every item and its full date range.",
                Foreground = B("#78716C"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });

            var pickerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            _linkBtn = new Button
            {
                Content = "Link model", Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(8, 0, 0, 0),
                Background = B("#0EA5E9"), Foreground = Brushes.White, BorderBrush = B("#0284C7"),
                Cursor = Cursors.Hand, ToolTip = "Store the selected project on this model so schedule popups and this window scope to it for every modeler"
            };
            _linkBtn.Click += (s, e) => SaveLink();
            DockPanel.SetDock(_linkBtn, Dock.Right);
            pickerRow.Children.Add(_linkBtn);
            _unlinkBtn = new Button
            {
                Content = "Unlink", Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(6, 0, 0, 0),
                Background = B("#F5F4F2"), Foreground = B("#78716C"), BorderBrush = B("#E7E5E4"),
                Cursor = Cursors.Hand, ToolTip = "Remove the stored project link from this model",
                Visibility = Visibility.Collapsed
            };
            _unlinkBtn.Click += (s, e) => RemoveLink();
            DockPanel.SetDock(_unlinkBtn, Dock.Right);
            pickerRow.Children.Add(_unlinkBtn);
            _projectCombo = new ComboBox { FontSize = 13, Padding = new Thickness(8, 5, 8, 5) };
            // Changing the project only redraws from cached data; it does not fetch anything
            // again.
            _projectCombo.SelectionChanged += (s, e) => { UpdateLinkStatus(); UpdateLinkButtons(); RenderAll(); };
            pickerRow.Children.Add(_projectCombo);
            top.Children.Add(pickerRow);

            _linkStatus = new TextBlock { FontSize = 11, Foreground = B("#78716C"), Margin = new Thickness(0, 2, 0, 8), TextWrapping = TextWrapping.Wrap };
            top.Children.Add(_linkStatus);

            // Used only in calendar mode. When unchecked, RenderSchedule keeps just the items that
            // ScheduleListener.IsNotifiableType accepts and reports how many it hid.
            _allTypes = new CheckBox
            {
                Content = "Include Construction and BIM activities",
                IsChecked = true, Foreground = B("#57534E"), FontSize = 11,
                Margin = new Thickness(0, 0, 0, 6)
            };
            _allTypes.Checked += (s, e) => RenderAll();
            _allTypes.Unchecked += (s, e) => RenderAll();
            top.Children.Add(_allTypes);
            // The type filter affects only the calendar, and the Link button is used only in link
            // mode, so other modes collapse them.
            if (mode != ProjectWindowMode.Schedule)
                _allTypes.Visibility = Visibility.Collapsed;
            if (!link)
                _linkBtn.Visibility = Visibility.Collapsed;

            _dataStatus = new TextBlock
            {
                FontSize = 11, Foreground = B("#78716C"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 7)
            };
            top.Children.Add(_dataStatus);

            outer.Children.Add(top);

            // Body
            _loading = new TextBlock { Text = "Loading project data...", FontSize = 13, Foreground = B("#78716C"), Margin = new Thickness(0, 10, 0, 10) };
            var body = new StackPanel();
            // The loading line is shown at the start of every load and collapsed by the load's UI
            // callback on success and on failure.
            body.Children.Add(_loading);
            _scheduleHost = new StackPanel();
            if (mode != ProjectWindowMode.Schedule)
                _scheduleHost.Visibility = Visibility.Collapsed;
            body.Children.Add(_scheduleHost);
            // In checklist mode this host is the first visible panel, so it gets no top margin.
            _checklistHost = new StackPanel { Margin = new Thickness(0, checklist ? 0 : 14, 0, 0) };
            if (!checklist)
                _checklistHost.Visibility = Visibility.Collapsed;
            body.Children.Add(_checklistHost);
            // Link mode has no data panel of its own; it shows only this guidance card, which
            // names the model when a document is open.
            if (link)
                body.Children.Add(new Border
                {
                    Background = B("#EFF6FF"), CornerRadius = new CornerRadius(10), Padding = new Thickness(14),
                    Child = new TextBlock
                    {
                        Text = _hasDocument
                            ? "Model: " + _docTitle + "\n\nAfter linking, save the Revit model. For a workshared model, Sync with Central shares the saved link with your team. Refresh reads Workspace data; it does not synchronize the Revit model."
                            : "Open a Revit model before linking it to a Workspace project.",
                        FontSize = 12, Foreground = B("#334155"), TextWrapping = TextWrapping.Wrap
                    }
                });
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };
            outer.Children.Add(scroll);

            Content = outer;
            // The first load waits for Loaded, so the controls already exist when results are
            // marshalled back through the Dispatcher.
            Loaded += (s, e) => LoadDataAsync();
            // Bumping the version here makes any load still running discard its results. unchecked
            // lets the counter wrap instead of throwing, even in a checked build.
            Closed += (s, e) => { _closed = true; unchecked { _loadVersion++; } };
        }

        // ---------------- data ----------------

        private void LoadDataAsync()
        {
            // Runs on the UI thread. Every control that could start a competing action is disabled
            // until the callback re-enables it.
            if (_closed || _loadingData) return;
            _loadingData = true;
            _freshProjects = false;
            var load = ++_loadVersion;
            // The current selection's id is captured before the combo's items are replaced, so
            // PopulateCombo can reselect the same project after the refresh.
            string selectedId = (_projectCombo.SelectedItem as MomentumProject)?.Id;
            _refresh.IsEnabled = false;
            _projectCombo.IsEnabled = false;
            UpdateLinkButtons();
            _loading.Visibility = Visibility.Visible;
            _dataStatus.Text = "";
            // Clearing the tick error here means a fresh load never shows a message from an
            // earlier tick.
            _checklistError = _checklistErrorProjectId = null;
            // The queries block this pool thread with GetResult, which keeps the UI thread
            // responsive. Every UI change happens later inside Dispatcher.Invoke.
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<MomentumProject> projects = null;
                List<ScheduleItemRecord> items = null;
                string error = null;
                try
                {
                    // Throwing here sends the missing-connection and missing-data cases into the
                    // same catch, which logs the detail and shows one generic message.
                    if (_firebase == null)
                        throw new InvalidOperationException("Momentum is not connected. Sign in, then refresh.");
                    // A null project list is treated as a failure. An empty list is accepted and
                    // later produces the no-projects message.
                    projects = _firebase.QueryProjectsAsync().GetAwaiter().GetResult();
                    if (projects == null)
                        throw new InvalidOperationException("Project data is unavailable. Check your connection and Momentum sign-in, then refresh.");
                    // Only the calendar uses schedule items, so the other modes skip that query
                    // and get an empty list.
                    items = _mode == ProjectWindowMode.Schedule
                        ? _firebase.QueryScheduleItemsAsync(true).GetAwaiter().GetResult()
                        : new List<ScheduleItemRecord>();
                }
                catch (Exception ex) { Logger.Warn("ProjectScheduleWindow load failed", ex); error = "Could not refresh from Momentum Workspace. Check your connection and sign-in, then try Refresh again."; }
                try
                {
                    // Invoke runs the callback synchronously on the UI thread. The surrounding try
                    // only logs when the marshal itself fails.
                    Dispatcher.Invoke(delegate
                    {
                        // A closed window, or a load number that no longer matches, means these
                        // results are stale. Returning here leaves the controls untouched.
                        if (_closed || load != _loadVersion) return;
                        _loadingData = false;
                        _refresh.IsEnabled = true;
                        _projectCombo.IsEnabled = true;
                        _loading.Visibility = Visibility.Collapsed;
                        if (error == null)
                        {
                            // Both lists are replaced as a whole on the UI thread, which is also
                            // where every render runs.
                            _projects = projects;
                            _allItems = items;
                            // The fresh list is also handed to the resolver. In link mode the
                            // stored link is reported again to TrackerApplication.Current.
                            _resolver?.AcceptFreshProjects(projects);
                            _freshProjects = true;
                            PopulateCombo(selectedId);
                            if (_mode == ProjectWindowMode.Link && _hasDocument)
                                TrackerApplication.Current?.NotifyManualLink(_doc, _storedLink?.ProjectId);
                            // The invariant culture keeps the time format the same on every
                            // machine, for example "3:07 PM".
                            _dataStatus.Text = "Updated " + DateTime.Now.ToString("h:mm tt", CultureInfo.InvariantCulture)
                                + (_mode == ProjectWindowMode.Schedule ? "  |  Schedule dates only; task due dates remain in Workspace." : "");
                            _dataStatus.Foreground = B("#78716C");
                        }
                        else
                        {
                            // On failure the previous _projects and _allItems are kept and
                            // rendered again. The message says so only when something had been
                            // loaded before.
                            _dataStatus.Text = error + (_projects.Count > 0 ? " Previously loaded data is still shown." : "");
                            _dataStatus.Foreground = B("#B91C1C");
                        }
                        // This runs in both branches, so the buttons reflect the cleared
                        // _loadingData flag.
                        UpdateLinkButtons();
                        RenderAll();
                    });
                }
                catch (Exception ex) { Logger.Warn("ProjectScheduleWindow marshal failed", ex); }
            });
        }

        private void PopulateCombo(string selectedId)
        {
            // Archived projects are left out of the picker, except the one the model is linked to,
            // so a link to a completed project can still show as selected.
            var storedProj = _storedLink != null ? _projects.FirstOrDefault(p => p.Id == _storedLink.ProjectId) : null;
            // Names are sorted without regard to case; for example "alpha", "Beta", "gamma".
            var ordered = _projects.Where(p => !p.IsArchived || (storedProj != null && p.Id == storedProj.Id))
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
            _projectCombo.ItemsSource = ordered;
            _projectCombo.DisplayMemberPath = "Name";
            MomentumProject sel = null;
            if (!string.IsNullOrEmpty(selectedId))
                sel = ordered.FirstOrDefault(p => p.Id == selectedId);
            // With an empty list, the message separates a company that has no projects from one
            // whose projects are all archived. The method then returns with nothing selected.
            if (ordered.Count == 0)
            {
                _linkStatus.Text = _projects.Count > 0
                    ? "Every project is marked complete. Reopen a project in Workspace to link new work."
                    : "There are no projects in this company yet. Create one in Momentum Workspace.";
                UpdateLinkButtons();
                return;
            }
            // The selection is chosen in this order: the project selected before the refresh, then
            // the stored link, then a match on the document title. The title match is tried only
            // when the model has no stored link at all.
            if (sel == null && _storedLink != null)
                sel = ordered.FirstOrDefault(p => p.Id == _storedLink.ProjectId);
            if (sel == null && _storedLink == null && _hasDocument)
            {
                // If the returned id matches no listed project, FirstOrDefault yields null and
                // nothing is selected.
                string matchedId = ProjectResolver.MatchDocToProject(_docTitle, ordered, _currentUser);
                sel = ordered.FirstOrDefault(p => p.Id == matchedId);
            }
            // Setting SelectedItem raises SelectionChanged, which updates the status and buttons
            // and redraws. The explicit calls that follow cover the case where the selection did
            // not actually change.
            _projectCombo.SelectedItem = sel;
            UpdateLinkStatus();
            UpdateLinkButtons();
        }

        /// <summary>
        /// Picks one message from four cases, checked in order: no document; the selection equals
        /// the stored link; a stored link exists but a different project is being previewed; no
        /// stored link.
        /// </summary>
        private void UpdateLinkStatus()
        {
            if (_linkStatus == null) return;
            var sel = _projectCombo.SelectedItem as MomentumProject;
            if (!_hasDocument) { _linkStatus.Text = "No model open. Project selection is a preview only."; return; }
            if (sel != null && _storedLink != null && sel.Id == _storedLink.ProjectId)
            {
                _linkStatus.Text = "Linked model: " + _docTitle + "  |  " + sel.Name + (sel.IsArchived ? " (project marked complete)" : "");
                return;
            }
            if (_storedLink != null)
            {
                // A stored link whose project is missing from the loaded list still shows its
                // saved name, or its id if no name was saved.
                _linkStatus.Text = "Model link: " + (_storedLink.ProjectName ?? _storedLink.ProjectId)
                    + (sel == null ? ". Select a project to view it." : ". Viewing " + sel.Name + " as a preview; the model link has not changed.");
                return;
            }
            _linkStatus.Text = (sel == null ? "This model is not linked to a Workspace project." : "Preview: " + sel.Name + ". This model is not linked.")
                + (_mode == ProjectWindowMode.Link ? " Select the correct project, then choose Link model." : " Use Sync / Link Project in the ribbon to save the model link.");
        }

        private void UpdateLinkButtons()
        {
            var sel = _projectCombo.SelectedItem as MomentumProject;
            // Link is offered only in link mode, after a successful load, with no load running, an
            // open non-detached document and a project selected.
            bool canLink = _mode == ProjectWindowMode.Link && _freshProjects && !_loadingData && _hasDocument && sel != null && !_docIsDetached;
            // isCurrent can only be true when canLink is, so outside link mode the button keeps
            // the "Link model" text. When the selection already equals the stored link, it reads
            // "Linked" and stays disabled.
            bool isCurrent = canLink && _storedLink != null && _storedLink.ProjectId == sel.Id;
            _linkBtn.IsEnabled = canLink && !isCurrent;
            _linkBtn.Content = isCurrent ? "Linked" : "Link model";
            if (_docIsDetached) _linkBtn.ToolTip = "This is a detached copy. Open a normal project model to store a shared link.";
            // Unlink is visible only in link mode, when an open model has a stored link. It is
            // enabled under the same load and detached-copy rules as Link.
            _unlinkBtn.Visibility = _hasDocument && _storedLink != null && _mode == ProjectWindowMode.Link
                ? Visibility.Visible : Visibility.Collapsed;
            _unlinkBtn.IsEnabled = _freshProjects && !_loadingData && !_docIsDetached;
        }

        private void SaveLink()
        {
            var sel = _projectCombo.SelectedItem as MomentumProject;
            // Repeats the conditions UpdateLinkButtons uses to enable the button, so a click that
            // arrives in any other state does nothing.
            if (_mode != ProjectWindowMode.Link || !_freshProjects || _loadingData || sel == null || _doc == null || _docIsDetached) return;
            string err;
            // Write reports failure by returning false and placing a message in err. Only on
            // success is _storedLink replaced and the change reported to TrackerApplication.
            if (ProjectLinkStore.Write(_doc, sel.Id, sel.Name, _currentUser, out err))
            {
                // The local copy mirrors what was just written, so the status text and buttons
                // update without reading the model again.
                _storedLink = new ProjectLinkStore.LinkInfo { ProjectId = sel.Id, ProjectName = sel.Name, LinkedBy = _currentUser };
                // The advice differs by model type: a workshared model is told to sync, any other
                // model to save.
                _linkStatus.Text = "Linked to " + sel.Name + ". Project tools now use this project."
                    + (_docIsWorkshared ? " Sync with Central to save and share the link." : " Save the Revit model to keep this link.");
                TrackerApplication.Current?.NotifyManualLink(_doc, sel.Id);
            }
            else _linkStatus.Text = "Couldn't save the link: " + (err ?? "unknown error");
            UpdateLinkButtons();
        }

        private void RemoveLink()
        {
            if (_mode != ProjectWindowMode.Link || !_freshProjects || _loadingData || _doc == null || _storedLink == null || _docIsDetached) return;
            string err;
            // Unlinking uses the same store call as linking, with a null project id and name.
            if (ProjectLinkStore.Write(_doc, null, null, _currentUser, out err))
            {
                // Clearing the field hides Unlink at the next UpdateLinkButtons, and PopulateCombo
                // can go back to title matching on a later refresh.
                _storedLink = null;
                _linkStatus.Text = "Link removed. Project tools fall back to matching the model name."
                    + (_docIsWorkshared ? " Sync with Central to save and share this change." : " Save the Revit model to keep this change.");
                TrackerApplication.Current?.NotifyManualLink(_doc, null);
            }
            else _linkStatus.Text = "Couldn't remove the link: " + (err ?? "unknown error");
            UpdateLinkButtons();
        }

        private void RenderAll()
        {
            // Link mode renders nothing here; its body is the fixed guidance card built in the
            // constructor.
            if (_mode == ProjectWindowMode.Schedule) RenderSchedule();
            if (_mode == ProjectWindowMode.Checklist) RenderChecklist();
        }

        // ---------------- schedule ----------------

        private void RenderSchedule()
        {
            // The calendar and detail panel are rebuilt from scratch on every call. Navigation and
            // day clicks therefore only change _month or _selectedDay and call this method again.
            _scheduleHost.Children.Clear();
            var sel = _projectCombo.SelectedItem as MomentumProject;
            if (sel == null) { _scheduleHost.Children.Add(EmptyText("Pick a project above to see its schedule.")); return; }

            // Filtering happens once here, and the grid cells, the selected-day list and the
            // malformed list all share the result.
            bool showAll = _allTypes.IsChecked == true;
            var items = _allItems.Where(it => it != null && it.ProjectId == sel.Id)
                .Where(it => showAll || ScheduleListener.IsNotifiableType(it.ScheduleType))
                .ToList();
            // Counts this project's items that the filter removed. For example, 12 items of which
            // 4 fail IsNotifiableType show 8 and produce a note about 4 hidden. The count is zero
            // when the filter is off.
            int hiddenByType = showAll ? 0 : _allItems.Count(it => it != null && it.ProjectId == sel.Id && !ScheduleListener.IsNotifiableType(it.ScheduleType));

            var split = new Grid();
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The left column stretches with the window; the fixed 294-pixel right column holds
            // the selected day's details.
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(294) });
            var calendarPanel = new StackPanel();

            // Month navigation header
            var cal = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var nav = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var today = ActionButton("Today");
            // Today moves both the selection and the shown month, so the highlighted day always
            // falls in the visible grid.
            today.Click += (s, e) => { _selectedDay = DateTime.Today; _month = ProjectCalendar.MonthStart(_selectedDay); RenderSchedule(); };
            nav.Children.Add(today);
            var previous = ActionButton("‹");
            previous.ToolTip = "Previous month";
            // The year limits keep AddMonths inside DateTime's range of years 1 to 9999; for
            // example, at January of year 2 the previous button does nothing. Moving to another
            // month also selects that month's first day.
            previous.Click += (s, e) => { if (_month.Year > 2) { _month = _month.AddMonths(-1); _selectedDay = _month; RenderSchedule(); } };
            nav.Children.Add(previous);
            var next = ActionButton("›");
            next.ToolTip = "Next month";
            next.Click += (s, e) => { if (_month.Year < 9998) { _month = _month.AddMonths(1); _selectedDay = _month; RenderSchedule(); } };
            nav.Children.Add(next);
            DockPanel.SetDock(nav, Dock.Right);
            cal.Children.Add(nav);
            cal.Children.Add(new TextBlock
            {
                Text = _month.ToString("MMMM yyyy", CultureInfo.InvariantCulture),
                FontSize = 20, FontWeight = FontWeights.SemiBold,
                Foreground = B("#1C1917"), VerticalAlignment = VerticalAlignment.Center
            });
            calendarPanel.Children.Add(cal);

            var grid = new Grid();
            // Seven equal columns starting with Sunday, a 28-pixel header row, then six 82-pixel
            // week rows.
            for (int i = 0; i < 7; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
            for (int i = 0; i < 6; i++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(82) });
            string[] weekdays = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };
            for (int c = 0; c < 7; c++)
            {
                var header = new TextBlock
                {
                    Text = weekdays[c], FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Foreground = B("#78716C"), Margin = new Thickness(8, 6, 0, 0)
                };
                Grid.SetColumn(header, c);
                grid.Children.Add(header);
            }

            // Days are placed row by row: index 9, for example, goes to column 9 % 7 = 2 and row 1
            // + 9 / 7 = 2, because row 0 holds the weekday headers.
            var days = ProjectCalendar.MonthDays(_month);
            for (int i = 0; i < days.Count; i++)
            {
                var day = days[i];
                var dayItems = ProjectCalendar.ForDay(items, day);
                var cell = CalendarCell(day, dayItems);
                Grid.SetColumn(cell, i % 7);
                Grid.SetRow(cell, 1 + i / 7);
                grid.Children.Add(cell);
            }

            calendarPanel.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(10), BorderBrush = B("#E7E5E4"), BorderThickness = new Thickness(1),
                Background = Brushes.White, Child = grid
            });
            var legendByStatus = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            // The legend lists four statuses; StatusColor also has an amber color for "Check
            // dates", which the legend does not show.
            string[] statusOrder = { "Upcoming", "In progress", "Overdue", "Done" };
            foreach (var statusKey in statusOrder)
                legendByStatus.Children.Add(new TextBlock
                {
                    Text = "● " + statusKey, FontSize = 11, Foreground = B(StatusColor(statusKey)),
                    Margin = new Thickness(0, 0, 15, 5)
                });
            calendarPanel.Children.Add(legendByStatus);
            calendarPanel.Children.Add(new TextBlock
            {
                Text = "Dates use local calendar days. Multi-day items appear on every included day.",
                FontSize = 10, Foreground = B("#78716C"), TextWrapping = TextWrapping.Wrap
            });
            split.Children.Add(calendarPanel);

            var detail = new StackPanel();
            detail.Children.Add(new TextBlock
            {
                Text = _selectedDay.ToString("dddd, MMM d", CultureInfo.InvariantCulture),
                FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = B("#1C1917"), Margin = new Thickness(0, 3, 0, 3)
            });
            // The side panel uses the same ForDay lookup on the same filtered items as the grid,
            // so its count matches the selected day's cell.
            var selectedItems = ProjectCalendar.ForDay(items, _selectedDay);
            detail.Children.Add(new TextBlock
            {
                Text = selectedItems.Count + (selectedItems.Count == 1 ? " scheduled item" : " scheduled items"),
                FontSize = 11, Foreground = B("#78716C"), Margin = new Thickness(0, 0, 0, 10)
            });
            // The empty message separates a project with no schedule items at all from a day that
            // simply has none.
            if (selectedItems.Count == 0)
                detail.Children.Add(EmptyText(items.Count == 0
                     ? "No schedule dates are available for this project. Add or import dates in Momentum Workspace."
                     : "Nothing scheduled on this day. Select another day to review its items."));
            foreach (var scheduleItem in selectedItems)
                detail.Children.Add(ScheduleRow(scheduleItem));
            // Items whose dates TryRange rejects cannot be placed in any cell, so they are listed
            // in their own section whatever day is selected.
            var malformed = items.Where(item => { DateTime unusedStart, unusedEnd; return !ProjectCalendar.TryRange(item, out unusedStart, out unusedEnd); }).ToList();
            if (malformed.Count > 0)
            {
                detail.Children.Add(SectionHeader("Needs date correction (" + malformed.Count + ")"));
                detail.Children.Add(EmptyText("These items cannot be placed on a day. Correct their start/end dates in Workspace."));
                foreach (var scheduleItem in malformed)
                    detail.Children.Add(ScheduleRow(scheduleItem));
            }
            var scheduleListBorder = new Border
            {
                Background = B("#F5F4F2"), CornerRadius = new CornerRadius(12),
                Margin = new Thickness(16, 0, 0, 0), Padding = new Thickness(12),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new ScrollViewer
                {
                    MaxHeight = 584, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = detail
                }
            };
            Grid.SetColumn(scheduleListBorder, 1);
            split.Children.Add(scheduleListBorder);
            _scheduleHost.Children.Add(split);
            // The hidden-count note sits below the split, under both the calendar and the detail
            // panel.
            if (hiddenByType > 0)
                _scheduleHost.Children.Add(EmptyText(hiddenByType + " Construction/BIM items are hidden. Enable the filter above to show them."));
        }

        /// <summary>
        /// Builds one clickable day cell: a date badge, at most two item chips colored by status,
        /// and a "+N more" line when more items exist.
        /// </summary>
        private Button CalendarCell(DateTime day, IReadOnlyList<ScheduleItemRecord> items)
        {
            // Only the month is compared, so any day from a different month gets the gray style.
            bool inMonth = day.Month == _month.Month;
            // Both tests are exact DateTime equality, so a cell matches only when the two values
            // also carry the same time of day.
            bool isToday = day == DateTime.Today;
            bool isSelected = day == _selectedDay;

            var cell = new StackPanel { Margin = new Thickness(5, 3, 5, 3) };
            var dateBadge = new Border
            {
                Background = isToday ? B("#0284C7") : Brushes.Transparent,
                CornerRadius = new CornerRadius(10), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(5, 1, 5, 1),
                Child = new TextBlock
                {
                    Text = day.Day.ToString(CultureInfo.InvariantCulture), FontSize = 11,
                    FontWeight = isToday || isSelected ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = isToday ? Brushes.White : B(inMonth ? "#292524" : "#A8A29E")
                }
            };
            cell.Children.Add(dateBadge);
            // Only the first two items get a chip; for example, five items show two chips and "+3
            // more".
            foreach (var scheduleItem in items.Take(2))
            {
                // Status is worked out against today on every render, so chip colors change as
                // days pass without a reload.
                var status = ProjectCalendar.Status(scheduleItem, DateTime.Today);
                cell.Children.Add(new Border
                {
                    Background = B(StatusColor(status)), CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(3, 1, 3, 1), Margin = new Thickness(0, 2, 0, 0),
                    Child = new TextBlock
                    {
                        Text = string.IsNullOrWhiteSpace(scheduleItem.Label) ? "Untitled item" : scheduleItem.Label,
                        FontSize = 10, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis,
                        TextDecorations = ProjectCalendar.IsDone(scheduleItem) ? TextDecorations.Strikethrough : null
                    }
                });
            }
            if (items.Count > 2)
                cell.Children.Add(new TextBlock
                {
                    Text = "+" + (items.Count - 2) + " more", FontSize = 10, Foreground = B("#57534E"),
                    Margin = new Thickness(2, 1, 0, 0)
                });

            // Reusing ActionButton gives the cell the same hover and disabled styling. Because its
            // template binds Background, BorderBrush, Padding and content alignment, the overrides
            // below take effect.
            var button = ActionButton("");
            button.Content = cell;
            button.Padding = new Thickness(0);
            button.Margin = new Thickness(1);
            button.Background = B(isSelected ? "#EFF6FF" : inMonth ? "#FFFFFF" : "#FAFAF9");
            button.BorderBrush = B(isSelected ? "#0284C7" : "#F5F5F4");
            button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            button.VerticalContentAlignment = VerticalAlignment.Top;
            button.ToolTip = day.ToString("D", CultureInfo.InvariantCulture) + "\n" + items.Count.ToString(CultureInfo.InvariantCulture)
                + " scheduled items. Select to see all details.";
            // The automation name repeats the tooltip, so screen readers announce the date and the
            // item count.
            System.Windows.Automation.AutomationProperties.SetName(button, button.ToolTip.ToString());
            // Clicking a gray day from another month also switches the calendar to that month.
            button.Click += (s, e) => { _selectedDay = day; if (day.Month != _month.Month) _month = ProjectCalendar.MonthStart(day); RenderSchedule(); };
            return button;
        }

        /// <summary>
        /// Builds a detail card: the type label with an optional badge, the title, then the date
        /// range and status in the status color.
        /// </summary>
        private FrameworkElement ScheduleRow(ScheduleItemRecord it)
        {
            bool done = ProjectCalendar.IsDone(it);
            DateTime start, end;
            // When start and end are equal only one date is shown; otherwise it reads "start to
            // end". When TryRange fails, the raw strings are shown instead, with "missing" in
            // place of a null.
            string window = ProjectCalendar.TryRange(it, out start, out end)
                ? start.ToString("MMM d, yyyy", CultureInfo.InvariantCulture) + (end == start ? "" : " to " + end.ToString("MMM d, yyyy", CultureInfo.InvariantCulture))
                : "Start: " + (it.StartDate ?? "missing") + "  End: " + (it.EndDate ?? "missing");
            string status = ProjectCalendar.Status(it, DateTime.Today);
            string color = StatusColor(status);
            var card = new Border
            {
                Margin = new Thickness(0, 3, 0, 3), Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(10), Background = Brushes.White,
                BorderBrush = B("#E7E5E4"), BorderThickness = new Thickness(1)
            };
            var stack = new StackPanel();
            var type = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            type.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(it.ScheduleType) ? "Schedule" : it.ScheduleType,
                FontSize = 10, FontWeight = FontWeights.Bold, Foreground = B(TypeColor(it.ScheduleType))
            });
            // Draft items get a "Prelim" badge next to the type.
            if (it.Draft)
                type.Children.Add(new Border
                {
                    Background = B("#FEF3C7"), CornerRadius = new CornerRadius(3), Margin = new Thickness(6, 0, 0, 0),
                    Padding = new Thickness(4, 0, 4, 1),
                    Child = new TextBlock { Text = "Prelim", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = B("#B45309") }
                });
            stack.Children.Add(type);
            stack.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(it.Label) ? "Untitled item" : it.Label,
                FontSize = 13, Foreground = B("#1C1917"), TextWrapping = TextWrapping.Wrap,
                TextDecorations = done ? TextDecorations.Strikethrough : null
            });
            stack.Children.Add(new TextBlock { Text = window + "\n" + status, TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = B(color) });
            card.Child = stack;
            return card;
        }

        // ---------------- checklist ----------------

        private void RenderChecklist()
        {
            // Rebuilds the whole checklist for the selected project. It runs after loads, after
            // project changes, and both before and after every tick.
            _checklistHost.Children.Clear();
            var sel = _projectCombo.SelectedItem as MomentumProject;
            if (sel == null) { _checklistHost.Children.Add(EmptyText("Select a project above to see its checklist.")); return; }

            // A project with no items falls back to the built-in reference list. Those items have
            // no id, so their checkboxes are disabled.
            var list = sel.Checklist ?? new List<ChecklistItemRecord>();
            bool generic = list.Count == 0;
            if (generic)
            {
                _checklistHost.Children.Add(EmptyText("No checklist on this project yet. The generic modeler checklist is shown below. Add a project-specific one on the Dashboard (Projects → Edit) to make it tickable."));
                list = BuildGenericChecklist();
            }
            // The overall ratio and bar use the project's ChecklistDone value, while each category
            // heading counts Done flags itself. For example, a ChecklistDone of 3 with 18 items
            // shows "3 / 18" and a bar filled to 3 of 18.
            int done = sel.ChecklistDone;

            if (!generic)
            {
                // Progress bar + ratio, listed above the first category.
                var progressBlock = new DockPanel { Margin = new Thickness(0, 2, 0, 8) };
                var ratioLabel = new TextBlock
                {
                    Text = $"{done} / {list.Count}", FontSize = 11, FontWeight = FontWeights.Bold,
                    Foreground = B("#1C1917"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(ratioLabel, Dock.Right);
                progressBlock.Children.Add(ratioLabel);
                var progressBar = new ProgressBar
                {
                    Minimum = 0, Maximum = list.Count, Value = done, Height = 8,
                    Foreground = B("#16A34A"), Background = B("#E7E5E4"), BorderThickness = new Thickness(0)
                };
                progressBlock.Children.Add(progressBar);
                _checklistHost.Children.Add(progressBlock);
            }

            // Group items by category, preserving order.
            var groups = new List<KeyValuePair<string, List<ChecklistItemRecord>>>();
            // The lookup is linear, and a default pair with a null Value means the category has
            // not been seen yet, so a new group is added in first-appearance order.
            foreach (var it in list)
            {
                if (it == null) continue;
                string cat, text;
                it.SplitCategory(out cat, out text);
                var g = groups.FirstOrDefault(kv => kv.Key == cat);
                if (g.Value == null) { g = new KeyValuePair<string, List<ChecklistItemRecord>>(cat, new List<ChecklistItemRecord>()); groups.Add(g); }
                g.Value.Add(it);
            }

            foreach (var g in groups)
            {
                // Category counts come from the items' Done flags; for example, one done item of
                // three shows "(1/3)".
                int gd = g.Value.Count(x => x.Done);
                _checklistHost.Children.Add(new TextBlock
                {
                    Text = $"{g.Key}  ({gd}/{g.Value.Count})", FontSize = 11, FontWeight = FontWeights.Bold,
                    Foreground = B("#0284C7"), Margin = new Thickness(0, 8, 0, 2)
                });
                foreach (var it in g.Value)
                {
                    string _, rest;
                    it.SplitCategory(out _, out rest);
                    var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(4, 1, 0, 1) };
                    // A checkbox is disabled when there is no connection, when the item has no id,
                    // or while that item's tick is still in flight.
                    var cb = new CheckBox
                    {
                        IsChecked = it.Done,
                        IsEnabled = _firebase != null && !string.IsNullOrEmpty(it.Id) && !_ticksInFlight.Contains(it.Id),
                        Width = 18, VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = it.Done ? "Untick if this isn't actually finished" : "Tick when finished. Changes sync to Momentum Workspace."
                    };
                    // The handler passes the selected project, this item and the box's new checked
                    // state.
                    var item = it;
                    cb.Click += (s, e) => ToggleChecklistItem(sel, item, cb.IsChecked == true);
                    row.Children.Add(cb);
                    var label = new TextBlock
                    {
                        Text = rest, FontSize = 12, Foreground = B(it.Done ? "#A8A29E" : "#57534E"),
                        TextWrapping = TextWrapping.Wrap, MaxWidth = 520, VerticalAlignment = VerticalAlignment.Center,
                        TextDecorations = it.Done ? TextDecorations.Strikethrough : null
                    };
                    // The name of whoever ticked an item appears only as a tooltip, and only on
                    // done items that have one.
                    if (it.Done && !string.IsNullOrEmpty(it.DoneBy)) label.ToolTip = "Done by " + it.DoneBy;
                    row.Children.Add(label);
                    _checklistHost.Children.Add(row);
                }
            }

            // The error appears only for the project whose tick failed, so it is hidden while
            // another project is selected.
            if (!string.IsNullOrEmpty(_checklistError) && sel.Id == _checklistErrorProjectId)
                _checklistHost.Children.Add(new TextBlock { Text = _checklistError, FontSize = 11, Foreground = B("#B91C1C"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
            _checklistHost.Children.Add(new TextBlock
            {
                Text = generic ? "Reference list only. Add a checklist to this project in Workspace to track progress here."
                               : "Tick items as you finish them. Changes sync to Workspace for the whole team.",
                FontSize = 10, Foreground = B("#A8A29E"), Margin = new Thickness(0, 10, 0, 0)
            });
        }

        /// <summary>
        /// Returns a new list on each call; every item starts not done and without an id.
        /// </summary>
        private static List<ChecklistItemRecord> BuildGenericChecklist()
        {
            var items = new[]
            {
                "[Project Setup] Latest architectural / structural backgrounds loaded",
                "[Project Setup] Shared coordinates verified",
                "[Project Setup] Worksets assigned correctly",
                "[Project Setup] Mechanical schedules + approved submittals on hand",
                "[Project Setup] Fabrication database / service pack verified (ITMs, connectors)",
                "[Systems] Correct system type on every run (Supply / Return / Exhaust / OA)",
                "[Systems] CFM values match mechanical schedules",
                "[Systems] Pressure + construction class per spec; insulation / lining applied",
                "[Routing] Main trunks routed first; branches and drops follow",
                "[Routing] Clearances held above ceiling and structure; minimal offsets",
                "[Routing] Slope applied where required; flex duct 6 ft max",
                "[Coordination] Clash-free vs structure and all MEP trades",
                "[Coordination] Access clearances for VAVs, dampers, coils, panels",
                "[Coordination] Ceiling devices coordinated with grid and lighting",
                "[Fabrication] ITM parts only; connector types validated",
                "[Fabrication] Hanger points prepared; Trimble points generated",
                "[QA/QC] Tags readable, no overlapping text or floating annotations",
                "[QA/QC] Drawing matches latest Contract Documents; prior punch items closed"
            };
            var list = new List<ChecklistItemRecord>(items.Length);
            foreach (var t in items)
                list.Add(new ChecklistItemRecord { Id = null, Text = t, Done = false }); // Id null: local-only reminder, never ticks Firebase
            return list;
        }

        /// <summary>
        /// Ticks optimistically: the item changes and the list redraws at once, the write runs on a
        /// pool thread, and the UI-thread callback then adopts the server's values or restores the
        /// previous ones.
        /// </summary>
        private void ToggleChecklistItem(MomentumProject proj, ChecklistItemRecord item, bool done)
        {
            // Items without an id, such as the reference list's, only trigger a redraw, which
            // resets the checkbox to the unchanged item.
            if (_firebase == null || proj == null || item == null || string.IsNullOrEmpty(item.Id))
            {
                RenderChecklist();
                return;
            }
            if (!_ticksInFlight.Add(item.Id))
                return; // one click token per item at a time
            // The previous values are kept so a failed write can restore them exactly, including
            // the earlier DoneBy name.
            bool prevDone = item.Done;
            string prevBy = item.DoneBy;
            // optimistic local update; reverted if Firebase write fails
            item.Done = done;
            // Unticking clears DoneBy to an empty string, not to null.
            item.DoneBy = done ? _displayName : "";
            _checklistError = null;
            _checklistErrorProjectId = null;
            RenderChecklist();

            // The project id is captured now because the worker and its callback may run after a
            // refresh has replaced _projects.
            string projectId = proj.Id;
            ThreadPool.QueueUserWorkItem(delegate
            {
                FirebaseSync.ChecklistTickResult result = null;
                // An exception is logged and leaves result null, which the callback handles as a
                // failed write.
                try { result = _firebase.TickChecklistItemAsync(projectId, item.Id, done, _displayName).GetAwaiter().GetResult(); }
                catch (Exception ex) { Logger.Warn("Checklist tick failed", ex); }
                try
                {
                    Dispatcher.Invoke(delegate
                    {
                        // The id is removed before the redraw below, so the checkbox is enabled
                        // again whatever the outcome.
                        _ticksInFlight.Remove(item.Id);
                        // A refresh during the write may have replaced _projects with new objects.
                        // The current copy of the same item is looked up so the server's values
                        // reach both the clicked item and the one now displayed.
                        var current = _projects.FirstOrDefault(p => p != null && p.Id == projectId);
                        var localItem = current?.Checklist?.FirstOrDefault(x => x != null && x.Id == item.Id);
                        // Any result carrying a checklist counts as success; if the item is
                        // missing from it, the optimistic values stay. Only a null result or a
                        // null checklist reverts the item and records an error, using the server's
                        // message when there is one.
                        if (result?.Checklist != null)
                        {
                            var serverItem = result.Checklist.FirstOrDefault(x => x != null && x.Id == item.Id);
                            if (serverItem != null)
                            {
                                // Server values replace the optimistic ones, so the list shows
                                // whatever the server holds after the write.
                                item.Done = serverItem.Done;
                                item.DoneBy = serverItem.DoneBy;
                                if (localItem != null && !ReferenceEquals(localItem, item))
                                {
                                    localItem.Done = serverItem.Done;
                                    localItem.DoneBy = serverItem.DoneBy;
                                }
                            }
                        }
                        else
                        {
                            item.Done = prevDone;
                            item.DoneBy = prevBy;
                            _checklistError = result?.Error ?? "Couldn't sync the tick. Try again.";
                            _checklistErrorProjectId = projectId;
                        }
                        RenderChecklist();
                    });
                }
                catch (Exception ex) { Logger.Warn("Checklist tick marshal failed", ex); }
            });
        }
        // ---------------- helpers ----------------

        private static string StatusColor(string status)
        {
            // Any status not listed, including "Upcoming", gets the green default.
            switch (status)
            {
                case "Done": return "#64748B";
                case "Overdue": return "#B91C1C";
                case "In progress": return "#0284C7";
                case "Check dates": return "#B45309";
                default: return "#15803D";
            }
        }
        // Flat button with a hover border
        private static Button ActionButton(string label)
        {
            // The border is named "Bd" so the hover trigger's setter can target it. Its
            // background, brush and thickness are bound to the button, so callers can restyle a
            // button after creating it.
            var border = new FrameworkElementFactory(typeof(Border), "Bd");
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetBinding(ContentPresenter.ContentProperty, new Binding("Content") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            presenter.SetBinding(ContentPresenter.ContentTemplateProperty, new Binding("ContentTemplate") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            // The button's Padding becomes the presenter's margin; CalendarCell sets it to zero so
            // its content fills the cell.
            presenter.SetBinding(ContentPresenter.MarginProperty, new Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            presenter.SetBinding(ContentPresenter.HorizontalAlignmentProperty, new Binding("HorizontalContentAlignment") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            presenter.SetBinding(ContentPresenter.VerticalAlignmentProperty, new Binding("VerticalContentAlignment") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.AppendChild(presenter);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            // While the mouse is over the button, this setter replaces the bound border brush. A
            // disabled button is drawn at half opacity, which is visible on Refresh during loads.
            template.Triggers.Add(new Trigger
            {
                Property = UIElement.IsMouseOverProperty, Value = true,
                Setters = { new Setter(Border.BorderBrushProperty, B("#38BDF8"), "Bd") }
            });
            template.Triggers.Add(new Trigger
            {
                Property = UIElement.IsEnabledProperty, Value = false,
                Setters = { new Setter(UIElement.OpacityProperty, 0.5) }
            });
            return new Button
            {
                Content = label, Template = template, Padding = new Thickness(11, 6, 11, 6),
                Margin = new Thickness(4, 0, 0, 0),
                Background = Brushes.White, Foreground = B("#44403C"),
                BorderBrush = B("#E7E5E4"), BorderThickness = new Thickness(1), FontSize = 12,
                Cursor = Cursors.Hand, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Used for the heading of the section of items with unreadable dates.
        /// </summary>
        private static TextBlock SectionHeader(string text) =>
            new TextBlock
            {
                Text = text, FontSize = 11, FontWeight = FontWeights.Bold,
                Foreground = B("#78716C"), Margin = new Thickness(0, 6, 0, 4)
            };

        private static TextBlock EmptyText(string text) =>
            new TextBlock
            {
                Text = text, FontSize = 12, FontStyle = FontStyles.Italic,
                Foreground = B("#78716C"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2)
            };

        private static string TypeColor(string t)
        {
            // The type match is exact and case-sensitive; null or unknown types get the gray
            // default.
            switch (t)
            {
                case "Pour": return "#0284C7";
                case "BIM": return "#7C3AED";
                case "Shop Drawing": return "#B45309";
                case "Submittal": return "#BE185D";
                case "Milestone": return "#16A34A";
                default: return "#78716C";
            }
        }

        private static Brush B(string hex)
        {
            // BrushConverter throws on text it cannot parse, and the catch turns that into gray.
            // Each call creates a new brush.
            try { return (Brush)new BrushConverter().ConvertFrom(hex); }
            catch { return Brushes.Gray; }
        }
    }
}
