/*
 * Arranges five ranked feature tiles as a bento grid, switching between a narrow stacked layout
 * and a wide layout at a width of 672. SetItems stores the list and forces a rebuild. After that,
 * size changes rebuild the grid only when the narrow/wide choice flips. Slots past the end of the
 * list become skeleton tiles through FeatureTile.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Gardanor.Api;
using Gardanor.Play;

namespace Gardanor.Components;

public sealed partial class PopularBento : Grid
{
    private IReadOnlyList<MediaItem> items;
    /// <summary>
    /// Records which layout was last built; null forces the next Layout call to rebuild.
    /// </summary>
    private bool? compact;

    public PopularBento() => SizeChanged += (_, e) => Layout(e.NewSize.Width < 672);

    public void SetItems(IReadOnlyList<MediaItem> next)
    {
        items = next;
        compact = null;
        // Before the first measure ActualWidth is 0, so the wide layout is built until SizeChanged
        // reports the real width.
        Layout(ActualWidth > 0 && ActualWidth < 672);
    }

    private void Layout(bool small)
    {
        // The Children.Count check means an empty grid is always rebuilt, even when the size class
        // matches.
        if (compact == small && Children.Count > 0) return;
        compact = small;
        Children.Clear();
        RowDefinitions.Clear();
        ColumnDefinitions.Clear();
        RowSpacing = ColumnSpacing = 14;
        if (small)
        {
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(280) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(136) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(136) });
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition());
            // Narrow: the lead spans both columns of the 280 row, and tiles 2–5 fill the two 136
            // rows; for example, i=3 goes to row 2, column 1.
            Place(FeatureTile.Make(At(0), 1, lead: true, true), 0, 0, 1, 2);
            for (int i = 0; i < 4; i++)
                Place(FeatureTile.Make(At(i + 1), i + 2, false, true), 1 + i / 2, i % 2);
            return;
        }
        RowDefinitions.Add(new RowDefinition { Height = new GridLength(190) });
        RowDefinitions.Add(new RowDefinition { Height = new GridLength(190) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition());
        ColumnDefinitions.Add(new ColumnDefinition());
        // Wide: the lead spans both 190 rows in the double-width star column, and the rest fill a
        // 2x2 block; for example, i=2 goes to row 1, column 1.
        Place(FeatureTile.Make(At(0), 1, lead: true, false), 0, 0, 2, 1);
        for (int i = 0; i < 4; i++)
            Place(FeatureTile.Make(At(i + 1), i + 2, false, false), i / 2, 1 + i % 2);
    }

    private void Place(FrameworkElement element, int row, int column, int rowSpan = 1, int columnSpan = 1)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        Grid.SetRowSpan(element, rowSpan);
        Grid.SetColumnSpan(element, columnSpan);
        Children.Add(element);
    }

    /// <summary>
    /// Returns null past the end of the list or before SetItems, and FeatureTile renders that as a
    /// skeleton.
    /// </summary>
    private MediaItem At(int index) => items != null && index < items.Count ? items[index] : null;
}
