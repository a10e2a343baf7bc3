/*
 * Checks that HostRepository keeps its data in a folder through HostStore. Each test writes
 * through one repository, then builds a new repository over the same folder and asserts on what it
 * reads back. Credentials go to an in-memory store that both repositories share, so you can see
 * directly when a host's secrets are deleted. The tests cover editing hosts and forwards, the log
 * cap, and starting up after the data file cannot be read.
 */
using Torvono.Models;
using Torvono.Services;
using Xunit;

namespace Torvono.Tests;

public sealed class HostRepositoryTests
{
    [Fact]
    public void Hosts_added_edited_duplicated_and_deleted_are_kept_on_disk()
    {
        using var dir = new TempDir();
        var creds = new MemoryCredentialStore();
        var repo = new HostRepository(new HostStore(dir.Path), creds);
        var web = new Host { Label = "web", Hostname = "web.example", Username = "ann" };
        repo.Add(web);
        creds.Set(web.Id, CredentialKind.Password, "pw");
        creds.Set(web.Id, CredentialKind.Passphrase, "pp");
        repo.UpsertForward(new ForwardRule { HostId = web.Id });

        var edited = web.Clone();
        edited.Port = 2222;
        repo.Update(edited);
        // Duplicate runs on the edited host. The copy is expected to keep port 2222, get a new Id,
        // and carry none of the original's stored credentials.
        var copy = repo.Duplicate(edited);

        var reread = new HostRepository(new HostStore(dir.Path), creds);
        Assert.Equal(new[] { "web", "web copy" }, reread.Hosts.Select(h => h.Label));
        Assert.All(reread.Hosts, h => Assert.Equal(2222, h.Port));
        Assert.NotEqual(web.Id, copy.Id);
        Assert.Null(creds.Get(copy.Id, CredentialKind.Password));

        // Removing the original host is expected to drop its two credentials and its forward rule.
        // The copy had no credentials, so the store ends up empty.
        reread.Remove(reread.FindHost(web.Id)!);
        Assert.Empty(creds.Items);
        var after = new HostRepository(new HostStore(dir.Path));
        Assert.Equal(copy.Id, Assert.Single(after.Hosts).Id);
        Assert.Empty(after.Forwards);
    }

    [Fact]
    public void Log_keeps_the_newest_500_entries()
    {
        using var dir = new TempDir();
        var repo = new HostRepository(new HostStore(dir.Path));
        // Writes 505 entries, numbered 0 to 504. Keeping the newest 500 leaves entries 5 to 504,
        // so the oldest one left reads "5".
        for (var i = 0; i < HostRepository.MaxLogEntries + 5; i++) repo.Log(LogLevel.Info, "h", i.ToString());

        var logs = new HostRepository(new HostStore(dir.Path)).Logs;
        Assert.Equal(HostRepository.MaxLogEntries, logs.Count);
        Assert.Equal("5", logs[0].Message);
    }

    [Fact]
    public void A_corrupt_data_file_is_kept_as_bad_and_the_app_starts_empty()
    {
        using var dir = new TempDir();
        // A JSON text cut off right after its opening array bracket cannot be parsed.
        File.WriteAllText(dir.File("data.json"), "{\"hosts\": [");

        var repo = new HostRepository(new HostStore(dir.Path));

        Assert.Empty(repo.Hosts);
        // The unreadable text is expected to be kept unchanged in data.json.bad instead of being
        // lost.
        Assert.Equal("{\"hosts\": [", File.ReadAllText(dir.File("data.json.bad")));
    }
}
