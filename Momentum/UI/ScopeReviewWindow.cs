using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Momentum.Core;

namespace Momentum.UI
{
    /// <summary>
    /// "Flag revision for review": the title, reason and reference (RFI, sketch, e-mail) of a
    /// revision to a task, sent to the lead as a new task in scope review.
    /// </summary>
    public sealed class ScopeReviewWindow : Window
    {
        private readonly TextBox _title, _reason, _reference;

        public string RevisionTitle => _title.Text.Trim();
        public string Reason => _reason.Text.Trim();
        public string Reference => _reference.Text.Trim();

        public ScopeReviewWindow(TaskRecord task)
        {
            Title = "Flag revision for review";
            Width = 460; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var stack = new StackPanel { Margin = new Thickness(16) };
            stack.Children.Add(new TextBlock
            {
                Text = "The revision goes to your lead as a new task for scope review. The original task \"" + (task?.Title ?? "") + "\" stays as it is.",
                TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 10)
            });
            _title = Field(stack, "Revision title", "Revision: " + (task?.Title ?? ""));
            _reason = Field(stack, "What changed and why", "");
            _reason.AcceptsReturn = true; _reason.Height = 70; _reason.TextWrapping = TextWrapping.Wrap;
            _reference = Field(stack, "Reference (RFI, ASI, sketch or e-mail)", task?.RevisionReference ?? "");
            var error = new TextBlock { Foreground = Brushes.Firebrick };
            stack.Children.Add(error);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            var ok = new Button { Content = "Send for review", IsDefault = true, Padding = new Thickness(10, 3, 10, 3) };
            ok.Click += (s, e) =>
            {
                if (RevisionTitle.Length == 0 || Reason.Length == 0) { error.Text = "Give the revision a title and a reason."; return; }
                DialogResult = true;
            };
            buttons.Children.Add(ok);
            buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0) });
            stack.Children.Add(buttons);
            Content = stack;
        }

        private static TextBox Field(StackPanel stack, string label, string text)
        {
            stack.Children.Add(new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0, 6, 0, 2) });
            var box = new TextBox { Text = text, Padding = new Thickness(4, 2, 4, 2) };
            stack.Children.Add(box);
            return box;
        }
    }
}
