// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws outside Windows.
// Compiled into the tests only, so that SettingsStore's session code runs on Linux. It encrypts with
// AES-GCM under a key drawn from the user's name and the entropy; it is not Windows' DPAPI.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var cipherText = new byte[userData.Length];
        using var aes = new AesGcm(Key(optionalEntropy, scope), tag.Length);
        aes.Encrypt(nonce, userData, cipherText, tag);
        return [.. nonce, .. tag, .. cipherText];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        // Data shorter than 28 bytes throws ArgumentOutOfRangeException here, not DPAPI's
        // CryptographicException.
        var nonce = encryptedData.AsSpan(0, AesGcm.NonceByteSizes.MaxSize);
        var tag = encryptedData.AsSpan(nonce.Length, AesGcm.TagByteSizes.MaxSize);
        var cipherText = encryptedData.AsSpan(nonce.Length + tag.Length);
        var plainText = new byte[cipherText.Length];
        using var aes = new AesGcm(Key(optionalEntropy, scope), tag.Length);
        aes.Decrypt(nonce, cipherText, tag, plainText);
        return plainText;
    }

    private static byte[] Key(byte[]? entropy, DataProtectionScope scope)
        => SHA256.HashData([.. Encoding.UTF8.GetBytes(scope == DataProtectionScope.CurrentUser ? Environment.UserName : ""), .. entropy ?? []]);
}
