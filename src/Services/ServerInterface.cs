using System.Net;

namespace Torvono.Services;

/// <summary>One network interface of a host, with its address as the host printed it ("10.0.0.5/24").</summary>
public sealed record ServerInterface(string Name, string Address)
{
    /// <summary>The subnet of an address that carries a prefix ("10.0.0.0/24"); null otherwise.</summary>
    public string? Network
    {
        get
        {
            var slash = Address.IndexOf('/');
            if (slash < 0 || !IPAddress.TryParse(Address[..slash], out var ip)
                || !int.TryParse(Address[(slash + 1)..], out var prefix)) return null;
            var bytes = ip.GetAddressBytes();
            if (prefix < 0 || prefix > bytes.Length * 8) return null;
            // Every bit past the prefix is cleared, byte by byte.
            for (var i = 0; i < bytes.Length; i++)
            {
                var keep = Math.Clamp(prefix - i * 8, 0, 8);
                bytes[i] &= (byte)(0xFF << (8 - keep));
            }
            return new IPAddress(bytes) + "/" + prefix;
        }
    }
}
