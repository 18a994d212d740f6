/*
 * Signs in to a network drive and then walks its folders, all inside one sheet whose Render
 * chooses the sign-in form or the folder browser by whether a drive is held. Open and Pick both go
 * through Start, which resets the per-visit state before showing the sheet and loads the root
 * listing at once when a drive is passed in. A successful Connect stores the returned drive and
 * loads "/". From then on, Load and Browse drive each other: Load fetches one level and
 * re-renders, and each folder row calls Load again. Folders typed during a visit live only in the
 * made list and are merged into listings until the user saves, when the path either becomes a scan
 * root or goes back through the pick callback.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Theme;
using static Gardanor.Components.Ui;

namespace Gardanor.Local;

/// <summary>
/// Two jobs in one sheet, because they share the same walk over the drive.
///
/// **Connect** — brand, address, user name, password, and a code if the drive asks for one. The
/// password is cleared from the box as soon as the connect succeeds or the sheet closes.
///
/// **Pick** — walk the drive's folders, then either register one as a scan root or hand the folder
/// back to whoever asked for it.
/// </summary>
public sealed class NasSheet : Sheet
{
    /// <summary>
    /// The LocalFiles instance from the constructor; it performs the connect and registers a saved
    /// folder as a scan root.
    /// </summary>
    LocalFiles files;

    /// <summary>
    /// The signed-in drive; null until a connect succeeds or the caller passes one in.
    /// </summary>
    NasDrive? drive;

    /// <summary>
    /// Set only in pick mode: what the folder is being picked *for* and where it goes (null in browse
    /// mode, which registers a scan root).
    /// </summary>
    PickMode? pick;

    /// <summary>Fires once when the pick closes without choosing, so a cancel still resolves.</summary>
    System.Action? onClosed = null;

    /// <summary>
    /// The listing on screen, and its Path is the browser's only record of where it is; while null,
    /// Browse treats the location as "/" and draws placeholder rows.
    /// </summary>
    NasFolderList? list;
    /// <summary>
    /// True while a fetch is out; Browse dims the rows and disables Back, every folder row and the
    /// save button until it clears.
    /// </summary>
    bool loading = false;
    /// <summary>
    /// Counts the sheet's visits, so a listing that lands after the sheet was opened again is dropped.
    /// </summary>
    int visits = 0;
    /// <summary>
    /// Whether the new-folder input replaces the "New folder" row; Load resets it, so moving to
    /// another folder closes an open input.
    /// </summary>
    bool naming = false;

    /// <summary>
    /// Folders created this visit, held until "Save here". They exist only in the sheet until then.
    /// </summary>
    readonly System.Collections.Generic.List<string> made;

    /// <summary>
    /// True while the connect call is out; it relabels and disables the Connect button so a second
    /// attempt cannot start.
    /// </summary>
    bool busy = false;
    /// <summary>
    /// Adds the authenticator field and makes Connect send its trimmed text; set by a code failure,
    /// cleared by a brand switch or by Start.
    /// </summary>
    bool needsCode = false;
    string? error = null;
    /// <summary>
    /// Start does not reset this, so the last chosen brand is still selected the next time the
    /// sheet opens.
    /// </summary>
    NasBrand brand = NasBrand.Synology;

    /// <summary>
    /// The inputs are built once and re-added on every Render, so typed text survives re-renders;
    /// Start empties only the password and code, so address and user name carry into the next open.
    /// </summary>
    readonly TextBox address;
    readonly TextBox username;
    readonly PasswordBox password;
    readonly TextBox code;

    record PickMode(MediaCategory Category, System.Action<string> OnPick);

    public NasSheet(LocalFiles files) : base(480, 680)
    {
        this.files = files;
        made = new();
        address = new() { PlaceholderText = "mynas" };
        username = new();
        password = new();
        code = new() { PlaceholderText = "000000", MaxLength = 8 };
    }

    /// <summary>Connect, or reconnect — the same sheet either way.</summary>
    public void Open(NasDrive? on)
    {
        // No pick mode and no close callback, so a save registers a scan root and a cancel has
        // nothing to resolve.
        Start(on, null, null);
    }

    /// <summary>
    /// Walk to a folder and hand its path back for <paramref name="category"/>. A close without a
    /// pick hands back null.
    /// </summary>
    public void Pick(NasDrive? on, MediaCategory category, System.Action<string?> picked)
    {
        // `Close` fires the callback with null, and a successful save resolves it with the path — so
        // the flag guards against the save resolving a second time through the close that follows it.
        var done = false;
        // The wrapped OnPick sets done before calling picked, and the close callback reports null
        // only while done is still false.
        Start(
            on,
            new PickMode(
                category,
                folder => { done = true; picked(folder); }
            ),
            () => { if (!done) picked(null); }
        );
    }

    /// <summary>
    /// State is reset before Show so the first render sees a clean sheet. Load follows Show because
    /// its final re-render happens only while IsOpen.
    /// </summary>
    void Start(NasDrive? on, PickMode? mode, System.Action? closed)
    {
        visits++;
        drive = on;
        pick = mode;
        onClosed = closed;
        list = null;
        naming = false;
        made.Clear();
        error = null;
        busy = false;
        needsCode = false;
        password.Password = "";
        code.Text = "";
        Show();
        if (on is not null) Load("/");
    }

    /// The closed callback resolves the pick as "cancelled" — the save path clears it first, so a
    /// successful save never reaches here twice.
    public override void Close()
    {
        password.Password = "";
        base.Close();
        // The callback is taken and cleared before it runs, so a second Close invokes nothing.
        var cb = onClosed;
        onClosed = null;
        cb?.Invoke();
    }

    protected override void Render()
    {
        // Every state change calls Render, which rebuilds the body from scratch rather than
        // patching controls.
        Body.Children.Clear();
        if (drive is null) SignIn();
        else Browse(drive);
    }

    static StackPanel Field(string label, Control input)
    {
        // Picks the style by control type: a PasswordBox gets "PasswordField" and every other
        // input gets "Field".
        input.Style = (Style)Application.Current.Resources[input is PasswordBox ? "PasswordField" : "Field"];
        return Column(6,
            Text(label, "Meta", Tokens.Brush("Fg2")),
            input
        );
    }

    void SignIn()
    {
        Body.Children.Add(Text("Connect your drive", "Heading"));
        var lead = Text("Watch the videos on it here, at home or away. Sign in once with the account you use on it.", "Lead");
        lead.TextWrapping = TextWrapping.Wrap;
        Body.Children.Add(lead);

        // Picking a brand changes what the address box is *for* (a QuickConnect ID or a plain URL), so
        // switching it discards a needed-code prompt too — that prompt was for the other brand.
        var platform = new Segmented();
        platform.SetOptions(
            [
                new Segmented.Option(NasBrand.Synology, "Synology"),
                new Segmented.Option(NasBrand.Qnap, "QNAP"),
                new Segmented.Option(NasBrand.Webdav, "Other"),
            ],
            brand
        );
        platform.SelectionChanged += value =>
        {
            brand = (NasBrand)value;
            error = null;
            needsCode = false;
            Render();
        };
        Body.Children.Add(platform);

        // Label and placeholder follow the brand; Synology is the fallback arm.
        var (label, hint) = brand switch
        {
            NasBrand.Qnap => ("myQNAPcloud name or address", "mynas"),
            NasBrand.Webdav => ("WebDAV address", "mynas.example.com:5006"),
            _ => ("QuickConnect ID or address", "mynas"),
        };
        address.PlaceholderText = hint;
        Body.Children.Add(Field(label, address));
        if (brand == NasBrand.Webdav)
        {
            var note = Text("Turn on WebDAV on the drive first.", "Meta");
            note.TextWrapping = TextWrapping.Wrap;
            Body.Children.Add(note);
        }
        Body.Children.Add(Field("User name", username));
        Body.Children.Add(Field("Password", password));
        if (needsCode)
        {
            code.FontFamily = Tokens.Font("Mono");
            Body.Children.Add(Field("Code from your authenticator app", code));
        }

        if (error is not null)
        {
            var note = Text(error, "Note", Tokens.Brush("Danger"));
            note.TextWrapping = TextWrapping.Wrap;
            Body.Children.Add(note);
        }

        // Built on every render, so the label and enabled state always match busy.
        var go = Button(busy ? "Connecting…" : "Connect", "PrimaryButton", Connect);
        go.IsEnabled = !busy;
        var row = Row(8, Button("Cancel", "SecondaryButton", Close), go);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        Body.Children.Add(row);
    }

    async void Connect()
    {
        // Returns silently if the trimmed address, the user name or the password is empty. The
        // user name is not trimmed, so a lone space passes.
        if (address.Text.Trim().Length == 0 || username.Text.Length == 0 || password.Password.Length == 0) return;
        busy = true; error = null;
        Render();
        try
        {
            // The address goes out as typed; the trim above only checks for emptiness.
            var connected = await files.ConnectDriveAsync(
                brand, address.Text, username.Text, password.Password,
                needsCode ? code.Text.Trim() : null
            );
            // With drive set, Render switches to Browse. The list is still null from Start, so
            // placeholder rows show until Load("/") returns.
            drive = connected;
            // Nothing useful is left in the box, and an open sheet is not a place for a password to
            // linger.
            password.Password = "";
            busy = false;
            Render();
            Load("/");
        }
        catch (Gardanor.Api.ApiException e)
        {
            busy = false;
            // A drive that wants a second factor says so as a failed login — the code field is shown
            // in this same sheet rather than a new one.
            if (e.Reason == "code_required" || e.Reason == "wrong_code") needsCode = true;
            // Chosen in order: an "upstream_error" or "network" code gives the unreachable
            // message; otherwise a Reason or a "bad_request" code shows the server's own message;
            // anything else gets the generic retry text.
            error =
                e.Code is "upstream_error" or "network" ? "Could not reach the drive. Is it on?" :
                e.Reason is not null || e.Code == "bad_request" ? e.Message :
                "Could not connect. Try again.";
            Render();
        }
    }

    /// <summary>
    /// Drops the last segment. "/a/b" splits to ["", "a", "b"] and becomes "/a"; "/a" leaves [""],
    /// joins to empty and falls back to "/"; "/" also gives "/".
    /// </summary>
    static string ParentOf(string at) => string.Join('/', at.Split('/')[..^1]) is { Length: > 0 } joined ? joined : "/";

    /// <summary>
    /// One level of listing, for the picker.
    ///
    /// A failure keeps the previous list on screen rather than blanking the picker; the error toast
    /// says what went wrong.
    /// </summary>
    async void Load(string at)
    {
        // Without a drive there is nothing to list, so the call does nothing.
        if (drive is not { } on) return;
        naming = false;
        // A folder made during this visit is not on the drive yet, so it gets an empty listing at
        // that path with no fetch.
        if (made.Contains(at))
        {
            list = new NasFolderList { Path = at, Folders = [] };
            Render();
            return;
        }
        loading = true;
        // Re-render now so the rows dim while the fetch is in flight.
        Render();
        var visit = visits;
        try
        {
            // On failure, list keeps its previous value, including its Path, so the browser stays
            // in the folder it was showing.
            var listed = await Graph.Api.ListNasFolders(on.Id, at, default);
            // Opened again meanwhile: this listing belongs to the earlier visit.
            if (visit != visits) return;
            list = listed;
        }
        catch (Gardanor.Api.ApiException e)
        {
            Graph.Toasts.Show(DriveErrors.Text(e, on.Name), duration: 6);
        }

        loading = false;
        // The sheet may have closed while the fetch was out, so it re-renders only while still
        // open.
        if (IsOpen) Render();
    }

    void Browse(NasDrive on)
    {
        var path = list?.Path ?? "/";
        var atDrive = path == "/";

        var head = Row(8);
        if (!atDrive)
        {
            var back = Button(Icon(Glyph.Back, size: 12, brush: Tokens.Brush("Fg")), "IconButton", () =>
            {
                // Leaving a folder made this visit drops it, along with everything made inside it.
                if (made.Contains(path))
                    made.RemoveAll(at => at == path || at.StartsWith(path + "/", StringComparison.Ordinal));
                Load(ParentOf(path));
            }, "Back");
            back.IsEnabled = !loading;
            back.VerticalAlignment = VerticalAlignment.Top;
            head.Children.Add(back);
        }
        // At the root this is a prompt for the mode; deeper, it is the path without its leading
        // slash, so "/Media/Movies" reads "Media › Movies".
        var where = atDrive ? (pick is null ? "Pick a folder with movies or shows" : pick.Category == MediaCategory.Movies ? "Where should movies go?" : "Where should shows go?") : path[1..].Replace("/", " › ");
        head.Children.Add(Column(2,
            Text(atDrive ? on.Name : path.Split('/')[^1], "Heading"),
            Mono(where, 12, color: Tokens.Brush("Fg2"))
        ));
        Body.Children.Add(head);

        var rows = Column(4);
        if (list is null)
        {
            // Placeholder rows until the first listing arrives.
            for (var i = 0; i < 3; i++)
                rows.Children.Add(new Microsoft.UI.Xaml.Controls.Border
                {
                    Height = 40,
                    CornerRadius = new CornerRadius(8),
                    Background = Tokens.Brush("Skeleton"),
                });
        }
        else
        {
            // The API's own folders, with this visit's created-but-unsaved ones folded in — a folder
            // the drive already lists is not listed again, so nothing is rendered twice.
            var known = list.Folders.Select(f => f.Path).ToHashSet();
            // Only made folders whose parent is the folder on screen; their name is the last path
            // segment.
            var fresh = made
                .Where(at => ParentOf(at) == list.Path && !known.Contains(at))
                .Select(at => { var parts = at.Split('/'); return (Name: parts[^1], Path: at); });
            var entries = list.Folders.Select(f => (f.Name, f.Path)).Concat(fresh).ToList();
            // An empty folder that was made this visit says it will be created on save, rather
            // than claiming the drive has no folders.
            if (entries.Count == 0 && !naming)
                rows.Children.Add(Text(made.Contains(path) ? "New folder, made on " + on.Name + " when you save" : "No folders in here", "Meta"));

            foreach (var (name, at) in entries)
            {
                var row = Row(10,
                    Icon("\uE8B7", size: 14, brush: Tokens.Brush("Fg2")),
                    Sans(name, 14, 500)
                );
                if (made.Contains(at))
                    row.Children.Add(Text("New", "Caption", Tokens.Brush("Accent")));
                var open = new Button
                {
                    Content = row,
                    Style = (Style)Application.Current.Resources["CardButton"],
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(10),
                    IsEnabled = !loading,
                };
                // Each row captures its own path and opens that folder through Load.
                open.Click += (_, _) => Load(at);
                rows.Children.Add(open);
            }

            // The way to pick a folder that does not exist yet: a fresh drive may have none, which
            // would otherwise strand the picker.
            if (pick is not null && !atDrive)
                rows.Children.Add(naming ? NameField(path) : DashedRow("New folder", () =>
                {
                    // Sets the flag and re-renders, which swaps the dashed row for NameField.
                    naming = true;
                    Render();
                }));
        }
        // Dims the whole list, placeholders included, while a fetch is out.
        rows.Opacity = loading ? 0.5 : 1;
        Body.Children.Add(rows);

        // Browse mode registers the folder as a scan root; pick mode hands the path back.
        var go = Button(pick is null ? "Use this folder" : "Save here", "PrimaryButton", () =>
        {
            // Captured before the close, which leaves pick as it was; only onClosed is cleared.
            var wanted = pick;
            if (wanted is null)
            {
                // One call registers the folder as a root.
                files.AddDriveFolderAsync(on, path);
                // Clearing onClosed before base.Close keeps this save from being treated as a
                // cancel.
                onClosed = null; // an explicit save, not a cancel
                base.Close();
                return;
            }
            onClosed = null; // the pick resolves below, so the close must not resolve it again
            base.Close();
            wanted.OnPick(path);
        });
        // The drive root itself can never be saved, and nothing can be saved while a listing is
        // loading.
        go.IsEnabled = !atDrive && !loading;
        var done = Row(8, Button("Cancel", "SecondaryButton", Close), go);
        done.HorizontalAlignment = HorizontalAlignment.Right;
        Body.Children.Add(done);
    }

    FrameworkElement NameField(string path)
    {
        var name = new TextBox { PlaceholderText = "Folder name", MaxLength = 200, Style = (Style)Application.Current.Resources["Field"] };
        name.KeyDown += (_, e) =>
        {
            // Enter runs Create. Escape is marked handled so it goes no further than this input,
            // then closes the input.
            if (e.Key == VirtualKey.Enter) Create();
            else if (e.Key == VirtualKey.Escape) { e.Handled = true; naming = false; Render(); }
        };
        // Focuses the input once it is in the tree, so typing can start at once.
        name.Loaded += (_, _) => name.Focus(FocusState.Programmatic);

        void Create()
        {
            // Runs of reserved characters become a space, whitespace collapses, then the ends are
            // trimmed and trailing dots dropped: "  my:film.. " becomes "my film".
            var leaf = Regex.Replace(Regex.Replace(name.Text, "[\\\\/:*?\"<>|]+", " "), "\\s+", " ").Trim().TrimEnd('.');
            if (leaf.Length == 0) return; // nothing typed: keep the input open instead of closing it empty
            // At the root the result is "/x"; inside "/Media" it is "/Media/x".
            var newPath = (path == "/" ? "" : path) + "/" + leaf;
            // Adding the same name twice keeps one entry. Load then opens the new folder as an
            // empty, unfetched listing.
            if (!made.Contains(newPath)) made.Add(newPath);
            Load(newPath);
        }

        // The input takes the free width and the Create button only what it needs.
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(name);
        var confirm = Button("Create", "SecondaryButton", Create);
        Grid.SetColumn(confirm, 1);
        row.Children.Add(confirm);
        return row;
    }
}
