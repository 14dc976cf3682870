namespace ElveFen;

// Beside a group: the apps of the Start menu (the user's and all users'), narrowed by a search box.
// A click adds the app to the group; the apps already in it carry a check.
internal sealed class AppChooser : PanelForm
{
    private readonly GroupForm _group;
    private readonly TextBox _search = new() { BorderStyle = BorderStyle.FixedSingle };
    private int _scroll, _hot = -1;

    /// <summary>
    /// Filled once, when the chooser is built, so shortcuts added to the Start menu later appear
    /// only in a new chooser.
    /// </summary>
    internal List<string> Apps = FindApps();

    public AppChooser(GroupForm group) : base(true)
    {
        _group = group;
        BackColor = Look.Back;
        Controls.Add(_search);
        _search.BackColor = Look.Field;
        _search.ForeColor = Look.Text;
        _search.Font = Look.Px(13f * S);
        _search.TextChanged += (_, _) => { _scroll = 0; Invalidate(); };
        var wa = Screen.FromRectangle(group.Bounds).WorkingArea;
        var size = new Size(P(300), Math.Min(P(440), wa.Height - P(16)));
        // On a right-edge dock the chooser opens to the left of the group, otherwise to its right,
        // with an 8 px gap either way.
        int x = Prefs.Edge == DockEdge.Right ? group.Left - P(8) - size.Width : group.Right + P(8);
        // The result is clamped into the working area, and Max is applied last, so the left and
        // top edges win when the chooser is larger than the space.
        Bounds = new Rectangle(Math.Max(wa.Left, Math.Min(x, wa.Right - size.Width)),
                               Math.Max(wa.Top, Math.Min(group.Top, wa.Bottom - size.Height)), size.Width, size.Height);
        _search.SetBounds(P(12), P(12), Width - P(24), _search.PreferredHeight);
        Shown += (_, _) => { Look.Frame(this, P(10)); _search.Focus(); };
    }

    private static List<string> FindApps()
    {
        var all = new List<string>();
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                                     Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) })
        {
            // An empty root is skipped, and a failure while listing one root does not stop the
            // other from being listed.
            try { if (root.Length > 0) all.AddRange(Directory.EnumerateFiles(root, "*.lnk", SearchOption.AllDirectories)); }
            catch { }
        }
        // Duplicates are matched by display name, ignoring case, and the first one is kept.
        // Because the user's Start menu is listed first, its shortcut wins over the all-users one.
        return all.GroupBy(Items.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                  .OrderBy(Items.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    internal List<string> Listed
    {
        get
        {
            // The query and the names are folded the same way. An empty query matches every app,
            // because every string contains "".
            var q = SearchIndex.Fold(_search.Text.Trim());
            return Apps.Where(a => SearchIndex.Fold(Items.Name(a)).Contains(q)).ToList();
        }
    }

    private int ListTop => P(24) + _search.PreferredHeight;
    private int RowH => P(36);

    /// <summary>
    /// Row i's top moves up by the scroll. With ListTop 60, RowH 36 and scroll 0, row 2 starts at
    /// 132.
    /// </summary>
    private Rectangle RowRect(int i) => new(P(8), ListTop + i * RowH - _scroll, Width - P(16), RowH);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Look.Back);
        using (var pen = new Pen(Look.Line))
        using (var path = Look.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), P(10)))
            g.DrawPath(pen, path);
        var apps = Listed;
        g.SetClip(new Rectangle(0, ListTop, Width, Height - ListTop - P(8)));
        if (apps.Count == 0)
            TextRenderer.DrawText(g, L.T("No apps found"), Look.Px(12f * S), new Rectangle(0, ListTop, Width, P(60)), Look.Dim,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        for (int i = 0; i < apps.Count; i++)
        {
            var r = RowRect(i);
            // Rows wholly outside are skipped, and the clip trims the ones that are partly
            // visible.
            if (r.Bottom < ListTop || r.Top > Height) continue;
            if (i == _hot) Look.FillRound(g, Look.Hover, r, P(6));
            if (Shell.Icon(apps[i], P(24)) is { } icon) g.DrawImage(icon, r.Left + P(6), r.Top + P(6), P(24), P(24));
            var fmt = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            TextRenderer.DrawText(g, Items.Name(apps[i]), Look.Px(12.5f * S), new Rectangle(r.Left + P(38), r.Top, r.Width - P(66), r.Height), Look.Text, fmt);
            if (_group.Contains(apps[i]))
                TextRenderer.DrawText(g, "✓", Look.Px(14f * S, 600), new Rectangle(r.Right - P(26), r.Top, P(22), r.Height), Look.Accent, fmt);
        }
        g.ResetClip();
    }

    private int HitRow(Point p)
    {
        var apps = Listed;
        for (int i = 0; i < apps.Count; i++)
            if (p.Y >= ListTop && RowRect(i).Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int hot = HitRow(e.Location);
        if (hot != _hot) { _hot = hot; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Listed is computed again here with the same filter, so the index matches what HitRow
        // counted.
        if (e.Button == MouseButtons.Left && HitRow(e.Location) is var i and >= 0) Pick(Listed[i]);
    }

    internal void Pick(string app)
    {
        // An app already in the group is not added a second time. The repaint shows the check
        // mark.
        if (!_group.Contains(app)) _group.Add([app]);
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // This is the list height minus the visible band. For example, 20 rows × 36 = 720 against
        // a 400 px band gives a max of 320.
        int max = Math.Max(0, Listed.Count * RowH - (Height - ListTop - P(8)));
        // One wheel notch (Delta 120) moves two rows. A positive Delta scrolls toward the top.
        _scroll = Math.Max(0, Math.Min(max, _scroll - e.Delta * RowH * 2 / 120));
        Invalidate();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
