// Stand-in for the Revit API (RevitAPIUI.dll), task dialogs: not Revit. A dialog is printed
// and answers its default button at once.
using System;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction) =>
            Show(title, mainInstruction, TaskDialogCommonButtons.Close);

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
        {
            Console.WriteLine("TaskDialog [" + title + "] " + mainInstruction);
            if (buttons.HasFlag(TaskDialogCommonButtons.Ok)) return TaskDialogResult.Ok;
            if (buttons.HasFlag(TaskDialogCommonButtons.Yes)) return TaskDialogResult.Yes;
            return buttons.HasFlag(TaskDialogCommonButtons.Close) ? TaskDialogResult.Close : TaskDialogResult.Cancel;
        }
    }
}
