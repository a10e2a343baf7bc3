using System.Text.Json;

namespace Torvono.Licensing;

/// <summary>Client side of the offline bundle.</summary>
public static class OfflineActivation
{
    public const string RequestPrefix = "WLREQ1.";
    public const string ResponsePrefix = "WLRES1.";
    public const string RequestFileName = "Torvono-request.wlreq";

    /// <summary>Encode the request document: compact JSON with sorted keys +
    /// base64url. Key order is device_id, device_name, key, v.</summary>
    public static string MakeRequest(string key, string deviceId, string deviceName)
    {
        // SortedDictionary orders keys ordinally, giving device_id, device_name, key, v; the
        // encoded request stays byte-stable for the same inputs.
        var doc = new SortedDictionary<string, object?>
        {
            ["v"] = 1,
            ["key"] = key,
            ["device_id"] = deviceId,
            ["device_name"] = deviceName,
        };
        var json = JsonSerializer.SerializeToUtf8Bytes(doc);
        return RequestPrefix + Ed25519Signatures.Base64UrlEncode(json);
    }

    /// <summary>Pull the token out of pasted text; null when absent. Whitespace is stripped
    /// first — wrapping/soft-wrapping can break the string anywhere, and we can't know
    /// whether a line break was a real newline or just inserted by the terminal.</summary>
    public static string? TokenFromResponse(string text)
    {
        // Every whitespace character is removed, including inside the code, so a response split
        // across lines still matches the prefix.
        var trimmed = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // A prefix with nothing after it yields null rather than an empty token.
        if (!trimmed.StartsWith(ResponsePrefix, StringComparison.Ordinal) ||
            trimmed.Length <= ResponsePrefix.Length) return null;
        return trimmed[ResponsePrefix.Length..];
    }
}
