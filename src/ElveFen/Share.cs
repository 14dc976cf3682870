using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using WinRT;

namespace ElveFen;

/// <summary>
/// The Share menu and Windows' share sheet for a list of file paths. Every target puts the files on
/// the clipboard or hands them over, then points the user at Ctrl+V.
/// </summary>
static class Share
{
    public static ToolStripMenuItem Menu(DockForm dock, List<string> files)
    {
        var m = Look.Item(L.T("Share"), null);
        Fill(m.DropDownItems, dock, files);
        return m;
    }

    /// <summary>The share targets, added to an existing drop-down.</summary>
    public static void Fill(ToolStripItemCollection items, DockForm dock, List<string> files)
    {
        // Entries are added whether or not the app is found; only the icon is left null when it
        // isn't.
        items.Add(Entry("WhatsApp", WhatsAppIcon(), () => WhatsApp(files)));
        items.Add(Entry("Outlook", OutlookExe() is { } exe ? Shell.Icon(exe) : null, () => Outlook(files)));
        items.Add(Entry("Veil", VeilExe() is { } vexe ? Shell.Icon(vexe) : null, () => Veil(files)));
        items.Add(new ToolStripSeparator());
        items.Add(Look.Item(files.Count == 1 ? L.T("Copy File") : L.T("Copy Files"),
            () => { Shell.CopyFiles(files); Toast.Show(L.T("Copied. Press Ctrl+V where you want it."), 4200); }));
        items.Add(Look.Item(L.T("More…"), () => System(dock, files)));
    }

    static ToolStripMenuItem Entry(string name, Image icon, Action go)
    {
        var m = Look.Item(name, go);
        m.Image = icon;
        return m;
    }

    static Image WhatsAppIcon()
    {
        var lnk = StartMenuFind("WhatsApp");
        return lnk is null ? null : Shell.Icon(lnk);
    }

    /// <summary>WhatsApp takes an attachment from the clipboard, like a paste. It is started through
    /// its registered protocol, then its Start menu shortcut, and finally the web version.</summary>
    public static void WhatsApp(List<string> files)
    {
        Shell.CopyFiles(files);
        var went = false;
        // Process.Start throws when nothing handles the "whatsapp:" protocol, so went stays false
        // and the next route is tried.
        try { Process.Start(new ProcessStartInfo("whatsapp:") { UseShellExecute = true }); went = true; } catch { }
        if (!went)
        {
            var lnk = StartMenuFind("WhatsApp");
            if (lnk != null) { Shell.Open(lnk); went = true; }
        }
        if (!went) Shell.Open("https://web.whatsapp.com/");
        Toast.Show(L.T("WhatsApp: open a chat and press Ctrl+V to attach it."), 4200);
    }

    /// <summary>The desktop Outlook, found through its registered App Paths entry, if the file exists.</summary>
    public static string OutlookExe()
    {
        foreach (RegistryKey hk in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                using var k = hk.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE");
                // The App Paths default value may be quoted, so the quotes are trimmed for both
                // the existence check and the result. The machine-wide key is read before the
                // per-user one.
                if (k?.GetValue("") is string p && File.Exists(p.Trim('"'))) return p.Trim('"');
            }
            catch { }
        }
        return null;
    }

    /// <summary>Outlook gets a mail message with the files attached through MAPI; failing that, a single
    /// file is passed with /a, and otherwise the files go onto the clipboard and Outlook is opened.</summary>
    public static void Outlook(List<string> files)
    {
        var subject = files.Count == 1 ? Path.GetFileNameWithoutExtension(files[0]) : L.Count(files.Count, "{0} file", "{0} files");
        // Mapi.Send returning false falls through to the next route, as does a missing Outlook.
        if (OutlookExe() != null && Mapi.Send(subject, files)) return;

        var exe = OutlookExe();
        // /a carries only one attachment, so several files go through the clipboard instead.
        if (exe != null && files.Count == 1)
        {
            try { Process.Start(new ProcessStartInfo(exe, $"/a \"{files[0]}\"") { UseShellExecute = false }); return; }
            catch { }
        }
        Shell.CopyFiles(files);
        // If no "ms-outlook:" handler is registered, a mailto link with the subject alone is
        // tried. The files are already on the clipboard either way.
        try { Process.Start(new ProcessStartInfo("ms-outlook:") { UseShellExecute = true }); }
        catch
        {
            try { Process.Start(new ProcessStartInfo("mailto:?subject=" + Uri.EscapeDataString(subject)) { UseShellExecute = true }); }
            catch { }
        }
        Toast.Show(L.T("Outlook: start a new email and press Ctrl+V to attach it."), 4200);
    }

    /// <summary>Veil's folder may carry a version suffix, so the program is searched for on disk.</summary>
    public static string VeilExe()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VALNOVIK");
        try
        {
            if (Directory.Exists(root))
                foreach (var dir in Directory.GetDirectories(root, "Veil*"))
                    foreach (var exe in Directory.GetFiles(dir, "Veil*.exe"))
                        return exe;
        }
        catch { }
        return null;
    }

    /// <summary>The files go onto the clipboard and Veil is brought forward, to be pasted into a chat.</summary>
    public static void Veil(List<string> files)
    {
        Shell.CopyFiles(files);
        if (VeilExe() is { } exe) Shell.Open(exe);
        else if (StartMenuFind("Veil") is { } lnk) Shell.Open(lnk);
        else { Toast.Show(L.T("Veil isn't installed on this PC. Get it at valnovik.app."), 4200); return; }
        Toast.Show(L.T("Veil: open a chat and press Ctrl+V to attach it."), 4200);
    }

    /// <summary>The Start menu shortcut with the given name, for the user or for all users.</summary>
    static string StartMenuFind(string name)
    {
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                                     Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) })
        {
            try
            {
                // The wildcard also matches longer names such as "WhatsApp Beta", so only an exact
                // file name is accepted. The user's Start menu is searched before the all-users
                // one. A root that can't be read is skipped.
                foreach (var lnk in Directory.EnumerateFiles(root, name + "*.lnk", SearchOption.AllDirectories))
                    if (string.Equals(Path.GetFileNameWithoutExtension(lnk), name, StringComparison.OrdinalIgnoreCase)) return lnk;
            }
            catch { }
        }
        return null;
    }

    // ─── Windows' share sheet ──────────────────────────────────────────────────────────────
    // The share manager is obtained for the dock's own window and handed the files. The handler
    // takes a deferral and completes it once the files are in place.

    static readonly Guid DtmIid = new(0xa5caee9b, 0x8708, 0x49d1, 0x8d, 0x36, 0x67, 0xd2, 0x5a, 0x8d, 0xa0, 0x0c);
    /// <summary>
    /// The manager is per window, so without removing the old handler, every earlier share would
    /// also answer the next request.
    /// </summary>
    static TypedEventHandler<DataTransferManager, DataRequestedEventArgs> _requested;   // the last share's, taken off before the next

    public static void System(DockForm dock, List<string> files)
    {
        try
        {
            var hwnd = dock.Handle;
            var interop = DataTransferManager.As<IDataTransferManagerInterop>();
            var iid = DtmIid;
            var manager = MarshalInterface<DataTransferManager>.FromAbi(interop.GetForWindow(hwnd, ref iid));
            if (_requested != null) manager.DataRequested -= _requested;
            manager.DataRequested += _requested = async (_, args) =>
            {
                // The handler returns at its first await. The deferral keeps the request open
                // until the files are set, and finally always completes it, on failure as well.
                var deferral = args.Request.GetDeferral();
                try
                {
                    var items = new List<IStorageItem>();
                    foreach (var f in files)
                        items.Add(await StorageFile.GetFileFromPathAsync(f));
                    // For example, three files give the title "3 files".
                    args.Request.Data.Properties.Title = files.Count == 1 ? Path.GetFileName(files[0]) : L.Count(files.Count, "{0} file", "{0} files");
                    args.Request.Data.SetStorageItems(items);
                }
                catch (Exception ex) { args.Request.FailWithDisplayText(L.T("Can't open it") + ": " + ex.Message); }
                finally { deferral.Complete(); }
            };
            interop.ShowShareUIForWindow(hwnd);
        }
        catch
        {
            Shell.CopyFiles(files);
            Toast.Show(L.T("Copied. Press Ctrl+V where you want it."), 4200);
        }
    }

    /// <summary>The share manager's interop interface for desktop windows.</summary>
    [ComImport, Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDataTransferManagerInterop
    {
        /// <summary>
        /// The order of these methods must match the interface's vtable order.
        /// </summary>
        nint GetForWindow(nint appWindow, [In] ref Guid riid);
        void ShowShareUIForWindow(nint appWindow);
    }
}
