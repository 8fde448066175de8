// Host example: plays Revit's part for the add-ins (not Revit).
//   RevitHost --addins <folder> [--model <model.json>] [--command <Namespace.Class>]...
// Loads the .addin manifests of the folder and starts their applications, opens the model
// as the active document, runs the commands, then idles (raising pending external events)
// until its standard input closes, and shuts the applications down.
using System;
using System.Collections.Generic;
using System.Threading;

public static class Program
{
    public static int Main(string[] args)
    {
        string addins = null, model = null;
        List<string> commands = new List<string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--addins") addins = args[i + 1];
            else if (args[i] == "--model") model = args[i + 1];
            else if (args[i] == "--command") commands.Add(args[i + 1]);
            else addins = null;
        }
        if (addins == null || args.Length % 2 != 0)
        {
            Console.Error.WriteLine("usage: RevitHost --addins <folder> [--model <model.json>] [--command <Namespace.Class>]...");
            return 2;
        }
        RevitHost.Host host = new RevitHost.Host();
        host.LoadAddIns(addins);
        if (model != null) host.Open(model);
        foreach (string command in commands) host.RunCommand(command);

        using (CancellationTokenSource stop = new CancellationTokenSource())
        {
            new Thread(() => { Console.In.ReadToEnd(); stop.Cancel(); }) { IsBackground = true }.Start();
            Console.WriteLine("Idle. Close standard input (Ctrl+D) to shut down.");
            host.Pump(stop.Token);
        }
        host.Shutdown();
        return 0;
    }
}
