/*
 * Builds one product description and a catalog of four locked features, then hands Main to
 * ValnovikApp.Run with a callback that makes the window. The window is a single row of three
 * buttons. Each button opens one dialog, and the form itself is passed to the About and
 * locked-feature dialogs as their owner. The callback returns the form to Run.
 */
using Valnovik.Common;

namespace Valnovik.Common.Example;

// A sample product: its window opens the About, locked-feature and support dialogs. Nothing unlocks.
internal static class Program
{
    private static readonly ProductInfo Product = new("SampleNotes", "Sample Notes", "samplenotes", "1.0.0", "https://valnovik.example/buy/sample-notes/");

    /// <summary>
    /// Each entry's first string is its id. The Export button below passes "export-pdf" to
    /// ShowLocked, which is the first entry's id.
    /// </summary>
    private static readonly AdvancedCatalog Catalog = new(Product, "More ways to share and shape your notes.",
    [
        new("export-pdf", "Export to PDF", "Save any note as a PDF file.", "Sharing"),
        new("share-link", "Share by link", "Send a note as a read-only web page.", "Sharing"),
        new("themes", "Themes", "Pick the colours of the editor.", "Looks"),
        new("fonts", "Fonts", "Write in any font on the computer.", "Looks"),
    ]);

    /// <summary>
    /// WinForms needs the main thread to be a single-threaded apartment for its dialogs and the
    /// clipboard.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) => ValnovikApp.Run(Product, args, () =>
    {
        var form = new Form { Text = Product.DisplayName, ClientSize = new Size(460, 64), StartPosition = FormStartPosition.CenterScreen };
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        row.Controls.Add(Button("About…", () => ValnovikDialogs.ShowAbout(form, Catalog, "Notes, kept simple.")));
        row.Controls.Add(Button("Export to PDF…", () => ValnovikDialogs.ShowLocked(form, Catalog, "export-pdf")));
        row.Controls.Add(Button("Support…", () => ValnovikDialogs.ShowSupport(form, Product)));
        form.Controls.Add(row);
        return form;
    });

    /// <summary>
    /// The method shares its name with the type it returns. Inside it, new Button still means the
    /// control type, because a method group is not a type.
    /// </summary>
    private static Button Button(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true };
        // The sender and event args are dropped, so the callers can pass plain parameterless
        // lambdas.
        button.Click += (_, _) => click();
        return button;
    }
}
