/*
 * Builds a batching sheet for a mixer load. For each ingredient, in the order given, it works out
 * the kilograms for three head counts: start, start plus step, and start plus twice the step. It
 * also keeps a running sum, which is what the scale should read after that ingredient goes in. A
 * final total row carries the sums. The formatting helpers choose two decimals or whole numbers
 * for each value, and both BatchRow's text properties and the Excel export use them, so screen and
 * sheet agree.
 */
using ClosedXML.Excel;

namespace BeefRation.Core;

/// <summary>
/// One ingredient line or the closing total row. Each Scale value is cumulative up to and including
/// this row; each Portions value is this row's own amount.
/// </summary>
public sealed class BatchRow
{
    public int Order { get; set; }
    public string OrderText
    {
        // The total row shows a blank order. The setter ignores text that is not an integer, and
        // it ignores any edit on the total row.
        get => IsTotal ? "" : Order.ToString();
        set { if (!IsTotal && int.TryParse(value, out var order)) Order = order; }
    }
    public string Name { get; init; } = "";
    public double FormulaKg { get; init; }
    public double Portions1 { get; init; }
    public double Scale1 { get; init; }
    public double Portions2 { get; init; }
    public double Scale2 { get; init; }
    public double Portions3 { get; init; }
    public double Scale3 { get; init; }
    public bool IsTotal { get; init; }
    public string Portions1Text => BatchSheet.FormatHeads(FormulaKg, Portions1, IsTotal);
    public string Portions2Text => BatchSheet.FormatHeads(FormulaKg, Portions2, IsTotal);
    public string Portions3Text => BatchSheet.FormatHeads(FormulaKg, Portions3, IsTotal);
    public string Scale1Text => BatchSheet.FormatScale(Scale1);
    public string Scale2Text => BatchSheet.FormatScale(Scale2);
    public string Scale3Text => BatchSheet.FormatScale(Scale3);
}

/// <summary>打料单：秤显示按原料顺序累加。</summary>
public static class BatchSheet
{
    public const double PreciseBelowKg = 0.49;

    /// <summary>三个份数：起始、起始+步长、起始+2*步长。</summary>
    public static (double P1, double P2, double P3) Portions(double start, double step)
        => (start, start + step, start + step * 2);

    /// <summary>起始份数 = 批量 ÷ 饲喂次数，四舍五入取整。</summary>
    public static int StartPortionsFor(double heads, double meals)
    {
        // A meal count of zero or less is treated as 1. For example, 100 heads over 3 meals gives
        // 33.33, which rounds to 33; 150 over 4 gives 37.5, which rounds away from zero to 38.
        var m = meals <= 0 ? 1 : meals;
        return (int)Math.Round(Math.Max(0, heads) / m, MidpointRounding.AwayFromZero);
    }

    /// <summary>150 头及以上的批量步长为 2。</summary>
    public static int StepPortionsFor(double heads) => heads >= 150 ? 2 : 1;

    public static string Whole(double value) => Math.Round(value, MidpointRounding.AwayFromZero).ToString("0");

    public static IReadOnlyList<BatchRow> Build(IReadOnlyList<(string, double)> lines, double startPortions, double stepPortions)
    {
        var (p1, p2, p3) = Portions(startPortions, stepPortions);
        // The scale sums add the already-rounded amounts, so each scale reading equals the sum of
        // the printed amounts above it.
        double scale1 = 0, scale2 = 0, scale3 = 0, total = 0;
        var rows = new List<BatchRow>();
        int order = 1;
        foreach (var (name, kg) in lines)
        {
            var amount1 = PortionKg(p1, kg);
            var amount2 = PortionKg(p2, kg);
            var amount3 = PortionKg(p3, kg);
            // Example at 38 heads: an ingredient with 0.3 kg per head gives 11.40, and a following
            // ingredient with 2 kg per head gives 76, so the scale shows 87.4.
            scale1 += amount1; scale2 += amount2; scale3 += amount3; total += kg;
            rows.Add(new BatchRow { Order = order++, Name = name, FormulaKg = kg,
                Portions1 = amount1, Scale1 = scale1, Portions2 = amount2, Scale2 = scale2, Portions3 = amount3, Scale3 = scale3 });
        }
        // In the total row, Portions equals Scale for each head count. FormulaKg is the sum of the
        // unrounded per-head amounts, and Order stays 0, which OrderText shows as blank.
        rows.Add(new BatchRow { Name = "合计", FormulaKg = total,
            Portions1 = scale1, Scale1 = scale1, Portions2 = scale2, Scale2 = scale2, Portions3 = scale3, Scale3 = scale3, IsTotal = true });
        return rows;
    }

    /// <summary>
    /// For ingredient rows, the decimals follow the same threshold PortionKg uses to round. For the
    /// total row, they depend on whether the sum has a real fraction, so 135.00 shows as "135".
    /// </summary>
    public static string FormatHeads(double formulaKg, double amount, bool isTotal)
        => (isTotal ? HasFraction(amount) : formulaKg < PreciseBelowKg)
            ? amount.ToString("0.00") : amount.ToString("0");

    public static string FormatScale(double amount)
        => HasFraction(amount) ? amount.ToString("0.00") : amount.ToString("0");

    public static string AmountFormat(double formulaKg, double amount, bool isTotal)
        => FormatHeads(formulaKg, amount, isTotal).Contains('.') ? "0.00" : "0";

    public static string ScaleFormat(double amount) => FormatScale(amount).Contains('.') ? "0.00" : "0";

    private static double PortionKg(double heads, double formulaKg)
    {
        // Small per-head amounts keep two decimals and larger ones are whole kilograms. For
        // example, 0.3 × 37 = 11.10, while 2 × 37 = 74.
        var digits = formulaKg < PreciseBelowKg ? 2 : 0;
        return Math.Round(heads * formulaKg, digits, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The 0.005 tolerance means 12.004 counts as whole and 12.006 does not.
    /// </summary>
    private static bool HasFraction(double value) => Math.Abs(value - Math.Round(value, MidpointRounding.AwayFromZero)) >= 0.005;
}
