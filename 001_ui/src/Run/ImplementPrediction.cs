/*
 * Handles the errors and warnings Revit raises while moving or bending model elements. An error
 * either rolls back the transaction and queues the current movement for a retry, or, after a
 * forceful bend or after three rollbacks of the same movement, is resolved by deleting or
 * detaching the failing elements. Resolved elements and their connected elements are recorded in
 * static dictionaries keyed by UniqueId, and every processed message becomes a report entry.
 * GenerateCSV and GenerateConsolidatedReport later turn that state into files, and
 * ResetTrackingState clears it between runs. @global.doc and @global.currMovement must be set
 * before a transaction whose failures reach the preprocessor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System.Windows.Forms;

namespace Run
{
    /// <summary>
    /// Static state shared by the preprocessor and its callers. Nothing here is per instance, so
    /// values persist across transactions until they are cleared explicitly.
    /// </summary>
    public class @global
    {
        public static Document doc;
        /// <summary>
        /// Static initializers run once when the type is first used, so postfix keeps that one
        /// timestamp (format yyyyMMdd_HHmmss) for every later read.
        /// </summary>
        private static DateTime now = DateTime.Now;
        private static String dateTimeString = now.ToString("yyyyMMdd_HHmmss");
        public static String postfix = dateTimeString;

        /// <summary>
        /// Item1 is the key under which rollbacks are counted in retryCount. The whole tuple,
        /// including the six doubles, is copied into movementQueue when a move is rolled back.
        /// </summary>
        public static (string, double, double, double, double, double, double) currMovement;

        /// <summary>
        /// GetConnectedElements reports a connected element only if its category display name is in
        /// this set. The default string comparer is ordinal, so names must match exactly, including
        /// case.
        /// </summary>
        public static HashSet<string> relevantCategories = new HashSet<string>
            {
                "Cable Trays",
                "Cable Tray Fittings",
                "Ducts",
                "Duct Fittings",
                "Duct Accessories",
                "Air Terminals",
                "Mechanical Equipment",
                "Pipes",
                "Pipe Fittings",
                "Pipe Accessories",
                "Sprinklers",
                "Structural Columns",
                "Structural Beam Systems",
                "Structural Framing",
                "Ceilings",
                "Walls",
                "Floors"
            };

        /// <summary>
        /// Movements whose transaction was rolled back by PreprocessFailures. The same movement can
        /// be enqueued once for each rollback, up to three times.
        /// </summary>
        public static Queue<(string, double, double, double, double, double, double)> movementQueue = new Queue<(string, double, double, double, double, double, double)>();
        /// <summary>
        /// Rollbacks per movement key. A key reaching 3 switches its next error from rollback to
        /// resolution, and the count is not reset afterwards.
        /// </summary>
        public static Dictionary<string, int> retryCount = new Dictionary<string, int>();
    }

    public class FailureTrackingPreprocessor : IFailuresPreprocessor
    {
        /// <summary>
        /// Guards only singleton creation and ResetTrackingState; the static collections are read
        /// and written elsewhere without it.
        /// </summary>
        private static readonly object _lock = new object();
        private readonly Document _document;
        /// <summary>
        /// DeletedElementsDetails, Category, Conversion, ConversionInt and ElementToFileMap are
        /// filled together per UniqueId in AddElements, and GenerateCSV reads all of them for each
        /// key.
        /// </summary>
        public static Dictionary<string, string> DeletedElementsDetails = new Dictionary<string, string>();
        /// <summary>
        /// Filled by callers. GenerateCSV needs an entry here for every key it finds in
        /// keysToRemove, and copies that value over DeletedElementsDetails.
        /// </summary>
        public static Dictionary<string, string> autoConnected = new Dictionary<string, string>();
        public static Dictionary<string, string> Category = new Dictionary<string, string>();
        public static Dictionary<string, long> Conversion = new Dictionary<string, long>();
        /// <summary>
        /// Semicolon-separated numeric ids of connected elements, in the same order as the
        /// UniqueIds held in DeletedElementsDetails.
        /// </summary>
        public static Dictionary<string, string> ConversionInt = new Dictionary<string, string>();
        /// <summary>
        /// One entry per failure message processed since the last reset, across all transactions.
        /// GenerateConsolidatedReport renders them and does not clear them.
        /// </summary>
        private static readonly List<ReportEntry> ReportEntries = new List<ReportEntry>();
        private static FailureTrackingPreprocessor _instance;
        /// <summary>
        /// "BEND" selects the bend path in PreprocessFailures. Any other value, including empty,
        /// uses the retry-count path.
        /// </summary>
        public static string MoveOrBend = "";
        public static HashSet<String> RollBackElements = new HashSet<string>();
        public static bool ForeFulBendingAction = false;

        public static Dictionary<string, string> ElementToFileMap = new Dictionary<string, string>();

        public FailureTrackingPreprocessor(Document document)
        {
            _document = document;
        }

        /// <summary>
        /// The document passed on the first call is kept; later calls return the same instance and
        /// ignore their argument.
        /// </summary>
        public static FailureTrackingPreprocessor GetInstance(Document document)
        {
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = new FailureTrackingPreprocessor(document);
                }
                return _instance;
            }
        }

        public static void ResetTrackingState()
        {
            lock (_lock)
            {
                ReportEntries.Clear();
                DeletedElementsDetails.Clear();
                autoConnected.Clear();
                Category.Clear();
                Conversion.Clear();
                ConversionInt.Clear();
                ElementToFileMap.Clear();
                RollBackElements.Clear();
                MoveOrBend = string.Empty;
                ForeFulBendingAction = false;
                DeletedElementsTracker.Clear();
                @global.retryCount.Clear();
                @global.currMovement = default;
            }
        }

        /// <summary>
        /// Revit calls this with the failures of a committing transaction. Returning
        /// ProceedWithRollBack from inside the loop ends processing at once, so later messages in
        /// the same batch get no report entry. ProceedWithCommit is returned only if at least one
        /// error was resolved here; otherwise Continue leaves the remaining failures to Revit's
        /// default handling.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            bool failureResolved = false;



            foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
            {
                InputOutput.Log($"Processing Failure: {failure.GetDescriptionText()}");

                InputOutput.Log($"Severity: {failure.GetSeverity()}");
                InputOutput.Log($"Number of Resolutions: {failure.GetNumberOfResolutions()}");

                // Prepare a report entry for the current failure
                ReportEntry reportEntry = new ReportEntry
                {
                    ErrorMessage = System.Net.WebUtility.HtmlEncode(failure.GetDescriptionText()),
                    Severity = failure.GetSeverity().ToString(),
                    FailingElementIds = failure.GetFailingElementIds()
                };

                // Errors take one of three branches. A bend is resolved if forceful and otherwise
                // rolled back. A non-bend movement is resolved once its retry count has reached 3.
                // Anything else is rolled back and queued.
                if (failure.GetSeverity() == FailureSeverity.Error)
                {
                    // Decide whether the failing elements should be resolved now

                    bool isExpectedMoveRetry = false;

                    // Ordinal string comparison, so only the exact upper-case value "BEND"
                    // matches.
                    if (MoveOrBend == "BEND")
                    {
                        // A forceful bend resolves the failure below
                        if (ForeFulBendingAction)
                        {
                            isExpectedMoveRetry = true;
                        }
                        else
                        {
                            // Otherwise the bend is rolled back
                            return FailureProcessingResult.ProceedWithRollBack;
                        }
                    }
                    else if (@global.retryCount.ContainsKey(@global.currMovement.Item1)
                             && @global.retryCount[@global.currMovement.Item1] >= 3)
                    {
                        // If we have retried 3 times for this ID, resolve the failure
                        isExpectedMoveRetry = true;
                    }
                    else
                    {
                        // Retry limit not reached yet, so roll back silently.

                        // Track it:
                        if (!@global.retryCount.ContainsKey(@global.currMovement.Item1))
                            @global.retryCount[@global.currMovement.Item1] = 1;
                        else
                            @global.retryCount[@global.currMovement.Item1] += 1;

                        // Enqueue movement so we can retry next time
                        @global.movementQueue.Enqueue(@global.currMovement);

                        // Return RollBack so no user error box pops up:
                        InputOutput.Log($"First-time failure for {@global.currMovement.Item1}. Rolling back transaction silently.");
                        return FailureProcessingResult.ProceedWithRollBack;
                    }

                    // The failure is resolved by deleting or detaching the failing elements.

                    if (isExpectedMoveRetry)
                    {
                        // Mark elements as failing for logging
                        foreach (ElementId id in failure.GetFailingElementIds())
                        {
                            DeletedElementsTracker.LogDeletedElement(id);
                        }

                        // Record the elements and their connections for the CSV log
                        AddElements(failure.GetFailingElementIds());
                    }

                    // Attempt to delete or detach the elements if resolution is available
                    if (isExpectedMoveRetry && failure.HasResolutionOfType(FailureResolutionType.DeleteElements))
                    {
                        failure.SetCurrentResolutionType(FailureResolutionType.DeleteElements);
                        InputOutput.Log("Resolution set to DeleteElements.");
                        reportEntry.Resolution = "DeleteElements";
                        reportEntry.IsHighPriority = true;
                    }
                    else if (isExpectedMoveRetry && failure.HasResolutionOfType(FailureResolutionType.DetachElements))
                    {


                        failure.SetCurrentResolutionType(FailureResolutionType.DetachElements);
                        InputOutput.Log("Resolution set to DetachElements.");
                        reportEntry.Resolution = "DetachElements";
                        reportEntry.IsHighPriority = true;
                    }

                    // If we have a resolution set, then actually resolve it
                    if (failure.GetCurrentResolutionType() == FailureResolutionType.DeleteElements
                        || failure.GetCurrentResolutionType() == FailureResolutionType.DetachElements)
                    {
                        failuresAccessor.ResolveFailure(failure);
                        failureResolved = true;
                    }
                    else
                    {
                        InputOutput.Log("Error could not be resolved programmatically.");
                    }
                }



                else if (failure.GetSeverity() == FailureSeverity.Warning)
                {
                    InputOutput.Log("Handling warning message.");
                    reportEntry.IsHighPriority = false;

                    // Track warning-related elements
                    foreach (ElementId id in failure.GetFailingElementIds())
                    {
                        DeletedElementsTracker.LogDeletedElement(id);
                    }

                    if (failure.GetNumberOfResolutions() == 0)
                    {
                        failuresAccessor.DeleteWarning(failure);
                        InputOutput.Log("Warning deleted.");
                        reportEntry.Resolution = "Deleted Warning";
                    }

                    InputOutput.Log("End of warning handling.");
                }

                // Add the report entry to the consolidated log
                ReportEntries.Add(reportEntry);
            }

            return failureResolved
                ? FailureProcessingResult.ProceedWithCommit
                : FailureProcessingResult.Continue;
        }



        public void AddElements(ICollection<ElementId> FailingElementIds)
        {
            try
            {
                InputOutput.Log($"Adding elements to ElementToFileMap. Count: {FailingElementIds.Count}");

                foreach (ElementId elementId in FailingElementIds)
                {
                    // GetElement returns null for ids that no longer resolve in the document, so
                    // those elements are skipped and get no CSV row.
                    var element = @global.doc.GetElement(elementId);
                    if (element == null)
                    {
                        InputOutput.Log($"Element {elementId} is null");
                        continue;
                    }

                    // Item1 holds connected UniqueIds and Item2 the matching numeric ids, both
                    // separated by semicolons. Elements without MEP connectors yield two empty
                    // strings.
                    var connectedInfo = GetConnectedElements(@global.doc, element);
                    string autoCheckConnectedElements = connectedInfo.Item1;
                    string autoCheckIds = connectedInfo.Item2;

                    // Store the data in dictionaries
                    DeletedElementsDetails[element.UniqueId] = autoCheckConnectedElements;
                    Category[element.UniqueId] = element.Category.Name;
                    Conversion[element.UniqueId] = ElementIdHelper.GetIdValue(element.Id);
                    ConversionInt[element.UniqueId] = autoCheckIds;

                    // Track which file this element belongs to
                    ElementToFileMap[element.UniqueId] = @global.doc.Title;
                    InputOutput.Log($"Added element {element.UniqueId} to ElementToFileMap for file {@global.doc.Title}");
                }

                InputOutput.Log($"Total elements in ElementToFileMap: {ElementToFileMap.Count}");
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error in AddElements: {ex.ToString()}");
                throw new Exception($"Error in AddElements: {ex.ToString()}");
            }
        }
        // Returns both GUIDs and ElementIds of the connected elements
        public static (string guidList, string idList) GetConnectedElements(Document doc, Element element)
        {
            ConnectorSet connSet = null;
            HashSet<Element> connectedElements = new HashSet<Element>();

            // Collect connected elements
            try
            {
                if (element is FamilyInstance famInst && famInst.MEPModel != null && famInst.MEPModel.ConnectorManager != null)
                {
                    connSet = famInst.MEPModel.ConnectorManager.Connectors;
                }
                else if (element is MEPCurve)
                {
                    connSet = (element as MEPCurve).ConnectorManager?.Connectors;
                }
                else
                {
                    return ("", "");
                }

                if (connSet == null)
                {
                    return ("", "");
                }

                // Unconnected connectors are skipped. AllRefs can include connectors of the
                // element itself, and the owner check below drops those.
                foreach (Connector conn in connSet)
                {
                    if (conn.IsConnected)
                    {
                        foreach (Connector connectedConn in conn.AllRefs)
                        {
                            try
                            {
                                if (connectedConn?.Owner != null && connectedConn.Owner.Id != element.Id)
                                {
                                    Element connectedElement = doc.GetElement(connectedConn.Owner.Id);
                                    if (connectedElement != null)
                                    {
                                        connectedElements.Add(connectedElement);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                InputOutput.Log($"Error while accessing connected element: {ex.Message}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error in GetConnectedElements: {ex.Message}");
                return ("", "");
            }

            StringBuilder guidResult = new StringBuilder();
            StringBuilder idResult = new StringBuilder();

            foreach (Element connectedElement in connectedElements)
            {
                try
                {
                    if (connectedElement?.Category != null && @global.relevantCategories.Contains(connectedElement.Category.Name))
                    {
                        // Both builders get a separator at the same time, so the n-th GUID and the
                        // n-th id always describe the same element.
                        if (guidResult.Length > 0)
                        {
                            guidResult.Append(';');
                            idResult.Append(';');
                        }
                        guidResult.Append(connectedElement.UniqueId);
                        idResult.Append(ElementIdHelper.GetIdValue(connectedElement.Id));
                    }

                }
                catch (Exception ex)
                {
                    InputOutput.Log($"Error processing connected element: {ex.Message}");
                }
            }

            return (guidResult.ToString(), idResult.ToString());
        }
        /// <summary>
        /// Writes an HTML table of every report entry to the user's Downloads folder under a
        /// timestamped name. projectName is inserted into the file name and heading without
        /// encoding. Write errors are only logged and never thrown.
        /// </summary>
        public static void GenerateConsolidatedReport(string projectName)
        {
            try
            {
                string downloadsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                string reportFileName = $"{projectName}_PredictionImplementationReport_{DateTime.Now:yyyyMMdd_HHmmss}.html";
                string reportFilePath = Path.Combine(downloadsPath, reportFileName);

                StringBuilder htmlContent = new StringBuilder();

                htmlContent.AppendLine("<html><head><style>");
                htmlContent.AppendLine("body { font-family: Arial, sans-serif; }");
                htmlContent.AppendLine(".high-priority { color: red; font-weight: bold; }");
                htmlContent.AppendLine(".normal-priority { color: black; }");
                htmlContent.AppendLine("table { border-collapse: collapse; width: 100%; }");
                htmlContent.AppendLine("th, td { border: 1px solid #ddd; padding: 8px; }");
                htmlContent.AppendLine("th { background-color: #f2f2f2; }");
                htmlContent.AppendLine("</style></head><body>");

                htmlContent.AppendLine($"<h2>Prediction Implementation Report for File: {projectName}</h2>");
                htmlContent.AppendLine($"<p>Generated on: {DateTime.Now}</p>");
                htmlContent.AppendLine("<table>");
                htmlContent.AppendLine("<tr><th>No.</th><th>Error Message</th><th>Severity</th><th>Failing Elements</th><th>Resolution</th></tr>");

                int counter = 1;
                foreach (var entry in ReportEntries)
                {
                    string rowClass = entry.IsHighPriority ? "high-priority" : "normal-priority";
                    htmlContent.AppendLine($"<tr class=\"{rowClass}\">");
                    htmlContent.AppendLine($"<td>{counter++}</td>");
                    htmlContent.AppendLine($"<td>{entry.ErrorMessage}</td>");
                    htmlContent.AppendLine($"<td>{entry.Severity}</td>");
                    // Each ElementId is written in its string form, separated by commas.
                    htmlContent.AppendLine($"<td>{string.Join(", ", entry.FailingElementIds)}</td>");
                    // Resolution is null when no resolution was chosen, which gives an empty cell.
                    htmlContent.AppendLine($"<td>{entry.Resolution}</td>");
                    htmlContent.AppendLine("</tr>");
                }

                htmlContent.AppendLine("</table>");
                htmlContent.AppendLine("</body></html>");

                File.WriteAllText(reportFilePath, htmlContent.ToString());
                InputOutput.Log($"Consolidated report saved to {reportFilePath}");
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Failed to save consolidated report: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes one row per tracked element whose recorded file title equals projectName to a
        /// timestamped CSV in Downloads. Keys found in keysToRemove are marked True, and their
        /// connected-elements value is replaced, in the dictionary itself, by the value from
        /// autoConnected. The list is only read, never reassigned. Errors propagate to the caller,
        /// and the writer is disposed in either case.
        /// </summary>
        public static void GenerateCSV(string projectName, ref List<string> keysToRemove)
        {
            InputOutput.Log($"Generating CSV for project: {projectName}");
            InputOutput.Log($"Total elements in DeletedElementsDetails: {DeletedElementsDetails.Count}");
            InputOutput.Log($"Total elements in ElementToFileMap: {ElementToFileMap.Count}");

            using (StreamWriter writer = new StreamWriter(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", $"ErrorLog_{projectName}__{DateTime.Now:yyyyMMdd_HHmmss}.csv")))
            {
                // Fields are joined with commas and not quoted; connected values are separated by
                // semicolons, so they stay within one column.
                writer.WriteLine("Id,Connected Elements,Category,Conversion,IsResolved,Connected Integer");

                // Iterates over a copy of the keys because the loop writes back into
                // DeletedElementsDetails.
                var elementsList = DeletedElementsDetails.Keys.ToList();
                InputOutput.Log($"Processing {elementsList.Count} keys from DeletedElementsDetails");

                foreach (var key in elementsList)
                {
                    if (ElementToFileMap.ContainsKey(key))
                    {
                        InputOutput.Log($"Element {key} belongs to file: {ElementToFileMap[key]}");
                        if (ElementToFileMap[key] == projectName)
                        {
                            InputOutput.Log($"Writing element {key} to CSV");
                            if (keysToRemove.Contains(key))
                            {
                                // Throws KeyNotFoundException if the key has no autoConnected
                                // entry.
                                DeletedElementsDetails[key] = autoConnected[key];
                                writer.WriteLine($"{key},{DeletedElementsDetails[key]},{Category[key]},{Conversion[key]},True,{ConversionInt[key]}");
                            }
                            else
                            {
                                writer.WriteLine($"{key},{DeletedElementsDetails[key]},{Category[key]},{Conversion[key]},False,{ConversionInt[key]}");
                            }
                        }
                    }
                    else
                    {
                        InputOutput.Log($"Warning: Element {key} not found in ElementToFileMap");
                    }
                }
            }
            InputOutput.Log("CSV file generated.");
        }
    }

    /// <summary>
    /// One row of the consolidated report. ErrorMessage is already HTML-encoded, and IsHighPriority
    /// is true only for errors that received a delete or detach resolution.
    /// </summary>
    public class ReportEntry
    {
        public string ErrorMessage { get; set; }
        public string Severity { get; set; }
        public ICollection<ElementId> FailingElementIds { get; set; }
        public string Resolution { get; set; }
        public bool IsHighPriority { get; set; }
    }

    /// <summary>
    /// A small progress window. UpdateProgress and CloseForm can be called from any thread because
    /// they pass the call to the form's UI thread.
    /// </summary>
    public class ProgressBarForm : Form
    {
        private ProgressBar progressBar;
        private Label progressLabel;

        public ProgressBarForm()
        {
            Text = "Processing";
            Size = new System.Drawing.Size(300, 100);
            StartPosition = FormStartPosition.CenterScreen;

            // With Maximum 100, UpdateProgress must receive values from 0 to 100; the ProgressBar
            // throws ArgumentOutOfRangeException outside that range.
            progressBar = new ProgressBar
            {
                Dock = DockStyle.Top,
                Style = ProgressBarStyle.Continuous,
                Maximum = 100
            };
            Controls.Add(progressBar);

            progressLabel = new Label
            {
                Dock = DockStyle.Top,
                Text = "Starting...",
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            Controls.Add(progressLabel);
        }

        /// <summary>
        /// Invoke re-enters this same method on the UI thread and blocks the caller until the
        /// update has finished.
        /// </summary>
        public void UpdateProgress(int value, string message)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<int, string>(UpdateProgress), value, message);
                return;
            }

            progressBar.Value = value;
            progressLabel.Text = message;
        }

        /// <summary>
        /// Marshals the close to the UI thread in the same way as UpdateProgress.
        /// </summary>
        public void CloseForm()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(CloseForm));
                return;
            }

            Close();
        }
    }

    /// <summary>
    /// Collects the ElementId strings of failing elements from both errors and warnings, keeping
    /// duplicates. PreprocessFailures adds to it, and ResetTrackingState clears it.
    /// </summary>
    public static class DeletedElementsTracker
    {
        private static readonly List<string> DeletedElementIds = new List<string>();

        public static void LogDeletedElement(ElementId elementId)
        {
            DeletedElementIds.Add(elementId.ToString());
            InputOutput.Log(elementId.ToString());
        }

        /// <summary>
        /// Writes to one fixed file name on the Desktop, so each save overwrites the previous log.
        /// </summary>
        public static void SaveDeletedElementsToFile()
        {
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string deletedFilePath = Path.Combine(desktopPath, $"DeletedElementsLog_.txt");

            File.WriteAllLines(deletedFilePath, DeletedElementIds);
        }

        public static void Clear()
        {
            DeletedElementIds.Clear();
        }
    }
}
