/*
 * Keeps one process-wide LicenseClient and the timer that keeps its session alive. The server URL
 * is read again from BackendManager before each startup or login, and each of those replaces the
 * client. OnPluginStartup reuses stored keys; LoginAsync uses keys supplied through
 * SetCredentials, so SetCredentials must come first. After a successful start, a 60-second timer
 * calls ValidateAsync once the client reports the session is near expiry, and a failed validation
 * stops the timer and clears _isInitialized. OnPluginShutdown stops the timer, logs out and
 * disposes the client.
 */
using System;
using System.Timers;
using System.Threading.Tasks;

namespace Run.Services.LicensingServer
{
    /// <summary>
    /// Singleton manager for license validation lifecycle
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Created lazily by Instance; the lock on _lock guards only creation.
        /// </summary>
        private static LicenseManager _instance;
        private static readonly object _lock = new object();

        /// <summary>
        /// Tick period of 60 s. Since NeedsRevalidation turns true at 18 minutes, a heartbeat lands
        /// between minute 18 and 19, before the 20-minute session lapses.
        /// </summary>
        private const int VALIDATION_INTERVAL_MS = 60000;

        private string _licenseServerUrl;

        private readonly string _appSecret;

        private string _licenseKey;
        private string _secretKey;

        private LicenseClient _licenseClient;
        private Timer _validationTimer;
        private bool _isInitialized;
        /// <summary>
        /// Set and cleared around ValidateAsync so overlapping calls, for example a timer tick and
        /// a UI call, do not send two heartbeats.
        /// </summary>
        private bool _isValidating;

        public static LicenseManager Instance
        {
            get
            {
                // Checked again inside the lock so two threads racing here create only one
                // instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new LicenseManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Gets the current session token for API requests
        /// </summary>
        public string SessionToken => _licenseClient?.SessionToken;

        /// <summary>
        /// Check if re-validation is needed (for use in API call headers)
        /// </summary>
        public bool NeedsRevalidation => _licenseClient?.NeedsRevalidation ?? false;

        private LicenseManager()
        {
            // Read once; every LicenseClient this manager creates signs requests with this value.
            _appSecret = ConfigManager.AppSecret;
            _licenseServerUrl = null;
            InputOutput.Log("LicenseManager initialized (local MELDALOR).");
        }

        public void SetCredentials(string licenseKey, string secretKey)
        {
            _licenseKey = licenseKey;
            _secretKey = secretKey;
            InputOutput.Log("License credentials set");
        }

        private void RefreshServerUrlFromLocalBackend()
        {
            // Re-read on each call, so a backend that started or moved after construction is
            // picked up.
            _licenseServerUrl = BackendManager.Instance.BackendUrl;
        }

        /// <summary>
        /// Called during plugin/add-in startup to initialize license validation
        /// </summary>
        public async Task<bool> OnPluginStartup()
        {
            // A second startup call returns true without touching the running client or timer.
            if (_isInitialized)
            {
                InputOutput.Log("License already initialized");
                return true;
            }

            try
            {
                RefreshServerUrlFromLocalBackend();
                if (string.IsNullOrEmpty(_licenseServerUrl))
                {
                    InputOutput.Log("Local backend URL not available. Cannot initialize license manager.");
                    return false;
                }

                InputOutput.Log($"Initializing license manager with local server: {_licenseServerUrl}");

                // Create license client with local server (credentials will be loaded from storage)
                if (_licenseClient != null)
                {
                    _licenseClient.Dispose();
                }
                // Empty keys make the client use the keys from its stored file.
                _licenseClient = new LicenseClient(_licenseServerUrl, string.Empty, string.Empty, _appSecret);

                if (!_licenseClient.HasStoredActivation)
                {
                    InputOutput.Log("No stored MELDALOR activation found. Activation required.");
                    return false;
                }

                var validationStatus = false;
                // A heartbeat is tried first only when the stored session is still within its
                // 20-minute window.
                if (_licenseClient.HasActiveSession)
                {
                    validationStatus = await _licenseClient.ValidateAsync().ConfigureAwait(false);
                }

                // If there was no live session or the heartbeat failed, a fresh login with the
                // stored keys is the fallback.
                if (!validationStatus)
                {
                    var (loginSuccess, loginError) = await _licenseClient.LoginAsync().ConfigureAwait(false);
                    if (!loginSuccess)
                    {
                        InputOutput.Log($"Stored activation could not start a new local session: {loginError}");
                        return false;
                    }
                }

                // Set only after a session exists, so the timer never starts without one.
                _isInitialized = true;
                StartValidationTimer();
                InputOutput.Log("Local license session ready. Validation timer started.");

                return true;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error during license initialization", ex);
                return false;
            }
        }

        /// <summary>
        /// Handle login call from UI
        /// </summary>
        public async Task<(bool Success, string ErrorMessage)> LoginAsync()
        {
            try
            {
                RefreshServerUrlFromLocalBackend();
                if (string.IsNullOrEmpty(_licenseServerUrl))
                {
                    InputOutput.Log("Local backend URL not available. Cannot login.");
                    return (false, "Local backend is not running.");
                }

                // Keys come only from SetCredentials; without them, no client is created.
                if (string.IsNullOrEmpty(_licenseKey) || string.IsNullOrEmpty(_secretKey))
                {
                    return (false, "License credentials not provided.");
                }

                if (_licenseClient != null)
                {
                    _licenseClient.Dispose();
                }
                // A new client is built even if one exists, so the supplied keys take precedence
                // over any stored ones.
                _licenseClient = new LicenseClient(_licenseServerUrl, _licenseKey, _secretKey, _appSecret);
                var (success, error) = await _licenseClient.LoginAsync().ConfigureAwait(false);

                if (success)
                {
                    _isInitialized = true;
                    StartValidationTimer();
                    return (true, null);
                }

                return (false, error);
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error during license login", ex);
                return (false, $"Unexpected error: {ex.Message}");
            }
        }

        /// <summary>
        /// Perform ad-hoc validation
        /// </summary>
        public async Task<bool> ValidateAsync()
        {
            // A call that arrives while another validation is running returns true without waiting
            // for that result.
            if (_isValidating)
            {
                InputOutput.Log("Validation already in progress, skipping...");
                return true; // Assume still running - heartbeat will confirm shortly
            }

            try
            {
                _isValidating = true;

                // Missing activation clears _isInitialized so the next OnPluginStartup runs in
                // full.
                if (_licenseClient == null || !_licenseClient.HasStoredActivation)
                {
                    InputOutput.Log("No license credentials to validate");
                    _isInitialized = false;
                    return false;
                }

                var isValid = await _licenseClient.ValidateAsync().ConfigureAwait(false);

                // Stopping the timer on failure means no further heartbeats until a startup or
                // login starts it again.
                if (!isValid)
                {
                    _isInitialized = false;
                    StopValidationTimer();
                }

                return isValid;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error during license validation", ex);
                return false;
            }
            finally
            {
                // Cleared in finally so an exception cannot block every later validation.
                _isValidating = false;
            }
        }

        /// <summary>
        /// Called during plugin/add-in shutdown
        /// </summary>
        public async Task OnPluginShutdown()
        {
            try
            {
                // The timer is stopped first so no tick can validate during or after logout.
                StopValidationTimer();

                if (_licenseClient != null)
                {
                    // LogoutAsync catches its own errors, so disposal and clearing of the client
                    // still happen.
                    await _licenseClient.LogoutAsync().ConfigureAwait(false);
                    _licenseClient.Dispose();
                    _licenseClient = null;
                }

                _isInitialized = false;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error during license manager shutdown", ex);
            }
        }

        private void StartValidationTimer()
        {
            // An earlier timer is stopped and disposed so repeated starts do not leave two timers
            // ticking.
            if (_validationTimer != null)
            {
                _validationTimer.Stop();
                _validationTimer.Dispose();
            }

            // AutoReset makes it fire every 60 s on a thread-pool thread until it is stopped.
            _validationTimer = new Timer(VALIDATION_INTERVAL_MS);
            _validationTimer.Elapsed += ValidationTimerCallback;
            _validationTimer.AutoReset = true;
            _validationTimer.Start();
        }

        /// <summary>
        /// async void as an Elapsed handler, so everything is wrapped in try/catch; an escaping
        /// exception would have no caller to receive it.
        /// </summary>
        private async void ValidationTimerCallback(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Only validate if session is approaching expiry
                if (NeedsRevalidation)
                {
                    // Most ticks do nothing; this runs only in the last two minutes of a session
                    // or after it has been invalidated.
                    await ValidateAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log($"License validation timer error", ex);
            }
        }

        private void StopValidationTimer()
        {
            if (_validationTimer != null)
            {
                _validationTimer.Stop();
                _validationTimer.Dispose();
                _validationTimer = null;
            }
        }
    }
}
