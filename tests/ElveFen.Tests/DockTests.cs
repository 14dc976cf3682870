/*
 * Drives the dock window through its test hooks (TileRects, ClickTile, DropFiles, the drag calls
 * and Tick) inside Ui.Run. The shared Prefs.S serves as both setup and result. Each test fills
 * Prefs.S.Kept, and sometimes Prefs.S.Groups, before the dock is built. Later changes are checked
 * through Prefs.S or the tile rectangles. Tick is fed explicit times and pointer positions, so the
 * hide and reveal delays are tested without real waiting.
 */
using System.Diagnostics;

namespace ElveFen.Tests;

public class DockTests
{
    // A dock shown on the right edge over the given kept entries.
    static DockForm Dock(params string[] kept)
    {
        // Entries go into the shared prefs before the form is constructed, and both Show and
        // ShowDock are called so each test starts with the dock visible.
        Prefs.S.Kept.AddRange(kept);
        var dock = new DockForm(null);
        dock.Show();
        dock.ShowDock();
        return dock;
    }

    /// <summary>
    /// Finds a tile's bounds by its entry string; First throws when no tile holds that entry, which
    /// fails the test.
    /// </summary>
    static Rectangle Tile(DockForm dock, string path) => dock.TileRects().First(t => t.Item1 == path).Item2;
    /// <summary>
    /// Centre with integer halving: a 40×20 tile at (100,50) gives (120,60).
    /// </summary>
    static Point Mid(Rectangle r) => new(r.Left + r.Width / 2, r.Top + r.Height / 2);

    // A file the system runs when it is opened: it leaves a mark beside itself.
    static string Runs(string dir, string name)
    {
        var p = Path.Combine(dir, name);
        // The script touches its own path plus ".ran", which is the mark the click test polls for.
        File.WriteAllText(p, "#!/bin/sh\ntouch \"$0.ran\"\n");
        // chmod is awaited so the file is executable before any click can open it.
        Process.Start("chmod", $"+x \"{p}\"")!.WaitForExit();
        return p;
    }

    [Fact]
    public void Tiles_follow_the_kept_order_and_the_prefs() => Ui.Run(() =>
    {
        var dir = Ui.Folder("a.txt", "sub/");
        Prefs.S.Groups["g"] = new GroupData { Name = "G", Items = [dir] };
        var dock = Dock("group:g", Path.Combine(dir, "a.txt"), "separator:1", Path.Combine(dir, "sub"));
        // Tile order must equal the kept list exactly, group and separator entries included.
        Assert.Equal(Prefs.S.Kept, dock.TileRects().Select(t => t.Item1));
        var wa = Screen.PrimaryScreen!.WorkingArea;
        // Being within 12 pixels of the working area's right side, and taller than wide, marks the
        // default right-edge layout.
        Assert.True(dock.Bounds.Right > wa.Right - 12 && dock.Height > dock.Width);
        int tile = Tile(dock, "group:g").Width;

        // After Prefs.Save the live dock must reflect all four values (bottom edge, 20% along,
        // size 1.3, half opacity) without being rebuilt.
        Prefs.S.Edge = "Bottom"; Prefs.S.Along = 0.2; Prefs.S.Size = 1.3; Prefs.S.Opacity = 0.5;
        Prefs.Save();
        Assert.True(dock.Bounds.Bottom > wa.Bottom - 12 && dock.Width > dock.Height, dock.Bounds.ToString());
        // With Along at 0.2, the dock sits left of where a centred dock would start.
        Assert.True(dock.Left < wa.Width / 2 - dock.Width / 2);
        Assert.True(Tile(dock, "group:g").Width > tile);
        Assert.Equal(0.5, dock.Opacity, 2);
    });

    [Fact]
    public void A_click_opens_what_the_tile_holds() => Ui.Run(() =>
    {
        var dir = Ui.Folder("sub/");
        // notes.txt and tool.cmd are both shell scripts from Runs, so opening either leaves a .ran
        // mark; gone.txt is never created.
        string sub = Path.Combine(dir, "sub"), file = Runs(dir, "notes.txt"), app = Runs(dir, "tool.cmd"), gone = Path.Combine(dir, "gone.txt");
        Prefs.S.Groups["g"] = new GroupData { Name = "G", Items = [sub] };
        var dock = Dock(sub, file, app, "group:g", gone);

        dock.ClickTile(sub);
        // A folder tile opens the browser rooted at that folder, placed to the left of the
        // right-edge dock.
        Assert.True(dock.Browser is { Visible: true } b && b.Root == sub && b.Right <= dock.Left);

        dock.ClickTile(file);
        // With previews on, a file click shows the preview and closes the browser instead of
        // running the file.
        Assert.True(dock.Preview is { Visible: true } && dock.Browser == null);
        Assert.False(File.Exists(file + ".ran"));
        dock.Preview!.Close();
        // With previews off, the same click opens the file; Ui.Until polls because the launch
        // happens in a separate process.
        Prefs.S.ShowPreviews = false;
        dock.ClickTile(file);
        Assert.True(Ui.Until(() => File.Exists(file + ".ran")));
        Assert.Null(dock.Preview);

        dock.ClickTile(app);
        Assert.True(Ui.Until(() => File.Exists(app + ".ran")));

        dock.ClickTile("group:g");
        Assert.True(dock.GroupView is { Visible: true, Id: "g" });
        // A second click on the same group tile closes its view and clears GroupView.
        dock.ClickTile("group:g");
        Assert.Null(dock.GroupView);

        // A missing path shows a notice label on some open form rather than opening anything.
        dock.ClickTile(gone);
        Assert.Contains(Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<Label>()),
            l => l.Visible && l.Text == "“gone.txt” is not connected");
    });

    [Fact]
    public void Dropped_files_are_kept_where_they_land_or_join_the_group() => Ui.Run(() =>
    {
        var dir = Ui.Folder("a.txt", "b.txt", "c.txt", "d.txt");
        string F(string n) => Path.Combine(dir, n);
        Prefs.S.Groups["g"] = new GroupData { Name = "G", Items = [] };
        var dock = Dock(F("a.txt"), "group:g");

        var a = Tile(dock, F("a.txt"));
        // Dropping on the lower right corner of a.txt inserts after it, with both files in their
        // given order.
        dock.DropFiles([F("b.txt"), F("c.txt")], new Point(a.Right - 2, a.Bottom - 2));
        Assert.Equal([F("a.txt"), F("b.txt"), F("c.txt"), "group:g"], Prefs.S.Kept);

        // Dropping on the middle of the group tile adds the file to the group and leaves Kept at
        // four entries.
        dock.DropFiles([F("d.txt")], Mid(Tile(dock, "group:g")));
        Assert.Equal([F("d.txt")], Groups.Get("g")!.Items);
        Assert.Equal(4, Prefs.S.Kept.Count);
    });

    [Fact]
    public void A_tile_dragged_along_moves_and_dragged_off_goes() => Ui.Run(() =>
    {
        var dir = Ui.Folder("a.txt");
        string a = Path.Combine(dir, "a.txt"), gone = Path.Combine(dir, "gone.txt");
        var dock = Dock(a, "separator:1", gone);

        // StartDrag, DragTo and DropAt stand in for a pointer drag; releasing near a's top left
        // corner puts gone before a.
        dock.StartDrag(gone);
        dock.DragTo(Mid(Tile(dock, a)));
        dock.DropAt(new Point(Tile(dock, a).Left + 2, Tile(dock, a).Top + 2));
        Assert.Equal([gone, a, "separator:1"], Prefs.S.Kept);

        dock.StartDrag("separator:1");
        // 200 pixels left of the dock's left side is off the dock while the dock is on the right
        // edge.
        var off = new Point(dock.Left - 200, dock.Top + 10);
        dock.DragTo(off);
        // Exactly one visible ghost follows the drag; dropping off the dock removes the entry and
        // takes the ghost away.
        Assert.Single(Application.OpenForms.OfType<DragGhost>(), g => g.Visible);
        dock.DropAt(off);
        Assert.Equal([gone, a], Prefs.S.Kept);
        Assert.Empty(Application.OpenForms.OfType<DragGhost>());
    });

    [Fact]
    public void It_hides_and_shows_after_the_delays() => Ui.Run(() =>
    {
        var dock = Dock();
        var s = Screen.PrimaryScreen!.Bounds;
        Point away = new(s.Left + s.Width / 3, s.Top + s.Height / 2), edge = new(s.Right - 1, s.Top + 5);
        var t = DateTime.Now;
        // Delays are read from Prefs so the ticks can bracket each one, 0.05 s before and 0.01 s
        // after.
        double hide = Prefs.HideDelay, reveal = Prefs.RevealDelay;

        // The first tick with the pointer away starts the hide countdown at t.
        dock.Tick(t, away);
        dock.Tick(t.AddSeconds(hide - 0.05), away);
        Assert.True(dock.Visible);
        dock.Tick(t.AddSeconds(hide + 0.01), away);
        Assert.False(dock.Visible);

        // edge is one pixel inside the screen's right side near the top; the reveal countdown
        // starts at the first tick there.
        t = t.AddSeconds(5);
        dock.Tick(t, edge);
        dock.Tick(t.AddSeconds(reveal - 0.05), edge);
        Assert.False(dock.Visible);
        dock.Tick(t.AddSeconds(reveal + 0.01), edge);
        Assert.True(dock.Visible);
        dock.Tick(t.AddSeconds(5), edge);           // resting on the edge keeps it
        dock.Tick(t.AddSeconds(10), edge);
        Assert.True(dock.Visible);

        // A non-zero Busy keeps the dock shown however long the pointer stays away.
        dock.Busy = 1;
        dock.Tick(t.AddSeconds(20), away);
        dock.Tick(t.AddSeconds(30), away);
        Assert.True(dock.Visible);
        dock.Busy = 0;

        // With AutoHide off, a tick brings the dock back even after an explicit Hide.
        Prefs.S.AutoHide = false;
        dock.Tick(t.AddSeconds(40), away);
        dock.Tick(t.AddSeconds(50), away);
        Assert.True(dock.Visible);
        dock.Hide();
        dock.Tick(t.AddSeconds(60), away);
        Assert.True(dock.Visible);
    });
}
