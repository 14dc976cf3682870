namespace Valnovik.Common;

public sealed class AppPaths
{
    private AppPaths(string localDataDir) => LocalDataDir = localDataDir;

    /// <summary>The product's own folder under the user's local application data; made when missing.</summary>
    public string LocalDataDir { get; }

    public static AppPaths ForCurrentUser(ProductInfo product)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product.Name);
        Directory.CreateDirectory(dir);
        return new AppPaths(dir);
    }
}
