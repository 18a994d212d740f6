/*
 * Draws the downloads shelf: a fixed header with a title and close button above a scrolling body
 * rebuilt from DownloadsList.Rows. The panel subscribes to the list only while loaded, and it
 * re-renders the whole body whenever Rows is reassigned. Render puts active rows first, then
 * finished rows under a heading whose Clear button calls ClearFinished. RowView builds each row
 * with a place icon, a title and status line, a progress bar for active rows, and a cancel or hide
 * button that calls DismissAsync.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Gardanor.Components;
using Gardanor.Theme;

namespace Gardanor.Downloads;

/// <summary>The Downloads shelf. Three sources, one list with a place
/// badge, errors inline on the row, and a dismiss ✕ per row.</summary>
public sealed class DownloadsPanel : Grid
{
    /// <summary>
    /// Icons for the place badge, chosen by the row's Where value in RowView.
    /// </summary>
    private const string ComputerGlyph = "\uE977";
    private const string DriveGlyph = "\uEDA2";
    private const string FolderGlyph = "\uE8B7";
    private readonly DownloadsList list;
    /// <summary>
    /// Scrolling is vertical only, so long titles are cut by the row text's ellipsis instead of
    /// being scrolled sideways.
    /// </summary>
    private readonly ScrollViewer scroller = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollMode = ScrollMode.Disabled,
    };

    public DownloadsPanel(DownloadsList list, Action close)
    {
        this.list = list;
        // Fixed width and capped height; the star row gives the scroller whatever height the
        // header leaves.
        Width = 400;
        MaxHeight = 520;
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RowDefinitions.Add(
            new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Grid { Padding = new Thickness(16, 14, 12, 8) };
        var title = Ui.Sans("Downloads", 15, 600);
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        var closeButton = Ui.Button(Ui.Icon(Ui.Glyph.Close, 11, Tokens.Brush("Fg2")),
            "IconButton", close, "Close");
        closeButton.Width = closeButton.Height = 28;
        closeButton.HorizontalAlignment = HorizontalAlignment.Right;
        AutomationPropertiesName(closeButton, "Close");
        header.Children.Add(closeButton);
        Children.Add(header);

        Grid.SetRow(scroller, 1);
        Children.Add(scroller);

        // The handler is attached only while the panel is in the visual tree, so an unloaded panel
        // stops redrawing on list changes; loading renders again to catch up on changes missed
        // meanwhile. The constructor renders once so content exists when the panel first appears.
        Loaded += (_, _) => { list.PropertyChanged += OnListChanged; Render(); };
        Unloaded += (_, _) => list.PropertyChanged -= OnListChanged;
        Render();
    }

    private static void AutomationPropertiesName(DependencyObject element, string name)
    {
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(element, name);
    }

    private void OnListChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a swapped Rows list triggers a redraw; ActiveCount notifications are ignored here.
        if (e.PropertyName == nameof(DownloadsList.Rows))
            Render();
    }

    private void Render()
    {
        var rows = list.Rows;
        // A fresh body is built on each call and replaces the scroller's content whole, so no old
        // row views are reused.
        var body = new StackPanel
        {
            Spacing = 4,
            Padding = new Thickness(8, 0, 8, 12),
        };
        // The empty message appears only when there are no rows at all; a list holding only
        // finished rows shows the heading instead.
        if (rows.Count == 0)
        {
            var empty = Ui.Text("Nothing downloading", "Meta", Tokens.Brush("Fg3"));
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Margin = new Thickness(0, 24, 0, 24);
            body.Children.Add(empty);
        }
        // Active rows keep the order Rows gives them and always come before the finished section.
        foreach (var row in rows.Where(row => row.Active))
            body.Children.Add(RowView(row));
        var finished = rows.Where(row => !row.Active).ToList();
        if (finished.Count > 0)
        {
            var heading = new Grid { Padding = new Thickness(8, 10, 4, 2) };
            var headingText = Ui.Text("Done today", "Caption", Tokens.Brush("Fg3"));
            headingText.VerticalAlignment = VerticalAlignment.Center;
            heading.Children.Add(headingText);
            // Clear hides every finished row at once, after which the list rebuilds and this
            // section disappears.
            var clear = Ui.Button(Ui.Text("Clear", "Meta", Tokens.Brush("Fg2")),
                "TextButton", list.ClearFinished);
            clear.HorizontalAlignment = HorizontalAlignment.Right;
            heading.Children.Add(clear);
            body.Children.Add(heading);
            foreach (var row in finished)
                body.Children.Add(RowView(row));
        }
        scroller.Content = body;
    }

    private FrameworkElement RowView(DownloadRows.Row row)
    {
        // Three columns: the place badge, the text stack that stretches, and the dismiss button.
        var grid = new Grid
        {
            Padding = new Thickness(8), ColumnSpacing = 12,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Which machine holds the job, in one glance down a mixed list.
        var iconBox = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(8),
            Background = Tokens.Brush("Surface2"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = Ui.Icon(row.Where switch
                {
                    DownloadRows.Where.Computer => ComputerGlyph,
                    DownloadRows.Where.Drive => DriveGlyph,
                    _ => FolderGlyph,
                }, 15, Tokens.Brush("Fg2")),
        };
        grid.Children.Add(iconBox);

        // The title is one line with an ellipsis. The title and the optional detail are separate
        // runs, so the detail can use a dimmer brush.
        var title = new TextBlock
        {
            Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["Body"],
            TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
        };
        Ui.SetWeight(title, 500);
        title.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = row.Title });
        if (row.Detail is { } detail)
            title.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = " · " + detail,
                Foreground = Tokens.Brush("Fg3"),
            });
        // The state text turns the warning colour only when Ok is false; a null Ok keeps the
        // normal colour.
        var meta = Ui.Row(6,
            Ui.Text(row.Place, "Meta", Tokens.Brush("Fg2")),
            Ui.Text("·", "Meta", Tokens.Brush("Fg3")),
            Ui.Text(row.State, "Meta",
                row.Ok is false ? Tokens.Brush("Warning") : Tokens.Brush("Fg2")));
        // Math.Round rounds halves to even, so 42.5 shows as 42% and 42.6 as 43%.
        if (row.Progress is { } progress)
            meta.Children.Add(Ui.Mono($"{Math.Round(progress)}%", 12, false,
                Tokens.Brush("Fg2")));

        var stack = Ui.Column(3, title, meta);
        // Only active rows get a bar. Its value uses the ProgressBar's default 0 to 100 range,
        // which is why progress is kept as a percent.
        if (row.Active)
        {
            // A 3px bar, spinning while the percentage is still unknown.
            var bar = new ProgressBar
            {
                Height = 3, MinHeight = 3, Margin = new Thickness(0, 4, 0, 0),
                Foreground = Tokens.Brush("Accent"),
                Background = Tokens.Brush("Surface3"),
                IsIndeterminate = row.Progress is null,
                Value = row.Progress ?? 0,
            };
            AutomationPropertiesName(bar, row.State);
            stack.Children.Add(bar);
        }
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        // A pull in flight on another machine only disappears when the server
        // addresses it.
        if (row.Active && row.Where is DownloadRows.Where.Added)
            return grid;
        // Always visible, so an error is dismissible too.
        var ok = row.Ok == true;
        // Active rows cancel and finished rows hide, matching the branches in DismissAsync.
        var tip = row.Active ? "Cancel" : "Hide";
        // The returned task is discarded, so a cancel failure surfaces only through the toast that
        // DismissAsync shows.
        var dismiss = Ui.Button(
            ok
                ? Ui.Icon(Ui.Glyph.Check, 12, Tokens.Brush("Instant"))
                : Ui.Icon(Ui.Glyph.Close, 10, Tokens.Brush("Fg2")),
            "IconButton", () => _ = list.DismissAsync(row), tip);
        dismiss.Width = dismiss.Height = 28;
        dismiss.VerticalAlignment = VerticalAlignment.Center;
        // The spoken name adds the row title to the tip, so screen readers can tell the per-row
        // buttons apart.
        AutomationPropertiesName(dismiss, $"{tip} {row.Title}");
        Grid.SetColumn(dismiss, 2);
        grid.Children.Add(dismiss);
        return grid;
    }
}
