// Stand-in for the Windows Data Protection API (DPAPI), which exists only on Windows. Data is
// sealed with AES-GCM, bound to the optional entropy, under a random key that is made once per
// scope and kept in a file.
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        // Output: nonce, tag, then the encrypted data.
        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            var result = new byte[NonceSize + TagSize + userData.Length];
            RandomNumberGenerator.Fill(result.AsSpan(0, NonceSize));
            using var aes = new AesGcm(Key(scope), TagSize);
            aes.Encrypt(result.AsSpan(0, NonceSize), userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            var result = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(Key(scope), TagSize);
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), result, optionalEntropy);
            return result;
        }

        private static byte[] Key(DataProtectionScope scope)
        {
            var folder = Environment.GetFolderPath(scope == DataProtectionScope.LocalMachine
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            var path = Path.Combine(folder, "System.Security.Cryptography.ProtectedData", scope + ".key");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            }
            return File.ReadAllBytes(path);
        }
    }
}
