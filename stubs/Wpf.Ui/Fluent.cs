// A stand-in for the WPF-UI control library (Wpf.Ui), which no package registry here serves. It
// holds only the types and members Torvono uses, written from Torvono's own calls and built on
// plain WPF.
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls;

/// <summary>The colours and icon font of the dark Fluent look that the controls draw with.</summary>
internal static class Fluent
{
    /// <summary>The program draws its own glyphs with this list, so symbols match them.</summary>
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static readonly Brush Text = Frozen(Color.FromRgb(0xF3, 0xF3, 0xF3));
    public static readonly Brush Accent = Frozen(Color.FromRgb(0x00, 0x67, 0xC0));
    public static readonly Brush OnAccent = Brushes.White;

    // Grey at low alpha reads on both the dark window and the light list boxes a button can sit in.
    public static readonly Brush Fill = Frozen(Color.FromArgb(0x1A, 0x80, 0x80, 0x80));
    public static readonly Brush Stroke = Frozen(Color.FromArgb(0x40, 0x80, 0x80, 0x80));
    public static readonly Brush Hover = Frozen(Color.FromArgb(0x26, 0x80, 0x80, 0x80));

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
