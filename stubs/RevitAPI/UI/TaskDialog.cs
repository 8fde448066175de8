// Stand-in for the Revit API (RevitAPIUI.dll), task dialogs: not Revit. A dialog is printed
// and answers its default button at once.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Close = 32 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002 }

    public class TaskDialog
    {
        readonly List<string> _links = new List<string>();

        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string FooterText { get; set; }
        public bool AllowCancellation { get; set; } = true;
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.None;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => AddCommandLink(id, mainContent, "");
        /// <summary>
        /// The supporting content is dropped here; only the link number and main content are kept.
        /// </summary>
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) =>
            _links.Add((int)id - 1000 + ". " + mainContent);

        // The default button if one is set, else what the static Show answers; a dialog of links alone is closed
        public TaskDialogResult Show()
        {
            Console.WriteLine("TaskDialog [" + Title + "] " + MainInstruction + (string.IsNullOrEmpty(MainContent) ? "" : " | " + MainContent)
                + (_links.Count == 0 ? "" : " | " + string.Join(" | ", _links)));
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            // A dialog with command links never answers a link id here; it has no user to pick
            // one.
            return CommonButtons == TaskDialogCommonButtons.None ? (_links.Count > 0 ? TaskDialogResult.Cancel : TaskDialogResult.Close) : Answer(CommonButtons);
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            Show(title, mainInstruction, TaskDialogCommonButtons.Close);

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
        {
            Console.WriteLine("TaskDialog [" + title + "] " + mainInstruction);
            return Answer(buttons);
        }

        /// <summary>
        /// Picks a button in the fixed order Ok, Yes, Close, else Cancel, without waiting for a
        /// user as Revit does.
        /// </summary>
        static TaskDialogResult Answer(TaskDialogCommonButtons buttons)
        {
            if (buttons.HasFlag(TaskDialogCommonButtons.Ok)) return TaskDialogResult.Ok;
            if (buttons.HasFlag(TaskDialogCommonButtons.Yes)) return TaskDialogResult.Yes;
            return buttons.HasFlag(TaskDialogCommonButtons.Close) ? TaskDialogResult.Close : TaskDialogResult.Cancel;
        }
    }
}
