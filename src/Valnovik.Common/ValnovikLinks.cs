namespace Valnovik.Common;

public static class ValnovikLinks
{
    // Only absolute http and https addresses; a bare word or a file path is not one.
    public static bool IsWebAddress(string? s) =>
        Uri.TryCreate(s, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && uri.Host.Length > 0;
}
