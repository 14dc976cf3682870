namespace Valnovik.Common;

/// <summary>
/// One row of the ADVANCED screen: a feature that is listed but not available, with an optional
/// group heading.
/// </summary>
public sealed record LockedFeature(string Id, string Title, string Detail, string Group = "");

/// <summary>A headed block of rows. Grouping is how a long ADVANCED list stays readable.</summary>
public sealed record FeatureGroup(string Title, IReadOnlyList<LockedFeature> Features);

/// <summary>
/// The single validated list the ADVANCED screen draws from. Rows are looked up here by id.
/// </summary>
public sealed class AdvancedCatalog
{
    private readonly Dictionary<string, LockedFeature> _byId;

    public AdvancedCatalog(ProductInfo product, string pitch, IEnumerable<LockedFeature> features)
    {
        Product = product ?? throw new ArgumentNullException(nameof(product));
        Pitch = (pitch ?? "").Trim();
        Features = (features ?? throw new ArgumentNullException(nameof(features))).ToList().AsReadOnly();

        _byId = new Dictionary<string, LockedFeature>(StringComparer.Ordinal);

        // Fail at construction on a duplicate rather than letting one id silently shadow another.
        foreach (var f in Features)
        {
            if (f is null)
                throw new ArgumentException("The ADVANCED list has an empty entry.", nameof(features));

            if (string.IsNullOrWhiteSpace(f.Id))
                throw new ArgumentException($"\"{f.Title}\" needs an id.", nameof(features));

            if (string.IsNullOrWhiteSpace(f.Title))
                throw new ArgumentException($"The feature \"{f.Id}\" needs a title.", nameof(features));

            if (string.IsNullOrWhiteSpace(f.Detail))
                throw new ArgumentException($"The feature \"{f.Id}\" needs a one-sentence detail.", nameof(features));

            if (!_byId.TryAdd(f.Id, f))
                throw new ArgumentException($"The feature id \"{f.Id}\" is listed twice.", nameof(features));
        }

        // Preserve first-seen group order.
        Groups = Features.GroupBy(f => (f.Group ?? "").Trim())
                         .Select(g => new FeatureGroup(g.Key, g.ToList().AsReadOnly()))
                         .ToList()
                         .AsReadOnly();
    }

    public ProductInfo Product { get; }

    /// <summary>One sentence under the title.</summary>
    public string Pitch { get; }

    public IReadOnlyList<LockedFeature> Features { get; }

    public IReadOnlyList<FeatureGroup> Groups { get; }

    public bool Contains(string id) => _byId.ContainsKey(id);

    public LockedFeature Get(string id) =>
        _byId.TryGetValue(id, out var f)
            ? f
            : throw new KeyNotFoundException($"\"{id}\" is not in {Product.Name}'s ADVANCED list.");
}
