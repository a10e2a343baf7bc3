using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torvono.Services;

namespace Torvono.Licensing;

/// <summary>
/// Release identity read from the bundled config: the license server URL and its
/// pinned raw Ed25519 key, the buy-page URL, and the update feed's URL and pinned
/// raw Ed25519 key. A placeholder or empty value leaves the product unlicensed
/// and unable to self-update.
/// </summary>
public sealed class LicenseConfig
{
    public const string FileName = "license-config.json";

    [JsonPropertyName("licenseUrl")]
    public string LicenseUrl { get; set; } = "";

    [JsonPropertyName("licensePublicKey")]
    public string LicensePublicKey { get; set; } = "";

    [JsonPropertyName("buyUrl")]
    public string BuyUrl { get; set; } = "";

    [JsonPropertyName("feedUrl")]
    public string FeedUrl { get; set; } = "";

    [JsonPropertyName("updatePublicKey")]
    public string UpdatePublicKey { get; set; } = "";

    /// <summary>The raw license key bytes, or null when the key is not valid base64 ×32.</summary>
    public byte[]? LicenseKeyBytes => Ed25519Signatures.DecodeBase64Key(LicensePublicKey);

    public byte[]? UpdateKeyBytes => Ed25519Signatures.DecodeBase64Key(UpdatePublicKey);

    /// <summary>
    /// Gate on the identity being *usable*, not merely non-empty: a template
    /// placeholder or a truncated key must fall back to free mode.
    /// </summary>
    public bool LicensingEnabled =>
        Uri.TryCreate(LicenseUrl, UriKind.Absolute, out _) && LicenseKeyBytes != null;

    /// <summary>
    /// Also off when PackageIdentity reports the app as packaged, whatever the feed URL and key.
    /// </summary>
    public bool UpdatesEnabled =>
        Uri.TryCreate(FeedUrl, UriKind.Absolute, out _) && UpdateKeyBytes != null && !PackageIdentity.IsPackaged;

    /// <summary>The offline page on the configured license server.</summary>
    public string OfflinePageUrl => LicenseUrl.TrimEnd('/') + "/offline/";

    public static LicenseConfig Load(string? directory = null)
    {
        string path = Path.Combine(directory ?? AppContext.BaseDirectory, FileName);
        try
        {
            // A file whose JSON is the literal null gives defaults instead of null.
            return JsonSerializer.Deserialize<LicenseConfig>(File.ReadAllText(path)) ?? new LicenseConfig();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new LicenseConfig();
        }
    }
}
