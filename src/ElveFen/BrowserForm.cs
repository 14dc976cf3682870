/*
 * Lists a folder, or the results of a search, as a row of columns, where each later column shows a
 * folder opened from a row in the column before it. Folder listings are read on a background task,
 * and search results come back through the shared index callback. Either way they land in a
 * column's unsorted Listed list, Sort turns that into Rows, and the form repaints. Relayout sizes
 * the window beside the dock tile from the column count and the remembered width and height, and
 * LayoutColumns gives each column the rectangle that painting and hit-testing both read. Mouse and
 * keyboard handlers change each column's selection, anchor and scroll, then pick a row (preview,
 * launch or drill in), or pass the selection on to drag-out, the context menu or the delayed
 * multi-file preview.
 */
namespace ElveFen;

/// <summary>
/// Miller-column browser and search results. Every column is a real folder (or a search).
///
/// Rows drag out, right-clicking selects first, and a single click picks. Each folder header
/// carries an arrow button for choosing the sort order and, on a folder column, an open in
/// File Explorer button. The mouse wheel scrolls, and the panel opens at the remembered column
/// width and height.
/// </summary>
internal sealed class BrowserForm : PanelForm
{
    /// <summary>
    /// Built once for the whole process. It is null when the icon font cannot be made, and
    /// DrawGlyph then draws plain fallback characters instead.
    /// </summary>
    private static readonly Font? Glyphs = MakeGlyphs();

    private static Font? MakeGlyphs()
    {
        try
        {
            var f = new Font("Segoe MDL2 Assets", 11f);
            // When the requested family is not installed, Font quietly substitutes another one, so
            // comparing Name is how a missing icon font is detected.
            return f.Name == "Segoe MDL2 Assets" ? f : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// One listed entry, built by MakeRow. Where holds the parent folder shown under the name in
    /// search results. Icon arrives later from an async request, and IconAsked makes sure that
    /// request is made only once per row.
    /// </summary>
    private sealed class Row
    {
        public string Path = "", Name = "", Kind = "";
        public string? Where;
        public bool Folder, App;
        public DateTime Modified, Created, Accessed;
        public long Size;
        public Bitmap? Icon;
        public bool IconAsked;
    }

    /// <summary>
    /// One column of the trail. Listed is the unsorted source and Rows is the sorted view; Sel,
    /// Anchor and Hot all hold indices into Rows. R is written by LayoutColumns and is empty for
    /// columns scrolled off to the left.
    /// </summary>
    private sealed class Column
    {
        public string? Folder;
        public string? Query;
        public List<Row> Rows = [];
        public List<Row> Listed = [];
        public float Scroll;
        /// <summary>
        /// These are row indices, not paths, so any reordering of Rows has to remap them. Sort
        /// keeps only a single selection across a reorder.
        /// </summary>
        public HashSet<int> Sel = [];
        public int Anchor = -1;        // the end of a range selection
        /// <summary>
        /// -1 means no row is under the mouse in this column.
        /// </summary>
        public int Hot = -1;
        public int Total;              // every match, when more were found than shown
        public bool Loading;
        public RectangleF R;
    }

    /// <summary>
    /// Index 0 is the root folder or the search. Removing everything from some index onward cuts
    /// the trail back to that point.
    /// </summary>
    private readonly List<Column> _cols = [];
    private readonly DockForm _dock;
    private Rectangle _anchor;         // the tile this expanded, for stacking to fit
    private Rectangle _tile;
    private int _first;                // leftmost visible column
    /// <summary>
    /// The column that keyboard commands act on. ProcessCmdKey clamps it before use, because
    /// columns can be removed under it.
    /// </summary>
    private int _focus;
    /// <summary>
    /// The pause a hovered row must last before a folder drills in or a file closes the columns
    /// beyond it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _hoverTimer = new() { Interval = 220 };
    private (int, int) _hoverTarget = (-1, -1);   // the row, so the drill-in does not start again while it sits
    private Point _downAt;
    /// <summary>
    /// The (column, row) under the press. OnMouseUp commits a pick only when the release hits the
    /// same pair. A drag resets it to (-1, -1) so the release commits nothing.
    /// </summary>
    private (int, int) _down = (-1, -1);
    private bool _downSel;             // the press already changed the selection with Ctrl or Shift
    /// <summary>
    /// Every SelectionChanged restarts this timer, so only a selection that stays still for the
    /// interval gets a combined preview.
    /// </summary>
    private readonly System.Windows.Forms.Timer _gridLater = new() { Interval = 750 };
    private int _gridCol = -1;
    /// <summary>
    /// Created on first use by DrawGlyph, at the scale in effect then.
    /// </summary>
    private Font? _glyphFont;

    /// <summary>Shows the selected files of a column together once the selection has settled.</summary>
    private void GridNow()
    {
        // Stopping first makes the timer fire only once. The column index is checked again because
        // the trail may have been cut while the timer was waiting.
        _gridLater.Stop();
        if (_gridCol < 0 || _gridCol >= _cols.Count || IsDisposed) return;
        var c = _cols[_gridCol];
        // Indices are sorted, folders and stale indices past Rows are dropped. For example, with
        // Sel {5, 2, 7} and row 5 a folder, this gives the paths of rows 2 and 7, and the preview
        // is anchored at row 2.
        var pics = c.Sel.OrderBy(i => i).Where(i => i < c.Rows.Count && !c.Rows[i].Folder)
                        .Select(i => c.Rows[i].Path).ToList();
        // A single file is previewed right away by SelectionChanged, so this only handles two or
        // more.
        if (pics.Count > 1) _dock.ShowPreview(pics, Bounds, RowScreenRect(_gridCol, c.Sel.Min()));
    }

    /// <summary>
    /// Null when the panel shows a search or has no columns.
    /// </summary>
    public string? Root => _cols.FirstOrDefault()?.Folder;
    public bool IsSearch => _cols.FirstOrDefault()?.Query != null;

    /// <summary>
    /// The preference is stored in unscaled units and P scales it. A stored 0 or less gives P(300),
    /// a stored 150 is raised to P(200), and a stored 350 gives P(350).
    /// </summary>
    private int ColW => Prefs.S.BrowserColW <= 0 ? P(300) : Math.Max(P(200), P(Prefs.S.BrowserColW));
    private int Header => P(40);
    private int Footer => P(24);
    /// <summary>
    /// Search rows are taller to make room for a second line showing the folder.
    /// </summary>
    private int RowH(Column c) => c.Query == null ? P(26) : P(40);

    /// <summary>
    /// Each handler attached to a shared or static event is detached again on FormClosed, so a
    /// closed panel is never called back. The timers are disposed on close as well.
    /// </summary>
    public BrowserForm(DockForm dock, Rectangle anchor, Rectangle tile) : base(saveAndRestore: true)
    {
        _dock = dock; _anchor = anchor; _tile = tile;
        _hoverTimer.Tick += (_, _) => { _hoverTimer.Stop(); HoverFire(); };
        _gridLater.Tick += (_, _) => GridNow();
        FormClosed += (_, _) => _gridLater.Dispose();
        // the index announces each rescan, so a window left open against a drive that came
        // back afterwards turns its "Listing your folders..." over to real results
        SearchIndex.Shared.Changed += IndexChanged;
        FormClosed += (_, _) => SearchIndex.Shared.Changed -= IndexChanged;
        FormClosed += (_, _) => _hoverTimer.Dispose();
        FormClosed += (_, _) => { if (Glyphs != null) _glyphFont?.Dispose(); };   // else it is Look's shared font
        Prefs.Changed += Repaint;
        FormClosed += (_, _) => Prefs.Changed -= Repaint;
    }

    /// <summary>
    /// Prefs.Changed may be raised from any thread, so the repaint is posted to the form's thread.
    /// </summary>
    private void Repaint() { if (!IsDisposed) BeginInvoke(new Action(Invalidate)); }

    private void IndexChanged()
    {
        if (IsDisposed || !IsSearch) return;
        // The query is re-run against the refreshed index. IsSearch is checked again inside
        // because the panel may have switched to a folder before the call runs. The catch covers
        // BeginInvoke failing once the handle is gone.
        try { BeginInvoke(() => { if (IsSearch) Search(_cols[0].Query!); }); } catch { }
    }

    /// <summary>
    /// Replaces the whole trail with a single folder column. Relayout runs before Show, so the
    /// panel first appears at its final size.
    /// </summary>
    public void OpenRoot(string folder)
    {
        _cols.Clear();
        _first = _focus = 0;
        _cols.Add(new Column { Folder = folder });
        LoadFolder(_cols[0]);
        Relayout();
        if (!Visible) Show();
    }

    /// <summary>
    /// Reuses column 0 when it already holds a search, and otherwise starts over with a new column.
    /// Then it resets that column and asks the shared index for results.
    /// </summary>
    public void Search(string q)
    {
        Column col;
        if (_cols.Count > 0 && _cols[0].Query != null)
        {
            // typing narrows the same search rather than opening another panel beside it
            col = _cols[0];
            // Drops any folders drilled into from the earlier results.
            _cols.RemoveRange(1, _cols.Count - 1);
        }
        else
        {
            _cols.Clear();
            col = new Column();
            _cols.Add(col);
        }
        // Loading makes the empty column show its waiting message instead of "Nothing found" until
        // the callback arrives.
        col.Query = q; col.Folder = null; col.Loading = true;
        col.Sel.Clear(); col.Hot = -1; col.Scroll = 0;
        _first = _focus = 0;
        // Any open preview belonged to rows that are about to be replaced.
        _dock.Preview?.Close();
        // The callback replaces Listed wholesale and then sorts and lays out again. The Relayout
        // just below this call makes the panel appear while results are still pending.
        SearchIndex.Shared.Search(this, q, (items, total) =>
        {
            col.Listed = items.Select(it =>
                MakeRow(it.Path, it.IsFolder, Path.GetDirectoryName(it.Path))).ToList();
            col.Total = total;
            col.Loading = false;
            Sort(col);
            Relayout();
        });
        Relayout();
        if (!Visible) Show();
    }

    /// <summary>
    /// When a FileSystemInfo is passed in, as the folder listing does, it is reused rather than
    /// read again. Any failure reading dates or size leaves them at their defaults. Kind is the
    /// upper-cased extension, so "Report.pdf" gives "PDF" and a name without an extension gives an
    /// empty kind.
    /// </summary>
    private static Row MakeRow(string path, bool folder, string? where = null,
                               FileSystemInfo? info = null)
    {
        var r = new Row { Path = path, Name = Items.Name(path), Folder = folder, Where = where };
        r.App = !folder && Items.IsApp(path);
        try
        {
            info ??= folder ? new DirectoryInfo(path) : new FileInfo(path);
            r.Modified = info.LastWriteTime;
            r.Created = info.CreationTime;
            r.Accessed = info.LastAccessTime;
            // Only files carry a size; folders keep 0.
            if (info is FileInfo fi) r.Size = fi.Length;
        }
        catch { }
        var ext = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        r.Kind = folder ? " " + L.T("Folder") : r.App ? L.T("App") : ext;
        return r;
    }

    /// <summary>
    /// Runs the enumeration on the thread pool and posts the finished list back to the form's
    /// thread. The column object is captured, so a column removed from the trail in the meantime
    /// still receives its rows, but no longer shows them.
    /// </summary>
    private void LoadFolder(Column c)
    {
        c.Loading = true;
        var folder = c.Folder!;
        Task.Run(() =>
        {
            var rows = new List<Row>();
            string? failed = null;
            try
            {
                foreach (var f in new DirectoryInfo(folder).EnumerateFileSystemInfos())
                {
                    // Hidden and system entries are left out.
                    if ((f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                    // Skips Office lock files, macOS metadata files and desktop.ini by name.
                    if (f.Name.StartsWith("~$") || f.Name.StartsWith("._") ||
                        f.Name == ".DS_Store" || f.Name == "desktop.ini") continue;
                    var isFolder = (f.Attributes & FileAttributes.Directory) != 0;
                    // A shortcut whose target resolves to an existing directory is listed as a
                    // folder, so picking it drills into the target through Items.Resolve.
                    if (!isFolder && f.Name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) &&
                        Directory.Exists(Items.Resolve(f.FullName))) isFolder = true;
                    rows.Add(MakeRow(f.FullName, isFolder, info: f));
                }
            }
            catch (Exception ex) { failed = ex.Message; }
            try
            {
                // BeginInvoke throws once the window's handle is gone, and the catch swallows
                // that.
                BeginInvoke(() =>
                {
                    c.Listed = rows;
                    c.Loading = false;
                    Sort(c);
                    Invalidate();
                    if (failed != null) Toast.Show(L.T("Can't open it") + ": " + failed, 4200);
                });
            }
            catch { }
        });
    }

    private SortKey KeyOf(Column c)
    {
        // Search columns and folder columns read separate preferences.
        var raw = c.Query != null ? Prefs.S.SearchSortBy : Prefs.S.SortBy;
        // A value that does not parse falls back to Name for folders and Relevance for searches.
        if (!Enum.TryParse<SortKey>(raw, true, out var k)) k = c.Query == null ? SortKey.Name : SortKey.Relevance;
        // Relevance only means something for search results, so a folder column stored as
        // "relevance" sorts by Name.
        if (c.Query == null && k == SortKey.Relevance) k = SortKey.Name;
        return k;
    }

    private void Sort(Column c)
    {
        var key = KeyOf(c);
        var cmp = StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, System.Globalization.CompareOptions.IgnoreCase);
        IEnumerable<Row> rows = c.Listed;
        // A search sorted by relevance keeps the index's order, so folders are not pulled to the
        // top there.
        bool foldersFirst = Prefs.S.FoldersOnTop && (c.Query == null || key != SortKey.Relevance);
        // For Relevance, Listed is taken as it stands, with no ordering at all.
        if (key != SortKey.Relevance)
        {
            // The constant key only produces an IOrderedEnumerable, so the ThenBy chain below
            // works the same whether or not folders are grouped.
            IOrderedEnumerable<Row> o = foldersFirst ? rows.OrderBy(r => r.Folder ? 0 : 1) : rows.OrderBy(_ => 0);
            o = key switch
            {
                SortKey.Kind => o.ThenBy(r => r.Kind, cmp),
                SortKey.LastOpened => o.ThenByDescending(r => r.Accessed),
                SortKey.Modified => o.ThenByDescending(r => r.Modified),
                SortKey.Created => o.ThenByDescending(r => r.Created),
                SortKey.Size => o.ThenByDescending(r => r.Folder ? -1 : r.Size),
                SortKey.Tags => o.ThenBy(r => Tags.Of(r.Path).Count > 0 ? 0 : 1)
                                  .ThenBy(r => Tags.Of(r.Path).FirstOrDefault() ?? "", cmp),
                _ => o
            };
            // Name is the final tie-breaker, in natural order, for every key except Relevance.
            rows = o.ThenBy(r => r.Name, new NaturalComparer());
        }
        // The path of a single selection is remembered before the rows move, so it can be found
        // again afterwards. A multi-selection is dropped because its indices would point at the
        // wrong rows.
        var selPath = c.Sel.Count == 1 && c.Sel.First() < c.Rows.Count ? c.Rows[c.Sel.First()].Path : null;
        c.Rows = rows.ToList();
        c.Sel.Clear();
        if (selPath != null)
        {
            var i = c.Rows.FindIndex(r => r.Path == selPath);
            if (i >= 0) c.Sel.Add(i);
        }
    }

    /// <summary>
    /// Used both by the sort menu and by the footer. The default arm covers Relevance.
    /// </summary>
    public static string SortTitle(SortKey k) => L.T(k switch
    {
        SortKey.Name => "Name",
        SortKey.Kind => "Kind",
        SortKey.LastOpened => "Date Last Opened",
        SortKey.Modified => "Date Modified",
        SortKey.Created => "Date Created",
        SortKey.Size => "Size",
        SortKey.Tags => "Tags",
        _ => "Relevance",
    });

    // ----- layout -----

    private void Relayout()
    {
        // The room beside the anchor tile. With a vertical dock it is the distance from the tile
        // to the far edge of the working area; with a horizontal dock it is the full width.
        var work = Screen.FromRectangle(_anchor).WorkingArea;
        int space = _dock.Vertical
            ? _dock.Edge == DockEdge.Right ? _anchor.Left - work.Left : work.Right - _anchor.Right
            : work.Width;
        // For example, with 1000 px of space, a 24 px margin and 300 px columns, (1000 - 24) / 300
        // gives 3, so with 5 columns _first becomes 2 and the two leftmost are hidden.
        int fit = Math.Max(1, (space - P(24)) / ColW);
        _first = Math.Max(0, _cols.Count - fit);
        int shown = _cols.Count - _first;
        // A remembered height is capped at the working area less a margin. Without one, the height
        // is the smaller of 600 scaled pixels and 82% of the screen.
        int wantH = Prefs.S.BrowserH > 0 ? Math.Min(work.Height - P(16), P(Prefs.S.BrowserH))
                                         : Math.Min(P(600), (int)(work.Height * 0.82));
        // A horizontal dock also caps the height to the room above or below the tile.
        if (!_dock.Vertical)
            wantH = Math.Min(wantH, (_dock.Edge == DockEdge.Bottom ? _anchor.Top - work.Top
                                                                   : work.Bottom - _anchor.Bottom) - P(16));
        // The height never drops below P(240), even when the space beside the tile is smaller.
        var want = new Size(shown * ColW, Math.Max(P(240), wantH));
        var rect = _dock.PlaceBeside(_anchor, _tile, want);
        // after the user has moved or resized this panel, keep where it is rather than
        // letting the stack re-place it beside the tile, which is what reads as jumping
        if (MovedByHand && Visible)
        {
            // On a right dock the right edge stays fixed, so added columns grow the panel
            // leftwards.
            int x = _dock.Edge == DockEdge.Right ? Right - want.Width : Left;
            rect = new Rectangle(x, Top, want.Width, want.Height);
        }
        Bounds = rect;
        LayoutColumns();
        // Called after Bounds is set, so the frame is made at the final size.
        Look.Frame(this, P(10));
        Invalidate();
    }

    /// <summary>
    /// Splits the current Width evenly among the visible columns, so a panel resized by hand
    /// spreads its columns again.
    /// </summary>
    private void LayoutColumns()
    {
        int visible = Math.Max(1, _cols.Count - _first);
        float w = (float)Width / visible;
        for (int i = 0; i < _cols.Count; i++)
        {
            int slot = i - _first;
            if (slot < 0) { _cols[i].R = RectangleF.Empty; continue; }
            // a right tile grows leftwards, so its first column lands at the right
            float x = _dock.Edge == DockEdge.Right ? (visible - 1 - slot) * w : slot * w;
            _cols[i].R = new RectangleF(x, 0, w, Height);
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutColumns();
        Invalidate();
    }

    protected override bool CanResize => true;

    /// <summary>
    /// The header strip drags the window, except over the buttons in it.
    /// </summary>
    protected override bool InMoveBar(Point p)
    {
        // Everything below the header belongs to the rows.
        if (p.Y >= Header) return false;
        // the controls in each header are buttons, not part of the bar, so a header
        // gives way to them even though it sits above the rows
        for (int i = _first; i < _cols.Count; i++)
        {
            var c = _cols[i];
            if (SortBtn(c).Contains(p)) return false;
            if (c.Folder != null && ExplorerBtn(c).Contains(p)) return false;
            if (i == _first && _first > 0 && BackBtn(c).Contains(p)) return false;
        }
        return true;
    }

    /// <summary>
    /// Stores the width of one column in unscaled units. For example, Width 900 across 3 columns at
    /// S 1.5 stores 200. The height is remembered only for folder views.
    /// </summary>
    protected override void MovedOrSized()
    {
        // keep the panel proportions across monitors: convert back from pixels seen at this scale
        int visible = Math.Max(1, _cols.Count - _first);
        Prefs.S.BrowserColW = (int)((float)Width / visible / S);
        if (!IsSearch) Prefs.S.BrowserH = (int)(Height / S);
        Prefs.Save(false);
    }

    // ----- painting -----

    protected override void OnPaint(PaintEventArgs e)
    {
        // Only visible columns are drawn, and the border is drawn over them last.
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.Clear(Look.Back);
        for (int i = _first; i < _cols.Count; i++) DrawColumn(g, _cols[i], i);

        using var line = new Pen(Look.Line);
        using var panel = Look.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), P(10));
        g.DrawPath(line, panel);
        DrawGrips(g);
    }

    /// <summary>
    /// The rows area between header and footer. Painting, hit-testing and scrolling all use this
    /// same rectangle.
    /// </summary>
    private RectangleF ListRect(Column c) => new(c.R.Left, c.R.Top + Header, c.R.Width, c.R.Height - Header - Footer);
    /// <summary>
    /// On folder columns the sort button moves further left to leave room for the Explorer button.
    /// </summary>
    private RectangleF SortBtn(Column c) => new(c.R.Right - P(c.Folder != null ? 68 : 36), c.R.Top + P(8), P(28), P(24));
    private RectangleF ExplorerBtn(Column c) => new(c.R.Right - P(36), c.R.Top + P(8), P(28), P(24));
    private RectangleF BackBtn(Column c) => new(c.R.Left + P(6), c.R.Top + P(8), P(24), P(24));

    private void DrawColumn(Graphics g, Column c, int index)
    {
        var r = c.R;
        // The focus highlight shows only while this window holds focus.
        bool focused = index == _focus && ContainsFocus;
        var title = c.Query != null ? "“" + c.Query + "”" : Items.Name(c.Folder!);
        float titleX = r.Left + P(14);
        // The back arrow appears on the leftmost visible column only when columns to its left are
        // hidden, and the title moves right to make room for it.
        if (index == _first && _first > 0)
        {
            DrawGlyph(g, "\uE76B", "‹", BackBtn(c), Look.Dim);  // ChevronLeft
            titleX += P(22);
        }
        TextRenderer.DrawText(g, title, Look.Px(13.5f * S, 600),
            new Rectangle((int)titleX, (int)(r.Top + P(10)), (int)(SortBtn(c).Left - titleX - P(4)), P(22)),
            Look.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

        DrawGlyph(g, "\uE8CB", "⇅", SortBtn(c), Look.Dim);          // Sort
        if (c.Folder != null)
            DrawGlyph(g, "\uE8A7", "↗", ExplorerBtn(c), Look.Dim);   // OpenInNewWindow

        using (var p = new Pen(Look.Line))
            g.DrawLine(p, r.Left, r.Top + Header - 0.5f, r.Right, r.Top + Header - 0.5f);
        // Each column after the first gets a divider on the side that faces the previous column,
        // which is the right side on a right dock.
        if (index > _first)
            using (var p = new Pen(Look.Line))
            {
                float sx = _dock.Edge == DockEdge.Right ? r.Right - 0.5f : r.Left + 0.5f;
                g.DrawLine(p, sx, r.Top, sx, r.Bottom);
            }

        var list = ListRect(c);
        // Clipping stops partly scrolled rows from drawing into the header or footer.
        g.SetClip(list);
        int rh = RowH(c);
        if (c.Rows.Count == 0)
        {
            // While a folder is loading the column stays blank. A search shows the listing message
            // while the index is still empty, then either "Nothing found" or, for a folder, "Empty
            // folder".
            var msg = c.Loading
                ? c.Query != null && SearchIndex.Shared.Count == 0
                    ? L.T("Listing your folders… results in a moment")
                    : ""
                : c.Query != null
                    ? SearchIndex.Shared.Building && SearchIndex.Shared.Count == 0
                        ? L.T("Listing your folders… results in a moment")
                        : L.T("Nothing found")
                    : L.T("Empty folder");
            TextRenderer.DrawText(g, msg, Look.Px(12f * S), Rectangle.Round(list), Look.Dim,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
        // Drawing starts at the first row the scroll reaches. For example, with rh 26 and Scroll
        // 60 it starts at row 2, whose top sits 8 px above the list and is clipped.
        for (int i = (int)(c.Scroll / rh); i < c.Rows.Count; i++)
        {
            float y = list.Top + i * rh - c.Scroll;
            if (y > list.Bottom) break;
            DrawRow(g, c, index, i, new RectangleF(list.Left + P(6), y, list.Width - P(12), rh), focused);
        }
        g.ResetClip();

        // a little state line at the bottom, so the column reads as having more below it
        var note = (c.Query != null
            ? c.Total > c.Rows.Count
                ? L.F("{0} of {1}", c.Rows.Count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                      c.Total.ToString("N0", System.Globalization.CultureInfo.InvariantCulture))
                : L.Count(c.Rows.Count, "{0} item", "{0} items")
            : L.Count(c.Rows.Count, "{0} item", "{0} items")) +
            " · " + L.F("Sorted by {0}", SortTitle(KeyOf(c)));
        // With two or more rows selected, their count goes in front.
        if (c.Sel.Count > 1) note = L.Count(c.Sel.Count, "{0} selected", "{0} selected") + " · " + note;
        // Arabic UI text is drawn right to left and aligned right.
        TextRenderer.DrawText(g, note, Look.Px(11f * S), new Rectangle(
            (int)r.Left + P(12), (int)(r.Bottom - Footer), (int)r.Width - P(24), Footer),
            Look.Dim, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                | (L.Ar ? TextFormatFlags.RightToLeft | TextFormatFlags.Right : 0));
    }

    private void DrawGlyph(Graphics g, string glyph, string fallback, RectangleF r, Color c)
    {
        // The glyph font is built once, at the scale of the first draw, and reused after that.
        _glyphFont ??= Glyphs != null ? new Font(Glyphs.FontFamily, 11f * S, GraphicsUnit.Pixel) : Look.Px(14f * S);
        TextRenderer.DrawText(g, Glyphs != null ? glyph : fallback, _glyphFont, Rectangle.Round(r), c,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    private void DrawRow(Graphics g, Column c, int ci, int i, RectangleF r, bool focused)
    {
        var row = c.Rows[i];
        // A selected row never also counts as on the trail; both get the same fill.
        bool selected = c.Sel.Contains(i);
        // the row whose folder is open beside it carries the fill, so the user sees where
        // the trail stands without having to read the breadcrumbs backwards
        bool onTrail = !selected && ci + 1 < _cols.Count && _cols[ci + 1].Folder is var fol &&
                       fol != null && string.Equals(Items.Resolve(row.Path), fol, StringComparison.OrdinalIgnoreCase);
        var textColor = Look.Text;
        if (selected || onTrail)
        {
            Look.FillRound(g, Look.Accent, r, P(6));
            textColor = Color.White;
        }
        else if (c.Hot == i) Look.FillRound(g, Look.Hover, r, P(6));

        int iconSize = c.Query != null ? P(28) : P(20);
        // Each row asks for its icon once. The callback stores the bitmap and repaints. The flag
        // passed is true only for plain files in search results.
        if (!row.IconAsked)
        {
            row.IconAsked = true;
            Shell.IconAsync(this, row.Path, iconSize, !row.Folder && !row.App && c.Query != null, b => { row.Icon = b; Invalidate(); });
        }
        var iconRect = new RectangleF(r.Left + P(6), r.Top + (r.Height - iconSize) / 2f, iconSize, iconSize);
        if (row.Icon != null) g.DrawImage(row.Icon, iconRect);

        float right = r.Right - P(8);
        if (row.Folder)
        {
            DrawGlyph(g, "\uE76C", "›", new RectangleF(right - P(14), r.Top, P(14), r.Height),
                      selected ? textColor : Look.Dim);  // ChevronRight
            right -= P(16);
        }
        // colour dots sit at the right edge, before the chevron
        var dots = Tags.Dots(row.Path);
        // Dots are placed right to left, from the last one to the first, so the first dot ends up
        // leftmost.
        for (int d = dots.Length - 1; d >= 0; d--)
        {
            float dot = P(8);
            using var b = new SolidBrush(dots[d]);
            g.FillEllipse(b, right - dot, r.Top + (r.Height - dot) / 2, dot, dot);
            right -= dot + P(3);
        }
        float x = iconRect.Right + P(8);
        var fmt = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        // Search rows have two lines: the name, then the folder with its middle elided when it is
        // too long.
        if (c.Query != null)
        {
            TextRenderer.DrawText(g, row.Name, Look.Px(12.5f * S, 500),
                new Rectangle((int)x, (int)r.Top + P(3), (int)(right - x), P(18)),
                textColor, fmt);
            TextRenderer.DrawText(g, row.Where ?? "", Look.Px(10.5f * S),
                new Rectangle((int)x, (int)r.Top + P(20), (int)(right - x), P(16)),
                selected ? Color.FromArgb(220, 255, 255, 255) : Look.Dim,
                fmt | TextFormatFlags.PathEllipsis);
            return;
        }
        TextRenderer.DrawText(g, row.Name, Look.Px(12.5f * S),
            new Rectangle((int)x, (int)r.Top, (int)(right - x), (int)r.Height),
            textColor, fmt);
    }

    // ----- input -----

    private (int col, int row) Hit(Point p)
    {
        // Only the rows area counts. The result is the column with row -1 past the last row, and
        // (-1, -1) over headers, footers or outside every column.
        for (int i = _first; i < _cols.Count; i++)
        {
            var rc = ListRect(_cols[i]);
            if (!rc.Contains(p)) continue;
            int rh = RowH(_cols[i]);
            // For example, with the list top at 40, p.Y at 100, Scroll 26 and rh 26, (60 + 26) /
            // 26 gives row 3.
            int row = (int)((p.Y - rc.Top + _cols[i].Scroll) / rh);
            return (i, row >= 0 && row < _cols[i].Rows.Count ? row : -1);
        }
        return (-1, -1);
    }

    private int ColumnAt(Point p)
    {
        // Unlike Hit, this counts the whole column, header and footer included.
        for (int i = _first; i < _cols.Count; i++)
            if (_cols[i].R.Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // A drag starts once the pointer has moved more than P(6) in Manhattan distance from a
        // press that landed on a row.
        if (e.Button == MouseButtons.Left && _down.Item2 >= 0 &&
            (Math.Abs(e.X - _downAt.X) + Math.Abs(e.Y - _downAt.Y)) > P(6))
        {
            var dc = _cols[_down.Item1];
            // Dragging an unselected row drags only that row; dragging a selected one takes the
            // whole selection.
            if (!dc.Sel.Contains(_down.Item2)) { dc.Sel.Clear(); dc.Sel.Add(_down.Item2); }
            var drag = dc.Sel.OrderBy(i => i).Where(i => i < dc.Rows.Count).Select(i => dc.Rows[i].Path).ToList();
            // Clearing the press means the release after the drag commits nothing.
            _down = (-1, -1);
            ActiveDrag.On = true;
            // The finally resets the flag even if the drag throws.
            try { Shell.DragOut(this, drag); } finally { ActiveDrag.On = false; }
            return;
        }
        var (col, row) = Hit(e.Location);
        bool changed = false;
        // Only the column under the pointer keeps a hot row, and the form repaints only if some
        // column's hot row changed.
        foreach (var (c, i) in _cols.Select((c, i) => (c, i)))
        {
            int h = i == col ? row : -1;
            if (c.Hot != h) { c.Hot = h; changed = true; }
        }
        if (changed) Invalidate();
        if ((col, row) != _hoverTarget)
        {
            _hoverTarget = (col, row);
            _hoverTimer.Stop();
            if (row >= 0) _hoverTimer.Start();
        }
        // The hand cursor shows over header buttons.
        Cursor = SortBtnHit(e.Location) || ExplorerBtnHit(e.Location) ? Cursors.Hand : Cursors.Default;
    }

    private bool SortBtnHit(Point p) => _cols.Skip(_first).Any(c => SortBtn(c).Contains(p));
    private bool ExplorerBtnHit(Point p) => _cols.Skip(_first).Any(c => c.Folder != null && ExplorerBtn(c).Contains(p));

    private void HoverFire()
    {
        // The target may be stale, because columns or rows can change while the timer runs.
        var (col, row) = _hoverTarget;
        if (col < 0 || row < 0 || col >= _cols.Count || row >= _cols[col].Rows.Count) return;
        // Holding a button or a modifier, as during a selection or drag, stops hover from drilling
        // in.
        if (Control.MouseButtons != MouseButtons.None || Control.ModifierKeys != Keys.None) return;
        var r = _cols[col].Rows[row];
        if (r.Folder)
        {
            var path = Items.Resolve(r.Path);
            // When that folder is already open beside it, the column and its scroll are kept.
            if (col + 1 < _cols.Count && _cols[col + 1].Folder == path) return;
            OpenNext(col, path);
        }
        else if (col + 1 < _cols.Count && _cols[col].Sel.Count <= 1 && !_cols[col].Sel.Contains(row))
        {
            // hovering a file closes the folder the panel was showing beside it, without selecting anything
            _cols.RemoveRange(col + 1, _cols.Count - col - 1);
            Relayout();
        }
    }

    /// <summary>
    /// Cuts everything after the given column, appends the folder as a new column and starts its
    /// listing.
    /// </summary>
    private void OpenNext(int col, string folder)
    {
        if (col + 1 < _cols.Count) _cols.RemoveRange(col + 1, _cols.Count - col - 1);
        var next = new Column { Folder = folder };
        _cols.Add(next);
        LoadFolder(next);
        _dock.Preview?.Close();
        Relayout();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Activation makes keyboard input come here after a click.
        Activate();
        _downAt = e.Location;
        var (col, row) = Hit(e.Location);
        _down = (col, row);
        _downSel = false;
        // Presses outside any rows area touch no selection; the header buttons act on release.
        if (col < 0) return;
        _focus = col;
        var c = _cols[col];
        // ctrl toggles a row aside, shift ranges it - committing to a pick waits
        // for the button to come up so a press that turns into a drag does not pick
        if (e.Button == MouseButtons.Left && row >= 0)
        {
            var mod = ModifierKeys;
            if (mod.HasFlag(Keys.Control))
            {
                // Remove returns false when the row was not there, so a Ctrl press toggles it.
                if (!c.Sel.Remove(row)) c.Sel.Add(row);
                c.Anchor = row;
                _downSel = true;
            }
            else if (mod.HasFlag(Keys.Shift) && c.Anchor >= 0)
            {
                c.Sel.Clear();
                // For example, with the anchor at 5 and a press on 2, rows 2 through 5 are
                // selected. The anchor stays where it was so the range can be reshaped.
                for (int i = Math.Min(c.Anchor, row); i <= Math.Max(c.Anchor, row); i++) c.Sel.Add(i);
                _downSel = true;
            }
            else if (!c.Sel.Contains(row))
            {
                // A press on a row that is already selected keeps the whole selection, so it can
                // still be dragged.
                c.Sel.Clear();
                c.Sel.Add(row);
                c.Anchor = row;
            }
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var (col, row) = Hit(e.Location);
        if (e.Button == MouseButtons.Left)
        {
            // Header buttons are checked against the column under the pointer before any row
            // logic.
            int headCol = ColumnAt(e.Location);
            if (headCol >= 0 && SortBtn(_cols[headCol]).Contains(e.Location)) { ShowSortMenu(headCol, e.Location); return; }
            if (headCol >= 0 && _cols[headCol].Folder != null && ExplorerBtn(_cols[headCol]).Contains(e.Location))
            { Shell.OpenInExplorer(_cols[headCol].Folder!); return; }
            // Drops the last column. Relayout then works out _first again, so a hidden column
            // slides back into view.
            if (headCol == _first && _first > 0 && BackBtn(_cols[headCol]).Contains(e.Location))
            { _cols.RemoveAt(_cols.Count - 1); Relayout(); return; }
            // a plain click that ends on the row it began on commits, anything else
            // was a drag
            if (col < 0 || row < 0 || (col, row) != _down) return;
            var c = _cols[col];
            // The press already changed the selection, so only the follow-up runs here.
            if (_downSel) { SelectionChanged(col); return; }           // a pick aside or a range grown
            if (ModifierKeys != Keys.None) return;                     // shift/ctrl to extend a selection
            c.Sel.Clear();
            c.Sel.Add(row);
            c.Anchor = row;
            // The click count lets Choose tell the second click of a double click apart.
            Choose(col, row, e.Clicks);
        }
        else if (e.Button == MouseButtons.Right && col >= 0)
        {
            var c = _cols[col];
            // Right-clicking an unselected row selects it alone first, so the menu acts on what is
            // highlighted.
            if (row >= 0 && !c.Sel.Contains(row)) { c.Sel.Clear(); c.Sel.Add(row); c.Anchor = row; }
            Invalidate();
            var sel = c.Sel.OrderBy(i => i).Where(i => i < c.Rows.Count).Select(i => c.Rows[i].Path).ToList();
            // In a folder column, a right click on empty space targets the folder itself.
            if (sel.Count == 0 && c.Folder != null) sel.Add(c.Folder);
            var menu = Menus.ForItems(_dock, sel, new Menus.Context { Owner = this });
            // Busy is raised while the menu is open and lowered on close, never below zero.
            // Disposal is posted so it runs after the Closed handlers return.
            _dock.Busy++;
            menu.Closed += (_, _) => { _dock.Busy = Math.Max(0, _dock.Busy - 1); BeginInvoke(() => menu.Dispose()); };
            menu.Show(this, e.Location);
        }
        _down = (-1, -1);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        var (col, row) = Hit(e.Location);
        if (col < 0 || row < 0) return;
        // A folder opens in Explorer. An app or, with previews off, a file was already opened by
        // the first click, so only a previewed file is opened here.
        var r = _cols[col].Rows[row];
        _dock.Preview?.Close();
        if (r.Folder) { Shell.OpenInExplorer(Items.Resolve(r.Path)); return; }
        if (r.App || !Prefs.S.ShowPreviews) return;                // the first click opened it already
        Shell.Open(r.Path);
    }

    private void Choose(int col, int row, int clicks = 1)
    {
        var r = _cols[col].Rows[row];
        // an app launches on the first click only
        if (r.App)
        {
            // Only the first click launches, so a double click does not start the app twice.
            if (clicks == 1) Shell.Open(r.Path);
            return;
        }
        if (r.Folder)
        {
            // a directory gets another panel to look inside, not a preview
            OpenNext(col, Items.Resolve(r.Path));
            return;
        }
        // Picking a file closes any folder columns opened beyond it.
        if (col + 1 < _cols.Count)
        {
            _cols.RemoveRange(col + 1, _cols.Count - col - 1);
            Relayout();
        }
        // The second click of a double click leaves opening to OnMouseDoubleClick.
        if (clicks > 1) return;
        if (Prefs.S.ShowPreviews)
            _dock.ShowPreview(new() { r.Path }, Bounds, RowScreenRect(col, row));
        else
            Shell.Open(r.Path);
        Invalidate();
    }

    /// <summary>
    /// Runs after a Ctrl or Shift change to the selection. It cuts the trail back to this column
    /// and previews the selected files, ignoring folders.
    /// </summary>
    private void SelectionChanged(int col)
    {
        var c = _cols[col];
        var files = c.Sel.OrderBy(i => i).Where(i => i < c.Rows.Count && !c.Rows[i].Folder)
                         .Select(i => c.Rows[i].Path).ToList();
        if (col + 1 < _cols.Count)
        {
            _cols.RemoveRange(col + 1, _cols.Count - col - 1);
            Relayout();
        }
        // several files in hand are previewed together after a pause, because a
        // selection passes over one while growing to three
        _gridLater.Stop();
        if (files.Count > 1 && Prefs.S.ShowPreviews)
        { _gridCol = col; _gridLater.Start(); }
        else if (files.Count == 1 && Prefs.S.ShowPreviews)
            _dock.ShowPreview(files, Bounds, RowScreenRect(col, c.Sel.Min()));
        Invalidate();
    }

    /// <summary>
    /// Turns a row's place in the list into screen coordinates for placing the preview. A row
    /// scrolled out of view gives a rectangle outside the list.
    /// </summary>
    private Rectangle RowScreenRect(int col, int row)
    {
        var c = _cols[col];
        var list = ListRect(c);
        int rh = RowH(c);
        var r = new RectangleF(list.Left, list.Top + row * rh - c.Scroll, list.Width, rh);
        return RectangleToScreen(Rectangle.Round(r));
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        int col = ColumnAt(e.Location);
        if (col < 0) return;
        var c = _cols[col];
        // For example, 50 rows of 26 in a 500 px list give a maximum scroll of 800.
        float max = Math.Max(0, c.Rows.Count * RowH(c) - ListRect(c).Height);
        // One wheel notch (Delta 120) moves three rows, and a positive delta scrolls toward the
        // top.
        c.Scroll = Math.Clamp(c.Scroll - e.Delta / 120f * RowH(c) * 3, 0, max);
        Invalidate();
    }

    /// <summary>
    /// Relevance is offered only for searches and gets no shortcut. The other seven keys are
    /// numbered 1 to 7 in the same order ProcessCmdKey maps them.
    /// </summary>
    private void ShowSortMenu(int ci, Point at)
    {
        var c = _cols[ci];
        bool search = c.Query != null;
        var menu = Look.Menu();
        var keys = new List<SortKey>();
        if (search) keys.Add(SortKey.Relevance);
        keys.AddRange(new[] { SortKey.Name, SortKey.Kind, SortKey.LastOpened,
                              SortKey.Modified, SortKey.Created, SortKey.Size, SortKey.Tags });
        int shortcut = 1;
        foreach (var k in keys)
        {
            var item = Look.Item(SortTitle(k), () => SetSort(search, k), KeyOf(c) == k, true);
            if (k != SortKey.Relevance && shortcut <= 7) item.ShortcutKeyDisplayString = "Ctrl+Alt+" + shortcut++;
            menu.Items.Add(item);
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Look.Item(L.T("Keep Folders on Top"), () =>
        {
            Prefs.S.FoldersOnTop = !Prefs.S.FoldersOnTop;
            Prefs.Save(true);
            Resort();
        }, Prefs.S.FoldersOnTop, true));
        _dock.Busy++;
        menu.Closed += (_, _) => { _dock.Busy = Math.Max(0, _dock.Busy - 1); BeginInvoke(() => menu.Dispose()); };
        menu.Show(this, at);
    }

    private void SetSort(bool search, SortKey k)
    {
        // The lower-case name is parsed back by KeyOf, which ignores case.
        if (search) Prefs.S.SearchSortBy = k.ToString().ToLowerInvariant();
        else Prefs.S.SortBy = k.ToString().ToLowerInvariant();
        Prefs.Save(false);
        Resort();
    }

    /// <summary>
    /// Every column is resorted because columns of the same kind share one preference.
    /// </summary>
    private void Resort()
    {
        foreach (var c in _cols) Sort(c);
        Invalidate();
    }

    // ----- keyboard -----

    public void FocusResults()
    {
        Activate();
        _focus = 0;
        if (_cols.Count > 0 && _cols[0].Rows.Count > 0)
        {
            _cols[0].Sel.Clear();
            _cols[0].Sel.Add(0);
            _cols[0].Anchor = 0;
        }
        Invalidate();
    }

    /// <summary>Return from the search field takes the first result.</summary>
    public void OpenFirst()
    {
        if (_cols.Count == 0 || _cols[0].Rows.Count == 0) return;
        var r = _cols[0].Rows[0];
        // A folder result becomes a new column beside the results; a file is opened outright.
        if (r.Folder) { _cols[0].Sel.Clear(); _cols[0].Sel.Add(0); OpenNext(0, Items.Resolve(r.Path)); }
        else Shell.Open(r.Path);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (_cols.Count == 0) return base.ProcessCmdKey(ref msg, keyData);
        // Columns can be removed under _focus, so it is clamped before use.
        _focus = Math.Clamp(_focus, 0, _cols.Count - 1);
        var c = _cols[_focus];
        // The row that keyboard moves start from: the anchor if it is still selected, otherwise
        // the highest selected row, or -1 when nothing is selected.
        int active = c.Sel.Count > 0 ? (c.Anchor >= 0 && c.Sel.Contains(c.Anchor) ? c.Anchor : c.Sel.Max()) : -1;

        var key = keyData & Keys.KeyCode;
        // Ctrl+Alt+1 through 7 index into the same seven keys the menu lists; for example,
        // Ctrl+Alt+3 sorts by LastOpened.
        if ((keyData & (Keys.Control | Keys.Alt)) == (Keys.Control | Keys.Alt) && key is >= Keys.D1 and <= Keys.D7)
        {
            var keys = new SortKey[] { SortKey.Name, SortKey.Kind, SortKey.LastOpened,
                                       SortKey.Modified, SortKey.Created, SortKey.Size, SortKey.Tags };
            SetSort(c.Query != null, keys[key - Keys.D1]);
            return true;
        }
        // Only an exact Ctrl+A selects every row; extra modifiers fall through.
        if (keyData == (Keys.Control | Keys.A))
        {
            c.Sel.Clear();
            for (int i = 0; i < c.Rows.Count; i++) c.Sel.Add(i);
            SelectionChanged(_focus);
            return true;
        }
        switch (key)
        {
            case Keys.Escape:
                Close();
                return true;
            case Keys.Up:
            case Keys.Down:
                if (c.Rows.Count == 0) return true;
                // With nothing selected, either arrow starts at row 0. Otherwise the move is
                // clamped, so Up on row 0 stays on row 0.
                int next = active < 0 ? 0
                    : Math.Clamp(active + (key == Keys.Down ? 1 : -1), 0, c.Rows.Count - 1);
                // Shift grows the selection without dropping rows. A plain arrow picks the row
                // through Choose, so it previews a file or opens a folder.
                if (keyData.HasFlag(Keys.Shift) && active >= 0)
                {
                    c.Sel.Add(next);
                    c.Anchor = next;
                    SelectionChanged(_focus);
                }
                else
                {
                    c.Sel.Clear();
                    c.Sel.Add(next);
                    c.Anchor = next;
                    Choose(_focus, next);
                }
                ScrollTo(c, next);
                Invalidate();
                return true;
            case Keys.Right:
                // Right drills into the active folder only when it is not already open beside it.
                // A freshly opened column has no rows until its posted listing arrives, so nothing
                // is selected in it yet.
                if (active >= 0 && c.Rows[active].Folder)
                {
                    var path = Items.Resolve(c.Rows[active].Path);
                    if (_focus + 1 >= _cols.Count || _cols[_focus + 1].Folder != path)
                        OpenNext(_focus, path);
                    _focus++;
                    var nc = _cols[_focus];
                    nc.Sel.Clear();
                    if (nc.Rows.Count > 0) { nc.Sel.Add(0); nc.Anchor = 0; }
                    Invalidate();
                }
                return true;
            case Keys.Left:
                if (_focus > 0)
                {
                    // Left drops the focused column and everything after it, and focus moves back
                    // one.
                    _cols.RemoveRange(_focus, _cols.Count - _focus);
                    _focus--;
                    _dock.Preview?.Close();
                    Relayout();
                }
                return true;
            case Keys.Return:
                // Return opens every selected row: folders in Explorer, files with their default
                // handler.
                foreach (var i in c.Sel.OrderBy(i => i).ToList())
                {
                    var r = c.Rows[i];
                    if (r.Folder) Shell.OpenInExplorer(Items.Resolve(r.Path));
                    else Shell.Open(r.Path);
                }
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Scrolls as little as needed to bring the row fully into view. For example, with rh 26, a 500
    /// px list and Scroll 0, row 25 ends at 676, so Scroll becomes 176.
    /// </summary>
    private void ScrollTo(Column c, int row)
    {
        int rh = RowH(c);
        var list = ListRect(c);
        if (row * rh < c.Scroll) c.Scroll = row * rh;
        else if ((row + 1) * rh > c.Scroll + list.Height) c.Scroll = (row + 1) * rh - list.Height;
    }

    /// <summary>
    /// The focus highlight depends on ContainsFocus, so gaining or losing activation repaints.
    /// </summary>
    protected override void OnActivated(EventArgs e) { base.OnActivated(e); Invalidate(); }
    protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); Invalidate(); }

    // ----- tests -----

    internal int ColumnCount => _cols.Count;
    /// <summary>
    /// Returns -1 for a column past the end.
    /// </summary>
    internal int ColumnRows(int c) => c < _cols.Count ? _cols[c].Rows.Count : -1;

    /// <summary>
    /// Picks the first row with an exact name match, as a plain click would.
    /// </summary>
    internal void TestChoose(int col, string name)
    {
        if (col >= _cols.Count) return;
        var row = _cols[col].Rows.FindIndex(r => r.Name == name);
        if (row >= 0) { _cols[col].Sel.Clear(); _cols[col].Sel.Add(row); Choose(col, row); }
    }

    /// <summary>Compares strings the way File Explorer does, so track2 sorts before track10.</summary>
    private sealed class NaturalComparer : IComparer<string?>
    {
        [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string a, string b);
        public int Compare(string? a, string? b)
        {
            // StrCmpLogicalW compares runs of digits by numeric value. If the call fails, the
            // comparison falls back to culture-aware, case-insensitive ordering.
            try { return StrCmpLogicalW(a ?? "", b ?? ""); }
            catch { return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase); }
        }
    }
}
