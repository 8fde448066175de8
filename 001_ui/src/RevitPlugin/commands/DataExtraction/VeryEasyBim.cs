/*
 * Collects exportable elements from the active Revit document and from each linked model whose
 * document is loaded, then writes them with their connector pairs to a JSON file the user picks.
 * Execute drives the flow: ExtractFromDocument runs the per-document extraction, first for the
 * host with the identity transform and then for each link with its total transform, merging
 * results through AddRange. The save dialog opens only after extraction has finished, and
 * ExportToJson then serializes the merged data. Connector positions are mapped into host
 * coordinates before Revit's internal feet are converted to millimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Numerics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MCP;
using Microsoft.Win32;
using Newtonsoft.Json;
using Run;
using Vector3 = System.Numerics.Vector3;

namespace RevitPlugin.commands.DataExtraction;

/// <summary>
/// One exported element record; ExportToJson sets no naming options, so these lower-case property
/// names appear unchanged as JSON keys.
/// </summary>
public sealed class ExportModelElements
{
    public string category { get; set; }
    public long id { get; set; }
    public string uniqueId { get; set; }
    public Shape shape { get; set; }
    public Vector3 center { get; set; }
    public Quaternion orientation { get; set; }
    public double length { get; set; }
    public double width { get; set; }
    public double height { get; set; }
    /// <summary>
    /// Nullable values are written as JSON null when unset, because the serializer's default null
    /// handling includes them.
    /// </summary>
    public Vector3? widthAxis { get; set; }
    public Vector3? heightAxis { get; set; }
    public double? diameter { get; set; }
    public double? thickness { get; set; }
    public double? bendRadius { get; set; }
    public BoundingBox bbox { get; set; }
    public List<string> connectedElement { get; set; }
    
    public Vector3 start { get; set; }
    public Vector3 end { get; set; }
}

public sealed class ExportModelData
{
    /// <summary>
    /// Public fields, which Json.NET serializes, so the JSON root has exactly the keys elements and
    /// connections.
    /// </summary>
    public List<ExportModelElements> elements = new List<ExportModelElements>();
    public List<ConnectorEdgeVeryEasyBim> connections = new List<ConnectorEdgeVeryEasyBim>();
    /// <summary>
    /// Appends both lists of the argument in order; ExtractFromDocument uses this to place each
    /// link's results after the host's.
    /// </summary>
    public void AddRange(ExportModelData data) { elements.AddRange(data.elements); connections.AddRange(data.connections); }
}

/// <summary>
/// Single connector of an exported element: the element it belongs to, its world origin in millimetres,
/// its direction, and its size (radius for round connectors, width and height for rectangular ones).
/// </summary>
public sealed class ConnectorVeryEasyBim
{
    public string element { get; set; } = "";   // Revit uniqueId of the owning element
    public Vector3 origin { get; set; } = new Vector3(0f, 0f, 0f);
    public Vector3 direction { get; set; } = new Vector3(0f, 0f, 0f);    // unit vector along connector basis Z
    public double? radius { get; set; }                                   // set for round connectors
    
    public double? width { get; set; }
    public double? height { get; set; }

    /// <summary>
    /// Gets the origin of a physical connector.
    /// Accepts end, curve and surface connectors, rejects all other connector types.
    /// </summary>
    private static bool TryGetPhysicalConnectorOrigin(Connector connector, out XYZ origin)
    {
        // An out parameter must be assigned on every return path, so it starts as null and stays
        // null on each failure.
        origin = null;

        if (connector == null)
            return false;

        // Only physical connectors
        if (connector.ConnectorType != ConnectorType.End &&
            connector.ConnectorType != ConnectorType.Curve &&
            connector.ConnectorType != ConnectorType.MasterSurface)
        {
            return false;
        }

        // Reading CoordinateSystem can throw InvalidOperationException; that case is reported as
        // no origin instead of being raised.
        try
        {
            // No AnalyticalModel dependency
            Transform coord = connector.CoordinateSystem;
            if (coord == null)
                return false;

            origin = coord.Origin;
            return origin != null;
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            return false;
        }
    }
    
    /// <summary>
    /// Returns null for connectors the helper rejects. Example: an origin at X = 10 ft under an
    /// identity transform becomes (float)10 × 304.8 = 3048 mm.
    /// </summary>
    public static ConnectorVeryEasyBim ExtractConnectorFromRevit(Connector connector, Transform transform)
    {
        try
        {
            
            if (!TryGetPhysicalConnectorOrigin(connector, out XYZ origin))
                return null;
            
            // The transform is applied while still in feet, so a linked model's connector lands in
            // host coordinates before scaling.
            origin = transform.OfPoint(origin);
            
            var cOrigin = new Vector3(
                    (float)origin.X * 304.8f, // feet to mm
                    (float)origin.Y * 304.8f, // feet to mm
                    (float)origin.Z * 304.8f  // feet to mm
                    );

            // OfVector ignores the translation part of the transform, and the direction is
            // normalized to unit length after rotation.
            XYZ dir = connector.CoordinateSystem.BasisZ;
            dir = transform.OfVector(dir).Normalize();
            var cDir = new Vector3((float)dir.X, (float)dir.Y, (float)dir.Z);
            
            ConnectorVeryEasyBim c = new ConnectorVeryEasyBim();
            c.element = connector.Owner.UniqueId;
            c.origin = cOrigin;
            c.direction = cDir;

            // connector size
            if (connector.Shape == ConnectorProfileType.Round)
            {
                c.radius = connector.Radius * 304.8f;
            }
            else if (connector.Shape == ConnectorProfileType.Rectangular)
            {
                c.width = connector.Width * 304.8f;
                c.height = connector.Height * 304.8f;
            }
            
            return c;
        }
        catch (Exception e)
        {
            // Callers receive a plain Exception that carries only the original message.
            throw new Exception(e.Message);
        }
    }
    
}

/// <summary>
/// Both ends default to empty connectors, so a new edge never holds null ends.
/// </summary>
public sealed class ConnectorEdgeVeryEasyBim
{
    public ConnectorVeryEasyBim connector1 { get; set; } = new ConnectorVeryEasyBim();
    public ConnectorVeryEasyBim connector2 { get; set; } = new ConnectorVeryEasyBim();
}

/// <summary>
/// The command opens no transaction itself; it only reads the model and writes a file.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class VeryEasyBimExtractor : IExternalCommand
{
    /// <summary>
    /// Throws ArgumentNullException for a null document. Any other failure is logged and rethrown
    /// wrapped, with the original as the inner exception.
    /// </summary>
    public static ExportModelData ExtractFromDocument(Document doc)
    {
        if (doc == null) throw new ArgumentNullException("doc");

        try
        {
            McpLogger.Log("STARTING : TAKOPI");

            // Extract elements from the current document.
            ExportModelData data = ExtractElementsFromDocument(doc, Transform.Identity);

            // Extract elements from linked Revit models.
            foreach (RevitLinkInstance link in new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                // GetLinkDocument returns null for links that are not loaded, and such links are
                // skipped.
                Document linkedDoc = link.GetLinkDocument();
                if (linkedDoc != null)
                {
                    // The total transform maps link coordinates into the host model, so all
                    // exported positions share one frame.
                    Transform transform = link.GetTotalTransform();
                    data.AddRange(ExtractElementsFromDocument(linkedDoc, transform));
                }
            }
            return data;
        }
        catch (Exception e)
        {
            McpLogger.Log(e.ToString());
            throw new Exception("Error extracting VeryEasyBim data.", e);
        }
    }

    private static ExportModelData ExtractElementsFromDocument(Document doc, Transform modelTransform)
    {
        
        try
        {
            // Keeps only instance elements that pass the helper's category test and have a model
            // bounding box; passing null as the view means no view is involved. Results where both
            // tuple parts are null are dropped.
            var results = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .Where(e => VeryEasyHelperClassExport.IsExportCategory(e) && e.get_BoundingBox(null) != null)
                .Select(e => VeryEasyHelperClassExport.ToVeryEasyBim(e, modelTransform))
                .Where(x => x.Item1 != null || x.Item2 != null) // keep only valid elements
                .ToList();

            ExportModelData ans = new ExportModelData();
            
            // Flattens the per-element tuples: the first part goes into elements and every edge in
            // the second part goes into connections.
            foreach (var item in results)
            {
                ans.elements.Add(item.Item1);

                foreach (ConnectorEdgeVeryEasyBim connect in item.Item2)
                {
                    ans.connections.Add(connect);
                }
            }
            return ans;

        }
        
        catch (Exception e)
        {
            throw new Exception("Error extracting VeryEasyBim data.", e);
        }
    }
    
    /// <summary>
    /// Errors at any stage are logged and shown in a dialog, and the command returns Failed.
    /// Closing the dialog without saving returns Cancelled.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // Process the document.
            ExportModelData data = ExtractFromDocument(commandData.Application.ActiveUIDocument.Document);
            
            // Prompt the user to select an output JSON file path using a SaveFileDialog.
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Title = "Save VeryEasyBim File",
                Filter = "VeryEasyBim Files (*.vebim)|*.vebim|JSON Files (*.json)|*.json",
                DefaultExt = ".vebim",
                AddExtension = true,
                FileName = "VeryEasyBim.vebim"
            };

            // ShowDialog returns a nullable bool, so both false and null are treated as a cancel.
            if (saveFileDialog.ShowDialog() != true)
                return Result.Cancelled;

            // Export the data.
            VeryEasyBimExporter.ExportToJson(saveFileDialog.FileName, data);

            return Result.Succeeded;
        }
        catch (Exception e)
        {
            McpLogger.Log(e.ToString());
            TaskDialog.Show("VeryEasyBim", e.ToString());
            return Result.Failed;
        }
    }
}

public static class VeryEasyBimExporter
{
    /// <summary>
    /// Validates both arguments first, so those exceptions are raised directly. Any I/O or
    /// serialization failure is wrapped with the original as the inner exception.
    /// </summary>
    public static void ExportToJson(string filePath, ExportModelData data)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Output file path is required.", "filePath");
        }

        if (data == null)
        {
            throw new ArgumentNullException("data");
        }

        try
        {
            var outputDirectory = Path.GetDirectoryName(filePath);
            // GetDirectoryName yields an empty string for a bare file name, so no directory is
            // created and the path resolves against the current directory.
            if (!string.IsNullOrEmpty(outputDirectory) && !Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            var json = JsonConvert.SerializeObject(data, Formatting.Indented);
            // WriteAllText replaces any existing file at that path.
            File.WriteAllText(filePath, json);
        }
        catch (Exception e)
        {
            throw new Exception("Error exporting VeryEasyBim JSON.", e);
        }
    }
}
