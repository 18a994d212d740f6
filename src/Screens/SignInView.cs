/*
 * The signed-out screen: one centred card over the window, under a top strip left empty for the
 * window's drag area. Its modes are the paths into a session that AuthModel offers: password
 * sign-in, a new account, an emailed code, a forgotten password, and the code and new-password
 * steps those lead to. The inputs are made once and moved into each rebuilt layout, so switching
 * modes keeps what was typed. Every action checks its fields, awaits Graph.Auth and shows a
 * failure in AuthErrors' words; a success needs nothing from here, because AuthModel's InApp
 * change makes MainWindow swap this view for the shell.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using Gardanor.Api;
using Gardanor.Auth;
using Gardanor.Components;
using Gardanor.Theme;
using static Gardanor.Components.Ui;

namespace Gardanor.Screens;

/// <summary>
/// The only way into the app: sign in, create an account, or get back into one.
/// </summary>
public sealed class SignInView : Grid
{
    enum Mode { SignIn, SignUp, EmailCode, Forgot, Code, NewPassword }

    readonly AuthModel auth = Graph.Auth;
    readonly StackPanel body = new() { Spacing = 16, Padding = new Thickness(32) };

    readonly TextBox email = new() { PlaceholderText = "you@example.com", IsSpellCheckEnabled = false, InputScope = Scope(Microsoft.UI.Xaml.Input.InputScopeNameValue.EmailSmtpAddress) };
    readonly PasswordBox password = new();
    readonly TextBox code = new() { PlaceholderText = "123456", MaxLength = 24, IsSpellCheckEnabled = false, InputScope = Scope(Microsoft.UI.Xaml.Input.InputScopeNameValue.Number) };
    readonly PasswordBox newPassword = new();

    Mode mode = Mode.SignIn;
    /// <summary>What the code on the Code step was sent for; it picks the verify and resend type.</summary>
    CodePurpose purpose = CodePurpose.Signup;
    string? error;
    string? note;
    bool busy;
    /// <summary>
    /// Filled once EnabledProvidersAsync answers; until then, and when it fails, no social buttons.
    /// </summary>
    IReadOnlyList<string> providers = Array.Empty<string>();
    /// <summary>Set while the browser hop runs, so Cancel can stop the loopback listener.</summary>
    CancellationTokenSource? browser;

    public SignInView()
    {
        Background = Tokens.Brush("Bg");
        email.Style = (Style)Application.Current.Resources["Field"];
        code.Style = (Style)Application.Current.Resources["Field"];
        code.FontFamily = Tokens.Font("Mono");
        password.Style = (Style)Application.Current.Resources["PasswordField"];
        newPassword.Style = (Style)Application.Current.Resources["PasswordField"];
        // A pasted code often carries spaces or a dash; the box only ever holds its digits.
        code.TextChanged += (_, _) =>
        {
            var clean = AuthErrors.NormalizeCode(code.Text);
            if (clean != code.Text) { code.Text = clean; code.SelectionStart = clean.Length; }
        };
        // Enter submits whichever step the field belongs to.
        email.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) Submit(); };
        password.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) Submit(); };
        code.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) Submit(); };
        newPassword.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) Submit(); };

        // The top 64 pixels stay empty: MainWindow's SignedOutDrag lies there as the window's title
        // bar while signed out, and a control under it could not be clicked.
        var card = new Border
        {
            Child = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Width = 400,
            Margin = new Thickness(24, 64, 24, 24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Tokens.Brush("Surface"),
            BorderBrush = Tokens.Brush("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
        };
        Children.Add(card);
        Render();
        LoadProviders();
        // A window closed mid-hop must not leave the loopback listener waiting.
        Unloaded += (_, _) => browser?.Cancel();
    }

    static Microsoft.UI.Xaml.Input.InputScope Scope(Microsoft.UI.Xaml.Input.InputScopeNameValue value) =>
        new() { Names = { new Microsoft.UI.Xaml.Input.InputScopeName(value) } };

    async void LoadProviders()
    {
        // Best-effort inside the model: a failure is an empty list.
        providers = await auth.EnabledProvidersAsync();
        if (providers.Count > 0) Render();
    }

    void Go(Mode next, string? message = null)
    {
        mode = next;
        error = null;
        note = message;
        Render();
    }

    void Render()
    {
        // The fields are reused, so each is detached from the last layout before it is placed again.
        foreach (var field in new Control[] { email, password, code, newPassword })
            if (field.Parent is Panel parent) parent.Children.Remove(field);
        body.Children.Clear();
        body.Children.Add(LogoMark.Make(28));
        switch (mode)
        {
            case Mode.SignIn: SignIn(); break;
            case Mode.SignUp: SignUp(); break;
            case Mode.EmailCode: EmailCode(); break;
            case Mode.Forgot: Forgot(); break;
            case Mode.Code: Code(); break;
            case Mode.NewPassword: NewPassword(); break;
        }
        if (error != null) body.Children.Add(Text(error, "Note", Tokens.Brush("Danger")));
    }

    // -- Modes ---------------------------------------------------------------

    void SignIn()
    {
        Heading("Sign in to Gardanor");
        body.Children.Add(Field("Email", email));
        body.Children.Add(Field("Password", password));
        body.Children.Add(Primary(busy ? "Signing in…" : "Sign in"));
        body.Children.Add(Row(8,
            Link("Email me a code instead", () => Go(Mode.EmailCode)),
            Link("Forgot password?", () => Go(Mode.Forgot))));
        Social();
        body.Children.Add(Row(4, Text("New here?", "Meta", Tokens.Brush("Fg2")), Link("Create an account", () => Go(Mode.SignUp))));
    }

    void SignUp()
    {
        Heading("Create your account");
        body.Children.Add(Field("Email", email));
        body.Children.Add(Field("Password", password));
        body.Children.Add(Text("At least 8 characters.", "Caption", Tokens.Brush("Fg3")));
        body.Children.Add(Primary(busy ? "Creating your account…" : "Create account"));
        Social();
        body.Children.Add(Row(4, Text("Have an account?", "Meta", Tokens.Brush("Fg2")), Link("Sign in", () => Go(Mode.SignIn))));
    }

    void EmailCode()
    {
        Heading("Sign in with a code");
        Lead("We'll email you a 6-digit code. No password needed.");
        body.Children.Add(Field("Email", email));
        body.Children.Add(Primary(busy ? "Sending…" : "Email me a code"));
        body.Children.Add(Link("Sign in with a password", () => Go(Mode.SignIn)));
    }

    void Forgot()
    {
        Heading("Reset your password");
        Lead("We'll email you a code that signs you in, then you can pick a new password.");
        body.Children.Add(Field("Email", email));
        body.Children.Add(Primary(busy ? "Sending…" : "Email me a code"));
        body.Children.Add(Link("Back to sign in", () => Go(Mode.SignIn)));
    }

    void Code()
    {
        Heading(purpose == CodePurpose.Signup ? "Confirm your email" : "Enter your code");
        Lead($"We sent a 6-digit code to {email.Text.Trim()}. It can take a minute to arrive.");
        if (note != null) body.Children.Add(Text(note, "Note", Tokens.Brush("Instant")));
        body.Children.Add(Field("Code", code));
        body.Children.Add(Primary(busy ? "Checking…" : "Continue"));
        body.Children.Add(Row(8,
            Link("Send a new code", Resend),
            Link("Use a different email", () => Go(purpose switch { CodePurpose.Signup => Mode.SignUp, CodePurpose.Email => Mode.EmailCode, _ => Mode.Forgot }))));
    }

    void NewPassword()
    {
        Heading("Pick a new password");
        Lead("You're signed in. Choose a new password for next time.");
        body.Children.Add(Field("New password", newPassword));
        body.Children.Add(Primary(busy ? "Saving…" : "Save password"));
        // Skipping keeps the old password; the model lowers its gate and the shell appears.
        body.Children.Add(Link("Skip for now", auth.SkipNewPassword));
    }

    /// <summary>
    /// One button per provider the sign-in service has switched on, in the model's order.
    /// </summary>
    void Social()
    {
        if (browser != null)
        {
            var ring = new ProgressRing { IsActive = true, Width = 14, Height = 14 };
            body.Children.Add(Row(8, ring, Text("Finish signing in in your browser…", "Meta", Tokens.Brush("Fg2"))));
            body.Children.Add(Link("Cancel", () => browser?.Cancel()));
            return;
        }
        foreach (var provider in providers)
        {
            var name = provider == "google" ? "Google" : provider == "facebook" ? "Facebook" : provider;
            var button = Ui.Button("Continue with " + name, "SecondaryButton", () => Browser(provider));
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.IsEnabled = !busy;
            body.Children.Add(button);
        }
    }

    // -- Actions -------------------------------------------------------------

    void Submit()
    {
        if (busy) return;
        var address = email.Text.Trim();
        switch (mode)
        {
            case Mode.SignIn:
                if (Missing(address, "Enter your email.") || Missing(password.Password, "Enter your password.")) return;
                Run(() => auth.SignInAsync(address, password.Password));
                break;
            case Mode.SignUp:
                if (Missing(address, "Enter your email.") || Missing(password.Password, "Pick a password.")) return;
                Run(async () =>
                {
                    // False means the reply already carried a session and the shell takes over.
                    if (await auth.SignUpAsync(address, password.Password)) ToCode(CodePurpose.Signup);
                });
                break;
            case Mode.EmailCode:
                if (Missing(address, "Enter your email.")) return;
                Run(async () => { await auth.SendSignInCodeAsync(address); ToCode(CodePurpose.Email); });
                break;
            case Mode.Forgot:
                if (Missing(address, "Enter your email.")) return;
                Run(async () => { await auth.SendResetCodeAsync(address); ToCode(CodePurpose.Recovery); });
                break;
            case Mode.Code:
                var token = AuthErrors.NormalizeCode(code.Text);
                if (token.Length < 6) { Fail("Enter the 6-digit code from the email."); return; }
                Run(async () =>
                {
                    await auth.VerifyCodeAsync(address, token, purpose);
                    // A recovery session keeps the app gated until a new password is picked or
                    // skipped; the other codes sign in and the shell replaces this view.
                    if (purpose == CodePurpose.Recovery) { newPassword.Password = ""; Go(Mode.NewPassword); }
                });
                break;
            case Mode.NewPassword:
                if (Missing(newPassword.Password, "Pick a new password, or skip for now.")) return;
                Run(() => auth.SetNewPasswordAsync(newPassword.Password));
                break;
        }
    }

    void ToCode(CodePurpose next)
    {
        purpose = next;
        code.Text = "";
        Go(Mode.Code);
        code.Focus(FocusState.Programmatic);
    }

    void Resend()
    {
        if (busy) return;
        Run(async () =>
        {
            await auth.ResendCodeAsync(email.Text.Trim(), purpose);
            note = "We sent a new code. Use the newest email.";
        });
    }

    async void Browser(string provider)
    {
        browser = new CancellationTokenSource();
        error = null;
        Render();
        try
        {
            // False when the person closed the browser window: nothing to say.
            await auth.SignInWithAsync(provider, browser.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { error = AuthErrors.Message(ex); }
        browser.Dispose();
        browser = null;
        Render();
    }

    /// <summary>True, with the message shown, when the field is empty.</summary>
    bool Missing(string value, string message)
    {
        if (!string.IsNullOrEmpty(value)) return false;
        Fail(message);
        return true;
    }

    void Fail(string message)
    {
        error = message;
        Render();
    }

    /// <summary>Runs one call with the busy state, and shows its failure in AuthErrors' words.</summary>
    async void Run(Func<Task> action)
    {
        busy = true;
        error = null;
        Render();
        try { await action(); }
        catch (Exception ex) { error = AuthErrors.Message(ex); }
        busy = false;
        Render();
    }

    // -- Building blocks -----------------------------------------------------

    void Heading(string text) => body.Children.Add(Text(text, "Heading"));

    void Lead(string text)
    {
        var lead = Text(text, "Lead");
        lead.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(lead);
    }

    static StackPanel Field(string label, Control input) => Column(6, Text(label, "Meta", Tokens.Brush("Fg2")), input);

    Button Primary(string label)
    {
        var button = Ui.Button(label, "PrimaryButton", Submit);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.IsEnabled = !busy;
        return button;
    }

    Button Link(string text, Action action)
    {
        var button = Ui.Button(text, "TextButton", action);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.IsEnabled = !busy;
        return button;
    }
}
