/*
 * Tests HostKeyTrust.EnsureAsync against a temporary known_hosts file and a faked scan that offers
 * RSA, Ed25519 and ECDSA keys. It also tests KnownHosts.Load and RemoveAsync. EnsureAsync returns
 * null when the host is trusted and a message otherwise. It asks through one callback for a new
 * host and through another for a changed key.
 */
using Torvono.Models;
using Torvono.Services;
using Xunit;

namespace Torvono.Tests;

[Collection(GlobalSeams.Name)]
public sealed class HostKeyTests : IDisposable
{
    // A real ed25519 public key; its fingerprint is what ssh-keygen -l prints for it.
    private const string Blob = "AAAAC3NzaC1lZDI1NTE5AAAAIL4aePmbGz28FQ6TmjaVI5WAV2eR3UfBcqxUVzmZ1tX5";
    private const string Fingerprint = "SHA256:6oBEgl+swAt0EJX5eB7MryPeXV07EtK+YKGI17bb1pY";
    /// <summary>
    /// A different Ed25519 blob from Blob, standing for a key trusted earlier.
    /// </summary>
    private const string OldBlob = "AAAAC3NzaC1lZDI1NTE5AAAAIOld";
    private const string RsaBlob = "AAAAB3NzaC1yc2EAAAADAQAB";

    private readonly TempDir _dir = new();
    private readonly List<string> _log = [];

    public HostKeyTests()
    {
        KnownHosts.PathOverride = _dir.File("known_hosts");
        // Each scan presents three keys under the host field HostKeyTrust builds for the host;
        // only the Ed25519 one ends up written or compared.
        HostKeyTrust.ScanOverride = h => Task.FromResult<(List<KnownHostEntry>, string?)>(
            ([new KnownHostEntry("", HostKeyTrust.HostField(h), "ssh-rsa", RsaBlob),
              new KnownHostEntry("", HostKeyTrust.HostField(h), "ssh-ed25519", Blob),
              new KnownHostEntry("", HostKeyTrust.HostField(h), "ecdsa-sha2-nistp256", "AAAAE2VjZHNh")], null));
    }

    public void Dispose()
    {
        KnownHosts.PathOverride = null;
        HostKeyTrust.ScanOverride = null;
        _dir.Dispose();
    }

    /// <summary>
    /// Each question is recorded as the host label, a newline and the text shown, and is answered
    /// with the fixed boolean given for that kind of question.
    /// </summary>
    private Task<string?> Ensure(Host host, bool answerNew, bool answerChanged, List<string> asked) =>
        HostKeyTrust.EnsureAsync(host,
            (label, keys) => { asked.Add(label + "\n" + HostKeyTrust.NewKeyText(keys)); return Task.FromResult(answerNew); },
            (label, known, presented) => { asked.Add(label + "\n" + HostKeyTrust.ChangedKeyText(known, presented)); return Task.FromResult(answerChanged); },
            (level, text) => _log.Add($"{level}: {text}"));

    [Fact]
    public async Task A_new_host_is_trusted_and_written_then_trusted_without_asking()
    {
        var host = new Host { Hostname = "Web.Example", Port = 2222 };
        var asked = new List<string>();

        // The first call asks and trusts the key; the second finds it in the file, so Single below
        // proves it asked nothing.
        Assert.Null(await Ensure(host, answerNew: true, answerChanged: false, asked));
        Assert.Null(await Ensure(host, answerNew: false, answerChanged: false, asked));

        Assert.StartsWith("Web.Example:2222\n", Assert.Single(asked));
        Assert.EndsWith("\n\nssh-ed25519  " + Fingerprint, asked[0]);
        // The file line lowercases the host and brackets it with the non-default port, and only
        // the Ed25519 key is stored.
        Assert.Equal($"[web.example]:2222 ssh-ed25519 {Blob}\n", File.ReadAllText(KnownHosts.FilePath));
        Assert.StartsWith("Info: Trusted the host key", Assert.Single(_log));
    }

    [Fact]
    public async Task A_changed_key_is_refused_and_then_replaced()
    {
        // Only the Ed25519 key, the one ssh negotiates, has changed.
        var before = $"# kept\nweb.example,10.0.0.5 ssh-ed25519 {OldBlob}\nweb.example ssh-rsa {RsaBlob}\nother.example ssh-ed25519 {OldBlob}\n";
        File.WriteAllText(KnownHosts.FilePath, before);
        var host = new Host { Hostname = "web.example" };
        var asked = new List<string>();

        // Refusing the changed key returns a message and leaves the file exactly as it was.
        Assert.Contains("has changed", await Ensure(host, answerNew: true, answerChanged: false, asked));
        Assert.Equal(before, File.ReadAllText(KnownHosts.FilePath));
        Assert.Null(await Ensure(host, answerNew: false, answerChanged: true, asked));

        Assert.Equal(2, asked.Count);
        Assert.Contains("Trusted before:\nssh-ed25519  SHA256:", asked[0]);
        Assert.EndsWith("Presented now:\nssh-ed25519  " + Fingerprint, asked[0]);
        // Replacing drops every line for web.example, including the unchanged RSA line and the
        // line also naming 10.0.0.5. It keeps the comment and other hosts and appends the new key
        // at the end.
        Assert.Equal($"# kept\nother.example ssh-ed25519 {OldBlob}\nweb.example ssh-ed25519 {Blob}\n", File.ReadAllText(KnownHosts.FilePath));
        Assert.StartsWith("Warning: Replaced the host key", _log[^1]);
    }

    [Fact]
    public async Task Forgetting_an_entry_removes_only_its_line()
    {
        File.WriteAllText(KnownHosts.FilePath, $"@revoked * ssh-rsa AAAA\nweb.example ssh-ed25519 {Blob}\n[web.example]:2222 ssh-ed25519 {Blob}\n");

        var entries = KnownHosts.Load();
        await KnownHosts.RemoveAsync(entries[0]);

        // Load skips the @revoked line, so entries[0] is the plain web.example line. Removing it
        // leaves the port-bracketed line with the same key.
        Assert.Equal(["web.example", "[web.example]:2222"], entries.Select(e => e.Host));
        Assert.Equal($"@revoked * ssh-rsa AAAA\n[web.example]:2222 ssh-ed25519 {Blob}\n", File.ReadAllText(KnownHosts.FilePath));
    }
}
