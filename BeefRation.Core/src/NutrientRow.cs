/*
 * Result and requirement shapes: NutrientRow holds one nutrient's required, compared and current
 * values with suggested bounds. PremixNutrientRow holds preformatted text for one premix line, and
 * AnimalRequirement gathers per-animal targets. Every stored property is settable only at
 * initialisation.
 */
namespace BeefRation.Core;

public sealed class NutrientRow
{
    public int RelaxOrder { get; init; } = 2;
    public required string Key
    {
        get; init;
    }
    public required string Name
    {
        get; init;
    }
    public double? Required
    {
        get; init;
    }
    public double Compare
    {
        get; init;
    }
    public double Current
    {
        get; init;
    }
    public double Difference
    {
        get; init;
    }
    public bool DifferenceUsesRequirement
    {
        get; init;
    }
    public double? SuggestMin
    {
        get; init;
    }
    public double? SuggestMax
    {
        get; init;
    }
    /// <summary>
    /// For an AtMost nutrient Required acts as a ceiling, so the lower need comes only from
    /// SuggestMin; for other kinds Required is the floor with SuggestMin as fallback, e.g. Required
    /// 12 and SuggestMin 10 give 12.
    /// </summary>
    public double? NeedMin => Kind == NutrientKind.AtMost ? SuggestMin : Required ?? SuggestMin;
    /// <summary>
    /// SuggestMax takes priority; without it only an AtMost nutrient uses Required as the ceiling,
    /// so AtMost with Required 3 and no suggestions gives NeedMin null and NeedMax 3.
    /// </summary>
    public double? NeedMax => SuggestMax ?? (Kind == NutrientKind.AtMost ? Required : null);
    public NutrientKind Kind
    {
        get; init;
    }
    public int Digits { get; init; } = 2;
    public NutrientStatus Status
    {
        get; init;
    }
    public bool Linear
    {
        get; init;
    }
}

public sealed class PremixNutrientRow
{
    public required string Name
    {
        get; init;
    }
    public required string AsFed
    {
        get; init;
    }
    public required string Dry
    {
        get; init;
    }
}

public sealed class AnimalRequirement
{
    public double BodyWeightKg
    {
        get; init;
    }
    public double PredictedDmiKg
    {
        get; init;
    }
    public double NemMaintMcal
    {
        get; init;
    }
    public double ReMcal
    {
        get; init;
    }
    public double MeRequiredMcal
    {
        get; init;
    }
    public double TdnRequiredKg
    {
        get; init;
    }
    public double MpMaintG
    {
        get; init;
    }
    public double MpGainG
    {
        get; init;
    }
    public double MpRequiredG
    {
        get; init;
    }
    public double CaG
    {
        get; init;
    }
    public double PG
    {
        get; init;
    }
    public double TargetCpPercent
    {
        get; init;
    }
    public double TargetForagePercent
    {
        get; init;
    }
    public double ForageDmMin
    {
        get; init;
    }
    public double NdfMin
    {
        get; init;
    }
    public double NdfMax
    {
        get; init;
    }
    public double ForageNdfMin
    {
        get; init;
    }
    public double PeNdfMin
    {
        get; init;
    }
    public double StarchMax
    {
        get; init;
    }
    public double FatMax
    {
        get; init;
    }
    public double RdpMin
    {
        get; init;
    }
    public double LysG
    {
        get; init;
    }
    public double MetG
    {
        get; init;
    }
    public double HisG
    {
        get; init;
    }
    public double NemConcTarget
    {
        get; init;
    }
    public double NegConcTarget
    {
        get; init;
    }
    public double MeConcTarget
    {
        get; init;
    }
    public double TdnPercentTarget
    {
        get; init;
    }
    public string Notes { get; init; } = "";
}
