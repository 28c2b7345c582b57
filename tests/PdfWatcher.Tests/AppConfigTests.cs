/*
 * Tests AppConfig's save-and-read round trip against the real machine-wide config.json under
 * CommonApplicationData, not a temporary copy. That is the same file the worker tests rewrite
 * through SaveSettings. Both classes join the "AppConfig" collection so that xUnit runs them one
 * after another and never in parallel with another collection.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Shared;
using Xunit;

namespace PdfWatcher.Tests
{
    // AppConfig's file is machine-wide, so every test that touches it runs in this one collection.
    [CollectionDefinition("AppConfig", DisableParallelization = true)]
    public class AppConfigCollection
    {
    }

    [Collection("AppConfig")]
    public class AppConfigTests
    {
        /// <summary>
        /// Built the same way as the path the Login example prints, so the test reads back the file
        /// that SaveSettings writes.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PdfWatcher", "config.json");

        [Fact]
        public void SaveSettings_PersistsValues_AndEncryptsToken()
        {
            AppConfig.SaveSettings("http://127.0.0.1:1", "/tmp/watched", "/tmp/out", "secret-token");
            // Setting OutputFolder after the save must also reach the file, as the check for
            // "/tmp/out2" in the JSON shows.
            AppConfig.OutputFolder = "/tmp/out2";

            Assert.Equal("http://127.0.0.1:1", AppConfig.ApiBaseUrl);
            Assert.Equal("/tmp/watched", AppConfig.WatchedFolder);
            Assert.Equal("/tmp/out2", AppConfig.OutputFolder);
            Assert.Equal("secret-token", AppConfig.GetToken());

            var json = File.ReadAllText(ConfigPath);
            Assert.Contains("/tmp/out2", json);
            // The token is stored only in encrypted form, as the base64 EncryptedToken property
            // that is read next.
            Assert.DoesNotContain("secret-token", json);

            // Another program on this machine, unprotecting with machine scope alone, cannot read it.
            var blob = Convert.FromBase64String(JsonDocument.Parse(json).RootElement.GetProperty("EncryptedToken").GetString());
            // Decrypting the blob with null entropy and machine scope alone is expected to throw,
            // so the stored token needs more than machine scope to decrypt.
            Assert.ThrowsAny<CryptographicException>(() => ProtectedData.Unprotect(blob, null, DataProtectionScope.LocalMachine));
        }

        [Fact]
        public void SaveSettings_NullFoldersKeepOldValues_NullTokenClearsToken()
        {
            AppConfig.SaveSettings("http://127.0.0.1:1", "/tmp/watched", "/tmp/out", "secret-token");
            // Null arguments here leave the URL and the folders as they were, but a null token
            // clears it: GetToken then returns an empty string, not null.
            AppConfig.SaveSettings(null, null, null, null);

            Assert.Equal("http://127.0.0.1:1", AppConfig.ApiBaseUrl);
            Assert.Equal("/tmp/watched", AppConfig.WatchedFolder);
            Assert.Equal("/tmp/out", AppConfig.OutputFolder);
            Assert.Equal("", AppConfig.GetToken());
        }
    }
}
