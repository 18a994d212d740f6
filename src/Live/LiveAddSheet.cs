/*
 * Collects a playlist source in one of three modes and hands it to LiveModel.AddAsync. The six
 * inputs are created once and moved into each rebuilt layout: Render detaches them, rebuilds Body
 * for the current mode, error and busy state, then calls Refresh. Refresh only toggles visibility
 * and the add button, so typing never rebuilds the tree. Submit wraps the current mode's inputs as
 * a LiveReader.Input and shows a busy state while it awaits. On success it clears the form and
 * closes; on failure it re-renders with the returned message.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Gardanor.Theme;
using Gardanor.Components;

namespace Gardanor.Live;

/// <summary>
/// Add a playlist, from any of three places: a link, a file, or a login for links that
/// need one.
///
/// The format is never named, because there's nothing to choose: the same link is an M3U
/// playlist or an Xtream Codes server depending on which door it arrived through, and this
/// sheet already knows which one that was.
/// </summary>
public sealed class LiveAddSheet : Sheet
{
    private LiveModel model;
    /// <summary>
    /// Kept across Open calls, so the sheet reopens on the last mode used.
    /// </summary>
    private Mode mode = Mode.Link;

    private readonly TextBox link = new() { PlaceholderText = "https://…" };
    private readonly TextBox server = new() { PlaceholderText = "tv.example.net:8080" };
    private readonly TextBox username = new();
    private readonly PasswordBox password = new();
    private readonly TextBox guide = new() { PlaceholderText = "Leave empty to use the one in your playlist" };
    private readonly TextBox name = new();

    private string? fileName;
    /// <summary>
    /// Holds the chosen file's whole text until an add succeeds; non-null is what makes File mode
    /// ready.
    /// </summary>
    private string? fileContent;
    /// <summary>
    /// True while AddAsync is awaited; it disables the button and makes Submit return early.
    /// </summary>
    private bool busy;
    /// <summary>
    /// The message returned by AddAsync, or null; cleared when the sheet opens or the mode changes.
    /// </summary>
    private string? error;
    /// <summary>
    /// Styles and handlers are attached once, because Render runs many times and would otherwise
    /// stack duplicate handlers.
    /// </summary>
    private bool wired;

    // Shown only when the link entered has a login in it.
    private FrameworkElement? loginNote;
    private FrameworkElement? guideField;
    private Button? addButton;

    public LiveAddSheet(LiveModel model) : base(520, 680) => this.model = model;

    public void Open()
    {
        // Clears the previous session's error, busy flag and password; the other inputs keep their
        // text.
        error = null; busy = false; password.Password = "";
        Show();
    }

    public override void Close()
    {
        // A password left in a control survives the sheet closing; this doesn't keep one.
        password.Password = ""; base.Close();
    }

    /// <summary>A link with a login in it needs no TV guide entered — it's in the link.</summary>
    private bool LinkIsLogin => mode == Mode.Link && LivePlaylistParser.XtreamFromUrl(link.Text.Trim()) != null;

    /// <summary>
    /// Login mode needs all three values; the password is not trimmed, so whitespace counts as
    /// entered.
    /// </summary>
    private bool Ready => mode switch
    {
        Mode.Link => link.Text.Trim().Length > 0,
        Mode.File => fileContent != null,
        _ => server.Text.Trim().Length > 0 && username.Text.Trim().Length > 0 && password.Password.Length > 0,
    };

    protected override void Render()
    {
        if (!wired)
        {
            wired = true;
            foreach (var input in new TextBox[] { link, server, username, guide, name })
                input.Style = (Style)Application.Current.Resources["Field"];
            password.Style = (Style)Application.Current.Resources["PasswordField"];
            // Typing calls Refresh, not Render, so the box being typed in is never taken out of
            // the tree.
            link.TextChanged += delegate { Refresh(); };
            server.TextChanged += delegate { Refresh(); };
            username.TextChanged += delegate { Refresh(); };
            password.PasswordChanged += delegate { Refresh(); };
        }
        // Each input still belongs to its old Field panel after Body is cleared, and a XAML
        // element can have only one parent, so it must be removed before it is added again.
        Detach();
        Body.Children.Clear();
        // Reset so Refresh never touches elements from the discarded layout.
        loginNote = guideField = null;

        var lead = Ui.Text("Use the details from your TV provider. Gardanor plays only what you add.", "Lead");
        lead.TextWrapping = TextWrapping.Wrap;
        Body.Children.Add(Ui.Column(8, Ui.Text("Add your TV playlist", "Heading"), lead));

        var segmented = new Segmented();
        segmented.SetOptions(
        [
            new Segmented.Option(Mode.Link, "Link"),
            new Segmented.Option(Mode.File, "File"),
            new Segmented.Option(Mode.Login, "Username & password"),
        ], mode);
        // Switching mode rebuilds the whole layout; Detach keeps what was typed.
        segmented.SelectionChanged += value =>
        {
            mode = (Mode)value;
            error = null;
            Render();
        };
        Body.Children.Add(segmented);

        switch (mode)
        {
            case Mode.Link:
                Body.Children.Add(Field("Playlist link", "M3U", link));
                // The note is always built in Link mode; Refresh decides whether it is shown.
                var loginLink = Ui.Text("This link has a username and password in it, so the TV guide comes with it.",
                    "Meta", Tokens.Brush("Instant"));
                loginLink.TextWrapping = TextWrapping.Wrap;
                loginNote = loginLink;
                Body.Children.Add(loginLink);
                break;

            case Mode.File:
                // After a file is picked, the row shows its name instead of the prompt.
                Body.Children.Add(Sheet.DashedRow(fileName ?? "Choose a playlist file", PickFile));
                break;

            case Mode.Login:
                Body.Children.Add(Field("Server address", "Xtream Codes", server));
                var fields = new Grid { ColumnSpacing = 12 };
                fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                fields.Children.Add(Field("Username", null, username));
                var passwordColumn = Field("Password", null, password);
                Grid.SetColumn(passwordColumn, 1);
                fields.Children.Add(passwordColumn);
                Body.Children.Add(fields);
                break;
        }

        // The guide field exists in every mode; Refresh hides it only for a link that carries a
        // login.
        guideField = Field("TV guide link", "Optional · XMLTV", guide);
        Body.Children.Add(guideField);
        Body.Children.Add(Field("Name", "Optional", name));

        Body.Children.Add(Ui.Text("Logins are stored encrypted.", "Caption", Tokens.Brush("Fg3")));
        if (error != null)
        {
            var problem = Ui.Text(error, "Note", Tokens.Brush("Danger"));
            problem.TextWrapping = TextWrapping.Wrap;
            Body.Children.Add(problem);
        }

        // The label shows "Checking…" while Submit is awaiting.
        addButton = Ui.Button(busy ? "Checking…" : "Add playlist", "PrimaryButton", Submit);
        var actions = Ui.Row(8, Ui.Button("Cancel", "SecondaryButton", Close), addButton);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        Body.Children.Add(actions);

        if (mode != Mode.Link) loginNote = null; // Only the link form can open with a login already in it.
        Refresh();
    }

    /// <summary>Sets what the finished state is without re-rendering something being typed.</summary>
    private void Refresh()
    {
        var login = LinkIsLogin;
        // A link that XtreamFromUrl recognises shows the note and hides the guide field; clearing
        // it reverses both.
        if (loginNote != null) loginNote.Visibility = login ? Visibility.Visible : Visibility.Collapsed;
        if (guideField != null) guideField.Visibility = login ? Visibility.Collapsed : Visibility.Visible;
        // The button is enabled only when not busy and the current mode is Ready.
        if (addButton != null) addButton.IsEnabled = !busy && Ready;
    }

    /// <summary>
    /// Inputs are kept for the whole sheet and only re-parented between sections, so moving
    /// between Link and Login doesn't lose what was typed.
    /// </summary>
    private void Detach()
    {
        // Every input, including the password box, must leave its old panel before Render places
        // it again.
        foreach (var input in new Control[] { link, server, username, password, guide, name })
            if (input.Parent is Panel panel) panel.Children.Remove(input);
    }

    private static StackPanel Field(string label, string? tag, Control input)
    {
        var head = Ui.Row(6, Ui.Text(label, "Meta", Tokens.Brush("Fg2")));
        if (tag != null) { var t = Ui.Mono(tag, 10, false, Tokens.Brush("Fg3")); t.VerticalAlignment = VerticalAlignment.Center; head.Children.Add(t); }
        return Ui.Column(6, head, input);
    }

    private async void PickFile()
    {
        var picker = new FileOpenPicker { FileTypeFilter = { ".m3u", ".m3u8", ".txt" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.Window));
        var file = await picker.PickSingleFileAsync();
        // A cancelled picker returns null and leaves any earlier choice in place.
        if (file == null) return;
        // Replaces any earlier file; Render then shows the new name and Refresh enables the
        // button.
        fileContent = await File.ReadAllTextAsync(file.Path);
        fileName = file.Name;
        Render();
    }

    private async void Submit()
    {
        // Guards against a second click while an add is in flight.
        if (!Ready || busy) return;

        var input = mode switch
        {
            Mode.Link => (LiveReader.Input)new LiveReader.Input.Link(link.Text),
            Mode.File => new LiveReader.Input.File(fileContent ?? ""),
            _ => new LiveReader.Input.Login(server.Text, username.Text, password.Password),
        };

        // Renders before the await so the button reads "Checking…" and is disabled during the
        // call.
        busy = true; error = null; Render();
        // The guide only applies to an M3U playlist — an Xtream Codes server describes its
        // own guide at its own address, so a field that did nothing is left empty.
        error = await model.AddAsync(input, LinkIsLogin ? null : guide.Text.Trim(), name.Text.Trim());
        // Cleared on both success and failure, so the re-render re-enables the button.
        busy = false;

        if (error == null)
        {
            // Clears every field so the next Open starts empty; on failure the inputs stay for
            // correction.
            link.Text = server.Text = username.Text = guide.Text = name.Text = "";
            fileContent = null; fileName = null;
            Close();
        }
        else Render();
    }

    /// <summary>
    /// The Segmented options pass these values back, and they decide the layout, the readiness rule
    /// and the input type.
    /// </summary>
    private enum Mode { Link, File, Login }
}
