/*
 * The Ctrl+K palette over the shell, drawn from SearchModel: the query box, the filter row under
 * it, then the rows grouped under their headers with the matched text marked, and the preview of
 * the highlighted title beside them. The palette shows and hides with the model's IsOpen and
 * redraws from its notifications: the rows for results, browse pages and the searching and empty
 * states, the highlight for Active, the preview for Preview and VersionsChanged. The arrow keys
 * move the highlight, Enter remembers the query and opens the active row, and scrolling near the
 * end of a browse asks for the next page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Data;
using Gardanor.Play;
using Gardanor.Theme;
using Windows.System;

namespace Gardanor.Screens;

/// <summary>
/// The search overlay: type to find, arrows to choose, Enter to go.
/// </summary>
public sealed class SearchPalette : Grid
{
    private readonly SearchModel model;
    private readonly Border card;
    /// <summary>
    /// Typing flows from this box into model.Query. A Query change from the model flows back into
    /// the box only when the texts differ, so the two never echo each other in a loop.
    /// </summary>
    private readonly TextBox box = new()
    {
        PlaceholderText = "Search movies, series, anime and people",
        BorderThickness = new Thickness(0),
        Background = null,
        FontSize = 17,
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// The palette reads all of its state from the model and writes back only Query and Active, and
    /// only through calls such as Close, Move, RememberQuery and LoadMore.
    /// </summary>
    private readonly StackPanel list = new() { Spacing = 2, Padding = new Thickness(8, 8, 8, 16) };
    private readonly ScrollViewer scroller = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly StackPanel preview = new() { Spacing = 12, Padding = new Thickness(16) };
    private readonly Border previewHost;
    /// <summary>One button per row of model.Rows, in order, so the highlight restyles in place.</summary>
    private readonly List<Button> rowButtons = [];

    /// <summary>
    /// The palette is a scrim behind a card. The card stacks the input row, the filter row and a
    /// body that splits into the row list and the preview.
    /// </summary>
    public SearchPalette(SearchModel model)
    {
        this.model = model;
        // The palette starts hidden. It appears only when model.IsOpen changes and ShowOpen runs.
        Visibility = Visibility.Collapsed;

        var scrim = new Border { Background = Tokens.Brush("Scrim") };
        // A tap outside the card closes the palette through the model. The IsOpen notification
        // then does the hiding.
        scrim.Tapped += (_, _) => model.Close();
        Children.Add(scrim);

        // The input row has three columns: the search icon, the text box stretching between them,
        // and the esc hint.
        var input = new Grid { Height = 56, Padding = new Thickness(16, 0, 16, 0), ColumnSpacing = 12 };
        input.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        input.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        input.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = Ui.Icon(Ui.Glyph.Search, 16, Tokens.Brush("Fg3"));
        input.Children.Add(icon);
        SetColumn(box, 1);
        input.Children.Add(box);
        var hint = Ui.Mono("esc", 11, false, Tokens.Brush("Fg3"));
        hint.VerticalAlignment = VerticalAlignment.Center;
        SetColumn(hint, 2);
        input.Children.Add(hint);

        scroller.Content = list;
        // The preview column is a fixed 320 px wide and scrolls on its own. Its left border
        // separates it from the rows.
        previewHost = new Border
        {
            Child = new ScrollViewer { Content = preview, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Width = 320,
            BorderBrush = Tokens.Brush("Line"),
            BorderThickness = new Thickness(1, 0, 0, 0),
        };
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.Children.Add(scroller);
        SetColumn(previewHost, 1);
        body.Children.Add(previewHost);

        // The input and the filter row take their natural heights. The body fills whatever height
        // the card has left.
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.Children.Add(input);
        var filters = new SearchFilterRow(model);
        SetRow(filters, 1);
        layout.Children.Add(filters);
        SetRow(body, 2);
        layout.Children.Add(body);

        // The z translation of 40 lifts the card so its ThemeShadow has depth to cast.
        card = new Border
        {
            Child = layout,
            MaxWidth = 880,
            Height = 560,
            Margin = new Thickness(24, 72, 24, 24),
            VerticalAlignment = VerticalAlignment.Top,
            Background = Tokens.Brush("Surface"),
            BorderBrush = Tokens.Brush("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 40),
        };
        Children.Add(card);
        // The preview leaves narrow windows to the rows; the card keeps its 24 px side margins.
        SizeChanged += (_, e) =>
        {
            // 96 is the card's 72 px top margin plus its 24 px bottom margin. A 500 px window
            // gives 404. A 250 px window gives 154, which is raised to 200. A 900 px window gives
            // 804, which is capped at 560.
            card.Height = Math.Min(560, Math.Max(200, e.NewSize.Height - 96));
            // Below 760 px of width the preview is dropped so the rows keep the whole card.
            previewHost.Visibility = e.NewSize.Width < 760 ? Visibility.Collapsed : Visibility.Visible;
        };

        box.TextChanged += (_, _) => { if (model.Query != box.Text) model.Query = box.Text; };
        // PreviewKeyDown sees the arrows and Enter before the text box does. Marking them handled
        // keeps them from moving the caret.
        box.PreviewKeyDown += OnKey;
        scroller.ViewChanged += (_, _) =>
        {
            // While filters are set, the list is a paged browse. Coming within 240 px of the
            // bottom asks for more: with a ScrollableHeight of 1000, an offset of 760 already
            // triggers. ViewChanged fires often, so LoadMore can be asked several times during one
            // scroll.
            if (model.Filters.Any && scroller.VerticalOffset >= scroller.ScrollableHeight - 240) model.LoadMore();
        };
        model.PropertyChanged += OnModelChanged;
        model.VersionsChanged += ShowPreview;
        // These first calls draw the model's current state, since no notification has arrived yet.
        ShowRows();
        ShowPreview();
    }

    /// <summary>Escape while the palette is open: close it, keeping the query for next time.</summary>
    public void Escape() => model.Close();

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Names not listed here are ignored.
        switch (e.PropertyName)
        {
            case nameof(SearchModel.IsOpen):
                ShowOpen();
                break;
            case nameof(SearchModel.Query):
                // This case covers query changes made by the model or by Activate, such as picking
                // a recent query. The caret moves to the end so typing continues after the text.
                if (box.Text != model.Query) { box.Text = model.Query; box.SelectionStart = box.Text.Length; }
                break;
            case nameof(SearchModel.Active):
                ShowActive();
                break;
            case nameof(SearchModel.Preview):
                ShowPreview();
                break;
            // Any change that affects the list rebuilds all of it, not just the changed part.
            case nameof(SearchModel.Rows) or nameof(SearchModel.Results) or nameof(SearchModel.Browsed)
                or nameof(SearchModel.Searching) or nameof(SearchModel.NoResults) or nameof(SearchModel.Recent)
                or nameof(SearchModel.Trending) or nameof(SearchModel.Filters):
                ShowRows();
                break;
        }
    }

    private void ShowOpen()
    {
        if (!model.IsOpen)
        {
            // Closing fades the palette out, then collapses it and restores opacity so the next
            // open starts fully visible.
            Motion.Fade(this, 0, Motion.Fast, () =>
            {
                // Reopened during the fade: stay, and undo the fade, which has just set Opacity to 0.
                if (model.IsOpen) { Opacity = 1; return; }
                Visibility = Visibility.Collapsed;
                Opacity = 1;
            });
            return;
        }
        Opacity = 1;
        Visibility = Visibility.Visible;
        // Writing the box fires TextChanged, but the model's Query already matches, so nothing is
        // written back.
        box.Text = model.Query;
        ShowRows();
        // Rows are redrawn on each open because results may have changed while the palette was
        // hidden.
        Motion.Enter(card, 6);
        // Focus waits a tick: a control just made visible cannot take it yet.
        DispatcherQueue.TryEnqueue(() => { box.Focus(FocusState.Programmatic); box.SelectAll(); });
    }

    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            // Keys other than Down, Up and Enter are left to the text box.
            case VirtualKey.Down:
                model.Move(1);
                e.Handled = true;
                break;
            case VirtualKey.Up:
                model.Move(-1);
                e.Handled = true;
                break;
            case VirtualKey.Enter:
                // The query is remembered even when no row is active.
                model.RememberQuery();
                if (model.ActiveRow is { } row) Activate(row);
                e.Handled = true;
                break;
        }
    }

    /// <summary>A title opens its page, a recent query is typed again, a person is searched by name.</summary>
    private void Activate(SearchModel.Row row)
    {
        // A recent query or a person sets Query, and the model and the box follow from there. Row
        // kinds not matched here do nothing.
        switch (row)
        {
            case SearchModel.Row.Title title:
                model.Close();
                Graph.Open(title.Item.Ref);
                break;
            case SearchModel.Row.Recent recent:
                model.Query = recent.Query;
                break;
            case SearchModel.Row.Person person:
                model.Query = person.Value.Name;
                break;
        }
    }

    private void ShowRows()
    {
        // The list is rebuilt from empty every time, and the buttons are cleared with it so
        // rowButtons stays aligned with model.Rows.
        list.Children.Clear();
        rowButtons.Clear();
        // The searching note sits above whatever rows are still shown.
        if (model.Searching) list.Children.Add(Note("Searching…"));
        if (model.FirstBrowse)
        {
            // Six 64 px placeholder bars stand in while the first browse page loads. Returning
            // here leaves no buttons to highlight.
            for (var i = 0; i < 6; i++) list.Children.Add(new Border { Height = 64, Margin = new Thickness(8, 2, 8, 2), CornerRadius = new CornerRadius(8), Background = Tokens.Brush("Skeleton") });
            return;
        }
        if (model.NoResults)
        {
            // The message depends on whether filters are set: with filters it speaks of filters,
            // otherwise it quotes the trimmed query.
            list.Children.Add(Note(model.Filters.Any ? "No titles match these filters." : $"Nothing found for “{model.Query.Trim()}”."));
            return;
        }
        var rows = model.Rows;
        // The hint shows only while the trimmed query is under two characters. For example, "a "
        // trims to "a", which has length 1.
        if (rows.Count == 0 && !model.Searching && model.Query.Trim().Length < 2)
        {
            list.Children.Add(Note("Type a title or a name. Filters narrow the whole catalogue."));
        }
        string? group = null;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // A header is added each time the group changes from the previous row's, so groups A,
            // A, B, A produce the headers A, B, A.
            if (row.Group != group)
            {
                group = row.Group;
                var header = Ui.Text(group, "Caption", Tokens.Brush("Fg3"));
                // The first child gets a smaller top margin. This counts the searching note too.
                header.Margin = new Thickness(10, list.Children.Count == 0 ? 4 : 12, 10, 4);
                list.Children.Add(header);
            }
            // A C# for loop shares i across iterations, so the click and hover handlers each need
            // their own copy of the index.
            var index = i;
            // A click first makes its row active, so the highlight matches the row being opened.
            var button = Ui.Button(RowContent(row), "BaseButton", () => { model.Active = index; model.RememberQuery(); Activate(row); });
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Padding = new Thickness(10, 6, 10, 6);
            button.CornerRadius = new CornerRadius(8);
            // Hovering moves the highlight by a delta: with Active 2, entering row 5 calls
            // Move(3).
            button.PointerEntered += (_, _) => { if (model.Active != index) model.Move(index - model.Active); };
            rowButtons.Add(button);
            list.Children.Add(button);
        }
        // The new buttons are repainted with the current highlight.
        ShowActive();
    }

    private static TextBlock Note(string text)
    {
        var note = Ui.Text(text, "Meta", Tokens.Brush("Fg3"));
        note.Margin = new Thickness(10, 8, 10, 8);
        note.TextWrapping = TextWrapping.Wrap;
        return note;
    }

    private void ShowActive()
    {
        for (var i = 0; i < rowButtons.Count; i++)
        {
            // An Active outside the buttons, such as -1, leaves every row unhighlighted.
            rowButtons[i].Background = i == model.Active ? Tokens.Brush("Surface2") : null;
        }
        if (model.Active >= 0 && model.Active < rowButtons.Count)
        {
            // Only an index that falls inside the buttons is scrolled to.
            rowButtons[model.Active].StartBringIntoView();
            // Keys reach the end of a browse page before the scroll does.
            if (model.Filters.Any && model.Active >= rowButtons.Count - 3) model.LoadMore();
        }
    }

    /// <summary>
    /// Each row kind gets an image or icon beside a marked name and a caption. An unknown kind
    /// renders as an empty grid.
    /// </summary>
    private static FrameworkElement RowContent(SearchModel.Row row) => row switch
    {
        SearchModel.Row.Recent recent => Ui.Row(12, Ui.Icon(Ui.Glyph.Clock, 13, Tokens.Brush("Fg3")), Ui.Text(recent.Query, "Body")),
        SearchModel.Row.Person person => Ui.Row(12,
            new RemoteImage(person.Value.ProfileUrl, 18) { Width = 36, Height = 36 },
            Ui.Column(2,
                Marked(person.Value.Name, person.Value.Match),
                Ui.Text(Format.Dots(person.Value.Role, string.Join(", ", person.Value.KnownFor.Take(2))), "Caption", Tokens.Brush("Fg3")))),
        SearchModel.Row.Title title => Ui.Row(12,
            new RemoteImage(title.Item.PosterUrl, 4) { Width = 32, Height = 48 },
            Ui.Column(2,
                Marked(title.Item.Title, title.Item.Match),
                Ui.Text(Format.Dots(Format.Kind(title.Item.Category), Format.Year(title.Item.ReleaseDate),
                    title.Rated ? Format.Rating(title.Item.Rating) : null), "Caption", Tokens.Brush("Fg3")))),
        _ => new Grid(),
    };

    /// <summary>The text with its matched span in the accent, when the span fits the text.</summary>
    private static TextBlock Marked(string text, TextMatch? match)
    {
        var block = Ui.Text("", "Body", Tokens.Brush("Fg"));
        block.TextTrimming = TextTrimming.CharacterEllipsis;
        // For "Dune", Start 1 with Length 2 gives the runs "D", "un" and "e". Start 3 with Length
        // 2 ends at 5, past the text's 4 characters, so the plain text is shown.
        if (match is { Start: >= 0, Length: > 0 } m && m.Start + m.Length <= text.Length)
        {
            block.Inlines.Add(new Run { Text = text[..m.Start] });
            block.Inlines.Add(new Run { Text = text.Substring(m.Start, m.Length), Foreground = Tokens.Brush("Accent") });
            block.Inlines.Add(new Run { Text = text[(m.Start + m.Length)..] });
        }
        else
        {
            block.Text = text;
        }
        return block;
    }

    /// <summary>The highlighted title: art, facts, synopsis, and its best version once known.</summary>
    private void ShowPreview()
    {
        // The preview is rebuilt on every Preview or VersionsChanged notification.
        preview.Children.Clear();
        if (model.Preview is not { } item)
        {
            preview.Children.Add(Ui.Text("The highlighted title shows here.", "Meta", Tokens.Brush("Fg3")));
            return;
        }
        // A backdrop is preferred, with the poster as the fallback.
        preview.Children.Add(new RemoteImage(item.BackdropUrl ?? item.PosterUrl, 8) { Height = 162 });
        var title = Ui.Text(item.Title, "Heading");
        title.TextWrapping = TextWrapping.Wrap;
        preview.Children.Add(title);
        preview.Children.Add(Ui.Text(Format.Dots(Format.Kind(item.Category), Format.Year(item.ReleaseDate), Format.Rating(item.Rating)), "Meta", Tokens.Brush("Fg2")));
        // The chip is left out until the model knows a best version for the item. A later
        // VersionsChanged redraws the preview with it.
        if (model.BestVersion(item) is { } best)
        {
            var chip = new Border
            {
                Child = Ui.Row(6,
                    Ui.Icon(best.IsInstant ? Ui.Glyph.CheckCircle : Ui.Glyph.Clock, 11, Tokens.Brush(best.IsInstant ? "Instant" : "Fg3")),
                    Ui.Mono(Versions.Label(best) ?? best.Quality, 12, true, Tokens.Brush("Fg"))),
                BorderBrush = Tokens.Brush("Line"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 3, 8, 4),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            ToolTipService.SetToolTip(chip, Versions.WhyLine(best));
            preview.Children.Add(chip);
        }
        var overview = Ui.Text(item.Overview, "Body", Tokens.Brush("Fg2"));
        overview.TextWrapping = TextWrapping.Wrap;
        overview.MaxLines = 8;
        preview.Children.Add(overview);
        // Open follows the same order as Enter: remember the query, close, then navigate.
        var buttons = Ui.Row(8, Ui.Button("Open", "SecondaryButton", () => { model.RememberQuery(); model.Close(); Graph.Open(item.Ref); }));
        // Only a movie is one thing to play; a series opens on its page to pick up where it should.
        if (item.Category == MediaCategory.Movies)
        {
            // Insertion at index 0 places Play ahead of Open.
            buttons.Children.Insert(0, Ui.Button(Ui.Row(6, Ui.Icon(Ui.Glyph.Play, 12, Tokens.Brush("InvertFg")), Ui.Text("Play", "Body", Tokens.Brush("InvertFg"))),
                "PrimaryButton", () =>
                {
                    model.RememberQuery();
                    model.Close();
                    Graph.Current.Player.PlayBest(new PlayTarget(item.Category, item.Id, item.Title, BackdropUrl: item.BackdropUrl));
                }));
        }
        preview.Children.Add(buttons);
    }
}
