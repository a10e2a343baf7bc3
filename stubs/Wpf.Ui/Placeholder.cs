// A stand-in for the WPF-UI control library (Wpf.Ui); see Fluent.cs.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>
/// Draws a box's placeholder text over it, dimmed, while the box is empty and shown. As an adorner
/// it leaves the box's own template and look alone.
/// </summary>
internal sealed class Placeholder : Adorner
{
    private readonly Control _box;
    private readonly Func<bool> _isEmpty;
    private string _text = "";

    public Placeholder(Control box, Func<bool> isEmpty) : base(box)
    {
        _box = box;
        _isEmpty = isEmpty;
        IsHitTestVisible = false;
        // The adorner layer is known only once the box is in a window, and a moved box gets another.
        box.Loaded += (_, _) =>
        {
            if (VisualTreeHelper.GetParent(this) == null) AdornerLayer.GetAdornerLayer(box)?.Add(this);
        };
        box.Unloaded += (_, _) => (VisualTreeHelper.GetParent(this) as AdornerLayer)?.Remove(this);
        // An adorner stays drawn when its box is hidden, so it checks again whenever that changes.
        box.IsVisibleChanged += (_, _) => InvalidateVisual();
    }

    public string Text
    {
        get => _text;
        set
        {
            _text = value;
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_text.Length == 0 || !_box.IsVisible || !_isEmpty()) return;
        // The box's text starts inside its border and padding, after the two-pixel caret margin.
        var left = _box.BorderThickness.Left + _box.Padding.Left + 2;
        var top = _box.BorderThickness.Top + _box.Padding.Top;
        var width = _box.ActualWidth - left - _box.BorderThickness.Right - _box.Padding.Right - 2;
        if (width <= 0) return;
        var text = new FormattedText(_text, CultureInfo.CurrentUICulture, _box.FlowDirection,
            new Typeface(_box.FontFamily, _box.FontStyle, _box.FontWeight, _box.FontStretch),
            _box.FontSize, _box.Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = width,
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
        };
        drawingContext.PushOpacity(0.55);
        drawingContext.DrawText(text, new Point(left, top));
        drawingContext.Pop();
    }
}
