using System.Windows.Media;

namespace Torvono.Views;

/// <summary>
/// The brushes the views draw with, for the app's dark theme. They are frozen, so one instance can
/// be shared by every control and read from any thread.
/// </summary>
public static class Palette
{
    public static readonly SolidColorBrush Primary = Make(0xFF, 0xFF, 0xFF, 0xFF);
    public static readonly SolidColorBrush Secondary = Make(0xFF, 0x9A, 0x9A, 0xA0);
    public static readonly SolidColorBrush Accent = Make(0xFF, 0x4C, 0xC2, 0xFF);
    public static readonly SolidColorBrush Green = Make(0xFF, 0x6C, 0xCB, 0x5F);
    public static readonly SolidColorBrush Red = Make(0xFF, 0xFF, 0x6B, 0x6B);
    public static readonly SolidColorBrush Orange = Make(0xFF, 0xFF, 0xA4, 0x3D);
    /// <summary>Side panels, a step darker than the cards they hold.</summary>
    public static readonly SolidColorBrush Panel = Make(0xFF, 0x1C, 0x1C, 0x1E);
    public static readonly SolidColorBrush Card = Make(0xFF, 0x2C, 0x2C, 0x2E);
    /// <summary>Thin borders and dividers: white at low opacity, so it shows on any of the fills.</summary>
    public static readonly SolidColorBrush Hairline = Make(0x24, 0xFF, 0xFF, 0xFF);
    /// <summary>The empty part of a usage bar.</summary>
    public static readonly SolidColorBrush Track = Make(0xFF, 0x3A, 0x3A, 0x3C);

    static SolidColorBrush Make(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }
}
