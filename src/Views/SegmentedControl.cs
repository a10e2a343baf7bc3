/*
 * Builds a single-row strip of toggle buttons in a uniform grid, where one button is checked once
 * any button exists. Add appends a button whose click writes its own position into SelectedIndex.
 * That setter rewrites every button's checked state and raises SelectionChanged only when the
 * index actually moves. SetIcons and Describe change existing buttons by position, so they only
 * reach buttons that have already been added.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Torvono.Views;

/// <summary>
/// Row of mutually exclusive toggle buttons sharing one background - the
/// WinUI 3 NavigationView PaneDisplayMode selector. ToggleButton already
/// provides keyboard focus, a checked state, and UIA Toggle/ToggleState.
/// </summary>
public sealed class SegmentedControl : Border
{
    public event Action? SelectionChanged;

    private readonly UniformGrid _grid = new() { Rows = 1 };
    private readonly List<ToggleButton> _buttons = [];
    /// <summary>
    /// Stays at -1 until the first Add selects index 0.
    /// </summary>
    private int _selected = -1;

    public SegmentedControl()
    {
        // Translucent white fill behind all segments. Each button is transparent, so this fill
        // shows through unless a template trigger paints over it.
        Background = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255));
        CornerRadius = new CornerRadius(7);
        Padding = new Thickness(2);
        Child = _grid;
    }

    public SegmentedControl(params object[] items) : this()
    {
        foreach (var item in items)
            Add(item);
    }

    public void Add(object content)
    {
        // Captured before the list grows, so each click handler keeps its own zero-based position.
        var index = _buttons.Count;
        var button = new ToggleButton
        {
            Content = content,
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
            Foreground = Palette.Primary,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Template = ButtonTemplate()
        };
        button.Click += (_, _) => SelectedIndex = index;
        _buttons.Add(button);
        _grid.Children.Add(button);

        // The first button added becomes selected. Through the params constructor this happens
        // before anyone can subscribe, so no listener hears that change.
        if (_buttons.Count == 1)
            SelectedIndex = 0;
    }

    public void SetIcons(params SymbolRegular[] symbols)
    {
        // Symbols beyond the button count are ignored, and buttons beyond the symbol count keep
        // their existing content.
        var count = Math.Min(symbols.Length, _buttons.Count);

        for (var i = 0; i < count; i++)
            _buttons[i].Content = new SymbolIcon(symbols[i], 16);
    }

    public void Describe(int index, string name)
    {
        _buttons[index].ToolTip = name;
        AutomationProperties.SetName(_buttons[index], name);
    }

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // Out-of-range indexes, including -1, are silently ignored, so this setter cannot
            // clear the selection.
            if (value < 0 || value >= _buttons.Count)
                return;

            var changed = value != _selected;

            _selected = value;

            // A click has already toggled the clicked button, so every IsChecked is rewritten
            // here. Without this, clicking the selected segment again would leave nothing checked.
            for (var i = 0; i < _buttons.Count; i++)
                _buttons[i].IsChecked = i == value;
            if (changed)
                SelectionChanged?.Invoke();
        }
    }

    /// <summary>WinUI-style fill: hover tint, selected slightly lighter.</summary>
    private static ControlTemplate ButtonTemplate()
    {
        // Named so the triggers below can target this Border's background.
        var root = new FrameworkElementFactory(typeof(Border)) { Name = "Bd" };

        root.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        // Padding is bound to the button's own Padding, which Add sets, so the template honours
        // it.
        root.SetBinding(Border.PaddingProperty,
            new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });

        var content = new FrameworkElementFactory(typeof(ContentPresenter));

        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        root.AppendChild(content);

        var template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = root };

        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };

        hover.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)), "Bd"));
        template.Triggers.Add(hover);

        // Added after the hover trigger, so when both apply to the same property the selected fill
        // wins over the hover tint.
        var selected = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };

        selected.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(74, 74, 78)), "Bd"));
        template.Triggers.Add(selected);
        return template;
    }
}
