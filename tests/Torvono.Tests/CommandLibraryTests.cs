/*
 * Checks how CommandLibrary.Entries narrows the built-in command list by OS, category and search
 * text, how categories map to titles, and when an entry counts as needing editing. It also checks
 * how SnippetRunner.TextFor turns a snippet into the text sent to the terminal.
 */
using Torvono.Services;
using Xunit;

namespace Torvono.Tests;

public sealed class CommandLibraryTests
{
    [Fact]
    public void Filters_by_os_category_and_text_together()
    {
        // Text of only spaces filters nothing, just as null does.
        var all = CommandLibrary.Entries(null, null, " ").ToList();
        Assert.Equal(all.Count, CommandLibrary.Entries(null, null, null).Count());
        foreach (var os in new[] { "linux", "macos", "windows" })
        {
            var some = CommandLibrary.Entries(os, null, "").ToList();
            Assert.NotEmpty(some);
            // Each OS filter gives a nonempty, strict subset of the whole list.
            Assert.True(some.Count < all.Count);
            Assert.All(some, e => Assert.Equal(os, e.Os));
        }

        // Title, command and explanation are each searched, ignoring case and outer spaces.
        Assert.Contains(CommandLibrary.Entries(null, null, "JOURNALCTL -F "), e => e.Command == "journalctl -f");
        // This phrase is not in the command itself, so it can only match through the title or
        // explanation.
        Assert.Contains(CommandLibrary.Entries(null, null, "shell in a"), e => e.Command.StartsWith("docker exec"));
        Assert.Contains(CommandLibrary.Entries(null, null, "spotlight index"), e => e.Command.StartsWith("mdfind"));

        var both = CommandLibrary.Entries("linux", "logs", "journal").ToList();
        Assert.NotEmpty(both);
        Assert.All(both, e => Assert.True(e.Os == "linux" && e.Category == "logs"));
        // The filters combine: the journal entries exist only for linux, so macos with logs finds
        // none.
        Assert.Empty(CommandLibrary.Entries("macos", "logs", "journalctl"));
        Assert.Empty(CommandLibrary.Entries(null, null, "no such command anywhere"));
    }

    [Fact]
    public void Every_category_has_entries_and_a_title()
    {
        Assert.Equal(12, CommandLibrary.Categories.Distinct().Count());
        foreach (var id in CommandLibrary.Categories)
        {
            var title = CommandLibrary.CategoryTitle(id);
            // The title is a display name distinct from the id, such as "docker" giving "Docker".
            Assert.NotEqual(id, title);
            var entries = CommandLibrary.Entries(null, id, null).ToList();
            Assert.NotEmpty(entries);
            Assert.All(entries, e => Assert.Equal(title, e.CategoryTitle));
        }
        Assert.Equal("Docker", CommandLibrary.CategoryTitle("docker"));
        // The category counts add up to the total, so each entry is counted under exactly one
        // listed category.
        Assert.Equal(CommandLibrary.Entries(null, null, null).Count(),
            CommandLibrary.Categories.Sum(c => CommandLibrary.Entries(null, c, null).Count()));
    }

    [Fact]
    public void Needs_editing_only_with_a_placeholder()
    {
        var withPlaceholder = CommandLibrary.Entries(null, null, "<container>").ToList();
        Assert.NotEmpty(withPlaceholder);
        Assert.All(withPlaceholder, e => Assert.True(e.NeedsEditing));
        // Single also proves there is exactly one linux entry matching "df -h".
        Assert.False(CommandLibrary.Entries("linux", null, "df -h").Single().NeedsEditing);
        Assert.Contains(CommandLibrary.Entries(null, null, null), e => e.Changes);
    }

    [Fact]
    public void A_command_to_edit_stays_on_the_line_whole()
    {
        // Without editing, line breaks (CRLF or LF) become carriage returns and a final one is
        // added, so "ls\r\npwd" runs both commands: "ls\rpwd\r".
        Assert.Equal("ls\rpwd\r", SnippetRunner.TextFor("ls\r\npwd", false));
        // A single line to edit is left without a Return, so it waits on the prompt.
        Assert.Equal("kill <pid>", SnippetRunner.TextFor("kill <pid>", true));
        // Lines sent with Return between them would run at once, so they go as one bracketed paste.
        Assert.Equal("\u001b[200~cd <dir>\rls\u001b[201~", SnippetRunner.TextFor("cd <dir>\nls", true));
    }
}
