/*
 * Keeps the user's ordered list of entries and their named groups in the preference settings, and
 * tells apart and describes the path strings stored there. A list entry is a real path, a
 * "separator:" marker or a "group:" reference, and the Items helpers separate these, normalise
 * paths and build display names. Store and Groups change the settings in place and then save the
 * preferences. Place and Groups.Add also rebuild the shared search index.
 */
namespace ElveFen;

static class Items
{
    public static readonly string[] AppTypes = [".exe", ".lnk", ".appref-ms", ".url", ".bat", ".cmd", ".msc"];

    public static bool IsSeparator(string p) => p.StartsWith("separator:", StringComparison.Ordinal);
    public static string? GroupId(string p) => p.StartsWith("group:", StringComparison.Ordinal) ? p[6..] : null;
    public static bool IsReal(string p) => !IsSeparator(p) && GroupId(p) == null;
    /// <summary>
    /// Gets the full path and trims a trailing slash, except when the result is three characters or
    /// fewer, so a drive root such as "C:\" keeps its slash. On any exception the input comes back
    /// unchanged.
    /// </summary>
    public static string Norm(string p) { try { var n = Path.GetFullPath(p); return n.Length > 3 ? n.TrimEnd('\\', '/') : n; } catch { return p; } }
    public static bool Exists(string p) => File.Exists(p) || Directory.Exists(p);
    public static string Resolve(string p)
    {
        if (p.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            try { if (Valnovik.Common.ShellLink.TargetOf(p) is { } t && Directory.Exists(t)) return t; } catch { }
        return p;
    }
    /// <summary>
    /// A path counts as a folder if it is an existing directory, a shortcut file whose target is a
    /// directory, or a path that exists nowhere and has no extension. For example, a missing
    /// "C:\Tools" counts as a folder.
    /// </summary>
    public static bool IsFolder(string p) =>
        Directory.Exists(p) || (File.Exists(p) ? p.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && Directory.Exists(Resolve(p)) :
        Path.GetExtension(p).Length == 0);
    /// <summary>
    /// A ".lnk" that points to a folder is not an app, even though its extension is in AppTypes.
    /// </summary>
    public static bool IsApp(string p) => AppTypes.Contains(Path.GetExtension(p).ToLowerInvariant()) && !IsFolder(p);
    public static string Name(string p)
    {
        // A drive root such as "D:\" shows as "Label (D:)" when the volume has a label. Otherwise,
        // or if reading the drive fails, the raw path is shown.
        if (p.Length <= 3 && p.EndsWith(":\\"))
            try { return new DriveInfo(p) is { VolumeLabel.Length: > 0 } d ? $"{d.VolumeLabel} ({p.TrimEnd('\\')})" : p; } catch { return p; }
        var n = Path.GetFileName(p);
        if (Path.GetExtension(n).ToLowerInvariant() is ".lnk" or ".url" or ".appref-ms") n = Path.GetFileNameWithoutExtension(n);
        return n.Length > 0 ? n : p;
    }
    public static string Where(string p) => Path.GetDirectoryName(p) is { Length: > 0 } d ? d : "";
}

static class Store
{
    public static List<string> Kept => Prefs.S.Kept;
    public static IEnumerable<string> ItemPaths => Kept.Where(Items.IsReal);

    public static void Place(IEnumerable<string> paths, int index)
    {
        var at = index;
        foreach (var raw in paths)
        {
            var p = Items.IsReal(raw) ? Items.Norm(raw) : raw;
            // If an equal entry (ignoring case) already exists, it is moved rather than
            // duplicated. Removing it from before the insertion point shifts that point left. For
            // example, with [A,B,C] and Place([A], 2), had is 0, at becomes 1, and the result is
            // [B,A,C].
            var had = Kept.FindIndex(k => string.Equals(k, p, StringComparison.OrdinalIgnoreCase));
            if (had >= 0) { Kept.RemoveAt(had); if (had < at) at--; }
            // Clamping lets any index, even a negative or too large one, insert at the start or
            // the end.
            at = Math.Clamp(at, 0, Kept.Count);
            Kept.Insert(at, p);
            // Moving forward after each insert keeps the batch in its given order.
            at++;
        }
        Prefs.Save(true);
        SearchIndex.Shared.Rebuild();
    }
    public static void Append(IEnumerable<string> paths) => Place(paths, Kept.Count);
    public static void Remove(string p)
    {
        Kept.RemoveAll(k => string.Equals(k, p, StringComparison.OrdinalIgnoreCase));
        // Removing a group reference also deletes that group's stored data.
        if (Items.GroupId(p) is { } gid) Prefs.S.Groups.Remove(gid);
        Prefs.Save(true);
    }
    public static void AddSeparator(string? after)
    {
        var i = after == null ? Kept.Count : Kept.FindIndex(k => k == after) + 1;
        // When after is not found, FindIndex gives -1, so i is 0 here; that case is turned into
        // appending at the end.
        if (i <= 0) i = Kept.Count;
        // The first eight hex digits of a new GUID make each separator a distinct string.
        Kept.Insert(i, "separator:" + Guid.NewGuid().ToString("N")[..8]);
        Prefs.Save(true);
    }
    public static void Replace(string path, IList<string> with)
    {
        // This match is exact and case-sensitive. An absent path leaves the list and the
        // preferences untouched.
        var i = Kept.IndexOf(path);
        if (i < 0) return;
        Kept.RemoveAt(i);
        // Same shift rule as Place, but here entries are inserted as given, without normalising,
        // and the search index is not rebuilt.
        foreach (var w in with)
        {
            var dup = Kept.FindIndex(k => string.Equals(k, w, StringComparison.OrdinalIgnoreCase));
            if (dup >= 0) { Kept.RemoveAt(dup); if (dup < i) i--; }
            Kept.Insert(Math.Min(i, Kept.Count), w);
            i++;
        }
        Prefs.Save(true);
    }
}

static class Groups
{
    public static GroupData? Get(string id) => Prefs.S.Groups.TryGetValue(id, out var g) ? g : null;
    public static string Create(string name, IEnumerable<string> items)
    {
        var id = Guid.NewGuid().ToString("N")[..10];
        // Items are normalised and then deduplicated ignoring case, keeping the first spelling.
        Prefs.S.Groups[id] = new GroupData { Name = name, Items = items.Select(Items.Norm).Distinct(StringComparer.OrdinalIgnoreCase).ToList() };
        return id;
    }
    public static void Add(string id, IEnumerable<string> paths)
    {
        if (Get(id) is not { } g) return;
        foreach (var p in paths) { var n = Items.Norm(p); if (!g.Items.Contains(n, StringComparer.OrdinalIgnoreCase)) g.Items.Add(n); }
        Prefs.Save(true);
        SearchIndex.Shared.Rebuild();
    }
    /// <summary>
    /// An unknown id does nothing and does not save.
    /// </summary>
    public static void RemoveItem(string id, string path) { if (Get(id) is { } g) { g.Items.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)); Prefs.Save(true); } }
    /// <summary>
    /// Blank names are ignored, and other names are stored trimmed.
    /// </summary>
    public static void Rename(string id, string name) { if (Get(id) is { } g && !string.IsNullOrWhiteSpace(name)) { g.Name = name.Trim(); Prefs.Save(true); } }
    public static IEnumerable<string> AllItems() => Prefs.S.Groups.Values.SelectMany(g => g.Items);
}
