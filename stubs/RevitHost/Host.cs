// Host example: plays Revit's part for the add-ins (not Revit). Program.cs drives it from the
// command line; tests drive it in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    /// <summary>
    /// Plays Revit's part for add-ins in one process. LoadAddIns reads the folder's .addin
    /// manifests in file-name order and loads each named assembly once, by full path, into a single
    /// shared load context. It registers Command entries and starts Application entries, printing a
    /// failure rather than throwing. RunCommand runs a registered class or any matching class of a
    /// loaded assembly. Idle runs raised external events, and Pump calls it every 20 ms until
    /// stopped. Shutdown calls OnShutdown in reverse start order. The context hands RevitAPI and
    /// RevitAPIUI back to the host, so every add-in sees the host's copy.
    /// </summary>
    public sealed class Host
    {
        readonly List<IExternalApplication> _applications = new List<IExternalApplication>();
        readonly Dictionary<string, Type> _commands = new Dictionary<string, Type>();
        readonly Dictionary<string, Assembly> _assemblies = new Dictionary<string, Assembly>();
        readonly AddInContext _context = new AddInContext();

        public UIApplication Application { get; } = new UIApplication();
        public UIControlledApplication Controlled { get; } = new UIControlledApplication();

        // Reads the .addin manifests of the folder: starts each application, registers each command
        public void LoadAddIns(string folder)
        {
            foreach (string manifest in Directory.GetFiles(folder, "*.addin").OrderBy(f => f))
                foreach (XElement addIn in XDocument.Load(manifest).Root.Elements("AddIn"))
                {
                    string kind = (string)addIn.Attribute("Type");
                    string className = ((string)addIn.Element("FullClassName"))?.Trim();
                    string assembly = ((string)addIn.Element("Assembly"))?.Trim().Replace('\\', Path.DirectorySeparatorChar);
                    try
                    {
                        Type type = Load(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifest)), assembly))
                            .GetType(className, throwOnError: true);
                        if (kind == "Command") { _commands[className] = type; continue; }
                        if (kind != "Application") continue;
                        IExternalApplication application = (IExternalApplication)Activator.CreateInstance(type);
                        Console.WriteLine(className + ".OnStartup: " + application.OnStartup(Controlled));
                        _applications.Add(application);
                    }
                    catch (Exception error)
                    {
                        Console.WriteLine(Path.GetFileName(manifest) + ": " + className + " not loaded: " + error.Message);
                    }
                }
        }

        public UIDocument Open(string modelPath) => Application.OpenAndActivateDocument(modelPath);

        // A command from a manifest, or any command class of a loaded add-in assembly
        public Result RunCommand(string className)
        {
            Type type = _commands.TryGetValue(className, out Type listed) ? listed
                : _assemblies.Values.Select(a => a.GetType(className)).FirstOrDefault(t => t != null);
            if (type == null)
            {
                Console.WriteLine(className + ": no such command in the loaded add-ins");
                return Result.Failed;
            }
            string message = "";
            try
            {
                IExternalCommand command = (IExternalCommand)Activator.CreateInstance(type);
                Result result = command.Execute(new ExternalCommandData(Application), ref message, new ElementSet());
                Console.WriteLine(className + ": " + result + (message.Length > 0 ? " (" + message + ")" : ""));
                return result;
            }
            catch (Exception error)
            {
                Console.WriteLine(className + " failed: " + error);
                return Result.Failed;
            }
        }

        // Revit's idle time: runs the external events raised since the last call
        public int Idle() => ExternalEvent.RaisePending(Application);

        // The API thread: idles until stopped
        public void Pump(CancellationToken stop)
        {
            while (!stop.IsCancellationRequested)
            {
                Idle();
                stop.WaitHandle.WaitOne(20);
            }
        }

        public void Shutdown()
        {
            for (int i = _applications.Count - 1; i >= 0; i--)
            {
                try { Console.WriteLine(_applications[i].GetType().FullName + ".OnShutdown: " + _applications[i].OnShutdown(Controlled)); }
                catch (Exception error) { Console.WriteLine(_applications[i].GetType().FullName + ".OnShutdown failed: " + error); }
            }
            _applications.Clear();
        }

        Assembly Load(string path)
        {
            path = Path.GetFullPath(path);
            if (!_assemblies.TryGetValue(path, out Assembly assembly))
                _assemblies[path] = assembly = _context.Add(path);
            return assembly;
        }

        // All add-ins load into one context, as in Revit, each resolving its dependencies from its own
        // folder; the Revit API (and the framework) come from the host, so there is one RevitAPI for all
        sealed class AddInContext : AssemblyLoadContext
        {
            readonly List<(AssemblyDependencyResolver Resolver, string Folder)> _folders = new List<(AssemblyDependencyResolver, string)>();

            public AddInContext() : base("AddIns") { }

            public Assembly Add(string path)
            {
                AssemblyDependencyResolver resolver = null;
                try { resolver = new AssemblyDependencyResolver(path); }
                catch (Exception) { /* no .deps.json: the folder alone */ }
                _folders.Add((resolver, Path.GetDirectoryName(path)));
                string name = AssemblyName.GetAssemblyName(path).Name;
                return Assemblies.FirstOrDefault(a => a.GetName().Name == name) ?? LoadFromAssemblyPath(path);
            }

            protected override Assembly Load(AssemblyName name)
            {
                if (name.Name == "RevitAPI" || name.Name == "RevitAPIUI") return null;
                foreach (var (resolver, folder) in _folders)
                {
                    string path = resolver?.ResolveAssemblyToPath(name) ?? Path.Combine(folder, name.Name + ".dll");
                    if (File.Exists(path)) return LoadFromAssemblyPath(path);
                }
                return null;
            }
        }
    }
}
