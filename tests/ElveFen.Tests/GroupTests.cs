/*
 * Tests group windows (renaming, adding items, scrolling and the app chooser) by calling the
 * forms' protected handlers through reflection instead of sending real input. Open puts one group
 * with id g into Prefs.S and opens its window through a tile click on an unshown dock. GroupView
 * is therefore the window a user would get. Results are read back through Groups, Prefs.S and
 * Prefs.Load.
 */
using System.Reflection;

namespace ElveFen.Tests;

public class GroupTests
{
    // A protected handler of a form, called as the window system would.
    internal static void Raise(Control c, string on, EventArgs e) =>
        c.GetType().GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance, null, [e.GetType()], null)!.Invoke(c, [e]);

    /// <summary>
    /// Sends a press and a release at the same client point, with the left button by default.
    /// </summary>
    internal static void Click(Control c, Point p, MouseButtons b = MouseButtons.Left)
    {
        // Raise looks the handler up by name and by the exact runtime type of e, so a
        // MouseEventArgs selects the overload taking that type.
        Raise(c, "OnMouseDown", new MouseEventArgs(b, 1, p.X, p.Y, 0));
        Raise(c, "OnMouseUp", new MouseEventArgs(b, 1, p.X, p.Y, 0));
    }

    // A group tile on a dock, its window opened as a click on the tile opens it.
    static GroupForm Open(params string[] items)
    {
        // The items are spread into a new list, so the caller's array is not shared with the
        // group.
        Prefs.S.Groups["g"] = new GroupData { Name = "Work", Items = [.. items] };
        Prefs.S.Kept.Add("group:g");
        var dock = new DockForm(null);
        // The dock is never shown; the click alone opens the group window.
        dock.ClickTile("group:g");
        return dock.GroupView!;
    }

    [Fact]
    public void A_new_group_from_items_takes_their_place_in_the_dock() => Ui.Run(() =>
    {
        var dir = Ui.Folder("a.txt", "b.txt");
        string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.txt");
        Prefs.S.Kept.AddRange([a, b]);
        using var dock = new DockForm(null);
        // An empty answer creates no group.
        MenuTests.Answer("");
        MenuTests.Pick(Menus.ForItems(dock, [a], new() { Owner = dock }), "New Group from Items…");
        Assert.Empty(Prefs.S.Groups);
        // The surrounding spaces must be trimmed from the stored name.
        MenuTests.Answer(" Notes ");
        MenuTests.Pick(Menus.ForItems(dock, [a], new() { Owner = dock }), "New Group from Items…");
        var (id, g) = Prefs.S.Groups.Single();
        Assert.Equal("Notes", g.Name);
        Assert.Equal([a], g.Items);
        // Prefs.Load re-reads the saved state, so the new group must already stand on disk in a's
        // place; the tiles must follow the same order.
        Prefs.Load();
        Assert.Equal(["group:" + id, b], Store.Kept);
        Assert.Equal(Store.Kept, dock.TileRects().Select(t => t.Item1));
    });

    [Fact]
    public void A_click_on_the_name_renames_the_group() => Ui.Run(() =>
    {
        var gv = Open();
        var box = gv.Controls.OfType<TextBox>().Single();
        string Rename(string text, Action leave)
        {
            // Clicking at the horizontal centre, P(20) down, must show the rename box.
            Click(gv, new Point(gv.Width / 2, gv.P(20)));
            Assert.True(box.Visible);
            box.Text = text;
            leave();
            Assert.False(box.Visible);
            return Groups.Get("g")!.Name;
        }
        // Enter commits, Escape keeps the old name, an all-space name is refused, and losing focus
        // commits.
        Assert.Equal("Home", Rename("Home", () => Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Enter))));
        Assert.Equal("Home", Rename("Away", () => Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Escape))));
        Assert.Equal("Home", Rename("  ", () => Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Enter))));
        Assert.Equal("Desk", Rename("Desk", () => Raise(box, "OnLostFocus", EventArgs.Empty)));
        Prefs.Load();
        Assert.Equal("Desk", Groups.Get("g")!.Name);
    });

    [Fact]
    public void Files_join_the_group_through_Add_and_a_drop() => Ui.Run(() =>
    {
        var dir = Ui.Folder("a.txt", "b.txt", "c/", "d.txt");
        var gv = Open(Path.Combine(dir, "a.txt"));
        var h = gv.Height;
        // a.txt is already in the group and is not added twice; b and d follow in their given
        // order.
        gv.Add([Path.Combine(dir, "b.txt"), Path.Combine(dir, "d.txt"), Path.Combine(dir, "a.txt")]);
        var drop = new DataObject(DataFormats.FileDrop, new[] { Path.Combine(dir, "c") });
        // The drop carries a folder as a FileDrop list and lands after the items added by Add.
        Raise(gv, "OnDragDrop", new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        Prefs.Load();
        Assert.Equal(["a.txt", "b.txt", "d.txt", "c"], Groups.Get("g")!.Items.Select(Path.GetFileName));
        Assert.True(gv.Height > h);   // a second row for the "+" tile
    });

    [Fact]
    public void Wheel_steps_below_a_notch_scroll_the_group_and_the_app_chooser() => Ui.Run(() =>
    {
        // Sixty files give both windows more tiles than fit, so there is room to scroll.
        var many = Directory.GetFiles(Ui.Folder([.. Enumerable.Range(0, 60).Select(i => $"f{i}.txt")]));
        var gv = Open(many);
        var ch = new AppChooser(gv) { Apps = [.. many] };
        gv.Chooser = ch;
        ch.Show();
        foreach (Control c in new Control[] { gv, ch })
        {
            // A wheel delta of -40 is less than the usual 120-unit notch; the private _scroll
            // field must still have moved down.
            Raise(c, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, -40));
            Assert.True((int)c.GetType().GetField("_scroll", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(c)! > 0, c.Name);
        }
    });

    [Fact]
    public void The_app_chooser_adds_a_clicked_app_and_marks_those_in() => Ui.Run(() =>
    {
        var dir = Ui.Folder("Word.lnk", "Paint.lnk");
        var gv = Open();
        // A chooser with no apps lists nothing for any search text.
        using var empty = new AppChooser(gv);
        empty.Show();
        var search = empty.Controls.OfType<TextBox>().Single();
        search.Text = "x";
        Assert.Empty(empty.Listed);
        empty.Close();

        var ch = new AppChooser(gv) { Apps = [Path.Combine(dir, "Paint.lnk"), Path.Combine(dir, "Word.lnk")] };
        gv.Chooser = ch;
        ch.Show();
        search = ch.Controls.OfType<TextBox>().Single();
        // The match ignores case: "wor" finds Word.lnk only.
        search.Text = "wor";
        Assert.Equal(["Word.lnk"], ch.Listed.Select(Path.GetFileName));
        Assert.False(gv.Contains(ch.Listed[0]));
        // The click lands just below the search box, on the first listed row.
        Click(ch, new Point(ch.Width / 2, search.Bottom + ch.P(30)));
        Assert.Equal([Path.Combine(dir, "Word.lnk")], Groups.Get("g")!.Items);
        Assert.True(gv.Contains(Path.Combine(dir, "Word.lnk")));
        // Closing the group window must also dispose its chooser.
        gv.Close();
        Assert.True(ch.IsDisposed);
    });
}
