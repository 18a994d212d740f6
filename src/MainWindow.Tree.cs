/*
 * Builds the window's element tree in code, since no XAML is compiled: the signed-in shell (pages
 * under a top bar with its frost), the sign-in host with its own drag strip, and the overlay,
 * player and toast layers above both. Every element MainWindow.xaml.cs names is a field here.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Gardanor.Components;
using Gardanor.Theme;

namespace Gardanor;

public sealed partial class MainWindow : Window
{
    /// <summary>Tall caption buttons are 48 high and sit inside the top bar, which is a little taller.</summary>
    private const double TopBarHeight = 56;

    private readonly Grid Root = new();
    /// <summary>The signed-in shell, collapsed until ShowAuthState builds a user.</summary>
    private readonly Grid AppHost = new() { Visibility = Visibility.Collapsed };
    private readonly Grid SignInHost = new();
    /// <summary>Something to drag the window by while there is no top bar.</summary>
    private readonly Border SignedOutDrag = new()
    {
        Height = TopBarHeight, VerticalAlignment = VerticalAlignment.Top,
        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
    };
    private readonly Grid TopBar = new() { Height = TopBarHeight, VerticalAlignment = VerticalAlignment.Top, Padding = new Thickness(12, 0, 0, 0), ColumnSpacing = 4 };
    /// <summary>The free stretch of the top bar, the window's title bar while signed in.</summary>
    private readonly Border DragArea = new() { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
    /// <summary>Keeps the top bar's buttons clear of the caption buttons.</summary>
    private readonly ColumnDefinition CaptionInset = new() { Width = new GridLength(CaptionButtonsWidth) };
    private readonly Button HomeButton = new() { Padding = new Thickness(8, 0, 8, 0), Height = 36 };
    private readonly Button SearchButton = new() { Height = 32, Padding = new Thickness(10, 0, 12, 0), Margin = new Thickness(8, 0, 8, 0) };
    private readonly StackPanel Tabs = new() { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button LibraryButton = new();
    private readonly Border LibraryBadge = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock LibraryCount = new();
    private readonly Button DownloadsButton = new() { Visibility = Visibility.Collapsed };
    private readonly Border DownloadsBadge = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock DownloadsCount = new();
    /// <summary>Overall progress of the queue, 0..100 as DownloadRows gives it, under the downloads icon.</summary>
    private readonly ProgressBar DownloadsMeter = new()
    {
        Maximum = 100, Width = 18, MinHeight = 2, Height = 2, Visibility = Visibility.Collapsed,
        VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, -4),
    };
    private readonly TextBlock AvatarInitial = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>Shown while the account needs attention (a service to set up or reconnect).</summary>
    private readonly Ellipse AvatarDot = new()
    {
        Width = 8, Height = 8, Visibility = Visibility.Collapsed,
        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
    };
    private readonly MenuFlyout AccountMenu = new() { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight };
    /// <summary>The frosted glass and hairline behind the top bar, faded in while a page scrolls.</summary>
    private readonly Border Frost = new() { Height = TopBarHeight, VerticalAlignment = VerticalAlignment.Top, Opacity = 0, BorderThickness = new Thickness(0, 0, 0, 1) };
    private readonly Grid Pages = new();
    private readonly Grid OverlayHost = new();
    private readonly Grid PlayerHost = new();
    private readonly Grid ToastHost = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(24, 0, 24, 32) };

    private void InitializeComponent()
    {
        Title = "Gardanor";
        Root.Background = Tokens.Brush("Bg");
        Frost.Background = Tokens.Brush("Frosted");
        Frost.BorderBrush = Tokens.Brush("Line");

        var search = Ui.Row(8, Ui.Icon(Ui.Glyph.Search, 14, Tokens.Brush("Fg2")), Ui.Sans("Search", 13, 400, Tokens.Brush("Fg2")), Ui.Mono("Ctrl K", 11, false, Tokens.Brush("Fg3")));
        search.VerticalAlignment = VerticalAlignment.Center;
        SearchButton.Content = search;
        SearchButton.Style = Keyed("BaseButton");
        SearchButton.Background = Tokens.Brush("Surface2");
        AutomationProperties.SetName(SearchButton, "Search");
        HomeButton.Style = Keyed("BaseButton");
        AutomationProperties.SetName(HomeButton, "Home");

        LibraryButton.Content = Badged(Ui.Icon("\uE8F1", 16), LibraryBadge, LibraryCount);
        LibraryButton.Style = Keyed("IconButton");
        AutomationProperties.SetName(LibraryButton, "Library");
        ToolTipService.SetToolTip(LibraryButton, "Library (Ctrl+L)");
        DownloadsButton.Content = Badged(Ui.Icon(Downloads.DownloadViews.DownloadGlyph, 16), DownloadsBadge, DownloadsCount, DownloadsMeter);
        DownloadsButton.Style = Keyed("IconButton");
        AutomationProperties.SetName(DownloadsButton, "Downloads");

        AvatarInitial.Style = Keyed("Meta");
        AvatarInitial.Foreground = Tokens.Brush("Fg");
        AvatarDot.Fill = Tokens.Brush("Warning");
        var avatar = new Button
        {
            Style = Keyed("IconButton"), Width = 32, Height = 32, Padding = new Thickness(0), CornerRadius = new CornerRadius(16),
            Background = Tokens.Brush("Surface2"), Flyout = AccountMenu,
            Content = new Grid { Width = 32, Height = 32, Children = { AvatarInitial, AvatarDot } },
        };
        AutomationProperties.SetName(avatar, "Account");

        var actions = Ui.Row(4, LibraryButton, DownloadsButton, avatar);
        actions.VerticalAlignment = VerticalAlignment.Center;
        // Logo, search, tabs, the free stretch, the actions, then room for the caption buttons.
        foreach (var width in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            TopBar.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        TopBar.ColumnDefinitions.Add(CaptionInset);
        Place(TopBar, HomeButton, 0);
        Place(TopBar, SearchButton, 1);
        Place(TopBar, Tabs, 2);
        Place(TopBar, DragArea, 3);
        Place(TopBar, actions, 4);
        HomeButton.VerticalAlignment = SearchButton.VerticalAlignment = VerticalAlignment.Center;

        // Pages fill the shell and scroll under the top bar; their content starts below it.
        AppHost.Children.Add(Pages);
        AppHost.Children.Add(Frost);
        AppHost.Children.Add(TopBar);

        // Later children draw above earlier ones: sheets over the shell, the player over sheets,
        // toasts over everything.
        Root.Children.Add(AppHost);
        Root.Children.Add(SignInHost);
        Root.Children.Add(SignedOutDrag);
        Root.Children.Add(OverlayHost);
        Root.Children.Add(PlayerHost);
        Root.Children.Add(ToastHost);
        Content = Root;
    }

    private static Style Keyed(string key) => (Style)Application.Current.Resources[key];

    private static void Place(Grid grid, FrameworkElement element, int column)
    {
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>An icon with a small count badge at its top right, and anything else laid over it.</summary>
    private static Grid Badged(FontIcon icon, Border badge, TextBlock count, params UIElement[] extra)
    {
        count.Style = Keyed("Caption");
        count.FontSize = 10;
        count.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        count.HorizontalAlignment = HorizontalAlignment.Center;
        badge.Child = count;
        badge.Background = Tokens.Brush("Accent");
        badge.MinWidth = 16;
        badge.Height = 16;
        badge.Padding = new Thickness(4, 0, 4, 0);
        badge.CornerRadius = new CornerRadius(8);
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        badge.VerticalAlignment = VerticalAlignment.Top;
        badge.Margin = new Thickness(0, -6, -8, 0);
        var grid = new Grid { Width = 24, Height = 24, Children = { icon } };
        foreach (var element in extra) grid.Children.Add(element);
        grid.Children.Add(badge);
        return grid;
    }
}
