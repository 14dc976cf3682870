// Stands in for Icon.ExtractIcon(path, id, size) (.NET 8+), which Mono lacks: an .ico file's own icon at the size asked; Mono reads no icon out of a program file, so any other file has none.
namespace System.Drawing;

internal static class IconExtractExtensions
{
    extension(Icon)
    {
        // Mono reads no icon index: id goes unused. A missing file throws FileNotFoundException (an IOException), an empty path ArgumentException.
        public static Icon? ExtractIcon(string filePath, int id, int size) =>
            filePath.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) ? new Icon(filePath, size, size)
            : File.Exists(filePath) ? null : throw new FileNotFoundException("No such file.", filePath);
    }
}
