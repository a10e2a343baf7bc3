namespace Torvono.Licensing;

/// <summary>
/// The app's entire notion of licensing. The UI binds to <see cref="Changed"/>
/// and <see cref="State"/> and never sees a token string; it raises
/// <see cref="Changed"/> from whatever thread produced the change, and the
/// handler is expected to marshal onto the UI thread itself.
///
/// The token comes from <see cref="ISecretStore"/> at launch; the signature
/// check runs here against the configured public key.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>How often the held token is validated with the server.</summary>
    public static TimeSpan RefreshInterval { get; set; } = TimeSpan.FromHours(6);
    /// <summary>How often <see cref="State"/> is re-derived.</summary>
    public static TimeSpan EvaluateInterval { get; set; } = TimeSpan.FromMinutes(15);
    /// <summary>Re-ask cadence while the slot isn't held, so the app opens soon after the slot frees.</summary>
    public static TimeSpan LeaseRetryInterval { get; set; } = TimeSpan.FromSeconds(30);

    private const string TokenAccount = "license.token";
    private const string ClockAccount = "license.clock";
    private const string TrialEndAccount = "license.trialEnded";

    private readonly LicenseConfig _config;
    private readonly LicenseClient? _client;
    private readonly byte[]? _publicKey;
    private readonly ISecretStore _secrets;
    private readonly Func<DateTime> _clock;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _busyGate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();

    private string? _token;
    private bool _holdsSlot;
    private TimeSpan _heartbeat = TimeSpan.FromMinutes(4);
    private bool _started;
    private DateTime _leaseOkAt;

    public bool Busy { get; private set; }
    public string? ErrorMessage { get; private set; }
    /// <summary>Whole days left in the current token; null for a paid key or no token.</summary>
    public int? TrialDaysLeft { get; private set; }
    /// <summary>When the trial said it would end, for the screen that comes after it.</summary>
    public DateTime? TrialEndedOn { get; private set; }

    public bool IsEnabled { get; }
    public string DeviceName { get; }
    public string? DeviceId { get; }
    public Uri? BuyUrl { get; }
    /// <summary>Where the offline form lives.</summary>
    public string OfflinePageUrl => _config.OfflinePageUrl;

    /// <summary>
    /// The raw token. Opaque by design: nothing in the UI parses it.
    /// </summary>
    public string? Token
    {
        get { lock (_gate) return _token; }
    }

    public event Action? Changed;

    /// <summary>Where this install stands.</summary>
    public LicenseState State { get; private set; } = LicenseState.Disabled;

    /// <summary>
    /// What the app's one seat is doing — re-derived by <see cref="SyncLeaseAsync"/> and by the
    /// loop at <see cref="Start"/>. Does not by itself stop anything: <see cref="State"/>
    /// still says where the token stands, and <see cref="IsUsable"/> is the question that reads both.
    /// </summary>
    public LeaseStatus Lease { get; private set; } = LeaseStatus.Pending;

    public LicenseManager(
        LicenseConfig config,
        ISecretStore secrets,
        Func<DateTime>? clock = null,
        string? deviceId = null,
        string? deviceName = null,
        HttpMessageHandler? handler = null)
    {
        _config = config;
        _secrets = secrets;
        _clock = clock ?? (() => DateTime.UtcNow);
        // Starts the network-failure allowance at launch, before any lease has been granted.
        _leaseOkAt = _clock();
        // Resolved before the disabled return so the device is known in every build.
        DeviceName = deviceName ?? DeviceId_Name();
        // Also resolved before the disabled return, so DeviceId is set in every build.
        DeviceId = deviceId ?? Licensing.DeviceId.Current(secrets);
        BuyUrl = Uri.TryCreate(config.BuyUrl, UriKind.Absolute, out var buy) ? buy : null;

        IsEnabled = config.LicensingEnabled;
        if (!IsEnabled) return;

        _client = new LicenseClient(new Uri(config.LicenseUrl), handler);
        _publicKey = config.LicenseKeyBytes;
        _token = secrets.Get(TokenAccount);
        // A missing or unparsable marker leaves TrialEndedOn null.
        TrialEndedOn = secrets.Get(TrialEndAccount) is { } raw
            && double.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out var t)
                ? DateTimeOffset.FromUnixTimeSeconds((long)t).UtcDateTime
                : (DateTime?)null;
        // Before the first background tick, so the banner isn't missing — or
        // still showing — in the gap between launch and the loops starting.
        Evaluate();
    }

    private static string DeviceId_Name() => Licensing.DeviceId.Name;

    /// <summary>
    /// An activation done offline that still stands: nothing is sent to the
    /// server for it, and what's left of it is its expiry.
    /// </summary>
    public bool IsOfflineActivation
        => State.Claims?.IsOffline == true
           && State.Kind is LicenseStateKind.Active or LicenseStateKind.NeedsOnline;

    /// <summary>
    /// Whether the app may be used: the token allows it and, for an active
    /// token, the seat does too.
    /// </summary>
    public bool IsUsable => State.CanUse && (State.Kind != LicenseStateKind.Active || Lease.AllowsUse);

    /// <summary>
    /// Safe from any thread — this is raised from background work too.
    /// </summary>
    private void Raise() => Changed?.Invoke();

    /// <summary>Starts the background lease and refresh loops, once.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // Checked and set under the lock, so concurrent calls start the loops only once.
            if (!IsEnabled || _started) return;
            _started = true;
        }
        Task.Run(() => LeaseLoopAsync(_stop.Token));
        Task.Run(() => RefreshLoopAsync(_stop.Token));
    }

    private async Task RefreshLoopAsync(CancellationToken ct)
    {
        var sinceRefresh = RefreshInterval; // validate soon after launch, not 6h
        while (!ct.IsCancellationRequested)
        {
            // Offline activations are never sent to the server, and with no token there is nothing
            // to validate.
            if (sinceRefresh >= RefreshInterval && Token is not null && !IsOfflineActivation)
            {
                await RefreshAsync();
                sinceRefresh = TimeSpan.Zero;
            }
            Evaluate();
            try { await Task.Delay(EvaluateInterval, ct); } catch (OperationCanceledException) { break; }
            // Time since the last refresh is counted in evaluate ticks. With the defaults, a
            // refresh comes every 24 ticks (6h / 15m).
            sinceRefresh += EvaluateInterval;
        }
    }

    private async Task LeaseLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await SyncLeaseAsync();
            // While pending, ask often: another install releasing should be noticed immediately,
            // not after a heartbeat interval.
            var wait = Lease.Kind == LeaseStatusKind.Held ? _heartbeat : LeaseRetryInterval;
            try { await Task.Delay(wait, ct); } catch (OperationCanceledException) { break; }
        }
    }

    public async Task ActivateAsync(string key)
    {
        if (_client is null) return;
        var trimmed = key.Trim();
        if (trimmed.Length == 0) return;
        // The seat is taken straight after activation rather than waiting for the lease loop's
        // next pass, outside RunAsync: a seat refused for a revoked licence refreshes, and the
        // refresh waits for the same gate.
        await RunAsync(async () => Accept(await _client.ActivateAsync(trimmed, DeviceId, DeviceName)));
        await SyncLeaseAsync();
    }

    /// <summary>Starts a free trial on this device; the token reads <c>tr: true</c> from then on.</summary>
    public async Task StartTrialAsync()
    {
        if (_client is null) return;
        await RunAsync(async () =>
        {
            try
            {
                Accept(await _client.StartTrialAsync(DeviceId, DeviceName));
            }
            catch (LicenseException ex) when (ex.Kind == LicenseErrorKind.TrialUsed)
            {
                // Came back already used — there's no token to show its date on,
                // so this takes the date the server sent, or now.
                RecordTrialEnded(ex.Date ?? _clock());
            }
        });
        // Outside RunAsync, as in ActivateAsync.
        await SyncLeaseAsync();
    }

    /// <summary>
    /// The whole activation request, serial included, as a compact token for
    /// the customer to type into the offline form.
    /// </summary>
    public string? OfflineRequest(string key)
    {
        var trimmed = key.Trim();
        return IsEnabled && trimmed.Length > 0 ? Licensing.OfflineActivation.MakeRequest(trimmed, DeviceId!, DeviceName) : null;
    }

    /// <summary>
    /// Takes the token out of the server's untrusted response, proves the claims it
    /// speaks for are ours — signature, then the device, then that it was issued
    /// offline — and only then lets it replace the stored token.
    /// </summary>
    /// <returns>
    /// True when it took and the feature is on; false with
    /// <see cref="ErrorMessage"/> set when nothing was written.
    /// </returns>
    public bool AcceptOfflineResponse(string text)
    {
        ErrorMessage = null;
        var token = Licensing.OfflineActivation.TokenFromResponse(text);
        var claims = token is not null && _publicKey is not null ? LicenseVerifier.Verify(token, _publicKey) : null;
        // All four must hold. The token must be signed, for this device and issued offline before
        // anything is stored.
        if (token is null || claims is null || claims.DeviceId != DeviceId || !claims.IsOffline)
        {
            // One kind for every failure, deliberately: the response is in the
            // customer's hands, and the details help no one.
            ErrorMessage = new LicenseException(LicenseErrorKind.BadOfflineResponse, "").Message;
            // Raised so the UI picks up ErrorMessage even though State didn't change.
            Raise();
            return false;
        }
        lock (_gate)
        {
            _token = token;
            _secrets.Set(TokenAccount, token);
            _holdsSlot = false; // nothing told the server we're here
            // No slot was claimed for an offline token, so the seat starts over as Pending.
            Lease = LeaseStatus.Pending;
        }
        Evaluate();
        // The result reflects the freshly evaluated state, so an expired offline token is stored
        // but returns false.
        return State.CanUse;
    }

    /// <summary>
    /// Validates what's held, taking whatever the server now answers — a
    /// changed expiry, a revocation. A network failure is swallowed because
    /// the stored token still says what it last said; revoked and expired
    /// are real answers, surfaced.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_client is not { } client || Token is not { } token) return;
        // Shares the gate with RunAsync, so a background refresh waits behind a user action and
        // the reverse.
        await _busyGate.WaitAsync();
        SetBusy(true);
        try
        {
            Accept(await client.ValidateAsync(token));
            ErrorMessage = null;
        }
        catch (LicenseException ex) when (ex.IsRejection)
        {
            // The token is spent either way — a server that won't vouch for
            // it can't unlock with it — but a trial that runs out is the end
            // of something specific, and its date says so.
            var expiredTrial = CurrentClaims()?.IsTrial == true;
            // Drop leaves Unlicensed; only an Expired rejection that carries a date replaces that
            // with Expired.
            Drop();
            if (ex.Kind == LicenseErrorKind.Expired && ex.Date is { } at)
            {
                State = new LicenseState(LicenseStateKind.Expired, ExpiredOn: at);
                if (expiredTrial) RecordTrialEnded(at);
            }
            ErrorMessage = ex.Message;
        }
        catch (LicenseException)
        {
            // Unreachable or a suspect clock — keep the token and what it last
            // said.
        }
        finally
        {
            SetBusy(false);
            _busyGate.Release();
        }
    }

    public async Task DeactivateAsync()
    {
        if (_client is not { } client || Token is not { } token) return;
        if (IsOfflineActivation)
        {
            // Nothing to tell: this token was granted offline, so the server
            // has no acquisition to return — and it answered no heartbeats,
            // holding none. Drop it locally.
            Drop();
            Evaluate();
            return;
        }
        await RunAsync(async () =>
        {
            // Only NotActivated is swallowed. Any other failure skips the local drop and surfaces
            // through RunAsync.
            try { await client.DeactivateAsync(token); }
            // The server doesn't think there's anything to release — clearing locally is what was asked.
            catch (LicenseException ex) when (ex.Kind == LicenseErrorKind.NotActivated) { }
            Drop();
            Evaluate();
        });
    }

    /// <summary>Acquires the slot or reports why not; safe to call repeatedly, and cheap while the slot is being held.</summary>
    public async Task SyncLeaseAsync()
    {
        // Only an active, online-issued token takes part in seats, so offline and non-active
        // tokens never reach the network here.
        if (_client is not { } client || Token is not { } token
            || State.Kind != LicenseStateKind.Active || State.Claims is not { IsOffline: false }) return;
        // Losing the slot is not a reason to stop needing it — read this now,
        // before the heartbeat below sets it to Held and erases which one it was.
        var reclaiming = Lease.Kind == LeaseStatusKind.Lost;
        try
        {
            // Holding the slot, or having lost it, goes through a heartbeat, which reclaims on the
            // server's terms; only a fresh install asks to acquire.
            var info = _holdsSlot || reclaiming
                ? await client.HeartbeatAsync(token)
                : await client.AcquireLeaseAsync(token);
            LeaseGranted(info);
        }
        catch (LicenseException ex) { await LeaseFailedAsync(ex); }
    }

    /// <summary>
    /// Takes the slot from whoever holds it — offered only after they were named.
    /// </summary>
    public async Task TakeOverAsync(string? kick)
    {
        if (_client is not { } client || Token is not { } token) return;
        LicenseException? failed = null;
        await RunAsync(async () =>
        {
            try { LeaseGranted(await client.AcquireLeaseAsync(token, kick)); }
            catch (LicenseException ex)
            {
                // A seat conflict is shown through Lease.Block, not as an error message.
                if (ex.Kind != LicenseErrorKind.ConcurrentLimit) ErrorMessage = ex.Message;
                failed = ex;
            }
        });
        // Settled outside RunAsync, as in ActivateAsync.
        if (failed is not null) await LeaseFailedAsync(failed);
    }

    private void LeaseGranted(LeaseInfo info)
    {
        lock (_gate)
        {
            _holdsSlot = true;
            // Marks the last moment the server vouched for the seat; AfterNetworkFailure measures
            // from here.
            _leaseOkAt = _clock();
            _heartbeat = info.Heartbeat;
            Lease = LeaseStatus.Held;
            ErrorMessage = null;
        }
        Raise();
    }

    private async Task LeaseFailedAsync(LicenseException ex)
    {
        switch (ex.Kind)
        {
            case LicenseErrorKind.ConcurrentLimit:
                lock (_gate) { _holdsSlot = false; Lease = new LeaseStatus(LeaseStatusKind.Conflict, Block: ex.Block); }
                break;
            case LicenseErrorKind.LeaseLost:
                // Lost differs from Conflict in that the next sync reclaims with a heartbeat
                // rather than a fresh acquire.
                lock (_gate) { _holdsSlot = false; Lease = new LeaseStatus(LeaseStatusKind.Lost, Block: ex.Block); }
                break;
            // The server has made a decision about the token — settle with it
            // instead of inventing one here. A lease must never be the reason
            // something went away that the token doesn't know went away.
            case LicenseErrorKind.Revoked or LicenseErrorKind.Expired or LicenseErrorKind.NotActivated:
                await RefreshAsync();
                return;
            default:
                // Whatever we last knew, plus what the clock says: an ungranted
                // install is not a Held one on a bad network afternoon.
                lock (_gate)
                    if (Lease.Kind is not (LeaseStatusKind.Conflict or LeaseStatusKind.Lost))
                        Lease = LeasePolicy.AfterNetworkFailure(_leaseOkAt, _clock());
                break;
        }
        Raise();
    }

    /// <summary>
    /// Best-effort release on quit, bounded: a blocked release must not
    /// be able to hold up the quit, and the heartbeat TTL is what actually
    /// frees the slot when this doesn't get through.
    /// </summary>
    public void ReleaseOnQuit()
    {
        // A release is sent only when this install holds the slot.
        if (_client is not { } client || Token is not { } token || !_holdsSlot) return;
        // Stops both loops before the release, so a heartbeat doesn't reassert the slot after it.
        _stop.Cancel();
        // Wait returns false on timeout and the quit goes on; a release that faults within the
        // wait arrives wrapped in an AggregateException.
        try { client.ReleaseLeaseAsync(token).Wait(TimeSpan.FromSeconds(1.5)); }
        catch (AggregateException) { }
    }

    private async Task RunAsync(Func<Task> action)
    {
        await _busyGate.WaitAsync();
        SetBusy(true);
        // Clears the previous error, so a message only describes the latest attempt.
        ErrorMessage = null;
        try { await action(); }
        catch (LicenseException ex) { ErrorMessage = ex.Message; }
        finally { SetBusy(false); _busyGate.Release(); }
    }

    private void SetBusy(bool busy)
    {
        Busy = busy;
        Raise();
    }

    /// <summary>The current token's claims, for the decisions <see cref="State"/> no longer carries.</summary>
    private LicenseClaims? CurrentClaims()
        => _publicKey is not null && Token is { } t ? LicenseVerifier.Verify(t, _publicKey) : null;

    private void Accept(LicenseResponse response)
    {
        var claims = _publicKey is not null ? LicenseVerifier.Verify(response.Token, _publicKey) : null;
        // A validly signed token for another device is refused exactly like a bad signature, and
        // nothing is written.
        if (claims is null || claims.DeviceId != DeviceId)
            throw new LicenseException(LicenseErrorKind.BadSignature, "bad signature");

        // Stored before Evaluate, so the evaluation below already uses the server's time as its
        // floor.
        AdvanceClock(response.ServerTime);
        lock (_gate)
        {
            // A later paid token stops counting as ended — on screen, and the
            // marker so nothing carries it to a new database.
            if (!claims.IsTrial && TrialEndedOn is not null)
            {
                TrialEndedOn = null;
                _secrets.Delete(TrialEndAccount);
            }
            _token = response.Token;
            _secrets.Set(TokenAccount, response.Token);
        }
        Evaluate(); // settle from the timestamps the server just signed
    }

    private void Drop()
    {
        lock (_gate)
        {
            TrialDaysLeft = null;
            _holdsSlot = false; // no slot to return — and a 401 here means never had one
            Lease = LeaseStatus.Pending;
            _token = null;
            _secrets.Delete(TokenAccount);
            State = LicenseState.Unlicensed;
        }
        Raise();
    }

    private void RecordTrialEnded(DateTime date)
    {
        TrialEndedOn = date;
        // Stored as UTC Unix seconds in invariant culture, the same form the constructor parses
        // back.
        _secrets.Set(TrialEndAccount,
            new DateTimeOffset(date, TimeSpan.Zero).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture));
        Raise();
    }

    /// <summary>
    /// Re-derive <see cref="State"/> from the stored token, against the best
    /// clock we have. Safe to call anytime; never contacts the network.
    /// </summary>
    public void Evaluate()
    {
        lock (_gate)
        {
            // A build with licensing off is Disabled whatever token is stored.
            if (!IsEnabled) State = LicenseState.Disabled;
            else if (_publicKey is null || _token is null || LicenseVerifier.Verify(_token, _publicKey) is not { } claims)
                State = LicenseState.Unlicensed;
            else
            {
                var now = TrustedNow();
                State = LicensePolicy.Evaluate(claims, DeviceId!, now);

                // Days left is for the banner, which only exists for a trial — a
                // subscription's expiry over a year away would read the same way
                // and mean nothing.
                if (State.Kind == LicenseStateKind.Active && claims.IsTrial)
                    TrialDaysLeft = TrialPolicy.DaysLeft(claims.ExpiresAt, now);
                else
                {
                    TrialDaysLeft = null;
                    // Records the trial's end once, on the first evaluation that sees it expired
                    // with no date stored yet.
                    if (State.Kind == LicenseStateKind.Expired && claims.IsTrial
                        && TrialEndedOn is null && State.ExpiredOn is { } endedOn)
                        RecordTrialEnded(endedOn);
                }
            }
        }
        Raise();
    }

    /// <summary>
    /// The later of this machine's clock and the last clock ever seen.
    /// This machine's clock can be rolled back by the buyer, so the last one
    /// ever seen is kept on disk and never trusted downward.
    /// </summary>
    private DateTime TrustedNow()
    {
        var seen = SeenClock() ?? DateTime.MinValue;
        // Takes the later of the two readings. With 10:00 stored and a machine clock of 09:00 it
        // returns 10:00 and writes nothing; with the machine at 11:00 it returns and stores 11:00.
        var now = _clock() > seen ? _clock() : seen;
        // Written only when it moves forward, so the stored clock can never go back.
        if (now > seen) _secrets.Set(ClockAccount, Seconds(now));
        return now;
    }

    private void AdvanceClock(DateTime serverTime)
    {
        // A server time can only raise the stored clock, and it is stored before Evaluate reads
        // it, so a signed server time shortens whatever a rolled-back machine clock could gain.
        if (serverTime > (SeenClock() ?? DateTime.MinValue))
            _secrets.Set(ClockAccount, Seconds(serverTime));
    }

    private DateTime? SeenClock()
    {
        var raw = _secrets.Get(ClockAccount);
        // The cast truncates any fractional seconds; an unparsable value reads as no clock seen.
        return raw is not null && double.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out var s)
            ? DateTimeOffset.FromUnixTimeSeconds((long)s).UtcDateTime
            : null;
    }

    private static string Seconds(DateTime t)
        => new DateTimeOffset(DateTime.SpecifyKind(t, DateTimeKind.Utc)).ToUnixTimeSeconds()
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
}
