using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torvono.Models;

namespace Torvono.Services;

public static class SshCommand
{
    /// <summary>What the askpass helper is run with once ssh has connected (see <see cref="ReadyOptions"/>).</summary>
    public const string ReadyPrompt = "@@torvono-ready";

    /// <summary>Full path to the system's OpenSSH ssh.exe, rather than whatever a bare "ssh" on PATH finds.</summary>
    public static string? FindSshExe()
    {
        // Looked up only in System32\OpenSSH; null means the client is not installed there.
        var exe = Path.Combine(Environment.SystemDirectory, "OpenSSH", "ssh.exe");
        return File.Exists(exe) ? exe : null;
    }

    /// <summary>Full path to sftp.exe, for the same reason as <see cref="FindSshExe"/>.</summary>
    public static string? FindSftpExe()
    {
        var exe = Path.Combine(Environment.SystemDirectory, "OpenSSH", "sftp.exe");
        return File.Exists(exe) ? exe : null;
    }

    /// <summary>
    /// Extra <c>-o</c> pairs every ssh run carries, placed ahead of the known-hosts and
    /// authentication options.
    /// </summary>
    internal static IReadOnlyList<string> ExtraOptions { get; set; } = Array.Empty<string>();

    /// <summary>The per-host options every ssh run shares.</summary>
    private static List<string> BaseOptions(Host host)
    {
        var args = new List<string>
        {
            "-p", host.Port.ToString(),
            "-o", "ServerAliveInterval=30",
            "-o", "ServerAliveCountMax=3",
            "-o", "NumberOfPasswordPrompts=2",
        };
        // Added before the known-hosts options because, for options given more than once, ssh
        // keeps the first value.
        args.AddRange(ExtraOptions);
        // Host keys live in the app's own known_hosts only, and an unknown or changed
        // key is refused rather than accepted.
        args.AddRange(["-o", "UserKnownHostsFile=\"" + KnownHosts.FilePath.Replace('\\', '/') + "\"",
            "-o", "GlobalKnownHostsFile=NUL",
            "-o", "StrictHostKeyChecking=yes",
            "-o", "UpdateHostKeys=no"]);
        if (host.Auth == AuthMethod.Password)
            args.AddRange(["-o", "PreferredAuthentications=password,keyboard-interactive"]);
        else if (host.Auth == AuthMethod.PrivateKey && host.KeyPath.Length > 0)
            args.AddRange(["-i", host.KeyPath, "-o", "IdentitiesOnly=yes"]);
        return args;
    }

    /// <summary>user@host, or just the host when no user is set.</summary>
    private static string Target(Host host) => host.Username.Length > 0 ? $"{host.Username}@{host.Hostname}" : host.Hostname;

    /// <summary>The argv for an interactive ssh session.</summary>
    public static List<string> Arguments(Host host, string? helperExe = null)
    {
        var args = BaseOptions(host);
        if (helperExe != null) args.AddRange(ReadyOptions(helperExe));
        args.Add(Target(host));
        return args;
    }

    /// <summary>The argv for sftp, which takes the port as "-P".</summary>
    public static List<string> SftpArguments(Host host, string? helperExe = null)
    {
        var args = BaseOptions(host);
        // Replaces the "-p" at index 0, which relies on BaseOptions always putting the port flag
        // first.
        args[0] = "-P";
        if (helperExe != null) args.AddRange(ReadyOptions(helperExe));
        args.Add(Target(host));
        return args;
    }

    /// <summary>Has ssh run the helper with <see cref="ReadyPrompt"/> once the connection is up.</summary>
    public static string[] ReadyOptions(string helperExe) =>
        ["-o", "PermitLocalCommand=yes", "-o", "LocalCommand=" + Quote(helperExe) + " " + ReadyPrompt];

    /// <summary>The argv for one non-interactive run of <paramref name="remoteCommand"/>.</summary>
    public static List<string> InfoArguments(Host host, string remoteCommand)
    {
        // "-T" asks for no terminal, so the script output holds no terminal control codes;
        // ConnectTimeout keeps a dead host inside the reader's timeout.
        var args = new List<string> { "-T", "-o", "ConnectTimeout=10" };
        args.AddRange(BaseOptions(host));
        args.Add(Target(host));
        args.Add(remoteCommand);
        return args;
    }

    /// <summary>The argv for a port forward with no remote command.</summary>
    public static List<string> ForwardArguments(Host host, ForwardRule rule, string? helperExe = null)
    {
        // ExitOnForwardFailure makes ssh quit when the port cannot be bound, rather than stay up
        // with no forward.
        var args = new List<string> { "-N", "-o", "ExitOnForwardFailure=yes", "-o", "ConnectTimeout=15" };
        args.AddRange(BaseOptions(host));
        if (helperExe != null) args.AddRange(ReadyOptions(helperExe));
        switch (rule.Kind)
        {
            case ForwardKind.Local:
                args.AddRange(["-L", $"127.0.0.1:{rule.BindPort}:{Bracket(rule.DestHost)}:{rule.DestPort}"]);
                break;
            case ForwardKind.Remote:
                args.AddRange(["-R", $"{rule.BindPort}:{Bracket(rule.DestHost)}:{rule.DestPort}"]);
                break;
            default:
                args.AddRange(["-D", $"127.0.0.1:{rule.BindPort}"]);
                break;
        }
        args.Add(Target(host));
        return args;
    }

    /// <summary>An IPv6 literal in brackets, so its colons are not read as separators.</summary>
    private static string Bracket(string host) =>
        host.Contains(':') && !host.StartsWith('[') ? "[" + host + "]" : host;

    /// <summary>The whole command line as one string, each part quoted as needed.</summary>
    public static string CommandLine(string exe, IEnumerable<string> args) =>
        string.Join(' ', new[] { exe }.Concat(args).Select(Quote));

    /// <summary>Quotes one argument the way the Windows command-line parser reads it back.</summary>
    public static string Quote(string arg)
    {
        // An empty argument still gets quotes, or it would vanish from the command line.
        if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0) return arg;
        var sb = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var ch in arg)
        {
            if (ch == '\\') { backslashes++; continue; }
            // Backslashes just before a quote are doubled and the quote is escaped: a\" becomes
            // a\\\". Backslashes before other characters stay as they are.
            if (ch == '"') sb.Append('\\', backslashes * 2 + 1).Append('"');
            else sb.Append('\\', backslashes).Append(ch);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so they do not escape the closing quote.
        return sb.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
