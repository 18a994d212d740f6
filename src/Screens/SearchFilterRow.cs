/*
 * Builds the filter bar under the search box: a horizontally scrolling strip of chips, one per
 * SearchFilters field, plus an optional Clear link and a sort button in a fixed end column. Every
 * edit goes through Set, which hands the model a new filters record. The model's Filters
 * notification then reaches OnModelPropertyChanged, which calls Render to rebuild every chip from
 * the current values. Tapping a chip or the sort button calls Open, which records openKey and
 * openFlyout as shared state. Render and Browsed updates use that state to refresh the open flyout
 * or rewrite its done button with the live result count.
 */
using System.ComponentModel;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Theme;
using Windows.Foundation;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Colors = Microsoft.UI.Colors;
using FlyoutPlacementMode = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode;
using FlyoutShowOptions = Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using ScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility;
using Slider = Microsoft.UI.Xaml.Controls.Slider;

namespace Gardanor.Screens;

/// A single row under the search input.
public sealed partial class SearchFilterRow : Grid
{
    /// <summary>
    /// Supplies both the filters being edited and the browse result whose total feeds the done
    /// button.
    /// </summary>
    private readonly SearchModel model;
    /// <summary>
    /// Cleared and refilled on every Render, so no chip is ever updated in place.
    /// </summary>
    private readonly StackPanel chips = Ui.Row(6);
    /// <summary>
    /// Holds the Clear link (when any filter is set) and the sort button, in the Auto column.
    /// </summary>
    private readonly StackPanel end = Ui.Row(8);

    public SearchFilterRow(SearchModel model)
    {
        this.model = model;
        Height = 48;
        Padding = new Thickness(12, 0, 12, 0);
        // The star column gives the chip scroller the leftover width, while the Auto column keeps
        // the end controls at full size however many chips there are.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        chips.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(new ScrollViewer
        {
            Content = chips,
            HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Auto,
            // The scroll viewer is 48 tall; the row of slim chips is shorter and
            // floats in its middle.
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });

        end.VerticalAlignment = VerticalAlignment.Center;
        end.Margin = new Thickness(8, 0, 0, 0);
        SetColumn(end, 1);
        Children.Add(end);

        // Hairline along the bottom edge, bleeding into the padding.
        Children.Add(new Border
        {
            Height = 1,
            Background = Tokens.Brush("Line"),
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(-12, 0, -12, 0),
        });
        Children[^1].SetValue(ColumnSpanProperty, 2);

        // The handler is attached before the first Render, so later Filters changes rebuild the
        // row.
        model.PropertyChanged += OnModelPropertyChanged;
        Render();
    }

    /// <summary>
    /// Each Set replaces the whole record, and the resulting Filters change re-enters Render
    /// through OnModelPropertyChanged.
    /// </summary>
    private SearchFilters F => model.Filters;
    private void Set(SearchFilters next) => model.Filters = next;

    /// <summary>
    /// Each chip receives a null value when its filter is unset, which draws it as a plain label
    /// with no clear button.
    /// </summary>
    private void Render()
    {
        chips.Children.Clear();
        end.Children.Clear();

        // Type counts as unset only at BrowseType.All, so its clear action resets to All rather
        // than to null.
        chips.Children.Add(Chip("type", "Type", F.Type == BrowseType.All ? null : SearchFilters.TypeLabel(F.Type),
            () => Set(F.WithType(BrowseType.All))));
        chips.Children.Add(Chip("year", "Year", SearchFilters.YearLabel(F.YearFrom, F.YearTo),
            () => Set(F with { YearFrom = null, YearTo = null })));
        chips.Children.Add(Chip("genre", "Genre", F.GenresLabel(),
            () => Set(F with { Genres = [] })));
        chips.Children.Add(Chip("rating", "Rating", F.MinRating is { } m ? $"★ {m}+" : null,
            () => Set(F with { MinRating = null })));
        // The Length chip exists only while the type is Movies, so switching type removes it from
        // the strip.
        if (F.Type == BrowseType.Movies)
        {
            chips.Children.Add(Chip("length", "Length", F.Length is { } l ? SearchFilters.LengthLabel(l) : null,
                () => Set(F with { Length = null })));
        }
        // Language and HideWatched share one chip, which shows how many of the two are active,
        // e.g. both set gives "More 2"; its clear resets both together.
        int moreCount = (F.Language != null ? 1 : 0) + (F.HideWatched ? 1 : 0);
        chips.Children.Add(Chip("more", "More", moreCount > 0 ? moreCount.ToString(CultureInfo.InvariantCulture) : null,
            () => Set(F with { Language = null, HideWatched = false })));

        if (F.Any)
        {
            end.Children.Add(Sheet.Link("Clear", () => Set(new SearchFilters()), "Fg2"));
        }

        // The sort button is rebuilt on every Render, so its label always reflects the current
        // sort.
        var sort = new Button
        {
            Content = Ui.Row(4,
                Ui.Text("Sort", "Meta", Tokens.Brush("Fg3")),
                Ui.Text(SearchFilters.SortLabel(F.Sort), "Meta", Tokens.Brush("Fg")),
                Ui.Icon(Ui.Glyph.Down, 9, Tokens.Brush("Fg3"))),
            Style = (Style)Application.Current.Resources["BaseButton"],
            Padding = new Thickness(8, 4, 8, 4),
            CornerRadius = new CornerRadius(6),
        };
        sort.Click += (_, _) => Open("sort", sort);
        end.Children.Add(sort);

        // No refresh happens while the year flyout is open or when no flyout is open. The year
        // picker's presets call RefreshFlyout themselves, and slider moves update its label in
        // place.
        if (openKey is "year" or null)
        {
            return;
        }
        // openKey can still be set while a flyout is closing, so the refresh also requires that
        // flyout to be open.
        if (openFlyout is { IsOpen: true })
        {
            RefreshFlyout();
        }
    }

    private FrameworkElement Chip(string key, string label, string? value, Action clear)
    {
        // When set, the right padding drops to 4 because the clear button follows with padding of
        // its own.
        bool set = value != null;
        var open = new Button
        {
            Content = Ui.Row(4,
                Ui.Text(set ? $"{label} {value}" : label, "Meta", Tokens.Brush(set ? "Accent" : "Fg2")),
                Ui.Icon(Ui.Glyph.Down, 9, Tokens.Brush(set ? "Accent" : "Fg3"))),
            Style = (Style)Application.Current.Resources["BaseButton"],
            Padding = new Thickness(10, 4, set ? 4 : 10, 4),
            Background = new SolidColorBrush(Colors.Transparent),
        };
        var chip = new Border
        {
            CornerRadius = new CornerRadius(999),
            BorderBrush = Tokens.Brush(set ? "AccentSoft" : "Line"),
            BorderThickness = new Thickness(1),
            Background = set ? Tokens.Brush("AccentSoft") : new SolidColorBrush(Colors.Transparent),
            Height = 30,
        };
        // The clear button is the second child of inner, which is why it is styled through
        // Children[1].
        var inner = Ui.Row(0, open);
        if (set)
        {
            inner.Children.Add(Ui.Button(
                Ui.Icon(Ui.Glyph.Close, 9, Tokens.Brush("Accent")), "BaseButton",
                clear, $"Clear {label}"));
            ((Button)inner.Children[1]).Padding = new Thickness(4, 4, 10, 4);
            ((Button)inner.Children[1]).Background = new SolidColorBrush(Colors.Transparent);
        }
        chip.Child = inner;

        // Tapping the label opens this chip’s own flyout.
        open.Click += (_, _) => Open(key, chip);
        // The flyout is anchored to the whole Border rather than the label button, so it lines up
        // with the pill's left edge.
        return chip;
    }

    private string DoneLabel()
    {
        var browsed = model.Browsed;
        // When no filter is set, or no browse result exists yet, the button reads "Done";
        // otherwise it reads "Show" plus TitleCount of the total.
        return !F.Any || browsed == null ? "Done" : $"Show {SearchFilters.TitleCount(browsed.Total)}";
    }

    /// <summary>
    /// Which picker is showing and which flyout shows it. Render, the Closed handler and Browsed
    /// updates all read these.
    /// </summary>
    private Flyout? openFlyout;
    private string? openKey;

    private void Open(string key, FrameworkElement anchor)
    {
        // openKey and openFlyout are both assigned before RefreshFlyout runs.
        openKey = key;
        var flyout = new Flyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        var style = new Style(typeof(FlyoutPresenter));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(16)));
        style.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 372.0));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Tokens.Brush("Surface")));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(12)));
        flyout.FlyoutPresenterStyle = style;
        // Gives the anchor's bottom-left corner plus a 4 px gap in this row's coordinates, since
        // ShowAt targets the row, not the anchor. For example, a 30-tall chip gives y = 34 below
        // its top.
        var point = anchor.TransformToVisual(this).TransformPoint(new Point(0, anchor.ActualHeight + 4));
        // Clear openKey only if this is still the open flyout; another one may
        // have been opened in the meantime.
        flyout.Closed += (_, _) =>
        {
            // Without this check, the closing of a replaced flyout would wipe the state of the one
            // just opened.
            if (openFlyout == flyout) { openFlyout = null; openKey = null; }
        };
        openFlyout = flyout;
        RefreshFlyout();
        flyout.ShowAt(this, new FlyoutShowOptions { Position = point, Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
    }

    /// <summary>
    /// Rebuilds the open flyout's content for openKey: the picker, then the done button, always
    /// the panel's last child, whose text the Browsed handler rewrites.
    /// </summary>
    private void RefreshFlyout()
    {
        if (openFlyout is null || openKey is null)
        {
            return;
        }
        // Single-choice pickers stay open after a pick, so the done button can show the new count.
        FrameworkElement picker = openKey switch
        {
            "type" => Options(Enum.GetValues<BrowseType>().Select(t =>
                (SearchFilters.TypeLabel(t), F.Type == t, (Action)(() => Set(F.WithType(t)))))),
            "year" => YearPicker(),
            "genre" => Picks(Enum.GetValues<Genre>().Select(g =>
                (SearchFilters.GenreLabel(g), F.Genres.Contains(g), (Action)(() => Set(F with
                {
                    Genres = F.Genres.Contains(g) ? F.Genres.Where(x => x != g).ToList() : [.. F.Genres, g],
                }))))),
            "rating" => Options(new[] { ((string Label, bool Active, Action Select))("Any rating", F.MinRating is null, () => Set(F with { MinRating = null })) }
                .Concat(SearchFilters.Ratings.Select(r =>
                    ($"★ {r}+", F.MinRating == r, (Action)(() => Set(F with { MinRating = r })))))),
            "length" => Options(new[] { ((string Label, bool Active, Action Select))("Any length", F.Length is null, () => Set(F with { Length = null })) }
                .Concat(Enum.GetValues<BrowseLength>().Select(l =>
                    (SearchFilters.LengthLabel(l), F.Length == l, (Action)(() => Set(F with { Length = l })))))),
            "more" => More(),
            _ => Options(Enum.GetValues<BrowseSort>().Select(s =>
                (SearchFilters.SortLabel(s), F.Sort == s, (Action)(() => Set(F with { Sort = s }))))),
        };
        var done = Ui.Button(DoneLabel(), "PrimaryButton", () => openFlyout?.Hide());
        done.HorizontalAlignment = HorizontalAlignment.Stretch;
        openFlyout.Content = Ui.Column(12, picker, done);
    }

    /// <summary>The original language as pills, then the hide-watched switch.</summary>
    private StackPanel More()
    {
        var languages = Picks(new[] { ((string Label, bool Active, Action Select))("Any", F.Language is null, () => Set(F with { Language = null })) }
            .Concat(SearchFilters.Languages.Select(code =>
                (Gardanor.Data.VersionLanguages.Name(code), F.Language == code, (Action)(() => Set(F with { Language = code }))))));
        var hide = new ToggleSwitch { Header = "Hide what you have watched", IsOn = F.HideWatched };
        hide.Toggled += (_, _) => { if (hide.IsOn != F.HideWatched) Set(F with { HideWatched = hide.IsOn }); };
        return Ui.Column(12,
            Ui.Column(6, Ui.Text("Original language", "Caption", Tokens.Brush("Fg3")), languages),
            hide);
    }

    /// <summary>
    /// Builds a vertical single-choice list. The active row gets a right-aligned check and a
    /// Surface2 background. Stretch alignment makes each row span the flyout, so the check sits at
    /// the right edge.
    /// </summary>
    private static StackPanel Options(IEnumerable<(string Label, bool Active, Action Select)> options)
    {
        var stack = Ui.Column(2);
        foreach (var (label, active, select) in options)
        {
            var inner = new Grid();
            inner.Children.Add(Ui.Text(label, "Body", Tokens.Brush(active ? "Fg" : "Fg2")));
            if (active)
            {
                var check = Ui.Icon(Ui.Glyph.Check, 12, Tokens.Brush("Accent"));
                check.HorizontalAlignment = HorizontalAlignment.Right;
                inner.Children.Add(check);
            }
            var row = Ui.Button(inner, "BaseButton", select);
            row.HorizontalAlignment = HorizontalAlignment.Stretch;
            row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            row.Padding = new Thickness(10, 8, 10, 8);
            row.CornerRadius = new CornerRadius(6);
            if (active)
            {
                row.Background = Tokens.Brush("Surface2");
            }
            stack.Children.Add(row);
        }
        return stack;
    }

    /// <summary>
    /// Builds pill buttons that wrap onto new lines, with active pills coloured like a set chip.
    /// </summary>
    private static WrapRow Picks(IEnumerable<(string Label, bool Active, Action Select)> options)
    {
        var wrap = new WrapRow { Gap = 6 };
        foreach (var (label, active, select) in options)
        {
            var pill = Ui.Button(Ui.Text(label, "Meta", Tokens.Brush(active ? "Accent" : "Fg2")), "BaseButton", select);
            pill.Padding = new Thickness(10, 4, 10, 4);
            pill.CornerRadius = new CornerRadius(999);
            pill.BorderThickness = new Thickness(1);
            pill.BorderBrush = Tokens.Brush(active ? "AccentSoft" : "Line");
            pill.Background = active ? Tokens.Brush("AccentSoft") : new SolidColorBrush(Colors.Transparent);
            wrap.Children.Add(pill);
        }
        return wrap;
    }

    /// Two sliders and decade presets. Sliders move in year ticks.
    private StackPanel YearPicker()
    {
        // Both sliders range from earliest to the current year, and a null bound starts its slider
        // at the matching end.
        const int earliest = SearchFilters.FirstYear;
        int now = SearchFilters.ThisYear;
        var label = Ui.Mono(SearchFilters.YearLabel(F.YearFrom, F.YearTo) ?? "Any year", 13, false, Tokens.Brush("Fg"));

        // Setting one slider's value inside Apply raises that slider's ValueChanged and re-enters
        // Apply; this flag makes the nested call return at once.
        bool applying = false;
        var from = new Slider { Minimum = earliest, Maximum = now, StepFrequency = 1, Value = F.YearFrom ?? earliest };
        var to = new Slider { Minimum = earliest, Maximum = now, StepFrequency = 1, Value = F.YearTo ?? now };
        void Apply(bool fromMoved)
        {
            if (applying)
            {
                return;
            }
            applying = true;
            // The slider just moved pushes the other along, so from never exceeds to. For example,
            // dragging to down to 1990 while from is 2000 sets from to 1990.
            if (from.Value > to.Value)
            {
                if (fromMoved)
                {
                    to.Value = from.Value;
                }
                else
                {
                    from.Value = to.Value;
                }
            }
            applying = false;

            // A slider resting at its end means no bound. With from at 1920 and to at the current
            // year, both are null and the label reads "Any year".
            int? low = from.Value > earliest ? (int)from.Value : null;
            int? high = to.Value < now ? (int)to.Value : null;
            label.Text = SearchFilters.YearLabel(low, high) ?? "Any year";
            // Set runs only when a bound really changes, so slider ticks that map to the same
            // values cause no re-render.
            if (low != F.YearFrom || high != F.YearTo)
            {
                Set(F with { YearFrom = low, YearTo = high });
            }
        }
        from.ValueChanged += (_, _) => Apply(true);
        to.ValueChanged += (_, _) => Apply(false);

        // A decade is active when YearFrom matches its start and the effective upper bound (null
        // read as now) matches its end.
        var picks = Picks(SearchFilters.Decades(now)
            .Select(d => (
                d.Label,
                F.YearFrom == d.from && (F.YearTo ?? now) == d.to,
                (Action)(() =>
                {
                    // A decade ending in the current year stores YearTo as null, which matches how
                    // the slider at its maximum reads back, so the preset stays highlighted.
                    Set(F with { YearFrom = d.from, YearTo = d.to == now ? null : d.to });
                    RefreshFlyout();
                })))
            .Append(("This year", F.YearFrom == now, (Action)(() =>
            {
                // "This year" sets no upper bound, and its active test checks only YearFrom.
                Set(F with { YearFrom = now, YearTo = null });
                RefreshFlyout();
            }))));

        return Ui.Column(8,
            label,
            Ui.Column(0, Ui.Text("From", "Caption", Tokens.Brush("Fg3")), from),
            Ui.Column(0, Ui.Text("To", "Caption", Tokens.Brush("Fg3")), to),
            picks);
    }

    /// <summary>
    /// A Filters change rebuilds the whole row. A Browsed change only rewrites the done button's
    /// text.
    /// </summary>
    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SearchModel.Filters))
        {
            Render();
        }
        // The done button is taken to be the last child of the flyout's StackPanel content. If the
        // content or the last child has another type, nothing is updated.
        if (e.PropertyName == nameof(SearchModel.Browsed) &&
            openFlyout?.Content is StackPanel stack &&
            stack.Children[^1] is Button done)
        {
            done.Content = DoneLabel();
        }
    }
}
