namespace Torvono.Services;

/// <summary>
/// The per-user credential store (Windows Credential Manager) on Windows.
/// </summary>
public sealed class WindowsCredentialStore : ICredentialStore
{
    /// <summary>
    /// This re-exports the vault limit so callers can validate input without referring to the
    /// Windows-specific class.
    /// </summary>
    public const int MaxSecretChars = WindowsSecrets.MaxSecretChars;

    /// <summary>An entry per credential, like SSH connections in Keychain Access.</summary>
    public static string TargetName(Guid hostId, CredentialKind kind) =>
        $"Torvono/{hostId:D}/{kind.ToString().ToLowerInvariant()}";

    /// <summary>
    /// The target name combines the host id and the lowercased kind, for example
    /// "Torvono/&lt;guid&gt;/password". Renaming a CredentialKind member would orphan the entries
    /// already stored under the old name.
    /// </summary>
    public bool Set(Guid hostId, CredentialKind kind, string secret) =>
        WindowsSecrets.Write(TargetName(hostId, kind),
            "Torvono " + (kind == CredentialKind.Password ? "password" : "key passphrase"), secret);

    public string? Get(Guid hostId, CredentialKind kind) =>
        WindowsSecrets.Read(TargetName(hostId, kind));

    public bool Exists(Guid hostId, CredentialKind kind) =>
        WindowsSecrets.Exists(TargetName(hostId, kind));

    public void Delete(Guid hostId, CredentialKind kind) =>
        WindowsSecrets.Delete(TargetName(hostId, kind));
}
