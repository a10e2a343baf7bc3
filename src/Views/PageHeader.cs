using System.Windows;
using System.Windows.Controls;

namespace Torvono.Views;

/// <summary>
/// The top of a page: a large title with a wrapped subtitle under it on the left, and an optional
/// element (buttons, a mode switch) on the right.
/// </summary>
public sealed class PageHeader : Grid
{
    private readonly TextBlock _title = new() { FontSize = 24, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock _subtitle = new()
    {
        Foreground = Palette.Secondary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
    };
    private UIElement? _trailing;

    public PageHeader()
    {
        Margin = new Thickness(24, 20, 24, 10);
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        text.Children.Add(_title);
        text.Children.Add(_subtitle);
        Children.Add(text);
    }

    public string Title
    {
        get => _title.Text;
        set => _title.Text = value;
    }

    public string Subtitle
    {
        get => _subtitle.Text;
        set
        {
            _subtitle.Text = value;
            // An empty subtitle takes no room, so the title alone lines up with the trailing element.
            _subtitle.Visibility = value.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>Replaces the element on the right; null removes it.</summary>
    public UIElement? Trailing
    {
        get => _trailing;
        set
        {
            if (_trailing != null) Children.Remove(_trailing);
            _trailing = value;
            if (value == null) return;
            SetColumn(value, 1);
            Children.Add(value);
        }
    }
}
