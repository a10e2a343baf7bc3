namespace Torvono.Services;

public enum CredentialKind { Password, Passphrase }

public interface ICredentialStore
{
    /// <summary>
    /// The bool reports whether the secret was stored; it is keyed by host and kind, so each host
    /// holds one password and one passphrase.
    /// </summary>
    bool Set(Guid hostId, CredentialKind kind, string secret);
    string? Get(Guid hostId, CredentialKind kind);
    bool Exists(Guid hostId, CredentialKind kind);
    void Delete(Guid hostId, CredentialKind kind);

    /// <summary>Both kinds go, for a host that is being removed.</summary>
    void DeleteAll(Guid hostId)
    {
        foreach (var kind in Enum.GetValues<CredentialKind>()) Delete(hostId, kind);
    }
}
