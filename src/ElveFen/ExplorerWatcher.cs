using Valnovik.Common;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ElveFen;

/// <summary>
/// Polls Explorer on a background STA thread to find every open Explorer window and which one is in
/// front. The poll thread builds a fresh list and hands it to the owner control's thread through
/// BeginInvoke, so <see cref="Open"/> and <see cref="Front"/> are only assigned there. The folder path
/// comes from Explorer's document and the location URL only as a fallback.
/// </summary>
internal sealed class ExplorerWatcher
{
    private readonly Control _owner;
    private string _closeRequest;           // path of the one window to close next, consumed by the poll loop

    public ExplorerWatcher(Control owner)
    {
        _owner = owner;

        var t = new Thread(Loop) { IsBackground = true, Name = "explorer-watch" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    /// <summary>Normalised path of every open Explorer window, frontmost first. Assigned on the owner's thread.</summary>
    public List<string> Open { get; private set; } = new();

    /// <summary>Normalised path of the Explorer window that is frontmost right now, or null.</summary>
    public string Front { get; private set; }

    public event Action Changed;

    private readonly AutoResetEvent _kick = new(false);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr GetForegroundWindow();

    public void Refresh() => _kick.Set();

    /// <summary>Asks the poll loop to close the Explorer window showing <paramref name="path"/>.</summary>
    public void Close(string path)
    {
        _closeRequest = path;
        _kick.Set();
    }

    private void Loop()
    {
        dynamic shell = null;

        while (true)
        {
            _kick.WaitOne(1200);

            try
            {
                var t = Type.GetTypeFromProgID("Shell.Application");
                if (t == null) continue;
                shell ??= Activator.CreateInstance(t);

                var fg = GetForegroundWindow().ToInt64();
                var open = new List<(string Path, long Hwnd)>();

                var pending = Interlocked.Exchange(ref _closeRequest, null);

                foreach (dynamic w in (IEnumerable)shell.Windows())
                {
                    try
                    {
                        if (!((string)w.FullName).EndsWith("explorer.exe", StringComparison.OrdinalIgnoreCase)) continue;

                        string p = null;
                        try { p = (string)w.Document.Folder.Self.Path; } catch { }

                        if (string.IsNullOrEmpty(p) || p.StartsWith("::"))
                        {
                            var u = (string)w.LocationURL;
                            if (u.StartsWith("file:")) p = new Uri(u).LocalPath;
                        }

                        if (string.IsNullOrEmpty(p) || p.StartsWith("::")) continue;

                        p = Items.Norm(p);

                        if (pending != null && string.Equals(p, pending, StringComparison.OrdinalIgnoreCase))
                        {
                            try { w.Quit(); } catch { }
                            continue;
                        }

                        open.Add((p, (long)w.HWND));
                    }
                    catch { }
                }

                var ordered = open.OrderBy(x => x.Hwnd == fg ? 0 : 1).ToList();
                var front = ordered.FirstOrDefault(x => x.Hwnd == fg).Path;
                var distinct = ordered.Select(x => x.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                bool same = distinct.SequenceEqual(Open, StringComparer.OrdinalIgnoreCase)
                            && string.Equals(front, Front, StringComparison.OrdinalIgnoreCase);

                if (!same)
                {
                    try
                    {
                        _owner.BeginInvoke(new Action(() =>
                        {
                            Open = distinct;
                            Front = front;
                            Changed?.Invoke();
                        }));
                    }
                    catch { }
                }

                if (pending != null) _kick.Set();
            }
            catch
            {
                shell = null;
            }
        }
    }
}
