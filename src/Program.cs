/*
 * Runs a custom entry point that keeps one running copy. The first process registers under the key
 * "gardanor" and starts the WinUI app. Later processes pass their activation to it and exit, and
 * it replays those activations on the UI thread.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Activation;
using WinRT;

namespace Gardanor
{
    public static class Program
    {
        [STAThread]
        static int Main()
        {
            ComWrappersSupport.InitializeComWrappers();

            AppInstance main = AppInstance.FindOrRegisterForKey("gardanor");
            if (!main.IsCurrent)
            {
                AppActivationArguments activation = AppInstance.GetCurrent().GetActivatedEventArgs();
                // Waits for the redirect to finish before this process returns and exits.
                Task.Run(() => main.RedirectActivationToAsync(activation).AsTask()).Wait();
                return 0;
            }

            // Redirected activations can arrive off the UI thread, so they are marshalled through
            // OnUi.
            main.Activated += (_, args) => App.OnUi(() => App.Activated(args));

            Application.Start(callback =>
            {
                // Installs the dispatcher-based context so awaits in the app resume on the UI
                // thread.
                var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
                SynchronizationContext.SetSynchronizationContext(context);
                new App();
            });
            return 0;
        }
    }
}
