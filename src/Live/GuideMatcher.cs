/*
 * Indexes the playlist entries once, by GuideKey of their guide id and by normalised name, then
 * assigns them to guide channels as OnChannel or Wants is called. Each entry goes to the first
 * guide channel that claims it. Results build up in byGuideChannel under the guide channel's key,
 * so ChannelsOf reflects only claims already made through those two calls.
 */
namespace Gardanor.Live;

/// <summary>
/// Pairs guide channels with playlist entries - by the guide id, then by
/// name - handing each playlist entry out once, first match wins.
/// </summary>
public sealed class GuideMatcher
{
    private readonly Dictionary<string, List<string>> byId = new();
    private readonly Dictionary<string, List<string>> byName = new();
    /// <summary>
    /// Every entry id already assigned to some guide channel, shared by all of them.
    /// </summary>
    private readonly HashSet<string> taken = new();
    private readonly Dictionary<string, List<string>> byGuideChannel = new();

    public GuideMatcher(IEnumerable<PlaylistEntry> entries)
    {
        foreach (var entry in entries)
        {
            if (entry.GuideId is { } id)
            {
                Add(byId, LivePlaylistParser.GuideKey(id), entry.Id);
            }
            var name = LivePlaylistParser.NormalizeChannelName(entry.Name);
            if (name.Length > 0) Add(byName, name, entry.Id);
        }
    }

    private static void Add(Dictionary<string, List<string>> map, string key, string id)
    {
        if (!map.TryGetValue(key, out var ids))
        {
            map[key] = ids = new List<string>();
        }
        ids.Add(id);
    }

    private void Take(string key, List<string>? ids)
    {
        // Only unclaimed ids are assigned. When none are left no key is created, so Wants stays
        // false for that channel.
        var free = (ids ?? []).Where(id => !taken.Contains(id)).ToList();
        if (free.Count == 0) return;
        foreach (var id in free) taken.Add(id);
        if (!byGuideChannel.TryGetValue(key, out var target))
        {
            byGuideChannel[key] = target = new List<string>();
        }
        target.AddRange(free);
    }

    /// <summary>Note one guide channel, by its id and its names.</summary>
    public void OnChannel(string id, IEnumerable<string> names)
    {
        var key = LivePlaylistParser.GuideKey(id);
        // The id match comes first, then each name adds any entries that are still free.
        Take(key, byId.GetValueOrDefault(key));
        foreach (var name in names)
        {
            Take(key, byName.GetValueOrDefault(LivePlaylistParser.NormalizeChannelName(name)));
        }
    }

    /// <summary>Whether any playlist entry matches this guide channel.</summary>
    public bool Wants(string channel)
    {
        var key = LivePlaylistParser.GuideKey(channel);
        // A channel that OnChannel has not seen can still claim entries here by id, though never
        // by name.
        if (!byGuideChannel.ContainsKey(key))
        {
            Take(key, byId.GetValueOrDefault(key));
        }
        return byGuideChannel.ContainsKey(key);
    }

    /// <summary>Every playlist entry a guide channel belongs to.</summary>
    public IReadOnlyList<string> ChannelsOf(string channel) =>
        byGuideChannel.GetValueOrDefault(LivePlaylistParser.GuideKey(channel))
        ?? new List<string>();
}
