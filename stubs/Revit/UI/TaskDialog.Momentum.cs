// Stands in for the Revit API (RevitAPIUI.dll): a TaskDialog built up before it is shown, with its
// buttons and command links. With no Revit window here the dialog writes what it shows to standard
// output and closes at once, as if the user closed it (Cancel).
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public partial class TaskDialog
    {
        private readonly List<string> commandLinks = new List<string>();
        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;
        public TaskDialogResult DefaultButton { get; set; }
        public bool AllowCancellation { get; set; } = true;

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent)
            => commandLinks.Add((int)id + ": " + mainContent + (string.IsNullOrEmpty(supportingContent) ? "" : " (" + supportingContent + ")"));

        public TaskDialogResult Show()
        {
            Console.WriteLine(Title + ": " + MainInstruction + (string.IsNullOrEmpty(MainContent) ? "" : Environment.NewLine + MainContent));
            foreach (string link in commandLinks) Console.WriteLine("  " + link);
            return TaskDialogResult.Cancel;
        }
    }
}
