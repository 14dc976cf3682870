using System.Runtime.InteropServices;

namespace ElveFen;

/// <summary>MAPI, which Outlook still speaks: a compose window with the files attached.</summary>
static class Mapi
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    sealed class MapiMessageW
    {
        public int reserved;
        public string subject, noteText, messageType, dateReceived, conversationID;
        public int flags;
        public nint originator; public int recipCount; public nint recips;
        public int fileCount; public nint files;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MapiFileDescW { public int reserved, flags, position; public nint path, name, type; }

    /// <summary>Blocks for up to four seconds while the call runs on its own STA thread. Success, a
    /// cancelled compose window or a call still running after the wait all count as handled.</summary>
    public static bool Send(string subject, List<string> files)
    {
        var rc = int.MinValue;
        var done = new System.Threading.ManualResetEventSlim();
        var t = new System.Threading.Thread(() =>
        {
            var strings = new List<nint>();
            var descs = IntPtr.Zero;
            try
            {
                var dsz = Marshal.SizeOf<MapiFileDescW>();
                descs = Marshal.AllocHGlobal(dsz * files.Count);
                for (var i = 0; i < files.Count; i++)
                {
                    var p = Marshal.StringToHGlobalUni(files[i]);
                    var n = Marshal.StringToHGlobalUni(Path.GetFileName(files[i]));
                    strings.Add(p); strings.Add(n);
                    Marshal.StructureToPtr(new MapiFileDescW { position = -1, path = p, name = n }, descs + i * dsz, false);
                }
                var msg = new MapiMessageW { subject = subject, fileCount = files.Count, files = descs };
                rc = MAPISendMailW(IntPtr.Zero, IntPtr.Zero, msg, 0x0D, 0);
                // SUCCESS, or the compose window was shown and cancelled out: either way the mail got
                // its turn, and only something that could not be attempted sends it to the clipboard.
            }
            catch { rc = -1; }
            finally
            {
                foreach (var s in strings) Marshal.FreeHGlobal(s);
                if (descs != IntPtr.Zero) Marshal.FreeHGlobal(descs);
                done.Set();
            }
        }) { IsBackground = true };
        t.SetApartmentState(System.Threading.ApartmentState.STA);
        t.Start();
        if (!done.Wait(4000)) return true;   // still running: the compose window is taken to be open
        return rc == 0 || rc == 1;
    }

    [DllImport("mapi32.dll", CharSet = CharSet.Unicode)]
    static extern int MAPISendMailW(nint session, nint hwnd, MapiMessageW message, int flags, int reserved);
}
