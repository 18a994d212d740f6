/*
 * Builds the download menu for a title. Ask either runs the local download straight away or shows
 * a flyout listing this computer and every drive that can be saved to. Choosing a drive with a
 * remembered folder saves at once; otherwise Pick asks for a folder first. SaveAsync resolves a
 * link for each target and sends it to the drive. It shows a toast at the start and on any
 * failure, and refreshes the file list once every item is sent.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Gardanor.Api;
using Gardanor.Local;
using Gardanor.Play;

namespace Gardanor.Downloads;

/// <summary>Download buttons that offer somewhere to put the file.</summary>
public static class DownloadChoice
{
    public static bool IsAvailable => Downloads.IsAvailable;

    /// <param name="anchor">The element the menu is shown at.</param>
    /// <param name="here">Downloads to this computer; taken directly when no drive can be
    /// saved to.</param>
    /// <param name="targets">Read when a save is chosen, not when the menu is built.</param>
    public static void Ask(FrameworkElement anchor, MediaCategory category, Action here,
        Func<IReadOnlyList<(PlayTarget Target, StreamSource Source)>> targets)
    {
        // Only drives that can be saved to are offered.
        var files = Graph.Current.Files;
        // The drive list is read afresh each time the menu opens.
        var drives = files.Drives.Where(d => d.CanSave).ToList();
        if (drives.Count == 0) {
            here();
            return;
        }

        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        var localItem = new MenuFlyoutItem { Text = "Download to this computer" };
        localItem.Click += (_, _) => here();
        menu.Items.Add(localItem);

        foreach (var drive in drives) {
            // The click handlers below capture saved for each drive, and it decides whether a
            // click saves straight away or picks a folder first.
            string? saved = LocalFiles.SavedFolder(drive, category);
            var item = new MenuFlyoutItem { Text = "Save to " + drive.Name };
            // Shows the folder the file lands in.
            if (saved != null)
                item.KeyboardAcceleratorTextOverride = LocalFiles.FolderName(saved);

            item.Click += (_, _) => {
                if (saved == null)
                    // No folder has been saved for this drive, so one is picked first.
                    Pick(drive, category, targets);
                else {
                    // Passes no folder, since one is already saved for this drive.
                    _ = SaveAsync(drive, folder: null, category, targets());
                }
            };
            menu.Items.Add(item);

            if (saved != null) {
                item = new MenuFlyoutItem { Text = $"Choose another folder on {drive.Name}…" };
                item.Click += (_, _) => Pick(drive, category, targets);
                menu.Items.Add(item);
            }
        }

        menu.ShowAt(anchor);
    }

    // The targets are read after the pick rather than carried to it.
    private static void Pick(NasDrive drive, MediaCategory category,
        Func<IReadOnlyList<(PlayTarget Target, StreamSource Source)>> targets)
        => Graph.PickDriveFolder(drive, category, folder => {
            // When no folder comes back, nothing is saved and no toast is shown.
            if (folder != null)
                _ = SaveAsync(drive, folder, category, targets());
        });

    // A failure is shown as a toast rather than swallowed.
    private static async Task SaveAsync(NasDrive drive, string? folder, MediaCategory category,
        IReadOnlyList<(PlayTarget Target, StreamSource Source)> items)
    {
        var toasts = Graph.Toasts;
        var player = Graph.Current.Player;
        var files = Graph.Current.Files;
        // Shown once before the loop, not once per item; its Show action opens the downloads view.
        toasts.Show("Saving to " + drive.Name, "Show", Graph.ShowDownloads, duration: 6);
        // Counts the items already saved, so a folder pick resumes with the ones after them.
        var sent = 0;
        foreach (var (target, pre) in items) {
            try {
                var source = pre;
                // A file already in the library is not looked up again.
                if (source == null && files.AddedFor(target) == null) {
                    source = (await SourceLookup.LoadAsync(
                        target.SourceTarget, Graph.Api)).Sources.FirstOrDefault();
                }
                // Progress is not reported here, so an empty callback is passed.
                var link = await player.ResolveLinkAsync(target, source, _ => { });
                await Graph.Api.SaveToNas(new SaveToNasBody {
                    Url = link.Url, Title = target.Title, Category = target.Category,
                    Season = target.Season, Episode = target.Episode, Folder = folder, Filename = link.Filename,
                }, drive.Id);
                // Only the first item goes to the picked folder; the rest follow without
                // asking again.
                folder = null;
                sent++;
            } catch (ApiException ex) when (ex.Reason == "folder_needed") {
                // The drive needs a folder; the items not yet saved follow once one is picked.
                Pick(drive, category, () => items.Skip(sent).ToList());
                // The loop stops here, and saving resumes only through the folder pick.
                return;
            } catch (ApiException ex) {
                // Any other API error stops the remaining items, with a message that names the
                // drive.
                toasts.Show(DriveErrors.Text(ex, drive.Name), duration: 6);
                return;
            } catch (HttpRequestException ex) {
                // Network errors show their message and also stop the loop.
                toasts.Show(ex.Message, duration: 6);
                return;
            }
        }

        // Reached only when every item was sent; the file list is refreshed and the drive's
        // downloads are then watched.
        await files.RefreshAsync();
        files.WatchNasDownloadsAsync();
    }
}
