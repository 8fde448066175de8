// Stand-in for the Revit API (RevitAPI.dll), the application services: not Revit.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public string VersionNumber => "2025";
        public string VersionName => "Autodesk Revit 2025 (stand-in)";
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged
        {
            add => Application.Shared.DocumentChanged += value;
            remove => Application.Shared.DocumentChanged -= value;
        }
    }

    // One application per process, as in Revit: documents report their changes to it
    public class Application
    {
        internal static readonly Application Shared = new Application();
        public string VersionNumber => "2025";
        public string VersionName => "Autodesk Revit 2025 (stand-in)";
        public string VersionBuild => "25.0.0.0";
        public string Username => Environment.UserName;
        public string Language => "English_USA";
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);

        // A model path names a JSON model file
        public Document OpenDocumentFile(string path) => ModelFile.Read(path);
        public Document OpenDocumentFile(ModelPath path, OpenOptions options) => OpenDocumentFile(ModelPathUtils.ConvertModelPathToUserVisiblePath(path));
    }
}
