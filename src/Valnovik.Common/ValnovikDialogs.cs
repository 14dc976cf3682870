/*
 * Builds and shows the program's task dialogs: the locked-feature prompt, the support prompt, the
 * About box and a plain OK note. Each one assembles a TaskDialogPage and shows it through Show, so
 * placement follows one owner rule. It then compares the returned button with its own button
 * objects to decide whether to open the browser through Browser or the ADVANCED page through
 * AdvancedWindow.ShowFor. A single static flag keeps locked-feature prompts from stacking.
 */
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace Valnovik.Common;

[SupportedOSPlatform("windows")]
public static class ValnovikDialogs
{
    // Set while a locked-feature dialog is showing, so a second request doesn't stack another one.
    private static bool _lockedShowing;

    public static void ShowLocked(IWin32Window? owner, AdvancedCatalog catalog, string featureId)
    {
        var feature = catalog.Get(featureId);

        // A click can arrive twice; the second one is swallowed rather than opening a second dialog.
        if (_lockedShowing) return;
        // The flag stays set until the finally block, which runs only after AdvancedWindow.ShowFor
        // returns, so a locked click made while the ADVANCED page is open is swallowed too.
        _lockedShowing = true;
        try
        {
            var product = catalog.Product;
            var buy = new TaskDialogButton(Wording.BuyProductAdvanced(product), enabled: true, allowCloseDialog: true);
            var seeAdvanced = new TaskDialogButton("See everything in ADVANCED", enabled: true, allowCloseDialog: true);
            var notNow = new TaskDialogButton("Not now", enabled: true, allowCloseDialog: true);

            var page = new TaskDialogPage
            {
                Caption = product.DisplayName,
                Heading = Wording.LockedHeading(product, feature),
                Text = feature.Detail,

                // An exclamation mark for a paid-for feature reads as a warning, and nothing here is one;
                // the app's own icon instead.
                Icon = AppTaskIcon(),

                Buttons = { buy, seeAdvanced, notNow },
                DefaultButton = buy,
                AllowCancel = true,
                SizeToContent = true
            };

            // Buttons are matched by reference; "Not now", Esc or the close box match neither
            // branch, and nothing further happens.
            var picked = Show(owner, page);
            if (picked == buy)
            {
                // If the browser fails to start, Browser reports it in its own note, so the result
                // is not checked here.
                Browser.OpenBuy(product, owner);
            }
            else if (picked == seeAdvanced)
            {
                AdvancedWindow.ShowFor(owner, catalog);
            }
        }
        finally
        {
            // Cleared in finally so an exception from either dialog can't leave every later locked
            // prompt blocked.
            _lockedShowing = false;
        }
    }

    public static void ShowSupport(IWin32Window? owner, ProductInfo product)
    {
        var support = new TaskDialogButton("Support VALNOVIK ♥", enabled: true, allowCloseDialog: true);
        var later = new TaskDialogButton("Not now", enabled: true, allowCloseDialog: true);

        var page = new TaskDialogPage
        {
            Caption = "Support VALNOVIK",
            Heading = Wording.SupportHeading(product),
            Text = Wording.SupportText(product),
            Icon = AppTaskIcon(),
            Buttons = { support, later },
            DefaultButton = support,
            AllowCancel = true
        };

        if (Show(owner, page) == support)
        {
            Browser.OpenSupport(owner);
        }
    }

    public static void ShowAbout(IWin32Window? owner, AdvancedCatalog catalog, string description)
    {
        var product = catalog.Product;
        var support = new TaskDialogButton("Support VALNOVIK ♥", enabled: true, allowCloseDialog: true);
        var seeAdvanced = new TaskDialogButton("See everything in ADVANCED", enabled: true, allowCloseDialog: true);
        var close = new TaskDialogButton("Close", enabled: true, allowCloseDialog: true);

        var page = new TaskDialogPage
        {
            Caption = Wording.AboutCaption(product),
            Heading = product.DisplayName,
            Text = Wording.VersionLine(product) + "\n\n" + description,
            Footnote = new TaskDialogFootnote("Made by VALNOVIK · <a href=\"https://valnovik.example\">valnovik.example</a>"),
            EnableLinks = true,
            Buttons = { support, seeAdvanced, close },
            DefaultButton = close,
            AllowCancel = true,

            Icon = AppTaskIcon()
        };

        page.LinkClicked += (_, e) =>
        {
            // Browser.Open throws on anything that isn't a web address, so links are filtered here
            // rather than letting a stray href throw out of the event handler.
            if (ValnovikLinks.IsWebAddress(e.LinkHref))
            {
                Browser.Open(e.LinkHref, owner);
            }
        };

        // Close is the default button here, unlike the other dialogs, so Enter just dismisses the
        // About box.
        var picked = Show(owner, page);
        if (picked == support)
        {
            Browser.OpenSupport(owner);
        }
        else if (picked == seeAdvanced)
        {
            AdvancedWindow.ShowFor(owner, catalog);
        }
    }

    // A plain message with a single OK button.
    public static void Note(IWin32Window? owner, string caption, string heading, string text, TaskDialogIcon? icon = null)
    {
        var page = new TaskDialogPage
        {
            Caption = caption,
            Heading = heading,
            Text = text,
        };
        // Without an icon argument the note shows the standard information icon.
        page.Icon = icon ?? TaskDialogIcon.Information;
        page.Buttons.Add(new TaskDialogButton("OK", enabled: true, allowCloseDialog: true));
        page.AllowCancel = true;
        Show(owner, page);
    }

    // Centred on the owner when there is one, on the screen otherwise.
    public static TaskDialogButton? Show(IWin32Window? owner, TaskDialogPage page)
    {
        // With an owner the dialog is modal to it and centred on it; with none it is centred on
        // the screen.
        return owner != null
            ? TaskDialog.ShowDialog(owner, page)
            : TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterScreen);
    }

    // The app's icon at the size a task dialog draws one; without it, the standard information icon.
    public static TaskDialogIcon? AppTaskIcon()
    {
        var icon = AppIcon.Get(SystemInformation.IconSize.Width);
        // AppIcon.Get returns null when the process path is empty or the icon can't be extracted;
        // either way the information icon stands in.
        return icon == null ? TaskDialogIcon.Information : new TaskDialogIcon(icon);
    }
}
