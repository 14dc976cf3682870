namespace ElveFen;

// A borderless panel floating above other windows, shown without taking the focus. With
// saveAndRestore (the group, preview and column windows) it is moved and resized by hand and then
// saves its place and size (MovedOrSized) to be restored next time; without it (the bubble, the
// drag ghost, the toast) it only shows.
internal class PanelForm : Form
{
    private readonly bool _saveAndRestore;
    private readonly System.Windows.Forms.Timer _track = new() { Interval = 15 };
    private Point _grab;
    private Rectangle _from;
    private int _edges;            // what the press holds: 0 the whole window, else 1 left, 2 top, 4 right, 8 bottom
    private bool _changed, _activated, _rim;

    public PanelForm(bool saveAndRestore)
    {
        _saveAndRestore = saveAndRestore;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        _track.Tick += (_, _) => Track();
        FormClosed += (_, _) => _track.Dispose();
    }

    public float S => this.DeviceDpi / 96f;
    public int P(int px) => (int)Math.Round(px * S);
    public bool MovedByHand { get; private set; }

    protected virtual bool CanResize => false;
    protected virtual bool InMoveBar(Point p) => false;
    protected virtual void MovedOrSized() { }
    protected override bool ShowWithoutActivation => true;

    // Mono gives the keyboard to every window it shows, whatever ShowWithoutActivation says: unless
    // the panel is activated meanwhile, it goes back where it was.
    protected override void SetVisibleCore(bool value)
    {
        var had = value && !Visible ? Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != this && f.ContainsFocus) : null;
        _activated = false;
        base.SetVisibleCore(value);
        if (had != null) BeginInvoke(new Action(() => { if (!_activated && !had.IsDisposed) (had.ActiveControl ?? had).Focus(); }));
    }

    // Activating a window does not give it the keyboard under Mono: this does.
    public new void Activate()
    {
        _activated = true;
        base.Activate();
        Focus();
    }

    public void BeginMove() => Begin(0);

    private void Begin(int edges)
    {
        if (!_saveAndRestore) return;
        _grab = Cursor.Position;
        _from = Bounds;
        _edges = edges;
        _changed = false;
        _track.Start();
    }

    // Follows the pointer until the button comes up, whichever control the press began on.
    private void Track()
    {
        if ((MouseButtons & MouseButtons.Left) == 0)
        {
            _track.Stop();
            if (_changed) { MovedByHand = true; MovedOrSized(); }
            return;
        }
        int dx = Cursor.Position.X - _grab.X, dy = Cursor.Position.Y - _grab.Y;
        var r = _from;
        if (_edges == 0) r.Offset(dx, dy);
        int minW = Math.Max(MinimumSize.Width, P(180)), minH = Math.Max(MinimumSize.Height, P(140));
        if ((_edges & 1) != 0) { int w = Math.Max(minW, _from.Width - dx); r.X = _from.Right - w; r.Width = w; }
        if ((_edges & 2) != 0) { int h = Math.Max(minH, _from.Height - dy); r.Y = _from.Bottom - h; r.Height = h; }
        if ((_edges & 4) != 0) r.Width = Math.Max(minW, _from.Width + dx);
        if ((_edges & 8) != 0) r.Height = Math.Max(minH, _from.Height + dy);
        if (r != Bounds) { Bounds = r; _changed = true; }
    }

    private int EdgesAt(Point p)
    {
        if (!CanResize || !_saveAndRestore) return 0;
        int g = P(6);
        return (p.X < g ? 1 : 0) | (p.Y < g ? 2 : 0) | (p.X >= Width - g ? 4 : 0) | (p.Y >= Height - g ? 8 : 0);
    }

    // A press on the rim resizes before the panel's own mouse handling ever sees it.
    protected override void WndProc(ref Message m)
    {
        int edges = m.Msg is 0x200 or 0x201 ? EdgesAt(PointToClient(Cursor.Position)) : 0;
        if (m.Msg == 0x201 && edges != 0) { Begin(edges); return; }
        if (m.Msg == 0x200 && _rim && edges == 0) Cursor = Cursors.Default;   // off the rim: the panel's own mouse handling may pick another
        if (m.Msg == 0x200) _rim = edges != 0;
        base.WndProc(ref m);
        if (m.Msg == 0x200 && edges != 0)
            Cursor = edges switch { 1 or 4 => Cursors.SizeWE, 2 or 8 => Cursors.SizeNS, 3 or 12 => Cursors.SizeNWSE, _ => Cursors.SizeNESW };
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left && InMoveBar(e.Location)) BeginMove();
    }

    /// The resize mark in the lower corner.
    protected void DrawGrips(Graphics g)
    {
        if (!CanResize) return;
        using var pen = new Pen(Look.WithAlpha(Look.Dim, 0.7), Math.Max(1f, S));
        for (int i = 1; i <= 3; i++)
            g.DrawLine(pen, Width - P(3) - P(4) * i, Height - P(3), Width - P(3), Height - P(3) - P(4) * i);
    }
}

// True while a drag out of one of ElveFen's own windows runs, so the dock stays shown.
static class ActiveDrag
{
    public static bool On;
}

// A short message at the foot of the screen under the pointer that goes by itself.
static class Toast
{
    private static PanelForm? _f;
    private static Label? _l;
    private static System.Windows.Forms.Timer? _t;

    public static void Show(string text, int ms)
    {
        if (_f is null || _f.IsDisposed)
        {
            _f = new PanelForm(false) { BackColor = Look.Panel };
            _l = new Label { AutoSize = true, ForeColor = Look.Text };
            _f.Controls.Add(_l);
            _t = new System.Windows.Forms.Timer();
            _t.Tick += (_, _) => { _t.Stop(); _f?.Hide(); };
        }
        _l!.Font = Look.Px(13f * _f.S);
        _l.Padding = new Padding(_f.P(14), _f.P(9), _f.P(14), _f.P(9));
        _l.MaximumSize = new Size(_f.P(480), 0);
        _l.Text = text;
        _l.RightToLeft = Valnovik.Common.TextDirection.IsRightToLeft(text) ? RightToLeft.Yes : RightToLeft.No;
        var sz = _l.PreferredSize;
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        _f.Bounds = new Rectangle(wa.Left + (wa.Width - sz.Width) / 2, wa.Bottom - sz.Height - _f.P(60), sz.Width, sz.Height);
        if (!_f.Visible) _f.Show();
        Look.Frame(_f, _f.P(8));
        _t!.Stop();
        _t.Interval = Math.Max(1, ms);
        _t.Start();
    }
}
