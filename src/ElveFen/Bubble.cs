/*
 * Shows text in a popup beside a screen rectangle, on the side away from the given dock edge. The
 * window and label are created on first use and only recreated if the window has been disposed.
 * Each call restyles the text for the window's DPI, re-measures the window, places it and clamps
 * it to the monitor's working area. Hide only hides the window, so the next ShowBeside reuses it.
 */
namespace ElveFen;

// A single speech bubble beside a dock tile, reusing one window.
internal sealed class Bubble
{
    private PanelForm? _f;
    private System.Windows.Forms.Label? _l;

    /// <summary>Shows the bubble next to `tile`, on the side facing away from the dock's edge.</summary>
    public void ShowBeside(string text, System.Drawing.Rectangle tile, DockEdge edge)
    {
        if (_f is null || _f.IsDisposed)
        {
            _f = new PanelForm(false) { BackColor = Look.Panel, AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink };
            _l = new System.Windows.Forms.Label { AutoSize = true, ForeColor = Look.Text };
            _f.Controls.Add(_l);
        }
        // Scales 96-DPI sizes to this window's DPI; at 144 DPI, k is 1.5, so text wraps at 540 px
        // and the gap is 12 px.
        float k = _f.DeviceDpi / 96f;
        _l!.Font = Look.Px(12f * k);
        _l.MaximumSize = new System.Drawing.Size((int)(360f * k), 0);
        _l.Padding = new System.Windows.Forms.Padding((int)(9f * k), (int)(6f * k), (int)(9f * k), (int)(6f * k));
        _l.Text = text;
        _l.RightToLeft = Valnovik.Common.TextDirection.IsRightToLeft(text)
            ? System.Windows.Forms.RightToLeft.Yes : System.Windows.Forms.RightToLeft.No;
        // Layout must run before PreferredSize is read, or the size would still reflect the
        // previous text.
        _f.PerformLayout();
        System.Drawing.Size sz = _f.PreferredSize;
        int gap = (int)(8f * k);
        // With a Right edge, a tile at Left 1800, an 8 px gap and a 200 px bubble, X is 1592, and
        // the bubble is centered vertically on the tile.
        var p = edge switch
        {
            DockEdge.Right  => new System.Drawing.Point(tile.Left - gap - sz.Width, tile.Top + (tile.Height - sz.Height) / 2),
            DockEdge.Left   => new System.Drawing.Point(tile.Right + gap, tile.Top + (tile.Height - sz.Height) / 2),
            DockEdge.Bottom => new System.Drawing.Point(tile.Left + (tile.Width - sz.Width) / 2, tile.Top - gap - sz.Height),
            _               => new System.Drawing.Point(tile.Left + (tile.Width - sz.Width) / 2, tile.Bottom + gap),
        };
        var wa = System.Windows.Forms.Screen.FromRectangle(tile).WorkingArea;
        // Max keeps the upper bound at or above the lower one, since Math.Clamp throws otherwise;
        // a bubble wider than the area is pinned to its left edge.
        p.X = System.Math.Clamp(p.X, wa.Left, System.Math.Max(wa.Left, wa.Right - sz.Width));
        p.Y = System.Math.Clamp(p.Y, wa.Top, System.Math.Max(wa.Top, wa.Bottom - sz.Height));
        _f.Location = p;
        if (!_f.Visible) _f.Show();
        Look.Frame(_f, (int)(8f * k));
    }

    public void Hide()
    {
        if (_f is { IsDisposed: false } && _f.Visible) _f.Hide();
    }
}
