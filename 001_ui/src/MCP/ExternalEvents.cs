/*
 * Holds chatbot requests on a locked queue and runs one per Execute call inside Revit's API
 * context, completing each request's TaskCompletionSource with a JSON string or an exception.
 * Plugin commands go to PluginCommandExecutor, moves go to a helper that shifts an element by the
 * payload offsets, and data requests go to a document extractor. Clash detection feeds a static
 * engine with triangulated geometry from the host document and its loaded links, and resets that
 * engine before and after each run.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Cymevio.Core.Api;
using Cymevio.Core.DTO;
using MCP;
using MCP.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitPlugin.commands.DataExtraction;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace MCP
{
    public class ChatbotExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Matched case-insensitively against each element's category name; elements in any other
        /// category never reach clash detection.
        /// </summary>
        private static readonly HashSet<string> CymevioRelevantCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Air Terminals",
            "Cable Trays",
            "Cable Tray Fittings",
            "Columns",
            "Ducts",
            "Duct Fittings",
            "Duct Accessories",
            "Mechanical Equipment",
            "Pipes",
            "Pipe Fittings",
            "Pipe Accessories",
            "Sprinklers",
            "Structural Columns",
            "Structural Beam Systems",
            "Structural Framing",
            "Walls",
            "Floors",
            "Ceilings",
            "Flex Ducts"
        };

        private static readonly TimeSpan ClashDetectionTimeout = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Shared by Enqueue and Execute; both lock on the queue itself, so requests can be added
        /// from another thread while Execute dequeues.
        /// </summary>
        private readonly Queue<ChatbotRequest> _queue = new Queue<ChatbotRequest>();

        public void Enqueue(ChatbotRequest request)
        {
            lock (_queue)
            {
                _queue.Enqueue(request);
            }
        }

        public void Execute(UIApplication app)
        {
            // Null when no document is open; the plugin-command, move and clash paths then throw
            // ArgumentNullException, which their catch blocks hand to the waiting caller.
            Document doc = app.ActiveUIDocument?.Document;
            ChatbotRequest request;

            // Only one request is taken per call; anything still queued waits for the next time
            // the event runs.
            lock (_queue)
            {
                if (_queue.Count == 0)
                    return;

                request = _queue.Dequeue();
            }

            McpLogger.Log($"Executing external event handler {request.Type.ToString()}");

            if (request.Type == ChatbotActionType.HelloWorld)
            {
                try
                {
                    McpLogger.Log($"Hello world event executed : TAKOPI");
                    TaskDialog.Show("SOLVIVO", "hello_world");
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("SOLVIVO", $"Error: {ex.ToString()}");
                }
            }
            else if (request.Type == ChatbotActionType.ExecutePluginCommand)
            {
                try
                {
                    McpLogger.Log($"Executing plugin command + " + request.PayloadJson);
                    var result = PluginCommandExecutor.Execute(request.PayloadJson,app,doc);
                    // The null check and TrySetResult let this work whether or not a caller is
                    // waiting, and do not throw if the task already finished.
                    request.Completion?.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    request.Completion?.TrySetException(ex);
                    McpLogger.Log($"ExecutePluginCommand failed: {ex.ToString()}");
                }
            }
            else if (request.Type == ChatbotActionType.MoveElement)
            {
                try
                {
                    McpLogger.Log($"Moving element + " + request.PayloadJson);
                    var result = HandleMovementRequest(request, doc);
                    request.Completion?.TrySetResult(result);
                    // Returns early on success; on failure control falls through to the chain
                    // below, which matches no other type, so the method ends.
                    return;
                }
                catch (Exception ex)
                {
                    request.Completion?.TrySetException(ex);
                }
            }

            if (request.Type == ChatbotActionType.GetData)
            {

                try
                {
                    McpLogger.Log($"Getting data from document : TAKOPI");
                    // The extracted data is serialized as indented JSON, and that whole string is
                    // both logged and returned.
                    var element_data = VeryEasyBimExtractor.ExtractFromDocument(doc);
                    var result = Newtonsoft.Json.JsonConvert.SerializeObject(element_data, Newtonsoft.Json.Formatting.Indented);
                    McpLogger.Log($"Data: " + result);
                    request.Completion?.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    request.Completion?.TrySetException(ex);
                    McpLogger.Log($"Error: {ex.ToString()}");
                }
            }
            else if (request.Type == ChatbotActionType.ClashDetection)
            {
                try
                {
                    // Completes the request itself on success; any exception, including one raised
                    // after its finally block resets the engine, is handed to the caller here.
                    StartClashDetectionRequest(request, doc);
                }
                catch (Exception ex)
                {
                    request.Completion?.TrySetException(ex);
                    McpLogger.Log($"ClashDetection faild:{ex.ToString()}");
                }
            }
            
        }

        public string GetName() => "SOLVIVO Chatbot External Event Handler";

        /// <summary>
        /// Finds the element by its unique id string, moves it by X, Y and Z each multiplied by
        /// 304.8 (an offset of 2 becomes 609.6), and returns a small JSON success object; every
        /// failure is thrown for Execute to forward.
        /// </summary>
        private string HandleMovementRequest(ChatbotRequest request, Document doc)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            var payload = JsonConvert.DeserializeObject<MoveRequest>(request.PayloadJson);
            if (payload == null)
                throw new ArgumentException("Invalid MoveElement payload.");

            var element = doc.GetElement(payload.ElementUniqueId);
            if (element == null)
                throw new InvalidOperationException($"Element not found: {payload.ElementUniqueId}");

            bool moved = Run.Move.MoveElement(doc, element.Id, payload.X * 304.8, payload.Y * 304.8, payload.Z * 304.8);

            if (!moved)
                throw new InvalidOperationException("MoveElement transaction failed or was rolled back.");

            return JsonConvert.SerializeObject(new
            {
                success = true,
                action = "moved",
                elementUniqueId = payload.ElementUniqueId
            });
        }

        private void StartClashDetectionRequest(ChatbotRequest request, Document doc)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            // Sends the engine's log output into the MCP log; reassigned on every run, replacing
            // any earlier hook.
            CymevioLogger.WriteLog = msg =>
            {
                McpLogger.Log($"Cymevio: {msg}");
            };

            // Stays 20.0 unless the payload is non-blank, deserializes to an object and has
            // SeverityMM set; SeverityMM 50 gives 50.
            double severityYears = 20.0;
            if (!string.IsNullOrWhiteSpace(request.PayloadJson))
            {
                var payload = JsonConvert.DeserializeObject<ClashDetectionRequest>(request.PayloadJson);
                if (payload != null)
                {
                    if (payload.SeverityMM.HasValue) severityYears = payload.SeverityMM.Value;
                }
            }

            // Cleared here and again in the finally block, so state from an earlier or failed run
            // never reaches this run or the next.
            CymevioEngine.ResetCymevioEngine();

            try
        {
            
            var elementDataList = CollectCymevioElementData(doc);
            var elementDataLookup = BuildElementDataLookup(elementDataList);
            // Replaced by the deduplicated values, so the engine receives each ElementId once and
            // every id it gets can be resolved by the callback below.
            elementDataList = elementDataLookup.Values.ToList();

            McpLogger.Log($"Cymevio element count: {elementDataLookup.Count}");

            // Resolves an id to its ElementData from this run's lookup and returns null for ids it
            // does not hold.
            var engine = CymevioEngine.GetInstance(0.0, (_) =>
            {
                if (!elementDataLookup.TryGetValue(_, out var data))
                    return null;

                return data;
            });

            McpLogger.Log($"ElementCreated: {elementDataList.Count}");

            foreach (var element in elementDataList)
            {
                McpLogger.Log($"Element: {element.ElementId}");
            }

            engine.ElementCreated(elementDataList);

            // Both filters accept everything, so every clash found at this severity is returned.
            var info = engine.CymevioClashInfoList(
                severityYears,
                _ => true,
                _ => true);

            request.Completion?.TrySetResult(JsonConvert.SerializeObject(new
            {
                success = true,
                action = "completed",
                severity = severityYears,
                elementCount = elementDataList.Count,
                clashCount = info.Count,
                clashes = info
            }));
            }
            finally
            {
                CymevioEngine.ResetCymevioEngine();
            }
        }

        /// <summary>
        /// Gives the document title, two colons, then the unique id; for example, title A and id x
        /// give A::x, and a null document gives UnknownDoc::x.
        /// </summary>
        private static string MakeCymevioElementKey(Document doc, Element element)
        {
            return $"{doc?.Title ?? "UnknownDoc"}::{element.UniqueId}";
        }

        /// <summary>
        /// Indexes by ElementId with ordinal comparison; null input gives an empty map, null
        /// elements and blank ids are skipped, and a repeated id is logged and the later element
        /// replaces the earlier one.
        /// </summary>
        private static Dictionary<string, ElementData> BuildElementDataLookup(IEnumerable<ElementData> elements)
        {
            var lookup = new Dictionary<string, ElementData>(StringComparer.Ordinal);
            if (elements == null) return lookup;

            foreach (var element in elements)
            {
                if (string.IsNullOrWhiteSpace(element?.ElementId))
                    continue;

                if (lookup.ContainsKey(element.ElementId))
                {
                    McpLogger.Log(
                        $"Duplicate Cymevio ElementId skipped/replaced: {element.ElementId} " +
                        $"file={element.FileName} category={element.ElementCategory}");
                }

                lookup[element.ElementId] = element;
            }

            return lookup;
        }

        /// <summary>
        /// Extracts geometry for non-type elements in the relevant categories of the host and every
        /// loaded link, keeping only results with a bounding box, at least one triangle and a
        /// non-blank extractor id.
        /// </summary>
        private static List<ElementData> CollectCymevioElementData(Document hostDoc)
        {
            if (hostDoc == null) throw new ArgumentNullException(nameof(hostDoc));

            var documentTransforms = BuildDocumentTransforms(hostDoc);

            var results = new List<ElementData>();

            foreach (var entry in documentTransforms)
            {
                var sourceDoc = entry.Key;
                // Computed once per document from the global rotation, which is identity when
                // unset, and from the full transform map.
                var modelToGlobal = Run.Command.GetModelToGlobalTransform(
                    sourceDoc,
                    Run.GlobalData.RotateTransform ?? Transform.Identity,
                    documentTransforms);

                foreach (Element element in new FilteredElementCollector(sourceDoc)
                             .WhereElementIsNotElementType())
                {
                    if (element?.Category == null) continue;

                    var categoryName = Run.Command.GetCategoryName(element);
                    if (!CymevioRelevantCategories.Contains(categoryName)) continue;

                    try
                    {
                        var data = Run.CymevioRevit.GeometryExtractor.Extract(element, modelToGlobal);
                        if (data?.BoundingBox == null) continue;
                        if (data.TriangleList == null || data.TriangleList.Count == 0) continue;
                        if (string.IsNullOrWhiteSpace(data.ElementId)) continue;

                        // The element id and its connected ids get the same title prefix, so ids
                        // from different documents stay apart while connection references still
                        // match the prefixed ids.
                        var prefix = sourceDoc.Title + "::";
                        data.ElementId = prefix + element.UniqueId;
                        if (data.ConnectedElements != null)
                        {
                            data.ConnectedElements = new HashSet<string>(
                                data.ConnectedElements.Select(id => prefix + id),
                                StringComparer.Ordinal);
                        }

                        results.Add(data);
                    }
                    catch (Exception ex)
                    {
                        // A failing element is logged and skipped, so the rest of the document is
                        // still processed.
                        McpLogger.Log(
                            $"Failed to extract Cymevio element data for {element.UniqueId}: {ex.Message}");
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Maps the host to identity and each loaded link document to its instance's total
        /// transform; links whose document is null are skipped, and a document linked more than
        /// once keeps only the first instance's transform.
        /// </summary>
        private static Dictionary<Document, Transform> BuildDocumentTransforms(Document hostDoc)
        {
            var transforms = new Dictionary<Document, Transform>
            {
                { hostDoc, Transform.Identity }
            };

            foreach (var link in new FilteredElementCollector(hostDoc)
                         .OfClass(typeof(RevitLinkInstance))
                         .Cast<RevitLinkInstance>())
            {
                var linkDoc = link.GetLinkDocument();
                if (linkDoc != null && !transforms.ContainsKey(linkDoc))
                {
                    transforms[linkDoc] = link.GetTotalTransform() ?? Transform.Identity;
                }
            }

            return transforms;
        }
    }
}
