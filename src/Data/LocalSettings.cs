/*
 * Keeps this device's preferences in one JSON file under the app's data directory, loaded once
 * when the class is first used and held in memory from then on. Every getter reads that in-memory
 * copy. Every setter changes it and then rewrites the whole file, so the last value set wins on
 * the next launch. A missing or unreadable file starts from defaults, and a failed write leaves
 * the in-memory value in place for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Gardanor.Data;

/// <summary>
/// This device's own preferences, kept on this device.
/// </summary>
public static class LocalSettings
{
    private static readonly string FilePath = Path.Combine(AppConfig.DataDirectory, "preferences.json");
    /// <summary>
    /// Read runs once, at type initialisation, after FilePath is set just above; the file is not read
    /// again, so outside edits made while the app runs are not picked up.
    /// </summary>
    private static readonly Values Current = Read();

    private sealed class Values
    {
        public string? SubtitleLanguage { get; set; }
        public List<string> RecentSearches { get; set; } = new();

        public bool SetupNudgeDismissed { get; set; }

        // 100 unless something changed it.
        public double Volume { get; set; } = 100;

        // This device's own identity; one device reuses its own over restarts.
        public string? DeviceId { get; set; }

        // Where this device's downloads land. null is the folder the client picks.
        public string? DownloadFolder { get; set; }
        /// <summary>
        /// Keyed by folder id; SetFolderPath with a null path removes the key rather than storing
        /// null.
        /// </summary>
        public Dictionary<string, string> FolderPaths { get; set; } = new();
        public string? LivePlaylist { get; set; }

        // Live TV keeps its place of its own, and the countries the guide is narrowed to.
        public string? LiveChannel { get; set; }
        /// <summary>
        /// Keyed by playlist, each holding the country codes the guide is narrowed to.
        /// </summary>
        public Dictionary<string, List<string>> LiveCountries { get; set; } = new();

        // Newest wins at 300.
        public List<string> ClearedDownloads { get; set; } = new();

        // The release this client has already put on screen, so the prompt for an
        // update shows once rather than every launch.
        public string? UpdateToasted { get; set; }
    }

    public static string? SubtitleLanguage
    {
        get => Current.SubtitleLanguage;
        set => Save(() => Current.SubtitleLanguage = value);
    }

    public static IReadOnlyList<string> RecentSearches
    {
        get => Current.RecentSearches;
        // Copies the incoming list and keeps its first eight entries, so ten searches store the
        // first eight and later changes to the caller's list never reach the stored one.
        set => Save(() => Current.RecentSearches = new List<string>(value).GetRange(0, Math.Min(value.Count, 8)));
    }

    public static bool SetupNudgeDismissed
    {
        get => Current.SetupNudgeDismissed;
        set => Save(() => Current.SetupNudgeDismissed = value);
    }

    public static double Volume
    {
        get => Current.Volume;
        set => Save(() => Current.Volume = value);
    }

    // `get` writes: an identity minted on first read is saved at once, and a read that
    // finds it stored hands back that same id.
    public static string DeviceId
    {
        get
        {
            if (Current.DeviceId is { } stored)
            {
                return stored;
            }
            var made = Guid.NewGuid().ToString();
            // Saved before it is returned, so a second read in this run or the next launch gets
            // the same id, unless the write fails, in which case it is kept only in memory.
            Save(() => Current.DeviceId = made);
            return made;
        }
    }

    public static string? DownloadFolder
    {
        get => Current.DownloadFolder;
        set => Save(() => Current.DownloadFolder = value);
    }

    public static string? FolderPath(string id) => Current.FolderPaths.GetValueOrDefault(id);

    /// <summary>
    /// Mutates the shared dictionary inside Save, so the file always reflects the map after the
    /// change.
    /// </summary>
    public static void SetFolderPath(string id, string? path) => Save(() =>
    {
        if (path is null)
        {
            Current.FolderPaths.Remove(id);
        }
        else
        {
            Current.FolderPaths[id] = path;
        }
    });

    public static string? LivePlaylist
    {
        get => Current.LivePlaylist;
        set => Save(() => Current.LivePlaylist = value);
    }

    public static string? LiveChannel
    {
        get => Current.LiveChannel;
        set => Save(() => Current.LiveChannel = value);
    }

    public static IReadOnlyList<string>? LiveCountries(string playlist) =>
        Current.LiveCountries.GetValueOrDefault(playlist);

    /// <summary>
    /// Stores a copy, so the caller can go on changing its own list.
    /// </summary>
    public static void SetLiveCountries(string playlist, IReadOnlyList<string> codes) =>
        Save(() => Current.LiveCountries[playlist] = new List<string>(codes));

    public static IReadOnlyList<string> ClearedDownloads
    {
        get => Current.ClearedDownloads;
        // Keeps the last 300 entries: 350 entries give GetRange(50, 300), and 100 give GetRange(0,
        // 100).
        set => Save(() => Current.ClearedDownloads = new List<string>(value).GetRange(Math.Max(0, value.Count - 300), Math.Min(value.Count, 300)));
    }

    public static string? UpdateToasted
    {
        get => Current.UpdateToasted;
        set => Save(() => Current.UpdateToasted = value);
    }

    private static Values Read()
    {
        try
        {
            // A file holding the JSON literal null also falls back to defaults through the ??
            // branch.
            return System.IO.File.Exists(FilePath) ? JsonSerializer.Deserialize<Values>(System.IO.File.ReadAllText(FilePath)) ?? new Values() : new Values();
        }
        catch (Exception)
        {
            // A corrupt or unreadable file costs the saved preferences but never stops startup.
            return new Values();
        }
    }

    private static void Save(Action change)
    {
        // Applied before the write, so the in-memory value holds even when the write below fails.
        change();
        try
        {
            // The directory is created on each save in case the data folder is missing.
            System.IO.Directory.CreateDirectory(AppConfig.DataDirectory);
            System.IO.File.WriteAllText(FilePath, JsonSerializer.Serialize(Current));
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // A preference not written, a read-only file or a folder that denies writing included, is
            // not a reason to stop playing.
        }
    }
}
