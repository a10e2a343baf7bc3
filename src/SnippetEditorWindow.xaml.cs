/*
 * Edits a clone of the given snippet, or a new one, so a cancel leaves the caller's object
 * untouched. Fields_Changed keeps Save disabled until the name has non-blank text and the command
 * is non-empty. Save writes the trimmed fields back into the clone and exposes it as Result. The
 * category menu lists the supplied names plus a "No category" entry that clears the box.
 */
using System.Windows;
using System.Windows.Controls;
using Torvono.Models;

namespace Torvono;

/// <summary>
///     A command's name, the shell command itself, its category and a note.
/// </summary>
public partial class SnippetEditorWindow
{
    private readonly Snippet _draft;
    private readonly List<string> _categories;

    public SnippetEditorWindow(Snippet? snippet, IEnumerable<string> categories)
    {
        InitializeComponent();
        _draft = snippet?.Clone() ?? new Snippet();
        // The names are copied once, so later changes to the source sequence do not reach the
        // menu.
        _categories = [..categories];
        Bar.Title = "Command";
        NameBox.Text = _draft.Name;
        CommandBox.Text = _draft.Command;
        CategoryBox.Text = _draft.Category;
        NoteBox.Text = _draft.Note;
        // Called directly to set Save's state for the initial values; no text event exists yet,
        // hence the null args.
        Fields_Changed(this, null);
    }

    /// <summary>
    /// Assigned only by Save, so read it only after ShowDialog has returned true.
    /// </summary>
    public Snippet Result { get; private set; } = null!;

    private void Fields_Changed(object sender, TextChangedEventArgs? e)
    {
        // The name is trimmed first, so "   " keeps Save disabled, but a command made only of
        // spaces still enables it.
        SaveButton.IsEnabled = NameBox.Text.Trim().Length > 0 && CommandBox.Text.Length > 0;
    }

    private void CategoryMenu_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = CategoryMenu,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };
        
        foreach (var name in _categories)
        {
            var item = new MenuItem { Header = name };
            
            // Each pass of foreach has its own name variable, so every item sets its own category.
            item.Click += (_, _) => CategoryBox.Text = name;
            
            menu.Items.Add(item);
        }
        
        menu.Items.Add(new Separator());
        
        var empty = new MenuItem { Header = "No category" };
        empty.Click += (_, _) => CategoryBox.Text = "";
        menu.Items.Add(empty);
        menu.IsOpen = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        _draft.Name = NameBox.Text.Trim();
        // Only trailing CR, LF and spaces are removed, so "ls -la \r\n" becomes "ls -la" while
        // leading indentation and inner lines stay.
        _draft.Command = CommandBox.Text.TrimEnd('\r', '\n', ' ');
        _draft.Category = (CategoryBox.Text ?? "").Trim();
        _draft.Note = NoteBox.Text.Trim();
        Result = _draft;
        DialogResult = true;
    }
}
