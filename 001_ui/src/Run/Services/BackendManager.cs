using System;

namespace Run.Services
{
    /// <summary>
    /// Address of the local backend (licence API, Hubaroc WebSocket). It is read from the
    /// "BackendUrl" setting (<see cref="ConfigManager"/>) each time it is asked for, and must be an
    /// http(s) URL on 127.0.0.1.
    /// </summary>
    public class BackendManager
    {
        public const string DefaultBackendUrl = "http://127.0.0.1:5199";

        private static readonly Lazy<BackendManager> _instance = new Lazy<BackendManager>(() => new BackendManager());

        public static BackendManager Instance => _instance.Value;

        private BackendManager() { }

        /// <summary>
        /// The backend address (scheme, host and port), or null when the setting is not a local http(s) URL.
        /// </summary>
        public string BackendUrl
        {
            get
            {
                // Read on every access, so a change to the settings file applies without
                // reloading. A missing or blank setting falls back to the default.
                string configured = ConfigManager.ReadSetting("BackendUrl") ?? DefaultBackendUrl;
                if (!IsLoopbackHttpUrl(configured, out var uri))
                {
                    InputOutput.Log($"BackendManager: ignoring backend address '{configured}': not an http(s) URL on 127.0.0.1.");
                    return null;
                }
                return uri.GetLeftPart(UriPartial.Authority);
            }
        }

        /// <summary>
        /// Returns false, with uri null, for null, blank, relative or non-http(s) input.
        /// </summary>
        public static bool IsLoopbackHttpUrl(string url, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed))
                return false;

            if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
                return false;

            // The host must be this literal address. "localhost" and "[::1]" are refused.
            if (parsed.Host != "127.0.0.1")
                return false;

            uri = parsed;
            return true;
        }
    }
}
