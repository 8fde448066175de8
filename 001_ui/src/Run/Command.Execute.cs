/*
 * Starts the Revit command: it creates the external events, loads the progress and checklist
 * windows from this assembly's XAML resources, requires the terms to be accepted and a stored
 * login token to verify, and records the active document's title. It then starts an asynchronous
 * step that fills GlobalData with the host document, its loaded links and their transforms, and
 * lets the user choose the move or the bend run. GlobalData is reset before that step adds to it,
 * so each run starts from empty shared state. Helpers import MHAT JSON into GlobalData's
 * connection and pin tables, compose model-to-global transforms, clean project names and show a
 * simple dialog.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Numerics;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using CredentialManagement;
using g3;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NetTopologySuite.Geometries;
using RevitPlugin_Solvivo_rest.data;
using RevitPlugin_Solvivo_rest.data.dto;
using RevitPlugin_Solvivo_rest.UI.SolvivoSettings;
using RevitPlugin_Solvivo_rest.UI.Helpers;
using RevitPlugin_Solvivo_rest.UI.Views;
using Application = Autodesk.Revit.ApplicationServices.Application;


namespace Run
{
    public partial class Command : IExternalCommand, IExternalCommandAvailability
    {
        /// <summary>
        /// Each setup step shows a message and returns Failed or Cancelled as soon as it fails, so
        /// a later step runs only after every earlier one has succeeded; the outer catch reports
        /// anything the inner blocks did not handle.
        /// </summary>
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                // Initialize ExternalEvents
                if (moveLinkedEvent == null)
                {
                    // Each event is created only while its field is still null, so a later run
                    // reuses the existing event instead of creating a second one.
                    moveLinkedEvent = ExternalEvent.Create(moveLinkedHandler);
                }
                if (deleteEvent == null)
                {
                    deleteEvent = ExternalEvent.Create(deleteHandler);
                }
                if (SectionBoxEvent == null)
                {
                    SectionBoxEvent = ExternalEvent.Create(SetSectionBoxHandler);
                }

                // The assembly name and version are used to build the pack URIs below, so each
                // window is loaded from this assembly's own resources.
                var (assemblyName, version) = GetAssemblyInfo();

                // =====================================================
                // 1️⃣ PROGRESS WINDOW LOADING
                // =====================================================
                try
                {
                    // With the ";V{version}" segment, WPF resolves the resource from the assembly
                    // with this exact version, even when another version of the same assembly is
                    // loaded.
                    var uri = new Uri($"/{assemblyName};V{version};component/ui/views/progresswindow.xaml", UriKind.Relative);
                    // Because of the "as" cast, a resource whose root is not a ProgressWindow
                    // gives null rather than an exception, so the null case is handled separately.
                    progressWindow = System.Windows.Application.LoadComponent(uri) as ProgressWindow;

                    if (progressWindow == null)
                    {
                        InputOutput.Log("ProgressWindow failed to load: returned null.");
                        System.Windows.Forms.MessageBox.Show(
                            "Issue loading progress window. Please contact support.",
                            "Error");
                        return Autodesk.Revit.UI.Result.Failed;
                    }

                    // The handler keeps the window so that work raised through externalEvent can
                    // update it inside Revit's API context.
                    progressHandler = new ProgressExternalEventHandler
                    {
                        ProgressWindow = progressWindow
                    };

                    externalEvent = ExternalEvent.Create(progressHandler);
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("Error", "Something went wrong. The issue was reported.");
                    InputOutput.Log("Error loading ProgressWindow:\n" + ex);
                    System.Windows.Forms.MessageBox.Show(
                        "There was an issue loading the progress window. Please contact support.",
                        "Error");
                    return Autodesk.Revit.UI.Result.Failed;
                }


                // Reset runs before IntermediaryFunction adds the host and its links to
                // GlobalData, so documents from an earlier run are not carried over.
                GlobalData.Reset();
                CheckForUpdates();

                // =====================================================
                // 2️⃣ CHECKLIST WINDOW LOAD
                // =====================================================
                ChecklistForm langWindow;
                try
                {
                    langWindow = System.Windows.Application.LoadComponent(
                            new Uri($"/{assemblyName};V{version};component/ui/views/checklistform.xaml", UriKind.Relative))
                        as ChecklistForm;

                    if (langWindow == null)
                    {
                        InputOutput.Log("ChecklistForm failed to load: returned null.");
                        System.Windows.Forms.MessageBox.Show(
                            "Checklist failed to load. Please restart the plugin.",
                            "Error");
                        return Autodesk.Revit.UI.Result.Failed;
                    }
                }
                catch (Exception ex)
                {
                    InputOutput.Log("Error loading ChecklistForm:\n" + ex);
                    System.Windows.Forms.MessageBox.Show(
                        "Checklist failed to load. Please restart the plugin.",
                        "Error");
                    return Autodesk.Revit.UI.Result.Failed;
                }

                // =====================================================
                // 3️⃣ CHECKLIST SHOW DIALOG
                // =====================================================
                if (langWindow.ShowDialog() != true || !RevitPlugin_Solvivo_rest.UI.Views.UserInputStorage.HasAcceptedTerms)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "You must accept the terms before proceeding.",
                        "Warning");
                    return Autodesk.Revit.UI.Result.Cancelled;
                }

                // Clear any old generic logs at the beginning of a successful run
                InputOutput.ClearFile();

                // =====================================================
                // 4️⃣ ✅ Credential Manager token validation
                // =====================================================
                try
                {
                    // The token is read from the stored credential named "RevitUserToken"; Load
                    // returns false when no such entry exists.
                    using var cred = new Credential
                    {
                        Target = "RevitUserToken"
                    };

                    if (!cred.Load())
                    {
                        System.Windows.Forms.MessageBox.Show(
                            "Login credentials not found. Please log in again.",
                            "Authentication Required");
                        return Autodesk.Revit.UI.Result.Failed;
                    }

                    var auth = new global::Services.AuthenticationService();
                    // VerifyToken runs on the thread pool and this thread waits for its result, so
                    // its continuations do not need the waiting thread; exceptions it throws
                    // arrive wrapped and are caught below.
                    bool valid = Task.Run(() => auth.VerifyToken(cred.Password)).Result;
                    if (!valid)
                    {
                        // The rejected token is deleted, so the next run stops at the "credentials
                        // not found" check until the user logs in again.
                        cred.Delete();
                        System.Windows.Forms.MessageBox.Show(
                            "Your session has expired. Please log in again.",
                            "Session Expired");
                        return Autodesk.Revit.UI.Result.Failed;
                    }
                }
                catch (Exception ex)
                {
                    InputOutput.Log("Token verification failed:\n" + ex);
                    System.Windows.Forms.MessageBox.Show(
                        "Authentication failed. Please try again.",
                        "Error");
                    return Autodesk.Revit.UI.Result.Failed;
                }

                // =====================================================
                // 5️⃣ DOCUMENT TITLE CHECK
                // =====================================================
                string title = commandData.Application?.ActiveUIDocument?.Document?.Title;
                // The null-conditional chain gives null when there is no active document, so that
                // case also ends here as Failed.
                if (string.IsNullOrWhiteSpace(title))
                {
                    System.Windows.Forms.MessageBox.Show(
                        "Could not determine the project title. Operation aborted.",
                        "Error");
                    InputOutput.Log("Document title was null or empty.");
                    return Autodesk.Revit.UI.Result.Failed;
                }

                GlobalData.Title = title;

                // =====================================================
                // 6️⃣ INTERMEDIARY FUNCTION
                // =====================================================
                try
                {
                    // The returned task is discarded, so Execute returns Succeeded once
                    // IntermediaryFunction first waits on unfinished work; from then on, failures
                    // are reported only by IntermediaryFunction's own catch blocks.
                    _ = IntermediaryFunction(commandData, elements);
                }
                catch (Exception ex)
                {
                    InputOutput.Log("Error executing IntermediaryFunction:\n" + ex);
                    System.Windows.Forms.MessageBox.Show(
                        "An internal error occurred. Please restart the operation.",
                        "Error");
                    return Autodesk.Revit.UI.Result.Failed;
                }

                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                InputOutput.Log("Top-level Execute() exception:\n" + ex);
                System.Windows.Forms.MessageBox.Show(
                    "A critical error occurred while starting the plugin. Please contact support.",
                    "Fatal Error");
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
        /// <summary>
        /// Gathers the host document and every loaded link, each with its transform into host
        /// coordinates, stores them in GlobalData, then shows the BendOrMove form and awaits
        /// ExecuteAsync or ExecuteBendAsync depending on the user's choice.
        /// </summary>
        public async Task<Autodesk.Revit.UI.Result> IntermediaryFunction(Autodesk.Revit.UI.ExternalCommandData commandData, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                Autodesk.Revit.DB.Document currentDoc = commandData.Application?.ActiveUIDocument?.Document;
                if (currentDoc == null)
                {
                    System.Windows.Forms.MessageBox.Show("Active document not found.", "Error");
                    InputOutput.Log("IntermediaryFunction: ActiveUIDocument is null.");
                    return Autodesk.Revit.UI.Result.Failed;
                }

                // Maps each document to the transform from its coordinates into the host's; the
                // host maps to Identity.
                var instances = new Dictionary<Document, Transform>();
                FilteredElementCollector collector = new FilteredElementCollector(currentDoc).OfClass(typeof(RevitLinkInstance));

                // The host document is added before any linked document.
                GlobalData.DocList.Add(currentDoc);
                instances[currentDoc] = Transform.Identity;

                GlobalData.ReportPath = "";

                try
                {
                    foreach (RevitLinkInstance link in collector)
                    {
                        // GetLinkDocument gives null for a link that is not loaded, so such links
                        // are kept out of DocList, linkInstances and instances.
                        Document linkDoc = link.GetLinkDocument();
                        if (linkDoc != null)
                        {
                            // When one linked document is placed by several instances, the
                            // dictionary keeps a single key for it and the last instance seen
                            // wins.
                            GlobalData.linkInstances[linkDoc] = link;
                            GlobalData.DocList.Add(linkDoc);
                            // GetTotalTransform maps link coordinates into host coordinates,
                            // including the link type's own offset as well as the instance
                            // placement.
                            instances[linkDoc] = link.GetTotalTransform();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error part way through the loop keeps the links gathered so far, and the
                    // run continues after the warning.
                    InputOutput.Log("Error collecting RevitLinkInstances:\n" + ex);
                    System.Windows.Forms.MessageBox.Show(
                        "Error reading linked models. Some features may not work correctly.",
                        "Warning");
                }

                // Instances is stored only after the loop, so it holds every link that was read
                // before any error.
                GlobalData.Instances = instances;
                var (assemblyName, version) = GetAssemblyInfo();

                // Show BendOrMove settings form
                BendOrMove bendOrMove = null;

                try
                {
                    bendOrMove = System.Windows.Application.LoadComponent(
                        new Uri($"/{assemblyName};V{version};component/ui/views/bamrocsettings/bendormove.xaml", UriKind.Relative))
                        as BendOrMove;

                    if (bendOrMove == null)
                    {
                        InputOutput.Log("BendOrMove form failed to load (null).");
                        System.Windows.Forms.MessageBox.Show(
                            "Settings form failed to load. Please restart the plugin.",
                            "Error");
                        return Autodesk.Revit.UI.Result.Failed;
                    }
                }
                catch (Exception ex)
                {
                    ReportPluginError(ex);
                    InputOutput.Log("Error loading BendOrMove form:\n" + ex);
                    System.Windows.Forms.MessageBox.Show(
                        "Unable to load the clash resolution settings. Please restart the plugin.",
                        "Error");
                    return Autodesk.Revit.UI.Result.Failed;
                }

                try
                {
                    // returnValue 1 selects the move run and 2 the bend run; any other value, or a
                    // dialog not confirmed, does nothing and the method still returns Succeeded.
                    if (bendOrMove.ShowDialog() == true)
                    {
                        if (bendOrMove.returnValue == 1)
                        {
                            // The alignment answer is stored in GlobalData before the run starts
                            // so the run can read it; the prompt's own dialog result is not
                            // checked, so closing the prompt still continues with whatever
                            // IsNorthSouthAligned holds.
                            AlignmentPromptForm alignmentPrompt = new AlignmentPromptForm();
                            alignmentPrompt.ShowDialog();
                            GlobalData.IsNorthSouthAligned = alignmentPrompt.IsNorthSouthAligned;

                            // Because the run is awaited inside this try, its exceptions reach the
                            // catch below and return Failed.
                            await this.ExecuteAsync(commandData, elements); // Execute for Move/Adjust

                        }
                        else if (bendOrMove.returnValue == 2)
                        {
                            AlignmentPromptForm alignmentPrompt = new AlignmentPromptForm();
                            alignmentPrompt.ShowDialog();
                            GlobalData.IsNorthSouthAligned = alignmentPrompt.IsNorthSouthAligned;
                            await this.ExecuteBendAsync(commandData, elements); // Execute for Bend
                        }
                        //else cancel, close the dialog
                    }
                }
                catch (Exception ex)
                {
                    InputOutput.Log("Error during BendOrMove form execution:\n" + ex);
                    System.Windows.Forms.MessageBox.Show(
                        "Clash resolution operation failed. Please try again.",
                        "Error");
                    return Autodesk.Revit.UI.Result.Failed;
                }
                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                ReportPluginError(ex);
                InputOutput.Log("Top-level IntermediaryFunction exception:\n" + ex);
                System.Windows.Forms.MessageBox.Show(
                    "An unexpected error occurred during clash setup. Please contact support.",
                    "Fatal Error");
                return Autodesk.Revit.UI.Result.Failed;
            }
        }





        /// <summary>
        /// Reads user-chosen MHAT JSON files into GlobalData: accepted disconnection pairs go into
        /// LogicalConnection and wall-enclosed elements found in doc go into IsPinned, followed by
        /// a summary dialog of the files that succeeded and failed.
        /// </summary>
        private void fillMhatData(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                // Ask user if they want to upload MHAT JSON files
                var uploadDialog = new Autodesk.Revit.UI.TaskDialog("Upload MHAT Files")
                {
                    MainInstruction = "Do you want to upload MHAT JSON files?",
                    MainContent = "Select 'Yes' to browse and upload JSON files.\nSelect 'No' to skip file upload.",
                    CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Yes | Autodesk.Revit.UI.TaskDialogCommonButtons.No,
                    DefaultButton = Autodesk.Revit.UI.TaskDialogResult.Yes
                };

                // Only an explicit No skips the upload; any other result goes on to the file
                // picker.
                if (uploadDialog.Show() == Autodesk.Revit.UI.TaskDialogResult.No)
                {
                    return; // User chose to skip upload
                }

                // Set up default directory path
                string downloadsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "solnetro");

                // Ensure the directory exists
                if (!Directory.Exists(downloadsPath))
                {
                    // The folder is created before the picker opens so InitialDirectory points to
                    // an existing folder, and it stays even if the user then cancels.
                    Directory.CreateDirectory(downloadsPath);
                }

                // Use file open dialog to select multiple JSON files
                var openFileDialog = new System.Windows.Forms.OpenFileDialog
                {
                    Title = "Select MHAT JSON Files",
                    Filter = "JSON Files (*.json)|*.json",
                    InitialDirectory = downloadsPath,
                    Multiselect = true
                };

                var result = openFileDialog.ShowDialog();
                if (result != System.Windows.Forms.DialogResult.OK)
                {
                    return; // User cancelled file selection
                }

                var uploadedFiles = new List<string>();
                var failedFiles = new List<string>();
                int totalPairsProcessed = 0;
                int enclosedElementsPinned = 0;

                // Process each user selected JSON file
                foreach (string jsonFilePath in openFileDialog.FileNames)
                {
                    // Declared outside the try so the name is known for logging; the catch below
                    // works it out again on its own.
                    string fileBaseName = null;
                    try
                    {
                        fileBaseName = Path.GetFileNameWithoutExtension(jsonFilePath);
                        
                        // Debug log the file being processed
                        InputOutput.Log($"Processing selected MHAT JSON file: {jsonFilePath}");

                        // Use our new DTO reader
                        var jsonModel = Utility.MhatJsonUtility.ReadMhatJson(jsonFilePath);
                        // A file that cannot be read, or that has no mhat section, is counted as
                        // failed and adds nothing to GlobalData.
                        if (jsonModel == null || jsonModel.mhat == null)
                        {
                            failedFiles.Add(fileBaseName);
                            InputOutput.Log($"Failed to read or parse MHAT JSON: {fileBaseName}");
                            continue;
                        }
                        
                        int pairsInThisFile = 0;
                        int pinnedInThisFile = 0;
                        
                        // 1. Process disconnection_pairs (overlaps)
                        if (jsonModel.mhat.disconnection_pairs != null)
                        {
                            foreach (var elementPair in jsonModel.mhat.disconnection_pairs)
                            {
                                // Only process accepted pairs
                                if (!elementPair.accepted) continue;
                                
                                string uidA = elementPair.elementA_uid;
                                string uidB = elementPair.elementB_uid;
                                
                                // Pairs with either uid empty are skipped and not counted.
                                if (!string.IsNullOrEmpty(uidA) && !string.IsNullOrEmpty(uidB))
                                {
                                    // Add disconnection to GlobalData.LogicalConnection
                                    string existingConnections = GlobalData.LogicalConnection.ContainsKey(uidA)
                                        ? GlobalData.LogicalConnection[uidA]
                                        : string.Empty;

                                    if (!string.IsNullOrEmpty(existingConnections))
                                    {
                                        // Only add if not already present in the semicolon-separated list
                                        if (!existingConnections.Split(';').Contains(uidB))
                                        {
                                            GlobalData.LogicalConnection[uidA] = existingConnections + ";" + uidB;
                                        }
                                    }
                                    else
                                    {
                                        GlobalData.LogicalConnection[uidA] = uidB;
                                    }
                                    
                                    // The count goes up for every accepted pair with both uids,
                                    // including a duplicate that left the list unchanged, so two
                                    // identical pairs report 2.
                                    pairsInThisFile++;
                                    InputOutput.Log($"Added accepted disconnection: {elementPair.elementA_int} ({uidA}) -> {elementPair.elementB_int} ({uidB})");
                                }
                            }
                        }
                        
                        // 2. Process wall_enclosed_elements (never move elements)
                        if (jsonModel.mhat.wall_enclosed_elements != null)
                        {
                            // Both uids of each pair are handled separately and looked up only in
                            // the doc passed in; an element named in several pairs is set to 1
                            // again and counted each time, so the pinned count can exceed the
                            // number of distinct elements.
                            foreach (var elementPair in jsonModel.mhat.wall_enclosed_elements)
                            {
                                // Process element A if valid
                                if (!string.IsNullOrEmpty(elementPair.elementA_uid))
                                {
                                    // Verify element exists before adding to IsPinned
                                    Autodesk.Revit.DB.Element element = null;
                                    try 
                                    {
                                        // GetElement with a string looks up by UniqueId and gives
                                        // null when nothing matches; a lookup that throws is
                                        // treated the same way and the uid is not pinned.
                                        element = doc.GetElement(elementPair.elementA_uid);
                                    } 
                                    catch 
                                    {
                                        // Element lookup failed, will skip adding
                                    }
                                    
                                    if (element != null)
                                    {
                                        GlobalData.IsPinned[elementPair.elementA_uid] = 1; // Mark as pinned
                                        pinnedInThisFile++;
                                        InputOutput.Log($"Pinned enclosed element: {elementPair.elementA_int} ({elementPair.elementA_uid})");
                                    }
                                }
                                
                                // Process element B if valid
                                if (!string.IsNullOrEmpty(elementPair.elementB_uid))
                                {
                                    // Verify element exists before adding to IsPinned
                                    Autodesk.Revit.DB.Element element = null;
                                    try 
                                    {
                                        element = doc.GetElement(elementPair.elementB_uid);
                                    } 
                                    catch 
                                    {
                                        // Element lookup failed, will skip adding
                                    }
                                    
                                    if (element != null)
                                    {
                                        GlobalData.IsPinned[elementPair.elementB_uid] = 1; // Mark as pinned
                                        pinnedInThisFile++;
                                        InputOutput.Log($"Pinned enclosed element: {elementPair.elementB_int} ({elementPair.elementB_uid})");
                                    }
                                }
                            }
                        }

                        // Count statistics
                        totalPairsProcessed += pairsInThisFile;
                        // Totals are added only after a file finishes, but GlobalData changes made
                        // before an exception in the same file stay, even though that file is then
                        // listed as failed.
                        enclosedElementsPinned += pinnedInThisFile;
                        uploadedFiles.Add(fileBaseName);
                        
                        InputOutput.Log($"Successfully processed file: {fileBaseName} - {pairsInThisFile} disconnections, {pinnedInThisFile} enclosed elements pinned");
                    }
                    catch (Exception ex)
                    {
                        // Falls back to "Unknown" in case getting the file name throws as well.
                        string fileName = "Unknown";
                        try { fileName = Path.GetFileNameWithoutExtension(jsonFilePath); } catch { }
                        failedFiles.Add(fileName);
                        InputOutput.Log($"Error processing file {fileName}: {ex.Message}");
                    }
                }

                // Build completion message
                var messageBuilder = new System.Text.StringBuilder();
                messageBuilder.AppendLine("MHAT JSON File Upload Results:\n");

                // The success and failure sections appear only when they have entries; since the
                // picker returned OK, at least one file was handled, so at least one of the two
                // sections is shown.
                if (uploadedFiles.Count > 0)
                {
                    messageBuilder.AppendLine("Successfully Uploaded Files:");
                    foreach (var file in uploadedFiles)
                    {
                        messageBuilder.AppendLine($"  ✓ {file}");
                    }
                    messageBuilder.AppendLine($"\nTotal: {uploadedFiles.Count} file(s) processed successfully.");
                    
                    messageBuilder.AppendLine($"\nProcessed Data:");
                    messageBuilder.AppendLine($"  • {totalPairsProcessed} accepted disconnection(s) added");
                    messageBuilder.AppendLine($"  • {enclosedElementsPinned} enclosed element(s) pinned");
                }

                if (failedFiles.Count > 0)
                {
                    messageBuilder.AppendLine("\nFailed Files:");
                    foreach (var file in failedFiles)
                    {
                        messageBuilder.AppendLine($"  ✗ {file}");
                    }
                }

                // Show completion message
                var completePopUp = new Autodesk.Revit.UI.TaskDialog("Upload Complete")
                {
                    MainInstruction = messageBuilder.ToString()
                };
                // The whole summary goes into MainInstruction, and the method waits until the user
                // closes the dialog.
                completePopUp.Show();
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error loading MHAT JSON files:\n" + ex);
                Autodesk.Revit.UI.TaskDialog.Show("Error", "Error loading MHAT JSON files:\n" + ex.Message);
            }
        }
        /// <summary>
        /// Composes rotateTransform with the transform of sourceDoc; a null dictionary or an
        /// unknown document uses Identity. Multiply applies linkTransform first, then the rotation.
        /// Example: a link shifted by (10,0,0) under a 90° rotation about Z sends the point (0,0,0)
        /// to (10,0,0) and then to (0,10,0).
        /// </summary>
        public static Transform GetModelToGlobalTransform(Autodesk.Revit.DB.Document sourceDoc, Transform rotateTransform, Dictionary<Document, Transform> instances)
        {
            // linkTransform: the linked model's total transform within its host model
            Transform linkTransform;
            if (instances != null && instances.TryGetValue(sourceDoc, out var single))
                linkTransform = single;
            else
                linkTransform = Transform.Identity;

            // Get model transform: rotate transform if provided, otherwise identity
            Transform modelTransform = rotateTransform ?? Transform.Identity;

            // If the global rotate transform is the link transform itself, just return modelTransform
            if ((object)GlobalData.RotateTransform == (object)linkTransform) return modelTransform;
            else return modelTransform.Multiply(linkTransform);
        }

        /// <summary>
        /// Turns a project title into a file-name-safe stem. Example: "My Project.v2_detached.rvt"
        /// becomes "My Project.v2_detached", then "My Project.v2", then "My_Project_v2". A result
        /// left empty, such as from "_detached.rvt" or "_.rvt", becomes "Unknown".
        /// </summary>
        private string SanitizeProjectName(string projectName)
        {
            if (string.IsNullOrWhiteSpace(projectName))
                return "Unknown";

            // Remove .rvt extension
            projectName = Path.GetFileNameWithoutExtension(projectName);

            // Remove "_detached" suffix if present
            if (projectName.EndsWith("_detached", StringComparison.OrdinalIgnoreCase))
            {
                // The suffix check ignores case, but the cut removes exactly as many characters as
                // "_detached" has.
                projectName = projectName.Substring(0, projectName.Length - "_detached".Length);
            }

            // Remove invalid filename characters
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                // Invalid characters are removed before the punctuation is replaced, so they never
                // turn into underscores.
                projectName = projectName.Replace(c.ToString(), "");
            }

            // Replace spaces, dots, commas with underscores
            projectName = projectName.Replace(" ", "_").Replace(".", "_").Replace(",", "_");

            // Trim trailing/leading underscores that might have been created
            projectName = projectName.Trim('_');

            // Return "Unknown" if empty after sanitization
            return string.IsNullOrWhiteSpace(projectName) ? "Unknown" : projectName;
        }

        /// <summary>
        /// Shows a blocking dialog with a single "Next" command link; the result is not read, so
        /// choosing the link and closing the dialog have the same effect.
        /// </summary>
        public static void ShowCustomTaskDialog(string title, string content)
        {
            // Create a TaskDialog
            TaskDialog td = new TaskDialog(title)
            {
                MainInstruction = content
            };

            // Add command link
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Next");

            // Show the dialog
            td.Show();
        }
    }
}
