/*
 * Finds a least-cost ration in kg as fed and estimates how its cost responds to ingredient use and
 * nutrient limits. The linear path turns supported limits into rows per kg of each ingredient,
 * solves with LinearProgram, and drops limits by RelaxOrder until a plan exists. The evolutionary
 * path runs differential evolution on cost plus a weighted penalty from
 * NutritionEngine.EvaluateDiet. Both then re-solve perturbed problems and divide the cost change
 * by the step to get opportunity costs and shadow prices; InfeasibleAdvice probes which bounds to
 * loosen when no plan is found.
 */
using System.Linq;

namespace BeefRation.Core;

/// <summary>配方求解：线性规划或演化计算，并给出原料机会成本与约束影子价格。</summary>
public static class RationOptimizer
{
    /// <summary>
    /// Any mode other than Evolutionary takes the linear path; rejecting MaxKg below MinKg here
    /// lets later code use Max(MinKg, MaxKg) as the upper bound.
    /// </summary>
    public static OptimizeResult Solve(AnimalInput animal, IReadOnlyList<OptimizeIngredient> ingredients, IReadOnlyList<NutrientLimit> limits, OptimizeMode mode)
    {
        if (ingredients.Count == 0) return new OptimizeResult { Message = "请先添加原料。" };
        foreach (var ingredient in ingredients)
            if (ingredient.MaxKg < ingredient.MinKg) return new OptimizeResult { Message = ingredient.Profile.Name + " 的上限小于下限。" };
        return mode != OptimizeMode.Evolutionary ? SolveLinear(animal, ingredients, limits) : SolveEvolutionary(animal, ingredients, limits);
    }

    /// <summary>
    /// Each key here has a matching case in SolveOnce's switch; limits on other keys never reach
    /// the LP and are only named in the message.
    /// </summary>
    public static bool SupportsLinear(string key) => key is "cost" or "salt" or "dcad" or "vita" or "vitd" or "vite" or
        "dm_pct" or "cp_pct" or "rdp_kg" or "rup_kg" or "tdn_kg" or "biotin" or
        "dmi" or "fat" or "ndf" or "nem" or "neg" or "ash" or
        "dmi_pct_bw" or "forage_pct" or "forage_ndf" or "starch_pct" or "forage_dm" or
        "rdp_of_cp" or "starch_kg" or "cp_kg" or "sugar" or "pendf" or "vitb1" or
        "rdp_pct" or "soluble" or "tdn_pct" or "me_conc" or "ph" or "me" or "fe" or "se" or
        "ca" or "na" or "cl" or "mg" or "co" or "cu" or "zn" or "mn" or "nem_conc" or "neg_conc" or
        "total_mp" or "monensin" or "i" or "k" or "p" or "s";

    /// <summary>按放松顺序逐层去掉约束，直到线性规划有解；再计算影子价格与机会成本。</summary>
    private static OptimizeResult SolveLinear(AnimalInput animal, IReadOnlyList<OptimizeIngredient> ingredients,
        IReadOnlyList<NutrientLimit> limits)
    {
        // Only limits with at least one bound matter; unsupported ones are collected for the
        // message.
        var bounded = limits.Where(l => l.Min.HasValue || l.Max.HasValue).ToList();
        var unsupported = bounded.Where(l => !SupportsLinear(l.Key)).Select(Display).Distinct().ToList();
        LinearProgram.Result? result = null;
        List<NutrientLimit> active = [];
        var relaxed = new List<string>();
        // At level L only limits with RelaxOrder > L stay: orders 1, 2 and 3 are all kept at level
        // 0, level 1 drops order 1, level 2 drops order 2. RelaxOrder 0 or less is never enforced
        // and is listed as relaxed whenever a plan is found.
        for (var level = 0; level <= 9; level++)
        {
            active = bounded.Where(l => SupportsLinear(l.Key) && l.RelaxOrder > level).ToList();
            var attempt = SolveOnce(ingredients, active, animal.BodyWeight);
            if (!attempt.Feasible) continue;
            result = attempt;
            relaxed = bounded.Where(l => SupportsLinear(l.Key) && l.RelaxOrder <= level).Select(Display).Distinct().ToList();
            break;
        }
        // result stays null only when level 9 was still infeasible.
        if (result == null || !result.Feasible) return new OptimizeResult { Message = InfeasibleAdvice(ingredients, bounded, animal.BodyWeight) };

        var x = result.X;
        var cost = CostOf(ingredients, x);
        var shadow = new Dictionary<string, double>();
        // Shadow prices are estimated only for limits enforced in the winning solve; a key whose
        // tightened solve is infeasible is left out.
        foreach (var limit in active)
        {
            var value = Shadow(ingredients, active, cost, limit, animal.BodyWeight);
            if (value.HasValue && !double.IsNaN(value.Value)) shadow[limit.Key] = value.Value;
        }
        var opportunity = new double[ingredients.Count];
        // Each ingredient costs up to two extra LP solves; NaN marks one that could not be forced
        // higher.
        for (var i = 0; i < ingredients.Count; i++) opportunity[i] = Opportunity(ingredients, active, x, cost, i, animal.BodyWeight);

        var parts = new List<string> { "线性规划已得到当前约束下的最低成本配方。" };
        if (relaxed.Count > 0) parts.Add("下列约束在现有原料下无法同时满足，本次没有强制：" + string.Join("、", relaxed) + "。");
        if (unsupported.Count > 0) parts.Add("预估增重、氨基酸等非线性指标没有进入线性规划。若要直接惩罚这些差额，请改用演化计算。");
        return new OptimizeResult
        {
            Success = true,
            Message = string.Join(Environment.NewLine, parts),
            AsFedKg = x,
            Cost = cost,
            Opportunity = opportunity,
            Shadow = shadow,
            Relaxed = relaxed
        };
    }

    /// <summary>
    /// Success is always reported on this path; the message says whether the final penalty fell
    /// below 0.02, and Relaxed stays empty.
    /// </summary>
    private static OptimizeResult SolveEvolutionary(AnimalInput animal, IReadOnlyList<OptimizeIngredient> ingredients, IReadOnlyList<NutrientLimit> limits)
    {
        var n = ingredients.Count;
        // Same bounds as SolveOnce: lower at least 0, upper at least the lower input.
        var lb = ingredients.Select(i => Math.Max(0, i.MinKg)).ToArray();
        var ub = ingredients.Select(i => Math.Max(i.MinKg, i.MaxKg)).ToArray();
        // A fixed seed makes identical inputs give identical plans.
        var rng = new Random(20260321);
        // Five members per ingredient held to 20–48: 3 ingredients give 20, 6 give 30, 10 or more
        // give 48.
        var size = Math.Clamp(n * 5, 20, 48);
        var pop = new double[size][];
        // Seeds are the current amounts clipped into bounds, a greedy dry-matter fill, and uniform
        // random points.
        pop[0] = Project(ingredients.Select(i => i.CurrentKg).ToArray(), lb, ub);
        pop[1] = Greedy(animal, ingredients, lb, ub);
        for (var i = 2; i < size; i++)
        {
            var point = new double[n];
            for (var k = 0; k < n; k++) point[k] = lb[k] + rng.NextDouble() * (ub[k] - lb[k]);
            pop[i] = point;
        }
        // Each unit of penalty weighs 8000 in cost terms, so meeting limits outweighs saving
        // money.
        double Fitness(double[] gene) => CostOf(ingredients, gene) + 8000 * Penalty(animal, ingredients, limits, gene);
        var values = pop.Select(Fitness).ToArray();
        // best is the index of the lowest fitness, the earlier one on ties.
        var best = Enumerable.Range(1, size - 1).Aggregate(0, (a, b) => values[b] < values[a] ? b : a);
        const int generations = 70;
        // Each generation scores every member once, so 30 members give 2100 EvaluateDiet runs over
        // 70 generations.
        for (var iter = 0; iter < generations; iter++)
        {
            for (var i = 0; i < size; i++)
            {
                int a = rng.Next(size), b = rng.Next(size), c = rng.Next(size);
                var candidate = new double[n];
                var forced = rng.Next(n);
                // This is differential evolution with scale 0.65 and crossover 0.9. The index
                // `forced` makes at least one component come from the mutant, so a candidate is
                // never a plain copy of pop[i].
                for (var k = 0; k < n; k++) candidate[k] = rng.NextDouble() < 0.9 || k == forced ? Math.Clamp(pop[a][k] + 0.65 * (pop[b][k] - pop[c][k]), lb[k], ub[k]) : pop[i][k];
                var cv = Fitness(candidate);
                // A candidate replaces only its own slot and only when no worse, so values never
                // rise and best always points at the lowest value.
                if (cv <= values[i]) { pop[i] = candidate; values[i] = cv; if (cv < values[best]) best = i; }
            }
        }
        var x = pop[best];
        var penalty = Penalty(animal, ingredients, limits, x);
        // Sensitivities here come from short local searches instead of LP re-solves.
        var local = LocalSensitivity(animal, ingredients, limits, x);
        return new OptimizeResult
        {
            Success = true,
            Message = string.Join(Environment.NewLine, new[] { penalty < 0.02 ? "演化计算已找到满足当前上下限的配方。" : "演化计算结束，但仍有营养素超出上下限。可以放宽约束、提高原料上限，或改用线性规划查看被放开的约束。" }),
            AsFedKg = x,
            Cost = CostOf(ingredients, x),
            Opportunity = local.Opportunity,
            Shadow = local.Shadow
        };
    }

    /// <summary>
    /// Fills predicted dry matter intake by buying the cheapest dry matter first. Ingredients sort
    /// by price per kg DM: price 2 at 50% DM costs 4 and price 3 at 90% about 3.33, so the second
    /// is filled first, each up to its upper bound or the remaining gap. Zero-DM ingredients sort
    /// last and are skipped.
    /// </summary>
    private static double[] Greedy(AnimalInput animal, IReadOnlyList<OptimizeIngredient> ingredients, double[] lb, double[] ub)
    {
        var target = NutritionEngine.Predict(animal).PredictedDmiKg;
        var gene = (double[])lb.Clone();
        var dm = ingredients.Select((item, i) => gene[i] * item.Profile.DmPercent / 100).Sum();
        foreach (var index in Enumerable.Range(0, ingredients.Count).OrderBy(i => ingredients[i].Profile.DmPercent <= 0 ? double.MaxValue : ingredients[i].Profile.Price / (ingredients[i].Profile.DmPercent / 100)).ToList())
        {
            if (dm >= target) break;
            var d = ingredients[index].Profile.DmPercent / 100;
            if (d <= 0) continue;
            var add = Math.Min(ub[index] - gene[index], (target - dm) / d);
            gene[index] += add;
            dm += add * d;
        }
        return gene;
    }

    private static double Fitness(AnimalInput animal, IReadOnlyList<OptimizeIngredient> ingredients, IReadOnlyList<NutrientLimit> limits, double[] gene) =>
        CostOf(ingredients, gene) + 8000 * Penalty(animal, ingredients, limits, gene);

    /// <summary>
    /// Sums relative misses over limits that have a matching evaluated row, dividing by max(0.25,
    /// |bound|): min 12 with value 11 adds about 0.083, which the 8000 weight turns into about 667.
    /// Limits without a row add nothing.
    /// </summary>
    private static double Penalty(AnimalInput animal, IReadOnlyList<OptimizeIngredient> ingredients, IReadOnlyList<NutrientLimit> limits, double[] gene)
    {
        var diet = new List<FeedAmount>();
        // Composites are expanded to their parts before evaluation, as RowUnit does on the LP
        // side.
        for (var i = 0; i < ingredients.Count; i++) diet.AddRange(ingredients[i].Expand(gene[i]));
        var rows = NutritionEngine.EvaluateDiet(animal, diet);
        var total = 0.0;
        foreach (var limit in limits)
        {
            var row = rows.FirstOrDefault(r => r.Key == limit.Key);
            if (row == null) continue;
            if (limit.Min is { } min && row.Current < min) total += (min - row.Current) / Math.Max(0.25, Math.Abs(min));
            if (limit.Max is { } max && row.Current > max) total += (row.Current - max) / Math.Max(0.25, Math.Abs(max));
        }
        return total;
    }

    /// <summary>
    /// Builds and solves one LP with one variable per ingredient in kg as fed; an infeasible or
    /// unbounded result is returned as is, otherwise x in kg with its full cost.
    /// </summary>
    private static LinearProgram.Result SolveOnce(IReadOnlyList<OptimizeIngredient> ingredients, IReadOnlyList<NutrientLimit> limits, double bodyWeight, int? forceIndex = null)
    {
        var n = ingredients.Count;
        var lb = ingredients.Select(i => Math.Max(0, i.MinKg)).ToArray();
        var ub = ingredients.Select(i => Math.Max(i.MinKg, i.MaxKg)).ToArray();
        if (forceIndex is { } forced) lb[forced] = Math.Min(ub[forced], lb[forced]);
        // units[i] holds ingredient i's contribution per kg as fed, which keeps every row below
        // linear in x.
        var units = ingredients.Select(RowUnit).ToArray();
        var rows = new List<double[]>();
        var rhs = new List<double>();
        var sense = new List<int>();
        void Append(NutrientLimit limit)
        {
            void Push(Func<Unit, double> coef, double b, int direction)
            {
                var row = new double[n];
                for (var i = 0; i < n; i++) row[i] = coef(units[i]);
                rows.Add(row);
                rhs.Add(b);
                sense.Add(direction);
            }
            // Total amount: Σ coef·x ≥ min and ≤ max.
            void Absolute(Func<Unit, double> coef)
            {
                if (limit.Min is { } min) Push(coef, min, 1);
                if (limit.Max is { } max) Push(coef, max, -1);
            }
            // Percent of dry matter, made linear by multiplying through by total DM: cp_pct min 14
            // becomes Σ (Cp − 0.14·Dm)·x ≥ 0.
            void Percent(Func<Unit, double> kg)
            {
                if (limit.Min is { } min) Push(u => kg(u) - min / 100 * u.Dm, 0, 1);
                if (limit.Max is { } max) Push(u => kg(u) - max / 100 * u.Dm, 0, -1);
            }
            // Amount per kg of dry matter, made linear the same way without the /100.
            void Density(Func<Unit, double> amount)
            {
                if (limit.Min is { } min) Push(u => amount(u) - min * u.Dm, 0, 1);
                if (limit.Max is { } max) Push(u => amount(u) - max * u.Dm, 0, -1);
            }
            switch (limit.Key)
            {
                case "cost":
                    Absolute(u => u.Price);
                    break;
                case "dm_pct":
                    // DM as a share of total as-fed kg, whose coefficient per kg is 1, hence Dm −
                    // min/100.
                    if (limit.Min is { } dmMin) Push(u => u.Dm - dmMin / 100, 0, 1);
                    if (limit.Max is { } dmMax) Push(u => u.Dm - dmMax / 100, 0, -1);
                    break;
                case "dmi":
                    Absolute(u => u.Dm);
                    break;
                case "dmi_pct_bw":
                    // Body weight is fixed for the run, so DM·100/BW stays linear; no weight gives
                    // 0, as in the evaluation.
                    Absolute(u => bodyWeight > 0 ? u.Dm * 100 / bodyWeight : 0);
                    break;
                case "forage_dm":
                    Absolute(u => u.ForageDm);
                    break;
                case "forage_pct":
                    Percent(u => u.ForageDm);
                    break;
                case "cp_kg":
                    Absolute(u => u.Cp);
                    break;
                case "cp_pct":
                    Percent(u => u.Cp);
                    break;
                case "rdp_kg":
                    Absolute(u => u.Rdp);
                    break;
                case "rdp_pct":
                    Percent(u => u.Rdp);
                    break;
                case "rdp_of_cp":
                    // Share of crude protein that is RDP, made linear over CP instead of DM.
                    if (limit.Min is { } rmin) Push(u => u.Rdp - rmin / 100 * u.Cp, 0, 1);
                    if (limit.Max is { } rmax) Push(u => u.Rdp - rmax / 100 * u.Cp, 0, -1);
                    break;
                case "soluble":
                    Percent(u => u.Soluble);
                    break;
                case "rup_kg":
                    Absolute(u => u.Rup);
                    break;
                case "fat":
                    Percent(u => u.Fat);
                    break;
                case "starch_kg":
                    Absolute(u => u.Starch);
                    break;
                case "starch_pct":
                    Percent(u => u.Starch);
                    break;
                case "sugar":
                    Percent(u => u.Sugar);
                    break;
                case "ndf":
                    Percent(u => u.Ndf);
                    break;
                case "forage_ndf":
                    Percent(u => u.ForageNdf);
                    break;
                case "pendf":
                    Percent(u => u.PeNdf);
                    break;
                case "ph":
                    // Rearranged form of 6.49 + (peNDF − 1.2·starch − 0.6·sugar)/DM against the
                    // bound, multiplied through by DM, which holds while total DM is positive.
                    if (limit.Min is { } phMin) Push(u => (6.49 - phMin) * u.Dm + u.PeNdf - 1.2 * u.Starch - 0.6 * u.Sugar, 0, 1);
                    if (limit.Max is { } phMax) Push(u => (6.49 - phMax) * u.Dm + u.PeNdf - 1.2 * u.Starch - 0.6 * u.Sugar, 0, -1);
                    break;
                case "tdn_pct":
                    Percent(u => u.Tdn);
                    break;
                case "tdn_kg":
                    Absolute(u => u.Tdn);
                    break;
                case "me":
                    Absolute(u => u.Me);
                    break;
                case "me_conc":
                    Density(u => u.Me);
                    break;
                case "nem":
                    Absolute(u => u.Nem);
                    break;
                case "nem_conc":
                    Density(u => u.Nem);
                    break;
                case "neg":
                    Absolute(u => u.Neg);
                    break;
                case "neg_conc":
                    Density(u => u.Neg);
                    break;
                case "total_mp":
                    // Both expressions get the same bound, so a minimum must be reached by the
                    // smaller one and a maximum kept by the larger.
                    if (limit.Min is { } min)
                    {
                        Push(u => 83.2 * u.Tdn + 800 * u.Rup, min, 1);
                        Push(u => 542.372881 * u.Rdp + 800 * u.Rup, min, 1);
                    }
                    if (limit.Max is { } max)
                    {
                        Push(u => 83.2 * u.Tdn + 800 * u.Rup, max, -1);
                        Push(u => 542.372881 * u.Rdp + 800 * u.Rup, max, -1);
                    }
                    break;
                case "ash":
                    Percent(u => u.Ash);
                    break;
                case "salt":
                    Percent(u => u.Salt);
                    break;
                case "ca":
                    Absolute(u => u.CaG);
                    break;
                case "p":
                    Absolute(u => u.PG);
                    break;
                case "na":
                    Percent(u => u.Na);
                    break;
                case "cl":
                    Percent(u => u.Cl);
                    break;
                case "s":
                    Percent(u => u.S);
                    break;
                case "k":
                    Percent(u => u.K);
                    break;
                case "mg":
                    Percent(u => u.Mg);
                    break;
                case "dcad":
                    // DCAD per kg of dry matter, made linear over DM.
                    if (limit.Min is { } dcMin) Push(u => Dcad(u) - dcMin * u.Dm, 0, 1);
                    if (limit.Max is { } dcMax) Push(u => Dcad(u) - dcMax * u.Dm, 0, -1);
                    break;
                case "co":
                    Density(u => u.Co);
                    break;
                case "cu":
                    Density(u => u.Cu);
                    break;
                case "fe":
                    Density(u => u.Fe);
                    break;
                case "zn":
                    Density(u => u.Zn);
                    break;
                case "mn":
                    Density(u => u.Mn);
                    break;
                case "i":
                    Density(u => u.Iodine);
                    break;
                case "se":
                    Density(u => u.Se);
                    break;
                case "vita":
                    Absolute(u => u.VitA);
                    break;
                case "vitd":
                    Absolute(u => u.VitD);
                    break;
                case "vite":
                    Absolute(u => u.VitE);
                    break;
                case "vitb1":
                    Absolute(u => u.VitB1);
                    break;
                case "biotin":
                    Absolute(u => u.Biotin);
                    break;
                case "monensin":
                    Absolute(u => u.Monensin);
                    break;
            }
        }
        // Each limit adds zero, one or two rows depending on which of Min and Max it has.
        foreach (var limit in limits) Append(limit);
        // One upper-bound row per ingredient: x_i ≤ ub, which the shift below turns into
        // y_i ≤ ub − lb. The lower bound needs no row because it is already folded into the shift.
        for (var i = 0; i < n; i++)
        {
            var row = new double[n];
            row[i] = 1;
            rows.Add(row);
            rhs.Add(ub[i]);
            sense.Add(-1);
        }

        // Substituting x = lb + y makes Minimize's y ≥ 0 mean x ≥ lb; each rhs loses row·lb.
        // Example: row [0.1, 0.2], rhs 2 and lb [1, 0] give 1.9, and ingredient 0's upper row with
        // ub 5 gives 4.
        var shiftedRhs = new double[rows.Count];
        var matrix = new double[rows.Count, n];
        for (var r = 0; r < rows.Count; r++)
        {
            var value = rhs[r];
            for (var c = 0; c < n; c++)
            {
                matrix[r, c] = rows[r][c];
                value -= rows[r][c] * lb[c];
            }
            shiftedRhs[r] = value;
        }
        // The LP objective leaves out the constant price·lb term, so the cost is recomputed from
        // the full x below.
        var result = LinearProgram.Minimize(units.Select(u => u.Price).ToArray(), matrix, shiftedRhs, sense.ToArray());
        if (!result.Feasible) return result;
        var x = new double[n];
        // Shifted back to kg and clamped into bounds against round-off.
        for (var i = 0; i < n; i++) x[i] = Math.Clamp(lb[i] + result.X[i], lb[i], ub[i]);
        return new LinearProgram.Result
        {
            Feasible = true,
            X = x,
            Objective = CostOf(ingredients, x),
            Message = result.Message,
            Pivots = result.Pivots
        };
    }

    /// <summary>收紧一个约束后重新求解，以成本差分估算该约束的影子价格。</summary>
    private static double? Shadow(IReadOnlyList<OptimizeIngredient> ingredients, List<NutrientLimit> active,
        double cost, NutrientLimit limit, double bodyWeight)
    {
        // Tightens by Delta: a minimum rises, pulling the maximum up if needed, or a max-only
        // limit's maximum falls but not below 0. Example: cp_kg min 1.2 becomes 1.3, and a cost
        // rise from 250 to 252 gives 20 per kg. null when there is no bound or the tightened LP is
        // infeasible; magnitudes under 0.0001 become 0.
        var delta = Delta(limit.Key);
        var min = limit.Min;
        var max = limit.Max;
        if (min.HasValue)
        {
            min += delta;
            if (max < min) max = min;
        }
        else if (max.HasValue) max = Math.Max(limit.Min ?? 0, max.Value - delta);
        else return null;
        var changed = Clone(active, limit.Key, min, max);
        var attempt = SolveOnce(ingredients, changed, bodyWeight);
        if (!attempt.Feasible) return null;
        var value = (attempt.Objective - cost) / delta;
        return Math.Abs(value) < 0.0001 ? 0 : value;
    }

    /// <summary>强制增加一种原料用量后重新求解，以成本差分估算其机会成本。</summary>
    private static double Opportunity(IReadOnlyList<OptimizeIngredient> ingredients, List<NutrientLimit> active,
        double[] x, double cost, int index, double bodyWeight)
    {
        // Forces at least x[index] + step kg, trying the full step and then a quarter step; NaN if
        // both are infeasible. Other ingredients keep their original bounds.
        foreach (var step in Steps(ingredients[index]))
        {
            var attempt = SolveOnce(ShiftIngredient(ingredients, x, index, step), active, bodyWeight);
            if (!attempt.Feasible) continue;
            var value = (attempt.Objective - cost) / step;
            return Math.Abs(value) < 0.0001 ? 0 : value;
        }
        return double.NaN;
    }

    /// <summary>
    /// Evolutionary counterpart of Shadow and Opportunity: each perturbed problem is re-optimized
    /// by a short Search from the current plan, and a value is kept only when MoneyChange accepts
    /// it.
    /// </summary>
    private static (double[] Opportunity, Dictionary<string, double> Shadow) LocalSensitivity(
        AnimalInput animal, IReadOnlyList<OptimizeIngredient> ingredients,
        IReadOnlyList<NutrientLimit> limits, double[] x)
    {
        var baseCost = CostOf(ingredients, x);
        var basePenalty = Penalty(animal, ingredients, limits, x);
        var opportunity = new double[ingredients.Count];
        for (var i = 0; i < ingredients.Count; i++)
        {
            opportunity[i] = double.NaN;
            foreach (var step in Steps(ingredients[i]))
            {
                var changed = ShiftIngredient(ingredients, x, i, step);
                // The start already carries the extra amount; Search clamps it into the shifted
                // bounds.
                var start = (double[])x.Clone();
                start[i] += step;
                var refined = Search(animal, changed, limits, start, 16, 12);
                var value = MoneyChange(baseCost, basePenalty, CostOf(changed, refined), Penalty(animal, changed, limits, refined), step);
                if (double.IsNaN(value)) continue;
                opportunity[i] = value;
                break;
            }
        }
        var shadow = new Dictionary<string, double>();
        // Unlike the LP path, every bounded limit is probed, including keys the LP does not
        // support.
        foreach (var limit in limits.Where(l => l.Min.HasValue || l.Max.HasValue))
        {
            var delta = Delta(limit.Key);
            var min = limit.Min;
            var max = limit.Max;
            if (min.HasValue)
            {
                min += delta;
                if (max < min) max = min;
            }
            else if (max.HasValue) max = Math.Max(limit.Min ?? 0, max.Value - delta);
            else continue;
            var changed = limits.Select(l => l.Key == limit.Key ? new NutrientLimit
            {
                Key = l.Key,
                Name = l.Name,
                Min = min,
                Max = max,
                RelaxOrder = l.RelaxOrder
            } : l).ToList();
            var refined = Search(animal, ingredients, changed, x, 16, 12);
            var value = MoneyChange(baseCost, basePenalty, CostOf(ingredients, refined), Penalty(animal, ingredients, changed, refined), delta);
            if (!double.IsNaN(value)) shadow[limit.Key] = value;
        }
        return (opportunity, shadow);
    }

    private static double MoneyChange(double baseCost, double basePenalty, double newCost, double newPenalty, double delta)
    {
        // NaN when the perturbed plan misses limits clearly more than the base (penalty up by over
        // 0.02), so only plans of similar fit are priced; small magnitudes become 0.
        if (newPenalty > basePenalty + 0.02) return double.NaN;
        var value = (newCost - baseCost) / delta;
        return Math.Abs(value) < 0.0001 ? 0 : value;
    }

    private static double Score(AnimalInput animal, IReadOnlyList<OptimizeIngredient> ingredients,
        IReadOnlyList<NutrientLimit> limits, double[] gene) =>
        CostOf(ingredients, gene) + 8000 * Penalty(animal, ingredients, limits, gene);

    /// <summary>以给定起点做小规模差分演化，目标为成本加约束惩罚。</summary>
    private static double[] Search(AnimalInput animal, IReadOnlyList<OptimizeIngredient> ingredients,
        IReadOnlyList<NutrientLimit> limits, double[] seed, int generations, int population)
    {
        // Short differential evolution around seed with the same fixed random seed, so each call
        // is reproducible. The population is held to 6–24, and callers pass 12 members and 16
        // generations.
        var n = ingredients.Count;
        var lb = ingredients.Select(i => Math.Max(0, i.MinKg)).ToArray();
        var ub = ingredients.Select(i => Math.Max(i.MinKg, i.MaxKg)).ToArray();
        var rng = new Random(20260321);
        var size = Math.Clamp(population, 6, 24);
        var pop = new double[size][];
        pop[0] = Project(seed, lb, ub);
        for (var i = 1; i < size; i++)
        {
            var point = (double[])pop[0].Clone();
            var component = rng.Next(n);
            // (rand − 0.5)·0.4 spans ±0.2 of max(0.2, ub − lb), so a 10 kg range allows ±2 kg on
            // one random component.
            point[component] = Math.Clamp(point[component] + (rng.NextDouble() - 0.5) * Math.Max(0.2, ub[component] - lb[component]) * 0.4, lb[component], ub[component]);
            pop[i] = point;
        }
        double Val(double[] gene) => Score(animal, ingredients, limits, gene);
        var values = pop.Select(Val).ToArray();
        var best = Enumerable.Range(1, size - 1).Aggregate(0, (a, b) => values[b] < values[a] ? b : a);
        for (var iter = 0; iter < generations; iter++)
        {
            for (var i = 0; i < size; i++)
            {
                int a = rng.Next(size), b = rng.Next(size), c = rng.Next(size);
                var candidate = new double[n];
                var forced = rng.Next(n);
                for (var k = 0; k < n; k++)
                    candidate[k] = rng.NextDouble() < 0.9 || k == forced
                        ? Math.Clamp(pop[a][k] + 0.65 * (pop[b][k] - pop[c][k]), lb[k], ub[k])
                        : pop[i][k];
                var value = Val(candidate);
                if (value <= values[i]) { pop[i] = candidate; values[i] = value; if (value < values[best]) best = i; }
            }
        }
        return pop[best];
    }

    private static List<OptimizeIngredient> ShiftIngredient(IReadOnlyList<OptimizeIngredient> ingredients,
        double[] x, int index, double delta)
    {
        // Only the ingredient at index gets a raised minimum, with its maximum lifted to match;
        // the others keep their original bounds, not their current amounts.
        var forcedMin = x[index] + delta;
        return ingredients.Select((ingredient, i) =>
        {
            var min = i == index ? Math.Max(ingredient.MinKg, forcedMin) : ingredient.MinKg;
            var max = Math.Max(ingredient.MaxKg, min);
            return new OptimizeIngredient
            {
                Key = ingredient.Key,
                Profile = ingredient.Profile,
                Parts = ingredient.Parts,
                MinKg = min,
                MaxKg = max,
                CurrentKg = ingredient.CurrentKg
            };
        }).ToList();
    }

    /// <summary>
    /// Probe size in kg: 0.02 for mineral and additive families, 0.4 otherwise.
    /// </summary>
    private static double Step(OptimizeIngredient item) =>
        Catalogs.Family(item.Profile.Category) is FeedCategory.Mineral or FeedCategory.Additive ? 0.02 : 0.4;

    /// <summary>
    /// A quarter step is offered only when it is at least 0.01: 0.4 yields 0.4 then 0.1, while 0.02
    /// yields only 0.02.
    /// </summary>
    private static IEnumerable<double> Steps(OptimizeIngredient item)
    {
        var step = Step(item);
        yield return step;
        if (step / 4 >= 0.01) yield return step / 4;
    }

    /// <summary>
    /// Returns a new list where the limit with this key gets the new bounds; the original limit
    /// objects are not changed.
    /// </summary>
    private static List<NutrientLimit> Clone(List<NutrientLimit> active, string key, double? min, double? max) =>
        active.Select(l => l.Key == key ? new NutrientLimit
        {
            Key = l.Key,
            Name = l.Name,
            Min = min,
            Max = max,
            RelaxOrder = l.RelaxOrder
        } : l).ToList();

    /// <summary>
    /// Perturbation per key in that key's units; shadow prices are cost change divided by this
    /// value.
    /// </summary>
    private static double Delta(string key) => key switch
    {
        "dmi" or "cp_kg" or "rdp_kg" or "rup_kg" or "tdn_kg" or "forage_dm" or "starch_kg" => 0.1,
        "ph" => 0.05,
        "ca" or "p" => 1.0,
        "nem" or "neg" or "me" or "me_conc" or "nem_conc" or "neg_conc" => 0.1,
        "total_mp" => 10.0,
        "cost" => 1.0,
        "co" or "se" or "i" => 0.05,
        _ => 0.25
    };

    /// <summary>
    /// Price is per kg as fed and x is kg as fed; x needs at least one entry per ingredient.
    /// </summary>
    private static double CostOf(IReadOnlyList<OptimizeIngredient> ingredients, double[] x)
    {
        double total = 0;
        for (var i = 0; i < ingredients.Count; i++) total += ingredients[i].Profile.Price * x[i];
        return total;
    }

    /// <summary>
    /// Contributions of one kg as fed to each linear quantity; multiplying by kg and summing gives
    /// the diet totals the LP rows use.
    /// </summary>
    private sealed class Unit
    {
        public double Dm, Price, ForageDm, Cp, Rdp, Rup, Soluble, Fat, Starch, Sugar, Ndf, ForageNdf, PeNdf;
        public double Ash, Salt, Tdn, Me, Nem, Neg, CaG, PG, Na, Cl, S, K, Mg;
        public double Co, Cu, Fe, Zn, Mn, Iodine, Se, VitA, VitD, VitE, VitB1, Biotin, Monensin;

        /// <summary>
        /// Adds scale times other's contributions, used to build a composite from its parts.
        /// </summary>
        public void Accumulate(Unit other, double scale)
        {
            Dm += other.Dm * scale; Price += other.Price * scale; ForageDm += other.ForageDm * scale;
            Cp += other.Cp * scale; Rdp += other.Rdp * scale; Rup += other.Rup * scale;
            Soluble += other.Soluble * scale; Fat += other.Fat * scale; Starch += other.Starch * scale;
            Sugar += other.Sugar * scale; Ndf += other.Ndf * scale; ForageNdf += other.ForageNdf * scale;
            PeNdf += other.PeNdf * scale; Ash += other.Ash * scale; Salt += other.Salt * scale;
            Tdn += other.Tdn * scale; Me += other.Me * scale; Nem += other.Nem * scale; Neg += other.Neg * scale;
            CaG += other.CaG * scale; PG += other.PG * scale; Na += other.Na * scale; Cl += other.Cl * scale;
            S += other.S * scale; K += other.K * scale; Mg += other.Mg * scale; Co += other.Co * scale;
            Cu += other.Cu * scale; Fe += other.Fe * scale; Zn += other.Zn * scale; Mn += other.Mn * scale;
            Iodine += other.Iodine * scale; Se += other.Se * scale; VitA += other.VitA * scale; VitD += other.VitD * scale;
            VitE += other.VitE * scale; VitB1 += other.VitB1 * scale; Biotin += other.Biotin * scale; Monensin += other.Monensin * scale;
        }

        /// <summary>
        /// Percent-of-DM values become amounts per kg as fed via dm · value/100. Example: DM 88%,
        /// CP 10% and RDP 60% of CP give Dm 0.88, Cp 0.088, Rdp 0.0528 and Rup 0.0352; Rup never
        /// goes negative and Pef is clamped to 0–1.
        /// </summary>
        public static Unit From(IngredientProfile p)
        {
            var dm = p.DmPercent / 100;
            var energy = Energy.FromTdn(p.Tdn);
            var cp = dm * p.Cp / 100;
            var rdp = cp * p.RdpOfCp / 100;
            return new Unit
            {
                Dm = dm, Price = p.Price, ForageDm = dm * p.ForageFraction, Cp = cp,
                Rdp = rdp, Rup = Math.Max(0, cp - rdp), Soluble = dm * p.SolubleCp / 100,
                Fat = dm * p.Fat / 100, Starch = dm * p.Starch / 100, Sugar = dm * p.Sugar / 100,
                Ndf = dm * p.Ndf / 100, ForageNdf = dm * p.ForageNdfEffective / 100,
                PeNdf = dm * p.Ndf / 100 * Math.Clamp(p.Pef, 0, 1), Ash = dm * p.Ash / 100,
                Salt = dm * p.Salt / 100, Tdn = dm * p.Tdn / 100, Me = dm * energy.Me,
                Nem = dm * energy.Nem, Neg = dm * energy.Neg, CaG = dm * p.Ca * 10, PG = dm * p.P * 10,
                Na = dm * p.Na / 100, Cl = dm * p.Cl / 100, S = dm * p.S / 100, K = dm * p.K / 100,
                Mg = dm * p.Mg / 100, Co = dm * p.Co, Cu = dm * p.Cu, Fe = dm * p.Fe, Zn = dm * p.Zn,
                Mn = dm * p.Mn, Iodine = dm * p.Iodine, Se = dm * p.Se, VitA = dm * p.VitA, VitD = dm * p.VitD,
                VitE = dm * p.VitE, VitB1 = dm * p.VitB1, Biotin = dm * p.Biotin, Monensin = dm * p.Monensin
            };
        }
    }

    private static Unit RowUnit(OptimizeIngredient item)
    {
        // A composite's coefficients are its parts' coefficients weighted by each part's kg per kg
        // of composite, matching Expand.
        if (item.Parts is not { Count: > 0 }) return Unit.From(item.Profile);
        var total = new Unit();
        foreach (var (profile, kg) in item.Parts) total.Accumulate(Unit.From(profile), kg);
        return total;
    }

    private static double[] Project(double[] value, double[] lb, double[] ub)
    {
        // Clamps each entry into [lb, ub] in a new array.
        var next = new double[value.Length];
        for (var i = 0; i < value.Length; i++) next[i] = Math.Clamp(value[i], lb[i], ub[i]);
        return next;
    }

    private static string InfeasibleAdvice(IReadOnlyList<OptimizeIngredient> ingredients, List<NutrientLimit> bounded, double bodyWeight)
    {
        // Diagnoses in three stages: ingredient bounds alone, then one side of one limit dropped
        // at a time, then greedy removal of whole limits for up to 8 passes. Each pass picks the
        // first limit whose removal makes the rest feasible, or else the first remaining.
        var supported = bounded.Where(l => SupportsLinear(l.Key)).ToList();
        // An empty limit list leaves only the ingredient upper-bound rows.
        if (!SolveOnce(ingredients, [], bodyWeight).Feasible)
            return "线性规划没有得到配方。原料上下限本身无法满足，请提高原料上限或下调原料下限。";

        var sideAdvice = new List<string>();
        foreach (var limit in supported)
        {
            if (limit.Min.HasValue && SolveOnce(ingredients, DropSide(supported, limit.Key, dropMin: true), bodyWeight).Feasible) sideAdvice.Add("下调" + Display(limit) + "的下限");
            if (limit.Max.HasValue && SolveOnce(ingredients, DropSide(supported, limit.Key, dropMax: true), bodyWeight).Feasible) sideAdvice.Add("上调" + Display(limit) + "的上限");
        }
        if (sideAdvice.Count > 0)
            return "线性规划没有得到配方。请" + string.Join("，", sideAdvice) + "。";

        var remaining = supported.ToList();
        var relaxed = new List<string>();
        // Each pass removes one limit and stops once the rest is feasible or empty.
        for (var pass = 0; pass < 8 && remaining.Count > 0 && !SolveOnce(ingredients, remaining, bodyWeight).Feasible; pass++)
        {
            var chosen = remaining
                .FirstOrDefault(limit => SolveOnce(ingredients, remaining.Where(l => l.Key != limit.Key).ToList(), bodyWeight).Feasible)
                ?? remaining[0];
            if (chosen.Min.HasValue) relaxed.Add("下调" + Display(chosen) + "的下限");
            if (chosen.Max.HasValue) relaxed.Add("上调" + Display(chosen) + "的上限");
            remaining = remaining.Where(l => l.Key != chosen.Key).ToList();
        }
        return relaxed.Count == 0
            ? "线性规划没有得到配方。请放宽营养素上下限，或提高原料上限。"
            : "线性规划没有得到配方。这些上下限需要一起调整：" + string.Join("，", relaxed) + "。";
    }

    private static List<NutrientLimit> DropSide(List<NutrientLimit> limits, string key, bool dropMin = false, bool dropMax = false)
    {
        // Drops the chosen side of the keyed limit, and the whole limit when neither side remains.
        var changed = new List<NutrientLimit>();
        foreach (var limit in limits)
        {
            if (limit.Key != key) { changed.Add(limit); continue; }
            var min = dropMin ? null : limit.Min;
            var max = dropMax ? null : limit.Max;
            if (min.HasValue || max.HasValue)
                changed.Add(new NutrientLimit { Key = limit.Key, Name = limit.Name, Min = min, Max = max, RelaxOrder = limit.RelaxOrder });
        }
        return changed;
    }

    /// <summary>
    /// Falls back to the key when no name is set.
    /// </summary>
    private static string Display(NutrientLimit limit) => string.IsNullOrWhiteSpace(limit.Name) ? limit.Key : limit.Name;
    private static double Dcad(Unit u) => u.Na * 100 / 0.023 + u.K * 100 / 0.039 - u.Cl * 100 / 0.0355 - u.S * 100 / 0.016;
}
