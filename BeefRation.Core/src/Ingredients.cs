/*
 * Holds one feed ingredient's composition, energy, minerals, vitamins and contaminant values, and
 * compares, copies, validates and sizes it. A subset of fields travels as a separate JSON object:
 * ToExtraJson writes an IngredientExtra and ApplyExtraJson copies one back. Both the empty-JSON
 * path and the restore path fill energy from TDN through Energy.FromTdn when Me, Nem and Neg are
 * all zero. SuggestMaxKg and SuggestMinKg pick as-fed limits from name keywords and the category
 * family, and the first matching rule wins. FeedAmount pairs a profile with an as-fed quantity.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeefRation.Core;

/// <summary>
/// A feed ingredient used in a ration. Holds composition (% of dry matter unless noted)
/// and energy that either came from the standard library or is entered directly.
/// </summary>
public sealed class IngredientProfile
{
    /// <summary>Display name.</summary>
    public string Name { get; set; } = "";
    /// <summary>Optional code, e.g. feed-library number.</summary>
    public string Code { get; set; } = "";

    /// <summary>
    /// SuggestMaxKg reads this directly for the Silage check, and through Catalogs.Family for the
    /// other family rules.
    /// </summary>
    public FeedCategory Category { get; set; }

    /// <summary>
    /// Defaults to true. SameContent does not compare it, and ToExtraJson does not write it.
    /// </summary>
    public bool TypicalMicro { get; set; } = true;

    /// <summary>Percentage of the as-fed ingredient that should count as forage. 100 = all forage, 0 = concentrate.</summary>
    public double ForagePercent { get; set; }

    /// <summary>Compatibility-only property.</summary>
    [JsonIgnore] public bool IsForage { get => ForagePercent >= 99.5; set { if (value) ForagePercent = 100; else if (ForagePercent >= 99.5) ForagePercent = 0; } }

    /// <summary>
    /// Clamped before dividing, so 60 gives 0.6, 150 gives 1.0 and -10 gives 0.
    /// </summary>
    [JsonIgnore] public double ForageFraction => Math.Clamp(ForagePercent, 0, 100) / 100d;
    /// <summary>
    /// An entered ForageNdf above zero wins. Otherwise the value is scaled from total NDF; for
    /// example, Ndf 40 with ForagePercent 50 gives 20.
    /// </summary>
    [JsonIgnore] public double ForageNdfEffective => ForageNdf > 0 ? ForageNdf : Ndf * ForageFraction;

    /// <summary>Typical dry matter content (%) for converting as-fed to DM basis.</summary>
    public double DmPercent { get; set; } = 88;

    /// <summary>Price per kg as fed.</summary>
    public double Price { get; set; }

    /// <summary>Ruminally degraded protein as percent of CP.</summary>
    public double RdpOfCp { get; set; } = 60;

    // --- Composition, all percent of DM ---
    public double Cp { get; set; }
    public double SolubleCp { get; set; }
    public double Fat { get; set; }
    public double Starch { get; set; }
    public double Sugar { get; set; }
    public double Ndf { get; set; }
    public double Adf { get; set; }
    public double ForageNdf { get; set; }
    public double SolubleFiber { get; set; }
    public double Lignin { get; set; }
    public double ENdf { get; set; }
    public double ENdfOfNdf { get; set; } // 0-1
    /// <summary>
    /// Percent of DM like Cp. Energy.FromComposition divides adicp by cp, so both must use the same
    /// basis.
    /// </summary>
    public double Adicp { get; set; }
    public double Ndicp { get; set; }
    public double RupDigest { get; set; } // RUP digestibility, percent of RUP
    /// <summary>
    /// Defaults to 1. ApplyExtraJson turns any stored value at or below zero back into 1.
    /// </summary>
    public double Paf { get; set; } = 1.0;

    /// <summary>
    /// These four are either entered or rebuilt by FillEnergyFromTdn. The automatic backfill runs
    /// only when Me, Nem and Neg are all zero; Nel is not part of that test.
    /// </summary>
    public double Me { get; set; } // Mcal/kg DM
    public double Nem { get; set; }
    public double Neg { get; set; }
    public double Nel { get; set; }

    /// <summary>
    /// Validate accepts only values from 0 to 1.
    /// </summary>
    public double Pef { get; set; } = 0.2;
    /// <summary>
    /// Percent of DM. Validate accepts values from 0 to 300, and a positive value is what triggers
    /// the energy backfill.
    /// </summary>
    public double Tdn { get; set; }
    /// <summary>
    /// Lys, Met and His are not written by ToExtraJson, unlike the ArgOfCp to ValOfCp group, but
    /// SameContent compares all of them.
    /// </summary>
    public double LysOfCp { get; set; }
    public double MetOfCp { get; set; }
    public double HisOfCp { get; set; }
    public double ArgOfCp { get; set; }
    public double IleOfCp { get; set; }
    public double LeuOfCp { get; set; }
    public double PheOfCp { get; set; }
    public double ThrOfCp { get; set; }
    public double TrpOfCp { get; set; }
    public double CysOfCp { get; set; }
    public double ValOfCp { get; set; }
    public double DigLys { get; set; }
    public double DigMet { get; set; }
    public double DigHis { get; set; }
    /// <summary>
    /// Ash, the minerals except OrgSe, VitA, VitD, VitE, VitB1, Biotin and Monensin are not in
    /// IngredientExtra, so ToExtraJson and ApplyExtraJson leave them untouched.
    /// </summary>
    public double Ash { get; set; }
    public double Salt { get; set; }
    public double Ca { get; set; }
    public double P { get; set; }
    public double Na { get; set; }
    public double Cl { get; set; }
    public double S { get; set; }
    public double K { get; set; }
    public double Mg { get; set; }
    public double Co { get; set; }
    public double Cu { get; set; }
    public double Fe { get; set; }
    public double Zn { get; set; }
    public double Mn { get; set; }
    public double Iodine { get; set; }
    public double Se { get; set; }
    public double OrgSe { get; set; }
    public double VitA { get; set; }
    public double VitD { get; set; }
    public double VitE { get; set; }
    public double VitB1 { get; set; }
    public double VitB2 { get; set; }
    public double Pantothenate { get; set; }
    public double Niacin { get; set; }
    public double Choline { get; set; }
    public double Biotin { get; set; }
    public double Folic { get; set; }
    public double Monensin { get; set; }
    public double Aflatoxin { get; set; }
    public double Zearalenone { get; set; }
    public double Don { get; set; }
    public double Fumonisin { get; set; }
    public double Ochratoxin { get; set; }
    public double T2 { get; set; }

    /// <summary>
    /// SameContent compares this with exact ordinal string equality.
    /// </summary>
    public string Notes { get; set; } = "";

    /// <summary>Creates an independent copy for catalog and ration snapshots.</summary>
    public IngredientProfile Clone() => (IngredientProfile)MemberwiseClone();

    /// <summary>Checks editable fields, including compatibility values not fed into the optimizer.</summary>
    public bool SameContent(IngredientProfile other)
    {
        // Rounds both values to three decimals before comparing. So 1.2344 and 1.2341 both become
        // 1.234 and match, while 1.2344 and 1.2346 become 1.234 and 1.235 and differ, even though
        // they are only 0.0002 apart.
        static bool Same(double left, double right) => Math.Abs(Math.Round(left, 3) - Math.Round(right, 3)) < 0.0001;
        // Strings and Category must match exactly. Other is dereferenced, so it must not be null.
        return Name == other.Name && Code == other.Code && Notes == other.Notes && Category == other.Category &&
               Same(ForagePercent, other.ForagePercent) && Same(DmPercent, other.DmPercent) && Same(Price, other.Price) &&
               Same(Cp, other.Cp) && Same(RdpOfCp, other.RdpOfCp) && Same(SolubleCp, other.SolubleCp) && Same(Fat, other.Fat) &&
               Same(Starch, other.Starch) && Same(Sugar, other.Sugar) && Same(Ndf, other.Ndf) && Same(Adf, other.Adf) &&
               Same(ForageNdf, other.ForageNdf) && Same(SolubleFiber, other.SolubleFiber) && Same(Lignin, other.Lignin) &&
               Same(ENdf, other.ENdf) && Same(ENdfOfNdf, other.ENdfOfNdf) && Same(Adicp, other.Adicp) && Same(Ndicp, other.Ndicp) &&
               Same(RupDigest, other.RupDigest) && Same(Paf, other.Paf) && Same(Me, other.Me) && Same(Nem, other.Nem) &&
               Same(Neg, other.Neg) && Same(Nel, other.Nel) && Same(ArgOfCp, other.ArgOfCp) && Same(IleOfCp, other.IleOfCp) &&
               Same(LeuOfCp, other.LeuOfCp) && Same(PheOfCp, other.PheOfCp) && Same(ThrOfCp, other.ThrOfCp) &&
               Same(TrpOfCp, other.TrpOfCp) && Same(CysOfCp, other.CysOfCp) && Same(ValOfCp, other.ValOfCp) && Same(DigLys, other.DigLys) &&
               Same(DigMet, other.DigMet) && Same(DigHis, other.DigHis) && Same(OrgSe, other.OrgSe) && Same(VitB2, other.VitB2) &&
               Same(Pantothenate, other.Pantothenate) && Same(Niacin, other.Niacin) && Same(Choline, other.Choline) &&
               Same(Folic, other.Folic) && Same(Aflatoxin, other.Aflatoxin) && Same(Zearalenone, other.Zearalenone) &&
               Same(Don, other.Don) && Same(Fumonisin, other.Fumonisin) && Same(Ochratoxin, other.Ochratoxin) && Same(T2, other.T2) &&
               Same(Ash, other.Ash) && Same(Salt, other.Salt) && Same(Ca, other.Ca) && Same(P, other.P) && Same(Na, other.Na) &&
               Same(Cl, other.Cl) && Same(S, other.S) && Same(K, other.K) && Same(Mg, other.Mg) && Same(Co, other.Co) && Same(Cu, other.Cu) &&
               Same(Fe, other.Fe) && Same(Zn, other.Zn) && Same(Mn, other.Mn) && Same(Iodine, other.Iodine) && Same(Se, other.Se) &&
               Same(VitA, other.VitA) && Same(VitD, other.VitD) && Same(VitE, other.VitE) && Same(VitB1, other.VitB1) &&
               Same(Biotin, other.Biotin) && Same(Monensin, other.Monensin) && Same(Tdn, other.Tdn) && Same(Pef, other.Pef) &&
               Same(LysOfCp, other.LysOfCp) && Same(MetOfCp, other.MetOfCp) && Same(HisOfCp, other.HisOfCp);
    }

    /// <summary>Rebuilds the energy fields from the current TDN value.</summary>
    public void FillEnergyFromTdn()
    {
        // FromTdn clamps a negative TDN to 0. For Tdn 70, Me is 0.0361538 × 70 ≈ 2.531 and Nem is
        // about 1.63.
        var e = Energy.FromTdn(Tdn);
        Me = e.Me;
        Nem = e.Nem;
        Neg = e.Neg;
        // Nel uses its own linear formula and not FromTdn. Tdn 70 gives 1.595, and any Tdn below
        // about 4.9 is floored to 0.
        Nel = Math.Max(0, 0.0245 * Tdn - 0.12);
    }

    /// <summary>Serializes the compatibility fields fed into the optimization.</summary>
    public string ToExtraJson() => JsonSerializer.Serialize(new IngredientExtra
    {
        Adf = Adf, ForageNdf = ForageNdf, SolubleFiber = SolubleFiber, Lignin = Lignin,
        ENdf = ENdf, ENdfOfNdf = ENdfOfNdf, Adicp = Adicp, Ndicp = Ndicp, RupDigest = RupDigest, Paf = Paf,
        Me = Me, Nem = Nem, Neg = Neg, Nel = Nel,
        ArgOfCp = ArgOfCp, IleOfCp = IleOfCp, LeuOfCp = LeuOfCp, PheOfCp = PheOfCp,
        ThrOfCp = ThrOfCp, TrpOfCp = TrpOfCp, CysOfCp = CysOfCp, ValOfCp = ValOfCp,
        DigLys = DigLys, DigMet = DigMet, DigHis = DigHis, OrgSe = OrgSe,
        VitB2 = VitB2, Pantothenate = Pantothenate, Niacin = Niacin, Choline = Choline, Folic = Folic,
        Aflatoxin = Aflatoxin, Zearalenone = Zearalenone, Don = Don, Fumonisin = Fumonisin, Ochratoxin = Ochratoxin, T2 = T2
    });

    /// <summary>Restores optional advanced fields from ingredient JSON.</summary>
    public void ApplyExtraJson(string? json)
    {
        // A literal "{}" is treated like null or blank, so no field is overwritten. Only the TDN
        // energy backfill can run.
        if (string.IsNullOrWhiteSpace(json) || json == "{}")
        {
            if (Tdn > 0 && Me == 0 && Nem == 0 && Neg == 0) FillEnergyFromTdn();
            return;
        }
        // Malformed JSON throws from JsonSerializer. A JSON null returns null, and the method then
        // exits without changing anything, including the backfill.
        var e = JsonSerializer.Deserialize<IngredientExtra>(json);
        if (e is null) return;
        Adf = e.Adf;
        ForageNdf = e.ForageNdf;
        SolubleFiber = e.SolubleFiber;
        Lignin = e.Lignin;
        ENdf = e.ENdf;
        ENdfOfNdf = e.ENdfOfNdf;
        Adicp = e.Adicp;
        Ndicp = e.Ndicp;
        RupDigest = e.RupDigest;
        // Matches the default of 1 that IngredientExtra gives when Paf is absent, and also catches
        // an explicit 0 or negative value.
        Paf = e.Paf <= 0 ? 1d : e.Paf;
        // Stored energy values replace the current ones. If all three come back as zero and Tdn is
        // positive, the last line recomputes them.
        Me = e.Me;
        Nem = e.Nem;
        Neg = e.Neg;
        Nel = e.Nel;
        ArgOfCp = e.ArgOfCp;
        IleOfCp = e.IleOfCp;
        LeuOfCp = e.LeuOfCp;
        PheOfCp = e.PheOfCp;
        ThrOfCp = e.ThrOfCp;
        TrpOfCp = e.TrpOfCp;
        CysOfCp = e.CysOfCp;
        ValOfCp = e.ValOfCp;
        DigLys = e.DigLys;
        DigMet = e.DigMet;
        DigHis = e.DigHis;
        OrgSe = e.OrgSe;
        VitB2 = e.VitB2;
        Pantothenate = e.Pantothenate;
        Niacin = e.Niacin;
        Choline = e.Choline;
        Folic = e.Folic;
        Aflatoxin = e.Aflatoxin;
        Zearalenone = e.Zearalenone;
        Don = e.Don;
        Fumonisin = e.Fumonisin;
        Ochratoxin = e.Ochratoxin;
        T2 = e.T2;
        // Runs after the copy, so an extra object saved with zero energy still ends up with
        // TDN-derived values.
        if (Tdn > 0 && Me == 0 && Nem == 0 && Neg == 0) FillEnergyFromTdn();
    }

    /// <summary>Validates required names and numeric ranges.</summary>
    public string? Validate()
    {
        // Checks run in this order and return the first failing message. A null return means every
        // check passed.
        if (string.IsNullOrWhiteSpace(Name)) return "请填写原料名称。";
        if (ForagePercent < 0 || ForagePercent > 100) return "粗饲料应在 0 到 100 之间。100 表示全部按粗饲料计算。";
        // Zero is rejected and exactly 100 is accepted.
        if (DmPercent <= 0 || DmPercent > 100) return "干物质%应在 0 到 100 之间，且不能为 0。";
        if (Price < 0) return "单价不能为负数。";
        if (RdpOfCp < 0 || RdpOfCp > 100) return "瘤胃降解蛋白占粗蛋白的比例应在 0 到 100 之间。";
        if (Pef < 0 || Pef > 1) return "物理有效系数应在 0 到 1 之间。";
        if (Tdn < 0 || Tdn > 300) return "总消化养分应在 0 到 300 之间。";
        return null;
    }

    /// <summary>Suggests a practical as-fed maximum amount.</summary>
    public double SuggestMaxKg(double bodyWeight, bool mixed = false)
    {
        // Keyword rules are tested top to bottom, so a name with several keywords gets the
        // earliest matching limit.
        if (Name.Contains("压片", StringComparison.Ordinal)) return 2;
        // The Silage category matches even when the name has neither keyword.
        if (Category == FeedCategory.Silage || Name.Contains("青贮", StringComparison.Ordinal) || Name.Contains("黄贮", StringComparison.Ordinal)) return 8.0;
        if (Name.Contains("酒糟", StringComparison.Ordinal)) return 5;
        if (Name.Contains("脂肪粉", StringComparison.Ordinal) || Name.Contains("脂肪酸", StringComparison.Ordinal)) return 0.10;
        if (Name.Contains("麸", StringComparison.Ordinal) || Name.Contains("次粉", StringComparison.Ordinal)) return 0.8;
        if (Name.Contains("小苏打", StringComparison.Ordinal)) return 0.12;
        if (Name.Contains("氧化镁", StringComparison.Ordinal)) return 0.05;
        if (Name.Contains("食盐", StringComparison.Ordinal) || Name == "盐") return 0.04;
        if (Name.Contains("脱霉", StringComparison.Ordinal)) return 0.008;
        if (Name.Contains("棉饼", StringComparison.Ordinal)) return 0.6;
        if (Name.Contains("预混", StringComparison.Ordinal)) return 0.25;
        if (Name.Contains("糖蜜", StringComparison.Ordinal)) return 0.6;
        if (Name.Contains("浓缩", StringComparison.Ordinal)) return 0.3;
        // This rule comes before the mixed check, so a protein-family item returns 1 even when
        // mixed is true.
        if (Catalogs.Family(Category) == FeedCategory.Protein || Name.Contains("蛋白", StringComparison.Ordinal)) return 1;
        // Allows 1.1% of body weight, with a floor of 0.2, rounded to 3 decimals. For example, 450
        // kg gives 4.95 and 10 kg gives 0.2.
        if (mixed || Name.Contains("精料", StringComparison.Ordinal) || Name.Contains("精补", StringComparison.Ordinal) ||
            Name.Contains("混合饲", StringComparison.Ordinal) || Name.Contains("混合料", StringComparison.Ordinal) ||
            Name.Contains("自配料", StringComparison.Ordinal)) return Math.Round(Math.Max(0.2, bodyWeight * 0.011), 3);
        if (IsCornGrain()) return 5;
        // The single-character test uses the char overload with an ordinal comparison.
        if (Catalogs.Family(Category) == FeedCategory.Roughage || Name.Contains('秸', StringComparison.Ordinal) ||
            Name.Contains("干草", StringComparison.Ordinal) || Name.Contains("稻草", StringComparison.Ordinal)) return 3;
        // These two keyword rules are reached only if no earlier keyword, family or mixed rule has
        // matched.
        if (Name.Contains("尿素", StringComparison.Ordinal)) return 0.12;
        if (Name.Contains("瘤胃素", StringComparison.Ordinal)) return 0.06;
        // The fallback depends on family alone. Energy feeds at 450 kg get 11.25, and at 100 kg
        // the floor of 4 applies. Byproducts at 450 kg get 9, and any other family gets 10.
        return Catalogs.Family(Category) switch
        {
            FeedCategory.Energy => Math.Max(4, bodyWeight * 0.025),
            FeedCategory.Byproduct => Math.Max(4, bodyWeight * 0.02),
            FeedCategory.Mineral => 0.3,
            FeedCategory.Additive => 0.15,
            _ => 10
        };
    }

    /// <summary>Suggests a minimum amount for feed additives while allowing auto exclusion in normal feed.</summary>
    public double SuggestMinKg()
    {
        // For each keyword listed here, the minimum is below the maximum SuggestMaxKg gives for
        // the same keyword. Every other name gets 0.
        if (Name.Contains("小苏打", StringComparison.Ordinal)) return 0.05;
        if (Name.Contains("氧化镁", StringComparison.Ordinal)) return 0.03;
        if (Name.Contains("食盐", StringComparison.Ordinal) || Name == "盐") return 0.02;
        if (Name.Contains("脱霉", StringComparison.Ordinal)) return 0.005;
        if (Name.Contains("预混", StringComparison.Ordinal)) return 0.2;
        return 0;
    }
    /// <summary>
    /// True only when the name has the keyword and none of the exclusion keywords. The DDGS check
    /// ignores case, and all the other checks are ordinal.
    /// </summary>
    private bool IsCornGrain()
    {
        if (!Name.Contains("玉米", StringComparison.Ordinal)) return false;
        return !(Name.Contains("青贮", StringComparison.Ordinal) || Name.Contains("黄贮", StringComparison.Ordinal) ||
                 Name.Contains("压片", StringComparison.Ordinal) || Name.Contains('秸', StringComparison.Ordinal) ||
                 Name.Contains('粕', StringComparison.Ordinal) || Name.Contains('渣', StringComparison.Ordinal) ||
                 Name.Contains("胚芽", StringComparison.Ordinal) || Name.Contains("DDGS", StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>Stable JSON extension for future ingredient metadata without database migrations.</summary>
public sealed class IngredientExtra
{
    /// <summary>
    /// Property names match the IngredientProfile fields that ToExtraJson and ApplyExtraJson copy
    /// one to one.
    /// </summary>
    public double Adf { get; set; }
    public double ForageNdf { get; set; }
    public double SolubleFiber { get; set; }
    public double Lignin { get; set; }
    public double ENdf { get; set; }
    public double ENdfOfNdf { get; set; }
    public double Adicp { get; set; }
    public double Ndicp { get; set; }
    public double RupDigest { get; set; }
    /// <summary>
    /// Defaults to 1 so JSON without a Paf member deserializes to 1, the same as the profile
    /// default.
    /// </summary>
    public double Paf { get; set; } = 1;
    public double Me { get; set; }
    public double Nem { get; set; }
    public double Neg { get; set; }
    public double Nel { get; set; }
    public double ArgOfCp { get; set; }
    public double IleOfCp { get; set; }
    public double LeuOfCp { get; set; }
    public double PheOfCp { get; set; }
    public double ThrOfCp { get; set; }
    public double TrpOfCp { get; set; }
    public double CysOfCp { get; set; }
    public double ValOfCp { get; set; }
    public double DigLys { get; set; }
    public double DigMet { get; set; }
    public double DigHis { get; set; }
    public double OrgSe { get; set; }
    public double VitB2 { get; set; }
    public double Pantothenate { get; set; }
    public double Niacin { get; set; }
    public double Choline { get; set; }
    public double Folic { get; set; }
    public double Aflatoxin { get; set; }
    public double Zearalenone { get; set; }
    public double Don { get; set; }
    public double Fumonisin { get; set; }
    public double Ochratoxin { get; set; }
    public double T2 { get; set; }
}

/// <summary>
/// Pairs an ingredient with a quantity. Both are set only at construction, and Profile must be
/// supplied.
/// </summary>
public sealed class FeedAmount
{
    /// <summary>
    /// Holds a reference to the profile, so later edits to that profile show through unless a Clone
    /// was passed.
    /// </summary>
    public required IngredientProfile Profile { get; init; }
    /// <summary>
    /// Kilograms as fed, not on a dry-matter basis. The profile's DmPercent gives the dry-matter
    /// share.
    /// </summary>
    public double AsFedKg { get; init; }
}
