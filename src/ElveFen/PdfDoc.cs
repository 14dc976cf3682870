using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace ElveFen;

// Renders PDF pages with the PDF engine built into Windows 10+, so no third-party
// library (and no licensing question).
internal sealed class PdfDoc : IDisposable
{
    readonly PdfDocument _doc;
    public int Count => (int)_doc.PageCount;

    private PdfDoc(PdfDocument d) => _doc = d;

    public static async Task<PdfDoc?> Open(string path)
    {
        // Errors here propagate, unlike in Render.
        var file = await StorageFile.GetFileFromPathAsync(path);
        var doc = await PdfDocument.LoadFromFileAsync(file);
        return new PdfDoc(doc);
    }

    // width = the width in pixels to render. At zoom 100% the caller passes the *logical* (DIP)
    // page width — NOT the physical pixel width of the displayed image — because the built-in
    // viewer does not scale the image's pixels (its width:100% CSS scales it relative to its own
    // pixel size), so a bitmap wider than its CSS box gets cropped at the window edge. Rendering
    // straight to the displayed size is what keeps zoom 100% consistent with the other formats.
    // Zoom above 100% passes a larger value, which is what makes the viewer scroll horizontally.
    public async Task<Bitmap?> Render(int index, int width)
    {
        // Any failure, such as an index outside 0..Count-1, returns null rather than throwing.
        try
        {
            using var page = _doc.GetPage((uint)index);
            using var stream = new InMemoryRandomAccessStream();
            // Caps width at 4000 pixels at any zoom; height follows the page's aspect ratio.
            var opts = new PdfPageRenderOptions { DestinationWidth = (uint)Math.Min(4000, width) };
            await page.RenderToStreamAsync(stream, opts);
            using var managed = stream.AsStream();
            using var src = new Bitmap(managed);
            // GDI+ needs a stream-built bitmap's stream kept open; copying lets the stream and
            // source be disposed on return.
            return new Bitmap(src);   // decouple from the stream
        }
        catch { return null; }
    }

    public void Dispose() { }
}
