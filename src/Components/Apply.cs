/*
 * Lets a code-built element be adjusted inside the expression that makes it, so a helper's result
 * can take a few more settings without a named local.
 */
namespace Gardanor.Components;

public static class ApplyExtension
{
    /// <summary>Runs <paramref name="change"/> on the value and returns the same value.</summary>
    public static T Apply<T>(this T value, Action<T> change)
    {
        change(value);
        return value;
    }
}
