/*
 * Hands a connected animation from a clicked poster to the detail card and back, using fixed keys
 * in the platform's connected animation service. A click stores only a weak reference and a
 * timestamp. On the destination side, Prepare uses that click at most once, and Land starts
 * whatever animation is registered under the same key. Return prepares and starts a separate back
 * animation in one step.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;
using Gardanor.Theme;

namespace Gardanor.Components;

// Coordinates the connected animation between a clicked poster and the detail card.
// The source side calls `Clicked`; the destination side calls `Prepare` and `Land`.
public static class Morph
{
    private const string Key = "card-detail";

    /// <summary>
    /// Weak, so that a poster dropped from the tree can still be collected; Prepare sets it back to
    /// null once it is used.
    /// </summary>
    private static WeakReference<UIElement> clicked;
    private static DateTime clickedAt;

    // Remembers the clicked poster before navigation.
    public static void Clicked(UIElement image)
    {
        clicked = new WeakReference<UIElement>(image);
        clickedAt = DateTime.UtcNow;
    }

    // Returns the prepared element, or null when no recent click is pending.
    public static UIElement Prepare()
    {
        // A click older than 600 ms is stale: a click at t=0 followed by Prepare at t=700 ms
        // returns null, so no animation runs.
        if (Motion.Reduced || clicked == null ||
            DateTime.UtcNow - clickedAt > TimeSpan.FromMilliseconds(600) ||
            !clicked.TryGetTarget(out UIElement img))
            return null;

        // Cleared before preparing, so a second Prepare for the same click returns null.
        clicked = null;

        try
        {
            ConnectedAnimation animation = ConnectedAnimationService.GetForCurrentView()
                .PrepareToAnimate(Key, img);
            animation.Configuration = new DirectConnectedAnimationConfiguration();
            return img;
        }
        catch (Exception) { return null; }
    }

    // Starts the prepared animation on the target element.
    public static void Land(UIElement target)
    {
        try
        {
            ConnectedAnimationService.GetForCurrentView()
                .GetAnimation(Key)?.TryStart(target);
        }
        catch (Exception) { }
    }

    public static void Return(UIElement poster, UIElement card)
    {
        // Skipped when the card has no XamlRoot, meaning it is not in a live visual tree.
        if (Motion.Reduced || card == null || card.XamlRoot == null) return;
        try
        {
            const string key = "card-detail-back";
            ConnectedAnimation animation = ConnectedAnimationService.GetForCurrentView()
                .PrepareToAnimate(key, poster);
            animation.Configuration = new DirectConnectedAnimationConfiguration();
            animation.TryStart(card);
        }
        catch (Exception) { }
    }
}
