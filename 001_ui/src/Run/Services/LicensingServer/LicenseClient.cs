/*
 * Talks to the licensing server over HTTP and keeps the resulting session in an encrypted local
 * file. The constructor loads any stored credentials, and LoginAsync then creates a session,
 * ValidateAsync acts as a heartbeat that refreshes LastValidated, and LogoutAsync ends it. Every
 * request goes through PostSignedAsync, which signs the exact JSON body with the app secret and
 * with the license secret. After each change, the shared _credentials object is written back to
 * disk by SaveCredentials. InvalidateSession clears only the session fields, so a stored
 * activation can still start a new session on the next login.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Run.Data.Dto.LicensingServer;
using Run.Models.LicensingServer;

namespace Run.Services.LicensingServer
{
    /// <summary>
    /// HTTP client for communicating with the Solnetro Licensing Server
    /// </summary>
    public class LicenseClient : IDisposable
    {
        /// <summary>
        /// Trailing slashes are trimmed so PostSignedAsync can join paths with a single "/".
        /// </summary>
        private readonly string _serverUrl;
        /// <summary>
        /// An empty or whitespace key here means the stored key is used instead; see
        /// ResolveLicenseKey.
        /// </summary>
        private readonly string _licenseKey;
        private readonly string _secretKey;
        private readonly string _appSecret;
        private const string CREDENTIAL_FILE = "meldalor_license.dat";
        /// <summary>
        /// Local session lifetime: HasActiveSession, the login expiry floor and NeedsRevalidation
        /// are all derived from this value.
        /// </summary>
        private const int SESSION_VALIDITY_MINUTES = 20;

        private readonly HttpClient _httpClient;
        private readonly HardwareIdCollector _hardwareCollector;
        /// <summary>
        /// Null until a file loads or a login succeeds; it is mutated in place by ValidateAsync and
        /// InvalidateSession and saved after each change.
        /// </summary>
        private LicenseCredentials _credentials;

        public LicenseClient(string serverUrl, string licenseKey, string secretKey, string appSecret)
        {
            _serverUrl = serverUrl?.TrimEnd('/');
            _licenseKey = licenseKey;
            _secretKey = secretKey;
            _appSecret = appSecret;
            // A 10-second timeout makes SendAsync throw, and the public methods catch that and
            // report failure instead of hanging.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            _hardwareCollector = new HardwareIdCollector();

            // Load stored credentials when client is initialized
            LoadStoredCredentials();
        }

        /// <summary>
        /// True when both keys are known and ExpiresAt is still in the future, whether or not a
        /// server session exists.
        /// </summary>
        public bool HasStoredActivation => 
            _credentials != null && 
            !string.IsNullOrEmpty(_credentials.LicenseKey) && 
            !string.IsNullOrEmpty(_credentials.SecretKey) && 
            _credentials.ExpiresAt > DateTime.UtcNow;

        /// <summary>
        /// Adds a live session: DeviceId and token present and the last validation under 20 minutes
        /// ago. For example, validated at 10:00 UTC means active until 10:20.
        /// </summary>
        public bool HasActiveSession =>
            HasStoredActivation &&
            !string.IsNullOrEmpty(_credentials.DeviceId) &&
            !string.IsNullOrEmpty(_credentials.SessionToken) &&
            _credentials.LastValidated.AddMinutes(SESSION_VALIDITY_MINUTES) > DateTime.UtcNow;

        public string SessionToken => _credentials?.SessionToken;

        public bool NeedsRevalidation
        {
            get
            {
                if (_credentials == null) return false;
                // Fires two minutes before HasActiveSession would lapse, at 18 minutes. After
                // InvalidateSession, LastValidated is MinValue, so the elapsed time is huge and
                // this stays true.
                return (DateTime.UtcNow - _credentials.LastValidated).TotalMinutes >= (SESSION_VALIDITY_MINUTES - 2);
            }
        }

        /// <summary>
        /// Authenticates with the licensing server and stores credentials
        /// </summary>
        /// <returns>Tuple of (success, errorMessage)</returns>
        public async Task<(bool Success, string ErrorMessage)> LoginAsync()
        {
            try
            {
                InputOutput.Log("Starting license login...");

                // Keys passed to the constructor win, and the stored keys are used only when those
                // are blank.
                var resolvedLicenseKey = ResolveLicenseKey();
                var resolvedSecretKey = ResolveSecretKey();
                if (string.IsNullOrWhiteSpace(resolvedLicenseKey) || string.IsNullOrWhiteSpace(resolvedSecretKey))
                {
                    return (false, "License credentials not provided.");
                }

                // A fresh Nonce and the Unix time in seconds go into every request body, so each
                // signed payload differs.
                var loginRequest = new LoginRequestDto
                {
                    LicenseKey = resolvedLicenseKey,
                    Nonce = Guid.NewGuid().ToString(),
                    Timestamp = GetUnixTimestamp().ToString(),
                    DeviceInfo = _hardwareCollector.GetDeviceInfo()
                };

                var response = await PostSignedAsync("api/license/login", loginRequest).ConfigureAwait(false);

                // For a non-success status, the server's own Message is preferred if the body
                // parses as a LoginResponseDto, and the status code is used otherwise.
                if (!response.Success)
                {
                    var errorContent = response.Body;
                    InputOutput.Log($"License login failed: {response.StatusCode} - {errorContent}");

                    // Try to parse error details
                    try
                    {
                        var errorResponse = JsonConvert.DeserializeObject<LoginResponseDto>(errorContent);
                        if (errorResponse != null && !string.IsNullOrEmpty(errorResponse.Message))
                        {
                            return (false, errorResponse.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        InputOutput.Log($"Failed to parse error response: {ex.Message}");
                    }

                    return (false, $"Server error: {response.StatusCode}");
                }

                var loginResponse = JsonConvert.DeserializeObject<LoginResponseDto>(response.Body);

                if (loginResponse == null || !loginResponse.Success)
                {
                    InputOutput.Log($"License login failed: {loginResponse?.Message}");
                    return (false, loginResponse?.Message ?? "Login failed");
                }

                // The stored expiry is never earlier than one session length from now. For
                // example, the server says now+5 min, so the fallback now+20 min is used.
                var fallbackExpiry = DateTime.UtcNow.AddMinutes(SESSION_VALIDITY_MINUTES);
                var tokenExpiry = loginResponse.ExpiresAt > fallbackExpiry ? loginResponse.ExpiresAt : fallbackExpiry;

                // Store credentials locally
                _credentials = new LicenseCredentials
                {
                    DeviceId = loginResponse.DeviceId,
                    SessionToken = loginResponse.SessionToken,
                    LicenseKey = resolvedLicenseKey,
                    SecretKey = resolvedSecretKey,
                    LastValidated = DateTime.UtcNow,
                    ExpiresAt = tokenExpiry
                };

                // A failed save is only logged, so the login still counts as successful for this
                // process.
                SaveCredentials();
                InputOutput.Log($"License login successful. DeviceId: {loginResponse.DeviceId}, ValidationInterval: {loginResponse.ValidationInterval}s");

                return (true, null);
            }
            catch (Exception ex)
            {
                InputOutput.Log($"License login error: {ex.Message}", ex);
                return (false, $"Unexpected error: {ex.Message}");
            }
        }

        /// <summary>
        /// Validates the current session with the server (heartbeat)
        /// </summary>
        public async Task<bool> ValidateAsync()
        {
            try
            {
                // Checked before any request, so a missing or expired activation never contacts
                // the server.
                if (!HasStoredActivation)
                {
                    InputOutput.Log("No stored license credentials. Login required.");
                    return false;
                }

                // Once the 20-minute local window has passed, validation is refused and the caller
                // must log in again.
                if (!HasActiveSession)
                {
                    InputOutput.Log("No active local license session. Login required.");
                    return false;
                }

                InputOutput.Log("Starting license validation...");

                var validateRequest = new ValidateRequestDto
                {
                    DeviceId = _credentials.DeviceId,
                    SessionToken = _credentials.SessionToken,
                    Nonce = Guid.NewGuid().ToString(),
                    Timestamp = GetUnixTimestamp().ToString(),
                    DeviceInfo = _hardwareCollector.GetDeviceInfo()
                };

                var response = await PostSignedAsync("api/license/validate", validateRequest).ConfigureAwait(false);

                // A rejected heartbeat drops the session, but an exception such as a timeout lands
                // in the catch and leaves the session fields untouched.
                if (!response.Success)
                {
                    InputOutput.Log($"License validation failed: {response.StatusCode} - {response.Body}");
                    InvalidateSession();
                    return false;
                }

                // Update last validated timestamp
                _credentials.LastValidated = DateTime.UtcNow;
                // Persisting the new timestamp lets a restart within 20 minutes treat the session
                // as still active.
                SaveCredentials();

                InputOutput.Log("License validation successful");
                return true;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"License validation error: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Logs out and invalidates the session
        /// </summary>
        public async Task LogoutAsync()
        {
            try
            {
                if (!HasStoredActivation)
                {
                    InputOutput.Log("No credentials to logout");
                    return;
                }

                InputOutput.Log("Starting license logout...");

                // Without a live session there is no token to send, so the stored activation is
                // left exactly as it is.
                if (!HasActiveSession)
                {
                    InputOutput.Log("No active license session found. Preserving stored activation.");
                    return;
                }

                var logoutRequest = new LogoutRequestDto
                {
                    DeviceId = _credentials.DeviceId,
                    SessionToken = _credentials.SessionToken,
                    Nonce = Guid.NewGuid().ToString(),
                    Timestamp = GetUnixTimestamp().ToString()
                };

                var response = await PostSignedAsync("api/license/logout", logoutRequest).ConfigureAwait(false);

                if (response.Success)
                {
                    InputOutput.Log("License logout successful");
                }
                else
                {
                    InputOutput.Log($"License logout failed: {response.StatusCode} - {response.Body}");
                }

                // The session is cleared whether or not the server accepted the logout, so the
                // local state always ends logged out.
                InvalidateSession();
            }
            catch (Exception ex)
            {
                InputOutput.Log($"License logout error: {ex.Message}", ex);
                InvalidateSession();
            }
        }

        private long GetUnixTimestamp()
        {
            // Whole seconds since the Unix epoch, truncated. For example, 1.9 s past a second
            // boundary still yields that second.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private async Task<SignedLicensePost> PostSignedAsync(string relativePath, object request)
        {
            // Serialized once, so the bytes sent are exactly the bytes that both signatures cover.
            var payload = SerializeRequest(request);
            using (var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{_serverUrl}/{relativePath}"))
            {
                httpRequest.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                // Two HMACs over the same body, one with the app secret and one with the resolved
                // license secret, plus the license key in clear.
                httpRequest.Headers.Add("X-App-Signature", Sign(payload, _appSecret));
                httpRequest.Headers.Add("X-License-Key", ResolveLicenseKey());
                httpRequest.Headers.Add("X-License-Signature", Sign(payload, ResolveSecretKey()));

                // The body is read before the response is disposed, and only the status and text
                // leave this method.
                using (var response = await _httpClient.SendAsync(httpRequest).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return new SignedLicensePost(response.IsSuccessStatusCode, response.StatusCode, body);
                }
            }
        }

        private static string Sign(string payload, string key)
        {
            // HMAC-SHA256 keyed by the UTF-8 bytes of the key, returned as Base64.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
            }
        }

        private string SerializeRequest(object request)
        {
            return JsonConvert.SerializeObject(request);
        }

        private string ResolveLicenseKey()
        {
            // Falls back to the stored key when the constructor key is blank; this is how
            // LicenseManager's startup client, built with empty strings, reuses a prior
            // activation.
            return string.IsNullOrWhiteSpace(_licenseKey) ? _credentials?.LicenseKey : _licenseKey;
        }

        private string ResolveSecretKey()
        {
            return string.IsNullOrWhiteSpace(_secretKey) ? _credentials?.SecretKey : _secretKey;
        }

        private static string GetCredentialDirectory()
        {
            // A machine-wide folder, but the file inside is encrypted per Windows user.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "SolnetroAI",
                "MELDALOR",
                "Runtime");
        }

        private static string GetCredentialFilePath()
        {
            return Path.Combine(GetCredentialDirectory(), CREDENTIAL_FILE);
        }

        private void SaveCredentials()
        {
            try
            {
                if (_credentials == null)
                    return;

                var json = JsonConvert.SerializeObject(_credentials);
                // DPAPI with CurrentUser scope and no extra entropy, so only the same Windows
                // account can decrypt the file.
                var encrypted = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(json),
                    null,
                    DataProtectionScope.CurrentUser);

                // Created on each save so the first save on a machine does not fail; an existing
                // folder is left as is.
                Directory.CreateDirectory(GetCredentialDirectory());

                var filePath = GetCredentialFilePath();
                File.WriteAllBytes(filePath, encrypted);
                InputOutput.Log($"License credentials saved to: {filePath}");
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error saving license credentials: {ex.Message}", ex);
            }
        }

        private void LoadStoredCredentials()
        {
            try
            {
                var filePath = GetCredentialFilePath();
                InputOutput.Log($"Loading stored credentials from: {filePath}");

                if (!File.Exists(filePath))
                {
                    InputOutput.Log("No stored license credentials found");
                    return;
                }

                var encrypted = File.ReadAllBytes(filePath);
                // A file that another account wrote, or that is corrupt, throws here and ends in
                // the catch with no credentials.
                var decrypted = ProtectedData.Unprotect(
                    encrypted,
                    null,
                    DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(decrypted);
                
                _credentials = JsonConvert.DeserializeObject<LicenseCredentials>(json);
                InputOutput.Log($"License credentials loaded. DeviceId: {_credentials?.DeviceId}");
            }
            catch (Exception ex)
            {
                // Any load failure leaves the client with no credentials, which makes
                // HasStoredActivation false.
                InputOutput.Log($"Error loading license credentials: {ex.Message}");
                _credentials = null;
            }
        }

        private void InvalidateSession()
        {
            if (_credentials == null)
                return;

            // License key, secret and ExpiresAt are kept, so HasStoredActivation can stay true
            // while HasActiveSession becomes false.
            _credentials.DeviceId = null;
            _credentials.SessionToken = null;
            // MinValue makes HasActiveSession false and NeedsRevalidation true at once.
            _credentials.LastValidated = DateTime.MinValue;
            SaveCredentials();
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }

        /// <summary>
        /// Carries status and body out of PostSignedAsync after the HttpResponseMessage has been
        /// disposed.
        /// </summary>
        private readonly struct SignedLicensePost
        {
            public SignedLicensePost(bool success, System.Net.HttpStatusCode statusCode, string body)
            {
                Success = success;
                StatusCode = statusCode;
                Body = body;
            }

            public bool Success { get; }
            public System.Net.HttpStatusCode StatusCode { get; }
            public string Body { get; }
        }
    }
}
