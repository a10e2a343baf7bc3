using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Torvono.Models;

namespace Torvono.Views;

/// <summary>
/// A small rounded badge for a host: a glyph of the Segoe icon font on a colour that tells the
/// system apart. No image files are involved, so it scales to any size.
/// </summary>
public static class HostIcon
{
    public static FrameworkElement Create(Host host, double size)
    {
        var (glyph, color) = Pick(host);
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 4),
            Background = new SolidColorBrush(color),
            Child = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = size * 0.55,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    /// <summary>
    /// The OS id the server reported decides first. A host never reached yet has none, so its
    /// protocol (and the OS chosen in the editor) stands in: Remote Desktop means Windows, SSH a
    /// terminal. The glyphs match the OS badges of the command library.
    /// </summary>
    private static (string Glyph, Color Color) Pick(Host host) => host.OsID switch
    {
        "ubuntu" => (Terminal, Color.FromRgb(0xE9, 0x54, 0x20)),
        "debian" => (Terminal, Color.FromRgb(0xA8, 0x00, 0x30)),
        "fedora" => (Terminal, Color.FromRgb(0x29, 0x41, 0x72)),
        "rhel" or "centos" or "rocky" or "almalinux" => (Terminal, Color.FromRgb(0xCC, 0x00, 0x00)),
        "arch" => (Terminal, Color.FromRgb(0x17, 0x93, 0xD1)),
        "alpine" => (Terminal, Color.FromRgb(0x0D, 0x59, 0x7F)),
        "opensuse-leap" or "opensuse-tumbleweed" or "sles" => (Terminal, Color.FromRgb(0x30, 0xBA, 0x78)),
        "raspbian" => (Terminal, Color.FromRgb(0xC5, 0x1A, 0x4A)),
        "macos" => (Mac, Color.FromRgb(0x55, 0x55, 0x5A)),
        "windows" => (Windows, Color.FromRgb(0x00, 0x78, 0xD4)),
        "" when host.Protocol == HostProtocol.Rdp || host.Os == HostOS.Windows => (Windows, Color.FromRgb(0x00, 0x78, 0xD4)),
        _ => (Terminal, Color.FromRgb(0x3A, 0x3A, 0x3C)),
    };

    private const string Terminal = "\uE756";
    private const string Mac = "\uE7F8";
    private const string Windows = "\uE7F4";
}
