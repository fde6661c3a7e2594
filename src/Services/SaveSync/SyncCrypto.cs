using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Melrizo.Services.SaveSync;

/// <summary>The pieces a pairing and a sync are built from. Nothing here touches storage or the
/// network, so both ends can be checked against each other on their own.</summary>
public static class SyncCrypto
{
    /// <summary>Random bytes from the operating system.</summary>
    public static byte[] Random(int length) => RandomNumberGenerator.GetBytes(length);

    /// <summary>Base64 without any line breaks, the way every value here travels in JSON.</summary>
    public static string B64(byte[] data) => Convert.ToBase64String(data);

    /// <summary>A value a message carried in base64, or an error – nothing beyond a short string is
    /// ever accepted, so a hostile packet can't make anything large or unreadable out of one field.</summary>
    public static byte[] FromB64(JsonObject message, string name, int min = 1, int max = 512)
    {
        // Text that is not valid base64 throws FormatException, not InvalidDataException.
        var value = Convert.FromBase64String((string?)message[name] ?? throw new InvalidDataException($"Missing {name}."));
        // Both bounds are inclusive. The defaults accept 1 to 512 bytes.
        return value.Length < min || value.Length > max ? throw new InvalidDataException($"Bad {name}.") : value;
    }

    /// <summary>HMAC over the values given, separated so two different messages can't produce the
    /// same string for one digest to cover.</summary>
    public static byte[] Mac(byte[] key, params string[] parts) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(string.Join("\u001F", parts)));

    /// <summary>Compares two HMAC (or other) results without leaking, through how long the answer
    /// takes, where a guessed value stops matching.</summary>
    public static bool SameMac(byte[] a, byte[] b) => CryptographicOperations.FixedTimeEquals(a, b);

    /// <summary>The two keys both ends use once paired: one per direction, so nothing one sent can
    /// ever be mistaken for something the other sent, and the nonce counters never meet.</summary>
    public static (byte[] clientToServer, byte[] serverToClient) SessionKeys(byte[] pairKey, byte[] clientNonce, byte[] serverNonce)
    {
        // The client nonce comes first here, while PairKey puts the server nonce first. Each order
        // must be the same on both ends.
        var salt = clientNonce.Concat(serverNonce).ToArray();
        var keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, pairKey, 64, salt, Encoding.UTF8.GetBytes("melrizo save sync session v1"));
        // The first 32 bytes are for client to server, the last 32 for server to client. The
        // server passes them to Secure in the opposite order.
        return (keys[..32], keys[32..]);
    }

    /// <summary>The short number both screens show once the committed publics are revealed – computed
    /// the same way on both ends, from the four values they all saw. A number a person can read and
    /// compare is the whole point: someone trying to get on would have to slide one past both ends at once.</summary>
    public static string PairCode(byte[] serverPublic, byte[] clientPublic, byte[] serverNonce, byte[] clientNonce)
    {
        // Both ends must pass the four values in this order, server first, or their codes differ.
        var hash = SHA256.HashData(serverPublic.Concat(clientPublic).Concat(serverNonce).Concat(clientNonce).Concat(Encoding.UTF8.GetBytes("code")).ToArray());
        // 2^32 = 4,294,967,296 leaves 967,296 numbers that occur 4,295 times instead of 4,294.
        var number = BinaryPrimitives.ReadUInt32BigEndian(hash) % 1_000_000;   // far smaller than 2^32, so no bias worth worrying about
        var digits = number.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
        // D6 keeps leading zeros: 42 becomes "000042", shown as "000 042".
        return digits[..3] + " " + digits[3..];
    }

    /// <summary>The commitment sent before the publics are revealed, so neither end can pick theirs
    /// after seeing the other's. The nonce keeps the same public key from committing to the same value
    /// everywhere that key was ever used.</summary>
    public static byte[] Commit(byte[] publicKey, byte[] nonce) => SHA256.HashData(publicKey.Concat(nonce).ToArray());

    /// <summary>The 32-byte key both PCs share once they've each derived it – elliptic-curve key
    /// agreement, then HKDF tied to the two machine ids so the key means this pair and no other.</summary>
    public static byte[] PairKey(ECDiffieHellman mine, byte[] otherPublic, byte[] serverNonce, byte[] clientNonce, string serverId, string clientId)
    {
        using var theirs = ECDiffieHellman.Create();
        // A malformed public key throws CryptographicException here.
        theirs.ImportSubjectPublicKeyInfo(otherPublic, out _);
        // The raw secret is wiped in finally, even when HKDF throws.
        var shared = mine.DeriveRawSecretAgreement(theirs.PublicKey);
        try
        {
            var salt = serverNonce.Concat(clientNonce).ToArray();
            // The ids go in server-then-client order. Swapping them derives a different key.
            var info = Encoding.UTF8.GetBytes("melrizo save sync pairing v1|" + serverId + "|" + clientId);
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, salt, info);
        }
        finally { CryptographicOperations.ZeroMemory(shared); }
    }
}
