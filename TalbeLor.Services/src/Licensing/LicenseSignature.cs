using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalbeLor.Services.Licensing;

/// <summary>
/// The signature on what the licence server signs: the licence token and the album-unlock receipt,
/// each "payload.signature" in base64url, the payload JSON and the signature ECDSA P-256 over it.
/// The signature is checked against the maker's public key.
/// </summary>
public static class LicenseSignature
{
    /// <summary>
    /// The maker's public key (PEM). No key is shipped, so no token
    /// and no receipt verifies, and nothing signed is trusted.
    /// </summary>
    private static readonly string? PublicKeyPem = null;

    public static string ToBase64Url(byte[] bytes) => Base64Url.EncodeToString(bytes);

    /// <summary>The signed payload read as <typeparamref name="T"/>; null when the signature does not hold or the text is no such payload.</summary>
    internal static T? Read<T>(string? signed) where T : class
    {
        string[] parts = signed?.Trim().Split('.') ?? [];
        if (PublicKeyPem is null || parts.Length != 2) return null;
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(PublicKeyPem);
            // The signature covers the payload exactly as it was sent, still in base64url.
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0]), Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256))
                return null;
            return JsonSerializer.Deserialize<T>(Base64Url.DecodeFromChars(parts[0]));
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException or JsonException)
        {
            return null;
        }
    }
}
