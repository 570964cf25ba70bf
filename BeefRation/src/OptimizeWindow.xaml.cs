/*
 * Lets the user set per-feed kilogram bounds and per-nutrient bounds, solve the ration on a
 * background task with RationOptimizer, and compare optimized amounts with current ones side by
 * side. The feed rows line up by index with _ingredients, and the two summary rows are appended
 * after them. Limit text is reduced to a stamp string. The stamp is compared with the one taken at
 * the last successful run, and Adopt stays disabled while they differ. Bounds are snapshotted once
 * from the inputs and again after remembered values are applied, so closing writes back to
 * OptimizeLimitMemory only what changed. Adopting copies amounts and bounds into public properties
 * and closes with DialogResult true.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BeefRation.Core;

namespace BeefRation;

public partial class OptimizeWindow : Window
{
    private readonly AnimalInput _animal;
    /// <summary>
    /// A private copy of the inputs; entry i always matches _feeds[i], because the constructor adds
    /// feed rows in the same order before the summary rows.
    /// </summary>
    private readonly List<OptimizeIngredient> _ingredients;
    private readonly ObservableCollection<OptFeedVm> _feeds = [];
    private readonly ObservableCollection<OptNutrientVm> _nutrients = [];
    private readonly IReadOnlyList<FeedAmount> _compareFeeds;
    private readonly AnimalInput _compareAnimal;
    private readonly OptFeedVm _totalRow;
    private readonly OptFeedVm _costRow;
    /// <summary>
    /// May be null, in which case nothing is applied on open or written on close.
    /// </summary>
    private readonly OptimizeLimitMemory? _limits;
    /// <summary>
    /// Limit texts as built from the inputs, before remembered values are applied; RememberLimits
    /// clears memory when the closing state equals these.
    /// </summary>
    private readonly Dictionary<string, (string min, string max)> _defaultFeeds = new(StringComparer.Ordinal);
    /// <summary>
    /// Limit texts after remembered values were applied; if the closing state equals these, memory
    /// is left untouched.
    /// </summary>
    private readonly Dictionary<string, (string min, string max)> _openedFeeds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string min, string max)> _defaultNutrients = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string min, string max)> _openedNutrients = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays true until a successful run; Adopt_Click refuses while it is set.
    /// </summary>
    private bool _dirty = true;
    private bool _hasResult;
    /// <summary>
    /// Set while the constructor fills the limit columns, so TextChanged raised by that filling is
    /// ignored by LimitTouched.
    /// </summary>
    private bool _suspendLimit;
    /// <summary>
    /// Guards RememberLimits so a window closed before construction finished writes nothing.
    /// </summary>
    private bool _limitsReady;
    /// <summary>
    /// Stamp() of the limits at opening, then of the limits used by each successful run.
    /// </summary>
    private string _limitStamp = "";

    /// <summary>
    /// Fixes which nutrient rows appear and in what order; a key missing from either the baseline
    /// or the limits is skipped.
    /// </summary>
    private static readonly (string key, string label)[] ShownNutrients =
    [
        ("gain_e", "能量支持的预估增重,kg/天"),
        ("gain_mp", "代谢蛋白支持的预估增重,kg/天"),
        ("meat_cost", "预估造肉成本,元/斤"),
        ("dm_pct", "干物质含量,%"),
        ("dmi", "干物质采食量,kg"),
        ("forage_dm", "粗饲料采食量,kg"),
        ("cp_kg", "粗蛋白,kg"),
        ("cp_pct", "粗蛋白,%"),
        ("forage_pct", "粗饲料比例,%"),
        ("ndf", "NDF,%"),
        ("forage_ndf", "粗饲料NDF,%"),
        ("starch_pct", "淀粉,%"),
        ("total_mp", "总代谢蛋白MP,克"),
        ("me", "代谢能ME,Mcal"),
        ("neg_conc", "增重净能NEg,Mcal/kg"),
        ("ca", "钙,克"),
        ("p", "磷,克")
    ];

    private static readonly SolidColorBrush MutedInk = Frozen(122, 130, 120);
    private static readonly SolidColorBrush OkInk = Frozen(47, 92, 64);
    private static readonly SolidColorBrush BadInk = Frozen(180, 59, 50);

    private static readonly Dictionary<string, string> BreedEnglish = new()
    {
        ["西门塔尔"] = "Simmental",
        ["安格斯"] = "Angus",
        ["红安格斯"] = "Red Angus",
        ["海福特"] = "Hereford",
        ["无角海福特"] = "Polled Hereford",
        ["夏洛莱"] = "Charolais",
        ["利木赞"] = "Limousin",
        ["瑞士褐牛"] = "Brown Swiss",
        ["皮埃蒙特"] = "Piedmontese",
        ["杂交牛"] = "Crossbred",
        ["中国黄牛"] = "Chinese Yellow",
        ["牦牛杂交"] = "Yak cross",
        ["荷斯坦牛"] = "Holstein"
    };

    /// <summary>
    /// Empty until a successful run and reset to empty on a failed one; Mins, Maxes and Bounds are
    /// filled only when the result is adopted.
    /// </summary>
    public double[] Amounts { get; private set; } = [];
    public double[] Mins { get; private set; } = [];
    public double[] Maxes { get; private set; } = [];
    public bool Adopted { get; private set; }
    public List<NutrientBoundRecord> Bounds { get; private set; } = [];

    public OptimizeWindow(AnimalInput animal, IReadOnlyList<OptimizeIngredient> ingredients,
        IReadOnlyList<NutrientLimit> limits, IReadOnlyList<NutrientRow> baseline,
        IReadOnlyList<FeedAmount> compareFeeds, AnimalInput compareAnimal,
        OptimizeLimitMemory? remembered = null)
    {
        _animal = animal;
        _ingredients = [.. ingredients];
        _compareFeeds = compareFeeds;
        _compareAnimal = compareAnimal;
        _limits = remembered;
        InitializeComponent();

        // 英文放括号里,没有对应英文就只给中文。
        BreedText.Text = BreedLabel(animal.Breed);
        WeightText.Text = WeightTextOf(animal.StartWeight) + " kg";
        GainText.Text = Num.N(animal.DailyGain, 2) + " kg/d";

        // The remembered limits and totals below change bound text, and that must not count as a
        // user edit.
        _suspendLimit = true;
        for (int i = 0; i < ingredients.Count; i++)
        {
            var ing = ingredients[i];
            _feeds.Add(new OptFeedVm
            {
                Key = ing.Key,
                Name = ing.Profile.Name,
                Dm = Num.N(ing.Profile.DmPercent, 1),
                Price = Num.N(ing.Profile.Price, 3),
                PriceValue = ing.Profile.Price,
                Current = Num.N(ing.CurrentKg, 3),
                CurrentValue = ing.CurrentKg,
                MinText = LimitBox(ing.MinKg),
                MaxText = LimitBox(ing.MaxKg)
            });
        }

        // Summary rows go last so indices 0 to Count-1 stay ingredient rows, which every
        // index-based loop relies on.
        _totalRow = new OptFeedVm { Name = "合计 (kg)", IsSummary = true, EmphasizeCurrent = true };
        _costRow = new OptFeedVm { Name = "成本 (元)", IsSummary = true, EmphasizeCurrent = true };
        _feeds.Add(_totalRow);
        _feeds.Add(_costRow);

        // 两行预估增重的下限用目标日增重。
        var baselineByKey = baseline.ToDictionary(r => r.Key);
        // ToDictionary throws if baseline or limits contain a key twice.
        var limitsByKey = limits.ToDictionary(l => l.Key);
        foreach (var pair in ShownNutrients)
        {
            if (!baselineByKey.TryGetValue(pair.key, out var row)
                || !limitsByKey.TryGetValue(pair.key, out var limit))
                continue;
            // For the two gain rows the lower bound is the target gain, e.g. a DailyGain of 1.2
            // shows "1.2" whatever limit.Min says.
            double? minExtent = pair.key is "gain_e" or "gain_mp" ? animal.DailyGain : limit.Min;
            _nutrients.Add(new OptNutrientVm
            {
                Key = row.Key,
                Name = pair.label,
                Required = Num.N(row.Required, row.Digits),
                Compare = Num.N(row.Compare, row.Digits),
                Current = Num.N(row.Current, row.Digits),
                MinText = OpenLimit(minExtent, row.Digits),
                MaxText = OpenLimit(limit.Max, row.Digits),
                RelaxOrder = row.RelaxOrder,
                Digits = row.Digits,
                Status = row.Status
            });
        }

        FeedGrid.ItemsSource = _feeds;
        NutrientGrid.ItemsSource = _nutrients;
        // Defaults are captured before ApplyRemembered and the opened state after it;
        // RememberLimits needs both to tell "unchanged" from "back to default".
        CopyLimits(CaptureFeeds(), _defaultFeeds);
        CopyLimits(CaptureNutrients(), _defaultNutrients);
        ApplyRemembered();
        CopyLimits(CaptureFeeds(), _openedFeeds);
        CopyLimits(CaptureNutrients(), _openedNutrients);
        RefreshTotals();
        _limitStamp = Stamp();
        _suspendLimit = false;
        _limitsReady = true;
        Closing += (_, _) => RememberLimits();
    }

    /// <summary>
    /// Fills the compare column of ingredient rows only; extra values are ignored, and rows past a
    /// shorter list keep their old text.
    /// </summary>
    public void SetCompareKilograms(IReadOnlyList<double> compare)
    {
        for (int i = 0; i < _ingredients.Count && i < compare.Count; i++)
            _feeds[i].Compare = Num.N(compare[i], 3);
    }

    // 只在标题条上按下且不在按钮上时拖动窗口。
    private void Header_Drag(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        // A press that lands inside a header button goes to the button instead of starting a drag.
        if (e.OriginalSource is DependencyObject src && FindAncestor<Button>(src) != null) return;
        // DragMove throws InvalidOperationException when the left button is no longer down; that
        // press is simply ignored.
        try { DragMove(); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Uses the visual parent for Visual nodes and the logical parent otherwise, such as text
    /// content elements; returns null once the root is passed.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node != null && node is not T) node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        return node as T;
    }

    private void LimitBox_Focus(object sender, MouseButtonEventArgs e)
    {
        // Only the first click into an unfocused box is taken over: handling it stops the mouse
        // from placing a caret, so the whole text stays selected for typing over.
        if (sender is not TextBox box || box.IsKeyboardFocusWithin) return;
        e.Handled = true;
        box.Focus();
        box.SelectAll();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void LimitTouched(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_suspendLimit || sender is not TextBox box) return;
        // Pushes the text into the row now, so Stamp below reads the value just typed rather than
        // the last committed one.
        box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // An edit that brings the text back to the last-run (or opened) limits makes a successful
        // result usable again.
        if (Stamp() == _limitStamp)
        {
            // Back at the stamped limits: an existing result becomes adoptable again; without one
            // the window stays dirty.
            _dirty = !_hasResult;
            AdoptButton.IsEnabled = _hasResult;
            return;
        }
        _dirty = true;
        AdoptButton.IsEnabled = false;
        if (_hasResult)
            (MessageText.Text, MessageText.Foreground) = ("上下限已改动，原优化结果仍保留。请重新点击开始优化后再应用。", MutedInk);
    }

    /// <summary>
    /// Validates the bounds first; on invalid input a message box is shown and nothing runs.
    /// </summary>
    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (!TryRead(out var ingredients, out var limits)) return;

        RunButton.IsEnabled = false;
        AdoptButton.IsEnabled = false;
        RunButton.Content = "正在优化";
        (MessageText.Text, MessageText.Foreground) = ("正在计算…", MutedInk);
        var mode = EvolutionRadio.IsChecked == true ? OptimizeMode.Evolutionary : OptimizeMode.Linear;
        // Copied to a local for the background lambda.
        var animal = _animal;

        OptimizeResult result;
        try
        {
            // The solver runs on the thread pool; the await resumes on the UI thread, so the grid
            // updates below happen there.
            result = await Task.Run(() => RationOptimizer.Solve(animal, ingredients, limits, mode));
        }
        catch (Exception ex)
        {
            // After an exception the earlier result flags are left as they were, and Adopt stays
            // disabled.
            AppLog.Write(ex);
            (MessageText.Text, MessageText.Foreground) = (ex.Message, BadInk);
            return;
        }
        finally
        {
            // Runs before any of the code below, on every path, so the Run button comes back even
            // after a failure.
            RunButton.IsEnabled = true;
            RunButton.Content = "开始优化";
        }

        (MessageText.Text, MessageText.Foreground) = (result.Message, result.Success ? OkInk : BadInk);
        // A failed solve discards any earlier result so that nothing stale can be adopted.
        if (!result.Success)
        {
            _hasResult = false;
            _dirty = true;
            Amounts = [];
            ClearOptimized();
            return;
        }

        for (int i = 0; i < _ingredients.Count && i < result.AsFedKg.Length; i++)
        {
            _feeds[i].OptimizedValue = result.AsFedKg[i];
            _feeds[i].Optimized = Num.N(result.AsFedKg[i], 3);
            // A NaN opportunity value, or one missing for this index, shows as a dash.
            _feeds[i].Opportunity = i < result.Opportunity.Length && !double.IsNaN(result.Opportunity[i])
                ? Num.N(result.Opportunity[i], 3) : "—";
        }
        // Rebuilds the as-fed list from the solver amounts. Each ingredient expands into its
        // FeedAmounts, so nutrient rows come from the same NutritionEngine evaluation as the
        // baseline.
        var asFed = new List<FeedAmount>();
        for (int i = 0; i < ingredients.Count; i++)
            asFed.AddRange(ingredients[i].Expand(result.AsFedKg[i]));
        foreach (var row in NutritionEngine.EvaluateDiet(_animal, asFed, _compareFeeds, _compareAnimal))
        {
            var vm = _nutrients.FirstOrDefault(n => n.Key == row.Key);
            // Evaluated rows not listed in ShownNutrients have no grid row and are skipped.
            if (vm is null) continue;
            vm.Optimized = Num.N(row.Current, row.Digits);
            vm.HasOptimized = true;
            vm.Status = row.Status;
            vm.Shadow = result.Shadow.TryGetValue(row.Key, out var s) ? Num.N(s, 3) : "—";
        }

        _hasResult = true;
        _dirty = false;
        // Later edits are compared against the limits this run actually used.
        _limitStamp = Stamp();
        RefreshTotals();
        AdoptButton.IsEnabled = true;
        Amounts = result.AsFedKg;
    }

    private void Adopt_Click(object sender, RoutedEventArgs e)
    {
        if (_dirty || !_hasResult || Amounts.Length == 0)
        {
            MessageBox.Show("上下限已改动，请重新优化后再应用。", "肉牛日粮配方");
            return;
        }
        // Re-read so the recorded bounds are the parsed current texts. These match the run because
        // a mismatching stamp sets _dirty. Maxes hold ceilings, so a blank max becomes its WideMax
        // value.
        if (!TryRead(out var ingredients, out var limits)) return;
        Mins = ingredients.Select(item => item.MinKg).ToArray();
        Maxes = ingredients.Select(item => item.MaxKg).ToArray();
        Bounds = limits.Select(l => new NutrientBoundRecord
        { Key = l.Key, Min = l.Min, Max = l.Max }).ToList();
        Adopted = true;
        DialogResult = true;
    }

    /// <summary>
    /// Parses every limit column into solver inputs and stops at the first invalid row with a
    /// message. For feeds, blank, a dash or 0 means no limit. For nutrients, blank, a dash or a
    /// plain zero becomes null; negative nutrient bounds are accepted.
    /// </summary>
    private bool TryRead(out List<OptimizeIngredient> ingredients, out List<NutrientLimit> limits)
    {
        ingredients = [];
        limits = [];

        for (int i = 0; i < _ingredients.Count; i++)
        {
            if (!TryFeedBound(_feeds[i].MinText, out var min) || !TryFeedBound(_feeds[i].MaxText, out var max))
            {
                MessageBox.Show(_feeds[i].Name + " 的下限和上限需要是不小于 0 的数字。留空或 0 表示不限制。",
                    "肉牛日粮配方");
                return false;
            }
            // A max of 0 means unbounded, so only a positive max is checked against the min.
            if (max > 0 && max < min)
            {
                MessageBox.Show(_feeds[i].Name + " 的上限不能小于下限。", "肉牛日粮配方");
                return false;
            }
            // 上限留空或为 0 时用宽上限。
            double ceiling = max > 0 ? max : WideMax(i);
            if (ceiling < min) ceiling = min;
            ingredients.Add(new OptimizeIngredient
            {
                Key = _ingredients[i].Key,
                Profile = _ingredients[i].Profile,
                Parts = _ingredients[i].Parts,
                MinKg = min,
                MaxKg = ceiling,
                CurrentKg = _feeds[i].CurrentValue
            });
        }

        foreach (var vm in _nutrients)
        {
            if (!TryNutrientBound(vm.MinText, out var min) || !TryNutrientBound(vm.MaxText, out var max))
            {
                MessageBox.Show(vm.Name + " 的下限或上限不是数字。", "肉牛日粮配方");
                return false;
            }
            // Either side may be null, meaning unbounded, and then no order check is made.
            if (min != null && max != null && max < min)
            {
                MessageBox.Show(vm.Name + " 的上限小于下限。", "肉牛日粮配方");
                return false;
            }
            limits.Add(new NutrientLimit { Key = vm.Key, Name = vm.Name, Min = min, Max = max, RelaxOrder = vm.RelaxOrder });
        }
        return true;
    }

    /// <summary>
    /// Sums over ingredient rows only; cost is kilograms times price, e.g. 10 kg at 2.5 gives
    /// 25.00. The optimized columns show a dash and lose emphasis while there is no result.
    /// </summary>
    private void RefreshTotals()
    {
        var feeds = _feeds.Where(f => !f.IsSummary).ToList();
        _totalRow.Current = Num.N(feeds.Sum(f => f.CurrentValue), 3);
        _costRow.Current = Num.N(feeds.Sum(f => f.CurrentValue * f.PriceValue), 2);
        if (_hasResult)
        {
            _totalRow.Optimized = Num.N(feeds.Sum(f => f.OptimizedValue), 3);
            _costRow.Optimized = Num.N(feeds.Sum(f => f.OptimizedValue * f.PriceValue), 2);
            _totalRow.EmphasizeOptimized = true;
            _costRow.EmphasizeOptimized = true;
        }
        else
        {
            _totalRow.Optimized = "—";
            _costRow.Optimized = "—";
            _totalRow.EmphasizeOptimized = false;
            _costRow.EmphasizeOptimized = false;
        }
    }

    /// <summary>
    /// Resets every optimized, opportunity and shadow cell to a dash and zeroes the numeric amounts
    /// used by RefreshTotals.
    /// </summary>
    private void ClearOptimized()
    {
        foreach (var feed in _feeds.Where(f => !f.IsSummary))
        {
            feed.Optimized = "—";
            feed.OptimizedValue = 0;
            feed.Opportunity = "—";
        }
        foreach (var vm in _nutrients)
        {
            vm.Optimized = "—";
            vm.HasOptimized = false;
            vm.Shadow = "—";
        }
        RefreshTotals();
    }

    private string Stamp()
    {
        // 只比上下限两列,这两列的 TextBox 已经绑着源,读到的是绑定成功后的当前文本。
        var feeds = string.Join("|", _feeds.Where(f => !f.IsSummary).Select(f => f.MinText.Trim() + "~" + f.MaxText.Trim()));
        var nutrients = string.Join("|", _nutrients.Select(n => n.MinText.Trim() + "~" + n.MaxText.Trim()));
        return feeds + "#" + nutrients;
    }

    /// <summary>
    /// Overwrites only rows whose key the memory holds; feeds and nutrients are handled
    /// independently.
    /// </summary>
    private void ApplyRemembered()
    {
        if (_limits == null) return;
        if (_limits.HasFeeds)
            foreach (var feed in _feeds)
                if (!feed.IsSummary && _limits.TryFeed(feed.Key, out var value))
                    (feed.MinText, feed.MaxText) = value;
        if (!_limits.HasNutrients) return;
        foreach (var vm in _nutrients)
            if (_limits.TryNutrient(vm.Key, out var value))
                (vm.MinText, vm.MaxText) = value;
    }

    /// <summary>
    /// Feeds and nutrients are decided separately. If unchanged since opening, nothing is written.
    /// If back to the defaults, memory is cleared. Otherwise the whole current snapshot replaces
    /// what was stored.
    /// </summary>
    private void RememberLimits()
    {
        if (!_limitsReady || _limits == null) return;
        var feeds = CaptureFeeds();
        if (!SameLimits(feeds, _openedFeeds))
            if (SameLimits(feeds, _defaultFeeds)) _limits.ClearFeeds();
            else _limits.ReplaceFeeds(feeds);
        var nutrients = CaptureNutrients();
        if (SameLimits(nutrients, _openedNutrients))
            return;
        if (SameLimits(nutrients, _defaultNutrients)) _limits.ClearNutrients();
        else _limits.ReplaceNutrients(nutrients);
    }

    private Dictionary<string, (string min, string max)> CaptureFeeds()
    {
        var values = new Dictionary<string, (string min, string max)>(StringComparer.Ordinal);
        // Rows with an empty key cannot be matched later and are left out; a repeated key keeps
        // its last row.
        foreach (var feed in _feeds.Where(feed => !feed.IsSummary && feed.Key.Length > 0))
            values[feed.Key] = (feed.MinText.Trim(), feed.MaxText.Trim());
        return values;
    }

    private Dictionary<string, (string min, string max)> CaptureNutrients()
    {
        var values = new Dictionary<string, (string min, string max)>(StringComparer.Ordinal);
        foreach (var item in _nutrients.Where(item => item.Key.Length > 0))
            values[item.Key] = (item.MinText.Trim(), item.MaxText.Trim());
        return values;
    }

    private static void CopyLimits(Dictionary<string, (string min, string max)> source,
        Dictionary<string, (string min, string max)> target)
    {
        target.Clear();
        foreach (var pair in source) target[pair.Key] = pair.Value;
    }

    /// <summary>
    /// Compares the raw trimmed texts ordinally, so "1" and "1.0" count as different limits.
    /// </summary>
    private static bool SameLimits(Dictionary<string, (string min, string max)> left,
        Dictionary<string, (string min, string max)> right)
    {
        if (left.Count != right.Count) return false;
        foreach (var (key, value) in left)
            if (!right.TryGetValue(key, out var other) || other.min != value.min || other.max != value.max)
                return false;
        return true;
    }

    private double WideMax(int index)
    {
        var item = _ingredients[index];
        double single = Math.Max(0.2,
            item.Profile.SuggestMaxKg(_animal.StartWeight, item.Parts is { Count: > 0 }));
        double current = Math.Max(item.CurrentKg, _feeds[index].CurrentValue);
        return Math.Max(single * 8, Math.Max(current * 4, single));
    }

    private static string LimitBox(double value)
        => value <= 1e-9 ? "" : value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Null or near-zero gives a blank box; otherwise the value is rounded to the row's digits and
    /// then shown with at most three decimals, e.g. 1.2345 with 2 digits shows "1.23".
    /// </summary>
    private static string OpenLimit(double? value, int digits)
    {
        if (value is not { } v || Math.Abs(v) <= 1e-9) return "";
        return Math.Round(v, digits).ToString("0.###",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    private static bool TryFeedBound(string text, out double value)
    {
        value = 0;
        var s = text.Trim();
        // Blank or a dash reads as 0, which callers treat as unlimited; any negative number is
        // rejected.
        if (s.Length == 0 || s == "—") return true;
        return Num.Try(s, out value) && value >= 0;
    }

    private static bool TryNutrientBound(string text, out double? value)
    {
        value = null;
        var s = text.Trim();
        // These spellings of zero mean no bound and give null; another zero form such as "0.0000"
        // parses to a real bound of 0.
        if (s.Length == 0 || s == "—" || s is "0" or "0.0" or "0.00" or "0.000") return true;
        if (!Num.Try(s, out var d)) return false;
        value = d;
        return true;
    }

    private static string BreedLabel(string breed)
    {
        if (string.IsNullOrWhiteSpace(breed)) return "—";
        // Known breeds get the English name in parentheses, unknown ones are shown as they are,
        // and blank shows a dash.
        return BreedEnglish.TryGetValue(breed, out var english) ? breed + " (" + english + ")" : breed;
    }

    private static string WeightTextOf(double kg)
        => Math.Abs(kg - Math.Round(kg)) < 0.001 ? Num.N(kg, 0) : Num.N(kg, 1);

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen brushes are immutable and can be shared by every window instance as static
        // fields.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// One grid row per feed plus the two summary rows. Bound and result texts raise change
    /// notifications through Set. Key, Name, Dm and Price are set once at creation and do not
    /// notify.
    /// </summary>
    public sealed class OptFeedVm : NotifyBase
    {
        private string _compare = "";
        private string _current = "";
        private string _optimized = "—";
        private string _min = "";
        private string _max = "";
        private string _opportunity = "—";
        private bool _emphasizeOptimized;

        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string Dm { get; set; } = "";
        public string Price { get; set; } = "";
        public double PriceValue { get; set; }
        public bool IsSummary { get; set; }
        public bool EmphasizeCurrent { get; set; }
        public string Compare { get => _compare; set => Set(ref _compare, value); }
        // 原量:用户的实际添加量。
        public string Current { get => _current; set => Set(ref _current, value); }
        /// <summary>
        /// Numeric twin of Current, used for the summed totals and as input to WideMax.
        /// </summary>
        public double CurrentValue { get; set; }
        public string Optimized { get => _optimized; set => Set(ref _optimized, value); }
        public double OptimizedValue { get; set; }
        public string MinText { get => _min; set => Set(ref _min, value); }
        public string MaxText { get => _max; set => Set(ref _max, value); }
        public string Opportunity { get => _opportunity; set => Set(ref _opportunity, value); }
        public bool EmphasizeOptimized { get => _emphasizeOptimized; set => Set(ref _emphasizeOptimized, value); }
    }

    /// <summary>
    /// One grid row per shown nutrient. Required and Compare are fixed at creation, while the
    /// optimized, shadow and status cells change after each run and notify the grid.
    /// </summary>
    public sealed class OptNutrientVm : NotifyBase
    {
        private string _current = "";
        private string _optimized = "—";
        private string _min = "";
        private string _max = "";
        private string _shadow = "—";
        private bool _hasOptimized;
        private NutrientStatus _status;

        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string Required { get; set; } = "";
        public string Compare { get; set; } = "";
        public string Current { get => _current; set => Set(ref _current, value); }
        public string Optimized { get => _optimized; set => Set(ref _optimized, value); }
        public string MinText { get => _min; set => Set(ref _min, value); }
        public string MaxText { get => _max; set => Set(ref _max, value); }
        public string Shadow { get => _shadow; set => Set(ref _shadow, value); }
        public bool HasOptimized { get => _hasOptimized; set => Set(ref _hasOptimized, value); }
        public NutrientStatus Status { get => _status; set => Set(ref _status, value); }
        /// <summary>
        /// Passed to each NutrientLimit unchanged by TryRead.
        /// </summary>
        public int RelaxOrder { get; set; }
        public int Digits { get; set; }
    }
}
