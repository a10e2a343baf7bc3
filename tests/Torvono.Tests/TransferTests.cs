/*
 * Checks HostTransfer export and import between repositories for three formats: plain JSON
 * exports, Remote Desktop files, and passphrase-sealed exports that carry credentials and key
 * files. Each test writes to a TempDir and parses the file back with ParseFile. It then imports
 * the resulting Bundle into a repository over another folder and checks the hosts, forwards and
 * import summary.
 */
using System.Text;
using Torvono.Models;
using Torvono.Services;
using Xunit;

namespace Torvono.Tests;

public sealed class TransferTests
{
    [Fact]
    public void A_plain_export_imports_elsewhere_with_forwards_repointed_and_reports_duplicates_and_invalid_hosts()
    {
        using var dir = new TempDir();
        var web = new Host { Hostname = "web.example", Username = "ann" };
        var bad = new Host { Label = "bad", Hostname = "-oProxyCommand=x", Username = "ann" };
        // The second rule points at no exported host, so only the first rule is expected to
        // arrive.
        var rules = new[] { new ForwardRule { HostId = web.Id, BindPort = 5432 }, new ForwardRule { BindPort = 9 } };
        File.WriteAllText(dir.File("hosts.json"), HostTransfer.Export([web, bad], rules));

        var other = new HostRepository(new HostStore(dir.File("other")));
        // Import gives the host a new Id and repoints its forward to that Id. The host with an
        // option-like hostname is reported as invalid under its label.
        var first = other.Import(HostTransfer.ParseFile(dir.File("hosts.json")).Bundle);

        var added = Assert.Single(other.Hosts);
        Assert.NotEqual(web.Id, added.Id);
        var forward = Assert.Single(other.Forwards);
        Assert.Equal(added.Id, forward.HostId);
        Assert.Equal(5432, forward.BindPort);
        Assert.Equal((1, 1), (first.AddedHosts, first.AddedForwards));
        Assert.StartsWith("bad (", Assert.Single(first.Invalid));

        // Importing the same file again adds nothing and names web.example as a duplicate.
        var again = other.Import(HostTransfer.ParseFile(dir.File("hosts.json")).Bundle);
        Assert.Equal(new[] { "web.example" }, again.Duplicates);
        Assert.Single(other.Hosts);
    }

    [Fact]
    public void An_rdp_file_becomes_an_rdp_host()
    {
        using var dir = new TempDir();
        // Remote Desktop saves its files as UTF-16 with a byte-order mark.
        var text = "screen mode id:i:2\r\nfull address:s:desk.example:3390\r\nusername:s:CORP\\ann\r\ngatewayhostname:s:gw.example\r\n";
        // The port comes from full address after its colon, and the label comes from the file
        // name. The gateway setting is not carried into the host but shows up as a warning.
        File.WriteAllBytes(dir.File("Office PC.rdp"), [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes(text)]);

        var loaded = HostTransfer.ParseFile(dir.File("Office PC.rdp"));

        var host = Assert.Single(loaded.Bundle.Hosts);
        Assert.Equal((HostProtocol.Rdp, "Office PC", "desk.example", 3390, "CORP\\ann"),
            (host.Protocol, host.Label, host.Hostname, host.Port, host.Username));
        Assert.Contains("gw.example", Assert.Single(loaded.Warnings));
    }

    [Fact]
    public void An_encrypted_export_restores_password_passphrase_and_key_file_after_a_wrong_passphrase()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("id_ed25519"), "KEY");
        var host = new Host { Hostname = "db.example", Username = "ann", Auth = AuthMethod.PrivateKey, KeyPath = dir.File("id_ed25519") };
        var creds = new MemoryCredentialStore();
        creds.Set(host.Id, CredentialKind.Password, "pw");
        creds.Set(host.Id, CredentialKind.Passphrase, "pp");
        var (file, skipped) = HostTransfer.ExportEncrypted([host], [], "correct horse", creds);
        File.WriteAllText(dir.File("hosts.json"), file);
        Assert.Empty(skipped);
        // The sealed file must not contain the hostname in readable form.
        Assert.DoesNotContain("db.example", file);

        var asked = new List<bool>();
        // The prompt delegate gets false on the first ask and true on a retry. The first answer is
        // wrong, so it is asked twice.
        var loaded = HostTransfer.ParseFile(dir.File("hosts.json"), retry => { asked.Add(retry); return asked.Count == 1 ? "wrong" : "correct horse"; });
        var otherCreds = new MemoryCredentialStore();
        var other = new HostRepository(new HostStore(dir.File("other")), otherCreds);
        // The key file's content travels in the export and is written out again, so the imported
        // host's KeyPath reads "KEY".
        var summary = other.Import(loaded.Bundle, secrets: loaded.Secrets, keyDirectory: dir.File("keys"));

        Assert.Equal(new[] { false, true }, asked);
        var id = Assert.Single(other.Hosts).Id;
        Assert.Equal("pw", otherCreds.Get(id, CredentialKind.Password));
        Assert.Equal("pp", otherCreds.Get(id, CredentialKind.Passphrase));
        Assert.Equal((1, 1), (summary.RestoredPasswords, summary.RestoredKeys));
        Assert.Equal("KEY", File.ReadAllText(other.Hosts[0].KeyPath));
    }

    [Fact]
    public void An_encrypted_export_that_is_damaged_or_whose_prompt_is_cancelled_is_not_imported()
    {
        using var dir = new TempDir();
        var sealedText = SecureExport.Seal(new SecureExport.Payload(), "p");
        File.WriteAllText(dir.File("a.json"), sealedText);
        // A prompt that returns null cancels parsing with CancelledException.
        Assert.Throws<HostTransfer.CancelledException>(() => HostTransfer.ParseFile(dir.File("a.json"), _ => null!));

        // One changed byte of the sealed data fails its tag, which is not taken for a wrong passphrase.
        var data = System.Text.RegularExpressions.Regex.Match(sealedText, "\"data\": \"(.)").Groups[1];
        // Swaps the first character of the data value between A and B, which changes the sealed
        // bytes but keeps the value valid base64.
        File.WriteAllText(dir.File("a.json"), sealedText.Remove(data.Index, 1).Insert(data.Index, data.Value == "A" ? "B" : "A"));
        var asked = 0;
        var ex = Assert.Throws<HostTransfer.TransferException>(() => HostTransfer.ParseFile(dir.File("a.json"), _ => { asked++; return "p"; }));
        // With the changed byte the passphrase is asked for once, and the message reports the file
        // as damaged.
        Assert.Equal(1, asked);
        Assert.Contains("damaged", ex.Message);
    }
}
