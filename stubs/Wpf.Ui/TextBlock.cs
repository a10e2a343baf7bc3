// A stand-in for the WPF-UI control library (Wpf.Ui); see Fluent.cs.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>The emphasis of a <see cref="TextBlock"/>'s text.</summary>
public enum TextColor
{
    Primary,
    /// <summary>Dimmed, for labels and explanations beside the main text.</summary>
    Secondary,
}

/// <summary>A step of the Fluent type ramp.</summary>
public enum FontTypography
{
    Body,
    Subtitle,
}

/// <summary>A text block that takes its emphasis and size from the Fluent type ramp.</summary>
public sealed class TextBlock : System.Windows.Controls.TextBlock
{
    public static readonly DependencyProperty AppearanceProperty =
        DependencyProperty.Register(nameof(Appearance), typeof(TextColor), typeof(TextBlock),
            new PropertyMetadata(TextColor.Primary, (d, e) =>
                // Dimming keeps whatever colour the text inherits, as the program's own secondary text does.
                ((TextBlock)d).Opacity = (TextColor)e.NewValue == TextColor.Secondary ? 0.7 : 1));

    public static readonly DependencyProperty FontTypographyProperty =
        DependencyProperty.Register(nameof(FontTypography), typeof(FontTypography), typeof(TextBlock),
            new PropertyMetadata(FontTypography.Body, (d, e) => ((TextBlock)d).ApplyTypography((FontTypography)e.NewValue)));

    public TextColor Appearance
    {
        get => (TextColor)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    public FontTypography FontTypography
    {
        get => (FontTypography)GetValue(FontTypographyProperty);
        set => SetValue(FontTypographyProperty, value);
    }

    private void ApplyTypography(FontTypography typography)
    {
        (FontSize, FontWeight) = typography == FontTypography.Subtitle
            ? (20.0, FontWeights.SemiBold)
            : (14.0, FontWeights.Normal);
    }
}
