/*
 * Keeps the application's settings in one JSON file under the machine-wide program data folder.
 * The file is loaded once into a static cache and rewritten in full on every change. Every public
 * accessor goes through Load, which reads the file or creates it on first use, and setters then
 * pass the same cached object to Save, which writes a temp file and swaps it in. The API token is
 * stored only as a base64 DPAPI blob with machine scope, readable by other accounts on this
 * machine but not elsewhere.
 */
using System;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Threading;

namespace Shared
{
    public static class AppConfig
    {
        private static readonly string ConfigDir = Path.Combine(
           Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
           "PdfWatcher");

        private static readonly string ConfigPath = Path.Combine(ConfigDir, "config.json");
        /// <summary>
        /// Load holds an upgradeable read lock and may call Save, which enters the write lock; only
        /// upgradeable mode allows that, since a plain read lock cannot be upgraded to a write
        /// lock.
        /// </summary>
        private static readonly ReaderWriterLockSlim _lock = new();
        /// <summary>
        /// Null until the first Load; afterwards every accessor returns this same instance, so
        /// edits to it are visible before Save persists them.
        /// </summary>
        private static Settings _cache;

        /// <summary>
        /// The defaults apply to a newly created file and to any property absent from the JSON.
        /// </summary>
        private class Settings
        {
            public string ApiBaseUrl { get; set; } = "https://api.example.com";
            public string WatchedFolder { get; set; } = "";
            public string OutputFolder { get; set; } = "";
            // token is encrypted blob (base64) if present
            public string EncryptedToken { get; set; } = "";
        }

        // Public accessors
        public static string ApiBaseUrl
        {
            // The ?? fallback covers a file holding an explicit null, because deserialization then
            // overwrites the default.
            get => Load().ApiBaseUrl ?? "https://api.example.com";
            set { var s = Load(); s.ApiBaseUrl = value; Save(s); }
        }

        public static string WatchedFolder
        {
            get => Load().WatchedFolder ?? string.Empty;
            set { var s = Load(); s.WatchedFolder = value; Save(s); }
        }

        public static string OutputFolder
        {
            get => Load().OutputFolder ?? string.Empty;
            set { var s = Load(); s.OutputFolder = value; Save(s); }
        }

        /// <summary>
        /// A null token is stored as an encrypted empty string, so GetToken later returns "".
        /// </summary>
        public static void SetToken(string tokenPlaintext)
        {
            var s = Load();
            s.EncryptedToken = Encrypt(tokenPlaintext ?? "");
            Save(s);
        }

        public static string GetToken()
        {
            var s = Load();
            // A blank value means no token was ever saved, and it is returned without any
            // decryption.
            if (string.IsNullOrWhiteSpace(s.EncryptedToken)) return "";
            return Decrypt(s.EncryptedToken);
        }

        /// <summary>
        /// Convenience: save all settings at once.
        /// </summary>
        public static void SaveSettings(string apiBaseUrl, string watchedFolder, string outputFolder, string tokenPlaintext)
        {
            var s = Load();
            // A null argument keeps the current value, but the token is always replaced, so
            // passing null clears it.
            s.ApiBaseUrl = apiBaseUrl ?? s.ApiBaseUrl;
            s.WatchedFolder = watchedFolder ?? s.WatchedFolder;
            s.OutputFolder = outputFolder ?? s.OutputFolder;
            s.EncryptedToken = Encrypt(tokenPlaintext ?? "");
            Save(s);
        }

        // ---------------- internals ----------------

        private static Settings Load()
        {
            _lock.EnterUpgradeableReadLock();
            try
            {
                if (_cache != null) return _cache;

                // With no file yet, the defaults are written out at once, so the file exists after
                // the first access.
                Directory.CreateDirectory(ConfigDir);
                if (!File.Exists(ConfigPath))
                {
                    _cache = new Settings();
                    Save(_cache);
                    return _cache;
                }
                var json = File.ReadAllText(ConfigPath, Encoding.UTF8);
                // Malformed JSON throws JsonException out of every accessor; a literal null
                // document falls back to defaults.
                _cache = JsonSerializer.Deserialize<Settings>(json) ?? new Settings();
                return _cache;
            }
            finally { _lock.ExitUpgradeableReadLock(); }
        }

        private static void Save(Settings s)
        {
            _lock.EnterWriteLock();
            try
            {
                Directory.CreateDirectory(ConfigDir);
                // Writing a sibling temp file first means a crash mid-write leaves the old config
                // intact; File.Replace swaps it in, and Move covers the first save.
                var tmp = ConfigPath + ".tmp";
                var json = JsonSerializer.Serialize(s, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });
                File.WriteAllText(tmp, json, Encoding.UTF8);
                if (File.Exists(ConfigPath))
                    File.Replace(tmp, ConfigPath, null);
                else
                    File.Move(tmp, ConfigPath);

                _cache = s;
            }
            finally { _lock.ExitWriteLock(); }
        }


        // Machine scope alone lets any program on this machine unprotect the blob, so the token is
        // also bound to this entropy.
        private static readonly byte[] TokenEntropy = Encoding.UTF8.GetBytes("PdfWatcher.AppConfig.Token");

        /// <summary>
        /// Machine scope lets a service account read a token saved by another user; the entropy
        /// keeps a plain machine-scope unprotect by another program from reading it, and the blob
        /// cannot be read on another machine.
        /// </summary>
        private static string Encrypt(string plaintext)
        {
            // DPAPI with machine scope (so LocalSystem can decrypt)
            var protectedBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plaintext),
                optionalEntropy: TokenEntropy,
                scope: DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(protectedBytes);
        }

        private static string Decrypt(string cipher)
        {
            // An invalid base64 string throws FormatException before any decryption is tried.
            var bytes = Convert.FromBase64String(cipher);
            byte[] plain;
            try
            {
                plain = ProtectedData.Unprotect(
                    bytes,
                    optionalEntropy: TokenEntropy,
                    scope: DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException)
            {
                // A token saved before the entropy was added still reads back until the next save.
                plain = ProtectedData.Unprotect(
                    bytes,
                    optionalEntropy: null,
                    scope: DataProtectionScope.LocalMachine);
            }
            // Reached only after one of the two unprotect calls succeeds; if the fallback also
            // fails, its CryptographicException goes to the caller.
            return Encoding.UTF8.GetString(plain);
        }
    }
}
