namespace BeefRation;

/// <summary>The min and max texts the user left in the optimizer, per feed key and per nutrient key.</summary>
public sealed class OptimizeLimitMemory
{
    private readonly Dictionary<string, (string min, string max)> _feeds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string min, string max)> _nutrients = new(StringComparer.Ordinal);

    public bool HasFeeds => _feeds.Count > 0;
    public bool HasNutrients => _nutrients.Count > 0;

    public bool TryFeed(string key, out (string min, string max) value) => _feeds.TryGetValue(key, out value);
    public bool TryNutrient(string key, out (string min, string max) value) => _nutrients.TryGetValue(key, out value);

    public void ClearFeeds() => _feeds.Clear();
    public void ClearNutrients() => _nutrients.Clear();

    public void ReplaceFeeds(IReadOnlyDictionary<string, (string min, string max)> values) => Replace(_feeds, values);
    public void ReplaceNutrients(IReadOnlyDictionary<string, (string min, string max)> values) => Replace(_nutrients, values);

    private static void Replace(Dictionary<string, (string min, string max)> target, IReadOnlyDictionary<string, (string min, string max)> values)
    {
        target.Clear();
        foreach (var pair in values)
        {
            target[pair.Key] = pair.Value;
        }
    }
}
