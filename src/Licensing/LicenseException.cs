/*
 * Carries every license failure as one exception type. The base constructor builds the user-facing
 * Message from the kind and payload before the same values are stored in properties, so text and
 * data always agree. Each kind uses only some fields: Date for Expired and TrialUsed, Max and
 * DeviceNames for DeviceLimit, Block and Max for ConcurrentLimit and LeaseLost, and Detail for the
 * server fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Torvono.Licensing;

/// <summary>
/// Typed failure, carrying the payload UI needs to render friendly messages
/// without re-parsing the server's JSON (device names for the device_limit dialog).
/// </summary>
public sealed class LicenseException : Exception
{
    public LicenseErrorKind Kind { get; }
    public DateTime? Date { get; }
    public int Max { get; }
    public IReadOnlyList<string> DeviceNames { get; }
    public LeaseBlock? Block { get; }
    public string Detail { get; }

    public LicenseException(
        LicenseErrorKind kind,
        string detail = "",
        DateTime? date = null,
        int max = 0,
        IReadOnlyList<string>? deviceNames = null,
        LeaseBlock? block = null)
        : base(MessageFor(kind, detail, date, max, deviceNames))
    {
        Kind = kind;
        Detail = detail;
        Date = date;
        Max = max;
        // Null becomes an empty array, so callers can enumerate without checks. The message uses
        // the raw argument, and there null or empty both leave out the parenthesised name list.
        DeviceNames = deviceNames ?? Array.Empty<string>();
        Block = block;
    }

    /// <summary>
    /// True for server decisions that end a license (revoked, expired, no longer
    /// activated); anything else (network, bad offline file, server trouble) does not.
    /// </summary>
    public bool IsRejection => Kind is
        LicenseErrorKind.Revoked or
        LicenseErrorKind.Expired or LicenseErrorKind.NotActivated;

    /// <summary>
    /// 1 gives "1 PC", 3 gives "3 PCs", and 0 gives "0 PCs".
    /// </summary>
    public static string Pcs(int n) => n == 1 ? "1 PC" : $"{n} PCs";

    /// <summary>
    /// The date is converted to local time first, which can move it to a neighbouring day. It is
    /// then formatted with invariant month abbreviations and no leading zero on the day.
    /// </summary>
    private static string Day(DateTime d) =>
        d.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Kinds without their own arm, including Server, use the default text, so a detail of
    /// "http_503" gives "License server error (http_503). Try again later.". DeviceLimit with max 2
    /// and names A and B reads "already active on 2 PCs (A, B).".
    /// </summary>
    private static string MessageFor(LicenseErrorKind kind, string detail, DateTime? date, int max, IReadOnlyList<string>? names) =>
        kind switch
        {
            LicenseErrorKind.InvalidKey => "License key not found. Check it and try again.",
            LicenseErrorKind.Revoked => "This license has been revoked.",
            LicenseErrorKind.Expired => date is { } d ? $"This license expired on {Day(d)}." : "This license has expired.",
            LicenseErrorKind.DeviceLimit =>
                $"This license is already active on {Pcs(max)}" +
                (names is { Count: > 0 } ? $" ({string.Join(", ", names)})" : "") +
                ". Deactivate Torvono on one of them, or contact support to reset your devices.",
            LicenseErrorKind.NotActivated => "This PC is no longer activated. Enter your license key again.",
            LicenseErrorKind.BadOfflineResponse =>
                "That is not a valid response file for this PC. Make a new request on this PC and use the response created for it.",
            LicenseErrorKind.TrialUsed => $"Your free trial ended{(date is { } td ? $" on {Day(td)}" : "")}. Buy a license to keep using Torvono.",
            LicenseErrorKind.ConcurrentLimit =>
                $"This license is already running on {Pcs(max)} at the same time. Close Torvono on one, or switch to this PC.",
            LicenseErrorKind.LeaseLost => "Torvono was opened on another PC with this license.",
            LicenseErrorKind.RateLimited => "Too many attempts. Wait a minute and try again.",
            LicenseErrorKind.WrongProduct => "This key is for a different app.",
            LicenseErrorKind.Network => "Cannot reach the license server. Check your internet connection and try again.",
            _ => $"License server error ({detail}). Try again later.",
        };
}
