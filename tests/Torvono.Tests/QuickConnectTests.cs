/*
 * Checks QuickConnect.Parse, which turns typed text into a host. It returns a saved host when one
 * matches the address, or else a new SSH host that uses the default user "me" when the text names
 * none. Each case passes the text, the saved hosts and that default user. It expects either a host
 * or an error message, never both.
 */
using Torvono.Models;
using Torvono.Services;
using Xunit;

namespace Torvono.Tests;

public sealed class QuickConnectTests
{
    [Theory]
    [InlineData("example.com", "example.com", "me", 22)]
    [InlineData("example.com:2200", "example.com", "me", 2200)]
    [InlineData("root@example.com", "example.com", "root", 22)]
    [InlineData("ann@corp@example.com:2200", "example.com", "ann@corp", 2200)]
    [InlineData("[2001:db8::1]:2200", "2001:db8::1", "me", 2200)]
    [InlineData("2001:db8::1", "2001:db8::1", "me", 22)]
    [InlineData("ssh root@example.com", "example.com", "root", 22)]
    [InlineData("ssh  -p 2222 root@example.com", "example.com", "root", 2222)]
    [InlineData("ssh -l admin example.com", "example.com", "admin", 22)]
    public void Reads_the_usual_forms_as_a_new_ssh_host(string text, string hostname, string user, int port)
    {
        // For the example.com cases the saved host shares hostname and port but has another user.
        // A new host is expected anyway, so a match also needs the user to agree.
        var saved = new List<Host> { new() { Hostname = "example.com", Username = "other", Port = port } };
        var (host, error) = QuickConnect.Parse(text, saved, "me");
        Assert.Null(error);
        Assert.NotNull(host);
        Assert.DoesNotContain(host, saved);
        Assert.Equal((hostname, user, port, HostProtocol.Ssh), (host.Hostname, host.Username, host.Port, host.Protocol));
    }

    [Fact]
    public void A_saved_host_with_the_same_address_is_returned()
    {
        var other = new Host { Hostname = "db.example.com", Username = "root", Port = 22 };
        var saved = new Host { Hostname = "DB.example.com", Username = "root", Port = 2200 };
        // Matching ignores the hostname's letter case: DB.example.com is found for db.example.com
        // with the same user and port. The other host differs only in port, and it is passed over.
        var (host, error) = QuickConnect.Parse("ssh -p 2200 root@db.example.com", [other, saved], "me");
        Assert.Null(error);
        Assert.Same(saved, host);
    }

    [Theory]
    [InlineData("", "Type an address")]
    [InlineData("ssh", "Type an address")]
    [InlineData("ssh -i key root@example.com", "Type an address")]
    [InlineData("ssh root@example.com uptime", "Type an address")]
    [InlineData("two words", "Type an address")]
    [InlineData("[::1", "Type an address")]
    [InlineData("[::1]2200", "Type an address")]
    [InlineData("-oProxyCommand=x", "Hostname contains")]
    [InlineData("root@", "Enter an IP address")]
    [InlineData("@example.com", "Enter a username")]
    [InlineData("r;m@example.com", "Username contains")]
    [InlineData("example.com:70000", "Port must be")]
    [InlineData("example.com:ssh", "Port must be")]
    [InlineData("ssh -p 0 example.com", "Port must be")]
    public void Bad_text_gives_a_message_and_no_host(string text, string message)
    {
        // The saved list is empty, so only the text decides. Options other than -p and -l, a
        // trailing remote command, and a bracket without its close or its colon are all read as no
        // address.
        var (host, error) = QuickConnect.Parse(text, [], "me");
        Assert.Null(host);
        Assert.StartsWith(message, error);
    }
}
