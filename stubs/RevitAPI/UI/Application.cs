// Stand-in for the Revit API (RevitAPIUI.dll), the UI application and the add-in contracts:
// not Revit. The host example creates these objects and drives the add-ins through them.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        static EventHandler<IdlingEventArgs> _idling;
        static EventHandler<DialogBoxShowingEventArgs> _dialogBoxShowing;

        public ApplicationServices.Application Application => ApplicationServices.Application.Shared;
        public UIDocument ActiveUIDocument { get; private set; }
        /// <summary>
        /// Always zero here, while Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public event EventHandler<IdlingEventArgs> Idling { add => _idling += value; remove => _idling -= value; }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add => _dialogBoxShowing += value; remove => _dialogBoxShowing -= value; }
        internal void RaiseIdling() => _idling?.Invoke(this, new IdlingEventArgs());

        /// <summary>
        /// Only prints the name, whereas Revit queues the command and runs it after the current API
        /// call returns.
        /// </summary>
        public void PostCommand(RevitCommandId commandId) => Console.WriteLine("Posted command " + commandId.Name);

        /// <summary>
        /// The open options and detachAndPrompt are ignored here; only the path is used.
        /// </summary>
        public UIDocument OpenAndActivateDocument(ModelPath modelPath, OpenOptions openOptions, bool detachAndPrompt) =>
            OpenAndActivateDocument(ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath));

        public UIDocument OpenAndActivateDocument(string modelPath)
        {
            ActiveUIDocument = new UIDocument(ModelFile.Read(modelPath)) { Application = this };
            Console.WriteLine("Opened " + ActiveUIDocument.Document.PathName);
            return ActiveUIDocument;
        }
    }

    public class UIControlledApplication
    {
        public ApplicationServices.ControlledApplication ControlledApplication { get; } = new ApplicationServices.ControlledApplication();

        public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel("Add-Ins", panelName);
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            Console.WriteLine("Ribbon panel " + tabName + " > " + panelName);
            return new RibbonPanel(panelName);
        }
    }

    public class RevitCommandId
    {
        RevitCommandId(string name) { Name = name; }
        public string Name { get; }
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new RevitCommandId("ID_" + command.ToString().ToUpperInvariant());
    }
}
