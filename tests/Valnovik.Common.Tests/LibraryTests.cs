/*
 * Tests the shared library: the feature catalog's checks, the ADVANCED window, the locked, support
 * and about dialogs, browser opening, right-to-left text boxes, reading shell-link files and
 * single-instance claims. Dialog tests go through Run, which answers each task dialog through
 * TaskDialog.Shown and closes each AdvancedWindow from a timer, recording their texts in order.
 * The module initializer points XDG_DATA_HOME at a new temp folder before any test runs.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Valnovik.Common;

namespace Valnovik.Common.Tests;

// One class, so the tests run one after another: they share the dialogs' hook and the display.
public class LibraryTests
{
    [ModuleInitializer]
    internal static void FreshDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "valnovik-tests-" + Guid.NewGuid().ToString("N"))).FullName);

    static readonly ProductInfo Product = new("Sample", "Sample", "sample", "1.0", "https://valnovik.example/buy/sample/");

    /// <summary>
    /// With no features passed, three defaults in two groups are used; any passed features replace
    /// them all.
    /// </summary>
    static AdvancedCatalog Catalog(params LockedFeature[] features) => new(Product, "More.", features.Length > 0 ? features :
        [new("pdf", "Export to PDF", "Saves a PDF.", "Sharing"), new("link", "Share by link", "Sends a link.", "Sharing"), new("themes", "Themes", "Picks colours.", "Looks")]);

    // Runs `show`, clicking in each task dialog the button that starts with the next of `clicks`
    // and closing each ADVANCED page; answers what each showed.
    static List<string> Run(Action show, params string[] clicks)
    {
        var seen = new List<string>();
        // The index is taken after adding, so the first page shown gets clicks[0]; ADVANCED
        // entries also use up an index, and too few clicks make the lookup throw.
        Action<TaskDialogPage, Button[]> click = (page, buttons) =>
        {
            seen.Add(page.Heading + "\n" + page.Text);
            buttons.First(b => b.Text.StartsWith(clicks[seen.Count - 1])).PerformClick();
        };
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        // Ticks arrive through the message loop that the shown dialogs run, checking every 50 ms
        // for an open AdvancedWindow.
        timer.Tick += (_, _) =>
        {
            foreach (var w in Application.OpenForms.OfType<AdvancedWindow>().ToList())
            {
                seen.Add("ADVANCED\n" + string.Join("\n", Texts(w)));
                w.Close();
            }
        };
        timer.Start();
        TaskDialog.Shown += click;
        try { show(); }
        finally { TaskDialog.Shown -= click; }
        return seen;
    }

    /// <summary>
    /// Depth first: each child's own text comes before the texts of its children.
    /// </summary>
    static IEnumerable<string> Texts(Control c) => c.Controls.Cast<Control>().SelectMany(x => Texts(x).Prepend(x.Text));

    [Fact]
    public void CatalogRefusesBadEntriesAndUnknownIds()
    {
        // Empty id, blank title, empty description and a repeated id each throw ArgumentException;
        // Get on an unknown id throws KeyNotFoundException.
        Assert.Throws<ArgumentException>(() => Catalog(new LockedFeature("", "T", "D")));
        Assert.Throws<ArgumentException>(() => Catalog(new LockedFeature("a", " ", "D")));
        Assert.Throws<ArgumentException>(() => Catalog(new LockedFeature("a", "T", "")));
        Assert.Throws<ArgumentException>(() => Catalog(new LockedFeature("a", "T", "D"), new LockedFeature("a", "U", "E")));
        Assert.Throws<KeyNotFoundException>(() => Catalog().Get("nope"));
    }

    [Fact]
    public void AdvancedWindowListsGroupsAndFeatures()
    {
        // Only the ADVANCED window shows; group names appear upper-cased, so Sharing is checked as
        // SHARING.
        var page = Assert.Single(Run(() => AdvancedWindow.ShowFor(null, Catalog())));
        foreach (var text in new[] { "SHARING", "LOOKS", "Export to PDF", "Share by link", "Themes", "Sends a link." }) Assert.Contains(text, page);
    }

    [Fact]
    public void DialogsActOnTheButtonClicked()
    {
        // No browser starts here, so reaching Browser.OpenBuy / OpenSupport shows its note with the address.
        var bought = Run(() => ValnovikDialogs.ShowLocked(null, Catalog(), "pdf"), "Buy", "OK");
        // bought[0] is the locked dialog and bought[1] the note that follows Buy; See everything
        // instead leaves ADVANCED as the second entry.
        Assert.StartsWith("Export to PDF is part of", bought[0]);
        Assert.Contains(Product.BuyUrl, bought[1]);
        Assert.StartsWith("ADVANCED", Run(() => ValnovikDialogs.ShowLocked(null, Catalog(), "pdf"), "See everything")[1]);
        Assert.Contains("/support-valnovik/", Run(() => ValnovikDialogs.ShowSupport(null, Product), "Support", "OK")[1]);
        // Not now and Close end the dialog with no further page, so one entry is seen.
        Assert.Single(Run(() => ValnovikDialogs.ShowSupport(null, Product), "Not now"));
        Assert.StartsWith("ADVANCED", Run(() => ValnovikDialogs.ShowAbout(null, Catalog(), "About."), "See everything")[1]);
        Assert.Single(Run(() => ValnovikDialogs.ShowAbout(null, Catalog(), "About."), "Close"));
    }

    [Fact]
    public void BrowserRefusesBareWordsAndNotesAFailedStart()
    {
        Assert.Throws<ArgumentException>(() => Browser.Open("valnovik"));
        var result = true;
        // Browser.Open answers false when the start fails, after its note shows the address.
        var note = Assert.Single(Run(() => result = Browser.Open("https://valnovik.example/x"), "OK"));
        Assert.False(result);
        Assert.Contains("https://valnovik.example/x", note);
    }

    [Fact]
    public void RtlTextFollowsWhatIsTyped()
    {
        using var box = new TextBox();
        RtlText.Follow(box);
        // Text opening with Arabic letters turns the box right-to-left; digits then Latin letters
        // turn it back.
        box.Text = "مرحبا 123";
        Assert.Equal(RightToLeft.Yes, box.RightToLeft);
        box.Text = "123 Hello";
        Assert.Equal(RightToLeft.No, box.RightToLeft);
    }

    [Fact]
    public void ShellLinkReadsTheTargetFromTheFile()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var target = Directory.CreateDirectory(Path.Combine(dir, "Target")).FullName;

        // Header with HasLinkTargetIDList | HasLinkInfo | HasRelativePath | IsUnicode, an empty ID list,
        // a LinkInfo holding `local` as its LocalBasePath, then the unicode relative path.
        string Write(string local)
        {
            var b = new List<byte>();
            b.AddRange(BitConverter.GetBytes(0x4C));
            b.AddRange(new byte[16]);
            b.AddRange(BitConverter.GetBytes(0x1 | 0x2 | 0x8 | 0x80));
            // The header opens with its own size, 0x4C; 0x4C - 24 zero-pads it after the 24 bytes
            // written so far: 4 for the size, 16 zero bytes and 4 for the flags.
            b.AddRange(new byte[0x4C - 24]);
            b.AddRange(new byte[] { 2, 0, 0, 0 }); // ID list: 2 bytes, just its terminator
            var path = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage).GetBytes(local + "\0");
            // The LinkInfo header is seven ints, 28 bytes: size, header size, flags, volume-id
            // offset, local base path offset, network offset and suffix offset; the path sits at
            // 28, and the one-byte suffix sits at 28 + path.Length, which already counts the
            // terminator.
            foreach (var v in new[] { 28 + path.Length + 1, 28, 1, 0, 28, 0, 28 + path.Length }) b.AddRange(BitConverter.GetBytes(v));
            b.AddRange(path);
            b.Add(0); // empty common path suffix
            b.AddRange(BitConverter.GetBytes((ushort)"..\\Target".Length));
            b.AddRange(Encoding.Unicode.GetBytes("..\\Target"));
            var lnk = Path.Combine(dir, "Links", Guid.NewGuid().ToString("N") + ".lnk");
            Directory.CreateDirectory(Path.GetDirectoryName(lnk)!);
            File.WriteAllBytes(lnk, b.ToArray());
            return lnk;
        }

        Assert.Equal(target, ShellLink.TargetOf(Write(target)));
        // A local path that does not exist here must still give the target, reached by the
        // relative path ..\Target from the Links folder.
        Assert.Equal(target, ShellLink.TargetOf(Write(@"C:\Users\someone\Target")));
        var cafe = Directory.CreateDirectory(Path.Combine(dir, "Café")).FullName;   // written in the system's code page, as Windows does
        Assert.Equal(cafe, ShellLink.TargetOf(Write(cafe)));
    }

    [Fact]
    public void SecondClaimAsksTheFirstToComeForward()
    {
        using var form = new Form();
        var first = SingleInstance.Claim(Product);
        Assert.NotNull(first);
        // A second claim while the first is held gets null; the loop below pumps messages for up
        // to 5 s until forward is set.
        Assert.Null(SingleInstance.Claim(Product));
        var forward = false;
        first!.BringForwardOnRequest(form, () => forward = true);
        for (var end = DateTime.Now.AddSeconds(5); !forward && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
        Assert.True(forward);
        first.Dispose();
        using var again = SingleInstance.Claim(Product);
        Assert.NotNull(again);
    }
}
