/*
 * Checks the argument lists SshCommand builds for OpenSSH: the interactive shell, SFTP, port
 * forwards and the server-info run. It also checks Quote, which escapes one argument for the
 * Windows command-line parser. KnownHosts.PathOverride and SshCommand.ExtraOptions are
 * process-wide. The constructor sets the first, Dispose resets both, and the collection attribute
 * keeps these tests from running in parallel with other collections.
 */
using Torvono.Models;
using Torvono.Services;
using Xunit;

namespace Torvono.Tests;

[Collection(GlobalSeams.Name)]
public sealed class SshCommandTests : IDisposable
{
    private readonly Host _host = new() { Hostname = "web.example", Username = "ann", Port = 2222, Auth = AuthMethod.Password };

    public SshCommandTests() => KnownHosts.PathOverride = @"C:\Users\ann\AppData\Roaming\Torvono\known_hosts";

    public void Dispose()
    {
        KnownHosts.PathOverride = null;
        SshCommand.ExtraOptions = [];
    }

    [Fact]
    public void A_shell_checks_keys_against_the_apps_known_hosts_and_reports_ready_through_the_helper()
    {
        // The known-hosts path is written with forward slashes inside escaped quotes, and global
        // known hosts go to NUL. Strict host-key checking is on, and a password host offers only
        // the password methods. A local command runs the app's own exe with a ready marker once
        // the connection is up.
        var line = SshCommand.CommandLine(@"C:\Windows\System32\OpenSSH\ssh.exe", SshCommand.Arguments(_host, @"C:\Program Files\Torvono\Torvono.exe"));

        Assert.Equal(@"C:\Windows\System32\OpenSSH\ssh.exe -p 2222 -o ServerAliveInterval=30 -o ServerAliveCountMax=3 -o NumberOfPasswordPrompts=2"
            + @" -o ""UserKnownHostsFile=\""C:/Users/ann/AppData/Roaming/Torvono/known_hosts\"""" -o GlobalKnownHostsFile=NUL"
            + " -o StrictHostKeyChecking=yes -o UpdateHostKeys=no -o PreferredAuthentications=password,keyboard-interactive"
            + @" -o PermitLocalCommand=yes -o ""LocalCommand=\""C:\Program Files\Torvono\Torvono.exe\"" @@torvono-ready"" ann@web.example", line);
    }

    [Fact]
    public void Sftp_takes_the_port_as_capital_P_and_extra_options_go_before_the_known_hosts_ones()
    {
        // OpenSSH keeps the first value it reads for an option. Placing extra options first
        // therefore lets them take precedence over the known-hosts defaults that follow.
        SshCommand.ExtraOptions = ["-o", "StrictHostKeyChecking=no"];
        var keyHost = _host.Clone();
        keyHost.Auth = AuthMethod.PrivateKey;
        keyHost.KeyPath = @"C:\keys\id";

        var args = SshCommand.SftpArguments(keyHost);

        Assert.Equal(["-P", "2222"], args[..2]);
        Assert.True(args.IndexOf("StrictHostKeyChecking=no") < args.IndexOf("StrictHostKeyChecking=yes"));
        Assert.Equal(["-i", @"C:\keys\id", "-o", "IdentitiesOnly=yes", "ann@web.example"], args[^5..]);
    }

    [Theory]
    [InlineData(ForwardKind.Local, "-L", "127.0.0.1:8080:[fd00::5]:80")]
    [InlineData(ForwardKind.Remote, "-R", "8080:[fd00::5]:80")]
    [InlineData(ForwardKind.Dynamic, "-D", "127.0.0.1:8080")]
    public void A_forward_runs_without_a_command_and_binds_the_rule(ForwardKind kind, string flag, string spec)
    {
        var args = SshCommand.ForwardArguments(_host, new ForwardRule { Kind = kind, BindPort = 8080, DestHost = "fd00::5", DestPort = 80 });

        Assert.Equal(["-N", "-o", "ExitOnForwardFailure=yes"], args[..3]);
        Assert.Equal([flag, spec, "ann@web.example"], args[^3..]);
    }

    [Fact]
    public void The_server_info_run_has_no_terminal_and_ends_with_the_remote_command()
    {
        var args = SshCommand.InfoArguments(_host, "uname -a");

        Assert.Equal(["-T", "-o", "ConnectTimeout=10", "-p", "2222"], args[..5]);
        Assert.Equal(["ann@web.example", "uname -a"], args[^2..]);
    }

    /// <summary>
    /// Backslashes are doubled only when they come before a quote, including the closing quote
    /// added around text with spaces. Each embedded quote becomes backslash-quote, and empty text
    /// becomes a pair of quotes.
    /// </summary>
    [Theory]
    [InlineData("plain", "plain")]
    [InlineData("", "\"\"")]
    [InlineData(@"C:\Program Files\", @"""C:\Program Files\\""")]
    [InlineData(@"say \""hi""", @"""say \\\""hi\""""")]
    public void Quote_writes_what_the_Windows_parser_reads_back(string arg, string quoted) =>
        Assert.Equal(quoted, SshCommand.Quote(arg));
}

/// <summary>Tests that set process-wide overrides or environment variables run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class GlobalSeams { public const string Name = "Process-wide seams"; }
