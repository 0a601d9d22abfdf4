using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Momentum.Core;

namespace Momentum.UI
{
    /// <summary>
    /// The monitoring disclosure: what Momentum records, and the modeler's choice of detail
    /// (tier) within the company floor. Shown once per Revit session and company floor while the
    /// notice is not acknowledged or the saved tier shares less than the company requires; otherwise
    /// a cheap no-op, since it runs on every idle pass.
    /// </summary>
    internal static class MonitoringNoticeWindow
    {
        private static int _shownFor = -1;

        internal static void ShowIfNeeded(int minTier)
        {
            if (_shownFor == minTier) return;
            if (MonitoringAck.IsAcknowledged() && MonitoringAck.IsTierCompliant(minTier)) return;
            _shownFor = minTier;
            Show(minTier);
        }

        private static void Show(int minTier)
        {
            MonitoringTier before = MonitoringAck.CurrentTier();
            var w = new Window { Title = "Momentum monitoring notice", Width = 500, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var stack = new StackPanel { Margin = new Thickness(16) };
            stack.Children.Add(new TextBlock { Text = "Momentum records your Revit working time", FontSize = 16, FontWeight = FontWeights.SemiBold });
            stack.Children.Add(new TextBlock
            {
                Text = "While Revit is open, Momentum notes when you are active or idle, which models you open, save and sync, and " +
                       "(at full detail) the views you use and the elements you change. Your company sees it in Momentum Workspace. " +
                       "Choose how much detail to share; your company requires at least the level it has set.",
                TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 6, 0, 10)
            });
            var choices = new[]
            {
                Tuple.Create(MonitoringTier.Full, "Full detail: models, views and changed elements"),
                Tuple.Create(MonitoringTier.ProjectLevel, "Project level: models and projects, no views or elements"),
                Tuple.Create(MonitoringTier.HoursOnly, "Hours only: active and idle time")
            };
            MonitoringTier chosen = (int)before <= minTier ? before : (MonitoringTier)minTier;
            foreach (var c in choices)
            {
                var tier = c.Item1;
                var radio = new RadioButton { Content = c.Item2, GroupName = "tier", IsChecked = tier == chosen, IsEnabled = (int)tier <= minTier, Margin = new Thickness(0, 2, 0, 2) };
                radio.Checked += (s, e) => chosen = tier;
                stack.Children.Add(radio);
            }
            var ok = new Button { Content = "I understand", IsDefault = true, Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            ok.Click += (s, e) => { w.DialogResult = true; };
            stack.Children.Add(ok);
            w.Content = stack;
            new WindowInteropHelper(w).Owner = Process.GetCurrentProcess().MainWindowHandle;
            if (w.ShowDialog() != true) return;
            MonitoringAck.Acknowledge(chosen);
            TrackerApplication.Current?.Log?.PruneToTier();
        }
    }
}
