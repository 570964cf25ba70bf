namespace BeefRation.Core;

/// <summary>A complete energy result sheet.</summary>
public readonly record struct EnergyValues(double Tdn, double Me, double Nem, double Neg, double Km, double Kg);

public static class Energy
{
    /// <summary>Converts TDN percent of DM to Mcal/kg DM.</summary>
    public static EnergyValues FromTdn(double tdnPercent)
    {
        // Negative TDN counts as 0. TDN 70 gives c ≈ 2.53 Mcal/kg, returned as Me, with NEm ≈ 1.63
        // and NEg ≈ 1.03, both floored at 0.
        var tdn = Math.Max(0, tdnPercent);
        var c = 0.0361538 * tdn;
        var nem = 1.37 * c - 0.138 * c * c + 0.0105 * c * c * c - 1.12;
        var neg = 1.42 * c - 0.174 * c * c + 0.0122 * c * c * c - 1.65;
        if (nem < 0) nem = 0;
        if (neg < 0) neg = 0;
        // When c is at most 0.2, fixed efficiencies 0.5 and 0.3 replace the ratios; otherwise they
        // are clamped (TDN 70 gives km ≈ 0.645).
        var km = c > 0.2 ? Math.Clamp(nem / c, 0.3, 0.75) : 0.5;
        var kg = c > 0.2 ? Math.Clamp(neg / c, 0.2, 0.6) : 0.3;
        return new EnergyValues(tdn, c, nem, neg, km, kg);
    }

    /// <summary>Estimates TDN and several energy forms from detailed proximate components.</summary>
    public static FeedEnergy FromComposition(double cp, double fat, double ash, double ndf, double ndicp,
        double adicp, double lignin, double paf, bool forage)
    {
        if (paf <= 0) paf = 1;
        // The NDF term is net of NDICP; each component is floored at zero.
        var nfc = Math.Max(0, 100 - (ndf - ndicp) - cp - fat - ash);
        var ndfn = Math.Max(0, ndf - ndicp);
        var fa = Math.Max(0, fat - 1);
        var cpDigestibility = 0d;
        if (cp > 0)
        {
            // Guarded by cp > 0; with no protein the protein term stays 0.
            var adicpOfCp = Math.Clamp(adicp / cp, 0, 1);
            cpDigestibility = forage ? Math.Exp(-1.2 * adicpOfCp) : Math.Max(0, 1 - 0.4 * adicpOfCp);
        }
        var tdCp = cp * cpDigestibility;
        var tdNfc = 0.98 * nfc * paf;
        var tdNdf = 0d;
        if (ndfn > 0)
        {
            // Lignin is capped just under the N-free NDF so the ratio stays below 1.
            var lig = Math.Min(Math.Max(0, lignin), ndfn * 0.999);
            var ratio = lig / ndfn;
            tdNdf = 0.75 * (ndfn - lig) * (1 - Math.Pow(ratio, 0.667));
            if (tdNdf < 0) tdNdf = 0;
        }
        var tdn = tdNfc + tdCp + 2.25 * fa + tdNdf - 7;
        if (tdn < 0) tdn = 0;
        var de = (tdNfc * 4.2 + tdNdf * 4.2 + tdCp * 5.6 + fa * 9.4) / 100 - 0.308;
        if (de < 0) de = 0;
        var e = FromTdn(tdn);
        var meFromDe = Math.Max(0, 1.01 * de - 0.45 + 0.0046 * (fat - 3));
        var nel = 0.703 * meFromDe - 0.19 + (0.097 * meFromDe + 0.19) / 97.0 * (fat - 3);
        if (nel < 0) nel = 0;
        // Carries both the TDN-based NEg and the composition estimate of NEl.
        return new FeedEnergy(tdn, de, e.Me, e.Nem, e.Neg, nel);
    }
}
