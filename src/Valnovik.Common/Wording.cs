/*
 * Each method fills one fixed English sentence with the product's DisplayName or Version, a
 * feature's Title or a url. No text passes through a translation step.
 */
namespace Valnovik.Common;

// The sentences the dialogs show, built from the product.
public static class Wording
{
    public static string AdvancedTitle(ProductInfo p) => $"{p.DisplayName} ADVANCED";

    public static string AdvancedListHeading(ProductInfo p) => $"What {p.DisplayName} ADVANCED adds";

    /// <summary>
    /// The product argument goes unused, so every product gets the same sentence.
    /// </summary>
    public static string AdvancedFooter(ProductInfo p) => "Checkout opens in your web browser.";

    public static string BuyProductAdvanced(ProductInfo p) => $"Buy {p.DisplayName} ADVANCED";

    public static string LockedHeading(ProductInfo p, LockedFeature feature) => $"{feature.Title} is part of {p.DisplayName} ADVANCED";

    public static string SupportHeading(ProductInfo p) => $"Enjoying {p.DisplayName}?";

    public static string SupportText(ProductInfo p) => $"{p.DisplayName} is made by VALNOVIK. If it helps you, you can support the work on it.";

    public static string AboutCaption(ProductInfo p) => $"About {p.DisplayName}";

    public static string VersionLine(ProductInfo p) => $"Version {p.Version}";

    public static string LinkFailedText(string url) => $"Open this address in your browser yourself: {url}";
}
