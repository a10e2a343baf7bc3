using System.Text;

namespace Torvono.Services;

/// <summary>
/// Follows a session's output for what decides whether typed keys are shell commands: a
/// full-screen program on the alternate screen, or a password prompt waiting for a secret.
/// </summary>
public sealed class OutputState
{
    // Enough output to hold the last line and a sequence cut in two between reads.
    private const int Keep = 512;
    private string _tail = "";

    /// <summary>While a full-screen program (an editor, a pager) has the alternate screen.</summary>
    public bool AlternateScreen { get; private set; }

    /// <summary>While the output ends at a password or passphrase prompt.</summary>
    public bool SecretPrompt { get; private set; }

    public void Feed(byte[] bytes)
    {
        // Latin-1 gives each byte one character, so a UTF-8 character split between reads does no
        // harm; everything looked for here is ASCII.
        var text = _tail + Encoding.Latin1.GetString(bytes);
        _tail = text.Length > Keep ? text[^Keep..] : text;

        // The last switch in the output wins. 1049 is what programs use now; 47 and 1047 are older.
        var enter = Last(text, "\x1b[?1049h", "\x1b[?1047h", "\x1b[?47h");
        var leave = Last(text, "\x1b[?1049l", "\x1b[?1047l", "\x1b[?47l");
        if (enter >= 0 || leave >= 0) AlternateScreen = enter > leave;

        var plain = ConnectionError.Plain(text);
        var line = plain[(plain.LastIndexOf('\n') + 1)..].TrimEnd();
        SecretPrompt = line.EndsWith(':')
            && (line.Contains("password", StringComparison.OrdinalIgnoreCase)
                || line.Contains("passphrase", StringComparison.OrdinalIgnoreCase));
    }

    private static int Last(string text, params string[] sequences) =>
        sequences.Max(s => text.LastIndexOf(s, StringComparison.Ordinal));
}
