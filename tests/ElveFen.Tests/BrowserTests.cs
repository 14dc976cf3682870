using System.Reflection;

namespace ElveFen.Tests;

public class BrowserTests
{
    /// <summary>
    /// Non-public instance members, to reach the protected handlers and private fields the tests
    /// drive.
    /// </summary>
    const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;

    // the keys a user presses, as the window's own key handling gets them
    static void Key(BrowserForm b, Keys k) => typeof(BrowserForm).GetMethod("ProcessCmdKey", Own)!.Invoke(b, [new Message(), k]);
    /// <summary>
    /// Calls OnKeyDown directly, so the box's KeyDown handlers run without a real key message.
    /// </summary>
    static void Press(TextBox box, Keys k) => typeof(Control).GetMethod("OnKeyDown", Own)!.Invoke(box, [new KeyEventArgs(k)]);

    // the rows of a column as drawn, top to bottom
    static List<string> Names(BrowserForm b, int col)
    {
        // Reads the private _cols list and each row's Rows and Name fields by name; renaming any
        // of them breaks these tests.
        var c = ((System.Collections.IList)typeof(BrowserForm).GetField("_cols", Own)!.GetValue(b)!)[col]!;
        var rows = (System.Collections.IEnumerable)c.GetType().GetField("Rows")!.GetValue(c)!;
        return rows.Cast<object>().Select(r => (string)r.GetType().GetField("Name")!.GetValue(r)!).ToList();
    }

    /// <summary>
    /// Waits for the index to finish with exactly this many items; the actual count is the failure
    /// message.
    /// </summary>
    static void Indexed(int count) =>
        Assert.True(Ui.Until(() => !SearchIndex.Shared.Building && SearchIndex.Shared.Count == count), SearchIndex.Shared.Count.ToString());

    [Fact]
    public void A_folder_tile_lists_the_folder_without_hidden_names_and_the_keys_drill_in_and_back() => Ui.Run(() =>
    {
        // Eight entries, yet only sub and b.txt should be listed; the rest are names the browser
        // hides.
        var dir = Ui.Folder("b.txt", "sub/", "sub/in.txt", "~$b.docx", "._b.txt", ".DS_Store", "desktop.ini", ".hidden");
        Prefs.S.Kept.Add(dir);
        var dock = new DockForm(null);
        dock.Show();
        dock.ClickTile(dir);
        var b = dock.Browser!;
        b.Activate();                             // as a click in it does
        Assert.True(Ui.Until(() => b.ColumnRows(0) == 2));
        Assert.Equal(["sub", "b.txt"], Names(b, 0));

        Key(b, Keys.Down);                        // the folder row is chosen and opens beside
        Assert.True(Ui.Until(() => b.ColumnRows(1) == 1));
        Key(b, Keys.Right);
        Key(b, Keys.Left);
        // Right moves into the folder, Left back out, which drops the column beside.
        Assert.Equal(1, b.ColumnCount);
        Key(b, Keys.Down);                        // a file shows its preview, and the keys stay with the columns
        Assert.True(Ui.Until(() => dock.Preview is { Visible: true }));
        Assert.True(Ui.Until(() => b.Focused));
        // Escape closes the browser altogether.
        Key(b, Keys.Escape);
        Assert.Null(dock.Browser);
    });

    [Fact]
    public void A_double_click_on_an_app_starts_it_once() => Ui.Run(() =>
    {
        var dir = Ui.Folder();
        var app = Path.Combine(dir, "run.bat");
        // Each run appends one line to run.bat.ran, so the line count is the number of starts.
        File.WriteAllText(app, "#!/bin/sh\necho x >> \"$0.ran\"\n");
        // Only an executable file is started as an app.
        System.Diagnostics.Process.Start("chmod", $"+x \"{app}\"").WaitForExit();
        var dock = new DockForm(null);
        dock.OpenBrowser(dir, dock.Bounds, dock.Bounds);
        var b = dock.Browser!;
        Assert.True(Ui.Until(() => b.ColumnRows(0) == 1));
        // Client-space rectangle of the first row of the first column; the clicks land in its
        // middle.
        var row = b.RectangleToClient((Rectangle)typeof(BrowserForm).GetMethod("RowScreenRect", Own)!.Invoke(b, [0, 0])!);
        MouseEventArgs At(int clicks) => new(MouseButtons.Left, clicks, row.X + row.Width / 2, row.Y + row.Height / 2, 0);
        // as Mono hands on a double-click: the second press, the double-click, then its release
        foreach (var (on, clicks) in new[] { ("OnMouseDown", 1), ("OnMouseUp", 1), ("OnMouseDown", 2), ("OnMouseDoubleClick", 2), ("OnMouseUp", 2) })
            GroupTests.Raise(b, on, At(clicks));
        Assert.True(Ui.Until(() => File.Exists(app + ".ran")));
        // Waits a full second so a late second start would have time to add its line.
        Ui.Until(() => false, 1000);
        Assert.Single(File.ReadAllLines(app + ".ran"));
    });

    [Fact]
    public void Ctrl_Alt_1_to_7_sort_by_each_key_kept_in_prefs_with_folders_on_top() => Ui.Run(() =>
    {
        var dir = Ui.Folder("a.txt", "b.png", "c.md", "z/");
        void Set(string n, int size, int written, int opened)
        {
            var p = Path.Combine(dir, n);
            File.WriteAllText(p, new string('x', size));
            File.SetLastWriteTime(p, new DateTime(written, 1, 1));
            File.SetLastAccessTime(p, new DateTime(opened, 1, 1));
        }
        // Values chosen so every key gives its own order: sizes 1, 10, 3 give b.png, c.md, a.txt
        // largest first; write years 2003, 2001, 2002 give a.txt, c.md, b.png newest first.
        Set("a.txt", 1, 2003, 2002); Set("b.png", 10, 2001, 2003); Set("c.md", 3, 2002, 2001);
        // c.md and a.txt are tagged, b.png is not, so b.png ends last under Tags.
        Prefs.S.Tags[Path.Combine(dir, "c.md")] = ["Blue"];
        Prefs.S.Tags[Path.Combine(dir, "a.txt")] = ["Red"];
        var dock = new DockForm(null);
        dock.OpenBrowser(dir, dock.Bounds, dock.Bounds);
        var b = dock.Browser!;
        Assert.True(Ui.Until(() => b.ColumnRows(0) == 4));
        string[] want =
        [
            "z a.txt b.png c.md",   // Name
            "z c.md b.png a.txt",   // Kind
            "z b.png a.txt c.md",   // Date Last Opened
            "z a.txt c.md b.png",   // Date Modified
            "z a.txt c.md b.png",   // Date Created (Mono reads it from the write time)
            "z b.png c.md a.txt",   // Size
            "z c.md a.txt b.png",   // Tags: tagged first, by tag
        ];
        for (int i = 0; i < 7; i++)
        {
            // D1 + i walks Ctrl+Alt+1 through Ctrl+Alt+7.
            Key(b, Keys.Control | Keys.Alt | (Keys.D1 + i));
            Assert.Equal(want[i], string.Join(" ", Names(b, 0)));
        }
        // Reloading shows the last choice, Tags, was saved.
        Prefs.Load();
        Assert.Equal("tags", Prefs.S.SortBy);

        // With folders no longer on top, z sorts by size among the files.
        Prefs.S.FoldersOnTop = false;
        Key(b, Keys.Control | Keys.Alt | Keys.D6);
        Assert.Equal("b.png c.md a.txt z", string.Join(" ", Names(b, 0)));
    });

    [Fact]
    public void Typing_in_the_search_box_opens_the_results_beside_it_and_Down_and_Enter_reach_them() => Ui.Run(() =>
    {
        var dir = Ui.Folder("Alpha/", "Alpha/alpha plan.txt", "beta.txt");
        var dock = new DockForm(null);
        dock.Show();
        Store.Append([dir]);                       // keeping an item lists it again
        // Four items: the kept folder, Alpha, alpha plan.txt and beta.txt.
        Indexed(4);

        dock.SearchBox.Focus();
        dock.SearchBox.Text = "al";
        var b = dock.Browser!;
        Assert.True(b.IsSearch);
        // "al" matches Alpha and alpha plan.txt; "al pl" must match both words, leaving only the
        // plan.
        Assert.True(Ui.Until(() => b.ColumnRows(0) == 2));
        Assert.True(dock.SearchBox.Focused);       // the results open beside, the typing stays in the box
        dock.SearchBox.Text = "al pl";
        Assert.True(Ui.Until(() => b.ColumnRows(0) == 1));
        dock.SearchBox.Text = "al";
        Assert.True(Ui.Until(() => b.ColumnRows(0) == 2));

        // Down in the box hands focus to the results.
        Press(dock.SearchBox, Keys.Down);
        Assert.True(b.Focused);
        Press(dock.SearchBox, Keys.Enter);         // the first, a folder, opens beside the results
        Assert.True(Ui.Until(() => b.ColumnRows(1) == 1));
        // Emptying the box closes the results.
        dock.SearchBox.Text = "";
        Assert.Null(dock.Browser);
    });

    [Fact]
    public void Search_ranks_name_starts_then_words_inside_with_folders_first_and_folds_accents_and_case() => Ui.Run(() =>
    {
        var dir = Ui.Folder("Reports/", "Report final.txt", "annual report.doc", "final-report.txt", "xreportx.txt", "Rapport.txt", "Résumé.txt");
        Prefs.S.Groups["g"] = new GroupData { Name = "G" };
        Groups.Add("g", [dir]);                    // a group's item, with what is under it
        // Eight items: the folder itself and its seven entries.
        Indexed(8);
        using var owner = new Form();
        // Reading Handle creates the window handle of the form given to Search.
        _ = owner.Handle;
        string Find(string q)
        {
            string? got = null;
            SearchIndex.Shared.Search(owner, q, (items, _) => got = string.Join(" | ", items.Select(i => i.Name)));
            Ui.Until(() => got != null);
            return got!;
        }
        // Folder first, then names starting with the word, then whole words inside, then the word
        // inside another; Rapport doesn't match.
        Assert.Equal("Reports | Report final.txt | annual report.doc | final-report.txt | xreportx.txt", Find("report"));
        Assert.Equal("Report final.txt | final-report.txt", Find("FINAL report"));
        Assert.Equal("Résumé.txt", Find("resume"));
        Assert.Equal("Résumé.txt", Find("RÉSUMÉ"));
        // Every word must match, so zzz empties the results.
        Assert.Equal("", Find("report zzz"));
    });

    [Fact]
    public void The_saved_list_is_read_back_by_a_new_start() => Ui.Run(() =>
    {
        var dir = Ui.Folder("sub/", "sub/a.txt", "b.txt");
        Store.Append([dir]);
        Indexed(4);
        Prefs.S.Kept.Clear();                      // the new start's own rebuild then finds nothing
        using var owner = new Form();
        _ = owner.Handle;
        // A second index stands in for a new start of the app.
        var next = new SearchIndex();
        int first = -1;
        List<SearchIndex.Item>? sub = null;
        next.Changed += () =>
        {
            // Only the first Changed counts; later rebuilds would overwrite the measured count.
            if (first >= 0) return;
            first = next.Count;
            next.Search(owner, "sub", (items, _) => sub = items);
        };
        next.LoadSaved();
        Assert.True(Ui.Until(() => sub != null));
        // Four saved items: the folder, sub, sub/a.txt and b.txt.
        Assert.Equal(4, first);
        Assert.True(sub!.Single().IsFolder);
    });
}
