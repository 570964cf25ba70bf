/*
 * Combines ingredient profiles, given with as-fed percentages, into one profile for a mixed feed.
 * Percentages are normalised by the sum of their positive values, and non-positive parts are
 * ignored. Dry matter and price are averaged on an as-fed basis. Most nutrients are weighted by
 * each part's dry matter contribution, while the amino acid and RdpOfCp fractions are weighted by
 * each part's Cp mass.
 */
namespace BeefRation.Core;

public static class MixMath
{
    public static IngredientProfile Blend(IReadOnlyList<(IngredientProfile Profile, double Percent)> parts)
    {
        var percentSum = parts.Sum(p => Math.Max(0, p.Percent));
        var p = new IngredientProfile
        {
            Name = "混合饲料",
            Category = FeedCategory.Energy,
            TypicalMicro = false,
            Pef = 0
        };
        // With no positive percentage the result has only its fixed name, Energy category and zero
        // Pef, and every nutrient keeps its default.
        if (percentSum <= 0)
        {
            return p;
        }
        double percentDm = 0, costPerAsFed = 0;
        double dmMass = 0;
        double forageMass = 0, forageNdfMass = 0;
        // Reads the captured dmMass at call time, so it is only meaningful after the loop below
        // has filled dmMass; for example, equal parts of a feed at 88 DM and 9 Cp and one at 90 DM
        // and 18 Cp give (44·9 + 45·18) / 89 ≈ 13.55.
        double Wavg(Func<IngredientProfile, double> pick)
        {
            double s = 0;
            foreach (var (profile, percent) in parts)
            {
                if (percent <= 0)
                {
                    continue;
                }
                s += percent / percentSum * profile.DmPercent * pick(profile);
            }
            return s / dmMass;
        }
        foreach (var (profile, percent) in parts)
        {
            if (percent <= 0)
            {
                continue;
            }
            var share = percent / percentSum;
            percentDm += share * profile.DmPercent;
            costPerAsFed += share * profile.Price;
            var dmShare = share * profile.DmPercent;
            dmMass += dmShare;
            forageMass += dmShare * profile.ForagePercent;
            forageNdfMass += dmShare * profile.ForageNdfEffective;
        }
        p.DmPercent = percentDm;
        p.Price = costPerAsFed;
        // The dry matter weights total zero when every used part has zero DmPercent; then forage
        // and nutrient values keep their defaults.
        if (dmMass > 0)
        {
            p.ForagePercent = forageMass / dmMass;
            p.ForageNdf = forageNdfMass / dmMass;
        }
        if (dmMass <= 0)
        {
            return p;
        }
        p.Cp = Wavg(x => x.Cp);
        p.SolubleCp = Wavg(x => x.SolubleCp);
        p.Fat = Wavg(x => x.Fat);
        p.Starch = Wavg(x => x.Starch);
        p.Sugar = Wavg(x => x.Sugar);
        p.Ndf = Wavg(x => x.Ndf);
        p.Ash = Wavg(x => x.Ash);
        p.Salt = Wavg(x => x.Salt);
        p.Ca = Wavg(x => x.Ca);
        p.P = Wavg(x => x.P);
        p.Na = Wavg(x => x.Na);
        p.Cl = Wavg(x => x.Cl);
        p.S = Wavg(x => x.S);
        p.K = Wavg(x => x.K);
        p.Mg = Wavg(x => x.Mg);
        p.Co = Wavg(x => x.Co);
        p.Cu = Wavg(x => x.Cu);
        p.Fe = Wavg(x => x.Fe);
        p.Zn = Wavg(x => x.Zn);
        p.Mn = Wavg(x => x.Mn);
        p.Iodine = Wavg(x => x.Iodine);
        p.Se = Wavg(x => x.Se);
        p.VitA = Wavg(x => x.VitA);
        p.VitD = Wavg(x => x.VitD);
        p.VitE = Wavg(x => x.VitE);
        p.VitB1 = Wavg(x => x.VitB1);
        p.Biotin = Wavg(x => x.Biotin);
        p.Monensin = Wavg(x => x.Monensin);
        p.Tdn = Wavg(x => x.Tdn);
        p.Pef = Wavg(x => x.Pef);
        double cpMass = 0, lys = 0, met = 0, his = 0, rdp = 0;
        foreach (var (profile, percent) in parts)
        {
            if (percent <= 0)
            {
                continue;
            }
            // Weights the protein fractions by each part's Cp mass on a dry matter basis, so a
            // part with no Cp has no effect on them.
            var mass = percent / percentSum * profile.DmPercent * profile.Cp;
            cpMass += mass;
            lys += mass * profile.LysOfCp;
            met += mass * profile.MetOfCp;
            his += mass * profile.HisOfCp;
            rdp += mass * profile.RdpOfCp;
        }
        if (cpMass > 0)
        {
            p.LysOfCp = lys / cpMass;
            p.MetOfCp = met / cpMass;
            p.HisOfCp = his / cpMass;
            p.RdpOfCp = rdp / cpMass;
        }
        return p;
    }
}
