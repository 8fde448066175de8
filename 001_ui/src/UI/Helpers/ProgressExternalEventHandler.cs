/*
 * Implements Revit's IExternalEventHandler, carrying a settable ProgressWindow reference and
 * returning a fixed name from GetName for the external event.
 */
using Autodesk.Revit.UI;
using RevitPlugin_Solvivo_rest.UI.ViewModels;
using RevitPlugin_Solvivo_rest.UI.Views;
using System;

namespace RevitPlugin_Solvivo_rest.UI.Helpers
{
    public class ProgressExternalEventHandler : IExternalEventHandler
    {
        public ProgressWindow ProgressWindow { get; set; }

        public void Execute(UIApplication app)
        {

        }

        public string GetName()
        {
            return "Progress External Event Handler";
        }
    }
}
