/*
 * Lays out children left to right in equal-width columns and wraps them into rows, working out the
 * column count again from the width on every pass. MeasureOverride gives each child the shared
 * column width and adds up the tallest child of each row. ArrangeOverride repeats the same column
 * math against the final width and places children row by row at their measured heights.
 */
using System.Windows;
using System.Windows.Controls;

namespace Torvono.Views;

/// <summary>
/// Grid that picks its column count from the available width, like HTML grid with
/// auto-fill: as many columns of at least MinItemWidth as will fit (minmax(min, 1fr)).
/// </summary>
public sealed class ResponsiveGrid : Panel
{
    public double MinItemWidth { get; set; } = 250;
    public double Spacing { get; set; } = 14;

    /// <summary>
    /// Counts columns as floor((width + Spacing) / (MinItemWidth + Spacing)); the extra Spacing is
    /// added because n columns have only n-1 gaps. For example, a width of 800 gives floor(814 /
    /// 264) = 3. An unbounded width, or one narrower than a single item, gives 1.
    /// </summary>
    private int Columns(double width) =>
        double.IsInfinity(width) ? 1 : Math.Max(1, (int)Math.Floor((width + Spacing) / (MinItemWidth + Spacing)));

    protected override Size MeasureOverride(Size available)
    {
        var columns = Columns(available.Width);
        // Each column gets an equal share of the width left after the gaps: 800 wide with 3
        // columns gives (800 - 28) / 3 ≈ 257.3. An unbounded width falls back to MinItemWidth.
        var width = double.IsInfinity(available.Width)
            ? MinItemWidth
            : (available.Width - (columns - 1) * Spacing) / columns;
        double height = 0;

        for (var row = 0; row < InternalChildren.Count; row += columns)
        {
            double rowHeight = 0;

            for (var col = 0; col < columns && row + col < InternalChildren.Count; col++)
            {
                InternalChildren[row + col].Measure(new Size(width, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, InternalChildren[row + col].DesiredSize.Height);
            }
            // Spacing goes only between rows. With 5 children in 3 columns, row 0 adds it because
            // 3 < 5, and row 3 does not because 6 < 5 fails.
            height += rowHeight + (row + columns < InternalChildren.Count ? Spacing : 0);
        }
        return new Size(double.IsInfinity(available.Width) ? width : available.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columns = Columns(finalSize.Width);
        var width = (finalSize.Width - (columns - 1) * Spacing) / columns;
        double y = 0;

        for (var row = 0; row < InternalChildren.Count; row += columns)
        {
            double rowHeight = 0;

            for (var col = 0; col < columns && row + col < InternalChildren.Count; col++)
            {
                var child = InternalChildren[row + col];

                // Children are placed at their own measured height and are not stretched to the
                // height of the row's tallest child.
                child.Arrange(new Rect(col * (width + Spacing), y, width, child.DesiredSize.Height));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            }
            y += rowHeight + Spacing;
        }
        return finalSize;
    }
}
