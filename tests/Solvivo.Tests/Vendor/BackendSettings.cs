/*
 * Writes one key into the file at ConfigManager.SettingsPath, creating the folder and file if
 * needed. On Dispose it writes back the earlier text exactly, or deletes the file if there was
 * none.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

// Sets one key of %ProgramData%/SolnetroAI/backend_settings.json for one test and puts back what was there.
sealed class BackendSettings : IDisposable
{
    readonly string _path = Run.Services.ConfigManager.SettingsPath;
    readonly string _before;

    public BackendSettings(string key, string value)
    {
        _before = File.Exists(_path) ? File.ReadAllText(_path) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        // A blank existing file starts from an empty object, but Dispose still restores its
        // original text.
        JObject settings = string.IsNullOrWhiteSpace(_before) ? new JObject() : JObject.Parse(_before);
        settings[key] = value;
        File.WriteAllText(_path, settings.ToString());
    }

    public void Dispose()
    {
        // A null _before means no file existed, so the file is removed rather than left holding
        // the test value.
        if (_before == null) File.Delete(_path);
        else File.WriteAllText(_path, _before);
    }
}
