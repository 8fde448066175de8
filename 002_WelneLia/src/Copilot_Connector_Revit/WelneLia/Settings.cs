using System;
using System.IO;

namespace BelmeBex
{
    // Where this install lives: the server\ and docs\ folders next to the add-in,
    // overridable in the JSON beside it. A missing or unreadable file gives the defaults
    internal static class Settings
    {
        static readonly System.Collections.Generic.Dictionary<string, object> Values = Load();

        public static bool Ribbon => Values.TryGetValue("ribbon", out var value) && value is bool flag && flag;

        // Claude Desktop spawns this directly with -I -m solvivo_mcp and no shell
        public static string Server => Resolve("server", @"..\server\python.exe");
        public static string Guide => Resolve("guide", @"..\docs\Quick start.html");

        static string Resolve(string key, string fallback)
        {
            string relative = Values.TryGetValue(key, out var value) && value is string text && text.Length > 0
                ? text : fallback;
            return Path.GetFullPath(Path.Combine(ConnectorApp.Folder, relative));
        }

        static System.Collections.Generic.Dictionary<string, object> Load()
        {
            try
            {
                string path = Path.Combine(ConnectorApp.Folder, "WelneLia.json");
                if (!File.Exists(path)) return new System.Collections.Generic.Dictionary<string, object>();
                return Json.ParseObject(File.ReadAllText(path))
                    ?? new System.Collections.Generic.Dictionary<string, object>();
            }
            catch (Exception)
            {
                return new System.Collections.Generic.Dictionary<string, object>();
            }
        }
    }
}
