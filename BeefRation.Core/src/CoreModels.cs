/*
 * AnimalInput carries the inputs describing one animal and its weather, with a preset default for
 * every field. BodyWeight is derived from the start and end weights rather than stored. Validate
 * checks the fields in a fixed order and returns the first failing message, or null when every
 * check passes. DomainException only passes a message through to Exception.
 */
namespace BeefRation.Core;

public sealed class DomainException : Exception
{
    public DomainException(string message) : base(message) { }
}

public sealed class AnimalInput
{
    public AgeClass AgeClass { get; set; } = AgeClass.Yearling;
    public string Breed { get; set; } = "西门塔尔";
    public CattleSex Sex { get; set; } = CattleSex.Steer;
    public double StartWeight { get; set; } = 350;
    public double EndWeight { get; set; } = 400;
    public double MatureWeight { get; set; } = 1000;
    public double DailyGain { get; set; } = 1.45;
    /// <summary>
    /// Midpoint of the feeding period, e.g. start 350 and end 400 give 375; it follows any change
    /// to either weight.
    /// </summary>
    public double BodyWeight => (StartWeight + EndWeight) / 2;
    public double Bcs { get; set; } = 6;
    public Marbling Marbling { get; set; } = Marbling.Ebf22;
    public HeatStressLevel HeatStress { get; set; } = HeatStressLevel.None;
    public ColdStressLevel ColdStress { get; set; } = ColdStressLevel.None;
    public double PreviousTemp { get; set; } = 20;
    public double CurrentTemp { get; set; } = 20;
    public double Humidity { get; set; } = 50;
    public double LowestNightTemp { get; set; } = 15;

    /// <summary>
    /// Checks run top to bottom and stop at the first failure, so an input with several problems
    /// reports only the earliest one listed here.
    /// </summary>
    public string? Validate()
    {
        // Compares each enum with zero, so this rejects only the case where both stress fields are
        // set to non-zero values.
        if (HeatStress != 0 && ColdStress != 0) return "热应激和冷应激最多选择一种。";
        if (StartWeight <= 0 || EndWeight <= 0) return "初始体重和结束体重必须大于 0。";
        if (EndWeight <= StartWeight) return "结束体重必须大于初始体重。";
        if (MatureWeight <= 0) return "成熟体重必须大于 0。";
        // Zero is allowed here, while the weight checks above require values strictly greater than
        // zero.
        if (DailyGain is < 0 or > 3.5) return "目标日增重应在 0 到 3.5 kg/天之间。";
        if (Bcs is < 1 or > 9) return "膘情评分应在 1 到 9 之间。";
        if (Humidity is < 0 or > 100) return "当前湿度应在 0 到 100% 之间。";
        if (PreviousTemp is < -40 or > 45 || CurrentTemp is < -40 or > 45 ||
            LowestNightTemp is < -40 or > 45) return "前期温度、当前温度和夜间最低温度须在 -40 到 45 ℃ 之间。";
        if (string.IsNullOrWhiteSpace(Breed)) return "请选择品种。";
        return null;
    }
}
