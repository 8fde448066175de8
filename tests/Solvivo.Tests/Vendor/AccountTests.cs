/*
 * Checks the vendor account calls of Run.Command against a local VendorServer. Each test gets a
 * fresh server: the constructor points the static Command.BaseUrl at it, and Dispose puts the
 * earlier address back so it cannot reach other tests. The "ports" collection runs these tests one
 * at a time.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

// Sign-in, update check and error log against the vendor stand-in server (Command.BaseUrl set to it)
[Collection("ports")]
public class AccountTests : IDisposable
{
    readonly VendorServer.Server _server = new VendorServer.Server();
    /// <summary>
    /// Read before the constructor overwrites it, so Dispose can restore the previous address.
    /// </summary>
    readonly string _baseUrl = Run.Command.BaseUrl;

    public AccountTests()
    {
        _server.Start(0);
        Run.Command.BaseUrl = _server.Url;
    }

    public void Dispose()
    {
        Run.Command.BaseUrl = _baseUrl;
        _server.Dispose();
    }

    [Fact]
    public async Task Token_verification_is_refused()
    {
        Assert.False(await new Services.AuthenticationService().VerifyToken("header.payload.signature"));
    }

    [Fact]
    public void Update_check_finds_no_newer_version()
    {
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is redirected because the assertions search the request log that
        // CheckForUpdates prints. The finally block restores the console even if the call throws.
        Console.SetOut(output);
        try { Run.Command.CheckForUpdates(); }
        finally { Console.SetOut(console); }
        Assert.Contains("GET /api/updates/latest -> 200", output.ToString());
        Assert.DoesNotContain("TaskDialog", output.ToString());
    }

    [Fact]
    public void Plugin_error_reaches_the_error_log()
    {
        Run.Command.ReportPluginError(new InvalidOperationException("clash engine failed"));
        string log = Assert.Single(_server.ErrorLogs);
        Assert.Contains("\"ErrorMessage\": \"clash engine failed\"", log);
        Assert.Contains("System.InvalidOperationException", log);
    }
}
