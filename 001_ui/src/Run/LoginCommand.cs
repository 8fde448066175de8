/*
 * Shows the login form modally and returns Succeeded to Revit only when it ends logged in; any
 * other way of closing it returns Cancelled.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;

namespace Run
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Login : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (var form = new LoginForm())
            {
                form.ShowDialog();
                return form.IsLoggedIn ? Result.Succeeded : Result.Cancelled;
            }
        }
    }
}
