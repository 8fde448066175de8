/*
 * Gathers the Revit model's bending inputs, sends them to a remote service, and prepares pairs of
 * clashing element ids, all as part of the Command external command class.
 * SendRevitDataAsyncForBend reads settings into the static GlobalData store, copies that store
 * into a DTO, posts it as JSON, and on success saves the returned bending systems and configures
 * moveLinkedHandler. HtmlToList, GetHTMLFiles and ReadCSV each turn user-chosen clash reports into
 * lists of (id, id) pairs. Prerequisites asks for the branching factor and maximum clash count.
 * MoveLinked uses GetAndUnloadLinkedFilePaths to unload the host's links, then opens each linked
 * file detached, moves elements by bounding box and saves a prefixed copy.
 */
#region Namespaces
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.Intrinsics.X86;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shapes;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using CredentialManagement;
using DataStructure;
using System.IO;
using System.Net.WebSockets;
using RevitPlugin_Solvivo_rest.data.dto;
using Application = System.Windows.Forms.Application;
using Form = System.Windows.Forms.Form;
using Label = System.Windows.Forms.Label;
using TextBox = System.Windows.Forms.TextBox;
using Button = System.Windows.Forms.Button;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using DialogResult = System.Windows.Forms.DialogResult;
using Path = System.IO.Path;
#endregion
using System.Management;

namespace Run
{
    public partial class Command : IExternalCommand, IExternalCommandAvailability
    {
        /// <summary>
        /// Compares doubles within a tolerance instead of with ==. For example, 0.1 + 0.2 and 0.3
        /// differ by about 5.5e-17, which is below 1e-6, so the result is true. The test uses
        /// strict less-than, so a difference exactly equal to EPSILON gives false.
        /// </summary>
        private bool AreEqual(double a, double b, double EPSILON = 1e-6)
        {
            return Math.Abs(a - b) < EPSILON;
        }



        /// <summary>
        /// Returns true only when the POST succeeds and the response has been processed. It returns
        /// false on a non-success status or on any exception. The relevantCategories argument is
        /// passed in, but the shown steps read everything from GlobalData.
        /// </summary>
        public async Task<bool> SendRevitDataAsyncForBend(Document doc, HashSet<string> relevantCategories)
        {
            var tcs = new TaskCompletionSource<bool>();


            // The settings loaders run before the DTO is built because they fill GlobalData fields
            // that the DTO copies a few lines below.
            GetBendAngleSettingsFromFile();
            // A session is created only when no token exists yet, so repeated runs reuse the token
            // that SessionManager already holds.
            if (string.IsNullOrEmpty(SessionManager.SessionToken))
            {
                SessionManager.InitializeSession();
            }
            GetMaintenanceGapsFromSettings();


            GetMaxMovementFromSettings();

            InputOutput.Log("Read maintaince gaps:");
            foreach (var elem in GlobalData.MaintenanceGaps)
            {
                InputOutput.Log($"{elem.Key} -> {elem.Value}");
            }

            InputOutput.Log($"the immovable pipe count is : {GlobalData.ImmovablePipes.Count}");
            InputOutput.Log($"the slope pipes count is : {GlobalData.slopedPipes.Count}");


            // Every field comes from the shared GlobalData store except Title. Any GlobalData
            // field left unfilled by earlier commands goes out in whatever state it is in.
            var dto = new ProjectDataBendingDTO
            {
                Coordinates = GlobalData.Coordinates,
                Conversion = GlobalData.Conversion,
                Categories = GlobalData.Categories,
                SlopePipes = GlobalData.slopedPipes,
                ConnectedElements = GlobalData.ConnectedElements,
                ElementSlopes = GlobalData.ElementSlope,
                externalWalls = GlobalData.ExternalWalls,
                orientation = GlobalData.Orientation,
                Floors1 = GlobalData.floors1,
                Floors2 = GlobalData.floors2,
                Ceilings1 = GlobalData.ceilings1,
                Ceilings2 = GlobalData.ceilings2,
                IsPinned = GlobalData.IsPinned,
                ImmovablePipes = GlobalData.ImmovablePipes,
                branching = GlobalData.branching,
                MaxClashes = GlobalData.MaxClashes,
                MaintenanceGaps = GlobalData.MaintenanceGaps,
                Title = doc.Title,
                FalseCeilingHeight = GlobalData.FalseCeilingHeight,
                XYSlopes = GlobalData.XYSlopes,
                GroupedElementGroups = GlobalData.GroupedElementGroups,
                BendAngleMaximums = GlobalData.BendAngleMaximums,
                ElementOBBs = GlobalData.ElementOBBs,
                ElementShape = GlobalData.ElementShape,

                MaxMovementAllowed = GlobalData.MaxMovementAllowed,
                ElementConnectors = GlobalData.ElementConnectors,
                MoveAirTerminalsWithDucts = GlobalData.MoveAirTerminalsWithDucts
            };
            // This snapshot is written under the machine-wide ProgramData-style folder, in a
            // SolnetroAI subfolder, before the upload. That way a copy exists even if the request
            // later fails.
            string jsonFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolnetroAI/GlobalData.json");
            GlobalData.StoreData(jsonFilePath);

            InputOutput.Log(dto.Conversion.Count.ToString());
            InputOutput.Log("The number of Immovable Pipes are " + GlobalData.slopedPipes.Count.ToString());
            // The tuples in GlobalData.clashFile are turned into clash objects here, so the JSON
            // carries named objects rather than tuple items.
            var clashfile = new List<clash>();
            foreach (var elem in GlobalData.clashFile)
            {
                var temp = new clash(elem.Item1, elem.Item2);
                clashfile.Add(temp);
            }
            dto.clashFile = clashfile;


            string userToken = null; // Declare it so it's accessible later


            // The token is read from the Windows Credential Manager entry "RevitUserToken". If the
            // load fails, a dialog is shown and the method still carries on with the upload.
            using (var credential = new Credential())
            {
                credential.Target = "RevitUserToken";

                if (credential.Load())
                {
                    userToken = credential.Password; // Store in the outer variable
                }
                else
                {
                    TaskDialog.Show("Credential Error", "Failed to load Revit user token from Credential Manager.");
                }
            }
            // The loading form runs its own message loop on a separate STA thread, because
            // WinForms needs STA, and so Revit's thread stays free while the request is awaited.
            var loadingFormSystem = new LoadingFormSystemBend();

            var threadForm = new Thread(() =>
            {
                Application.Run(loadingFormSystem);
            });
            threadForm.SetApartmentState(ApartmentState.STA);

            // BaseUrl is a member of Command. The endpoint path is appended to it, so BaseUrl must
            // not end with a slash or the URL gets a double slash.
            string url = BaseUrl + "/api/revitBend/dataForBend";

            try
            {
                using (var client = new HttpClient())
                {
                    // 4000 seconds is about 67 minutes, which lets the server take a long time on
                    // large models before HttpClient cancels the request.
                    client.Timeout = TimeSpan.FromSeconds(4000);
                    // The request carries both the session token and the JWT from SessionManager.
                    // Both are read after the earlier InitializeSession call, so that call must
                    // come first.
                    client.DefaultRequestHeaders.Add("Session-Token", SessionManager.SessionToken);

                    // Add Authorization header with Bearer token
                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", SessionManager.SessionJwtToken);


                    // Invariant culture makes numbers serialize with '.' as the decimal separator
                    // whatever the user's locale is.
                    var settings = new JsonSerializerSettings
                    {
                        Culture = System.Globalization.CultureInfo.InvariantCulture
                    };

                    string json = JsonConvert.SerializeObject(dto, settings);
                    long sizeInBytes = System.Text.Encoding.UTF8.GetBytes(json).Length;
                    // The byte count is divided as integers, so the shown size is truncated to
                    // whole megabytes. For example, 3,000,000 bytes / 1,048,576 gives 2, and
                    // anything under 1,048,576 bytes shows as 0.
                    TaskDialog.Show("Alert", "Size of Data is " + (sizeInBytes / (1024 * 1024)).ToString() + " MB");

                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    // The loading window appears only now, after serialization and the size
                    // dialog, just before the request goes out.
                    threadForm.Start();
                    // Send POST request
                    HttpResponseMessage response = await client.PostAsync(url, content);


                    // The body is read before the status is checked, so it can be logged in both
                    // the success and failure cases.
                    string responseBody = await response.Content.ReadAsStringAsync();
                    InputOutput.Log(url);
                    InputOutput.Log("The response is " + responseBody);
                    InputOutput.Log("Response: Successfully sent data. Server response: " + responseBody);


                    if (response.IsSuccessStatusCode)
                    {
                        var deserializedsettings = new JsonSerializerSettings
                        {
                            Culture = System.Globalization.CultureInfo.InvariantCulture
                        };


                        // A successful body is expected to be a JSON array of BendingSystem
                        // objects. A body in another shape throws, and the catch below turns that
                        // into a false return.
                        var result = JsonConvert.DeserializeObject<List<BendingSystem>>(responseBody, deserializedsettings);
                        // The systems are stored under the document title, which ties them to this
                        // model for later bending steps.
                        SaveSystemBendDict(result, doc.Title);

                        Command.ShowCustomTaskDialog("Response", "Received predictions from the server");

                        var deserializedCoordinates = new CoordinatesDto();

                        // This hands the command data, element set and the GlobalData bending data
                        // to moveLinkedHandler, so the next stage works with the same shared
                        // state.
                        moveLinkedHandler.SetDocuments(cmdData, elementSet, GlobalData.dataforAutomaticBendingImplementation);
                    }
                    else
                    {
                        // A non-success status is only logged, not shown in a dialog, and the
                        // method returns false. The finally block still closes the loading form.
                        InputOutput.Log($"Server Error Failed to send data to the server.\n\nStatus Code: {(int)response.StatusCode} ({response.ReasonPhrase})\nResponse: {responseBody}");
                        InputOutput.Log("Upload failed with status: " + response.StatusCode);

                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including timeout, network errors and JSON parse failures, is
                // logged and reported as false rather than thrown back to Revit.
                InputOutput.Log(ex.ToString());
                InputOutput.Log("Unexpected Error An unexpected error occurred while sending data for bending.\n\nDetails:\n" + ex.Message + "\n\nStack Trace:\n" + ex.StackTrace);
                return false;
            }

            finally
            {
                // Close is wrapped in its own try because the form may never have been started
                // (for example, after an early exception), or it may belong to the other thread. A
                // failure here must not hide the method's result.
                try
                {
                    loadingFormSystem.Close();
                }
                catch (Exception ex)
                {
                    InputOutput.Log("Failed to close loading form:\n" + ex);
                }
            }
            return true;
        }

        /// <summary>
        /// Parses one HTML clash report and returns one (id, id) pair per div with class
        /// "viewpoint". The first id comes from inside the viewpoint, and the second from a
        /// document-wide list of "Element ID" spans.
        /// </summary>
        public List<(long, long)> HtmlToList(string htmlFilePath)
        {

            var doc = new HtmlAgilityPack.HtmlDocument();
            doc.Load(htmlFilePath);
            var viewpointNodes = doc.DocumentNode.SelectNodes("//div[@class='viewpoint']");
            List<(long, long)> clashElementIds = new List<(long, long)>();
            // counter starts at 1 and grows by 2 for each viewpoint, so viewpoint k (counting from
            // 0) reads the "Element ID" span at index 2k+1 in the whole document. This assumes
            // each viewpoint contributes exactly two such spans, in order.
            int counter = 1;
            if (viewpointNodes.Count > 0)
            {

                foreach (var viewpoint in viewpointNodes)
                {
                    var namevaluepairs = viewpoint.SelectNodes(".//span[@class='namevaluepair']");
                    var fullInfo = new List<string>();
                    foreach (var nvp in namevaluepairs)
                    {
                        fullInfo.Add(nvp.InnerText);
                    }
                    // SelectSingleNode returns null when a viewpoint lacks the "Name" field, so
                    // reading InnerText would throw. GetHTMLFiles catches that and skips the whole
                    // file.
                    var title = viewpoint.SelectSingleNode(".//span[@class='name' and text()='Name']/following-sibling::span[@class='value']").InnerText;
                    var elementId = viewpoint.SelectSingleNode(".//span[@class='name' and text()='Element ID']/following-sibling::span[@class='value']");
                    var elementId_2 = doc.DocumentNode.SelectNodes("//span[@class='name' and text()='Element ID']")[counter].SelectSingleNode("following-sibling::span[@class='value']");
                    counter += 2;
                    var distance = viewpoint.SelectSingleNode(".//span[@class='name' and text()='Distance']/following-sibling::span[@class='value']");
                    // A distance such as "0.05 m" becomes "0.05" after the split, trim and removal
                    // of every "m" character. Only the first value is kept.
                    var distanceValues = distance.InnerText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < distanceValues.Length; i++)
                    {
                        distanceValues[i] = distanceValues[i].Trim().Replace("m", "");
                    }
                    var distance1 = distanceValues[0];

                    var clashPoint = viewpoint.SelectSingleNode(".//span[@class='name' and text()='Clash Point']/following-sibling::span[@class='value']");
                    var clashPointValues = clashPoint.InnerText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < clashPointValues.Length; i++)
                    {
                       
                        // Each coordinate has the "Â" character and every "m" removed. At least
                        // three comma-separated values are needed, because indexes 0 to 2 are read
                        // below.
                        clashPointValues[i] = clashPointValues[i].Trim().Replace("Â", "").Replace("m", "");
                    }
                    var clashPointValue = clashPointValues[0].Trim();
                    var clashPointValue2 = clashPointValues[1].Trim();
                    var clashPointValue3 = clashPointValues[2].Trim();
                    // The ids are parsed as int and then widened to long in the tuple, so any id
                    // outside the int range makes int.Parse throw.
                    clashElementIds.Add((int.Parse(elementId.InnerText), int.Parse(elementId_2.InnerText)));

                }
            }
            
            return clashElementIds;

        }

        /// <summary>
        /// Lets the user pick several HTML reports and joins all of their clash pairs, in file
        /// order. If the dialog is cancelled, the list comes back empty.
        /// </summary>
        public List<(long, long)> GetHTMLFiles()
        {
            OpenFileDialog of = new OpenFileDialog
            {
                Filter = "HTML files (*.html)|*.html|All files (*.*)|*.*",
                Title = "Select an HTML File",
                Multiselect = true
            };
            var mergec = new List<(long, long)>();
            if (of.ShowDialog() == DialogResult.OK)
            {
                foreach (var file in of.FileNames)
                {
                    var clashElementIds = new List<(long, long)>();
                    try
                    {
                        // A file that throws while parsing is silently skipped, and the other
                        // files are still read.
                        clashElementIds = HtmlToList(file);
                    }
                    catch { }
                    if (clashElementIds.Count > 0)
                    {
                        mergec.AddRange(clashElementIds);
                    }


                }

            }
            return mergec;

        }

        /// <summary>
        /// Reads one CSV of clash pairs laid out as S.No., Id1, Id2. For example, the line
        /// "3,12345,67890" adds (12345, 67890). If the dialog is cancelled, an empty list is
        /// returned.
        /// </summary>
        public List<(long, long)> ReadCSV()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                Title = "Open CSV File",
            };
            List<(long Id1, long Id2)> clashElementIds = new List<(long Id1, long Id2)> { };
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                using (var reader = new StreamReader(openFileDialog.FileName))
                {
                    // Read and skip the header row.
                    var headerLine = reader.ReadLine();
                    int lineNumber = 1;

                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lineNumber++;
                        // Blank lines are skipped without a message and do not stop the read.
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        // This is a plain comma split with no handling of quoted fields, so a
                        // quoted value that holds a comma moves the later columns.
                        var values = line.Split(',');
                        // We now expect at least 3 columns:
                        // [0] = S.No. (row number)
                        // [1] = Actual Element Id 1
                        // [2] = Actual Element Id 2

                        if (values.Length < 3)
                        {
                            // A malformed row shows a message box and is skipped. The rest of the
                            // file is still read, so several bad rows give several dialogs.
                            System.Windows.Forms.MessageBox.Show(
                                $"Invalid data format at line {lineNumber}. Expected at least 3 columns (S.No.,Id1,Id2).",
                                "Format Error"
                            );
                            continue;
                        }

                        // We skip values[0] since it's just the row number.
                        if (!long.TryParse(values[1].Trim(), out long elementId1) ||
                            !long.TryParse(values[2].Trim(), out long elementId2))
                        {
                            System.Windows.Forms.MessageBox.Show(
                                $"Some fields are not correctly formatted at line {lineNumber}. Please check Id1/Id2 values.",
                                "Format Error"
                            );
                            continue;
                        }

                        clashElementIds.Add((elementId1, elementId2));
                    }
                }
            }
            return clashElementIds;
        }

        /// <summary>
        /// This filter is attached to both numeric boxes in Prerequisites. It allows only digits
        /// and control keys such as Backspace, so negative numbers and other characters cannot be
        /// typed.
        /// </summary>
        private void textBox1_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            // Check if the pressed key is not a digit and not a control key (e.g., Backspace)
            if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
            {
                // If not a digit, prevent the character from being entered into the TextBox
                e.Handled = true;
            }
        }
        /// <summary>
        /// Returns (branching, maxClashes). The defaults are 10 and 90, and closing the window
        /// without a successful Submit returns (0, 0).
        /// </summary>
        public (int, int) Prerequisites()
        {
            bool IsSubmitted = false;
            Form inputForm = new Form
            {
                Text = "Prerequisites",
                Size = new System.Drawing.Size(400, 200)
            };

            // Label
            Label label = new Label
            {
                Text = "Enter the branching factor and Max Clashes",
                Size = new System.Drawing.Size(300, 30),
                Location = new System.Drawing.Point(50, 20)
            };

            // TextBox for branching
            TextBox branching = new TextBox
            {
                Text = "10",
                Size = new System.Drawing.Size(30, 30),
                Location = new System.Drawing.Point(120, 50)

            };
            branching.KeyPress += new System.Windows.Forms.KeyPressEventHandler(textBox1_KeyPress);


            // TextBox for maxClashes
            TextBox maxClashes = new TextBox
            {
                Text = "90",
                Size = new System.Drawing.Size(30, 30),
                Location = new System.Drawing.Point(200, 50)

            };
            maxClashes.KeyPress += new System.Windows.Forms.KeyPressEventHandler(textBox1_KeyPress);


            // Submit Button
            Button submitButton = new Button
            {
                Text = "Submit",
                Size = new System.Drawing.Size(70, 30),
                Location = new System.Drawing.Point(150, 100)

            };

            // Add controls to the form
            inputForm.Controls.Add(label);
            inputForm.Controls.Add(branching);
            inputForm.Controls.Add(maxClashes);
            inputForm.Controls.Add(submitButton);
            // These locals are captured by the lambdas below, so values set inside the handlers
            // are what the method returns after ShowDialog ends.
            int result = 10;
            int result1 = 90;
            // Event handler for the Submit button

            submitButton.Click += (sender, e) =>
            {
                // An empty or unparseable box, such as text cleared by the user, makes Submit do
                // nothing and leaves the form open.
                if (!int.TryParse(branching.Text, out int parsedBranching) || !int.TryParse(maxClashes.Text, out int parsedMaxClashes))
                {
                    return;
                }
                result = parsedBranching;
                result1 = parsedMaxClashes;
                // IsSubmitted is set before Close because Close raises FormClosing. Set any later,
                // the handler below would reset both results to 0.
                IsSubmitted = true;
                inputForm.Close(); // Close the form after submission
            };

            // FormClosing runs for every way of closing, including the Submit path. Only closes
            // without a successful submit zero the results.
            inputForm.FormClosing += (sender, e) =>
            {
                if (!IsSubmitted)
                {
                    result = 0;
                    result1 = 0;
                }
            };

            // Show the form modally
            inputForm.ShowDialog();
            InputOutput.Log(result.ToString() + " " + result1.ToString());
            return (result, result1);
        }
        /// <summary>
        /// Creates the progress form on its own STA thread with a message loop, then blocks the
        /// caller until that thread has created the form's window handle.
        /// </summary>
        private ElementProgressBarForm ShowElementProgressBar()
        {
            ElementProgressBarForm progressBarForm = null;

            Thread thread = new Thread(() =>
            {
                // The form is built inside the thread so that the new thread owns it. Callers must
                // therefore update it through Invoke or BeginInvoke, as WinForms requires for
                // controls owned by another thread.
                progressBarForm = new ElementProgressBarForm(); // Ensure the UI is fully initialized
                Application.Run(progressBarForm); // Keep it running as a responsive window
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            // Wait until the form initializes
            while (progressBarForm == null || !progressBarForm.IsHandleCreated)
            {
                // Polls every 100 ms. If the form never creates a handle, this loop never ends.
                Thread.Sleep(100);
            }

            return progressBarForm;
        }
        /// <summary>
        /// Unloads the links of doc, then for each linked file opens it detached, applies every
        /// entry in FinalCoordinates to it, saves a "Processed_" copy and posts a Close command. A
        /// failure on one file is logged and the loop goes on to the next.
        /// </summary>
        public void MoveLinked(Document doc, ExternalCommandData commandData, CoordinatesDto FinalCoordinates)
        {
            UIApplication uiApp = commandData.Application;
            Autodesk.Revit.ApplicationServices.Application a = uiApp.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc1 = uiDoc.Document;
            // The links are unloaded in the host before their files are opened, so each file is
            // opened on its own rather than alongside a loaded link.
            List<string> filesToOpen = GetAndUnloadLinkedFilePaths(doc);
            Dictionary<string, Dictionary<string, double>> coordinates = FinalCoordinates.Coordinates;
            foreach (var filePath in filesToOpen)
            {
                InputOutput.Log("Opening linked file as detached: " + filePath);
                // Open the document (this will be detached if we set the proper options)
                try
                {
                    OpenOptions openOptions = new OpenOptions();
                    WorksetConfiguration worksetConfig = new WorksetConfiguration(
                                  WorksetConfigurationOption.OpenAllWorksets);
                    openOptions.SetOpenWorksetsConfiguration(worksetConfig);
                    openOptions.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
                    ModelPath modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(filePath);
                    Document linkedDoc = uiApp.OpenAndActivateDocument(
                    modelPath,
                     openOptions,
                     false
                 ).Document;
                    InputOutput.Log(linkedDoc.Title);
                    if (linkedDoc != null && !linkedDoc.IsReadOnly)
                    {
                        // Every coordinate entry is applied to every opened linked file, keyed by
                        // the GUID string. Each entry must have MinX, MinY, MinZ, MaxX, MaxY and
                        // MaxZ, or the lookup throws and the rest of that file is skipped by the
                        // catch.
                        foreach (string guid in coordinates.Keys)
                        {
                            var data = (guid, coordinates[guid]["MinX"], coordinates[guid]["MinY"], coordinates[guid]["MinZ"], coordinates[guid]["MaxX"], coordinates[guid]["MaxY"], coordinates[guid]["MaxZ"]);
                            Move.moveElementWithBBOX(linkedDoc, data);
                        }

                        // Save the document as a new file (prefixing the file name with "Processed_")
                        string newFilePath = System.IO.Path.Combine(
                                                 System.IO.Path.GetDirectoryName(filePath),
                                                 "Processed_" + System.IO.Path.GetFileName(filePath));
                        // Overwriting is on, so a "Processed_" file left by an earlier run in the
                        // same folder is replaced.
                        SaveAsOptions saveOptions = new SaveAsOptions();
                        saveOptions.OverwriteExistingFile = true;

                        // A workshared model must be saved as a central model through
                        // WorksharingSaveAsOptions, so this option is set only when the document
                        // is workshared.
                        if (linkedDoc.IsWorkshared)
                        {
                            WorksharingSaveAsOptions worksharingSaveAs = new WorksharingSaveAsOptions();
                            worksharingSaveAs.SaveAsCentral = true;
                            saveOptions.SetWorksharingOptions(worksharingSaveAs);
                        }
                        linkedDoc.SaveAs(newFilePath, saveOptions);



                        // The close is posted rather than done directly, because Revit runs posted
                        // commands only after the current API context has returned.
                        var closeCmdId = RevitCommandId.LookupPostableCommandId(PostableCommand.Close);


                        // Post the close command for the active document.
                        uiApp.PostCommand(closeCmdId);
                    }
                    else
                    {
                        TaskDialog.Show("Error", "Could not open " + filePath + " or it is read-only.");
                    }
                }
                catch (Exception e)
                {
                    InputOutput.Log(e.ToString());
                }

            }
        }

        /// <summary>
        /// Returns the visible paths of all links that have a non-empty external path, unloading
        /// each one that is currently loaded. Links that are already unloaded are still returned.
        /// </summary>
        public List<string> GetAndUnloadLinkedFilePaths(Document doc)
        {
            var linkedFilePaths = new List<string>();

            try
            {
                // Get all RevitLinkType instances in the document.
                var collector = new FilteredElementCollector(doc)
                                .OfClass(typeof(RevitLinkType))
                                .Cast<RevitLinkType>();

                foreach (var linkType in collector)
                {
                    // Get the external file path
                    var modelPath = linkType.GetExternalFileReference().GetPath();
                    string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
                    if (!string.IsNullOrEmpty(path))
                    {
                        linkedFilePaths.Add(path);
                        // Unload the link if it's not already unloaded.
                        if (linkType.GetLinkedFileStatus() == LinkedFileStatus.Loaded)
                        {
                            // Unload is given no callback argument (null). Whether it runs depends
                            // on the document's current transaction state, and any exception it
                            // throws ends the loop.
                            linkType.Unload(null); // 'null' as we don't require a load/unload callback
                            InputOutput.Log("Unloaded: " + path);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception stops the scan, but the paths gathered before it are still
                // returned, so the caller may get a partial list.
                InputOutput.Log(e.ToString());
            }

            return linkedFilePaths;
        }

    }
}
