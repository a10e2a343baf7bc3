namespace Torvono.Licensing;

/// <summary>Pure lease decisions.</summary>
public static class LeasePolicy
{
    /// <summary>Short transient failures keep the optimistic seat; longer ones stop use.</summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromMinutes(30);

    /// <summary>No successful remote confirmation since <paramref name="lastSuccess"/>; once
    /// the grace elapses there is no remembered seat, so treat it as stopping use.</summary>
    public static LeaseStatus AfterNetworkFailure(DateTime lastSuccess, DateTime now)
        => now - lastSuccess > OfflineGrace
            ? new LeaseStatus(LeaseStatusKind.OfflineTimedOut)
            : new LeaseStatus(LeaseStatusKind.Offline);
}

/// <summary>Pure license decisions.</summary>
public static class LicensePolicy
{
    public static LicenseState Evaluate(LicenseClaims claims, string deviceId, DateTime now)
    {
        // A token issued for another machine counts as no license at all, not as an error.
        if (claims.DeviceId != deviceId) return LicenseState.Unlicensed;
        // Expiry is inclusive: at exactly ExpiresAt the license is already Expired, and expiry
        // wins over the refresh deadline.
        if (claims.ExpiresAt is { } exp && now >= exp)
            return new LicenseState(LicenseStateKind.Expired, claims, exp);
        // Strictly after RefreshByDate, so the refresh day itself still evaluates as Active.
        if (now > claims.RefreshByDate)
            return new LicenseState(LicenseStateKind.NeedsOnline, claims);
        return new LicenseState(LicenseStateKind.Active, claims);
    }
}
