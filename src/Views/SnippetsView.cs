/*
 * Builds, entirely in code, a two-mode WPF page: the user's saved commands from HostRepository,
 * and a browsable ready-made command library. The constructor creates every control, builds both
 * panels once, and subscribes to the repository's Snippets collection, so any add, edit or delete
 * re-renders the lists. Each refresh clears its list and recreates every row from the current
 * filters instead of patching rows in place. Saved commands are filtered by search and category,
 * grouped by category, and can be sent to a connected shell through ITerminalTargets. Library
 * entries come from CommandLibrary, filtered by OS, category chip and search, and can be copied or
 * saved as commands.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Torvono.Models;
using Torvono.Services;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace Torvono.Views;

public sealed class SnippetsView : UserControl
{
    /// <summary>
    /// Read for the saved snippets and written through UpsertSnippet and RemoveSnippet; its
    /// CollectionChanged event is what keeps both modes current.
    /// </summary>
    private readonly HostRepository _repo;
    /// <summary>
    /// Supplies the open terminals offered by each row's "Run in…" menu, and brings the chosen one
    /// forward after text is sent.
    /// </summary>
    private readonly ITerminalTargets _targets;
    private readonly PageHeader _header;
    /// <summary>
    /// Index 0 shows the saved commands and index 1 the library; UpdateMode and the collection
    /// handler both test SelectedIndex == 1.
    /// </summary>
    private readonly SegmentedControl _mode;      // My Commands | Command Library
    private readonly Wpf.Ui.Controls.Button _newButton;
    private readonly Grid _body;                  // panels for both modes
    // My Commands
    private readonly TextBox _search;
    private readonly ComboBox _category;
    private readonly StackPanel _mineList;
    /// <summary>
    /// Holds _mineContent and _mineEmpty in the same single row, and RefreshMine makes exactly one
    /// of them visible.
    /// </summary>
    private readonly Grid _mine;
    private readonly Grid _mineEmpty;
    private readonly Grid _mineContent;
    /// <summary>
    /// Sits in the same grid row as the list's ScrollViewer and is shown over the emptied list when
    /// filters exclude every snippet.
    /// </summary>
    private readonly Grid _mineNoMatch;
    /// <summary>
    /// Sentinel first entry of the category box; RefreshMine turns it into "no category filter".
    /// </summary>
    private const string AllCategories = "All categories";
    // Command Library
    private readonly TextBox _libSearch;
    private readonly SegmentedControl _os;
    private readonly StackPanel _chips;
    private readonly StackPanel _libList;
    private readonly Grid _library;
    private readonly Grid _libNoMatch;
    /// <summary>
    /// Assigned from BuildLibrary's return value because a readonly field can only be set in the
    /// constructor.
    /// </summary>
    private readonly ScrollViewer _libScroll;
    /// <summary>
    /// Null means the "All" chip is selected; it is set only by chip clicks and survives every
    /// refresh.
    /// </summary>
    private string? _libCategory;
    /// <summary>
    /// True only while RefreshCategories swaps ItemsSource and SelectedItem, both of which raise
    /// SelectionChanged; it keeps RefreshMine from running against a half-rebuilt box.
    /// </summary>
    private bool _building;

    public SnippetsView(HostRepository repo, ITerminalTargets targets)
    {
        _repo = repo;
        _targets = targets;

        _header = new PageHeader();
        _mode = new SegmentedControl("My Commands", "Command Library");
        _newButton = new Wpf.Ui.Controls.Button
        {
            Content = "New command",
            Icon = new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Add20, 14)
        };
        _body = new Grid();
        _search = new TextBox { PlaceholderText = "Search commands" };
        _category = new ComboBox { Width = 170 };
        _mineList = new StackPanel();
        _mine = new Grid();
        _mineEmpty = new Grid();
        _mineContent = new Grid();
        _mineNoMatch = new Grid();
        _libSearch = new TextBox { PlaceholderText = "Search commands or descriptions" };
        _os = new SegmentedControl("All", "Linux", "macOS", "Windows");
        _chips = new StackPanel { Orientation = Orientation.Horizontal };
        _libList = new StackPanel();
        _library = new Grid();
        _libNoMatch = new Grid();

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        _mode.Margin = new Thickness(0, 0, 12, 0);
        actions.Children.Add(_mode);
        actions.Children.Add(_newButton);
        _header.Trailing = actions;
        grid.Children.Add(_header);
        Grid.SetRow(_body, 1);
        grid.Children.Add(_body);
        Content = grid;

        // SegmentedControl raises a parameterless event, so the handler ignores arguments and
        // re-renders whichever mode is now selected.
        _mode.SelectionChanged += () => UpdateMode();
        _newButton.Click += (_, _) => Edit(null);

        // Both panels must be fully built before UpdateMode runs at the end of the constructor,
        // since it shows, hides and fills them.
        BuildMine();
        _libScroll = BuildLibrary();

        _body.Children.Add(_mine);
        _body.Children.Add(_library);

        // Categories and saved rows refresh on every change, even while hidden, so switching back
        // is current. The library refreshes only when it is visible, because its cards show
        // whether each command is already saved.
        repo.Snippets.CollectionChanged += (_, _) =>
        {
            RefreshCategories();
            RefreshMine();
            if (_mode.SelectedIndex == 1) RefreshLibrary();
        };
        // Renders whichever mode the segmented control starts on.
        UpdateMode();
    }

    /// <summary>Switches between the saved commands (false) and the ready-made library (true).</summary>
    public void ShowLibrary(bool library) => _mode.SelectedIndex = library ? 1 : 0;

    /// <summary>
    /// Only the visible mode is refreshed here; the hidden panel is refreshed again when it is next
    /// shown.
    /// </summary>
    private void UpdateMode()
    {
        var library = _mode.SelectedIndex == 1;
        _header.Title = "Command";
        _header.Subtitle = library
            ? "Ready-made commands for Linux and macOS. Add the ones you use often."
            : "Saved commands you can send to a connected terminal.";
        // "New command" only makes sense for saved commands, so it is collapsed in library mode.
        _newButton.Visibility = library ? Visibility.Collapsed : Visibility.Visible;
        _mine.Visibility = library ? Visibility.Collapsed : Visibility.Visible;
        _library.Visibility = library ? Visibility.Visible : Visibility.Collapsed;
        if (library)
        {
            RefreshLibrary();
        }
        else
        {
            RefreshCategories();
            RefreshMine();
        }
    }

    /// <summary>
    /// Returns a new instance on each call because a WPF element can have only one parent.
    /// </summary>
    private static Border Divider() => new() { Height = 1, Background = Palette.Hairline };

    private static TextBlock Secondary(string text, double size = 13) =>
        new() { Text = text, FontSize = size, Foreground = Palette.Secondary, TextWrapping = TextWrapping.Wrap };

    /// <summary>A read-only, selectable (and therefore trackpad-scrollable) TextBox rendered as text.</summary>
    private static System.Windows.Controls.TextBox Selectable(string text, double size, bool mono, Brush foreground, int maxLines = 0)
    {
        // Setting Style to null opts this box out of any implicit TextBox style in scope, so only
        // the properties set here shape its look.
        var box = new System.Windows.Controls.TextBox
        {
            Text = text,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = foreground,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            Padding = new Thickness(0),
            Style = null,
            Cursor = Cursors.IBeam
        };
        if (mono) box.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        if (maxLines > 0)
        {
            box.MaxLines = maxLines;
            // Line height is approximated as 1.5 times the font size plus 2 units of slack. For
            // example, maxLines 2 at size 12 gives 2 * 12 * 1.5 + 2 = 38.
            box.MaxHeight = maxLines * size * 1.5 + 2;
        }
        return box;
    }

    /// <summary>
    /// Puts a glyph from the Segoe MDL2 Assets font before a wrapping text, both at the same size
    /// and brush; chips, badges and hints all use it.
    /// </summary>
    private static FrameworkElement Label(string glyph, string text, double size, Brush brush)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = size,
            Foreground = brush,
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = brush,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        return panel;
    }

    // My Commands

    private void BuildMine()
    {
        // One star row that both the content grid and the empty state occupy; visibility decides
        // which one is seen.
        _mine.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var emptyStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 40, 0, 0) };
        emptyStack.Children.Add(new EmptyState("\uE943", "No commands",
            "Create your own, or pick from the Command Library for Linux, macOS, Docker, Kubernetes and more."));
        var browseLibrary = new Wpf.Ui.Controls.Button
        {
            Content = "Browse Command Library",
            Appearance = Wpf.Ui.Controls.ControlAppearance.Primary,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0)
        };
        browseLibrary.Click += (_, _) => ShowLibrary(true);
        emptyStack.Children.Add(browseLibrary);
        _mineEmpty.Children.Add(emptyStack);
        // Top alignment keeps the empty-state message near the top instead of centered in the
        // whole page.
        _mineEmpty.VerticalAlignment = VerticalAlignment.Top;

        var toolbar = new Grid { Margin = new Thickness(24, 10, 24, 10) };
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _category.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(_category, 1);
        AutomationProperties.SetName(_category, "Filter by category");
        AutomationProperties.SetName(_search, "Search commands");
        toolbar.Children.Add(_search);
        toolbar.Children.Add(_category);
        // The list is rebuilt on every keystroke.
        _search.TextChanged += (_, _) => RefreshMine();
        // Selection changes caused by RefreshCategories itself are ignored; only user picks
        // re-filter the list.
        _category.SelectionChanged += (_, _) => { if (!_building) RefreshMine(); };

        _mineNoMatch.Children.Add(new EmptyState("\uE721", "No matches", "Try another search or category."));
        var mineScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _mineList,
            Padding = new Thickness(24, 0, 24, 16)
        };
        _mineContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _mineContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _mineContent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _mineContent.Children.Add(toolbar);
        var mineDivider = Divider();
        Grid.SetRow(mineDivider, 1);
        _mineContent.Children.Add(mineDivider);
        Grid.SetRow(mineScroll, 2);
        _mineContent.Children.Add(mineScroll);
        // Shares row 2 with the list, so the no-match message is drawn in the list's place when
        // RefreshMine finds nothing.
        Grid.SetRow(_mineNoMatch, 2);
        _mineContent.Children.Add(_mineNoMatch);
        _mine.Children.Add(_mineContent);
        _mine.Children.Add(_mineEmpty);
    }

    /// <summary>
    /// Rebuilds the category box from the saved snippets and keeps the previous selection if it
    /// still exists. For example, if "Docker" was selected and its last snippet is deleted, the box
    /// falls back to AllCategories.
    /// </summary>
    private void RefreshCategories()
    {
        var keep = _category.SelectedItem as string;
        _building = true;
        var categories = new List<string> { AllCategories };
        // Categories are trimmed and blanks are skipped. Distinct uses the default case-sensitive
        // comparer while sorting ignores case, so "Docker" and "docker" both appear, side by side.
        categories.AddRange(_repo.Snippets.Select(s => s.Category.Trim())
            .Where(c => c.Length > 0)
            .Distinct()
            .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase));
        _category.ItemsSource = categories;
        _category.SelectedItem = keep is not null && categories.Contains(keep) ? keep : AllCategories;
        _building = false;
    }

    private void RefreshMine()
    {
        // Returns while the category box is being rebuilt, since its selection is not final yet.
        if (_building) return;
        // With no saved snippets at all, the empty state with its library button is shown whatever
        // the filters are. The no-match message appears only when snippets exist but none pass the
        // filters.
        var any = _repo.Snippets.Count > 0;
        _mineEmpty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        _mineContent.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        if (!any) return;

        var q = _search.Text.Trim();
        var selected = _category.SelectedItem as string;
        // A null selection and the sentinel both mean no category filter.
        string? category = selected is null or AllCategories ? null : selected;

        // The category must equal the trimmed snippet category exactly, case included. The search
        // matches a case-insensitive substring of name, command or note; for example "LOGS"
        // matches a command "docker logs web".
        var items = _repo.Snippets
            .Where(s => (category is null || s.Category.Trim() == category)
                && (q.Length == 0 || Has(s.Name, q) || Has(s.Command, q) || Has(s.Note, q)))
            .ToList();
        _mineNoMatch.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        _mineList.Children.Clear();
        // Saved commands, grouped by their category (uncategorized ones last).
        foreach (var group in items.GroupBy(s => s.Category.Trim())
                     .OrderBy(g => g.Key.Length == 0)
                     .ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            _mineList.Children.Add(new TextBlock
            {
                Text = group.Key.Length == 0 ? "Uncategorized" : group.Key,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Palette.Secondary,
                Margin = new Thickness(0, 14, 0, 4)
            });
            foreach (var snippet in group)
            {
                _mineList.Children.Add(Row(snippet));
                _mineList.Children.Add(Divider());
            }
        }
    }

    /// <summary>
    /// Substring test using the current culture and ignoring case.
    /// </summary>
    private static bool Has(string text, string q) => text.Contains(q, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Builds one saved-command row, with the text on the left and Run/Edit/Delete on the right.
    /// Every handler captures this snippet instance.
    /// </summary>
    private UIElement Row(Snippet s)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel();
        info.Children.Add(new TextBlock { Text = s.Name, FontWeight = FontWeights.Medium });
        // A note is shown only when it is non-empty, so rows without one stay compact.
        if (s.Note.Length > 0) info.Children.Add(Secondary(s.Note));
        // The command is shown in a monospace font and capped at two lines, but stays selectable
        // so it can be copied.
        info.Children.Add(Selectable(s.Command, 12, true, Palette.Secondary, maxLines: 2));
        if (s.NeedsEditing)
        {
            var hint = new StackPanel { Margin = new Thickness(0, 3, 0, 0) };
            hint.Children.Add(Label("\uE70F", "Has <placeholders>: typed into the terminal without Enter so you can fill them in.",
                11, Palette.Secondary));
            info.Children.Add(hint);
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        var run = new Wpf.Ui.Controls.Button
        {
            Content = "Run in…",
            Icon = new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Play20, 14),
            Appearance = Wpf.Ui.Controls.ControlAppearance.Transparent,
            Padding = new Thickness(8, 4, 8, 4)
        };
        // The click handler lists the sessions connected at that moment and falls back to a
        // disabled placeholder item, so the button is always enabled.
        run.Click += (_, _) =>
        {
            var menu = new ContextMenu { PlacementTarget = run, Placement = PlacementMode.Bottom };
            // Sessions are listed when the button is clicked, not when the row is built, so the
            // menu reflects the shells connected right now.
            foreach (var (title, view) in ConnectedShells())
            {
                var item = new MenuItem { Header = title };
                item.Click += (_, _) =>
                {
                    // SnippetRunner decides the exact text sent for this snippet. The terminal is
                    // activated only after the text has been written to it.
                    view.SendText(SnippetRunner.TextFor(s));
                    _targets.Activate(view);
                };
                menu.Items.Add(item);
            }
            if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = "No connected session", IsEnabled = false });
            menu.IsOpen = true;
        };
        var edit = new Wpf.Ui.Controls.Button
        {
            Icon = new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Edit20, 14),
            Appearance = Wpf.Ui.Controls.ControlAppearance.Transparent,
            ToolTip = "Edit",
            Padding = new Thickness(8)
        };
        // Names include the snippet name so a screen reader can tell the per-row Edit and Delete
        // buttons apart.
        AutomationProperties.SetName(edit, "Edit " + s.Name);
        edit.Click += (_, _) => Edit(s);
        var del = new Wpf.Ui.Controls.Button
        {
            Icon = new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Delete20, 14),
            Appearance = Wpf.Ui.Controls.ControlAppearance.Transparent,
            ToolTip = "Delete",
            Padding = new Thickness(8)
        };
        AutomationProperties.SetName(del, "Delete " + s.Name);
        // Removal happens only after the user confirms. It raises CollectionChanged, which
        // rebuilds the list and discards this row.
        del.Click += async (_, _) =>
        {
            if (await Dialogs.ConfirmDestructive("Delete command", "Delete \"" + s.Name + "\"?", "Delete"))
            {
                _repo.RemoveSnippet(s);
            }
        };
        actions.Children.Add(run);
        actions.Children.Add(edit);
        actions.Children.Add(del);
        Grid.SetColumn(actions, 1);

        grid.Children.Add(info);
        grid.Children.Add(actions);
        return grid;
    }

    /// <summary>
    /// Keeps only sessions whose view is both Connected and a Shell; other session kinds or states
    /// never appear in the "Run in…" menu.
    /// </summary>
    private List<(string Label, TerminalView View)> ConnectedShells() =>
        _targets.Terminals.Where(t => t.View.State == SessionState.Connected && t.View.Kind == SessionKind.Shell).ToList();

    /// <summary>
    /// A null snippet opens the editor for a new command. A saved result goes through
    /// UpsertSnippet, and the collection handler then refreshes the lists.
    /// </summary>
    private void Edit(Snippet? snippet)
    {
        // Setting Owner ties the modal dialog to this view's window.
        var dlg = new SnippetEditorWindow(snippet, CommandCategories()) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true && dlg.Result is not null)
        {
            _repo.UpsertSnippet(dlg.Result);
        }
    }

    /// <summary>Categories offered by the Command tab's category box: the built-in ones (which "Add to commands" files under) plus any saved yourself.</summary>
    private IEnumerable<string> CommandCategories()
    {
        // Built-in titles come first, in library order. User categories follow, sorted and without
        // any that exactly match a built-in title; that comparison is case-sensitive.
        var builtIn = CommandLibrary.Categories.Select(CommandLibrary.CategoryTitle).ToList();
        return builtIn.Concat(_repo.Snippets.Select(s => s.Category.Trim())
            .Where(c => c.Length > 0 && !builtIn.Contains(c))
            .Distinct()
            .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Maps library category keys to glyphs. "docker" and "packages" share a glyph, and unknown
    /// keys get the same glyph as the "All" chip.
    /// </summary>
    private static string CategoryGlyph(string category) => category switch
    {
        "system" => "\uE950",
        "performance" => "\uEC4A",
        "storage" => "\uEDA2",
        "network" => "\uE774",
        "services" => "\uE713",
        "logs" => "\uE9D9",
        "docker" => "\uE7B8",
        "kubernetes" => "\uE80A",
        "git" => "\uE8FD",
        "files" => "\uE8B7",
        "packages" => "\uE7B8",
        "security" => "\uE72E",
        _ => "\uE80A"
    };

    // Command Library

    private ScrollViewer BuildLibrary()
    {
        // Rows: search, OS filter and chips; then a divider; then the card list with the no-match
        // message in the same cell.
        _library.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _library.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _library.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var libTop = new StackPanel { Margin = new Thickness(24, 10, 24, 10) };
        var libFilters = new Grid();
        libFilters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        libFilters.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _os.Margin = new Thickness(10, 0, 0, 0);
        // RefreshLibrary matches the parameterless event, so it is attached directly as a method
        // group.
        _os.SelectionChanged += RefreshLibrary;
        AutomationProperties.SetName(_os, "Operating system");
        Grid.SetColumn(_os, 1);
        libFilters.Children.Add(_libSearch);
        libFilters.Children.Add(_os);
        AutomationProperties.SetName(_libSearch, "Search command library");
        _libSearch.TextChanged += (_, _) => RefreshLibrary();
        libTop.Children.Add(libFilters);

        // The chip strip scrolls sideways with a hidden scrollbar. Vertical scrolling is disabled,
        // which keeps all chips on one line.
        var chipScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _chips,
            Margin = new Thickness(0, 10, 0, 0)
        };
        libTop.Children.Add(chipScroll);
        _library.Children.Add(libTop);

        var divider = Divider();
        Grid.SetRow(divider, 1);
        _library.Children.Add(divider);

        _libNoMatch.Children.Add(new EmptyState("\uE721", "No matches", "Try another search, system or category."));
        var libScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _libList,
            Padding = new Thickness(24, 14, 24, 14)
        };
        Grid.SetRow(libScroll, 2);
        Grid.SetRow(_libNoMatch, 2);
        _library.Children.Add(libScroll);
        _library.Children.Add(_libNoMatch);
        // Returned so the constructor can store it in the readonly _libScroll.
        return libScroll;
    }

    /// <summary>
    /// Chips are recreated on every library refresh so their highlight always matches _libCategory.
    /// The "All" chip carries a null category.
    /// </summary>
    private void RebuildChips()
    {
        _chips.Children.Clear();
        Chip("All", "\uE80A", null);
        foreach (var category in CommandLibrary.Categories)
        {
            Chip(CommandLibrary.CategoryTitle(category), CategoryGlyph(category), category);
        }
    }

    private void Chip(string title, string glyph, string? category)
    {
        // Comparing with == also makes the "All" chip selected when both values are null.
        var selected = _libCategory == category;
        var border = new Border
        {
            Child = Label(glyph, title, 13, Palette.Primary),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = Cursors.Hand,
            Background = selected ? new SolidColorBrush(Color.FromArgb(0x33, 0x4C, 0xC2, 0xFF)) : Palette.Card,
            BorderBrush = selected ? Palette.Accent : Palette.Hairline,
            BorderThickness = new Thickness(1)
        };
        AutomationProperties.SetName(border, title + " category");
        // The click sets the filter and then rebuilds everything, including the chips, so the
        // clicked border is replaced by a new one with the selected styling.
        border.MouseLeftButtonUp += (_, _) => { _libCategory = category; RefreshLibrary(); };
        _chips.Children.Add(border);
    }

    private void RefreshLibrary()
    {
        RebuildChips();
        // Maps the segmented index to an OS key, with "All" becoming null. For example, index 2
        // gives "macos".
        var os = _os.SelectedIndex switch { 1 => "linux", 2 => "macos", 3 => "windows", _ => null };
        // Null OS and null category stand for the "All" choices; CommandLibrary does the
        // filtering.
        var entries = CommandLibrary.Entries(os, _libCategory, _libSearch.Text).ToList();
        _libNoMatch.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Unlike the saved list, the library hides its ScrollViewer when empty and shows only the
        // no-match message.
        _libScroll.Visibility = entries.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        _libList.Children.Clear();
        foreach (var entry in entries) _libList.Children.Add(Card(entry));
    }

    /// <summary>
    /// Small rounded outline label used for the category, OS and "Changes system" tags on a card.
    /// </summary>
    private static Border Badge(string glyph, string text)
    {
        return new Border
        {
            Child = Label(glyph, text, 11, Palette.Secondary),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(8, 0, 0, 0),
            BorderBrush = Palette.Hairline,
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private UIElement Card(LibraryCommand entry)
    {
        // Counts as added when any saved snippet has the exact same command text, whatever its
        // name. Editing a saved copy's command makes the card offer "Add" again.
        var added = _repo.Snippets.Any(s => s.Command == entry.Command);

        var panel = new StackPanel();

        // Title row: name on the left, the "Add to commands" / "Added" action on the right.
        var top = new DockPanel();
        var add = new Wpf.Ui.Controls.Button
        {
            Content = added ? "Added" : "Add to commands",
            Icon = new Wpf.Ui.Controls.SymbolIcon(added ? Wpf.Ui.Controls.SymbolRegular.Checkmark20 : Wpf.Ui.Controls.SymbolRegular.Add20, 14),
            IsEnabled = !added
        };
        AutomationProperties.SetName(add, added ? entry.Title + " is in your commands" : "Add " + entry.Title + " to your commands");
        // Saves the entry under its display category title, which matches the built-in titles
        // offered by CommandCategories. Because the library is visible, the collection handler
        // refreshes it and this card comes back as "Added".
        add.Click += (_, _) => _repo.UpsertSnippet(new Snippet
        {
            Name = entry.Title,
            Command = entry.Command,
            Category = entry.CategoryTitle,
            Note = entry.Explanation
        });
        DockPanel.SetDock(add, Dock.Right);

        // Copy the command without saving it.
        var copy = new Wpf.Ui.Controls.Button
        {
            Icon = new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Copy20, 14),
            Appearance = Wpf.Ui.Controls.ControlAppearance.Transparent,
            ToolTip = "Copy command",
            Margin = new Thickness(0, 0, 4, 0)
        };
        AutomationProperties.SetName(copy, "Copy " + entry.Title + " command");
        copy.Click += (_, _) =>
        {
            try
            {
                Clipboard.SetText(entry.Command);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Another app holds the clipboard open; ignore and let the user retry.
            }
        };
        // Both buttons dock right in insertion order, so add is rightmost with copy to its left.
        // The title row, added last, fills the remaining width.
        DockPanel.SetDock(copy, Dock.Right);
        top.Children.Add(add);
        top.Children.Add(copy);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        titleRow.Children.Add(new TextBlock { Text = entry.Title, FontWeight = FontWeights.SemiBold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        titleRow.Children.Add(Badge(CategoryGlyph(entry.Category), entry.CategoryTitle));
        // OS keys other than the three listed fall back to the same glyph as "macos".
        titleRow.Children.Add(Badge(entry.Os switch { "macos" => "\uE7F8", "linux" => "\uE756", "windows" => "\uE7F4", _ => "\uE7F8" }, entry.OsTitle));
        // Only entries flagged as Changes get the extra "Changes system" badge.
        if (entry.Changes)
        {
            titleRow.Children.Add(Badge("\uE7BA", "Changes system"));
        }
        top.Children.Add(titleRow);
        panel.Children.Add(top);

        var explanation = Secondary(entry.Explanation);
        explanation.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(explanation);

        // Read-only but selectable, so natural drag/trackpad scrolling works for long commands.
        var commandText = Selectable(entry.Command, 13, true, Palette.Primary);
        var bubble = new Border
        {
            Child = commandText,
            Background = Palette.Panel,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 8, 0, 0)
        };
        panel.Children.Add(bubble);
        // Entries that need editing get a reminder that the placeholder must be replaced after the
        // command is saved.
        if (entry.NeedsEditing)
        {
            var hint = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            hint.Children.Add(Label("\uE70F", "Replace the <placeholder> after adding.", 12, Palette.Secondary));
            panel.Children.Add(hint);
        }

        // Wraps the card content in a rounded, bordered panel; its bottom margin spaces the
        // stacked cards.
        return new Border
        {
            Child = panel,
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 10),
            CornerRadius = new CornerRadius(12),
            Background = Palette.Card,
            BorderBrush = Palette.Hairline,
            BorderThickness = new Thickness(1)
        };
    }
}
