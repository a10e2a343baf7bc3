using System.Text.Json.Serialization;

namespace Torvono.Licensing;

/// <summary>
/// A claims document that survived the signature check. The signature covers
/// the document's bytes, not its meaning — every date below is still the label
/// of whoever signed.
/// </summary>
public sealed class LicenseClaims
{
    [JsonPropertyName("v")] public int Version { get; set; }
    [JsonPropertyName("prd")] public string Product { get; set; }
    /// <summary>Which license this is.</summary>
    [JsonPropertyName("lid")] public string LicenseId { get; set; } = "";
    [JsonPropertyName("did")] public string DeviceId { get; set; } = "";
    /// <summary>
    /// Unix seconds; when absent, ExpiresAt is null.
    /// </summary>
    [JsonPropertyName("exp")] public long? Exp { get; set; }
    [JsonPropertyName("upd")] public long? Upd { get; set; }
    [JsonPropertyName("iat")] public long IssuedAt { get; set; }
    [JsonPropertyName("ref")] public long RefreshBy { get; set; }
    /// <summary>
    /// Nullable so an absent field reads as not offline through IsOffline.
    /// </summary>
    [JsonPropertyName("off")] public bool? Off { get; set; }
    /// <summary>
    /// A trial (<c>tr: true</c>), omitted on a paid key — and omitted on a
    /// token issued before the field existed, which stays a paid one.
    /// </summary>
    [JsonPropertyName("tr")] public bool? Tr { get; set; }

    [JsonIgnore] public bool IsOffline => Off == true;
    [JsonIgnore] public bool IsTrial => Tr == true;
    [JsonIgnore] public DateTime? ExpiresAt => Exp is long s ? DateTimeOffset.FromUnixTimeSeconds(s).UtcDateTime : null;
    [JsonIgnore] public DateTime? UpdatesUntil => Upd is long s ? DateTimeOffset.FromUnixTimeSeconds(s).UtcDateTime : null;
    /// <summary>
    /// RefreshBy is not optional; a token without it deserializes to 0, which reads as the 1970
    /// epoch.
    /// </summary>
    [JsonIgnore] public DateTime RefreshByDate => DateTimeOffset.FromUnixTimeSeconds(RefreshBy).UtcDateTime;
}

/// <summary>
/// Where that leaves this install. <c>CanUse</c> is the whole question the
/// app asks of it; the save-warning UI reads <see cref="Kind"/>, and the trial
/// ending screen reads <see cref="ExpiredOn"/>.
/// </summary>
public enum LicenseStateKind
{
    Disabled,     // licensing off at build time — feature fully available
    Unlicensed,   // no token (not activated, or nothing to verify with)
    Active,       // token present, signature ok, this device, not expired
    NeedsOnline,  // signature ok and expiry ok, refresh deadline passed
    Expired,      // expiry passed
    Invalid,      // bad signature / wrong device / version we don't speak
}

/// <summary>
/// A record, so two states with equal fields compare equal.
/// </summary>
public sealed record LicenseState(
    LicenseStateKind Kind,
    LicenseClaims? Claims = null,
    DateTime? ExpiredOn = null)
{
    public static readonly LicenseState Disabled = new(LicenseStateKind.Disabled);
    public static readonly LicenseState Unlicensed = new(LicenseStateKind.Unlicensed);

    /// <summary>Only a build with licensing off or an active token permits use.</summary>
    public bool CanUse => Kind is LicenseStateKind.Disabled or LicenseStateKind.Active;
}
