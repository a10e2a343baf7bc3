/*
 * Builds a side panel that lists saved command snippets as clickable cards, grouped by category,
 * with a text filter and two header buttons that raise OpenCommands. Each change funnels into
 * Rebuild, which throws away and recreates every card. A change can be a new Snippets collection,
 * an item added or removed in it, a connection change through SetConnected, or typing in the
 * filter. Cards are enabled only while connected. Clicking one raises Send with its snippet, and
 * whoever handles that event decides what sending does.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using Torvono.Models;

namespace Torvono.Views;

public sealed class CommandPanel : UserControl {
    private readonly StackPanel _list = new StackPanel();
    private readonly ScrollViewer _scroll;
    private readonly Wpf.Ui.Controls.TextBox _filter = new Wpf.Ui.Controls.TextBox { PlaceholderText = "Filter commands" };
    private readonly TextBlock _hint = new TextBlock();
    private readonly StackPanel _empty = new StackPanel();
    /// <summary>
    /// The collection currently being watched. The Snippets setter moves the CollectionChanged
    /// subscription, so only this collection triggers Rebuild.
    /// </summary>
    private ObservableCollection<Snippet>? _snippets;
    /// <summary>
    /// Holds the last SetConnected value. Rebuild reads it to hide the hint, and Card reads it to
    /// enable cards and pick their tooltips.
    /// </summary>
    private bool _connected;
    public event Action<Snippet>? Send;
    /// <summary>
    /// Raised with false from the gear button and with true from the library button.
    /// </summary>
    public event Action<bool>? OpenCommands;

    public CommandPanel() {
        Background = Palette.Panel;
        var root = new DockPanel { Margin = new Thickness(14) };

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var gear = IconButton("\uE713", "Create and edit commands", "Manage commands");
        var browse = IconButton("\uE82D", "Browse the command library (Linux, macOS, Docker, Kubernetes...)", "Browse command library");
        gear.Click += (_, _) => OpenCommands?.Invoke(false);
        browse.Click += (_, _) => OpenCommands?.Invoke(true);
        // Both buttons dock right before the title is added, so the title, added last, fills the
        // remaining header width. Browse is docked after gear, so it sits to the left of gear.
        DockPanel.SetDock(gear, Dock.Right);
        DockPanel.SetDock(browse, Dock.Right);
        head.Children.Add(gear);
        head.Children.Add(browse);
        head.Children.Add(new TextBlock {
            Text = "Command", FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Primary, VerticalAlignment = VerticalAlignment.Center
        });
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        _hint.Text = "Connect to the host to send commands.";
        _hint.Foreground = Palette.Secondary;
        _hint.TextWrapping = TextWrapping.Wrap;
        _hint.Margin = new Thickness(0, 0, 0, 10);
        DockPanel.SetDock(_hint, Dock.Top);
        root.Children.Add(_hint);

        _filter.Margin = new Thickness(0, 0, 0, 8);
        // Every keystroke rebuilds the whole list; there is no delay or batching.
        _filter.TextChanged += (_, _) => Rebuild();
        AutomationProperties.SetName(_filter, "Filter commands");
        DockPanel.SetDock(_filter, Dock.Top);
        root.Children.Add(_filter);

        // Shown in place of the (empty) filter box and list, which are hidden then.
        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.VerticalAlignment = VerticalAlignment.Center;
        _empty.Margin = new Thickness(0, 40, 0, 0);
        _empty.Children.Add(new TextBlock {
            Text = "\uE943", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 34,
            Foreground = Palette.Secondary, HorizontalAlignment = HorizontalAlignment.Center
        });
        _empty.Children.Add(new TextBlock {
            Text = "No commands", FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Primary, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 4)
        });
        _empty.Children.Add(new TextBlock {
            Text = "Use the library button to pick ready-made commands, or the gear button to create your own.",
            Foreground = Palette.Secondary, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, MaxWidth = 240
        });

        _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list };
        // Both this and _empty are added without a dock. Rebuild collapses one of them so that
        // only the other is visible.
        root.Children.Add(_scroll);
        root.Children.Add(_empty);
        Content = root;
        // The initial build shows the hint and the empty state before any Snippets or SetConnected
        // call arrives.
        Rebuild();
    }

    /// <summary>
    /// Makes a flat, borderless glyph button. The tip is the hover tooltip, and the name is the
    /// automation name used by screen readers, since the glyph itself has no readable text.
    /// </summary>
    private static Button IconButton(string glyph, string tip, string name) {
        var b = new Button {
            Content = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = Palette.Secondary, Padding = new Thickness(8, 4, 8, 4),
            Cursor = Cursors.Hand, ToolTip = tip
        };
        AutomationProperties.SetName(b, name);
        return b;
    }

    public ObservableCollection<Snippet>? Snippets {
        get => _snippets;
        set {
            // Detaching first means a collection that is no longer shown stops rebuilding this
            // panel. It also means assigning the same collection again leaves exactly one
            // subscription, not two.
            if (_snippets != null) _snippets.CollectionChanged -= OnChanged;
            _snippets = value;
            if (_snippets != null) _snippets.CollectionChanged += OnChanged;
            // Rebuilds even when value is null, which shows the empty state.
            Rebuild();
        }
    }

    private void OnChanged(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Rebuild();

    /// <summary>
    /// A rebuild is needed because each card's enabled state and tooltip are fixed when the card is
    /// created.
    /// </summary>
    public void SetConnected(bool connected) { _connected = connected; Rebuild(); }

    public void FocusFilter() => _filter.Focus();

    private void Rebuild() {
        _hint.Visibility = _connected ? Visibility.Collapsed : Visibility.Visible;
        // Takes a snapshot as a list; a null collection is treated as empty.
        var all = _snippets?.ToList() ?? new List<Snippet>();
        var anySaved = all.Count > 0;
        _empty.Visibility = anySaved ? Visibility.Collapsed : Visibility.Visible;
        // The filter box and list hide only when nothing is saved at all. A filter that matches
        // nothing leaves them visible with an empty list, not the empty state.
        _filter.Visibility = _scroll.Visibility = anySaved ? Visibility.Visible : Visibility.Collapsed;
        _list.Children.Clear();
        // The text is trimmed, so a filter of only spaces shows everything.
        var q = _filter.Text.Trim();

        // A snippet matches when the query appears, case-insensitively under the current culture,
        // in its name, command, category or note. For example, "dock" matches a snippet whose
        // category is "Docker".
        var matches = q.Length == 0 ? all : all.Where(s =>
            Has(s.Name, q) || Has(s.Command, q) || Has(s.Category, q) || Has(s.Note, q)).ToList();

        // Groups by trimmed category with the default case-sensitive key comparison, so " Docker"
        // and "Docker" share a group but "docker" does not. Ordering by Key.Length == 0 puts false
        // before true, so the blank category goes last. The rest sort case-insensitively: keys
        // "docker", "" and "Apt" give Apt, docker, Uncategorized.
        foreach (var g in matches.GroupBy(s => s.Category.Trim())
                                .OrderBy(g => g.Key.Length == 0).ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)) {
            _list.Children.Add(new TextBlock {
                Text = g.Key.Length == 0 ? "Uncategorized" : g.Key, FontSize = 12,
                FontWeight = FontWeights.SemiBold, Foreground = Palette.Secondary,
                Margin = new Thickness(0, 8, 0, 4)
            });
            // Cards within a group keep the order they have in the collection.
            foreach (var s in g)
                _list.Children.Add(Card(s));
        }
    }

    /// <summary>
    /// A culture-aware, case-insensitive substring test. An empty query never reaches it because
    /// the empty case short-circuits in Rebuild.
    /// </summary>
    private static bool Has(string text, string q) => text.Contains(q, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Builds one card: the name with a glyph on the right, an optional note, and the command in a
    /// monospace font. Note and command are capped at 32 pixels tall and cut off with an ellipsis.
    /// </summary>
    private UIElement Card(Snippet s) {
        var stack = new StackPanel();
        var headRow = new DockPanel();
        // The glyph depends on NeedsEditing, the same flag that chooses between the two connected
        // tooltips below.
        var bolt = new TextBlock {
            Text = s.NeedsEditing ? "\uE70F" : "\uE724",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 12, Foreground = Palette.Secondary, VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(bolt, Dock.Right);
        headRow.Children.Add(bolt);
        headRow.Children.Add(new TextBlock {
            Text = s.Name, FontWeight = FontWeights.Medium, Foreground = Palette.Primary,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        stack.Children.Add(headRow);
        if (s.Note.Length > 0)
            stack.Children.Add(new TextBlock {
                Text = s.Note, FontSize = 12, Foreground = Palette.Secondary,
                TextWrapping = TextWrapping.Wrap, MaxHeight = 32, TextTrimming = TextTrimming.CharacterEllipsis
            });
        stack.Children.Add(new TextBlock {
            Text = s.Command, FontSize = 12, Foreground = Palette.Secondary,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            TextWrapping = TextWrapping.Wrap, MaxHeight = 32, TextTrimming = TextTrimming.CharacterEllipsis
        });

        // The tooltip checks the disconnected case first, then NeedsEditing, giving three possible
        // texts.
        var card = new Button {
            Content = stack, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 4),
            Background = Palette.Card, BorderBrush = Palette.Hairline,
            BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
            IsEnabled = _connected,
            ToolTip = !_connected ? "Connect first"
                : s.NeedsEditing ? "Types the command without Enter so you can fill in the <placeholders>"
                : "Send to terminal and run",
            Template = CardTemplate()
        };
        // WPF shows no tooltip on a disabled control by default, so without this the "Connect
        // first" tip would never appear.
        ToolTipService.SetShowOnDisabled(card, true);
        // Combines verb, name and note, for example "Send command Restart nginx" followed by the
        // note text.
        AutomationProperties.SetName(card, $"{(s.NeedsEditing ? "Type" : "Send")} command {s.Name} {s.Note}");
        // The lambda captures this snippet, so the event carries the same object that is in the
        // collection.
        card.Click += (_, _) => Send?.Invoke(s);
        return card;
    }

    /// <summary>
    /// Replaces the default button chrome with a rounded Border. The border's background, border
    /// brush, thickness and padding are bound to the button's own properties, so the values set in
    /// Card still take effect. Card builds a fresh template for each card.
    /// </summary>
    private static ControlTemplate CardTemplate() {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
        // The name lets the trigger setters below target this border.
        border.Name = "Bd";
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        var t = new ControlTemplate(typeof(Button)) { VisualTree = border };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // While hovered, the border takes the accent brush, overriding the hairline brush bound
        // from the button.
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, Palette.Accent, "Bd"));
        t.Triggers.Add(hover);
        var off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // A disabled card, which is every card while disconnected, is drawn at half opacity.
        off.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5, "Bd"));
        t.Triggers.Add(off);
        return t;
    }
}
