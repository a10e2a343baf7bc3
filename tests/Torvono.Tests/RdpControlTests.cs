using Torvono.Services.Rdp;
using Xunit;

namespace Torvono.Tests;

public sealed class RdpControlTests
{
    [Fact]
    public void Only_a_failed_logon_is_described_as_rejected_credentials()
    {
        Assert.Equal("The username or password was not accepted.", RdpControl.DescribeDisconnect(2055));
        // A security error keeps the generic text, which the view replaces with the control's own.
        Assert.Equal("Disconnected (code 1030).", RdpControl.DescribeDisconnect(1030));
    }
}
