using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

// The host example run in-process, as the program runs it: the add-ins of the WelneLia build
// output, the sample model, the idle loop on its own ("API") thread. Dispose shuts it down.
public sealed class HostRun : IDisposable
{
    /// <summary>
    /// The search walks up from the output folder to the one holding SOLVIVO.slnx. If none holds
    /// it, GetDirectoryName returns null at the filesystem root and Path.Combine throws.
    /// </summary>
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// The file is keyed by this process's id, so parallel test processes read their own port.
    /// </summary>
    public static readonly string InstanceFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelmeBex", "instances",
        Environment.ProcessId + ".json");

    public readonly RevitHost.Host Host = new RevitHost.Host();
    readonly CancellationTokenSource _stop = new CancellationTokenSource();
    readonly Thread _api;
    static readonly HttpClient Client = new HttpClient();

    public HostRun(bool openModel = true)
    {
        // Same configuration and framework folders as this test build
        string output = Path.GetRelativePath(Path.Combine(Root, "tests", "Solvivo.Tests"), AppContext.BaseDirectory);
        Host.LoadAddIns(Path.Combine(Root, "002_WelneLia", "src", "Copilot_Connector_Revit", "WelneLia", output));
        if (openModel) Host.Open(Path.Combine(Root, "stubs", "models", "sample.json"));
        // The idle loop keeps pumping until _stop is cancelled in Dispose.
        _api = new Thread(() => Host.Pump(_stop.Token));
        _api.Start();
    }

    /// <summary>
    /// The port is read from the instance file on every request, never cached.
    /// </summary>
    public int Port => JsonNode.Parse(File.ReadAllText(InstanceFile))["port"].GetValue<int>();

    public (int Status, JsonNode Body) Send(string method, string path, string body = null,
        string type = "application/json", string origin = null)
    {
        HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + Port + path);
        request.Headers.Host = "localhost:" + Port;
        if (origin != null) request.Headers.Add("Origin", origin);
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, type);
        using HttpResponseMessage response = Client.Send(request);
        // The body must be JSON. An empty or non-JSON response makes JsonNode.Parse throw.
        return ((int)response.StatusCode, JsonNode.Parse(response.Content.ReadAsStringAsync().Result));
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        // The pump thread is joined before Shutdown, so the host is never shut down while it still
        // pumps.
        _api.Join();
        Host.Shutdown();
    }

    static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "SOLVIVO.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/', '\\')));
}

// Tests that open ports run one at a time
[CollectionDefinition("ports", DisableParallelization = true)]
public class PortsCollection { }
