/*
 * Computes beef cattle daily requirements, rates a ration against them, and summarises premix
 * blends. Predict and the gain estimators depend on BuildContext, which turns an AnimalInput into
 * stall-fed body-weight terms, intake, maintenance energy and protein, and calcium and phosphorus.
 * EvaluateDiet sums each feed list into a DietSum and runs Predict on that diet's energy
 * densities. It passes the result to Describe, which adds gains supported by energy and by
 * protein, and emits one NutrientRow per nutrient whose status comes from Judge. EvaluatePremix is
 * separate: it blends ingredient profiles and reports each value both as-fed and dry.
 */
namespace BeefRation.Core;

public static class NutritionEngine
{
    /// <summary>
    /// Fallback TDN percent of dry matter, used when a diet supplies no usable energy density. It
    /// sets the default ME, intake NEm and TDN target.
    /// </summary>
    private const double AssumedTdn = 68.0;

    /// <summary>
    /// The diet concentrations are per kg of dry matter. Null or near-zero values switch each step
    /// to its fallback, so the same animal can get different intake and efficiencies with and
    /// without a diet.
    /// </summary>
    public static AnimalRequirement Predict(AnimalInput animal,
        double? dietNemConc = null, double? dietMeConc = null, double? dietNegConc = null,
        double? dietMonensinMgPerKg = null)
    {
        // Validate returns a message for bad input, or null when the input is acceptable; any
        // message becomes a DomainException.
        var invalid = animal.Validate();
        if (invalid is not null) throw new DomainException(invalid);

        // BuildContext takes the diet NEm, NEg and monensin because they change predicted intake.
        // ME is not passed because intake does not use it.
        var ctx = BuildContext(animal, dietNemConc, dietNegConc, dietMonensinMgPerKg);
        // Retained energy and protein for gain both use the animal's target DailyGain and the
        // context's equivalent weights.
        var re = RetainedEnergy(ctx, animal.DailyGain);
        var mpGain = MpForGain(ctx, animal.DailyGain, re);

        var defaultEnergy = Energy.FromTdn(AssumedTdn);
        // Diet ME below 0.2 Mcal/kg is treated as missing and replaced by ME at 68% TDN.
        var meDiet = dietMeConc is > 0.2 ? dietMeConc.Value : defaultEnergy.Me;
        double km, kg;
        // With real NEm, NEg and ME densities, the efficiencies are taken straight from their
        // ratios and clamped. Example: NEm 1.8 and ME 2.8 give km 0.643, and NEg 1.15 gives kg
        // 0.411.
        if (dietNemConc is > 0.05 && dietNegConc is > 0.02 && meDiet > 0.2)
        {
            km = Math.Clamp(dietNemConc.Value / meDiet, 0.30, 0.75);
            kg = Math.Clamp(dietNegConc.Value / meDiet, 0.20, 0.60);
        }
        else
        {
            // 0.0361538 is ME per TDN percent (3.61538 Mcal per kg TDN ÷ 100), so this turns ME
            // back into TDN percent. Example: 2.46 Mcal/kg gives 68.04% TDN before efficiencies
            // are derived.
            var calculated = Energy.FromTdn(meDiet / 0.0361538);
            km = calculated.Km;
            kg = calculated.Kg;
        }

        // Each net-energy need is divided by its own efficiency. Example: NEm 6.0 / km 0.6 = 10
        // and RE 4.0 / kg 0.4 = 10, so 20 Mcal ME and 20 / 3.61538 ≈ 5.53 kg TDN.
        var meRequired = ctx.NemMaint / km + re / kg;
        var tdnRequired = meRequired / 3.61538;
        // Only cp, ndfMax, peNdfMin, fatMax and rdpMin from the age table reach the result. Forage
        // share, forage dry matter, NDF minimum, forage NDF and starch ceiling come from
        // RationConstraints instead.
        var (cp, forage, ndfMax, concentrate, peNdfMin, starch, fatMax, rdpMin) = AgeTargets(animal.AgeClass);

        var constraint = RationConstraints.Match(animal.StartWeight, animal.DailyGain);

        // Total metabolizable protein is turned into a crude protein percent: ÷0.55 gives grams of
        // CP, then ÷10 ÷ DMI gives a percent. Example: 600 g MP → 1090.9 g CP → 13.64% at 8 kg
        // DMI.
        double cpNrc = ctx.Dmi > 0 ? (ctx.MpMaint + mpGain) / 0.55 / 10.0 / ctx.Dmi : cp;
        // The higher of the age target and the computed figure wins, kept within 7–20% of dry
        // matter.
        double dmCp = Math.Clamp(Math.Max(cp, cpNrc), 7.0, 20.0);

        // Energy density targets are the daily net-energy needs spread over predicted intake.
        var nemConcTarget = ctx.Dmi > 0 ? ctx.NemMaint / ctx.Dmi : 0;
        var negConcTarget = ctx.Dmi > 0 ? re / ctx.Dmi : 0;
        var tdnPercentTarget = ctx.Dmi > 0 ? tdnRequired / ctx.Dmi * 100.0 : AssumedTdn;

        // Lysine, methionine and histidine targets are fixed shares (6.4%, 2.0%, 2.5%) of total
        // metabolizable protein. The ME density target falls back to the diet ME when intake is
        // zero.
        return new AnimalRequirement
        {
            BodyWeightKg = ctx.BodyWeight,
            PredictedDmiKg = ctx.Dmi,
            NemMaintMcal = ctx.NemMaint,
            ReMcal = re,
            MeRequiredMcal = meRequired,
            TdnRequiredKg = tdnRequired,
            MpMaintG = ctx.MpMaint,
            MpGainG = mpGain,
            MpRequiredG = ctx.MpMaint + mpGain,
            CaG = ctx.Calcium,
            PG = ctx.Phosphorus,
            TargetCpPercent = dmCp,
            TargetForagePercent = constraint.ForagePercentMin,
            ForageDmMin = constraint.ForageDmKgMin,
            NdfMin = constraint.TotalNdfMin,
            NdfMax = ndfMax,
            ForageNdfMin = constraint.ForageNdfMin,
            PeNdfMin = peNdfMin,
            StarchMax = constraint.StarchMax,
            FatMax = fatMax,
            RdpMin = rdpMin,
            LysG = 0.064 * (ctx.MpMaint + mpGain),
            MetG = 0.020 * (ctx.MpMaint + mpGain),
            HisG = 0.025 * (ctx.MpMaint + mpGain),
            NemConcTarget = nemConcTarget,
            NegConcTarget = negConcTarget,
            MeConcTarget = ctx.Dmi > 0 ? meRequired / ctx.Dmi : meDiet,
            TdnPercentTarget = tdnPercentTarget,
            Notes = ctx.Notes,
        };
    }

    /// <summary>
    /// Retained energy depends only on equivalent empty body weight, which comes from weights and
    /// marbling. Building the context without diet values therefore gives the same figure as
    /// Predict.
    /// </summary>
    public static double RetainedEnergy(AnimalInput animal, double gain)
    {
        var ctx = BuildContext(animal, null, null, null);
        return RetainedEnergy(ctx, gain);
    }

    /// <summary>
    /// Bisection on gain between 0 and 3.5 kg/day works because retained energy rises with gain.
    /// The result is the largest gain whose retained energy does not exceed the NEg left after
    /// maintenance.
    /// </summary>
    public static double EnergyAllowableGain(AnimalInput animal, double availableNeg)
    {
        // NEg at or below 0.02 Mcal supports no gain.
        if (availableNeg <= 0.02) return 0;
        double low = 0, high = 3.5;
        // Forty-two halvings shrink the 3.5 kg interval below 1e-12 kg. Each step rebuilds the
        // context through the public overload. If NEg exceeds the need at 3.5 kg, the result
        // approaches 3.5.
        for (int i = 0; i < 42; i++)
        {
            var mid = (low + high) / 2;
            if (RetainedEnergy(animal, mid) <= availableNeg) low = mid;
            else high = mid;
        }
        return low;
    }

    /// <summary>
    /// Per-diet protein supply in grams: microbial crude protein, its metabolizable part, feed RUP,
    /// their total, and the metabolizable amino acids.
    /// </summary>
    private readonly record struct ProteinBreakdown(
        double Mcp, double MicroMp, double FeedMp, double TotalMp,
        double Lys, double Met, double His);

    /// <summary>
    /// Scales microbial yield down when physically effective NDF is under 20% of dry matter, by
    /// 2.5% of yield per missing point. Example: 12% peNDF gives 1 − 8×0.025 = 0.8.
    /// </summary>
    private static double PendfFactor(DietSum sum)
    {
        // An empty diet returns the neutral factor rather than dividing by zero.
        if (sum.Dm <= 0.001) return 1.0;
        var peNdfPct = sum.PeNdf / sum.Dm * 100.0;
        if (peNdfPct >= 20) return 1.0;
        return Math.Max(0, 1.0 - ((20.0 - peNdfPct) * 0.025));
    }

    /// <summary>
    /// Microbial crude protein is the smaller of an energy-limited yield and an RDP-limited yield.
    /// Example: 6 kg TDN gives 780 g and 0.8 kg RDP gives 678 g, so 678 g MCP and 434 g microbial
    /// MP.
    /// </summary>
    private static ProteinBreakdown ProteinSupply(DietSum sum)
    {
        var energyMcp = 130.0 * sum.Tdn * PendfFactor(sum);
        var rdpMcp = sum.Rdp * 1000.0 / 1.18;
        var mcp = Math.Min(energyMcp, rdpMcp);
        var microMp = mcp * 0.64;
        // Feed MP is all CP not degraded in the rumen, in grams, at 80% digestibility. It is taken
        // from the diet totals.
        var rup = Math.Max(0, sum.Cp - sum.Rdp) * 1000.0 * 0.8;
        // Each amino acid is a fixed share of microbial MP plus the RUP-derived amount accumulated
        // feed by feed in DietSum.
        var lys = microMp * 0.079 + sum.LysFromRup;
        var met = microMp * 0.026 + sum.MetFromRup;
        var his = microMp * 0.020 + sum.HisFromRup;
        return new ProteinBreakdown(mcp, microMp, rup, microMp + rup, lys, met, his);
    }

    /// <summary>
    /// Finds the largest gain whose MP for gain fits in the supply left after maintenance. It steps
    /// gain in 0.01 kg increments up to 3.5 kg/day.
    /// </summary>
    public static double ProteinAllowableGain(AnimalInput animal, double mpSupplyG)
    {
        var ctx = BuildContext(animal, null, null, null);
        var availableMpg = mpSupplyG - ctx.MpMaint;
        // One gram or less of spare MP counts as no supported gain.
        if (availableMpg <= 1) return 0;

        double best = 0, previousNeed = 0;
        for (int i = 1; i <= 350; i++)
        {
            // 3.5 × i / 350 makes each step 0.01 kg, which is the width used in the interpolation
            // below.
            var gain = 3.5 * i / 350;
            var need = MpForGain(ctx, gain, RetainedEnergy(ctx, gain));
            // Once the need overshoots, the gain is interpolated linearly inside the last step and
            // the search stops. Example: spare 200 g, need 190 g at 0.50 and 204 g at 0.51 gives
            // 0.50 + 0.01×10/14 ≈ 0.507.
            if (need > availableMpg)
            {
                var span = need - previousNeed;
                if (span > 0.001) best += 0.01 * Math.Clamp((availableMpg - previousNeed) / span, 0, 1);
                break;
            }
            // NetProteinGain clamps protein per kg of gain, so the need curve can bend. A drop of
            // more than 0.5 g from the previous step ends the search at the last accepted gain.
            if (i > 1 && need < previousNeed - 0.5) break;
            best = gain; previousNeed = need;
        }
        return best;
    }

    /// <summary>
    /// Returns an intake multiplier from temperatures. At −20 °C and below it is a flat 1.16. Up to
    /// 20 °C a quadratic gives 1.043 at 0 °C and 0.995 at 20 °C. Above 20 °C a CETI-based factor is
    /// used.
    /// </summary>
    private static double TempIntake(AnimalInput animal)
    {
        var ambient = animal.CurrentTemp;
        if (ambient <= -20)
        {
            return 1.16;
        }
        if (ambient <= 20)
        {
            return 1.043 - 0.0044 * ambient + 0.0001 * ambient * ambient;
        }
        // The heat factor falls as CETI rises and is held between 0.7 and 1.1.
        var hot = Math.Clamp((119.62 - 0.9708 * Ceti(ambient, animal.Humidity, animal.LowestNightTemp)) / 100.0, 0.7, 1.1);
        // Nights below 20 °C win back 75% of the gap to 1. Example: hot 0.8 becomes 0.95, and hot
        // 1.1 becomes 1.025.
        return animal.LowestNightTemp >= 20 ? hot : (1 - hot) * 0.75 + hot;
    }

    /// <summary>
    /// Builds the diet-independent animal terms plus diet-dependent intake. The Notes string
    /// collects a line for each rule that fired, for display with the results.
    /// </summary>
    private static AnimalContext BuildContext(AnimalInput animal, double? dietNemConc,
        double? dietNegConc = null, double? monensinMgPerKg = null)
    {
        var breed = Catalogs.BreedOrDefault(animal.Breed);
        // Weight is floored at 40 kg and shrunk by 4% to shrunk body weight.
        var bw = Math.Max(40, animal.BodyWeight);
        var sbw = bw * 0.96;
        var bcs = Math.Clamp(animal.Bcs, 1, 9);
        // Each marbling choice maps to a reference weight, with 400 kg for any other value.
        var referenceWeight = animal.Marbling switch { Marbling.Ebf25 => 435.0, Marbling.Ebf27 => 462.0, Marbling.Ebf28 => 478.0, _ => 400.0 };
        var matureEbw = Math.Clamp(Math.Max(40, animal.MatureWeight) * 0.96, 150.0, 1600.0);
        // Scales shrunk weight to the reference frame set by mature weight. Example: bw 400 → sbw
        // 384, mature 600 → 576, reference 435 gives eqSbw 290 and eqEbw 258.4.
        var eqSbw = Math.Clamp(sbw * (referenceWeight / matureEbw), 80.0, 1200.0);
        var eqEbw = 0.891 * eqSbw;

        // The condition score factor runs from 0.8 at BCS 1, through 1.0 at 5, to 1.2 at 9.
        var maintenanceBcsFactor = 0.8 + (bcs - 1.0) * 0.05;
        // Adds 0.0007 per °C that the previous temperature sat below 20 °C. Above 20 °C the term
        // turns negative, e.g. −0.007 at 30 °C.
        var coldMaintenanceTerm = 0.0007 * (20.0 - animal.PreviousTemp);
        var sexMaintenance = animal.Sex == CattleSex.Bull ? 1.15 : 1.0;
        // Maintenance NEm scales with metabolic weight sbw^0.75. The breed, condition and sex
        // factors multiply the 0.077 base, while the cold term adds to it.
        var maintenanceBase = Math.Pow(sbw, 0.75) * (0.077 * breed.Maintenance * maintenanceBcsFactor * sexMaintenance + coldMaintenanceTerm);
        var notes = new List<string>
        {
            "配方用体重取初始体重和结束体重的平均值，再按 0.96 折成绝食体重。需要量按 NASEM（2016）第 19 章、舍饲、不另加放牧活动量计算。成熟体重按达到所选体脂时的饱腹体重使用。",
        };
        if (animal.HeatStress != HeatStressLevel.None)
        {
            // Heat stress raises maintenance by 18% for open-mouth panting, otherwise by 7%. Cold
            // stress later multiplies the same value again.
            maintenanceBase *= animal.HeatStress == HeatStressLevel.OpenMouth ? 1.18 : 1.07;
            notes.Add($"已按{Catalogs.HeatName(animal.HeatStress)}增加维持净能。");
        }

        double dmi;
        // The feedlot intake equation is used only when both NEm (2.06–3.2) and NEg (1.4–2.6) fall
        // in their ranges. A diet that meets one range alone keeps the NEm-based equation.
        bool useHighConcentrateIntake = dietNemConc is >= 2.06 and <= 3.2 &&
            dietNegConc is >= 1.4 and <= 2.6;
        if (useHighConcentrateIntake)
        {
            // This branch bases intake on starting weight, not the mid-period weight used
            // elsewhere. Cows and heifers use one line and all other sexes the other.
            var startSbw = Math.Max(40, animal.StartWeight) * 0.96;
            bool cow = animal.Sex is CattleSex.Cow or CattleSex.Heifer;
            dmi = cow ? 3.184 + 0.01536 * startSbw : 3.830 + 0.01430 * startSbw;
            notes.Add(cow
                ? "日粮已达到高谷物水平，母牛和后备母牛的干物质采食量按 3.184 + 0.01536×初始绝食体重计算。"
                : "日粮已达到高谷物水平，阉牛和公牛的干物质采食量按 3.830 + 0.0143×初始绝食体重计算。");
        }
        else
        {
            // NEm outside 0.40–3.2 Mcal/kg is replaced by the value at 68% TDN.
            var nemForIntake = dietNemConc is > 0.40 and < 3.2
                ? dietNemConc.Value
                : Energy.FromTdn(AssumedTdn).Nem;
            // Intake as a fraction of shrunk weight is quadratic in NEm. Example: NEm 1.5 gives
            // 0.024919, i.e. about 2.49% of sbw, floored at 1.2%.
            var bwMultiplier = 0.012425 + 0.019218 * nemForIntake - 0.007259 * nemForIntake * nemForIntake;
            dmi = sbw * Math.Max(0.012, bwMultiplier);
            notes.Add("干物质采食量按绝食体重和维持净能浓度计算。日粮维持净能达到 2.06 且增重净能达到 1.40 Mcal/kg 时，改为第 10 章高谷物公式。");
        }
        // Heavy equivalent weights cut intake. Below 350 kg eqSbw there is no effect, and at 500
        // kg the factor is about 0.824. It is clamped to 0.7–1.15 before use.
        var lwLimit = eqSbw < 350 ? 1.0 : 0.7714 + 0.00196 * eqSbw - 0.00000371 * eqSbw * eqSbw;
        // The breed intake factor, weight limit and temperature factor are applied to either
        // equation.
        dmi *= breed.Intake * Math.Clamp(lwLimit, 0.7, 1.15) * TempIntake(animal);
        // Only monensin between 27.5 and 33 mg/kg of dry matter triggers the 3% cut; other amounts
        // leave intake unchanged.
        if (monensinMgPerKg is >= 27.5 and <= 33)
        {
            dmi *= 0.97;
            notes.Add("日粮莫能菌素为 27.5～33 mg/kg 干物质，干物质采食量下调 3%。");
        }
        // This note matches the hot branch of TempIntake, which takes effect at the same 20 °C
        // threshold.
        if (animal.CurrentTemp > 20)
        {
            notes.Add("当前温度高于 20℃，已按 CETI（温度、湿度和夜间最低温度）调整干物质采食量。");
        }
        if (animal.ColdStress != ColdStressLevel.None)
        {
            // Mud or cold stress cuts intake and raises maintenance in one step. Extreme gives 0.7
            // and 1.15, otherwise 0.85 and 1.07.
            dmi *= animal.ColdStress == ColdStressLevel.Extreme ? 0.7 : 0.85;
            maintenanceBase *= animal.ColdStress == ColdStressLevel.Extreme ? 1.15 : 1.07;
            notes.Add(animal.ColdStress == ColdStressLevel.Extreme
                ? "已按极度严寒的泥泞因子下调干物质采食量，并提高维持需要。"
                : "已按体感严寒的泥泞因子下调干物质采食量，并提高维持需要。");
        }
        // The final intake is held between 0.8% and 3.8% of body weight, after all multipliers.
        dmi = Math.Clamp(dmi, bw * 0.008, bw * 0.038);

        // Maintenance protein
        var mpMaint = 3.8 * Math.Pow(sbw, 0.75);
        // Nursing is false and Notes empty here. Calcium, phosphorus and the notes are filled in
        // by the with expression below.
        var ctx = new AnimalContext(bw, sbw, eqSbw, eqEbw, maintenanceBase, dmi, mpMaint, false, "");

        // Mineral needs use the animal's own DailyGain. A different gain passed to the public
        // RetainedEnergy or the gain searches does not change them.
        var re = RetainedEnergy(ctx, animal.DailyGain);
        var proteinGain = NetProteinGain(animal.DailyGain, re);
        // Net phosphorus and calcium have a per-kg maintenance part and a part per 100 g of
        // protein gain. They are divided by absorption coefficients of 0.68 and 0.50 to give
        // dietary grams.
        var netPhosphorusG = 0.016 * sbw + 3.9 * (proteinGain / 100.0);
        var netCalciumG = 0.0154 * sbw + 7.1 * (proteinGain / 100.0);
        var calcium = netCalciumG / 0.50;
        var phosphorus = netPhosphorusG / 0.68;
        return ctx with { Calcium = calcium, Phosphorus = phosphorus, Notes = string.Join(Environment.NewLine, notes) };
    }

    /// <summary>
    /// Gains of 0.02 kg or less retain no protein.
    /// </summary>
    private static double NetProteinGain(double gain, double re)
    {
        if (gain <= 0.02) return 0;
        // Protein per kg of gain falls as the energy per kg of gain rises, clamped to 60–240 g.
        // Example: 1.5 kg gain with RE 5.0 gives 268 − 98 = 170 g/kg, so 255 g.
        var netProteinRetentionGPerKg = Math.Clamp(268.0 - 29.4 * (re / gain), 60.0, 240.0);
        return gain * netProteinRetentionGPerKg;
    }

    /// <summary>
    /// Gain at or below 0.001 kg yields zero. Example: eqEbw 258.4 and 1.5 kg gain give 0.0635 ×
    /// 64.45 × 1.44^1.097 ≈ 6.1 Mcal.
    /// </summary>
    private static double RetainedEnergy(AnimalContext ctx, double gain)
    {
        if (gain <= 0.001) return 0;
        // NASEM 19.2: PWt = 0.96 × gain. Pw = 0.0635×EQEBW^0.75×PWt^1.097.
        double pw = 0.96 * gain;
        double re = 0.0635 * Math.Pow(Math.Max(ctx.EqEbw, 1.0), 0.75) * Math.Pow(pw, 1.097);
        // The nursing cut of 45% appears here and again in MpForGain.
        if (ctx.Nursing) re *= 0.55;
        return re;
    }

    private static double MpForGain(AnimalContext ctx, double gain, double re)
    {
        var npg = NetProteinGain(gain, re);
        if (ctx.Nursing) npg *= 0.55;
        // Efficiency of MP use for gain falls with equivalent weight and stays at 0.492 from 300
        // kg eqSbw up. Example: eqSbw 290 gives 0.503, so 255 g net protein needs about 507 g MP.
        var eff = Math.Max(0.492, 0.834 - 0.00114 * ctx.EqSbw);
        return npg / eff;
    }

    // ----------------------------------------------------------------- Evaluation

    public static IReadOnlyList<NutrientRow> EvaluateDiet(
        AnimalInput animal,
        IReadOnlyList<FeedAmount> current,
        IReadOnlyList<FeedAmount>? compare = null,
        AnimalInput? compareAnimal = null)
    {
        // A null compare list is summed as an empty diet, giving all-zero values for the compare
        // column.
        var cur = DietSum.From(current);
        var cmp = DietSum.From(compare ?? Array.Empty<FeedAmount>());

        // Requirements are driven by the formula concentrations.
        var curNem = cur.Dm > 0.05 ? cur.Nem / cur.Dm : (double?)null;
        // Below 0.05 kg of dry matter the densities become null, so Predict uses its fallbacks
        // instead of dividing by near-zero amounts.
        var curMe = cur.Dm > 0.05 ? cur.Me / cur.Dm : (double?)null;
        var curNeg = cur.Dm > 0.05 ? cur.Neg / cur.Dm : (double?)null;
        var reqCur = Predict(animal, curNem, curMe, curNeg,
            cur.Dm > 0.05 ? cur.Monensin / cur.Dm : null);
        // The compare column can use a different animal, and its requirements and descriptors
        // follow that animal.
        var reqCmpAnimal = compareAnimal ?? animal;
        var reqCmp = Predict(reqCmpAnimal,
            cmp.Dm > 0.05 ? cmp.Nem / cmp.Dm : null,
            cmp.Dm > 0.05 ? cmp.Me / cmp.Dm : null,
            cmp.Dm > 0.05 ? cmp.Neg / cmp.Dm : null,
            cmp.Dm > 0.05 ? cmp.Monensin / cmp.Dm : null);

        var curDesc = Describe(animal, reqCur, cur);
        var cmpDesc = Describe(compareAnimal ?? animal, reqCmp, cmp);

        var rows = new List<NutrientRow>();

        // Difference is measured against the requirement when the row asks for it and has one,
        // otherwise against the compare diet. Status is judged only on the current diet.
        NutrientRow Row(string key, string name, double? required, double currentValue, double compareValue,
            NutrientKind kind, bool linear, int relax, int digits,
            double? smin, double? smax, bool diffAgainstRequirement)
        {
            var diff = diffAgainstRequirement && required is { } r ? currentValue - r : currentValue - compareValue;
            return new NutrientRow
            {
                Key = key, Name = name, Required = required, Current = currentValue, Compare = compareValue,
                Difference = diff,
                DifferenceUsesRequirement = diffAgainstRequirement && required is not null,
                Kind = kind, Linear = linear, RelaxOrder = relax, Digits = digits,
                SuggestMin = smin, SuggestMax = smax,
                Status = Judge(kind, currentValue, required, smin, smax),
            };
        }

        // Arguments after the kind are, in order: linear flag, relax order, display digits,
        // suggested min, suggested max, and whether to compare with the requirement.
        rows.Add(Row("cost", "日粮成本(元/头/天)", null, curDesc.Cost, cmpDesc.Cost, NutrientKind.Info, true, 5, 2, null, null, false));
        rows.Add(Row("meat_cost", "预估造肉成本(元/斤)", null, curDesc.MeatCost, cmpDesc.MeatCost, NutrientKind.Info, false, 1, 2, null, null, false));
        rows.Add(Row("dm_pct", "干物质含量(%)", null, curDesc.DmPercent, cmpDesc.DmPercent, NutrientKind.Range, true, 5, 2, 35, 75, false));

        // Intake is judged within ±3% of predicted DMI.
        rows.Add(Row("dmi", "干物质采食量DMI(kg)", reqCur.PredictedDmiKg, curDesc.Dmi, cmpDesc.Dmi,
            NutrientKind.Range, true, 8, 3, reqCur.PredictedDmiKg * 0.97, reqCur.PredictedDmiKg * 1.03, true));
        rows.Add(Row("dmi_pct_bw", "DMI占牛体重比(%)", animal.BodyWeight > 0 ? reqCur.PredictedDmiKg / animal.BodyWeight * 100.0 : null,
            curDesc.DmiPctBw, cmpDesc.DmiPctBw, NutrientKind.Info, true, 5, 2, null, null, true));

        rows.Add(Row("forage_dm", "粗饲料采食量(kg干基)", reqCur.ForageDmMin, curDesc.ForageDm, cmpDesc.ForageDm,
            NutrientKind.AtLeast, true, 5, 3, reqCur.ForageDmMin, null, true));
        rows.Add(Row("forage_pct", "粗饲料比例(%干基)", reqCur.TargetForagePercent, curDesc.ForagePct, cmpDesc.ForagePct,
            NutrientKind.AtLeast, true, 5, 2, reqCur.TargetForagePercent, null, true));

        rows.Add(Row("cp_kg", "粗蛋白(kg)", reqCur.PredictedDmiKg * reqCur.TargetCpPercent / 100.0, curDesc.CpKg, cmpDesc.CpKg,
            NutrientKind.AtLeast, true, 7, 3, reqCur.PredictedDmiKg * reqCur.TargetCpPercent / 100.0, null, true));
        // The CP percent window runs from 0.4 points below the target, but not under 7, to 5
        // points above it.
        rows.Add(Row("cp_pct", "粗蛋白(%干基)", reqCur.TargetCpPercent, curDesc.CpPct, cmpDesc.CpPct,
            NutrientKind.Range, true, 7, 2, Math.Max(7, reqCur.TargetCpPercent - 0.4), reqCur.TargetCpPercent + 5, true));
        rows.Add(Row("rdp_kg", "瘤胃降解蛋白RDP(kg)", reqCur.PredictedDmiKg * reqCur.RdpMin / 100.0, curDesc.RdpKg, cmpDesc.RdpKg,
            NutrientKind.AtLeast, true, 5, 3, reqCur.PredictedDmiKg * reqCur.RdpMin / 100.0, null, true));
        rows.Add(Row("rdp_pct", "瘤胃降解蛋白RDP(%干基)", reqCur.RdpMin, curDesc.RdpPct, cmpDesc.RdpPct,
            NutrientKind.AtLeast, true, 5, 2, reqCur.RdpMin, reqCur.RdpMin + 6, true));
        rows.Add(Row("rdp_of_cp", "瘤胃降解蛋白RDP(%CP)", null, curDesc.RdpOfCp, cmpDesc.RdpOfCp, NutrientKind.Info, true, 5, 2, null, null, false));
        rows.Add(Row("soluble", "可溶性蛋白(%干基)", null, curDesc.SolublePct, cmpDesc.SolublePct, NutrientKind.Info, true, 5, 2, null, null, false));
        rows.Add(Row("rup_kg", "过瘤胃蛋白RUP(kg)", null, curDesc.RupKg, cmpDesc.RupKg, NutrientKind.Info, true, 5, 3, null, null, false));

        rows.Add(Row("fat", "脂肪(%干基)", reqCur.FatMax, curDesc.FatPct, cmpDesc.FatPct,
            NutrientKind.AtMost, true, 5, 2, null, reqCur.FatMax, true));
        rows.Add(Row("starch_kg", "淀粉(kg)", null, curDesc.StarchKg, cmpDesc.StarchKg, NutrientKind.Info, true, 5, 3, null, null, false));
        rows.Add(Row("starch_pct", "淀粉(%干基)", reqCur.StarchMax, curDesc.StarchPct, cmpDesc.StarchPct,
            NutrientKind.AtMost, true, 5, 2, null, reqCur.StarchMax, true));
        // Info rows with a ceiling, like sugar here, can still be judged High by Judge.
        rows.Add(Row("sugar", "可溶性糖(%干基)", null, curDesc.SugarPct, cmpDesc.SugarPct, NutrientKind.Info, true, 5, 2, null, 12, false));

        rows.Add(Row("ndf", "中洗纤维NDF(%干基)", reqCur.NdfMin, curDesc.NdfPct, cmpDesc.NdfPct,
            NutrientKind.AtLeast, true, 5, 2, reqCur.NdfMin, null, true));
        rows.Add(Row("forage_ndf", "粗饲料NDF(%干基)", reqCur.ForageNdfMin, curDesc.ForageNdfPct, cmpDesc.ForageNdfPct,
            NutrientKind.AtLeast, true, 5, 2, reqCur.ForageNdfMin, null, true));
        rows.Add(Row("pendf", "物理有效NDF(%干基)", reqCur.PeNdfMin, curDesc.PeNdfPct, cmpDesc.PeNdfPct,
            NutrientKind.AtLeast, true, 5, 2, reqCur.PeNdfMin, null, true));
        // The pH floor is 6.1 for calves and 5.8 otherwise, with an upper bound of 7.0.
        rows.Add(Row("ph", "瘤胃pH", animal.AgeClass == AgeClass.Calf ? 6.1 : 5.8, curDesc.Ph, cmpDesc.Ph,
            NutrientKind.AtLeast, true, 1, 2, animal.AgeClass == AgeClass.Calf ? 6.1 : 5.8, 7.0, true));

        // The TDN percent floor sits 2 points below target and never under 45.
        rows.Add(Row("tdn_pct", "总消化养分TDN(%干基)", reqCur.TdnPercentTarget, curDesc.TdnPct, cmpDesc.TdnPct,
            NutrientKind.AtLeast, true, 6, 2, Math.Max(45, reqCur.TdnPercentTarget - 2), null, true));
        rows.Add(Row("tdn_kg", "总消化养分TDN(kg)", reqCur.TdnRequiredKg, curDesc.TdnKg, cmpDesc.TdnKg,
            NutrientKind.AtLeast, true, 6, 3, reqCur.TdnRequiredKg, null, true));
        rows.Add(Row("me", "代谢能ME(Mcal)", reqCur.MeRequiredMcal, curDesc.Me, cmpDesc.Me,
            NutrientKind.AtLeast, true, 6, 2, reqCur.MeRequiredMcal, null, true));
        rows.Add(Row("me_conc", "代谢能ME(Mcal/kg)", reqCur.MeConcTarget, curDesc.MeConc, cmpDesc.MeConc, NutrientKind.Info, true, 6, 2, null, null, true));

        rows.Add(Row("nem", "维持净能NEm(Mcal)", reqCur.NemMaintMcal, curDesc.Nem, cmpDesc.Nem,
            NutrientKind.AtLeast, true, 6, 2, reqCur.NemMaintMcal, null, true));
        rows.Add(Row("nem_conc", "维持净能NEm(Mcal/kg)", reqCur.NemConcTarget, curDesc.NemConc, cmpDesc.NemConc, NutrientKind.Info, true, 6, 2, null, null, true));
        rows.Add(Row("neg", "增重净能NEg(Mcal)", reqCur.ReMcal, curDesc.Neg, cmpDesc.Neg,
            NutrientKind.AtLeast, true, 6, 2, reqCur.ReMcal, null, true));
        rows.Add(Row("neg_conc", "增重净能NEg(Mcal/kg)", reqCur.NegConcTarget, curDesc.NegConc, cmpDesc.NegConc, NutrientKind.Info, true, 6, 2, null, null, true));

        rows.Add(Row("mcp", "微生物蛋白MCP(克)", null, curDesc.Mcp, cmpDesc.Mcp, NutrientKind.Info, false, 2, 0, null, null, false));
        rows.Add(Row("micro_mp", "微生物代谢蛋白MP(克)", null, curDesc.MicroMp, cmpDesc.MicroMp, NutrientKind.Info, false, 2, 0, null, null, false));
        rows.Add(Row("feed_mp", "饲料供应代谢蛋白(克)", null, curDesc.FeedMp, cmpDesc.FeedMp, NutrientKind.Info, true, 2, 0, null, null, false));
        rows.Add(Row("total_mp", "总代谢蛋白(克)", reqCur.MpRequiredG, curDesc.TotalMp, cmpDesc.TotalMp,
            NutrientKind.AtLeast, false, 2, 0, reqCur.MpRequiredG, null, true));
        // For the MPm and MPg rows the current and compare columns show requirements, not diet
        // supply.
        rows.Add(Row("mpm", "维持需要代谢蛋白(MPm)", reqCur.MpMaintG, reqCur.MpMaintG, reqCmp.MpMaintG,
            NutrientKind.Info, false, 9, 0, null, null, false));
        rows.Add(Row("mpg", "增重需要代谢蛋白(MPg)", reqCur.MpGainG, reqCur.MpGainG, reqCmp.MpGainG,
            NutrientKind.Info, false, 9, 0, null, null, false));

        rows.Add(Row("ash", "粗灰分(%干基)", null, curDesc.AshPct, cmpDesc.AshPct, NutrientKind.Info, true, 4, 2, null, 12, false));
        rows.Add(Row("salt", "盐(%干基)", 0.25, curDesc.SaltPct, cmpDesc.SaltPct, NutrientKind.Range, true, 3, 2, 0.15, 0.6, true));

        rows.Add(Row("ca", "钙(g/天)", reqCur.CaG, curDesc.CaG, cmpDesc.CaG,
            NutrientKind.AtLeast, true, 4, 1, reqCur.CaG, reqCur.CaG * 2.5, true));
        rows.Add(Row("p", "磷(g/天)", reqCur.PG, curDesc.PG, cmpDesc.PG,
            NutrientKind.AtLeast, true, 4, 1, reqCur.PG, reqCur.PG * 2.2, true));

        // Both gain rows compare the diet's supported gain with the target daily gain.
        rows.Add(Row("gain_e", "能量支持的预估增重(kg/天)", animal.DailyGain, curDesc.GainE, cmpDesc.GainE,
            NutrientKind.AtLeast, false, 1, 3, animal.DailyGain, null, true));
        rows.Add(Row("gain_mp", "代谢蛋白支持的预估增重(kg/天)", animal.DailyGain, curDesc.GainMp, cmpDesc.GainMp,
            NutrientKind.AtLeast, false, 1, 3, animal.DailyGain, null, true));

        rows.Add(Row("na", "钠(%干基)", 0.08, curDesc.NaPct, cmpDesc.NaPct, NutrientKind.AtLeast, true, 3, 3, 0.06, 0.4, true));
        rows.Add(Row("cl", "氯(%干基)", 0.12, curDesc.ClPct, cmpDesc.ClPct, NutrientKind.AtLeast, true, 3, 3, 0.08, 0.8, true));
        rows.Add(Row("s", "硫(%干基)", 0.15, curDesc.SPct, cmpDesc.SPct, NutrientKind.Range, true, 3, 3, 0.12, 0.35, true));
        rows.Add(Row("k", "钾(%干基)", 0.6, curDesc.KPct, cmpDesc.KPct, NutrientKind.AtLeast, true, 3, 2, 0.55, 2.5, true));
        rows.Add(Row("mg", "镁(%干基)", 0.10, curDesc.MgPct, cmpDesc.MgPct, NutrientKind.AtLeast, true, 3, 3, 0.10, 0.4, true));
        rows.Add(Row("dcad", "DCAD(meq/100g)", null, curDesc.Dcad, cmpDesc.Dcad, NutrientKind.Info, true, 3, 1, null, null, false));

        rows.Add(Row("lys", "代谢赖氨酸(g/天)", reqCur.LysG, curDesc.Lys, cmpDesc.Lys, NutrientKind.AtLeast, false, 2, 1, reqCur.LysG, null, true));
        rows.Add(Row("met", "代谢蛋氨酸(g/天)", reqCur.MetG, curDesc.Met, cmpDesc.Met, NutrientKind.AtLeast, false, 2, 1, reqCur.MetG, null, true));
        rows.Add(Row("his", "代谢组氨酸(g/天)", reqCur.HisG, curDesc.His, cmpDesc.His, NutrientKind.AtLeast, false, 2, 1, reqCur.HisG, null, true));

        rows.Add(Row("co", "钴(mg/kg)", 0.15, curDesc.Co, cmpDesc.Co, NutrientKind.AtLeast, true, 2, 3, 0.15, null, true));
        rows.Add(Row("cu", "铜(mg/kg)", 10, curDesc.Cu, cmpDesc.Cu, NutrientKind.AtLeast, true, 2, 2, 10, 25, true));
        rows.Add(Row("fe", "铁(mg/kg)", 50, curDesc.Fe, cmpDesc.Fe, NutrientKind.AtLeast, true, 2, 1, 50, null, true));
        rows.Add(Row("zn", "锌(mg/kg)", 30, curDesc.Zn, cmpDesc.Zn, NutrientKind.AtLeast, true, 2, 1, 30, null, true));
        rows.Add(Row("mn", "锰(mg/kg)", 40, curDesc.Mn, cmpDesc.Mn, NutrientKind.AtLeast, true, 2, 1, 40, null, true));
        rows.Add(Row("i", "碘(mg/kg)", 0.5, curDesc.Iodine, cmpDesc.Iodine, NutrientKind.AtLeast, true, 2, 3, 0.5, null, true));
        rows.Add(Row("se", "硒(mg/kg)", 0.1, curDesc.Se, cmpDesc.Se, NutrientKind.Range, true, 2, 3, 0.1, 0.3, true));

        // Vitamin needs scale with predicted intake: 2.2 KIU A, 0.275 KIU D and 25 IU E per kg of
        // DMI.
        rows.Add(Row("vita", "维生素A(KIU)", 2.2 * reqCur.PredictedDmiKg, curDesc.VitA, cmpDesc.VitA,
            NutrientKind.AtLeast, true, 2, 2, 2.2 * reqCur.PredictedDmiKg, null, true));
        rows.Add(Row("vitd", "维生素D(KIU)", 0.275 * reqCur.PredictedDmiKg, curDesc.VitD, cmpDesc.VitD,
            NutrientKind.AtLeast, true, 2, 2, 0.275 * reqCur.PredictedDmiKg, null, true));
        rows.Add(Row("vite", "维生素E(IU)", 25 * reqCur.PredictedDmiKg, curDesc.VitE, cmpDesc.VitE,
            NutrientKind.AtLeast, true, 2, 0, 25 * reqCur.PredictedDmiKg, null, true));
        rows.Add(Row("vitb1", "维生素B1(mg)", null, curDesc.VitB1, cmpDesc.VitB1, NutrientKind.Info, true, 2, 1, null, null, false));
        rows.Add(Row("biotin", "生物素(mg)", null, curDesc.Biotin, cmpDesc.Biotin, NutrientKind.Info, true, 2, 2, null, null, false));
        rows.Add(Row("monensin", "瘤胃素(mg)", null, curDesc.Monensin, cmpDesc.Monensin, NutrientKind.Info, true, 2, 0, null, 400, false));

        return rows;
    }

    /// Formats a value with two decimals.
    private static string Pct(double v) => Num.N(v, 2);

    /// <summary>
    /// Reports each blended nutrient twice. The as-fed value is the dry value times the dry-matter
    /// fraction, and cost is converted the other way, as-fed price ÷ fraction. Example: 90% DM and
    /// 40% CP give 36% as-fed.
    /// </summary>
    public static IReadOnlyList<PremixNutrientRow> EvaluatePremix(IReadOnlyList<(IngredientProfile Profile, double Percent)> parts)
    {
        var b = MixMath.Blend(parts);

        string BothPct(double dm)
        {
            // Returns "asFed|dry". The fat row splits it and keeps only the as-fed half.
            var dm2 = dm * (b.DmPercent / 100.0);
            return Pct(dm2) + "|" + Pct(dm);
        }

        // As-fed values are the dry values scaled by the dry-matter fraction.
        var dmFrac = b.DmPercent / 100.0;
        // The energy rows are derived from the blend's TDN, not from any ME or NE values on the
        // ingredients.
        var e = Energy.FromTdn(b.Tdn);
        var rows = new (string, string, string)[]
        {
            ("成本(元/kg)", Num.Money(b.Price), dmFrac > 0 ? Num.Money(b.Price / dmFrac) : "—"),
            ("干物质(%)", Pct(b.DmPercent), "100"),
            ("粗蛋白(%)", Pct(b.Cp * dmFrac), Pct(b.Cp)),
            ("瘤胃降解蛋白RDP(%CP)", Pct(b.RdpOfCp), Pct(b.RdpOfCp)),
            ("瘤胃降解蛋白RDP(%)", Pct(b.Cp * b.RdpOfCp / 100 * dmFrac), Pct(b.Cp * b.RdpOfCp / 100)),
            ("可溶性蛋白(%)", Pct(b.SolubleCp * dmFrac), Pct(b.SolubleCp)),
            ("过瘤胃蛋白RUP(%)", Pct(b.Cp * (1 - b.RdpOfCp / 100) * dmFrac), Pct(b.Cp * (1 - b.RdpOfCp / 100))),
            ("脂肪(%)", BothPct(b.Fat).Split('|')[0], Pct(b.Fat)),
            ("淀粉(%)", Pct(b.Starch * dmFrac), Pct(b.Starch)),
            ("可溶性糖(%)", Pct(b.Sugar * dmFrac), Pct(b.Sugar)),
            ("中洗纤维NDF(%)", Pct(b.Ndf * dmFrac), Pct(b.Ndf)),
            ("粗灰分(%)", Pct(b.Ash * dmFrac), Pct(b.Ash)),
            ("盐(%)", Pct(b.Salt * dmFrac), Pct(b.Salt)),
            ("总消化养分TDN(%)", Pct(b.Tdn * dmFrac), Pct(b.Tdn)),
            ("代谢能ME(Mcal/kg)", Num.N(e.Me * dmFrac, 2), Num.N(e.Me, 2)),
            ("维持净能NEm(Mcal/kg)", Num.N(e.Nem * dmFrac, 2), Num.N(e.Nem, 2)),
            ("增重净能NEg(Mcal/kg)", Num.N(e.Neg * dmFrac, 2), Num.N(e.Neg, 2)),
            ("钙(%)", Pct(b.Ca * dmFrac), Pct(b.Ca)),
            ("磷(%)", Pct(b.P * dmFrac), Pct(b.P)),
            ("钠(%)", Pct(b.Na * dmFrac), Pct(b.Na)),
            ("氯(%)", Pct(b.Cl * dmFrac), Pct(b.Cl)),
            ("硫(%)", Pct(b.S * dmFrac), Pct(b.S)),
            ("钾(%)", Pct(b.K * dmFrac), Pct(b.K)),
            ("镁(%)", Pct(b.Mg * dmFrac), Pct(b.Mg)),
            ("DCAD(meq/100g)", Num.N(Dcad(b.Na, b.K, b.Cl, b.S) * dmFrac, 1), Num.N(Dcad(b.Na, b.K, b.Cl, b.S), 1)),
            ("代谢赖氨酸(g/kg)", Num.N(MetAa(b, b.LysOfCp) * dmFrac, 2), Num.N(MetAa(b, b.LysOfCp), 2)),
            ("代谢蛋氨酸(g/kg)", Num.N(MetAa(b, b.MetOfCp) * dmFrac, 2), Num.N(MetAa(b, b.MetOfCp), 2)),
            ("代谢组氨酸(g/kg)", Num.N(MetAa(b, b.HisOfCp) * dmFrac, 2), Num.N(MetAa(b, b.HisOfCp), 2)),
            ("钴(mg/kg)", Num.N(b.Co * dmFrac, 3), Num.N(b.Co, 3)),
            ("铜(mg/kg)", Num.N(b.Cu * dmFrac, 2), Num.N(b.Cu, 2)),
            ("铁(mg/kg)", Num.N(b.Fe * dmFrac, 1), Num.N(b.Fe, 1)),
            ("锌(mg/kg)", Num.N(b.Zn * dmFrac, 1), Num.N(b.Zn, 1)),
            ("锰(mg/kg)", Num.N(b.Mn * dmFrac, 1), Num.N(b.Mn, 1)),
            ("碘(mg/kg)", Num.N(b.Iodine * dmFrac, 3), Num.N(b.Iodine, 3)),
            ("硒(mg/kg)", Num.N(b.Se * dmFrac, 3), Num.N(b.Se, 3)),
            ("维生素A(KIU/kg)", Num.N(b.VitA * dmFrac, 2), Num.N(b.VitA, 2)),
            ("维生素D(KIU/kg)", Num.N(b.VitD * dmFrac, 2), Num.N(b.VitD, 2)),
            ("维生素E(IU/kg)", Num.N(b.VitE * dmFrac, 0), Num.N(b.VitE, 0)),
            ("维生素B1(mg/kg)", Num.N(b.VitB1 * dmFrac, 1), Num.N(b.VitB1, 1)),
            ("生物素(mg/kg)", Num.N(b.Biotin * dmFrac, 2), Num.N(b.Biotin, 2)),
            ("瘤胃素(mg/kg)", Num.N(b.Monensin * dmFrac, 0), Num.N(b.Monensin, 0)),
        };
        // Each tuple becomes a row of name, as-fed text and dry text.
        return rows.Select(r => new PremixNutrientRow { Name = r.Item1, AsFed = r.Item2, Dry = r.Item3 }).ToList();
    }

    /// <summary>
    /// Metabolizable amino acid in g/kg of dry matter from undegraded protein only, at 80%
    /// digestibility. Example: CP 40%, RDP 60% of CP, lysine 6% of CP gives 160 g × 0.06 × 0.8 =
    /// 7.68 g/kg.
    /// </summary>
    private static double MetAa(IngredientProfile blend, double aaOfCp)
        => blend.Cp / 100.0 * (1 - blend.RdpOfCp / 100.0) * 1000.0 * (aaOfCp / 100.0) * 0.8;

    private static NutrientStatus Judge(NutrientKind kind, double current, double? required, double? min, double? max)
    {
        // Flag only values clearly outside a small tolerance.
        if (min is { } lo && current < lo - Math.Max(0.02, Math.Abs(lo) * 0.02)) return NutrientStatus.Low;
        // The tolerance is the larger of 0.02 and 2% of the bound. Example: a minimum of 10 flags
        // Low only below 9.8.
        if (max is { } hi && current > hi + Math.Max(0.02, Math.Abs(hi) * 0.02)) return NutrientStatus.High;
        // Minimum and maximum are checked before the required value. AtLeast and AtMost rows are
        // also judged against the requirement when a bound is missing.
        if (kind == NutrientKind.AtLeast && required is { } r && current < r - Math.Max(0.02, Math.Abs(r) * 0.02)) return NutrientStatus.Low;
        if (kind == NutrientKind.AtMost && required is { } r2 && current > r2 + Math.Max(0.02, Math.Abs(r2) * 0.02)) return NutrientStatus.High;
        // Only Info rows with no bounds report None; every other row that passes is Ok.
        return kind == NutrientKind.Info && min is null && max is null ? NutrientStatus.None : NutrientStatus.Ok;
    }

    /// <summary>
    /// Calves get one target set and every other age class shares the second.
    /// </summary>
    private static (double Cp, double Forage, double NdfMax, double Concentrate, double PeNdfMin, double Starch, double FatMax, double RdpMin) AgeTargets(AgeClass age) => age switch
    {
        AgeClass.Calf => (14.5, 35, 25, 48, 16, 32, 5.0, 8.5),
        _ => (12.5, 22, 22, 40, 12, 40, 6.5, 7.8),
    };

    /// <summary>
    /// Calcium and Phosphorus are init-only and are set by the with expression at the end of
    /// BuildContext.
    /// </summary>
    private readonly record struct AnimalContext(double BodyWeight, double Sbw, double EqSbw, double EqEbw,
        double NemMaint, double Dmi, double MpMaint, bool Nursing, string Notes)
    {
        public double Calcium { get; init; }
        public double Phosphorus { get; init; }
    }

    #region Derived descriptors

    /// <summary>
    /// Holds one diet column's values. Percent fields are of dry matter, totals are in kg, grams or
    /// mcal, and trace minerals are mg/kg.
    /// </summary>
    private sealed class Described
    {
        public double Cost;
        public double MeatCost;
        public double DmPercent;
        public double Dmi;
        public double DmiPctBw;
        public double ForageDm;
        public double ForagePct;
        public double CpKg, CpPct;
        public double RdpKg, RdpPct, RdpOfCp, SolublePct, RupKg;
        public double FatPct;
        public double StarchKg, StarchPct, SugarPct;
        public double NdfPct, ForageNdfPct, PeNdfPct;
        public double Ph, TdnPct, TdnKg;
        public double Me, MeConc, Nem, NemConc, Neg, NegConc;
        public double Mcp, MicroMp, FeedMp, TotalMp;
        public double AshPct, SaltPct;
        public double CaG, PG;
        public double GainE, GainMp;
        public double NaPct, ClPct, SPct, KPct, MgPct, Dcad;
        public double Lys, Met, His;
        public double Co, Cu, Fe, Zn, Mn, Iodine, Se;
        public double VitA, VitD, VitE, VitB1, Biotin, Monensin;
    }

    /// <summary>
    /// Percent and concentration helpers return 0 when there is no dry matter. The local Pct hides
    /// the static formatter of the same name.
    /// </summary>
    private static Described Describe(AnimalInput animal, AnimalRequirement req, DietSum sum)
    {
        var dm = sum.Dm;
        double Pct(double kg) => dm > 0 ? kg / dm * 100.0 : 0;
        double conc(double total) => dm > 0 ? total / dm : 0;

        var dmiPctBw = animal.BodyWeight > 0 ? dm / animal.BodyWeight * 100.0 : 0;

        var protein = ProteinSupply(sum);

        // Gains the formula supports by energy and by metabolizable protein.
        double availableNeg = 0;
        // NEg for gain is the dry matter left after covering maintenance, times the diet's NEg
        // density. Example: 9 kg DM at NEm 1.8 with 6.3 Mcal maintenance needs 3.5 kg, so 5.5 kg ×
        // 1.15 gives 6.325 Mcal.
        if (dm > 0 && sum.Nem > 0.05 && req.NemMaintMcal > 0)
        {
            var nem = sum.Nem / dm;
            // The NEm density is floored at 0.2 so that a very poor diet cannot blow up the
            // maintenance dry matter.
            var dmForMaintenance = req.NemMaintMcal / Math.Max(0.2, nem);
            if (dm > dmForMaintenance)
            {
                availableNeg = (dm - dmForMaintenance) * (sum.Neg / dm);
            }
        }
        var energyGain = EnergyAllowableGain(animal, availableNeg);
        var proteinGain = ProteinAllowableGain(animal, protein.TotalMp);
        // Predicted gain is the smaller of the energy-supported and protein-supported gains.
        var predictedGain = Math.Min(energyGain, proteinGain);
        // Gain in kg is doubled to get the 斤 unit named in the row label. Gains below 0.05 kg/day
        // give a cost of 0.
        var meatCost = predictedGain >= 0.05 ? sum.Cost / (predictedGain * 2.0) : 0;

        // NASEM 7.6.13: pH = 6.49 + (peNDF - 1.2×starch - 0.6×sugar) / DMI
        var ph = 6.49 + (sum.PeNdf - 1.2 * sum.Starch - 0.6 * sum.Sugar) / Math.Max(dm, 0.001);
        // With no dry matter, pH reads 0. Otherwise it is held at 5.2–7.2. Example: peNDF 2.0,
        // starch 3.0 and sugar 0.5 kg in 9 kg DM give about 6.28.
        if (dm <= 0.001) ph = 0;
        else ph = Math.Clamp(ph, 5.2, 7.2);

        return new Described
        {
            Cost = sum.Cost,
            MeatCost = meatCost,
            DmPercent = sum.AsFed > 0 ? dm / sum.AsFed * 100.0 : 0,
            Dmi = dm,
            DmiPctBw = dmiPctBw,
            ForageDm = sum.ForageDm,
            ForagePct = Pct(sum.ForageDm),
            CpKg = sum.Cp,
            CpPct = Pct(sum.Cp),
            RdpKg = sum.Rdp,
            RdpPct = Pct(sum.Rdp),
            RdpOfCp = sum.Cp > 0 ? sum.Rdp / sum.Cp * 100.0 : 0,
            SolublePct = Pct(sum.Soluble),
            RupKg = Math.Max(0, sum.Cp - sum.Rdp),
            FatPct = Pct(sum.Fat),
            StarchKg = sum.Starch,
            StarchPct = Pct(sum.Starch),
            SugarPct = Pct(sum.Sugar),
            NdfPct = Pct(sum.Ndf),
            ForageNdfPct = Pct(sum.ForageNdf),
            PeNdfPct = Pct(sum.PeNdf),
            Ph = ph,
            TdnPct = Pct(sum.Tdn),
            TdnKg = sum.Tdn,
            Me = sum.Me,
            MeConc = conc(sum.Me),
            Nem = sum.Nem,
            NemConc = conc(sum.Nem),
            Neg = sum.Neg,
            NegConc = conc(sum.Neg),
            Mcp = protein.Mcp,
            MicroMp = protein.MicroMp,
            FeedMp = protein.FeedMp,
            TotalMp = protein.TotalMp,
            AshPct = Pct(sum.Ash),
            SaltPct = Pct(sum.Salt),
            CaG = sum.CaG,
            PG = sum.PG,
            GainE = energyGain,
            GainMp = proteinGain,
            NaPct = Pct(sum.Na),
            ClPct = Pct(sum.Cl),
            SPct = Pct(sum.S),
            KPct = Pct(sum.K),
            MgPct = Pct(sum.Mg),
            Dcad = Dcad(Pct(sum.Na), Pct(sum.K), Pct(sum.Cl), Pct(sum.S)),
            Lys = protein.Lys,
            Met = protein.Met,
            His = protein.His,
            Co = conc(sum.Co),
            Cu = conc(sum.Cu),
            Fe = conc(sum.Fe),
            Zn = conc(sum.Zn),
            Mn = conc(sum.Mn),
            Iodine = conc(sum.Iodine),
            Se = conc(sum.Se),
            VitA = sum.VitA,
            VitD = sum.VitD,
            VitE = sum.VitE,
            VitB1 = sum.VitB1,
            Biotin = sum.Biotin,
            Monensin = sum.Monensin,
        };
    }

    /// <summary>
    /// Returns a comfort index from temperature and humidity. Humidity is clamped to 0–100 and the
    /// temperature is blended with the night low only when the night is cooler.
    /// </summary>
    public static double Ceti(double currentTemp, double humidityPercent, double lowestNightTemp)
    {
        // 75% daytime / 25% nighttime when night is below daytime.
        var weightedTemp = lowestNightTemp < currentTemp
            ? 0.75 * currentTemp + 0.25 * lowestNightTemp
            : currentTemp;
        var rh = Math.Clamp(humidityPercent, 0, 100);
        return 27.88 - 0.456 * weightedTemp + 0.010754 * weightedTemp * weightedTemp - 0.4905 * rh + 0.00088 * rh * rh + 0.019876 * weightedTemp * rh;
    }

    /// <summary>DCAD in meq/100 g from Na, K, Cl and S percentages.</summary>
    public static double Dcad(double naPct, double kPct, double clPct, double sPct)
        => naPct / 0.023 + kPct / 0.039 - clPct / 0.0355 - sPct / 0.016;

    #endregion

    #region Diet summation

    /// <summary>
    /// Running totals for a feed list. Nutrients are kg of dry matter, Ca and P are grams, trace
    /// minerals are mg, vitamins and monensin are dry matter × per-kg content, and the amino acid
    /// sums are grams.
    /// </summary>
    private sealed class DietSum
    {
        public double AsFed, Dm, Cost;
        public double ForageDm;
        public double Cp, Rdp, Soluble, Fat, Starch, Sugar, Ndf, ForageNdf, PeNdf, Ash, Salt;
        public double Tdn, Me, Nem, Neg;
        public double CaG, PG;
        public double Na, Cl, S, K, Mg;
        public double Co, Cu, Fe, Zn, Mn, Iodine, Se;
        public double VitA, VitD, VitE, VitB1, Biotin, Monensin;
        public double LysFromRup, MetFromRup, HisFromRup;

        public static DietSum From(IReadOnlyList<FeedAmount> feeds)
        {
            var s = new DietSum();
            foreach (var feed in feeds)
            {
                var t = feed.Profile;
                // Negative as-fed amounts count as zero, so they add nothing.
                var kg = Math.Max(0, feed.AsFedKg);
                var dm = kg * t.DmPercent / 100.0;
                var energy = Energy.FromTdn(t.Tdn);
                // Profile ME, NEm and NEg override the TDN-derived values only when they are
                // positive.
                var me = t.Me > 0 ? t.Me : energy.Me;
                var nem = t.Nem > 0 ? t.Nem : energy.Nem;
                var neg = t.Neg > 0 ? t.Neg : energy.Neg;

                s.AsFed += kg;
                s.Dm += dm;
                // Cost is charged on as-fed weight, and ForageDm counts only the forage share of
                // each feed.
                s.Cost += kg * t.Price;
                if (t.ForageFraction > 0) s.ForageDm += dm * t.ForageFraction;
                s.Cp += dm * t.Cp / 100.0;
                var rdp = dm * t.Cp / 100.0 * t.RdpOfCp / 100.0;
                // RUP is computed per feed in grams so that each feed's own amino acid profile
                // weights its contribution.
                var rup = Math.Max(0, dm * t.Cp / 100.0 - rdp) * 1000.0;
                s.Rdp += rdp;
                s.Soluble += dm * t.SolubleCp / 100.0;
                s.Fat += dm * t.Fat / 100.0;
                s.Starch += dm * t.Starch / 100.0;
                s.Sugar += dm * t.Sugar / 100.0;
                s.Ndf += dm * t.Ndf / 100.0;
                s.ForageNdf += dm * t.ForageNdfEffective / 100.0;
                // Physically effective NDF is NDF scaled by the feed's effectiveness factor,
                // clamped to 0–1.
                s.PeNdf += dm * t.Ndf / 100.0 * Math.Clamp(t.Pef, 0, 1);
                s.Ash += dm * t.Ash / 100.0;
                s.Salt += dm * t.Salt / 100.0;
                s.Tdn += dm * t.Tdn / 100.0;
                s.Me += dm * me;
                s.Nem += dm * nem;
                s.Neg += dm * neg;
                s.CaG += dm * t.Ca * 10.0; // % → g/kg→g
                s.PG += dm * t.P * 10.0;
                s.Na += dm * t.Na / 100.0;
                s.Cl += dm * t.Cl / 100.0;
                s.S += dm * t.S / 100.0;
                s.K += dm * t.K / 100.0;
                s.Mg += dm * t.Mg / 100.0;
                s.Co += dm * t.Co;
                s.Cu += dm * t.Cu;
                s.Fe += dm * t.Fe;
                s.Zn += dm * t.Zn;
                s.Mn += dm * t.Mn;
                s.Iodine += dm * t.Iodine;
                s.Se += dm * t.Se;
                s.VitA += dm * t.VitA;
                s.VitD += dm * t.VitD;
                s.VitE += dm * t.VitE;
                s.VitB1 += dm * t.VitB1;
                s.Biotin += dm * t.Biotin;
                s.Monensin += dm * t.Monensin;
                // Metabolizable amino acids from RUP use 80% digestibility, matching RUP's
                // treatment in ProteinSupply.
                s.LysFromRup += rup * t.LysOfCp / 100.0 * 0.8;
                s.MetFromRup += rup * t.MetOfCp / 100.0 * 0.8;
                s.HisFromRup += rup * t.HisOfCp / 100.0 * 0.8;
            }
            return s;
        }
    }

    #endregion
}
