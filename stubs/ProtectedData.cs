// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into Shared
// only off Windows, where the real package throws PlatformNotSupportedException. It encrypts with
// AES-GCM under a random key that it creates on first use and keeps in one file on this machine.
using System.IO;

namespace System.Security.Cryptography
{
    internal enum DataProtectionScope
    {
        LocalMachine = 1
    }

    internal static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        private static readonly string KeyPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ProtectedData", "machine.key");

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            var blob = new byte[NonceSize + TagSize + userData.Length];
            var nonce = blob.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(MachineKey(), TagSize);
            aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
            return blob;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is not a protected blob.");

            var plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(MachineKey(), TagSize);
            // A blob made under another key fails the tag check with a CryptographicException.
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
            return plain;
        }

        private static byte[] MachineKey()
        {
            if (File.Exists(KeyPath))
                return File.ReadAllBytes(KeyPath);

            Directory.CreateDirectory(Path.GetDirectoryName(KeyPath));
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(KeyPath, key);
            return key;
        }
    }
}
