using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using MCP;
using Run.Services.LicensingServer;
using Run.UI.Forms;

namespace BelmeBex
{
    // Starts and stops the listener (the 001_ui build in the listener folder beside
    // the add-in): its chatbot server on localhost:5055, started as the MCP.chatbot command
    // starts it and kept as that command's server, and its licence session. Status is read from any thread.
    internal static class ListenerHost
    {
        public const string AssemblyName = "RevitPlugin_Solvivo_rest.dll";

        static volatile string _status = "not started";
        static string _folder;
        static IDisposable _event;

        public static string Status => _status;

        // The listener assembly once loaded from the listener folder
        public static Assembly Listener { get; private set; }

        public static void Start(string folder)
        {
            string assembly = Path.Combine(folder, AssemblyName);
            try
            {
                if (!File.Exists(assembly))
                    _status = "not there: " + assembly + " is missing";
                else
                {
                    Load(folder, assembly);
                    StartServer();
                    _status = "running: chatbot server on http://localhost:5055/ from " + assembly;
                }
            }
            catch (Exception error)
            {
                _status = "not running: " + error.Message;
            }
            MoveApplyService.Log("Listener: " + _status);
            if (Listener == null) return;
            // A licence that cannot start never stops the chatbot server
            try { StartLicence(); }
            catch (Exception error) { MoveApplyService.Log("Listener: licence not started: " + error.Message); }
        }

        public static void Stop()
        {
            try
            {
                if (Listener != null)
                {
                    StopServer();
                    StopLicence();
                }
            }
            catch (Exception error) { MoveApplyService.Log("Listener: stop: " + error.Message); }
            _event = null;
            _status = "stopped";
        }

        // The listener and its dependencies load into this add-in's context from the
        // listener folder, before any code touching their types runs
        static void Load(string folder, string assembly)
        {
            AssemblyLoadContext context = AssemblyLoadContext.GetLoadContext(typeof(ListenerHost).Assembly);
            if (_folder == null)
                context.Resolving += (loader, name) =>
                {
                    string path = Path.Combine(_folder, name.Name + ".dll");
                    return File.Exists(path) ? loader.LoadFromAssemblyPath(path) : null;
                };
            _folder = folder;
            Listener = context.Assemblies.FirstOrDefault(a => a.GetName().Name == Path.GetFileNameWithoutExtension(AssemblyName))
                ?? context.LoadFromAssemblyPath(assembly);
        }

        // As MCP.chatbot starts it, without the dialog
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StartServer()
        {
            ChatbotExternalEventHandler handler = new ChatbotExternalEventHandler();
            ExternalEvent externalEvent = ExternalEvent.Create(handler);
            ChatbotServer server = new ChatbotServer(handler, externalEvent);
            try { server.Start(); }
            catch (Exception)
            {
                server.Dispose();
                externalEvent.Dispose();
                throw;
            }
            chatbot._server = server;
            _event = externalEvent;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StopServer()
        {
            chatbot._server?.Dispose();
            chatbot._server = null;
            _event?.Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StartLicence()
        {
            if (LicenseManager.Instance.OnPluginStartup().GetAwaiter().GetResult()) return;
            using (LicenseClient stored = new LicenseClient(null, string.Empty, string.Empty, string.Empty))
                if (stored.HasStoredActivation) return; // the manager logged why its session did not start
            Activate();
        }

        // No activation stored: ask for the licence key and secret, then sign in
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Activate()
        {
            using (LocalLicenseActivationForm form = new LocalLicenseActivationForm())
            {
                if (form.ShowDialog() != DialogResult.OK) return;
                LicenseManager.Instance.SetCredentials(form.LicenseKey, form.SecretKey);
            }
            var (success, error) = LicenseManager.Instance.LoginAsync().GetAwaiter().GetResult();
            if (!success) Autodesk.Revit.UI.TaskDialog.Show("MELDALOR", error);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StopLicence() => LicenseManager.Instance.OnPluginShutdown().GetAwaiter().GetResult();
    }
}
