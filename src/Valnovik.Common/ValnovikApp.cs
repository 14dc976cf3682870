using System.Runtime.Versioning;
using System.Windows.Forms;

namespace Valnovik.Common;

[SupportedOSPlatform("windows")]
public static class ValnovikApp
{
    public static int Run(ProductInfo product, string[] args, Func<Form> createMainForm, Action<Form>? bringForward = null)
    {
        // Must run before any window exists, since the compatible-text-rendering default can't be
        // set once one has been created.
        Initialize();

        // Installing comes before anything else; `false` means this process has nothing more to do.
        if (!SelfInstall.Run(product, args))
        {
            return 0;
        }

        // Null means another instance already holds the claim, so this one exits. The claim is
        // released only when Run returns, after the message loop ends.
        using var instance = SingleInstance.Claim(product);
        if (instance == null)
        {
            return 0;
        }

        var form = createMainForm();

        // A form still wearing WinForms' default icon gets the app's own; a form that chose its own
        // keeps it.
        using (var blank = new Form())
        {
            // A throwaway form shows what the default icon is.
            if (form.Icon == blank.Icon)
            {
                form.Icon = AppIcon.ForWindow();
            }
        }

        ValnovikTheme.FollowInTitleBar(form);
        // Without a bringForward action, null is passed on.
        instance.BringForwardOnRequest(form, bringForward == null ? null : () => bringForward(form));
        Application.Run(form);
        return 0;
    }

    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Per-monitor v2, so a window dragged to a monitor at another DPI is redrawn crisp there
        // rather than scaled up blurry.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        // Runs once before any window exists, then follows the system's colours.
        ValnovikTheme.Apply();
    }
}
