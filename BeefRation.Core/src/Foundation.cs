/*
 * BagWeights picks a bag weight for a feed from keyword matches on its name, with the category as
 * a fallback hint. Catalogs holds a fixed breed table, defaults derived from start weight, and
 * display names for the enums. Its Try methods turn text back into enum values and report a miss
 * by returning false with a fallback value. The Parse methods never fail: they accept extra
 * aliases and map any unknown text to a fixed default.
 */
namespace BeefRation.Core;

public static class BagWeights
{
    /// <summary>
    /// Besides being the fallback, Resolve treats a stored weight equal to this value as unset and
    /// recomputes it.
    /// </summary>
    public const double Standard = 40;

    /// <summary>
    /// Checks run in order and the first match wins, so a name matching both the bran or hull list
    /// and a protein keyword gets Standard. A blank or null name never reaches the keyword checks.
    /// </summary>
    public static double For(string name, FeedCategory? category = null)
    {
        var key = name?.Trim() ?? "";
        if (key.Length == 0)
            return category == FeedCategory.Mineral ? 25 : Standard;
        if (key.Contains("预混", StringComparison.Ordinal))
            return IsFourPercent(key) ? 20 : 25;
        if (IsBranOrHull(key)) return Standard;
        if (IsProtein(key, category)) return 50;
        if (IsMineral(key, category)) return 25;
        if (IsCornGrain(key)) return 60;
        return Standard;
    }

    /// <summary>
    /// A stored weight is kept only if it is positive and differs from 40 by more than 0.001. For
    /// example, a stored 50 stays 50, while a stored 40, 0 or -5 falls back to For.
    /// </summary>
    public static double Resolve(string name, double stored, FeedCategory? category = null)
        => stored > 0 && Math.Abs(stored - Standard) > 0.001 ? stored : For(name, category);

    /// <summary>
    /// Strips ASCII and full-width spaces and turns a full-width 4 or percent sign into ASCII
    /// first. It then looks for a 4 with no digit before it, optionally followed by a point and
    /// zeros, and then a percent sign. Examples: "4%" and "4.00%" match; "14%", "40%" and "4.5%" do
    /// not.
    /// </summary>
    static bool IsFourPercent(string name)
    {
        var normalized = name.Replace(" ", "").Replace("　", "").Replace('４', '4').Replace('％', '%');
        for (var i = 0; i < normalized.Length; i++)
        {
            if (normalized[i] != '4' || (i > 0 && char.IsDigit(normalized[i - 1]))) continue;
            var end = i + 1;
            if (end < normalized.Length && normalized[end] == '.')
            {
                end++;
                while (end < normalized.Length && normalized[end] == '0') end++;
            }
            if (end < normalized.Length && normalized[end] == '%') return true;
        }
        return false;
    }

    static bool IsBranOrHull(string name) => name.Contains('麸')
        || name.Contains("次粉", StringComparison.Ordinal)
        || name.Contains("胚芽", StringComparison.Ordinal)
        || name.Contains("玉米皮", StringComparison.Ordinal)
        || name.Contains("大豆皮", StringComparison.Ordinal)
        || name.Contains("喷浆", StringComparison.Ordinal);

    static bool IsProtein(string name, FeedCategory? category)
    {
        // This exclusion runs before the category test, so such a name is not protein even when
        // its category is Protein.
        if (name.Contains("甜菜", StringComparison.Ordinal)) return false;
        if (name.Contains("膨化大豆", StringComparison.Ordinal)
            || name.Contains("DDGS", StringComparison.OrdinalIgnoreCase)
            || name.Contains("蛋白", StringComparison.Ordinal)
            || name.Contains('粕') || name.Contains('饼')) return true;
        return category == FeedCategory.Protein;
    }

    static bool IsMineral(string name, FeedCategory? category)
    {
        // The category wins before any name test, and the single-character rule below matches a
        // name equal to it or ending in it, unless the name also contains the excluded
        // two-character word.
        if (category == FeedCategory.Mineral) return true;
        string[] keys = ["小苏打", "碳酸氢钠", "氧化镁", "磷酸氢钙", "磷酸二氢钙", "磷酸一钙", "磷酸二钙", "磷酸钙", "石粉", "碳酸钙", "贝壳粉", "骨粉", "硫酸镁", "硫酸钠", "硫酸钙", "食盐"];
        return keys.Any(key => name.Contains(key, StringComparison.Ordinal))
            || ((name == "盐" || name.EndsWith("盐", StringComparison.Ordinal)) && !name.Contains("盐酸", StringComparison.Ordinal));
    }

    static bool IsCornGrain(string name)
    {
        // The name must contain the keyword and none of the excluded words; only the DDGS check is
        // case-insensitive.
        if (!name.Contains("玉米", StringComparison.Ordinal)) return false;
        return !new[] { "青贮", "黄贮", "秸", "渣", "粕", "饼", "皮", "胚芽", "蛋白", "油", "DDGS" }
            .Any(word => name.Contains(word, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// The multipliers default to 1; none of the Breeds entries sets ReferenceWeight, so every catalog
/// breed keeps 1.
/// </summary>
public sealed class BreedInfo
{
    public required string Name { get; init; }
    public double Maintenance { get; init; } = 1;
    public double Intake { get; init; } = 1;
    public double ReferenceWeight { get; init; } = 1;
}

public static class Catalogs
{
    /// <summary>
    /// Order matters: the first entry is the fallback returned by BreedOrDefault.
    /// </summary>
    public static IReadOnlyList<BreedInfo> Breeds { get; } =
    [
        new BreedInfo { Name = "西门塔尔", Maintenance = 1.2, Intake = 1.04 },
        new BreedInfo { Name = "安格斯", Maintenance = 1.0, Intake = 1.0 },
        new BreedInfo { Name = "红安格斯", Maintenance = 1.0, Intake = 1.0 },
        new BreedInfo { Name = "海福特", Maintenance = 1.0, Intake = 1.0 },
        new BreedInfo { Name = "无角海福特", Maintenance = 1.0, Intake = 1.0 },
        new BreedInfo { Name = "夏洛莱", Maintenance = 1.0, Intake = 1.0 },
        new BreedInfo { Name = "利木赞", Maintenance = 1.0, Intake = 1.0 },
        new BreedInfo { Name = "瑞士褐牛", Maintenance = 1.2, Intake = 1.04 },
        new BreedInfo { Name = "皮埃蒙特", Maintenance = 1.0, Intake = 1.0 },
        new BreedInfo { Name = "杂交牛", Maintenance = 1.0, Intake = 1.0 },
        new BreedInfo { Name = "中国黄牛", Maintenance = 1.0, Intake = 1.0 },
        new BreedInfo { Name = "牦牛杂交", Maintenance = 1.0, Intake = 1.0 },
        new BreedInfo { Name = "荷斯坦牛", Maintenance = 1.2, Intake = 1.08 }
    ];

    /// <summary>
    /// Only the five listed names give 700; every other name, including an unknown one, gives 1000.
    /// </summary>
    public static double DefaultMatureWeight(string breed) =>
        breed is "安格斯" or "红安格斯" or "杂交牛" or "中国黄牛" or "牦牛杂交" ? 700 : 1000;

    /// <summary>
    /// Each band excludes its upper bound, so 400 gives 1.5 and 399.9 gives 1.45. The gain peaks at
    /// 1.65 for 450 to 549.9 and then drops again.
    /// </summary>
    public static double DailyGainForStartWeight(double startWeightKg) => startWeightKg switch
    {
        < 250 => 1.2,
        < 300 => 1.3,
        < 350 => 1.4,
        < 400 => 1.45,
        < 450 => 1.5,
        < 550 => 1.65,
        < 650 => 1.45,
        _ => 1.4
    };

    /// <summary>
    /// Bounds are also exclusive: 325.9 gives 5, 326 gives 6, and 551 or more gives 8.
    /// </summary>
    public static double BcsForStartWeight(double startWeightKg) => startWeightKg switch
    {
        < 326 => 5,
        < 451 => 6,
        < 551 => 7,
        _ => 8
    };

    /// <summary>
    /// Uses an exact, case-sensitive match; an unknown name falls back to Breeds[0] instead of
    /// returning null.
    /// </summary>
    public static BreedInfo BreedOrDefault(string name) =>
        Breeds.FirstOrDefault(b => b.Name == name) ?? Breeds[0];

    /// <summary>
    /// Built once, in the enum's declaration order, and reused by every caller.
    /// </summary>
    public static IReadOnlyList<string> CategoryNames { get; } =
        Enum.GetValues<FeedCategory>().Select(CategoryName).ToArray();

    public static string AgeName(AgeClass age) => age switch
    {
        AgeClass.Calf => "犊牛",
        AgeClass.Yearling => "周岁牛",
        _ => age.ToString()
    };

    public static string SexName(CattleSex sex) => sex switch
    {
        CattleSex.Bull => "公牛",
        CattleSex.Cow => "母牛",
        CattleSex.Heifer => "后备母牛",
        CattleSex.Steer => "阉牛",
        _ => sex.ToString()
    };

    public static string MarblingName(Marbling m) => m switch
    {
        Marbling.Ebf22 => "22%EBF无大理纹",
        Marbling.Ebf25 => "25%EBF微量大理纹",
        Marbling.Ebf27 => "27%EBF稍有大理纹",
        Marbling.Ebf28 => "28%EBF少量大理纹",
        _ => m.ToString()
    };

    /// <summary>
    /// Any value other than the three listed, Ebf22 included, gives 22.
    /// </summary>
    public static double EmptyBodyFatPercent(Marbling m) => m switch
    {
        Marbling.Ebf25 => 25,
        Marbling.Ebf27 => 27,
        Marbling.Ebf28 => 28,
        _ => 22
    };

    /// <summary>
    /// The chosen level counts only at 28 degrees or above, so 27.9 gives None whatever was chosen;
    /// the cold rule below applies only at 5 degrees or below.
    /// </summary>
    public static HeatStressLevel HeatForTemperature(double currentTemp, HeatStressLevel selected) =>
        currentTemp >= 28 ? selected : HeatStressLevel.None;

    public static ColdStressLevel ColdForTemperature(double currentTemp, ColdStressLevel selected) =>
        currentTemp <= 5 ? selected : ColdStressLevel.None;

    /// <summary>
    /// Every value that is not listed gets the same no-stress label, and ColdName uses that same
    /// text.
    /// </summary>
    public static string HeatName(HeatStressLevel level) => level switch
    {
        HeatStressLevel.MildPanting => "轻度喘气",
        HeatStressLevel.OpenMouth => "张口喘气",
        _ => "无应激"
    };

    public static string ColdName(ColdStressLevel level) => level switch
    {
        ColdStressLevel.Severe => "体感严寒",
        ColdStressLevel.Extreme => "极度严寒",
        _ => "无应激"
    };

    public static string CategoryName(FeedCategory c) => c switch
    {
        FeedCategory.Roughage => "粗饲料",
        FeedCategory.Silage => "青贮饲料",
        FeedCategory.Energy => "能量饲料",
        FeedCategory.Protein => "蛋白质饲料",
        FeedCategory.Byproduct => "副产品",
        FeedCategory.Residue => "糟渣饲料",
        FeedCategory.Commercial => "商品饲料",
        FeedCategory.Mineral => "矿物质",
        FeedCategory.Vitamin => "维生素饲料",
        FeedCategory.Additive => "添加剂",
        FeedCategory.Other => "其他饲料",
        _ => c.ToString()
    };

    /// <summary>
    /// Folds categories into broader groups; Residue and Other both become Byproduct, and a
    /// category not listed maps to itself.
    /// </summary>
    public static FeedCategory Family(FeedCategory category) => category switch
    {
        FeedCategory.Silage => FeedCategory.Roughage,
        FeedCategory.Residue or FeedCategory.Other => FeedCategory.Byproduct,
        FeedCategory.Vitamin => FeedCategory.Additive,
        FeedCategory.Commercial => FeedCategory.Energy,
        _ => category
    };

    /// <summary>
    /// Matches either the enum identifier or its display name exactly. On a miss it returns false
    /// and sets Yearling, which the caller can still use.
    /// </summary>
    public static bool TryAge(string text, out AgeClass age)
    {
        foreach (var value in Enum.GetValues<AgeClass>())
            if (value.ToString() == text || AgeName(value) == text) { age = value; return true; }
        age = AgeClass.Yearling;
        return false;
    }

    /// <summary>
    /// Only these four texts give Calf; any other text, including Yearling's display name and empty
    /// text, gives Yearling.
    /// </summary>
    public static AgeClass ParseAge(string text) =>
        text is "Calf" or "犊牛" or "NursingCalf" or "WeanedCalf" ? AgeClass.Calf : AgeClass.Yearling;

    public static bool TrySex(string text, out CattleSex sex)
    {
        foreach (var value in Enum.GetValues<CattleSex>())
            if (value.ToString() == text || SexName(value) == text) { sex = value; return true; }
        sex = CattleSex.Steer;
        return false;
    }

    /// <summary>
    /// Text that is not recognised, including empty text, becomes Steer.
    /// </summary>
    public static CattleSex ParseSex(string text) => text switch
    {
        "Bull" or "公牛" => CattleSex.Bull,
        "Cow" or "母牛" => CattleSex.Cow,
        "Heifer" or "后备母牛" => CattleSex.Heifer,
        _ => CattleSex.Steer
    };

    public static bool TryMarbling(string text, out Marbling marbling)
    {
        foreach (var value in Enum.GetValues<Marbling>())
            if (value.ToString() == text || MarblingName(value) == text) { marbling = value; return true; }
        marbling = Marbling.Ebf22;
        return false;
    }

    /// <summary>
    /// Also accepts the extra aliases listed; any other text becomes Ebf22.
    /// </summary>
    public static Marbling ParseMarbling(string text) => text switch
    {
        "Ebf25" or "25%EBF微量大理纹" or "Slight" => Marbling.Ebf25,
        "Ebf27" or "27%EBF稍有大理纹" or "Moderate" => Marbling.Ebf27,
        "Ebf28" or "28%EBF少量大理纹" or "Abundant" or "Extreme" => Marbling.Ebf28,
        _ => Marbling.Ebf22
    };

    /// <summary>
    /// 1 gives the mild level and 2 or more the stronger one; 0 and negative numbers give None.
    /// ParseCold below uses the same mapping.
    /// </summary>
    public static HeatStressLevel ParseHeat(int value) => value switch
    {
        1 => HeatStressLevel.MildPanting,
        >= 2 => HeatStressLevel.OpenMouth,
        _ => HeatStressLevel.None
    };

    public static ColdStressLevel ParseCold(int value) => value switch
    {
        1 => ColdStressLevel.Severe,
        >= 2 => ColdStressLevel.Extreme,
        _ => ColdStressLevel.None
    };

    /// <summary>
    /// Matches display names only, not enum identifiers. Because HeatName gives the no-stress label
    /// to every value it does not list, that label returns the first such value in declaration
    /// order.
    /// </summary>
    public static bool TryHeat(string text, out HeatStressLevel level)
    {
        foreach (var value in Enum.GetValues<HeatStressLevel>())
            if (HeatName(value) == text) { level = value; return true; }
        level = HeatStressLevel.None;
        return false;
    }

    public static bool TryCold(string text, out ColdStressLevel level)
    {
        foreach (var value in Enum.GetValues<ColdStressLevel>())
            if (ColdName(value) == text) { level = value; return true; }
        level = ColdStressLevel.None;
        return false;
    }

    /// <summary>
    /// The two alternate names are checked before the loop. A miss returns false and sets Energy.
    /// </summary>
    public static bool TryCategory(string text, out FeedCategory category)
    {
        if (text == "蛋白饲料") { category = FeedCategory.Protein; return true; }
        if (text == "矿物饲料") { category = FeedCategory.Mineral; return true; }
        foreach (var value in Enum.GetValues<FeedCategory>())
            if (value.ToString() == text || CategoryName(value) == text) { category = value; return true; }
        category = FeedCategory.Energy;
        return false;
    }
}
