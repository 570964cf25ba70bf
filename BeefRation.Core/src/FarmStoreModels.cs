/*
 * Records for users, farms, formulas and formula lines, plus two helpers. A FormulaRecord's animal
 * and climate fields round-trip through AnimalInput via ToAnimal and ApplyAnimal, and its herd and
 * feeding figures stay outside that conversion. DietBuilder turns a formula's ordered lines into a
 * flat list of FeedAmount entries. Each line resolves to one ingredient profile, or, for a mixed
 * feed, to its component ingredients split by percentage. PhoneNumber reduces free text to digits
 * and checks the result's shape.
 */
namespace BeefRation.Core;

public sealed class UserRecord
{
    public long Id
    {
        get; set;
    }
    public string UserName { get; set; } = "";
    public string Phone { get; set; } = "";
    public DateTimeOffset? ValidUntil
    {
        get; set;
    }
}

public sealed class FarmRecord
{
    public long Id
    {
        get; set;
    }
    public long UserId
    {
        get; set;
    }
    public string Name { get; set; } = "";
    public string Notes { get; set; } = "";
}

public sealed class FormulaRecord
{
    public long Id
    {
        get; set;
    }
    public long FarmId
    {
        get; set;
    }
    public long? CompareFormulaId
    {
        get; set;
    }
    public string Name { get; set; } = "";
    public AgeClass AgeClass { get; set; } = AgeClass.Yearling;
    public string Breed { get; set; } = "西门塔尔";
    public CattleSex Sex { get; set; } = CattleSex.Steer;
    public double StartWeight { get; set; } = 350;
    public double EndWeight { get; set; } = 400;
    public double MatureWeight { get; set; } = 1000;
    public double DailyGain { get; set; } = 1.45;
    public double Bcs { get; set; } = 6;
    public Marbling Marbling { get; set; } = Marbling.Ebf22;
    public double PreviousTemp { get; set; } = 20;
    public double CurrentTemp { get; set; } = 20;
    public double Humidity { get; set; } = 50;
    public double LowestNightTemp { get; set; } = 15;
    public HeatStressLevel HeatStress { get; set; } = HeatStressLevel.None;
    public ColdStressLevel ColdStress { get; set; } = ColdStressLevel.None;
    public double HeadCount { get; set; } = 100;
    public double StartPortions { get; set; } = 50;
    public double StepPortions { get; set; } = 1;
    public double MealsPerDay { get; set; } = 2;

    /// <summary>
    /// Copies only the animal and climate fields; Name, CompareFormulaId, HeadCount and the portion
    /// and meal figures are not part of AnimalInput.
    /// </summary>
    public AnimalInput ToAnimal() => new()
    {
        AgeClass = AgeClass,
        Breed = Breed,
        Sex = Sex,
        StartWeight = StartWeight,
        EndWeight = EndWeight,
        MatureWeight = MatureWeight,
        DailyGain = DailyGain,
        Bcs = Bcs,
        Marbling = Marbling,
        PreviousTemp = PreviousTemp,
        CurrentTemp = CurrentTemp,
        Humidity = Humidity,
        LowestNightTemp = LowestNightTemp,
        HeatStress = HeatStress,
        ColdStress = ColdStress
    };

    public void ApplyAnimal(AnimalInput animal)
    {
        // Validation runs before any assignment, so a rejected input throws DomainException and
        // leaves every field of this record as it was.
        var error = animal.Validate();
        if (error is not null)
        {
            throw new DomainException(error);
        }
        AgeClass = animal.AgeClass;
        Breed = animal.Breed;
        Sex = animal.Sex;
        StartWeight = animal.StartWeight;
        EndWeight = animal.EndWeight;
        MatureWeight = animal.MatureWeight;
        DailyGain = animal.DailyGain;
        Bcs = animal.Bcs;
        Marbling = animal.Marbling;
        PreviousTemp = animal.PreviousTemp;
        CurrentTemp = animal.CurrentTemp;
        Humidity = animal.Humidity;
        LowestNightTemp = animal.LowestNightTemp;
        HeatStress = animal.HeatStress;
        ColdStress = animal.ColdStress;
    }
}

public sealed class FormulaLineRecord
{
    public long Id
    {
        get; set;
    }
    public long FormulaId
    {
        get; set;
    }
    public int SortOrder
    {
        get; set;
    }
    public long? IngredientId
    {
        get; set;
    }
    public long? MixedFeedId
    {
        get; set;
    }
    public double AsFedKg
    {
        get; set;
    }
    public double MinKg
    {
        get; set;
    }
    public double MaxKg
    {
        get; set;
    }
}

public static class PhoneNumber
{
    public static bool TryNormalize(string input, out string phone)
    {
        // A null input is treated as empty, and the out value is the digit-only string even when
        // the method returns false; for example "138-0013-8000" becomes "13800138000", which has
        // 11 digits and starts with 1, so it passes.
        phone = new((input ?? "").Where(char.IsDigit).ToArray());
        return phone.Length == 11 && phone.StartsWith('1');
    }
}

public static class DietBuilder
{
    public static List<FeedAmount> Expand(
        IReadOnlyList<FormulaLineRecord> lines,
        IReadOnlyDictionary<long, IngredientRecord> ingredients,
        IReadOnlyDictionary<long, IReadOnlyList<MixedFeedLineRecord>> mixes)
    {
        var feeds = new List<FeedAmount>();
        // Lines are processed by SortOrder, and because OrderBy is stable, lines with equal
        // SortOrder keep their list order.
        foreach (var line in lines.OrderBy(l => l.SortOrder))
        {
            // Only a line with no quantity and no reference is skipped here; a line that names an
            // ingredient or mix still produces entries even with zero or negative kilograms.
            if (line.AsFedKg <= 0 && line.IngredientId is null && line.MixedFeedId is null)
            {
                continue;
            }
            // An ingredient reference wins over a mixed feed reference; if the ingredient id is
            // missing from the dictionary the mixed feed id is tried instead, and a line that
            // resolves to neither adds nothing.
            if (line.IngredientId is { } ingredientId && ingredients.TryGetValue(ingredientId, out var ingredient))
            {
                feeds.Add(new FeedAmount { Profile = ingredient.Profile, AsFedKg = line.AsFedKg });
                continue;
            }
            if (line.MixedFeedId is { } mixedFeedId && mixes.TryGetValue(mixedFeedId, out var parts))
            {
                // Negative percentages count as zero here and in each part's share, so a mix whose
                // parts sum to zero yields no entries.
                var percentSum = parts.Sum(part => Math.Max(0, part.Percent));
                if (percentSum > 0)
                {
                    foreach (var part in parts)
                    {
                        // A part whose ingredient is unknown is dropped but its percentage stays
                        // in the divisor, so that line's entries then total less than the line's
                        // kilograms.
                        if (!ingredients.TryGetValue(part.IngredientId, out var component))
                        {
                            continue;
                        }
                        // Splits the line's weight in proportion: a 10 kg line with parts at 60
                        // and 40 gives 6 kg and 4 kg.
                        feeds.Add(new FeedAmount
                        {
                            Profile = component.Profile,
                            AsFedKg = line.AsFedKg * Math.Max(0, part.Percent) / percentSum
                        });
                    }
                }
            }
        }
        return feeds;
    }
}
