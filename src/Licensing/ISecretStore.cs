/*
 * Keyed string secret storage; DeviceId keeps its fallback machine identifier here.
 */
namespace Torvono.Licensing;

/// <summary>Opaque per-device secret storage.</summary>
public interface ISecretStore
{
    string? Get(string account);
    void Set(string account, string value);
    void Delete(string account);
}
