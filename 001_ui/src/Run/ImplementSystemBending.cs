using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DataStructure;

namespace Run
{
    /// <summary>
    /// Applies bending systems to the active document from outside the Revit API context
    /// (raised through an ExternalEvent); the work is done by <see cref="ImplementMidenexSystemBending.SystemBend3"/>.
    /// </summary>
    public class ImplementSystemBending : IExternalEventHandler
    {
        /// <summary>
        /// Set by the code that raises the ExternalEvent. Execute reads it when Revit runs the
        /// handler.
        /// </summary>
        public List<BendingSystem> BendingSystems { get; set; }

        public void Execute(UIApplication app)
        {
            Document doc = app?.ActiveUIDocument?.Document;
            // A missing document or an empty list is logged and nothing else is touched.
            if (doc == null || BendingSystems == null || BendingSystems.Count == 0)
            {
                InputOutput.Log("ImplementSystemBending: no document or no bending systems to apply.");
                return;
            }

            // Both statics are set before SystemBend3 runs, so code that reads them during the
            // bend sees this run's mode and document.
            FailureTrackingPreprocessor.MoveOrBend = "BEND";
            @global.doc = doc;
            try
            {
                new ImplementMidenexSystemBending().SystemBend3(BendingSystems, doc);
            }
            catch (Exception ex)
            {
                // Exceptions end here. The full exception is logged and only its message is shown.
                InputOutput.Log("ImplementSystemBending: " + ex);
                TaskDialog.Show("Error", ex.Message);
            }
        }

        public string GetName()
        {
            return "Implement System Bending";
        }
    }
}
