/*
 * Input and output shapes for RationOptimizer: candidate ingredients with kg bounds, nutrient
 * limits carrying a relaxation order, and the solved plan with its sensitivities.
 */
namespace BeefRation.Core;

public sealed class OptimizeIngredient
{
    public string Key { get; init; } = "";
    public required IngredientProfile Profile { get; init; }
    // 折算料：成分由下列原料按比例加权构成。
    public IReadOnlyList<(IngredientProfile Profile, double AsFedKg)>? Parts { get; init; }
    public double MinKg { get; set; }
    public double MaxKg { get; set; }
    public double CurrentKg { get; set; }

    /// <summary>
    /// For a composite, each part's AsFedKg is its share per kg, so parts (A, 0.6) and (B, 0.4) at
    /// 5 kg give 3 kg of A and 2 kg of B.
    /// </summary>
    public IEnumerable<FeedAmount> Expand(double asFedKg)
    {
        if (Parts is { Count: > 0 } parts)
        {
            foreach (var part in parts)
                yield return new FeedAmount { Profile = part.Profile, AsFedKg = asFedKg * part.AsFedKg };
        }
        else
        {
            yield return new FeedAmount { Profile = Profile, AsFedKg = asFedKg };
        }
    }
}

public sealed class NutrientLimit
{
    public required string Key { get; init; }
    public string Name { get; init; } = "";
    public double? Min { get; set; }
    public double? Max { get; set; }
    /// <summary>
    /// SolveLinear keeps a limit while RelaxOrder exceeds the current level, so the default 2 is
    /// dropped from level 2 on.
    /// </summary>
    public int RelaxOrder { get; init; } = 2;
}

public sealed class OptimizeResult
{
    public bool Success { get; init; }
    public double Cost { get; init; }
    public string Message { get; init; } = "";
    public double[] AsFedKg { get; init; } = Array.Empty<double>();
    /// <summary>
    /// Opportunity is indexed like the ingredient list and AsFedKg; Shadow is keyed by limit Key.
    /// </summary>
    public double[] Opportunity { get; init; } = Array.Empty<double>();
    public Dictionary<string, double> Shadow { get; init; } = new();
    public IReadOnlyList<string> Relaxed { get; init; } = Array.Empty<string>();
}
