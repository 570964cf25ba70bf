/*
 * View models for the ratio screen. RatioRow holds one feed's values and raises change
 * notifications through NotifyBase.Set. RatioNutrient carries already formatted text.
 */
using BeefRation.Core;

namespace BeefRation;

/// <summary>配比界面中的一种饲料。</summary>
public sealed class RatioRow : NotifyBase
{
    /// <summary>
    /// Marks the summary row, which cannot be deleted.
    /// </summary>
    public bool IsTotal { get; init; }
    public bool CanDelete => !IsTotal;

    private double _dm;
    private double _price;
    private double _batch;
    private double _percent;
    private double _asFed;

    public long IngredientId { get; init; }
    public string Name { get; init; } = "";
    public double Dm { get => _dm; set => Set(ref _dm, value); }
    public IngredientProfile Profile { get; init; } = new();
    public double Price { get => _price; set => Set(ref _price, value); }
    /// <summary>
    /// BatchText is computed from _batch, so its notification is raised only when Set reports that
    /// the value actually changed.
    /// </summary>
    public double BatchKg { get => _batch; set { if (Set(ref _batch, value)) Raise(nameof(BatchText)); } }
    public string BatchText => Num.FeedKg(_batch);
    public double Percent { get => _percent; set => Set(ref _percent, value); }
    public double AsFedKg { get => _asFed; set => Set(ref _asFed, value); }
    public double ForagePercent { get; init; }

    /// <summary>一袋的重量。</summary>
    public double BagKg { get; init; } = BagWeights.Standard;
}

/// <summary>配比界面上的一项营养需要。</summary>
public sealed class RatioNutrient
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Both values are display strings, already formatted before they reach the view.
    /// </summary>
    public string AsFed { get; init; } = "";
    public string Dry { get; init; } = "";
}
