/*
 * Lets the user pick CSV error logs of deleted or disconnected elements, parses each row into a
 * tuple, and opens a modeless diagnosis window that can act on the model. The window cannot call
 * the Revit API directly, so it receives external events and their handlers from the command. It
 * fills a handler's fields through SetParameters and then raises the paired event, and Revit runs
 * the handler's Execute later in a valid API context. The handlers zoom to and select elements,
 * switch to a floor plan that shows an element, recolour elements, or fit a view's crop box to an
 * element.
 */
#region Namespaces
using Autodesk.Revit.Attributes;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using RevitPlugin_Solvivo_rest.UI.SolvivoSettings;
using System.Threading.Tasks;
using System.Xml.Linq;
using Application = Autodesk.Revit.ApplicationServices.Application;
using View = Autodesk.Revit.DB.View;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;
#endregion

namespace Run {
    /// <summary>
    /// Manual mode leaves transactions to the code, so each handler below opens and commits its own
    /// Transaction around every model or view change.
    /// </summary>
    [Transaction(TransactionMode.Manual)]

    public class DeletedElementsDiagnosis : IExternalCommand, IExternalCommandAvailability

    {

        
        /// <summary>
        /// Each handler instance is paired with exactly one ExternalEvent in the constructor, so
        /// values set on these fields are the ones that event's Execute reads.
        /// </summary>
        ZoomToRegionHandler _zoomHandler = new ZoomToRegionHandler();
        Open2DViewHandler _open2DView = new Open2DViewHandler();
        private readonly ConnectElementsHandler _connectelementshandler = new ConnectElementsHandler();
        /// <summary>
        /// Pure red, as red, green and blue byte components.
        /// </summary>
        public Color col = new Color(255, 0, 0);

        public Dictionary<string, bool> IsResolved = new Dictionary<string, bool>();
        public List<string[]> FinalReport = new List<string[]> ();

        ExternalEvent _zoomEvent;
        ExternalEvent _2dviewEvent;
        private readonly ExternalEvent _connectexternalEvent;
        /// <summary>
        /// Set by ReadCSV to each file it processes, so after a multi-file read it holds the last
        /// path reached, and that path is what the diagnosis window receives.
        /// </summary>
        public string filePath = "";


        /// <summary>
        /// Binds each handler to its own ExternalEvent. Raise only queues the handler, which runs
        /// once Revit is ready to accept API calls.
        /// </summary>
        public DeletedElementsDiagnosis()
        {
            _zoomEvent = ExternalEvent.Create(_zoomHandler);
            _2dviewEvent = ExternalEvent.Create(_open2DView);
            _connectexternalEvent = ExternalEvent.Create(_connectelementshandler);
        }
        /// <summary>
        /// Disables the command when no project is open or when the active document is a family,
        /// because the diagnosis works on project elements only.
        /// </summary>
        public bool IsCommandAvailable(UIApplication uiApp, CategorySet selectedCategories){


            UIDocument uiDoc = uiApp.ActiveUIDocument;
            if (uiDoc == null || uiDoc.Document == null)
            {
                return false;
            }
            Document doc = uiDoc.Document;
            if(doc.IsFamilyDocument)
            {
                return false;
            }
            // A document that has been closed or disposed reports false here, which also greys out
            // the command.
            return doc.IsValidObject;
        }

        /// <summary>
        /// Returns one tuple per valid data row across all chosen files. Problems are reported in
        /// message boxes rather than thrown. Cancelling the dialog, or any unexpected failure,
        /// gives an empty list, never null.
        /// </summary>
        public List<(string uid, List<string> connectedElements,string Category,int ConversionWith, bool Success)> ReadCSV()
        {
            try
            {
                // Use the Windows Forms OpenFileDialog
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
                openFileDialog.Title = "Open CSV Files";
                // Several logs can be chosen at once, and their rows are concatenated in the order
                // the dialog returns the file names.
                openFileDialog.Multiselect = true;

                var errors = new List<(string uid, List<string> connectedElements, string Category, int ConversionWith, bool Success)>();
                // Check if user selected a file
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    if (openFileDialog.FileNames == null || openFileDialog.FileNames.Length == 0)
                    {
                        MessageBox.Show("No files were selected.", "File Selection Error");
                        // Guards against an OK result with no names. The result is empty, just as
                        // on cancel.
                        return new List<(string uid, List<string> connectedElements, string Category, int ConversionWith, bool Success)>();
                    }

                    // Process each selected file
                    foreach (string file in openFileDialog.FileNames)
                    {
                        if (string.IsNullOrEmpty(file))
                        {
                            MessageBox.Show("Invalid file path detected.", "File Path Error");
                            // A bad path skips only that file, and the loop carries on with the
                            // rest.
                            continue;
                        }

                        filePath = file;

                        if (!File.Exists(filePath))
                        {
                            MessageBox.Show("File does not exist: " + filePath, "File Not Found");
                            continue;
                        }

                        try
                        {
                            using (StreamReader sr = new StreamReader(filePath))
                            {
                                // Check if file is empty
                                if (sr.EndOfStream)
                                {
                                    MessageBox.Show("File is empty: " + filePath, "Empty File");
                                    // Inside the using block, continue still disposes the reader
                                    // before moving to the next file.
                                    continue;
                                }

                                // Read header line
                                string header = sr.ReadLine();
                                // The header is consumed and only checked for being non-empty. Its
                                // column names are not compared, so columns are read by position.
                                if (string.IsNullOrEmpty(header))
                                {
                                    MessageBox.Show("CSV file has no header: " + filePath, "Invalid CSV Format");
                                    continue;
                                }

                                // Read data rows
                                string line;
                                int lineNumber = 1; // Already read header

                                while ((line = sr.ReadLine()) != null)
                                {
                                    lineNumber++;

                                    // Blank lines are skipped without counting as a format error.
                                    if (string.IsNullOrEmpty(line))
                                        continue;

                                    // Splits on every comma. For example, "a,b;c,Pipe,2,True"
                                    // yields five columns: uid "a", connected "b;c", category
                                    // "Pipe", conversion 2 and success text "True". Extra trailing
                                    // columns are ignored.
                                    string[] columns = line.Split(',');
                                    if (columns.Length >= 5) // Ensure all required columns exist
                                    {
                                        try
                                        {
                                            string element = columns[0];
                                            
                                            string connectedElementsString = columns[1];
                                            string category = columns[2];
                                            // A non-integer conversion value drops only this row,
                                            // after telling the user its line and file.
                                            if(!int.TryParse(columns[3], out int ConversionToDetailedView))
                                            {
                                                MessageBox.Show($"Invalid conversion value at line {lineNumber} in file {filePath}", "Format Error");
                                                continue;
                                            }

                                            // Only the exact text "False" marks a failure.
                                            // "false", "0" or an empty field all count as success.
                                            bool success = columns[4] != "False"; // True if not exactly "False"
                                            // "b;c" becomes ["b","c"]. An empty field becomes a
                                            // one-item list holding an empty string.
                                            List<string> connectedElements = new List<string>(connectedElementsString.Split(';'));
                                            errors.Add((element, connectedElements, category, ConversionToDetailedView, success));
                                        }
                                        catch (FormatException)
                                        {
                                            MessageBox.Show($"Some fields in line {lineNumber} of file {filePath} are not correctly formatted.", "Format Error");
                                        }
                                    }
                                    else
                                    {
                                        // A row with fewer than five columns stops reading the
                                        // rest of this file. Rows already parsed from it stay in
                                        // the result.
                                        MessageBox.Show("Invalid data format in file " + filePath + ". Skipping this file.", "Data Format Error");
                                        break;
                                    }
                                }
                            }
                        }
                        catch (IOException ex)
                        {
                            // Each file's read errors are caught separately, so one unreadable
                            // file does not stop the others.
                            MessageBox.Show("IO Error reading file " + filePath + ": " + ex.Message, "File IO Error");
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            MessageBox.Show("Access denied to file " + filePath + ": " + ex.Message, "Access Error");
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error reading file " + filePath + ": " + ex.Message, "File Error");
                        }
                    }
                }
                else
                {
                    return new List<(string uid, List<string> connectedElements, string Category, int ConversionWith, bool Success)>();
                }

                return errors;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unexpected error in ReadCSV: " + ex.Message, "Critical Error");
                return new List<(string uid, List<string> connectedElements, string Category, int ConversionWith, bool Success)>();
            }
        }
        /// <summary>
        /// Produces the smallest axis-aligned box holding both inputs. A null input is treated as
        /// empty and the other box is returned unchanged. Example: boxes (0,0,0)-(1,1,1) and
        /// (2,-1,0)-(3,0,5) give (0,-1,0)-(3,1,5).
        /// </summary>
        public static BoundingBoxXYZ Union(BoundingBoxXYZ bbox1, BoundingBoxXYZ bbox2)
        {
            if (bbox1 == null) return bbox2;
            if (bbox2 == null) return bbox1;

            // Calculate Min and Max for the union box
            double minX = Math.Min(bbox1.Min.X, bbox2.Min.X);
            double minY = Math.Min(bbox1.Min.Y, bbox2.Min.Y);
            double minZ = Math.Min(bbox1.Min.Z, bbox2.Min.Z);

            double maxX = Math.Max(bbox1.Max.X, bbox2.Max.X);
            double maxY = Math.Max(bbox1.Max.Y, bbox2.Max.Y);
            double maxZ = Math.Max(bbox1.Max.Z, bbox2.Max.Z);

            // Create and return the unified bounding box
            BoundingBoxXYZ unionBBox = new BoundingBoxXYZ
            {
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, maxZ)
            };

            return unionBBox;
        }

        /// <summary>
        /// Resolves each string through doc.GetElement, as a unique id, and folds the model-space
        /// boxes together with Union. Ids that match no element, or elements without geometry, are
        /// skipped. The result is null when nothing resolves.
        /// </summary>
        public static BoundingBoxXYZ GetBoundingBox(Document doc, List<string> connectedElements)
        {
            BoundingBoxXYZ combinedBoundingBox = null;

            foreach (string id in connectedElements)
            {
                Element element = doc.GetElement(id);
                // Skip if element is null
                if (element == null)
                {
                    continue;
                }

                BoundingBoxXYZ elementBBox = element.get_BoundingBox(null);
                if (elementBBox == null)
                {
                    continue;
                }

                View currentView = doc.ActiveView;
                BoundingBoxXYZ elementBoundingBox = element.get_BoundingBox(null);

                // Combine with the overall bounding box
                combinedBoundingBox = Union(combinedBoundingBox, elementBoundingBox);
            }

            return combinedBoundingBox;
        }
       /// <summary>
       /// The zoom happens later, when Revit processes the raised event. Calling this twice before
       /// that point leaves only the second element list to be shown.
       /// </summary>
       public void ZoomToRegion(UIApplication uiapp, List<ElementId> elements)
        {
            // Set parameters for the handler
            _zoomHandler.SetParameters(uiapp, elements);
            
            // Raise the ExternalEvent instead of calling Execute directly
            _zoomEvent.Raise();
        }

        /// <summary>
        /// Runs the command: clears the log, prompts for and parses the CSV, logs the rows, and
        /// opens the diagnosis window. It contains no await, so the whole body runs synchronously
        /// before the returned task completes.
        /// </summary>
        public async Task<Result> ExecuteAsync(ExternalCommandData commandData, string message, ElementSet elements)
        {
        // Empties the shared log file first, so it only holds messages from this run.
        InputOutput.ClearFile();
        UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc.Document;
            
            try
            {
                Command.ShowCustomTaskDialog("Input", "Enter the Error Log File: ");
                // Read CSV data
                var errors = ReadCSV();
                // Nothing to diagnose ends the command as Cancelled, and no window opens.
                if (errors == null || errors.Count == 0)
                {
                    TaskDialog.Show("Warning", "No errors found in the log file or the file is empty.");
                    return Result.Cancelled;
                }
                
                var Listelements = new List<(string uid, string Category)>();
                
                foreach (var variab in errors)
                {
                        var (uid, connectedElements, Category, ConversionWith, Success) = variab;
                        string ConversionString = ConversionWith.ToString();
                        string Categorystring = Category;
                        // The first slot receives the conversion number rather than the row's uid,
                        // so the log line labelled Element shows that number, followed by the
                        // category.
                        Listelements.Add((ConversionString, Categorystring));

                    }
                
                    foreach (var variables in Listelements)
                {
                    InputOutput.Log("Element: " + variables.uid + " Category: " + variables.Category);    
                }
                // The window receives the parsed rows, every event/handler pair and the last file
                // path, so its buttons can drive the handlers after this method has returned.
                ElementDiagnosisWindow dialog = new ElementDiagnosisWindow(uiDoc, errors, _zoomEvent, _2dviewEvent, _connectexternalEvent, _connectelementshandler, _open2DView, filePath);
                // Show is modeless: the command finishes while the window stays open, which is why
                // model changes go through external events.
                dialog.Show();
                }
                catch(Exception error)
                {
                    // Failures are both shown and logged. The method still falls through and
                    // reports Succeeded.
                    TaskDialog.Show("Error", "Error in Execute Async :" + error.Message);
                    InputOutput.Log("Error in Execute Async :" + error.Message);
                }
            
                return Result.Succeeded;
            }
       

        /// <summary>
        /// The first connected id is the element the handler looks up. An empty list makes the
        /// indexer throw ArgumentOutOfRangeException before any event is raised.
        /// </summary>
        public void Open2DView(Document doc, List<string> ConnectedElements)
        {
            _open2DView.SetParameters(doc, ConnectedElements[0], ConnectedElements);
            _2dviewEvent.Raise();

        }
        /// <summary>
        /// Stores both elements for the connect handler, whose Execute then runs in API context
        /// once the event fires.
        /// </summary>
        public void ConnectElements(Document doc, Element e1, Element e2)
        {
            _connectelementshandler.SetParameters(doc, e1, e2);
            _connectexternalEvent.Raise();
        }
        /// <summary>
        /// Revit's entry point. It always reports Succeeded, whatever ExecuteAsync ran into, since
        /// errors are shown to the user there.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            ExecuteAsync(commandData, message, elements);
            return Result.Succeeded;
        }
    }
    
    /// <summary>
    /// Selects a stored set of element ids and asks Revit to zoom to them. It also offers a helper
    /// that colours elements through per-view graphic overrides.
    /// </summary>
    public class ZoomToRegionHandler : IExternalEventHandler
    {
        private UIApplication _uiApp;
        private List<ElementId> _elements;

        public void Execute(UIApplication uiApp)
        {
            // Does nothing unless SetParameters ran first.
            if (_uiApp == null || _elements == null) return;
            
            // Uses the UIApplication stored by SetParameters rather than the one Revit passes into
            // Execute.
            UIDocument uiDoc = _uiApp.ActiveUIDocument;
            
            using (Transaction trans = new Transaction(uiDoc.Document, "Zoom to BoundingBox"))
            {
                trans.Start();
                // Selecting first and then calling ShowElements leaves the elements both
                // highlighted and framed in the active view.
                uiDoc.Selection.SetElementIds(_elements);
                uiDoc.ShowElements(_elements);
                trans.Commit();
            }
        }

        public void SetParameters(UIApplication uiApp, List<ElementId> elements)
        {
            _uiApp = uiApp;
            _elements = elements;
        }
        
         /// <summary>
         /// Applies one override to every id in a single transaction, so either all elements in the
         /// list are recoloured or, on an exception, the failure is reported in a dialog. Only
         /// projection lines and the surface foreground pattern take the colour, and transparency
         /// is forced to 0 so the colour is fully opaque.
         /// </summary>
         public void ChangeElementColors(Document doc, View view, List<ElementId> elementIds, Color color)
        {
            try
            {
                // Create an OverrideGraphicSettings object
                OverrideGraphicSettings overrideSettings = new OverrideGraphicSettings();

                // Set the color for the element's surface and lines
                Color newcolor = new Color(color.Red, color.Green, color.Blue);
                overrideSettings.SetProjectionLineColor(newcolor);
                overrideSettings.SetSurfaceForegroundPatternColor(newcolor);

                overrideSettings.SetSurfaceTransparency(0);
              
                // Apply the changes within a transaction
                using (Transaction trans = new Transaction(doc, "Change Element Colors"))
                {
                    trans.Start();

                    foreach (var elementId in elementIds)
                    {
                        view.SetElementOverrides(elementId, overrideSettings);
                        
                    }

                    trans.Commit();
                }
           }
            catch (Exception ex)
            {
                TaskDialog.Show("Error", "Failed to change element colors: " + ex.Message);
            }
        }


        public string GetName()
        {
            return "Zoom to Region Handler";
        }
    }

    /// <summary>
    /// Turns a list of unique-id strings into element ids, selects them and zooms to them. Each
    /// step is logged instead of shown in dialogs.
    /// </summary>
    public class ErrorLogFocusElementsHandler : IExternalEventHandler
    {
        private UIApplication _uiApp;
        private List<string> _elementUniqueIds = new List<string>();

        public void SetParameters(UIApplication uiApp, IEnumerable<string> elementUniqueIds)
        {
            _uiApp = uiApp;
            // Null input becomes an empty list, and blank or whitespace ids are dropped before
            // Execute ever sees them.
            _elementUniqueIds = elementUniqueIds?.Where(id => !string.IsNullOrWhiteSpace(id)).ToList() ?? new List<string>();
        }

        public void Execute(UIApplication app)
        {
            try
            {
                // Prefers the application Revit passes in and falls back to the stored one.
                UIDocument uiDoc = app?.ActiveUIDocument ?? _uiApp?.ActiveUIDocument;
                if (uiDoc == null)
                {
                    InputOutput.Log("ErrorLogFocusElementsHandler: no active UIDocument.");
                    return;
                }

                Document doc = uiDoc.Document;
                var elementIds = new List<ElementId>();
                foreach (string uniqueId in _elementUniqueIds)
                {
                    // Ids no longer present in the model, such as deleted elements, are skipped
                    // silently. Only the count of those found is logged.
                    Element element = doc.GetElement(uniqueId);
                    if (element != null)
                    {
                        elementIds.Add(element.Id);
                    }
                }

                // With nothing resolved, the selection and view are left untouched.
                if (elementIds.Count == 0)
                {
                    InputOutput.Log("ErrorLogFocusElementsHandler: no connected elements resolved in the model.");
                    return;
                }

                using (Transaction trans = new Transaction(doc, "Focus Error Log Elements"))
                {
                    trans.Start();
                    uiDoc.Selection.SetElementIds(elementIds);
                    uiDoc.ShowElements(elementIds);
                    trans.Commit();
                }

                InputOutput.Log($"ErrorLogFocusElementsHandler: focused {elementIds.Count} element(s).");
            }
            catch (Exception ex)
            {
                InputOutput.Log("ErrorLogFocusElementsHandler: " + ex.Message);
                InputOutput.Log(ex.StackTrace);
            }
        }

        public string GetName()
        {
            return "Error Log Focus Elements Handler";
        }
    }

    /// <summary>
    /// Finds a floor plan in which the first connected element has geometry, turns that plan's crop
    /// box off and makes it the active view. It also has helpers to pick a view by bounding-box
    /// overlap and to crop a view to an element.
    /// </summary>
    public class Open2DViewHandler : IExternalEventHandler
    {
        private Document _doc;
        private string _elementId;

        /// <summary>
        /// Its first entry is what Execute looks up.
        /// </summary>
        List<string> _connectedElement;

        public void SetParameters(Document doc, string elementId, List<string> ConnectedElements)
        {
            _doc = doc;
            _elementId = elementId;
            _connectedElement = ConnectedElements;

        }
       
        
        


        public void Execute(UIApplication app)
        {
             try
            {
                
                // Requires SetParameters to have supplied a document and at least one connected
                // id.
                if (_doc == null  || _connectedElement == null || _connectedElement.Count == 0)
                {
                    InputOutput.Log("Open2DViewHandler: missing document or connected elements.");
                    return;
                }

                UIDocument uiDoc = app?.ActiveUIDocument ;
                if (uiDoc == null)
                {
                    InputOutput.Log("Open2DViewHandler: no active UIDocument.");
                    return;
                }

                Element element = _doc.GetElement(_connectedElement[0]);
                if (element == null)
                {
                    InputOutput.Log("Open2DViewHandler: element not found for uid '" + _connectedElement[0] + "'.");
                    TaskDialog.Show("Error", "Could not find the selected element.");
                    return;
                }

                ElementId levelId = element.LevelId;
                // The first search only accepts plans on the element's own level. If none is
                // found, the second search accepts any floor plan where the element has a bounding
                // box.
                View matchingView = FindFloorPlanView(_doc, element, levelId, true)
                    ?? FindFloorPlanView(_doc, element, levelId, false);

                if (matchingView == null)
                {
                    InputOutput.Log("Open2DViewHandler: no suitable floor plan view found.");
                    TaskDialog.Show("Error", "No suitable 2D view found.");

                    return;
                
                }

                using (Transaction trans = new Transaction(_doc, "Open Error Log 2D View"))
                {
                    trans.Start();
                    // Turning the crop off shows the whole plan, so the element is not hidden
                    // outside an earlier crop region. The view keeps this setting after the
                    // handler runs.
                    matchingView.CropBoxActive = false;
                    matchingView.CropBoxVisible = false;
                    trans.Commit();
                }

                // Switching views happens after the transaction has committed.
                uiDoc.ActiveView = matchingView;
                InputOutput.Log("Open2DViewHandler: switched to view '" + matchingView.Name + "'.");
            }
            catch (Exception ex)
            {
                InputOutput.Log("Open2DViewHandler: " + ex.Message);
                InputOutput.Log(ex.StackTrace);
                TaskDialog.Show("Error", "Failed to open 2D view: " + ex.Message);
            }
        }

        /// <summary>
        /// Get a floor plan in which the element has a bounding box; optionally only views on the element's level.
        /// </summary>
        private static View FindFloorPlanView(Document doc, Element element, ElementId levelId, bool requireMatchingLevel)
        {
            if (doc == null || element == null)
            {
                return null;
            }

            // Returns the first qualifying view in collector order, so with several suitable plans
            // the choice is not ranked in any way.
            foreach (View view in new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .WhereElementIsNotElementType())
            {
                if (view.IsTemplate || view.ViewType != ViewType.FloorPlan)
                {
                    continue;
                }

                // A null box means the element has no visible geometry in that view, so the view
                // is rejected before any level check.
                if (element.get_BoundingBox(view) == null)
                {
                    continue;
                }

                // The level filter applies only when both sides are known. An element without a
                // level, or a plan without an associated level, passes even in the strict search.
                if (requireMatchingLevel
                    && levelId != ElementId.InvalidElementId
                    && view.GenLevel != null
                    && view.GenLevel.Id != levelId)
                {
                    continue;
                }

                if (view.GenLevel != null)
                {
                    InputOutput.Log($"Open2DViewHandler: matched view '{view.Name}' on level {view.GenLevel.Id}.");
                }

                return view;
            }

            return null;
        }
        /// <summary>
        /// Checks plans, sections and elevations in collector order and returns the first
        /// non-template view whose crop box overlaps the given box. It shows a dialog and returns
        /// null when the box is null or no view matches.
        /// </summary>
        public View FindViewForBoundingBox(Document doc, BoundingBoxXYZ boundingBox)
        {
            if (boundingBox == null)
            {
                TaskDialog.Show("Error", "Bounding box is null.");
                return null;
            }

            // Collect all views in the document
            var views = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .WhereElementIsNotElementType();

            // Iterate through the views and check if the bounding box intersects with the view's crop box
            foreach (View view in views)
            {
                if (view.IsTemplate)
                    continue; // Skip template views

                // Only consider certain view types
                if (view.ViewType != ViewType.FloorPlan && view.ViewType != ViewType.Section && view.ViewType != ViewType.Elevation)
                    continue;

                // Views without a crop box are skipped.
                BoundingBoxXYZ viewBoundingBox = view.CropBox;
                if (viewBoundingBox == null)
                    continue;

                // Check if the provided bounding box intersects with the view's bounding box
                if (BoundingBoxesIntersect(boundingBox, viewBoundingBox))
                {
                    // Return the first matching view
                    return view;
                }
            }

            TaskDialog.Show("Error", "No suitable view found for the given bounding box.");
            return null;
        }

        // Helper method to check if two bounding boxes intersect
        private bool BoundingBoxesIntersect(BoundingBoxXYZ bbox1, BoundingBoxXYZ bbox2)
        {
            // The boxes overlap unless they are separated on some axis. Faces that only touch
            // still count, because the tests are strict. For example, X ranges 0-2 and 2-5
            // intersect, while 0-2 and 2.1-5 do not.
            return !(bbox1.Max.X < bbox2.Min.X || bbox1.Min.X > bbox2.Max.X ||
                     bbox1.Max.Y < bbox2.Min.Y || bbox1.Min.Y > bbox2.Max.Y ||
                     bbox1.Max.Z < bbox2.Min.Z || bbox1.Min.Z > bbox2.Max.Z);
        }

        public string GetName()
        {
            return "Open 2D View Handler";
        }
        /// <summary>
        /// Enables and shows the crop box in its own transaction only when it is off. It then
        /// replaces the crop box with the element's box in that view in a second transaction, so
        /// the first change stays even if the second step fails.
        /// </summary>
        public void SetCropBoxToElement(Document doc, View view, Element element)
        {
            try
            {
                // Ensure crop box is active
                if (!view.CropBoxActive)
                {
                    using (Transaction trans = new Transaction(doc, "Enable Crop Box"))
                    {
                        trans.Start();
                        view.CropBoxActive = true; // Enable the crop box
                        view.CropBoxVisible = true; // Ensure it's visible in the view
                        trans.Commit();
                    }
                }

                // Get the bounding box of the selected element
                BoundingBoxXYZ elementBBox = element.get_BoundingBox(view);

                // An element with no geometry in this view leaves the crop box enabled but
                // unchanged.
                if (elementBBox == null)
                {
                    TaskDialog.Show("Error", "The element does not have a bounding box in this view.");
                    return;
                }

                // Copy the element's bounding box
                BoundingBoxXYZ expandedBBox = new BoundingBoxXYZ
                {
                    Min = elementBBox.Min,
                    Max = elementBBox.Max
                };

                // Set the crop box to the element's bounding box
                using (Transaction trans = new Transaction(doc, "Set Crop Box"))
                {
                    trans.Start();
                    view.CropBox = expandedBBox; // Apply new crop box
                    trans.Commit();
                }

                // Every successful crop ends with a confirmation dialog, so the method is meant
                // for interactive use.
                TaskDialog.Show("Success", "Crop box successfully set to the element.");
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Error", "Failed to set crop box: " + ex.Message);
            }
        }
    }
}
