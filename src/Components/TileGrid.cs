/*
 * A panel that places children in equal columns, each exactly the free width divided by the column
 * count. The row height comes either from a fixed value or from the tile width. Measure and
 * arrange work out the same columns separately from their own widths.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Gardanor.Theme;

namespace Gardanor.Components;

/// <summary>
/// Child tiles laid out to fill the row evenly: the column count follows the width and every
/// tile is exactly width/columns wide. A flex wrap
/// puts the remainder space in the last column instead of spreading it across every column.
/// </summary>
public sealed partial class TileGrid : Panel
{
	public double MinTileWidth { get; set; } = 220;
	public double TileHeight { get; set; } = 150;
	public double Gap { get; set; } = 14;
	public double Ratio { get; set; }
	/// <summary>
	/// When Ratio is above 0, the row height is the tile width times Ratio plus Extra; otherwise it
	/// is TileHeight.
	/// </summary>
	public double Extra { get; set; }

	double RowHeight(double tile) => Ratio > 0 ? tile * Ratio + Extra : TileHeight;

	/// <summary>
	/// Counts how many minimum-width tiles, each with a gap, fit in the width. At 700: 714 / 234
	/// gives 3 columns, each (700 - 28) / 3 = 224 wide.
	/// </summary>
	int Columns(double width) => Math.Max(1, (int)((width + Gap) / (MinTileWidth + Gap)));

	protected override Size MeasureOverride(Size available)
	{
		// An unbounded width falls back to a single minimum-width tile.
		double width = double.IsInfinity(available.Width) ? MinTileWidth : available.Width;
		int columns = Columns(width);
		double tile = (width - Gap * (columns - 1)) / columns;
		double height = RowHeight(tile);
		foreach (var child in Children) child.Measure(new Size(tile, height));
		// This is a ceiling division, so a partly filled last row still counts as a row.
		int rows = (Children.Count + columns - 1) / columns;
		return new Size(width, rows == 0 ? 0 : rows * height + (rows - 1) * Gap);
	}

	protected override Size ArrangeOverride(Size final)
	{
		int columns = Columns(final.Width);
		double tileWidth = (final.Width - Gap * (columns - 1)) / columns;
		double tileHeight = RowHeight(tileWidth);
		for (int i = 0; i < Children.Count; i++)
		{
			int row = i / columns, col = i % columns;
			Children[i].Arrange(new Windows.Foundation.Rect(col * (tileWidth + Gap), row * (tileHeight + Gap), tileWidth, tileHeight));
		}
		return final;
	}
}
