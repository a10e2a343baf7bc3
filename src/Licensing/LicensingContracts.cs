namespace Torvono.Licensing;

public enum LicenseStateKind
{
    Disabled,
    Unlicensed,
    Active,      // verified, no deadline pressure
    Expired,     // claims.ExpiresAt is in the past
    NeedsOnline, // past refresh_by — next run must reach the server
}

public enum LicenseErrorKind
{
    InvalidKey, Revoked, Expired, DeviceLimit, NotActivated,
    BadOfflineResponse, TrialUsed, ConcurrentLimit, LeaseLost,
    RateLimited, WrongProduct, Network, Server,
}
