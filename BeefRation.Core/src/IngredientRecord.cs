/*
 * Ingredient and mixed-feed records, where an ingredient's scope decides its display label,
 * whether it may be edited, and which farms can see a mixed feed built from it.
 */
namespace BeefRation.Core;

public sealed class IngredientRecord
{
    public long Id
    {
        get; set;
    }
    public long ItemNo
    {
        get; set;
    }
    public long UserId
    {
        get; set;
    }
    public long? FarmId
    {
        get; set;
    }
    public IngredientScope Scope { get; set; } = IngredientScope.User;
    /// <summary>
    /// Setting true moves the scope to Base; setting false changes nothing, so this property cannot
    /// move an ingredient out of Base.
    /// </summary>
    public bool IsSystem
    {
        get => Scope == IngredientScope.Base;
        set { if (value) Scope = IngredientScope.Base; }
    }
    public string FarmName { get; set; } = "";
    /// <summary>
    /// Only Base-scoped ingredients are read-only; Farm and User scopes are both editable.
    /// </summary>
    public bool CanEdit => Scope != IngredientScope.Base;
    public string ScopeText => Scope switch
    {
        IngredientScope.Base => "基础原料",
        IngredientScope.Farm => string.IsNullOrWhiteSpace(FarmName) ? "农场原料" : $"农场原料 · {FarmName}",
        _ => "用户原料"
    };
    public IngredientProfile Profile { get; set; } = new();
}

public sealed class MixedFeedRecord
{
    public long Id
    {
        get; set;
    }
    public long UserId
    {
        get; set;
    }
    public long? FarmId
    {
        get; set;
    }
    public string Name { get; set; } = "";
    public double BatchKg { get; set; } = 1000;
    public string Notes { get; set; } = "";
    /// <summary>
    /// True only when the mix belongs to the given farm, has at least one line, and every line's
    /// ingredient is known; farm-scoped ingredients must belong to that same farm, while other
    /// scopes are accepted for any farm.
    /// </summary>
    public bool VisibleInFarm(long farmId, IReadOnlyList<MixedFeedLineRecord> lines,
        IReadOnlyDictionary<long, IngredientRecord> ingredients) => FarmId == farmId && lines.Count > 0 &&
            lines.All(line => ingredients.TryGetValue(line.IngredientId, out var ingredient) &&
                              (ingredient.Scope != IngredientScope.Farm || ingredient.FarmId == farmId));
}

public sealed class MixedFeedLineRecord
{
    public long Id
    {
        get; set;
    }
    public long MixedFeedId
    {
        get; set;
    }
    public int SortOrder
    {
        get; set;
    }
    public long IngredientId
    {
        get; set;
    }
    public double Percent
    {
        get; set;
    }
    public double BagKg
    {
        get; set;
    }
}
