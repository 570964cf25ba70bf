/*
 * Checks the feeding-side calculations on a three-feed library. DietBuilder.Expand turns formula
 * lines into fed amounts, and NutritionEngine.EvaluateDiet scores those amounts against the
 * animal's requirement row and an optional compare diet. Predict gives maintenance energy by sex,
 * while EvaluatePremix and MixMath.Blend analyse a blend. The Ingredients and Mixes dictionaries
 * are the lookup tables Expand resolves ids through: the first is keyed by ingredient id and the
 * second by mixed-feed id.
 */
using BeefRation.Core;

namespace BeefRation.Core.Tests;

public sealed class DietTests
{
    /// <summary>
    /// Nutrients left out default to 0, so each feed carries only the values a test reads.
    /// </summary>
    private static IngredientRecord Feed(long id, string name, double dm, double price, double cp = 0, double starch = 0, double forage = 0) =>
        new() { Id = id, Profile = new IngredientProfile { Name = name, DmPercent = dm, Price = price, Cp = cp, Starch = starch, ForagePercent = forage } };

    /// <summary>
    /// All three feeds are 90% DM, so DM kg is 0.9 × as-fed kg, at prices of 1, 2 and 4 per kg.
    /// </summary>
    private static readonly Dictionary<long, IngredientRecord> Ingredients = new[]
    {
        Feed(1, "羊草", 90, 1.0, cp: 8, forage: 100),
        Feed(2, "玉米", 90, 2.0, cp: 9, starch: 70),
        Feed(3, "豆粕", 90, 4.0, cp: 48),
    }.ToDictionary(i => i.Id);

    // Percents 60 and 20 do not total 100, so the split must divide by their sum.
    private static readonly Dictionary<long, IReadOnlyList<MixedFeedLineRecord>> Mixes = new()
    {
        [10] = [new MixedFeedLineRecord { IngredientId = 2, Percent = 60 }, new MixedFeedLineRecord { IngredientId = 3, Percent = 20 }],
    };

    [Fact]
    public void FormulaLinesAreExpandedAndEvaluatedAgainstACompareDiet()
    {
        // The mix line is listed first but has SortOrder 1, and the expected order puts hay first,
        // so Expand follows SortOrder. 8 kg of mix 10 splits 60/80 and 20/80 into 6 kg corn and 2
        // kg meal.
        var current = DietBuilder.Expand(
            [new FormulaLineRecord { SortOrder = 1, MixedFeedId = 10, AsFedKg = 8 }, new FormulaLineRecord { SortOrder = 0, IngredientId = 1, AsFedKg = 2 }],
            Ingredients, Mixes);
        var compare = DietBuilder.Expand([new FormulaLineRecord { IngredientId = 1, AsFedKg = 5 }], Ingredients, Mixes);

        Assert.Equal([("羊草", 2d), ("玉米", 6d), ("豆粕", 2d)], current.Select(f => (f.Profile.Name, f.AsFedKg)));
        // ToDictionary throws on a repeated key, so this also checks that each nutrient key
        // appears once.
        var rows = NutritionEngine.EvaluateDiet(new AnimalInput(), current, compare).ToDictionary(r => r.Key);

        // DM 1.8 + 5.4 + 1.8 = 9 kg; cost 2×1 + 6×2 + 2×4 = 22 against 5×1.
        Assert.Equal((22d, 5d, 17d), R(rows["cost"].Current, rows["cost"].Compare, rows["cost"].Difference));
        Assert.Equal(9, rows["dmi"].Current, 6);
        // CP is weighted by DM: (1.8×8 + 5.4×9 + 1.8×48) / 9 = 149.4 / 9 = 16.6%.
        Assert.Equal(16.6, rows["cp_pct"].Current, 6);
        // 350 kg at 1.45 kg/day takes the code-3, 1.5 kg row; its forage floor is replaced by 45.
        var forage = rows["forage_pct"];
        // Hay is 1.8 of 9 kg DM, so forage is 20% now and 100% in the hay-only compare diet.
        Assert.Equal((45d, 100d, 20d), R(forage.Required!.Value, forage.Compare, forage.Current));
        // On this row the difference is current minus required (20 − 45), unlike the cost row,
        // where it is current minus compare.
        Assert.Equal(-25, forage.Difference, 6);
        Assert.Equal(NutrientStatus.Low, forage.Status);
        var starch = rows["starch_pct"];
        // Corn brings 5.4 × 70 = 378 kg·% of starch over 9 kg DM, which is 42%, above the 36%
        // limit, so the status is High.
        Assert.Equal((36d, 0d, 42d), R(starch.Required!.Value, starch.Compare, starch.Current));
        Assert.Equal(NutrientStatus.High, starch.Status);
        Assert.Equal(26, rows["ndf"].Required);
    }

    [Fact]
    public void MpRequirementRowsTakeTheirDifferenceAgainstTheCompareAnimal()
    {
        var diet = DietBuilder.Expand([new FormulaLineRecord { IngredientId = 1, AsFedKg = 8 }], Ingredients, Mixes);
        // Both sides eat the same diet, so any gap in the MP rows can only come from the heavier
        // compare animal.
        var rows = NutritionEngine.EvaluateDiet(new AnimalInput(), diet, diet, new AnimalInput { StartWeight = 450, EndWeight = 500 }).ToDictionary(r => r.Key);

        foreach (var row in new[] { rows["mpm"], rows["mpg"] })
        {
            // Requiring the two sides to differ keeps the next check from passing on 0 − 0.
            Assert.NotEqual(row.Current, row.Compare, 6);
            Assert.Equal(row.Current - row.Compare, row.Difference, 6);
        }
    }

    [Fact]
    public void OnlyBullsGetTheHigherMaintenance()
    {
        var steer = NutritionEngine.Predict(new AnimalInput()).NemMaintMcal;

        // Bulls get 15% more maintenance NEm than the default animal, and heifers get no change.
        Assert.Equal(steer * 1.15, NutritionEngine.Predict(new AnimalInput { Sex = CattleSex.Bull }).NemMaintMcal, 6);
        Assert.Equal(steer, NutritionEngine.Predict(new AnimalInput { Sex = CattleSex.Heifer }).NemMaintMcal, 6);
    }

    [Fact]
    public void ExpandFallsBackToTheMixAndDropsAMissingComponentsShare()
    {
        var mixes = new Dictionary<long, IReadOnlyList<MixedFeedLineRecord>>
        {
            [10] = [new MixedFeedLineRecord { IngredientId = 2, Percent = 60 }, new MixedFeedLineRecord { IngredientId = 99, Percent = 40 }],
        };
        // The first line names a missing ingredient and falls back to mix 10. The second has both
        // and uses hay at 0 kg. The third names a missing mix and is dropped.
        var feeds = DietBuilder.Expand(
        [
            new FormulaLineRecord { IngredientId = 98, MixedFeedId = 10, AsFedKg = 10 },
            new FormulaLineRecord { IngredientId = 1, MixedFeedId = 10, AsFedKg = 0 },
            new FormulaLineRecord { MixedFeedId = 77, AsFedKg = 3 },
        ], Ingredients, mixes);

        // 10 kg of the mix gives 6 kg corn, so the missing component's 40% is dropped rather than
        // shared out to corn.
        Assert.Equal([("玉米", 6d), ("羊草", 0d)], feeds.Select(f => (f.Profile.Name, f.AsFedKg)));
    }

    /// <summary>
    /// The widened ends are 35 × 0.98 = 34.3 and 75 × 1.02 = 76.5 for dm_pct, and 0.15 − 0.02 =
    /// 0.13 and 0.6 + 0.02 = 0.62 for salt. Values between them stay Ok.
    /// </summary>
    [Theory]
    [InlineData("dm_pct", 34.5, NutrientStatus.Ok)]
    [InlineData("dm_pct", 34.2, NutrientStatus.Low)]
    [InlineData("dm_pct", 76.6, NutrientStatus.High)]
    [InlineData("salt", 0.14, NutrientStatus.Ok)]
    [InlineData("salt", 0.12, NutrientStatus.Low)]
    [InlineData("salt", 0.63, NutrientStatus.High)]
    [InlineData("cost", 0, NutrientStatus.None)]
    public void StatusFlagsOnlyBeyondTwoPercentOrPointZeroTwo(string key, double value, NutrientStatus expected)
    {
        // dm_pct is bounded 35–75 (tolerance 2%), salt 0.15–0.6 (tolerance 0.02), cost not at all.
        var feed = new IngredientProfile { DmPercent = key == "dm_pct" ? value : 50, Salt = key == "salt" ? value : 0.3 };

        // With one feed, the diet's dm_pct equals that feed's DmPercent. No compare diet is passed
        // here.
        var rows = NutritionEngine.EvaluateDiet(new AnimalInput(), [new FeedAmount { Profile = feed, AsFedKg = 10 }]);

        Assert.Equal(expected, rows.Single(r => r.Key == key).Status);
    }

    [Fact]
    public void PremixIsAnalysedFromItsBlend()
    {
        var a = new IngredientProfile { DmPercent = 80, Price = 2, Cp = 10, RdpOfCp = 60 };
        var b = new IngredientProfile { DmPercent = 90, Price = 4, Cp = 40, RdpOfCp = 40 };

        // Weights 30 and 90 are not percents; they are divided by their sum of 120 into shares of
        // 0.25 and 0.75.
        var rows = NutritionEngine.EvaluatePremix([(a, 30), (b, 90)]).ToDictionary(r => r.Name, r => (r.AsFed, r.Dry));

        // Shares 0.25/0.75: DM 87.5, price 3.5 as fed; CP (200 + 2700) / 87.5 = 33.14 on DM and
        // 29 as fed; RDP weighted by CP mass (12000 + 108000) / 2900 = 41.38.
        Assert.Equal(("3.50", "4.00"), rows["成本(元/kg)"]);
        // DM on a DM basis is shown as "100", without decimals.
        Assert.Equal(("87.50", "100"), rows["干物质(%)"]);
        Assert.Equal(("29.00", "33.14"), rows["粗蛋白(%)"]);
        // RDP is a share of CP, so the as-fed and dry columns carry the same value.
        Assert.Equal(("41.38", "41.38"), rows["瘤胃降解蛋白RDP(%CP)"]);
    }

    [Theory]
    [InlineData(-10, 50, 90, 40)]
    [InlineData(0, 0, 88, 0)]
    public void BlendSkipsPartsWithoutAPositivePercent(double first, double second, double dm, double cp)
    {
        // The −10 and 0 parts are skipped, not subtracted. With one positive part the blend equals
        // that part; with none, the expected result is DM 88 and CP 0.
        var blend = MixMath.Blend([(new IngredientProfile { DmPercent = 80, Cp = 10 }, first), (new IngredientProfile { DmPercent = 90, Cp = 40 }, second)]);

        Assert.Equal((dm, cp), (Math.Round(blend.DmPercent, 6), Math.Round(blend.Cp, 6)));
    }

    /// <summary>
    /// Rounds to 6 places so whole tuples can be compared exactly, since Assert.Equal on a tuple
    /// takes no precision.
    /// </summary>
    private static (double, double, double) R(double a, double b, double c) => (Math.Round(a, 6), Math.Round(b, 6), Math.Round(c, 6));
}
