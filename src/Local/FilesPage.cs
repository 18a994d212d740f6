/*
 * Builds the library page: a rail of places on the left and a scrolling pane on the right that
 * draws whichever Place is current, both rebuilt from the LocalFiles model. Render sets the column
 * layout for the wide or compact width, then RenderRail and RenderPane clear their panels and
 * refill them. Each model property change, width crossing, search keystroke or account AI setting
 * change runs only the re-render it needs. Navigation always goes through Show, which resets the
 * page's view state and scrolls to the top; other re-renders keep the pane's scroll offset. The
 * shared value files.Matching drives spinners and disabled buttons throughout. It holds a folder
 * id while that folder is being recognized, or "new" or "new:" plus a drive id while a folder is
 * being added.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Play;
using Gardanor.Theme;

namespace Gardanor.Local;

/// <summary>
/// Your files: the rail lists the places (all titles, this computer, each connected drive,
/// added links) and the pane shows the one picked.
/// </summary>
public sealed class FilesPage : Grid, IScrollReporter
{
	/// <summary>
	/// Fixed rail width in the wide layout; in the compact layout Render gives the rail column a
	/// star width or zero instead.
	/// </summary>
	const double RailWidth = 320;

	/// <summary>
	/// The one source for every count and list on the page; the constructor subscribes to its
	/// PropertyChanged.
	/// </summary>
	readonly LocalFiles files;
	/// <summary>
	/// Opened with null to connect a new drive, and with a drive to add a folder on that drive.
	/// </summary>
	readonly NasSheet nas;
	/// <summary>
	/// One instance for the page's lifetime. Links puts it back into the pane, and OnFilesChanged
	/// calls its own Render so link changes update it without rebuilding the pane.
	/// </summary>
	readonly AddedLinksView added;

	/// <summary>
	/// Both column definitions are kept as fields so Render can resize them whenever the compact
	/// layout flips.
	/// </summary>
	ColumnDefinition railColumn = new() { Width = new GridLength(RailWidth) };
	ColumnDefinition paneColumn = new() { Width = new GridLength(1, GridUnitType.Star) };
	/// <summary>
	/// Render drops the right border line in the compact layout, where the rail fills the width.
	/// </summary>
	Border rail = new() { BorderBrush = Tokens.Brush("Line"), BorderThickness = new Thickness(0, 1, 1, 0) };
	/// <summary>
	/// Summary count chips at the top of the rail, cleared and refilled on every RenderRail.
	/// </summary>
	StackPanel chips = Components.Ui.Row(6);
	TextBox search = new() { PlaceholderText = "Find a folder or title" };
	StackPanel places = Components.Ui.Column(2);
	/// <summary>
	/// Its vertical offset is what IsScrolled reports and what RenderPane restores after a rebuild.
	/// </summary>
	ScrollViewer paneScroller = new() { HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
	StackPanel pane = new() { Spacing = 24, Padding = new Thickness(32, 24, 32, 48) };
	/// <summary>
	/// Keys of rail nodes whose folder lists are hidden, either "computer" or a drive id. The set
	/// survives re-renders, but RenderRail ignores it while the search box has text.
	/// </summary>
	readonly HashSet<string> collapsed = [];
	/// <summary>
	/// The Titles segment filter, "all", "shows" or "movies". Show resets it, so a new place always
	/// starts on all titles.
	/// </summary>
	string kind = "all";

	// The view this one was meant to open at; changing it re-renders, but a re-render the
	// place didn't ask for — the scanner's progress, a redraw — leaves you where you were.
	Place? place;
	/// <summary>
	/// Whether FolderDetail's list of unrecognized files is expanded; Show closes it again.
	/// </summary>
	bool unrecognizedOpen;

	// Below 720 the rail and the pane trade places rather than the rail shrinking
	// to a sliver — on a phone there's room for one of them, never both.
	bool compact;

	/// <summary>
	/// Wires the rail and pane into the grid's two columns, hooks every trigger that re-renders,
	/// then draws once.
	/// </summary>
	public FilesPage(LocalFiles files, NasSheet nas) {
		this.files = files;
		this.nas = nas;
		added = new AddedLinksView(files);
		Background = Tokens.Brush("Bg");
		Padding = new Thickness(0, 60, 0, 0);
		ColumnDefinitions.Add(railColumn);
		ColumnDefinitions.Add(paneColumn);

		search.Style = (Style)Application.Current.Resources["Field"];
		// Each keystroke rebuilds only the rail; the pane never reads the filter.
		search.TextChanged += (_, _) => RenderRail();
		// The rail scrolls inside itself.
		var railContent = Components.Ui.Column(12,
			Components.Ui.Text("Your files", "Heading"), chips, search, places);
		railContent.Padding = new Thickness(16, 24, 16, 32);
		rail.Child = new ScrollViewer {
			Content = railContent, HorizontalScrollMode = ScrollMode.Disabled,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
		};
		// The rail is Children[0]. Render hides the pane by reaching Children[1], so the order of
		// these two Add calls matters.
		Children.Add(rail);

		paneScroller.Content = pane;
		var paneBorder = new Border {
			Child = paneScroller,
			BorderBrush = Tokens.Brush("Line"), BorderThickness = new Thickness(0, 1, 0, 0),
		};
		Grid.SetColumn(paneBorder, 1);
		// This border becomes Children[1]; inserting another child before it would make Render
		// show and hide the wrong element.
		Children.Add(paneBorder);

		// On every scroll the window is told whether the pane sits more than 2 pixels from the
		// top.
		paneScroller.ViewChanged += (_, _) => App.Window?.SetScrolled(IsScrolled);

		// Only crossing 720 causes a full render. A resize from 1000 to 800 returns early; from
		// 800 to 700 it sets compact and redraws both panels.
		SizeChanged += (_, e) => {
			var c = e.NewSize.Width < 720;
			if (c == compact) return;
			compact = c;
			Render();
		};
		// The drive page lays its cards out by the pane's width, so crossing 960 redraws it.
		paneScroller.SizeChanged += (_, e) => {
			// Compares the two "below 960" flags, so only a crossing redraws. For example, 1000 to
			// 950 redraws and 950 to 900 does not, and only while a drive is shown.
			if (e.PreviousSize.Width < 960 != e.NewSize.Width < 960 && place?.Section == "drive") {
				RenderPane();
			}
		};

		// Routed through OnFilesChanged so each property redraws only what depends on it.
		files.PropertyChanged += OnFilesChanged;
		// The AI consent card and switch follow the account's AI setting.
		Graph.Current.Account.PropertyChanged += (_, e) => { if (e.PropertyName == "AiMatching") Render(); };
		// The first draw may be the skeleton if the cache hasn't loaded; the Loaded change then
		// redraws everything.
		Render();
	}

	/// <summary>Only what changed draws: adding a link must not rebuild the rail and pane under it.</summary>
	void OnFilesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
		// An add in progress only changes the links view itself.
		if (e.PropertyName == nameof(LocalFiles.Adding)) added.Render();
		// The rail counts the links; the pane shows them where it lists all titles.
		else if (e.PropertyName == nameof(LocalFiles.Added)) {
			added.Render();
			RenderRail();
			// A null place and "all" both end in RenderPane's default case, the all-titles pane,
			// which counts the links.
			if (place?.Section is null or "all") RenderPane();
		}
		else if (e.PropertyName == nameof(LocalFiles.NasDownloads)) {
			// The rail's per-drive saving count is the one always-visible sign a link
			// is still landing there; the pane's own copy only where that drive is shown.
			RenderRail();
			// Other places don't show downloads, so only a drive pane needs redrawing.
			if (place?.Section == "drive") RenderPane();
		} else if (e.PropertyName == nameof(LocalFiles.Drives) || e.PropertyName == nameof(LocalFiles.Loaded)
			|| e.PropertyName == nameof(LocalFiles.Folders) || e.PropertyName == nameof(LocalFiles.Matching)) Render();
	}

	/// <summary>
	/// The 2-pixel margin keeps a tiny leftover offset from counting as scrolled.
	/// </summary>
	public bool IsScrolled => paneScroller.VerticalOffset > 2;

	/// <summary>Opens "All titles", "This computer", a drive or a folder, always at the top.</summary>
	public void Show(Place? at) {
		// Every navigation funnels here, so clicking any place row also resets the title filter
		// and the unrecognized disclosure.
		place = at;
		kind = "all";
		unrecognizedOpen = false;
		Render();
		// Jumps to the top without animation, as the last argument disables it. Queued behind the
		// re-render's restore of the old offset, so the top wins.
		DispatcherQueue.TryEnqueue(() => paneScroller.ChangeView(null, 0.0, null, true));
	}

	void Render() {
		// Wide shows both panels with a 320 rail. Compact with no place fills the screen
		// with the rail and hides the pane. Compact with a place collapses the rail to width 0 and
		// gives the pane the whole width.
		var pageOpen = !compact || place is not null;
		var railShown = !compact || place is null;
		railColumn.Width = compact ? (railShown ? new GridLength(1, GridUnitType.Star) : new GridLength(0)) : new GridLength(RailWidth);
		paneColumn.Width = pageOpen ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
		rail.Visibility = railShown ? Visibility.Visible : Visibility.Collapsed;
		// The rail's right divider only exists beside a visible pane, in the wide layout.
		rail.BorderThickness = new Thickness(0, 1, compact ? 0 : 1, 0);
		// Children[1] is the pane's border, as the constructor added it second.
		Children[1].Visibility = pageOpen ? Visibility.Visible : Visibility.Collapsed;
		pane.Padding = compact ? new Thickness(16, 16, 16, 48) : new Thickness(32, 24, 32, 48);
		// The rail is drawn before the pane, and both read the same current place and Matching
		// state.
		RenderRail();
		RenderPane();
	}

	// ========== Places ==========

	/// <summary>Folders on this computer; linked drives have theirs under their own rail row.</summary>
	IReadOnlyList<LocalFolder> ComputerFolders =>
		[.. files.Folders.Where(f => f.Nas is null)];

	/// <summary>
	/// A drive's folders are those whose Nas id equals the drive id; computer folders have no Nas
	/// at all.
	/// </summary>
	IReadOnlyList<LocalFolder> DriveFolders(string driveId) =>
		[.. files.Folders.Where(f => f.Nas?.Id == driveId)];

	/// <summary>Every title in your own library, folders and "Added links" alike.</summary>
	List<LocalFiles.TitleGroup> AllTitles => LocalFiles.LibraryTitles(files.Folders, files.Added);

	/// <summary>
	/// Only pending downloads count, so finished or failed ones drop the rail's saving tag.
	/// </summary>
	int SavingOn(string driveId) =>
		files.NasDownloads.Count(d => d.DriveId == driveId && d.Status == NasDownloadStatus.Pending);

	/// <summary>
	/// Rebuilds the chips and the place rows from scratch; nothing from the previous draw is reused
	/// except the collapsed set.
	/// </summary>
	void RenderRail() {
		chips.Children.Clear();
		places.Children.Clear();
		// Before the cache is read, six placeholder rows are shown and no chips are drawn at all.
		if (!files.Loaded) {
			// First launch still reading what's in the cache (milliseconds locally): one
			// unlabeled "All titles" looked like the whole library while the drives and
			// computer folders were still arriving, then popped in under it.
			for (var i = 0; i < 6; i++) places.Children.Add(new Border {
				Height = 48, CornerRadius = new CornerRadius(8), Background = Tokens.Brush("Skeleton"),
				Margin = new Thickness(0, 2, 0, 2),
			});
			return;
		}
		var allTitles = AllTitles;
		// The title count covers folders and added links alike, the same list the all-titles pane
		// shows.
		chips.Children.Add(Chip(LocalFiles.Plural(allTitles.Count, "title")));
		chips.Children.Add(Chip(LocalFiles.Plural(files.Folders.Count, "folder")));
		// The drive chip appears only once at least one drive is connected.
		if (files.Drives.Count > 0) chips.Children.Add(Chip(LocalFiles.Plural(files.Drives.Count, "drive")));

		var filter = search.Text;
		var section = place?.Section;
		// "All titles" is highlighted for its own section, or for no place in the wide layout
		// where the pane defaults to it. In compact with no place the rail fills the screen, so
		// nothing is highlighted.
		places.Children.Add(RailLink(Mark("\uF0E2"), "All titles", LocalFiles.Plural(allTitles.Count, "title"),
			section == "all" || (section == null && !compact), new Place("all")));

		var computerFolders = ComputerFolders;
		// The node itself is active only when no folder is open. A folder is highlighted only
		// inside this section. Matching "new" means a computer folder is being added, and
		// PickFolder is its add action.
		places.Children.Add(RailNode("computer", Mark("\uE7F4"), "This computer",
			LocalFiles.Plural(computerFolders.Count, "folder") + " · " + LocalFiles.Plural(LocalFiles.Totals(computerFolders).Titles, "title"),
			new Place("computer"), section == "computer" && place?.FolderId is null,
			LocalFiles.FilterFolders(computerFolders, filter),
			id => new Place("computer", FolderId: id),
			section == "computer" ? place?.FolderId : null,
			files.Matching == "new", PickFolder));

		// A drive whose name matches keeps all its folders; otherwise the ones inside it that do.
		var q = LocalFiles.Fold(filter.Trim());
		foreach (var drive in files.Drives) {
			var folders = DriveFolders(drive.Id);
			// A drive name hit keeps every folder; otherwise only the folders the filter finds.
			// With query "kids", a drive named "Kids Nas" lists all its folders, while drive
			// "Home" lists just a folder named "Kids".
			var shown = q.Length == 0 || LocalFiles.Fold(drive.Name).Contains(q) ? [.. folders] : LocalFiles.FilterFolders(folders, filter);
			// A drive is dropped only when the query is non-empty, its name misses and none of its
			// folders match.
			if (q.Length > 0 && shown.Count == 0 && !LocalFiles.Fold(drive.Name).Contains(q)) continue;
			// Totals come from all of the drive's folders, not the filtered ones, so the subtitle
			// doesn't shrink while searching.
			var driveTotals = LocalFiles.Totals(folders);
			var driveActive = section == "drive" && place?.DriveId == drive.Id;
			// The drive id doubles as the collapse key, and its Add folder opens the drive sheet
			// for that drive rather than the system picker.
			places.Children.Add(RailNode(drive.Id, BrandMark(drive, 28), drive.Name,
				LocalFiles.Plural(driveTotals.Folders, "folder") + " · " + LocalFiles.Plural(driveTotals.Titles, "title"),
				new Place("drive", drive.Id),
				driveActive && place?.FolderId is null,
				shown, id => new Place("drive", drive.Id, id),
				driveActive ? place?.FolderId : null,
				files.Matching == "new:" + drive.Id, () => nas.Open(drive),
				SavingOn(drive.Id)));
		}

		// With no links yet, the subtitle invites adding one instead of showing a zero count.
		places.Children.Add(RailLink(Mark("\uE71B"), "Added links",
			files.Added.Count > 0 ? LocalFiles.Plural(files.Added.Count, "link") : "Add a magnet or .torrent",
			section == "links", new Place("links")));

		// Opening the sheet with null starts connecting a new drive.
		var connect = Components.Sheet.DashedRow("Connect a drive", () => nas.Open(null));
		connect.Margin = new Thickness(0, 8, 0, 0);
		places.Children.Add(connect);

		// The AI switch closes the rail when there is one.
		if (AiConsent.Switch() is { } aiSwitch) places.Children.Add(aiSwitch);
	}

	/// <summary>
	/// Text is always upper-cased. The text color defaults to Fg2 and the background to Surface2.
	/// </summary>
	static Border Chip(string text, string? token = null, string background = "Surface2") =>
		new() {
			Child = Components.Ui.Mono(text.ToUpperInvariant(), 11, true, Tokens.Brush(token ?? "Fg2")),
			Background = Tokens.Brush(background), CornerRadius = new CornerRadius(4),
			Padding = new Thickness(6, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center,
		};

	/// <summary>
	/// Marks above 32 pixels get the rounder 12 corner. The glyph is 45% of the size, for example
	/// 12.6 for the default 28.
	/// </summary>
	static Border Mark(string glyph, double size = 28) =>
		new() {
			Width = size, Height = size, CornerRadius = new CornerRadius(size > 32 ? 12 : 8),
			BorderBrush = Tokens.Brush("Line"), BorderThickness = new Thickness(1),
			Background = Tokens.Brush("Surface2"),
			Child = Components.Ui.Icon(glyph, size * 0.45, Tokens.Brush("Fg")),
		};

	/// <summary>
	/// Reuses Mark's frame but swaps its icon for the brand initial, 15-point above 32 pixels and
	/// 11-point otherwise. The casts rely on Mono returning a TextBlock.
	/// </summary>
	static Border BrandMark(NasDrive drive, double size) {
		var mark = Mark("", size);
		mark.Child = Components.Ui.Mono(LocalFiles.BrandOf(drive).Initial, size > 32 ? 15 : 11, true, Tokens.Brush("Fg"));
		((TextBlock)mark.Child).HorizontalAlignment = HorizontalAlignment.Center;
		((TextBlock)mark.Child).VerticalAlignment = VerticalAlignment.Center;
		return mark;
	}

	/// <summary>
	/// Every place row navigates through Show, so any click resets the filter, the disclosure and
	/// the scroll position.
	/// </summary>
	Button PlaceButton(UIElement content, Place target, bool active, Thickness padding) {
		var b = new Button {
			Content = content, Style = (Style)Application.Current.Resources["BaseButton"],
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			Padding = padding, CornerRadius = new CornerRadius(8),
			Background = active ? Tokens.Brush("Surface2") : new SolidColorBrush(Colors.Transparent),
		};
		b.Click += (_, _) => Show(target);
		return b;
	}

	/// <summary>
	/// Name over caption; only the name is trimmed with an ellipsis.
	/// </summary>
	static StackPanel NodeText(string name, string line) {
		var title = Components.Ui.Sans(name, 14, 500);
		title.TextTrimming = TextTrimming.CharacterEllipsis;
		var row = Components.Ui.Column(0,
			title,
			Components.Ui.Text(line, "Caption"));
		row.VerticalAlignment = VerticalAlignment.Center;
		return row;
	}

	/// <summary>A leaf place: "All titles" or "Added links".</summary>
	Button RailLink(Border mark, string name, string line, bool active, Place target) {
		var grid = new Grid { ColumnSpacing = 10 };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.Children.Add(mark);
		var text = NodeText(name, line);
		Grid.SetColumn(text, 1);
		grid.Children.Add(text);
		return PlaceButton(grid, target, active, new Thickness(34, 6, 8, 6));
	}

	/// <summary>A place with folders under it, one disclosure both for drives and for "This computer".</summary>
	FrameworkElement RailNode(string key, Border mark, string name, string line, Place target, bool active,
		IReadOnlyList<LocalFolder> folders, Func<string, Place> folderPlace, string? activeFolder,
		bool adding, Action onAdd, int saving = 0) {
		// A filter finds folders inside whatever has them, so anything it shows stays open.
		var shown = search.Text.Trim().Length > 0 || !collapsed.Contains(key);
		// Mark, text, then an optional auto column for the saving tag.
		var grid = new Grid { ColumnSpacing = 10 };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.Children.Add(mark);
		var text = NodeText(name, line);
		Grid.SetColumn(text, 1);
		grid.Children.Add(text);
		// The tag shows the pending download count for a drive; "This computer" passes no count,
		// so it never gets one.
		if (saving > 0) {
			// Rendered only while saving, then gone; a progress bar under every drive would be chrome the rest of the time.
			var tag = Components.Ui.Row(4, new ProgressRing { IsActive = true, Width = 10, Height = 10, Foreground = Tokens.Brush("Accent") },
				Components.Ui.Mono($"{saving}", 11, color: Tokens.Brush("Accent")));
			tag.VerticalAlignment = VerticalAlignment.Center;
			ToolTipService.SetToolTip(tag, $"Saving {saving}");
			Grid.SetColumn(tag, 2);
			grid.Children.Add(tag);
		}
		// The place button and the disclosure share one grid cell. The disclosure, 6 in and 24
		// wide, sits inside the button's 34-pixel left padding.
		var node = new Grid();
		node.Children.Add(PlaceButton(grid, target, active, new Thickness(34, 6, 8, 6)));
		// Remove returns false when the key is absent, in which case it is added, so one click
		// flips the state. Only the rail redraws.
		var disclosure = Components.Ui.Button(Components.Ui.Icon(shown ? Components.Ui.Glyph.Down : Components.Ui.Glyph.Forward, 10, Tokens.Brush("Fg3")), "BaseButton",
			() => { if (!collapsed.Remove(key)) collapsed.Add(key); RenderRail(); },
			shown ? $"Hide folders on {name}" : $"Show folders on {name}");
		disclosure.Width = disclosure.Height = 24;
		disclosure.Padding = new Thickness(0);
		disclosure.Margin = new Thickness(6, 0, 0, 0);
		disclosure.HorizontalAlignment = HorizontalAlignment.Left;
		disclosure.VerticalAlignment = VerticalAlignment.Center;
		node.Children.Add(disclosure);

		var block = Components.Ui.Column(2, node);
		// A collapsed node is just its header row, with no folders, spinner or Add folder.
		if (!shown) return block;
		// Each folder row is highlighted when its id equals the open folder passed in for this
		// node.
		foreach (var folder in folders) block.Children.Add(RailFolder(folder, folderPlace(folder.Id), activeFolder == folder.Id));
		// Nothing's empty while the recognizer is still reading this folder, so say so
		// instead of leaving the row blank under a folder that was just added.
		if (adding) {
			// Shown only while this node's "new" add is being matched.
			var recognizing = Components.Ui.Row(8,
				new ProgressRing { IsActive = true, Width = 12, Height = 12, Foreground = Tokens.Brush("Accent") },
				Components.Ui.Text("Recognizing your videos…", "Meta"));
			recognizing.Margin = new Thickness(44, 6, 8, 6);
			block.Children.Add(recognizing);
		}
		// Indented to 44 like the folder rows above it.
		var add = Components.Ui.Button(Components.Ui.Row(8,
			Components.Ui.Icon(Components.Ui.Glyph.Add, 11, Tokens.Brush("Fg3")),
			Components.Ui.Text("Add folder", "Meta", Tokens.Brush("Fg3"))),
			"BaseButton", onAdd);
		add.HorizontalAlignment = HorizontalAlignment.Stretch;
		add.HorizontalContentAlignment = HorizontalAlignment.Left;
		add.Padding = new Thickness(44, 6, 8, 6);
		// Any recognition in progress, anywhere, disables adding here.
		add.IsEnabled = files.Matching == null;
		block.Children.Add(add);
		return block;
	}

	/// <summary>
	/// Right side, in order: a spinner while this folder is being matched, an amber "N?" when files
	/// are unrecognized, then the title count.
	/// </summary>
	Button RailFolder(LocalFolder folder, Place target, bool active) {
		var (titles, unrecognized) = Summary(folder);
		var inner = new Grid { ColumnSpacing = 8 };
		inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		inner.Children.Add(Components.Ui.Icon("\uE8B7", 13, Tokens.Brush("Fg3")));
		var name = Components.Ui.Text(folder.Name, "Meta", Tokens.Brush(active ? "Fg" : "Fg2"));
		name.TextTrimming = TextTrimming.CharacterEllipsis;
		Grid.SetColumn(name, 1);
		inner.Children.Add(name);
		var right = Components.Ui.Row(6);
		if (files.Matching == folder.Id) right.Children.Add(new ProgressRing
			{ IsActive = true, Width = 10, Height = 10, Foreground = Tokens.Brush("Accent") });
		if (unrecognized.Count > 0) {
			var tag = Components.Ui.Mono($"{unrecognized.Count}?", 11, color: Tokens.Brush("Warning"));
			ToolTipService.SetToolTip(tag, $"{unrecognized.Count} not recognized");
			right.Children.Add(tag);
		}
		right.Children.Add(Components.Ui.Mono($"{titles.Count}", 11, color: Tokens.Brush("Fg3")));
		right.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(right, 2);
		inner.Children.Add(right);
		return PlaceButton(inner, target, active, new Thickness(44, 6, 8, 6));
	}

	/// <summary>
	/// A folder with null Files counts as empty. Summarize gets path and match pairs, and
	/// FolderDetail lists the second list's strings as file paths.
	/// </summary>
	static (List<LocalFiles.TitleGroup> Titles, List<string> Unrecognized) Summary(LocalFolder folder) =>
		LocalFiles.Summarize((folder.Files ?? []).Select(f => (f.Path, f.Match)));

	// ========== Pickers ==========

	// Folders on this computer come through the system picker, opened at Videos.
	async void PickFolder() {
		// The system folder picker, starting in the Videos library.
		var picker = new Windows.Storage.Pickers.FolderPicker {
			SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.VideosLibrary,
			FileTypeFilter = { "*" },
		};
		// In a desktop WinUI app the picker has to be bound to the window handle before it can
		// show.
		WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
		var folder = await picker.PickSingleFolderAsync();
		// A cancelled pick returns null and nothing is added.
		if (folder != null) await files.AddFolderAsync(folder.Path);
	}

	// ========== The pane, by place ==========

	void RenderPane() {
		// Read before clearing, because emptying the pane shrinks its content and moves the
		// offset.
		var offset = paneScroller.VerticalOffset;
		pane.Children.Clear();
		// Placeholders instead of empty states until the cache is read.
		if (!files.Loaded) {
			// First launch, reading the cache before the first GET lands (milliseconds locally;
			// a moment of honest "reading" during a cold scan) — decoy empty states would flash
			// "nothing connected" at someone who has everything.
			pane.Children.Add(new Border { Height = 14, Width = 160, HorizontalAlignment = HorizontalAlignment.Left,
				CornerRadius = new CornerRadius(4), Background = Tokens.Brush("Skeleton") });
			pane.Children.Add(new Border { Height = 64, CornerRadius = new CornerRadius(8), Background = Tokens.Brush("Skeleton") });
			pane.Children.Add(new Border { Height = 96, CornerRadius = new CornerRadius(8), Background = Tokens.Brush("Skeleton") });
			return;
		}
		// The AI consent card, when there's one to show, leads the pane.
		if (AiConsent.Card(files) is { } aiCard) pane.Children.Add(aiCard);
		// Order matters. A computer folder id that no longer exists falls through to the overview.
		// A drive id that no longer exists falls through to the not-connected message. A null
		// place, "all" or any other section ends in the default all-titles pane.
		switch (place) {
			case { Section: "computer", FolderId: { } id } when ComputerFolders.FirstOrDefault(f => f.Id == id) is { } f:
				FolderDetail(f, new Place("computer"), "This computer");
				break;
			case { Section: "computer" }:
				ComputerOverview();
				break;
			case { Section: "drive", DriveId: { } did } when files.Drives.FirstOrDefault(d => d.Id == did) is { } d:
				// A drive with a missing or stale folder id shows the drive overview instead.
				if (place.FolderId is { } fid && DriveFolders(did).FirstOrDefault(f => f.Id == fid) is { } folder)
					FolderDetail(folder, new Place("drive", did), d.Name);
				else DriveOverview(d);
				break;
			// Reached only when the drive id names no connected drive, for example after it was
			// removed on another device.
			case { Section: "drive", DriveId: not null }:
				pane.Children.Add(Components.Ui.Row(6,
					Components.Ui.Text("This drive isn’t connected anymore.", "Body", Tokens.Brush("Fg2")),
					Components.Sheet.Link("Your files", () => Show(null), "Accent")));
				break;
			case { Section: "links" }:
				// Links is the only pane that never draws TitlesSection.
				Links();
				break;
			default:
				AllTitlesPane();
				break;
		}
		// A re-render keeps where you were in the pane.
		if (offset > 0) DispatcherQueue.TryEnqueue(() => {
			// Queued on the dispatcher so it runs after the rebuilt pane has been laid out and has
			// its height again.
			paneScroller.ChangeView(null, offset, null, true);
		});
	}

	/// <summary>
	/// Needs upName whenever up is given. A null up means the parent is the rail itself, "Your
	/// files".
	/// </summary>
	void Crumbs(string current, Place? up = null, string? upName = null) {
		var row = Components.Ui.Row(6);
		// Compact shows one back button to the parent, or to the rail via Show(null), instead of
		// the full trail.
		if (compact) {
			// The pane fills the screen, so back is how it's left.
			var back = Components.Ui.Row(4, Components.Ui.Icon(Components.Ui.Glyph.Back, 11, Tokens.Brush("Accent")),
				Components.Ui.Sans(up is null ? "Your files" : upName!, 13, 500, color: Tokens.Brush("Accent")));
			row.Children.Add(Components.Ui.Button(back, "BaseButton", () => Show(up)));
			pane.Children.Add(row);
			return;
		}
		// The wide trail always starts at "Your files", which clears the place.
		row.Children.Add(Components.Sheet.Link("Your files", () => Show(null), "Fg2"));
		row.Children.Add(Components.Ui.Text("›", "Meta", Tokens.Brush("Fg3")));
		if (up != null) {
			row.Children.Add(Components.Sheet.Link(upName!, () => Show(up), "Fg2"));
			row.Children.Add(Components.Ui.Text("›", "Meta", Tokens.Brush("Fg3")));
		}
		row.Children.Add(Components.Ui.Text(current, "Meta", Tokens.Brush("Fg")));
		pane.Children.Add(row);
	}

	/// <summary>
	/// With no mark the first column is empty and auto-sized, and ColumnSpacing 0 keeps it from
	/// indenting the title.
	/// </summary>
	void Header(string title, IEnumerable<Border> chipsShown, IEnumerable<Button> actions, Border? mark = null) {
		var titleText = Components.Ui.Text(title, "Greeting");
		titleText.TextTrimming = TextTrimming.CharacterEllipsis;
		var copy = Components.Ui.Column(6, titleText);
		var tags = new WrapRow { Gap = 6 };
		foreach (var c in chipsShown) tags.Children.Add(c);
		if (tags.Children.Count > 0) copy.Children.Add(tags);
		var left = new Grid { ColumnSpacing = mark == null ? 0 : 16 };
		left.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		left.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		if (mark != null) left.Children.Add(mark);
		copy.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(copy, 1);
		left.Children.Add(copy);

		// Compact stacks the title block over a wrapping row of actions.
		if (compact) {
			// The buttons no longer fit beside the title, so they wrap under it.
			var row = new WrapRow { Gap = 8 };
			foreach (var a in actions) row.Children.Add(a);
			pane.Children.Add(Components.Ui.Column(12, left, row));
			return;
		}
		// Wide puts the actions in an auto column to the right, with the title taking the rest.
		var controls = Components.Ui.Row(8);
		foreach (var a in actions) { a.VerticalAlignment = VerticalAlignment.Center; controls.Children.Add(a); }
		var header = new Grid { ColumnSpacing = 16 };
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		header.Children.Add(left);
		controls.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(controls, 1);
		header.Children.Add(controls);
		pane.Children.Add(header);
	}

	/// <summary>
	/// Disabled while any folder is being recognized, the same rule as the rail's Add folder.
	/// </summary>
	Button AddFolderButton(Action onAdd) {
		var button = Components.Ui.Button(Components.Ui.Row(8,
			Components.Ui.Icon(Components.Ui.Glyph.Add, 11), Components.Ui.Text("Add folder", "Body")), "SecondaryButton", onAdd);
		button.IsEnabled = files.Matching == null;
		return button;
	}

	static StackPanel SectionHead(string title, int? count = null) {
		var head = Components.Ui.Row(8, Components.Ui.Text(title, "SectionTitle"));
		// The chip appears whenever a count is passed, including 0.
		if (count is { } c) head.Children.Add(Chip($"{c}"));
		return head;
	}

	/// <summary>Four figures, edge to edge: folders, titles (movies/shows), videos, not recognized (the warning number).</summary>
	void Stats(LocalFiles.FolderTotals stats) {
		// Tiles are at least 150 wide and 80 high, so the four figures wrap onto more rows when
		// the pane narrows.
		var grid = new TileGrid { MinTileWidth = 150, TileHeight = 80, Gap = 12 };
		grid.Children.Add(Stat(stats.Folders, "Folders"));
		grid.Children.Add(Stat(stats.Titles, LocalFiles.KindsLine(stats.Movies, stats.Shows)));
		grid.Children.Add(Stat(stats.Videos, "Videos"));
		grid.Children.Add(Stat(stats.Unrecognized, "Not recognized", notice: stats.Unrecognized > 0));
		pane.Children.Add(grid);
	}

	/// <summary>
	/// N0 adds group separators and no decimals, for example 12345 as "12,345" in an English
	/// culture. The notice flag turns both the number and its label amber.
	/// </summary>
	static Border Stat(int value, string label, bool notice = false) {
		var block = new Border();
		block.Child = Components.Ui.Column(2,
			Components.Ui.Sans($"{value:N0}", 26, 600, color: Tokens.Brush(notice ? "Warning" : "Fg")),
			Components.Ui.Text(label, "Meta", Tokens.Brush(notice ? "Warning" : "Fg2")));
		block.Padding = new Thickness(16, 12, 16, 12);
		block.BorderBrush = Tokens.Brush("Line");
		block.BorderThickness = new Thickness(1);
		block.CornerRadius = new CornerRadius(8);
		return block;
	}

	/// <summary>
	/// The bordered card used for every empty state.
	/// </summary>
	static Border Blank(params UIElement[] children) {
		var message = Components.Ui.Column(12, children);
		return new Border {
			Child = message, Padding = new Thickness(24),
			BorderBrush = Tokens.Brush("Line"), BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(8),
		};
	}

	static TextBlock Wrapped(string text, string style = "Body", string token = "Fg2") {
		var t = Components.Ui.Text(text, style, Tokens.Brush(token));
		t.TextWrapping = TextWrapping.Wrap;
		return t;
	}

	// Titles are the point (where your library is) and the path is the tiebreaker.
	void FolderTable(IReadOnlyList<LocalFolder> folders, Func<string, Place> folderPlace, bool adding, bool onDrive) {
		// Rows stack with no spacing; each row's top border draws the table's lines.
		var table = Components.Ui.Column(0);
		// In the compact layout the table has no column heads.
		if (!compact) {
			var columns = TableRow(Components.Ui.Text("Folder", "Caption", Tokens.Brush("Fg3")),
				Components.Ui.Text("Recognized", "Caption", Tokens.Brush("Fg3")),
				Components.Ui.Text("Videos", "Caption", Tokens.Brush("Fg3")),
				Components.Ui.Text("Titles", "Caption", Tokens.Brush("Fg3")), null);
			columns.Padding = new Thickness(12, 0, 12, 8);
			table.Children.Add(columns);
		}
		foreach (var folder in folders) {
			var (titles, unrecognized) = Summary(folder);
			// Counts every file, recognized or not; a null list counts as 0.
			var total = folder.Files?.Count ?? 0;
			var name = Components.Ui.Row(8);
			// While this folder is being matched, the folder icon becomes a spinner.
			name.Children.Add(files.Matching == folder.Id
				? new ProgressRing { IsActive = true, Width = 13, Height = 13, Foreground = Tokens.Brush("Accent") }
				: Components.Ui.Icon("\uE8B7", 13, Tokens.Brush("Fg3")));
			var folderName = Components.Ui.Sans(folder.Name, 14, 500);
			folderName.TextTrimming = TextTrimming.CharacterEllipsis;
			name.Children.Add(folderName);
			if (onDrive) {
				// Where in the drive the folder sits.
				var where = LocalFiles.DrivePathLabel(string.Join('/', (folder.Nas?.Path ?? "").Split('/')[..^1]));
				if (!string.IsNullOrEmpty(where)) name.Children.Add(Components.Ui.Text(where, "Caption", Tokens.Brush("Fg3")));
			}
			if (unrecognized.Count > 0) name.Children.Add(Components.Ui.Mono($"{unrecognized.Count}?", 11, color: Tokens.Brush("Warning")));
			// How much of the folder is catalogued, as a share of a gray track: a
			// glance shows which folders the recognizer hasn't finished with.
			var coverage = total == 0 ? 0 : (double)(total - unrecognized.Count) / total;
			// Two star columns split the track by coverage. With 10 files and 3 unrecognized,
			// coverage is 0.7: the filled part takes 0.7 and the amber track shows 0.3. An empty
			// folder gets a neutral track with no fill.
			var track = new Grid {
				Height = 4, CornerRadius = new CornerRadius(2), Background = Tokens.Brush(total == 0 ? "Surface3" : "Warning"),
				VerticalAlignment = VerticalAlignment.Center,
			};
			// The 0.0001 floor keeps each star weight above zero, so full coverage gives weights 1
			// and 0.0001.
			track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.0001, coverage), GridUnitType.Star) });
			track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.0001, 1 - coverage), GridUnitType.Star) });
			if (total > 0) track.Children.Add(new Border { Background = Tokens.Brush("Instant"), CornerRadius = new CornerRadius(2) });
			// Rounded to a whole percent; 2 of 3 recognized shows "67%".
			ToolTipService.SetToolTip(track, $"{Math.Round(coverage * 100)}% recognized");
			// The whole row opens the folder.
			var row = PlaceButton(TableRow(name, track,
				Components.Ui.Mono($"{total}", 12, color: Tokens.Brush("Fg2")),
				Components.Ui.Mono($"{titles.Count}", 12, color: Tokens.Brush("Fg2")),
				Components.Ui.Icon(Components.Ui.Glyph.Forward, 10, Tokens.Brush("Fg3"))),
				folderPlace(folder.Id), false, new Thickness(12, 10, 12, 10));
			// Square corners and a top-only border let the buttons read as table rows.
			row.BorderBrush = Tokens.Brush("Line");
			row.BorderThickness = new Thickness(0, 1, 0, 0);
			row.CornerRadius = new CornerRadius(0);
			table.Children.Add(row);
		}
		// The table's last row while a new folder on this page is still being recognized.
		if (adding) table.Children.Add(new Border {
			Child = Components.Ui.Column(2,
				Components.Ui.Row(8, new ProgressRing { IsActive = true, Width = 13, Height = 13, Foreground = Tokens.Brush("Accent") },
					Components.Ui.Text("Recognizing your videos…", "Body")),
				Components.Ui.Text("Large folders can take a minute.", "Meta")),
			Padding = new Thickness(12, 10, 12, 10), BorderBrush = Tokens.Brush("Line"),
			BorderThickness = new Thickness(0, 1, 0, 0),
		});
		pane.Children.Add(table);
	}

	/// <summary>
	/// Wide columns are name, bar, videos, titles and chevron at indices 0 to 4. Compact has only
	/// name, titles and chevron at 0 to 2, and n tracks which index titles lands on.
	/// </summary>
	Grid TableRow(UIElement name, UIElement? bar, UIElement videos, UIElement titles, UIElement? chevron) {
		var grid = new Grid { ColumnSpacing = 16 };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		if (!compact) {
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
		}
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
		grid.Children.Add(name);
		var n = 1;
		if (!compact) {
			// A null bar leaves column 1 empty, while videos and titles keep their places.
			if (bar != null) { Grid.SetColumn((FrameworkElement)bar, n); grid.Children.Add(bar); }
			Grid.SetColumn((FrameworkElement)videos, n + 1); grid.Children.Add(videos); n += 2;
		}
		Grid.SetColumn((FrameworkElement)titles, n); grid.Children.Add(titles);
		if (chevron != null) { Grid.SetColumn((FrameworkElement)chevron, n + 1); grid.Children.Add(chevron); }
		return grid;
	}

	void TitlesSection(List<LocalFiles.TitleGroup> titles) {
		// Anything that isn't a movie counts as a show, both here and in the filter below.
		var movies = titles.Count(t => t.Category == MediaCategory.Movies);
		var shows = titles.Count - movies;
		var head = new Grid();
		head.Children.Add(SectionHead("Titles"));
		// The segmented filter appears only when both kinds are present; otherwise the list shows
		// whatever kind keeps.
		if (movies > 0 && shows > 0) {
			var seg = new Segmented { HorizontalAlignment = HorizontalAlignment.Right };
			seg.SetOptions([new("all", "All", titles.Count), new("shows", "Shows", shows), new("movies", "Movies", movies)], kind);
			// Changing the filter repaints only the pane, which keeps the scroll offset.
			seg.SelectionChanged += value => { kind = (string)value; RenderPane(); };
			head.Children.Add(seg);
		}
		var shown = kind switch {
			"movies" => titles.Where(t => t.Category == MediaCategory.Movies),
			"shows" => titles.Where(t => t.Category != MediaCategory.Movies),
			_ => (IEnumerable<LocalFiles.TitleGroup>)titles,
		};
		// Poster tiles are at least 132 wide.
		var grid = new TileGrid { MinTileWidth = 132, Ratio = 1.5, Extra = 52, Gap = 16 };
		foreach (var title in shown) grid.Children.Add(Poster(title));
		pane.Children.Add(Components.Ui.Column(16, head, grid));
	}

	/// <summary>
	/// Poster above a caption. The whole card opens the title by its category, TMDB id and name.
	/// </summary>
	static Button Poster(LocalFiles.TitleGroup title) {
		var poster = new RemoteImage(title.PosterUrl, 8);
		var grid = new Grid { RowSpacing = 8 };
		grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		grid.Children.Add(poster);
		var caption = CardFrame.Caption(title.Title, title.CountLine);
		((TextBlock)caption.Children[0]).TextTrimming = TextTrimming.CharacterEllipsis;
		Grid.SetRow(caption, 1);
		grid.Children.Add(caption);
		return CardFrame.Make(grid, poster, () => Graph.Open(new TitleRef(title.Category, title.TmdbId, title.Title)), 8);
	}

	// ========== Panes ==========

	void AllTitlesPane() {
		// The header chip splits titles into movies and shows; movies are the total minus the
		// shows.
		var titles = AllTitles;
		var shows = titles.Count(t => t.Category != MediaCategory.Movies);
		Crumbs("All titles");
		Header("All titles", [Chip(LocalFiles.KindsLine(titles.Count - shows, shows))],
			[AddFolderButton(PickFolder)]);
		// An empty library offers all three ways to add videos: a folder, a drive or a link.
		if (titles.Count > 0) TitlesSection(titles);
		else {
			var actions = new WrapRow { Gap = 8 };
			actions.Children.Add(Components.Ui.Button("Add folder", "PrimaryButton", PickFolder));
			actions.Children.Add(Components.Ui.Button("Connect a drive", "SecondaryButton", () => nas.Open(null)));
			actions.Children.Add(Components.Ui.Button("Add a link", "TextButton", () => Show(new("links"))));
			const string body = "Add a folder of videos, connect the drive at home or add a link. They play right from the file.";
			pane.Children.Add(Blank(Components.Ui.Text("Your own movies and shows", "SectionTitle"), Wrapped(body), actions));
		}
	}

	void ComputerOverview() {
		var folders = ComputerFolders;
		Crumbs("This computer");
		Header("This computer", [], [AddFolderButton(PickFolder)]);
		Stats(LocalFiles.Totals(folders));
		pane.Children.Add(SectionHead("Folders", folders.Count));
		// The empty card is skipped while a first folder is being added, so the table can show its
		// recognizing row instead.
		if (folders.Count == 0 && files.Matching != "new") pane.Children.Add(Blank(
			Wrapped("Pick a folder of movies or shows. Gardanor recognizes what's in it."),
			Components.Ui.Button("Add folder", "PrimaryButton", PickFolder)));
		else FolderTable(folders, id => new Place("computer", FolderId: id), files.Matching == "new", false);
	}

	void DriveOverview(NasDrive drive) {
		var folders = DriveFolders(drive.Id);
		// Same pending-only filter as SavingOn, so the rail tag and this card agree.
		var saving = files.NasDownloads.Where(d => d.DriveId == drive.Id && d.Status == NasDownloadStatus.Pending).ToList();
		Crumbs(drive.Name);
		var driveTags = new List<Border> { Chip(LocalFiles.BrandOf(drive).Name) };
		// The saving chip uses the accent color to set it apart from the brand chip.
		if (saving.Count > 0) driveTags.Add(Chip($"Saving {saving.Count}", "Accent"));
		Header(drive.Name, driveTags,
			[AddFolderButton(() => nas.Open(drive)),
			 Components.Ui.Button("Remove drive", "TextButton", () => RemoveDrive(drive))],
			BrandMark(drive, 56));
		Stats(LocalFiles.Totals(folders));

		// The cards sit side by side, or stack below the width where two no longer fit.
		var cards = new List<FrameworkElement>();
		// Each download shows its rounded percent, or "…" when there's no progress yet. The bar
		// gets a 0 to 1 fraction, so 42.6 reads "43%" and fills 0.426.
		if (saving.Count > 0) {
			var block = Components.Ui.Column(12, Components.Ui.Text("Saving now", "SectionTitle"));
			foreach (var download in saving) {
				var line = new Grid { ColumnSpacing = 8 };
				line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				var title = Components.Ui.Text(download.Title, "Body");
				title.TextTrimming = TextTrimming.CharacterEllipsis;
				line.Children.Add(title);
				var percent = Components.Ui.Mono(download.Progress is { } p ? $"{Math.Round(p)}%" : "…", 12, color: Tokens.Brush("Fg2"));
				Grid.SetColumn(percent, 1);
				line.Children.Add(percent);
				block.Children.Add(Components.Ui.Column(6, line,
					CardFrame.ProgressLine((download.Progress ?? 0) / 100, Tokens.Brush("Accent"), Tokens.Brush("Surface3"))));
			}
			cards.Add(Card(block));
		}
		// The folder settings card appears only on drives that can save downloads.
		if (drive.CanSave) cards.Add(Card(SaveFolders(drive)));
		if (cards.Count > 0) {
			var cols = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
			// When wide, each card gets its own star column; when narrow, its own row. Two cards
			// at 800 wide land in rows 0 and 1 of column 0.
			for (var i = 0; i < cards.Count; i++) {
				// 0 until the pane is first arranged: read a little later, then re-laid out.
				var narrow = paneScroller.ActualWidth is > 0 and < 960;
				if (narrow) cols.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				else cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				Grid.SetRow(cards[i], narrow ? i : 0);
				Grid.SetColumn(cards[i], narrow ? 0 : i);
				cols.Children.Add(cards[i]);
			}
			pane.Children.Add(cols);
		}

		// The rail and this pane both use "new:" plus the drive id to mark an add on this drive.
		var adding = files.Matching == "new:" + drive.Id;
		pane.Children.Add(SectionHead("Folders", folders.Count));
		if (folders.Count == 0 && !adding) pane.Children.Add(Blank(
			Wrapped("Pick a folder with movies or shows on " + drive.Name + "."),
			Components.Ui.Button("Add folder", "PrimaryButton", () => nas.Open(drive))));
		else FolderTable(folders, id => new Place("drive", drive.Id, id), adding, true);
	}

	static Border Card(UIElement child) {
		return new Border {
			Child = child, Padding = new Thickness(16),
			BorderBrush = Tokens.Brush("Line"), BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(8),
		};
	}

	/// <summary>Where links saved to the drive land: one folder for movies, one for shows.</summary>
	StackPanel SaveFolders(NasDrive drive) {
		// One row per category: label, current folder or an amber "Not set", then a Choose or
		// Change link.
		var block = Components.Ui.Column(12, Components.Ui.Text("Download folders", "SectionTitle"));
		(MediaCategory Category, string Label, string? Folder)[] rows = [
			(MediaCategory.Movies, "Movies", drive.MoviesFolder),
			(MediaCategory.Shows, "Shows", drive.ShowsFolder),
		];
		foreach (var (category, label, folder) in rows) {
			var grid = new Grid { ColumnSpacing = 12 };
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.Children.Add(Components.Ui.Text(label, "Meta"));
			FrameworkElement path = folder != null
				? Components.Ui.Row(6, Components.Ui.Icon("\uE8B7", 12, Tokens.Brush("Fg3")), Components.Ui.Text(LocalFiles.DrivePathLabel(folder), "Body"))
				: Components.Ui.Text("Not set", "Meta", Tokens.Brush("Warning"));
			Grid.SetColumn(path, 1);
			grid.Children.Add(path);
			// A null result from the drive folder picker means nothing was chosen. The update
			// passes the other category's current folder unchanged, so only one folder is
			// replaced.
			var change = Components.Sheet.Link(folder == null ? "Choose" : "Change", () =>
				Graph.PickDriveFolder(drive, category, folder => {
					if (folder == null) return;
					_ = category == MediaCategory.Movies
						? files.UpdateDriveAsync(drive, folder, drive.ShowsFolder)
						: files.UpdateDriveAsync(drive, drive.MoviesFolder, folder);
				}), "Accent");
			Grid.SetColumn(change, 2);
			grid.Children.Add(change);
			block.Children.Add(grid);
		}
		return block;
	}

	/// <summary>
	/// Confirmation defaults to Cancel and follows the page's current light or dark theme.
	/// </summary>
	async void RemoveDrive(NasDrive drive) {
		var confirm = new ContentDialog {
			XamlRoot = XamlRoot, Title = $"Remove {drive.Name}?",
			Content = Wrapped("Its folders leave Gardanor on every device. Nothing on the drive changes.", "Lead", "Fg2"),
			PrimaryButtonText = "Remove", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close,
			RequestedTheme = ActualTheme,
		};
		// Anything but the Remove button, including closing the dialog, leaves the drive
		// connected.
		if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
		// Leaves the drive page first. Otherwise, once the drive is gone, RenderPane would land in
		// the not-connected message for it.
		Show(null);
		await files.RemoveDriveAsync(drive);
	}

	/// <summary>
	/// Draws one folder: header chips, Refresh and Remove, its titles, then its unrecognized files
	/// behind a disclosure.
	/// </summary>
	void FolderDetail(LocalFolder folder, Place up, string upName) {
		var (titles, unrecognized) = Summary(folder);
		var total = folder.Files?.Count ?? 0;
		var rescanning = files.Matching == folder.Id;
		Crumbs(folder.Name, up, upName);
		var folderTags = new List<Border>
			{ Chip(LocalFiles.Plural(total, "video")) };
		// Recognized means total minus unrecognized, so 12 files with 2 unplaced gives "10
		// recognized".
		if (total - unrecognized.Count > 0) folderTags.Add(Chip($"{total - unrecognized.Count} recognized", "Instant"));
		if (unrecognized.Count > 0) folderTags.Add(Chip($"{unrecognized.Count} not recognized", "Warning"));
		FrameworkElement refreshMark = rescanning
			? new ProgressRing { IsActive = true, Width = 12, Height = 12, Foreground = Tokens.Brush("Accent") }
			: Components.Ui.Icon("\uE72C", 12);
		var refresh = Components.Ui.Button(Components.Ui.Row(8,
			refreshMark,
			Components.Ui.Text(rescanning ? "Looking…" : "Refresh", "Body")), "SecondaryButton", () => files.RefreshFolderAsync(folder));
		refresh.IsEnabled = files.Matching == null;
		// Navigates up before removing, so the pane never sits on the folder as it disappears; the
		// removal is started without awaiting it.
		var remove = Components.Ui.Button("Remove", "TextButton", () => { Show(up); files.RemoveFolderAsync(folder); });
		Header(folder.Name, folderTags, [refresh, remove]);

		if (titles.Count > 0) TitlesSection(titles);
		else pane.Children.Add(Components.Ui.Column(12,
			SectionHead("Titles"), Components.Ui.Text("Nothing recognized here yet.", "Body", Tokens.Brush("Fg2"))));

		// With nothing unrecognized the pane ends after the titles.
		if (unrecognized.Count == 0) return;
		// The files the recognizer couldn't place, behind a disclosure; naming them
		// like "Movie (2020)" helps.
		var head = Components.Ui.Row(8,
			Components.Ui.Icon(unrecognizedOpen ? Components.Ui.Glyph.Down : Components.Ui.Glyph.Forward, 10, Tokens.Brush("Fg3")),
			Components.Ui.Text("Not recognized", "SectionTitle"),
			Chip($"{unrecognized.Count}", "Warning"));
		// The naming hint only fits in the wide layout. The line after it centers whichever
		// element ends up last.
		if (!compact) head.Children.Add(Components.Ui.Text("Name it like “Movie (2020)”, then Refresh", "Meta", Tokens.Brush("Fg3")));
		((FrameworkElement)head.Children[head.Children.Count - 1]).VerticalAlignment = VerticalAlignment.Center;
		// Toggling repaints only the pane, so the scroll offset is kept.
		var block = Components.Ui.Column(8, Components.Ui.Button(head, "BaseButton",
			() => { unrecognizedOpen = !unrecognizedOpen; RenderPane(); }));
		((Button)block.Children[0]).HorizontalAlignment = HorizontalAlignment.Left;
		if (unrecognizedOpen) {
			var names = Components.Ui.Column(2);
			// Full paths are trimmed to fit, with each one also in a tooltip.
			foreach (var path in unrecognized) {
				var line = Components.Ui.Mono(path, 12, color: Tokens.Brush("Fg2"));
				line.TextTrimming = TextTrimming.CharacterEllipsis;
				ToolTipService.SetToolTip(line, path);
				names.Children.Add(line);
			}
			names.Margin = new Thickness(18, 0, 0, 0);
			block.Children.Add(names);
		}
		pane.Children.Add(block);
	}

	/// <summary>Links added as a magnet or a .torrent.</summary>
	void Links() {
		const string name = "Added links";
		Crumbs(name);
		Header(name, [Chip(LocalFiles.Plural(files.Added.Count, "link"))], []);
		// The same AddedLinksView instance goes back into the pane each time, after RenderPane's
		// Clear has detached it.
		pane.Children.Add(added);
	}

	/// <summary>
	/// Section is "all", "computer", "drive" or "links". As a record it compares by value, and a
	/// null place means the default: all titles when wide, the rail alone when compact.
	/// </summary>
	public sealed record Place(string Section, string? DriveId = null, string? FolderId = null);
}
