/*
 * The one thing the window asks of a page it shows: whether its content has scrolled, so the
 * frosted line under the top bar follows the page that is on screen.
 */
namespace Gardanor.Components;

/// <summary>A page whose scroll position draws the frost line under the top bar.</summary>
public interface IScrollReporter
{
    /// <summary>Whether the content has scrolled past its top.</summary>
    bool IsScrolled { get; }
}
