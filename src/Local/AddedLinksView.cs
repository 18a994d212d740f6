/*
 * Turns pasted, typed, dropped or picked input into a magnet link, hands it to
 * files.AddMagnetAsync, and lists each entry of files.Added as a card with its progress, status,
 * matched titles and unmatched files. Render is the single refresh path: it throws away every row
 * and rebuilds them from files. Per-row choices therefore live in fields keyed by ids (showingAll,
 * naming) rather than in controls, and every toggle changes one of those fields and then calls
 * Render.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Gardanor.Components;
using Gardanor.Data;
using Gardanor.Theme;

namespace Gardanor.Local;

public sealed class AddedLinksView : StackPanel
{
    /// <summary>
    /// Source of both the Added list and the Adding flag; Render reads nothing else to decide what
    /// to show.
    /// </summary>
    private readonly LocalFiles files;
    private readonly TextBox magnetField = new() { PlaceholderText = "Paste a magnet link", FontFamily = Tokens.Font("Mono"), FontSize = 13 };
    private readonly StackPanel items = new() { Spacing = 12 };
    private readonly TextBlock error = Ui.Text("", "Note", Tokens.Brush("Danger"));
    private readonly Button add;
    /// <summary>
    /// Ids of items whose unmatched-file list is expanded; the toggle in Unmatched adds or removes
    /// an id.
    /// </summary>
    private readonly HashSet<string> showingAll = new();
    /// <summary>
    /// Id of the one file whose AddedMatch panel is open, or null; opening another file's panel
    /// replaces it, so at most one is open.
    /// </summary>
    private string? naming;
    private const int UnmatchedShown = 3;

    public AddedLinksView(LocalFiles files)
    {
        this.files = files;
        Spacing = 12;
        // The button must exist before AddBox runs on the next lines, because AddBox places it in
        // its grid.
        add = Ui.Button("Add", "PrimaryButton", Submit);
        Children.Add(Sheet.Section("Add from a link"));
        Children.Add(Capped(AddBox(), 640));
        // Stays hidden until Submit rejects some text.
        error.Visibility = Visibility.Collapsed;
        Children.Add(error);
        var pick = Sheet.Link("or choose a .torrent file", PickTorrent, "Accent");
        pick.HorizontalAlignment = HorizontalAlignment.Left;
        Children.Add(pick);
        Children.Add(items);
        Render();
    }

    /// <summary>Names the service everything here is stored in, or streaming services in
    /// general when there is more than one.</summary>
    public static string StoreTitle(IReadOnlyList<Api.CollectionItem> added)
    {
        // An empty list gives zero services and falls to the general wording; two items on the
        // same service give one, so the title names that service.
        var services = added.Select(i => i.Service).Distinct().ToList();
        return services.Count == 1 ? $"In your {Versions.ServiceName(services[0])}" : "In your streaming services";
    }

    public void Render()
    {
        // Only the button reflects Adding; the Enter key and auto-submit paths call Submit without
        // checking it.
        add.Content = files.Adding ? "Adding…" : "Add";
        add.IsEnabled = !files.Adding;
        // Every card is rebuilt here, so nothing set on an old control survives a Render.
        items.Children.Clear();
        foreach (var item in files.Added)
            items.Children.Add(Capped(AddedRow(item), 720));
    }

    /// <summary>Paste, type, or drop a link. A pasted or typed magnet adds itself — one of those
    /// is a deliberate gesture with nothing left to confirm, so waiting on the Add button only
    /// made it lag.</summary>
    private Grid AddBox()
    {
        magnetField.Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["Field"];
        magnetField.TextChanged += (_, _) =>
        {
            // Fires only for text that parses as a magnet and is over 60 characters long. When
            // Submit clears the field, TextChanged runs again, and the length check keeps it from
            // submitting a second time.
            if (LocalFiles.MagnetIn(magnetField.Text) != null && magnetField.Text.Length > 60) Submit();
        };
        // Enter adds in one keystroke, for people who do this by keyboard.
        magnetField.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) Submit(); };
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(magnetField);
        Grid.SetColumn(add, 1);
        grid.Children.Add(add);
        // WinUI hands out the path on drop, which is why this one can parse the file rather than
        // asking the backend to.
        grid.AllowDrop = true;
        // Every drag is offered Copy; the Drop handler does the filtering.
        grid.DragOver += (_, e) => e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        grid.Drop += async (_, e) =>
        {
            // Drops that carry no files, such as plain text, are ignored.
            if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)) return;
            // Each .torrent in a multi-file drop is added in turn, awaiting one before the next;
            // other file types are skipped without a message.
            foreach (var item in await e.DataView.GetStorageItemsAsync())
                if (item is Windows.Storage.StorageFile f && f.FileType.Equals(".torrent", StringComparison.OrdinalIgnoreCase))
                    await AddTorrent(f.Path);
        };
        return grid;
    }

    private void Submit()
    {
        var magnet = LocalFiles.MagnetIn(magnetField.Text);
        // On bad input the text is kept so it can be corrected.
        if (magnet == null) { error.Text = "That isn't a magnet link"; error.Visibility = Visibility.Visible; return; }
        error.Visibility = Visibility.Collapsed;
        // Cleared before the add starts, so the field is empty while the request runs.
        magnetField.Text = "";
        // The task is discarded, so Submit returns without waiting on the add.
        _ = files.AddMagnetAsync(magnet);
    }

    private async void PickTorrent()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".torrent" } };
        // A WinUI 3 desktop picker has to be tied to a window handle before it can open.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
        var file = await picker.PickSingleFileAsync();
        // PickSingleFileAsync returns null when the dialog is cancelled, and nothing is added.
        if (file != null) await AddTorrent(file.Path);
    }

    /// <summary>A .torrent leaves the device as a magnet link, exactly like one pasted — the
    /// server gets the same thing either way.</summary>
    private async Task AddTorrent(string path)
    {
        // Reads the whole file and converts it; a null result means it could not be read as a
        // torrent.
        var magnet = TorrentMagnet.From(await System.IO.File.ReadAllBytesAsync(path));
        if (magnet == null) { Graph.Toasts.Show("That file isn't a torrent"); return; }
        await files.AddMagnetAsync(magnet);
    }

    private FrameworkElement AddedRow(Api.CollectionItem item)
    {
        // Title left, Remove right: the only two things that can be done to a row.
        var top = new Grid { ColumnSpacing = 12 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = Ui.Sans(item.Title, 15, 600);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        top.Children.Add(Ui.Row(8, name, Ui.Text(Versions.ServiceName(item.Service), "Meta")));
        // Each row's Remove captures its own item.
        var remove = Sheet.Link("Remove", () => files.RemoveAddedAsync(item), "Fg2");
        Grid.SetColumn(remove, 1);
        top.Children.Add(remove);
        var column = Ui.Column(8, top);
        // The bar appears only while the item is pending; a missing progress value draws as 0 of
        // 100.
        if (LocalFiles.IsPending(item))
            column.Children.Add(new ProgressBar { Value = (item.RemoteProgress ?? 0) * 100, Maximum = 100, Height = 4, Foreground = Tokens.Brush("Accent") });
        column.Children.Add(Ui.Text(LocalFiles.AddedLine(item), "Meta",
            Tokens.Brush(item.Status == Api.PlaybackStatus.Failed ? "Danger" : "Fg2")));
        // Matched titles and unmatched files are listed only once the item is Ready.
        if (item.Status == Api.PlaybackStatus.Ready)
        {
            // A null Files list counts as empty, which gives no title rows.
            var titles = LocalFiles.Summarize((item.Files ?? new()).Select(f => (f.Path, f.Match))).Titles;
            column.Children.Add(TitleRows(titles));
            Unmatched(item, column);
        }
        return new Microsoft.UI.Xaml.Controls.Border
        {
            Child = column,
            Padding = new Microsoft.UI.Xaml.Thickness(16),
            Background = Tokens.Brush("Surface2"),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
        };
    }

    /// <summary>
    /// The star column grows to fill the width up to max, and the second column takes no space.
    /// With max 720, a 1000-pixel-wide view still draws the card 720 wide.
    /// </summary>
    private static Grid Capped(FrameworkElement child, double max)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = max });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
        grid.Children.Add(child);
        return grid;
    }

    /// <summary>The files no title was matched to. Three shown until the rest are asked for;
    /// none are filtered out.</summary>
    private void Unmatched(Api.CollectionItem item, StackPanel column)
    {
        // The second argument drops the last path segment and leaves the folders, so "a/b/c.mkv"
        // passes "a" and "b".
        var unmatched = (item.Files ?? new()).Where(f => f.Match == null)
            .Select(f => (file: f, name: OtherVideos.FriendlyName(f.Path, f.Path.Split('/')[..^1]))).ToList();
        if (unmatched.Count == 0) return;
        var all = showingAll.Contains(item.Id);
        // Collapsed shows the first three; expanded shows all of them, in the order the files list
        // has them.
        foreach (var (file, name) in all ? unmatched : unmatched.Take(UnmatchedShown))
        {
            var tray = new Grid { ColumnSpacing = 12 };
            tray.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tray.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var plate = new Microsoft.UI.Xaml.Controls.Border
            {
                Width = 24, Height = 24, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
                Background = Tokens.Brush("Surface3"),
                Child = Ui.Icon(Ui.Glyph.Play, 9, Tokens.Brush("Fg")),
            };
            var nameText = Ui.Sans(name, 14, 500);
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            var size = Ui.Mono(Versions.Size(file.Size) ?? "", 12, color: Tokens.Brush("Fg3"));
            var inner = new Grid { ColumnSpacing = 10 };
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.Children.Add(plate);
            Grid.SetColumn(nameText, 1); nameText.VerticalAlignment = VerticalAlignment.Center;
            inner.Children.Add(nameText);
            Grid.SetColumn(size, 2); size.VerticalAlignment = VerticalAlignment.Center;
            inner.Children.Add(size);
            var row = new Button { Content = inner, Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["CardButton"],
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Microsoft.UI.Xaml.Thickness(4) };
            ToolTipService.SetToolTip(row, name);
            // Plays the file directly, with no title attached.
            row.Click += (_, _) => Graph.Current.Player.PlayUnmatched(item, file, name);
            tray.Children.Add(row);
            // Pressing the link either opens this file's panel, which closes any other, or shows
            // Cancel and closes this one; both then Render.
            var renaming = naming == file.Id;
            var assign = Sheet.Link(renaming ? "Cancel" : "Which title?",
                () => { naming = renaming ? null : file.Id; Render(); }, "Accent");
            // Centred against the file row beside it.
            assign.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(assign, 1);
            tray.Children.Add(assign);
            column.Children.Add(tray);
            if (renaming)
                column.Children.Add(new AddedMatch(files, item, file, name, () => { naming = null; Render(); }));
        }
        // Shown only when something is hidden or could be hidden: five unmatched files give "Show
        // 2 more", and expanded they give "Show fewer".
        if (unmatched.Count > UnmatchedShown)
        {
            // The link sits on the left under the rows above.
            var toggle = Sheet.Link(all ? "Show fewer" : $"Show {unmatched.Count - UnmatchedShown} more",
                () => { if (!showingAll.Remove(item.Id)) showingAll.Add(item.Id); Render(); }, "Accent");
            toggle.HorizontalAlignment = HorizontalAlignment.Left;
            column.Children.Add(toggle);
        }
    }

    /// <summary>One tappable row per title — poster, name, file count.</summary>
    public static FrameworkElement TitleRows(IEnumerable<LocalFiles.TitleGroup> titles)
    {
        var rows = Ui.Column(4);
        foreach (var title in titles)
        {
            // A fixed 28 by 42 poster slot, so rows line up whether or not the image loads.
            var poster = new RemoteImage(title.PosterUrl, 4) { Width = 28, Height = 42 };
            var column = Ui.Column(0, Ui.Sans(title.Title, 14, 500), Ui.Text(title.CountLine, "Caption"));
            column.VerticalAlignment = VerticalAlignment.Center;
            var row = new Button
            {
                Content = Ui.Row(12, poster, column),
                Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["CardButton"],
                // The whole line is the target.
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Microsoft.UI.Xaml.Thickness(4),
            };
            // Opens the title through Graph, using its category, TMDB id and name.
            row.Click += (_, _) => Graph.Open(new Play.TitleRef(title.Category, title.TmdbId, title.Title));
            rows.Children.Add(row);
        }
        return rows;
    }
}
