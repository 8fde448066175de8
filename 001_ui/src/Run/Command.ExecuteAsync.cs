/*
 * Runs the two clash-resolution commands, one for movement and one for bending, each driven from
 * the active 3D view of the open Revit document. Each command collects the host document and its
 * loaded links, then loads element geometry inside the section box. If that filtered load throws,
 * it loads again with no box filter. A clash CSV is then read, converted against the collected
 * coordinates and sent for predictions. If the user agrees, the predictions are applied through an
 * external event handler that Revit runs later. Results pass between steps through static
 * GlobalData fields and the RotateTransform member.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using System.Windows.Forms;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;
using CredentialManagement;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Pipe = Autodesk.Revit.DB.Plumbing.Pipe;
using Document = Autodesk.Revit.DB.Document;
using FabricationHanger = Autodesk.Revit.DB.FabricationPart;
using Autodesk.Revit.UI.Events;
using RevitPlugin_Solvivo_rest.UI.Views;
using System.Threading.Tasks;
using RevitPlugin_Solvivo_rest.UI.SolvivoSettings;
using RevitPlugin_Solvivo_rest.UI.Helpers;
using System.Threading;
using View = Autodesk.Revit.DB.View;
using RevitPlugin.UI.Views.Samroc.helpers;
using DataStructure.Calvefen;
using IxsaVik.Features;

namespace Run
{
    public partial class Command : IExternalCommand, IExternalCommandAvailability
    {
        /// <summary>
        /// Drives the movement workflow and returns Succeeded, Cancelled or Failed. The order is
        /// fixed: choose the branching factor, collect documents and geometry, read the clash CSV,
        /// convert and price it, request predictions, then optionally apply them. Any exception not
        /// caught by an inner handler reaches the outer catch, which reports it and returns Failed.
        /// Existing GlobalData.DocList entries are kept; Contains checks stop the same document
        /// from being added twice.
        /// </summary>
        public async Task<Result> ExecuteAsync(ExternalCommandData commandData, ElementSet elements)
        {
            try
            {
                // Get document
                Document doc = commandData.Application?.ActiveUIDocument?.Document;
                // Either the application or the active UI document may be absent, and the
                // null-conditional chain turns both cases into a null document.
                if (doc == null)
                {
                    MessageBox.Show("No active document found.", "Error");
                    InputOutput.Log("ExecuteAsync: Active document is null.");
                    return Result.Failed;
                }
                InputOutput.Log($"Project Name: {doc.Title}");
                // Category names that the collection and clash-conversion calls below receive.
                // Each run replaces the whole set.
                GlobalData.relevantCategories = new HashSet<string>
                {
                    "Cable Trays", "Cable Tray Fittings", "Ducts", "Duct Fittings", "Duct Accessories",
                    "Air Terminals", "Mechanical Equipment", "Pipes", "Pipe Fittings", "Pipe Accessories",
                    "Sprinklers", "Structural Columns", "Structural Beam Systems", "Structural Framing",
                    "Structural Trusses", "Ceilings", "Walls", "Floors", "Flex Ducts", "Columns"
                };
                // Initial wide X, Y and Z limits. On the filtered path they are replaced by the
                // section box extents. On the fallback path they keep these values.
                double[] boundaries = { -1000000f, -100000f, -100000f, 1000000f, 10000000f, 10000000f };
                GlobalData.lft_bound = new Dictionary<string, double>{{"X", boundaries[0]},{"Y", boundaries[1]},{"Z", boundaries[2]}};
                GlobalData.rgt_bound = new Dictionary<string, double>{{"X", boundaries[3]},{"Y", boundaries[4]},{"Z", boundaries[5]}};
                
                var prerequisitesDialog = new Prerequisites();
                int pipeSlope = 0;
                const int maxClashes = 90;
                // If the dialog is closed without OK, pipeSlope stays 0.
                if (prerequisitesDialog.ShowDialog() == true)
                {
                    pipeSlope = prerequisitesDialog.branchingFactor;
                }

                // A zero factor means the user cancelled or chose nothing, so the command stops
                // before any geometry is touched.
                if (pipeSlope == 0)
                {
                    return Result.Cancelled;
                }

                InputOutput.Log($"Branching factor selected: {pipeSlope}");

                // Later steps read the chosen factor and the clash cap of 90 from GlobalData, not
                // from these locals.
                GlobalData.branching = pipeSlope;
                GlobalData.MaxClashes = maxClashes;
                var loadingForm = new LoadingForm("Simulating Geometry... Please wait.");
                // The progress form runs its own message loop on a separate STA thread, so it
                // stays responsive while this thread does the Revit collection work.
                Thread loadingThread = new Thread(() =>
                {
                    System.Windows.Forms.Application.Run(loadingForm);
                });
                loadingThread.SetApartmentState(ApartmentState.STA);
                loadingThread.Start();
                // The form owns the cancellation source. The token is polled between steps and
                // turned into an InvalidOperationException, which leads into the catch path below.
                var token = loadingForm.CancellationTokenSource.Token;
                try
                {
                    var Instances = new Dictionary<Document, Transform>();
                    FilteredElementCollector revitLinks = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance));
                    //Setting up doc list for elements
                    if (!GlobalData.DocList.Contains(doc)) GlobalData.DocList.Add(doc);
                    // The host document is the reference frame, so it maps to the identity
                    // transform. Each linked document maps to its link's total transform.
                    Instances[doc] = Transform.Identity;
                    // Each RevitLinkInstance is visited. If a document appears through several
                    // instances, the last transform seen wins in Instances.
                    foreach (RevitLinkInstance link in revitLinks)
                    {
                        if (token.IsCancellationRequested)
                            throw new InvalidOperationException("User cancelled the operation.");
                        //Accessing loaded Revit Files Path
                        Document linkedDoc = link.GetLinkDocument();
                        // GetLinkDocument returns null for unloaded links, so those links are
                        // skipped and do not count as files.
                        if (linkedDoc != null)
                        {
                            if (!GlobalData.DocList.Contains(linkedDoc))
                                GlobalData.DocList.Add(linkedDoc);
                            Instances[linkedDoc] = link.GetTotalTransform();
                        }
                    }
                    // Published before geometry loading, because the fallback path reads
                    // GlobalData.Instances and not the local dictionary.
                    GlobalData.Instances = Instances;
                    InputOutput.Log($"Linked file count: {GlobalData.DocList.Count}");

                    // A 3D view is required because only View3D has a section box. Any other view
                    // sends control to the fallback path.
                    if (!(doc.ActiveView is View3D view3D))
                        throw new InvalidOperationException("Active view is not a 3D view.");
                    //Get Chosen Section box
                    var originalBbox = view3D.GetSectionBox(); // Get the original section box
                    // The box is stored as returned. Its outline, transformed by ProjectRotation,
                    // becomes the intersection filter used below.
                    GlobalData.SectionBoxInstance = originalBbox;
                    //Get Bounding Box Filter
                    BoundingBoxIntersectsFilter filter = new BoundingBoxIntersectsFilter(ProjectRotation.GetTransformedOutline(originalBbox));
                    // Initial Filter
                    bool AllElementsFailed = false;
                    // AllElements sets AllElementsFailed through ref instead of throwing. The flag
                    // is turned into an exception here so that a failure also reaches the fallback
                    // path.
                    RotateTransform = AllElements(doc, filter, token,ref AllElementsFailed);
                    if (AllElementsFailed)
                    {
                        throw new InvalidOperationException("something went wrong in AllElements");
                    }
                    if (token.IsCancellationRequested)
                        throw new InvalidOperationException("User cancelled the operation.");
                    // Rewrites GlobalData.lft_bound and rgt_bound from the section box. Because
                    // RotateTransform was just assigned, it applies the rotation AllElements
                    // returned.
                    UpdateGlobalBoundsFromSectionBox(originalBbox);

                    // Getting elements from each Loaded file
                    GetAllElements(doc, GlobalData.relevantCategories, filter, Instances, token);
                    // Sloped pipes found within the same filter are stored as the immovable set.
                    GlobalData.ImmovablePipes = new ImmovablePipes(GlobalData.DocList, filter).slopedPipes;
                }
                catch (Exception ex)
                {
                    // Reached for any failure or cancellation above. The same steps run again with
                    // no section box filter. A cancellation check here throws into the inner
                    // catch, which returns Cancelled.
                    try
                    {
                        InputOutput.Log("Error in geometry/data load with filter:\n" + ex);
                        RotateTransform = AllElements_Without_Filter(doc, token);
                       
                        if (token.IsCancellationRequested)
                            throw new InvalidOperationException("User cancelled the operation.");
                        GetAllElements_without_filter(doc, GlobalData.relevantCategories, GlobalData.Instances, token);
                        GlobalData.ImmovablePipes = new ImmovablePipes(GlobalData.DocList).slopedPipes;
                    }
                    catch (Exception ex2)
                    {
                        InputOutput.Log("Error in geometry/data load without filter:\n" + ex2);
                        loadingForm.Close();
                        // The finally block still runs after this return.
                        return Result.Cancelled;
                    }
                }
                finally
                {
                    // Closes the progress form on every exit path from the try, including normal
                    // completion.
                    loadingForm.Close();
                }



                // Reports how many documents were collected, host and loaded links combined.
                ShowCustomTaskDialog("Alert", $"The Number of Revit Files are: " + GlobalData.DocList.Count.ToString());

                ClashReportInput dialog = new ClashReportInput();
                // Anything but OK skips clash processing, and the command still returns Succeeded.
                if (dialog.ShowUploadFileDialog() == System.Windows.Forms.DialogResult.OK)
                {

                    //Getting Clash Report
                    clashF = ReadCSV();
                    // ReadCSV has no try of its own here, so a read error reaches the top-level
                    // catch and returns Failed.
                    InputOutput.Log($"Clashes loaded: {clashF.Count}");
                    InputOutput.Log($"IDs to delete: {GlobalData.IdsToDelete.Count}");
                    // An empty report only shows an alert. No predictions are requested and the
                    // result is Succeeded.
                    if (clashF.Count == 0)
                    {
                        TaskDialog.Show("Alert", "Number of clashes detected are zero.");
                    }
                    else
                    {
                        try
                        {
                            ShowCustomTaskDialog("Alert", $"Element count: {GlobalData.Coordinates.Count}");
                            //Converting Clash Report to Global Clashes
                            var clash = ConvertClashFile(doc, clashF, GlobalData.Coordinates, GlobalData.relevantCategories);
                            // Clash pairs are matched to elements through GlobalData.Coordinates,
                            // filled by the collection step. The converted list is stored as the
                            // global clash set.
                            GlobalData.globalClashes = clash;
                            // Each converted clash starts in the UnResolved status.
                            GlobalData.clashFile = HubarocHelpers.BuildClashStatusPairs(clash, Status.UnResolved);
                            //Calculting Credits to be charged
                            int tokens = pipeSlope == 5 ? (clash.Count) : (3 * clash.Count);
                            // Cost is one token per clash when the factor is 5 and three
                            // otherwise. For example, 40 clashes cost 40 at factor 5 and 120 at
                            // factor 3.
                            ShowCustomTaskDialog("Alert", $"Tokens to be deducted: {tokens}");

                            //Make /predication API call
                            try
                            {
                                // The progressHandler and progressWindow members are passed
                                // through to the prediction request.
                                await SendRevitDataAsync(progressHandler, progressWindow, doc);
                            }
                            catch (Exception)
                            {
                                // The original exception is replaced by a generic one, so the
                                // catch below logs only this message, not the cause.
                                throw new Exception("Error making prediction file");
                            }

                            ClashImplementationInput clashImplementationInput = new ClashImplementationInput();
                            // Only OK applies the predictions automatically. Any other answer ends
                            // the command as Succeeded with the predictions left unapplied.
                            if (clashImplementationInput.ShowUploadFileDialog("Do you want to implement predictions automatically? (Click \"No\" if you are using BIM 360 or ACC)") == System.Windows.Forms.DialogResult.OK)
                            {
                                // The handler reads its inputs from properties, so they are set
                                // before the event is raised and are in place when Revit invokes
                                // it.
                                moveLinkedHandler.Doc = doc;
                                moveLinkedHandler.CommandData = commandData;
                                moveLinkedHandler.Mode = MoveLinkedHandler.HandlerMode.Movement;

                                // Run is called before Raise so that the awaited task already
                                // exists when Revit executes the handler in a valid API context.
                                var task = moveLinkedHandler.Run(); // awaitable Task<bool>
                                moveLinkedEvent.Raise();            // Revit executes Execute(...)
                                await task;
                                TaskDialog.Show("Success", "Predictions implemented successfully.");
                            }
                        }
                        catch (Exception autoEx)
                        {
                            // Failures from conversion, prediction or implementation end here with
                            // Failed, after the error is reported and logged.
                            ReportPluginError(autoEx);
                            InputOutput.Log("Error during clash implementation:\n" + autoEx);
                            MessageBox.Show("Prediction implementation failed. Please check the logs.", "Error");
                            return Result.Failed;
                        }

                    }

                }
            }
            catch (Exception ex)
            {
                // The last handler for anything thrown outside the inner catches, such as the
                // dialogs, CSV reading or the fallback logic.
                ReportPluginError(ex);
                InputOutput.Log("ExecuteAsync top-level error:\n" + ex);
                MessageBox.Show("A critical error occurred during clash resolution. Please contact support.", "Fatal Error");
                return Result.Failed;
            }
            // Also reached when the CSV dialog is dismissed or the report is empty.
            return Result.Succeeded;
        }
        /// <summary>
        /// Grows GlobalData.ImmovablePipes to take in every element reachable through connections
        /// from the pipes already in it. A breadth-first search runs from each starting pipe, and
        /// one visited set is shared across all starts, so no element is expanded twice.
        /// </summary>
        public void IterateSlopingPipes()
        {
            HashSet<string> connectedElementCodes = new HashSet<string>();
            foreach (string pipe in GlobalData.ImmovablePipes)
            {
                // A fresh queue for each starting pipe. Elements already reached from an earlier
                // start are skipped at dequeue.
                Queue<string> toProcess = new Queue<string>();
                toProcess.Enqueue(pipe);

                try
                {
                    while (toProcess.Count > 0)
                    {
                        string currentCode = toProcess.Dequeue();

                        // A code can be queued more than once from different neighbours. This
                        // check stops repeat expansion and stops cycles.
                        if (connectedElementCodes.Contains(currentCode)) continue;

                        connectedElementCodes.Add(currentCode);

                        // A code is marked visited before this lookup, so a code with no
                        // GlobalData.Documents entry is still added to the result. Only its
                        // neighbours are not explored.
                        if (!GlobalData.Documents.ContainsKey(currentCode))
                        {
                            InputOutput.Log($"Document not found for {currentCode}");
                            continue;
                        }

                        // GetConnectedElements returns neighbour codes joined by semicolons. Empty
                        // pieces are dropped, for example "a;;b;" yields a and b. The code is
                        // resolved through the string overload of GetElement, which takes a unique
                        // id.
                        foreach (string connectedCode in GetConnectedElements(GlobalData.Documents[currentCode], GlobalData.Documents[currentCode].GetElement(currentCode)).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            toProcess.Enqueue(connectedCode);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends only the current start's traversal. Codes visited before
                    // it stay in the set, and the next start still runs.
                    InputOutput.Log(ex.Message);
                }
            }

            // The union keeps the original pipes and adds everything found.
            GlobalData.ImmovablePipes.UnionWith(connectedElementCodes);
        }
        /// <summary>
        /// Turns a section box into axis-aligned millimetre limits and writes them to
        /// GlobalData.lft_bound, rgt_bound and SectionBoxBbox. The limits come from the box's eight
        /// corners, taken to model space and then through the rotation. If no rotation is passed,
        /// the RotateTransform member is used, and identity if that is null too.
        /// </summary>
        public void UpdateGlobalBoundsFromSectionBox(BoundingBoxXYZ bbox, Transform rotateTransform = null)
        {
            MCP.McpLogger.Log("UpdateGlobalBoundsFromSectionBox");

            // A null box returns at once and leaves every global limit unchanged.
            if (bbox == null)
                return;

            try
            {
                // Min and Max are in the box's own coordinate system, so its Transform is needed
                // to place the corners in the model.
                var bboxTransform = bbox.Transform ?? Transform.Identity;
                var effectiveRotateTransform = rotateTransform ?? RotateTransform ?? Transform.Identity;

                XYZ min = bbox.Min;
                XYZ max = bbox.Max;

                // All eight corners are used, not just Min and Max, because after a rotation the
                // extremes can lie at any corner. The sequence is lazy, so each Min or Max call
                // below transforms the corners again.
                IEnumerable<XYZ> corners = new[]
                {
        new XYZ(min.X, min.Y, min.Z),
        new XYZ(min.X, min.Y, max.Z),
        new XYZ(min.X, max.Y, min.Z),
        new XYZ(min.X, max.Y, max.Z),
        new XYZ(max.X, min.Y, min.Z),
        new XYZ(max.X, min.Y, max.Z),
        new XYZ(max.X, max.Y, min.Z),
        new XYZ(max.X, max.Y, max.Z),
    }.Select(p => bboxTransform.OfPoint(p));

                // An identity rotation would change nothing, so that extra projection is skipped.
                if (effectiveRotateTransform != null && !effectiveRotateTransform.IsIdentity)
                {
                    corners = corners.Select(p => effectiveRotateTransform.OfPoint(p));
                }

                // Revit's internal length unit is the foot, and 304.8 converts it to millimetres.
                // For example, a corner at X = 10 ft gives 3048 mm.
                double minX_mm = corners.Min(p => p.X) * 304.8;
                double maxX_mm = corners.Max(p => p.X) * 304.8;
                double minY_mm = corners.Min(p => p.Y) * 304.8;
                double maxY_mm = corners.Max(p => p.Y) * 304.8;
                double minZ_mm = corners.Min(p => p.Z) * 304.8;
                double maxZ_mm = corners.Max(p => p.Z) * 304.8;

                // The limits are computed before this check. If either dictionary is missing,
                // nothing is written, SectionBoxBbox included.
                if (GlobalData.lft_bound == null || GlobalData.rgt_bound == null)
                {
                    MCP.McpLogger.Log("Global bounds dictionaries are not initialized.");
                    return;
                }
                GlobalData.lft_bound["X"] = minX_mm;
                GlobalData.rgt_bound["X"] = maxX_mm;
                GlobalData.lft_bound["Y"] = minY_mm;
                GlobalData.rgt_bound["Y"] = maxY_mm;
                GlobalData.lft_bound["Z"] = minZ_mm;
                GlobalData.rgt_bound["Z"] = maxZ_mm;
                // SectionBoxBbox is created on first use and then overwritten key by key on later
                // calls.
                if (GlobalData.SectionBoxBbox == null)
                {
                    GlobalData.SectionBoxBbox = new Dictionary<string, double>();
                }
                GlobalData.SectionBoxBbox["MinX"] = minX_mm;
                GlobalData.SectionBoxBbox["MinY"] = minY_mm;
                GlobalData.SectionBoxBbox["MinZ"] = minZ_mm;
                GlobalData.SectionBoxBbox["MaxX"] = maxX_mm;
                GlobalData.SectionBoxBbox["MaxY"] = maxY_mm;
                GlobalData.SectionBoxBbox["MaxZ"] = maxZ_mm;

                MCP.McpLogger.Log($"SectionBox bounds (rotated, mm): X[{minX_mm},{maxX_mm}] Y[{minY_mm},{maxY_mm}] Z[{minZ_mm},{maxZ_mm}]");
            }
            catch (Exception ex)
            {
                MCP.McpLogger.Log($"Failed to calculate section box bounds: {ex.ToString()}");
                // The exception is logged and then rethrown. From ExecuteAsync this moves control
                // to the unfiltered fallback.
                throw;
            }
        }
        /// <summary>
        /// Drives the bending workflow. Document collection and geometry loading follow the same
        /// filtered-then-unfiltered pattern as ExecuteAsync, with no branching-factor dialog. The
        /// clash report is then sent to SendRevitDataAsyncForBend and applied through the handler
        /// in Bending mode. This method also stores the rotation in GlobalData.RotateTransform and
        /// clears the log and document list at the start.
        /// </summary>
        public async Task<Result> ExecuteBendAsync(ExternalCommandData commandData, ElementSet elements)
        {
            try
            {

                // Clearing first means the unchecked Add calls below start from an empty list on
                // every run.
                GlobalData.DocList.Clear();//clearing old data from list
                // Each bending run starts a new log file.
                InputOutput.ClearFile();
                Document doc = commandData.Application?.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    MessageBox.Show("No active document found.", "Error");
                    InputOutput.Log("ExecuteBendAsync: Active document is null.");
                    return Result.Failed;
                }
                InputOutput.Log($"Project Name is: " + doc.Title);
                GlobalData.relevantCategories = new HashSet<string>
                {
                    "Cable Trays", "Cable Tray Fittings", "Ducts", "Duct Fittings", "Duct Accessories",
                    "Air Terminals", "Mechanical Equipment", "Pipes", "Pipe Fittings", "Pipe Accessories",
                    "Sprinklers", "Structural Columns", "Structural Beam Systems", "Structural Framing",
                    "Structural Trusses", "Ceilings", "Walls", "Floors", "Flex Ducts", "Columns"
                };
                double[] boundaries = { -1000000f, -100000f, -100000f, 1000000f, 10000000f, 10000000f };
                GlobalData.lft_bound = new Dictionary<string, double>{{"X", boundaries[0]},{"Y", boundaries[1]},{"Z", boundaries[2]}};
                GlobalData.rgt_bound = new Dictionary<string, double>{{"X", boundaries[3]},{"Y", boundaries[4]},{"Z", boundaries[5]}};

                var loadingForm = new LoadingForm("Simulating Geometry... Please wait.");
                Thread loadingThread = new Thread(() =>
                {
                    System.Windows.Forms.Application.Run(loadingForm);
                });
                loadingThread.SetApartmentState(ApartmentState.STA);
                loadingThread.Start();
                var token = loadingForm.CancellationTokenSource.Token;
                try
                {
                    var Instances = new Dictionary<Document, Transform>();

                    FilteredElementCollector revitLinks = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance));
                    //Setting up doc list for elements
                    GlobalData.DocList.Add(doc);
                    // The host uses the identity transform, and links use their total transform,
                    // as in ExecuteAsync.
                    Instances[doc] = Transform.Identity;
                    foreach (RevitLinkInstance link in revitLinks)
                    {
                        if (token.IsCancellationRequested)
                            throw new InvalidOperationException("User cancelled the operation.");
                        //Accessing loaded Revit Files Path
                        Document linkedDoc = link.GetLinkDocument();

                        if (linkedDoc != null)
                        {
                            // There is no Contains check here, because the list was cleared at the
                            // start of the method.
                            GlobalData.DocList.Add(linkedDoc);
                            Instances[linkedDoc] = link.GetTotalTransform();
                        }
                    }
                    GlobalData.Instances = Instances;
                    //Get Chosen Section box

                    if (!(doc.ActiveView is View3D view3D))
                        throw new InvalidOperationException("Active view is not a 3D view.");
                    // GetSectionBox is called twice, once to store the box and once to build the
                    // filter outline.
                    GlobalData.SectionBoxInstance = view3D.GetSectionBox();
                    //Get Bounding Box Filter
                    BoundingBoxIntersectsFilter filter = new BoundingBoxIntersectsFilter(ProjectRotation.GetTransformedOutline(view3D.GetSectionBox()));
                    // Initial Filter
                    bool AllElementsFailed = false;
                    // A failure reported through the ref flag is thrown so that control moves to
                    // the unfiltered retry.
                    RotateTransform = AllElements(doc, filter, token,ref AllElementsFailed);
                    if (AllElementsFailed)
                    {
                        throw new InvalidOperationException("should try without filter function now:");
                    }
                    
                    if (token.IsCancellationRequested)
                        throw new InvalidOperationException("User cancelled the operation.");
                    
                    // Stored globally so that steps outside this class can read the rotation that
                    // AllElements returned.
                    GlobalData.RotateTransform = RotateTransform;
                    InputOutput.Log("Before Getting All Elements");
                    // Getting elements from each Loaded file
                    GetAllElements(doc, GlobalData.relevantCategories, filter, Instances, token);
                    if (token.IsCancellationRequested)
                        throw new InvalidOperationException("User cancelled the operation.");
                    InputOutput.Log("After Getting All Elements");
                    // Sloped pipes within the filter become the immovable set.
                    GlobalData.ImmovablePipes = new ImmovablePipes(GlobalData.DocList, filter).slopedPipes;


                }
                catch (Exception ex)
                {
                    try
                    {
                        InputOutput.Log("Trying without filter function");
                        InputOutput.Log("Error in geometry/data collection:\n" + ex);
                        // The retry repeats the load without any filter. Cancellation checks
                        // between steps throw into the inner catch, which returns Cancelled.
                        RotateTransform = AllElements_Without_Filter(doc, token);
                        if (token.IsCancellationRequested)
                            throw new InvalidOperationException("User cancelled the operation.");
                        GlobalData.RotateTransform = RotateTransform;
                        GetAllElements_without_filter(doc, GlobalData.relevantCategories, GlobalData.Instances, token);
                        if (token.IsCancellationRequested)
                            throw new InvalidOperationException("User cancelled the operation.");
                        GlobalData.ImmovablePipes = new ImmovablePipes(GlobalData.DocList).slopedPipes;
                    }
                    catch (Exception ex2)
                    {
                        InputOutput.Log("Error in geometry/data collection:\n" + ex2);
                        loadingForm.Close();
                        return Result.Cancelled;
                    }
                }
                finally
                {
                    loadingForm.Close();
                }


                // Shows whatever GlobalData.formattedAngle holds after the collection step.
                System.Windows.Forms.MessageBox.Show($"The object is tilted at an angle of {GlobalData.formattedAngle}.", "Tilted Angle");
                ShowCustomTaskDialog("Revit Files", $"The number of Revit Files are: " + GlobalData.DocList.Count.ToString());

                ClashReportInput bending = new ClashReportInput();
                if (bending.ShowUploadFileDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Reading has its own try so that a bad CSV returns Failed with a specific
                    // message, instead of reaching the top-level handler.
                    List<(long, long)> clash;
                    try
                    {
                        clash = ReadCSV();
                    }
                    catch (Exception ex)
                    {
                        InputOutput.Log("Failed to read clash CSV:\n" + ex);
                        System.Windows.Forms.MessageBox.Show("Error reading clash CSV file.", "Error");
                        return Result.Failed;
                    }
                    // An empty report shows a notice and falls through to Succeeded.
                    if (clash.Count == 0)
                    {
                        ShowCustomTaskDialog("Zero Clash", $"Zero Clash Encountered");
                    }
                    else
                    {
                        try
                        {
                            ShowCustomTaskDialog("Alert", $"The Number of Elements are " + GlobalData.Coordinates.Count.ToString());
                            // Converted the same way as in ExecuteAsync. Here the result is not
                            // stored in GlobalData.globalClashes.
                            var newClash = ConvertClashFile(doc, clash, GlobalData.Coordinates, GlobalData.relevantCategories);
                            // All converted clashes start as UnResolved.
                            GlobalData.clashFile = HubarocHelpers.BuildClashStatusPairs(newClash, Status.UnResolved);
                            ShowCustomTaskDialog("Alert", $"The max number of Tokens that can be Deducted are " + newClash.Count);
                            //consuming credits
                            bool success = await SendRevitDataAsyncForBend(doc, GlobalData.relevantCategories);
                            // Logs the boolean result of the bend prediction request.
                            InputOutput.Log($"takopi:{success}");
                            // A false result stops the command as Cancelled, before the
                            // implementation prompt.
                            if (!success)
                            {
                                TaskDialog.Show("Unexpected Error occured", "Kindly try again shortly");
                                return Result.Cancelled;
                            }

                            ClashImplementationInput clashImplementationInput = new ClashImplementationInput();
                            if (clashImplementationInput.ShowUploadFileDialog("Do you want to implement predictions automatically? (Click \"No\" if you are using BIM 360 or ACC)") == System.Windows.Forms.DialogResult.OK)
                            {
                                moveLinkedHandler.Doc = doc;
                                moveLinkedHandler.CommandData = commandData;
                                // Bending mode with RunBending selects the bend path in the
                                // handler. As before, the task is created before Raise so it can
                                // be awaited.
                                moveLinkedHandler.Mode = MoveLinkedHandler.HandlerMode.Bending;
                                var task = moveLinkedHandler.RunBending(); // awaitable Task<bool>
                                moveLinkedEvent.Raise();            // Revit executes Execute(...)
                                await task;

                                TaskDialog.Show("Success", "Predictions have been implemented successfully.");
                            }

                        }
                        catch (Exception autoEx)
                        {
                            InputOutput.Log("Error during bending implementation:\n" + autoEx);
                            MessageBox.Show("An error occurred during bending clash resolution.", "Error");
                            return Result.Failed;
                        }
                    }

                }

                // Reached after success, an empty report or a declined CSV dialog.
                return Result.Succeeded;

            }
            catch (Exception ex)
            {
                // Catches anything that escapes the inner handlers, reports it and returns Failed.
                ReportPluginError(ex);
                InputOutput.Log("ExecuteBendAsync top-level exception:\n" + ex);
                MessageBox.Show("A critical error occurred while processing bending. Please contact support.", "Fatal Error");
                return Result.Failed;
            }
        }
    }
}
