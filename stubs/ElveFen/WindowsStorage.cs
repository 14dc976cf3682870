// Stands in for Windows.Storage (PdfDoc, Share): a file found by its path.
namespace Windows.Storage;

internal interface IStorageItem { }

internal sealed class StorageFile : IStorageItem
{
    internal string Path { get; }

    private StorageFile(string path) => Path = path;

    public static Task<StorageFile> GetFileFromPathAsync(string path) => Task.Run(() =>
        File.Exists(path) ? new StorageFile(System.IO.Path.GetFullPath(path)) : throw new FileNotFoundException("File not found.", path));
}
