// Stands in for members Mono's WinForms and mscorlib lack: Control.DeviceDpi, FolderBrowserDialog's Multiselect, UseDescriptionForTitle and SelectedPaths, Enum.GetValues<T>().
using System.Runtime.CompilerServices;

namespace ElveFen;

internal static class MonoMissing
{
    private static int _dpi;
    private sealed class Options { public bool Multiselect, DescriptionForTitle; }
    private static readonly ConditionalWeakTable<FolderBrowserDialog, Options> _options = new();

    extension(Control c)
    {
        // Mono has one DPI for all screens (X's Xft.dpi, else 96); a Graphics for no window reads it without creating a handle.
        public int DeviceDpi
        {
            get
            {
                if (_dpi == 0) using (var g = Graphics.FromHwnd(IntPtr.Zero)) _dpi = (int)Math.Round(g.DpiX);
                return _dpi;
            }
        }
    }

    // Mono's dialog picks one folder and shows the description inside its window: both settings are only kept.
    extension(FolderBrowserDialog d)
    {
        public bool Multiselect { get => _options.GetOrCreateValue(d).Multiselect; set => _options.GetOrCreateValue(d).Multiselect = value; }
        public bool UseDescriptionForTitle { get => _options.GetOrCreateValue(d).DescriptionForTitle; set => _options.GetOrCreateValue(d).DescriptionForTitle = value; }
        public string[] SelectedPaths => d.SelectedPath is { Length: > 0 } p ? [p] : [];
    }

    extension(Enum)
    {
        public static T[] GetValues<T>() where T : struct, Enum => (T[])Enum.GetValues(typeof(T));
    }
}
