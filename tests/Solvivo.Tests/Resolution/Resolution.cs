using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using IxsaVik.Features;
using Run;

// The move and bend paths of Run.Command on host.json (a level and a link, 100 ft along X, to services.json).
// Their windows (Prerequisites, LoadingForm, the progress bars, ProgressWindow) do not run here: a
// method that names System.Windows.Forms or WPF does not even compile on this runtime, so the steps
// behind them are called in the order the command calls them.
static class Resolution
{
    /// <summary>
    /// The test models and expected files sit beside this file, found from the solution root.
    /// </summary>
    public static readonly string Folder = Path.Combine(HostRun.Root, "tests", "Solvivo.Tests", "Resolution");
    /// <summary>
    /// Millimetres per foot. Revit lengths are in feet, so a 2 ft length is 2 × Mm = 609.6 mm.
    /// </summary>
    public const double Mm = 304.8;

    // The vendor's servers: the stand-in on 127.0.0.1 (error reports of the code go there)
    public static readonly VendorServer.Server Server = Start();
    /// <summary>
    /// This is a static field initializer, so the server is started once and every test that
    /// touches Resolution shares it.
    /// </summary>
    static VendorServer.Server Start() { var server = new VendorServer.Server(); server.Start(0); return server; }

    public static Document Open(string model) => ModelFile.Read(Path.Combine(Folder, model));

    // ExecuteAsync up to GetAllElements, then GetAllElements up to its progress window: walls, sloped
    // pipes, floors, ceilings and the elements of each link inside the section box
    public static Document Extract(Document doc = null)
    {
        // This is set first, so any error report raised during extraction goes to the local
        // server.
        Command.BaseUrl = Server.Url;
        // GlobalData and the transforms are static and outlive a test, so what an earlier
        // extraction left is cleared before this one.
        GlobalData.ResetExtractionData();
        Command.RotateTransform = GlobalData.RotateTransform = null;
        doc ??= Open("host.json");
        View3D view3D = (View3D)doc.ActiveView;
        // The box runs from X 90 to 150, which covers the link placed 100 ft along X.
        view3D.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(90, -5, -5), Max = new XYZ(150, 40, 20) });

        GlobalData.relevantCategories = new HashSet<string>
        {
            "Cable Trays", "Cable Tray Fittings", "Ducts", "Duct Fittings", "Duct Accessories",
            "Air Terminals", "Mechanical Equipment", "Pipes", "Pipe Fittings", "Pipe Accessories",
            "Sprinklers", "Structural Columns", "Structural Beam Systems", "Structural Framing",
            "Structural Trusses", "Ceilings", "Walls", "Floors", "Flex Ducts", "Columns"
        };
        GlobalData.lft_bound = new Dictionary<string, double> { { "X", -1000000 }, { "Y", -100000 }, { "Z", -100000 } };
        GlobalData.rgt_bound = new Dictionary<string, double> { { "X", 1000000 }, { "Y", 10000000 }, { "Z", 10000000 } };
        // The host is keyed with the identity transform. Each link gets its total transform in the
        // loop below.
        var Instances = new Dictionary<Document, Transform> { [doc] = Transform.Identity };
        // The host goes into DocList before any link, so it is always the first entry.
        GlobalData.DocList.Add(doc);
        foreach (RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
        {
            Document linkedDoc = link.GetLinkDocument();
            GlobalData.DocList.Add(linkedDoc);
            Instances[linkedDoc] = link.GetTotalTransform();
        }
        GlobalData.Instances = Instances;
        // The box is read back from the view rather than reusing the one just set, as the command
        // reads it.
        var originalBbox = view3D.GetSectionBox();
        GlobalData.SectionBoxInstance = originalBbox;
        var filter = new BoundingBoxIntersectsFilter(ProjectRotation.GetTransformedOutline(originalBbox));
        bool failed = false;
        // AllElements runs before the fetch steps because its RotateTransform is passed to
        // GetModelToGlobalTransform below. It is mirrored into GlobalData so both hold the same
        // value.
        Command.RotateTransform = Command.AllElements(doc, filter, CancellationToken.None, ref failed);
        GlobalData.RotateTransform = Command.RotateTransform;
        var command = new Command();
        command.UpdateGlobalBoundsFromSectionBox(originalBbox);

        // These run in the order the command calls them.
        Command.fetchWalls(GlobalData.DocList, Instances, filter);
        command.getImmovablePipes(GlobalData.DocList);
        Command.fetchFloors(GlobalData.DocList, Instances, filter);
        command.fetchCeilings(GlobalData.DocList, Instances, filter);
        // The links are walked a second time because their details are read only after walls,
        // pipes, floors and ceilings.
        foreach (RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
        {
            Document linkedDoc = link.GetLinkDocument();
            command.ReadDetailsFromLinkedDocument(linkedDoc, GlobalData.relevantCategories,
                Command.GetModelToGlobalTransform(linkedDoc, Command.RotateTransform, Instances), filter);
        }
        return doc;
    }

    // A box's MinX..MaxZ to the micrometre
    public static double[] Rounded(Dictionary<string, double> box) =>
        new[] { "MinX", "MinY", "MinZ", "MaxX", "MaxY", "MaxZ" }.Select(k => Math.Round(box[k], 3)).ToArray();

    /// <summary>
    /// This builds the same six keys that Rounded reads.
    /// </summary>
    public static Dictionary<string, double> Box(double minX, double minY, double minZ, double maxX, double maxY, double maxZ) =>
        new Dictionary<string, double> { ["MinX"] = minX, ["MinY"] = minY, ["MinZ"] = minZ, ["MaxX"] = maxX, ["MaxY"] = maxY, ["MaxZ"] = maxZ };
}

// What a test writes where the code writes (~/Downloads, %ProgramData%/SolnetroAI): removed or put back afterwards
sealed class Written : IDisposable
{
    public static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    public static readonly string SolnetroAI = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolnetroAI");
    /// <summary>
    /// Maps each file present at construction to its bytes under SolnetroAI, or to null under
    /// Downloads, where only its existence matters.
    /// </summary>
    readonly Dictionary<string, byte[]> _before = new Dictionary<string, byte[]>();

    public Written()
    {
        // Downloads is created so it is always walked. SolnetroAI is walked only if it exists.
        Directory.CreateDirectory(Downloads);
        foreach (string folder in new[] { Downloads, SolnetroAI }.Where(Directory.Exists))
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                _before[file] = folder == SolnetroAI ? File.ReadAllBytes(file) : null;
    }

    public void Dispose()
    {
        foreach (string folder in new[] { Downloads, SolnetroAI }.Where(Directory.Exists))
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                if (!_before.ContainsKey(file)) File.Delete(file);
        // SolnetroAI files are written back with their earlier bytes, which also recreates any the
        // test deleted.
        foreach (var kept in _before.Where(k => k.Value != null)) File.WriteAllBytes(kept.Key, kept.Value);
    }
}
