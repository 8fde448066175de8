using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Run
{
    /// <summary>
    /// Turns on the section box of the active 3D view and sets it to the section box saved in
    /// <see cref="GlobalData.SectionBoxInstance"/> (raised through an ExternalEvent).
    /// </summary>
    public class SectionBoxHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            Document doc = app?.ActiveUIDocument?.Document;
            // Only a 3D view has a section box. No open document, or any other view, stops here
            // with a message and nothing is changed.
            if (doc?.ActiveView is not View3D view3D)
            {
                TaskDialog.Show("Section Box", "Please open a 3D view.");
                return;
            }
            BoundingBoxXYZ sectionBox = GlobalData.SectionBoxInstance;
            if (sectionBox == null)
            {
                InputOutput.Log("SectionBoxHandler: no section box to set.");
                return;
            }

            // Revit allows model changes only inside a transaction. Execute runs from the
            // ExternalEvent, so one can be started here.
            using (Transaction t = new Transaction(doc, "Set Section Box"))
            {
                try
                {
                    t.Start();
                    view3D.IsSectionBoxActive = true;
                    view3D.SetSectionBox(sectionBox);
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Rolled back only if Start succeeded. The error is logged, not shown to the
                    // user.
                    if (t.HasStarted()) t.RollBack();
                    InputOutput.Log("SectionBoxHandler: " + ex.Message);
                }
            }
        }

        public string GetName()
        {
            return "Set Section Box";
        }
    }
}
