using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ElveFen;

/// <summary>
/// Hosts the SYSTEM preview handler for a file type *inside ElveFen's own window* — which is
/// what lets the global shortcuts work while it is open. The handler is an ordinary
/// Explorer extension: it renders into a child window it is given, with no Explorer involved, and
/// Explorer's own preview pane does exactly this same hosting too — so this is the standard way.
/// </summary>
internal sealed class PreviewHost : Control
{
    [ComImport, Guid("b7d14566-0509-4cce-a71f-0a554233bd9b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IInitializeWithFile { void Initialize([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, uint grfMode); }
    [ComImport, Guid("7f73be3f-fb79-493c-a6c7-7ee14e245841"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IInitializeWithItem { void Initialize([MarshalAs(UnmanagedType.Interface)] object psi, uint grfMode); }
    [ComImport, Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IInitializeWithStream { void Initialize(IStream pstream, uint grfMode); }

    [ComImport, Guid("8895b1c6-b41f-4c1c-a562-0d564250836f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPreviewHandler
    {
        void SetWindow(IntPtr hwnd, ref RECT rect);
        void SetRect(ref RECT rect);
        void DoPreview();
        void Unload();
        void SetFocus();
        void QueryFocus(out IntPtr phwnd);
        [PreserveSig] uint TranslateAccelerator(ref MSG pmsg);
    }

    [StructLayout(LayoutKind.Sequential)] struct RECT { public int left, top, right, bottom; }
    [StructLayout(LayoutKind.Sequential)] struct MSG { public IntPtr hwnd; public int message; public IntPtr wParam, lParam; public int time, ptX, ptY; }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    static extern int AssocQueryString(int flags, int str, string pszAssoc, string pszExtra, StringBuilder pszOut, ref uint pcchOut);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    static extern int SHCreateStreamOnFileEx(string pszFile, uint grfMode, uint attrs, bool create, IntPtr template, out IStream stream);

    [DllImport("shell32.dll", PreserveSig = false, CharSet = CharSet.Unicode)]
    static extern void SHCreateItemFromParsingName(string path, IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
                                                   [MarshalAs(UnmanagedType.Interface)] out object ppv);

    /// <summary>
    /// Returns the CLSID of the preview handler registered for the file's extension. Returns null
    /// when the path has no extension, when the lookup fails or throws, or when the result is not a
    /// GUID.
    /// </summary>
    public static Guid? HandlerFor(string path)
    {
        string ext = Path.GetExtension(path);
        if (ext.Length == 0) return null;
        // 64 characters is room for a braced GUID, which is 38 characters plus the terminator.
        uint len = 64u;
        var sb = new StringBuilder((int)len);
        // ASSOCSTR_SHELLEXTENSION = 16; ASSOCF_INIT_DEFAULTTOSTAR = 4
        try { if (AssocQueryString(4, 16, ext, typeof(IPreviewHandler).GUID.ToString("B"), sb, ref len) != 0) return null; } catch { return null; }
        return Guid.TryParse(sb.ToString(), out var g) ? g : null;
    }

    IPreviewHandler? _handler;
    IStream? _stream;

    /// <summary>
    /// Any earlier preview is closed first, so at most one handler and one stream are alive at a
    /// time. On false, nothing is left open.
    /// </summary>
    public bool Open(string path)
    {
        Close();
        if (HandlerFor(path) is not Guid clsid) return false;
        try
        {
            var t = Type.GetTypeFromCLSID(clsid);
            if (t == null) return false;
            object o = Activator.CreateInstance(t)!;

            // Most preview handlers (the Office family) only accept a stream — the file stays
            // open for as long as the preview is shown, which is exactly how Explorer does it
            // (and why you can't delete a file you're previewing). Try the richer interfaces first.
            if (o is IInitializeWithFile ifile) ifile.Initialize(path, 0);
            else if (o is IInitializeWithItem ii) { SHCreateItemFromParsingName(path, IntPtr.Zero, new Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), out object item); ii.Initialize(item, 0); }
            else if (o is IInitializeWithStream ist)
            {
                // 0x20: read access, others may not write — the file stays open while shown
                if (SHCreateStreamOnFileEx(path, 0x20, 0, false, IntPtr.Zero, out var st) != 0) { Marshal.FinalReleaseComObject(o); return false; }
                // Kept so Close can release it after the handler. The file stays held for as long
                // as the preview is shown.
                _stream = st;
                ist.Initialize(st, 0);
            }
            else { Marshal.FinalReleaseComObject(o); return false; }

            // Assigned before SetWindow and DoPreview so that if either throws, the catch's Close
            // still unloads and releases this handler.
            _handler = (IPreviewHandler)o;
            // The rect is the client area in this control's own coordinates. For example, a
            // 400x300 client area gives right 400 and bottom 300.
            var rc = Rect();
            _handler.SetWindow(Handle, ref rc);
            _handler.DoPreview();
            return true;
        }
        catch { Close(); return false; }
    }

    RECT Rect() => new() { left = 0, top = 0, right = ClientSize.Width, bottom = ClientSize.Height };

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A handler that fails on SetRect must not make a resize throw, so the failure is ignored.
        if (_handler != null) { try { var r = Rect(); _handler.SetRect(ref r); } catch { } }
    }

    public void Close()
    {
        if (_handler != null)
        {
            // Unload FIRST, while the handler still holds its references: Office in particular
            // pre-opens the next/previous file in the folder to make paging through a presentation
            // instant, and for a *.pptx template it also holds the open file. Releasing the handler
            // object without unloading leaves those COM references alive, so Word/PowerPoint stay
            // resident after every preview.
            try { _handler.Unload(); } catch { }
            try { Marshal.FinalReleaseComObject(_handler); } catch { }
        }
        _handler = null;
        // Released only after Unload, because the handler may read from the stream until it is
        // unloaded.
        if (_stream != null) { try { Marshal.ReleaseComObject(_stream); } catch { } _stream = null; }
    }

    /// <summary>
    /// Close runs when the control is torn down, so the handler and file are not left open.
    /// </summary>
    protected override void Dispose(bool disposing) { Close(); base.Dispose(disposing); }
}
