/*
 * Revit command that keeps a single connector window. A second click while the window is loaded
 * just activates it. Otherwise it builds a new modeless window from the Settings paths, owned by
 * Revit's main window, and clears the static field on Closed. ConnectorAlwaysAvailable keeps the
 * button enabled even with no document open.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BelmeBex
{
    [Transaction(TransactionMode.ReadOnly)]
    public class ShowConnectorWindow : IExternalCommand
    {
        static ConnectorWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (_window != null && _window.IsLoaded)
            {
                _window.Activate();
                return Result.Succeeded;
            }
            _window = new ConnectorWindow(Settings.Server, Settings.Guide);
            new System.Windows.Interop.WindowInteropHelper(_window).Owner = commandData.Application.MainWindowHandle;
            _window.Closed += (sender, e) => _window = null;
            _window.Show();
            return Result.Succeeded;
        }
    }
    public class ConnectorAlwaysAvailable : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) => true;
    }
}
