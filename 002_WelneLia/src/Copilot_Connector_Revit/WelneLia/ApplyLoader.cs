using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace BelmeBex
{
    // Applies a planned Move/Bend through the 001_ui apply code. That code is not
    // loaded yet, so every request is answered with the reason.
    internal static class ApplyLoader
    {
        const string NotLoaded = "The 001_ui apply code is not loaded yet, so moves and bends cannot be applied.";

        public static object Describe() => "not loaded: " + NotLoaded;

        public static string Run(Document document, string body) => Json.Serialize(new Dictionary<string, object>
        {
            ["success"] = false,
            ["error"] = NotLoaded,
        });
    }
}
