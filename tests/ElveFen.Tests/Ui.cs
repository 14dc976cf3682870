using System.Runtime.CompilerServices;
using System.Threading;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElveFen.Tests;

// Every test runs with a fresh data folder, on one STA thread that pumps the forms' messages.
static class Ui
{
    /// <summary>
    /// Each run gets its own folder, named with 8 hex digits of a GUID.
    /// </summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "elvefen-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        // A module initializer runs before any test code, so the app's data folder and home both
        // point into Home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("HOME", Home);
        Directory.CreateDirectory(Home);
    }

    // One UI thread for every test: Mono's WinForms hands awaits back to the first thread that made a control.
    static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = StartThread();

    static System.Collections.Concurrent.BlockingCollection<Action> StartThread()
    {
        var work = new System.Collections.Concurrent.BlockingCollection<Action>();
        // Actions run one at a time in the order added. The thread is a background thread, so a
        // stuck action doesn't keep the process alive.
        var t = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return work;
    }

    /// A test's body on the UI thread, after the prefs went back to a first start.
    public static void Run(Action body)
    {
        Exception? failed = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                // Prefs in memory go back to new and the language to English before every body.
                Prefs.S = new();
                L.Init("en");
                BrandFont.Load();
                body();
            }
            catch (Exception ex) { failed = ex; }
            finally
            {
                // Forms are disposed even after a failure, so the next test's OpenForms lookups
                // find only its own.
                foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                done.Set();
            }
        });
        done.Wait();
        // The test thread rethrows with the original exception as the inner one.
        if (failed != null) throw new Exception(failed.Message, failed);
    }

    /// Pumps messages until `done` or the time is up; answers `done`.
    public static bool Until(Func<bool> done, int ms = 5000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
        // done is checked once more, so a result reached on the last pump still counts.
        return done();
    }

    public static string Folder(params string[] files)
    {
        var dir = Path.Combine(Home, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        foreach (var f in files)
        {
            var p = Path.Combine(dir, f);
            // Names ending in "/" become folders. Others become files holding their own name, with
            // parent folders created for nested names.
            if (f.EndsWith("/")) Directory.CreateDirectory(p);
            else { Directory.CreateDirectory(Path.GetDirectoryName(p)!); File.WriteAllText(p, f); }
        }
        return dir;
    }
}
