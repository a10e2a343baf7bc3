/*
 * Checks ServerInfo.Parse, which reads key=value lines from a remote read, and UsageStat's size
 * text and percentages. Unknown keys, lines without an equals sign and malformed values are
 * expected to be skipped, and whatever can be read is kept.
 */
using Torvono.Services;
using Xunit;

namespace Torvono.Tests;

public sealed class ServerInfoTests
{
    [Fact]
    public void A_read_gives_memory_swap_disks_and_interfaces_with_their_network()
    {
        // mem_used is 3 GiB of a 4 GiB total, hence 75 percent. Swap with a total of 0 counts as
        // none. Of the three fs lines only the root one is kept, 100 GiB with 50 GiB used; /boot
        // has only zeros and /broken lacks a field.
        var info = ServerInfo.Parse(string.Join("\r\n",
            "hostname=web01", "os_id=Ubuntu", "os_pretty=Ubuntu 24.04 LTS", "mem_used=3221225472", "mem_total=4294967296",
            "swap_total=0", "swap_used=0", "fs=/|107374182400|53687091200", "fs=/boot|0|0", "fs=/broken|12",
            "if=eth0 10.0.0.5/24", "if=wg0 fd00::5/64", "if=utun3 10.8.0.2", "conn=192.168.1.20 51000 10.0.0.5 22",
            "gateway=", "noise without an equals sign", "future=1"));

        Assert.Equal(("web01", "ubuntu", "192.168.1.20", "10.0.0.5"), (info.Hostname, info.OsId, info.YourAddress, info.ServerAddress));
        Assert.Equal(75, info.Memory!.Percent);
        Assert.Null(info.Swap);
        var disk = Assert.Single(info.Disks);
        Assert.Equal(("/", "50 GB", "50 GB", 0.5), (disk.Mount, UsageStat.Bytes(disk.Usage.Used), UsageStat.Bytes(disk.Usage.Free), disk.Usage.Fraction));
        // Each network is the interface address with its host bits cleared. An address written
        // without a prefix length gets no network.
        Assert.Equal(new[] { "10.0.0.0/24", "fd00::/64", null }, info.Interfaces.Select(i => i.Network));
    }

    [Theory]
    [InlineData("load=0.42 0.38 0.35\nmem_total=4294967296", false)]
    [InlineData("conn=\nmem_used=5", true)]
    [InlineData("", true)]
    public void A_partial_read_keeps_what_it_could(string output, bool empty)
    {
        // Memory needs both mem_used and mem_total, so no case yields it. A load line alone still
        // makes the result non-empty.
        var info = ServerInfo.Parse(output);
        Assert.Null(info.Memory);
        Assert.Equal(empty, info.IsEmpty);
    }

    [Theory]
    [InlineData(100, "100 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(536870912, "512 MB")]
    [InlineData(1099511627776, "1 TB")]
    public void Bytes_reads_as_a_size(double bytes, string text) => Assert.Equal(text, UsageStat.Bytes(bytes));

    [Theory]
    [InlineData(3, 4, 1, 75)]
    [InlineData(5, 4, 0, 100)]
    [InlineData(1, 0, 0, 0)]
    public void Usage_is_clamped_to_a_full_bar(double used, double total, double free, int percent)
    {
        // When used is above total, the bar is capped at 100 percent with nothing free. A zero
        // total gives 0 percent.
        var stat = new UsageStat(used, total);
        Assert.Equal((free, percent), (stat.Free, stat.Percent));
    }
}
