/*
 * A nutrient key with an optional lower and upper bound.
 */
namespace BeefRation.Core;

public sealed class NutrientBoundRecord
{
    public string Key { get; set; } = "";
    public double? Min
    {
        get; set;
    }
    public double? Max
    {
        get; set;
    }
}
