/*
 * Holds the license keys and the current server session for LicenseClient, which serializes it to
 * JSON, encrypts it for the current Windows user and keeps it in one file on disk.
 */
using System;
using Newtonsoft.Json;

namespace Run.Models.LicensingServer
{
    /// <summary>
    /// Stores license credentials and session state
    /// </summary>
    public class LicenseCredentials
    {
        [JsonProperty("DeviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("SessionToken")]
        public string SessionToken { get; set; }

        [JsonProperty("LicenseKey")]
        public string LicenseKey { get; set; }

        [JsonProperty("SecretKey")]
        public string SecretKey { get; set; }

        /// <summary>
        /// LastValidated is set from DateTime.UtcNow, or to DateTime.MinValue when a session is
        /// dropped, and both times are compared only against DateTime.UtcNow.
        /// </summary>
        [JsonProperty("LastValidated")]
        public DateTime LastValidated { get; set; }

        [JsonProperty("ExpiresAt")]
        public DateTime ExpiresAt { get; set; }
    }
}
