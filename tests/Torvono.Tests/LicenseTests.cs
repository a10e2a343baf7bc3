/*
 * Runs LicenseManager against a server faked in memory. The nested Server handler answers each
 * HTTP call through the swappable _answer delegate and records every path and JSON body in _calls.
 * _now drives the clock, and MemorySecretStore holds the stored token. Token builds a base64url
 * JSON claims payload and an Ed25519 signature over it, joined by a dot. It signs with a seed made
 * fresh for each run, and the manager's config is given that seed's public key. Each test sets
 * _answer, acts, then checks the state, lease, error text, stored token and calls made. A second
 * manager over the same store shows what survives a relaunch.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torvono.Licensing;
using Xunit;

namespace Torvono.Tests;

/// <summary>The licence jobs through LicenseManager, built as MainWindow builds it, against a server in memory.</summary>
public sealed class LicenseTests
{
    /// <summary>
    /// Device id the manager is built with. Tokens carry it as the did claim, and a token whose did
    /// is another device is expected to be refused.
    /// </summary>
    private const string Device = "device-1";
    /// <summary>
    /// Fixed start time. The iat, ref and exp claims count from it, and the test clock starts here.
    /// </summary>
    private static readonly DateTime T0 = new(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    // Made for this test run only; no shipped config names its public key.
    private static readonly byte[] Seed = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Each Manager built in a test uses this store unless another is passed, so a second Manager
    /// reads what the first one stored.
    /// </summary>
    private readonly MemorySecretStore _secrets = new();
    private readonly List<(string Path, JsonObject Body)> _calls = [];
    /// <summary>
    /// The clock read through Manager's default delegate. Tests move it forward to cross a token's
    /// expiry or the offline grace period.
    /// </summary>
    private DateTime _now = T0;
    // The server's answer to each call; null stands for an unreachable server.
    private Func<string, JsonObject, (int, object)?> _answer = (_, _) => null;

    /// <summary>
    /// Server is passed as the HTTP handler, so the manager's requests are answered by _answer and
    /// recorded in _calls. The public key comes from the same seed Token signs with by default.
    /// </summary>
    private LicenseManager Manager(MemorySecretStore? secrets = null, Func<DateTime>? clock = null) => new(
        new LicenseConfig
        {
            LicenseUrl = "http://127.0.0.1:47411/",
            LicensePublicKey = Convert.ToBase64String(Ed25519Signatures.PublicKeyFor(Seed)),
        },
        secrets ?? _secrets, clock ?? (() => _now), Device, "PC-1", new Server(this));

    private static long Unix(DateTime t) => new DateTimeOffset(t).ToUnixTimeSeconds();

    /// <summary>
    /// ref and exp are both set days after T0, so with the default 365 days a token stays live
    /// throughout most tests. The off and tr claims are only added when asked for, so a token
    /// without them is an online, non-trial one.
    /// </summary>
    private static string Token(string did = Device, double days = 365, bool off = false, bool trial = false, byte[]? seed = null)
    {
        var claims = new Dictionary<string, object>
        {
            ["v"] = 1, ["prd"] = "torvono", ["lid"] = "L1", ["did"] = did,
            ["iat"] = Unix(T0), ["ref"] = Unix(T0.AddDays(days)), ["exp"] = Unix(T0.AddDays(days)),
        };
        if (off) claims["off"] = true;
        if (trial) claims["tr"] = true;
        // The signature covers exactly these payload bytes. Signing with any other seed gives a
        // signature the configured public key does not accept.
        var payload = JsonSerializer.SerializeToUtf8Bytes(claims);
        return Ed25519Signatures.Base64UrlEncode(payload) + "."
            + Ed25519Signatures.Base64UrlEncode(Ed25519Signatures.Sign(seed ?? Seed, payload));
    }

    /// <summary>
    /// A successful issue answer. server_time defaults to T0, and a test can pass a later time to
    /// report the server's clock running ahead.
    /// </summary>
    private static (int, object)? Issued(string token, DateTime? at = null)
        => (200, new { token, server_time = Unix(at ?? T0) });

    /// <summary>
    /// The 200 answer used when a lease call is granted.
    /// </summary>
    private static readonly (int, object)? Seat = (200, new { heartbeat = 240 });

    private sealed class Server(LicenseTests test) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The path without its leading slash, for example "v1/activate", which is the form the
            // tests match on.
            var path = request.RequestUri!.AbsolutePath.TrimStart('/');
            // Every request is expected to carry a JSON object body. Its fields, such as key and
            // kick, are checked later through _calls.
            var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!.AsObject();
            test._calls.Add((path, body));
            // A null answer becomes an HttpRequestException, which is how an unreachable server
            // shows up to the manager.
            var (status, answer) = test._answer(path, body) ?? throw new HttpRequestException("unreachable");
            // The status number is cast to HttpStatusCode, and the anonymous answer object is
            // serialized as the response body.
            return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(JsonSerializer.Serialize(answer)) };
        }
    }

    [Fact]
    public async Task Activation_stores_a_signed_token_and_takes_the_seat()
    {
        var token = Token();
        // Any path other than activation gets the seat answer, so the lease acquire that follows
        // succeeds.
        _answer = (path, _) => path == "v1/activate" ? Issued(token) : Seat;
        var license = Manager();
        Assert.Equal(LicenseStateKind.Unlicensed, license.State.Kind);

        // The key's surrounding spaces are expected to be trimmed before it is sent, as the check
        // on the first call's body shows.
        await license.ActivateAsync(" KEY-1 ");

        Assert.Equal(LicenseStateKind.Active, license.State.Kind);
        Assert.Equal(LeaseStatus.Held, license.Lease);
        Assert.True(license.IsUsable);
        Assert.Equal(token, _secrets.Get("license.token"));
        Assert.Equal(["v1/activate", "v1/lease/acquire"], _calls.Select(c => c.Path));
        Assert.Equal("KEY-1", (string?)_calls[0].Body["key"]);
        // A new manager over the same secret store reads the stored token back as active.
        Assert.Equal(LicenseStateKind.Active, Manager().State.Kind);
    }

    [Theory]
    [InlineData("invalid_key", "License key not found.")]
    [InlineData("other device", "License server error (bad signature).")]
    [InlineData("other seed", "License server error (bad signature).")]
    public async Task Activation_refused_stores_nothing(string answer, string message)
    {
        // Three refusals: a 404 for an unknown key, a token signed for another device, and a token
        // signed with an unrelated key. The last two are both reported as a bad signature.
        _answer = (_, _) => answer switch
        {
            "invalid_key" => (404, new { error = "invalid_key" }),
            "other device" => Issued(Token(did: "device-2")),
            _ => Issued(Token(seed: RandomNumberGenerator.GetBytes(32))),
        };
        var license = Manager();

        await license.ActivateAsync("KEY-1");

        Assert.Equal(LicenseStateKind.Unlicensed, license.State.Kind);
        Assert.StartsWith(message, license.ErrorMessage);
        // In all three cases nothing at all is written to the secret store.
        Assert.Empty(_secrets.Items);
    }

    [Fact]
    public async Task Trial_counts_down_and_records_its_end()
    {
        _answer = (path, _) => path == "v1/trial" ? Issued(Token(days: 30, trial: true)) : Seat;
        var license = Manager();

        await license.StartTrialAsync();
        Assert.Equal("Free trial: 30 days left", TrialPolicy.BannerText(license.TrialDaysLeft!.Value));
        // Half a day before the end of a 30-day trial, the banner still reads "1 day left".
        _now = T0.AddDays(29.5);
        license.Evaluate();
        Assert.Equal("Free trial: 1 day left", TrialPolicy.BannerText(license.TrialDaysLeft!.Value));
        // Reaching the exp time exactly counts as expired, and no banner is shown.
        _now = T0.AddDays(30);
        license.Evaluate();

        Assert.Equal(LicenseStateKind.Expired, license.State.Kind);
        Assert.False(TrialPolicy.ShowsBanner(license.TrialDaysLeft));
        // A new manager still reports the trial's end date.
        Assert.Equal(T0.AddDays(30), Manager().TrialEndedOn);
    }

    [Fact]
    public async Task Trial_already_used_records_when_it_ended()
    {
        // The server refuses with trial_used and an expires_at, and issues no token.
        _answer = (_, _) => (403, new { error = "trial_used", expires_at = "2029-12-01T00:00:00Z" });

        await Manager().StartTrialAsync();

        // After a relaunch the manager still knows when the earlier trial ended, and it stays
        // unlicensed.
        var relaunched = Manager();
        Assert.Equal(new DateTime(2029, 12, 1, 0, 0, 0, DateTimeKind.Utc), relaunched.TrialEndedOn);
        Assert.Equal(LicenseStateKind.Unlicensed, relaunched.State.Kind);
    }

    [Fact]
    public async Task Offline_request_and_response_for_this_pc_activate_it_without_the_server()
    {
        var license = Manager();
        // The request is a fixed prefix followed by base64url JSON. Decoding the part after the
        // prefix shows the trimmed key, the device id and name, and a version, with the keys in
        // sorted order.
        var request = license.OfflineRequest(" KEY-1 ")!;
        Assert.Equal("""{"device_id":"device-1","device_name":"PC-1","key":"KEY-1","v":1}""",
            Encoding.UTF8.GetString(Ed25519Signatures.Base64UrlDecode(request[OfflineActivation.RequestPrefix.Length..])!));

        var token = Token(off: true);
        // Pasted text arrives wrapped, with line breaks anywhere.
        Assert.True(license.AcceptOfflineResponse(" WLRES1." + token[..20] + "\r\n" + token[20..] + "\n"));
        // Syncing the lease after an offline activation makes no server call, since _calls stays
        // empty.
        await license.SyncLeaseAsync();

        Assert.Equal(LicenseStateKind.Active, license.State.Kind);
        Assert.True(license.IsOfflineActivation && license.IsUsable);
        Assert.Equal(token, _secrets.Get("license.token"));
        Assert.Empty(_calls);
    }

    [Theory]
    [InlineData("online")]
    [InlineData("other device")]
    [InlineData("other seed")]
    [InlineData("no prefix")]
    public void Offline_response_not_made_for_this_pc_is_refused(string wrong)
    {
        // The online token lacks off, the next two are for another device or another key, and the
        // last has no prefix. Each is expected to be refused with the same message, with no token
        // stored.
        var text = wrong switch
        {
            "online" => "WLRES1." + Token(),
            "other device" => "WLRES1." + Token(did: "device-2", off: true),
            "other seed" => "WLRES1." + Token(off: true, seed: RandomNumberGenerator.GetBytes(32)),
            _ => Token(off: true),
        };
        var license = Manager();

        Assert.False(license.AcceptOfflineResponse(text));
        Assert.StartsWith("That is not a valid response file for this PC.", license.ErrorMessage);
        Assert.Null(_secrets.Get("license.token"));
    }

    [Theory]
    [InlineData("license_revoked", LicenseStateKind.Unlicensed, "This license has been revoked.")]
    [InlineData("license_expired", LicenseStateKind.Expired, "This license expired on")]
    [InlineData(null, LicenseStateKind.Active, null)]
    public async Task Refresh_takes_the_servers_answer_and_survives_its_absence(string? error, LicenseStateKind kind, string? message)
    {
        var token = Token();
        _secrets.Set("license.token", token);
        // With no error set, the server is unreachable: the stored token must survive as Active
        // with no message. With an error set, the token is expected to be dropped.
        _answer = (_, _) => error is null ? null : (403, new { error, expires_at = "2030-06-01T00:00:00Z" });
        var license = Manager();

        await license.RefreshAsync();

        Assert.Equal(kind, license.State.Kind);
        Assert.Equal(error is null ? token : null, _secrets.Get("license.token"));
        if (message is null) Assert.Null(license.ErrorMessage);
        else Assert.StartsWith(message, license.ErrorMessage);
        // The expiry date shown is taken from the server's expires_at, not from the token's own
        // exp.
        if (kind == LicenseStateKind.Expired)
            Assert.Equal(new DateTime(2030, 6, 1, 0, 0, 0, DateTimeKind.Utc), license.State.ExpiredOn);
    }

    [Fact]
    public async Task Seat_held_elsewhere_is_a_conflict_until_taken_over()
    {
        // Activation succeeds. A lease call with a kick field gets the seat, and any other lease
        // call gets a 409 listing one session, on device-2.
        _answer = (path, body) => path == "v1/activate" ? Issued(Token())
            : body["kick"] is not null ? Seat
            : (409, new
            {
                error = "concurrent_limit", max_concurrent = 1,
                sessions = new[] { new { device_id = "device-2", name = "OFFICE", since = "2030-01-01T00:00:00Z" } },
            });
        var license = Manager();

        await license.ActivateAsync("KEY-1");
        Assert.Equal(LeaseStatusKind.Conflict, license.Lease.Kind);
        Assert.False(license.IsUsable);
        // A seat conflict blocks use but is not an error, so ErrorMessage stays null.
        Assert.Null(license.ErrorMessage);
        var other = Assert.Single(license.Lease.Block!.Sessions);
        Assert.Equal(("device-2", "OFFICE"), (other.DeviceId, other.Name));

        // Taking over sends the other device's id as kick in the last call, and the seat is then
        // held.
        await license.TakeOverAsync(other.DeviceId);

        Assert.Equal("device-2", (string?)_calls[^1].Body["kick"]);
        Assert.Equal(LeaseStatus.Held, license.Lease);
        Assert.True(license.IsUsable);
    }

    [Fact]
    public async Task Seat_out_of_reach_allows_use_for_the_offline_grace_only()
    {
        // Only activation is answered. Every lease call fails as unreachable, so the lease starts
        // out Offline but usable.
        _answer = (path, _) => path == "v1/activate" ? Issued(Token()) : null;
        var license = Manager();

        await license.ActivateAsync("KEY-1");
        Assert.Equal(LeaseStatusKind.Offline, license.Lease.Kind);
        Assert.True(license.IsUsable);
        // Moving the clock one minute past the offline grace turns Offline into OfflineTimedOut
        // and blocks use.
        _now += LeasePolicy.OfflineGrace + TimeSpan.FromMinutes(1);
        await license.SyncLeaseAsync();

        Assert.Equal(LeaseStatusKind.OfflineTimedOut, license.Lease.Kind);
        Assert.False(license.IsUsable);
    }

    [Fact]
    public async Task Seat_refused_for_a_revoked_licence_drops_the_token()
    {
        _answer = (path, _) => path == "v1/activate" ? Issued(Token()) : (403, new { error = "license_revoked" });
        var license = Manager();

        // The five-second limit fails the test if activation never returns. The expected calls
        // show that a refused lease leads to a validate call, and the token is dropped after that.
        await license.ActivateAsync("KEY-1").WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(["v1/activate", "v1/lease/acquire", "v1/validate"], _calls.Select(c => c.Path));
        Assert.Equal(LicenseStateKind.Unlicensed, license.State.Kind);
        Assert.Null(_secrets.Get("license.token"));
        Assert.Equal("This license has been revoked.", license.ErrorMessage);
    }

    [Fact]
    public async Task Clock_set_back_does_not_revive_an_expired_token()
    {
        // The token expires 10 days after T0. The clock goes to day 11 and then back to day 5.
        _secrets.Set("license.token", Token(days: 10));
        _now = T0.AddDays(11);
        Assert.Equal(LicenseStateKind.Expired, Manager().State.Kind);
        _now = T0.AddDays(5);
        // The token is still expired at day 5, so setting the clock back is expected not to undo
        // an expiry already seen.
        Assert.Equal(LicenseStateKind.Expired, Manager().State.Kind);

        // The server's signed time counts even when this machine's clock was never ahead.
        _answer = (_, _) => Issued(Token(days: 10), at: T0.AddDays(11));
        // This manager has a new store and a clock fixed at T0, so only the issue answer's
        // server_time of day 11 can make the token expired.
        var license = Manager(new MemorySecretStore(), () => T0);
        await license.ActivateAsync("KEY-1");
        Assert.Equal(LicenseStateKind.Expired, license.State.Kind);
    }

    [Theory]
    [InlineData(200, true)]
    [InlineData(401, true)]
    [InlineData(0, false)]
    public async Task Deactivation_online_tells_the_server_first(int status, bool dropped)
    {
        var token = Token();
        _secrets.Set("license.token", token);
        // Status 0 stands for an unreachable server. A 200, or a 401 with invalid_token, both drop
        // the token with no message. No answer at all keeps the token and sets an error.
        _answer = (_, _) => status == 0 ? null : (status, new { error = status == 200 ? null : "invalid_token" });
        var license = Manager();

        await license.DeactivateAsync();

        // Each case makes exactly one call, and that call is the deactivation.
        Assert.Equal("v1/deactivate", Assert.Single(_calls).Path);
        Assert.Equal(dropped ? null : token, _secrets.Get("license.token"));
        Assert.Equal(dropped ? LicenseStateKind.Unlicensed : LicenseStateKind.Active, license.State.Kind);
        Assert.Equal(dropped, license.ErrorMessage is null);
    }

    [Fact]
    public async Task Deactivation_of_an_offline_activation_stays_on_this_pc()
    {
        var license = Manager();
        // An offline-activated token is deactivated on this PC alone: no call is made and the
        // token is deleted.
        license.AcceptOfflineResponse("WLRES1." + Token(off: true));

        await license.DeactivateAsync();

        Assert.Empty(_calls);
        Assert.Null(_secrets.Get("license.token"));
        Assert.Equal(LicenseStateKind.Unlicensed, license.State.Kind);
    }

    [Fact]
    public void Shipped_config_turns_licensing_on_against_the_loopback_stand_in()
    {
        // Walks up from the test binary's folder until it finds a folder whose src subfolder holds
        // the config file.
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", LicenseConfig.FileName))) dir = Path.GetDirectoryName(dir)!;

        var config = LicenseConfig.Load(Path.Combine(dir, "src"));

        Assert.True(config.LicensingEnabled && config.UpdatesEnabled);
        // Each configured URL is expected to point at a loopback address.
        Assert.All(new[] { config.LicenseUrl, config.BuyUrl, config.FeedUrl }, url => Assert.True(new Uri(url).IsLoopback));
    }
}
