/*
 * Drives the setup sheet as a stack of steps: Go pushes the current step, Back pops it, and every
 * change passes through Show, which cancels any running poll, clears the error and busy flags, and
 * starts device-code linking for a Code step. Linking finishes in Succeed, reached from the poll
 * loop or from Connect with a pasted key. When a resume action is waiting, Succeed either asks for
 * a source first or shows Success, waits 1.8 seconds, closes and runs the action. Close and
 * CancelResume cancel the shared token sources so pending polls and waits stop quietly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Gardanor.Api;
using Gardanor.Data;

namespace Gardanor.Screens;

// SetupModel drives the service sheet: a stack of steps and a back button.
public sealed partial class SetupModel : ObservableObject
{
    private readonly GardanorApi api;
    private readonly AccountModel account;

    public SetupModel(GardanorApi api, AccountModel account)
    {
        this.api = api;
        this.account = account;
    }

    public AccountModel Account => account;

    [ObservableProperty] private bool isOpen;
    [ObservableProperty] private Step current = new Step.Choose();
    [ObservableProperty] private string title;
    [ObservableProperty] private DeviceAuth device;
    [ObservableProperty] private bool codeExpired;
    [ObservableProperty] private bool busy;
    [ObservableProperty] private string error;
    [ObservableProperty] private bool resuming;

    /// <summary>
    /// Set only by Open and cleared by CancelResume; Succeed and SourceAdded copy it to a local and
    /// invoke it after Close.
    /// </summary>
    private Action resume;
    /// <summary>
    /// Holds steps left through Go; Open clears it, so Back never goes past the step the sheet was
    /// opened on.
    /// </summary>
    private readonly Stack<Step> history = new();
    /// <summary>
    /// Replaced by each StartCode run; cancelling it ends that run's request or poll loop.
    /// </summary>
    private CancellationTokenSource polling;
    private CancellationTokenSource resumeWait;

    /// <summary>
    /// Computed rather than stored, so Show raises its change notification by hand.
    /// </summary>
    public bool CanGoBack => history.Count > 0;

    // Open the sheet on a step. `resume` runs after a service is linked and
    // the sheet closes.
    public void Open(Step first, string title = null, Action resume = null)
    {
        Title = title;
        this.resume = resume;
        history.Clear();
        Error = null;
        Resuming = false;
        Show(first);
        IsOpen = true;
    }

    /// <summary>
    /// Opens on Manage when at least one service is linked, otherwise on Choose, with no title and
    /// nothing to resume.
    /// </summary>
    public void OpenFromMenu() => Open(account.ServiceOrder.Count > 0 ? new Step.Manage() : new Step.Choose());

    public void Close()
    {
        polling?.Cancel();
        resumeWait?.Cancel();
        IsOpen = false;
    }

    // Forward/back. Showing a code step starts a device-code request.
    public void Go(Step next)
    {
        // The current step is pushed before switching so Back returns to it.
        history.Push(Current);
        Show(next);
    }

    public void Back()
    {
        if (history.TryPop(out var previous))
        {
            Show(previous);
        }
    }

    private void Show(Step next)
    {
        // Cancelling first stops an earlier Code step's loop, and its cancellation checks keep it
        // from writing Device, Error or calling Succeed after the step has changed.
        polling?.Cancel();
        Error = null;
        Busy = false;
        Current = next;
        OnPropertyChanged(nameof(CanGoBack));
        if (next is Step.Code code)
        {
            StartCode(code);
        }
    }

    /// <summary>
    /// Falls back to VerificationUrl when VerificationUrlComplete is null.
    /// </summary>
    public static string ApproveUrl(DeviceAuth device) => device.VerificationUrlComplete ?? device.VerificationUrl;

    /// <summary>
    /// Trial is set so StartCode opens the approval page in the browser as soon as the code
    /// arrives.
    /// </summary>
    public void StartTrial() => Go(new Step.Code(DebridService.Torbox, Trial: true));

    private async void StartCode(Step.Code step)
    {
        Device = null;
        CodeExpired = false;
        polling = new CancellationTokenSource();
        // Kept in a local so this run checks its own token even after a later StartCode replaces
        // the field.
        var cancel = polling.Token;
        var service = step.Service;
        try
        {
            var started = service == DebridService.Torbox
                ? await api.StartTorBoxDeviceAuth(cancel)
                : await api.StartRealDebridDeviceAuth(cancel);
            // Show may have cancelled while the request was in flight, so the result is dropped.
            if (cancel.IsCancellationRequested)
            {
                return;
            }

            Device = started;
            if (step.Trial)
            {
                _ = Windows.System.Launcher.LaunchUriAsync(new Uri(ApproveUrl(started)));
            }

            var expires = DateTimeOffset.Parse(started.ExpiresAt, CultureInfo.InvariantCulture);
            while (!cancel.IsCancellationRequested)
            {
                // The wait is floored at 2 seconds: an interval of 0 or 1 waits 2 s, an interval
                // of 5 waits 5 s. Cancelling ends the delay with OperationCanceledException, which
                // is swallowed below.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(2, started.IntervalSeconds)), cancel);
                // Expiry is checked only after each wait, so it is noticed at the first poll past
                // ExpiresAt.
                if (expires < DateTimeOffset.UtcNow)
                {
                    CodeExpired = true;
                    return;
                }

                var result = service == DebridService.Torbox
                    ? await api.PollTorBoxDeviceAuth(new PollTorBoxDeviceAuthBody { DeviceCode = started.DeviceCode }, cancel)
                    : await api.PollRealDebridDeviceAuth(new PollRealDebridDeviceAuthBody { DeviceCode = started.DeviceCode }, cancel);
                // Any status other than Linked keeps the loop polling.
                if (result.Status == DeviceAuthPollStatus.Linked)
                {
                    await account.LinkedAsync(service);
                    // The service stays linked, but a step changed or a sheet closed meanwhile
                    // is not overridden by Success.
                    if (!cancel.IsCancellationRequested) Succeed(service);
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ApiException e)
        {
            // The error is shown only while this step's polling has not been cancelled.
            if (!cancel.IsCancellationRequested)
            {
                Error = e.Message;
            }
        }
    }

    public async void Connect(DebridService service, string raw)
    {
        var key = raw.Trim();
        // Rejected locally with no request: a 19-character key after trimming fails, a
        // 20-character one is sent.
        if (key.Length < 20)
        {
            Error = "Paste the whole key. It is usually 30 or more characters.";
            return;
        }

        Busy = true;
        Error = null;
        try
        {
            await account.LinkAsync(service, key);
            Succeed(service);
        }
        catch (ApiException e) when (e.Status is 400 or 401 or 403 or 422)
        {
            // These statuses mean the service refused the key; other API errors show their own
            // message. Busy is reset after either catch.
            Error = Versions.ServiceName(service) + " didn't accept that key. Copy it again from your " + ServiceGuide.Of(service).KeyPage + ", with nothing before or after it.";
        }
        catch (ApiException e)
        {
            Error = e.Message;
        }
        Busy = false;
    }

    private async void Succeed(DebridService service)
    {
        // When there is something to resume and no source is set up yet,
        // ask for a source first.
        if (resume is not null && account.NeedsSource)
        {
            Show(new Step.Source(service));
            return;
        }

        // Reached when nothing is waiting to resume or a source already exists.
        Show(new Step.Success(service));
        if (resume is null)
        {
            return;
        }

        Resuming = true;
        resumeWait = new CancellationTokenSource();
        try
        {
            // Close or CancelResume cancels this wait; the catch then ends the method without
            // resuming.
            await Task.Delay(1800, resumeWait.Token);
            var next = resume;
            Close();
            next?.Invoke();
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async void SourceAdded()
    {
        if (resume is null)
        {
            Close();
            return;
        }

        Resuming = true;
        // Current itself is not reassigned, so its notification is raised by hand to go out
        // alongside Resuming.
        OnPropertyChanged(nameof(Current));
        resumeWait = new CancellationTokenSource();
        try
        {
            await Task.Delay(1800, resumeWait.Token);
            var next = resume;
            Close();
            next?.Invoke();
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void CancelResume()
    {
        resumeWait?.Cancel();
        Resuming = false;
        // With resume cleared, a later Succeed shows Success and stops there.
        resume = null;
    }

    public async void Remove(DebridService service)
    {
        try
        {
            await account.UnlinkAsync(service);
            // Removing the last service sends the sheet back to Choose; otherwise Current's
            // notification is raised so the current step re-reads the account.
            if (account.ServiceOrder.Count == 0)
            {
                Show(new Step.Choose());
                return;
            }
            OnPropertyChanged(nameof(Current));
        }
        catch (ApiException e)
        {
            Error = e.Message;
        }
    }

    public async void Move(DebridService service, int offset)
    {
        var order = account.ServiceOrder.ToList();
        var from = order.IndexOf(service);
        if (from < 0)
        {
            return;
        }
        // Clamping keeps the target in range: in [A, B, C], moving A by -1 clamps to 0, equals
        // from, and sends nothing; moving A by +5 lands at index 2.
        var to = Math.Clamp(from + offset, 0, order.Count - 1);
        if (to == from)
        {
            return;
        }
        // The whole new order is sent, and Error shows the message if the service refuses it.
        order.RemoveAt(from);
        order.Insert(to, service);
        try
        {
            await account.ReorderAsync(order);
        }
        catch (ApiException e)
        {
            Error = e.Message;
        }
    }

    public abstract record Step
    {
        public sealed record Choose : Step;

        /// <summary>
        /// Trial defaults to false; only StartTrial sets it.
        /// </summary>
        public sealed record Code(DebridService Service, bool Trial = false) : Step;

        public sealed record Key(DebridService Service) : Step;

        public sealed record Signup : Step;

        public sealed record SignedUp(DebridService Service) : Step;

        public sealed record Success(DebridService Service) : Step;

        public sealed record Manage : Step;

        public sealed record Reconnect(DebridService Service) : Step;

        // JustLinked names the service that was just linked, if any.
        public sealed record Source(DebridService? JustLinked = null) : Step;
    }
}
