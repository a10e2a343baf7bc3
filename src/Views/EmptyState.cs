/*
 * Builds a centred placeholder stack: a large icon-font glyph, a semibold title and a centred,
 * wrapped message at most 380 pixels wide. It matches the empty state built by hand in the command
 * panel, but with a slightly larger title and a wider message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Torvono.Views;

public sealed class EmptyState : StackPanel {
    public EmptyState(string glyph, string title, string message) {
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        Children.Add(new TextBlock {
            Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 34,
            Foreground = Palette.Secondary, HorizontalAlignment = HorizontalAlignment.Center
        });
        Children.Add(new TextBlock {
            Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 4)
        });
        Children.Add(new TextBlock {
            Text = message, Foreground = Palette.Secondary, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, MaxWidth = 380
        });
    }
}
