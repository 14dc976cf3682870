/*
 * Draws a square, 85% opaque window that shows the given bitmap, or a group icon when it is null.
 * Follow centers the window on the cursor and must be called on each move. SetRemoving toggles a
 * red badge with a white dash in the top-right corner.
 */
namespace ElveFen;

// Rounded, translucent thumbnail that follows the cursor during a drag.
internal sealed class DragGhost : PanelForm
{
    private readonly System.Drawing.Bitmap? _icon;
    private bool _removing;

    public DragGhost(System.Drawing.Bitmap? icon, int size) : base(false)
    {
        _icon = icon;
        Size = new System.Drawing.Size(size, size);
        Opacity = 0.85;
        BackColor = Look.Back;
    }

    public void Follow()
    {
        var p = System.Windows.Forms.Cursor.Position;
        Location = new System.Drawing.Point(p.X - Width / 2, p.Y - Height / 2);
    }

    public void SetRemoving(bool on)
    {
        // Skips the repaint when the state is unchanged, since this may be called on every drag
        // move.
        if (on == _removing) return;
        _removing = on;
        Invalidate();
    }

    protected override void OnHandleCreated(System.EventArgs e)
    {
        base.OnHandleCreated(e);
        Look.Frame(this, P(10));
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Look.Back);
        if (_icon is not null)
            g.DrawImage(_icon, new System.Drawing.Rectangle(P(2), P(2), Width - P(4), Height - P(4)));
        else
            DockForm.DrawGroupIcon(g, "", new System.Drawing.RectangleF(P(2), P(2), Width - P(4), Height - P(4)));
        // The badge is a circle touching the top and right edges, and the dash spans its middle.
        if (_removing)
        {
            var b = new System.Drawing.RectangleF(Width - P(18), 0, P(18), P(18));
            using (var bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(230, 255, 69, 58)))
                g.FillEllipse(bg, b);
            using var pen = new System.Drawing.Pen(System.Drawing.Color.White, 2f * S);
            g.DrawLine(pen, b.Left + P(5), b.Top + b.Height / 2, b.Right - P(5), b.Top + b.Height / 2);
        }
    }
}
