/*
 * Opens the settings form from a shown dock and changes its controls one by one. The dock and
 * Prefs.S must follow at once, and Prefs.Load must read the same values back. At finds a row's
 * control by its label text passed through L.T, so lookups work in either language. Further tests
 * cover the language switch that reopens the form, Reset, loading with no file or a broken one,
 * range limits on Prefs values, Arabic coverage for every word, and the choice of count forms.
 */
using System.Text.RegularExpressions;
using Valnovik.Common;

namespace ElveFen.Tests;

public class SettingsTests
{
    static DockForm Open(out SettingsForm f)
    {
        // The dock is shown before OpenSettings; Single fails if more than one settings form is
        // open.
        var dock = new DockForm(null);
        dock.Show();
        dock.OpenSettings();
        f = Application.OpenForms.OfType<SettingsForm>().Single();
        return dock;
    }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    // The control on the row that the label names.
    static Control At(Form f, string label)
    {
        // Returns the control in column 1 of the row whose first label matches the translated
        // text.
        var t = f.Controls.OfType<TableLayoutPanel>().Single();
        return t.GetControlFromPosition(1, t.GetRow(t.Controls.OfType<Label>().First(l => l.Text == L.T(label))))!;
    }

    /// <summary>
    /// The track bar is the first child of a slider row's control.
    /// </summary>
    static TrackBar Slider(Form f, string label) => (TrackBar)At(f, label).Controls[0];
    static T Named<T>(Form f, string text) where T : Control => All(f).OfType<T>().First(c => c.Text == L.T(text));

    [Fact]
    public void Each_row_applies_at_once_and_is_saved() => Ui.Run(() =>
    {
        var dir = Ui.Folder("a.txt");
        Prefs.S.Kept.Add(dir);
        // Login starts off, so the checkbox must start unchecked.
        Login.Set(false);
        var dock = Open(out var f);
        var wa = Screen.PrimaryScreen!.WorkingArea;

        ((ComboBox)At(f, "Position on screen")).SelectedIndex = (int)DockEdge.Left;
        Assert.Equal(DockEdge.Left, dock.Edge);
        // On the left edge, the dock sits nearer the left side of the working area.
        Assert.True(dock.Left - wa.Left < wa.Right - dock.Right);
        int w = dock.Width;
        // Sliders hold hundredths: 130 saves Size 1.3, 40 Opacity 0.4, 50 and 60 delays of 0.5 and
        // 0.6, and 200 a hide delay of 2.0.
        Slider(f, "Size").Value = 130;
        Assert.True(dock.Width > w);
        Slider(f, "Opacity").Value = 40;
        Assert.Equal(0.4, dock.Opacity, 2);
        int h = dock.Height;
        Named<CheckBox>(f, "Search box at the start of the dock").Checked = false;
        // Dropping the search box must shorten the dock.
        Assert.True(dock.Height < h);
        Named<CheckBox>(f, "Show folders open in File Explorer").Checked = false;
        Named<CheckBox>(f, "Preview a file when it is clicked").Checked = false;
        Slider(f, "Show after (outer edge)").Value = 50;
        Slider(f, "Show after (between screens)").Value = 60;
        Slider(f, "Hide after").Value = 200;

        var login = Named<CheckBox>(f, "Start ElveFen at login");
        Assert.False(login.Checked);
        login.Checked = true;
        Assert.True(Login.IsOn);
        login.Checked = false;
        Assert.False(Login.IsOn);

        // The index status is the label that shares a flow panel with a button.
        var index = All(f).OfType<Label>().First(l => l.Parent is FlowLayoutPanel && l.Parent.Controls.OfType<Button>().Any());
        // The folder and a.txt make 2 entries; once b.txt is written, Rebuild Now must report 3.
        Assert.True(Ui.Until(() => index.Text.StartsWith("2 folders and files · updated ")), index.Text);
        File.WriteAllText(Path.Combine(dir, "b.txt"), "");
        Named<Button>(f, "Rebuild Now").PerformClick();
        Assert.True(Ui.Until(() => index.Text.StartsWith("3 ")), index.Text);

        // Turning Auto-hide off must show a hidden dock at once, and later ticks with the pointer
        // at the corner must not hide it.
        dock.Hide();
        Named<CheckBox>(f, "Auto-hide").Checked = false;
        Assert.True(dock.Visible);
        Named<Button>(f, "Close").PerformClick();
        Assert.True(Ui.Until(() => f.IsDisposed));
        dock.Tick(DateTime.Now, Point.Empty);
        dock.Tick(DateTime.Now.AddMinutes(1), Point.Empty);
        Assert.True(dock.Visible);

        Prefs.Load();
        var s = Prefs.S;
        Assert.Equal(("Left", 1.3, 0.4, false, false, false, false), (s.Edge, s.Size, s.Opacity, s.AutoHide, s.ShowSearch, s.ShowOpenFolders, s.ShowPreviews));
        Assert.Equal((0.5, 0.6, 2.0), (s.RevealDelay, s.SeamDelay, s.HideDelay));
        // Settings rows must leave the kept items unchanged.
        Assert.Equal([dir], s.Kept);
    });

    [Fact]
    public void Arabic_switches_the_words_and_mirrors_the_dock_and_the_settings() => Ui.Run(() =>
    {
        var dir = Ui.Folder("a.txt", "b.txt");
        Prefs.S.Kept.AddRange([Path.Combine(dir, "a.txt"), Path.Combine(dir, "b.txt")]);
        Prefs.S.Edge = "Bottom";
        var dock = Open(out var f);
        // X positions of the tiles in order; on the bottom edge the first is left of the second
        // until Arabic mirrors them.
        int[] X() => dock.TileRects().Select(t => t.Item2.X).ToArray();
        Assert.True(X()[0] < X()[1]);

        ((ComboBox)At(f, "Language")).SelectedIndex = 1;
        // A language change closes the form and opens a new one; Ui.Until waits for both.
        Assert.True(Ui.Until(() => f.IsDisposed && Application.OpenForms.OfType<SettingsForm>().Any()));
        var ar = Application.OpenForms.OfType<SettingsForm>().Single();
        Assert.Equal(("ar", true), (Prefs.S.Lang, L.Ar));
        Assert.Equal("إعدادات ElveFen", ar.Text);
        Assert.Equal((RightToLeft.Yes, true), (ar.RightToLeft, ar.RightToLeftLayout));
        Assert.True(X()[0] > X()[1]);

        ((ComboBox)At(ar, "Language")).SelectedIndex = 0;
        Assert.True(Ui.Until(() => ar.IsDisposed && Application.OpenForms.OfType<SettingsForm>().Any()));
        Assert.Equal(("en", false), (Prefs.S.Lang, L.Ar));
        Assert.True(X()[0] < X()[1]);
    });

    [Fact]
    public void Reset_brings_the_settings_back_and_keeps_items_groups_and_tags() => Ui.Run(() =>
    {
        var dir = Ui.Folder("a.txt");
        Prefs.S.Kept.AddRange([dir, "group:g"]);
        Prefs.S.Groups["g"] = new GroupData { Name = "G", Items = [dir] };
        Prefs.S.Tags[dir] = ["Red"];
        (Prefs.S.Size, Prefs.S.Edge, Prefs.S.AutoHide, Prefs.S.Lang) = (1.3, "Top", false, "ar");
        // L.Init switches the live words to match the saved Lang before the form opens.
        L.Init("ar");
        Login.Set(false);
        var dock = Open(out var f);

        // Reset restores size, edge, auto-hide and English and turns login on, while items, groups
        // and tags stay as they were.
        Named<Button>(f, "Reset to Defaults").PerformClick();
        Prefs.Load();
        Assert.Equal((1.0, "Right", true, "en"), (Prefs.S.Size, Prefs.S.Edge, Prefs.S.AutoHide, Prefs.S.Lang));
        Assert.Equal(DockEdge.Right, dock.Edge);
        Assert.Equal((false, RightToLeft.No), (L.Ar, f.RightToLeft));
        Assert.Equal("English", ((ComboBox)At(f, "Language")).Text);
        Assert.True(Login.IsOn);
        Assert.Equal([dir, "group:g"], Prefs.S.Kept);
        Assert.Equal([dir], Prefs.S.Groups["g"].Items);
        Assert.Equal(["Red"], Prefs.S.Tags[dir]);
    });

    [Fact]
    public void Prefs_start_from_defaults_without_a_file_and_read_back_what_was_saved() => Ui.Run(() =>
    {
        // With the file deleted, Load gives defaults whatever was set in memory; a file that is
        // not JSON does the same.
        var file = Path.Combine(AppPaths.ForCurrentUser(Program.Product).LocalDataDir, "prefs.json");
        File.Delete(file);
        Prefs.S.Size = 1.2;
        Prefs.Load();
        Assert.Equal((1.0, false, 0), (Prefs.S.Size, Prefs.S.LoginAsked, Prefs.S.Kept.Count));
        File.WriteAllText(file, "{ not json");
        Prefs.S.Size = 1.2;
        Prefs.Load();
        Assert.Equal(1.0, Prefs.S.Size);

        int told = 0;
        Action count = () => told++;
        // Save(false) writes without raising Changed, so only the plain Save is counted.
        Prefs.Changed += count;
        (Prefs.S.Edge, Prefs.S.Opacity, Prefs.S.LoginAsked) = ("Top", 0.5, true);
        Prefs.S.Kept.Add("x");
        Prefs.Save(false);
        Prefs.Save();
        Prefs.Changed -= count;
        Assert.Equal(1, told);
        // A fresh object before Load proves the values come from the file.
        Prefs.S = new();
        Prefs.Load();
        Assert.Equal((DockEdge.Top, 0.5, true), (Prefs.Edge, Prefs.Opacity, Prefs.S.LoginAsked));
        Assert.Equal(["x"], Prefs.S.Kept);

        (Prefs.S.Edge, Prefs.S.Size, Prefs.S.Opacity, Prefs.S.HideDelay) = ("Middle", 5, 0, 0);
        // The Prefs properties keep values in range: an unknown edge reads as Right, size 5 as
        // 1.3, opacity 0 as 0.3, and hide delay 0 as 0.1.
        Assert.Equal((DockEdge.Right, 1.3, 0.3, 0.1), (Prefs.Edge, Prefs.Size, Prefs.Opacity, Prefs.HideDelay));
    });

    [Fact]
    public void Every_word_on_screen_has_its_Arabic() => Ui.Run(() =>
    {
        // Walks up from the build output to the folder that holds the solution file.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "ElveFen.slnx"))) root = Path.GetDirectoryName(root)!;
        var calls = new List<(string Kind, string Text)>();
        // Collects every string literal given to L.T, L.F or L.Count in the sources, allowing a
        // non-string first argument, plus Count's second literal.
        foreach (var src in Directory.GetFiles(Path.Combine(root, "src"), "*.cs", SearchOption.AllDirectories))
            foreach (Match m in Regex.Matches(File.ReadAllText(src), @"L\.(T|F|Count)\((?:[^,()""]+,\s*)?""([^""]*)""(?:,\s*""([^""]*)"")?"))
                calls.AddRange(m.Groups.Cast<Group>().Skip(2).Where(g => g.Success).Select(g => (m.Groups[1].Value, g.Value)));
        // Tag colour names are checked too.
        var words = calls.Select(c => c.Text).Concat(Tags.ColourNames).Distinct().ToList();
        Assert.Contains("{0} files", words);
        Assert.Contains("Settings…", words);
        List<(string, string)> Shown() => words.Select(w => (w, L.T(w)))
            .Concat(Enum.GetValues<SortKey>().Select(k => (k.ToString(), BrowserForm.SortTitle(k))))
            .Concat(Enum.GetValues<DockEdge>().Select(e => (e.ToString(), e.Title()))).ToList();
        var en = Shown();
        L.Init("ar");
        // A word whose Arabic equals its English counts as missing; the two Shown lists pair up by
        // position.
        var missing = en.Zip(Shown(), (e, a) => e.Item2 == a.Item2 ? e.Item1 : null).Where(k => k != null).ToList();
        Assert.True(missing.Count == 0, "no Arabic for: " + string.Join(" / ", missing));

        // Sorted placeholders such as {0}, so each F text's Arabic must use the same set in any
        // order.
        string Holes(string s) => string.Join(",", Regex.Matches(s, @"\{\d\}").Cast<Match>().Select(m => m.Value).OrderBy(v => v));
        foreach (var (_, w) in calls.Where(c => c.Kind == "F"))
            Assert.True(Holes(w) == Holes(L.T(w)), w);
    });

    [Fact]
    public void Count_picks_the_form_for_the_number() => Ui.Run(() =>
    {
        // English uses the singular only for 1, and 0 takes the plural.
        Assert.Equal(["1 file", "0 files", "2 files"], new[] { 1, 0, 2 }.Select(n => L.Count(n, "{0} file", "{0} files")));
        L.Init("ar");
        // Arabic picks among several forms, and the choice goes beyond 100: 103 shares 3's form,
        // 111 shares 11's, and 102 shares 100's.
        var forms = new[] { 1, 2, 3, 10, 11, 99, 0, 100, 102, 103, 111 }.Select(n => L.Count(n, "{0} file", "{0} files"));
        Assert.Equal(["ملف واحد", "ملفان", "3 ملفات", "10 ملفات", "11 ملفًا", "99 ملفًا", "0 ملف", "100 ملف", "102 ملف", "103 ملفات", "111 ملفًا"], forms);
    });
}
