/*
 * Lays children left to right at their own size, separated by Gap, and starts a new line, Gap
 * lower, when the next child would pass the available width. Measure and arrange share one Layout
 * walk, so both make the same line breaks. The measure pass sizes each child with unbounded space
 * and returns the extent it covers. The arrange pass reuses those desired sizes to place each
 * child.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Gardanor.Components;

/// <summary>
/// A pill row with no scrolling and no stretching: the children keep their own width and
/// the row wraps onto as many lines as it takes.
/// </summary>
public sealed class WrapRow : Panel
{
    /// <summary>The gap between pills and between lines.</summary>
    public double Gap { get; set; } = 8;

    protected override Size MeasureOverride(Size available) => Layout(available.Width, false);

    protected override Size ArrangeOverride(Size final)
    {
        // Arranging reuses DesiredSize from the last measure and claims the whole final size.
        Layout(final.Width, true);
        return final;
    }

    Size Layout(double width, bool arrange)
    {
        double x = 0, y = 0, lineHeight = 0, extentX = 0;
        foreach (UIElement child in this.Children)
        {
            if (!arrange)
            {
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            }

            Size size = child.DesiredSize;
            // The x > 0 test puts the first child of a line in place even when it is wider than
            // the row. With width 100 and Gap 8, children 40, 40, 40 reach x 96 after two, and
            // 96+40 exceeds 100, so the third wraps.
            if (x > 0 && x + size.Width > width)
            {
                y += lineHeight + this.Gap;
                x = 0;
                lineHeight = 0;
            }

            if (arrange)
            {
                child.Arrange(new Rect(x, y, size.Width, size.Height));
            }

            x += size.Width + this.Gap;
            lineHeight = Math.Max(lineHeight, size.Height);
            // Subtracting the trailing Gap keeps the extent at the right edge of the last child.
            extentX = Math.Max(extentX, x - this.Gap);
        }

        // Under unbounded width this reports the widest line. The height is the last line's top
        // plus its tallest child, so no children gives 0x0.
        return new Size(double.IsInfinity(width) ? extentX : Math.Min(width, extentX), y + lineHeight);
    }
}
