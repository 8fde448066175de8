/*
 * Tests sign-in against a local vendor server that refuses every login, the handling of the
 * pending-login file, and keeping the session JWT between sessions. AgainstStandIn points
 * Command.BaseUrl at that server for the body of a test. Afterwards it restores the URL, the
 * pending-login file and its folder as they were. The JWT test points the credential store at a
 * temporary folder through an environment variable. It builds tokens with chosen expiry times and
 * checks which of them SessionManager reuses.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Run;
using Services;
using Xunit;

// Sign-in against the vendor stand-in (which refuses) and the reuse of the session JWT
public class LoginTests
{
    /// <summary>
    /// The pending login lives under the user's roaming application data.
    /// </summary>
    static readonly string PendingLogin = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolnetroAI", "pending_login.txt");

    // Runs the body with Command.BaseUrl on the stand-in and the pending login file as the test leaves it, then restores both
    static void AgainstStandIn(Action body)
    {
        string baseUrl = Command.BaseUrl;
        string kept = File.Exists(PendingLogin) ? File.ReadAllText(PendingLogin) : null;
        // Whether the folder existed is recorded so the folder is deleted afterwards only if the
        // test created it.
        bool folder = Directory.Exists(Path.GetDirectoryName(PendingLogin));
        using var server = new VendorServer.Server();
        server.Start(0);
        Command.BaseUrl = server.Url;
        try { body(); }
        finally
        {
            Command.BaseUrl = baseUrl;
            if (kept != null) File.WriteAllText(PendingLogin, kept);
            else if (File.Exists(PendingLogin)) File.Delete(PendingLogin);
            if (!folder && Directory.Exists(Path.GetDirectoryName(PendingLogin))) Directory.Delete(Path.GetDirectoryName(PendingLogin));
        }
    }

    [Fact]
    public void Refused_login_ends_in_error_without_opening_the_browser() => AgainstStandIn(() =>
    {
        // Clearing the file first means its absence afterwards shows it was never written.
        if (File.Exists(PendingLogin)) File.Delete(PendingLogin);
        var auth = new AuthenticationService();

        Assert.Equal(AuthenticationStatus.Error, auth.Authenticate(CancellationToken.None).Result);

        Assert.Null(auth.JwtToken);
        Assert.False(File.Exists(PendingLogin));   // kept just before the browser opens
    });

    [Fact]
    public void Pending_login_refused_on_resume_is_dropped() => AgainstStandIn(() =>
    {
        var auth = new AuthenticationService();
        Directory.CreateDirectory(Path.GetDirectoryName(PendingLogin));
        // The file's content is used as the pending login to resume; the server refuses it.
        File.WriteAllText(PendingLogin, "login-1");

        Assert.Equal(AuthenticationStatus.Error, auth.TryResumePendingLogin(CancellationToken.None).Result);
        Assert.False(File.Exists(PendingLogin));
        Assert.Null(auth.JwtToken);
        // The second resume fails because the first one deleted the file.
        Assert.Equal(AuthenticationStatus.Error, auth.TryResumePendingLogin(CancellationToken.None).Result);   // nothing left to resume
    });

    /// <summary>
    /// Builds a three-part token whose middle part is the base64url form of {"exp": seconds}.
    /// Padding is trimmed and + and / are replaced as base64url requires. The other two parts are
    /// fixed text.
    /// </summary>
    static string Jwt(DateTimeOffset expires) => "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(
        "{\"exp\":" + expires.ToUnixTimeSeconds() + "}")).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    [Fact]
    public void Session_jwt_is_kept_and_reused_only_while_it_has_more_than_48_hours_left()
    {
        string dir = Environment.GetEnvironmentVariable("CREDENTIALMANAGEMENT_DIR");
        string store = Path.Combine(Path.GetTempPath(), "credentials-" + Guid.NewGuid());
        // Pointing the credential store at a fresh temp folder keeps saved tokens apart from the
        // user's store and lets the test check for deleted files.
        Environment.SetEnvironmentVariable("CREDENTIALMANAGEMENT_DIR", store);
        try
        {
            // 72 hours left is above the 48-hour limit, so this token is reused.
            string lasting = Jwt(DateTimeOffset.UtcNow.AddHours(72));
            SessionManager.SetSessionJwtToken(lasting, save: true);
            SessionManager.SetSessionJwtToken(null, save: false);   // a new Revit session: only the credential is left
            Assert.True(SessionManager.TryUseReusableSessionJwtToken());
            Assert.Equal(lasting, SessionManager.SessionJwtToken);

            // A token with 47 hours left and a token that cannot be parsed are both refused, and
            // either one clears the in-memory token.
            foreach (string unusable in new[] { Jwt(DateTimeOffset.UtcNow.AddHours(47)), "not-a-jwt" })
            {
                SessionManager.SetSessionJwtToken(unusable, save: true);
                Assert.False(SessionManager.TryUseReusableSessionJwtToken());
                Assert.Null(SessionManager.SessionJwtToken);
                Assert.Empty(Directory.GetFiles(store));   // the credential is deleted too
            }
        }
        finally
        {
            // The in-memory token is cleared before the environment variable is restored, and the
            // temp store is then deleted.
            SessionManager.ClearSessionJwtToken();
            Environment.SetEnvironmentVariable("CREDENTIALMANAGEMENT_DIR", dir);
            if (Directory.Exists(store)) Directory.Delete(store, true);
        }
    }
}
