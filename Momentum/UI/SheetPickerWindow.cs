using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Momentum.UI
{
    /// <summary>
    /// Upload Drawings' sheet list: every printable sheet with a checkbox (all ticked), and Upload.
    /// Returns the chosen sheet ids, or null when cancelled.
    /// </summary>
    internal static class SheetPickerWindow
    {
        internal static List<object> Pick(List<(object Id, string Number, string Name)> choices, string projectName, IntPtr owner)
        {
            var w = new Window { Title = "Upload Drawings", Width = 520, Height = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var root = new DockPanel { Margin = new Thickness(14) };
            var header = new TextBlock
            {
                Text = "Pick the sheets to export to PDF and upload to " + projectName + ". Drawings with the same name are replaced.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            };
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var boxes = choices.Select(c => new CheckBox { Content = c.Number + " - " + c.Name, IsChecked = true, Tag = c.Id, Margin = new Thickness(2) }).ToList();

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            var upload = new Button { Content = "Upload", IsDefault = true, Padding = new Thickness(12, 2, 12, 2) };
            upload.Click += (s, e) => { w.DialogResult = true; };
            var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(6, 0, 0, 0) };
            buttons.Children.Add(upload);
            buttons.Children.Add(cancel);
            root.Children.Add(buttons);

            var list = new StackPanel();
            boxes.ForEach(b => list.Children.Add(b));
            root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            w.Content = root;
            new WindowInteropHelper(w).Owner = owner;
            if (w.ShowDialog() != true) return null;
            return boxes.Where(b => b.IsChecked == true).Select(b => b.Tag).ToList();
        }
    }
}
