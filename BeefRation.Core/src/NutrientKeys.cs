/*
 * Defines a shared spelling for every nutrient, cost and ratio key as a string constant, so
 * callers can refer to a member instead of repeating literals. Each value is a distinct lowercase
 * string, so no two members share a key.
 */
namespace BeefRation.Core;

/// <summary>
/// Because the members are const, each value is compiled into every assembly that references it, so
/// changing a string means rebuilding those assemblies too.
/// </summary>
public static class NutrientKeys
{
    public const string Cost = "cost";
    public const string MeatCost = "meat_cost";
    /// <summary>
    /// The member name says Percent, but the value uses the same "_pct" suffix as the other
    /// percentage keys.
    /// </summary>
    public const string DmPercent = "dm_pct";
    public const string Dmi = "dmi";
    public const string DmiPctBw = "dmi_pct_bw";
    public const string ForageDm = "forage_dm";
    public const string ForagePct = "forage_pct";
    /// <summary>
    /// CpKg and CpPct differ only by suffix; the same _kg/_pct pairing recurs for Rdp, Starch and
    /// Tdn, and each pair is two separate keys.
    /// </summary>
    public const string CpKg = "cp_kg";
    public const string CpPct = "cp_pct";
    public const string RdpKg = "rdp_kg";
    public const string RdpPct = "rdp_pct";
    public const string RdpOfCp = "rdp_of_cp";
    public const string Soluble = "soluble";
    public const string RupKg = "rup_kg";
    public const string Fat = "fat";
    public const string StarchKg = "starch_kg";
    public const string StarchPct = "starch_pct";
    public const string Sugar = "sugar";
    public const string Ndf = "ndf";
    public const string ForageNdf = "forage_ndf";
    /// <summary>
    /// The value "pendf" has no separator, unlike the snake_case of keys such as "forage_ndf".
    /// </summary>
    public const string PeNdf = "pendf";
    public const string Ph = "ph";
    public const string TdnPct = "tdn_pct";
    public const string TdnKg = "tdn_kg";
    public const string Me = "me";
    public const string MeConc = "me_conc";
    public const string Nem = "nem";
    public const string NemConc = "nem_conc";
    public const string Neg = "neg";
    public const string NegConc = "neg_conc";
    public const string Mcp = "mcp";
    public const string MicroMp = "micro_mp";
    public const string FeedMp = "feed_mp";
    public const string TotalMp = "total_mp";
    public const string Mpm = "mpm";
    public const string Mpg = "mpg";
    public const string Ash = "ash";
    public const string Salt = "salt";
    public const string Ca = "ca";
    public const string P = "p";
    public const string GainE = "gain_e";
    public const string GainMp = "gain_mp";
    public const string Na = "na";
    public const string Cl = "cl";
    /// <summary>
    /// The value is the single letter "s", which is shorter than the member name and distinct from
    /// the other one-letter keys "p", "k" and "i".
    /// </summary>
    public const string Sulfur = "s";
    public const string K = "k";
    public const string Mg = "mg";
    public const string Dcad = "dcad";
    public const string Lys = "lys";
    public const string Met = "met";
    public const string His = "his";
    public const string Co = "co";
    public const string Cu = "cu";
    public const string Fe = "fe";
    public const string Zn = "zn";
    public const string Mn = "mn";
    /// <summary>
    /// Like Sulfur, the value is one letter, "i", rather than the member name.
    /// </summary>
    public const string Iodine = "i";
    public const string Se = "se";
    public const string VitA = "vita";
    public const string VitD = "vitd";
    public const string VitE = "vite";
    public const string VitB1 = "vitb1";
    public const string Biotin = "biotin";
    public const string Monensin = "monensin";
}
