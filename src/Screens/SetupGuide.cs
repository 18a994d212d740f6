/*
 * The sheet stays collapsed until the model opens it, then rebuilds its scrollable body from
 * nothing each time the model reports a change. Each user action calls a model method such as Go,
 * Connect, Move, Remove or Close. The model then raises PropertyChanged, OnModelChanged runs, and
 * Render calls the one builder that matches the current step record. The model holds all the setup
 * state; the view keeps only the explanation toggle, the shared body panel and one error line that
 * is moved to the bottom after every rebuild. Static helpers build the list rows, logo plates, the
 * drawn check, the QR image, clipboard copies and browser launches.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.IO;
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Theme;
using Gardanor.Components;
using static Gardanor.Components.Ui;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;

namespace Gardanor.Screens;

/// <summary>
/// The account sheet: connect a streaming service, then a source add-on.
/// </summary>
public sealed class SetupGuide : Grid
{
    /// <summary>
    /// The model is the single source of truth for which step shows, whether a call is busy, the
    /// error text and the linked accounts.
    /// </summary>
    readonly SetupModel model;
    readonly Border dialog;
    /// <summary>
    /// Header caption, rewritten by every Render from the model's Title, or the default text when
    /// Title is null.
    /// </summary>
    readonly TextBlock context = Components.Ui.Text("Streaming service", "Meta");
    /// <summary>
    /// Cleared and refilled on every Render, so any control a step builder creates, including
    /// typed-in text, lasts only until the next rebuild.
    /// </summary>
    readonly StackPanel body = new() { Spacing = 16, Padding = new Thickness(24) };
    readonly Button back;
    /// <summary>
    /// One shared error line, so an error shown by an OnModelChanged update and one shown after a
    /// rebuild are the same element.
    /// </summary>
    readonly TextBlock error = Components.Ui.Text("", "Note", Tokens.Brush("Danger"));
    /// <summary>
    /// Survives rebuilds because it lives on the view, not in the body; only Choose reads or flips
    /// it, and nothing shown here resets it on close.
    /// </summary>
    bool explain;
    public bool IsOpen => model.IsOpen;

    public SetupGuide(SetupModel model)
    {
        this.model = model;
        // Hidden until OnModelChanged sees IsOpen turn true.
        Visibility = Visibility.Collapsed;
        Border scrim = new() { Background = Tokens.Brush("Scrim") };
        // Tapping anywhere on the dimmed backdrop outside the card closes through the model, the
        // same path as the close button.
        scrim.Tapped += (_, _) => model.Close();
        Children.Add(scrim);
        // The Back click goes to model.Back; whether the button shows is decided per step in
        // Render from CanGoBack.
        back = Components.Ui.Button(Components.Ui.Icon(Components.Ui.Glyph.Back, 12, Tokens.Brush("Fg2")), "IconButton", model.Back, "Back");
        back.Width = back.Height = 28;
        Button close = Components.Ui.Button(Components.Ui.Icon(Components.Ui.Glyph.Close, 12, Tokens.Brush("Fg2")), "IconButton", model.Close, "Close (Esc)");
        close.Width = close.Height = 28;
        close.CornerRadius = new CornerRadius(14);
        close.Background = Tokens.Brush("Surface2");
        // Three columns: back button at its natural width, caption taking the remaining space,
        // close button at its natural width.
        Grid header = new() { Height = 52, Padding = new Thickness(16, 0, 16, 0), ColumnSpacing = 8, BorderBrush = Tokens.Brush("Line"), BorderThickness = new Thickness(0, 0, 0, 1) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(back);
        context.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(context, 1);
        header.Children.Add(context);
        Grid.SetColumn(close, 2);
        header.Children.Add(close);
        // The header row sizes to content and the scroller takes the rest, so only the step body
        // scrolls and the header stays in place.
        Grid content = new();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        content.Children.Add(header);
        ScrollViewer scroller = new() { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroller, 1);
        content.Children.Add(scroller);
        // A fixed 480 by 600 card centred over the scrim; the Z translation of 40 gives the
        // ThemeShadow depth to cast from.
        dialog = new Border
        {
            Child = content, Width = 480, Height = 600,
            Margin = new Thickness(24, 60, 24, 24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Tokens.Brush("Surface"),
            BorderBrush = Tokens.Brush("Line"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Shadow = new ThemeShadow(), Translation = new(0, 0, 40),
        };
        Children.Add(dialog);

        // Every model property change funnels through one handler that decides between a small
        // in-place update and a full rebuild.
        model.PropertyChanged += OnModelChanged;
        // Account changes rebuild only while the sheet is open on the Manage step, so the list
        // follows reorders, removals and relink flags without disturbing other steps.
        model.Account.PropertyChanged += (_, _) => { if (model.IsOpen && model.Current is SetupModel.Step.Manage) Render(); };
    }

    void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(SetupModel.IsOpen):
                // Render runs before the enter animation so the card animates with its content
                // already built. On close, the fade callback checks IsOpen again because the model
                // may reopen during the fade, and it restores Opacity to 1 either way, so neither a
                // sheet reopened during the fade nor the next open is invisible.
                if (model.IsOpen) { Visibility = Visibility.Visible; Render(); Motion.Enter(dialog, 6); }
                else Motion.Fade(this, 0, Motion.Fast, () => { if (!model.IsOpen) Visibility = Visibility.Collapsed; Opacity = 1; });
                break;
            // An error change only updates text and visibility in place, without a rebuild, so
            // whatever the user typed into the current step's fields stays.
            case nameof(SetupModel.Error):
                error.Text = model.Error ?? "";
                error.Visibility = model.Error == null ? Visibility.Collapsed : Visibility.Visible;
                break;
            default:
                // Any other property, such as Current or Busy, rebuilds the whole body, but only
                // while open; a closed sheet is rebuilt when it next opens.
                if (model.IsOpen) Render();
                break;
        }
    }

    void Render()
    {
        context.Text = model.Title ?? "Streaming service";
        back.Visibility = model.CanGoBack ? Visibility.Visible : Visibility.Collapsed;
        // The old step's controls are dropped before the matching builder adds the new ones.
        body.Children.Clear();
        // A record type not listed here leaves the body holding only the error line.
        switch (model.Current)
        {
            case SetupModel.Step.Choose: Choose(); break;
            case SetupModel.Step.Code code: Code(code); break;
            case SetupModel.Step.Key key: Key(key.Service); break;
            case SetupModel.Step.Signup: Signup(); break;
            case SetupModel.Step.SignedUp su: SignedUp(su.Service); break;
            case SetupModel.Step.Success s: Success(s.Service); break;
            case SetupModel.Step.Manage: Manage(); break;
            case SetupModel.Step.Reconnect r: Reconnect(r.Service); break;
            case SetupModel.Step.Source src: Source(src.JustLinked); break;
        }
        // An element can have only one parent, so the shared error line is detached before it is
        // appended again as the last child.
        if (error.Parent is Panel p) p.Children.Remove(error);
        // Synced here as well because an error change that arrived while the sheet was closed was
        // applied only to this hidden line.
        error.Text = model.Error ?? "";
        error.Visibility = model.Error == null ? Visibility.Collapsed : Visibility.Visible;
        body.Children.Add(error);
    }

    // -- Steps ---------------------------------------------------------------

    void Choose()
    {
        // A non-null Title means there is something to start after setup, which changes the
        // heading.
        Heading(model.Title != null ? "One step before you watch" : "Connect your streaming service");
        Lead("Gardanor plays movies and shows through a streaming service you have your own account with. Connect it once and Play just works.");
        TextBlock explanation = Components.Ui.Text(
            "A streaming service (a debrid service) fetches the version Gardanor finds and streams it to you from fast servers. You pay it directly; Gardanor never sees your payment details.",
            "Note", Tokens.Brush("Fg2"));
        explanation.Visibility = explain ? Visibility.Visible : Visibility.Collapsed;
        // The toggle flips the field and rebuilds, because the link text and the explanation's
        // visibility are set only when the step is built.
        Button learn = TextLink(explain ? "Hide explanation" : "What is a streaming service?", () => { explain = !explain; Render(); });
        body.Children.Add(learn);
        body.Children.Add(explanation);
        StackPanel options = new() { Spacing = 8 };
        // One row per guide. Services that connect with a code get the code wording and the extra
        // tag and lead to the Code step; the others lead to the Key step. Each foreach iteration
        // has its own guide, so every row's lambda keeps its own service.
        foreach (ServiceGuide guide in ServiceGuide.All)
            options.Children.Add(ServiceRow(guide.Service, null,
                guide.ConnectsWithCode ? "Approve with a short code" : "Paste a key from your account",
                guide.ConnectsWithCode ? "Easiest" : null,
                () => model.Go(ConnectStep(guide.Service))));
        // With no service, ServiceRow draws a generic icon plate and uses the given title in place
        // of a service name.
        options.Children.Add(ServiceRow(null, "I don't have one yet", "We'll walk you through signing up", null,
            () => model.Go(new SetupModel.Step.Signup())));
        body.Children.Add(options);
        Note("Your key or approval is stored encrypted and used only for your account.");
    }

    /// <summary>
    /// The one rule for how a service connects, shared by Choose, SignedUp and Reconnect, so
    /// changing it here changes all three paths.
    /// </summary>
    static SetupModel.Step ConnectStep(DebridService service) =>
        ServiceGuide.Of(service).ConnectsWithCode ? new SetupModel.Step.Code(service) : new SetupModel.Step.Key(service);

    void Code(SetupModel.Step.Code step)
    {
        ServiceGuide guide = ServiceGuide.Of(step.Service);
        // The page to show prefers the model's live device URL, then the guide's fixed one, and
        // ends up empty when both are null.
        string page = model.Device?.VerificationUrl ?? guide.DeviceUrl ?? "";
        string host = Uri.TryCreate(page, UriKind.Absolute, out Uri? u) ? u.Host + u.AbsolutePath.TrimEnd('/') : guide.Site;
        // The button and the QR both use this. Once a device code exists it comes from ApproveUrl;
        // until then it is the bare page.
        string url = model.Device is { } dev ? SetupModel.ApproveUrl(dev) : page;
        // The trial variant of the step only changes the wording and the open button's label; the
        // code flow is the same.
        if (step.Trial)
        {
            Heading("Start your free TorBox trial");
            Numbered("On the TorBox page we opened, create your account and start the free trial. Already have one? Just sign in.",
                     "Approve Gardanor when TorBox asks. The code below is already filled in.");
        }
        else
        {
            Heading("Approve Gardanor on " + Versions.ServiceName(step.Service));
            Numbered($"On any phone or computer, open {host} and sign in.", "Enter this code and approve Gardanor.");
        }

        // Expiry takes priority over a device code. Get a new code goes back to this step as a
        // copy of the record with Trial cleared, so the new code shows the normal wording.
        if (model.CodeExpired)
        {
            Lead("This code expired.");
            body.Children.Add(Components.Ui.Button("Get a new code", "SecondaryButton", () => model.Go(step with { Trial = false })));
        }
        else if (model.Device is { } device)
        {
            // Large monospaced and selectable, so the code can be read across a room or copied by
            // hand.
            TextBlock code = Mono(device.UserCode, 34, true, Tokens.Brush("Fg"));
            code.CharacterSpacing = 120;
            code.IsTextSelectionEnabled = true;
            StackPanel actions = Row(8,
                Components.Ui.Button("Copy code", "SecondaryButton", () => Copy(device.UserCode)),
                Components.Ui.Button(step.Trial ? "Open TorBox again ↗" : "Open site ↗", "SecondaryButton", () => Launch(url)));
            StackPanel codeBlock = Column(12, code, actions);

            // The QR encodes the same url as the open button. The white plate keeps the dark
            // modules in contrast whatever surface colour the theme gives the card.
            Border qr = new() { Child = new Image { Source = Qr(url), Stretch = Stretch.Uniform }, Width = 112, Height = 112, Padding = new Thickness(6), Background = White(), CornerRadius = new CornerRadius(6) };
            StackPanel qrBlock = Column(4, qr, Components.Ui.Text("or scan with your phone", "Caption"));

            // The code and its buttons share the flexible column while the QR keeps its own
            // 112-pixel width.
            Grid split = new() { ColumnSpacing = 24 };
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            split.Children.Add(codeBlock);
            Grid.SetColumn(qrBlock, 1);
            split.Children.Add(qrBlock);
            body.Children.Add(split);

            // Nothing here polls. The step moves on only when the model changes Current, which
            // triggers a rebuild through OnModelChanged.
            ProgressRing ring = new() { IsActive = true, Width = 14, Height = 14 };
            body.Children.Add(Row(8, ring, Components.Ui.Text("Waiting for you to approve. This screen continues by itself.", "Meta", Tokens.Brush("Fg2"))));
        }
        else Note("Getting a code…");

        // Offered whether the code is pending, shown or expired.
        body.Children.Add(TextLink("Paste a key instead", () => model.Go(new SetupModel.Step.Key(step.Service))));
    }

    void Key(DebridService service)
    {
        ServiceGuide guide = ServiceGuide.Of(service);
        string serviceName = Versions.ServiceName(service);
        Heading("Connect " + serviceName);
        // The guide supplies the name of the key page so that the steps and the button label
        // match.
        Numbered($"Open your {serviceName} {guide.KeyPage} and sign in if asked.", "Copy the key shown there.", "Paste it here.");
        body.Children.Add(Components.Ui.Button($"Open {guide.KeyPage} ↗", "SecondaryButton", () => Launch(guide.KeyUrl)));

        // A masked field, because the key acts like a password; Peek lets the user reveal it only
        // while holding the reveal glyph.
        PasswordBox field = new() { Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["PasswordField"] };
        field.FontFamily = Tokens.Font("Mono");
        field.PasswordRevealMode = PasswordRevealMode.Peek;
        // Copies clipboard text straight into the field. If the clipboard holds no text, nothing
        // happens.
        Button paste = Components.Ui.Button(Components.Ui.Text("Paste", "Meta", Tokens.Brush("Accent")), "BaseButton", async () =>
        {
            DataPackageView view = Clipboard.GetContent();
            if (view.Contains(StandardDataFormats.Text)) field.Password = await view.GetTextAsync();
        });
        // Created with an empty action because the real handler needs the show variable itself,
        // which is not assigned until Button returns, so Click is wired afterwards.
        Button show = Components.Ui.Button(Components.Ui.Text("Show", "Meta", Tokens.Brush("Fg2")), "BaseButton", () => { });
        show.Click += (_, _) =>
        {
            // Switches between Peek and Visible and flips the label. The cast relies on the
            // content being the TextBlock passed in above.
            bool revealed = field.PasswordRevealMode == PasswordRevealMode.Visible;
            field.PasswordRevealMode = revealed ? PasswordRevealMode.Peek : PasswordRevealMode.Visible;
            ((TextBlock)show.Content).Text = revealed ? "Show" : "Hide";
        };

        // The field stretches while the Paste and Show buttons keep their natural widths.
        Grid input = new() { ColumnSpacing = 8 };
        input.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        input.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        input.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        input.Children.Add(field);
        Grid.SetColumn(paste, 1);
        input.Children.Add(paste);
        Grid.SetColumn(show, 2);
        input.Children.Add(show);
        body.Children.Add(Column(6, Components.Ui.Text($"Your {serviceName} key", "Meta", Tokens.Brush("Fg2")), input));

        // Busy is read only at build time, so the label and the disabled state change because a
        // Busy change triggers a rebuild.
        Button connect = Components.Ui.Button(model.Busy ? "Checking your key…" : "Connect " + serviceName, "PrimaryButton",
            () => model.Connect(service, field.Password));
        connect.HorizontalAlignment = HorizontalAlignment.Stretch;
        connect.IsEnabled = !model.Busy;
        // Enter submits the field exactly like the Connect button, passing whatever is in it,
        // including an empty string.
        field.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) model.Connect(service, field.Password); };
        body.Children.Add(connect);
        Note("The key works like a password. Gardanor stores it encrypted and uses it only for you.");
    }

    void Signup()
    {
        Heading("Get a streaming service");
        // A pinned row that calls the model's StartTrial. external switches the right-hand glyph
        // to show that it leads outside the app.
        body.Children.Add(ServiceRow(DebridService.Torbox, "Try TorBox free", "Sign up on torbox.app and Gardanor connects by itself", "Quickest", model.StartTrial, true));
        Lead("Or sign up on another service's website, then come back and connect it. You pay the service directly.");
        StackPanel list = new() { Spacing = 8 };
        // Each row opens the service's signup page and moves on at once. Launch does not wait, so
        // Go runs before the browser appears.
        foreach (DebridService service in ServiceGuide.Signup)
        {
            ServiceGuide guide = ServiceGuide.Of(service);
            list.Children.Add(ServiceRow(service, null, "Sign up on " + guide.Site, null, () =>
            {
                Launch(guide.SignupUrl);
                model.Go(new SetupModel.Step.SignedUp(service));
            }));
        }
        body.Children.Add(list);
        Note("AllDebrid and Debrid-Link work too. Already have an account? Go back and pick it.");
    }

    void SignedUp(DebridService service)
    {
        ServiceGuide guide = ServiceGuide.Of(service);
        Heading("Sign up on " + Versions.ServiceName(service));
        Numbered($"We opened {guide.Site} in your browser.", "Create your account there and pick a plan.", "Come back here and connect it.");
        // Leads to the same connect step that picking the service from Choose would.
        Button cont = Components.Ui.Button("I have my account, connect it", "PrimaryButton", () => model.Go(ConnectStep(service)));
        cont.HorizontalAlignment = HorizontalAlignment.Stretch;
        body.Children.Add(cont);
    }

    void Success(DebridService service)
    {
        body.Children.Add(SuccessCheck());
        Heading($"{Versions.ServiceName(service)} is connected");
        // While resuming, the sheet says what is starting and offers a way to cancel instead of a
        // Done button.
        if (model.Resuming)
        {
            Lead($"Starting {model.Title ?? "playback"}…");
            body.Children.Add(TextLink("Stay on this page", model.CancelResume));
        }
        else
        {
            // The account's active service may not be the one just linked, so the message names
            // whichever Play will use, falling back to the linked one when there is none.
            DebridService serving = model.Account.ActiveService ?? service;
            Lead($"Play now streams through {Versions.ServiceName(serving)}. You can change this any time from your avatar menu.");
            Button done = Components.Ui.Button("Done", "PrimaryButton", model.Close);
            done.HorizontalAlignment = HorizontalAlignment.Stretch;
            body.Children.Add(done);
        }
    }

    void Manage()
    {
        AccountModel account = model.Account;
        // Position decides the label: index 0 is the first choice and every later entry is a
        // backup.
        var order = account.ServiceOrder;
        Heading("Streaming service");
        Lead(order.Count > 1 ? "Play uses the first service that has a version ready. Use the arrows to change the order." : "Play streams through this service.");
        StackPanel list = new() { Spacing = 8 };
        for (int i = 0; i < order.Count; i++)
        {
            DebridService service = order[i];
            // A service flagged for relinking shows that status in place of its position label and
            // gains a Reconnect link.
            bool broken = account.RelinkNeeded.Contains(service);
            Grid row = new() { ColumnSpacing = 12, Padding = new Thickness(12), Background = Tokens.Brush("Surface2"), CornerRadius = new CornerRadius(8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(ServiceMark(service));
            StackPanel info = Column(2, Sans(Versions.ServiceName(service), 15, 500), Components.Ui.Text(broken ? "Needs reconnecting" : (i == 0 ? "First choice" : "Backup"), "Caption", Tokens.Brush(broken ? "Warning" : "Fg3")));
            info.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(info, 1);
            row.Children.Add(info);
            StackPanel actions = Row(8);
            actions.VerticalAlignment = VerticalAlignment.Center;
            // Arrows appear only with two or more services. Up is disabled on the first row and
            // down on the last, so this view only asks Move for steps that stay in range. With
            // order A, B, C, row C offers only Move(C, -1).
            if (order.Count > 1)
            {
                Button up = Components.Ui.Button(Components.Ui.Icon(Components.Ui.Glyph.Up, 12, Tokens.Brush("Fg2")), "IconButton", () => model.Move(service, -1), "Move up");
                up.IsEnabled = i > 0;
                Button down = Components.Ui.Button(Components.Ui.Icon(Components.Ui.Glyph.Down, 12, Tokens.Brush("Fg2")), "IconButton", () => model.Move(service, 1), "Move down");
                down.IsEnabled = i < order.Count - 1;
                actions.Children.Add(up);
                actions.Children.Add(down);
            }
            if (broken) actions.Children.Add(TextLink("Reconnect", () => model.Go(new SetupModel.Step.Reconnect(service))));
            // Every row can be removed. The list refreshes through the Account.PropertyChanged
            // handler set in the constructor.
            actions.Children.Add(Components.Ui.Button(Components.Ui.Text("Remove", "Meta", Tokens.Brush("Fg2")), "BaseButton", () => model.Remove(service)));
            Grid.SetColumn(actions, 2);
            row.Children.Add(actions);
            list.Children.Add(row);
        }
        body.Children.Add(list);
        // Adding starts the normal Choose flow from the top.
        Button add = Components.Ui.Button("Add another service", "SecondaryButton", () => model.Go(new SetupModel.Step.Choose()));
        add.HorizontalAlignment = HorizontalAlignment.Left;
        body.Children.Add(add);
    }

    void Reconnect(DebridService service)
    {
        string name = Versions.ServiceName(service);
        Heading("Reconnect " + name);
        Lead(name + " stopped accepting Gardanor's connection. This happens when a key is changed or access is removed. Your picks and history are kept.");
        // Reconnecting uses the same Code or Key rule as a first connection.
        Button connect = Components.Ui.Button("Reconnect " + name, "PrimaryButton", () => model.Go(ConnectStep(service)));
        connect.HorizontalAlignment = HorizontalAlignment.Stretch;
        body.Children.Add(connect);
    }

    void Source(DebridService? justLinked)
    {
        // The banner appears only when the step carries the service that was just linked.
        if (justLinked is { } service)
        {
            StackPanel linked = Row(8, Components.Ui.Icon(Components.Ui.Glyph.CheckCircle, 14, Tokens.Brush("Instant")),
                Components.Ui.Text($"{Versions.ServiceName(service)} is connected", "Meta", Tokens.Brush("Instant")));
            body.Children.Add(linked);
        }
        // Resuming ends the step here, so no source picker is built.
        if (model.Resuming)
        {
            body.Children.Add(SuccessCheck());
            Heading("You're all set");
            Lead($"Starting {model.Title ?? "playback"}…");
            body.Children.Add(TextLink("Stay on this page", model.CancelResume));
            return;
        }
        Heading(justLinked != null ? "Last step: add a source" : "One step before you watch");
        Lead("Gardanor finds versions of a title through a source add-on on your account. Add it once and it works on every device you sign in on.");
        // SourceChoice saves through the account. Only a non-null saved url tells the model that a
        // source was added.
        SourceChoice choice = new(model.Account, false);
        choice.Saved += url => { if (url != null) model.SourceAdded(); };
        body.Children.Add(choice);
    }

    /// <summary>
    /// These helpers append in call order, so the order of calls in a builder is the order shown on
    /// screen.
    /// </summary>
    void Heading(string text) => body.Children.Add(Components.Ui.Text(text, "Heading"));
    void Lead(string text) => body.Children.Add(Components.Ui.Text(text, "Lead"));
    void Note(string text) => body.Children.Add(Components.Ui.Text(text, "Note"));

    /// <summary>
    /// Left-aligned so a text link does not stretch across the stacked body.
    /// </summary>
    static Button TextLink(string text, Action action)
    {
        Button button = Components.Ui.Button(text, "TextButton", action);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        return button;
    }

    /// <summary>
    /// Each step becomes a two-column row with a 1-based number, so three strings show as 1, 2 and
    /// 3; the text wraps rather than trims so long instructions stay whole.
    /// </summary>
    void Numbered(params string[] steps)
    {
        StackPanel block = new() { Spacing = 8 };
        for (int i = 0; i < steps.Length; i++)
        {
            TextBlock line = Components.Ui.Text(steps[i], "Body");
            line.TextWrapping = TextWrapping.Wrap;
            line.TextTrimming = TextTrimming.None;
            Grid row = new() { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock number = Mono((i + 1).ToString(), 13);
            // The 2-pixel top margin moves the smaller number down beside the first line of its
            // text.
            number.Margin = new Thickness(0, 2, 0, 0);
            row.Children.Add(number);
            Grid.SetColumn(line, 1);
            row.Children.Add(line);
            block.Children.Add(row);
        }
        body.Children.Add(block);
    }

    // -- Building blocks -----------------------------------------------------

    /// <summary>One row of the connect list: full-width, the aside at the right.</summary>
    static Button ServiceRow(DebridService? service, string? title, string subtitle, string? tag, Action action, bool external = false)
    {
        // Three columns: logo plate, title and subtitle stack, and a right-hand glyph.
        Grid row = new() { ColumnSpacing = 12, Padding = new Thickness(12), Background = Tokens.Brush("Surface2"), CornerRadius = new CornerRadius(8) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A null service gets a generic plate of the same 36 by 36 size, so rows line up either
        // way.
        row.Children.Add(service is { } value ? ServiceMark(value) : new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(8),
            Background = Tokens.Brush("Surface3"),
            Child = Components.Ui.Icon(Components.Ui.Glyph.Add, 14, Tokens.Brush("Fg2"))
        });
        // An explicit title wins, then the service name, and an empty string when both are null.
        StackPanel heading = Row(8, Sans(title ?? (service is { } s ? Versions.ServiceName(s) : ""), 15, 500));
        // The optional tag becomes an outlined pill next to the title.
        if (tag != null)
            heading.Children.Add(new Border { Child = Sans(tag, 11, 500, Tokens.Brush("Instant")), BorderBrush = Tokens.Brush("Instant"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1), Opacity = 0.9 });
        StackPanel info = Column(2, heading, Components.Ui.Text(subtitle, "Meta"));
        info.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(info, 1);
        row.Children.Add(info);
        // One glyph for links that leave the app and another for steps inside the sheet.
        FontIcon aside = Components.Ui.Icon(external ? Components.Ui.Glyph.External : Components.Ui.Glyph.Forward, 12, Tokens.Brush("Fg3"));
        Grid.SetColumn(aside, 2);
        row.Children.Add(aside);

        // The whole row is one button. Stretching both the button and its content lets the grid
        // span the full width, so the glyph sits at the right edge.
        Button button = new();
        button.Content = row;
        button.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CardButton"];
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>The service logo on a white plate.</summary>
    static Border ServiceMark(DebridService service) => new()
    {
        Width = 36, Height = 36, Padding = new Thickness(5), CornerRadius = new CornerRadius(8),
        Background = White(),
        Child = new Image
        {
            Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri($"ms-appx:///Assets/Services/{WireValues.Wire(service)}.png")),
            Stretch = Stretch.Uniform
        }
    };

    /// <summary>A check that draws itself in.</summary>
    static Grid SuccessCheck()
    {
        // The check is drawn over a faint filled circle of the same colour.
        Grid mark = new() { Width = 48, Height = 48, HorizontalAlignment = HorizontalAlignment.Left };
        mark.Children.Add(new Ellipse { Fill = Tokens.Brush("Instant"), Opacity = 0.15 });
        // Dash lengths count in multiples of StrokeThickness, so a dash of 10 is 35 pixels and an
        // offset of 10 moves the pattern 35 pixels. The path is about 28 pixels long (about 9.9
        // plus 18.4), so the stroke starts fully in a gap and is hidden until the offset animates
        // to 0.
        Polyline check = new()
        {
            Points = { new Windows.Foundation.Point(15, 25), new Windows.Foundation.Point(22, 32), new Windows.Foundation.Point(34, 18) },
            Stroke = Tokens.Brush("Instant"), StrokeThickness = 3.5, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            StrokeDashArray = new DoubleCollection { 10 }, StrokeDashOffset = Motion.Reduced ? 0 : 10
        };
        mark.Children.Add(check);
        // With reduced motion the offset already starts at 0, so the check shows fully drawn and
        // the animation is skipped.
        if (!Motion.Reduced)
            Motion.Run(check, nameof(Polyline.StrokeDashOffset), new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                To = 0, Duration = TimeSpan.FromMilliseconds(400), EasingFunction = Motion.EaseOut
            });
        return mark;
    }

    /// <summary>
    /// Builds a PNG with error correction level M, 8 pixels per module and the quiet zone kept,
    /// then loads the bytes into a BitmapImage.
    /// </summary>
    static ImageSource Qr(string text)
    {
        using QRCoder.QRCodeGenerator generator = new();
        using QRCoder.QRCodeData data = generator.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
        byte[] png = new QRCoder.PngByteQRCode(data).GetGraphic(8, drawQuietZones: true);
        Microsoft.UI.Xaml.Media.Imaging.BitmapImage image = new();
        using var stream = new MemoryStream(png);
        image.SetSource(stream.AsRandomAccessStream());
        return image;
    }

    /// <summary>
    /// Puts the text on the clipboard and confirms with a toast.
    /// </summary>
    static void Copy(string text)
    {
        DataPackage package = new();
        package.SetText(text);
        Clipboard.SetContent(package);
        Graph.Toasts.Show("Code copied");
    }

    /// <summary>
    /// Starts the launch without awaiting it, so the caller continues at once and the result of the
    /// launch is never checked here.
    /// </summary>
    static void Launch(string url) => _ = Launcher.LaunchUriAsync(new Uri(url));
}
