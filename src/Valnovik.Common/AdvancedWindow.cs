using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace Valnovik.Common;

// The ADVANCED page: everything your add-on can still do once ADVANCED is unlocked, and a single
// BUY button that opens the checkout page. Reached from a locked feature and from the About dialog. It
// never unlocks anything by itself — the only way out that isn't "Not now" is the BUY button, which
// hands off to the browser. Which add-on is always decided by the Product the plugin passed in, so
// this window carries no per-add-on wording of its own.
[SupportedOSPlatform("windows")]
public sealed class AdvancedWindow : Form
{
    private static AdvancedWindow? _open; // At most one, so a second trigger brings the first forward rather than a stack of windows.

    private readonly AdvancedCatalog _catalog;
    private readonly TableLayoutPanel _header;
    private readonly TableLayoutPanel _footer;
    private readonly FlowLayoutPanel _list;
    private readonly Label _star;
    private readonly Label _pitch;
    private readonly Label _note;
    private readonly Button _buy;
    private readonly Button _notNow;
    private readonly List<Label> _listLabels = new();
    private readonly List<Label> _subtle = new(); // Labels that also take the theme's gray.

    private int _wrappedAt = -1;

    // owner == null is for the odd moment an add-on has neither a selection nor a document yet —
    // then the page stands in the middle of the screen instead of on top of its own plugin, and the
    // process gets a taskbar button because there is no other window of its to hold it.
    public static void ShowFor(IWin32Window? owner, AdvancedCatalog catalog)
    {
        // Only on the UI thread — it's where everything else in here runs — so the field needs no lock.
        if (_open != null && !_open.IsDisposed)
        {
            _open.Activate();
            return;
        }

        // Disposed when ShowDialog returns. The finally clears _open even if showing throws, so a
        // later call can open a new page.
        using var window = new AdvancedWindow(catalog);
        _open = window;
        try
        {
            window.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            window.ShowInTaskbar = owner == null;
            if (owner == null)
            {
                window.ShowDialog();
            }
            else
            {
                window.ShowDialog(owner);
            }
        }
        finally
        {
            _open = null;
        }
    }

    private AdvancedWindow(AdvancedCatalog catalog)
    {
        _catalog = catalog;
        var p = catalog.Product;

        SuspendLayout();
        // Sizes and margins below are in 96-DPI units and are scaled to the screen's DPI.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Wording.AdvancedTitle(p);
        Icon = AppIcon.ForWindow();
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(560, 620);
        MinimumSize = new Size(440, 420);

        _header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(20, 18, 20, 14),
            Margin = Padding.Empty
        };
        // The star takes only its own width; the title column gets the rest.
        _header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _star = new Label
        {
            Text = "★",
            AutoSize = true,
            Font = new Font("Segoe UI Symbol", 26f),
            Margin = new Padding(0, 0, 12, 0),
            AccessibleRole = AccessibleRole.Graphic,
            AccessibleName = ""
        };

        var titleColumn = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
        // Hidden when the catalog has no pitch.
        _pitch = Subtle(new Label { Text = catalog.Pitch, AutoSize = true, Margin = Padding.Empty, Visible = catalog.Pitch.Length > 0 });
        titleColumn.Controls.Add(new Label
        {
            Text = Wording.AdvancedTitle(p),
            AutoSize = true,
            Font = new Font(Font.FontFamily, 15f, FontStyle.Bold),
            Margin = new Padding(0, 2, 0, 4),
        });
        titleColumn.Controls.Add(_pitch);

        _header.Controls.Add(_star, 0, 0);
        _header.Controls.Add(titleColumn, 1, 0);

        _list = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(20, 10, 20, 16),
            Margin = Padding.Empty,
            BackColor = SystemColors.Window,
            TabStop = false,
        };

        AddToList(new Label { Text = Wording.AdvancedListHeading(p), AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 4, 0, 2) });
        foreach (var group in catalog.Groups)
        {
            // A group with an empty title gets no heading; its features follow straight on.
            if (group.Title.Length > 0)
            {
                AddToList(Subtle(new Label { Text = group.Title.ToUpperInvariant(), AutoSize = true, Font = new Font(Font.FontFamily, 8f, FontStyle.Bold), Margin = new Padding(0, 14, 0, 0) }));
            }

            foreach (var feature in group.Features)
            {
                AddToList(new Label { Text = feature.Title, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 9, 0, 1) });
                AddToList(Subtle(new Label { Text = feature.Detail, AutoSize = true, Margin = Padding.Empty }));
            }
        }

        _footer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(20, 12, 20, 14),
            Margin = Padding.Empty
        };
        _footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _note = Subtle(new Label
        {
            Text = Wording.AdvancedFooter(p),
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 0, 12, 0)
        });

        // DialogResult.Cancel closes the modal page without a Click handler.
        _notNow = new Button
        {
            Text = "Not now",
            AutoSize = true,
            MinimumSize = new Size(88, 32),
            DialogResult = DialogResult.Cancel,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 0, 8, 0)
        };

        _buy = new Button
        {
            Text = Wording.BuyProductAdvanced(p),
            AutoSize = true,
            MinimumSize = new Size(120, 32),
            Padding = new Padding(10, 0, 10, 0),
            Anchor = AnchorStyles.Right,
            Margin = Padding.Empty
        };
        // The buy button has no DialogResult, so the page is closed here. The owner is read while
        // the form is still open.
        _buy.Click += (_, _) =>
        {
            var owner = Owner;
            Close();
            Browser.OpenBuy(p, owner);
        };

        _footer.Controls.Add(_note, 0, 0);
        _footer.Controls.Add(_notNow, 1, 0);
        _footer.Controls.Add(_buy, 2, 0);

        // Enter buys, Esc closes.
        AcceptButton = _buy;
        CancelButton = _notNow;

        var container = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        container.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        container.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        container.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        container.Controls.Add(_header, 0, 0);
        container.Controls.Add(_list, 0, 1);
        container.Controls.Add(_footer, 0, 2);
        Controls.Add(container);

        ApplyColors();
        ValnovikTheme.FollowInTitleBar(this);
        // A static event holds on to this window; OnFormClosed takes the handler off again.
        ValnovikTheme.Changed += OnThemeChanged;

        // The list and the form are resized separately, so both trigger a rewrap; _wrappedAt keeps
        // an unchanged width from redoing the work.
        _list.ClientSizeChanged += (_, _) => Rewrap();
        ClientSizeChanged += (_, _) => Rewrap();
        ResumeLayout(true);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The width cached before the form was shown is discarded, so the first rewrap at the
        // final size always runs.
        _wrappedAt = -1;
        Rewrap();
        _buy.Focus();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        ValnovikTheme.Changed -= OnThemeChanged;
        base.OnFormClosed(e);
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // BeginInvoke needs a handle, and a closed window has nothing left to recolour.
        if (IsDisposed || !IsHandleCreated) return;
        // Posted, so ApplyColors runs on this window's thread whatever thread raised the event.
        BeginInvoke(new Action(ApplyColors));
    }

    private void ApplyColors()
    {
        _star.ForeColor = ValnovikTheme.IsHighContrast ? SystemColors.ControlText : ValnovikTheme.Accent;
        foreach (var label in _subtle)
        {
            label.ForeColor = ValnovikTheme.SubtleText;
        }
        _list.BackColor = SystemColors.Window;
        ValnovikTheme.StyleAccentButton(_buy);
    }

    // The subtle labels take the theme's gray; the rest keep the system's own colour.
    private Label Subtle(Label label)
    {
        _subtle.Add(label);
        return label;
    }

    private void AddToList(Label label)
    {
        _listLabels.Add(label);
        _list.Controls.Add(label);
    }

    // Every label in the list, the pitch and the footer note wrap inside the width they are given,
    // rather than spreading to whatever one long line the text holds.
    private void Rewrap()
    {
        var width = _list.ClientSize.Width - _list.Padding.Horizontal;
        // Zero before layout, and unchanged widths need nothing redone.
        if (width <= 0 || width == _wrappedAt) return;
        _wrappedAt = width;

        _list.SuspendLayout();
        foreach (var label in _listLabels)
        {
            // A height of 0 leaves the height free while the width is capped, so an AutoSize label
            // wraps. For example, a 520 list with 40 padding gives 480, less each label's margin
            // and 2. Never below 80.
            label.MaximumSize = new Size(Math.Max(80, width - label.Margin.Horizontal - 2), 0);
        }
        _list.ResumeLayout(true);

        // What is left of the header beside the star and its margin.
        var pitchWidth = _header.ClientSize.Width - _header.Padding.Horizontal - _star.Width - _star.Margin.Horizontal;
        _pitch.MaximumSize = new Size(Math.Max(80, pitchWidth), 0);

        // The note gets what is left of the footer beside both buttons, so it wraps rather than
        // pushing them off.
        var noteWidth = _footer.ClientSize.Width - _footer.Padding.Horizontal
            - _notNow.Width - _notNow.Margin.Horizontal
            - _buy.Width - _buy.Margin.Horizontal
            - _note.Margin.Horizontal;
        _note.MaximumSize = new Size(Math.Max(80, noteWidth), 0);
    }
}
