using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Torvono.Licensing;

/// <summary>
/// Stable per-machine identity. SHA-256 of "torvono.device.v1:" + MachineGuid,
/// lowercase hex, 64 chars. The raw MachineGuid never leaves this machine,
/// and reinstalls get the same ID.
/// </summary>
public static class DeviceId
{
    public static string Current(ISecretStore secrets)
    {
        var guid = MachineGuid();
        if (string.IsNullOrEmpty(guid))
        {
            // Windows machines always have one in practice; a random ID in the
            // store keeps activation working if it ever doesn't.
            guid = secrets.Get("device.fallback");
            if (string.IsNullOrEmpty(guid))
            {
                // The fallback is stored once and reused, so the ID stays stable across runs on
                // this machine.
                guid = Guid.NewGuid().ToString();
                secrets.Set("device.fallback", guid);
            }
        }
        return Hash(guid);
    }

    public static string Hash(string machineGuid)
    {
        // The "torvono.device.v1:" prefix is part of the hashed input; changing it changes every
        // device ID and breaks tokens bound to the old ones.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("torvono.device.v1:" + machineGuid));
        // 32 hash bytes become 64 lowercase hex characters, the form compared against
        // claims.DeviceId.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string? MachineGuid()
    {
        try
        {
            // The 64-bit view is forced so a 32-bit process reads the same MachineGuid as a 64-bit
            // one.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            // Only permission failures fall back; other registry exceptions propagate to the
            // caller.
            return null;
        }
    }

    public static string Name => Environment.MachineName;
}
