/*
 * Builds a rounded pop-up in inverted colours holding a toast's message and, when the toast has
 * both a label and an action, a button that runs the action and then dismisses the current toast.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Gardanor.Data;
using Gardanor.Theme;

namespace Gardanor.Components;

/// <summary>A toast in inverted colours with an optional action button.</summary>
public static class ToastView
{
	public static Border Make(ToastCenter.Toast toast)
	{
		var row = Ui.Row(16, Ui.Text(toast.Message, "Body", Tokens.Brush("InvertFg")));
		row.VerticalAlignment = VerticalAlignment.Center;
		// Without both a label and an action, the toast shows only its message.
		if (toast.ActionLabel is { } label && toast.Action is { } action)
		{
			var button = Ui.Button(Ui.Sans(label, 15, 600, Tokens.Brush("Accent")), "BaseButton", () =>
			{
				action();
				Graph.Toasts.Dismiss();
			});
			row.Children.Add(button);
		}

		return new Border
		{
			Background = Tokens.Brush("InvertBg"), CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 0, 16, 0),
			Height = 44, Shadow = new ThemeShadow(), Translation = new System.Numerics.Vector3(0, 0, 24),
			Child = row
		};
	}
}
