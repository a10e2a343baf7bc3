namespace Torvono.Licensing;

/// <summary>Whose seat is in the way — the "name them" that makes a takeover informed rather than a stab.</summary>
/// <param name="Since">When they took it; null from a server that predates the field.</param>
public sealed record LeaseSession(string DeviceId, string Name, DateTime? Since);
