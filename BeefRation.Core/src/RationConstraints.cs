/*
 * Looks up fixed ration thresholds by starting weight and daily gain. Match maps weight to a stage
 * code, takes the first gain tier in that stage that covers the requested gain, and replaces the
 * forage-percentage minimum with a separate weight-based floor. Bound then turns the chosen row
 * into a min/max pair for a limit key.
 */
namespace BeefRation.Core;

// 某一体重/日增重对应的总日粮营养约束。
// 行表：按阶段（体重区间）切分，每个阶段内再按日增重分档，共 8 × 6 = 48 行。
public readonly record struct RationConstraint(
    int WeightCode,
    double Adg,
    double ForagePercentMin,
    double ForageDmKgMin,
    double TotalNdfMin,
    double ForageNdfMin,
    double StarchMax)
{
    /// <summary>
    /// These are the only keys Bound gives values for; all are minimums except starch_pct, which is
    /// a maximum.
    /// </summary>
    public bool AppliesTo(string key) => key is "forage_pct" or "forage_dm" or "ndf" or "forage_ndf" or "starch_pct";

    public (double? Min, double? Max) Bound(string key) => key switch
    {
        "forage_pct" => (ForagePercentMin, null),
        "forage_dm" => (ForageDmKgMin, null),
        "ndf" => (TotalNdfMin, null),
        "forage_ndf" => (ForageNdfMin, null),
        "starch_pct" => (null, StarchMax),
        _ => (null, null),
    };
}

public static class RationConstraints
{
    /// <summary>
    /// Rows are grouped by WeightCode 0–7 with Adg rising from 1.2 to 1.7, so every code has rows
    /// and candidates[^1] in Match is always the 1.7 tier.
    /// </summary>
    private static readonly RationConstraint[] Table =
    {
        new(0, 1.2, 45, 2.2, 42, 32, 24),
        new(0, 1.3, 42, 2.1, 40, 30, 26),
        new(0, 1.4, 40, 2.0, 38, 28, 28),
        new(0, 1.5, 38, 1.9, 36, 26, 30),
        new(0, 1.6, 36, 1.8, 34, 24, 32),
        new(0, 1.7, 34, 1.7, 32, 22, 34),

        new(1, 1.2, 50, 2.4, 38, 28, 26),
        new(1, 1.3, 50, 2.3, 36, 26, 28),
        new(1, 1.4, 50, 2.2, 34, 24, 30),
        new(1, 1.5, 50, 2.1, 32, 22, 32),
        new(1, 1.6, 50, 2.0, 30, 20, 34),
        new(1, 1.7, 50, 1.9, 28, 18, 36),

        new(2, 1.2, 45, 2.6, 34, 24, 28),
        new(2, 1.3, 45, 2.5, 32, 22, 30),
        new(2, 1.4, 45, 2.4, 30, 20, 32),
        new(2, 1.5, 45, 2.3, 28, 18, 34),
        new(2, 1.6, 45, 2.2, 26, 16, 36),
        new(2, 1.7, 45, 2.1, 25, 15, 38),

        new(3, 1.2, 40, 2.8, 30, 20, 30),
        new(3, 1.3, 40, 2.7, 28, 18, 32),
        new(3, 1.4, 40, 2.6, 27, 17, 34),
        new(3, 1.5, 40, 2.5, 26, 16, 36),
        new(3, 1.6, 40, 2.4, 25, 15, 37),
        new(3, 1.7, 40, 2.3, 24, 14, 38),

        new(4, 1.2, 35, 3.0, 28, 18, 32),
        new(4, 1.3, 35, 2.9, 27, 17, 33),
        new(4, 1.4, 35, 2.8, 26, 16, 34),
        new(4, 1.5, 35, 2.7, 25, 15, 36),
        new(4, 1.6, 35, 2.6, 24, 14, 37),
        new(4, 1.7, 35, 2.5, 23, 13, 38),

        new(5, 1.2, 30, 3.2, 26, 16, 33),
        new(5, 1.3, 30, 3.1, 25, 15, 34),
        new(5, 1.4, 30, 3.0, 24, 14, 35),
        new(5, 1.5, 30, 2.9, 23, 13, 36),
        new(5, 1.6, 30, 2.8, 22, 12, 37),
        new(5, 1.7, 30, 2.7, 21, 11, 39),

        new(6, 1.2, 30, 3.3, 24, 14, 34),
        new(6, 1.3, 30, 3.2, 23, 13, 35),
        new(6, 1.4, 30, 3.1, 22, 12, 36),
        new(6, 1.5, 30, 3.0, 21, 11, 37),
        new(6, 1.6, 30, 2.9, 20, 10, 38),
        new(6, 1.7, 30, 2.8, 19, 9, 40),

        new(7, 1.2, 30, 3.4, 22, 12, 35),
        new(7, 1.3, 30, 3.3, 21, 11, 36),
        new(7, 1.4, 30, 3.2, 20, 10, 37),
        new(7, 1.5, 30, 3.1, 19, 9, 38),
        new(7, 1.6, 30, 3.0, 18, 8, 39),
        new(7, 1.7, 30, 2.9, 17, 7, 40),
    };

    public static RationConstraint Match(double startWeightKg, double dailyGainKg)
    {
        // Stage bands use strict less-than while ForagePercentFloor uses <=, so exactly 300 kg
        // lands in code 2 yet gets a floor of 50.
        int code = startWeightKg switch
        {
            < 250 => 0,
            < 300 => 1,
            < 350 => 2,
            < 400 => 3,
            < 450 => 4,
            < 550 => 5,
            < 650 => 6,
            _ => 7,
        };

        // Example: 320 kg at 1.45 kg/day gives code 2 and the 1.5 tier, with its forage minimum
        // replaced by 45; the 0.0001 lets a gain of exactly 1.5 match its own tier, gains above
        // 1.7 fall back to the last tier, and gains below 1.2 take the first.
        var candidates = Table.Where(row => row.WeightCode == code).OrderBy(row => row.Adg).ToArray();
        var hit = candidates.FirstOrDefault(row => row.Adg + 0.0001 >= dailyGainKg, candidates[^1]);
        // 阈值表里的粗饲料下限按体重阶段替换。
        return hit with { ForagePercentMin = ForagePercentFloor(startWeightKg) };
    }

    private static double ForagePercentFloor(double startWeightKg) =>
        startWeightKg switch
        {
            <= 300 => 50,
            <= 400 => 45,
            <= 500 => 40,
            <= 550 => 35,
            _ => 30,
        };
}
