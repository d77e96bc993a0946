// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData), which exists only on Windows. It
// is compiled into the app only off Windows and holds just what ProtectedLocalState calls. Data is
// sealed with AES-GCM under a random per-user key kept in the user's profile
// (LocalApplicationData/ProtectedData/user.key, readable by the user alone), with the entropy bound
// in as associated data; Unprotect throws CryptographicException on any mismatch.
using System;
using System.IO;

namespace System.Security.Cryptography
{
    internal enum DataProtectionScope
    {
        CurrentUser,
    }

    internal static class ProtectedData
    {
        private const int NonceSize = 12, TagSize = 16;

        internal static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var sealedData = new byte[NonceSize + TagSize + userData.Length];
            var nonce = sealedData.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(UserKey(), TagSize);
            aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), optionalEntropy);
            return sealedData;
        }

        internal static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is not protected data.");
            var userData = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(UserKey(), TagSize);
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize), userData, optionalEntropy);
            return userData;
        }

        /// <summary>
        /// The key is made once; when two processes make it at the same time, the first one kept wins.
        /// </summary>
        private static byte[] UserKey()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ProtectedData");
            string path = Path.Combine(folder, "user.key");
            if (File.Exists(path))
                return File.ReadAllBytes(path);
            Directory.CreateDirectory(folder);
            byte[] key = RandomNumberGenerator.GetBytes(32);
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
#pragma warning disable CA1416 // This file is compiled only off Windows.
                using (var file = new FileStream(temp, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                    file.Write(key);
#pragma warning restore CA1416
                File.Move(temp, path);
                return key;
            }
            catch (IOException) when (File.Exists(path))
            {
                return File.ReadAllBytes(path);
            }
            finally
            {
                File.Delete(temp);
            }
        }
    }
}
