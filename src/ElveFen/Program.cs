/*
 * Starts the app and keeps a file-name index for searching. Main handles the login-item removal
 * flag, loads fonts, preferences and localization, then either runs the dock form directly for a
 * self-test or passes a form factory and a settings callback to ValnovikApp.Run.
 * SearchIndex.Shared holds an item array that a background thread replaces whole after walking the
 * resolved roots; the result is also written to a text cache that LoadSaved reads at the next
 * start. Changed fires when the cache loads, when a build starts and when it ends. Search scans a
 * snapshot of that array on a task and reports back through the owner control, dropping results
 * from superseded queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Valnovik.Common;

namespace ElveFen;

internal static class Program
{
    internal const string Version = "2.9.5";

    internal static readonly ProductInfo Product = new(
        "ElveFen",
        "ElveFen",
        "elvefen",
        Version,
        "",
        null,
        null);

    internal static DockForm? Dock;

    [STAThread]
    static int Main(string[] args)
    {
        // This is checked before fonts and preferences load, so this path only changes the login
        // registration and exits with 0.
        if (Array.Exists(args, a => a == "--remove-login-item")) { Login.Set(false); return 0; }

        BrandFont.Load();
        Prefs.Load();
        L.Init(Prefs.S.Lang);            // needed before the runtime can localize its own prompt

        // Self-test runs the form directly and exits with its own exit code.
        bool selftestFlag = Array.Exists(args, a => a == "--selftest");
        // The self-test bypasses ValnovikApp.Run, hands the raw args to DockForm and returns
        // whatever Environment.ExitCode the form has set.
        if (selftestFlag)
        {
            ValnovikApp.Initialize();
            Dock = new DockForm(args);
            Application.Run(Dock);
            return Environment.ExitCode;
        }

        return ValnovikApp.Run(Product, args,
            () =>
            {
                // Register at login by default, asked once
                if (!Prefs.S.LoginAsked) { Prefs.S.LoginAsked = true; Login.Set(true); Prefs.Save(true); }
                Dock = new DockForm(selftestFlag ? args : null);
                return Dock;
            },
            form => (form as DockForm)?.OpenSettings());
    }
}

/// <summary>Finds files anywhere, by name — Spotlight essentially.
/// Built off the UI thread, refreshed periodically and when a new window opens.</summary>
internal sealed class SearchIndex
{
    public static readonly SearchIndex Shared = new();

    public sealed record Item(string Path, string Name, string Folded, bool IsFolder);

    /// <summary>
    /// The array is only ever replaced, never changed in place, and is volatile so other threads
    /// see the newest reference; Count and Search each read one consistent snapshot.
    /// </summary>
    volatile Item[] _items = Array.Empty<Item>();
    public DateTime? BuiltAt { get; private set; }
    public bool Building { get; private set; }
    public int Count => _items.Length;
    /// <summary>
    /// Incremented by every Search; results are delivered only while their generation still
    /// matches, so a slower earlier query cannot overwrite a newer one.
    /// </summary>
    private int _gen;
    /// <summary>
    /// Set when Rebuild is called during a build, so exactly one more build follows when the
    /// current one ends.
    /// </summary>
    private bool _again;
    /// <summary>
    /// Comma-joined names of the ready drives last seen, the baseline that CheckDrives compares
    /// against.
    /// </summary>
    private string _drives = "";

    public event Action? Changed;

    private static string CacheFile
        => System.IO.Path.Combine(AppPaths.ForCurrentUser(Program.Product).LocalDataDir, "search-index.txt");

    // previous session's index, so search works immediately on startup
    public void LoadSaved()
    {
        Task.Run(() =>
        {
            try
            {
                // With no cache it builds fresh and returns, skipping the Rebuild at the end.
                if (!System.IO.File.Exists(CacheFile)) { Rebuild(); return; }
                var list = new List<Item>();
                foreach (string line in System.IO.File.ReadLines(CacheFile))
                {
                    // Each cache line is a kind letter, a space, then the path; "D C:\Work"
                    // becomes folder C:\Work named Work. Shorter lines cannot hold a path.
                    if (line.Length < 3) continue;
                    string p = line[2..], n = System.IO.Path.GetFileName(p);
                    list.Add(new Item(p, n, Fold(n), line[0] == 'D'));
                }
                _items = list.ToArray();
                // BuiltAt is the cache's write time, not now, so a stale cache still counts as
                // stale.
                BuiltAt = System.IO.File.GetLastWriteTime(CacheFile);
                Changed?.Invoke();
            }
            catch { }
            // Reached after both a successful and a failed load, so the cached index is always
            // followed by a fresh build.
            Rebuild();
        });
        _drives = DriveList();
    }

    // Drive watch: a drive that mounts later never triggers Rebuild otherwise
    public void CheckDrives()
    {
        string now = DriveList();
        if (now != _drives) { _drives = now; Rebuild(); }
    }

    private static string DriveList()
    {
        try { return string.Join(",", System.IO.DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.Name)); }
        catch { return ""; }
    }

    public void Rebuild()
    {
        // Only one build runs at a time; a concurrent call just sets _again. Changed fires so
        // listeners can see Building turn true.
        lock (this) { if (Building) { _again = true; return; } Building = true; }
        Changed?.Invoke();

        // Paths go through Items.Resolve before de-duplication, so roots that resolve to the same
        // path, ignoring case, are walked once.
        var roots = Store.ItemPaths.Concat(Groups.AllItems()).Select(Items.Resolve).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // A low-priority background thread, so a long walk neither competes with the UI nor keeps
        // the process alive.
        new System.Threading.Thread(() =>
        {
            var found = Walk(roots);
            _items = found.ToArray();
            BuiltAt = DateTime.Now;

            // persist for the next startup (captured off-thread, written here)
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CacheFile)!);
                var sb = new System.Text.StringBuilder();
                // Writes the "D "/"F " prefix format that LoadSaved parses.
                foreach (var it in found) sb.Append(it.IsFolder ? "D " : "F ").Append(it.Path).Append('\n');
                System.IO.File.WriteAllText(CacheFile, sb.ToString());
            }
            catch { }

            bool again;
            // Building is cleared and the pending flag taken under the same lock Rebuild checks,
            // so a request arriving just before this is not lost.
            lock (this) { Building = false; again = _again; _again = false; }
            Changed?.Invoke();
            if (again) Rebuild();
        })
        { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal, Name = "index" }.Start();
    }

    /// <summary>
    /// The cap covers all roots together and is checked both per directory and per entry.
    /// </summary>
    public const int MaxItems = 500_000;     // safety bound

    private static List<Item> Walk(List<string> roots)
    {
        var found = new List<Item>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void add(string p, bool folder)
        {
            // The set drops paths already added through overlapping roots. A drive root such as
            // C:\ has an empty file name, so the path itself becomes the name.
            if (!seen.Add(p)) return;
            string n = System.IO.Path.GetFileName(p); if (n.Length == 0) n = p;
            found.Add(new Item(p, n, Fold(n), folder));
        }
        foreach (string root in roots)
        {
            bool isDir = System.IO.Directory.Exists(root);
            if (!isDir && !System.IO.File.Exists(root)) continue;
            add(root, isDir);
            if (!isDir) continue;
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0 && found.Count < MaxItems)
            {
                string dir = stack.Pop();
                System.Collections.Generic.IEnumerable<System.IO.FileSystemInfo> entries;
                // Unreadable directories are skipped; enumeration is lazy, so errors partway
                // through are caught below while the entries already added stay.
                try { entries = new System.IO.DirectoryInfo(dir).EnumerateFileSystemInfos(); }
                catch { continue; }
                try
                {
                    foreach (var e in entries)
                    {
                        var attrs = e.Attributes;
                        if ((attrs & (System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System)) != 0) continue;
                        string n = e.Name;
                        // Hidden and system entries, dot-prefixed names, and "~$" and "._" names
                        // are left out of the index.
                        if (n.StartsWith("~$") || n.StartsWith("._") || n == ".DS_Store" || n.StartsWith('.')) continue;
                        bool entryIsDir = (attrs & System.IO.FileAttributes.Directory) != 0;
                        add(e.FullName, entryIsDir);
                        // Reparse-point folders are listed but not descended, which keeps junction
                        // loops from walking forever.
                        if (entryIsDir && (attrs & System.IO.FileAttributes.ReparsePoint) == 0) stack.Push(e.FullName);
                        if (found.Count >= MaxItems) break;
                    }
                }
                catch { }
            }
        }
        return found;
    }

    public static string Fold(string s)
    {
        // Lower-cases, decomposes to FormD and drops combining marks, so "Café" folds to "cafe"
        // and queries match regardless of case and accents.
        string d = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(d.Length);
        foreach (char c in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) is not System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString();
    }

    public const int Limit = 300;

    public void Search(Control owner, string query, Action<List<Item>, int> done)
    {
        // An index older than five minutes starts a background rebuild, but this search still uses
        // the current snapshot.
        if (BuiltAt is DateTime b && DateTime.Now - b > TimeSpan.FromMinutes(5) && !Building) Rebuild();
        string[] words = Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) { done(new List<Item>(), 0); return; }
        // Words rejoined with single spaces, so "  My   Proj " becomes "my proj" for the
        // start-of-name test.
        string whole = string.Join(' ', words);
        int gen = Interlocked.Increment(ref _gen);
        var snap = _items;

        Task.Run(() =>
        {
            // Match ANYWHERE, not just at the start of a word: most searches are for
            // something with "proje" *inside* the name, not at the beginning of it.
            // Every typed word must appear somewhere;
            // then rank so a real start-of-name match still comes first.
            var scored = new List<(int Rank, Item It)>();
            string first = words[0];
            foreach (var it in snap)
            {
                string f = it.Folded;
                bool all = true;
                foreach (var w in words)
                    if (!f.Contains(w, StringComparison.Ordinal)) { all = false; break; }
                if (!all) continue;
                // For query "proj": "project plan" ranks 0, "old-project" ranks 1 via the hyphen
                // before the first word, and "myproject" ranks 2.
                int rank = f.StartsWith(whole, StringComparison.Ordinal)
                    ? 0
                    : f.Contains(" " + first) || f.Contains("-" + first) || f.Contains("_" + first)
                      || f.Contains("." + first) || f.Contains("(" + first)
                        ? 1 : 2;
                scored.Add((rank, it));
            }
            // The total counts every match before the list is cut to Limit.
            int total = scored.Count;
            var top = scored
                .OrderBy(h => h.Rank)
                .ThenBy(h => h.It.IsFolder ? 0 : 1)
                .ThenBy(h => h.It.Name, StringComparer.CurrentCultureIgnoreCase)
                .Take(Limit)
                .Select(h => h.It)
                .ToList();
            // The generation check runs on the UI thread, where _gen is compared against the
            // newest Search; a failed BeginInvoke, such as on an owner without a handle, is
            // ignored.
            try { owner.BeginInvoke(new Action(() => { if (gen == _gen) done(top, total); })); } catch { }
        });
    }
}
