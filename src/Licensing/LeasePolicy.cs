namespace Torvono.Licensing;

/// <summary>What a client should do after receiving a lease response (or lacking one).</summary>
public enum LeaseStatusKind
{
    Pending,   // no response yet — optimistic grant applies
    Held,      // server confirmed a seat
    Offline,   // transient failure — grace applies
    OfflineTimedOut, // transient failure beyond grace — no seat can be held
    Conflict,
    Lost,
}

public sealed record LeaseBlock(int Max, IReadOnlyList<LeaseSession> Sessions);

public sealed record LeaseStatus(LeaseStatusKind Kind, LeaseBlock? Block = null)
{
    /// <summary>
    /// Optimistic state before the first response: ssh/sftp connects freely
    /// while the block call is still in flight.
    /// </summary>
    public static readonly LeaseStatus Pending = new(LeaseStatusKind.Pending);
    public static readonly LeaseStatus Held = new(LeaseStatusKind.Held);

    /// <summary>
    /// Pending and Offline still allow use so connections are not blocked while a lease call is in
    /// flight or briefly failing; OfflineTimedOut, Conflict and Lost stop use.
    /// </summary>
    public bool AllowsUse => Kind is LeaseStatusKind.Pending or LeaseStatusKind.Held or LeaseStatusKind.Offline;
}
