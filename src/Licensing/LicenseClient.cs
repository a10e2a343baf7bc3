/*
 * Talks to the license service over HTTP: each public call builds a small string dictionary, and
 * SendAsync posts it as JSON to a path under the base URL and returns the parsed body on a success
 * status. Activate, validate and trial calls then require a token and a server time in that body.
 * Lease acquire and heartbeat read a check-in interval from it. Deactivate and release ignore it.
 * A failure status is turned by ErrorFor into a LicenseException chosen by the body's "error"
 * string, and transport failures and timeouts become the Network kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Torvono.Licensing;

/// <summary>What a successful acquire or heartbeat returns: how often to check in.</summary>
public sealed record LeaseInfo(TimeSpan Heartbeat);

/// <summary>HTTP client for the license service (POST + JSON, errors by code).</summary>
public sealed class LicenseClient
{
    private readonly HttpClient _http;
    private readonly Uri _baseUrl;

    public LicenseClient(Uri baseUrl, HttpMessageHandler? handler = null)
    {
        _baseUrl = new Uri(baseUrl.AbsoluteUri.TrimEnd('/') + "/");
        // A supplied handler replaces the default transport; either way this instance creates and
        // holds the HttpClient.
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        // A request that runs past 15 seconds ends in a TaskCanceledException, which SendAsync
        // reports as a Network error.
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    public Task<LicenseResponse> ActivateAsync(string key, string deviceId, string deviceName, CancellationToken ct = default) =>
        PostForTokenAsync("v1/activate", new Dictionary<string, string>
        {
            ["key"] = key,
            ["device_id"] = deviceId,
            ["device_name"] = deviceName,
            ["product"] = "torvono",
        }, ct);

    public Task<LicenseResponse> ValidateAsync(string token, CancellationToken ct = default) =>
        PostForTokenAsync("v1/validate", new Dictionary<string, string> { ["token"] = token }, ct);

    public Task<LicenseResponse> StartTrialAsync(string deviceId, string deviceName, CancellationToken ct = default) =>
        PostForTokenAsync("v1/trial", new Dictionary<string, string>
        {
            ["device_id"] = deviceId,
            ["device_name"] = deviceName,
            ["product"] = "torvono",
        }, ct);

    public async Task DeactivateAsync(string token, CancellationToken ct = default) =>
        await SendAsync("v1/deactivate", new Dictionary<string, string> { ["token"] = token }, ct);

    public async Task<LeaseInfo> AcquireLeaseAsync(string token, string? kick = null, CancellationToken ct = default)
    {
        var body = new Dictionary<string, string> { ["token"] = token };
        // The "kick" field is sent only when a value is given, so a plain acquire posts just the
        // token.
        if (kick != null)
        {
            body["kick"] = kick;
        }

        return LeaseInfoOf(await SendAsync("v1/lease/acquire", body, ct));
    }

    public async Task<LeaseInfo> HeartbeatAsync(string token, CancellationToken ct = default) =>
        LeaseInfoOf(await SendAsync("v1/lease/heartbeat", new Dictionary<string, string> { ["token"] = token }, ct));

    public async Task ReleaseLeaseAsync(string token, CancellationToken ct = default) =>
        await SendAsync("v1/lease/release", new Dictionary<string, string> { ["token"] = token }, ct);

    /// <summary>
    /// When "heartbeat" is missing the interval is 240 s; a server value of 5 becomes 30 s and 3600
    /// becomes 900 s.
    /// </summary>
    private static LeaseInfo LeaseInfoOf(JsonObject obj) =>
        // Clamped: a bad server cannot make this device hammer the server.
        new(TimeSpan.FromSeconds(Math.Clamp(obj["heartbeat"]?.GetValue<double>() ?? 240, 30, 900)));

    private async Task<LicenseResponse> PostForTokenAsync(string path, Dictionary<string, string> body, CancellationToken ct)
    {
        var obj = await SendAsync(path, body, ct);
        // Both fields must be present, or the response is rejected as a Server error. server_time
        // is Unix seconds, and the cast truncates fractions, so 12.7 counts as 12 seconds.
        if (obj["token"]?.GetValue<string>() is not { } token || obj["server_time"]?.GetValue<double>() is not { } at)
        {
            throw new LicenseException(LicenseErrorKind.Server, "bad response");
        }
        return new LicenseResponse(token, DateTimeOffset.FromUnixTimeSeconds((long)at).UtcDateTime);
    }

    private async Task<JsonObject> SendAsync(string path, Dictionary<string, string> body, CancellationToken ct)
    {
        HttpResponseMessage response;
        string text;
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            response = await _http.PostAsync(new Uri(_baseUrl, path), content, ct);
            text = await response.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
            throw new LicenseException(LicenseErrorKind.Network, ex.Message);
        }

        JsonObject obj;
        try
        {
            // A body that is not JSON, or is not a JSON object, becomes an empty object. On
            // success PostForTokenAsync then reports "bad response"; on failure ErrorFor falls
            // back to an "http_<status>" kind.
            obj = JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            obj = new JsonObject();
        }

        if (response.IsSuccessStatusCode)
        {
            return obj;
        }

        throw ErrorFor((int)response.StatusCode, obj);
    }

    internal static DateTime? Date(JsonNode? node)
    {
        // A missing node gives null. A string is parsed with invariant culture, treated as UTC
        // when it has no offset and converted to UTC; unparsable text also gives null.
        if (node?.GetValue<string>() is not { } text)
        {
            return null;
        }

        return DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
    }

    /// <summary>A concurrent_limit / lease_lost body's block; tolerant of missing fields.</summary>
    internal static LeaseBlock BlockOf(JsonObject body)
    {
        // Non-object entries and entries without device_id are dropped. A missing name becomes "",
        // and a missing "since" stays null.
        List<LeaseSession> sessions = ((body["sessions"] as JsonArray) ?? new JsonArray())
            .OfType<JsonObject>()
            .Where(r => r["device_id"] != null)
            .Select(r => new LeaseSession(r["device_id"]!.GetValue<string>(), r["name"]?.GetValue<string>() ?? "", Date(r["since"])))
            .ToList();
        // Without max_concurrent, the limit is the number of listed sessions, so two valid
        // sessions give Max 2.
        return new LeaseBlock(body["max_concurrent"]?.GetValue<int>() ?? sessions.Count, sessions);
    }

    internal static LicenseException ErrorFor(int status, JsonObject body)
    {
        // With no "error" field, a 503 gives "http_503". That reaches the default case and becomes
        // a Server error whose detail appears in the message.
        string kind = body["error"]?.GetValue<string>() ?? $"http_{status}";
        switch (kind)
        {
            case "invalid_key":
                return new LicenseException(LicenseErrorKind.InvalidKey);
            case "license_revoked":
                return new LicenseException(LicenseErrorKind.Revoked);
            case "license_expired":
                return new LicenseException(LicenseErrorKind.Expired, date: Date(body["expires_at"]));
            case "device_limit":
                // This is null when "devices" is absent, and nameless entries are skipped;
                // LicenseException turns null into an empty list.
                List<string>? names = (body["devices"] as JsonArray)?.OfType<JsonObject>()
                    .Select(d => d["name"]?.GetValue<string>() ?? "")
                    .Where(n => n.Length > 0)
                    .ToList();
                return new LicenseException(LicenseErrorKind.DeviceLimit,
                    max: body["max_devices"]?.GetValue<int>() ?? 0, deviceNames: names);
            case "concurrent_limit":
            {
                LeaseBlock block = BlockOf(body);
                return new LicenseException(LicenseErrorKind.ConcurrentLimit, max: block.Max, block: block);
            }
            case "lease_lost":
            {
                LeaseBlock block = BlockOf(body);
                return new LicenseException(LicenseErrorKind.LeaseLost, max: block.Max, block: block);
            }
            case "trial_used":
                return new LicenseException(LicenseErrorKind.TrialUsed, date: Date(body["expires_at"]));
            case "not_activated":
            // An invalid token is reported exactly like a device that is no longer activated.
            case "invalid_token":
                return new LicenseException(LicenseErrorKind.NotActivated);
            case "rate_limited":
                return new LicenseException(LicenseErrorKind.RateLimited);
            case "wrong_product":
                return new LicenseException(LicenseErrorKind.WrongProduct);
            default:
                return new LicenseException(LicenseErrorKind.Server, kind);
        }
    }
}
