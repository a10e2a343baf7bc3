using System;
using Torvono.Models;

namespace Torvono.Services;

/// <summary>
/// How a <see cref="Snippet"/> is put on the terminal line: as typed text. A snippet
/// that needs editing is left on the line without Return, so the user can change it
/// before running it.
/// </summary>
public static class SnippetRunner
{
    public static string TextFor(string command, bool needsEditing)
    {
        // The terminal takes Return as "\r", so every line break is sent as one.
        var text = command.Replace("\r\n", "\n").Replace('\n', '\r');
        // Without the trailing "\r" the text stays on the line unrun; with it the last line runs
        // like any other. Text to edit that spans lines goes as a bracketed paste, so the shell
        // keeps its line breaks on the line instead of running each one.
        return needsEditing ? (text.Contains('\r') ? "\u001b[200~" + text + "\u001b[201~" : text) : text + '\r';
    }

    public static string TextFor(Snippet snippet) => TextFor(snippet.Command, snippet.NeedsEditing);
}
