/*
 * Gathers the model data held in GlobalData into one DTO, uploads it as JSON to the service, and
 * then fetches the computed movement result. SendRevitDataAsync runs the sequence: load settings,
 * show the progress window, start a session, POST the data, wait for the window's timer task, then
 * GET the final coordinates and store them through SaveDict and GlobalData.FinalMovement. Failures
 * are either recorded in a TaskCompletionSource or thrown, so the outer catch shows one error
 * dialog, and the finally block closes the progress window on every exit. The two
 * IExternalEventHandler classes carry stored command data into Revit's API context to run bending
 * or move commands, so SetDocuments must be called before their event is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System.Windows.Forms;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Attributes;
using DataStructure;
using MEP = Autodesk.Revit.DB.Mechanical;
using geomRevit = Autodesk.Revit.DB;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Document = Autodesk.Revit.DB.Document;
using Line = Autodesk.Revit.DB.Line;
using Element = Autodesk.Revit.DB.Element;
using RevitPlugin_Solvivo_rest.UI.Views;
using RevitPlugin_Solvivo_rest.UI.Helpers;

namespace Run
{
	public partial class Command : IExternalCommand, IExternalCommandAvailability
	{
		/// <summary>
		/// Reads nearly all its input from GlobalData, so the steps that fill it must run first;
		/// doc supplies only the title sent to the server and used when saving the result.
		/// </summary>
		private async System.Threading.Tasks.Task SendRevitDataAsync(ProgressExternalEventHandler progressHandler,ProgressWindow progressWindow,Document doc)
		{
		    InputOutput.Log("BASEURL: " + BaseUrl);
		    GetMaintenanceGapsFromSettings();
		    GetBendAngleSettingsFromFile();
		    GetMaxMovementFromSettings();

            progressWindow.Show();

            // Completed only on the upload error paths or after a successful final result;
            // awaiting it turns an exception recorded with SetException into one caught by the
            // outer catch.
            var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
		    try
		    {
		        // Both requests below send tokens from SessionManager, so the session must be
		        // initialized before either call.
		        SessionManager.InitializeSession();
		        GetMaintenanceGapsFromSettings();
		        GetMaxMovementFromSettings();
		        // Every value comes from GlobalData except Title, taken from the document;
		        // clashFile's tuple pairs are rebuilt as clash objects, one per pair.
		        var projectDataDTO = new ProjectDataDTO
		        {
		            Coordinates = GlobalData.Coordinates,
		            Conversion = GlobalData.Conversion,
		            Categories = GlobalData.Categories,
		            SlopePipes=GlobalData.slopedPipes,
		            ConnectedElements=GlobalData.ConnectedElements,
		            ElementSlopes=GlobalData.ElementSlope,
		            externalWalls = GlobalData.ExternalWalls,
		            orientation = GlobalData.Orientation,
		            Floors1 = GlobalData.floors1,
		            Floors2 = GlobalData.floors2,
		            Ceilings1 = GlobalData.ceilings1,
		            Ceilings2 = GlobalData.ceilings2,
		            IsPinned = GlobalData.IsPinned, //ADDED FOR PINNING
                    ImmovablePipes = GlobalData.ImmovablePipes,  //ADDED FOR IMMOVABLEPIPES
                    branching = GlobalData.branching,
		          MaxClashes = GlobalData.MaxClashes,
		          clashFile = GlobalData.clashFile.Select(e=>new clash(e.Item1,e.Item2)).ToList(),
		          MaintenanceGap = GlobalData.MaintenanceGap,
		          MaintenanceGaps = GlobalData.MaintenanceGaps,
		          GroupedElementGroups=GlobalData.GroupedElementGroups,
		          Title = doc.Title, //ADDED FOR TITLE,
		          FalseCeilingHeight = GlobalData.FalseCeilingHeight,
                  XYSlopes = GlobalData.XYSlopes,
                 BendAngleMaximums=GlobalData.BendAngleMaximums,
                  ElementOBBs = GlobalData.ElementOBBs,
                  MaxMovementAllowed = GlobalData.MaxMovementAllowed,
                  ElementConnectors = GlobalData.ElementConnectors,
                   StructuralFramingsDtos = GlobalData.StructuralFramingsDto, //ADDED FOR FRAMINGS
                   MoveAirTerminalsWithDucts = GlobalData.MoveAirTerminalsWithDucts,
                   LftBound = GlobalData.lft_bound,
                   RgtBound = GlobalData.rgt_bound
		        };
		        // Diagnostic logging only; First() is guarded by the count check because it throws
		        // on an empty collection.
		        InputOutput.Log($"Connector entries in DTO: {GlobalData.ElementConnectors.Count}");
		        if (GlobalData.ElementConnectors.Count > 0)
		        {
		            var sample = GlobalData.ElementConnectors.First();
		            InputOutput.Log($"Sample connector owner: {sample.Key}, connectors: {sample.Value.Count}");
		        }



		        // Serialization
		        var jsonSettings = new JsonSerializerSettings
		        {
		            Culture = System.Globalization.CultureInfo.InvariantCulture
		        };
		
		        // Serializes with the invariant culture, so culture-sensitive formatting does not
		        // follow the user's regional settings.
		        string json = JsonConvert.SerializeObject(projectDataDTO, jsonSettings);
		
		        // Data size and progress update below ...
		        long sizeInBytes = System.Text.Encoding.UTF8.GetBytes(json).Length;

                progressHandler.ProgressWindow.UpdateProgress(0, 100);
                // Integer division floors to whole megabytes: 5,500,000 bytes shows as 5 MB, and
                // anything under 1,048,576 bytes shows as 0 MB.
                progressHandler.ProgressWindow.ProgressMessage.Text += $"\nData Size: {sizeInBytes / (1024 * 1024)} MB";
		
		        // Credential fetch block ...
		        try
		        {
		            // Loads the credential stored under the RevitUserToken target; only a thrown
		            // exception stops the run here, while Load returning false lets the upload
		            // continue.
		            using (var credential = new CredentialManagement.Credential())
		            {
		                credential.Target = "RevitUserToken";
		
		                if (credential.Load())
		                {
		                    string storedToken = credential.Password;
		                }
		            }
		        }
		        catch (Exception ex1)
		        {
		            // Report error from plugin code
		            ReportPluginError(ex1);
		            InputOutput.Log("Credential loading failed:\n" + ex1);
		            TaskDialog.Show("Error", "Could not load credentials.\n\n" + ex1.Message);
		            // Returning here still runs the finally block, so the progress window is
		            // closed.
		            return;
		        }
		        // The timer runs on a thread-pool task alongside the upload and is awaited only
		        // after the POST succeeds, so the result request waits until RunTimerAsync
		        // finishes.
		        var timerTask = System.Threading.Tasks.Task.Run(async () =>
		        {
		            await progressWindow.RunTimerAsync();
		        });
		        InputOutput.Log("After progress api");
		        using (var client = new HttpClient())
		        {
		            // 36000 seconds is ten hours, which gives the server a long time to process
		            // the upload before HttpClient cancels the request.
		            client.Timeout = TimeSpan.FromSeconds(36000);
		            client.DefaultRequestHeaders.Add("Session-Token", SessionManager.SessionToken);
		            client.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",SessionManager.SessionJwtToken);

		            
		
		            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
		            InputOutput.Log("Calling revit/data");
		            // A timeout or network failure makes HttpClient throw, which lands in the
		            // outer catch.
		            var response = await client.PostAsync(BaseUrl + "/api/revit/data", content);
		            InputOutput.Log("BETWEEN");
		            string resultContent = await response.Content.ReadAsStringAsync();
		            InputOutput.Log("API: data");
		            if (!response.IsSuccessStatusCode)
		            {
		              // A 403 is treated as running out of tokens: the dashboard opens in the
		              // default browser, and the window is cancelled before the exception is
		              // recorded.
		              if(response.StatusCode==HttpStatusCode.Forbidden)
		                {
		                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
		                    {
		                        FileName = "https://platform.vendor.example/dashboard",
		                        UseShellExecute = true // Required for opening URLs with the default browser
		                    });
                            progressWindow.Cancel();
		                    tcs.SetException(new Exception("Insufficient tokens to proceed."));
		                }
		                else
		                {
		                    InputOutput.Log($"Data upload failed: {resultContent}");
		                    TaskDialog.Show("Upload Error", "Server responded with:\n\n" + resultContent);
		                    tcs.SetException(new Exception("Upload failed."));
		                    progressWindow.Cancel();
		                }
		                // Both branches have already stored an exception in tcs, so this await
		                // rethrows it and the result request is skipped.
		                await tcs.Task;
		               
		            }
		        }
		    
		       

		        // Wait for UI progress to finish
		        await timerTask;
		
		        // ================= FINAL RESULT API =================
		        using (var client = new HttpClient())
		        {
		            // Reached only after a successful upload and after the timer task has
		            // completed; this request has a 60-second limit.
		            client.Timeout = TimeSpan.FromSeconds(60);
		            InputOutput.Log("Before FinalResult api");
		            client.DefaultRequestHeaders.Add("Session-Token", SessionManager.SessionToken);
		            client.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",SessionManager.SessionJwtToken);
		            InputOutput.Log("WTF");
		            InputOutput.Log("COntent ready");
		            var response = await client.GetAsync(BaseUrl + "/api/revit/FinalResult");
		            InputOutput.Log("+R");
		            string resultContent = await response.Content.ReadAsStringAsync();
		            InputOutput.Log($"HERE");
		            if (response.IsSuccessStatusCode)
		            {
		                // Prepare serializer settings
		                var finalSettings = new JsonSerializerSettings
		                {
		                    Culture = System.Globalization.CultureInfo.InvariantCulture
		                };

		                // Deserialize with culture-aware settings
		                CoordinatesDto result = JsonConvert.DeserializeObject<CoordinatesDto>(resultContent, finalSettings);
		                string documentTitle = doc.Title; 
		                // Saves GlobalData.Instances together with the returned coordinates under
		                // the document title, then keeps the result in GlobalData.FinalMovement as
		                // well.
		                SaveDict(GlobalData.Instances,result,documentTitle);
		                GlobalData.FinalMovement=result;
		                progressHandler.ProgressWindow.ProgressMessage.Text += $"\nUpload Complete. Coordinates Received.";
		                ShowCustomTaskDialog("Tokens Deducted", $"The number of tokens used are {result.TokensDeducted}");
		                tcs.SetResult(true);
		            }
		            else
		            {
		                InputOutput.Log(
		                    "Server Error " +
		                    $"Failed to send data to the server.\n\n" +
		                    $"Status Code: {(int)response.StatusCode} ({response.ReasonPhrase})\n" +
		                    $"Response: {resultContent}"
		                );
		                InputOutput.Log($"Upload failed with status: " + response.StatusCode);
		                // Thrown directly instead of going through tcs; the outer catch reports
		                // it, and the finally block still closes the window.
		                throw new Exception("Error fetching prediction coordinates from the server: " + response.StatusCode);
		            }
		        }
		        // On the success path tcs already holds true, so this returns at once.
		        await tcs.Task;
		    }
		    catch (Exception ex)
		    {
		        InputOutput.Log("BEFORE");
		        // Every exception from the try ends here, including those rethrown from tcs, and
		        // is shown as a single Critical issue dialog.
		        InputOutput.Log("Top-level SendRevitDataAsync error:\n" + ex + "............." +ex.StackTrace);
		        TaskDialog.Show("Error", "Critical issue:\n\n" + ex.Message);
		    }
		    finally
		    {
                // Runs on success, on failure and on the early credential return alike.
                progressWindow.CloseWindow();
		    }
		}


	}

    /// <summary>
    /// Lets code outside Revit's API context run the bending command: SetDocuments stores the
    /// inputs, and Execute, called by Revit when the external event is raised, hands them to
    /// ImplementMidenexSystemBending.
    /// </summary>
    public class SystemBendFromAsync : IExternalEventHandler
    {
        public ExternalCommandData cmdData;
        public ElementSet elementSet;
        public List<DataStructure.BendingSystem> bendingResponse;

        public void SetDocuments(ExternalCommandData commandData, ElementSet elementSet, List<DataStructure.BendingSystem> bendingResponse)
        {
            this.cmdData = commandData;
            this.elementSet = elementSet;
            this.bendingResponse = bendingResponse;
        }

        public void Execute(UIApplication uiapp)
        {
            try
            {
                // Builds a fresh bending command on each call, gives it the subsystem list and
                // sets flag to true before running it with the stored command data and element
                // set.
                ImplementMidenexSystemBending cmdBend = new ImplementMidenexSystemBending();
                cmdBend.subsystemDatas = bendingResponse;
                cmdBend.flag = true;
                string msg = "";
                cmdBend.Execute(cmdData, ref msg, elementSet);
            }
            catch (Exception ex)
            {
                // Exceptions are shown in a dialog instead of escaping into Revit's event
                // dispatch.
                TaskDialog.Show("Error", ex.Message);
            }
        }

        public string GetName()
        {
            return "System Bend Function from Outside Thread";
        }
    }

    /// <summary>
    /// Runs Move inside Revit's API context, using the command data and element set captured by
    /// SetDocuments.
    /// </summary>
    public class MoveFunctionFromAsync : IExternalEventHandler
    {
        public ExternalCommandData cmdData;
        public ElementSet elementSet;
        public void Execute(UIApplication uiapp)
        {
            try
            {
                Move cmdMove = new Move();
                string msg = "";
                    cmdMove.Execute(cmdData, ref msg, elementSet);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Error", ex.Message);
            }
        }

        public void SetDocuments(ExternalCommandData commandData,Document doc, ElementSet elementset)
        {
            cmdData = commandData;
            this.elementSet = elementset;
        }

        public string GetName()
        {
            return "Move Function from Outside Thread";
        }
    }
    public class SystemBendingResponse
    {
        public List<SubsystemData> Subsystems { get; set; }
        /// <summary>
        /// Starts Subsystems as an empty list, so an instance created without data has no null list
        /// to check.
        /// </summary>
        public SystemBendingResponse()
        {
            Subsystems = new List<SubsystemData>();
        }
    }
}
