/*
 * Hosts the WinUI application object. On launch it captures the UI dispatcher, points WebView2 at
 * a profile folder, opens the main window and registers the gardanor protocol. It then handles the
 * launch's own activation through Activated, the same path that activations redirected from later
 * processes take. OnUi lets other threads run work on the UI thread.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using System.Diagnostics.CodeAnalysis;
using Windows.Storage;
using Path = System.IO.Path;

namespace Gardanor
{
    public partial class App : Application
    {
        /// <summary>
        /// Stays null until OnLaunched runs, so OnUi runs actions inline before then.
        /// </summary>
        static DispatcherQueue ui;

        public static DispatcherQueue Ui => ui;

        public new static MainWindow Window { get; private set; }

        public App()
        {
            InitializeComponent();
            UnhandledException += (_, e) => { };
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            ui = DispatcherQueue.GetForCurrentThread();
            // These variables are set before MainWindow is built, so any WebView2 it creates sees
            // the profile folder and autoplay flag.
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", Path.Combine(AppConfig.DataDirectory, "WebView2"));
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "--autoplay-policy=no-user-gesture-required");
            Window = new MainWindow();
            Window.Activate();
            RegisterLinks();

            Activated(AppInstance.GetCurrent().GetActivatedEventArgs());
        }

        static void RegisterLinks()
        {
            try
            {
                // If the process path is unknown, it falls back to Gardanor.exe in the base
                // directory.
                string exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Gardanor.exe");
                ActivationRegistrationManager.RegisterForProtocolActivation("gardanor", $"{exe},0", "Gardanor", exe);
            }
            catch (Exception e) { }
        }

        public static void Activated(AppActivationArguments args)
        {
            Uri incoming = args.Data switch
            {
                Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs p => p.Uri,
                Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs l when Uri.TryCreate(l.Arguments.Trim('"', ' '), UriKind.Absolute, out Uri u) && u.Scheme == "gardanor" => u,
                _ => null,
            };
            // The window is brought forward even when there is no link to open.
            Window?.Bring();
            if (incoming != null) Window?.OpenLink(incoming);
        }

        public static void OnUi(System.Action action)
        {
            // Off the UI thread, the action is only queued and the call returns without waiting
            // for it to run.
            if (ui == null || ui.HasThreadAccess) { action(); return; }
            ui.TryEnqueue(() => action());
        }
    }
}
