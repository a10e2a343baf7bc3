using System.Globalization;
using Torvono.Models;

namespace Torvono.Services;

/// <summary>Turns what is typed in the hosts search box into an SSH host to connect to.</summary>
public static class QuickConnect
{
    private const string NotAnAddress = "Type an address such as user@host, host:port or ssh -p 2222 user@host.";

    /// <summary>
    /// Reads host, host:port, user@host, user@host:port, [IPv6]:port, or an ssh command line with
    /// -p and -l. A saved host with the same hostname, user and port is returned so its stored
    /// credentials and settings are used; otherwise a new SSH host that is not saved anywhere.
    /// </summary>
    public static (Host? Host, string? Error) Parse(string text, IEnumerable<Host> saved, string defaultUser)
    {
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        string? address = null, user = null, portText = null;
        if (words.Length > 0 && words[0] == "ssh")
        {
            for (var i = 1; i < words.Length; i++)
            {
                if (words[i] is "-p" or "-l" && i + 1 < words.Length)
                {
                    if (words[i] == "-p") portText = words[++i];
                    else user = words[++i];
                }
                // Other options and a remote command would be dropped silently, so they are refused.
                else if (words[i].StartsWith('-') || address is not null) return (null, NotAnAddress);
                else address = words[i];
            }
        }
        else if (words.Length == 1) address = words[0];
        if (address is null) return (null, NotAnAddress);

        // The last '@' splits, as usernames may hold one ("user@domain"). As with ssh, -l wins.
        var at = address.LastIndexOf('@');
        if (at >= 0)
        {
            user ??= address[..at];
            address = address[(at + 1)..];
        }

        // ssh takes an IPv6 literal without brackets, and a bare one holds several colons, so only
        // a single colon outside brackets marks a port.
        var hostname = address;
        string? addressPort = null;
        if (address.StartsWith('['))
        {
            var close = address.IndexOf(']');
            if (close < 0 || (close + 1 < address.Length && address[close + 1] != ':')) return (null, NotAnAddress);
            hostname = address[1..close];
            if (close + 1 < address.Length) addressPort = address[(close + 2)..];
        }
        else if (address.Count(c => c == ':') == 1)
        {
            var colon = address.IndexOf(':');
            hostname = address[..colon];
            addressPort = address[(colon + 1)..];
        }
        portText ??= addressPort;
        user ??= defaultUser;
        // Text that is no number gets 0, which Validation refuses with the port range message.
        var port = portText is null ? DefaultPort.For(HostProtocol.Ssh)
            : int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var p) ? p : 0;

        var problem = Validation.Hostname(hostname) ?? Validation.Username(user) ?? Validation.Port(port);
        if (problem is not null) return (null, problem);

        // DNS names ignore case, so the hostname is compared without it; the user is compared as
        // typed, as servers may tell users apart by case.
        var known = saved.FirstOrDefault(h => string.Equals(h.Hostname, hostname, StringComparison.OrdinalIgnoreCase)
                                              && h.Username == user && h.Port == port);
        return (known ?? new Host { Hostname = hostname, Username = user, Port = port, Protocol = HostProtocol.Ssh }, null);
    }
}
