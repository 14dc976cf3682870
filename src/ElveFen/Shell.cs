/*
 * Wraps the Windows shell calls the app makes for files. Icons and thumbnails come from the shell
 * image factory and are cached in one dictionary keyed by size, mode and path. The synchronous
 * Icon, the background queue and Forget all share that cache. IconAsync starts one STA worker
 * thread on first use, and that thread hands each result back to the requesting control with
 * BeginInvoke. The remaining methods launch files or Explorer, show the Open With dialog, read the
 * per-user Open With list from the registry, fill the clipboard and start drag-out.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ElveFen;

// Everything that talks to Windows about a file: icons (shell factory → cache →
// background thread), default apps, Explorer integration, clipboard, drag-out.
static class Shell
{
    /// <summary>
    /// Failed loads are stored as null, so a path with no icon is not retried until its entry is
    /// removed or the cache is cleared. Keys ignore case, as Windows paths do.
    /// </summary>
    static readonly ConcurrentDictionary<string, Bitmap?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Icon passes only RESIZETOFIT (0, which lets the shell return a thumbnail) or ICONONLY (which
    /// forces the file-type icon).
    /// </summary>
    const int SIIGBF_RESIZETOFIT = 0x0, SIIGBF_BIGGERSIZEOK = 0x1, SIIGBF_ICONONLY = 0x4, SIIGBF_THUMBNAILONLY = 0x8;

    struct SIZE
    {
        public int cx, cy;
        public SIZE(int x, int y) { cx = x; cy = y; }
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(SIZE size, int flags, out IntPtr phbm);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName(string path, IntPtr pbc,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.Interface)] out object ppv);

    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);

    public static Bitmap? Icon(string path, int px = 16, bool thumbnail = false)
    {
        // For a 32 px thumbnail of C:\a.jpg the key is "32|1|C:\a.jpg", so each size and mode of a
        // path gets its own entry.
        string key = $"{px}|{(thumbnail ? 1 : 0)}|{path}";
        if (Cache.TryGetValue(key, out var hit)) return hit;
        // Thumbnail mode asks for a thumbnail first and falls back to an icon-only request; plain
        // mode makes a single icon-only request.
        var img = Load(path, px, thumbnail ? SIIGBF_RESIZETOFIT : SIIGBF_ICONONLY)
               ?? (thumbnail ? Load(path, px, SIIGBF_ICONONLY) : null);
        // The cache is emptied all at once rather than trimmed entry by entry; the new entry is
        // added after the check.
        if (Cache.Count > 1500) Cache.Clear();
        Cache[key] = img;
        return img;
    }

    // Queue of icon requests handed off to a background thread.
    static readonly BlockingCollection<(string Path, int Px, bool Thumb, Control Owner, Action<Bitmap?> Done)> Queue = new(new ConcurrentStack<(string, int, bool, Control, Action<Bitmap?>)>());
    static Thread? _worker;

    // Icon off the UI thread (the shell factory blocks while it loads the icon).
    public static void IconAsync(Control owner, string path, int px, bool thumbnail, Action<Bitmap?> done)
    {
        string key = $"{px}|{(thumbnail ? 1 : 0)}|{path}";
        if (Cache.TryGetValue(key, out var hit)) { done(hit); return; }
        // The worker is created on the first request and then blocks on the queue for the life of
        // the process.
        if (_worker == null)
        {
            _worker = new Thread(() =>
            {
                foreach (var job in Queue.GetConsumingEnumerable())
                {
                    // Jobs for controls closed while queued are skipped; the check is repeated
                    // after loading because the load can take a while.
                    if (job.Owner.IsDisposed) continue;
                    var img = Icon(job.Path, job.Px, job.Thumb);
                    // BeginInvoke runs the callback on the owner's UI thread, so done may touch
                    // the control.
                    try { if (!job.Owner.IsDisposed && job.Owner.IsHandleCreated) job.Owner.BeginInvoke(() => job.Done(img)); }
                    catch { } // overlay closed in between
                }
            }) { IsBackground = true, Name = "icons" };
            // The shell COM objects are created on this thread, and the apartment state must be
            // set before Start.
            _worker.SetApartmentState(ApartmentState.STA);
            _worker.Start();
        }
        Queue.Add((path, px, thumbnail, owner, done));
    }

    // Folder was rewritten (image changed at the same path): drop cached icons for
    // it — the thumbnail cache a cloud client uses, otherwise serves the old image.
    public static void Forget(string path)
    {
        // Matching the "|path" suffix removes every size and mode for that path; ToList takes a
        // snapshot before removal.
        foreach (var key in Cache.Keys.Where(k => k.EndsWith("|" + path, StringComparison.OrdinalIgnoreCase)).ToList())
            Cache.TryRemove(key, out _);
    }

    /// <summary>
    /// Any error returns null, including a nonzero result, a null handle, or an exception from
    /// SHCreateItemFromParsingName (which throws because PreserveSig is false). The HBITMAP is
    /// freed in finally on every path.
    /// </summary>
    static Bitmap? Load(string path, int px, int flags)
    {
        IntPtr h = IntPtr.Zero;
        try
        {
            SHCreateItemFromParsingName(path, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out object item);
            if (((IShellItemImageFactory)item).GetImage(new SIZE(px, px), flags, out h) != 0 || h == IntPtr.Zero) return null;
            return FromHBitmap(h);
        }
        catch { return null; }
        finally { if (h != IntPtr.Zero) DeleteObject(h); }
    }

    // HBITMAP → Bitmap honouring the alpha channel (icons carry a per-pixel one).
    static Bitmap? FromHBitmap(IntPtr h)
    {
        // Image.FromHbitmap ignores the alpha channel, so 32-bit images are re-read below as ARGB
        // over the locked pixel memory.
        using var raw = Image.FromHbitmap(h);
        if (Image.GetPixelFormatSize(raw.PixelFormat) < 32) return new Bitmap(raw);
        var r = new Rectangle(0, 0, raw.Width, raw.Height);
        var d = raw.LockBits(r, ImageLockMode.ReadOnly, raw.PixelFormat);
        try
        {
            using var view = new Bitmap(d.Width, d.Height, d.Stride, PixelFormat.Format32bppArgb, d.Scan0);
            bool alpha = false;
            // Alpha is sampled at every third pixel of every third row; a 16×16 icon checks 36
            // pixels. Byte +3 of each 4-byte pixel is alpha.
            for (int y = 0; y < d.Height && !alpha; y += 3)
                for (int x = 0; x < d.Width; x += 3)
                    if (Marshal.ReadByte(d.Scan0, y * d.Stride + x * 4 + 3) != 0) { alpha = true; break; }
            // If any sampled alpha is nonzero, the bitmap has real transparency. If every sample
            // is zero, reading it as ARGB would make it fully transparent, so the plain copy below
            // is used.
            if (alpha) return new Bitmap(view); // complete copy reads clear of the unlock
        }
        finally { raw.UnlockBits(d); }
        return new Bitmap(raw);             // copied once unlocked: a locked bitmap can't be
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct OPENASINFO
    {
        public string pcszFile;
        public string? pcszClass;
        public int oaifInFlags;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHOpenWithDialog(IntPtr hwnd, ref OPENASINFO info);

    public static void Open(string path)
    {
        // Failures are shown to the user through Toast instead of being thrown.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Items.Where(path) }); }
        catch (Exception ex) { Toast.Show(L.T("Can't open it") + ": " + ex.Message, 4200); }
    }
    public static void OpenInExplorer(string folder)
    { try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true }); } catch { } }

    // Show files selected in their folder (selects the first one).
    public static void Reveal(IEnumerable<string> paths)
    {
        var all = paths.ToList();
        if (all.Count == 0) return;
        // Explorer's /select switch takes one path, so only the first item is highlighted.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + all[0] + "\"") { UseShellExecute = true }); } catch { }
    }
    public static void OpenWith(IntPtr owner, string path)
    {
        var info = new OPENASINFO { pcszFile = path, oaifInFlags = 7 };
        try { SHOpenWithDialog(owner, ref info); } catch { }
    }

    // Real apps registered for this file type (Windows "Open with" list, per user):
    // (name, exe path).
    public static List<(string Name, string Exe)> OpenWithApps(string path)
    {
        var list = new List<(string Name, string Exe)>();
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext.Length == 0) return list;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + ext + @"\OpenWithList");
            if (key == null) return list;
            foreach (var name in key.GetValueNames())
            {
                if (name.Length != 1) continue; // single-letter entries are the apps
                if (key.GetValue(name) is not string appKey) continue;
                using var cmd = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"Applications\" + appKey + @"\shell\open\command");
                if (cmd?.GetValue("") is not string command) continue;
                var exe = ExeOf(command);
                // Entries whose executable cannot be found on disk are dropped.
                if (exe == null || !File.Exists(exe)) continue;
                // The label is the executable's file description when it has one, otherwise its
                // file name.
                string label = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileDescription
                               is { Length: > 0 } d ? d : Path.GetFileNameWithoutExtension(exe);
                // Two app keys pointing to the same executable yield one entry.
                if (list.Any(x => x.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase))) continue;
                list.Add((label, exe));
            }
        }
        catch { }
        return list;
    }
    static string? ExeOf(string cmd)
    {
        // A quoted command such as "\"C:\Apps\x.exe\" \"%1\"" gives C:\Apps\x.exe. An unquoted one
        // such as "%SystemRoot%\notepad.exe %1" is expanded and cut just after ".exe". An empty
        // quoted path or a leading ".exe" gives null.
        cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
        if (cmd.StartsWith('"'))
        {
            int end = cmd.IndexOf('"', 1);
            return end > 1 ? cmd.Substring(1, end - 1) : null;
        }
        int i = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return i > 0 ? cmd.Substring(0, i + 4) : null;
    }
    public static void OpenWithApp(string exe, IEnumerable<string> paths)
    { try { Process.Start(new ProcessStartInfo(exe, string.Join(' ', paths.Select(p => "\"" + p + "\""))) { UseShellExecute = true }); } catch (Exception ex) { Toast.Show(L.T("Can't open it") + ": " + ex.Message, 4200); } }

    public static void CopyFiles(IEnumerable<string> paths)
    {
        var col = new StringCollection();
        col.AddRange(paths.ToArray());
        // Clipboard calls can throw while another process holds the clipboard; the error is
        // ignored.
        try { Clipboard.SetFileDropList(col); } catch { }
    }
    public static void CopyText(string text) { try { Clipboard.SetText(text); } catch { } }

    // Drag items out to other apps. Returns what the drop did.
    public static DragDropEffects DragOut(Control from, IEnumerable<string> paths)
    {
        var files = paths.Where(Items.Exists).ToArray();
        if (files.Length == 0) return DragDropEffects.None;
        var data = new DataObject(DataFormats.FileDrop, files);
        // BitConverter writes the int 1 as 4 bytes.
        data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(1))); // copy
        data.SetData("ElveFen.Internal", "out");
        // DoDragDrop blocks until the drop ends and returns the effect the target chose.
        return from.DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Link);
    }
}
