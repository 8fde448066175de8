/*
 * Runs a Revit bending command: it loads a list of BendingSystem records, cuts, moves and joins
 * the model elements through BendExecutors, and then tries to reconnect elements that were deleted
 * or disconnected along the way. The input comes either from BendingDataReader or from JSON text
 * held in a public field, and the public flag chooses which. SystemBend3 shares one
 * VerifyClashesSolve tracker across its cut, move and join steps. The reconnect pass reads the
 * deleted-element records that FailureTrackingPreprocessor collected during that work, so it must
 * run after the bend. SystemBend is a self-contained cut-and-move routine that Execute does not
 * call.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using DataStructure;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using HtmlAgilityPack;
using System.Net.Http.Headers;

using Autodesk.Revit.UI.Selection;


namespace Run{
    /// <summary>
    /// Manual transaction mode means Revit opens no transaction around Execute, so every model
    /// change in the helpers has to run inside a transaction of its own.
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class ImplementMidenexSystemBending : IExternalCommand, IExternalCommandAvailability
    {
        public List<BendingSystem> subsystemDatas = null;
        public string dataforAutomaticBendingImplementation = null;
        Document doc;
        ExternalCommandData externalCommandData;
        public bool flag = false;

        /// <summary>
        /// Revit calls this to decide whether the command can be used. It returns false when there
        /// is no open project document or when the active document is a family; otherwise the
        /// result is whether the document object is still valid.
        /// </summary>
        public bool IsCommandAvailable(UIApplication uiApp, CategorySet selectedCategories)
        {
            var uiDoc = uiApp.ActiveUIDocument;
            if (uiDoc?.Document == null)
                return false;

            var doc = uiDoc.Document;

            if (doc.IsFamilyDocument)
                return false;

            return doc.IsValidObject;
        }

        /// <summary>
        /// Stores a subsystem list and document on the instance. Execute assigns both fields again
        /// from its own inputs, so values set here last only until Execute runs.
        /// </summary>
        public void SetDocuments(List<BendingSystem> subsystemDatas, Document doc)
        {
            this.subsystemDatas = subsystemDatas;
            this.doc = doc;
        }

        public Result Execute(ExternalCommandData externalCommandData, ref string a, ElementSet elementSet)
        {
            // Set before anything else so that failure handling during this run is tagged as a
            // bend rather than a move.
            FailureTrackingPreprocessor.MoveOrBend = "BEND";
            try
            {
                this.externalCommandData = externalCommandData;
                doc = externalCommandData.Application.ActiveUIDocument.Document;
                @global.doc = doc;

                InputOutput.Log("STARK ERROR MAYBE");
                InputOutput.Log("DOC: " + doc.Title);
                InputOutput.ClearFile();
                InputOutput.Log("Flag : " + flag.ToString());

                // flag false reads the systems through BendingDataReader; flag true parses the
                // JSON already placed in dataforAutomaticBendingImplementation. A caller must set
                // that text before Execute when flag is true.
                if (!flag)
                    subsystemDatas = BendingDataReader.LoadBendingSystemFromJson();
                else
                {
                    subsystemDatas = LoadBendingSystemAutomatic();
                }

                InputOutput.Log("Now implementing system bending " + subsystemDatas.Count.ToString());
                SystemBend3(subsystemDatas, doc);

                // Second pass: reconnect anything deleted across runs
                InputOutput.Log("Now attempting to reconnect deleted/disconnected elements...");
                var detailsRe = new List<string>();
                ProgressBarForm progressFormReconnect = ShowProgressBar();
                try
                {
                    // If the dictionary is empty the loop body never runs, so the percentage below
                    // never divides by zero. A record that is skipped does not advance done, so
                    // the bar can finish below 100.
                    int total = FailureTrackingPreprocessor.DeletedElementsDetails.Count;
                    int done = 0;
                    // ToList takes a snapshot, so the reconnect calls can change
                    // DeletedElementsDetails without breaking this enumeration.
                    foreach (var kvp in FailureTrackingPreprocessor.DeletedElementsDetails.ToList())
                    {
                        if (FailureTrackingPreprocessor.RollBackElements.Contains(kvp.Key))
                        {
                            continue; // skip: element was moved via RollBack and no longer exists
                        }

                        try
                        {
                            // 1) Original value (format: "original"); may be empty
                            string original = kvp.Key?.Trim();
                            // The value holds extra ids joined by semicolons. For "b;;c",
                            // RemoveEmptyEntries yields b and c.
                            string alreadyPresent = kvp.Value;

                            // 2) Build a unique list to avoid duplicates (Element refs can appear twice)
                            var idSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                            // The set ignores case, so ids that differ only in letter case count
                            // once. Blank entries are dropped before lookup.
                            if (!string.IsNullOrWhiteSpace(original))
                                idSet.Add(original);

                            if (!string.IsNullOrWhiteSpace(alreadyPresent))
                            {
                                foreach (var part in alreadyPresent.Split(';', StringSplitOptions.RemoveEmptyEntries))
                                {
                                    if (!string.IsNullOrWhiteSpace(part))
                                        idSet.Add(part.Trim());
                                }
                            }

                            // 3) Resolve into real Elements (guard against missing elements)
                            var resolved = new List<Element>();
                            foreach (var uid in idSet)
                            {
                                try
                                {
                                    // This looks up by the unique id string. Ids whose elements no
                                    // longer exist return null and are left out, and a lookup that
                                    // throws is logged without stopping the other ids.
                                    var el = doc.GetElement(uid);
                                    if (el != null)
                                        resolved.Add(el);
                                }
                                catch (Exception exGet)
                                {
                                    InputOutput.Log($"Error getting element {uid}: {exGet.Message}");
                                }
                            }

                            // A reconnection needs at least two live elements. If the key and all
                            // its extra ids resolve to one element or none, the record is skipped.
                            if (resolved.Count < 2)
                            {
                                // Log and continue; nothing to reconnect
                                InputOutput.Log($"Skipping {original} — not enough elements for reconnection.");
                                continue;
                            }

                            // 4) Pairwise reconnection across all involved elements
                            for (int a1 = 0; a1 < resolved.Count; a1++)
                            {
                                // Every unordered pair is tried once. With three resolved elements
                                // the pairs are (0,1), (0,2) and (1,2).
                                for (int a2 = a1 + 1; a2 < resolved.Count; a2++)
                                {
                                    try
                                    {
                                        var e1 = resolved[a1];
                                        var e2 = resolved[a2];

                                        // Only reconnectable categories are considered.
                                        if (!Move.IsReconnectableCategory(e1.Category?.Name) || !Move.IsReconnectableCategory(e2.Category?.Name))
                                            continue;

                                        // The original key is passed along so the helper can
                                        // relate this pair to its deleted record. Results are
                                        // collected in detailsRe across all records.
                                        Move.TryReconnectTwoElements(doc, e1, e2, original,ref detailsRe);
                                    }
                                    catch (Exception exPairInner)
                                    {
                                        InputOutput.Log($"Error reconnecting {resolved[a1].Id} and {resolved[a2].Id}: {exPairInner.Message}");
                                    }
                                }
                            }

                            done++;
                            progressFormReconnect.UpdateProgress((done * 100) / total, $"Reconnecting {done}/{total}");

                            
                        }
                        catch (Exception exPair)
                        {
                            InputOutput.Log($"Error processing deleted record for {kvp.Key}, {kvp.Value}: {exPair.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    InputOutput.Log("Reconnection block failed: " + ex.Message);
                }
                finally
                {
                    // The form runs on its own thread, so it is closed in finally even when the
                    // reconnection block throws.
                    progressFormReconnect.CloseForm();
                }
            }
            catch (Exception ex)
            {
                // Only failures outside the reconnection block reach this point, such as loading
                // or SystemBend3 throwing. They are shown to the user and end the command as
                // failed.
                MessageBox.Show(ex.Message);
                return Result.Failed;
            }

            return Result.Succeeded;
        }

       

        /// <summary>
        /// Works in three phases. First it groups each subsystem's cut points by base element id.
        /// Then it cuts the elements at those points and picks which piece belongs to the
        /// subsystem. Last it moves the chosen pieces vertically by the subsystem's Movement value.
        /// </summary>
        public void SystemBend(List<BendingSystem> subsystems, Document doc)
        {
            Dictionary<string, List<(double, double)>> clashingAmounts = new();
            InputOutput.Log("The count of subsystems are : " + subsystems.Count);
            Dictionary<BendingSystem, Dictionary<string, List<(Vector3, Vector3)>>> cutPoints = new();
            foreach (BendingSystem subsystem in subsystems)
            {
                cutPoints.Add(subsystem, new Dictionary<string, List<(Vector3, Vector3)>>());

                if (subsystem.cutPoints.Count == 0 && !cutPoints.ContainsKey(subsystem))
                {
                    cutPoints.Add(subsystem, new Dictionary<string, List<(Vector3, Vector3)>>());
                }

                foreach ((Vector3 pointxyz, Vector3 cutpointDirection, string uniqueID) cutPoint in subsystem.cutPoints)
                {
                    string id = cutPoint.uniqueID;

                    // The base id is the text before the first underscore: "abc_2" becomes "abc",
                    // and an id with no underscore stays unchanged. Cut points for different
                    // suffixes of one element end up in the same list.
                    id = cutPoint.uniqueID.Contains("_") ? cutPoint.uniqueID.Substring(0, cutPoint.uniqueID.IndexOf("_")) : cutPoint.uniqueID;

                    // Initialize the cutPoints[subsystem][id] if it does not exist
                    if (!cutPoints[subsystem].ContainsKey(id))
                    {
                        cutPoints[subsystem].Add(id, new List<(Vector3, Vector3)>());
                    }

                    (Vector3 point, Vector3 cutpointDirection) tempVariable = (cutPoint.pointxyz, cutPoint.cutpointDirection);

                    // Add cut points to a list
                    cutPoints[subsystem][id].Add(tempVariable);
                }

            }


            //Now we have a dictionary of subsystems and their corresponding cutPoints, now we need to get elements with the help of mapping 
            Dictionary<string, List<Element>> ElementsCutted = new();
            // Holds the elements each subsystem will move. It is filled from whole elements when a
            // subsystem has no cut points and from selected pieces when it has some.
            Dictionary<BendingSystem, List<Element>> elementsTobeMoved = new();

            foreach (KeyValuePair<BendingSystem, Dictionary<string, List<(Vector3, Vector3)>>> subsystemPair in cutPoints)
            {
                if (!elementsTobeMoved.ContainsKey(subsystemPair.Key))
                {
                    elementsTobeMoved.Add(subsystemPair.Key, new List<Element>());
                }

                // A subsystem without cut points moves its elements whole. Before that, it can
                // claim a piece of an element cut by an earlier subsystem in this loop.
                if (subsystemPair.Key.cutPoints.Count == 0)
                {
                    //if there are no cut points that means we will directly move the elements without cutting them
                    //So we do not need to cut the elements, we just need to move them
                    //So we will add all the elements to the list of elements to be moved
                    InputOutput.Log("No cutpoints for this subsystem " + subsystemPair.Key.Movement);
                    foreach (KeyValuePair<string, Cuboid> element in subsystemPair.Key.elements)
                    {
                        //set the exact uniqueId since all are not joined id can be different, we need to get the exact uniqueId
                        string uniqueId = element.Key;
                        uniqueId = element.Key.Contains("_") ? element.Key.Substring(0, element.Key.IndexOf("_")) : element.Key;

                        if (ElementsCutted.ContainsKey(uniqueId))
                        {
                            foreach (Element iteratedelementCuted in ElementsCutted[uniqueId])
                            {
                                BoundingBoxXYZ bbox = iteratedelementCuted.get_BoundingBox(null);
                                // Revit bounding boxes are in feet, so multiplying by 304.8 gives
                                // millimetres. Each side is then pulled in by 2 mm, so a piece
                                // that only touches the target cuboid does not count. For example,
                                // a min X of 1.0 ft becomes 306.8.
                                Cuboid cuboid = new Cuboid(bbox.Min.X * 304.8 + 2, bbox.Min.Y * 304.8 + 2, bbox.Min.Z * 304.8 + 2, bbox.Max.X * 304.8 - 2, bbox.Max.Y * 304.8 - 2, bbox.Max.Z * 304.8 - 2, "12345");
                                InputOutput.Log("The cuboid is : " + cuboid.MinX + " " + cuboid.MinY + " " + cuboid.MinZ + " " + cuboid.MaxX + " " + cuboid.MaxY + " " + cuboid.MaxZ);
                                if (cuboid.Intersects(element.Value))
                                {
                                    InputOutput.Log("Clashing element ");
                                    elementsTobeMoved[subsystemPair.Key].Add(iteratedelementCuted);
                                    // The claimed piece is removed so no later subsystem can claim
                                    // it again. The loop breaks at once because the list has just
                                    // changed.
                                    ElementsCutted[uniqueId].Remove(iteratedelementCuted);
                                    break;
                                }
                            }
                        }

                        // This lookup uses the full key, suffix included, unlike the base id used
                        // for ElementsCutted above.
                        Element RevitElement = doc.GetElement(element.Key);
                        elementsTobeMoved[subsystemPair.Key].Add(RevitElement);


                    }

                    continue;
                }

                //start to cut the element 
                //First unique Ids
                //Then as sorted as the cutpoints 
                foreach (KeyValuePair<string, List<(Vector3, Vector3)>> cutPointsDict in subsystemPair.Value)
                {
                    string ElementuniqueId = cutPointsDict.Key;
                    List<(Vector3, Vector3)> cutpoints = cutPointsDict.Value;



                    //Get element for internal logics
                    Element RevitElement = doc.GetElement(ElementuniqueId);
                    ElementOrientation ElementOrientation = Command.GetOrientation(RevitElement);


                    //sorting the cutpoints first based on X then on Y then Z
                    List<(Vector3 cutpoint, Vector3 normal)> sortedList = cutpoints
                       .OrderBy(cp => cp.Item1.X)
                       .ThenBy(cp => cp.Item1.Y)
                       .ThenBy(cp => cp.Item1.Z)
                       .ToList();

                    // The list starts with the uncut element. After each cut, the piece that was
                    // cut is replaced by its two halves, so the list always holds the current
                    // fragments of that element.
                    if (!ElementsCutted.ContainsKey(ElementuniqueId))
                    {
                        ElementsCutted.Add(ElementuniqueId, new List<Element> { doc.GetElement(ElementuniqueId) });
                    }
                    int count = ElementsCutted[ElementuniqueId].Count;
                    InputOutput.Log(count + " elements to cut");

                    //element to remove;
                    List<Element> removeElement = new List<Element>();
                    foreach (var cp in sortedList)
                    {
                        // Every current fragment is tried for the cut point. The first fragment
                        // whose cut gives a piece inside the subsystem cuboid ends the search for
                        // that point.
                        for (int i = 0; i < ElementsCutted[ElementuniqueId].Count; i++)
                        {
                            Element RevitElementtest = ElementsCutted[ElementuniqueId][i];
                            InputOutput.Log("RevitElement: " + RevitElementtest.Id + " " + RevitElementtest.Name);

                            try
                            {
                                Vector3 point = cp.cutpoint;
                                InputOutput.Log("Cutpoint1: " + point.X + " " + point.Y + " " + point.Z);

                                Cuboid cuboid;

                                cuboid = subsystemPair.Key.elements[ElementuniqueId];
                                InputOutput.Log("Extracted Cuboid");
                                InputOutput.Log("The cuboid is : " + cuboid.MinX + " " + cuboid.MinY + " " + cuboid.MinZ + " " + cuboid.MaxX + " " + cuboid.MaxY + " " + cuboid.MaxZ);


                                // Cut points are stored in millimetres and are divided by 304.8 to
                                // get Revit's internal feet.
                                var result = Move.CutElement(doc, RevitElementtest, new XYZ(point.X / 304.8, point.Y / 304.8, point.Z / 304.8));


                                Element RevitElement1 = result.Item1;
                                Element RevitElement2 = result.Item2;



                                // The element should be of the same dimensions as the original element

                                Cuboid checkCuboid = new Cuboid(cuboid.MinX + 2, cuboid.MinY + 2, cuboid.MinZ + 2, cuboid.MaxX - 2, cuboid.MaxY - 2, cuboid.MaxZ - 2, "12345");

                                BoundingBoxXYZ d2 = RevitElement1.get_BoundingBox(null);
                                BoundingBoxXYZ d3 = RevitElement2.get_BoundingBox(null);
                                Cuboid cuboid1 = new Cuboid(d2.Min.X * 304.8, d2.Min.Y * 304.8, d2.Min.Z * 304.8, d2.Max.X * 304.8, d2.Max.Y * 304.8, d2.Max.Z * 304.8, "12345");
                                Cuboid cuboid2 = new Cuboid(d3.Min.X * 304.8, d3.Min.Y * 304.8, d3.Min.Z * 304.8, d3.Max.X * 304.8, d3.Max.Y * 304.8, d3.Max.Z * 304.8, "12345");

                                InputOutput.Log("checkCuboid is : " + checkCuboid.MinX + " " + checkCuboid.MinY + " " + checkCuboid.MinZ + " " + checkCuboid.MaxX + " " + checkCuboid.MaxY + " " + checkCuboid.MaxZ);
                                InputOutput.Log("Cuboid1 is : " + cuboid1.MinX + " " + cuboid1.MinY + " " + cuboid1.MinZ + " " + cuboid1.MaxX + " " + cuboid1.MaxY + " " + cuboid1.MaxZ);
                                InputOutput.Log("Cuboid2 is : " + cuboid2.MinX + " " + cuboid2.MinY + " " + cuboid2.MinZ + " " + cuboid2.MaxX + " " + cuboid2.MaxY + " " + cuboid2.MaxZ);


                                InputOutput.Log("The cuboid check is : " + cuboid1.Intersects(checkCuboid) + " " + cuboid2.Intersects(checkCuboid));

                                // Piece one is checked first. If both pieces overlap the shrunken
                                // cuboid, only piece one is queued to move.
                                if (cuboid1.Intersects(checkCuboid))
                                {
                                    InputOutput.Log("Clashing element1 ");
                                    elementsTobeMoved[subsystemPair.Key].Add(RevitElement1);
                                    ElementsCutted[ElementuniqueId].AddRange(new List<Element> { RevitElement1, RevitElement2 });
                                    ElementsCutted[ElementuniqueId].Remove(RevitElementtest);
                                    break; //fort this cutpoint 
                                }
                                else if (cuboid2.Intersects(checkCuboid))
                                {
                                    InputOutput.Log("Clashing elemnt2");
                                    elementsTobeMoved[subsystemPair.Key].Add(RevitElement2);
                                    ElementsCutted[ElementuniqueId].AddRange(new List<Element> { RevitElement1, RevitElement2 });
                                    ElementsCutted[ElementuniqueId].Remove(RevitElementtest);
                                    break; //fort this cutpoint 
                                }


                                else
                                {
                                    // This exception is caught just below and logged, and the loop
                                    // then tries the next fragment for the same cut point.
                                    throw new Exception("Cutting not possible, please check the cutpoints and try again.");
                                }

                            }
                            catch (Exception ex)
                            {

                                InputOutput.Log("Error: " + ex.Message);
                            }
                        }
                    }

                    InputOutput.Log("\n");
                }

                InputOutput.Log("\n\n");
            }

            InputOutput.Log("Now moving elements " + elementsTobeMoved.Count);


            // Every element is moved only along Z, by the subsystem's Movement value.
            foreach (KeyValuePair<BendingSystem, List<Element>> subsystemElements in elementsTobeMoved)
            {
                InputOutput.Log("Moving elements of subsystem " + subsystemElements.Value.Count + " " + subsystemElements.Key.Movement);
                double amounttoMove = subsystemElements.Key.Movement;

                foreach (Element element in subsystemElements.Value)
                {
                    //Internal bug checking 
                    try
                    {

                        InputOutput.Log("Moving element " + element.Id.GetIdValue() + " " + element.Name);
                        Move.MoveElement(doc, element.Id, 0, 0, amounttoMove);
                        break;

                    }
                    catch (Exception ex)
                    {
                        // A failed move is logged, and the loop goes on with the next element of
                        // the same subsystem.
                        InputOutput.Log("Movement Error " + ex);
                    }

                }

            }

        }

        /// <summary>
        /// Parses dataforAutomaticBendingImplementation into BendingSystem objects and sets the
        /// global orientation and rotation transform. Any exception, including null or malformed
        /// JSON, shows a message box and returns the systems built so far, which may be none.
        /// </summary>
        public List<BendingSystem> LoadBendingSystemAutomatic()
        {
            List<BendingSystem> subsystemData = new();
            try
            {
                // Read JSON from the supplied data

                string json2 = dataforAutomaticBendingImplementation;


                // Deserialize JSON into C# object
                JsonSerializerSettings settings = new()
                {
                    Culture = System.Globalization.CultureInfo.InvariantCulture // Ensures decimal parsing works
                };

                // The invariant culture makes decimal numbers parse the same way on any system
                // locale.
                var data = JsonConvert.DeserializeObject<SaveSystemBendDict>(json2, settings);


                GlobalData.Orientation = data.Orientation;
                GlobalData.RotateTransform = Autodesk.Revit.DB.Transform.Identity;
                // RotateTransform must hold at least four triples: entries 0, 1 and 2 are the X, Y
                // and Z basis vectors and entry 3 is the origin. Fewer entries throw and end in
                // the catch below.
                GlobalData.RotateTransform.BasisX = new XYZ(data.RotateTransform[0].Item1, data.RotateTransform[0].Item2, data.RotateTransform[0].Item3);
                GlobalData.RotateTransform.BasisY = new XYZ(data.RotateTransform[1].Item1, data.RotateTransform[1].Item2, data.RotateTransform[1].Item3);
                GlobalData.RotateTransform.BasisZ = new XYZ(data.RotateTransform[2].Item1, data.RotateTransform[2].Item2, data.RotateTransform[2].Item3);
                GlobalData.RotateTransform.Origin = new XYZ(data.RotateTransform[3].Item1, data.RotateTransform[3].Item2, data.RotateTransform[3].Item3);


                foreach (var ele in data.BendingSystems)
                {
                    InputOutput.Log("************");
                    InputOutput.Log($"Count of clashes resolved is {ele.ClashesResolved.Count}");
                    // Each cut point tuple is given the names point, direction and uniqueID.
                    // Elements and resolved clashes are carried over as they are.
                    BendingSystem bendingSystem = new()
                    {
                        Movement = ele.Movement,
                        axis = ele.Axis,
                        elements = ele.Elements,
                        cutPoints = ele.CutPoints.Select(item => (point: item.Item1, direction: item.Item2, uniqueID: item.Item3)).ToList(),
                        clashesResolved = ele.ClashesResolved
                    };

                    subsystemData.Add(bendingSystem);
                }



                if (data != null)
                {
                    InputOutput.Log("Successfully loaded BendingSystemJSON from file.");
                }
                else
                {
                    InputOutput.Log("Failed to deserialize the JSON file.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading JSON file: " + ex.Message);
            }
            return subsystemData;
        }

        /// <summary>
        /// Runs the bend in a fixed order: load GlobalData, then for each subsystem cut and then
        /// move, and join only after all subsystems are done. One VerifyClashesSolve instance
        /// records every replacement along the way, so later steps can find elements that earlier
        /// cuts replaced.
        /// </summary>
        public void SystemBend3(List<BendingSystem> subsystems, Document doc)
        {
            InputOutput.Log("SystemBend3");
            Dictionary<string, List<Element>> ElementsCutted = new();

            int count = 0;
            // The global settings file sits in the machine-wide application data folder, under a
            // fixed subfolder.
            string GlobalValue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolnetroAI/GlobalData.json");


            //Final code starts from here
            GlobalData.GetData(GlobalValue);
            // Created once from the full list of subsystems and passed to every step, so the
            // tracker sees the changes of all subsystems.
            VerifyClashesSolve changes = new VerifyClashesSolve(subsystems);

            foreach (BendingSystem subsystem in subsystems)
            {
                InputOutput.Log("The system number is : " + count++ + " " + subsystem.Movement + " " + subsystem.axis);

                List<(Vector3, Vector3, string)> listofcutpoints = subsystem.cutPoints;

                InputOutput.Log("Now cutting elements " + subsystem.elements.Count);

                //Cut element method
                BendExecutors.MakeCutPoint(doc, subsystem, changes);


                InputOutput.Log("Now moving elements " + subsystem.elements.Count);

                // Moving follows cutting for the same subsystem, so the moved elements include the
                // pieces just created.
                BendExecutors.MovingElementStep(doc, subsystem, changes, 5);
            }


            //JoningStep
            BendExecutors.JoiningElementStep(doc, changes);


            InputOutput.Log("**********************************************");

            // Each entry links an original element that was deleted to the new elements that
            // replaced it.
            foreach (var entry in changes.GetFinalChange())
            {

                InputOutput.Log("Original ELement deleted : " + entry.Key);
                foreach (var entry1 in entry.Value)
                {
                    InputOutput.Log("new Element created : " + entry1);
                }
            }



        }



        /// <summary>
        /// Replaces the current selection in the active view with this one element. The selection
        /// is set even when the id does not resolve; the log line is written only when it does.
        /// </summary>
        public void HighlightElement(ExternalCommandData cmd, ElementId elementId)
        {
            UIDocument uiDoc = cmd.Application.ActiveUIDocument;
            Element element = uiDoc.Document.GetElement(elementId);

            if(element!=null)
                InputOutput.Log("Highlighting element: " + element.Id.GetIdValue());

            // Create a list to hold the IDs of the elements to be highlighted
            List<ElementId> highlightIds = new List<ElementId> { elementId };

            // Set the selection in the UI
            uiDoc.Selection.SetElementIds(highlightIds);
        }

        /// <summary>
        /// Walks the replacement mapping breadth-first from one unique id. For each id it logs the
        /// element's details and its bounding box in the rotated global frame, then queues the
        /// elements mapped from that id. Ids with no live element are not logged but are still
        /// expanded through the mapping.
        /// </summary>
        public void LogUniqueId(Document doc, string uniqueId, Dictionary<string, List<Element>> Mapping)
        {
            Queue<string> uniqueIds = new Queue<string>();

            uniqueIds.Enqueue(uniqueId);

            while (uniqueIds.Count > 0)
            {
                string currentUniqueId = uniqueIds.Dequeue();
                Element element = doc.GetElement(currentUniqueId);

                if (element != null)
                {
                    // The box is measured in the frame of GlobalData.RotateTransform, so that
                    // transform must be loaded first.
                    double[] bbox = Command.GetBoundingBox2(element, GlobalData.RotateTransform);
                    InputOutput.Log("Element ID: " + element.Id.GetIdValue() + " Name: " + element.Category.Name + " Unique ID: " + element.UniqueId);
                    InputOutput.Log(bbox[0] + " " + bbox[1] + " " + bbox[2] + " " + bbox[3] + " " + bbox[4] + " " + bbox[5]);
                }

                if (Mapping.ContainsKey(currentUniqueId))
                {
                    foreach (Element el in Mapping[currentUniqueId])
                    {
                        uniqueIds.Enqueue(el.UniqueId);
                    }
                }
            }
        }


        /// <summary>
        /// Runs the progress form on its own STA thread with its own message loop, so it can redraw
        /// while the Revit thread is busy with the reconnect work.
        /// </summary>
        private ProgressBarForm ShowProgressBar()
        {
            ProgressBarForm progressForm = null;
            var thread = new Thread(() =>
            {
                progressForm = new ProgressBarForm();
                Application.Run(progressForm);
            });

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            // Wait until form is created
            while (progressForm == null || !progressForm.IsHandleCreated)
            {
                Thread.Sleep(100);
            }

            return progressForm;
        }


        /// <summary>
        /// Returns the class name as a fixed string.
        /// </summary>
        public string GetName()
        {
            return "ImplementMidenexSystemBending";
        }
    }

}
