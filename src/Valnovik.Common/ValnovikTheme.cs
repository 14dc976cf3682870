using System.Runtime.Versioning;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Valnovik.Common;

// The system's own colours, read fresh each time, and Changed when the user changes them.
[SupportedOSPlatform("windows")]
public static class ValnovikTheme
{
    private static bool _following;

    public static event EventHandler? Changed;

    public static bool IsHighContrast => SystemInformation.HighContrast;

    public static Color Accent => SystemColors.Highlight;

    public static Color SubtleText => SystemColors.GrayText;

    public static void Apply()
    {
        if (_following) return;
        _following = true;
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category is UserPreferenceCategory.Color or UserPreferenceCategory.VisualStyle or UserPreferenceCategory.Accessibility or UserPreferenceCategory.General)
            {
                Changed?.Invoke(null, EventArgs.Empty);
            }
        };
    }

    // The frame is drawn by the system; the window repaints in the new colours until it closes.
    public static void FollowInTitleBar(Form form)
    {
        EventHandler repaint = (_, _) =>
        {
            if (form.IsHandleCreated && !form.IsDisposed) form.BeginInvoke(new Action(() => form.Invalidate(true)));
        };
        Changed += repaint;
        form.FormClosed += (_, _) => Changed -= repaint;
    }

    // The accent colour as the button's fill; in high contrast the system's own button instead.
    public static void StyleAccentButton(Button button)
    {
        if (IsHighContrast)
        {
            button.FlatStyle = FlatStyle.Standard;
            button.UseVisualStyleBackColor = true;
            button.ResetForeColor();
            return;
        }

        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = Accent;
        button.BackColor = Accent;
        button.ForeColor = SystemColors.HighlightText;
    }
}
