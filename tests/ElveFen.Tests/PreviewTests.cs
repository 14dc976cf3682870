/*
 * Opens the preview window through DockForm.ShowPreview and QuickLook.Show and inspects what it
 * shows: a text box, a zoomed picture, a rendered PDF page, or a grid of cards. View extracts the
 * single control inside the filled panel so each test can check its type and content. Private
 * state, such as the view's Picture property and MovedOrSized, is reached through reflection. PDF
 * pages are checked with Ui.Until because they appear some time after the call.
 */
namespace ElveFen.Tests;

public class PreviewTests
{
    // Two pages: the first half blue, the second blank.
    const string TwoPages = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R 4 0 R]/Count 2/MediaBox[0 0 200 100]>>endobj\n" +
        "3 0 obj<</Type/Page/Parent 2 0 R/Contents 5 0 R>>endobj\n4 0 obj<</Type/Page/Parent 2 0 R>>endobj\n" +
        "5 0 obj<</Length 24>>stream\n0 0 1 rg 0 0 100 100 re f\nendstream endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n";

    /// <summary>
    /// Every descendant control, depth first.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(k => All(k).Prepend(k));
    /// <summary>
    /// Fails unless exactly one fill-docked panel holds exactly one control.
    /// </summary>
    static Control View(PreviewForm p) => p.Controls.OfType<Panel>().Single(c => c.Dock == DockStyle.Fill).Controls.Cast<Control>().Single();
    static Button Btn(PreviewForm p, string text) => All(p).OfType<Button>().Single(b => b.Text == text);
    /// <summary>
    /// The view's Picture property, read by reflection; it stays null until a page is drawn.
    /// </summary>
    static Bitmap? Page(Control view) => (Bitmap?)view.GetType().GetProperty("Picture")!.GetValue(view);
    /// <summary>
    /// OnClick is protected, so it is invoked by reflection through Control.
    /// </summary>
    static void Click(Control c) => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(c, [EventArgs.Empty]);

    // Mono's WindowsFormsSynchronizationContext posts through one control made on the first UI thread: make it this test's.
    static void Key(PreviewForm p, Keys k)
    {
        // A window message carrying the key code goes through PreProcessMessage, the same route
        // keys take before the focused control sees them.
        var m = Message.Create(p.Handle, 0x100, (IntPtr)k, IntPtr.Zero);
        p.PreProcessMessage(ref m);
    }

    static PreviewForm Show(DockForm dock, params string[] files)
    {
        // The dock's bounds serve as both rectangles; Until with an always-false condition just
        // waits out its timeout so the window can settle.
        dock.ShowPreview([.. files], dock.Bounds, dock.Bounds);
        Ui.Until(() => false, 200);
        return dock.Preview!;
    }

    [Fact]
    public void A_text_file_shows_its_text_under_its_size_date_and_tags() => Ui.Run(() =>
    {
        var file = Path.Combine(Ui.Folder(), "notes.txt");
        File.WriteAllText(file, "first line\nsecond line");
        Prefs.S.Tags[file] = ["Red"];
        using var dock = new DockForm(null);
        var p = Show(dock, file);
        var text = Assert.IsType<TextBox>(View(p));
        // The text box must show the line break as CRLF.
        Assert.Equal("first line\r\nsecond line", text.Text);
        // 22 B is the byte count of the written text (10 + 1 + 11); the same line must hold the
        // invariant-format date and end with the tags.
        var sub = All(p).OfType<Label>().Single(l => l.Text.StartsWith("22 B · "));
        Assert.Contains(File.GetLastWriteTime(file).ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture), sub.Text);
        Assert.EndsWith(" · Red", sub.Text);
    });

    [Fact]
    public void A_picture_shows_scaled_to_fit() => Ui.Run(() =>
    {
        var file = Path.Combine(Ui.Folder(), "red.png");
        // A solid red 40×20 image, so its centre pixel at (20,10) must be red.
        using (var b = new Bitmap(40, 20)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.Red); b.Save(file); }
        using var dock = new DockForm(null);
        var pic = Assert.IsType<PictureBox>(View(Show(dock, file)));
        Assert.Equal(PictureBoxSizeMode.Zoom, pic.SizeMode);
        Assert.Equal(new Size(40, 20), pic.Image.Size);
        Assert.Equal(Color.Red.ToArgb(), ((Bitmap)pic.Image).GetPixel(20, 10).ToArgb());
    });

    [Fact]
    public void A_pdf_pages_with_the_keys_and_redraws_at_its_new_width() => Ui.Run(() =>
    {
        var file = Path.Combine(Ui.Folder(), "two.pdf");
        File.WriteAllText(file, TwoPages);
        using var dock = new DockForm(null);
        var p = Show(dock, file);
        var view = View(p);
        Assert.True(Ui.Until(() => Page(view) != null), "no page drawn");
        Assert.Equal("Page 1 of 2", p.PageText);
        Assert.True(Btn(p, "›").Visible);
        var one = Page(view)!;
        int width = one.Width;
        // The page bitmap is drawn at twice the view's width.
        Assert.Equal(view.Width * 2, width);
        // A quarter of the way across lies in the blue first half of page one; on page two the
        // same point must be white.
        Assert.Equal(Color.Blue.ToArgb(), one.GetPixel(one.Width / 4, one.Height / 2).ToArgb());

        Key(p, Keys.PageDown);
        Assert.True(Ui.Until(() => Page(view) != one), "the next page was not drawn");
        Assert.Equal("Page 2 of 2", p.PageText);
        var two = Page(view)!;
        Assert.Equal(Color.White.ToArgb(), two.GetPixel(two.Width / 4, two.Height / 2).ToArgb());
        // Right on the last page must stay on page two.
        Key(p, Keys.Right);
        Assert.Equal("Page 2 of 2", p.PageText);
        Key(p, Keys.Left);
        Assert.True(Ui.Until(() => p.PageText == "Page 1 of 2" && Page(view) != two));   // drawn, so it can't land after the resize's

        // Widening the window must redraw the page at twice the new view width.
        p.Width += 100;
        Assert.True(Ui.Until(() => Page(view)!.Width == view.Width * 2 && Page(view)!.Width != width), "not redrawn at the new width");
    });

    [Fact]
    public void Several_files_show_as_cards_without_the_missing_ones() => Ui.Run(() =>
    {
        var dir = Ui.Folder("a.txt", "b.txt", "c.txt");
        // gone.txt is never created and must get no card; the other three keep their order.
        string[] files = [.. new[] { "a.txt", "gone.txt", "b.txt", "c.txt" }.Select(f => Path.Combine(dir, f))];
        using var dock = new DockForm(null);
        var p = Show(dock, files);
        Assert.True(p.IsGrid);
        var cards = View(p).Controls.Cast<Control>().ToList();
        Assert.Equal(["a.txt", "b.txt", "c.txt"], cards.Select(c => c.Controls.OfType<Label>().Single().Text));

        // Clicking a card shows that file alone, with ‹ All offered to go back to the grid.
        Click(cards[1]);
        Assert.False(p.IsGrid);
        Assert.Equal("b.txt", Assert.IsType<TextBox>(View(p)).Text);
        var all = Btn(p, "‹ All");
        Assert.True(all.Visible);
        all.PerformClick();
        Assert.True(p.IsGrid);
        Assert.Equal(3, View(p).Controls.Count);

        // Once every file is deleted, showing them must open no preview at all.
        foreach (var f in files.Where(File.Exists)) File.Delete(f);
        Show(dock, files);
        Assert.Null(dock.Preview);
    });

    [Fact]
    public void A_card_dragged_onto_the_dock_brings_its_own_file_only() => Ui.Run(() =>
    {
        var dir = Ui.Folder("a.txt", "b.txt");
        // AutoHide is off so the dock stays up while the pointer travels.
        Prefs.S.AutoHide = false;
        using var dock = new DockForm(null);
        dock.Show();
        var card = View(Show(dock, Path.Combine(dir, "a.txt"), Path.Combine(dir, "b.txt"))).Controls[1];
        // From the centre of the second card to just above the dock's bottom edge, in screen
        // coordinates.
        Point from = card.PointToScreen(new Point(card.Width / 2, card.Height / 2)), to = dock.PointToScreen(new Point(dock.Width / 2, dock.Height - 4));
        // a user's drag, through the display: Mono's drag and drop follows the real pointer
        using var hand = System.Diagnostics.Process.Start("xdotool", $"mousemove {from.X} {from.Y} mousedown 1 sleep 0.2 mousemove {from.X + 20} {from.Y} " +
            $"sleep 0.2 mousemove {to.X} {to.Y - 10} sleep 0.2 mousemove {to.X} {to.Y} sleep 0.3 mouseup 1");
        // Waits up to 10000 for the pointer process to end and something to be kept; only b.txt,
        // the dragged card's file, may arrive.
        Assert.True(Ui.Until(() => hand.HasExited && Store.Kept.Count > 0, 10000));
        Assert.Equal([Path.Combine(dir, "b.txt")], Store.Kept);
    });

    [Fact]
    public void The_resize_arrow_shows_on_the_rim_only() => Ui.Run(() =>
    {
        using var dock = new DockForm(null);
        var p = Show(dock, Path.Combine(Ui.Folder("a.txt"), "a.txt"));
        // WndProc is protected; the message is sent after the real cursor moves, so the form sets
        // its cursor from the pointer position.
        var wndProc = typeof(Control).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        Cursor Move(int x, int y)
        {
            Cursor.Position = p.PointToScreen(new Point(x, y));
            wndProc.Invoke(p, [Message.Create(p.Handle, 0x200, IntPtr.Zero, IntPtr.Zero)]);
            return p.Cursor;
        }
        // One pixel in from the left side counts as rim; the centre does not.
        Assert.Equal(Cursors.SizeWE, Move(1, p.Height / 2));
        Assert.Equal(Cursors.Default, Move(p.Width / 2, p.Height / 2));
    });

    [Fact]
    public void Quick_look_opens_large_and_keeps_no_size() => Ui.Run(() =>
    {
        var file = Path.Combine(Ui.Folder("a.txt"), "a.txt");
        using var dock = new DockForm(null);
        QuickLook.Show(dock, [file]);
        var ql = Application.OpenForms.OfType<PreviewForm>().Single();
        var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
        Assert.True(ql.Visible);
        // Each side is trimmed by a twelfth of the width and a fourteenth of the height: a
        // 1920×1080 area loses 160 and 77 on each side.
        Assert.Equal(Rectangle.Inflate(screen, -screen.Width / 12, -screen.Height / 14), ql.Bounds);
        Assert.Equal("a.txt", Assert.IsType<TextBox>(View(ql)).Text);

        // MovedOrSized is private; calling it on Quick Look must store no preview size.
        var sized = typeof(PreviewForm).GetMethod("MovedOrSized", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        sized.Invoke(ql, null);
        Assert.Equal(0, Prefs.S.PreviewW);
        var p = Show(dock, file);
        Assert.NotSame(ql, p);
        // A resized ordinary preview passes its size on to the next one, even after Close.
        p.Size = new Size(p.P(400), p.P(350));
        sized.Invoke(p, null);
        p.Close();
        Assert.Equal(new Size(p.P(400), p.P(350)), Show(dock, file).Size);
    });
}
