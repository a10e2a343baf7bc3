/*
 * Tests how ForwardManager's start of a forward meets the host key check. KnownHosts.PathOverride
 * and HostKeyTrust.ScanOverride redirect the known_hosts file and the key scan for the whole
 * process. That is why the class is in the shared collection and Dispose resets both.
 */
using Torvono.Models;
using Torvono.Services;
using Torvono.Services.Askpass;
using Xunit;

namespace Torvono.Tests;

[Collection(GlobalSeams.Name)]
public sealed class ForwardRunnerTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose()
    {
        KnownHosts.PathOverride = null;
        HostKeyTrust.ScanOverride = null;
        _dir.Dispose();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_forward_stopped_while_its_host_key_is_checked_ends_Stopped(bool scanSucceeds)
    {
        // The key is already listed for db.example in the known_hosts file the test writes, so a
        // successful scan finds it trusted.
        const string blob = "AAAAC3NzaC1lZDI1NTE5AAAAIL4aePmbGz28FQ6TmjaVI5WAV2eR3UfBcqxUVzmZ1tX5";
        KnownHosts.PathOverride = _dir.File("known_hosts");
        File.WriteAllText(KnownHosts.PathOverride, $"db.example ssh-ed25519 {blob}\n");
        var scanning = new TaskCompletionSource();
        // scanning signals that the start has reached the scan, and scan lets the test choose
        // when, and with what result, the scan ends.
        var scan = new TaskCompletionSource<(List<KnownHostEntry>, string?)>();
        HostKeyTrust.ScanOverride = _ => { scanning.SetResult(); return scan.Task; };
        var log = new List<string>();
        // The prompt callback replies with an empty, unremembered answer, and the last callback
        // collects every logged text so the test can check that nothing was logged.
        var forwards = new ForwardManager(new MemoryCredentialStore(), _ => Task.FromResult(new PromptReply("", false)),
            () => "Torvono.exe", (_, _, text) => log.Add(text));
        var host = new Host { Hostname = "db.example", Username = "ann" };
        var rule = new ForwardRule { HostId = host.Id };

        forwards.Start(rule, host);
        // The ten-second bound turns a start that never reaches the scan into a failure instead of
        // a hang.
        await scanning.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(ForwardState.Starting, forwards.Runner(rule.Id)!.State);
        forwards.Stop(rule.Id);
        // Stop takes effect at once, even while the scan is still pending.
        Assert.Equal(ForwardState.Stopped, forwards.Runner(rule.Id)!.State);

        // Completed from a pool thread, the rest of the start runs inline, so it is over when this returns.
        await Task.Run(() => scan.SetResult(scanSucceeds
            ? ([new KnownHostEntry("", "db.example", "ssh-ed25519", blob)], null)
            : ([], "Could not read the host key of db.example: timed out")));

        // Whether the late scan succeeds or fails, the stopped forward does not start or fail, and
        // nothing is logged.
        Assert.Equal(ForwardState.Stopped, forwards.Runner(rule.Id)!.State);
        Assert.Empty(log);
    }

    [Fact]
    public async Task A_host_key_that_cannot_be_saved_fails_the_forward()
    {
        // A folder where the file should be makes the write of the trusted key throw.
        KnownHosts.PathOverride = Directory.CreateDirectory(_dir.File("known_hosts")).FullName;
        HostKeyTrust.ScanOverride = _ => Task.FromResult<(List<KnownHostEntry>, string?)>(
            ([new KnownHostEntry("", "db.example", "ssh-ed25519", "AAAAC3NzaC1lZDI1NTE5AAAAIL4aePmbGz28FQ6TmjaVI5WAV2eR3UfBcqxUVzmZ1tX5")], null));
        var forwards = new ForwardManager(new MemoryCredentialStore(), _ => Task.FromResult(new PromptReply("", false)),
            () => "Torvono.exe", (_, _, _) => { }, (_, _, _) => Task.FromResult(true));
        var host = new Host { Hostname = "db.example", Username = "ann" };
        var rule = new ForwardRule { HostId = host.Id };
        var failed = new TaskCompletionSource();
        // Changed can fire several times during a start, so TrySetResult is used and only the
        // first Failed state completes the wait.
        forwards.Changed += () => { if (forwards.Runner(rule.Id)?.State == ForwardState.Failed) failed.TrySetResult(); };

        forwards.Start(rule, host);

        await failed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(forwards.IsActive(rule.Id));
        // The failure message names known_hosts, the file that could not be written.
        Assert.Contains("known_hosts", forwards.Runner(rule.Id)!.Message);
    }
}
