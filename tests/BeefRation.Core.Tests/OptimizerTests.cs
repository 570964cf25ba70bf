using BeefRation.Core;

namespace BeefRation.Core.Tests;

public sealed class OptimizerTests
{
    // Both feeds are 80% DM, so a dmi minimum of 8 means 10 kg as fed; hay is CP 10 at 1/kg, meal CP 40 at 3/kg.
    private static List<OptimizeIngredient> Feeds(double hayMin = 0, double hayMax = 20, double mealMin = 0, double mealMax = 20) =>
    [
        new() { Key = "hay", Profile = new IngredientProfile { Name = "干草", DmPercent = 80, Cp = 10, Price = 1 }, MinKg = hayMin, MaxKg = hayMax },
        new() { Key = "meal", Profile = new IngredientProfile { Name = "豆粕", DmPercent = 80, Cp = 40, Price = 3 }, MinKg = mealMin, MaxKg = mealMax },
    ];

    private static NutrientLimit Dmi(double min) => new() { Key = "dmi", Name = "采食量", Min = min, RelaxOrder = 10 };

    private static NutrientLimit Cp(double min, int relaxOrder = 2) => new() { Key = "cp_pct", Name = "粗蛋白", Min = min, RelaxOrder = relaxOrder };

    [Fact]
    public void LinearFindsTheCheapestMixWithShadowPricesAndOpportunityCosts()
    {
        var result = RationOptimizer.Solve(new AnimalInput(), Feeds(), [Dmi(8), Cp(16)], OptimizeMode.Linear);

        // 10 kg as fed with meal ≥ 0.25·hay for CP 16% gives 8 + 2 kg at cost 14.
        Assert.True(result.Success);
        Assert.Equal([8, 2], result.AsFedKg.Select(v => Math.Round(v, 6)));
        Assert.Equal(14, result.Cost, 6);
        Assert.Empty(result.Relaxed);
        // dmi 8.1 needs 8.1 + 2.025 kg (14.175, per 0.1 kg); CP 16.25% needs 7.9167 + 2.0833 kg (14.1667, per 0.25).
        Assert.Equal(1.75, result.Shadow["dmi"], 6);
        Assert.Equal(2 / 3d, result.Shadow["cp_pct"], 6);
        // Forcing hay to 8.4 pulls meal to 2.1 (cost 14.7); forcing meal to 2.4 leaves hay 7.6 (14.8).
        Assert.Equal([1.75, 2], result.Opportunity.Select(v => Math.Round(v, 6)));
    }

    [Fact]
    public void LinearKeepsAFeedWhoseMinimumIsOverHalfItsMaximum()
    {
        var result = RationOptimizer.Solve(new AnimalInput(), Feeds(mealMin: 3, mealMax: 5), [Dmi(8), Cp(16)], OptimizeMode.Linear);

        // Meal at its minimum of 3 kg already gives CP 19%, so hay fills the other 7 kg.
        Assert.True(result.Success);
        Assert.Equal([7, 3], result.AsFedKg.Select(v => Math.Round(v, 6)));
        Assert.Equal(16, result.Cost, 6);
    }

    [Fact]
    public void LinearHoldsIntakeAsAShareOfBodyWeight()
    {
        var share = new NutrientLimit { Key = "dmi_pct_bw", Name = "采食量占体重", Min = 2.4, RelaxOrder = 10 };
        var result = RationOptimizer.Solve(new AnimalInput(), Feeds(), [share, Cp(16)], OptimizeMode.Linear);

        // 2.4% of the default 375 kg is 9 kg DM, so 11.25 kg as fed split 4 : 1 for CP 16%.
        Assert.True(result.Success);
        Assert.Equal([9, 2.25], result.AsFedKg.Select(v => Math.Round(v, 6)));
    }

    [Theory]
    [InlineData(1, true, "下列约束在现有原料下无法同时满足，本次没有强制：粗蛋白。")]
    [InlineData(10, false, "线性规划没有得到配方。请下调采食量的下限，下调粗蛋白的下限。")]
    public void LinearDropsAnUnreachableLimitByRelaxOrderOrNamesItInTheAdvice(int relaxOrder, bool success, string message)
    {
        // No mix of CP 10 and CP 40 reaches 50%. Dropping either side alone is enough, since an
        // empty ration meets any percent limit.
        var result = RationOptimizer.Solve(new AnimalInput(), Feeds(), [Dmi(8), Cp(50, relaxOrder)], OptimizeMode.Linear);

        Assert.Equal(success, result.Success);
        Assert.Contains(message, result.Message);
        if (success) Assert.Equal([10, 0], result.AsFedKg.Select(v => Math.Round(v, 6)));
    }

    [Theory]
    [InlineData(false, "豆粕 的上限小于下限。")]
    [InlineData(true, "请先添加原料。")]
    public void SolveRefusesFeedsItCannotUse(bool none, string message)
    {
        var result = RationOptimizer.Solve(new AnimalInput(), none ? [] : Feeds(mealMin: 3, mealMax: 2), [Dmi(8)], OptimizeMode.Linear);

        Assert.False(result.Success);
        Assert.Equal(message, result.Message);
    }

    [Fact]
    public void EvolutionaryKeepsTheMixInsideTheFeedBounds()
    {
        var result = RationOptimizer.Solve(new AnimalInput(), Feeds(hayMax: 6, mealMin: 1), [Dmi(8), Cp(16)], OptimizeMode.Evolutionary);

        // With hay capped at 6 the cheapest mix is 6 + 4 kg at cost 18.
        Assert.True(result.Success);
        Assert.Equal("演化计算已找到满足当前上下限的配方。", result.Message);
        Assert.InRange(result.AsFedKg[0], 0, 6);
        Assert.InRange(result.AsFedKg[1], 1, 20);
        Assert.InRange(result.Cost, 17.9, 18.5);
    }

    [Fact]
    public void EvolutionaryReportsLimitsItCannotMeet()
    {
        var result = RationOptimizer.Solve(new AnimalInput(), Feeds(), [Dmi(8), Cp(50)], OptimizeMode.Evolutionary);

        Assert.StartsWith("演化计算结束，但仍有营养素超出上下限。", result.Message);
    }
}
