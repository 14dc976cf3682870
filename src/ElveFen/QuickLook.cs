using System.Drawing;
using System.Windows.Forms;

namespace ElveFen;

/// <summary>
/// QuickLook-style preview panel on the screen under the mouse.
/// </summary>
internal static class QuickLook
{
    /// <summary>Open <paramref name="files"/> in the preview panel.</summary>
    public static void Show(DockForm dock, List<string> files)
    {
        Rectangle screen = Screen.FromPoint(Cursor.Position).WorkingArea;

        PreviewForm panel = new PreviewForm(dock, full: true);
        Rectangle viewing = Rectangle.Inflate(screen, -screen.Width / 12, -screen.Height / 14);
        panel.ShowFiles(files, viewing, viewing, viewing);
        panel.Activate();
    }
}
