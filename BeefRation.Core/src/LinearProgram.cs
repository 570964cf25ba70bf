/*
 * Solves a minimization linear program over nonnegative variables with the two-phase tableau
 * simplex method. Minimize first normalizes each constraint row so its right side is nonnegative
 * and its largest coefficient is 1. It then lays out decision, slack, surplus and artificial
 * columns in one dense table, drives the artificial sum to zero in phase one, and swaps in the
 * real costs for phase two. Optimize picks entering and leaving columns and calls Pivot, while
 * SubtractRow makes the objective row agree with the basis before each phase. The answer is read
 * from the basis and rechecked by Violation against the caller's unscaled rows.
 */
namespace BeefRation.Core;

// 两阶段单纯形法求解线性规划。
public static class LinearProgram
{
    /// <summary>
    /// Outcome of Minimize. Fail leaves both flags false and X empty; X is filled on a feasible
    /// result and on the numerical-recheck failure, and Objective is computed from the returned X,
    /// not read from the tableau.
    /// </summary>
    public sealed class Result
    {
        public bool Feasible { get; init; }
        public bool Unbounded { get; init; }
        public double[] X { get; init; } = Array.Empty<double>();
        public double Objective { get; init; }
        public string Message { get; init; } = "";
        /// <summary>
        /// Pivots made before the outcome was decided; Fail reports 0.
        /// </summary>
        public int Pivots { get; init; }
    }

    // minimize cost @ x subject to constraints @ x {<=|=|>=} rhs, x >= 0。
    public static Result Minimize(double[] cost, double[,] constraints, double[] rhs, int[] sense)
    {
        int n = cost.Length;
        // sense uses -1 for <=, 1 for >= and 0 for =, as the switch below and Violation read it;
        // with no rows the matrix width is not checked.
        if (rhs.Length != sense.Length || (rhs.Length > 0 && constraints.GetLength(1) != n))
            return Fail("约束维度不一致。");

        var rows = new List<double[]>();
        var scaledRhs = new List<double>();
        var kindList = new List<int>();
        for (int i = 0; i < rhs.Length; i++)
        {
            // Rows are copied, so flipping and scaling never touch the caller's matrix, which
            // Violation reads later in its original form.
            var row = new double[n];
            for (int j = 0; j < n; j++) row[j] = constraints[i, j];
            double b = rhs[i];
            int kind = sense[i];
            // Negating a row swaps <= and >=, while = stays =. Example: 2x − 4y >= −8 becomes −2x
            // + 4y <= 8.
            if (b < -1e-9) // 反号，保证右端项非负
            {
                for (int j = 0; j < n; j++) row[j] = -row[j];
                b = -b;
                if (kind != 0) kind = -kind;
            }
            // 单位化，避免巨幅系数把浮点误差放大成"不可行"。
            double scale = 0;
            // scale is the row's largest absolute coefficient; continuing the example, scale 4
            // gives −0.5x + y <= 2.
            for (int j = 0; j < n; j++) scale = Math.Max(scale, Math.Abs(row[j]));
            // A near-zero row involves no variable, so it is either dropped or ends the solve; it
            // never reaches the tableau.
            if (scale < 1e-10)
            {
                // 0 = 0 永真；0 [<=|>=] b (b>0) 必然无解。
                if (kind == -1 || b <= 1e-7) continue;
                return Fail("存在无法满足的约束。");
            }
            for (int j = 0; j < n; j++) row[j] /= scale;
            rows.Add(row);
            scaledRhs.Add(b / scale);
            kindList.Add(kind);
        }

        // Every row was dropped: with only x >= 0 left, any negative cost lets its variable grow
        // without limit, otherwise the zero vector is optimal.
        if (rows.Count == 0)
        {
            if (cost.Any(v => v < -1e-9)) return new Result { Unbounded = true, Message = "目标没有下界。" };
            return new Result { Feasible = true, X = new double[n], Objective = 0, Message = "没有有效约束。" };
        }

        int m = rows.Count;
        // slackCount is the number of slack or surplus columns, one per non-equality row.
        // artificialCount is the number of artificial columns, one per >= or = row.
        int slackCount = kindList.Count(s => s != 0);
        int artificialCount = kindList.Count(s => s != -1);
        int slackStart = n;
        int artStart = n + slackCount;
        // Example: n = 2 with kinds [-1, 1, 0] gives slackCount 2, artificialCount 2 and width 6;
        // row 0 gets slack column 2, row 1 surplus column 3 and artificial column 4, row 2
        // artificial column 5.
        int width = n + slackCount + artificialCount;

        // 表格布局：行 0..m-1 是约束，行 m 是目标函数；列 0..n-1 决策变量，width 是右端项。
        var table = new double[m + 1, width + 1];
        // basis[i] is the column basic in row i; starting at the slack for <= rows and the
        // artificial otherwise makes the first tableau canonical.
        var basis = new int[m];
        int slackCursor = slackStart;
        int artCursor = artStart;
        for (int i = 0; i < m; i++)
        {
            for (int j = 0; j < n; j++) table[i, j] = rows[i][j];
            table[i, width] = scaledRhs[i];
            switch (kindList[i])
            {
                case -1: // <= 松弛量
                    table[i, slackCursor] = 1;
                    basis[i] = slackCursor++;
                    break;
                case 1: // >= 剩余量 + 人工变量
                    table[i, slackCursor] = -1;
                    slackCursor++;
                    table[i, artCursor] = 1;
                    basis[i] = artCursor++;
                    break;
                default: // = 人工变量
                    table[i, artCursor] = 1;
                    basis[i] = artCursor++;
                    break;
            }
        }

        // 第一阶段：目标是最小化人工变量之和。
        for (int j = artStart; j < width; j++) table[m, j] = 1;
        // Basic artificials cost 1, so their rows are subtracted to zero those reduced costs;
        // afterwards table[m, width] holds minus the sum of their right sides, the negated
        // phase-one objective.
        for (int i = 0; i < m; i++)
        {
            if (basis[i] >= artStart) SubtractRow(table, m, i, table[m, basis[i]]);
        }
        if (!Optimize(table, basis, m, artStart, allowArtificial: true, out int pivots1, out bool unbounded1))
        {
            return unbounded1
                ? new Result { Unbounded = true, Message = "第一阶段无界。", Pivots = pivots1 }
                : Fail("单纯形迭代没有收敛。");
        }
        // A remaining artificial sum above 1e-5 means no point meets every row, which is reported
        // as infeasible rather than as a failure.
        if (-table[m, width] > 1e-5)
            return new Result { Feasible = false, Message = "当前原料和上下限找不到可行配方。", Pivots = pivots1 };

        // 剔除人工变量，换上真实目标再迭代一轮。
        for (int j = 0; j <= width; j++) table[m, j] = 0;
        for (int j = 0; j < n; j++) table[m, j] = cost[j];
        // Only basic decision columns carry cost, so only their rows are subtracted; artificials
        // still basic at zero level cost 0 and need nothing.
        for (int i = 0; i < m; i++)
        {
            if (basis[i] < n) SubtractRow(table, m, i, table[m, basis[i]]);
        }
        // With allowArtificial false, no artificial column can enter again.
        if (!Optimize(table, basis, m, artStart, allowArtificial: false, out int pivots2, out bool unbounded2))
        {
            return unbounded2
                ? new Result { Unbounded = true, Message = "成本没有下界，请给原料设置上限。", Pivots = pivots1 + pivots2 }
                : Fail("单纯形迭代没有收敛。");
        }

        var x = new double[n];
        for (int i = 0; i < m; i++)
        {
            // Only rows whose basic column is a decision variable yield values; the rest stay 0,
            // and round-off below 0 is clipped.
            if (basis[i] < n) x[basis[i]] = Math.Max(0, table[i, width]);
        }
        for (int j = 0; j < n; j++)
        {
            if (x[j] < 1e-8) x[j] = 0;
        }

        // 浮点舍入可能让解踩到上下限外一点点：复核后超出 0.005 就当作失败。
        double violation = Violation(constraints, rhs, sense, x);
        // Violation works on the unscaled rows, so 0.005 is measured in the caller's units.
        if (violation > 0.005)
            return new Result { Feasible = false, Message = "线性规划数值不稳定，请放宽个别上下限后重试。", X = x, Pivots = pivots1 + pivots2 };

        double objective = 0;
        for (int j = 0; j < n; j++) objective += cost[j] * x[j];
        return new Result
        {
            Feasible = true,
            X = x,
            Objective = objective,
            Pivots = pivots1 + pivots2,
            Message = "线性规划完成。",
        };
    }

    // 标准单纯形迭代：Bland 规则保证不绕圈，最小比值并列时取序号最小的基变量。
    private static bool Optimize(double[,] table, int[] basis, int m, int artStart, bool allowArtificial, out int pivots, out bool unbounded)
    {
        // limit bounds the entering search: every non-rhs column in phase one, only decision and
        // slack or surplus columns in phase two.
        int width = table.GetLength(1) - 1;
        int limit = allowArtificial ? width : artStart;
        pivots = 0;
        unbounded = false;
        const double eps = 1e-8;
        // Reaching 6000 pivots returns false with unbounded still false, which Minimize reports as
        // non-convergence.
        for (int iteration = 0; iteration < 6000; iteration++)
        {
            // Bland's entering rule: the lowest-index column with reduced cost below −1e-8; none
            // means the basis is optimal.
            int col = -1;
            for (int j = 0; j < limit; j++)
            {
                if (table[m, j] < -eps) { col = j; break; }
            }
            if (col < 0) return true;

            int row = -1;
            double best = double.PositiveInfinity;
            int bestBasis = int.MaxValue;
            // Minimum ratio over entries above 1e-10; ratios within 1e-9 tie and go to the smaller
            // basic column, so ratios 2.0 with basis 5 and 2.0 with basis 3 pick the latter.
            for (int i = 0; i < m; i++)
            {
                double a = table[i, col];
                if (a <= 1e-10) continue;
                double ratio = table[i, width] / a;
                if (ratio < best - 1e-9 || (Math.Abs(ratio - best) <= 1e-9 && basis[i] < bestBasis))
                {
                    best = ratio;
                    row = i;
                    bestBasis = basis[i];
                }
            }
            // No positive entry means the entering variable can rise forever.
            if (row < 0)
            {
                unbounded = true;
                return false;
            }
            Pivot(table, basis, row, col);
            pivots++;
        }
        return false;
    }

    /// <summary>
    /// Scales the pivot row to make the pivot 1, removes the column from every other row including
    /// the objective row, then records the new basic column; width here includes the rhs column.
    /// </summary>
    private static void Pivot(double[,] table, int[] basis, int row, int col)
    {
        int width = table.GetLength(1);
        int rows = table.GetLength(0);
        double p = table[row, col];
        for (int j = 0; j < width; j++) table[row, j] /= p;
        for (int i = 0; i < rows; i++)
        {
            if (i == row) continue;
            double factor = table[i, col];
            if (Math.Abs(factor) < 1e-14) continue;
            for (int j = 0; j < width; j++) table[i, j] -= factor * table[row, j];
        }
        basis[row] = col;
    }

    /// <summary>
    /// Subtracts factor times row source from row target across all columns, right side included.
    /// </summary>
    private static void SubtractRow(double[,] table, int target, int source, double factor)
    {
        if (Math.Abs(factor) < 1e-14) return;
        int width = table.GetLength(1);
        for (int j = 0; j < width; j++) table[target, j] -= factor * table[source, j];
    }

    /// <summary>
    /// Largest miss at x: excess over rhs for &lt;=, shortfall for &gt;=, absolute gap for =; 0
    /// means every row holds.
    /// </summary>
    private static double Violation(double[,] constraints, double[] rhs, int[] sense, double[] x)
    {
        double worst = 0;
        for (int i = 0; i < rhs.Length; i++)
        {
            double left = 0;
            for (int j = 0; j < x.Length; j++) left += constraints[i, j] * x[j];
            double gap = sense[i] switch
            {
                -1 => Math.Max(0, left - rhs[i]),
                1 => Math.Max(0, rhs[i] - left),
                _ => Math.Abs(left - rhs[i]),
            };
            worst = Math.Max(worst, gap);
        }
        return worst;
    }

    private static Result Fail(string message) => new() { Message = message };
}
