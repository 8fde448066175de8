/*
 * Runs named commands from a JSON payload. Execute checks the application, document and payload,
 * deserializes the command name and arguments, looks the name up in a fixed table, and returns the
 * handler's JSON string. A missing or unknown name throws, and the caller forwards the exception.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MCP.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MCP
{
    public static class PluginCommandExecutor
    {
        private delegate string PluginCommand(JObject args, UIApplication app, Document doc);

        /// <summary>
        /// Names match case-insensitively, so getelementcount finds GetElementCount.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, PluginCommand> Commands =
            new Dictionary<string, PluginCommand>(StringComparer.OrdinalIgnoreCase)
            {
                ["HelloWorld"] = ExecuteHelloWorld,
                ["GetElementCount"] = GetElementCount
            };

        public static string Execute(string payloadJson, UIApplication app, Document doc)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (string.IsNullOrWhiteSpace(payloadJson))
                throw new ArgumentException("ExecutePluginCommand payload is required.");

            var request = JsonConvert.DeserializeObject<PluginCommandRequest>(payloadJson);
            if (request == null || string.IsNullOrWhiteSpace(request.CommandName))
                throw new ArgumentException("ExecutePluginCommand requires a command or code value.");

            if (!Commands.TryGetValue(request.CommandName, out var command))
                throw new InvalidOperationException("Unsupported plugin command: " + request.CommandName);

            // Missing Args become an empty object, so handlers can read values without null
            // checks.
            return command(request.Args ?? new JObject(), app, doc);
        }

        private static string ExecuteHelloWorld(JObject args, UIApplication app, Document doc)
        {
            // A missing or blank message argument falls back to hello_world.
            var text = args.Value<string>("message");
            if (string.IsNullOrWhiteSpace(text))
                text = "hello_world";

            // Modal, so this call returns only after the dialog is closed.
            TaskDialog.Show("SOLVIVO", text);

            return JsonConvert.SerializeObject(new
            {
                success = true,
                action = "HelloWorld",
                data = text
            });
        }

        private static string GetElementCount(JObject args, UIApplication app, Document doc)
        {
            // Counts every non-type element in the given document only; elements inside linked
            // documents are not included.
            var count = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .GetElementCount();

            return JsonConvert.SerializeObject(new
            {
                success = true,
                action = "GetElementCount",
                elementCount = count
            });
        }
    }
}
