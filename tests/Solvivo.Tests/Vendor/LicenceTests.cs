/*
 * Runs LicenseManager and the Hubaroc session helpers against a local VendorServer, whose URL
 * BackendSettings writes into the backend settings file. The first test walks through the startup
 * check, a refused login and a connection attempt, in that order. The theory checks which
 * BackendUrl settings are accepted. Finally blocks clear the static Hubaroc base URL so one test's
 * address cannot leak into the next.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using RevitPlugin.UI.Views.Samroc.helpers;
using Run.Services;
using Run.Services.LicensingServer;
using Xunit;

// The licence start and the Hubaroc connection behind it, against the vendor stand-in server
[Collection("ports")]
public class LicenceTests
{
    /// <summary>
    /// Location of the stored licence. The test only compares whether it exists before and after a
    /// refused login, so a licence already on the machine does no harm.
    /// </summary>
    static readonly string LicenceFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SolnetroAI", "MELDALOR", "Runtime", "meldalor_license.dat");

    [Fact]
    public async Task Licence_start_is_refused_and_the_Hubaroc_connection_needs_a_session()
    {
        using var server = new VendorServer.Server();
        server.Start(0);
        using var settings = new BackendSettings("BackendUrl", server.Url);
        // Recorded first, so the later check shows that a refused login neither creates nor
        // removes the file.
        bool storedBefore = File.Exists(LicenceFile);
        try
        {
            // No activation stored: the start stops there
            Assert.False(await LicenseManager.Instance.OnPluginStartup());

            // The activation form's path: the server refuses with its message, nothing is kept
            LicenseManager.Instance.SetCredentials("TEST-KEY", "test-secret");
            var (success, error) = await LicenseManager.Instance.LoginAsync();
            Assert.False(success);
            Assert.Equal("Licence refused: this stand-in server holds no licences.", error);
            Assert.Equal(storedBefore, File.Exists(LicenceFile));
            Assert.True(string.IsNullOrEmpty(LicenseManager.Instance.SessionToken));

            // Hubaroc: no licence session, no socket (the message box is a WinForms one)
            Assert.True(HubarocWebSocketManager.TrySetSessionBaseUrl(BackendManager.Instance.BackendUrl));
            var session = new HubarocSessionManager();
            Assert.False(await HubarocWebSocketManager.EstablishConnection(session, new HubarocWebSocketManager()));
            Assert.Null(session.Ws);
        }
        finally
        {
            HubarocWebSocketManager.ClearSessionBaseUrl();
        }
    }

    [Theory]
    [InlineData("https://127.0.0.1:8443/api", "wss://127.0.0.1:8443/api/hubaroc/wsHubaroc")]
    [InlineData("http://localhost:5199", null)]
    [InlineData("ws://127.0.0.1:5199", null)]
    public async Task Backend_address_must_be_http_on_127_0_0_1(string setting, string webSocket)
    {
        using var settings = new BackendSettings("BackendUrl", setting);
        try
        {
            string backend = BackendManager.Instance.BackendUrl;
            Assert.Equal(webSocket != null, HubarocWebSocketManager.TrySetSessionBaseUrl(backend));
            if (webSocket != null)
            {
                // The stored "/api" path is not part of BackendUrl, yet the socket address built
                // from it still ends in /api/hubaroc/wsHubaroc.
                Assert.Equal("https://127.0.0.1:8443", backend);
                Assert.Equal(webSocket, HubarocWebSocketManager.BuildWsUri().ToString());
                return;
            }
            Assert.Null(backend);
            Assert.Throws<InvalidOperationException>(() => HubarocWebSocketManager.BuildWsUri());
            LicenseManager.Instance.SetCredentials("TEST-KEY", "test-secret");
            Assert.Equal((false, "Local backend is not running."), await LicenseManager.Instance.LoginAsync());
        }
        finally
        {
            HubarocWebSocketManager.ClearSessionBaseUrl();
        }
    }
}
