// Stand-in for the CredentialManagement package, not the real library: a credential is kept
// as a small JSON file under %AppData%/CredentialManagement (one file per target), not in the
// Windows Credential Manager. Only the members that 001_ui calls are here.
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace CredentialManagement
{
    /// <summary>
    /// The CredentialManagement package's CredentialType and PersistanceType enums have more
    /// members; this stub keeps one each.
    /// </summary>
    public enum CredentialType { Generic }

    public enum PersistanceType { LocalComputer }

    public class Credential : IDisposable
    {
        public string Target { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public CredentialType Type { get; set; } = CredentialType.Generic;
        public PersistanceType PersistanceType { get; set; } = PersistanceType.LocalComputer;

        // Folder of the stored credentials; CREDENTIALMANAGEMENT_DIR overrides it.
        private static string StoreFolder =>
            Environment.GetEnvironmentVariable("CREDENTIALMANAGEMENT_DIR") is { Length: > 0 } dir
                ? dir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CredentialManagement");

        private string FilePath
        {
            get
            {
                if (string.IsNullOrEmpty(Target)) throw new InvalidOperationException("Target must be set.");
                // Each target gets its own file, named by the hex of its UTF-8 bytes, so target
                // "ab" gives 6162.json.
                string name = Convert.ToHexString(Encoding.UTF8.GetBytes(Target));
                return Path.Combine(StoreFolder, name + ".json");
            }
        }

        public bool Load()
        {
            string path = FilePath;
            if (!File.Exists(path)) return false;
            try
            {
                var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path));
                if (stored == null) return false;
                Username = stored.Username;
                Password = stored.Password;
                Type = stored.Type;
                PersistanceType = stored.PersistanceType;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Save()
        {
            try
            {
                Directory.CreateDirectory(StoreFolder);
                var stored = new Stored { Username = Username, Password = Password, Type = Type, PersistanceType = PersistanceType };
                File.WriteAllText(FilePath, JsonSerializer.Serialize(stored));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Delete()
        {
            string path = FilePath;
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }

        public void Dispose()
        {
            Password = null;
        }

        private class Stored
        {
            public string Username { get; set; }
            public string Password { get; set; }
            public CredentialType Type { get; set; }
            public PersistanceType PersistanceType { get; set; }
        }
    }
}
