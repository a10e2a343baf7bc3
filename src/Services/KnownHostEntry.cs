/*
 * Gives a known-hosts entry an OpenSSH-style fingerprint: "SHA256:" and the unpadded base64
 * SHA-256 of the decoded key blob, or "invalid key" when the blob is not base64.
 */
using System.Security.Cryptography;

namespace Torvono.Services;

public sealed record KnownHostEntry(string Line, string Host, string KeyType, string Blob)
{
    public string Fingerprint
    {
        get
        {
            try
            {
                return "SHA256:" + Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(Blob))).TrimEnd('=');
            }
            catch (FormatException)
            {
                return "invalid key";
            }
        }
    }
}
