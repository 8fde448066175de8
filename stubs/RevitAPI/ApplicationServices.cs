// Stand-in for the Revit API (RevitAPI.dll), the application services: not Revit.
namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public string VersionNumber => "2025";
        public string VersionName => "Autodesk Revit 2025 (stand-in)";
    }

    public class Application
    {
        public string VersionNumber => "2025";
        public string VersionName => "Autodesk Revit 2025 (stand-in)";
    }
}
