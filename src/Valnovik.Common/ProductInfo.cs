namespace Valnovik.Common;

/// <summary>What a Valnovik program is called and where it is bought; every dialog's wording is built from it.</summary>
public sealed record ProductInfo(string Name, string DisplayName, string Id, string Version, string BuyUrl, string? Publisher = null, string? Website = null);
