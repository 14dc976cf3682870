// Stands in for Windows.Storage.Streams (PdfDoc): a stream held in memory.
namespace Windows.Storage.Streams;

internal sealed class InMemoryRandomAccessStream : IDisposable
{
    internal readonly MemoryStream Data = new();

    public Stream AsStream() => Data;

    public void Dispose() => Data.Dispose();
}
