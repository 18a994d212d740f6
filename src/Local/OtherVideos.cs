/*
 * Each scanned folder and each collection item is handled on its own. Belonging picks the indexes
 * of its unmatched files that fall to the requested title, and each chosen file becomes a Video.
 * Videos are grouped by their source and the directory they sit in, named by FriendlyName, and
 * both videos and groups are sorted with the shell's logical string comparison. Paths use '/' and
 * are relative to the folder or item, with "" standing for its root.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Gardanor.Api;

namespace Gardanor.Local;

/// <summary>
/// The extra videos one main title pulls in past its main file, listed under Other videos.
///
/// Files come from scanned library folders and from collection items. A file that is matched to
/// no title counts as this title's when the nearest folder above it holding matched videos holds
/// only this title's. Each folder's videos form a group, named by the folders they sit in.
/// </summary>
public static class OtherVideos
{
    /// <summary>
    /// Key is "local:" or "added:" plus the file's id. Exactly one of Local and Added is set,
    /// matching that prefix.
    /// </summary>
    public record Video(string Key, string Name, long Size, FoundFile? Local, FoundAdded? Added);

    /// <summary>
    /// Key joins the source, its id and the directory, so equal directory names under two folders
    /// stay in separate groups.
    /// </summary>
    public record Group(string Key, string Label, List<Video> Videos);

    /// <summary>
    /// Gives scanned files and collection files one shape so Belonging can judge both.
    /// </summary>
    private sealed record Listed(string Path, LocalMatch? Match);

    /// <summary>The folder a video file sits in.</summary>
    private static string ParentOf(string path)
    {
        var i = path.LastIndexOf('/');
        // "Extras/a.mkv" gives "Extras", and "a.mkv" gives "" (the root).
        return i < 0 ? "" : path[..i];
    }

    /// <summary>
    /// A video's folder and each one above it, out to the share root.
    /// </summary>
    private static IEnumerable<string> Ancestors(string dir)
    {
        var parts = dir.Length == 0 ? Array.Empty<string>() : dir.Split('/');
        // For "Show/S1" this yields "Show/S1", then "Show", then "". The root comes last for every
        // path, so every matched file claims it.
        for (var depth = parts.Length; depth > 0; depth--) yield return string.Join('/', parts[..depth]);
        yield return "";
    }

    /// <summary>
    /// The indexes of the unmatched videos that belong to the title: those whose nearest folder
    /// holding matched videos holds this title's alone.
    ///
    /// Judged by the whole list, not a title's own folder, so an episode's season folder below
    /// the show still counts as the show's.
    /// </summary>
    private static List<int> Belonging(IReadOnlyList<Listed> files, MediaCategory category, int tmdbId)
    {
        var title = $"{category}:{tmdbId}";
        var claims = new Dictionary<string, HashSet<string>>();
        foreach (var file in files)
            if (file.Match is { } m)
                foreach (var ancestor in Ancestors(ParentOf(file.Path)))
                    (claims.TryGetValue(ancestor, out var held) ? held : claims[ancestor] = new()).Add($"{m.Category}:{m.TmdbId}");
        // None of the title's own videos is in this list: nothing here belongs to it.
        if (!claims.TryGetValue("", out var mine) || !mine.Contains(title)) return new();
        var chosen = new List<int>();
        for (var i = 0; i < files.Count; i++)
        {
            if (files[i].Match is not null) continue;
            // Its nearest ancestor holding a matched video; that one decides.
            var claimed = Ancestors(ParentOf(files[i].Path)).FirstOrDefault(claims.ContainsKey);
            // For example, "Show/Extras/x.mkv" with no matched file in Extras falls to "Show". It
            // counts only if "Show" holds this title and no other. A file at a root shared by two
            // titles is skipped.
            if (claimed is null || claims[claimed] is not { Count: 1 } heldby || !heldby.Contains(title)) continue;
            chosen.Add(i);
        }
        return chosen;
    }

    public static List<Group> For(
        IReadOnlyList<LocalFolder> folders,
        IReadOnlyList<CollectionItem> items,
        MediaCategory category,
        int tmdbId)
    {
        // "Extras/Deleted/x.mkv" is labelled "Extras / Deleted". A file at the root takes the name
        // of its folder or item.
        string LabelFor(string path, string top)
        {
            var sub = string.Join(" / ", ParentOf(path).Split('/', StringSplitOptions.RemoveEmptyEntries));
            return string.IsNullOrEmpty(sub) ? top : sub;
        }

        var groups = new Dictionary<string, Group>();
        // The first video for a key creates the group. Later videos share the key, and so the
        // directory, and the label they would give is the same.
        void Add(string key, string label, Video video)
        {
            if (!groups.TryGetValue(key, out var group))
                groups[key] = group = new Group(key, label, new());
            group.Videos.Add(video);
        }

        foreach (var folder in folders)
        {
            var files = folder.Files ?? new();
            // Belonging returns indexes into this same list, so files[i] is the chosen file.
            foreach (var i in Belonging(files.Select(f => new Listed(f.Path, f.Match)).ToList(), category, tmdbId))
            {
                var file = files[i];
                // The library folder's name and each folder down to the file may prefix its name.
                var dir = ParentOf(file.Path);
                // For a file at the root, dir.Split gives one empty name. WithoutPrefix never
                // strips it, because it is shorter than three letters.
                Add($"local:{folder.Id}:{dir}", LabelFor(file.Path, folder.Name),
                    new("local:" + file.Id,
                        FriendlyName(file.Path, [folder.Name, .. dir.Split('/')]),
                        file.Size, new FoundFile(folder, file), null));
            }
        }

        foreach (var item in items)
        {
            var files = item.Files ?? new();
            foreach (var i in Belonging(files.Select(f => new Listed(f.Path, f.Match)).ToList(), category, tmdbId))
            {
                var file = files[i];
                var dir = ParentOf(file.Path);
                // Only the folders inside the collection item may prefix the name, not its title.
                Add($"added:{item.Id}:{dir}", LabelFor(file.Path, item.Title),
                    new("added:" + file.Id, FriendlyName(file.Path, dir.Split('/')), file.Size, null, new(item, file)));
            }
        }

        // Each group is rebuilt with its videos sorted, then groups are ordered by label, so "Part
        // 2" comes before "Part 10".
        return groups.Values
            .Select(group => group with { Videos = group.Videos.OrderBy(v => v.Name, ByName).ToList() })
            .OrderBy(group => group.Label, ByName).ToList();
    }

    /// <summary>How files order themselves by default, as Explorer orders names.</summary>
    private sealed class NaturalOrder : IComparer<string>
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string a, string b);

        /// <summary>
        /// A null is compared as an empty string.
        /// </summary>
        public int Compare(string? a, string? b) => StrCmpLogicalW(a ?? "", b ?? "");
    }

    private static readonly NaturalOrder ByName = new();

    private static readonly Regex Extension = new(@"\.[a-z0-9]{2,4}$", RegexOptions.IgnoreCase);
    private static readonly Regex Separators = new(@"[._]+");
    private static readonly Regex PrefixSeparators = new(@"[._-]+");
    private static readonly Regex Hyphens = new(@"-+");
    private static readonly Regex Bracketed = new(@"\[[^\]]*\]|\{[^}]*\}");
    /// <summary>
    /// Needs at least three hyphen-joined pieces, so "Behind-the-Scenes" splits but "X-Men" stays.
    /// </summary>
    private static readonly Regex HyphenRun = new(@"\S+(?:-\S+){2,}");
    private static readonly Regex Release = new(@"\b(2160p|1080[pi]|720p|576p|480p|4k|uhd|hdr10?|web[ -]?dl|webrip|bluray|bdrip|brrip|dvdrip|hdtv|remux|x26[45]|h ?26[45]|hevc|xvid|divx)\b", RegexOptions.IgnoreCase);
    private static readonly Regex EmptyParentheses = new(@"\(\s*\)");
    private static readonly Regex Blanks = new(@"\s+");
    /// <summary>
    /// Also trims a trailing "(" left when a release tag was cut off inside parentheses.
    /// </summary>
    private static readonly Regex Edges = new(@"^[\s\-–:,]+|[\s\-–:,(]+$");
    private static readonly Regex Prefixed = new(@"^[\s\-–:,]+");

    /// <summary>
    /// What an extra reads as, from its own file name: the extension, bracketed runs and the
    /// first release tag with all after it dropped, separators read as spaces, and the first
    /// given folder name it starts with taken off when more follows it. Falls back to the file
    /// name without its extension when nothing is left.
    /// </summary>
    public static string FriendlyName(string path, IEnumerable<string> folders)
    {
        var leaf = path.Split('/')[^1];
        // NFC rejoins decomposed accents.
        var stem = Extension.Replace(leaf.Normalize(NormalizationForm.FormC), "");
        var name = Separators.Replace(stem, " ");
        name = Bracketed.Replace(name, " ").Trim();
        // A run of three or more hyphen-joined words reads as separate words.
        name = HyphenRun.Replace(name, word => Hyphens.Replace(word.Value, " "));
        var tag = Release.Match(name);
        // A tag at the very start is kept, so a name that opens with one is not emptied. For
        // example, "Trailer.1080p.mkv" becomes "Trailer 1080p", is cut to "Trailer ", and Edges
        // trims it to "Trailer".
        if (tag.Success && tag.Index > 0) name = name[..tag.Index];
        // Parentheses left empty go too.
        name = EmptyParentheses.Replace(name, " ");
        name = Blanks.Replace(name, " ");
        name = Edges.Replace(name, "");
        // The first folder that strips wins. For scanned files the library name is tried before
        // the directories, outermost first.
        foreach (var folder in folders)
        {
            var bare = WithoutPrefix(name, folder);
            if (bare is null) continue;
            name = bare;
            break;
        }
        // The fallback keeps the raw stem, separators included.
        return name.Length > 0 ? name : stem;
    }

    /// <summary>
    /// The text without its combining marks and lowercased, so names compare past accents and case.
    /// </summary>
    internal static string Fold(string text)
    {
        // FormD splits an accented letter into its base and a NonSpacingMark, which is then
        // dropped, so "É" folds to "e".
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var kept = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) kept.Append(c);
        return kept.ToString().ToLowerInvariant();
    }

    private static string? WithoutPrefix(string name, string prefix)
    {
        // Separators in the folder name, hyphens included, become spaces before folding, so
        // "Show.Name" compares as "show name".
        var bare = Fold(PrefixSeparators.Replace(prefix, " ").Trim());
        // A prefix shorter than three letters is not stripped.
        if (bare.Length < 3 || !Fold(name).StartsWith(bare, StringComparison.Ordinal)) return null;
        // The prefix is only taken off when a break of spaces or punctuation follows it and more
        // text comes after that.
        var rest = name[Math.Min(bare.Length, name.Length)..];
        // With folder "Show.Name" and name "Show Name - Featurette", the rest is " - Featurette"
        // and the result is "Featurette". A name equal to the folder leaves nothing after the
        // break, so null is returned and the name stays whole.
        return Regex.IsMatch(rest, @"^[\s\-–:,]+\S") ? Prefixed.Replace(rest, "") : null;
    }
}
