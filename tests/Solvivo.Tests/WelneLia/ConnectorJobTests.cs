/*
 * Drives the WelneLia connector through HostRun. Each test starts the host with the add-ins and
 * sample model, sends HTTP requests to the port read from the instance file, and disposes the run.
 * The "ports" collection runs these one at a time because every run binds a port, starting from
 * 5056.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Autodesk.Revit.DB;
using Xunit;

// The connector's jobs, run from the host example with the add-in's manifest and the sample model
[Collection("ports")]
public class ConnectorJobTests
{
    /// <summary>
    /// Unique ids from the sample model. The show-elements test sends both and expects elements
    /// 1001 and 2001 to end up selected.
    /// </summary>
    const string Pipe = "3f2a9c4e-1b6d-4e8f-a7c2-8d9e0f1a2b3c-000003e9";
    const string Duct = "7a1b2c3d-5e6f-4a8b-9c0d-1e2f3a4b5c6d-000007d1";

    [Theory]
    [InlineData(false, 5056)]
    [InlineData(true, 5057)]
    public void Start_listens_on_the_first_free_port_and_writes_the_instance_file(bool hold5056, int expected)
    {
        using HttpListener holder = new HttpListener();
        holder.Prefixes.Add("http://localhost:5056/");
        // While another listener holds 5056, the connector must move on to 5057. The holder is
        // declared first, so it is disposed after the run.
        if (hold5056) holder.Start();
        using HostRun run = new HostRun();
        Assert.Equal(expected, run.Port);
        Assert.Contains("\"host\": \"WelneLia\"", File.ReadAllText(HostRun.InstanceFile));
    }

    [Fact]
    public void Get_answers_the_status()
    {
        using HostRun run = new HostRun();
        var (status, body) = run.Send("GET", "/");
        Assert.Equal(200, status);
        Assert.True(body["success"].GetValue<bool>());
        Assert.Equal("WelneLia", body["host"].GetValue<string>());
        Assert.StartsWith("loaded", body["applyDll"].GetValue<string>());
        Assert.StartsWith("running", body["listener"].GetValue<string>());
        Assert.Equal(System.Environment.ProcessId, body["pid"].GetValue<int>());
        Assert.NotNull(body["service"]);
    }

    [Fact]
    public void Show_elements_selects_them_and_names_the_missing()
    {
        using HostRun run = new HostRun();
        var (status, body) = run.Send("POST", "/apply-move",
            "{\"action\":\"show-elements\",\"uids\":[\"" + Pipe + "\",\"Sample::" + Duct + "\",\"gone\"]}");
        Assert.Equal(200, status);
        Assert.Equal(2, body["shown"].AsArray().Count);
        Assert.Equal("gone", body["missing"][0].GetValue<string>());
        var selected = run.Host.Application.ActiveUIDocument.Selection.GetElementIds().Select(id => id.Value);
        Assert.Equal(new long[] { 1001, 2001 }, selected);
    }

    /// <summary>
    /// The rows are a foreign Origin, a non-JSON content type, an unknown path and truncated JSON.
    /// Every refusal still answers with a JSON body whose success is false.
    /// </summary>
    [Theory]
    [InlineData("GET", "/", null, "application/json", "https://example.com", 403)]
    [InlineData("POST", "/apply-move", "uids", "text/plain", null, 403)]
    [InlineData("POST", "/other", "{}", "application/json", null, 404)]
    [InlineData("POST", "/apply-move", "{\"action\":", "application/json", null, 400)]
    public void Refuses(string method, string path, string body, string type, string origin, int expected)
    {
        using HostRun run = new HostRun();
        var (status, answer) = run.Send(method, path, body, type, origin);
        Assert.Equal(expected, status);
        Assert.False(answer["success"].GetValue<bool>());
    }

    [Fact]
    public void Shutdown_removes_the_instance_file_and_closes_the_port()
    {
        // Not wrapped in using, so Dispose is called explicitly before the checks, after which
        // connecting to the old port must fail.
        HostRun run = new HostRun();
        int port = run.Port;
        run.Dispose();
        Assert.False(File.Exists(HostRun.InstanceFile));
        using TcpClient client = new TcpClient();
        Assert.ThrowsAny<SocketException>(() => client.Connect("127.0.0.1", port));
    }
}
