using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Run;

namespace Solvivo.Tests.Samroc
{
    /// <summary>
    /// Opens samroc.json on a host and leaves GlobalData as the wizard's extraction leaves it for the panel
    /// (the extraction itself runs behind progress windows): per element in the relevant categories its id,
    /// category, box, connections; then the element DSU and the section box.
    /// </summary>
    public static class SamrocModel
    {
        public static string Path(string name) => System.IO.Path.Combine(HostRun.Root, "tests", "Solvivo.Tests", "Samroc", name);

        public static Document Open(RevitHost.Host host)
        {
            // Reset runs first, so entries from a model opened by an earlier test do not remain.
            GlobalData.Reset();
            Document doc = WizardSession.Start(host, Path("samroc.json"));
            View3D view = (View3D)doc.ActiveView;
            // The box runs from X −5..50, Y −5..70 and Z 0..20. Elements outside it are not
            // clipped from GlobalData here.
            view.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(-5, -5, 0), Max = new XYZ(50, 70, 20) });
            GlobalData.SectionBoxInstance = view.GetSectionBox();
            GlobalData.DocList.Add(doc);
            GlobalData.Instances = new Dictionary<Document, Transform> { [doc] = Transform.Identity };
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                // Elements with no category, or one outside relevantCategories, get no entry in
                // any of the maps.
                if (e.Category == null || !GlobalData.relevantCategories.Contains(e.Category.Name)) continue;
                // b holds MinX, MinY, MinZ, MaxX, MaxY, MaxZ in that order, matching the keys
                // below.
                double[] b = Command.GetBoundingBox2(e, Transform.Identity);
                GlobalData.BaseModelElements.Add(e.UniqueId);
                GlobalData.Conversion[e.UniqueId] = e.Id.Value;
                GlobalData.Categories[e.UniqueId] = Command.GetCategoryName(e);
                GlobalData.ConnectedElements[e.UniqueId] = Command.GetConnectedElements(doc, e);
                GlobalData.Documents[e.UniqueId] = doc;
                GlobalData.Coordinates[e.UniqueId] = new Dictionary<string, double>
                {
                    ["MinX"] = b[0], ["MinY"] = b[1], ["MinZ"] = b[2], ["MaxX"] = b[3], ["MaxY"] = b[4], ["MaxZ"] = b[5]
                };
            }
            // The DSU is built only after ConnectedElements holds every element, since it joins
            // through those connections.
            Command.RebuiltElementDsu();
            return doc;
        }
    }
}
