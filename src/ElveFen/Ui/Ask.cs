/*
 * Builds small modal dialogs from standard WinForms controls. Make creates an auto-sizing fixed
 * dialog holding a one-column table and an OK button, and Buttons adds a Cancel button and a bar
 * holding both. Text and Tag add their own rows to the table, then call Buttons so the buttons
 * come last. While a dialog is open, each of them raises the dock's Busy count and lowers it in a
 * finally block, so the count is restored even if the dialog throws.
 */
using System.Drawing.Drawing2D;
using Valnovik.Common;

namespace ElveFen;

/// <summary>
/// Small themed modal dialogs built out of standard controls.
/// </summary>
internal static class Ask
{
    /// <summary>
    /// The OK button is returned but not placed anywhere; Buttons adds it to the bar.
    /// </summary>
    static Form Make(string title, out TableLayoutPanel t, out Button ok)
    {
        Form f = new Form();
        f.Text = title;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = f.MinimizeBox = false;
        f.ShowInTaskbar = false;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.TopMost = true;
        f.AutoSize = true;
        f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        f.Padding = new Padding(14);
        t = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        f.Controls.Add(t);
        // With DialogResult set, clicking OK closes the modal dialog and ShowDialog returns OK.
        ok = new Button { Text = L.T("OK"), DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(90, 0) };
        f.AcceptButton = ok;

        return f;
    }

    static FlowLayoutPanel Buttons(Form f, Button ok)
    {
        Button cancel = new Button { Text = L.T("Cancel"), DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(90, 0) };
        // Setting CancelButton makes Escape close the dialog with Cancel.
        f.CancelButton = cancel;

        // Right-to-left flow puts OK, added first, at the right edge with Cancel to its left.
        FlowLayoutPanel bar = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0) };
        bar.Controls.Add(ok);
        bar.Controls.Add(cancel);
        return bar;
    }

    /// <summary>Ask for a single line of text.</summary>
    public static string? Text(Control owner, string title, string prompt, string initial)
    {
        DockForm? dock = Program.Dock;
        if (dock != null)
        {
            dock.Busy++;
        }
        try
        {
            using Form f = Make(title, out TableLayoutPanel t, out Button ok);
            t.Controls.Add(new Label { Text = prompt, AutoSize = true, Margin = new Padding(0, 0, 0, 6) });

            TextBox box = new TextBox { Text = initial, Width = 300 };
            // Re-applied on every edit, so text direction follows the current content.
            box.TextChanged += (_, _) => RtlText.Apply(box, box.Text);
            t.Controls.Add(box);
            t.Controls.Add(Buttons(f, ok));

            Look.Style(f);
            // Selecting the initial text after focusing lets typing replace it at once.
            f.Shown += (_, _) =>
            {
                f.Activate();
                box.Focus();
                box.SelectAll();
            };
            // Cancel, Escape or the close box give null; OK gives the trimmed text, which can be
            // empty.
            return f.ShowDialog() == DialogResult.OK ? box.Text.Trim() : null;
        }
        finally
        {
            if (dock != null)
            {
                dock.Busy--;
            }
        }
    }

    /// <summary>Ask for a tag name and a colour.</summary>
    public static (string? label, int colour) Tag(Control owner)
    {
        DockForm? dock = Program.Dock;
        if (dock != null)
        {
            dock.Busy++;
        }
        try
        {
            using Form f = Make(L.T("New Tag…"), out TableLayoutPanel t, out Button ok);
            t.Controls.Add(new Label { Text = L.T("Tag name"), AutoSize = true, Margin = new Padding(0, 0, 0, 6) });
            TextBox box = new TextBox { Width = 300 };
            t.Controls.Add(box);
            t.Controls.Add(new Label { Text = L.T("Colour"), AutoSize = true, Margin = new Padding(0, 10, 0, 6) });

            ComboBox colours = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, DrawMode = DrawMode.OwnerDrawFixed };
            for (int i = 0; i < Tags.ColourNames.Length; i++)
            {
                colours.Items.Add(L.T(Tags.ColourNames[i]));
            }
            // The first colour is preselected, so SelectedIndex is never -1 on return.
            colours.SelectedIndex = 0;
            colours.DrawItem += (_, e) =>
            {
                e.DrawBackground();
                // An index of -1 is drawn for an empty selection area, which has no item to paint.
                if (e.Index < 0) return;
                using SolidBrush b = new SolidBrush(Tags.Colours[e.Index]);
                // Swatch diameter leaves 4 px above and below, e.g. a 20 px row gives a 12 px
                // circle, and the text starts d + 10 px from the left.
                int d = e.Bounds.Height - 8;
                // Item 0 gets no circle, but its text keeps the same offset so the names line up.
                if (e.Index > 0)
                {
                    e.Graphics.FillEllipse(b, e.Bounds.Left + 4, e.Bounds.Top + 4, d, d);
                }
                TextRenderer.DrawText(e.Graphics, (string)colours.Items[e.Index]!, colours.Font, new Point(e.Bounds.Left + d + 10, e.Bounds.Top + 2), Look.Text);
            };
            t.Controls.Add(colours);
            t.Controls.Add(Buttons(f, ok));

            Look.Style(f);
            f.Shown += (_, _) => { f.Activate(); box.Focus(); };
            // The colour is an index into Tags.Colours and Tags.ColourNames; on cancel the result
            // is (null, 0).
            return f.ShowDialog() == DialogResult.OK ? (box.Text.Trim(), colours.SelectedIndex) : (null, 0);
        }
        finally
        {
            if (dock != null)
            {
                dock.Busy--;
            }
        }
    }
}
