/*
 * Round-trips secrets through Windows DPAPI scoped to the current user: Protect encrypts the UTF-8
 * bytes and returns Base64, and TryUnprotect reverses both steps, returning null for empty input
 * or for text that fails Base64 decoding or decryption.
 */
using System.Security.Cryptography;
using System.Text;
using Melrizo.Core;

namespace Melrizo.Services;

/// <summary>Encrypts secrets so settings never hold plaintext credentials. DPAPI: no key to manage, per-user.</summary>
public static class SecretProtector
{
    public static string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    public static string? TryUnprotect(string? protectedBase64)
    {
        if (string.IsNullOrEmpty(protectedBase64)) return null;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            // No exception is passed to the log, so only the message is recorded, and the caller
            // gets the same null as for empty input.
            Log.Error("Stored API key could not be decrypted (different Windows user?)", null);
            return null;
        }
    }
}
