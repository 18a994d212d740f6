/*
 * Compares the running client version with the latest release reported by the API. When a newer
 * version exists, it exposes the version, the download link and whether an update is required as
 * observable properties. For optional updates it shows a toast once per version, and Open launches
 * the download link.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Debugging;
using Windows.System;

namespace Gardanor;

public sealed partial class UpdateCheck : ObservableObject
{
    [ObservableProperty]
    public partial string Latest { get; set; }
    [ObservableProperty] 
    public partial System.Uri DownloadUrl { get; set; }
    [ObservableProperty]
    public partial bool Required { get; set; }

    /// <summary>
    /// Drops anything after '+', and gives "0" when the attribute is missing.
    /// </summary>
    public static string Current => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0";

    public async Task RunAsync(GardanorApi api, ToastCenter toasts)
    {
        ClientRelease release;
        // DevTools.FakeRelease, when set, replaces the API call. API and HTTP failures end the
        // check silently.
        try { release = DevTools.FakeRelease ?? await api.GetClientRelease(ClientPlatform.Windows); }
        catch (Exception e) when (e is ApiException or HttpRequestException) { return; }
        var latest = release.LatestVersion;
        // Stops on a missing version, an unusable URL or a release that is not newer.
        if (latest == null || !Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var url) || !SemVer.Newer(latest, Current)) return;
        Latest = latest;
        DownloadUrl = url;
        // An update is required when the running version is below MinVersion.
        Required = release.MinVersion is { } min && SemVer.Newer(min, Current);
        // Required updates never toast, and each version toasts at most once.
        if (Required || LocalSettings.UpdateToasted == latest) return;
        LocalSettings.UpdateToasted = latest;
        toasts.Show($"Gardanor {latest} is out", "Download", Open, 10);
    }

    public void Open()
    { if (DownloadUrl is { } url) _ = Launcher.LaunchUriAsync(url); }
}
