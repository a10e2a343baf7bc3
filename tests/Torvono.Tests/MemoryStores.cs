/*
 * Two dictionary-backed stores stand in for the platform stores. Credentials are keyed by host id
 * and credential kind, and secrets are keyed by account name. Items is public so tests can assert
 * on everything stored, or check that it is empty.
 */
using Torvono.Licensing;
using Torvono.Services;

namespace Torvono.Tests;

/// <summary>In-memory ICredentialStore, in place of Windows Credential Manager.</summary>
public sealed class MemoryCredentialStore : ICredentialStore
{
    public readonly Dictionary<(Guid, CredentialKind), string> Items = [];

    /// <summary>
    /// Set overwrites any earlier value for the same pair and always reports success.
    /// </summary>
    public bool Set(Guid hostId, CredentialKind kind, string secret) { Items[(hostId, kind)] = secret; return true; }
    public string? Get(Guid hostId, CredentialKind kind) => Items.GetValueOrDefault((hostId, kind));
    public bool Exists(Guid hostId, CredentialKind kind) => Items.ContainsKey((hostId, kind));
    public void Delete(Guid hostId, CredentialKind kind) => Items.Remove((hostId, kind));
}

/// <summary>In-memory ISecretStore, in place of the Windows-protected licence storage.</summary>
public sealed class MemorySecretStore : ISecretStore
{
    public readonly Dictionary<string, string> Items = [];

    public string? Get(string account) => Items.GetValueOrDefault(account);
    public void Set(string account, string value) => Items[account] = value;
    public void Delete(string account) => Items.Remove(account);
}
