/*
 * Shows one group's stored items beside the dock as a scrollable grid of icon cells, with a
 * trailing "+" cell for adding more. Item data is never cached: ItemsList re-reads Groups.Get(Id)
 * on each access, so layout, hit-testing and painting all index into the same live list. Relayout
 * sizes the window from saved preferences or from content height, then places it beside the dock
 * tile or clear of an open app picker, and user resizing writes the size back to Prefs. The mouse
 * handlers share _down, _downAt, _hot and _barDown to tell clicks, drags out, header moves and
 * renames apart. Items added through dialogs, drops or other callers go through Add, which also
 * starts a fading highlight.
 */
namespace ElveFen;

// An expanded floating window showing multiple items in a grid.
internal sealed class GroupForm : PanelForm
{
    private readonly DockForm _dock;
    /// <summary>
    /// Anchor rectangle handed to PlaceBeside, so the window sits next to this tile unless the user
    /// has moved it.
    /// </summary>
    private readonly System.Drawing.Rectangle _tile;
    public string Id { get; }
    /// <summary>
    /// Mouse-down point; OnMouseMove compares the Manhattan distance from it against P(4) to start
    /// a header move and P(6) to start an item drag.
    /// </summary>
    private System.Drawing.Point _downAt;
    public AppChooser? Chooser;            // only one app-picker at a time
    private readonly System.Windows.Forms.TextBox _rename = new() { Visible = false, BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle };
    /// <summary>
    /// Keys are Items.Norm forms and values are add times; the timer drops entries older than 1.4
    /// s, and the case-insensitive comparer lets stored items match regardless of case.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, System.DateTime> _flash =
        new(System.StringComparer.OrdinalIgnoreCase);      // paths just added (drag-to-group feedback)
    /// <summary>
    /// A 60 ms tick repaints about 16 times a second while a highlight fades.
    /// </summary>
    private readonly System.Windows.Forms.Timer _flashTimer = new() { Interval = 60 };

    /// <summary>
    /// A width of 10 or less means the window has not been sized yet, so 4 columns is assumed;
    /// otherwise, taking P as identity, a 400-wide window gives (400−24)/92 = 4 columns, never
    /// fewer than 2.
    /// </summary>
    private int Cols => Width <= 10 ? 4 : System.Math.Max(2, (Width - P(24)) / Cell);
    private int Cell => P(92);
    private int HeaderH => P(44);
    private int _scroll;
    private int _hot = -2;                // -2 none, -1 "+", otherwise cell index
    /// <summary>
    /// HitCell result at mouse-down, using the same codes as _hot; a release only acts on the cell
    /// it was pressed on, and it is reset to -2 after a drag or any release.
    /// </summary>
    private int _down = -2;
    /// <summary>
    /// Set by a left press in the header; cleared when that press turns into a window move or on
    /// release.
    /// </summary>
    private bool _barDown;
    /// <summary>
    /// A missing group yields a fresh empty list, so it reads as zero items and changes to it are
    /// not kept.
    /// </summary>
    private System.Collections.Generic.List<string> ItemsList =>
        Groups.Get(Id)?.Items ?? new System.Collections.Generic.List<string>();

    public GroupForm(DockForm dock, string id, System.Drawing.Rectangle tile) : base(true)
    {
        _dock = dock;
        Id = id;
        _tile = tile;
        AllowDrop = true;
        Controls.Add(_rename);
        // Enter commits and Escape discards; SuppressKeyPress keeps either key from reaching the
        // text box as input.
        _rename.KeyDown += (_, e) =>
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Enter)
            {
                Groups.Rename(Id, _rename.Text);
                _rename.Visible = false;
                e.SuppressKeyPress = true;
                Invalidate();
            }
            else if (e.KeyCode == System.Windows.Forms.Keys.Escape)
            {
                _rename.Visible = false;
                e.SuppressKeyPress = true;
            }
        };
        // The Visible check means an Escape, or an Enter that already committed, hides the box
        // first, so a later focus loss does not rename again.
        _rename.LostFocus += (_, _) =>
        {
            if (_rename.Visible)
            {
                Groups.Rename(Id, _rename.Text);
                _rename.Visible = false;
                Invalidate();
            }
        };
        _flashTimer.Tick += (_, _) =>
        {
            // Stopping only when the dictionary is already empty leaves one extra repaint after
            // the last entry goes, which clears its highlight.
            if (_flash.Count == 0) _flashTimer.Stop();
            // Expired keys are copied with ToList first because removing from a Dictionary while
            // enumerating it throws.
            foreach (var k in _flash.Where(f => (System.DateTime.Now - f.Value).TotalSeconds > 1.4).Select(f => f.Key).ToList())
                _flash.Remove(k);
            Invalidate();
        };
        // The handler is removed on close, so a closed form is no longer called when preferences
        // change.
        Prefs.Changed += Changed;
        FormClosed += (_, _) =>
        {
            Prefs.Changed -= Changed;
            Chooser?.Close();
            _flashTimer.Dispose();
        };
        Relayout();
    }

    private void Changed()
    {
        // BeginInvoke posts the relayout to the UI thread; the IsDisposed check skips posting to a
        // form that no longer exists.
        if (!IsDisposed) BeginInvoke(() => { Relayout(); Invalidate(); });
    }

    private int ContentH(int cols)
    {
        // Ceiling division over items plus the "+" cell: 5 items in 4 columns gives (5+1+3)/4 = 2
        // rows.
        int rows = (ItemsList.Count + 1 + cols - 1) / cols;   // +1 for the "+" cell
        // Each row is a cell plus a P(6) gap, below the header, with P(14) of bottom padding.
        return HeaderH + rows * (Cell + P(6)) + P(14);
    }

    public void Relayout()
    {
        var wa = System.Windows.Forms.Screen.FromRectangle(_dock.Bounds).WorkingArea;
        // A saved width is clamped between P(200) and the working-area width minus P(16); with
        // none saved, the window fits four cells plus P(24) of margin. MovedOrSized stores sizes
        // divided by S, and they pass through P here.
        int w = Prefs.S.GroupW > 0 ? System.Math.Max(P(200), System.Math.Min(wa.Width - P(16), P(Prefs.S.GroupW))) : 4 * Cell + P(24);
        int cols = System.Math.Max(2, (w - P(24)) / Cell);
        // A saved height is clamped between P(180) and the working-area height minus P(16);
        // otherwise the content height is capped to the screen, and anything taller is reached by
        // scrolling.
        int h = Prefs.S.GroupH > 0 ? System.Math.Max(P(180), System.Math.Min(wa.Height - P(16), P(Prefs.S.GroupH)))
            : System.Math.Min(wa.Height - P(16), ContentH(cols));
        var sz = new System.Drawing.Size(w, h);
        // A hand-moved, visible window keeps its position and only changes size; otherwise it is
        // placed beside the tile again.
        var keep = MovedByHand && Visible ? new System.Drawing.Rectangle(Location, sz) : _dock.PlaceBeside(_dock.Bounds, _tile, sz);
        // if the app-picker is open next to this group, don't cover its search box
        if (Chooser is { IsDisposed: false } && !MovedByHand)
        {
            var ch = Chooser.Bounds;
            if (keep.IntersectsWith(ch))
                keep.X = _dock.Edge == DockEdge.Right ? ch.Left - keep.Width - P(8) : ch.Right + P(8);
        }
        Bounds = keep;
        // The height may have changed, so the scroll offset is re-clamped.
        ClampScroll();
        Look.Frame(this, P(10));
    }

    private void ClampScroll()
    {
        // When the content fits, ContentH − Height is negative and Max(0) pins the offset to 0;
        // e.g. 700 of content in a 500-high window allows 0 to 200.
        _scroll = System.Math.Max(0, System.Math.Min(_scroll, ContentH(Cols) - Height));
    }

    protected override bool CanResize => true;

    protected override void MovedOrSized()
    {
        // Sizes are stored divided by S, so Relayout can rescale them for another display scale.
        Prefs.S.GroupW = (int)(Width / S);
        Prefs.S.GroupH = (int)(Height / S);
        Prefs.Save(false);
        ClampScroll();
        Invalidate();
    }

    protected override void OnResize(System.EventArgs e)
    {
        base.OnResize(e);
        ClampScroll();
        Invalidate();
    }

    protected override void OnMouseWheel(System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // A standard notch has Delta 120, so each notch scrolls half a cell (46 when Cell is 92);
        // turning the wheel away from the user reduces _scroll.
        _scroll -= e.Delta * (Cell / 2) / 120;
        ClampScroll();
        Invalidate();
    }

    // ----- layout -----

    private System.Drawing.Rectangle CellRect(int i)
    {
        int cols = Cols;
        // The grid is centred horizontally and rows shift up by _scroll. With P as identity, Width
        // 400 and 4 columns, the left margin is (400−368)/2 = 16, and i = 5 lands in column 1, row
        // 1 at x = 108, y = HeaderH + 98 − _scroll. An index equal to the item count gives the "+"
        // cell.
        return new System.Drawing.Rectangle((Width - cols * Cell) / 2 + i % cols * Cell, HeaderH + i / cols * (Cell + P(6)) - _scroll, Cell, Cell);
    }

    private System.Drawing.Rectangle NameRect => new(P(16), P(10), Width - P(32), P(26));

    private int HitCell(System.Drawing.Point p)
    {
        int n = ItemsList.Count;
        // Points in the header never hit a cell, even when a scrolled cell lies under it.
        if (p.Y < HeaderH) return -2;
        // The loop runs one past the last item so the "+" cell is reported as -1.
        for (int i = 0; i <= n; i++) if (CellRect(i).Contains(p)) return i == n ? -1 : i;
        return -2;
    }

    // ----- paint -----

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.Clear(Look.Back);
        using (var border = new System.Drawing.Pen(Look.Line))
        using (var path = Look.Round(new System.Drawing.RectangleF(0.5f, 0.5f, Width - 1, Height - 1), P(10)))
            g.DrawPath(border, path);
        DrawGrips(g);

        var name = Groups.Get(Id)?.Name ?? "";
        System.Windows.Forms.TextRenderer.DrawText(g, name, Look.Px(15f * S, 600), NameRect, Look.Text,
            System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.NoPrefix
            | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.HorizontalCenter);

        var items = ItemsList;
        var open = _dock.Explorer.Open;
        // The clip spans from P(4) above the header's bottom edge to P(4) above the window's
        // bottom, so scrolled cells do not paint over the title or the bottom border.
        g.SetClip(new System.Drawing.Rectangle(0, HeaderH - P(4), Width, Height - HeaderH + P(4) - P(4)));
        for (int i = 0; i < items.Count; i++)
        {
            var c = CellRect(i);
            string raw = items[i];
            var hx = System.Drawing.Rectangle.Inflate(c, -P(4), -P(4));
            // A fresh-add fade takes priority over the open-in-explorer tint, which takes priority
            // over hover.
            if (_flash.TryGetValue(raw, out var t))
            {
                // Alpha falls linearly from 0.45 to 0 over 1.4 s; after 0.7 s it is 0.225.
                double a = System.Math.Max(0, 1 - (System.DateTime.Now - t).TotalSeconds / 1.4);
                Look.FillRound(g, Look.WithAlpha(Look.Accent, 0.45 * a), hx, P(10));
            }
            else if (open.Contains(Items.Resolve(raw), System.StringComparer.OrdinalIgnoreCase))
                Look.FillRound(g, Look.WithAlpha(Look.Accent, 0.20), hx, P(10));
            else if (_hot == i)
                Look.FillRound(g, Look.Hover, hx, P(10));
            bool isApp = Items.IsApp(raw), isFolder = !isApp && Items.IsFolder(raw);
            int isz = P(44);
            // The last argument is true only for items that are neither apps nor folders.
            var icon = Shell.Icon(raw, isz, !isApp && !isFolder);
            if (icon is not null)
                g.DrawImage(icon, new System.Drawing.Rectangle(c.Left + (c.Width - isz) / 2, c.Top + P(8), isz, isz));
            // Tag dots run right to left from the icon's right edge, one P(8) step per dot.
            var dots = Tags.Dots(raw);
            for (int k = 0; k < dots.Length; k++)
            {
                using var b = new System.Drawing.SolidBrush(dots[k]);
                g.FillEllipse(b, c.Left + (c.Width + isz) / 2 - P(8) * (k + 1), c.Top + P(6),
                    P(8), P(8));
            }
            System.Windows.Forms.TextRenderer.DrawText(g, Items.Name(raw), Look.Px(11f * S, 500),
                new System.Drawing.Rectangle(c.Left + P(2), c.Top + P(56), c.Width - P(4), P(30)),
                Items.Exists(raw) ? Look.Text : Look.Dim,
                System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.NoPrefix
                | System.Windows.Forms.TextFormatFlags.WordBreak | System.Windows.Forms.TextFormatFlags.HorizontalCenter);
        }
        // add cell
        var ac = CellRect(items.Count);
        var ar = new System.Drawing.Rectangle(ac.Left + (ac.Width - P(44)) / 2, ac.Top + P(8), P(44), P(44));
        // The "+" tile takes an accent tint only while hovered.
        Look.FillRound(g, _hot == -1 ? Look.WithAlpha(Look.Accent, 0.25) : Look.WithAlpha(Look.Text, 0.08), ar, P(12));
        using (var pen = new System.Drawing.Pen(_hot == -1 ? Look.Accent : Look.Dim, 2f * S))
        {
            // The plus sign is two strokes inset P(13) from the tile's edges.
            g.DrawLine(pen, ar.Left + ar.Width / 2, ar.Top + P(13), ar.Left + ar.Width / 2, ar.Bottom - P(13));
            g.DrawLine(pen, ar.Left + P(13), ar.Top + ar.Height / 2, ar.Right - P(13), ar.Top + ar.Height / 2);
        }
        System.Windows.Forms.TextRenderer.DrawText(g, L.T("Add"), Look.Px(11f * S, 500),
            new System.Drawing.Rectangle(ac.Left, ac.Top + P(56), ac.Width, P(20)), Look.Dim,
            System.Windows.Forms.TextFormatFlags.HorizontalCenter);
        g.ResetClip();
    }

    protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_barDown && e.Button == System.Windows.Forms.MouseButtons.Left
            && (System.Math.Abs(e.X - _downAt.X) + System.Math.Abs(e.Y - _downAt.Y)) > P(4))
        {
            // Cleared before BeginMove so further moves during the same press do not start another
            // move.
            _barDown = false;
            BeginMove();
            return;
        }
        if (e.Button == System.Windows.Forms.MouseButtons.Left && _down >= 0
            && (System.Math.Abs(e.X - _downAt.X) + System.Math.Abs(e.Y - _downAt.Y)) > P(6))
        {
            // _down is cleared before DragOut so the release that ends the drag does not also open
            // the item; ActiveDrag.On is reset in finally even if the drag throws.
            var raw = ItemsList[_down]; _down = -2;
            ActiveDrag.On = true;
            try { Shell.DragOut(this, [raw]); }
            finally { ActiveDrag.On = false; }
            return;
        }
        int hot = HitCell(e.Location);
        if (hot != _hot) { _hot = hot; Invalidate(); }
        // The hand cursor marks anything clickable: any item, the "+" cell, or the name.
        Cursor = hot != -2 || NameRect.Contains(e.Location) ? System.Windows.Forms.Cursors.Hand : System.Windows.Forms.Cursors.Default;
    }

    protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Activate();   // browser/file-info windows must not open behind the dock
        _downAt = e.Location;
        _down = HitCell(e.Location);
        _barDown = e.Button == System.Windows.Forms.MouseButtons.Left && e.Y < HeaderH;
    }

    protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseUp(e);
        int t = HitCell(e.Location);
        if (e.Button == System.Windows.Forms.MouseButtons.Left)
        {
            bool wasBar = _barDown; _barDown = false;
            // A press and release on the name without moving starts a rename; presses elsewhere in
            // the header do nothing on release.
            if (wasBar && NameRect.Contains(e.Location)) { BeginRename(); return; }
            if (t == -1) { AddItems(); return; }
            // Acts only when the release lands on the same item cell as the press.
            if (t < 0 || t != _down) return;
            var raw = ItemsList[t];
            // The cell's screen rectangle is passed on as the origin for the browser or preview.
            var sc = RectangleToScreen(CellRect(t));
            if (!Items.Exists(raw))
            {
                Toast.Show(L.F("“{0}” is not connected", Items.Name(raw)), 4200);
                return;
            }
            if (Items.IsApp(raw)) Shell.Open(raw);
            else
            {
                var p = Items.Resolve(raw);
                // Folders open in the dock's browser after closing any preview; files close the
                // browser, then either preview or open through the shell.
                if (System.IO.Directory.Exists(p))
                {
                    _dock.Preview?.Close();
                    _dock.OpenBrowser(p, Bounds, sc);
                }
                else
                {
                    _dock.Browser?.Close();
                    if (Prefs.S.ShowPreviews) _dock.ShowPreview(new System.Collections.Generic.List<string> { p }, Bounds, sc); else Shell.Open(p);
                }
            }
        }
        else if (e.Button == System.Windows.Forms.MouseButtons.Right && t >= 0)
        {
            var raw = ItemsList[t];
            // AfterChange relays out because menu actions may change this group's items.
            var m = Menus.ForItems(_dock, [raw], new Menus.Context { GroupId = Id, Owner = this, AfterChange = () => { Relayout(); Invalidate(); } });
            _dock.Busy++;  // keep the strip revealed while the menu is up
            // Busy never drops below zero, and Dispose is posted so the menu is not disposed
            // inside its own Closed handler.
            m.Closed += (_, _) => { _dock.Busy = System.Math.Max(0, _dock.Busy - 1); BeginInvoke(() => m.Dispose()); };
            m.Show(this, e.Location);
        }
        _down = -2;
    }

    protected override void OnMouseDoubleClick(System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        int t = HitCell(e.Location);
        // Non-app items open through the shell; apps already launch on the single-click release.
        if (t >= 0 && !Items.IsApp(ItemsList[t]))
        {
            _dock.Preview?.Close();   // native verb UI would land beneath the preview
            Shell.Open(ItemsList[t]);
        }
    }

    protected override void OnMouseLeave(System.EventArgs e)
    {
        base.OnMouseLeave(e);
        // Clears the hover highlight once the pointer leaves.
        _hot = -2;
        Invalidate();
    }

    private void BeginRename()
    {
        var r = NameRect;
        _rename.Font = Look.Px(14f * S, 600);
        // The box sits inside the name area, inset P(20) on each side.
        _rename.SetBounds(r.Left + P(20), r.Top, r.Width - P(40), r.Height);
        _rename.Text = Groups.Get(Id)?.Name ?? "";
        _rename.BackColor = Look.Field;
        _rename.ForeColor = Look.Text;
        _rename.Visible = true;
        _rename.Focus();
        _rename.SelectAll();
    }

    public void AddItems()
    {
        var m = Look.Menu();
        m.Items.Add(Look.Item(L.T("Apps…"), OpenChooser, false, true));
        m.Items.Add(Look.Item(L.T("Folders…"), () =>
        {
            // Busy is raised for the modal dialog's lifetime, and finally guarantees the
            // decrement.
            _dock.Busy++;
            try
            {
                using var dlg = new System.Windows.Forms.FolderBrowserDialog { Multiselect = true, Description = L.T("Add to Group"), UseDescriptionForTitle = true };
                if (dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Add(dlg.SelectedPaths);
            }
            finally { _dock.Busy--; }
        }, false, true));
        m.Items.Add(Look.Item(L.T("Files…"), () =>
        {
            _dock.Busy++;
            try
            {
                // With DereferenceLinks off, picking a shortcut adds the shortcut file itself, not
                // its target.
                using var dlg = new System.Windows.Forms.OpenFileDialog { Multiselect = true, Title = L.T("Add to Group"), DereferenceLinks = false };
                if (dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Add(dlg.FileNames);
            }
            finally { _dock.Busy--; }
        }, false, true));
        var r = CellRect(ItemsList.Count);
        _dock.Busy++;   // keep the reveal strip open (a nested group may close the dock under the cursor)
        m.Closed += (_, _) => { _dock.Busy = System.Math.Max(0, _dock.Busy - 1); BeginInvoke(() => m.Dispose()); };
        // The menu opens under the "+" tile, at the height of its label.
        m.Show(this, new System.Drawing.Point(r.Left + r.Width / 2, r.Top + P(56)));
    }

    private void OpenChooser()
    {
        // Only one picker exists at a time; a live one is brought forward.
        if (Chooser is { IsDisposed: false }) { Chooser.Activate(); return; }
        Chooser = new AppChooser(this);
        // On close the reference is cleared and the group relays out, so it can return beside its
        // tile.
        Chooser.FormClosed += (_, _) => { Chooser = null; Relayout(); };
        Chooser.Show();
        Relayout();   // may move out of the picker's place
    }

    public void Add(System.Collections.Generic.IEnumerable<string> paths)
    {
        // The sequence is copied once because it is used twice: for Groups.Add and for the flash
        // keys.
        var added = paths.ToList();
        Groups.Add(Id, added);
        // Flash keys use Items.Norm, the same form Contains uses to look up items.
        foreach (var p in added) _flash[Items.Norm(p)] = System.DateTime.Now;
        _flashTimer.Start();
        Relayout();
        Invalidate();
        // Invalidate(true) repaints the picker and its child controls.
        Chooser?.Invalidate(true);
    }

    public bool Contains(string p) => ItemsList.Contains(Items.Norm(p), System.StringComparer.OrdinalIgnoreCase);

    protected override void OnDragEnter(System.Windows.Forms.DragEventArgs e)
    {
        base.OnDragEnter(e);
        // Only file drops are accepted, as a copy.
        e.Effect = e.Data?.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop) == true
            ? System.Windows.Forms.DragDropEffects.Copy : System.Windows.Forms.DragDropEffects.None;
    }

    protected override void OnDragOver(System.Windows.Forms.DragEventArgs e)
    {
        base.OnDragOver(e);
        e.Effect = e.Data?.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop) == true
            ? System.Windows.Forms.DragDropEffects.Copy : System.Windows.Forms.DragDropEffects.None;
    }

    protected override void OnDragDrop(System.Windows.Forms.DragEventArgs e)
    {
        base.OnDragDrop(e);
        // Dropped paths go through Add, so they get the same highlight as dialog picks.
        if (e.Data?.GetData(System.Windows.Forms.DataFormats.FileDrop) is string[] files) Add(files);
    }
}
