// Stands in for Windows.Data.Pdf (PdfDoc), handing on to poppler-utils: pdfinfo counts the pages, pdftoppm renders one.
using System.Diagnostics;
using System.Text;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

internal sealed class PdfDocument
{
    private readonly string _path;
    public uint PageCount { get; }

    private PdfDocument(string path, uint pages) { _path = path; PageCount = pages; }

    public static Task<PdfDocument> LoadFromFileAsync(StorageFile file) => Task.Run(() =>
    {
        var info = Encoding.UTF8.GetString(Run("pdfinfo", file.Path, ""));
        return new PdfDocument(file.Path, uint.Parse(info.Split('\n').Last(l => l.StartsWith("Pages:")).Substring(6)));
    });

    public PdfPage GetPage(uint index) => index < PageCount ? new(_path, index) : throw new ArgumentOutOfRangeException(nameof(index));

    // What the tool prints for the file; a failure (not a PDF, no such page) throws with the tool's message.
    internal static byte[] Run(string tool, string file, string args)
    {
        var quoted = "\"" + file.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        var psi = new ProcessStartInfo(tool, args + " " + quoted)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        using var o = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(o);
        p.WaitForExit();
        return p.ExitCode == 0 ? o.ToArray() : throw new InvalidDataException($"{tool}: {err.Result.Trim()}");
    }
}

internal sealed class PdfPage : IDisposable
{
    private readonly string _path;
    private readonly uint _n;

    internal PdfPage(string path, uint index) { _path = path; _n = index + 1; }

    public Task RenderToStreamAsync(InMemoryRandomAccessStream destination, PdfPageRenderOptions options) => Task.Run(() =>
    {
        var png = PdfDocument.Run("pdftoppm", _path, $"-png -singlefile -r 96 -f {_n} -l {_n} -scale-to-x {options.DestinationWidth} -scale-to-y -1");
        destination.Data.Write(png, 0, png.Length);
        destination.Data.Position = 0;
    });

    /// <summary>
    /// Dispose does nothing here, whereas the real PdfPage releases its native page.
    /// </summary>
    public void Dispose() { }
}

/// <summary>
/// Only DestinationWidth exists in this stub. The real options also carry a height, a background
/// colour, a source rectangle and an encoder id.
/// </summary>
internal sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }
}
