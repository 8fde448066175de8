/*
 * Newtonsoft.Json data shapes for the licensing server's login, logout and validation exchanges.
 * Each JsonProperty fixes the wire name explicitly, so renaming a C# property does not change the
 * JSON.
 */
using System;
using Newtonsoft.Json;

namespace Run.Data.Dto.LicensingServer
{
    /// <summary>
    /// Login sends the license key with device details; Nonce and Timestamp travel as plain strings
    /// whose format is set by the caller.
    /// </summary>
    public class LoginRequestDto
    {
        [JsonProperty("LicenseKey")]
        public string LicenseKey { get; set; }

        [JsonProperty("Nonce")]
        public string Nonce { get; set; }

        [JsonProperty("Timestamp")]
        public string Timestamp { get; set; }

        [JsonProperty("DeviceInfo")]
        public DeviceInfoDto DeviceInfo { get; set; }
    }

    /// <summary>
    /// DeviceId and SessionToken from a successful login are the values later sent back in logout
    /// and validate requests.
    /// </summary>
    public class LoginResponseDto
    {
        [JsonProperty("Success")]
        public bool Success { get; set; }

        [JsonProperty("Message")]
        public string Message { get; set; }

        [JsonProperty("DeviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("SessionToken")]
        public string SessionToken { get; set; }

        [JsonProperty("ValidationInterval")]
        public int ValidationInterval { get; set; }

        [JsonProperty("ExpiresAt")]
        public DateTime ExpiresAt { get; set; }
    }

    public class LogoutRequestDto
    {
        [JsonProperty("DeviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("SessionToken")]
        public string SessionToken { get; set; }

        [JsonProperty("Nonce")]
        public string Nonce { get; set; }

        [JsonProperty("Timestamp")]
        public string Timestamp { get; set; }
    }

    /// <summary>
    /// Validation sends the same device/session pair as logout, plus the device details again.
    /// </summary>
    public class ValidateRequestDto
    {
        [JsonProperty("DeviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("SessionToken")]
        public string SessionToken { get; set; }

        [JsonProperty("Nonce")]
        public string Nonce { get; set; }

        [JsonProperty("Timestamp")]
        public string Timestamp { get; set; }

        [JsonProperty("DeviceInfo")]
        public DeviceInfoDto DeviceInfo { get; set; }
    }
}
