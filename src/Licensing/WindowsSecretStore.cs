using Torvono.Services;

namespace Torvono.Licensing;

/// <summary>Credential Manager-backed store for license secrets.</summary>
public sealed class WindowsSecretStore : ISecretStore
{
    /// <summary>
    /// Every account is namespaced under "Torvono/app/", so Get, Set and Delete must share this
    /// mapping to address the same credential.
    /// </summary>
    private static string Target(string account) => $"Torvono/app/{account}";

    public string? Get(string account) => WindowsSecrets.Read(Target(account));
    public void Set(string account, string value) => WindowsSecrets.Write(Target(account), $"Torvono {account}", value);
    public void Delete(string account) => WindowsSecrets.Delete(Target(account));
}
