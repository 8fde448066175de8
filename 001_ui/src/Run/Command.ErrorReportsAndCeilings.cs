/*
 * Part of a Revit external command that decides when the command can run, reports plugin errors to
 * a backend, checks for updates, and loads sloped pipes and ceilings into shared GlobalData
 * collections. Error reporting and update checking both call endpoints under Command.BaseUrl and
 * take the plugin version from GetAssemblyInfo. The ceiling loaders scan each document, optionally
 * map a global search box into each document's own coordinates with TransformOutlineTo, and
 * convert each ceiling's bounds to global space. They then append the ceilings to two lists, one
 * sorted by top elevation and one by bottom elevation. DeserializeCoordinates hand-parses a
 * two-level JSON object using StripOuterBraces and SplitJsonElements.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPlugin.UI.Views;
using RevitPlugin.UI.Views.Samroc.helpers;
using System.Linq;
using System.Diagnostics;
using Autodesk.Revit.UI.Selection;
using System.Text;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using Newtonsoft.Json;
using RevitPlugin_Solvivo_rest.UI.Helpers;
using RevitPlugin_Solvivo_rest.UI.Views;
using System.Net.WebSockets;
using System.Windows;



namespace Run
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(RegenerationOption.Manual)]
    public partial class Command : Autodesk.Revit.UI.IExternalCommand, Autodesk.Revit.UI.IExternalCommandAvailability
    {
        public ExternalEvent SystemBendEvent;
        public ElementSet elementSet;
        public ExternalCommandData cmdData;
        public ExternalEvent MoveAsyncEvent;
        public ExternalEvent MidenexSystemBendingEvent;


        private static ExternalEvent moveLinkedEvent;
        private static ExternalEvent bendSystemEvent;
        private static ExternalEvent deleteEvent;
        /// <summary>
        /// Static, so every Command instance shares it; both ceiling loaders pass it to
        /// GetModelToGlobalTransform when converting ceiling bounds to global coordinates.
        /// </summary>
        public static Transform RotateTransform;
        private static ExternalEvent IterateClashEvent;
        private static ExternalEvent SectionBoxEvent;
        private ExternalEvent hideLinksEvent;
        private ProgressWindow progressWindow;
        private ProgressExternalEventHandler progressHandler;

        private ExternalEvent externalEvent;



        /// <summary>
        /// Revit calls this through IExternalCommandAvailability to decide whether the command's
        /// button is enabled; the categories argument is ignored.
        /// </summary>
        public bool IsCommandAvailable(UIApplication uiApp, CategorySet selectedCategories)
        {
            // The null-conditional covers both a missing active UI document and one without a
            // Document, so the command is disabled when no project is open.
            UIDocument uidoc = uiApp.ActiveUIDocument;
            if (uidoc?.Document == null)
            {
                return false;
            }
            Document doc = uidoc.Document;

            // Family documents are excluded, so only project documents can enable the command.
            if (doc.IsFamilyDocument)
            {
                return false;
            }
            return doc.IsValidObject;
        }


        /// <summary>
        /// Reports an exception in two stages: first to the local log, then as a JSON POST to the
        /// backend. Any failure while reporting falls through to a local text file, and a failure
        /// there is swallowed, so exceptions from reporting never reach the caller.
        /// </summary>
        public static void ReportPluginError(Exception ex)
        {
            try
            {
                // The local log entry is written before any network work, so the error is recorded
                // even when the POST below fails.
                InputOutput.Log("[PLUGIN ERROR] " + ex.ToString());

                // The version of the assembly that defines the Revit Application type stands in
                // for the Revit version, with "Unknown" when no version is available.
                var apiVersion = typeof(Autodesk.Revit.ApplicationServices.Application).Assembly.GetName().Version?.ToString() ?? "Unknown";
                var (_, PluginVersion) = GetAssemblyInfo();
                var user = System.Environment.UserName;
                var machine = System.Environment.MachineName;
                var os = System.Environment.OSVersion.ToString();
                var document = GlobalData.Title ?? "Unknown Document";

                // Anonymous object whose property names become the JSON field names the backend
                // receives; the timestamp uses the round-trip "o" format in UTC.
                var errorInfo = new
                {
                    ErrorType = ex.GetType().ToString(),
                    ErrorMessage = ex.Message,
                    Source = ex.Source,
                    StackTrace = ex.StackTrace,
                    ExtensionVersion = PluginVersion,
                    RevitVersion = apiVersion,
                    RevitUser = user,
                    MachineName = machine,
                    OSVersion = os,
                    DocumentTitle = document,
                    Timestamp = DateTime.UtcNow.ToString("o"),

                };

                string url = Command.BaseUrl + "/api/error/log-plugin-error";

                // Invariant culture keeps number and date formatting the same whatever the user's
                // regional settings are.
                var settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    Culture = System.Globalization.CultureInfo.InvariantCulture
                };
                var content = new StringContent(JsonConvert.SerializeObject(errorInfo, settings), System.Text.Encoding.UTF8, "application/json");
                using (var client = new HttpClient())
                {
                    // Blocks on the async POST, so the calling thread, often Revit's UI thread,
                    // waits for the backend to answer.
                    using (var response = client.PostAsync(url, content).GetAwaiter().GetResult())
                    {
                        // A non-success status is only logged; it does not trigger the file
                        // fallback, which runs only when an exception is thrown.
                        if (!response.IsSuccessStatusCode)
                        {
                            InputOutput.Log($"[PluginError] Failed to send error to backend. StatusCode: {response.StatusCode}");
                        }
                    }
                }              
            }
            catch (Exception logEx)
            {
                // The fallback entry records both the reporting failure and the original
                // exception; the inner catch keeps a file-system error from escaping.
                try
                {
                    File.AppendAllText(@"C:\Temp\Plugin_Error_Fallback.txt", $"[FATAL] Logging failed: {logEx}\nOriginal error: {ex}\n\n");
                }
                catch (Exception)
                {
                }
            }
        }



        /// <summary>
        /// Downloads the latest-update manifest, compares its version with the running plugin's,
        /// and when it is newer offers a dialog that can open the download link in the default
        /// browser. Network and parse errors are caught and shown in a TaskDialog, so this needs
        /// Revit's UI context.
        /// </summary>
        public static void CheckForUpdates()
        {
            var (_, PluginVersion) = GetAssemblyInfo();

            string manifestUrl = Command.BaseUrl + "/api/updates/latest";           

            try
            {
                using (WebClient client = new WebClient())
                {                   

                    string json = client.DownloadString(manifestUrl);
                    // A null wrapper or null Manifest is only logged; no dialog is shown in that
                    // case.
                    UpdateManifestWrapper? manifestWrapper = JsonConvert.DeserializeObject<UpdateManifestWrapper>(json);
                    if (manifestWrapper != null && manifestWrapper.Manifest != null)
                    {
                        var mani = manifestWrapper.Manifest;
                        InputOutput.Log("Manifest Version: " + mani.Version);

                        // When both strings parse as System.Version the comparison is numeric per
                        // component; otherwise a plain string comparison is used. Example:
                        // "1.10.0" against "1.9.0" parses, and 10 > 9 makes 1.10.0 the newer one,
                        // whereas a string comparison would rank "1.10.0" lower because '1' sorts
                        // before '9'.
                        bool isNewer = Version.TryParse(PluginVersion, out Version? currentVersion) && Version.TryParse(mani.Version, out Version? latestVersion)
                            ? currentVersion < latestVersion
                            : string.Compare(PluginVersion, mani.Version) < 0;

                        if (isNewer)
                        {
                            InputOutput.Log("Update available. Showing TaskDialog.");
                            TaskDialog dialog = new TaskDialog("SOLVIVO Update Available")
                            {
                                MainInstruction = "A new version of SOLVIVO is available!",
                                MainContent = $"Version: {mani.Version}\n\nRelease Notes:\n{mani.ReleaseNotes}",
                                FooterText = "Click 'Download' to update.",
                                AllowCancellation = true,
                            };
                            
                            // Add custom command links
                            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Download");
                            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Skip");

                            TaskDialogResult result = dialog.Show();

                            // Only the Download link acts; Skip or cancelling the dialog just
                            // returns.
                            if (result == TaskDialogResult.CommandLink1)
                            {
                                // The link is opened only when it is an absolute http or https
                                // URI, so manifest text that is not a web address is never handed
                                // to the shell.
                                if (Uri.TryCreate(mani.DownloadUrl, UriKind.Absolute, out Uri? downloadUri)
                                    && (downloadUri.Scheme == Uri.UriSchemeHttps || downloadUri.Scheme == Uri.UriSchemeHttp))
                                {
                                    // UseShellExecute makes Windows open the URL with the user's
                                    // default browser instead of treating it as an executable
                                    // path.
                                    Process.Start(new ProcessStartInfo
                                    {
                                        FileName = downloadUri.AbsoluteUri,
                                        UseShellExecute = true
                                    });
                                }
                                else
                                {
                                    InputOutput.Log("Update download URL is not a valid http(s) address: " + mani.DownloadUrl);
                                    TaskDialog.Show("Update Check Error", "The update download address is not a valid web address.");
                                }
                            }
                        }
                        else
                        {
                            InputOutput.Log("No update available.");
                        }
                    }
                    else
                    {
                        InputOutput.Log("Failed to deserialize manifest or manifest is null.");
                    }                    
                }
            }
            catch (Exception ex)
            {
                // Errors are both logged and shown to the user, unlike a missing manifest, which
                // is only logged.
                InputOutput.Log("Update Check Error - Failed to check for updates: " + ex.Message);
                TaskDialog.Show("Update Check Error", "Failed to check for updates: " + ex.Message);
            }
        }


        /// <summary>
        /// Reads the name and version of the assembly this code is compiled into, logs the version,
        /// and returns both, with the version as text.
        /// </summary>
        public static (string Name, string Version) GetAssemblyInfo()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Version? version = assembly.GetName().Version;
            string name = assembly.GetName().Name;
            InputOutput.Log("Version is: " + version.ToString());
            return (Name: name, Version: version?.ToString() ?? "0.0.0");
        }



        /// <summary>
        /// Adds to GlobalData.slopedPipes the UniqueId of every pipe instance, in all given
        /// documents, whose slope parameter lies in an inclusive range. Errors are logged and shown
        /// in a dialog instead of being rethrown.
        /// </summary>
        public void getImmovablePipes(List<Document> DocList)
        {
            try
            {
                // Both bounds are inclusive and compared with the raw double read from the slope
                // parameter. Example: 0.01 lies in range and is added; 0.03 is above about 0.0286
                // and is skipped.
                double lowerBound = 0.004;   // 0.4% slope ~ 0.004
                double upperBound = 0.02857142857142857;   // 2.86% slope ~ 0.0286

                List<Element> pipes = new List<Element>();
                foreach (Document doc in DocList)
                {
                    FilteredElementCollector collector1 = new FilteredElementCollector(doc);
                    collector1.OfCategory(BuiltInCategory.OST_PipeCurves);
                    collector1.WhereElementIsNotElementType();

                    foreach (Element element in collector1)
                    {
                        if (element != null)
                        {
                            if (element.UniqueId == "e85266ef-e027-4f24-890b-9df1d82e63d2-0019c6b0")
                            {
                                InputOutput.Log("DEBUG");

                            }
                            // Pipes without a slope parameter, or whose parameter does not store a
                            // double, are skipped silently.
                            Parameter parameter = element.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE);
                            if (parameter != null)
                            {
                                if (parameter.StorageType == StorageType.Double)
                                {
                                    double slope = parameter.AsDouble();
                                    if (slope >= lowerBound && slope <= upperBound)
                                    {
                                        // The list is appended to and never cleared here, so
                                        // running this again over the same documents adds the same
                                        // ids again.
                                        GlobalData.slopedPipes.Add(element.UniqueId);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                InputOutput.Log("Exception in getImmovablePipes:\n" + e.ToString());

                TaskDialog.Show("Error While Fetching Immovable Pipes",
                    "An error occurred while identifying immovable sloped pipes.\n\n" +
                    "Details:\n" + e.Message + "\n\nStack Trace:\n" + e.StackTrace);
            }
        }


        /// <summary>
        /// Removes at most one leading '{' and one trailing '}' after trimming whitespace; a string
        /// without them is returned trimmed but otherwise unchanged.
        /// </summary>
        private static string StripOuterBraces(string s)
        {
            s = s.Trim();
            if (s.StartsWith("{")) s = s.Substring(1);
            if (s.EndsWith("}")) s = s.Substring(0, s.Length - 1);
            return s;
        }


        /// <summary>
        /// Cuts a comma-separated run of key:{...} entries into one string per entry by tracking
        /// brace depth; a piece ends each time a '}' brings the depth back to zero.
        /// </summary>
        private static List<string> SplitJsonElements(string json)
        {
            var elements = new List<string>();
            int openBraces = 0, start = 0;

            for (int i = 0; i < json.Length; i++)
            {
                if (json[i] == '{') openBraces++;
                else if (json[i] == '}') openBraces--;

                // Only closing braces at depth zero end an entry, so commas inside an inner object
                // do not split it.
                if (openBraces == 0 && json[i] == '}')
                {
                    string element = json.Substring(start, i - start + 1);
                    elements.Add(element);
                    start = i + 2; // Skip past '},{' or ','
                }
            }
            return elements;
        }


        /// <summary>
        /// Maps an axis-aligned box into another coordinate space by transforming all eight corners
        /// and taking their min and max per axis. Rotation therefore widens the result: a unit
        /// square rotated 45° about Z spans about ±0.707 on X and Y instead of 0 to 1.
        /// </summary>
        public static Outline TransformOutlineTo(Outline src, Transform toSpace, double eps = 1e-9)
        {
            var min = src.MinimumPoint;
            var max = src.MaximumPoint;

            // All 8 corners in source space
            var corners = new[]
            {
                    new XYZ(min.X, min.Y, min.Z),
                    new XYZ(min.X, min.Y, max.Z),
                    new XYZ(min.X, max.Y, min.Z),
                    new XYZ(min.X, max.Y, max.Z),
                    new XYZ(max.X, min.Y, min.Z),
                    new XYZ(max.X, min.Y, max.Z),
                    new XYZ(max.X, max.Y, min.Z),
                    new XYZ(max.X, max.Y, max.Z)
                };

            // Map into link space and recompute tight AABB
            var pts = corners.Select(p => toSpace.OfPoint(p)).ToList();

            // All eight transformed corners are needed, because under rotation the extremes can
            // come from any corner, not just the original min and max points.
            double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X);
            double minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
            double minZ = pts.Min(p => p.Z), maxZ = pts.Max(p => p.Z);

            // Ensure non-degenerate on each axis
            if (maxX - minX < eps) { minX -= eps; maxX += eps; }
            // A flat source box, for example one with min.Z equal to max.Z, is padded by eps on
            // both sides, so the returned Outline always has some thickness on every axis.
            if (maxY - minY < eps) { minY -= eps; maxY += eps; }
            if (maxZ - minZ < eps) { minZ -= eps; maxZ += eps; }

            return new Outline(new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ));
        }


        /// <summary>
        /// Hand-parses JSON shaped like {"name":{"outerKey":{"innerKey":number,...},...}} into a
        /// dictionary of dictionaries, skipping the first key. Example:
        /// {"input":{"a":{"x":1,"y":2}}} becomes a → {x:1, y:2}. Inner objects must hold only flat
        /// numeric fields; any other inner value makes double.Parse throw, and the exception
        /// reaches the caller.
        /// </summary>
        public static Dictionary<string, Dictionary<string, double>> DeserializeCoordinates(string json)
        {
            Dictionary<string, Dictionary<string, double>> res = new Dictionary<string, Dictionary<string, double>> ();
            // Remove outer braces manually
            json = StripOuterBraces(json);

            // Extract the "input" part of JSON string
            int startIndex = json.IndexOf(":") + 1;
            // Everything after the first colon is kept, so the name of the top-level key is
            // discarded whatever it is.
            string coordinates = json.Substring(startIndex).Trim();

            // Remove outer braces from coordinate list
            coordinates = StripOuterBraces(coordinates);

            // Split respecting nested braces
            var elements = SplitJsonElements(coordinates);

            // Process each nested JSON object
            foreach (var element in elements)
            {
                // Splitting into at most two parts keeps the colons inside the inner object in the
                // value part.
                string[] outerSplit = element.Split(new[] { ':' }, 2);
                string key = outerSplit[0].Trim('\"');
                string value = outerSplit[1].Trim().TrimStart('{').TrimEnd('}');

                // Dictionary to store inner nested JSON
                var innerDict = new Dictionary<string, double>();

                // Split inner keys
                string[] innerPairs = value.Split(',');

                // Each inner pair is split on every colon, so only the first two pieces are used;
                // a repeated inner key overwrites the earlier value.
                foreach (var pair in innerPairs)
                {
                    string[] keyValue = pair.Split(':');
                    string innerKey = keyValue[0].Trim().Trim('\"');
                    // Invariant culture makes "1.5" parse as one and a half regardless of the
                    // user's decimal separator.
                    double innerValue = double.Parse(keyValue[1].Trim(), System.Globalization.CultureInfo.InvariantCulture);

                    // Store in inner dictionary
                    innerDict[innerKey] = innerValue;

                }

                // Store in outer dictionary
                res[key] = innerDict;
            }
            return res;

        }


        /// <summary>
        /// Loads ceilings whose bounding boxes intersect the global box of the given filter from
        /// every document, converts their bounds to global coordinates, and appends them to
        /// GlobalData.ceilings1 and ceilings2. Errors are logged and shown in a dialog instead of
        /// being rethrown.
        /// </summary>
        public void fetchCeilings(List<Document> DocList, Dictionary<Document, Transform> Instances, BoundingBoxIntersectsFilter filter)
        {
            try
            {
                List<Element> ceilings = new List<Element>();
                Dictionary<string, Document> UniqueIdToDocMap = new Dictionary<string, Document>();
                Dictionary<string, long> idMap = new Dictionary<string, long>();
                foreach (Document doc in DocList)
                {
                    FilteredElementCollector collector = new FilteredElementCollector(doc);
                    collector.WhereElementIsNotElementType();
                    collector.OfCategory(BuiltInCategory.OST_Ceilings);
                    Transform transform;
                    // A document without an entry in Instances is treated as already being in
                    // global space, so the identity transform is used.
                    bool status = Instances.TryGetValue(doc, out transform);
                    if (!status)
                    {
                        InputOutput.Log("Missing transform for document: " + doc.Title);
                        transform = Transform.Identity;
                    }
                    // The instance transform maps the document into global space, so its inverse
                    // brings the global filter box into this document's own coordinates, where the
                    // collector tests element boxes.
                    transform = transform.Inverse;
                    // TransformOutlineTo rebuilds an axis-aligned box after the inverse transform,
                    // so under rotation the test box is larger than the original and may pass
                    // extra ceilings near its corners.
                    BoundingBoxIntersectsFilter filter1 = new BoundingBoxIntersectsFilter(TransformOutlineTo(filter.GetBoundingBox(), transform));
                    collector.WherePasses(filter1);
                    foreach (Element element in collector)
                    {
                        // Ceilings with a null or empty UniqueId are skipped, since the id is the
                        // key of the document map and of the stored Ceiling.
                        if (element != null && !string.IsNullOrEmpty(element.UniqueId))
                        {
                            // If the same UniqueId appears in several documents, the document seen
                            // last is kept.
                            UniqueIdToDocMap[element.UniqueId] = doc;
                            ceilings.Add(element);
                        }
                    }
                }

                foreach (Element element in ceilings)
                {
                    if (!UniqueIdToDocMap.TryGetValue(element.UniqueId, out Document? elementDoc))
                    {
                        // Handle missing document mapping
                        InputOutput.Log("No associated document found for ceiling element: " + element.UniqueId);
                        continue;
                    }

                    // A missing transform is only logged here; the ceiling is still processed with
                    // whatever GetModelToGlobalTransform returns for that document.
                    if (!Instances.ContainsKey(elementDoc))
                    {
                        InputOutput.Log("No transform found for document associated with ceiling: " + elementDoc.Title);

                    }

                    idMap[element.UniqueId] = ElementIdHelper.GetIdValue(element.Id);
                    Transform eTransform = GetModelToGlobalTransform(elementDoc, RotateTransform, Instances);
                    // The six values are read as MinX, MaxX, MinY, MaxY, MinZ, MaxZ in the order
                    // the Ceiling constructor takes them.
                    double[] outputs = GetBoundingBox2(element, eTransform);

                    // A first value of Double.MaxValue is treated as having no usable box, and
                    // ceilings outside the global section box are dropped as well.
                    if (outputs[0] != Double.MaxValue && !RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.IsElementOutsideGlobalSectionBox(element))
                    {
                        Ceiling c = new Ceiling(element.UniqueId, outputs[0], outputs[1], outputs[2], outputs[3], outputs[4], outputs[5]);

                        InputOutput.Log($"The ceiling 1 is : {c.id} : {ElementIdHelper.GetIdValue(element.Id)} with MinX : {c.MinX} and MaxX : {c.MaxX} and MinY : {c.MinY} and MaxY : {c.MaxY} and MinZ : {c.MinZ} and MaxZ : {c.MaxZ}");

                        // The same ceiling goes into both lists; they differ only in the sort
                        // applied after the loop.
                        GlobalData.ceilings1.Add(c);
                        GlobalData.ceilings2.Add(c);
                    }

                }
                // Sorted ascending by top elevation, so the lowest ceiling tops come first.
                GlobalData.ceilings1.Sort(delegate (Ceiling f1, Ceiling f2)
                {
                    return f1.MaxZ.CompareTo(f2.MaxZ);
                });
                // Sorted ascending by bottom elevation, so the lowest ceiling undersides come
                // first.
                GlobalData.ceilings2.Sort(delegate (Ceiling f1, Ceiling f2)
                {
                    return f1.MinZ.CompareTo(f2.MinZ);
                });
            }
            catch (Exception e)
            {
                InputOutput.Log("Exception in fetchCeilings:\n" + e.ToString());

                TaskDialog.Show("Error Fetching Ceilings",
                    "An error occurred while extracting ceiling data from the model.\n\n" +
                    "Details:\n" + e.Message + "\n\nStack Trace:\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Same steps as fetchCeilings but for every ceiling instance in each document, without a
        /// box filter, a UniqueId check or a try/catch, so exceptions reach the caller.
        /// </summary>
        public void fetchCeilings_without_filter(List<Document> DocList, Dictionary<Document, Transform> Instances)
        {
            List<Element> ceilings = new List<Element>();
            Dictionary<string, Document> UniqueIdToDocMap = new Dictionary<string, Document>();
            Dictionary<string, long> idMap = new Dictionary<string, long>();
            foreach (Document doc in DocList)
            {
                FilteredElementCollector collector = new FilteredElementCollector(doc);
                collector.WhereElementIsNotElementType();
                collector.OfCategory(BuiltInCategory.OST_Ceilings);
                foreach (Element element in collector)
                {
                    // Every collected ceiling is recorded here, so the lookup in the next loop
                    // always finds its document.
                    UniqueIdToDocMap[element.UniqueId] = doc;
                    ceilings.Add(element);
                }
            }

            foreach (Element element in ceilings)
            {
                if (!UniqueIdToDocMap.TryGetValue(element.UniqueId, out Document? elementDoc))
                {
                    // Handle missing document mapping
                    InputOutput.Log("No associated document found for ceiling element: " + element.UniqueId);
                    continue;
                }


                idMap[element.UniqueId] = ElementIdHelper.GetIdValue(element.Id);
                Transform eTransform = GetModelToGlobalTransform(elementDoc, RotateTransform, Instances);
                // The bounds are converted with the same static RotateTransform and instance map
                // as in the filtered loader.
                double[] outputs = GetBoundingBox2(element, eTransform);

                // The same Double.MaxValue sentinel and section-box check decide which ceilings
                // are stored.
                if (outputs[0] != Double.MaxValue && !RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.IsElementOutsideGlobalSectionBox(element))
                {
                    Ceiling c = new Ceiling(element.UniqueId, outputs[0], outputs[1], outputs[2], outputs[3], outputs[4], outputs[5]);
                    GlobalData.ceilings1.Add(c);
                    GlobalData.ceilings2.Add(c);
                }

            }
            // The lists are appended to and re-sorted, not cleared, so entries from earlier calls
            // stay and are sorted together with the new ones.
            GlobalData.ceilings1.Sort(delegate (Ceiling f1, Ceiling f2)
            {
                return f1.MaxZ.CompareTo(f2.MaxZ);
            });
            GlobalData.ceilings2.Sort(delegate (Ceiling f1, Ceiling f2)
            {
                return f1.MinZ.CompareTo(f2.MinZ);
            });
        }

    }
}
