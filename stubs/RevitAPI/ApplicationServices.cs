// Stand-in for the Revit API (RevitAPI.dll), the application services: not Revit.
using System;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public string VersionNumber => "2025";
    }

    // One application per process, as in Revit: documents report their changes to it
    public class Application
    {
        internal static readonly Application Shared = new Application();
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
    }
}
