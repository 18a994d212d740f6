/*
 * Mirrors remote poster and backdrop images into an Images folder under AppConfig.DataDirectory.
 * File maps a URL to its local path, Cached returns that path only once the file exists, and Save
 * downloads the missing ones in the background. A view can ask Cached first and use the URL while
 * Save has not finished or has skipped an image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Gardanor.Api;

namespace Gardanor.Downloads;

/// <summary>
/// The posters and backdrops behind what has been saved, kept in the app's own data folder and
/// named by the last two segments of the path they are served under, so several saved copies
/// that share an image share one file.
///
/// An image that could not be fetched simply isn't there, and the view falls back to what it
/// always showed.
/// </summary>
public static class OfflineImages
{
    private static readonly string Directory = Path.Combine(AppConfig.DataDirectory, "Images");

    /// <summary>
    /// One client serves every run; a request over 30 seconds ends in TaskCanceledException, which
    /// Save treats like any failed download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Where <paramref name="url"/> is kept: its last two path segments joined with a
    /// dash, under the images folder.</summary>
    public static string? File(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Segments.Length < 2)
            return null;
        // Segments keep their trailing slashes: a path /t/p/w500/abc.jpg gives "w500/" and
        // "abc.jpg", stored as "w500-abc.jpg". The query string plays no part, and a URL with no
        // path segment returns null.
        return Path.Combine(Directory, string.Concat(uri.Segments[^2..]).Replace('/', '-'));
    }

    /// <summary>The kept copy of <paramref name="url"/>, if there is one.</summary>
    public static string? Cached(string? url)
    {
        var path = File(url);
        return path != null && System.IO.File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Keeps <paramref name="urls"/> on disk, skipping those already there. An image that fails
    /// to download is left out; a disk error ends the whole run.
    /// </summary>
    public static async void Save(IEnumerable<string?> urls)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            foreach (var url in urls)
            {
                if (url is null) continue;
                var path = File(url);
                if (path is null || System.IO.File.Exists(path)) continue;
                try
                {
                    var bytes = await Http.GetByteArrayAsync(url);
                    // Written under another name first, so a write cut short is never taken for a
                    // kept copy.
                    await System.IO.File.WriteAllBytesAsync(path + ".part", bytes);
                    System.IO.File.Move(path + ".part", path, overwrite: true);
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
            }
        }
        catch (IOException) { }
    }
}
