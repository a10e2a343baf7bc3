using System;

namespace Torvono.Licensing;

/// <summary>
/// Ed25519 verification with a 32-byte raw public key, done with BouncyCastle.
/// Signatures are the standard 64 bytes.
/// </summary>
public static class Ed25519Signatures
{
    public const int PublicKeySize = 32;
    public const int SignatureSize = 64;

    /// <summary>Verifies a signature; false on malformed key, signature or arguments.</summary>
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // Length is checked first so a wrong-size key or signature returns false rather than
        // reaching BouncyCastle with short buffers.
        if (publicKey.Length != PublicKeySize || signature.Length != SignatureSize)
        {
            return false;
        }

        try
        {
            // Verifies over the whole message from offset 0; the key and signature buffers are
            // read from offset 0 as well.
            return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>This seed's public key.</summary>
    public static byte[] PublicKeyFor(byte[] seed)
    {
        var key = new byte[PublicKeySize];
        // The seed is the 32-byte private seed; the public key is derived from it on every call,
        // never cached.
        Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.GeneratePublicKey(seed, 0, key, 0);
        return key;
    }

    /// <summary>Deterministic signature with this seed.</summary>
    public static byte[] Sign(byte[] seed, byte[] message)
    {
        // Derived here rather than passed in, so the signature always matches this seed's own
        // public key.
        var publicKey = PublicKeyFor(seed);
        var signature = new byte[SignatureSize];
        Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Sign(seed, 0, publicKey, 0, message, 0, message.Length, signature, 0);
        return signature;
    }

    /// <summary>Base64 (not base64url) raw public key, as it appears in the bundled config.</summary>
    public static byte[]? DecodeBase64Key(string base64)
    {
        try
        {
            // Trim tolerates stray whitespace or a trailing newline in the config value; any
            // length other than 32 bytes gives null.
            var key = Convert.FromBase64String(base64.Trim());
            return key.Length == PublicKeySize ? key : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Base64url without padding, the token segment encoding.</summary>
    public static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[]? Base64UrlDecode(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding removed by Base64UrlEncode, e.g. a 6-char segment gets "==" to
        // reach 8; a length already divisible by 4 gets none.
        padded += new string('=', (4 - padded.Length % 4) % 4);
        try
        {
            return Convert.FromBase64String(padded);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
