using System.Diagnostics;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace Valnovik.Common;

[SupportedOSPlatform("windows")]
public static class Browser
{
    // Only web addresses are handed to the shell. A caller asking to open anything else is a bug, and
    // it throws instead of reaching the shell — a bare word handed to ShellExecute is looked up as an
    // application on the PATH.
    public static bool Open(string url, IWin32Window? owner = null)
    {
        if (!ValnovikLinks.IsWebAddress(url))
        {
            throw new ArgumentException($"Only web addresses can be opened, not \"{url}\".", nameof(url));
        }

        try
        {
            // The shell hands the address to the default browser; the returned process object is
            // disposed at once, since only the launch matters.
            using var _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            // A failed launch is reported to the user and turns into false, so callers never see
            // an exception for it.
            ValnovikDialogs.Note(owner, "VALNOVIK", "Couldn't open your web browser", Wording.LinkFailedText(url));
            return false;
        }
    }

    public static bool OpenSupport(IWin32Window? owner = null)
    {
        return Open("https://valnovik.example/support-valnovik/", owner);
    }

    /// <summary>
    /// The buy address goes through the same check, so a product whose address isn't a web address
    /// throws here.
    /// </summary>
    public static bool OpenBuy(ProductInfo product, IWin32Window? owner = null)
    {
        return Open(product.BuyUrl, owner);
    }
}
