/*
 * Shows a modal dialog, built in code, where the user picks an export scope, the disciplines and
 * whether to include links, and turns the choice into an ExportChoice. Pick attaches the dialog to
 * a native owner window and returns the choice only when Send closes it with DialogResult true;
 * Cancel, Escape or closing the window yield null. The link checkbox label and help text follow
 * the scope box, and Send will not close the dialog until at least one discipline is checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Momentum.DesignCompanion
{
    internal sealed class ExportChoiceWindow : Window
    {
        /// <summary>
        /// Set only by the Send handler, just before DialogResult closes the window.
        /// </summary>
        ExportChoice _result;

        internal static ExportChoice Pick(IntPtr owner, int selectionCount, bool currentViewIs3D = false)
        {
            var window = new ExportChoiceWindow(selectionCount, currentViewIs3D);
            // The owner is a native window handle, so WindowInteropHelper links the two, which
            // lets CenterOwner place the dialog over it.
            if (owner != IntPtr.Zero) new WindowInteropHelper(window).Owner = owner;
            return window.ShowDialog() == true ? window._result : null;
        }

        ExportChoiceWindow(int selectionCount, bool currentViewIs3D)
        {
            Title = "Export to Design Companion"; Width = 540; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;
            var panel = new StackPanel { Margin = new Thickness(22) };
            Content = panel;
            panel.Children.Add(new TextBlock { Text = "Send model geometry to Design Companion", FontSize = 19, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = "Choose the disciplines and model scope. The export is a reference copy; your Revit elements stay unchanged.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 9, 0, 16) });
            var scope = new ComboBox { Margin = new Thickness(0, 4, 0, 16) };
            // Each item's Tag is the scope value later copied into ExportChoice.Scope: "view",
            // "selection" or "model".
            scope.Items.Add(new ComboBoxItem { Content = currentViewIs3D ? "Current 3D view (visible and section-box clipped)" : "Current view (2D model geometry)", Tag = "view" });
            scope.Items.Add(new ComboBoxItem { Content = "Selected elements (" + selectionCount + ")", Tag = "selection", IsEnabled = selectionCount > 0 });
            scope.Items.Add(new ComboBoxItem { Content = "Whole model", Tag = "model" });
            // With nothing selected, the selection item is disabled and the view scope is
            // preselected; otherwise selection is the default.
            scope.SelectedIndex = selectionCount > 0 ? 1 : 0;
            panel.Children.Add(new TextBlock { Text = "Scope", FontWeight = FontWeights.SemiBold });
            panel.Children.Add(scope);
            var boxes = new Dictionary<string, CheckBox>();
            var discipline = new UniformGrid { Columns = 2, Margin = new Thickness(0, 4, 0, 8) };
            panel.Children.Add(new TextBlock { Text = "Disciplines", FontWeight = FontWeights.SemiBold });
            // One checkbox per DisciplineNames entry, labelled with the entry's value and keyed by
            // its key, which is what ends up in Disciplines; all start checked.
            foreach (var item in ExportChoice.DisciplineNames)
            {
                var check = new CheckBox { Content = item.Value, IsChecked = true, Margin = new Thickness(0, 7, 8, 7) };
                boxes.Add(item.Key, check); discipline.Children.Add(check);
            }
            panel.Children.Add(discipline);
            var all = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            foreach (bool value in new[] { true, false })
            {
                // state is copied for each button, so the first handler checks every box and the
                // second clears every box.
                bool state = value;
                var button = new Button { Content = state ? "All disciplines" : "None", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
                button.Click += delegate { foreach (var check in boxes.Values) check.IsChecked = state; };
                all.Children.Add(button);
            }
            panel.Children.Add(all);
            var links = new CheckBox { Margin = new Thickness(0, 0, 0, 6) };
            panel.Children.Add(links);
            var scopeHelp = new TextBlock { Foreground = Brushes.DimGray, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) };
            panel.Children.Add(scopeHelp);
            // Rewrites the link checkbox label and the help text. The view-clipped wording is used
            // only when the current view is 3D and the view scope is chosen; it runs once after
            // wiring so both start filled.
            Action describe = delegate
            {
                bool fromView = currentViewIs3D && Convert.ToString((scope.SelectedItem as ComboBoxItem)?.Tag) == "view";
                links.Content = fromView
                    ? "Include linked geometry visible in this 3D view"
                    : "Include loaded links (whole linked models)";
                scopeHelp.Text = fromView
                    ? "Revit processes the view's visibility, section box and linked view settings. Coordinates, materials and the placed positions of links are retained. For a large building, use a section box to choose the area you need."
                    : "Selection and whole-model exports retain full geometry. Included links use their placed position and are exported in full; linked view crops and filters are not applied. For clipped linked geometry, activate a 3D view and choose Current 3D view.";
            };
            scope.SelectionChanged += delegate { describe(); };
            describe();
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // IsCancel lets Escape close the dialog unaccepted, and IsDefault lets Enter trigger
            // Send.
            var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(0, 0, 8, 0) };
            var send = new Button { Content = "Send to Design Companion", IsDefault = true, Padding = new Thickness(16, 7, 16, 7) };
            send.Click += delegate
            {
                var selected = boxes.Where(v => v.Value.IsChecked == true).Select(v => v.Key).ToList();
                // With no discipline checked, a message box appears and the dialog stays open;
                // otherwise setting DialogResult to true closes it and makes ShowDialog return
                // true.
                if (selected.Count == 0) { MessageBox.Show(this, "Choose at least one discipline.", Title); return; }
                _result = new ExportChoice {
                    Scope = Convert.ToString(((ComboBoxItem)scope.SelectedItem).Tag),
                    Links = links.IsChecked == true,
                    Disciplines = new HashSet<string>(selected, StringComparer.Ordinal)
                };
                DialogResult = true;
            };
            actions.Children.Add(cancel); actions.Children.Add(send);
            panel.Children.Add(actions);
        }
    }
}
