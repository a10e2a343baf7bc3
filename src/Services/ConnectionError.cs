using System.Text.RegularExpressions;

namespace Torvono.Services;

/// <summary>
/// Turns what ssh printed before it gave up into a reason a person can act on.
/// </summary>
public static class ConnectionError
{
    // CSI sequences (colours, cursor moves), OSC sequences (titles, links; one cut off at the end
    // too), character set designations, other escapes, and the remaining control characters but
    // tab and line ends.
    private static readonly Regex s_controls = new(
        @"\x1b\[[0-?]*[ -/]*[@-~]|\x1b\][^\x07\x1b]*(?:\x07|\x1b\\)?|\x1b[()*+#].?|\x1b.?|[\x00-\x08\x0b\x0c\x0e-\x1f\x7f]",
        RegexOptions.Compiled);

    /// <summary>The text with terminal control sequences taken out and every line ended by "\n".</summary>
    public static string Plain(string text) =>
        s_controls.Replace(text, "").Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>
    /// A plain reason for the common ssh failures in <paramref name="tail"/>; null for anything
    /// else, where ssh's own last line says more.
    /// </summary>
    public static string? Describe(string tail, string hostname, int port)
    {
        bool has(string text) => tail.Contains(text, StringComparison.OrdinalIgnoreCase);

        // First, since ssh prints the key warning ahead of anything else it says.
        if (HostKeyTrust.LooksLikeKeyRefusal(tail))
            return $"The host key of {hostname} does not match the one Torvono trusts, so ssh refused to connect.";
        if (has("Could not resolve hostname"))
            return $"The host name “{hostname}” could not be found. Check the address and the network connection.";
        if (has("Connection refused"))
            return $"{hostname} refused the connection on port {port}. Check that its SSH server is running and the port is right.";
        if (has("timed out"))
            return $"{hostname} did not answer on port {port} in time. Check the address, the port and any firewall.";
        // OpenSSH says "No route to host"; the Windows C runtime words it "host unreachable".
        if (has("No route to host") || has("unreachable"))
            return $"There is no network route to {hostname}. Check the network connection.";
        if (has("Permission denied") || has("Too many authentication failures"))
            return $"{hostname} refused the login. Check the user name and the password or key.";
        return null;
    }
}
