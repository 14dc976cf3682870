// Stands in for the TaskDialog family (.NET 5+), which Mono lacks: a small dialog with the page's caption, heading, text, icon, footnote links and buttons.
using System.Text;
using System.Text.RegularExpressions;

namespace System.Windows.Forms;

public enum TaskDialogStartupLocation
{
    CenterScreen,
    CenterOwner,
}

/// <summary>
/// Unlike the real class, there are no stock buttons such as OK or Cancel, and no Click event.
/// </summary>
public sealed class TaskDialogButton(string? text, bool enabled = true, bool allowCloseDialog = true)
{
    internal string? Text => text;
    internal bool Enabled => enabled;
    internal bool AllowCloseDialog => allowCloseDialog;
}

public sealed class TaskDialogIcon(Icon icon)
{
    /// <summary>
    /// Information is the only icon here. The real class also offers Warning, Error, Shield and
    /// others.
    /// </summary>
    public static readonly TaskDialogIcon Information = new(SystemIcons.Information);

    internal Icon Icon => icon;
}

public sealed class TaskDialogFootnote(string? text)
{
    internal string? Text => text;
}

public sealed class TaskDialogLinkClickedEventArgs(string linkHref) : EventArgs
{
    public string LinkHref => linkHref;
}

public sealed class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public TaskDialogIcon? Icon { get; set; }
    public List<TaskDialogButton> Buttons { get; } = [];
    public TaskDialogButton? DefaultButton { get; set; }
    public bool AllowCancel { get; set; }
    public bool SizeToContent { get; set; }
    public TaskDialogFootnote? Footnote { get; set; }
    public bool EnableLinks { get; set; }

    public event EventHandler<TaskDialogLinkClickedEventArgs>? LinkClicked;

    internal void OnLinkClicked(string href) => LinkClicked?.Invoke(this, new TaskDialogLinkClickedEventArgs(href));
}

public static class TaskDialog
{
    private static readonly Regex Anchor = new("<a href=\"(.*?)\">(.*?)</a>");

    // Raised once a dialog is on screen, with its page and its buttons: how tests click one.
    public static event Action<TaskDialogPage, Button[]>? Shown;

    public static TaskDialogButton? ShowDialog(IWin32Window owner, TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner) =>
        Show(owner, page, startupLocation);

    public static TaskDialogButton? ShowDialog(TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner) =>
        Show(null, page, startupLocation);

    // The button clicked; null when the dialog is cancelled (Esc or its close box, with AllowCancel).
    private static TaskDialogButton? Show(IWin32Window? owner, TaskDialogPage page, TaskDialogStartupLocation location)
    {
        // Cancelling leaves this null. The real TaskDialog returns TaskDialogButton.Cancel
        // instead, even when no such button was added.
        TaskDialogButton? picked = null;
        // The real SizeToContent lets the dialog widen to fit its content. Here it only picks a
        // fixed wrap width of 560 instead of 380.
        var width = page.SizeToContent ? 560 : 380;
        using var form = new Form
        {
            Text = page.Caption ?? "",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ControlBox = page.AllowCancel,
            ShowInTaskbar = false,
            KeyPreview = true,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(14),
            StartPosition = owner != null && location == TaskDialogStartupLocation.CenterOwner ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
        };
        form.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape && page.AllowCancel) form.Close();
        };

        // One column of rows: the icon beside heading and text, the buttons, the footnote.
        var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        var body = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        if (page.Icon != null)
        {
            body.Controls.Add(new PictureBox { Image = page.Icon.Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize, Margin = new Padding(0, 0, 12, 0) });
        }
        var texts = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.TopDown };
        texts.Controls.Add(new Label { Text = page.Heading, AutoSize = true, MaximumSize = new Size(width, 0), Font = new Font(form.Font.FontFamily, 12f), ForeColor = SystemColors.HotTrack });
        texts.Controls.Add(Linked(page, page.Text, width));
        body.Controls.Add(texts);
        table.Controls.Add(body);

        var buttons = page.Buttons.Select(b =>
        {
            var button = new Button { Text = b.Text, Enabled = b.Enabled, AutoSize = true, MinimumSize = new Size(88, 28) };
            button.Click += (_, _) =>
            {
                if (!b.AllowCloseDialog) return;
                picked = b;
                form.Close();
            };
            if (b == page.DefaultButton) form.AcceptButton = button;
            return button;
        }).ToArray();
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right, Margin = new Padding(0, 16, 0, 0) };
        row.Controls.AddRange(buttons);
        table.Controls.Add(row);
        if (page.Footnote != null) table.Controls.Add(Linked(page, page.Footnote.Text, width + 60));
        form.Controls.Add(table);
        form.Shown += (_, _) =>
        {
            (form.AcceptButton as Control)?.Focus();
            Shown?.Invoke(page, buttons);
        };
        form.ShowDialog(owner);
        return picked;
    }

    // The text with each <a href="...">name</a> shown as its name, a link when the page enables links.
    private static LinkLabel Linked(TaskDialogPage page, string? text, int width)
    {
        text ??= "";
        var shown = new StringBuilder();
        var links = new List<(int Start, int Length, string Href)>();
        var at = 0;
        foreach (Match m in Anchor.Matches(text))
        {
            shown.Append(text, at, m.Index - at);
            links.Add((shown.Length, m.Groups[2].Length, m.Groups[1].Value));
            shown.Append(m.Groups[2].Value);
            at = m.Index + m.Length;
        }

        var label = new LinkLabel { Text = shown.Append(text, at, text.Length - at).ToString(), AutoSize = true, MaximumSize = new Size(width, 0), Margin = new Padding(0, 8, 0, 0) };
        label.Links.Clear();
        if (page.EnableLinks)
        {
            foreach (var (start, length, href) in links) label.Links.Add(start, length, href);
            label.LinkClicked += (_, e) => page.OnLinkClicked((string)e.Link.LinkData);
        }
        return label;
    }
}
