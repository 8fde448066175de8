using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Run.Services
{
    /// <summary>
    /// Settings of the local backend, read from %ProgramData%\SolnetroAI\backend_settings.json
    /// (<c>{"BackendUrl": "...", "AppSecret": "..."}</c>), like the other SolnetroAI settings files.
    /// A missing file or key gives the default.
    /// </summary>
    public static class ConfigManager
    {
        public static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SolnetroAI",
            "backend_settings.json");

        /// <summary>
        /// Key of the X-App-Signature HMAC sent to the licence API. No secret ships with the add-in:
        /// without the setting it is empty and the backend refuses the signature.
        /// </summary>
        public static string AppSecret => ReadSetting("AppSecret") ?? "";

        /// <summary>
        /// Returns the trimmed value, or null when the file or key is missing, the value is blank,
        /// or reading or parsing fails. Failures are logged, never thrown.
        /// </summary>
        public static string ReadSetting(string key)
        {
            try
            {
                // The file is read again on every call, and nothing is cached.
                if (!File.Exists(SettingsPath))
                    return null;

                var settings = JObject.Parse(File.ReadAllText(SettingsPath));
                var value = settings.Value<string>(key);
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
            catch (Exception ex)
            {
                InputOutput.Log($"ConfigManager: could not read '{key}' from {SettingsPath}: {ex.Message}");
                return null;
            }
        }
    }
}
