/*
 * Posts move and bend plans to the apply service's /apply-move endpoint and checks what changes in
 * the host's active model and journal. Each test starts its own HostRun, which gives a host with
 * the add-ins loaded and a model open. The run's Send returns the HTTP status and the parsed JSON
 * body. Unusable plans are answered with status 200, success false and a reason. The last test
 * builds a host by hand with no model, so the same request can be tried before any document
 * exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Autodesk.Revit.DB;
using Xunit;

// The apply service's /apply-move joined to the listener's move and bend code
[Collection("ports")]
public class ApplyJobTests
{
    const string Duct = "7a1b2c3d-5e6f-4a8b-9c0d-1e2f3a4b5c6d-000007d1";
    static readonly string Data = Path.Combine(HostRun.Root, "tests", "Solvivo.Tests", "Listener");

    // The duct's box (mm) raised to MinZ 3500: moved by 604.4 mm
    const string MovePlan = "{\"action\":\"move\",\"Coordinates\":{\"" + Duct + "\":"
        + "{\"MinX\":5791.2,\"MinY\":0,\"MinZ\":3500,\"MaxX\":6400.8,\"MaxY\":3048,\"MaxZ\":3804.8}}}";

    /// <summary>
    /// Bounding boxes come back in feet, so tests compare against millimetre values divided by
    /// 304.8.
    /// </summary>
    static double MinZ(HostRun run) =>
        run.Host.Application.ActiveUIDocument.Document.GetElement(Duct).get_BoundingBox(null).Min.Z;

    [Fact]
    public void A_move_plan_moves_the_elements_in_one_group()
    {
        using HostRun run = new HostRun();
        var (status, body) = run.Send("POST", "/apply-move", MovePlan);
        Assert.Equal(200, status);
        Assert.True(body["success"].GetValue<bool>());
        Assert.Equal(Duct, body["elements"][0].GetValue<string>());
        // Six decimals absorb floating error from the mm-to-feet conversion.
        Assert.Equal(3500 / 304.8, MinZ(run), 6);
        Assert.Contains("Group 'SOLVIVO AI move' assimilated", run.Host.Application.ActiveUIDocument.Document.Journal);
    }

    // The extraction's data (GlobalData.json in %ProgramData%\SolnetroAI) and a plan that cuts the
    // duct twice, drops the piece between the cuts, raises the first part by 600 mm and joins them
    [Fact]
    public void A_bend_plan_cuts_moves_and_joins()
    {
        // The bend path reads its extraction data from this machine-wide file. Any copy already
        // present is kept, and the file is replaced by the test's copy for the run.
        string extraction = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolnetroAI", "GlobalData.json");
        string kept = File.Exists(extraction) ? File.ReadAllText(extraction) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(extraction));
        File.Copy(Path.Combine(Data, "GlobalData.json"), extraction, true);
        try
        {
            using HostRun run = new HostRun();
            var (status, body) = run.Send("POST", "/apply-move", File.ReadAllText(Path.Combine(Data, "bend-plan.json")));
            Assert.True(body["success"].GetValue<bool>(), body.ToJsonString());
            // The duct starts at min Z 9.5 ft; the plan raises it by 600 mm.
            Assert.Equal((9.5 * 304.8 + 600) / 304.8, MinZ(run), 6);
            var journal = run.Host.Application.ActiveUIDocument.Document.Journal;
            // Two cut transactions match the plan's two cuts of the duct.
            Assert.Equal(2, journal.Count(entry => entry == "Transaction 'Cut Element' committed"));
            Assert.Contains(journal, entry => entry.StartsWith("Transaction 'Auto Connect Ducts"));
            // The group entry must be last, which shows every step ran inside the one group.
            Assert.Equal("Group 'SOLVIVO AI bend' assimilated", journal.Last());
        }
        finally
        {
            // A file that did not exist before the test is deleted; otherwise its earlier content
            // is written back.
            if (kept == null) File.Delete(extraction);
            else File.WriteAllText(extraction, kept);
        }
    }

    [Theory]
    [InlineData("{\"action\":\"twist\"}", "Unknown action \"twist\": a plan is \"move\" or \"bend\".")]
    [InlineData("{\"action\":\"move\",\"Coordinates\":{}}", "The move plan has no Coordinates.")]
    [InlineData("{\"action\":\"move\",\"Coordinates\":{\"no-such-uid\":{\"MinX\":0,\"MinY\":0,\"MinZ\":0,\"MaxX\":1,\"MaxY\":1,\"MaxZ\":1}}}", "None of the plan's elements is in the active model.")]
    [InlineData("{\"action\":\"bend\",\"BendingSystems\":[]}", "The bend plan needs BendingSystems and a RotateTransform.")]
    public void A_plan_that_cannot_apply_is_answered_with_the_reason(string plan, string reason)
    {
        using HostRun run = new HostRun();
        var (status, body) = run.Send("POST", "/apply-move", plan);
        Assert.Equal(200, status);
        Assert.False(body["success"].GetValue<bool>());
        Assert.Equal(reason, body["error"].GetValue<string>());
    }

    // The host example with no model open
    [Fact]
    public void With_no_model_open_nothing_is_applied()
    {
        // The add-ins are loaded from the connector's build folder under the same relative output
        // path this test assembly uses, so both builds must share a configuration.
        string output = Path.GetRelativePath(Path.Combine(HostRun.Root, "tests", "Solvivo.Tests"), AppContext.BaseDirectory);
        RevitHost.Host host = new RevitHost.Host();
        host.LoadAddIns(Path.Combine(HostRun.Root, "002_WelneLia", "src", "Copilot_Connector_Revit", "WelneLia", output));
        using CancellationTokenSource stop = new CancellationTokenSource();
        // The host's pump runs on its own thread and serves API calls until the token is
        // cancelled.
        Thread api = new Thread(() => host.Pump(stop.Token));
        api.Start();
        try
        {
            // The apply service's port is read from the instance file, not fixed.
            int port = JsonNode.Parse(File.ReadAllText(HostRun.InstanceFile))["port"].GetValue<int>();
            using HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Host = "localhost:" + port;
            string answer = client.PostAsync("http://127.0.0.1:" + port + "/apply-move",
                new StringContent(MovePlan, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            JsonNode body = JsonNode.Parse(answer);
            Assert.False(body["success"].GetValue<bool>());
            Assert.Equal("No model is open in Revit.", body["error"].GetValue<string>());
        }
        finally
        {
            // The pump is stopped and joined before Shutdown, so no API call runs while the host
            // shuts down.
            stop.Cancel();
            api.Join();
            host.Shutdown();
        }
    }
}
