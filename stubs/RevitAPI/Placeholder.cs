// Stand-in for the Revit API (RevitAPI/RevitAPIUI): not Revit.
namespace Autodesk.Revit.DB { public class Document { } }
