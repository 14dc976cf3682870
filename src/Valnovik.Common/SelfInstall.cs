namespace Valnovik.Common;

public static class SelfInstall
{
    // `--install` copies the running program's folder into the user's programs folder
    // (LocalApplicationData/Programs/<Name>) and ends there; any other start goes on as usual.
    public static bool Run(ProductInfo product, string[] args)
    {
        if (!args.Contains("--install")) return true;

        var from = Path.GetDirectoryName(Path.GetFullPath(Environment.ProcessPath!))!;
        var to = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", product.Name);
        if (from == Path.GetFullPath(to)) return false;

        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, file.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
        return false;
    }
}
