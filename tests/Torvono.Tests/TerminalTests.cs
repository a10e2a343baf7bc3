/*
 * Checks the pieces a terminal tab joins for command suggestions. InputTracker rebuilds the typed
 * line from keystrokes and returns the lines that Enter completes. OutputState watches output for
 * the alternate screen and for a secret prompt. CommandHistory stores recorded commands and
 * suggests them. ConnectionError turns ssh error text into plain messages. The history test passes
 * SecretPrompt as InputTracker's suppress flag, so a line typed at a password prompt is never
 * recorded.
 */
using System.Text;
using Torvono.Services;
using Xunit;

namespace Torvono.Tests;

public sealed class InputTrackerTests
{
    [Fact]
    public void EnterCompletesTheEditedLines()
    {
        var input = new InputTracker();
        // Ctrl-U wipes "xyz" and DEL erases the stray x, leaving "ls -l ", which comes back
        // without its trailing space. The final empty Enter returns nothing.
        Assert.Equal(["ls -l", "pwd"], input.Feed("xyz\u0015lx\u007fs -l \rpwd\r\r", false));
        input.Feed("gi", false);
        Assert.Equal("gi", input.Prefix);
    }

    [Theory]
    [InlineData("\u001b[A")]
    [InlineData("\t")]
    public void ControlKeysMakeTheLineUnknownUntilEnter(string key)
    {
        var input = new InputTracker();
        // After an arrow key or Tab the line is unknown: Prefix is null and the next Enter returns
        // nothing. After that Enter the line is known again and empty.
        input.Feed("git" + key, false);
        Assert.Null(input.Prefix);
        Assert.Empty(input.Feed("x\r", false));
        Assert.Equal("", input.Prefix);
    }

    [Fact]
    public void SuppressedInputIsNeitherKeptNorReturned()
    {
        var input = new InputTracker();
        // With suppression on, the keystrokes are neither tracked nor returned when Enter
        // completes the line.
        input.Feed("hunt", true);
        Assert.Null(input.Prefix);
        Assert.Empty(input.Feed("er2\r", true));
        Assert.Equal("", input.Prefix);
    }

    [Fact]
    public void ReplaceLineMakesTheLineKnown()
    {
        var input = new InputTracker();
        input.Feed("\t", false);
        // ReplaceLine supplies the text the tracker lost after Tab, so the line typed next builds
        // on it.
        input.ReplaceLine("git status");
        Assert.Equal(["git status -s"], input.Feed(" -s\r", false));
    }
}

public sealed class OutputStateTests
{
    private static void Feed(OutputState state, string text) => state.Feed(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void AlternateScreenFollowsTheLastSwitchEvenWhenSplit()
    {
        var state = new OutputState();
        // The mode-switch sequence is split across two reads and still recognised. The later 1049l
        // sequence switches back.
        Feed(state, "\u001b[?10");
        Feed(state, "49h\u001b[H");
        Assert.True(state.AlternateScreen);
        Feed(state, "text");
        Assert.True(state.AlternateScreen);
        Feed(state, "\u001b[?1049l$ ");
        Assert.False(state.AlternateScreen);
    }

    [Theory]
    [InlineData("\r\n[sudo] password for bob: ", true)]
    [InlineData("Enter passphrase for key 'id':\u001b[0m \u001b[?25h", true)]
    [InlineData("Password: \r\n", false)]
    [InlineData("echo password\r\nbob@web:~$ ", false)]
    public void SecretPromptWhileTheOutputEndsAtOne(string output, bool expected)
    {
        // Only output that ends at a password or passphrase prompt counts, trailing escape
        // sequences allowed. A newline or later text after the prompt does not count.
        var state = new OutputState();
        Feed(state, output);
        Assert.Equal(expected, state.SecretPrompt);
    }
}

[Collection("CommandHistory")]
public sealed class CommandHistoryTests : IDisposable
{
    private readonly TempDir _dir = new();

    public CommandHistoryTests()
    {
        // History points at a file in the temp folder. Resetting here and in Dispose makes Shared
        // start fresh, so no test sees or leaves another's entries.
        CommandHistory.PathOverride = _dir.File("history.txt");
        CommandHistory.Reset();
    }

    public void Dispose()
    {
        CommandHistory.PathOverride = null;
        CommandHistory.Reset();
        _dir.Dispose();
    }

    [Fact]
    public void TypedCommandsAreSuggestedAfterAReload()
    {
        // As a terminal tab joins them: a secret typed at a password prompt is not recorded.
        var input = new InputTracker();
        var output = new OutputState();
        output.Feed(Encoding.UTF8.GetBytes("Password: "));
        foreach (var c in input.Feed("ls -secret\r", output.SecretPrompt)) CommandHistory.Shared.Record(c);
        output.Feed(Encoding.UTF8.GetBytes("\r\n$ "));
        foreach (var c in input.Feed("ls -la\rgit status\rls -l\rls -la\r", output.SecretPrompt))
            CommandHistory.Shared.Record(c);

        // Reset makes Shared be built again from the file, so the suggestions below come from what
        // was saved.
        CommandHistory.Reset();
        var history = CommandHistory.Shared;
        // "ls -la", typed twice and last, comes first, and "git status" does not match. A prefix
        // equal to a whole command, or only a space, gives nothing.
        Assert.Equal(["ls -la", "ls -l"], history.Suggestions("ls", 8));
        Assert.Equal(["ls -la"], history.Suggestions("ls", 1));
        Assert.Empty(history.Suggestions("ls -la", 8));
        Assert.Empty(history.Suggestions(" ", 8));
    }

    [Fact]
    public void ClearForgetsOnThisPc()
    {
        CommandHistory.Shared.Record("uptime");
        CommandHistory.Shared.Clear();
        Assert.Empty(CommandHistory.Shared.Suggestions("up", 8));
        CommandHistory.Reset();
        // Nothing comes back after Clear and a reload, so the saved file is cleared as well.
        Assert.Empty(CommandHistory.Shared.Suggestions("up", 8));
    }
}

public sealed class ConnectionErrorTests
{
    [Fact]
    public void PlainTakesOutControlSequences() =>
        Assert.Equal("ssh: bad\nnext\n",
            ConnectionError.Plain("\u001b[31mssh: \u001b]0;title\u0007bad\u001b[0m\u001b[K\r\nnext\r"));

    [Theory]
    [InlineData("ssh: Could not resolve hostname web: No such host is known.", "could not be found")]
    [InlineData("ssh: connect to host web port 2222: Connection refused", "refused the connection on port 2222")]
    [InlineData("ssh: connect to host web port 2222: Connection timed out", "did not answer")]
    [InlineData("ssh: connect to host web port 2222: host unreachable", "no network route")]
    [InlineData("bob@web: Permission denied (publickey,password).", "refused the login")]
    [InlineData("@@@ WARNING: REMOTE HOST IDENTIFICATION HAS CHANGED! @@@\nHost key verification failed.", "host key")]
    [InlineData("Connection closed by remote host", null)]
    public void DescribeNamesTheCommonFailures(string tail, string? expected)
    {
        // Host and port are passed in so the messages can name them. Text that matches no known
        // failure gives null.
        var reason = ConnectionError.Describe(tail, "web", 2222);
        if (expected is null) Assert.Null(reason);
        else Assert.Contains(expected, reason);
    }
}
