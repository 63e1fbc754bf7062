using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace InstallerStudio.Core.Licensing;

/// <summary>
/// Checks licence keys and activation codes against the publisher's public key. A key is
/// "payload.signature": the LicensePayload as JSON and an ECDSA P-256 signature over it, both in
/// base64url. Only the public key is here; keys and codes are made by the publisher.
/// </summary>
public class LicenseValidator
{
    /// <summary>
    /// The product name a licence must carry; it is the one the licence folder uses.
    /// </summary>
    private const string ProductName = "InstallerStudio";

    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhwgwtQKm2F1QQQSknqaQDJy4ksEUZiqEYsjYa+NjCEPHgkW31nGq34iY6V5cWf5x7YWuZMkAkDndfMxf9pvfcg==";

    /// <summary>
    /// Returns the key's payload, or null when the key is malformed, its signature does not
    /// verify, or it is for another product. Throws LicenseExpiredException for a genuine key
    /// past its expiry date.
    /// </summary>
    public LicensePayload? ValidateLicenseKey(string key)
    {
        var parts = key.Split('.');
        if (parts.Length != 2)
            return null;

        LicensePayload? payload;
        try
        {
            var payloadBytes = Base64Url.DecodeFromChars(parts[0]);
            if (!Verify(payloadBytes, Base64Url.DecodeFromChars(parts[1])))
                return null;
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            return null;
        }

        if (payload == null || payload.Product != ProductName)
            return null;

        if (payload.ExpiryDate.HasValue && payload.ExpiryDate.Value < DateTime.UtcNow)
            throw new LicenseExpiredException(payload.ExpiryDate.Value);

        return payload;
    }

    /// <summary>
    /// An activation code is the publisher's signature over "licenseId|fingerprint".
    /// </summary>
    public bool ValidateActivationCode(string code, string licenseId, string fingerprint)
    {
        try
        {
            return Verify(Encoding.UTF8.GetBytes(licenseId + "|" + fingerprint), Base64Url.DecodeFromChars(code));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// The code the user hands back to show the licence left this machine: a digest of the
    /// licence id and the fingerprint, in groups of five.
    /// </summary>
    public static string GenerateDeactivationCode(string licenseId, string fingerprint)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("deactivate|" + licenseId + "|" + fingerprint));
        var hex = Convert.ToHexString(hash, 0, 10);
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 5, 5)));
    }

    private static bool Verify(byte[] data, byte[] signature)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
    }
}
