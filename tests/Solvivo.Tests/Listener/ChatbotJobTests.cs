/*
 * Sends chatbot requests to the listener server on port 5055, which the connector add-in starts
 * inside a HostRun, and checks status codes, JSON answers and model changes. Chat builds each POST
 * with a Type and a PayloadJson. Printed captures console output for checks on dialogs and command
 * failures. Other tests cover a missing model, a request from a browser, a port already taken,
 * shutdown and the add-in manifest's commands.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Autodesk.Revit.DB;
using Xunit;

// The listener's chatbot server on localhost:5055, started by the connector add-in in the host example
[Collection("ports")]
public class ChatbotJobTests
{
    const string Pipe = "3f2a9c4e-1b6d-4e8f-a7c2-8d9e0f1a2b3c-000003e9";
    const string Duct = "7a1b2c3d-5e6f-4a8b-9c0d-1e2f3a4b5c6d-000007d1";
    static readonly HttpClient Client = new HttpClient();

    internal static (int Status, string Body) Chat(string type, string payload = null, string origin = null)
    {
        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:5055/");
        request.Headers.Host = "localhost:5055";
        if (origin != null) request.Headers.Add("Origin", origin);
        // A null payload is sent as a JSON null for PayloadJson.
        JsonObject body = new JsonObject { ["Type"] = type, ["PayloadJson"] = payload };
        request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = Client.Send(request);
        return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
    }

    // What the host and the stand-in print while the action runs
    internal static string Printed(Action action, string awaited)
    {
        TextWriter console = Console.Out;
        StringWriter printed = new StringWriter();
        // The writer is wrapped as synchronized because the host and the server threads may print
        // at the same time.
        Console.SetOut(TextWriter.Synchronized(printed));
        try
        {
            action();
            // Polls up to 100 times at 50 ms, about 5 seconds, for the awaited text. Output is
            // returned even when the text never appears, so the assertion that follows reports
            // what was printed.
            for (int i = 0; i < 100 && !printed.ToString().Contains(awaited); i++) Thread.Sleep(50);
            return printed.ToString();
        }
        finally { Console.SetOut(console); }
    }

    [Fact]
    public void HelloWorld_is_queued_and_shows_the_dialog()
    {
        using HostRun run = new HostRun();
        (int, string) answer = default;
        // The request only queues the job; the dialog text is printed later, which is why Printed
        // waits for it.
        string printed = Printed(() => answer = Chat("HelloWorld"), "hello_world");
        Assert.Equal((200, "{\"status\":\"queued\"}"), answer);
        Assert.Contains("TaskDialog [SOLVIVO] hello_world", printed);
    }

    [Fact]
    public void GetData_answers_the_elements_and_their_connections()
    {
        using HostRun run = new HostRun();
        var (status, body) = Chat("GetData");
        Assert.Equal(200, status);
        JsonNode data = JsonNode.Parse(body);
        Assert.Equal(4, data["elements"].AsArray().Count);
        Assert.Equal(Duct, data["elements"][2]["uniqueId"].GetValue<string>());
        // 12192 mm is the 40 ft pipe listed first.
        Assert.Equal(12192.0, data["elements"][0]["length"].GetValue<double>(), 3);
        Assert.NotNull(data["connections"]);
    }

    [Fact]
    public void MoveElement_moves_the_element_by_the_vector_in_feet()
    {
        using HostRun run = new HostRun();
        var (status, body) = Chat("MoveElement", "{\"ElementUniqueId\":\"" + Duct + "\",\"X\":1,\"Z\":2}");
        Assert.Equal(200, status);
        Assert.Equal("moved", JsonNode.Parse(body)["action"].GetValue<string>());
        BoundingBoxXYZ box = run.Host.Application.ActiveUIDocument.Document.GetElement(Duct).get_BoundingBox(null);
        // The duct's min corner starts at (19, 0, 9.5) ft; adding X 1 and Z 2 gives (20, 0, 11.5),
        // and Y is left unchanged.
        Assert.Equal((20.0, 0.0, 11.5), (box.Min.X, box.Min.Y, box.Min.Z));
    }

    [Fact]
    public void ClashDetection_finds_the_crossing_pair_at_the_asked_severity()
    {
        using HostRun run = new HostRun();
        var (status, body) = Chat("ClashDetection", "{\"SeverityMM\":5}");
        Assert.Equal(200, status);
        JsonNode answer = JsonNode.Parse(body);
        Assert.Equal(5.0, answer["severity"].GetValue<double>());
        Assert.Equal(1, answer["clashCount"].GetValue<int>());
        JsonNode clash = answer["clashes"][0];
        // Clash ids carry the model name as a prefix, with the pipe first and the duct second.
        Assert.Equal("Sample::" + Pipe, clash["Element1Uid"].GetValue<string>());
        Assert.Equal("Sample::" + Duct, clash["Element2Uid"].GetValue<string>());
        // The reported overlap must exceed the asked severity of 5 mm.
        Assert.True(clash["SeverityMm"].GetValue<double>() > 5);
    }

    [Theory]
    [InlineData("{\"command\":\"GetElementCount\"}", 200, "\"elementCount\":5")]
    [InlineData("{\"command\":\"Nope\"}", 500, "{\"success\":false,\"message\":\"Unsupported plugin command: Nope\"}")]
    public void ExecutePluginCommand_runs_a_known_command_and_refuses_others(string payload, int expected, string answer)
    {
        using HostRun run = new HostRun();
        // An unknown plugin command is answered with status 500 and a JSON message naming it.
        var (status, body) = Chat("ExecutePluginCommand", payload);
        Assert.Equal(expected, status);
        Assert.Contains(answer, body);
    }

    [Fact]
    public void With_no_model_open_a_request_is_answered_with_an_error()
    {
        using HostRun run = new HostRun(openModel: false);
        Assert.Equal(500, Chat("GetData").Status);
    }

    [Fact]
    public void A_request_from_a_browser_is_refused()
    {
        using HostRun run = new HostRun();
        // Any Origin header makes the server answer 403.
        Assert.Equal(403, Chat("GetData", null, "https://example.com").Status);
    }

    [Fact]
    public void With_5055_taken_the_status_says_why_and_the_apply_code_still_loads()
    {
        using HttpListener holder = new HttpListener();
        // Holding 5055 with another listener stops the chatbot server from starting. The status
        // endpoint must still answer and show the apply DLL as loaded.
        holder.Prefixes.Add("http://localhost:5055/");
        holder.Start();
        using HostRun run = new HostRun();
        var (_, body) = run.Send("GET", "/");
        Assert.StartsWith("not running: ", body["listener"].GetValue<string>());
        Assert.StartsWith("loaded: ", body["applyDll"].GetValue<string>());
    }

    [Fact]
    public void Shutdown_closes_5055()
    {
        // No using here, because Dispose is called in the middle of the test. After it, connecting
        // to 5055 must fail.
        HostRun run = new HostRun();
        Assert.Equal(200, Chat("GetData").Status);
        run.Dispose();
        using TcpClient client = new TcpClient();
        Assert.ThrowsAny<SocketException>(() => client.Connect("127.0.0.1", 5055));
    }

    [Fact]
    public void The_chatbot_command_finds_the_server_the_connector_started()
    {
        using HostRun run = new HostRun();
        Autodesk.Revit.UI.Result result = default;
        // The command must find the server the connector started, not start a second one. GetData
        // still works afterwards.
        string printed = Printed(() => result = run.Host.RunCommand("MCP.chatbot"), "MCP.chatbot: ");
        Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, result);
        Assert.Contains("TaskDialog [SOLVIVO] Chatbot server is already running.", printed);
        Assert.Equal(200, Chat("GetData").Status);
    }

    // The manifest beside WelneLia.addin registers the listener's commands: each is found and runs
    // into its window (Login form, wizard, Samroc panel), which cannot open here
    [Theory]
    [InlineData("Run.Login", "at Run.Login.Execute")]
    [InlineData("RevitPlugin.features.ClashResolutionCommand", "at RevitPlugin.features.ClashResolutionCommand.Execute")]
    [InlineData("RevitPlugin.features.ProjectConfigurationCommand", "at RevitPlugin.features.WizardIntegration.LaunchProjectConfigOnlyWizard")]
    public void The_manifest_commands_run_from_the_host(string command, string reached)
    {
        using HostRun run = new HostRun();
        // Each command is expected to fail with FileNotFoundException when it reaches its window.
        // The printed stack shows how far it ran.
        string printed = Printed(() => run.Host.RunCommand(command), command);
        Assert.Contains(command + " failed: System.IO.FileNotFoundException", printed);
        Assert.Contains(reached, printed);
    }
}
