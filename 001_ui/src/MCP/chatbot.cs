/*
 * Revit command that starts the chatbot server once. It creates the event handler, an
 * ExternalEvent bound to that handler, and a server given both, and stores them in static fields
 * that outlive the command.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Cymevio.Core.Api;
using Cymevio.Core.DTO;
using MCP.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitPlugin.commands.DataExtraction;
using System.IO;

namespace MCP
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class chatbot : IExternalCommand
    {
        private static ExternalEvent _externalEvent;
        private static ChatbotExternalEventHandler _handler;
        internal static ChatbotServer _server;
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // Running the command again while the server field is set only reports that the server
            // is already running.
            if (_server != null)
            {
                TaskDialog.Show("SOLVIVO", "Chatbot server is already running.");
                return Result.Succeeded;
            }

            _handler = new ChatbotExternalEventHandler();
            // Created here because Revit allows ExternalEvent.Create only from a valid API
            // context, such as a command's Execute.
            _externalEvent = ExternalEvent.Create(_handler);

            _server = new ChatbotServer(_handler, _externalEvent);
            _server.Start();

            TaskDialog.Show("SOLVIVO", "Chatbot server started.");
            return Result.Succeeded;
        }
    }
}
