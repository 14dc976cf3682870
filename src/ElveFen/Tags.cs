/*
 * Attaches free-text tags to paths and maps each tag to one of eight colour slots, both held in
 * preference dictionaries and saved after each change. EdgeHit tests a cursor point against each
 * screen rectangle for one dock edge. An edge that borders another monitor, a seam, uses its own
 * band and an overshoot allowance. Nearest picks the work-area edge closest to a point.
 */
namespace ElveFen;

// One dot per unique tag colour (up to three); "None" never draws. Unknown tags remember
// the default colour for their name.
static class Tags
{
    /// <summary>
    /// ColourNames and Colours are parallel arrays: index i names Colours[i], and index 0 is
    /// "None".
    /// </summary>
    public static readonly string[] ColourNames = ["None", "Red", "Orange", "Yellow", "Green", "Blue", "Purple", "Gray"];
    public static readonly Color[] Colours =
    [
        Color.FromArgb(150, 150, 150),
        Color.FromArgb(255, 69, 58), Color.FromArgb(255, 159, 10), Color.FromArgb(255, 214, 10),
        Color.FromArgb(48, 209, 88), Color.FromArgb(10, 132, 255), Color.FromArgb(191, 90, 242),
        Color.FromArgb(142, 142, 147),
    ];

    public static IReadOnlyList<string> Of(string path) => Prefs.S.Tags.TryGetValue(path, out var t) ? t : [];
    /// <summary>
    /// A stored colour wins. Otherwise a tag named like a colour takes that slot, so "green" gives
    /// 4. Any other name makes FindIndex return -1, which Math.Max turns into 0.
    /// </summary>
    public static int ColourOf(string tag) =>
        Prefs.S.TagColours.TryGetValue(tag, out var i) ? i : Math.Max(0, Array.FindIndex(ColourNames, n => string.Equals(n, tag, StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// Lists the colour names except None, then tags with stored colours, then tags in use.
    /// Duplicates are dropped ignoring case, and the first spelling and order are kept.
    /// </summary>
    public static List<string> Known() =>
        ColourNames.Skip(1)
                   .Concat(Prefs.S.TagColours.Keys).Concat(Prefs.S.Tags.Values.SelectMany(v => v))
                   .Aggregate(new List<string>(), (acc, t) => { if (!acc.Contains(t, StringComparer.OrdinalIgnoreCase)) acc.Add(t); return acc; });

    /// Adds the tag to every path, or removes it from all when they all already carry it.
    public static void Toggle(IEnumerable<string> paths, string tag)
    {
        var all = paths.ToList();
        // This is decided before any change, so a mixed selection gets the tag added to all paths.
        var every = all.All(p => Of(p).Contains(tag, StringComparer.OrdinalIgnoreCase));
        foreach (var p in all)
        {
            if (!Prefs.S.Tags.TryGetValue(p, out var t)) Prefs.S.Tags[p] = t = [];
            // Removing first stops duplicates and makes the given casing replace any older one.
            t.RemoveAll(x => string.Equals(x, tag, StringComparison.OrdinalIgnoreCase));
            if (!every) t.Add(tag);
            if (t.Count == 0) Prefs.S.Tags.Remove(p);
        }
        // The colour is fixed on first use, so later ColourOf calls read the stored value.
        if (!Prefs.S.TagColours.ContainsKey(tag)) Prefs.S.TagColours[tag] = ColourOf(tag);
        Prefs.Save(true);
    }
    public static void New(IEnumerable<string> paths, string name, int colour)
    {
        if ((name = name.Trim()).Length == 0) return;
        // An explicit colour overwrites any colour already stored for this name.
        Prefs.S.TagColours[name] = colour;
        foreach (var p in paths)
        {
            if (!Prefs.S.Tags.TryGetValue(p, out var t)) Prefs.S.Tags[p] = t = [];
            if (!t.Contains(name, StringComparer.OrdinalIgnoreCase)) t.Add(name);
        }
        Prefs.Save(true);
    }
    public static void Clear(IEnumerable<string> paths) { foreach (var p in paths) Prefs.S.Tags.Remove(p); Prefs.Save(true); }
    public static Color[] Dots(string path) =>
        Of(path).Select(ColourOf).Where(c => c > 0).Distinct().Take(3).Select(c => Colours[c]).ToArray();
}

/// Which display a cursor position has hit, and whether that screen has a neighbour
/// right behind it (a *seam* between monitors).
readonly record struct EdgeHit(Rectangle Screen, bool Seam)
{
    public static EdgeHit? Find(Point p, Rectangle[] screens, DockEdge edge, int outerBand, int seamBand, int overshoot)
    {
        foreach (var s in screens)
        {
            // coord is the position along the edge and depth is the distance inward from it. For
            // example, on a Right edge of a screen spanning 0 to 1920, X=1919 gives depth 0 and
            // X=1900 gives 19.
            int coord, from, to, depth;
            switch (edge)
            {
                case DockEdge.Right: coord = p.Y; from = s.Top; to = s.Bottom; depth = s.Right - 1 - p.X; break;
                case DockEdge.Left: coord = p.Y; from = s.Top; to = s.Bottom; depth = p.X - s.Left; break;
                case DockEdge.Top: coord = p.X; from = s.Left; to = s.Right; depth = p.Y - s.Top; break;
                default: coord = p.X; from = s.Left; to = s.Right; depth = s.Bottom - 1 - p.Y; break;
            }
            if (coord < from || coord >= to) continue;
            // A seam is another screen whose facing side lies within one pixel of this edge and
            // which spans the cursor's position along it.
            var seam = screens.Any(o => o != s && edge switch
            {
                DockEdge.Right => Math.Abs(o.Left - s.Right) < 2 && o.Top <= p.Y && o.Bottom > p.Y,
                DockEdge.Left => Math.Abs(o.Right - s.Left) < 2 && o.Top <= p.Y && o.Bottom > p.Y,
                DockEdge.Top => Math.Abs(o.Bottom - s.Top) < 2 && o.Left <= p.X && o.Right > p.X,
                _ => Math.Abs(o.Top - s.Bottom) < 2 && o.Left <= p.X && o.Right > p.X,
            });
            // At a seam, depth may go negative down to -(overshoot-1), so the cursor can already
            // be on the neighbour. Screens are checked in array order, and the first match wins.
            if (seam && depth > -overshoot && depth <= seamBand) return new EdgeHit(s, true);
            if (!seam && depth >= 0 && depth <= outerBand) return new EdgeHit(s, false);
        }
        return null;
    }

    /// <summary>
    /// Compares the distances to the four work-area edges. OrderBy is stable, so ties fall to Left,
    /// then Bottom, Right, Top.
    /// </summary>
    public static DockEdge Nearest(Point p, Rectangle wa) =>
        new[] { (DockEdge.Left, p.X - wa.Left), (DockEdge.Bottom, wa.Bottom - p.Y), (DockEdge.Right, wa.Right - p.X), (DockEdge.Top, p.Y - wa.Top) }
            .OrderBy(x => x.Item2).First().Item1;
}
