// Stands in for Application.SetHighDpiMode and HighDpiMode (.NET 5+), which Mono lacks; Mono has no DPI modes, so it sets nothing.
namespace System.Windows.Forms;

internal enum HighDpiMode
{
    PerMonitorV2,
}

internal static class ApplicationDpiExtensions
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
