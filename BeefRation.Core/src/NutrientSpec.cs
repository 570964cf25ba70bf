/*
 * Two enums name a nutrient's bound type and its Ok/Low/High status.
 */
namespace BeefRation.Core;

public enum NutrientKind
{
    Info,
    AtLeast,
    AtMost,
    Range,
}

public enum NutrientStatus
{
    None,
    Ok,
    Low,
    High,
}
