using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Momentum.Core;

namespace Momentum.UI
{
    /// <summary>
    /// Pop-up for a new, edited or due task with Done / Dismiss / Snooze. Notices wait in a
    /// queue and show one at a time on Revit's window thread, so a burst of tasks doesn't stack
    /// windows. The callbacks write the change and return false when the write failed.
    /// </summary>
    internal static class TaskNotificationWindow
    {
        internal sealed class Notice
        {
            public TaskRecord Task;
            public Func<TaskRecord, MomentumTaskStatus, bool> SetStatus;
            public Func<TaskRecord, TimeSpan, bool> Snooze;
        }

        internal static readonly Queue<Notice> Pending = new Queue<Notice>();
        private static bool _open;
        private static string _openId;

        public static void ShowTask(TaskRecord task, Func<TaskRecord, MomentumTaskStatus, bool> setStatus, Func<TaskRecord, TimeSpan, bool> snooze)
        {
            if (task == null) return;
            lock (Pending)
            {
                // A task already on screen or waiting (edited or due again meanwhile) is not queued twice.
                if (task.Id != null && (task.Id == _openId || Pending.Any(p => p.Task.Id == task.Id))) return;
                Pending.Enqueue(new Notice { Task = task, SetStatus = setStatus, Snooze = snooze });
            }
            var dispatcher = TrackerApplication.UiDispatcher;
            if (dispatcher == null) { Logger.Warn("Task pop-up waits: no Revit window thread yet"); return; }
            dispatcher.BeginInvoke((Action)ShowNext);
        }

        private static void ShowNext()
        {
            Notice next;
            lock (Pending)
            {
                if (_open || Pending.Count == 0) return;
                next = Pending.Dequeue();
                _open = true;
                _openId = next.Task.Id;
            }
            try { Open(next); }
            catch (Exception ex) { _open = false; _openId = null; Logger.Warn("Task pop-up failed", ex); }
        }

        private static void Open(Notice n)
        {
            var t = n.Task;
            var w = new Window
            {
                Title = "Momentum task", Width = 420, SizeToContent = SizeToContent.Height, Topmost = true,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize
            };
            var stack = new StackPanel { Margin = new Thickness(16) };
            stack.Children.Add(new TextBlock { Text = t.Title ?? "Untitled task", FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            string meta = "From " + (t.CreatedBy ?? "your lead") + (string.IsNullOrWhiteSpace(t.Priority) ? "" : " · " + t.Priority + " priority")
                + (t.DueUtc.HasValue ? " · due " + t.DueUtc.Value.ToLocalTime().ToString("MMM d, h:mm tt") : "");
            stack.Children.Add(new TextBlock { Text = meta, FontSize = 11, Foreground = Brushes.DimGray, Margin = new Thickness(0, 4, 0, 8) });
            if (!string.IsNullOrWhiteSpace(t.Body))
                stack.Children.Add(new TextBlock { Text = t.Body, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            var message = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            Action<string, Func<bool>> add = (label, act) =>
            {
                var b = new Button { Content = label, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0) };
                b.Click += (s, e) =>
                {
                    bool ok = false;
                    try { ok = act(); } catch (Exception ex) { Logger.Warn("Task pop-up action failed", ex); }
                    if (ok) w.Close(); else message.Text = "Couldn't save that change. Check the connection and try again.";
                };
                buttons.Children.Add(b);
            };
            add("Done", () => n.SetStatus?.Invoke(t, MomentumTaskStatus.Done) == true);
            add("Snooze 15m", () => n.Snooze?.Invoke(t, TimeSpan.FromMinutes(15)) == true);
            add("Snooze 1h", () => n.Snooze?.Invoke(t, TimeSpan.FromHours(1)) == true);
            add("Dismiss", () => n.SetStatus?.Invoke(t, MomentumTaskStatus.Dismissed) == true);
            stack.Children.Add(message);
            stack.Children.Add(buttons);
            w.Content = stack;
            w.Closed += (s, e) => { _open = false; _openId = null; ShowNext(); };
            w.Show();
        }
    }
}
