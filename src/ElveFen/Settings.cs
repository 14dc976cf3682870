/*
 * Builds the dock's settings dialog as a two-column table filled top to bottom, with check boxes,
 * drop-downs and sliders that write straight into Prefs and save on each change. The _loading flag
 * is raised while Build runs, so handlers fired by setting a control's starting value do not write
 * back. The dialog also follows the shared search index: it listens for its Changed event, posts
 * the redraw onto its own thread, and stops listening when closed. Reset to Defaults rebuilds the
 * whole table from the restored values.
 */
using Microsoft.Win32;

namespace ElveFen;

sealed class SettingsForm : Form
{
    readonly DockForm _dock;
    /// <summary>
    /// True only while Build runs; every change handler made there checks it, so setting starting
    /// values never calls the save callbacks.
    /// </summary>
    bool _loading;
    /// <summary>
    /// The current table; Section, Row and the button row all add at _t.RowCount and then raise it,
    /// so each new row lands below the last.
    /// </summary>
    TableLayoutPanel _t;
    readonly Label _index = new() { AutoSize = true };

    public SettingsForm(DockForm dock)
    {
        _dock = dock;
        Text = L.T("ElveFen Settings");
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen; AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink; Padding = new Padding(18);
        try
        {
            using var s = typeof(SettingsForm).Assembly.GetManifestResourceStream("app.ico");
            if (s != null) Icon = new Icon(s);
        }
        catch { }
        Build();
        Look.Style(this);
        SearchIndex.Shared.Changed += IndexChanged;
        // The index is shared and outlives this form, so the handler is taken off here or it would
        // keep being called after the form is gone.
        FormClosed += (_, _) => SearchIndex.Shared.Changed -= IndexChanged;
        ShowIndex();
    }

    void IndexChanged()
    {
        if (IsDisposed) return;
        // The update is posted with BeginInvoke to run on the form's thread; the catch covers the
        // form losing its handle between the IsDisposed check and this call.
        try { BeginInvoke(new Action(ShowIndex)); } catch { }
    }

    void ShowIndex()
    {
        var si = SearchIndex.Shared;
        // A build with nothing counted yet shows the listing message; a finished build with count
        // 12345 at 14:05 shows "12,345 folders and files · updated 14:05"; with no build time at
        // all it shows "Not listed yet".
        _index.Text = si.Building && si.Count == 0
            ? L.T("Listing your folders…")
            : si.BuiltAt is { } a
                ? L.F("{0} folders and files · updated {1}",
                      si.Count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                      a.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture))
                : L.T("Not listed yet");
    }

    void Build()
    {
        _loading = true;
        _t = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
        _t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Controls.Add(_t);

        Section(L.T("General"));
        var lang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        lang.Items.AddRange(new object[] { "English", "العربية" });
        lang.SelectedIndex = L.Ar ? 1 : 0;
        lang.SelectedIndexChanged += (_, _) =>
        {
            if (_loading) return;
            Prefs.S.Lang = lang.SelectedIndex == 1 ? "ar" : "en";
            Prefs.Save();
            // The language is applied first, then the dock is told after this handler has
            // returned, through BeginInvoke.
            L.Init(Prefs.S.Lang);
            BeginInvoke(new Action(_dock.LanguageChanged));
        };
        Row(L.T("Language"), lang);
        var login = Check(L.T("Start ElveFen at login"), Login.IsOn, v => Login.Set(v));
        Row("", login);

        Section(L.T("Dock"));
        var pos = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        foreach (var e in Enum.GetValues<DockEdge>()) pos.Items.Add(EdgeExt.Title(e));
        // The drop-down lists the edges in enum order, so the index and the casts to and from
        // DockEdge match only while DockEdge values run 0, 1, 2… in declaration order.
        pos.SelectedIndex = (int)Prefs.Edge;
        pos.SelectedIndexChanged += (_, _) => { if (!_loading) _dock.SetEdge((DockEdge)pos.SelectedIndex); };
        Row(L.T("Position on screen"), pos);
        // Sliders work in whole percent: a stored size of 0.85 becomes 85, is shown as "85%", and
        // a move to 90 saves 0.9.
        Row(L.T("Size"), Slider(70, 130, (int)Math.Round(Prefs.Size * 100), v => $"{v}%",
            v => { Prefs.S.Size = v / 100.0; Prefs.Save(); }));
        Row(L.T("Opacity"), Slider(30, 100, (int)Math.Round(Prefs.Opacity * 100), v => $"{v}%",
            v => { Prefs.S.Opacity = v / 100.0; Prefs.Save(); }));
        var hide = Check(L.T("Auto-hide"), Prefs.S.AutoHide, v => { Prefs.S.AutoHide = v; Prefs.Save(); if (!v) _dock.ShowDock(); });
        Row("", hide);
        var openShown = Check(L.T("Show folders open in File Explorer"), Prefs.S.ShowOpenFolders, v => { Prefs.S.ShowOpenFolders = v; Prefs.Save(); });
        Row("", openShown);
        var previews = Check(L.T("Preview a file when it is clicked"), Prefs.S.ShowPreviews, v => { Prefs.S.ShowPreviews = v; Prefs.Save(); });
        Row("", previews);
        var showSearch = Check(L.T("Search box at the start of the dock"), Prefs.S.ShowSearch, v => { Prefs.S.ShowSearch = v; Prefs.Save(); });
        Row("", showSearch);
        var rebuild = new Button { Text = L.T("Rebuild Now"), AutoSize = true };
        rebuild.Click += (_, _) => SearchIndex.Shared.Rebuild();
        var indexRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        _index.Margin = new Padding(0, 8, 10, 0);
        indexRow.Controls.Add(_index); indexRow.Controls.Add(rebuild);
        Row(L.T("Search list"), indexRow);

        Section(L.T("Timing"));
        // These sliders hold hundredths of a second: a delay of 0.35 becomes 35 and is shown as
        // "0.35 s".
        Row(L.T("Show after (outer edge)"), Slider(0, 100, (int)Math.Round(Prefs.RevealDelay * 100), v => Sec(v / 100.0),
            v => { Prefs.S.RevealDelay = v / 100.0; Prefs.Save(false); }));
        Row(L.T("Show after (between screens)"), Slider(5, 100, (int)Math.Round(Prefs.SeamDelay * 100), v => Sec(v / 100.0),
            v => { Prefs.S.SeamDelay = v / 100.0; Prefs.Save(false); }));
        Row(L.T("Hide after"), Slider(10, 300, (int)Math.Round(Prefs.HideDelay * 100), v => Sec(v / 100.0),
            v => { Prefs.S.HideDelay = v / 100.0; Prefs.Save(false); }));

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                                            Dock = DockStyle.Fill, Margin = new Padding(0, 16, 0, 0) };
        var close = new Button { Text = L.T("Close"), AutoSize = true, MinimumSize = new Size(90, 0) };
        close.Click += (_, _) => Close();
        var reset = new Button { Text = L.T("Reset to Defaults"), AutoSize = true };
        reset.Click += (_, _) =>
        {
            Prefs.ResetToDefaults();
            // A reset also turns starting at login back on.
            Login.Set(true);
            _dock.SetEdge(Prefs.Edge);
            // The old table is kept so it can be disposed after the rebuild has replaced it.
            var old = _t;
            Controls.Clear();
            Build();
            Look.Style(this);
            ShowIndex();
            // Disposing it now would destroy the Reset button whose Click is still running.
            BeginInvoke(new Action(old.Dispose));   // after this click, whose button it holds
        };
        buttons.Controls.Add(close);
        buttons.Controls.Add(reset);
        // The button row goes below the last settings row and spans both columns.
        _t.Controls.Add(buttons, 0, _t.RowCount);
        _t.SetColumnSpan(buttons, 2);
        _t.RowCount++;
        AcceptButton = close;
        // Enter and Esc both just close, since every change has already been saved.
        CancelButton = close;
        _loading = false;
    }

    static string Sec(double s) => L.F("{0} s", s.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));

    void Section(string title)
    {
        var l = new Label
        { Text = title, AutoSize = true, Font = Look.Px(14 * this.DeviceDpi / 96f, 600),
          Margin = new Padding(0, _t.RowCount == 0 ? 0 : 14, 0, 6) };
        _t.Controls.Add(l, 0, _t.RowCount);
        _t.SetColumnSpan(l, 2);
        _t.RowCount++;
    }

    void Row(string label, Control c)
    {
        var l = new Label { Text = label, AutoSize = true, Margin = new Padding(0, 8, 14, 4) };
        c.Margin = new Padding(0, 4, 0, 4);
        _t.Controls.Add(l, 0, _t.RowCount);
        _t.Controls.Add(c, 1, _t.RowCount);
        _t.RowCount++;
    }

    CheckBox Check(string text, bool on, Action<bool> set)
    {
        var cb = new CheckBox { Text = text, Checked = on, AutoSize = true };
        cb.CheckedChanged += (_, _) => { if (!_loading) set(cb.Checked); };
        return cb;
    }

    Control Slider(int min, int max, int value, Func<int, string> show, Action<int> set)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        var tb = new TrackBar
        { Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max), TickStyle = TickStyle.None,
          Width = 220, AutoSize = false, Height = 30 };
        var label = new Label { Text = show(tb.Value), AutoSize = true, Margin = new Padding(6, 6, 0, 0) };
        tb.ValueChanged += (_, _) =>
        {
            // The number beside the bar always follows it, while saving waits until the dialog has
            // finished loading.
            label.Text = show(tb.Value);
            if (!_loading) set(tb.Value);
        };
        row.Controls.Add(tb);
        row.Controls.Add(label);
        return row;
    }
}
