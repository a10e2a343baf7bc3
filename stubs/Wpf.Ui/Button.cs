// A stand-in for the WPF-UI control library (Wpf.Ui); see Fluent.cs.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>How a <see cref="Button"/> is filled.</summary>
public enum ControlAppearance
{
    /// <summary>The accent fill, for the main action of a view or dialog.</summary>
    Primary,
    /// <summary>A faint fill with an outline, for the other actions.</summary>
    Secondary,
    /// <summary>No fill until the mouse is over it, for tool buttons.</summary>
    Transparent,
}

/// <summary>A Fluent button: an optional icon before its content, filled by its appearance.</summary>
public sealed class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(FrameworkElement), typeof(Button));

    public static readonly DependencyProperty AppearanceProperty =
        DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary, (d, _) => ((Button)d).ApplyAppearance()));

    private static readonly ControlTemplate Chrome = BuildTemplate();

    static Button()
    {
        // No theme style applies, so the text colour is inherited from the surface the button is on
        // rather than fixed by the system button style.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Button), new FrameworkPropertyMetadata(typeof(Button)));
    }

    public Button()
    {
        Template = Chrome;
        Padding = new Thickness(11, 5, 11, 6);
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
        BorderThickness = new Thickness(1);
        ApplyAppearance();
    }

    public FrameworkElement? Icon
    {
        get => (FrameworkElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    private void ApplyAppearance()
    {
        switch (Appearance)
        {
            case ControlAppearance.Primary:
                Background = BorderBrush = Fluent.Accent;
                Foreground = Fluent.OnAccent;
                break;
            case ControlAppearance.Transparent:
                Background = BorderBrush = System.Windows.Media.Brushes.Transparent;
                ClearValue(ForegroundProperty);
                break;
            default:
                Background = Fluent.Fill;
                BorderBrush = Fluent.Stroke;
                ClearValue(ForegroundProperty);
                break;
        }
    }

    /// <summary>
    /// Border and fill, a hover layer, then the icon and the content side by side. The icon part
    /// collapses without an icon, and loses its gap without content.
    /// </summary>
    private static ControlTemplate BuildTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border)) { Name = "Bd" };
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));

        var layers = new FrameworkElementFactory(typeof(Grid));
        var hover = new FrameworkElementFactory(typeof(Border)) { Name = "Hover" };
        hover.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        hover.SetValue(Border.BackgroundProperty, Fluent.Hover);
        hover.SetValue(VisibilityProperty, Visibility.Collapsed);
        layers.AppendChild(hover);

        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        row.SetValue(MarginProperty, new TemplateBindingExtension(PaddingProperty));
        row.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(HorizontalContentAlignmentProperty));
        row.SetValue(VerticalAlignmentProperty, new TemplateBindingExtension(VerticalContentAlignmentProperty));

        var icon = new FrameworkElementFactory(typeof(ContentPresenter)) { Name = "IconPart" };
        icon.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(IconProperty));
        icon.SetValue(MarginProperty, new Thickness(0, 0, 6, 0));
        icon.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        row.AppendChild(icon);

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        row.AppendChild(content);
        layers.AppendChild(row);
        border.AppendChild(layers);

        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        template.Triggers.Add(Set(IconProperty, null, new Setter(VisibilityProperty, Visibility.Collapsed, "IconPart")));
        template.Triggers.Add(Set(ContentProperty, null, new Setter(MarginProperty, new Thickness(0), "IconPart")));
        template.Triggers.Add(Set(IsMouseOverProperty, true, new Setter(VisibilityProperty, Visibility.Visible, "Hover")));
        template.Triggers.Add(Set(IsPressedProperty, true, new Setter(OpacityProperty, 0.8, "Bd")));
        template.Triggers.Add(Set(IsEnabledProperty, false, new Setter(OpacityProperty, 0.45, "Bd")));
        return template;
    }

    private static Trigger Set(DependencyProperty property, object? value, Setter setter)
    {
        var trigger = new Trigger { Property = property, Value = value };
        trigger.Setters.Add(setter);
        return trigger;
    }
}
