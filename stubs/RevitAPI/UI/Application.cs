// Stand-in for the Revit API (RevitAPIUI.dll), the UI application and the add-in contracts:
// not Revit. The host example creates these objects and drives the add-ins through them.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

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
        public IDictionary<string, string> JournalData { get; } = new Dictionary<string, string>();
    }

    public class UIApplication
    {
        public ApplicationServices.Application Application { get; } = new ApplicationServices.Application();
        public UIDocument ActiveUIDocument { get; private set; }
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public UIDocument OpenAndActivateDocument(string modelPath)
        {
            ActiveUIDocument = new UIDocument(ModelFile.Read(modelPath));
            Console.WriteLine("Opened " + ActiveUIDocument.Document.PathName);
            return ActiveUIDocument;
        }
    }

    public class UIControlledApplication
    {
        readonly List<RibbonPanel> _panels = new List<RibbonPanel>();
        public ApplicationServices.ControlledApplication ControlledApplication { get; } = new ApplicationServices.ControlledApplication();

        public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel("Add-Ins", panelName);
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            RibbonPanel panel = new RibbonPanel(panelName);
            _panels.Add(panel);
            Console.WriteLine("Ribbon panel " + tabName + " > " + panelName);
            return panel;
        }
        public void CreateRibbonTab(string tabName) { }
        public List<RibbonPanel> GetRibbonPanels() => new List<RibbonPanel>(_panels);
    }
}
