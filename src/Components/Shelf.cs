/*
 * A titled shelf of elements inside a horizontal ScrollViewer with a hidden scrollbar, which snaps
 * to the near edge of items and scrolls by Shift or sideways wheel, left-button mouse drag, and
 * two round overlay arrows. Arrow presses ask ShelfPaging.PageTarget for an offset. A drag is
 * tracked in the drag field from press to release, cancel or capture loss. While a drag runs,
 * snapping is off; afterwards the view settles through ShelfPaging.SettleTarget. Both helpers read
 * Metrics(), which measures each card's edges afresh on every call.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Gardanor.Theme;

namespace Gardanor.Components;

public sealed partial class Shelf : StackPanel
{
	/// <summary>
	/// DragThreshold is how many pixels a mouse press must travel before it becomes a drag, so
	/// shorter presses are left to the card under the pointer.
	/// </summary>
	const double DragThreshold = 6, ArrowSize = 40;
	readonly ScrollViewer scroller;
	readonly TextBlock title;
	readonly Button prev, next;
	/// <summary>
	/// The 24-pixel side padding is the same 24 that Metrics() subtracts from card positions and
	/// twice from the viewport width.
	/// </summary>
	readonly StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 14, Padding = new(24, 0, 24, 4) };
	/// <summary>
	/// True only while a mouse pointer is over the frame, so touch and pen never reveal the arrows.
	/// </summary>
	bool hovered;
	/// <summary>
	/// Null whenever no mouse press is being tracked.
	/// </summary>
	Drag drag;

public Shelf(string title)
        {
            Spacing = 12;
            this.title = Ui.Text(title, "SectionTitle");
            this.title.Margin = new(24, 0, 24, 0);

            scroller = new()
            {
                Content = row,
                HorizontalScrollMode = ScrollMode.Enabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalSnapPointsType = SnapPointsType.MandatorySingle,
                HorizontalSnapPointsAlignment = SnapPointsAlignment.Near,
                XYFocusKeyboardNavigation = XYFocusKeyboardNavigationMode.Enabled,
            };

            prev = Arrow(Ui.Glyph.Back, "Scroll back", -1, HorizontalAlignment.Left);
            next = Arrow(Ui.Glyph.Forward, "Scroll forward", 1, HorizontalAlignment.Right);

            // All three children share the grid's single cell, so the arrows, added later, lie
            // over the scroller.
            var frame = new Grid();
            frame.Children.Add(scroller);
            frame.Children.Add(prev);
            frame.Children.Add(next);
            Children.Add(this.title);
            Children.Add(frame);

            scroller.PointerWheelChanged += (_, e) =>
            {
                var p = e.GetCurrentPoint(scroller);
                // A plain vertical wheel returns unhandled and so reaches whatever scrolls the
                // page vertically.
                if (!p.Properties.IsHorizontalMouseWheel && (e.KeyModifiers & Windows.System.VirtualKeyModifiers.Shift) == 0) return;
                int delta = p.Properties.MouseWheelDelta;
                // The vertical delta is negated so Shift with wheel-down moves forward: a delta of
                // -120 adds 180 to the offset.
                scroller.ChangeView(scroller.HorizontalOffset + (p.Properties.IsHorizontalMouseWheel ? delta : -delta) * 1.5,
                    null, null);
                e.Handled = true;
            };
            // Registered with handledEventsToo set to true, so drags still work when a card has
            // already handled the pointer event.
            scroller.AddHandler(PointerPressedEvent, new PointerEventHandler(OnPressed), true);
            scroller.AddHandler(PointerMovedEvent, new PointerEventHandler(OnMoved), true);
            scroller.AddHandler(PointerReleasedEvent, new PointerEventHandler(OnReleased), true);
            scroller.AddHandler(PointerCanceledEvent, new PointerEventHandler(OnReleased), true);
            // Losing capture ends a drag with no fling velocity.
            scroller.AddHandler(PointerCaptureLostEvent, new PointerEventHandler((_, _) => EndDrag(0)), true);

            frame.PointerEntered += (_, e) =>
            {
				hovered = e.Pointer.PointerDeviceType == PointerDeviceType.Mouse;
				ShowArrows();
			};
            frame.PointerExited += (_, _) =>
            {
				hovered = false;
				ShowArrows();
			};
            scroller.ViewChanged += (_, _) => ShowArrows();
            scroller.SizeChanged += (_, _) => PlaceArrows();
            row.SizeChanged += (_, _) => PlaceArrows();
        }

        public string Title { set => title.Text = value; }

		public void SetItems(IEnumerable<FrameworkElement> items)
		{
			row.Children.Clear();
			foreach (var it in items) row.Children.Add(it);
		}

		/// <summary>
		/// The row's live child collection, so callers can add or remove cards without SetItems.
		/// </summary>
		public UIElementCollection Items => row.Children;

        Button Arrow(string glyph, string label, int direction, HorizontalAlignment side)
        {
            Button button = Ui.Button(Ui.Icon(glyph, 13, Tokens.Brush("Fg")), "BaseButton", () => Page(direction), label);
            button.Width = button.Height = ArrowSize;
            button.CornerRadius = new CornerRadius(ArrowSize / 2);
            button.Padding = new(0);
            button.Background = Tokens.Brush("Frosted");
            button.BorderBrush = Tokens.Brush("Line");
            button.BorderThickness = new(1);
            button.HorizontalAlignment = side;
            button.VerticalAlignment = VerticalAlignment.Top;
            button.Margin = new(8, 0, 8, 0);
            button.IsTabStop = false;
            // Arrows start hidden and not hit-testable; Set turns both on and off together.
            button.Opacity = 0;
            button.IsHitTestVisible = false;
            return button;
        }

        void PlaceArrows()
        {
            // Places the arrow at half of what is left of the row height after subtracting 44 and
            // the arrow size, never below 0: a row 244 high gives (244 - 44 - 40) / 2 = 80.
            double clear = Math.Max(0, (row.ActualHeight - 44 - ArrowSize) / 2);
            prev.Margin = new(prev.Margin.Left, clear, 0, 0);
            next.Margin = new(0, clear, next.Margin.Right, 0);
            ShowArrows();
        }

        static void Set(Button arrow, bool on)
        {
            // IsHitTestVisible doubles as the arrow's current state, so repeated calls with the
            // same value start no new fade.
            if (arrow.IsHitTestVisible == on) return;
            arrow.IsHitTestVisible = on;
            Motion.Fade(arrow, on ? 1 : 0, Motion.Medium);
        }

        void ShowArrows()
        {
            // The 1-pixel margin keeps an arrow from showing when the offset sits a fraction short
            // of either end.
            Set(prev, hovered && scroller.HorizontalOffset > 1);
            Set(next, hovered && scroller.HorizontalOffset < scroller.ScrollableWidth - 1);
        }

        ShelfPaging.Metrics Metrics() => new(
            row.Children.OfType<FrameworkElement>().Select(child =>
            {
                // Subtracting the 24 padding puts the first card's left at 0, the same space as
                // HorizontalOffset, so an offset o shows the span o to o + View.
                var b = child.TransformToVisual(row).TransformPoint(new(0, 0));
                return (b.X - 24, b.X - 24 + child.ActualWidth);
            }).ToList(),
            scroller.HorizontalOffset,
            scroller.ViewportWidth - 24 * 2,
            scroller.ScrollableWidth);

        void Page(int direction)
        {
            scroller.ChangeView(ShelfPaging.PageTarget(Metrics(), direction), null, null,
                Motion.Reduced);
        }

        void OnPressed(object sender, PointerRoutedEventArgs e)
        {
            // Only the mouse is handled here; other pointer types are left to the ScrollViewer.
            if (e.Pointer.PointerDeviceType != PointerDeviceType.Mouse) return;
            var p = e.GetCurrentPoint(scroller);
            if (!p.Properties.IsLeftButtonPressed) return;
            drag = new Drag { X = p.Position.X, LastX = p.Position.X, Offset = scroller.HorizontalOffset, LastTime = p.Timestamp, Pointer = e.Pointer };
        }

        void OnMoved(object sender, PointerRoutedEventArgs e)
        {
            if (drag == null || e.Pointer.PointerId != drag.Pointer.PointerId) return;
            var p = e.GetCurrentPoint(scroller);
            double dx = p.Position.X - drag.X;
            if (!drag.Moved)
            {
                if (Math.Abs(dx) < DragThreshold) return;
                drag.Moved = true;
                // Capture keeps moves coming when the pointer leaves the scroller. Snapping is
                // switched off so each manual ChangeView is not pulled to a card edge.
                scroller.CapturePointer(e.Pointer);
                scroller.HorizontalSnapPointsType = SnapPointsType.None;
            }
            // Timestamps are in microseconds, so elapsed is in milliseconds and Velocity in pixels
            // per millisecond.
            double elapsed = (p.Timestamp - drag.LastTime) / 1000d;
            if (elapsed > 0) drag.Velocity = (p.Position.X - drag.LastX) / elapsed;
            drag.LastX = p.Position.X;
            drag.LastTime = p.Timestamp;
            // The offset moves opposite to the pointer from where the press began, without
            // animation, so the content tracks the pointer directly.
            scroller.ChangeView(drag.Offset - dx, null, null, true);
            e.Handled = true;
        }

        void OnReleased(object sender, PointerRoutedEventArgs e)
        {
            if (drag == null) return;
            // If more than 80 ms passed since the last move, the pointer was at rest, and the
            // release gives no fling.
            double velocity = (e.GetCurrentPoint(scroller).Timestamp - drag.LastTime) / 1000d > 80 ? 0 : drag.Velocity;
            bool moved = drag.Moved;
            EndDrag(velocity);
            if (moved) { scroller.ReleasePointerCapture(e.Pointer); e.Handled = true; }
        }

        void EndDrag(double velocity)
        {
            var d = drag;
            // Cleared before returning, so the capture-lost event raised by ReleasePointerCapture
            // in OnReleased finds no drag and does nothing.
            drag = null;
            if (d is not { Moved: true }) return;
            // The fling is projected 200 ms ahead; a rightward velocity scrolls back, so it is
            // subtracted. At offset 500 with velocity 2, the projection is 100.
            double target = ShelfPaging.SettleTarget(Metrics(), scroller.HorizontalOffset - velocity * 200);
            scroller.ChangeView(target, null, null, Motion.Reduced);
            // Snapping is restored only after the settle target has been requested.
            scroller.HorizontalSnapPointsType = SnapPointsType.MandatorySingle;
        }

        sealed class Drag
        {
            /// <summary>
            /// X and Offset hold the press point and the starting offset; LastX and LastTime hold
            /// the latest move sample.
            /// </summary>
            public double X, Offset, LastX, Velocity;
            public ulong LastTime;
            public bool Moved;
            public required Pointer Pointer;
        }
    }

    /// <summary>
    /// Where a shelf settles. Scrolling by the viewport almost always lands between cards — every
    /// arrow press then showed a half-cut tile and the second press appeared to do nothing. A
    /// page lands on a boundary instead: the next card entirely on-screen, not partially clipped.
    /// </summary>
    public static class ShelfPaging
    {
        /// <summary>
        /// One-pixel tolerance so card edges that sit almost exactly on the viewport bounds count
        /// as inside.
        /// </summary>
        const double Slack = 1;
        static double Clamp(double value, double max) => Math.Min(Math.Max(value, 0), max);

        public static double PageTarget(Metrics m, int direction)
        {
            if (direction > 0)
			{
				// Forward finds the first card whose right edge passes the visible end and brings
				// its left edge to the start. The nullable cast makes "no match" null, not (0, 0).
				// With View 600 at offset 0 and cards [0,220], [234,454], [468,688], the target is
				// 468.
				var next = m.Cards.Cast<(double Left, double Right)?>().FirstOrDefault(card => card!.Value.Right > m.Offset + m.View + Slack);
				return next == null ? m.Max : Clamp(next.Value.Left, m.Max);
			}
			// Back finds the last card clipped on the left and aims to end the view at its right
			// edge. It then moves forward to the first card starting at or after that aim. From
			// offset 468, card [234,454] gives 454 - 600 = -146, so card 0 is chosen and the
			// target is 0.
			var current = m.Cards.Cast<(double Left, double Right)?>().LastOrDefault(card => card!.Value.Left < m.Offset - Slack);
            if (current == null) return 0;
            double target = current.Value.Right - m.View;
            return Clamp(m.Cards.Cast<(double Left, double Right)?>().FirstOrDefault(card => card!.Value.Left >= target - Slack)
                            is { } first ? first.Left : current.Value.Left, m.Max);
        }

        public static double SettleTarget(Metrics m, double projected)
        {
            double offset = Clamp(projected, m.Max);
            // Before any candidate is checked, the nearer end is the best; a candidate replaces it
            // only if strictly closer.
            double best = offset >= m.Max / 2 ? m.Max : 0;
            // Candidates are both ends and every card's left edge, clamped to the range. A
            // projection of 300 over lefts 0, 234 and 468 settles on 234.
            foreach (double candidate in new[] { 0.0, m.Max }.Concat(m.Cards.Select(card => Clamp(card.Left, m.Max))))
                if (Math.Abs(candidate - offset) < Math.Abs(best - offset)) best = candidate;
            return best;
        }

        /// <summary>Card edges are in the scroller's own coordinate space, so they are measured.</summary>
        public sealed record Metrics(
            IReadOnlyList<(double Left, double Right)> Cards,
            double Offset,
            double View,
            double Max);
    }
