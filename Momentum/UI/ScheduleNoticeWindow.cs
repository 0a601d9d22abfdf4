using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Momentum.Core;

namespace Momentum.UI
{
    /// <summary>
    /// Schedule reminders (overdue and upcoming milestones of the linked project) and the
    /// once-per-model invitation to link an unlinked model to its Momentum project. Both are
    /// modal, owned by the Revit window.
    /// </summary>
    internal static class ScheduleNoticeWindow
    {
        /// <summary>Project id → display name (the project resolver's cache).</summary>
        internal static Func<string, string> ProjectNameResolver;

        internal static void ShowItems(IReadOnlyList<ScheduleItemRecord> items)
        {
            if (items == null || items.Count == 0) return;
            var stack = new StackPanel { Margin = new Thickness(16) };
            string project = ProjectNameResolver?.Invoke(items[0].ProjectId);
            stack.Children.Add(new TextBlock
            {
                Text = "Schedule" + (string.IsNullOrWhiteSpace(project) ? "" : " · " + project),
                FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8)
            });
            foreach (var it in items)
            {
                DateTime start, end;
                string when = ProjectCalendar.TryRange(it, out start, out end)
                    ? start.ToString("MMM d", CultureInfo.InvariantCulture) + (end == start ? "" : " to " + end.ToString("MMM d", CultureInfo.InvariantCulture))
                    : "dates need correction";
                stack.Children.Add(new TextBlock
                {
                    Text = "• " + (string.IsNullOrWhiteSpace(it.Label) ? "Untitled item" : it.Label) + " (" + (it.ScheduleType ?? "Schedule") + ", " + when + ") — " + ProjectCalendar.Status(it, DateTime.Today),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2)
                });
            }
            Show("Momentum schedule", stack, "OK", null);
        }

        internal static void ShowLinkInvite(string docName, Action onLink)
        {
            var stack = new StackPanel { Margin = new Thickness(16) };
            stack.Children.Add(new TextBlock { Text = "Link this model to its Momentum project?", FontSize = 16, FontWeight = FontWeights.SemiBold });
            stack.Children.Add(new TextBlock
            {
                Text = "\"" + (docName ?? "This model") + "\" isn't linked to a Momentum Workspace project yet. Linking it lets Tasks, " +
                       "Project Schedule, Contract Documents and drawing uploads use the right project.",
                TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 6, 0, 0)
            });
            Show("Momentum", stack, "Link project…", onLink);
        }

        private static void Show(string title, StackPanel body, string primary, Action onPrimary)
        {
            var w = new Window { Title = title, Width = 460, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            var ok = new Button { Content = primary, IsDefault = true, Padding = new Thickness(10, 3, 10, 3) };
            ok.Click += (s, e) => { w.DialogResult = true; };
            buttons.Children.Add(ok);
            if (onPrimary != null)
            {
                var later = new Button { Content = "Not now", IsCancel = true, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0) };
                buttons.Children.Add(later);
            }
            body.Children.Add(buttons);
            w.Content = body;
            new WindowInteropHelper(w).Owner = Process.GetCurrentProcess().MainWindowHandle;
            if (w.ShowDialog() == true) onPrimary?.Invoke();
        }
    }
}
