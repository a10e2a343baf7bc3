// A stand-in for the WPF-UI control library (Wpf.Ui); see Fluent.cs.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>
/// The symbols Torvono draws. Each value is the code point of the matching glyph in the Segoe
/// icon font; the size suffix only says which size the symbol was designed at.
/// </summary>
public enum SymbolRegular
{
    Add20 = 0xE710,
    Add24 = 0xE710,
    ArrowSwap24 = 0xE8AB,
    Checkmark20 = 0xE73E,
    ClipboardBulletListLtr24 = 0xE9D9,
    CodeBlock24 = 0xE943,
    Copy20 = 0xE8C8,
    Delete20 = 0xE74D,
    Delete24 = 0xE74D,
    Edit20 = 0xE70F,
    Edit24 = 0xE70F,
    Globe24 = 0xE774,
    Grid24 = 0xE80A,
    Key20 = 0xE8D7,
    Key24 = 0xE8D7,
    Play20 = 0xE768,
    Play24 = 0xE768,
    ShieldKeyhole24 = 0xE928,
    Stop24 = 0xE71A,
    TextBulletList24 = 0xE8FD,
    WeatherMoon24 = 0xE708,
    WeatherSunny24 = 0xE706,
}

/// <summary>A symbol drawn as a glyph of the Segoe icon font.</summary>
public sealed class SymbolIcon : System.Windows.Controls.TextBlock
{
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(default(SymbolRegular), (d, e) =>
                ((SymbolIcon)d).Text = ((char)(int)(SymbolRegular)e.NewValue).ToString()));

    public SymbolIcon()
    {
        FontFamily = Fluent.IconFont;
        VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// The icon fonts have one form of these symbols, so a filled symbol draws the same glyph.
    /// </summary>
    public SymbolIcon(SymbolRegular symbol, double fontSize = 14, bool filled = false) : this()
    {
        Symbol = symbol;
        FontSize = fontSize;
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }
}

/// <summary>An image shown as an icon, such as the app logo in the title bar.</summary>
public sealed class ImageIcon : System.Windows.Controls.Image
{
}
