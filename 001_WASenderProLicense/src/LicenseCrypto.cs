using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WASenderPro.License;

/// <summary>RSA-2048 signing — offline, no external dependencies.
/// The app binary ships with <see cref="PublicKeyXml"/> embedded.</summary>
public static class LicenseCrypto
{
    // RSA public key (2048-bit).
    public const string PublicKeyXml =
        "<RSAKeyValue><Modulus></Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>Returns the effective public key — checks for an override file
    /// (`license_public_key.xml` alongside the binary or in the data folder)
    /// for operators who want to rotate keys without recompiling.</summary>
    public static string GetPublicKey()
    {
        // The binary folder is checked before the data folder. The first file with non-blank
        // content wins, and a file that can't be read is skipped.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "license_public_key.xml"),
            Path.Combine(WASenderPro.Core.AppPaths.DataFolder, "license_public_key.xml"),
        };
        foreach (var path in candidates)
        {
            try
            {
                if (File.Exists(path))
                {
                    string key = File.ReadAllText(path).Trim();
                    if (key.Length > 0) return key;
                }
            }
            catch { }
        }
        // The compiled-in key is used only when no override file has content.
        return PublicKeyXml;
    }

    /// <summary>Generates a fresh RSA key pair.</summary>
    public static (string PrivateKey, string PublicKey) GenerateKeyPair()
    {
        using var rsa = RSA.Create(2048);
        return (rsa.ToXmlString(true), rsa.ToXmlString(false));
    }

    /// <summary>Signs a <see cref="LicensePayload"/> with the provided private key.</summary>
    public static string Sign(LicensePayload payload, string privateKeyXml)
    {
        string json = JsonSerializer.Serialize(payload);
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        using var rsa = RSA.Create();
        rsa.FromXmlString(privateKeyXml);
        byte[] sig = rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The key is "WSP-", then the base64url JSON, a dot, and the base64url signature. Because
        // the exact signed bytes are carried, verifying never depends on re-serializing the
        // payload.
        return "WSP-" + ToB64(bytes) + "." + ToB64(sig);
    }

    /// <summary>Verifies &amp; parses a license key. Returns null on any failure.</summary>
    public static LicensePayload? Verify(string? key, string? publicKeyXml = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(key))
                return null;
            key = key.Trim();
            if (!key.StartsWith("WSP-"))
                return null;

            // Base64url never produces '.', so a well-formed key always splits into exactly two
            // parts.
            var parts = key[4..].Split('.');
            if (parts.Length != 2)
                return null;

            var data = FromB64(parts[0]);
            var sig = FromB64(parts[1]);

            using var rsa = RSA.Create();
            rsa.FromXmlString(publicKeyXml ?? GetPublicKey());
            bool ok = rsa.VerifyData(data, sig,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The payload is parsed only after the signature checks out. Bad base64, a bad key XML
            // or bad JSON throws, and the catch below turns that into null.
            return ok ? JsonSerializer.Deserialize<LicensePayload>(data) : null;
        }
        catch
        {
            return null;
        }
    }

    private static string ToB64(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromB64(string s)
    {
        // This restores the stripped padding. For example, a length of 10 gives (4 - 2) % 4 = 2
        // '=' characters, and a length of 8 gives none.
        string padded = s.Replace('-', '+').Replace('_', '/')
                         .PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(padded);
    }
}

/// <summary>Payload embedded inside each license key.</summary>
public sealed record LicensePayload(
    string LicenseId,
    string ExpiryDate,     // "yyyy-MM-dd"
    string Tier,
    string? Email = null)
{
    /// <summary>
    /// This throws FormatException unless ExpiryDate matches yyyy-MM-dd exactly.
    /// </summary>
    public DateTime Expiry =>
        DateTime.ParseExact(ExpiryDate, "yyyy-MM-dd", null);
}
