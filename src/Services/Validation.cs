using System.Text.RegularExpressions;

namespace Torvono.Services;

/// <summary>Validators for the Add dialog; each returns an error string or null.</summary>
public static class Validation
{
    // The hostname is passed to ssh as its own argument, never pasted into a command
    // string. A leading '-' is still refused (ssh would read it as an option), as is an
    // empty value. A character whitelist is used rather than resolution, which would cost
    // a DNS lookup per keystroke in the dialog. Hostnames and bare IPv4/IPv6 fit in
    // [A-Za-z0-9.:%_-]; '[' and ']' are allowed for a pasted bracketed IPv6 literal.
    private static readonly Regex HostRe = new(@"^[A-Za-z0-9._:%\[\]\-]+\z", RegexOptions.Compiled);
    // Usernames may also hold '@', '\' and spaces, for "user@domain" and "domain\user" logins.
    private static readonly Regex UserRe = new(@"^[A-Za-z0-9._@\\\- ]+\z", RegexOptions.Compiled);

    public static string? Hostname(string s)
    {
        // Only spaces and tabs are trimmed; other whitespace falls to the pattern and is refused.
        var t = s.Trim(' ', '\t');
        if (t.Length == 0) return "Enter an IP address or hostname.";
        // '-' is checked apart from the pattern, because the pattern itself allows '-' anywhere.
        if (t.StartsWith('-') || !HostRe.IsMatch(t)) return "Hostname contains characters that are not allowed.";
        return null;
    }

    public static string? Username(string s)
    {
        var t = s.Trim(' ', '\t');
        if (t.Length == 0) return "Enter a username.";
        // A leading '-' is refused here too, as the user is part of the user@host argument given
        // to ssh.
        if (t.StartsWith('-') || !UserRe.IsMatch(t)) return "Username contains characters that are not allowed.";
        return null;
    }

    /// <summary>
    /// 0 and values above 65535 are not valid TCP ports.
    /// </summary>
    public static string? Port(int p) => (p is >= 1 and <= 65535) ? null : "Port must be between 1 and 65535.";
}
