/*
 * Moves elements in the active Revit document to the coordinates in a CoordinatesDto, and reports
 * the outcome through the onDone callback. Execute checks the input and the document, stores the
 * input in GlobalData.FinalMovement, and then runs Run.Move inside a TransactionGroup that is
 * nested inside the ChangeNotificationSuppressor scope. The group is assimilated when the move
 * succeeds and rolled back when it fails.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Run;
using RevitPlugin.commands;
using System;


namespace RevitPlugin.UI.Views.Samroc.EventHandlers
{
    /// <summary>
    /// Success starts false and is set true only when Run.Move returns Succeeded.
    /// </summary>
    public class MovementMeldalorResult
    {
        public bool Success { get; set; }

    }
    public class MeldalorMovement : Autodesk.Revit.UI.IExternalEventHandler
    {
        /// <summary>
        /// Set this before raising the event; when it is null or has no coordinates, Execute
        /// reports failure without touching the document.
        /// </summary>
        public CoordinatesDto MovementResponse { get; set; }

        public Action<MovementMeldalorResult> onDone { get; set; }
        public void Execute(Autodesk.Revit.UI.UIApplication app)
        {
            // Starting at false means every exit except a successful move reports failure.
            var result = new MovementMeldalorResult { Success = false };

            try
            {
                if (MovementResponse?.Coordinates == null || MovementResponse.Coordinates.Count == 0)
                {
                    InputOutput.Log("MeldalorMovement: movement response is null or empty.");
                    onDone?.Invoke(result);
                    return;
                }

                Autodesk.Revit.DB.Document doc = app.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    InputOutput.Log("MeldalorMovement: active document is null.");
                    onDone?.Invoke(result);
                    return;
                }

                // The assignment is made before the move runs, so it stays in place even when the
                // move fails or is rolled back.
                GlobalData.FinalMovement = MovementResponse;

                // The group is closed, whether by assimilating or rolling back, before the
                // suppressor scope is disposed.
                using (ChangeNotificationSuppressor.Suspend())
                {
                    using (TransactionGroup trg = new TransactionGroup(doc, "Meldalor Movement"))
                    {
                        trg.Start();
                        try
                        {
                            Run.Move mov = new Run.Move();
                            Autodesk.Revit.UI.Result moveResult = mov.ExecuteFromCoordinates(doc, MovementResponse);
                            result.Success = moveResult == Autodesk.Revit.UI.Result.Succeeded;

                            if (result.Success)
                            {
                                // Assimilate merges the transactions opened by the move into a
                                // single undo entry named by the group.
                                trg.Assimilate();
                                InputOutput.Log("MeldalorMovement: transaction completed - suppressor will auto-trigger model sync");
                            }
                            else
                            {
                                InputOutput.Log("MeldalorMovement: execution failed, rolling back transaction group.");
                                trg.RollBack();
                            }
                        }
                        catch
                        {
                            // The exception is rethrown after the rollback; the outer catch logs
                            // it, and onDone then receives Success false.
                            trg.RollBack();
                            throw;
                        }
                        finally
                        {
                            InputOutput.Log("MeldalorMovement: transaction group completed.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error in MeldalorMovement: " + ex.Message);
            }

            onDone?.Invoke(result);
        }



        public string GetName()
        {
            return "Meldalor Movement";
        }
    }
}
