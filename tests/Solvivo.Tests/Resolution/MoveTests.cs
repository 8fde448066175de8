/*
 * Drives the move path of Run.Command on host.json through Resolution.Extract, which resets and
 * refills the static GlobalData collections that each later step reads. Each test then calls the
 * step the command would run next, such as ConvertClashFile, SaveDict, or MoveLinkedHandler
 * followed by Move. It checks the GlobalData state, the CSV or the reopened link that step leaves.
 * A Written instance opened first deletes new files in Downloads and the SolnetroAI folder, and
 * restores that folder's old contents when the test ends.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Run;
using Xunit;
using static Resolution;

// The move path of Run.Command: extraction, clash report, predictions CSV, predictions applied to the link
public class MoveTests
{
    [Fact]
    public void Extraction_fills_GlobalData_with_the_linked_elements_in_the_section_box_in_host_mm()
    {
        using Written written = new Written();
        Extract();

        // Boxes are host millimetres at 304.8 per foot, so the link's 100 ft offset along X gives
        // 30480 as MinX.
        Assert.Equal(new[] { 30480, 1447.8, 2971.8, 42672, 1600.2, 3124.2 }, Rounded(GlobalData.Coordinates["svc-pipe-1001"]));
        Assert.DoesNotContain("svc-pipe-1003", GlobalData.Coordinates.Keys);          // outside the section box
        Assert.Equal(("Pipes", "Ducts"), (GlobalData.Categories["svc-pipe-1001"], GlobalData.Categories["svc-duct-2001"]));
        Assert.Equal(("X", "Y", "Y"), (GlobalData.Orientation["svc-pipe-1001"], GlobalData.Orientation["svc-pipe-1002"], GlobalData.Orientation["svc-duct-2001"]));
        Assert.Equal("svc-pipe-1002", GlobalData.ConnectedElements["svc-pipe-1001"]);
        ConnectorDto connector = GlobalData.ElementConnectors["svc-pipe-1001"].Single();
        Assert.Equal(new List<double> { 1, 0, 0 }, connector.Direction);
        Assert.Equal("svc-pipe-1002", connector.ConnectedElementIds.Single());
        Assert.DoesNotContain("svc-duct-2001", GlobalData.ElementConnectors.Keys);      // no connected connector
        // The oriented box centre is the midpoint of the pipe's box: (30480+42672)/2 = 36576,
        // (1447.8+1600.2)/2 = 1524 and (2971.8+3124.2)/2 = 3048.
        Assert.Equal(new List<double> { 36576, 1524, 3048 }, GlobalData.ElementOBBs["svc-pipe-1001"].Center);
        Assert.Equal("MaxY", GlobalData.ExternalWalls["svc-wall-3001"]);
        Assert.Equal((0.0, "svc-floor-3002"), (GlobalData.floors1.Single().MaxZ, GlobalData.floors1.Single().id));
        Assert.Equal(3352.8, GlobalData.ceilings1.Single().MinZ, 6);
        // This is the section box set by Extract, (90,-5,-5) to (150,40,20) ft, scaled by 304.8;
        // for example, 150 ft gives 45720 and -5 ft gives -1524.
        Assert.Equal(new double[] { 27432, -1524, -1524, 45720, 12192, 6096 }, Rounded(GlobalData.SectionBoxBbox));
    }

    [Fact]
    public void Clash_report_keeps_each_overlapping_pair_of_extracted_elements_once_sorted()
    {
        using Written written = new Written();
        Document doc = Extract();
        // ExecuteAsync after ReadCSV (rows S.No.,Id1,Id2; read behind an OpenFileDialog)
        var clashF = new List<(long, long)> { (2001, 1001), (1001, 2001), (1002, 2001), (1001, 311), (1001, 1003), (3002, 3003) };

        // (2001,1001) and (1001,2001) name the same pair in both orders and must end up as one
        // entry.
        var clash = Command.ConvertClashFile(doc, clashF, GlobalData.Coordinates, GlobalData.relevantCategories);
        GlobalData.clashFile = RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.BuildClashStatusPairs(clash, DataStructure.Calvefen.Status.UnResolved);

        // 1002 is away from the duct; a level is no relevant category; 1003 is outside the section box;
        // the floor (top at 0) and the ceiling (bottom at 11 ft) are apart
        Assert.Equal(new[] { ("svc-duct-2001", "svc-pipe-1001") }, GlobalData.clashFile.Select(c => (c.Item1, c.Item2)));
        // A new pair's fourth item starts false, and the Samroc panel reads that item as IsRan.
        Assert.False(GlobalData.clashFile.Single().Item4);
    }

    [Fact]
    public void Predictions_csv_holds_the_moved_elements_in_the_link_frame()
    {
        using Written written = new Written();
        Document doc = Extract();
        var predicted = new CoordinatesDto();
        foreach (var pair in GlobalData.Coordinates) predicted.Coordinates[pair.Key] = new Dictionary<string, double>(pair.Value);
        // Adding 304.8 mm to MinZ and MaxZ lifts the pipe by one foot.
        foreach (string key in new[] { "MinZ", "MaxZ" }) predicted.Coordinates["svc-pipe-1001"][key] += 304.8;
        predicted.Coordinates["svc-duct-2001"]["MaxY"] += 100;      // only the minimum corner counts as a move

        // SaveDict gets GlobalData.Instances so it can map host boxes back into each link's own
        // frame.
        Command.SaveDict(GlobalData.Instances, predicted, doc.Title);

        Assert.StartsWith(Path.Combine(Written.Downloads, "Prediction_SOLVIVO_Host__"), GlobalData.MovementPath);
        // The link offset is taken off, so MinX 30480 becomes 0 and MaxX 42672 becomes 12192. Z is
        // the lifted 2971.8+304.8 = 3276.6 and 3124.2+304.8 = 3429. Only the pipe row is written,
        // and numbers are rounded to three places before comparing.
        Assert.Equal(new[] { "Id,MinX,MinY,MinZ,MaxX,MaxY,MaxZ,ElementId", "svc-pipe-1001,0,1447.8,3276.6,12192,1600.2,3429" },
            File.ReadAllLines(GlobalData.MovementPath).Select(l => string.Join(",", l.Split(',').Select(v => double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? System.Math.Round(d, 3).ToString(System.Globalization.CultureInfo.InvariantCulture) : v))));
    }

    [Fact]
    public void Predictions_are_applied_to_the_linked_model_opened_on_its_own_and_the_link_is_made_again()
    {
        using Written written = new Written();
        UIApplication uiApp = new UIApplication();
        // Opening through UIApplication makes the host the active document for the
        // ExternalCommandData built below.
        Document doc = Extract(uiApp.OpenAndActivateDocument(Path.Combine(Folder, "host.json")).Document);
        GlobalData.FinalMovement = new CoordinatesDto();
        foreach (var pair in GlobalData.Coordinates) GlobalData.FinalMovement.Coordinates[pair.Key] = new Dictionary<string, double>(pair.Value);
        foreach (string key in new[] { "MinZ", "MaxZ" }) GlobalData.FinalMovement.Coordinates["svc-pipe-1001"][key] += 304.8;
        // FinalMovement holds the same one-foot lift as the CSV test, but here Movement mode
        // applies it.
        var handler = new MoveLinkedHandler { Doc = doc, CommandData = new ExternalCommandData(uiApp), Mode = MoveLinkedHandler.HandlerMode.Movement };

        // MoveLinked (its ProgressForm needs System.Windows.Forms): the loaded links, unloaded and deleted ...
        LinkedFile link = handler.GetAndUnloadAndDeleteLinkedFilePaths(doc).Single();
        // The collected entry keeps the link's path and its placement, origin X 100 ft, so the
        // link can be made again where it was.
        Assert.Equal((Path.Combine(Folder, "services.json"), 100.0), (link.filePath, link.Transform.Origin.X));
        Assert.Empty(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_RvtLinks));
        // ... each opened on its own, where Move applies the predictions ...
        Document linked = uiApp.OpenAndActivateDocument(link.ModelPath, new OpenOptions(), false).Document;
        string message = "";
        // Move runs on the document activated just above, which is the linked model.
        Assert.Equal(Result.Succeeded, new Move { flag = false }.Execute(handler.CommandData, ref message, new ElementSet()));
        // 2971.8 mm is 9.75 ft, so the lifted pipe now starts at 10.75 ft, while pipe 1002,
        // connected to it, stays at 9.75.
        Assert.Equal((10.75, 9.75), (linked.GetElement("svc-pipe-1001").get_BoundingBox(null).Min.Z, linked.GetElement("svc-pipe-1002").get_BoundingBox(null).Min.Z));
        // A single journal entry starts with Moved, since pipe 1001 is the only element whose
        // minimum corner changed.
        Assert.Single(linked.Journal, e => e.StartsWith("Moved"));
        // ... and linked again where the link was
        handler.AddRevitLink(doc, new List<LinkedFile> { link });
        RevitLinkInstance relinked = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().Single();
        Assert.Equal(100.0, relinked.GetTotalTransform().Origin.X);
        Assert.Equal(linked.PathName, relinked.GetLinkDocument().PathName);
        // a link placed with a turn is linked again turned
        Transform turned = Transform.CreateTranslation(new XYZ(100, 0, 0)).Multiply(Transform.CreateRotation(XYZ.BasisZ, System.Math.PI / 2));
        handler.AddRevitLink(doc, new List<LinkedFile> { new LinkedFile { filePath = link.filePath, Transform = turned } });
        Transform placed = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().Last().GetTotalTransform();
        Assert.True(placed.BasisX.IsAlmostEqualTo(XYZ.BasisY) && placed.Origin.IsAlmostEqualTo(new XYZ(100, 0, 0)));
    }

    [Fact]
    public void Extraction_keeps_a_pipe_slope_as_its_ratio_and_lists_the_pipe_as_sloped()
    {
        using Written written = new Written();
        Document doc = Open("host.json");
        RevitLinkInstance link = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().First();
        // The slope is set on the element inside the linked document, before extraction reads it.
        link.GetLinkDocument().GetElement("svc-pipe-1001").LookupParameter("Slope").Set(0.01);

        Extract(doc);

        // The ratio is stored as is, without the millimetre scaling that the boxes get.
        Assert.Equal(0.01, GlobalData.XYSlopes["svc-pipe-1001"], 9);
        Assert.Contains("svc-pipe-1001", GlobalData.slopedPipes);
    }

    [Fact]
    public void A_link_whose_file_is_missing_is_neither_collected_nor_deleted()
    {
        using Written written = new Written();
        Document doc = Open("missing_link.json");

        // The link in missing_link.json names a file that is not there, so nothing is collected.
        Assert.Empty(new MoveLinkedHandler().GetAndUnloadAndDeleteLinkedFilePaths(doc));
        // Both link elements the model starts with are still present, so none was deleted.
        Assert.Equal(2, new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_RvtLinks).GetElementCount());
    }
}
