using System.Globalization;
using System.Text;

namespace Valnovik.Common;

// Reads a .lnk file's target from its bytes (MS-SHLLINK), so it works without the Windows shell.
public static class ShellLink
{
    private const int HasIdList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8, IsUnicode = 0x80;

    // The narrow strings are in the system's code page, which Encoding.Default is not everywhere.
    private static readonly Encoding Narrow = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);

    // The stored local path when it is there on this machine (or nothing else is stored);
    // otherwise the relative path, taken from the link's own folder. Null when neither is stored.
    public static string? TargetOf(string lnkPath)
    {
        var b = File.ReadAllBytes(lnkPath);
        // The header size, 0x4C, is also its first field. Shorter files or any other value aren't
        // read as links.
        if (b.Length < 0x4C || BitConverter.ToInt32(b, 0) != 0x4C) return null;

        // LinkFlags sits at offset 20 of the header.
        var flags = BitConverter.ToInt32(b, 20);
        var at = 0x4C;
        // The ID list is skipped by its 2-byte size prefix.
        if ((flags & HasIdList) != 0) at += 2 + BitConverter.ToUInt16(b, at);

        string? local = null;
        if ((flags & HasLinkInfo) != 0)
        {
            // Bit 1 of the LinkInfo flags says a local base path is stored.
            if ((BitConverter.ToInt32(b, at + 8) & 1) != 0) // VolumeIDAndLocalBasePath
            {
                // A LinkInfo header of at least 0x24 bytes carries the Unicode offsets at +28 and
                // +32.
                var wide = BitConverter.ToInt32(b, at + 4) >= 0x24 ? BitConverter.ToInt32(b, at + 28) : 0;
                // The full path is the base path followed by the common path suffix.
                local = wide > 0
                    ? Wide(b, at + wide) + Wide(b, at + BitConverter.ToInt32(b, at + 32))
                    : Ansi(b, at + BitConverter.ToInt32(b, at + 16)) + Ansi(b, at + BitConverter.ToInt32(b, at + 24));
            }
            // The LinkInfo block is skipped by its own leading size.
            at += BitConverter.ToInt32(b, at);
        }

        if (local is { Length: > 0 } && (File.Exists(local) || Directory.Exists(local) || (flags & HasRelativePath) == 0)) return local;
        if ((flags & HasRelativePath) == 0) return null;

        var unicode = (flags & IsUnicode) != 0;
        // The name's count is in characters, so Unicode strings take two bytes each.
        if ((flags & HasName) != 0) at += 2 + BitConverter.ToUInt16(b, at) * (unicode ? 2 : 1);
        var count = BitConverter.ToUInt16(b, at);
        var relative = unicode ? Encoding.Unicode.GetString(b, at + 2, count * 2) : Narrow.GetString(b, at + 2, count);
        var folder = Path.GetDirectoryName(Path.GetFullPath(lnkPath))!;
        return Path.GetFullPath(Path.Combine(folder, relative.Replace('\\', Path.DirectorySeparatorChar)));
    }

    /// <summary>
    /// The string runs up to the next zero byte.
    /// </summary>
    private static string Ansi(byte[] b, int i) => Narrow.GetString(b, i, Array.IndexOf(b, (byte)0, i) - i);

    private static string Wide(byte[] b, int i)
    {
        var end = i;
        while (b[end] != 0 || b[end + 1] != 0) end += 2;
        return Encoding.Unicode.GetString(b, i, end - i);
    }
}
