/*
 * Runs the app's single window, switching between a sign-in screen and the signed-in shell
 * whenever the auth model's InApp property changes. BuildUser creates every page, sheet, flyout
 * and menu item for a fresh Graph.User, and TearDownUser throws them all away. Top-level pages sit
 * side by side in Pages, and only the one held in root is visible. Title pages stack above it in
 * details and unwind through Back. Graph delegates such as Open, OpenSource, OpenFiles,
 * ShowDownloads and PickDriveFolder are pointed at this window, so other code navigates through
 * it. Player, update, download and toast changes arrive as property-change events and are
 * reflected in the top bar, account menu and window presenter, while one PreviewKeyDown handler
 * routes the shortcuts.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Gardanor.Data;
using Gardanor.Downloads;
using Gardanor.Theme;
using Windows.Storage.Pickers;
using Gardanor.Api;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Gardanor.Components;
using Gardanor.Debugging;
using Gardanor.Local;
using Gardanor.Play;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.System;
using Windows.UI.Core;

namespace Gardanor;

/// <summary>The one window. Sign-in, with the app behind it, then the shell.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The Home page. It becomes root after sign-in and is GoHome's target; it is null while signed
    /// out.
    /// </summary>
    private Screens.HomeView? home;
    private Screens.SearchPalette? palette;
    private Screens.SetupGuide? guide;
    private Screens.SourceSheet? source;
    private FilesPage? filesPage;
    private Live.LiveView? livePage;
    private Live.LiveAddSheet? liveAdd;
    private Adult.AdultView? adultPage;
    private Adult.AdultSheet? adultSheet;
    private NasSheet? nasSheet;
    /// <summary>
    /// The top-level page currently visible in Pages. ShowSection swaps it, Back reveals it again
    /// when the last title closes, and StyleTabs highlights the tab keyed by it.
    /// </summary>
    private UIElement? root;
    /// <summary>
    /// Title pages stacked over root, newest last. Only the last one is visible, and Back pops them
    /// one at a time.
    /// </summary>
    private readonly List<Screens.DetailView> details = [];
    /// <summary>
    /// Maps each top-level page to its tab button, so ShowSection can focus a tab and StyleTabs can
    /// restyle the row. BuildTabs rebuilds it whole.
    /// </summary>
    private readonly Dictionary<UIElement, Button> tabs = [];
    /// <summary>
    /// Created once per window rather than per user. updateChecked makes sure its run and its
    /// handler are started only on the first sign-in.
    /// </summary>
    private readonly UpdateCheck update = new();
    private Screens.AboutSheet? about;
    /// <summary>
    /// An add-source URL that arrived before a shell existed. BuildUser opens the source sheet with
    /// it and then clears it.
    /// </summary>
    private string? pendingSource;
    private Player.PlayerOverlay? player;
    /// <summary>
    /// The toast currently in ToastHost, or null. ShowToast fades it out before adding the next
    /// one.
    /// </summary>
    private Border? toast;
    /// <summary>
    /// The last value given to SetScrolled, so the frost line is faded only when it actually
    /// changes.
    /// </summary>
    private bool scrolled;
    private const double CaptionButtonsWidth = 144; // 3 caption buttons × 48px, at least
    private Flyout? libraryFlyout;
    private Screens.LibraryPanel? libraryPanel;
    private Flyout? downloadsFlyout;
    private bool updateChecked;

    /// <summary>
    /// The wiring here lasts for the window's whole life, unlike BuildUser's. The Auth and Toasts
    /// handlers are attached once, and the closing ShowAuthState call picks the sign-in screen or
    /// the shell for the state at startup.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        SetUpWindow();

        HomeButton.Content = LogoMark.Wordmark();
        HomeButton.Click += (_, _) => GoHome();
        SearchButton.Click += (_, _) => Graph.Current.Search.Open();
        // PreviewKeyDown on Root sees keys before the focused control handles them, which is why
        // OnKey checks for text entry itself before taking plain keys.
        Root.PreviewKeyDown += OnKey;

        // Only InApp changes what the window shows; other auth property changes are ignored here.
        Graph.Auth.PropertyChanged += (_, e) => { if (e.PropertyName == "InApp") ShowAuthState(); };
        Graph.Toasts.PropertyChanged += (_, _) => ShowToast();
        // Graph.Open is how the rest of the app opens a title: every call pushes a new DetailView
        // onto this window's stack.
        Graph.Open = Push;
        ShowAuthState();
    }

    private void SetUpWindow()
    {
        ExtendsContentIntoTitleBar = true;
        var titleBar = AppWindow.TitleBar;
        titleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        // Paint the caption buttons ourselves, in the window's own colours.
        titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        // Colours are picked from Root's ActualTheme, so they are reapplied on every theme change;
        // any theme other than Light gets the dark set.
        void PaintCaptionButtons()
        {
            var dark = Root.ActualTheme != ElementTheme.Light;
            titleBar.ButtonForegroundColor = dark ? ColorHelper.FromArgb(255, 236, 236, 238) : ColorHelper.FromArgb(255, 18, 19, 22);
            titleBar.ButtonHoverBackgroundColor = dark ? ColorHelper.FromArgb(255, 30, 32, 36) : ColorHelper.FromArgb(255, 239, 239, 241);
            titleBar.ButtonHoverForegroundColor = titleBar.ButtonForegroundColor;
            titleBar.ButtonInactiveForegroundColor = dark ? ColorHelper.FromArgb(255, 108, 112, 121) : ColorHelper.FromArgb(255, 138, 142, 151);
        }
        // The top bar keeps clear of the caption buttons on its right edge.
        void ReserveCaptionButtons() =>
            CaptionInset.Width = new GridLength(Math.Max(CaptionButtonsWidth, titleBar.RightInset / Scale));
        Root.ActualThemeChanged += (_, _) => PaintCaptionButtons();
        PaintCaptionButtons();
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Gardanor.ico"));

        // Before the content is laid out XamlRoot is null, so the monitor DPI over 96 is used
        // instead. At 144 DPI that is 1.5, which turns the 1280×820 logical size into a 1920×1230
        // device-pixel window.
        var scale = Content?.XamlRoot?.RasterizationScale ?? GetDpiScale();
        AppWindow.Resize(new SizeInt32((int)(1280 * scale), (int)(820 * scale)));
        // Minimums apply only to the overlapped presenter and are in device pixels; at scale 1.5,
        // 360×480 logical becomes 540×720.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = (int)(360 * scale);
            presenter.PreferredMinimumHeight = (int)(480 * scale);
        }
        // RightInset comes in device pixels, and dividing by Scale makes it logical. The 144 floor
        // applies when the inset is smaller or not yet known; for example, an inset of 288 at
        // scale 2 reserves exactly 144.
        AppWindow.Changed += (_, e) => { if (e.DidSizeChange || e.DidPresenterChange) ReserveCaptionButtons(); };
        // Running again on Loaded matters because before XamlRoot exists, Scale falls back to 1.
        Root.Loaded += (_, _) => ReserveCaptionButtons();
        // Going away while in Picture-in-Picture would close the window that carries the picture.
        AppWindow.Closing += (_, e) =>
        {
            // Cancelling and dropping back to the overlapped presenter means a close request in
            // Picture-in-Picture only leaves it. A second close request then goes through.
            if (IsPictureInPicture) { e.Cancel = true; SetPictureInPicture(false); }
        };
        // The window shrank past the tab labels: the row keeps to what still fits.
        Root.SizeChanged += (_, _) => { ReserveCaptionButtons(); StyleTabs(); };
    }

    /// <summary>How many real pixels each logical unit is. AppWindow calls want device pixels;
    /// everything laid out in XAML wants logical ones.</summary>
    private double Scale => Root.XamlRoot?.RasterizationScale ?? 1;

    /// <summary>
    /// Used only through GetDpiScale, while XamlRoot is not yet available.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern uint GetDpiForWindow(nint hwnd);

    /// <summary>
    /// 96 DPI is the 100% baseline, so the quotient matches what RasterizationScale reports; for
    /// example, 120 DPI gives 1.25.
    /// </summary>
    private double GetDpiScale() => GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96.0;

    /// <summary>
    /// Chooses between the sign-in screen and the shell. Repeated signed-in notifications return
    /// early instead of rebuilding. Signing out tears the user down before showing sign-in, and
    /// signing in builds a fresh user before showing the shell.
    /// </summary>
    private void ShowAuthState()
    {
        // A developer switch keeps the shell up without a session.
        var signedIn = Graph.Auth.InApp || DevTools.ShellWithoutSignIn;
        // Returns only when the session is signed in, a user object already exists and AppHost is
        // showing; failing any one of these falls through to a build or a teardown.
        if (signedIn && Graph.SignedIn is not null && AppHost.Visibility == Visibility.Visible) return;
        if (!signedIn)
        {
            // It unhooks a user only when Graph.SignedIn is set; otherwise it just empties the
            // containers.
            TearDownUser();
            // An existing sign-in view is kept, so a repeated signed-out notification neither
            // replaces it nor replays its entrance.
            if (SignInHost.Children.Count == 0)
            {
                var signIn = new Screens.SignInView();
                SignInHost.Children.Add(signIn);
                Motion.Enter(signIn, 6);
            }
            SignInHost.Visibility = Visibility.Visible;
            AppHost.Visibility = Visibility.Collapsed;
            // There is no top bar yet: the window still needs somewhere to be dragged from.
            SignedOutDrag.Visibility = Visibility.Visible;
            SetTitleBar(SignedOutDrag);
            return;
        }
        // The sign-in view is discarded rather than hidden, so the next sign-out builds a new one.
        SignInHost.Children.Clear();
        SignInHost.Visibility = Visibility.Collapsed;
        SignedOutDrag.Visibility = Visibility.Collapsed;
        // BuildUser assigns Graph.SignedIn, which is what lets the early return above hold on the
        // next notification.
        BuildUser();
        AppHost.Visibility = Visibility.Visible;
        // DragArea belongs to the top bar, and it replaces the signed-out drag strip as the title
        // bar.
        SetTitleBar(DragArea);
        // Land on the user's work, not on the window.
        DispatcherQueue.TryEnqueue(() => HomeButton.Focus(FocusState.Programmatic));
    }

    /// <summary>Build the shell's page tree for this user.</summary>
    private void BuildUser()
    {
        // Published before anything else is built. OnKey, BuildTabs, BuildAccountMenu and OpenLink
        // all check Graph.SignedIn, and every page and sheet below is built from this user's
        // models.
        var user = new Graph.User();
        Graph.SignedIn = user;

        // Shows the email's first character, upper-cased with invariant rules, or "?" when there
        // is no email; an address starting with m shows M.
        AvatarInitial.Text = (Graph.Auth.Email ?? "?")[..1].ToUpperInvariant();
        // Any account change refreshes both the attention dot and the whole menu, because the
        // menu's labels read several account fields.
        user.Account.PropertyChanged += (_, _) =>
        {
            AvatarDot.Visibility = user.Account.NeedsAttention ? Visibility.Visible : Visibility.Collapsed;
            BuildAccountMenu();
        };
        BuildAccountMenu();

        home = new Screens.HomeView();
        Pages.Children.Add(home);
        // Home starts as the visible top-level page. The pages added below are created collapsed,
        // and ShowSection makes one visible at a time.
        root = home;
        Motion.Enter(home, 6);

        palette = new Screens.SearchPalette(user.Search);
        guide = new Screens.SetupGuide(user.Setup);
        source = new Screens.SourceSheet(user.Account);
        // The account menu's Source item reaches this user's sheet through Graph.OpenSource.
        Graph.OpenSource = source.Open;
        // A saved link advances setup only while the guide is open on its Source step; a link
        // saved from the menu leaves setup alone.
        source.LinkSaved += () =>
        {
            if (user.Setup.IsOpen && user.Setup.Current is Screens.SetupModel.Step.Source) user.Setup.SourceAdded();
        };
        player = new Player.PlayerOverlay(user.Player);

        // Your files is a page and a drawer at once: the page browses, the drawer fetches.
        nasSheet = new NasSheet(user.Files);
        filesPage = new FilesPage(user.Files, nasSheet) { Visibility = Visibility.Collapsed };
        var files = filesPage;
        Pages.Children.Add(files);
        // Other code can jump to Your files at a given place. Going through ShowSection means any
        // open title pages close first.
        Graph.OpenFiles = place => ShowSection(files, place);
        liveAdd = new Live.LiveAddSheet(user.Live);
        livePage = new Live.LiveView(user.Live, user.Player, liveAdd) { Visibility = Visibility.Collapsed };
        Pages.Children.Add(livePage);
        // The sheet opens the page; deactivating goes home.
        adultSheet = new Adult.AdultSheet(user.Adult,
            () => ShowSection(adultPage!),
            () => GoHome());
        // Assigned after adultSheet, whose open callback reads this field only when it is invoked,
        // by which point it has been set. The page is handed adultSheet.Open as a callback.
        adultPage = new Adult.AdultView(user.Adult, user.Player, adultSheet.Open) { Visibility = Visibility.Collapsed };
        Pages.Children.Add(adultPage);
        // Re-read on every settings change: without the flag the page closes and its tab goes.
        user.Adult.PropertyChanged += (_, e) =>
        {
            // Only Settings changes count. If 18+ is turned off while it is the visible page, the
            // window goes home before the tabs are rebuilt without it.
            if (e.PropertyName is not "Settings") return;
            if (!user.Adult.On && root == adultPage) GoHome();
            BuildTabs();
            BuildAccountMenu();
        };
        // Not awaited. If it changes Settings, the handler above rebuilds the tabs and the menu.
        Log.Run(user.Adult.RefreshAsync());
        // Built with the flag as it stands now; the handler above corrects the row once the
        // refresh lands.
        BuildTabs();

        Graph.PickDriveFolder = nasSheet.Pick;
        // Only MenuLabel feeds the menu's Your files item, so other file changes don't rebuild the
        // menu.
        user.Files.PropertyChanged += (_, e) => { if (e.PropertyName == "MenuLabel") BuildAccountMenu(); };

        OverlayHost.Children.Add(palette);          // over the content, under the player
        OverlayHost.Children.Add(guide);
        OverlayHost.Children.Add(source);
        OverlayHost.Children.Add(nasSheet);
        OverlayHost.Children.Add(liveAdd);
        OverlayHost.Children.Add(adultSheet);
        // Later children of OverlayHost draw above earlier ones, so About sits over every other
        // sheet.
        about = new Screens.AboutSheet();
        OverlayHost.Children.Add(about);
        PlayerHost.Children.Add(player);
        // A named method rather than a lambda, so TearDownUser can detach it again.
        user.Player.PropertyChanged += OnPlayerChanged;
        // These refreshes are started without being awaited, and the shell appears before they
        // finish.
        Log.Run(user.Account.RefreshAsync());
        Log.Run(user.Files.RefreshAsync());
        Log.Run(user.Library.RefreshAsync());
        // Both create new flyouts for this user, replacing any left from a previous one.
        SetUpLibrary(user);
        SetUpDownloads(user);
        if (!updateChecked) { updateChecked = true; update.PropertyChanged += OnUpdateChanged; Log.Run(update.RunAsync(Graph.Api, Graph.Toasts)); }

        DevTools.OnSignedIn(user);
        // The pending link is opened on the dispatcher queue after this build returns, and it is
        // cleared first so a later sign-in does not reopen it.
        if (pendingSource is { } link) { pendingSource = null; DispatcherQueue.TryEnqueue(() => source.Open(link)); }
    }

    /// <summary>Throw away everything the previous user built: no page, list or drawer outlives
    /// the account it was built for.</summary>
    private void TearDownUser()
    {
        // Detaches the two named handlers from the old user's models and closes that user's
        // player, so the old objects stop driving this window.
        if (Graph.SignedIn is { } user)
        {
            user.Player.PropertyChanged -= OnPlayerChanged;
            user.DownloadsList.PropertyChanged -= OnDownloadsChanged;
            // The player is closed only after its handler is removed, so closing it does not run
            // OnPlayerChanged's refresh work; the window is put back from the player here instead.
            user.Player.Close();
            Pages.IsHitTestVisible = TopBar.IsHitTestVisible = true;
            TopBar.Visibility = Frost.Visibility = Visibility.Visible;
            SetFullScreen(false);
            SetPictureInPicture(false);
        }
        Graph.SignedIn = null;
        // Clearing the three hosts drops every page and sheet. The page fields are nulled so
        // nothing later reaches the old instances.
        Pages.Children.Clear();
        OverlayHost.Children.Clear();
        PlayerHost.Children.Clear();
        details.Clear();
        home = null; filesPage = null; livePage = null; liveAdd = null; adultPage = null; adultSheet = null; root = null;
        tabs.Clear();
        Tabs.Children.Clear();
        // The next shell starts without the frost line.
        SetScrolled(false);
    }

    /// <summary>Enter and leave the player. The player is an overlay in this window; while it is
    /// open the pages and the top bar are hidden behind it.</summary>
    private void OnPlayerChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsOpen matters here; every other player property change is ignored.
        if (e.PropertyName != "IsOpen") return;
        var open = Graph.Current.Player.IsOpen;
        // Hidden behind it, not just covered: nothing underneath should take input while it plays.
        Pages.IsHitTestVisible = TopBar.IsHitTestVisible = !open;
        TopBar.Visibility = Frost.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        // While the player is open, no element is set as the title bar; closing it puts DragArea
        // back.
        SetTitleBar(open ? null : DragArea);
        // Leaving the player puts the window back the way it was.
        if (!open)
        {
            // Both calls return at once when the presenter already matches, so they act only if
            // the player left the window full screen or in Picture-in-Picture.
            SetFullScreen(false);
            SetPictureInPicture(false);
            home?.Refresh();                              // Continue points at what was just played
            Log.Run(Graph.Current.Library.RefreshAsync());   // ...and may have moved it to the library
            // Only the topmost title page is refreshed.
            if (details.Count > 0) details[^1].Refresh(); // a Saved badge may have changed too
        }
    }

    /// <summary>A title's page, over whatever is showing. The poster morphs from where it was.</summary>
    private void Push(TitleRef title)
    {
        // The dropdown should not be open behind the page.
        Graph.Current.Search.Close();
        // Called before the current page is collapsed. Its result rides on the new page as
        // MorphedFrom.
        var from = Gardanor.Components.Morph.Prepare();
        var detail = new Screens.DetailView(new Screens.DetailModel(title, Graph.Api), Back)
        { MorphedFrom = from };
        // Only the page directly beneath is collapsed: the previous title, or the top-level page
        // for the first title.
        if (details.Count > 0) details[^1].Visibility = Visibility.Collapsed;
        else if (root is not null) root.Visibility = Visibility.Collapsed;
        details.Add(detail);
        Pages.Children.Add(detail);
        // A new title starts at its top, so the frost line goes.
        SetScrolled(false);
        Motion.Enter(detail, 6);
    }

    /// <summary>
    /// Pops the top title, disposes it, plays its morph back and shows what lies beneath it. With
    /// an empty stack it returns at once, which the Alt+Left and GoBack keys depend on because they
    /// call it unconditionally.
    /// </summary>
    public void Back()
    {
        if (details.Count == 0) return;
        var leaving = details[^1];
        details.RemoveAt(details.Count - 1);
        Pages.Children.Remove(leaving);
        leaving.Dispose();
        leaving.MorphBack();
        // When the last title leaves, the top-level page in root is revealed again.
        var revealed = details.Count > 0 ? details[^1] : root!;
        revealed.Visibility = Visibility.Visible;
        Motion.Enter(revealed, 0, Motion.Medium);
        // The frost line takes the revealed page's own scroll state, read through IScrollReporter.
        SetScrolled(revealed is IScrollReporter { IsScrolled: true });
    }

    /// <summary>The logo or Home: the top level.</summary>
    private void GoHome()
    {
        // Does nothing before a shell has been built.
        if (home is not null) ShowSection(home);
    }

    /// <summary>Home, Your files, Live TV, then 18+ if the flag is on. Live TV carries its status
    /// dot; 18+ is set in mono.</summary>
    private void BuildTabs()
    {
        // Rebuilt from scratch each time, so the 18+ tab appears or disappears with the flag. Null
        // pages are skipped.
        Tabs.Children.Clear();
        tabs.Clear();
        var list = new List<(UIElement? Page, string Text)>
        {
            (home, "Home"),
            (filesPage, "Your files"),
            (livePage, "Live TV"),
        };
        // With no user signed in, the flag reads as off.
        if (Graph.SignedIn?.Adult.On ?? false) list.Add((adultPage, "18+"));
        foreach (var (page, text) in list)
        {
            if (page is null) continue;
            var label = Ui.Sans(text, 13, 500);
            if (page == adultPage) label = Ui.Mono(text, 12, true);
            UIElement inner = page == livePage
                ? Ui.Row(8, new Ellipse { Width = 6, Height = 6, Fill = Tokens.Brush("Live"), VerticalAlignment = VerticalAlignment.Center }, label)
                : label;
            // Tag holds the label TextBlock, so StyleTabs can recolour the text even when the
            // content is a row carrying the Live dot.
            var button = new Button { Content = inner, Tag = label, Style = (Style)Application.Current.Resources["BaseButton"],
                Height = 32, Padding = new Thickness(12, 0, 12, 0), CornerRadius = new CornerRadius(8) };
            button.Click += (_, _) => ShowSection(page);
            tabs[page] = button;
            Tabs.Children.Add(button);
        }
        StyleTabs();
    }

    /// <summary>
    /// Recolours every tab against root, and hides the Home tab and the search label below 720
    /// logical pixels. ActualWidth is 0 before layout, and that counts as wide; for example, 600 is
    /// narrow, while 0 and 720 are not.
    /// </summary>
    private void StyleTabs()
    {
        // Below 720px the Home tab and the search button's label give way; the logo still goes home.
        var narrow = Root.ActualWidth is > 0 and < 720;
        foreach (var (page, button) in tabs)
        {
            var current = page == root;
            button.Background = current ? Tokens.Brush("Surface2") : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            ((TextBlock)button.Tag).Foreground = Tokens.Brush(current ? "Fg" : "Fg2");
            if (page == home) button.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        }
        // When narrow, only the first child of the search button's content stays; every later
        // child is hidden. Content that isn't a StackPanel is left alone.
        if (SearchButton.Content is StackPanel searchContent)
            for (var i = 1; i < searchContent.Children.Count; i++)
                searchContent.Children[i].Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Switch to a top-level page, collapsing whatever title was open.</summary>
    private void ShowSection(UIElement page, Local.FilesPage.Place? place = null)
    {
        while (details.Count > 0) Back();
        // Showing Your files may be updating the stored scan location; show the new state when it's there.
        if (page is FilesPage files) { files.Show(place); Log.Run(Graph.Current.Files.RefreshAsync()); }
        // Live TV and 18+ are told every time they are shown, even when they are already current.
        if (page is Live.LiveView liveView) liveView.Opened();
        if (page is Adult.AdultView adultView) adultView.Opened();
        // The switch and its entrance run only when the page actually changes. The scroll line,
        // tab styles and focus below still update on a repeat tap.
        if (page != root)
        {
            if (root is not null) root.Visibility = Visibility.Collapsed;
            root = page;
            page.Visibility = Visibility.Visible;
            Motion.Enter(page, 0, Motion.Medium);
        }
        SetScrolled(page is IScrollReporter { IsScrolled: true });
        StyleTabs();
        // Focus follows the tab that is showing.
        if (tabs.TryGetValue(page, out var tab) && tab.Visibility == Visibility.Visible)
            tab.Focus(FocusState.Pointer);
    }

    /// <summary>Hairline under the top bar while a page scrolls beneath it.</summary>
    public void SetScrolled(bool value)
    {
        // Repeated same-value calls return early, so a page that keeps reporting its scroll state
        // doesn't restart the fade.
        if (value == scrolled) return;
        scrolled = value;
        Motion.Fade(Frost, value ? 1 : 0, Motion.Medium);
    }

    /// <summary>Library button + panel: a flyout docked at the top bar's right edge, with a badge
    /// counting what hasn't been seen yet.</summary>
    private void SetUpLibrary(Graph.User user)
    {
        // A new flyout per user. Its panel gets a callback that hides the flyout.
        libraryFlyout = new Flyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        libraryPanel = new Screens.LibraryPanel(user.Library, () => libraryFlyout.Hide());
        libraryFlyout.Content = libraryPanel;
        libraryFlyout.FlyoutPresenterStyle = new Style(typeof(FlyoutPresenter))
        {
            Setters =
            {
                new Setter(Control.PaddingProperty, new Thickness(0)),
                new Setter(FrameworkElement.MaxWidthProperty, 480.0),
                new Setter(Control.BackgroundProperty, Tokens.Brush("Surface")),
                new Setter(Control.CornerRadiusProperty, new CornerRadius(12)),
            },
        };
        // Refreshed on every opening, in addition to the refresh started in BuildUser.
        libraryFlyout.Opening += (_, _) => Log.Run(user.Library.RefreshAsync());
        LibraryButton.Flyout = libraryFlyout;
        void ShowBadge()
        {
            // The badge shows only when Unseen is above zero: 0 hides it, and 3 shows "3".
            LibraryBadge.Visibility = user.Library.Unseen > 0 ? Visibility.Visible : Visibility.Collapsed;
            LibraryCount.Text = user.Library.Unseen.ToString();
        }
        user.Library.PropertyChanged += (_, e) => { if (e.PropertyName == "Unseen") ShowBadge(); };
        ShowBadge();
    }

    /// <summary>Downloads button + panel: hidden until there is something in the queue.</summary>
    private void SetUpDownloads(Graph.User user)
    {
        downloadsFlyout = new Flyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        downloadsFlyout.Content = new DownloadsPanel(user.DownloadsList, () => downloadsFlyout.Hide());
        downloadsFlyout.FlyoutPresenterStyle = new Style(typeof(FlyoutPresenter))
        {
            Setters =
            {
                new Setter(Control.PaddingProperty, new Thickness(0)),
                new Setter(FrameworkElement.MaxWidthProperty, 440.0),
                new Setter(Control.BackgroundProperty, Tokens.Brush("Surface")),
                new Setter(Control.CornerRadiusProperty, new CornerRadius(12)),
            },
        };
        // Opening refreshes the list. Closing re-checks the button, because ShowDownloadsState
        // keeps it visible while the flyout is open even with an empty queue.
        downloadsFlyout.Opening += (_, _) => user.DownloadsList.Refresh();
        downloadsFlyout.Closed += (_, _) => ShowDownloadsState(user.DownloadsList);
        DownloadsButton.Flyout = downloadsFlyout;
        // Lets code elsewhere open the downloads panel through Graph.
        Graph.ShowDownloads = OpenDownloads;
        user.DownloadsList.PropertyChanged += OnDownloadsChanged;
        // Starts collapsed, so ShowDownloadsState fades it in the first time a row exists.
        DownloadsButton.Visibility = Visibility.Collapsed;
        ShowDownloadsState(user.DownloadsList);
    }

    /// <summary>Open the queue panel, e.g. from a toast.</summary>
    public void OpenDownloads()
    {
        // No flyout exists before a user is set up.
        if (downloadsFlyout is null) return;
        // Forced visible because the flyout is anchored to it, even with an empty queue; the
        // Closed handler collapses it again.
        DownloadsButton.Visibility = Visibility.Visible;
        downloadsFlyout.ShowAt(DownloadsButton);
    }

    private void OnDownloadsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only to Rows changes, and only when the sender really is a DownloadsList.
        if (e.PropertyName == nameof(DownloadsList.Rows) && sender is DownloadsList list) ShowDownloadsState(list);
    }

    private void ShowDownloadsState(DownloadsList list)
    {
        var rows = list.Rows;
        var any = rows.Count > 0;
        // The button appears by fading in from opacity 0. It collapses only when the queue is
        // empty and the flyout is not open.
        if (any && DownloadsButton.Visibility != Visibility.Visible)
        {
            DownloadsButton.Opacity = 0;
            DownloadsButton.Visibility = Visibility.Visible;
            Motion.Fade(DownloadsButton, 1, Motion.Medium);
        }
        else if (!any && downloadsFlyout?.IsOpen != true)
        {
            DownloadsButton.Visibility = Visibility.Collapsed;
        }

        var active = list.ActiveCount;
        // Driven by the active count, not the row count: rows with nothing active keep the button
        // but hide the badge and the meter.
        DownloadsBadge.Visibility = DownloadsMeter.Visibility = active > 0 ? Visibility.Visible : Visibility.Collapsed;
        DownloadsCount.Text = active.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A null overall progress switches the meter to indeterminate, with its value held at 0.
        var progress = DownloadRows.OverallProgress(rows);
        DownloadsMeter.IsIndeterminate = progress is null;
        DownloadsMeter.Value = progress ?? 0;
        // The accessible name carries the active count, for example "Downloads, 2 on the way".
        AutomationProperties.SetName(DownloadsButton, active > 0 ? $"Downloads, {active} on the way" : "Downloads");
    }

    /// <summary>Opened inside the window.</summary>
    public void OpenAbout() => about?.Open();

    /// <summary>Straight to 18+, or to its settings.</summary>
    public void OpenAdult(string place)
    {
        // "settings" opens the sheet whether or not the flag is on. Any other place needs both the
        // page and the flag.
        if (place == "settings") { adultSheet?.Open(); return; }
        if (adultPage is null || Graph.Current.Adult.On != true) return;           // no flag, no page
        ShowSection(adultPage);
        // A place of "1" only switches to the section; anything else is passed on to the page's
        // Show.
        if (place != "1") adultPage.Show(place);
    }

    /// <summary>Straight to Live TV, adding a source when asked.</summary>
    public void OpenLive(bool add)
    {
        // Does nothing before a shell exists.
        if (livePage is null) return;
        ShowSection(livePage);
        // The sheet opens after the switch, so it lies over Live TV.
        if (add) liveAdd?.Open();
    }

    /// <summary>Open the library panel on the given tab.</summary>
    public void OpenLibrary(string tab)
    {
        // The panel is switched to the requested tab before the flyout shows it.
        libraryPanel?.Show(tab);
        libraryFlyout?.ShowAt(LibraryButton);
    }

    /// <summary>
    /// Rebuilds the whole menu from current state. It runs on account, files, 18+ and update
    /// changes and after a folder is picked, so every label stays current. It does nothing while
    /// signed out.
    /// </summary>
    private void BuildAccountMenu()
    {
        if (Graph.SignedIn is not { } user) return;
        var account = user.Account;
        AccountMenu.Items.Clear();
        AccountMenu.Items.Add(new MenuFlyoutItem { Text = Graph.Auth.Email ?? "Signed in", IsEnabled = false });
        AccountMenu.Items.Add(new MenuFlyoutSeparator());
        // The active service's name, plus a count of the others in the order; three services give
        // "Name +2", one gives just the name, and none gives "not set up".
        var serviceLabel = account.ActiveService is { } s ? Versions.ServiceName(s) + (account.ServiceOrder.Count > 1 ? $" +{account.ServiceOrder.Count - 1}" : "") : "not set up";
        var service = new MenuFlyoutItem { Text = (account.NeedsSetup ? "Set up a streaming service…" : "Streaming service: " + serviceLabel + "…") };
        service.Click += (_, _) => user.Setup.OpenFromMenu();
        AccountMenu.Items.Add(service);

        // When SourceAddon.Name returns null, the label reads "None".
        var sourceItem = new MenuFlyoutItem { Text = "Source: " + (SourceAddon.Name(account.SourcesAddonUrl) ?? "None") + "…" };
        // OpenSource is assigned in BuildUser. A null argument opens the sheet without a link.
        sourceItem.Click += (_, _) => Graph.OpenSource!(null);
        AccountMenu.Items.Add(sourceItem);

        var files = new MenuFlyoutItem { Text = "Your files: " + user.Files.MenuLabel + "…" };
        files.Click += (_, _) => Graph.OpenFiles!(null);
        AccountMenu.Items.Add(files);

        // Where downloads land, only where there is actually a choice to make.
        if (Downloads.Downloads.IsAvailable)
        {
            var folder = new MenuFlyoutItem { Text = "Download folder: " + Downloads.Downloads.FolderLabel + "…" };
            folder.Click += (_, _) => ChooseDownloadFolder();
            AccountMenu.Items.Add(folder);
        }

        // The 18+ area's own on/off: in reach without being in the way.
        if (user.Adult.Available)
        {
            var adultItem = new MenuFlyoutItem { Text = "18+: " + (user.Adult.On ? "On" : "Off") + "…" };
            adultItem.Click += (_, _) => adultSheet?.Open();
            AccountMenu.Items.Add(adultItem);
        }

        var quality = new MenuFlyoutSubItem { Text = "Highest quality" };
        foreach (var (label, value) in new[] { ("4K", Resolution.R4K), ("1080p", Resolution.R1080p), ("720p", Resolution.R720p) })
        {
            // The radio items share one group. Only the entry equal to account.MaxResolution
            // starts checked, and if none match, none is checked.
            var item = new RadioMenuFlyoutItem { Text = label, GroupName = "quality", IsChecked = account.MaxResolution == value };
            item.Click += async (_, _) =>
            {
                // An API failure is shown as a toast.
                try { await account.SetMaxResolutionAsync(value); }
                catch (ApiException ex) { Graph.Toasts.Show(ex.Message); }
            };
            quality.Items.Add(item);
        }
        AccountMenu.Items.Add(quality);

        // The update item appears only once the check has reported a newer version.
        if (update.Latest is { } newer)
        {
            var updateItem = new MenuFlyoutItem { Text = "Update to Gardanor " + newer + "…" };
            updateItem.Click += (_, _) => update.Open();
            AccountMenu.Items.Add(updateItem);
        }
        AccountMenu.Items.Add(new MenuFlyoutSeparator());
        var aboutItem = new MenuFlyoutItem { Text = "About…" };
        aboutItem.Click += (_, _) => about?.Open();
        AccountMenu.Items.Add(aboutItem);
        var signOut = new MenuFlyoutItem { Text = "Sign out" };
        signOut.Click += async (_, _) => await Graph.Auth.SignOutAsync();
        AccountMenu.Items.Add(signOut);
        var delete = new MenuFlyoutItem { Text = "Delete account…" };
        delete.Click += (_, _) => DeleteAccount();
        AccountMenu.Items.Add(delete);
    }

    private async void ChooseDownloadFolder()
    {
        // The folder picker requires at least one file type filter; "*" allows everything.
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.VideosLibrary, CommitButtonText = "Use folder", FileTypeFilter = { "*" } };
        // In a desktop WinUI app, the picker must be tied to the window handle before it is shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        // Cancelling returns null, and the stored folder is left unchanged.
        if (await picker.PickSingleFolderAsync() is { } folder)
        {
            LocalSettings.DownloadFolder = folder.Path;
            // Rebuilt so the folder item shows the new label.
            BuildAccountMenu();
        }
    }

    private void OnUpdateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change to Latest adds or updates the menu's update item.
        if (e.PropertyName == nameof(UpdateCheck.Latest)) BuildAccountMenu();
        // Acts only when Required becomes true. The dialog is queued on the dispatcher instead of
        // being shown inside the handler.
        if (e.PropertyName == nameof(UpdateCheck.Required) && update.Required)
            DispatcherQueue.TryEnqueue(AskForUpdate);
    }

    /// <summary>A required update: the dialog can't be dismissed.</summary>
    private async void AskForUpdate()
    {
        // Without a XamlRoot the dialog cannot be shown, so nothing happens.
        if (Root.XamlRoot is null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Update Gardanor",
            Content = Ui.Text("This version of Gardanor no longer works. Download Gardanor " + update.Latest + " to keep watching.", "Lead"),
            PrimaryButtonText = "Download",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Root.ActualTheme,
        };
        // Every close attempt is cancelled, including the one after Download, so the dialog stays
        // up after update.Open runs.
        dialog.Closing += (_, args) => args.Cancel = true;
        dialog.PrimaryButtonClick += (_, _) => update.Open();
        await dialog.ShowAsync();
    }

    /// <summary>Delete the account on the server, then drop the local session.</summary>
    private async void DeleteAccount()
    {
        var body = Ui.Text("This removes your sign-in, linked streaming services, watch progress and preferences. Your Real-Debrid, TorBox or other service accounts stay as they are. This can't be undone.", "Lead");
        var error = Ui.Text("", "Note", Tokens.Brush("Danger"));
        error.Visibility = Visibility.Collapsed;
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Delete your Gardanor account?",
            Content = Ui.Column(12, body, error),
            PrimaryButtonText = "Delete account",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            // Without this it opens in the system's colours whatever the window is showing.
            RequestedTheme = Root.ActualTheme,
        };
        // A deferral keeps the dialog waiting while the request runs. On success the local session
        // is dropped; on an API error the message appears inside the dialog and the close is
        // cancelled, so the user can retry or cancel.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            try { await Graph.Api.DeleteMe(); Graph.Auth.SignOutLocally(); }
            catch (ApiException ex)
            {
                error.Text = ex.Message;
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            // Completed after either outcome, which lets the dialog finish its close or stay open.
            deferral.Complete();
        };
        await dialog.ShowAsync();
    }

    /// <summary>An add-source link into our own window. When there is no shell yet the link is
    /// remembered and the sheet opens the moment one exists.</summary>
    public void OpenLink(Uri link)
    {
        // Only add-source links are handled; any other host is ignored without a message.
        if (link.Host != "add-source") return;
        // Reads the url query parameter and trims it. A missing parameter yields null and gets the
        // toast below.
        var url = System.Web.HttpUtility.ParseQueryString(link.Query)["url"]?.Trim();
        if (url is null || !SourceAddon.IsLink(url))
        {
            Graph.Toasts.Show("That link has no add-on in it");
            return;
        }
        // With no shell or no sheet, the URL waits in pendingSource for BuildUser, and a newer
        // link replaces an older pending one.
        if (Graph.SignedIn is not null && source is not null) source.Open(url);
        else pendingSource = url;
    }

    /// <summary>Come to the front: restore the window if minimised, activate it and take the foreground.</summary>
    public void Bring()
    {
        // Only a minimised overlapped window is restored; full screen and Picture-in-Picture are
        // left as they are.
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } p) p.Restore();
        Activate();
        // Asks Windows to put this window in front of other apps' windows as well as activating
        // it.
        SetForegroundWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        // No shortcuts work while signed out.
        if (Graph.SignedIn is not { } user) return;
        // Ctrl is read from the current keyboard state, because the event itself carries only the
        // key.
        var ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);
        // While the player is open every key goes to it and nothing below runs, not even Escape.
        if (user.Player.IsOpen)
        {
            player?.HandleKey(e);
            return;
        }
        // Focus in a TextBox or PasswordBox counts as typing, so / still types text there.
        var typing = Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(Content.XamlRoot) is TextBox or PasswordBox;
        // While Live TV is the page, its keys steer the guide first.
        if (root == livePage && details.Count == 0 && livePage is not null && !user.Search.IsOpen)
        {
            // Live TV gets the key first, unless its add sheet is open or Ctrl is held. Once it
            // handles the key, nothing else sees it.
            if (liveAdd?.IsOpen != true && !ctrl && livePage.HandleKey(e, typing)) { e.Handled = true; return; }
        }
        switch (e.Key)
        {
            case VirtualKey.L when ctrl:
            {
                // Ctrl+L toggles the library flyout.
                if (libraryFlyout?.IsOpen == true) libraryFlyout.Hide(); else libraryFlyout?.ShowAt(LibraryButton);
                e.Handled = true;
                break;
            }
            case VirtualKey.K when ctrl:
                // Ctrl+K toggles search even while typing, unlike /.
                user.Search.Toggle();
                e.Handled = true;
                break;
            case (VirtualKey)191 when !typing && !user.Search.IsOpen: // the / key
                user.Search.Open();
                e.Handled = true;
                break;
            case VirtualKey.Escape:
                // Escape closes the topmost thing in a fixed order: About, the drive sheet, Live
                // add, the 18+ sheet, the source sheet, setup, search, then a title's overlay, and
                // finally the title itself. The key is marked handled even when nothing was open.
                if (about?.IsOpen == true) about.Close();
                else if (nasSheet?.IsOpen == true) nasSheet.Close();
                else if (liveAdd?.IsOpen == true) liveAdd.Close();
                else if (adultSheet?.IsOpen == true) adultSheet.Close();
                else if (source?.IsOpen == true) source.Close();
                else if (guide?.IsOpen == true) user.Setup.Close();
                else if (user.Search.IsOpen) palette?.Escape();
                else
                {
                    // A title's own overlay closes first, then the title itself.
                    if (details.Count > 0 && details[^1].CloseOverlay()) { }
                    else if (details.Count > 0) Back();
                }
                e.Handled = true;
                break;
            // Alt+Left and the GoBack key both pop a title. With no titles, Back does nothing, but
            // the key is still marked handled.
            case VirtualKey.Left when InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu).HasFlag(CoreVirtualKeyStates.Down):
            case VirtualKey.GoBack:
                Back();
                e.Handled = true;
                break;
        }
    }

    /// <summary>Full screen: the same window, the presenter switched. Closing the player puts it back.</summary>
    public bool IsFullScreen => AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen;

    /// <summary>
    /// Returns when already in the requested state. Turning full screen off always lands on the
    /// overlapped presenter.
    /// </summary>
    public void SetFullScreen(bool on)
    {
        if (on == IsFullScreen) return;
        AppWindow.SetPresenter(on ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Overlapped);
    }

    /// <summary>Picture-in-Picture: the same window as a compact overlay, 480x270 logical pixels.</summary>
    public bool IsPictureInPicture => AppWindow.Presenter.Kind == AppWindowPresenterKind.CompactOverlay;

    public void SetPictureInPicture(bool on)
    {
        // Turning it off also returns to the overlapped presenter.
        if (on == IsPictureInPicture) return;
        AppWindow.SetPresenter(on ? AppWindowPresenterKind.CompactOverlay : AppWindowPresenterKind.Overlapped);
        // Resize takes device pixels, so the logical 480×270 is scaled; at scale 1.5 that is
        // 720×405.
        if (on) AppWindow.Resize(new SizeInt32((int)(480 * Scale), (int)(270 * Scale)));
    }

    /// <summary>One toast at a time: a new one replaces the last, which fades out.</summary>
    private void ShowToast()
    {
        // Runs on any Toasts property change. The old toast always goes, and a new one appears
        // only when Current is set.
        var current = Graph.Toasts.Current;
        if (toast is not null)
        {
            // Held in a local so the fade callback removes that exact border after the field has
            // moved on.
            var fading = toast;
            Motion.Fade(fading, 0, Motion.Fast, () => ToastHost.Children.Remove(fading));
            toast = null;
        }
        if (current is null) return;
        toast = ToastView.Make(current);
        ToastHost.Children.Add(toast);
        Motion.Enter(toast, 8, Motion.Medium);
    }
}
