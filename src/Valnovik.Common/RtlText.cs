using System.Runtime.Versioning;
using System.Windows.Forms;

namespace Valnovik.Common;

[SupportedOSPlatform("windows")]
public static class RtlText
{
    public static void Apply(Control control, string text)
    {
        var direction = TextDirection.IsRightToLeft(text) ? RightToLeft.Yes : RightToLeft.No;
        // Returning early when nothing changes keeps typing from touching the selection or focus
        // on every keystroke.
        if (control.RightToLeft == direction) return;

        // Switching RightToLeft on a text box re-measures it and can move the caret, so the
        // selection is parked across the switch.
        var box = control as TextBoxBase;
        // Controls that aren't text boxes park 0 and 0, and the Select below is skipped for them.
        var start = box?.SelectionStart ?? 0;
        var length = box?.SelectionLength ?? 0;
        var wasFocused = control.Focused;

        control.RightToLeft = direction;
        box?.Select(start, length);

        // The switch can also take the focus away; give it back.
        if (wasFocused) control.Focus();
    }

    // Flips a text box's direction with what is typed into it, now and on every change.
    public static void Follow(TextBoxBase box)
    {
        // Applied once now so text already in the box sets the direction before any edit.
        Apply(box, box.Text);
        box.TextChanged += (_, _) => Apply(box, box.Text);
    }
}
