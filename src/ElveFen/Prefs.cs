/*
 * Keeps everything the program remembers in one mutable Data object, S, which is read from and
 * written to prefs.json with Newtonsoft.Json. The raw values live in S. Prefs wraps the edge,
 * size, opacity and delays in properties that parse or clamp them, so an edited file cannot push
 * them out of range. Save writes the file and then raises Changed. Login separately turns the
 * start-at-login registry entry on or off.
 */
using Newtonsoft.Json;
using Valnovik.Common;

namespace ElveFen;

/// <summary>
/// The edge is stored as a string in Data.Edge and parsed, ignoring case, by Prefs.Edge.
/// </summary>
enum DockEdge { Right, Left, Top, Bottom }

enum SortKey { Relevance, Name, Kind, LastOpened, Modified, Created, Size, Tags }

static class EdgeExt
{
    /// <summary>
    /// Titles are translated through L.T. Any value not matched, Right included, reads as "Right".
    /// </summary>
    public static string Title(this DockEdge e) => e switch
    {
        DockEdge.Left => L.T("Left"),
        DockEdge.Top => L.T("Top"),
        DockEdge.Bottom => L.T("Bottom"),
        _ => L.T("Right"),
    };
}

sealed class GroupData
{
    public string Name = "";
    public List<string> Items = [];
}

// Everything ElveFen remembers, saved as prefs.json in the program's data folder.
static class Prefs
{
    public sealed class Data
    {
        public List<string> Kept = [];
        public Dictionary<string, GroupData> Groups = [];
        public Dictionary<string, List<string>> Tags = [];
        public Dictionary<string, int> TagColours = [];
        public string Lang = "en";
        public bool LoginAsked;
        public string Edge = "Right";
        public double Along = 0.5;
        public double Size = 1.0;
        public double Opacity = 1.0;
        public bool AutoHide = true;
        public bool ShowOpenFolders = true;
        public bool ShowPreviews = true;
        public bool ShowSearch = true;
        public double RevealDelay = 0.25;
        public double SeamDelay = 0.35;
        public double HideDelay = 0.8;
        public int GroupW, GroupH, PreviewW, PreviewH, BrowserColW, BrowserH;
        public string SortBy = "name";
        public string SearchSortBy = "relevance";
        public bool FoldersOnTop = true;
    }

    /// <summary>
    /// Load and ResetToDefaults replace S with a new object, so a reference kept to the old Data
    /// stops seeing changes.
    /// </summary>
    public static Data S = new();

    public static event Action? Changed;

    /// <summary>
    /// Each read goes through AppPaths.ForCurrentUser, which creates the data folder when it is
    /// missing. The property's name hides System.IO.File, which is why that class is written out in
    /// full below.
    /// </summary>
    static string File => Path.Combine(AppPaths.ForCurrentUser(Program.Product).LocalDataDir, "prefs.json");

    public static DockEdge Edge => Enum.TryParse<DockEdge>(S.Edge, true, out var e) ? e : DockEdge.Right;
    /// <summary>
    /// Only the value read is clamped. For example, a stored Size of 2.0 reads as 1.3 while S.Size
    /// stays 2.0.
    /// </summary>
    public static double Size => Math.Clamp(S.Size, 0.7, 1.3);
    public static double Opacity => Math.Clamp(S.Opacity, 0.3, 1.0);
    public static double RevealDelay => Math.Clamp(S.RevealDelay, 0, 1);
    public static double SeamDelay => Math.Clamp(S.SeamDelay, 0.05, 1);
    public static double HideDelay => Math.Clamp(S.HideDelay, 0.1, 3);

    public static void Load()
    {
        // A missing file, a file holding null, or any read or parse error gives all defaults,
        // silently. Fields absent from the JSON keep the initial values Data declares.
        try { S = System.IO.File.Exists(File) ? JsonConvert.DeserializeObject<Data>(System.IO.File.ReadAllText(File)) ?? new() : new(); }
        catch { S = new(); }
    }

    /// Writes the file; `announce` also tells the open windows, which follow size, opacity and the like.
    public static void Save(bool announce = true)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(S, Formatting.Indented));
        }
        catch { }
        // Changed is raised even when the write failed, because the catch above swallows the
        // error.
        if (announce) Changed?.Invoke();
    }

    /// The settings go back to their defaults, the language too; what is kept, the groups and the tags stay.
    public static void ResetToDefaults()
    {
        var old = S;
        // Only the listed fields carry over. Lang falls back to "en", and L.Init then switches the
        // words on screen back to English.
        S = new() { Kept = old.Kept, Groups = old.Groups, Tags = old.Tags, TagColours = old.TagColours, LoginAsked = old.LoginAsked };
        L.Init(S.Lang);
        Save();
    }
}

// Starting at login: the current user's Run key.
static class Login
{
    const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsOn
    {
        get
        {
            // Login counts as on only when a string value named after the product exists; what it
            // holds is not checked. A missing key or a registry error reads as off.
            try { using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Run); return k?.GetValue(Program.Product.Name) is string; }
            catch { return false; }
        }
    }

    public static void Set(bool on)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Run);
            // The path is quoted so a folder with spaces survives the command line. Passing false
            // makes DeleteValue not throw when there is no value to delete.
            if (on) k.SetValue(Program.Product.Name, "\"" + Application.ExecutablePath + "\"");
            else k.DeleteValue(Program.Product.Name, false);
        }
        catch { }
    }
}
