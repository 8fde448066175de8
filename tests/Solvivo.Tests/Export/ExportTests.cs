/*
 * Runs the model extractor on JSON model files and checks the element data it builds: ids,
 * categories, shapes, sizes, boxes, axes and connections, all in millimetres. The first test also
 * writes the result to a .vebim file and reads the JSON back. Open resolves a model path from the
 * repository root, and every test starts from a fresh document read by ModelFile.
 */
using System.IO;
using System.Linq;
using System.Numerics;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitPlugin.commands.DataExtraction;
using Xunit;

// Model export (VeryEasyBim): what the command extracts and writes to its .vebim file
public class ExportTests
{
    /// <summary>
    /// The path parts are appended to HostRun.Root in the order given, so callers pass folder names
    /// and then the file name.
    /// </summary>
    static Document Open(params string[] path) => ModelFile.Read(Path.Combine(new[] { HostRun.Root }.Concat(path).ToArray()));

    [Fact]
    public void Sample_model_exports_its_MEP_elements_with_boxes_and_axes_to_the_vebim_file()
    {
        ExportModelData data = VeryEasyBimExtractor.ExtractFromDocument(Open("stubs", "models", "sample.json"));

        Assert.Equal(new long[] { 1001, 1002, 2001, 2002 }, data.elements.Select(e => e.id));   // not the level
        ExportModelElements pipe = data.elements[0], duct = data.elements[2];
        // The 152.4 mm diameter is half a foot. The pipe's box min Y of 1447.8 is its 1524 mm axis
        // less the 76.2 mm radius.
        Assert.Equal(("Pipes", Shape.Cylinder, 152.4), (pipe.category, pipe.shape, pipe.diameter.Value));
        Assert.Equal((0f, 1447.8f, 12192f), (pipe.bbox.Min.X, pipe.bbox.Min.Y, pipe.bbox.Max.X));
        // Length 12192 mm is 40 ft, the distance from start to end along X at y 5 ft and z 10 ft.
        Assert.Equal((12192.0, new Vector3(0, 1524, 3048), new Vector3(12192, 1524, 3048)), (pipe.length, pipe.start, pipe.end));
        Assert.Equal(("Ducts", Shape.Rectangular, 609.6, 304.8), (duct.category, duct.shape, duct.width, duct.height));
        Assert.Equal((new Vector3(1, 0, 0), new Vector3(0, 0, 1)), (duct.widthAxis.Value, duct.heightAxis.Value));
        Assert.All(data.elements, e => Assert.Empty(e.connectedElement));
        Assert.Empty(data.connections);

        // A unique folder per run keeps parallel or repeated runs apart. The finally block deletes
        // that folder recursively, removing the written file with it.
        string file = Path.Combine(Path.GetTempPath(), "vebim-" + System.Guid.NewGuid(), "out.vebim");
        try
        {
            VeryEasyBimExporter.ExportToJson(file, data);
            JObject written = JObject.Parse(File.ReadAllText(file));
            // Index 2 is the duct, matching the extracted element order, so the file keeps the
            // list order.
            Assert.Equal(2001, (long)written["elements"][2]["id"]);
        }
        finally { Directory.Delete(Path.GetDirectoryName(file), true); }
    }

    [Fact]
    public void Connections_go_both_ways_in_mm_elbows_keep_their_bend_radius_and_links_their_offset()
    {
        ExportModelData data = VeryEasyBimExtractor.ExtractFromDocument(Open("tests", "Solvivo.Tests", "Export", "connected.json"));

        Assert.Equal(new[] { "pipe-a", "elbow", "pipe-b", "linked-wall" }, data.elements.Select(e => e.uniqueId));
        ExportModelElements elbow = data.elements[1];
        Assert.Equal((Shape.Cylinder, 304.8), (elbow.shape, elbow.bendRadius.Value));
        Assert.Equal(new[] { "pipe-a", "pipe-b" }, elbow.connectedElement);

        // Each physical connection appears twice, once from each side, and pairs are listed in
        // element order.
        Assert.Equal(new[] { "pipe-a>elbow", "elbow>pipe-a", "elbow>pipe-b", "pipe-b>elbow" },
            data.connections.Select(c => c.connector1.element + ">" + c.connector2.element));
        ConnectorVeryEasyBim end = data.connections[0].connector1;
        // The connector radius is rounded because it comes out of a unit conversion. 76.2 mm is
        // the radius of a 152.4 mm pipe.
        Assert.Equal((new Vector3(3048, 0, 0), new Vector3(1, 0, 0), 76.2), (end.origin, end.direction, System.Math.Round(end.radius.Value, 1)));

        // The linked model's wall, 100 ft along X
        Assert.Equal((30480f, 33528f), (data.elements[3].bbox.Min.X, data.elements[3].bbox.Max.X));
    }
}
