namespace ElveFen;

// The words on screen, in English or Arabic. The Arabic ones ship as ar.txt: a line each,
// the English text, a tab, its Arabic. The Arabic of a count's plural holds its five forms,
// for 1 | 2 | 3–10 | 11–99 | 0 and 100 on, split by " | ".
static class L
{
    static Dictionary<string, string> _ar = [];

    public static bool Ar { get; private set; }

    public static void Init(string lang)
    {
        Ar = lang == "ar";
        if (!Ar || _ar.Count > 0) return;
        using var s = typeof(L).Assembly.GetManifestResourceStream("ar.txt");
        if (s == null) return;
        using var r = new StreamReader(s);
        while (r.ReadLine() is { } line)
            if (line.Split('\t') is [var en, var ar]) _ar[en.Replace("\\n", "\n")] = ar.Replace("\\n", "\n");
    }

    public static string T(string text) => Ar && _ar.TryGetValue(text, out var t) ? t : text;

    public static string F(string format, params object[] args) => string.Format(T(format), args);

    public static string Count(int n, string one, string many)
    {
        var forms = Ar ? T(many).Split(new[] { " | " }, StringSplitOptions.None) : [];
        if (forms.Length < 5) return string.Format(n == 1 ? T(one) : T(many), n);
        return string.Format(forms[n == 1 ? 0 : n == 2 ? 1 : (n % 100) switch { >= 3 and <= 10 => 2, >= 11 => 3, _ => 4 }], n);
    }
}
