using System.Text;

namespace Torvono.Services;

/// <summary>
/// Follows the keys typed into a shell session to tell which commands were entered and what the
/// line holds so far, for the command history and its suggestions.
/// </summary>
public sealed class InputTracker
{
    private readonly StringBuilder _line = new();
    private bool _known = true;

    /// <summary>The line typed so far, or null when the keys alone no longer tell what it holds.</summary>
    public string? Prefix => _known ? _line.ToString() : null;

    /// <summary>
    /// The commands that Enter completed in <paramref name="typed"/>. While
    /// <paramref name="suppress"/> is true (a secret prompt, a full-screen program) nothing typed is
    /// kept or returned.
    /// </summary>
    public List<string> Feed(string typed, bool suppress)
    {
        var commands = new List<string>();
        foreach (var ch in typed)
        {
            switch (ch)
            {
                case '\r':
                case '\n':
                    var command = _line.ToString().Trim();
                    if (_known && !suppress && command.Length > 0) commands.Add(command);
                    Restart();
                    break;
                case '\x7f':
                case '\b':
                    if (_line.Length > 0) _line.Length--;
                    break;
                // Ctrl+C abandons the line and Ctrl+U erases it; either way it starts again empty.
                case '\x03':
                case '\x15':
                    Restart();
                    break;
                default:
                    // Tab completion, cursor keys, recalled history and the other control keys
                    // change the line in ways the keys do not show, so it is unknown until Enter.
                    if (ch < ' ' || suppress)
                    {
                        _known = false;
                        _line.Clear();
                    }
                    else if (_known)
                    {
                        _line.Append(ch);
                    }
                    break;
            }
        }
        return commands;
    }

    /// <summary>After a suggestion erased the line and typed <paramref name="command"/> in its place.</summary>
    public void ReplaceLine(string command)
    {
        _line.Clear().Append(command);
        _known = true;
    }

    private void Restart()
    {
        _line.Clear();
        _known = true;
    }
}
