// A stand-in for the WPF-UI control library (Wpf.Ui); see Fluent.cs.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Wpf.Ui.Controls;

/// <summary>A ring of the accent colour that spins while the wait has no known length.</summary>
public sealed class ProgressRing : FrameworkElement
{
    public static readonly DependencyProperty IsIndeterminateProperty =
        DependencyProperty.Register(nameof(IsIndeterminate), typeof(bool), typeof(ProgressRing),
            new PropertyMetadata(false, (d, _) => ((ProgressRing)d).Spin()));

    private const double Diameter = 32, Stroke = 3;
    private readonly RotateTransform _turn = new();

    public ProgressRing()
    {
        RenderTransform = _turn;
        RenderTransformOrigin = new Point(0.5, 0.5);
        // A hidden ring stops turning, so a collapsed card costs no frames.
        IsVisibleChanged += (_, _) => Spin();
    }

    public bool IsIndeterminate
    {
        get => (bool)GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(Diameter, Diameter);

    protected override void OnRender(DrawingContext drawingContext)
    {
        var radius = (Math.Min(ActualWidth, ActualHeight) - Stroke) / 2;
        if (radius <= 0) return;
        var centre = new Point(ActualWidth / 2, ActualHeight / 2);
        // Three quarters of a circle, clockwise from the top round to the left.
        var arc = new StreamGeometry();
        using (var context = arc.Open())
        {
            context.BeginFigure(new Point(centre.X, centre.Y - radius), false, false);
            context.ArcTo(new Point(centre.X - radius, centre.Y), new Size(radius, radius), 0,
                true, SweepDirection.Clockwise, true, false);
        }
        arc.Freeze();
        var pen = new Pen(Fluent.Accent, Stroke) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        drawingContext.DrawGeometry(null, pen, arc);
    }

    private void Spin()
    {
        var turning = IsIndeterminate && IsVisible
            ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever }
            : null;
        _turn.BeginAnimation(RotateTransform.AngleProperty, turning);
    }
}
