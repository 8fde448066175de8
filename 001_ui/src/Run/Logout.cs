/*
 * A Revit command that logs out by deleting the stored "RevitUserToken" credential and clearing
 * the session token. If nothing is stored, it shows an error and returns Failed, so the outcome
 * tells the user whether anything was actually removed.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using System.Windows;
using CredentialManagement;

namespace Run
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Logout : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (var cred = new Credential())
            {
                cred.Target = "RevitUserToken";
                // The session token is cleared only when a stored credential was found.
                if (cred.Load())
                {
                    cred.Delete();
                    SessionManager.ClearSessionJwtToken();
                }
                else
                {
                    System.Windows.MessageBox.Show("Please login first", "Error");
                    return Autodesk.Revit.UI.Result.Failed;
                }
            }
            System.Windows.MessageBox.Show("You have been logged out.");
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
