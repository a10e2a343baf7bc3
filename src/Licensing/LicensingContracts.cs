/*
 * Names the kinds of licensing failure a caller can report or handle.
 */
namespace Torvono.Licensing;

public enum LicenseErrorKind
{
    InvalidKey, Revoked, Expired, DeviceLimit, NotActivated,
    BadOfflineResponse, TrialUsed, ConcurrentLimit, LeaseLost,
    RateLimited, WrongProduct, Network, Server, BadSignature,
}
