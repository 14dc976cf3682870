/*
 * Checks the context menus that Menus.ForItems builds for kept files, folders, group items,
 * missing paths and multiple selections. Item texts are compared, and items are clicked through
 * PerformClick. Answer fills in the question dialog that some items open, before the click that
 * would otherwise block. After each action the test checks Store, Groups, Tags, Prefs.S after
 * Prefs.Load, the clipboard, and how often AfterChange was called.
 */
namespace ElveFen.Tests;

public class MenuTests
{
    // Answers the next question (Ask.Text / Ask.Tag) as a user would: its text box, its colour, OK.
    internal static void Answer(string text, int colour = 0)
    {
        // The timer ticks on the UI thread while the dialog's modal loop pumps messages, so it can
        // fill in and accept the dialog that PerformClick is waiting on.
        var t = new System.Windows.Forms.Timer { Interval = 50 };
        t.Tick += (_, _) =>
        {
            // The first open form with an AcceptButton is taken as the question; until one
            // appears, the tick returns and tries again.
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.AcceptButton != null) is not { } f) return;
            t.Dispose();
            // Every text box gets the text and every combo box the colour index, and then OK is
            // pressed.
            foreach (var c in All(f)) { if (c is TextBox b) b.Text = text; if (c is ComboBox cb) cb.SelectedIndex = colour; }
            f.AcceptButton!.PerformClick();
        };
        t.Start();
    }

    /// <summary>
    /// All descendants, each child listed before its own children.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>
    /// Searches depth first through submenus; the first item whose text matches exactly wins, or
    /// null when none does.
    /// </summary>
    static ToolStripMenuItem? Find(ToolStripItemCollection items, string text) =>
        items.OfType<ToolStripMenuItem>().Select(i => i.Text == text ? i : Find(i.DropDownItems, text)).FirstOrDefault(i => i != null);

    internal static void Pick(ToolStrip m, string text) => Find(m.Items, text)!.PerformClick();

    static string[] Texts(ToolStrip m) => m.Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToArray();

    [Fact]
    public void The_menu_offers_what_fits_the_items() => Ui.Run(() =>
    {
        var dir = Ui.Folder("a.txt", "b.txt", "sub/");
        string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.txt"), sub = Path.Combine(dir, "sub"), gone = Path.Combine(dir, "gone.txt");
        Prefs.S.Kept.AddRange([a, gone]);
        using var dock = new DockForm(null);
        ContextMenuStrip Menu(string p, string? group = null) => Menus.ForItems(dock, [p], new() { GroupId = group, Owner = dock });
        var file = Menu(a);
        // A kept file gets the full list with Remove from Dock; the folder below is not kept, so
        // it is offered Keep in Dock and loses the file-only entries.
        Assert.Equal(["Open", "Open With", "Quick Look", "Show in File Explorer", "Share", "Tags", "Copy", "Copy Path",
                      "Remove from Dock", "New Group from Items…", "Add Separator"], Texts(file));
        Assert.Equal(["Other…"], Texts(Find(file.Items, "Open With")!.DropDown));
        // Share lists fixed targets and ends with Copy File and More….
        Assert.Equal(["WhatsApp", "Outlook", "Veil", "Copy File", "More…"], Texts(Find(file.Items, "Share")!.DropDown));
        Assert.Equal(["Open", "Show in File Explorer", "Tags", "Copy", "Copy Path", "Keep in Dock", "New Group from Items…"], Texts(Menu(sub)));
        // b is not kept, so Keep in Dock appears; inside a group, Remove from Group replaces the
        // entries for new groups and separators.
        Assert.Equal(["Open", "Open With", "Quick Look", "Show in File Explorer", "Share", "Tags", "Copy", "Copy Path",
                      "Keep in Dock", "Remove from Group"], Texts(Menu(b, "g")));
        // A missing path keeps only the entries that need no file.
        Assert.Equal(["Tags", "Copy Path", "Remove from Dock", "New Group from Items…", "Add Separator"], Texts(Menu(gone)));
    });

    [Fact]
    public void Each_item_does_its_call_then_the_context_and_the_dock_follow() => Ui.Run(() =>
    {
        var dir = Ui.Folder("a.txt", "b.txt", "sub/");
        string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.txt"), sub = Path.Combine(dir, "sub");
        Prefs.S.Kept.AddRange([a, b]);
        Prefs.S.Groups["g"] = new GroupData { Name = "G", Items = [b, sub] };
        using var dock = new DockForm(null);
        int changes = 0;
        // Every pick passes the same AfterChange, so the final count shows which actions report a
        // change.
        void Do(string p, string item, string? group = null) =>
            Pick(Menus.ForItems(dock, [p], new() { GroupId = group, Owner = dock, AfterChange = () => changes++ }), item);
        Do(a, "Add Separator");
        // The separator is inserted right after a.
        Assert.True(Items.IsSeparator(Store.Kept[1]));
        Do(a, "Remove from Dock");
        Do(sub, "Keep in Dock", "g");
        Do(sub, "Remove from Group", "g");
        Do(b, "Copy Path");
        // Five picks give five changes, Copy Path included.
        Assert.Equal(5, changes);
        Assert.Equal(b, Clipboard.GetText());
        Prefs.Load();
        // Kept goes a,b → a,sep,b → sep,b → sep,b,sub, so the separator leads after reload.
        Assert.True(Items.IsSeparator(Store.Kept[0]));
        Assert.Equal([b, sub], Store.Kept.Skip(1));
        Assert.Equal([b], Groups.Get("g")!.Items);
        Assert.Equal(Store.Kept, dock.TileRects().Select(t => t.Item1));
    });

    [Fact]
    public void Tags_toggle_on_every_item_new_ones_join_and_clear_takes_them_off() => Ui.Run(() =>
    {
        var dir = Ui.Folder("a.txt", "b.txt");
        string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.txt");
        // Only a starts with Red, so Red stays unchecked for the pair until both items carry it.
        Tags.Toggle([a], "Red");
        using var dock = new DockForm(null);
        ContextMenuStrip Menu() => Menus.ForItems(dock, [a, b], new() { Owner = dock });
        Assert.False(Find(Menu().Items, "Red")!.Checked);
        Pick(Menu(), "Red");
        Assert.True(Find(Menu().Items, "Red")!.Checked);
        // b's dots must now show the colour at index 1 of Tags.Colours.
        Assert.Equal([Tags.Colours[1]], Tags.Dots(b));
        // A second pick takes Red off both items, which leaves no tags at all.
        Pick(Menu(), "Red");
        Assert.Empty(Prefs.S.Tags);

        // A blank name makes no tag; Work is then made with colour index 5 and put on both items.
        Answer("  ");
        Pick(Menu(), "New Tag…");
        Assert.Empty(Prefs.S.Tags);
        Answer("Work", 5);
        Pick(Menu(), "New Tag…");
        Pick(Menu(), "Yellow");
        // New tags are listed after the colour names (minus the first), followed by New Tag… and
        // Clear.
        Assert.Equal([.. Tags.ColourNames.Skip(1), "Work", "New Tag…", "Clear"], Texts(Find(Menu().Items, "Tags")!.DropDown));
        Assert.True(Find(Menu().Items, "Work")!.Checked);
        Assert.Equal([Tags.Colours[5], Tags.Colours[3]], Tags.Dots(b));
        // Clear removes every tag from the items, yet Work's colour survives the reload.
        Pick(Menu(), "Clear");
        Assert.Empty(Tags.Dots(a));
        Prefs.Load();
        Assert.Empty(Prefs.S.Tags);
        Assert.Equal(5, Tags.ColourOf("Work"));
    });

    [Fact]
    public void Copy_files_puts_the_file_list_on_the_clipboard() => Ui.Run(() =>
    {
        var dir = Ui.Folder("a.txt", "b.txt");
        string[] files = [Path.Combine(dir, "a.txt"), Path.Combine(dir, "b.txt")];
        Clipboard.Clear();
        using var dock = new DockForm(null);
        Pick(Menus.ForItems(dock, [.. files], new() { Owner = dock }), "Copy Files");
        // The clipboard holds the paths in selection order, and a notice starting with "Copied."
        // is visible.
        Assert.Equal(files, Clipboard.GetFileDropList().Cast<string>());
        Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Visible && f.Controls.OfType<Label>().Any(l => l.Text.StartsWith("Copied.")));
    });
}
