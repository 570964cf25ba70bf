/*
 * Formats numbers with invariant culture, showing NaN, infinity and missing values as a dash,
 * rounds feed weights, and parses user text back to doubles.
 */
using System.Globalization;

namespace BeefRation.Core;

// 数值格式统一走 CultureInfo.InvariantCulture，杜绝系统区域设置把 "." 换成逗号。
public static class Num
{
    public static string N(double value, int digits)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return "—";
        return Math.Round(value, digits).ToString("F" + digits, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Negatives become 0; below 10 kg rounds to 0.1 kg, otherwise to whole kg, midpoints away from
    /// zero: 2.25 gives 2.3 and 12.5 gives 13.
    /// </summary>
    public static double RoundFeedKg(double kg)
    {
        var value = Math.Max(0, kg);
        return value < 10 ? Math.Round(value, 1, MidpointRounding.AwayFromZero) : Math.Round(value, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Digits follow the rounded value, so 9.96 becomes 10 and prints as "10", not "10.0".
    /// </summary>
    public static string FeedKg(double kg)
    {
        var value = RoundFeedKg(kg);
        return value < 10 ? N(value, 1) : N(value, 0);
    }

    /// <summary>
    /// Prints as many decimals as the value needs: 40 gives "40", 2.35 gives "2.35".
    /// </summary>
    public static string N(double value) =>
        double.IsNaN(value) || double.IsInfinity(value) ? "—" : value.ToString("0.##########", CultureInfo.InvariantCulture);

    public static string N(double? value, int digits) => value is { } v ? N(v, digits) : "—";

    public static string Money(double value) => N(value, 2);

    /// <summary>
    /// Blank text and the dash printed for missing values are rejected; the current culture is
    /// tried before invariant culture.
    /// </summary>
    public static bool Try(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text) || text.Trim() == "—") return false;
        return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
