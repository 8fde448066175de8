// Stand-in for the Revit API (RevitAPI.dll): not Revit. Reads a document from a JSON model file,
// the stand-in's way of opening a model. Lengths in feet. The format (see stubs/models/sample.json):
// { "title": "...",
//   "elements": [ { "id": 1001, "uniqueId": "...", "category": "Pipes", "name": "...",
//                   "level": "Level 1", "elevation": 0 (levels),
//                   "box": { "min": [x,y,z], "max": [x,y,z] },
//                   "curve": [[x,y,z],[x,y,z]] or "point": [x,y,z],
//                   "connectors": [ { "origin": [x,y,z], "to": 1002 } ],
//                   "parameters": { "Diameter": 0.5, "System Type": "Domestic Cold Water" },
//                   "host": 1001 (insulation, optional), "type": 5001 (its type element, optional) } ],
//   "links": [ { "id": 9001, "uniqueId": "...", "name": "...", "model": "other.json", "offset": [x,y,z], "typeId": 9002 } ] }
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public static class ModelFile
    {
        /// <summary>
        /// Stands in for opening a model: Revit reads .rvt files, while this reads the JSON format
        /// above and builds a fresh Document on each call.
        /// </summary>
        public static Document Read(string path)
        {
            path = Path.GetFullPath(path);
            using JsonDocument json = JsonDocument.Parse(File.ReadAllText(path),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            JsonElement root = json.RootElement;
            Document document = new Document(Text(root, "title") ?? Path.GetFileNameWithoutExtension(path), path);
            List<(Connector, long)> wanted = new List<(Connector, long)>();
            foreach (JsonElement item in Items(root, "elements"))
                document.Add(ReadElement(item, wanted));
            foreach (JsonElement item in Items(root, "links"))
            {
                RevitLinkInstance link = new RevitLinkInstance
                {
                    ModelPath = Path.Combine(Path.GetDirectoryName(path), Text(item, "model") ?? ""),
                    Placement = Transform.CreateTranslation(Point(item, "offset") ?? XYZ.Zero),
                };
                Identify(link, item, "RVT Links");
                document.Add(link);
                // Its link type names the same model file (id "typeId", else the link's id + 1)
                RevitLinkType type = new RevitLinkType { ModelPath = link.ModelPath, Name = Path.GetFileName(link.ModelPath),
                    Id = Id(item, "typeId") is { Value: > 0 } typeId ? typeId : new ElementId(link.Id.Value + 1),
                    UniqueId = link.UniqueId + "-type", Category = link.Category };
                // For link 9001 with no typeId, the type gets id 9002, and the link points at it.
                link.TypeId = type.Id;
                document.Add(type);
            }
            // Levels are matched by name only after all elements exist; with duplicate names the
            // first level read wins, and an unknown name leaves LevelId as it was.
            Dictionary<string, Level> levels = document.Elements.OfType<Level>().GroupBy(l => l.Name)
                .ToDictionary(g => g.Key, g => g.First());
            foreach (JsonElement item in Items(root, "elements"))
                if (Text(item, "level") is string name && levels.TryGetValue(name, out Level level))
                    document.GetElement(new ElementId(item.GetProperty("id").GetInt64())).LevelId = level.Id;
            // A connector joins the nearest connector of the element it names
            foreach ((Connector connector, long to) in wanted)
            {
                // Revit stores connections in the model; here a "to" id joins the target's
                // connector nearest this origin, so with connectors at (0,0,0) and (10,0,0) on
                // element 1002, an origin at (1,0,0) joins the first.
                Connector other = document.GetElement(new ElementId(to))?.Connectors?.List
                    .OrderBy(c => c.Origin.DistanceTo(connector.Origin)).FirstOrDefault();
                if (other != null && !connector.Refs.Contains(other)) { connector.Refs.Add(other); other.Refs.Add(connector); }
            }
            return document;
        }

        static Element ReadElement(JsonElement item, List<(Connector, long)> wanted)
        {
            string category = Text(item, "category") ?? "Generic Models";
            Element element = category switch
            {
                "Pipes" => new Pipe(),
                "Ducts" => new Duct(),
                "Cable Trays" => new CableTray(),
                "Conduits" => new Conduit(),
                "Walls" => new Wall(),
                "Floors" => new Floor(),
                "Ceilings" => new Ceiling(),
                "Pipe Insulations" => new PipeInsulation { HostElementId = Id(item, "host") },
                "Duct Insulations" => new DuctInsulation { HostElementId = Id(item, "host") },
                "Pipe Fittings" or "Duct Fittings" or "Cable Tray Fittings" or "Conduit Fittings" or "Pipe Accessories"
                    or "Duct Accessories" or "Mechanical Equipment" or "Air Terminals" or "Sprinklers" or "Plumbing Fixtures"
                    or "Structural Framing" or "Structural Columns" or "Columns" => new FamilyInstance(),
                "Pipe Insulation Types" => new PipeInsulationType(),
                "Duct Insulation Types" => new DuctInsulationType(),
                "Levels" => new Level { Elevation = item.TryGetProperty("elevation", out var z) ? z.GetDouble() : 0 },
                _ => new Element(),
            };
            Identify(element, item, category);
            element.TypeId = Id(item, "type");
            if (item.TryGetProperty("box", out JsonElement box))
                element.Box = new BoundingBoxXYZ { Min = Point(box, "min"), Max = Point(box, "max") };
            if (item.TryGetProperty("curve", out JsonElement curve))
            {
                LocationCurve location = new LocationCurve { Owner = element };
                location.SetCurve(Line.CreateBound(Point(curve[0]), Point(curve[1])));
                element.Location = location;
            }
            else if (Point(item, "point") is XYZ point)
            {
                LocationPoint location = new LocationPoint { Owner = element };
                location.SetPoint(point);
                element.Location = location;
            }
            // Numbers become double parameters, true and false become integer 1 and 0 as Revit
            // stores yes/no values, and anything else becomes its text.
            if (item.TryGetProperty("parameters", out JsonElement parameters))
                foreach (JsonProperty p in parameters.EnumerateObject())
                    element.ParameterList.Add(p.Value.ValueKind switch
                    {
                        JsonValueKind.Number => new Parameter(p.Name, p.Value.GetDouble(), StorageType.Double),
                        JsonValueKind.True or JsonValueKind.False => new Parameter(p.Name, p.Value.GetBoolean() ? 1 : 0, StorageType.Integer),
                        _ => new Parameter(p.Name, p.Value.ToString(), StorageType.String),
                    });
            if (element.Connectors == null && item.TryGetProperty("connectors", out _)) element.Connectors = new ConnectorManager(element);
            if (element.Connectors != null)
                foreach (JsonElement c in Items(item, "connectors"))
                {
                    Connector connector = new Connector(element.Connectors, element.Connectors.List.Count, Point(c, "origin"));
                    element.Connectors.List.Add(connector);
                    if (c.TryGetProperty("to", out JsonElement to)) wanted.Add((connector, to.GetInt64()));
                }
            return element;
        }

        static void Identify(Element element, JsonElement item, string category)
        {
            element.Id = new ElementId(item.GetProperty("id").GetInt64());
            element.UniqueId = Text(item, "uniqueId") ?? "stand-in-" + element.Id.Value;
            element.Name = Text(item, "name") ?? "";
            element.Category = Category.Named(category);
        }

        static ElementId Id(JsonElement item, string name) =>
            item.TryGetProperty(name, out JsonElement value) ? new ElementId(value.GetInt64()) : ElementId.InvalidElementId;

        static IEnumerable<JsonElement> Items(JsonElement item, string name) =>
            item.TryGetProperty(name, out JsonElement list) ? list.EnumerateArray() : Enumerable.Empty<JsonElement>();

        static string Text(JsonElement item, string name) =>
            item.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        static XYZ Point(JsonElement item, string name) =>
            item.TryGetProperty(name, out JsonElement value) ? Point(value) : null;

        static XYZ Point(JsonElement array) => new XYZ(array[0].GetDouble(), array[1].GetDouble(), array[2].GetDouble());
    }
}
