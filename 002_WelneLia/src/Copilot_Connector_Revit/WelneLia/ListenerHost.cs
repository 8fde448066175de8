using System.IO;

namespace BelmeBex
{
    // Starts and stops the listener (the 001_ui build in the listener folder beside
    // the add-in). The 001_ui listener does not build yet, so for now Start only
    // looks for it and Status says what it found. Status is read from any thread.
    internal static class ListenerHost
    {
        public const string AssemblyName = "RevitPlugin_Solvivo_rest.dll";

        static volatile string _status = "not started";

        public static string Status => _status;

        public static void Start(string folder)
        {
            string assembly = Path.Combine(folder, AssemblyName);
            _status = !Directory.Exists(folder) ? "not there yet: no listener folder at " + folder
                : !File.Exists(assembly) ? "not there yet: " + assembly + " is missing"
                : "found at " + assembly + ", but starting it is not supported yet";
            MoveApplyService.Log("Listener: " + _status);
        }

        public static void Stop() => _status = "stopped";
    }
}
