/*
 * Shows a preview window for one file or a grid of several, placed beside a rectangle supplied by
 * the caller. ShowFiles keeps only files that exist, sizes and places the window, then hands off
 * to ShowOne or ShowGrid. ShowOne picks a viewer by extension: a PDF page renderer, a picture box,
 * a WebView2 page for media and web images, a text box, or a shell preview host, with the file's
 * icon as the last fallback. SetView owns the single content control and the open PdfDoc and
 * disposes both on every swap, so each async viewer checks IsDisposed after its awaits. Header and
 * footer controls are positioned by hand, so LayoutBottom must run again whenever button
 * visibility changes.
 */
using Valnovik.Common;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace ElveFen;

/// <summary>Quick Look-style preview: one item, or a grid of several files.</summary>
internal sealed class PreviewForm : PanelForm
{
    /// <summary>
    /// Decoded with Image.FromStream in ShowPicture; entries are lowercase because ShowOne
    /// lowercases the extension before comparing.
    /// </summary>
    private static readonly string[] PictureTypes =
        [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".ico"];
    private static readonly string[] WebPictureTypes = [".webp", ".svg", ".avif"];
    /// <summary>
    /// The audio entries are listed again in ShowWeb to choose an audio tag; every other entry here
    /// gets a video tag.
    /// </summary>
    private static readonly string[] MediaTypes =
        [".mp4", ".m4v", ".mov", ".webm", ".mkv", ".avi", ".wmv", ".mp3", ".m4a", ".wav", ".aac", ".ogg", ".flac", ".opus"];
    /// <summary>
    /// These files go to the plain text box only when PreviewHost.HandlerFor returns null for the
    /// file; otherwise the shell handler is used.
    /// </summary>
    private static readonly string[] TextTypes =
        [".txt", ".md", ".csv", ".json", ".xml", ".log", ".ini", ".yaml", ".yml", ".cs", ".py", ".js", ".ts", ".css", ".html", ".htm", ".swift", ".java", ".sh", ".bat", ".ps1"];

    /// <summary>
    /// Draws one rendered PDF page bitmap, scaled to fit inside a DPI-scaled margin, centred, with
    /// a soft drop shadow.
    /// </summary>
    private sealed class PageView : Control
    {
        private Bitmap? _b;
        public PageView()
        {
            // Double buffering plus ResizeRedraw repaints the whole page on every size change
            // without flicker.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Look.Panel;
        }

        public Bitmap? Picture
        {
            get => _b;
            // The setter takes ownership: it disposes the previous bitmap, so callers must not
            // keep using a bitmap once they replace it.
            set { _b?.Dispose(); _b = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            if (_b is null) return;
            // The margin is 14 px at 96 DPI and scales with the monitor, e.g. 21 px at 144 DPI.
            int m = (int)(14 * this.DeviceDpi / 96f);
            // One uniform scale, the smaller of the two ratios, keeps the aspect ratio. For a
            // 600x800 control (m = 14) and a 1000x1414 bitmap: 572/1000 = 0.572 and 772/1414 ≈
            // 0.546, so s ≈ 0.546. Small bitmaps are scaled up.
            float s = Math.Min((Width - m * 2f) / _b.Width, (Height - m * 2f) / _b.Height);
            var r = new RectangleF((Width - _b.Width * s) / 2, (Height - _b.Height * s) / 2, _b.Width * s, _b.Height * s);
            // The shadow is offset 2 px right and 3 px down and drawn first, so the page covers
            // all but that offset edge.
            using (var shade = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) e.Graphics.FillRectangle(shade, r.X + 2, r.Y + 3, r.Width, r.Height);
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(_b, r);
        }

        /// <summary>
        /// SetView disposes the view, which releases the page bitmap here.
        /// </summary>
        protected override void Dispose(bool disposing) { _b?.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>
    /// The owner window, used for placement, dock edge and orientation, the Busy counter and
    /// sharing.
    /// </summary>
    private readonly DockForm _dock;
    /// <summary>
    /// When true, Open leaves the window open and size changes are not written to Prefs.
    /// </summary>
    private readonly bool _full;
    /// <summary>
    /// Non-null means a single file is shown; Current and IsGrid derive from it.
    /// </summary>
    private string? _single;
    private List<string> _files = [];
    private readonly Panel _content = new() { Dock = DockStyle.Fill };
    private readonly Panel _top = new() { Dock = DockStyle.Top };
    private readonly Panel _bottom = new() { Dock = DockStyle.Bottom };
    private readonly Label _name = new() { AutoEllipsis = true };
    private readonly Label _sub = new() { AutoEllipsis = true };
    private readonly PictureBox _icon = new() { SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.SizeAll };
    private readonly Button _all = new(), _prev = new(), _next = new(), _share = new(), _reveal = new(), _open = new(), _close = new();
    private readonly Label _page = new() { TextAlign = ContentAlignment.MiddleCenter };
    /// <summary>
    /// The content control currently shown; replaced only through SetView, which disposes the old
    /// one.
    /// </summary>
    private Control? _view;
    /// <summary>
    /// Set only after a PDF has finished opening into a PageView; SetView disposes it and clears
    /// it.
    /// </summary>
    private PdfDoc? _pdf;
    private int _pageNo;
    /// <summary>
    /// Mouse-down point on the header icon, used for the drag threshold.
    /// </summary>
    private Point _iconDown;

    public PreviewForm(DockForm dock, bool full = false) : base(true)
    {
        _dock = dock;
        _full = full;
        Padding = new Padding(P(1));
        MinimumSize = new Size(P(320), P(300));
        // The Fill panel is added before the Top and Bottom panels so that, with WinForms docking
        // in reverse z-order, those strips are laid out first and the content fills what remains.
        Controls.Add(_content);
        Controls.Add(_top);
        Controls.Add(_bottom);
        _top.Height = P(58);
        _bottom.Height = P(40);
        _top.Controls.AddRange(new Control[] { _icon, _name, _sub, _close });
        _bottom.Controls.AddRange(new Control[] { _all, _prev, _page, _next, _share, _reveal, _open });
        Btn(_all, "‹ " + L.T("All"), () => ShowGrid());
        // When L.Ar is true the step directions are swapped so the arrows follow right-to-left
        // reading.
        Btn(_prev, "\uE76B", () => Page(L.Ar ? 1 : -1));
        Btn(_next, "\uE76C", () => Page(L.Ar ? -1 : 1));
        try
        {
            // GDI+ substitutes another family when the requested one is missing, so the Name check
            // detects a missing icon font; these codepoints only make sense in that font, hence
            // the plain text fallback.
            var f = new Font("Segoe MDL2 Assets", 10f);
            if (f.Name == "Segoe MDL2 Assets")
            {
                _prev.Font = f;
                _next.Font = f;
            }
            else
            {
                _prev.Text = "‹";
                _next.Text = "›";
            }
        }
        catch
        {
            _prev.Text = "‹";
            _next.Text = "›";
        }
        Btn(_share, L.T("Share") + " ▾", ShareMenu);
        Btn(_reveal, L.T("Show in File Explorer"), () => Shell.Reveal(Current));
        // Opens every current file in the shell, then closes the preview unless it is in full
        // mode.
        Btn(_open, L.T("Open"), () =>
        {
            foreach (string f in Current) Shell.Open(f);
            if (!_full) Close();
        });
        Btn(_close, "✕", Close);
        _close.FlatAppearance.BorderSize = 0;

        _name.Font = Look.Px(14 * S, 600);
        _sub.Font = Look.Px(11.5f * S, 400);
        _page.Font = Look.Px(12 * S, 500);
        _name.ForeColor = Look.Text;
        _sub.ForeColor = Look.Dim;
        _page.ForeColor = Look.Text;
        // Child controls have fixed bounds, so each panel lays them out again whenever it resizes.
        _top.Resize += (_, _) => LayoutTop();
        _bottom.Resize += (_, _) => LayoutBottom();

        _icon.MouseDown += (_, e) => _iconDown = e.Location;
        _icon.MouseMove += (_, e) =>
        {
            // The drag starts once the Manhattan distance from the press exceeds P(5); e.g. moving
            // 3 px right and 3 px down gives 6, which passes a threshold of 5.
            if (e.Button == MouseButtons.Left && (Math.Abs(e.X - _iconDown.X) + Math.Abs(e.Y - _iconDown.Y)) > P(5))
            {
                // The flag is cleared in finally, so it cannot stay set if DragOut throws.
                ActiveDrag.On = true;
                try
                {
                    Shell.DragOut(_icon, Current);
                }
                finally { ActiveDrag.On = false; }
            }
        };

        if (L.Ar) RightToLeft = RightToLeft.Yes;
        foreach (Control c in new Control[] { _top, _bottom, _content }) c.BackColor = Look.Back;
        // Overrides the Back colour the loop just gave the content panel.
        _content.BackColor = Look.Panel;
        // A left press on the header strip or its labels starts a window move.
        foreach (Control d in new Control[] { _top, _name, _sub })
        {
            d.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) BeginMove(); };
        }
    }

    /// <summary>
    /// In grid mode this is every file, so Share, Reveal, Open and Enter act on all of them.
    /// </summary>
    private IReadOnlyList<string> Current => _single is null ? _files : [_single];

    private void Btn(Button b, string text, Action click)
    {
        b.Text = text;
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = Look.Line;
        b.BackColor = Look.Panel;
        b.ForeColor = Look.Text;
        b.Font = Look.Px(12 * S, 500);
        b.AutoSize = true;
        b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        b.Padding = new Padding(P(4), 0, P(4), 0);
        b.Cursor = Cursors.Hand;
        b.Click += (_, _) => click();
    }

    /// <summary>
    /// Icon sits at the left, the close button at the right, and the name and subtitle are stacked
    /// between them; the width floor of 10 keeps the labels from getting a negative width in a very
    /// narrow window.
    /// </summary>
    private void LayoutTop()
    {
        int h = _top.Height, pad = P(12), ico = P(36);
        _icon.SetBounds(pad, (h - ico) / 2, ico, ico);
        _close.SetBounds(_top.Width - pad - P(26), (h - P(26)) / 2, P(26), P(26));
        int left = pad + ico + P(10);
        int w = Math.Max(10, _close.Left - left - P(8));
        _name.SetBounds(left, P(9), w, P(22));
        _sub.SetBounds(left, P(31), w, P(18));
    }

    /// <summary>
    /// Action buttons are placed from the right edge leftwards in the order Open, Reveal, Share,
    /// each at its preferred width with a 6 px gap, so Open ends up rightmost. The All and paging
    /// controls are placed from the left.
    /// </summary>
    private void LayoutBottom()
    {
        int h = _bottom.Height, pad = P(10), right = _bottom.Width - pad;
        foreach (Button b in new[] { _open, _reveal, _share })
        {
            Size sz = b.PreferredSize;
            sz.Height = P(26);
            right -= sz.Width;
            b.SetBounds(right, (h - sz.Height) / 2, sz.Width, sz.Height);
            right -= P(6);
        }
        int left = pad;
        if (_all.Visible)
        {
            Size sz = _all.PreferredSize;
            _all.SetBounds(left, (h - P(26)) / 2, sz.Width, P(26));
            left += sz.Width + P(8);
        }
        if (_prev.Visible)
        {
            _prev.SetBounds(left, (h - P(26)) / 2, P(30), P(26)); left += P(32);
            // The page label gets a fixed 110 px slot between the two 30 px arrows.
            _page.SetBounds(left, 0, P(110), h); left += P(112);
            _next.SetBounds(left, (h - P(26)) / 2, P(30), P(26));
        }
        // Mirrors every control for right-to-left: new Left = panel width − old Right; e.g. width
        // 500, a control spanning 10..90 moves to 410.
        if (L.Ar)
            foreach (Control c in _bottom.Controls) c.Left = _bottom.Width - c.Right;
    }

    /// <summary>
    /// Entry point. The size is exact's size, or the saved size (stored unscaled, default 520x600)
    /// passed through P, clamped to the working area less 24. The position is exact, or the current
    /// bounds if the user has moved a visible window, or the dock's suggested spot.
    /// </summary>
    public void ShowFiles(List<string> files, Rectangle beside, Rectangle anchorTile,
                          Rectangle? exact = null)
    {
        _files = files.Where(File.Exists).ToList();
        // Nothing that exists is left to show, so the window closes.
        if (_files.Count == 0)
        {
            Close();
            return;
        }
        _single = _files.Count == 1 ? _files[0] : null;
        Size size = exact?.Size ?? new Size(P(Prefs.S.PreviewW > 0 ? Prefs.S.PreviewW : 520), P(Prefs.S.PreviewH > 0 ? Prefs.S.PreviewH : 600));
        Rectangle wa = Screen.FromRectangle(beside).WorkingArea;
        size.Width = Math.Min(size.Width, wa.Width - P(24));
        size.Height = Math.Min(size.Height, wa.Height - P(24));
        Rectangle b = exact ?? (Visible && MovedByHand ? Bounds : _dock.PlaceBeside(beside, anchorTile, size));
        // With a vertical dock, a placement that overlaps the anchor is moved to one side of it.
        // The right side is preferred when the dock is on the left edge. The side flips only if
        // the window is too wide for it and the other side has more room, and the width is clipped
        // to the room but never below MinimumSize.
        if (exact is null && (!Visible || !MovedByHand) && b.IntersectsWith(beside) && _dock.Vertical)
        {
            int gap = P(8);
            int leftRoom = beside.Left - gap - (wa.Left + P(6));
            int rightRoom = wa.Right - P(6) - (beside.Right + gap);
            bool goRight = _dock.Edge == DockEdge.Left;
            int room = goRight ? rightRoom : leftRoom;
            int other = goRight ? leftRoom : rightRoom;
            // Example: goRight, width 520, rightRoom 300, leftRoom 900: the window flips left with
            // room 900, keeps width 520 and gets x = beside.Left − 8 − 520 (gap 8).
            if (b.Width > room && other > room) { goRight = !goRight; room = other; }
            int w = Math.Max(MinimumSize.Width, Math.Min(b.Width, room));
            b = new Rectangle(goRight ? beside.Right + gap : beside.Left - gap - w, b.Y, w, b.Height);
        }
        // A computed placement that spills past the working area is clipped to it, which can
        // shrink the window.
        if (exact is null && !wa.Contains(b)) b.Intersect(wa);
        Bounds = b;
        if (_single != null) ShowOne(_single);
        else ShowGrid();
        if (!Visible) Show();
        Look.Frame(this, P(10));
    }

    /// <summary>
    /// Also disposes any open PdfDoc, so a new PDF must be stored in _pdf only after SetView
    /// (ShowPdf does this). Passing null leaves the content area empty.
    /// </summary>
    private void SetView(Control? v)
    {
        if (_view != null)
        {
            _content.Controls.Remove(_view);
            _view.Dispose();
        }
        _pdf?.Dispose();
        _pdf = null;
        _view = v;
        if (v != null)
        {
            v.Dock = DockStyle.Fill;
            _content.Controls.Add(v);
        }
    }

    private void Header(string name, string sub, Bitmap icon)
    {
        _name.Text = name;
        _sub.Text = sub;
        _icon.Image = icon;
        RtlText.Apply(_name, name);
    }

    /// <summary>
    /// Clearing _single makes Current cover all files. The header shows the count and the first
    /// three names (with "…" if there are more), and reads _files[0], so _files must not be empty.
    /// </summary>
    private void ShowGrid()
    {
        _single = null;
        Header(L.Count(_files.Count, "{0} file", "{0} files"),
               string.Join(", ", _files.Take(3).Select(Path.GetFileName)) + (_files.Count > 3 ? "…" : ""),
               Shell.Icon(_files[0], P(36)));
        _all.Visible = false;
        _prev.Visible = _next.Visible = _page.Visible = false;

        var flow = new FlowLayoutPanel { AutoScroll = true, BackColor = Look.Panel, Padding = new Padding(P(8)) };
        int tile = P(132);
        foreach (string file in _files)
        {
            var card = new Panel { Size = new Size(tile, tile + P(28)), Margin = new Padding(P(6)), Cursor = Cursors.Hand };
            var pic = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(P(6), P(6), tile - P(12), tile - P(12)) };
            var lbl = new Label
            {
                Text = Path.GetFileName(file),
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(0, tile - P(2), tile, P(26)),
                Font = Look.Px(11 * S, 400),
                ForeColor = Look.Text
            };
            card.Controls.Add(pic);
            card.Controls.Add(lbl);
            // Each iteration captures its own file, so every card opens and drags only its own
            // file.
            void pick(object? _, EventArgs __) => ShowOne(file, true);
            void open(object? _, EventArgs __) => Shell.Open(file);
            // The icon arrives later, possibly after the grid has been replaced and disposed,
            // hence the IsDisposed check.
            Shell.IconAsync(this, file, tile - P(12), true, b => { if (!pic.IsDisposed) pic.Image = b; });
            foreach (Control c in new Control[] { card, pic, lbl })
            {
                // Each control keeps its own press point for the drag threshold.
                Point down = default;
                // A click shows that file alone with fromGrid set, so the All button appears to
                // return to the grid.
                c.Click += pick;
                c.DoubleClick += open;
                c.MouseDown += (_, e) => down = e.Location;
                c.MouseMove += (_, e) =>
                {
                    if (e.Button == MouseButtons.Left && (Math.Abs(e.X - down.X) + Math.Abs(e.Y - down.Y)) > P(5))
                    {
                        ActiveDrag.On = true;
                        try
                        {
                            Shell.DragOut(c, [file]);
                        }
                        finally { ActiveDrag.On = false; }
                    }
                };
            }
            flow.Controls.Add(card);
        }
        SetView(flow);
        // Buttons were hidden above, so the footer must be laid out again.
        LayoutBottom();
    }

    private void ShowOne(string file, bool fromGrid = false)
    {
        _single = file;
        IReadOnlyList<string> tags = Tags.Of(file);
        // This fallback subtitle is kept only if reading the file's size and time throws.
        string meta = Items.Where(file);
        try
        {
            var fi = new FileInfo(file);
            // Size text plus the last-write time as day, abbreviated month, year and 24-hour time,
            // with invariant month names.
            meta = SizeText(fi.Length) + " · " + fi.LastWriteTime.ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture);
        }
        catch { }
        if (tags.Count > 0) meta += " · " + string.Join(", ", tags.Select(L.T));
        Header(Path.GetFileName(file), meta, Shell.Icon(file, P(36)));
        // All is offered when the file was picked from the grid or when several files were passed
        // in.
        _all.Visible = fromGrid || _files.Count > 1;
        // Paging is hidden here; ShowPdf shows it again only for multi-page documents.
        _prev.Visible = _next.Visible = _page.Visible = false;
        string ext = Path.GetExtension(file).ToLowerInvariant();
        if (ext == ".pdf") ShowPdf(file);
        else if (PictureTypes.Contains(ext)) ShowPicture(file);
        else if (MediaTypes.Contains(ext) || WebPictureTypes.Contains(ext)) ShowWeb(file, ext);
        else if (TextTypes.Contains(ext) && PreviewHost.HandlerFor(file) is null) ShowText(file);
        else ShowHandler(file);
        LayoutBottom();
    }

    /// <summary>
    /// Uses binary steps of 1024. Examples: 900 → "900 B", 1536 → "1.5 KB", 5,000,000 → "4.8 MB";
    /// gigabytes get two decimals.
    /// </summary>
    private static string SizeText(long b) =>
        b < 1024 ? b + " B" : b < 1048576 ? $"{b / 1024.0:0.#} KB" : b < 1073741824 ? $"{b / 1048576.0:0.#} MB" : $"{b / 1073741824.0:0.##} GB";

    /// <summary>
    /// If the image cannot be decoded, a large shell icon is shown instead.
    /// </summary>
    private void ShowPicture(string file)
    {
        var pb = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Look.Panel };
        try
        {
            using var fs = File.OpenRead(file);
            using var img = Image.FromStream(fs);
            pb.Image = new Bitmap(img);   // a copy no longer needs the stream, so the file can move or be deleted
        }
        catch { pb.Image = Shell.Icon(file, P(512), true); }
        SetView(pb);
    }

    /// <summary>
    /// Reads up to 400,000 characters in one Read call, so longer files show only their start.
    /// </summary>
    private void ShowText(string file)
    {
        var tb = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = true,
            BorderStyle = BorderStyle.None, BackColor = Look.Panel, ForeColor = Look.Text,
            Font = new Font("Consolas", 10f)
        };
        try
        {
            using var r = new StreamReader(file, detectEncodingFromByteOrderMarks: true);
            var buf = new char[400_000];
            int n = r.Read(buf, 0, buf.Length);
            // Converting CRLF to LF first and then every LF to CRLF turns both endings into CRLF,
            // which the multiline TextBox needs to break lines.
            tb.Text = new string(buf, 0, n).Replace("\r\n", "\n").Replace("\n", "\r\n");
        }
        catch { ShowHandler(file); return; }
        SetView(tb);
    }

    /// <summary>
    /// The host is installed before Open is called; if Open returns false it is replaced, and
    /// SetView disposes it, by a centred 256 px icon.
    /// </summary>
    private void ShowHandler(string file)
    {
        var host = new PreviewHost { BackColor = Color.White };
        SetView(host);
        if (!host.Open(file))
        {
            SetView(new PictureBox { SizeMode = PictureBoxSizeMode.CenterImage, BackColor = Look.Panel, Image = Shell.Icon(file, P(256), true) });
        }
    }

    /// <summary>
    /// Runs as async void; every failure is caught below and shows the file icon. The WebView2
    /// profile lives in a "webview" folder under the product's local data directory.
    /// </summary>
    private async void ShowWeb(string file, string ext)
    {
        var web = new Microsoft.Web.WebView2.WinForms.WebView2 { DefaultBackgroundColor = Look.Panel };
        SetView(web);
        try
        {
            string dataDir = Path.Combine(AppPaths.ForCurrentUser(Program.Product).LocalDataDir, "webview");
            Microsoft.Web.WebView2.Core.CoreWebView2Environment env =
                await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, dataDir);
            await web.EnsureCoreWebView2Async(env);
            // Another view may have replaced this one while WebView2 was starting.
            if (web.IsDisposed) return;
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // A real https origin for the file's folder.
            web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "file.elvefen", Path.GetDirectoryName(file)!,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
            // The file name is escaped so spaces and reserved characters form a valid path under
            // the mapped host.
            string src = "https://file.elvefen/" + Uri.EscapeDataString(Path.GetFileName(file));
            string back = System.Drawing.ColorTranslator.ToHtml(Look.Panel);
            // Web pictures get an img tag, the listed audio extensions get an audio player, and
            // every other media type gets a video tag.
            string media = WebPictureTypes.Contains(ext) ? $"<img src=\"{src}\">"
                : (ext is ".mp3" or ".m4a" or ".wav" or ".aac" or ".ogg" or ".flac" or ".opus")
                    ? $"<audio src=\"{src}\" controls autoplay></audio>"
                    : $"<video src=\"{src}\" controls autoplay playsinline></video>";
            // Doubled braces in the interpolated string give literal CSS braces; the flex body
            // centres the media and the max sizes keep it inside the window.
            web.NavigateToString($"<!doctype html><html><head><meta charset=utf-8><style>" +
                $"html,body{{margin:0;height:100%;background:{back};display:flex;align-items:center;justify-content:center}}" +
                $"img,video{{max-width:100%;max-height:100%}}audio{{width:90%}}" +
                $"</style></head><body>{media}</body></html>");
        }
        catch
        {
            if (!web.IsDisposed) SetView(new PictureBox { SizeMode = PictureBoxSizeMode.CenterImage, BackColor = Look.Panel, Image = Shell.Icon(file, P(256), true) });
        }
    }

    /// <summary>
    /// SetView runs first, disposing any older PdfDoc. If the PageView is disposed while the
    /// document opens, the new document is disposed at once so it does not hold the file. Any
    /// failure hands off to ShowHandler, which replaces the PageView.
    /// </summary>
    private async void ShowPdf(string file)
    {
        var view = new PageView();
        SetView(view);
        try
        {
            PdfDoc doc = await PdfDoc.Open(file);
            if (view.IsDisposed)
            {
                doc.Dispose();
                return;
            }
            _pdf = doc;
            _pageNo = 0;
            _prev.Visible = _next.Visible = _page.Visible = doc.Count > 1;
            LayoutBottom();
            await RenderPage(view);
        }
        catch { ShowHandler(file); }
    }

    /// <summary>
    /// Updates the label and arrow states, then renders at twice the view width, floored at P(200);
    /// e.g. a 500 px view asks for 1000. The bitmap is dropped if the view is gone by then.
    /// </summary>
    private async Task RenderPage(PageView view)
    {
        if (_pdf is null) return;
        _page.Text = L.F("Page {0} of {1}", _pageNo + 1, _pdf.Count);
        _prev.Enabled = _pageNo > 0;
        _next.Enabled = _pageNo < _pdf.Count - 1;
        int px = Math.Max(P(200), view.Width * 2);
        Bitmap bmp = await _pdf.Render(_pageNo, px);
        if (!view.IsDisposed) view.Picture = bmp;
    }

    /// <summary>
    /// Clamps to the valid range and skips rendering when nothing changes; e.g. on the last of 5
    /// pages, +1 clamps to index 4 and returns.
    /// </summary>
    private async void Page(int d)
    {
        if (_pdf is null || _view is not PageView pv) return;
        int next = Math.Clamp(_pageNo + d, 0, _pdf.Count - 1);
        if (next == _pageNo) return;
        _pageNo = next;
        await RenderPage(pv);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            // Arrow and page keys are taken only while a PDF is open; otherwise they fall through
            // to the base handling.
            case Keys.Left or Keys.PageUp when _pdf != null: Page(-1); return true;
            case Keys.Right or Keys.PageDown when _pdf != null: Page(1); return true;
            case Keys.Escape: Close(); return true;
            // Unlike the Open button, Enter opens the files but leaves the preview open.
            case Keys.Enter: foreach (string f in Current) Shell.Open(f); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// _dock.Busy is raised while the menu is open and lowered on close, floored at 0. Disposal is
    /// posted with BeginInvoke so the menu is not disposed inside its own Closed event.
    /// </summary>
    private void ShareMenu()
    {
        ContextMenuStrip m = Look.Menu();
        Share.Fill(m.Items, _dock, Current.ToList());
        _dock.Busy++;
        m.Closed += (_, _) => { _dock.Busy = Math.Max(0, _dock.Busy - 1); BeginInvoke(() => m.Dispose()); };
        m.Show(_share, new Point(0, _share.Height));
    }

    // Quick Look's panel is a window: drag it anywhere, resize from every edge.
    protected override bool CanResize => true;
    protected override void MovedOrSized()
    {
        if (!_full)
        {
            // Saved unscaled so P() restores it at any scale; e.g. with S = 1.5 a width of 780 is
            // stored as 520.
            Prefs.S.PreviewW = (int)(Width / S);
            Prefs.S.PreviewH = (int)(Height / S);
            Prefs.Save();
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (IsHandleCreated) Look.Frame(this, P(10));
        // Re-renders the PDF page at the new width; the task is not awaited.
        if (_view is PageView pv && _pdf != null) _ = RenderPage(pv);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(Look.Line);
        // The half-pixel inset puts the 1 px outline on pixel centres so anti-aliasing keeps it
        // sharp.
        using var path = Look.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), P(10));
        g.DrawPath(pen, path);
        DrawGrips(g);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        SetView(null); // disposes PdfDoc and whatever view is showing, releasing its file handles
        base.OnFormClosed(e);
    }

    /// <summary>
    /// A single-page PDF hides the label, so the text is built from the document instead; with no
    /// PDF it is empty.
    /// </summary>
    internal string PageText => _page.Visible ? _page.Text : _pdf is { } d ? L.F("Page {0} of {1}", _pageNo + 1, d.Count) : "";
    internal bool IsGrid => _single is null && _view is FlowLayoutPanel;
}
