/*
 * A pill-shaped choice control that builds one button per option and slides a single highlight
 * shape behind the chosen one. SetOptions rebuilds the buttons and quietly stores a selection.
 * Placement then waits for layout: every LayoutUpdated pass measures the selected button and moves
 * the thumb to match. The first placement after new options snaps into place, and later ones
 * animate. A click sets Selected, which recolours the labels and moves the thumb, and then raises
 * SelectionChanged.
 */
namespace Gardanor.Components;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Gardanor.Theme;
using Windows.Foundation;

/// <summary>
/// The segmented toggle. One thumb slides as a single shape, animating width and position
/// together; set options first, then the selection, after the segments have been measured.
/// </summary>
public sealed class Segmented : Grid
{
    private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// The thumb is added to the grid before the button row, so it draws underneath the buttons as
    /// their shared highlight.
    /// </summary>
    private readonly Border _thumb = new()
    {
        CornerRadius = new CornerRadius(6),
        HorizontalAlignment = HorizontalAlignment.Left,
    };
    private readonly List<(Option Option, Button Button, TextBlock Label)> _segments = [];
    private object? _selected;
    /// <summary>
    /// Holds the last position and width the thumb was sent to. It starts at -1 so the first real
    /// measurement never matches it.
    /// </summary>
    private (double X, double Width) _target = (-1, -1);
    /// <summary>
    /// False until the thumb has been placed once, so the first layout pass snaps the thumb rather
    /// than animating it in from the origin.
    /// </summary>
    private bool _placed;

    public sealed record Option(object Value, string Label, int? Count = null);

    public event Action<object?>? SelectionChanged;

    public Segmented()
    {
        Background = Tokens.Brush("Surface2");
        _thumb.Background = Tokens.Brush("Surface3");
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(3);
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        Children.Add(_thumb);
        Children.Add(_buttons);
        _thumb.RenderTransform = new TranslateTransform();
        // LayoutUpdated fires often, so PlaceThumb returns early when the target has not moved.
        _buttons.LayoutUpdated += (_, _) => PlaceThumb(animate: _placed);
    }

    public object? Selected
    {
        get => _selected;
        set
        {
            // Equals also compares nulls, so setting null twice does nothing.
            if (Equals(value, _selected))
            {
                return;
            }

            _selected = value;
            Restyle();
            PlaceThumb(animate: true);
        }
    }

    public void SetOptions(IEnumerable<Option> options, object? selection)
    {
        _buttons.Children.Clear();
        _segments.Clear();
        foreach (var option in options)
        {
            var label = Ui.Sans(option.Label, 13, 500);
            var content = Ui.Row(4, label);
            if (option.Count is { } count)
            {
                content.Children.Add(Ui.Mono(count.ToString(), 12, color: Tokens.Brush("Fg3")));
            }

            var button = new Button
            {
                Content = content,
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BaseButton"],
                MinWidth = 64,
                Height = 30,
                Padding = new Thickness(12, 0, 12, 0),
                CornerRadius = new CornerRadius(6),
            };
            // The event fires on every click, even on the segment that is already selected; in
            // that case the setter returns early and only the event is raised.
            button.Click += (_, _) =>
            {
                Selected = option.Value;
                SelectionChanged?.Invoke(option.Value);
            };
            _buttons.Children.Add(button);
            _segments.Add((option, button, label));
        }

        // The field is written directly, so neither the setter nor the event runs. The thumb stays
        // where it is until the next layout pass has measured the new buttons.
        _selected = selection;
        _placed = false;
        Restyle();
    }

    /// <summary>The selected label carries Fg, unselected Fg2.</summary>
    private void Restyle()
    {
        foreach (var (option, _, label) in _segments)
        {
            label.Foreground = Tokens.Brush(Equals(option.Value, _selected) ? "Fg" : "Fg2");
        }
    }

    private void PlaceThumb(bool animate)
    {
        // When no option matches, FirstOrDefault returns a default tuple whose Button is null.
        var active = _segments.FirstOrDefault(s => Equals(s.Option.Value, _selected));
        // A width of 0 means the button has not been measured yet, so the thumb is hidden until a
        // later layout pass.
        if (active.Button is null || active.Button.ActualWidth == 0)
        {
            // The target is forgotten with the thumb, so showing it again at the same place is
            // not taken for no change.
            _thumb.Opacity = 0;
            _target = (-1, -1);
            return;
        }

        // Measures the offset from the start of the row. For example, with 64 px segments the
        // third one sits at X = 128.
        var point = active.Button.TransformToVisual(_buttons).TransformPoint(new Point(0, 0));
        var x = point.X;
        var transform = (TranslateTransform)_thumb.RenderTransform!;
        // A change of under half a pixel is treated as no change, so repeated layout passes don't
        // restart a running animation.
        if (Math.Abs(_target.X - x) < 0.5 && Math.Abs(_target.Width - active.Button.ActualWidth) < 0.5)
        {
            return;
        }

        _target = (x, active.Button.ActualWidth);
        _thumb.Opacity = 1;
        _thumb.Height = active.Button.ActualHeight;
        // Reduced motion and first placement both jump straight to the final X and width.
        if (!animate || Motion.Reduced)
        {
            transform.X = x;
            _thumb.Width = active.Button.ActualWidth;
            _placed = true;
            return;
        }

        Motion.Run(transform, "X", new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            To = x,
            Duration = Motion.Medium,
            EasingFunction = Motion.EaseOut,
        });
        Motion.Run(_thumb, "Width", new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            To = active.Button.ActualWidth,
            Duration = Motion.Medium,
            EasingFunction = Motion.EaseOut,
        });
    }
}
