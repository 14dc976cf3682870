using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace Valnovik.Common;

// The running program's own icon, for windows and dialogs that aren't handed one.
[SupportedOSPlatform("windows")]
public static class AppIcon
{
    /// <summary>
    /// Returns the executable's first icon at the requested pixel size, or null when the path is
    /// unknown or the icon can't be extracted.
    /// </summary>
    public static Icon? Get(int size)
    {
        var path = Environment.ProcessPath; // The running executable.
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            return Icon.ExtractIcon(path, 0, size);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or System.ComponentModel.Win32Exception)
        {
            return null; // The file has no icon in it, or can't be read — the caller falls back to its own.
        }
    }

    public static Icon ForWindow()
    {
        // Never null: falls back to the stock application icon.
        return Get(SystemInformation.IconSize.Width) ?? SystemIcons.Application;
    }
}
