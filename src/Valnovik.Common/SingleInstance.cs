using System.Runtime.Versioning;
using System.Windows.Forms;

namespace Valnovik.Common;

// One running copy per user. The first copy holds a lock on a file in the data folder; a later
// start finds it taken, leaves a request file beside it and ends, and the first copy, which looks
// for that file a few times a second, comes forward.
[SupportedOSPlatform("windows")]
public sealed class SingleInstance : IDisposable
{
    private readonly FileStream _lock;
    private readonly string _request;
    private System.Windows.Forms.Timer? _poll;

    private SingleInstance(FileStream @lock, string request)
    {
        _lock = @lock;
        _request = request;
    }

    public static SingleInstance? Claim(ProductInfo product)
    {
        var dir = AppPaths.ForCurrentUser(product).LocalDataDir;
        var request = Path.Combine(dir, "instance.request");
        FileStream? stream = null;
        try
        {
            // The share mode keeps a second claim out within this process, the lock across processes.
            stream = new FileStream(Path.Combine(dir, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            stream.Lock(0, 1);
            File.Delete(request); // Left from a copy that ended before it saw it.
            return new SingleInstance(stream, request);
        }
        catch (IOException)
        {
            stream?.Dispose();
            File.WriteAllText(request, "");
            return null;
        }
    }

    // Runs on the form's UI thread: the timer ticks in its message loop.
    public void BringForwardOnRequest(Form form, Action? bringForward)
    {
        _poll = new System.Windows.Forms.Timer { Interval = 250 };
        _poll.Tick += (_, _) =>
        {
            if (!File.Exists(_request)) return;
            File.Delete(_request);
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            form.Activate();
            bringForward?.Invoke();
        };
        _poll.Start();
    }

    public void Dispose()
    {
        _poll?.Dispose();
        _lock.Dispose();
    }
}
