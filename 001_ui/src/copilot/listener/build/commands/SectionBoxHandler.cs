using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Run
{
    /// <summary>
    /// Turns on the section box of the active 3D view and sets it to <see cref="SectionBox"/>
    /// (raised through an ExternalEvent).
    /// </summary>
    public class SectionBoxHandler : IExternalEventHandler
    {
        /// <summary>
        /// The box to set, in the coordinates of the active document (feet).
        /// </summary>
        public BoundingBoxXYZ SectionBox { get; set; }

        public void Execute(UIApplication app)
        {
            Document doc = app?.ActiveUIDocument?.Document;
            if (doc?.ActiveView is not View3D view3D)
            {
                TaskDialog.Show("Section Box", "Please open a 3D view.");
                return;
            }
            if (SectionBox == null)
            {
                InputOutput.Log("SectionBoxHandler: no section box to set.");
                return;
            }

            using (Transaction t = new Transaction(doc, "Set Section Box"))
            {
                try
                {
                    t.Start();
                    view3D.IsSectionBoxActive = true;
                    view3D.SetSectionBox(SectionBox);
                    t.Commit();
                }
                catch (Exception ex)
                {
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
