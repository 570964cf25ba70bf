namespace BeefRation;

/// <summary>One ingredient line of the premix grid; the last row (IsTotal) holds the sums.</summary>
public sealed class PremixRow : NotifyBase
{
    private string _name = "";
    private double _price;
    private double _dm;
    private double _percent;
    private double _kg;
    private double _bagKg;
    private double _bags;

    /// <summary>Raised when a value the user can type (price, DM, kg, bag weight) changes.</summary>
    public event Action? Changed;

    public long IngredientId { get; init; }
    public bool IsTotal { get; init; }
    public string Name { get => _name; set => Set(ref _name, value); }
    public double Price { get => _price; set => Edit(ref _price, value); }
    public double Dm { get => _dm; set => Edit(ref _dm, value); }
    public double Percent { get => _percent; set => Set(ref _percent, value); }
    public double Kg { get => _kg; set => Edit(ref _kg, value); }
    public double BagKg { get => _bagKg; set => Edit(ref _bagKg, value); }
    public double Bags { get => _bags; set => Set(ref _bags, value); }

    private void Edit(ref double field, double value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (Set(ref field, value, name))
        {
            Changed?.Invoke();
        }
    }
}
