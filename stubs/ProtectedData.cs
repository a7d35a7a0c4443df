// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), for the test project on
// Linux only, where the real package throws. It encrypts for real with AES-GCM under a key bound to
// the current user (or machine) and the scope; data altered, or protected for another user or
// scope, fails with CryptographicException. Not part of the Windows program.
namespace System.Security.Cryptography
{
    public enum DataProtectionScope { CurrentUser, LocalMachine }

    public static class ProtectedData
    {
        private const int NonceSize = 12, TagSize = 16;

        private static byte[] Key(DataProtectionScope scope, byte[] optionalEntropy)
        {
            string owner = scope == DataProtectionScope.CurrentUser
                ? Environment.UserName + "|" + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                : Environment.MachineName;
            byte[] name = Text.Encoding.UTF8.GetBytes("DPAPI stand-in|" + scope + "|" + owner);
            return SHA256.HashData(optionalEntropy == null ? name : [.. name, .. optionalEntropy]);
        }

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            var result = new byte[NonceSize + TagSize + userData.Length];
            var nonce = result.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(Key(scope, optionalEntropy), TagSize);
            aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData == null || encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is not protected data.");
            var result = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(Key(scope, optionalEntropy), TagSize);
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), result);
            return result;
        }
    }
}
