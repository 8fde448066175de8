/*
 * Tests the bend path in two steps: saving a bend plan as JSON for later implementation, then
 * carrying a plan out on the linked model. Plan builds one bending system for pipe 1001 in
 * millimetres, shifted along X by a given offset. Plan(30480) places it 100 ft along X, in the
 * global frame, and Plan(0) places it in the link's own frame. The save test checks that the saved
 * coordinates come back in the link frame. The implementation tests use the extracted data stored
 * as GlobalData.json and an identity rotation, then check the pipe pieces, their joins, and
 * refusal of a plan that resolves no clash.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using DataStructure;
using Newtonsoft.Json.Linq;
using Run;
using Xunit;
using static Resolution;

// The bend path of Run.Command: the bend plan saved for the link, then carried out in the link
public class BendTests
{
    // Pipe 1001 (link frame: x 0..40 ft at y 5, z 10) cut either side of the duct at x 15 and 25 ft;
    // its far part lifted 2 ft. Mm in the frame given by the offset (the global frame: 100 ft along X).
    static BendingSystem Plan(double offsetX) => new BendingSystem
    {
        axis = "Z",
        Movement = 609.6,
        cutPoints = { (new Vector3(offsetX + 4572, 1524, 3048), new Vector3(offsetX + 7620, 1524, 3048), "svc-pipe-1001") },
        elements = { ["svc-pipe-1001_2"] = new Cuboid(offsetX + 7620, 1447.8, 2971.8, offsetX + 12192, 1600.2, 3124.2, "svc-pipe-1001_2") },
        clashesResolved = { ("svc-pipe-1001", "svc-duct-2001") },
    };

    [Fact]
    public void Bend_plan_is_saved_in_the_link_frame_for_the_automatic_implementation()
    {
        using Written written = new Written();
        Extract();

        Command.SaveSystemBendDict(new List<BendingSystem> { Plan(30480) }, "Host");

        string file = Path.Combine(Written.Downloads, "BendData_Solvivo_Host.json");
        // The saved file and the in-memory string must hold the same JSON.
        Assert.Equal(File.ReadAllText(file).Trim(), GlobalData.dataforAutomaticBendingImplementation);
        JObject saved = JObject.Parse(GlobalData.dataforAutomaticBendingImplementation);
        JToken system = saved["BendingSystems"].Single();
        Assert.Equal(("Z", 609.6), ((string)system["Axis"], (double)system["Movement"]));
        // The plan was given 30480 mm along X, yet the saved cut points are 4572 and 7620, in the
        // link frame.
        Assert.Equal((4572.0, 7620.0, "svc-pipe-1001"), (System.Math.Round((double)system["CutPoints"][0]["Item1"]["X"], 3),
            System.Math.Round((double)system["CutPoints"][0]["Item2"]["X"], 3), (string)system["CutPoints"][0]["Item3"]));
        Assert.Equal(new[] { 7620.0, 12192.0 }, new[] { "MinX", "MaxX" }.Select(k => System.Math.Round((double)system["Elements"]["svc-pipe-1001_2"][k], 3)));
        // The saved RotateTransform has 4 entries.
        Assert.Equal(4, saved["RotateTransform"].Count());
        Assert.Equal("X", (string)saved["Orientation"]["svc-pipe-1001"]);
        // before a project rotation is read, the plan is saved with none
        GlobalData.RotateTransform = null;
        GlobalData.dataforAutomaticBendingImplementation = null;
        Command.SaveSystemBendDict(new List<BendingSystem> { Plan(30480) }, "Host");
        // Even with no rotation read yet, RotateTransform is still saved with 4 entries.
        Assert.Equal(4, JObject.Parse(GlobalData.dataforAutomaticBendingImplementation)["RotateTransform"].Count());
    }

    [Fact]
    public void Bend_cuts_the_pipe_around_the_duct_lifts_its_far_part_and_joins_the_parts()
    {
        using Written written = new Written();
        Extract();
        GlobalData.StoreData(Path.Combine(Written.SolnetroAI, "GlobalData.json"));   // as SendRevitDataAsyncForBend does
        Document linked = Open("services.json");                                    // the link, opened on its own
        GlobalData.RotateTransform = Transform.Identity;                            // as LoadBendingSystemAutomatic reads it

        new ImplementMidenexSystemBending().SystemBend3(new List<BendingSystem> { Plan(0) }, linked);

        Element near = linked.GetElement("svc-pipe-1001");
        // The kept near piece ends at the 15 ft cut and stays at z 10 ft.
        Assert.Equal((0.0, 15.0, 10.0), (near.get_BoundingBox(null).Min.X, near.get_BoundingBox(null).Max.X, ((LocationCurve)near.Location).Curve.GetEndPoint(1).Z));
        // The far piece is found by its end at (40, 5, 12): raised 2 ft from z 10.
        Element far = new FilteredElementCollector(linked).OfCategory(BuiltInCategory.OST_PipeCurves).Single(p =>
            ((LocationCurve)p.Location).Curve.GetEndPoint(1).IsAlmostEqualTo(new XYZ(40, 5, 12)));
        Assert.Equal(new XYZ(25, 5, 12).ToString(), ((LocationCurve)far.Location).Curve.GetEndPoint(0).ToString());
        // Any pipe starting strictly between the cuts, with a 0.001 ft margin, would be the
        // leftover middle piece.
        Assert.Empty(new FilteredElementCollector(linked).OfCategory(BuiltInCategory.OST_PipeCurves).Where(p =>
            ((LocationCurve)p.Location).Curve.GetEndPoint(0).X is > 15.001 and < 24.999));   // the middle part is gone
        Assert.Contains(linked.Journal, e => e.StartsWith("Connected " + near.Id));
        Assert.Contains(linked.Journal, e => e.StartsWith("Connected " + far.Id));
    }

    [Fact]
    public void Bend_plan_that_resolves_no_clash_is_refused_before_any_cut()
    {
        using Written written = new Written();
        Extract();
        GlobalData.StoreData(Path.Combine(Written.SolnetroAI, "GlobalData.json"));
        Document linked = Open("services.json");
        GlobalData.RotateTransform = Transform.Identity;
        BendingSystem plan = Plan(0);
        plan.clashesResolved.Clear();

        // An empty clashesResolved list makes the implementation throw before it changes anything.
        // The empty journal shows no transaction ran.
        Assert.Equal("No clashes resolved", Assert.Throws<System.Exception>(() =>
            new ImplementMidenexSystemBending().SystemBend3(new List<BendingSystem> { plan }, linked)).Message);
        Assert.Empty(linked.Journal);
    }
}
