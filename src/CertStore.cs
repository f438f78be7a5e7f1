using System.Security.Cryptography.X509Certificates;

namespace FastShare;

/// <summary>
/// This PC's HTTPS certificate: self-signed, kept as a PFX in the settings folder, and known to
/// peers by the SHA-256 of its DER bytes, which they pin.
/// </summary>
public static class CertStore
{
    /// <summary>
    /// Loads the certificate at <paramref name="path"/>. When it is missing or cannot be read with
    /// <paramref name="password"/>, a new one is made under a new password, which is handed back
    /// for the caller to save. A new certificate is a new identity: pinned peers see it change.
    /// </summary>
    public static X509Certificate2 LoadOrCreate(string path, ref string password)
    {
        try
        {
            if (File.Exists(path)) return X509CertificateLoader.LoadPkcs12FromFile(path, password);
        }
        catch (CryptographicException) { /* unreadable: made again below */ }

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // CN=fastshare is the name every client asks for.
        var request = new CertificateRequest("CN=fastshare", key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        password = AppConfig.NewToken();
        byte[] pfx = made.Export(X509ContentType.Pfx, password);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, pfx);
        return X509CertificateLoader.LoadPkcs12(pfx, password);
    }

    /// <summary>Lowercase hex SHA-256 of the certificate's DER bytes, as peers compute it.</summary>
    public static string Fingerprint(X509Certificate2 certificate) =>
        Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
}
