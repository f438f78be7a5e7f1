using System.Security.Cryptography;
using System.Text;

namespace FastShare;

/// <summary>
/// How a machine knows who it is: a device id and an ECDSA P-256 key.
///
/// A request signs a domain-separated statement of the peer id, a host
/// nonce and the host fingerprint with that key and carries the public
/// key, so the host can verify that the sender holds the key it claims.
/// Private keys are exchanged as base64 PKCS#8, public keys as base64
/// SubjectPublicKeyInfo.
/// </summary>
public sealed class PeerIdentity
{
    public required string Id { get; init; }
    public required string Username { get; init; }

    /// <summary>
    /// 16 random bytes give a 32-character lowercase hex id.
    /// </summary>
    public static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    public static string NewKey()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey());
    }

    /// <summary>
    /// The caller owns the returned key and must dispose it. The curve comes from the PKCS#8 data,
    /// not from this method.
    /// </summary>
    public static ECDsa LoadKey(string privateKey)
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKey), out _);
        return ecdsa;
    }

    public static string PublicKeyOf(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    // Domain-separated: this signature means one thing and is useless
    // anywhere a message of a different protocol could be substituted.
    private static byte[] Statement(string peerId, string nonce, string hostFingerprint) =>
        Encoding.UTF8.GetBytes($"fastshare-session-v1|{peerId}|{nonce}|{hostFingerprint.ToLowerInvariant()}");

    /// <summary>
    /// Sign and Verify both use the default signature format and SHA-256. Changing either on one
    /// side alone makes every signature fail.
    /// </summary>
    public static string Sign(ECDsa key, string peerId, string nonce, string hostFingerprint) =>
        Convert.ToBase64String(key.SignData(Statement(peerId, nonce, hostFingerprint), HashAlgorithmName.SHA256));

    /// <summary>
    /// Never throws: malformed input on a request is exactly the case a
    /// careful host must survive, and "does not verify" is the right answer.
    /// </summary>
    public static bool Verify(string publicKey, string signature, string peerId, string nonce, string hostFingerprint)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ecdsa.VerifyData(
                Statement(peerId, nonce, hostFingerprint),
                Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256);
        }
        catch
        {
            // Bad base64, an unreadable key or a malformed signature all end here as false.
            return false;
        }
    }
}
