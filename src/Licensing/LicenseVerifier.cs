using System.Text.Json;

namespace Torvono.Licensing;

/// <summary>Offline-bundle parsing and token verification.</summary>
public static class LicenseVerifier
{
    /// <summary>Verify "base64url(claimsJSON) + '.' + base64url(signature)". Returns null for
    /// any failure — malformed input, bad signature, unknown version — without exposing why.</summary>
    public static LicenseClaims? Verify(string token, byte[] publicKey)
    {
        // Exactly one '.'.
        var parts = token.Split('.');
        // A token with no dot or with two or more dots is rejected before decoding.
        if (parts.Length != 2) return null;

        var payload = Ed25519Signatures.Base64UrlDecode(parts[0]);
        var signature = Ed25519Signatures.Base64UrlDecode(parts[1]);
        if (payload is null || signature is null) return null;
        // The signature is checked over the raw payload bytes before any JSON parsing, so unsigned
        // content never reaches the deserializer.
        if (!Ed25519Signatures.Verify(publicKey, payload, signature)) return null;

        try
        {
            var claims = JsonSerializer.Deserialize<LicenseClaims>(payload);
            // Only Version 1 claims are accepted; a null result or any other version returns null.
            return claims is { Version: 1 } ? claims : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
