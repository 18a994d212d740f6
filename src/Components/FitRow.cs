/*
 * FitRow lays its children out from left to right with Gap between them. Any child that would
 * cross the right edge gets no space at all, and so does every child after it, so no chip is ever
 * cut.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Gardanor.Components;

/// <summary>
/// A row that proves fit before arranging: a chip either sits whole or does not render.
/// </summary>
public sealed class FitRow : Panel
{
    public double Gap { get; set; } = 6;

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        double width = 0, height = 0;
        foreach (var child in Children)
        {
            child.Measure(new Windows.Foundation.Size(double.PositiveInfinity, available.Height));
            var next = child.DesiredSize.Width;
            // Measuring stops at the first child that overflows. At a width of 100 with three
            // 40-wide children and a gap of 6, it reports 86 wide, since the trailing gap is
            // removed at the end.
            if (width + next > available.Width) break;
            width += next + Gap;
            height = Math.Max(height, child.DesiredSize.Height);
        }
        return new Windows.Foundation.Size(Math.Max(0, width - Gap), height);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        double x = 0;
        bool fits = true;
        foreach (var child in Children)
        {
            var next = child.DesiredSize.Width;
            fits = fits && x + next <= final.Width;
            child.Arrange(fits ? new Windows.Foundation.Rect(x, 0, next, child.DesiredSize.Height)
                               : new Windows.Foundation.Rect(0, 0, 0, 0));
            x += next + Gap;
        }
        return final;
    }
}
