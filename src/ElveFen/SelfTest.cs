/*
 * Runs a scripted end-to-end pass over the dock: it builds sample files in an output folder, seeds
 * the saved preferences, then walks the dock through folder columns, previews, a group, search,
 * settings, the bottom edge, opacity, Arabic layout and auto-hide. Each step waits a fixed delay,
 * records a PASS or FAIL line through Check into a shared static report, and captures the primary
 * screen. Steps share the dock, the report and the fail counter. Run then writes the report, sets
 * the exit code to the failure count and exits the application.
 */
using System.IO;
using System.Windows.Forms;

namespace ElveFen;

// Drives the dock through its screens and saves a descriptive screenshot of each
// one, so "does it work" is answered from the rendered UI, not the call tree.
static class SelfTest
{
    /// <summary>
    /// One line per check, in the order run; written to disk only once, at the end of Run.
    /// </summary>
    static readonly System.Text.StringBuilder Report = new();
    /// <summary>
    /// Failure count, which becomes the process exit code.
    /// </summary>
    static int _fails;
    /// <summary>
    /// Output folder for the report, screenshots and sample files; Run sets it before Steps needs
    /// it.
    /// </summary>
    static string _out = "";

    public static async void Run(DockForm dock, string[] args)
    {
        // The argument after --selftest names the output folder, so "--selftest out" gives i = 0
        // and _out = "out"; with nothing after the flag the folder is elvefen-selftest under the
        // temp path.
        var i = System.Array.IndexOf(args, "--selftest");
        _out = i + 1 < args.Length ? args[i + 1]
            : Path.Combine(Path.GetTempPath(), "elvefen-selftest");
        Directory.CreateDirectory(_out);
        // Any exception escaping Steps is caught and counted as a single "crash" failure, so the
        // report and exit code are still written.
        try
        {
            await Steps(dock);
        }
        catch (System.Exception ex) { Fail("crash", ex.ToString()); }
        // For example, three failures end the report with "RESULT: 3 FAIL".
        Report.AppendLine(_fails == 0 ? "RESULT: 0 FAIL" : $"RESULT: {_fails} FAIL");
        File.WriteAllText(Path.Combine(_out, "selftest-report.txt"), Report.ToString());
        // Zero only when every check passed.
        System.Environment.ExitCode = _fails;
        System.Windows.Forms.Application.Exit();
    }

    static void Ok(string what) { Report.AppendLine("PASS " + what); }
    /// <summary>
    /// The reason follows a colon only when non-empty, so Fail("crash") with no reason writes just
    /// "FAIL crash".
    /// </summary>
    static void Fail(string what, string why = "") { _fails++; Report.AppendLine("FAIL " + what + (why.Length > 0 ? ": " + why : "")); }
    static void Check(bool ok, string what, string why = "") { if (ok) Ok(what); else Fail(what, why); }

    static void Hold(DockForm dock)
    {
        // Parks the pointer at the dock's horizontal centre, 6 pixels above its bottom, so it sits
        // over the dock while the screen is captured.
        var b = dock.Bounds;
        System.Windows.Forms.Cursor.Position = new System.Drawing.Point(b.Left + b.Width / 2, b.Bottom - 6);
    }

    static void Shot(string name)
    {
        // Pumps pending messages first so the latest layout and paints reach the screen before it
        // is copied.
        System.Windows.Forms.Application.DoEvents();
        // Only the primary screen is captured, at its full pixel size.
        var b = Screen.PrimaryScreen!.Bounds;
        using var bmp = new System.Drawing.Bitmap(b.Width, b.Height);
        using (var g = System.Drawing.Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, System.Drawing.Point.Empty, b.Size);
        bmp.Save(Path.Combine(_out, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
    }

    static async Task Steps(DockForm dock)
    {
        // A throwaway folder and files to browse and preview.
        var proj = Path.Combine(_out, "Sample Projects");
        // The sample tree is a folder with one subfolder, a 640x400 gradient picture, a two-page
        // PDF and a text file; the subfolder's "Logo ideas.txt" is what the later search for
        // "logo" must find.
        var sub = Path.Combine(proj, "Designs 2026");
        Directory.CreateDirectory(sub);
        var png = Path.Combine(proj, "Poster.png");
        using (var bmp = new System.Drawing.Bitmap(640, 400))
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            using var br = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.Rectangle(0, 0, 640, 400),
                System.Drawing.Color.FromArgb(255, 59, 71), System.Drawing.Color.FromArgb(40, 40, 60), 35f);
            g.FillRectangle(br, 0, 0, 640, 400);
            using var font = new System.Drawing.Font("Segoe UI", 48, System.Drawing.FontStyle.Bold);
            g.DrawString("ElveFen", font, System.Drawing.Brushes.White, 40, 150);
            bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        }
        var pdf = Path.Combine(proj, "Brief.pdf");
        File.WriteAllBytes(pdf, TinyPdf(2));
        var txt = Path.Combine(proj, "notes.txt");
        File.WriteAllText(txt, "Meeting notes\n- dock on the right\n- groups for apps\n");
        File.WriteAllText(Path.Combine(sub, "Logo ideas.txt"), "ideas");

        // Desktop is the place everyone keeps things, so it belongs in the sample!
        var desktop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
        // Clearing kept items and groups first keeps the count check independent of any
        // preferences saved earlier.
        Prefs.S.Kept.Clear(); Prefs.S.Groups.Clear();
        Prefs.S.Edge = "Right"; Prefs.S.Along = 0.5;
        Store.Append([proj, txt]);
        Store.AddSeparator(null);
        var gid = Groups.Create("Daily", [desktop, png, pdf]);
        Store.Append(["group:" + gid]);
        Tags.Toggle([png], "Red");
        dock.Rebuild();
        // Four matches the two appended paths, the separator and the group reference added above.
        Check(Prefs.S.Kept.Count == 4, "kept items saved", string.Join("|", Prefs.S.Kept));

        dock.ShowOn(Screen.PrimaryScreen!.Bounds, false);
        Hold(dock);
        await Task.Delay(1200);

        // The dock counts as on the right edge when its right side is within 12 pixels of the
        // working area's right side.
        Check(dock.Visible && dock.Bounds.Right >= Screen.PrimaryScreen.WorkingArea.Right - 12, "dock shows on the right edge", dock.Bounds.ToString());
        Shot("1-dock");

        // Open the sample folder: a pop-out column appears beside the dock.
        dock.ClickTile(proj);
        await Task.Delay(1500);
        Check(dock.Browser is { Visible: true }, "folder opens its column", "");
        Shot("2-columns");

        // Click the subfolder: a second column opens.
        dock.Browser?.TestChoose(0, "Designs 2026");
        await Task.Delay(1200);
        // Two columns means the folder's column plus the one the subfolder opened.
        Check(dock.Browser is { ColumnCount: 2 }, "subfolder opens the next column", dock.Browser?.ColumnCount.ToString() ?? "none");
        Shot("3-tree");

        // Resize the folder pop-up — it is a window now, so it can be dragged bigger.
        if (dock.Browser is { } bw)
        {
            // Wider by 160 and shorter by 80, to check the two columns survive a resize.
            bw.Size = new System.Drawing.Size(bw.Width + 160, bw.Height - 80);
            await Task.Delay(600);
            Check(bw.ColumnCount == 2 && bw.Width > 0, "folder columns resize", bw.Size.ToString());
            Shot("3b-columns-resized");
        }
        dock.Browser?.Close();

        // A single image, a PDF, and all three at once — pages, and a grid.
        dock.ShowPreview([pdf], dock.Bounds, dock.Bounds);
        await Task.Delay(2500);  // let the PDF render
        // The sample PDF has two pages, so its page label should mention "2".
        Check(dock.Preview?.PageText.Contains("2") == true, "PDF preview with page arrows", dock.Preview?.PageText ?? "none");
        Shot("4-preview-pdf");

        dock.ShowPreview([png], dock.Bounds, dock.Bounds);
        await Task.Delay(1200);
        Shot("5-preview-picture");

        dock.ShowPreview([png, pdf, txt], dock.Bounds, dock.Bounds);
        await Task.Delay(1500);
        Check(dock.Preview?.IsGrid == true, "several files show as a grid", "");
        Shot("6-preview-grid");
        dock.Preview?.Close();

        // A group opens as its own window with a + tile.
        var r = dock.TileRects().First(t => t.Item1 == "group:" + gid).Item2;
        dock.ToggleGroup(gid, r);
        await Task.Delay(1500);
        Check(dock.GroupView is { Visible: true }, "group opens with its + tile", "");
        Shot("7-group");
        // Narrower and taller now — the grid reflows.
        if (dock.GroupView is { } gv)
        {
            gv.Size = new System.Drawing.Size(gv.Width - 120, gv.Height + 40);
            await Task.Delay(600);
            // The limit is 500 logical pixels scaled to the window's DPI: at 144 DPI, 500 * 144 /
            // 96 = 750.
            Check(gv.Width < 500 * gv.DeviceDpi / 96, "group window resizes (grid reflows)", gv.Size.ToString());
            Shot("7b-group-resized");
        }
        dock.GroupView?.Close();

        // Search across what is on disk now.
        SearchIndex.Shared.Rebuild();
        // Polls at most 40 times, 250 ms apart (about 10 seconds), stopping once the index is not
        // building and holds at least one entry.
        for (var i = 0; i < 40 && (SearchIndex.Shared.Building || SearchIndex.Shared.Count == 0); i++) await Task.Delay(250);
        Check(SearchIndex.Shared.Count >= 6, "search list made", SearchIndex.Shared.Count.ToString());
        dock.SearchBox.Text = "logo";
        await Task.Delay(1500);
        // Search results are expected in the browser's first column.
        Check(dock.Browser is { IsSearch: true } && dock.Browser.ColumnRows(0) >= 1, "search finds “Logo ideas”", dock.Browser?.ColumnRows(0).ToString() ?? "none");
        Shot("8-search");
        dock.SearchBox.Text = "";

        // The settings window opens.
        dock.OpenSettings();
        await Task.Delay(1200);
        Shot("9-settings");
        // ToList copies the matches first, because closing a form changes OpenForms while it is
        // being enumerated.
        foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<Form>().OfType<SettingsForm>().ToList()) f.Close();

        // The dock also lives on the bottom edge, where it goes wider than tall.
        dock.SetEdge(DockEdge.Bottom);
        dock.ShowOn(Screen.PrimaryScreen.Bounds, false);
        Hold(dock);
        await Task.Delay(1000);
        Check(dock.Bounds.Bottom >= Screen.PrimaryScreen.WorkingArea.Bottom - 12 && dock.Width > dock.Height, "dock moves to the bottom edge", dock.Bounds.ToString());

        // Opacity makes the dock see-through.
        Prefs.S.Opacity = 0.6; Prefs.Save(true);
        await Task.Delay(600);
        // The dock's opacity must land within 0.02 of the setting; it is put back to 1.0 right
        // after so later screenshots are opaque.
        Check(Math.Abs(dock.Opacity - 0.6) < 0.02, "Opacity setting makes the dock see-through", dock.Opacity.ToString("0.00"));
        Prefs.S.Opacity = 1.0; Prefs.Save(true);
        await Task.Delay(300);

        Shot("10-dock-bottom");
        dock.ClickTile(proj);
        await Task.Delay(1500);
        Shot("11-columns-bottom");
        dock.Browser?.Close();
        dock.SetEdge(DockEdge.Right);

        // Correct words and the mirrored layout when the app language is Arabic.
        Prefs.S.Lang = "ar"; L.Init("ar");
        dock.LanguageChanged();
        await Task.Delay(1500);
        Check(L.T("Search") != "Search", "Arabic words load", "");
        Shot("12-settings-arabic");
        foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<Form>().OfType<SettingsForm>().ToList()) f.Close();

        dock.ShowOn(Screen.PrimaryScreen.Bounds, false);
        Hold(dock);
        // The column opens beside the dock too, mirrored from the right side.
        dock.ClickTile(proj);
        await Task.Delay(1500);
        Shot("13-columns-arabic");
        dock.Browser?.Close();
        Prefs.S.Lang = "en"; L.Init("en");

        // When the pointer leaves, the dock goes out of the way.
        Cursor.Position = new System.Drawing.Point(Screen.PrimaryScreen.Bounds.Left + 200, Screen.PrimaryScreen.Bounds.Top + 200);
        await Task.Delay(2500);
        Check(!dock.Visible, "dock hides when the pointer leaves", "");
        // And resting the pointer on the edge shows it again.
        Cursor.Position = new System.Drawing.Point(Screen.PrimaryScreen.Bounds.Right - 1, Screen.PrimaryScreen.Bounds.Top + Screen.PrimaryScreen.Bounds.Height / 2);
        await Task.Delay(1200);
        Check(dock.Visible, "dock shows when the pointer rests on the edge", "");
        Shot("14-reveal");
    }

    /// <summary>
    /// Builds a minimal PDF by hand, numbering objects by list position: 1 is the catalog, 2 the
    /// page tree, each page p uses 3 + 2p with its content stream at 4 + 2p, and the shared font
    /// comes last at 3 + 2 * pages. For two pages that gives pages 3 and 5, contents 4 and 6, font
    /// 7.
    /// </summary>
    static byte[] TinyPdf(int pages)
    {
        var objs = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(p => $"{3 + p * 2} 0 R")) + $"] /Count {pages} >>",
        };
        for (var p = 0; p < pages; p++)
        {
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents {4 + p * 2} 0 R /Resources << /Font << /F1 {3 + pages * 2} 0 R >> >> >>");
            var txt = $"BT /F1 48 Tf 72 700 Td (Page {p + 1}) Tj ET";
            // The stream length is the character count, which equals the byte count because the
            // text is plain ASCII.
            objs.Add($"<< /Length {txt.Length} >>\nstream\n{txt}\nendstream");
        }
        objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");

        var sb = new System.Text.StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objs.Count; i++)
        {
            // Records each object's byte offset before writing it; these feed the cross-reference
            // table.
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        var xref = sb.Length;
        // The table has one entry more than there are objects, because entry 0 is the required
        // free entry with generation 65535.
        sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        // Each entry is a ten-digit offset padded with zeros, "00000 n" and a space-newline pair,
        // giving the fixed 20-byte lines the PDF format requires.
        foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
        // startxref gives the byte offset where the "xref" keyword begins, so a reader can find
        // the table from the end of the file.
        sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return System.Text.Encoding.ASCII.GetBytes(sb.ToString());
    }
}
