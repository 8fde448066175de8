/*
 * Drives the auto-connect handler on a small gap model, where pipes 2 and 3 sit between anchor
 * pipes 1 and 4, and elements 5 and 6 are insulation. A run either merges the two gap pipes into
 * one pipe or connects their ends with new fittings, depending on whether their axes line up.
 * Insulation on the merged pipe is read back through the insulation helpers. The resolve and merge
 * helpers are also called directly so their failure cases can be checked.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Run;
using Xunit;

// MEP auto-connect as the Auto Connect action runs it (ConnectElementsHandler): gap merge through the
// anchors, connections read through MepConnectorUtils, insulation copied from the network
public class MepTests
{
    static Document Open(string name) => ModelFile.Read(Path.Combine(HostRun.Root, "tests", "Solvivo.Tests", "Export", name));
    static Element Get(Document doc, long id) => doc.GetElement(new ElementId(id));

    /// <summary>
    /// Sets the document and the two picked elements before Execute. Execute gets no UI application
    /// here. The handler is returned so a test can read ResultElements.
    /// </summary>
    static ConnectElementsHandler Run(Document doc, long id1, long id2)
    {
        var handler = new ConnectElementsHandler();
        handler.SetParameters(doc, Get(doc, id1), Get(doc, id2));
        handler.Execute(null);
        return handler;
    }

    /// <summary>
    /// Single() makes the helper throw unless the element has exactly one insulation.
    /// </summary>
    static double InsulationOf(Element host) =>
        MepInsulationUtils.GetInsulationThicknessFeet(host.Document.GetElement(InsulationLiningBase.GetInsulationIds(host.Document, host.Id).Single()));

    [Fact]
    public void Aligned_gap_merges_into_one_pipe_between_the_anchors_with_the_thickest_network_insulation()
    {
        Document doc = Open("gap.json");

        Element merged = Run(doc, 2, 3).ResultElements.Single();

        // Both gap pipes are deleted by the merge, so looking up their ids gives null.
        Assert.Null(Get(doc, 2));
        Assert.Null(Get(doc, 3));
        Assert.Equal(new long[] { 1, 4 }, MepConnectorUtils.GetConnectedOwnerElements(merged).Select(e => e.Id.Value).OrderBy(v => v));
        // 0.2 ft is the thickest insulation found on the network, not that of either gap pipe.
        Assert.Equal(0.2, InsulationOf(merged));
    }

    [Fact]
    public void Network_insulation_without_a_readable_thickness_is_copied_at_25_mm()
    {
        Document doc = Open("gap.json");
        // Zeroing both insulation elements leaves no readable thickness. The copy then falls back
        // to 25 mm, compared in feet to 9 decimals.
        foreach (long id in new long[] { 5, 6 }) ((InsulationLiningBase)Get(doc, id)).Thickness = 0;

        Element merged = Run(doc, 2, 3).ResultElements.Single();

        Assert.Equal(25 / 304.8, InsulationOf(merged), 9);
    }

    [Fact]
    public void Offset_gap_is_not_merged_and_the_ends_are_connected_instead()
    {
        Document doc = Open("gap.json");
        // Moving pipe 3 and anchor 4 by 0.5 ft in Y puts the far side 152.40 mm off the shared
        // axis; the message reports exactly that.
        foreach (long id in new long[] { 3, 4 }) Get(doc, id).Location.Move(new XYZ(0, 0.5, 0));

        // Resolving the context still succeeds for offset pipes; only the alignment check and the
        // merge refuse.
        Assert.True(MepAutoConnectUtils.TryResolveGapMergeContext(doc, Get(doc, 2), Get(doc, 3), out var context));
        Assert.False(context.AreAligned);
        Assert.StartsWith("Gap connector 2 is offset from the shared axis by 152.40 mm", context.AlignmentMessage);
        Assert.False(MepAutoConnectUtils.TryMergeGapThroughAnchors(doc, context, out _));

        Run(doc, 2, 3);

        // Both gap pipes stay, each joined to new elements (a segment and its elbows)
        foreach (long id in new long[] { 2, 3 })
            Assert.Contains(MepConnectorUtils.GetConnectedOwnerElements(Get(doc, id)), e => e.Id.Value > 1000000);
    }

    [Fact]
    public void Gap_merge_needs_two_MEP_curves_each_anchored_at_its_far_end()
    {
        // The relative path climbs from the Export test folder to the repository's stubs folder.
        Document sample = Open("../../../stubs/models/sample.json");   // pipes connected to nothing
        Assert.False(MepAutoConnectUtils.TryResolveGapMergeContext(sample, Get(sample, 1001), Get(sample, 1002), out var context));
        // On failure the out context is null, not a partly filled object.
        Assert.Null(context);

        Document doc = Open("gap.json");
        Assert.False(MepAutoConnectUtils.TryResolveGapMergeContext(doc, Get(doc, 2), Get(doc, 5), out _));   // insulation
    }
}
