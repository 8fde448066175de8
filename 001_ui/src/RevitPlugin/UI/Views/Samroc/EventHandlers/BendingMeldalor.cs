using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DataStructure;
using Run;
using RevitPlugin.commands;
using System;
using System.Collections.Generic;


namespace RevitPlugin.UI.Views.Samroc.EventHandlers
{
    /// <summary>
    /// Applies the bending systems that the server sent for the selected clashes (cut, move, join),
    /// in one transaction group, and reports which elements replaced which.
    /// </summary>
    public class MeldalorBending : Autodesk.Revit.UI.IExternalEventHandler
    {
        public List<BendingSystem> BendingResponse { get; set; }

        public int BendingActionNos { get; set; }

        public Action<BendingHubarocResult> onDone { get; set; }

        public void Execute(Autodesk.Revit.UI.UIApplication app)
        {
            // The result starts as a failure with an empty map, so onDone never receives a null
            // ChangedElements.
            var result = new BendingHubarocResult { Success = false, ChangedElements = new Dictionary<string, List<string>>() };

            try
            {
                if (BendingResponse == null || BendingResponse.Count == 0)
                {
                    InputOutput.Log("MeldalorBending: bending response is null or empty.");
                    onDone?.Invoke(result);
                    return;
                }

                Autodesk.Revit.DB.Document doc = app.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    InputOutput.Log("MeldalorBending: active document is null.");
                    onDone?.Invoke(result);
                    return;
                }

                // Both statics are set before any transaction and are not reset when this handler
                // returns.
                FailureTrackingPreprocessor.MoveOrBend = "BEND";
                @global.doc = doc;

                using (ChangeNotificationSuppressor.Suspend())
                {
                    using (TransactionGroup trg = new TransactionGroup(doc, $"Meldalor Bending {BendingActionNos}"))
                    {
                        trg.Start();
                        try
                        {
                            // One change tracker is shared by all subsystems. Cut and move run per
                            // subsystem in list order, and joining runs once after every subsystem
                            // has moved.
                            VerifyClashesSolve changes = new VerifyClashesSolve(BendingResponse);
                            foreach (BendingSystem subsystem in BendingResponse)
                            {
                                BendExecutors.MakeCutPoint(doc, subsystem, changes);
                                BendExecutors.MovingElementStep(doc, subsystem, changes, 5);
                            }
                            BendExecutors.JoiningElementStep(doc, changes);

                            result.ChangedElements = changes.GetFinalChange();
                            result.Success = true;
                            // Assimilate merges all inner transactions into one undo step. On any
                            // exception the group is rolled back and the exception rethrown to the
                            // outer catch, which only logs it.
                            trg.Assimilate();
                            InputOutput.Log($"MeldalorBending: bending action {BendingActionNos} completed.");
                        }
                        catch
                        {
                            trg.RollBack();
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error in MeldalorBending: " + ex.Message);
            }

            // Every path calls onDone exactly once. The early returns call it before returning.
            onDone?.Invoke(result);
        }

        public string GetName()
        {
            return "Meldalor Bending";
        }
    }
}
