/*
 * Runs, inside Revit's external-event context, a batch job that takes the loaded Revit links out
 * of the active host model, opens each linked model on its own, applies either a movement or a
 * bending routine to it, and links before and after copies back into a saved copy of the host.
 * Callers choose the branch through Mode, and Run or RunBending gives them a fresh awaitable task
 * before the event fires; Execute completes or faults that task. Both branches save the host as a
 * Before_ copy in a TP01 folder beside it and strip its links through
 * GetAndUnloadAndDeleteLinkedFilePaths. They then open each link detached, save a Before_ copy in
 * TP01, run the routine, and save a Processed_ copy in TP02. Finally they reopen the host copy and
 * call AddRevitLink with the recorded transforms. SuppressDialogs is attached while the links are
 * being opened.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Threading.Tasks;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.Window;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json;
using DataStructure;
using Autodesk.Revit.UI.Events;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Autodesk.Revit.ApplicationServices;
using System.Xml.Schema;
using Newtonsoft.Json.Linq;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using Microsoft.VisualBasic.ApplicationServices;
using Application = Autodesk.Revit.ApplicationServices.Application;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;
using System.Windows.Forms;

namespace Run
{
    /// <summary>
    /// Handler raised through a Revit external event. Its public properties and fields are the
    /// shared state a caller fills in before raising the event, and BeforeLinkedPaths and
    /// AfterLinkedPaths hold the results of the last run that reached its end.
    /// </summary>
    public class MoveLinkedHandler : IExternalEventHandler
    {
        /// <summary>
        /// Set by SetDocuments, but the Execute paths read the CommandData property instead, so the
        /// two have to be set separately.
        /// </summary>
        public ExternalCommandData cmdData;
        public ElementSet elementSet;

        public List<DataStructure.BendingSystem> bendingResponse;

        /// <summary>
        /// Passed unchanged to the bending command for every link; it is set through SetDocuments.
        /// </summary>
        public string dataforAutomaticBendingImplementation;

        /// <summary>
        /// Host document whose links are processed; the branch methods derive the TP01 and TP02
        /// folders from its path.
        /// </summary>
        public Document Doc { get; set; }
        /// <summary>
        /// Supplies the UIApplication used to open and activate documents; both branches
        /// dereference it without a null check, so it must be set before the event runs.
        /// </summary>
        public ExternalCommandData CommandData { get; set; }
        /// <summary>
        /// Completed by the Movement branch and replaced on every Run call, so one task serves one
        /// run.
        /// </summary>
        public TaskCompletionSource<bool> TaskCompletionSource { get; set; }

        /// <summary>
        /// Filled at the end of a run with the Before_ copies in link order; an early return or an
        /// outer exception leaves the previous value in place.
        /// </summary>
        public List<string> BeforeLinkedPaths { get; set; }
        /// <summary>
        /// Processed_ copies in link order. This list can be shorter than BeforeLinkedPaths when a
        /// link's routine or its second save throws, so the two are not index-aligned.
        /// </summary>
        public List<string> AfterLinkedPaths { get; set; }

        /// <summary>
        /// Completed by the Bending branch, through either Execute or ExecuteBending.
        /// </summary>
        public TaskCompletionSource<bool> BendingTcs { get; set; }

        /// <summary>
        /// Defaults to Movement, so a caller has to switch it to Bending before raising the event
        /// to get the bending branch.
        /// </summary>
        public HandlerMode Mode { get; set; } = HandlerMode.Movement;

        public enum HandlerMode
        {
            Movement,
            Bending
        }

        /// <summary>
        /// Creates the task the caller awaits for a Movement run. It has to be called before the
        /// event fires; a source created after the handler has run is never completed by that run.
        /// </summary>
        public Task<bool> Run()
        {
            TaskCompletionSource = new TaskCompletionSource<bool>();
            return TaskCompletionSource.Task;
        }

        /// <summary>
        /// Same as Run, but the task it creates is the one the Bending branch completes.
        /// </summary>
        public Task<bool> RunBending()
        {
            BendingTcs = new TaskCompletionSource<bool>();
            return BendingTcs.Task;

        }

        /// <summary>
        /// Stores the command data, element set and bending payload. It does not set Doc or
        /// CommandData, which Execute uses.
        /// </summary>
        public void SetDocuments(ExternalCommandData commandData, ElementSet elementSet, string data)
        {
            cmdData = commandData;
            this.elementSet = elementSet;
            dataforAutomaticBendingImplementation = data;
        }

        /// <summary>
        /// Entry point Revit calls in API context. On success only the source that matches Mode is
        /// completed, while an exception reaching this catch faults both sources. The branch
        /// methods catch their own errors and fault their own source, so the TrySetResult that
        /// follows returns false and the task stays faulted. Early returns, such as finding no
        /// links, still complete the task with true.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                if (Mode == HandlerMode.Movement)
                {
                    MoveLinked(Doc, CommandData, GlobalData.FinalMovement);
                    TaskCompletionSource?.TrySetResult(true);
                }
                else if (Mode == HandlerMode.Bending)
                {
                    ImplementBendingLinked(Doc, CommandData);
                    BendingTcs?.TrySetResult(true);
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log("Handler failed: " + ex.Message);
                TaskCompletionSource?.TrySetException(ex);
                BendingTcs?.TrySetException(ex);

            }
        }

        /// <summary>
        /// Runs the bending branch whatever Mode holds, with the same completion rule as Execute.
        /// </summary>
        public void ExecuteBending(UIApplication app)
        {
            try
            {
                ImplementBendingLinked(Doc, CommandData);
                BendingTcs?.TrySetResult(true);
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error in ExecuteBending: " + ex.ToString());
                BendingTcs?.TrySetException(ex);
            }
        }

        public string GetName() => "MoveLinked External Event Handler";

        /// <summary>
        /// Bending branch. Exactly one link document is kept open at a time: each new link is
        /// opened and activated first, and only then is the previous one closed, because Revit
        /// cannot close the active document. An exception inside one link is logged and the loop
        /// moves on, while an exception outside the loop faults BendingTcs.
        /// </summary>
        public void ImplementBendingLinked(Document doc, ExternalCommandData commandData)
        {
            try
            {
                var uiapp = commandData.Application;
                UIDocument uidoc = uiapp.ActiveUIDocument;


                InputOutput.Log("JSON File Path: " + GlobalData.BendingJsonPath);

                // Path.GetDirectoryName gives an empty or null result for a host that was never
                // saved, so the working directory stands in.
                string BASE_DIR = Path.GetDirectoryName(doc.PathName);

                if (string.IsNullOrEmpty(BASE_DIR))
                {
                    BASE_DIR = Directory.GetCurrentDirectory();
                }

                // TP01 receives the untouched Before_ copies and TP02 the Processed_ copies; files
                // already there under the same names are overwritten.
                string OUTPUT_DIR = Path.Combine(BASE_DIR, "TP01");
                string processedDir = Path.Combine(BASE_DIR, "TP02");

                if (!Directory.Exists(OUTPUT_DIR))
                {
                    Directory.CreateDirectory(OUTPUT_DIR);
                }
                if (!Directory.Exists(processedDir))
                {
                    Directory.CreateDirectory(processedDir);
                }
                InputOutput.Log("Base Directory is : " + BASE_DIR);
                

                // The form runs its modal loop on a thread-pool thread, so this method keeps
                // working while the form is shown.
                ProgressForm progressForm = new ProgressForm();
                Task.Run(() => progressForm.ShowDialog());


                List<LinkedFile> beforeFilePaths = new List<LinkedFile>();
                List<LinkedFile> afterFilePaths   = new List<LinkedFile>();



                Document before_document = null;




                // Links are opened detached with worksets preserved and all worksets open, so the
                // later saves produce standalone copies rather than syncing to a central model.
                OpenOptions openOptions = new OpenOptions();
                openOptions.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets));
                openOptions.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
                openOptions.AllowOpeningLocalByWrongUser = true;






                InputOutput.Log("Attemp to save before files");
                // Example: a host named Tower.rvt gives TP01\Before_Tower.rvt in the host's
                // folder.
                string before_current_file_path = Path.Combine(OUTPUT_DIR, "Before_" + Path.GetFileName(doc.PathName));
                if (before_current_file_path == null)
                {
                    InputOutput.Log("Takopi: this is error");
                }

                InputOutput.Log("takopi: file path where saving is done: " + before_current_file_path);

                // Save before document
                InputOutput.Log("File Path retrieved successfully");
                // After SaveAs the document's own path becomes the new file, and a workshared
                // document is written as a new central file here.
                Autodesk.Revit.DB.SaveAsOptions before_options = new SaveAsOptions { OverwriteExistingFile = true };
                if (doc.IsWorkshared)
                {
                    WorksharingSaveAsOptions wso = new WorksharingSaveAsOptions { SaveAsCentral = true };
                    before_options.SetWorksharingOptions(wso);
                }
                doc.SaveAs(before_current_file_path, before_options);
                InputOutput.Log("Saved successfully");
                // Set up dialog suppression
                uiapp.DialogBoxShowing += SuppressDialogs;


                // From this point SuppressDialogs is attached; it is detached again after the
                // loop.
                InputOutput.Log("going inside the loop");
                // Reads the link paths and transforms, then unloads and deletes those links from
                // the host in a transaction of its own.
                List<LinkedFile> pathList = GetAndUnloadAndDeleteLinkedFilePaths(doc);
                if (pathList == null)
                {
                    InputOutput.Log("PathList is null");
                    progressForm.Close();
                    TaskDialog.Show("Error", "Contact Support");
                    return;
                }
                // With no collected links, the method returns before opening anything, and Execute
                // still completes BendingTcs with true.
                if (pathList.Count == 0)
                {
                    InputOutput.Log("PathList count is 0");
                    progressForm.Close();
                    TaskDialog.Show("Info", "No LOADED Revit links found in Manage Links, so there are no linked models to implement predictions on.");
                    return;
                }
                // Stages 0 to 2 are reset for every link, and stage 3 covers the final relinking
                // step.
                progressForm.AddStage("Opening Link - " + pathList[0]?.ToString(),  "⏳ Queued");
                progressForm.AddStage("Implementing Bending Predictions", "⏳ Queued");
                progressForm.AddStage("Saving File","⏳ Queued");
                progressForm.AddStage("Reloading Files", "⏳ Queued");
                foreach (LinkedFile path in pathList)
                {
                    string filePath = path.filePath;
                    InputOutput.Log("FilePath is : " + filePath);
                    progressForm.EditStage(0, "Opening Link - " + filePath, "🔄 Running");
                    progressForm.EditStage(1, "Implementing Bending Predictions", "⏳ Queued");
                    progressForm.EditStage(2, "Saving File", "⏳ Queued");
                    try
                    {

                        ModelPath revitModelPath = path.ModelPath;
                        
                            // Activating the link makes it the active document that the bending
                            // command reaches through commandData.
                            var openContext = uiapp.OpenAndActivateDocument(revitModelPath, openOptions, false);
                            Document doc2 = openContext.Document;
                            // The previous link can only be closed now that another document is
                            // active. It is closed without saving because both of its copies are
                            // already on disk.
                            if (before_document != null)
                            {
                                before_document.Close(false);
                                before_document = null;
                            }


                            progressForm.UpdateStage(0, "✅ Completed");
                            progressForm.UpdateStage(1, "🔄 Running");
                            // A read-only document is reported and skipped, and it adds nothing to
                            // either list.
                            if (doc2 != null && !doc2.IsReadOnly)
                            {
                                string before_outputPath = Path.Combine(OUTPUT_DIR, "Before_" + Path.GetFileName(filePath));
                                // The Before_ entry keeps the transform the original link had in
                                // the host, so the copy can be placed back in the same position.
                                beforeFilePaths.Add(new LinkedFile { filePath = before_outputPath, Transform = path.Transform });
                                SaveAsOptions before_options2 = new SaveAsOptions { OverwriteExistingFile = true };
                                if (doc2.IsWorkshared)
                                {
                                    WorksharingSaveAsOptions wso = new WorksharingSaveAsOptions { SaveAsCentral = true };
                                    before_options2.SetWorksharingOptions(wso);
                                }
                                doc2.SaveAs(before_outputPath, before_options2);
                                // Recorded so that the next iteration, or the final step, closes
                                // this document.
                                before_document = doc2;

                                // ---   BENDING IMPLEMENTATION STARTS HERE   ---
                                ImplementMidenexSystemBending implementMidenexSystemBending = new ImplementMidenexSystemBending();
                                // The bending command gets the payload and flag, then runs against
                                // commandData, whose active document is now this link.
                                implementMidenexSystemBending.dataforAutomaticBendingImplementation = dataforAutomaticBendingImplementation;
                                implementMidenexSystemBending.flag = true;
                                string kk = "";
                                implementMidenexSystemBending.Execute(commandData, ref kk, new ElementSet());
                                // ---   BENDING IMPLEMENTATION ENDS HERE   ---
                                progressForm.UpdateStage(1, "✅ Completed");
                                progressForm.UpdateStage(2,"🔄 Running");
                                // Save after version
                                string after_outputPath = Path.Combine(processedDir, "Processed_" + Path.GetFileName(filePath));
                                // This second save renames the open document to the Processed_
                                // copy, so the Before_ file keeps the state from before the
                                // bending.
                                doc2.SaveAs(after_outputPath, before_options2);
                                afterFilePaths.Add(new LinkedFile { filePath = after_outputPath, Transform = path.Transform });



                                progressForm.UpdateStage(2,"✅ Completed");

                            }
                            else
                            {
                                TaskDialog.Show("Error", "Could not open " + filePath + " or it is read-only.");
                            }
                           
                        
                    }
                    catch (Exception ex)
                    {
                        // A failure here can leave an entry in beforeFilePaths with no matching
                        // Processed_ entry.
                        InputOutput.Log("Error while handling bending for file: " + ex.Message);
                        InputOutput.Log("stack tace:" + ex.StackTrace);
                    }
                }

                progressForm.UpdateStage(3, "🔄 Running");

                // Restore dialog handling
                uiapp.DialogBoxShowing -= SuppressDialogs;

                // Reopens the host copy saved at the start and activates it, which allows the last
                // link document to be closed.
                ModelPath nextModelPath = Autodesk.Revit.DB.ModelPathUtils.ConvertUserVisiblePathToModelPath(before_current_file_path);
                var finalContext = uiapp.OpenAndActivateDocument(nextModelPath, openOptions, false);
                if (before_document != null)
                {
                    before_document.Close(false);
                }
                // Both sets of copies are linked into the reopened host copy; that document is not
                // saved here.
                AddRevitLink(finalContext.Document, beforeFilePaths);
                AddRevitLink(finalContext.Document, afterFilePaths);

                BeforeLinkedPaths = beforeFilePaths.Select(f => f.filePath).ToList();
                AfterLinkedPaths = afterFilePaths.Select(f => f.filePath).ToList() ;

                progressForm.UpdateStage(3, "✅ Completed");
                progressForm.Close();

            }
            catch (Exception ex)
            {
                // Faulting BendingTcs here means the later TrySetResult in Execute has no effect.
                InputOutput.Log("Bending Implementation Error: " + ex.ToString());
                InputOutput.Log("bending impementation error stack: " + ex.StackTrace);
                BendingTcs?.TrySetException(ex);
            }


        }
        /// <summary>
        /// Movement branch. It uses the same per-link cycle as the bending branch but runs the Move
        /// command on each link. A null FinalCoordinates throws before the try block, so the
        /// exception reaches the catch in Execute, which faults both sources.
        /// </summary>
        public void MoveLinked(Document doc, ExternalCommandData commandData, CoordinatesDto FinalCoordinates)
        {

            var uiApp = commandData.Application;
            UIDocument currentUiDoc = uiApp.ActiveUIDocument;
            Document firstdoc = currentUiDoc.Document;

            InputOutput.Log("FIle Path: " + GlobalData.MovementPath);
            // Use current Revit model's directory

            string BASE_DIR = Path.GetDirectoryName(doc.PathName);

            // A host that was never saved has no folder, so the working directory stands in.
            if (string.IsNullOrEmpty(BASE_DIR))
            {
                BASE_DIR = Directory.GetCurrentDirectory();
            }
            InputOutput.Log("Current direction is " + BASE_DIR);
            string OUTPUT_DIR = Path.Combine(BASE_DIR, "TP01");
            string processedDir = Path.Combine(BASE_DIR, "TP02");

            if (!Directory.Exists(OUTPUT_DIR)) Directory.CreateDirectory(OUTPUT_DIR);
            if (!Directory.Exists(processedDir)) Directory.CreateDirectory(processedDir);

            ProgressForm progressForm = new ProgressForm();
            Task.Run(() => progressForm.ShowDialog());

            // Links are collected and removed before anything is saved. An empty result closes the
            // form and returns, and Execute reports that as success.
            List<LinkedFile> linkedFilePaths = GetAndUnloadAndDeleteLinkedFilePaths(doc);
            if (linkedFilePaths == null || linkedFilePaths.Count == 0)
            {
                progressForm.Close();
                TaskDialog.Show("Info", "No LOADED Revit links found in Manage Links, so there are no linked models to implement predictions on.");
                return;
            }
            progressForm.AddStage("Opening Link - " + linkedFilePaths[0]?.ToString(), "⏳ Queued");
            progressForm.AddStage("Implementing Predictions","⏳ Queued");
            progressForm.AddStage("Saving File", "⏳ Queued");
            progressForm.AddStage("Reloading Files", "⏳ Queued");
            foreach (var path in linkedFilePaths)
            {
                InputOutput.Log(path.filePath);

            }
            var coordinates = FinalCoordinates.Coordinates;
            List<LinkedFile> beforeFilePaths = new List<LinkedFile>();
            List<LinkedFile> afterFilePaths = new List<LinkedFile>();
            try

            {
                // Holds the link document opened in the previous iteration until the next one is
                // active.
                Document before_document = null;

                OpenOptions openOptions = new OpenOptions();
                WorksetConfiguration worksetConfiguration = new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets);
                openOptions.SetOpenWorksetsConfiguration(worksetConfiguration);
                openOptions.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
                openOptions.AllowOpeningLocalByWrongUser = true;
                openOptions.Audit = false; // optional
                openOptions.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;

                // The links were already deleted above, so this host copy is saved without them
                // and ends up holding only the links added at the end.
                string before_outputPath = Path.Combine(OUTPUT_DIR, "Before_" + Path.GetFileName(doc.PathName));


                SaveAsOptions before_options = new SaveAsOptions();
                before_options.OverwriteExistingFile = true;
                if (doc.IsWorkshared)
                {

                    var wso = new WorksharingSaveAsOptions();
                    wso.SaveAsCentral = true;
                    before_options.SetWorksharingOptions(wso);
                }
                doc.SaveAs(before_outputPath, before_options);

                // Suppress link-related dialog boxes automatically
                uiApp.DialogBoxShowing += SuppressDialogs;

                string currentDirectory = Directory.GetCurrentDirectory();
                InputOutput.Log("Current Directory: " + currentDirectory);

                foreach (var linked in linkedFilePaths)
                {
                    string linkedModelPath = linked.filePath;
                    progressForm.EditStage(0, "Opening Link - " + linkedModelPath, " 🔄 Running");
                    progressForm.EditStage(1, "Implementing Predictions", "⏳ Queued");
                    progressForm.EditStage(2, "Saving File", "⏳ Queued");
                    try
                    {
                        InputOutput.Log("Opening linked file as detached: " + linkedModelPath);

                        ModelPath revitModelPath = linked.ModelPath;
                        

                        // Activation makes this link the document the Move command reaches through
                        // commandData.
                        UIDocument uiDoc = uiApp.OpenAndActivateDocument(revitModelPath, openOptions, false);
                        InputOutput.Log("Hello from : " + linkedModelPath);

                        Document doc2 = uiDoc.Document;

                        InputOutput.Log("Opened Successfully " + doc2.Title);



                        // Closed only once the new link is active, and closed without saving
                        // because both of its copies were already written.
                        if (before_document != null)
                        {
                            InputOutput.Log("Closed Successfully " + before_document.Title);

                            before_document.Close(false);
                            before_document = null;

                        }
                        progressForm.UpdateStage(0, "✅ Completed");
                        Thread.Sleep(5000);
                        InputOutput.Log("The title of the current doc is : " + doc2.Title);
                        progressForm.UpdateStage(1, "🔄 Running");
                        // A read-only document is reported and skipped, and it adds nothing to
                        // either list.
                        if (doc2 != null && !doc2.IsReadOnly)
                        {
                            string before_outputPath2 = Path.Combine(OUTPUT_DIR, "Before_" + Path.GetFileName(linkedModelPath));
                            LinkedFile before_linkedfile = new LinkedFile { filePath = before_outputPath2, Transform = linked.Transform };
                            beforeFilePaths.Add(before_linkedfile);
                            SaveAsOptions before_options2 = new SaveAsOptions();
                            before_options2.OverwriteExistingFile = true;
                            if (doc2.IsWorkshared)
                            {

                                var wso = new WorksharingSaveAsOptions();
                                wso.SaveAsCentral = true;
                                before_options2.SetWorksharingOptions(wso);
                            }
                            doc2.SaveAs(before_outputPath2, before_options2);
                            before_document = doc2;

                            // The Move command runs with flag false against the document that is
                            // now active.
                            Move move = new Move();
                            move.flag = false;


                            string k = "";

                            move.Execute(commandData, ref k, new ElementSet());
                            progressForm.UpdateStage(1, "✅ Completed");
                            progressForm.UpdateStage(2, "🔄 Running");
                            string after_outputPath2 = Path.Combine(processedDir, "Processed_" + Path.GetFileName(linkedModelPath));
                            // Saving with the same options renames the open document to the
                            // Processed_ copy in TP02, leaving the Before_ copy as it was before
                            // the move.
                            doc2.SaveAs(after_outputPath2, before_options2);
                            var after_linkedfIle = new LinkedFile { filePath = after_outputPath2, Transform = linked.Transform };
                            afterFilePaths.Add(after_linkedfIle);
                            before_document = doc2;

                            progressForm.UpdateStage(2, "✅ Completed");


                        }
                        else
                        {
                            TaskDialog.Show("Error", "Could not open " + linkedModelPath + " or it is read-only.");
                        }


                    }
                    catch(Exception ex)
                    {
                        // Logged and skipped. If the failure comes after the Before_ save, that
                        // entry stays without a Processed_ partner.
                        InputOutput.Log("Error while opening files : " + ex.ToString());
                    }
                }
                progressForm.UpdateStage(3, "🔄 Running");

                // Detached before the host is reopened, so later dialogs show normally.
                uiApp.DialogBoxShowing -= SuppressDialogs;

                // before_outputPath is the host copy saved before the loop.
                ModelPath nextModelPath = Autodesk.Revit.DB.ModelPathUtils.ConvertUserVisiblePathToModelPath(before_outputPath);
                UIDocument nextUiDoc = uiApp.OpenAndActivateDocument(nextModelPath, openOptions, false);


                // Closable only now, because the reopened host copy has taken over as the active
                // document.
                if (before_document != null)
                {
                    before_document.Close(false);
                }


                foreach (var li in beforeFilePaths)
                {
                    InputOutput.Log("The linked before file is : " + li);
                }

                foreach (var li in afterFilePaths)
                {
                    InputOutput.Log("The linked after file is : " + li);
                }
                // Links the untouched copies and the processed copies into the reopened host, each
                // placed with the transform of its original link.
                AddRevitLink(nextUiDoc.Document, beforeFilePaths);
                AddRevitLink(nextUiDoc.Document, afterFilePaths);

                BeforeLinkedPaths = beforeFilePaths.Select(item => item.filePath).ToList();
                AfterLinkedPaths = afterFilePaths.Select(item => item.filePath).ToList();
                

                progressForm.UpdateStage(3, "✅ Completed");
                progressForm.Close();

            }
            catch (Exception e)
            {
                // Faults only TaskCompletionSource, so the TrySetResult that follows in Execute
                // returns false.
                InputOutput.Log(e.ToString());
                TaskCompletionSource?.TrySetException(e);
            }
        }

        /// <summary>
        /// Closes only the dialog Revit raises for unresolved references when a model with missing
        /// links opens, so opening a link does not stop and wait; every other dialog is left for
        /// the user.
        /// </summary>
        private void SuppressDialogs(Object sender, DialogBoxShowingEventArgs args)
        {

            if (args is TaskDialogShowingEventArgs dialogArgs && dialogArgs.DialogId == "TaskDialog_Unresolved_References")
            {

                dialogArgs.OverrideResult((int)TaskDialogResult.Close);
            }
        }

        /// <summary>
        /// Adds one link type and one instance per entry inside a single transaction. An entry that
        /// fails shows an error and is skipped, while the rest are still committed. Each instance
        /// is rotated about the vertical axis through the origin by the angle of the stored X basis
        /// and then moved by the stored origin. Only that turn and the shift are reproduced; tilt,
        /// mirroring and scale in the transform are not.
        /// </summary>
        public void AddRevitLink(Document doc, List<LinkedFile> filePaths)
        {



            try
            {
                InputOutput.Log("Inside Loading Links");
                foreach(var li in filePaths)
                {
                    InputOutput.Log(li.filePath);
                }

                using (Transaction trans = new Transaction(doc, "Add Revit Link"))

                {
                    trans.Start();


                    foreach (var linkedFile in filePaths)
                    {
                        try
                        {
                            string filePath = linkedFile.filePath;
                            var revitModelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(filePath);

                            InputOutput.Log("The link is : " + filePath);
                            // Passing false creates an absolute rather than relative path
                            // reference to the copy.
                            RevitLinkOptions options = new RevitLinkOptions(false);
                            LinkLoadResult result = RevitLinkType.Create(doc, revitModelPath, options);


                            RevitLinkInstance linkInstance = RevitLinkInstance.Create(doc, result.ElementId);
                            // Example: BasisX (0, 1, 0) with Origin (10, 0, 0) gives atan2(1, 0) =
                            // π/2, a quarter turn, followed by a shift of 10 along X. Moving first
                            // and then rotating would swing the offset around the origin as well.
                            double angle = Math.Atan2(linkedFile.Transform.BasisX.Y, linkedFile.Transform.BasisX.X);
                            linkInstance.Location.Rotate(Autodesk.Revit.DB.Line.CreateBound(XYZ.Zero, XYZ.BasisZ), angle);
                            linkInstance.Location.Move(linkedFile.Transform.Origin);
                        }
                        catch (Exception e)
                        {
                            TaskDialog.Show("Error", "Failed to link Revit file :  "+ e.Message);
                        }
                    }

                    trans.Commit();
                    
                }

            }
            catch (Exception e) {

                TaskDialog.Show("Error", "Failed to link Revit file :  " + e.Message);
            }
        }




        /// <summary>
        /// Returns one LinkedFile per loaded link type, each carrying a path, a ModelPath for
        /// opening the link, and the transform of the type's first instance. It then unloads those
        /// types and deletes them, which also removes their instances from the host. Types that are
        /// not loaded, or that have no usable path at all, are left in place. Errors are logged and
        /// whatever was collected so far is returned, so the result is never null.
        /// </summary>
        public List<LinkedFile> GetAndUnloadAndDeleteLinkedFilePaths(Document doc)
        {
            List<LinkedFile> paths = new List<LinkedFile>();

            try
            {
                // Both maps are keyed by link type id. The transform map keeps the first instance
                // seen, while the path map is overwritten by each later instance of the same type.
                var linkInstancesByType = new Dictionary<ElementId, Autodesk.Revit.DB.Transform>();
                var linkDocumentsByType = new Dictionary<ElementId, string>();

                // Collect all instances + their link documents (fully loaded state)
                List<RevitLinkInstance> linkInstances = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .ToList();

                foreach (var instance in linkInstances)
                {
                    var typeId = instance.GetTypeId();

                    // keep first-seen transform
                    if (!linkInstancesByType.ContainsKey(typeId))
                        linkInstancesByType[typeId] = instance.GetTotalTransform();

                    // record the loaded link doc's absolute path (this is most reliable)
                    try
                    {
                        var linkedDoc = instance.GetLinkDocument();
                        if (linkedDoc != null)
                        {
                            string abs = linkedDoc.PathName; // fully specified path of the loaded doc
                            if (!string.IsNullOrWhiteSpace(abs))
                                linkDocumentsByType[typeId] = abs;
                        }
                    }
                    catch { /* ignore if doc not accessible */ }
                }

                var revitLinkTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkType))
                    .Cast<RevitLinkType>();

                List<ElementId> idsToDelete = new List<ElementId>();

                foreach (var revitLinkType in revitLinkTypes)
                {
                    try
                    {
                        // ONLY process links that are actually loaded (skip Missing/Unloaded/Not Found)
                        LinkedFileStatus status = revitLinkType.GetLinkedFileStatus();
                        // Only types in the Loaded state are touched; all others stay in the host
                        // unchanged.
                        if (status != LinkedFileStatus.Loaded)
                        {
                            InputOutput.Log($"Skipping unloaded Revit link (not loaded in Manage Links): {revitLinkType.Name} [{status}]");
                            continue;
                        }

                        ExternalFileReference externalFileRef = revitLinkType.GetExternalFileReference();

                        if (externalFileRef != null
                            && (externalFileRef.ExternalFileReferenceType == ExternalFileReferenceType.RevitLink || true))
                        {
                            ModelPath modelPath = externalFileRef.GetPath();

                            // This might be a relative "user-visible" path (e.g. "DP_R_005.rvt")
                            string displayPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);

                            // 1) PREFER the fully-specified path from the actually loaded link document
                            string chosenAbsolute = null;

                            // Order of choice: the loaded link document's own path, if that file
                            // exists. Otherwise the reference path is used, made absolute against
                            // the host folder when it is relative, and dropped if no such file
                            // exists. Example: reference A.rvt with the host in folder P gives
                            // P\A.rvt when that file exists.
                            if (linkDocumentsByType.TryGetValue(revitLinkType.Id, out string absFromLoadedDoc)
                                && !string.IsNullOrWhiteSpace(absFromLoadedDoc)
                                && File.Exists(absFromLoadedDoc))
                            {
                                chosenAbsolute = absFromLoadedDoc;
                            }
                            else
                            {
                                // 2) If displayPath is relative, resolve against the HOST doc directory
                                string hostDir = Path.GetDirectoryName(doc.PathName);
                                if (!string.IsNullOrWhiteSpace(displayPath) && !Path.IsPathRooted(displayPath))
                                {
                                    chosenAbsolute = Path.GetFullPath(Path.Combine(hostDir ?? "", displayPath));
                                }
                                else
                                {
                                    // 3) Fallback: whatever we got (may already be absolute)
                                    chosenAbsolute = displayPath;
                                }

                                // 4) Final sanity check
                                if (!string.IsNullOrWhiteSpace(chosenAbsolute) && !File.Exists(chosenAbsolute))
                                {
                                    chosenAbsolute = null;
                                }
                            }

                            // Rebuild ModelPath from the chosen absolute path (so everything downstream is absolute)
                            ModelPath chosenModelPath = null;
                            // Without an existing absolute path, the original reference ModelPath
                            // is kept, and that path may still be relative.
                            if (!string.IsNullOrWhiteSpace(chosenAbsolute))
                            {
                                chosenModelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(chosenAbsolute);
                            }
                            else
                            {
                                // Last resort: keep original (might still be relative)
                                chosenModelPath = modelPath;
                            }

                            // A type with no instance gets the identity transform, so its copies
                            // are placed at the origin with no rotation.
                            var linkTransform =
                                linkInstancesByType.TryGetValue(revitLinkType.Id, out var t)
                                ? t
                                : Autodesk.Revit.DB.Transform.Identity;

                            InputOutput.Log("Link collected:");
                            InputOutput.Log("  displayPath: " + displayPath);
                            InputOutput.Log("  absFromLoadedDoc: " + (linkDocumentsByType.ContainsKey(revitLinkType.Id) ? linkDocumentsByType[revitLinkType.Id] : "<none>"));
                            InputOutput.Log("  chosenAbsolute: " + (chosenAbsolute ?? "<none>"));

                            // The display path falls back to the reference path, so an entry can
                            // carry a path that was not found on disk.
                            string pathForDisplay = !string.IsNullOrWhiteSpace(chosenAbsolute) ? chosenAbsolute : displayPath;
                            if (!string.IsNullOrWhiteSpace(pathForDisplay))
                            {
                                paths.Add(new LinkedFile
                                {
                                    filePath = pathForDisplay,
                                    ModelPath = chosenModelPath,        // ← carries full specified paths for Open APIs
                                    Transform = linkTransform
                                });

                                // ✅ Unload ONLY the link
                                try
                                {
                                    // Unloading is tried first. A failure is logged and the type
                                    // is still queued for deletion.
                                    revitLinkType.Unload(null);
                                }
                                catch (Exception ex)
                                {
                                    InputOutput.Log("Error unloading " + pathForDisplay + ": " + ex.Message);
                                }

                                // Mark for deletion
                                idsToDelete.Add(revitLinkType.Id);
                            }
                        }
                    }
                    catch (Exception iex)
                    {
                        InputOutput.Log("Error processing a RevitLinkType: " + iex.Message);
                    }
                }

                // ✅ Delete all loaded links after unloading
                if (idsToDelete.Count > 0)
                {
                    // All collected types are deleted together in one transaction; links already
                    // unloaded stay unloaded if this step throws.
                    using (Transaction deleteTrans = new Transaction(doc, "Delete Linked Models"))
                    {
                        deleteTrans.Start();
                        doc.Delete(idsToDelete);
                        deleteTrans.Commit();
                    }

                    InputOutput.Log($"Deleted {idsToDelete.Count} linked elements.");
                }
            }
            catch (Exception e)
            {
                InputOutput.Log("Exception in GetAndUnloadAndDeleteLinkedFilePaths: " + e.ToString() + e.StackTrace);
            }

            return paths;
        }


        public void WaitForCalculationsAndClose(Document doc)
        {

            using (Transaction trans = new Transaction(doc, "Close Document"))
            {
                trans.Start();
                doc.Close(false);
                trans.Commit();
            }
        }

        /// <summary>
        /// Probes the document by starting and rolling back an empty transaction. Any exception,
        /// such as one from another transaction already being open or from a read-only document, is
        /// reported as busy.
        /// </summary>
        public bool IsRevitBusy(Document doc)
        {
            try
            {

                using (Transaction tx = new Transaction(doc, "Check Status"))
                {
                    tx.Start();
                    tx.RollBack();
                }
                return false; // Revit is not busy if no exceptions occur
            }
            catch
            {
                return true; // Revit is busy if an exception occurs
            }
        }
    }
}
