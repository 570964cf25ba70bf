/*
 * Runs data-driven checks of the small rule helpers: LinearProgram result reporting,
 * constraint-row matching by weight and gain, AnimalInput validation, bag-weight guessing from
 * feed names, release-version ordering, and Num parsing and feed-kg formatting.
 */
using System.Globalization;
using BeefRation.Core;

namespace BeefRation.Core.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// Sense 1 is ≥ and −1 is ≤, all on one variable x. The cases are x ≥ 5 with x ≤ 3, min −x with
    /// x ≥ 1, 0·x ≥ 2, min −x with 0·x ≤ 2, and the feasible −x ≤ −2. The two infeasible and the
    /// two unbounded cases each expect different wording.
    /// </summary>
    [Theory]
    [InlineData(1, new[] { 1d, 1d }, new[] { 5d, 3d }, new[] { 1, -1 }, false, "当前原料和上下限找不到可行配方。")]
    [InlineData(-1, new[] { 1d }, new[] { 1d }, new[] { 1 }, true, "成本没有下界，请给原料设置上限。")]
    [InlineData(1, new[] { 0d }, new[] { 2d }, new[] { 1 }, false, "存在无法满足的约束。")]
    [InlineData(-1, new[] { 0d }, new[] { 2d }, new[] { -1 }, true, "目标没有下界。")]
    [InlineData(1, new[] { -1d }, new[] { -2d }, new[] { -1 }, false, "线性规划完成。")]
    public void LinearProgramReportsInfeasibleAndUnboundedProblems(double cost, double[] coefficients, double[] rhs, int[] sense, bool unbounded, string message)
    {
        // One column per variable and one row per constraint; here there is only x.
        var constraints = new double[coefficients.Length, 1];
        for (var i = 0; i < coefficients.Length; i++) constraints[i, 0] = coefficients[i];

        var result = LinearProgram.Minimize([cost], constraints, rhs, sense);

        Assert.Equal((unbounded, message), (result.Unbounded, result.Message));
        // The last case is −x ≤ −2, which the sign flip turns into x ≥ 2.
        if (result.Feasible) Assert.Equal([2d], result.X);
    }

    /// <summary>
    /// 249.9 kg is still code 0, while 250 kg starts code 1. Gain 1.35 takes the 1.4 step, 1.0 at
    /// 520 kg takes 1.2, and 2.0 at 700 kg takes 1.7.
    /// </summary>
    [Theory]
    [InlineData(249.9, 1.2, 0, 1.2, 50, 24)]
    [InlineData(250, 1.2, 1, 1.2, 50, 26)]
    [InlineData(300, 1.35, 2, 1.4, 50, 32)]
    [InlineData(520, 1.0, 5, 1.2, 35, 33)]
    [InlineData(550, 1.5, 6, 1.5, 35, 37)]
    [InlineData(700, 2.0, 7, 1.7, 30, 40)]
    public void ConstraintRowIsMatchedByWeightCodeAndNextGainStep(double weight, double gain, int code, double adg, double forageFloor, double starchMax)
    {
        var row = RationConstraints.Match(weight, gain);

        Assert.Equal((code, adg, forageFloor, starchMax), (row.WeightCode, row.Adg, row.ForagePercentMin, row.StarchMax));
    }

    /// <summary>
    /// Validate returns null when every check passes. 3.5 kg/day is accepted, so that bound is
    /// inclusive. An end weight of 350 fails because it is not above the default start weight.
    /// </summary>
    [Theory]
    [InlineData("gain", 3.5, null)]
    [InlineData("gain", -0.1, "目标日增重应在 0 到 3.5 kg/天之间。")]
    [InlineData("start", 0, "初始体重和结束体重必须大于 0。")]
    [InlineData("end", 350, "结束体重必须大于初始体重。")]
    [InlineData("bcs", 9.5, "膘情评分应在 1 到 9 之间。")]
    [InlineData("humidity", 101, "当前湿度应在 0 到 100% 之间。")]
    [InlineData("night", -41, "前期温度、当前温度和夜间最低温度须在 -40 到 45 ℃ 之间。")]
    [InlineData("breed", 0, "请选择品种。")]
    [InlineData("stress", 0, "热应激和冷应激最多选择一种。")]
    public void AnimalInputReportsTheFirstFailingCheck(string field, double value, string? expected)
    {
        var animal = new AnimalInput();
        switch (field)
        {
            case "gain": animal.DailyGain = value; break;
            case "start": animal.StartWeight = value; break;
            case "end": animal.EndWeight = value; break;
            case "bcs": animal.Bcs = value; break;
            case "humidity": animal.Humidity = value; break;
            case "night": animal.LowestNightTemp = value; break;
            // A breed made only of spaces counts as not chosen.
            case "breed": animal.Breed = " "; break;
            case "stress":
                // The stress conflict wins over a weight that is also invalid.
                (animal.HeatStress, animal.ColdStress, animal.StartWeight) = (HeatStressLevel.MildPanting, ColdStressLevel.Severe, 0);
                break;
        }

        Assert.Equal(expected, animal.Validate());
    }

    /// <summary>
    /// Full-width "４％" reads as "4%", while 14% and 4.5% don't get the 4% weight. 甜菜粕 with category
    /// Protein expects 40 where 豆粕 expects 50. With no name, Mineral gives 25 and no category gives
    /// 40.
    /// </summary>
    [Theory]
    [InlineData("预混料4%", null, 20)]
    [InlineData("预混料 ４％", null, 20)]
    [InlineData("预混料14%", null, 25)]
    [InlineData("预混料4.5%", null, 25)]
    [InlineData("玉米胚芽粕", null, 40)]
    [InlineData("豆粕", null, 50)]
    [InlineData("甜菜粕", FeedCategory.Protein, 40)]
    [InlineData("石粉", null, 25)]
    [InlineData("甜菜碱盐酸盐", null, 40)]
    [InlineData("玉米", null, 60)]
    [InlineData("玉米青贮", FeedCategory.Silage, 40)]
    [InlineData("", FeedCategory.Mineral, 25)]
    [InlineData("", null, 40)]
    public void BagWeightIsGuessedByTheFirstMatchingRule(string name, FeedCategory? category, double expected)
    {
        Assert.Equal(expected, BagWeights.For(name, category));
    }

    /// <summary>
    /// Missing parts count as 0 (1.2 = 1.2.0), and parts compare as numbers (10 &gt; 9). Spaces are
    /// trimmed, and 2.0.1 equals 2.0.1.7. Text that doesn't parse, empty included, sorts before any
    /// version and ties with other bad text.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("1.10.0", "1.9.9", 1)]
    [InlineData(" 2.0.1 ", "2.0.1.7", 0)]
    [InlineData("abc", "0.0.1", -1)]
    [InlineData("0.0.1", "", 1)]
    [InlineData("x", "", 0)]
    public void ReleaseVersionsCompareNumericallyAndBadTextSortsFirst(string left, string right, int expected)
    {
        Assert.Equal(expected, Math.Sign(ReleaseVersion.Compare(left, right)));
    }

    /// <summary>
    /// The empty name is the invariant culture, where "1,000" is refused. Under de-DE, whose
    /// decimal sign is a comma, "1.5" still reads as 1.5.
    /// </summary>
    [Theory]
    [InlineData("", "1.5", true, 1.5)]
    [InlineData("", "1,000", false, 0)]
    [InlineData("", "—", false, 0)]
    [InlineData("", null, false, 0)]
    [InlineData("de-DE", "1.5", true, 1.5)]
    public void NumTryReadsLocalThenInvariantNumbers(string culture, string? text, bool ok, double value)
    {
        // The culture is per thread, so it is restored in finally to keep it from leaking into
        // later tests on the same thread.
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo(culture);
        try
        {
            Assert.Equal((ok, value), (Num.Try(text, out var parsed), parsed));
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }

    /// <summary>
    /// Rounding to one decimal comes first, so 9.96 becomes 10.0 and then shows as whole kg, "10".
    /// 12.5 expects "13", negatives show "0.0" and NaN shows a dash.
    /// </summary>
    [Theory]
    [InlineData(9.96, "10")]
    [InlineData(9.94, "9.9")]
    [InlineData(12.5, "13")]
    [InlineData(0.05, "0.1")]
    [InlineData(-3, "0.0")]
    [InlineData(double.NaN, "—")]
    public void FeedKgKeepsOneDecimalBelowTenAfterRounding(double kg, string expected)
    {
        Assert.Equal(expected, Num.FeedKg(kg));
    }
}
