using System.IO;
using System.Windows;
using System.Windows.Controls;
using BeefRation.Core;
using Microsoft.Win32;

namespace BeefRation;

/// <summary>日粮配方：配方表、对比配方、营养分析，以及添加、优化、制作混合料和导出。</summary>
public partial class FormulaView : UserControl, IScreen
{
    private readonly AppSession _session;
    private Dictionary<long, IngredientRecord> _ingredients = new();
    private Dictionary<long, MixedFeedRecord> _mixes = new();
    private readonly Dictionary<long, IReadOnlyList<MixedFeedLineRecord>> _mixLines = new();
    private List<FormulaLineRecord> _lines = [];
    private List<FormulaLineRecord> _compareLines = [];
    private FormulaRecord? _compare;
    private List<FormulaRow> _rows = [];
    private IReadOnlyList<NutrientRow>? _evaluated;
    private bool _loading;
    /// <summary>Set by a kg edit in the table; only Flush writes those edits.</summary>
    private bool _dirty;

    public FormulaView(AppSession session)
    {
        _session = session;
        InitializeComponent();
    }

    public void Refresh() => Load();

    public bool Flush()
    {
        // A kg that is not a number is dropped rather than keeping the user on the page.
        if (!FeedGrid.CommitEdit(DataGridEditingUnit.Row, true)) FeedGrid.CancelEdit(DataGridEditingUnit.Row);
        if (!_dirty || _session.Formula is not { } f) return true;
        if (!Ui.Guard(() => _session.Database.ReplaceLines(f.Id, _lines))) return false;
        _dirty = false;
        return true;
    }

    private void Load()
    {
        _dirty = false;
        _lines = [];
        _compareLines = [];
        _compare = null;
        _mixLines.Clear();
        _loading = true;
        CompareBox.ItemsSource = null;
        if (_session.Formula is { } f)
        {
            var db = _session.Database;
            _ingredients = db.GetIngredients(_session.User.Id).ToDictionary(i => i.Id);
            _mixes = db.GetMixedFeeds(_session.User.Id).ToDictionary(m => m.Id);
            _lines = db.GetLines(f.Id).ToList();
            var others = _session.Formulas.Where(x => x.Id != f.Id).ToList();
            _compare = others.FirstOrDefault(x => x.Id == f.CompareFormulaId);
            if (_compare != null) _compareLines = db.GetLines(_compare.Id).ToList();
            // DietBuilder.Expand only sees mixes whose lines are already cached.
            foreach (var id in _lines.Concat(_compareLines).Select(l => l.MixedFeedId).OfType<long>().Distinct())
                MixLines(id);
            // Id 0 stands for no comparison.
            var none = new FormulaRecord { Name = "无" };
            CompareBox.ItemsSource = others.Prepend(none).ToList();
            CompareBox.SelectedItem = _compare ?? none;
        }
        _loading = false;
        Show();
    }

    /// <summary>Rebuilds both grids from the lines held in memory.</summary>
    private void Show()
    {
        var ticked = _rows.Where(r => r.Ticked).Select(r => r.Line).ToHashSet();
        _rows = [];
        _evaluated = null;
        MessageText.Text = "";
        if (_session.Formula is not { } f)
        {
            FeedGrid.ItemsSource = null;
            NutrientGrid.ItemsSource = null;
            return;
        }
        var profiles = _lines.Select(l => Resolve(l).Profile).ToList();
        double total = _lines.Sum(l => l.AsFedKg);
        double totalDm = _lines.Select((l, i) => l.AsFedKg * (profiles[i]?.DmPercent ?? 0) / 100).Sum();
        for (int i = 0; i < _lines.Count; i++)
        {
            var line = _lines[i];
            var p = profiles[i];
            double dmKg = line.AsFedKg * (p?.DmPercent ?? 0) / 100;
            _rows.Add(new FormulaRow
            {
                Line = line,
                CanTick = line.IngredientId is { } id && _ingredients.ContainsKey(id),
                Ticked = ticked.Contains(line),
                Name = p?.Name ?? "（原料已删除）",
                Dm = p?.DmPercent ?? 0,
                Price = p?.Price ?? 0,
                CompareKg = CompareKg(line),
                Kg = line.AsFedKg,
                DmKg = dmKg,
                FedPct = total > 0 ? line.AsFedKg / total * 100 : 0,
                DmPct = totalDm > 0 ? dmKg / totalDm * 100 : 0
            });
        }
        double cost = _rows.Sum(r => r.Kg * r.Price);
        _rows.Add(new FormulaRow
        {
            Name = $"合计（日成本 {Num.Money(cost)} 元）",
            Dm = total > 0 ? totalDm / total * 100 : 0,
            CompareKg = _rows.Sum(r => r.CompareKg),
            Kg = total,
            DmKg = totalDm,
            FedPct = total > 0 ? 100 : 0,
            DmPct = totalDm > 0 ? 100 : 0
        });
        FeedGrid.ItemsSource = _rows;

        try
        {
            _evaluated = NutritionEngine.EvaluateDiet(f.ToAnimal(), Expand(_lines), Expand(_compareLines),
                _compare?.ToAnimal());
        }
        catch (DomainException ex)
        {
            MessageText.Text = ex.Message;
        }
        NutrientGrid.ItemsSource = _evaluated?.Select(r => new
        {
            r.Name,
            Min = Num.N(r.NeedMin, r.Digits),
            Compare = Num.N(r.Compare, r.Digits),
            Current = Num.N(r.Current, r.Digits),
            Max = Num.N(r.NeedMax, r.Digits),
            Difference = Num.N(r.Difference, r.Digits),
            Mark = r.Status switch { NutrientStatus.Low => "偏低", NutrientStatus.High => "偏高", _ => "" }
        }).ToList();
    }

    private List<FeedAmount> Expand(IReadOnlyList<FormulaLineRecord> lines) =>
        DietBuilder.Expand(lines, _ingredients, _mixLines);

    private IReadOnlyList<MixedFeedLineRecord> MixLines(long mixId) =>
        _mixLines.TryGetValue(mixId, out var lines) ? lines : _mixLines[mixId] = _session.Database.GetMixedFeedLines(mixId);

    /// <summary>Same precedence as DietBuilder.Expand: the ingredient when it resolves, else the mix.</summary>
    private (IngredientProfile? Profile, MixedFeedRecord? Mix) Resolve(FormulaLineRecord line)
    {
        if (line.IngredientId is { } id && _ingredients.TryGetValue(id, out var ingredient)) return (ingredient.Profile, null);
        if (line.MixedFeedId is { } mixId && _mixes.TryGetValue(mixId, out var mix)) return (MixProfile(mix), mix);
        return (null, null);
    }

    private IngredientProfile MixProfile(MixedFeedRecord mix)
    {
        var blend = MixMath.Blend(MixLines(mix.Id).Where(l => _ingredients.ContainsKey(l.IngredientId))
            .Select(l => (_ingredients[l.IngredientId].Profile, l.Percent)).ToList());
        blend.Name = mix.Name;
        return blend;
    }

    private double CompareKg(FormulaLineRecord line) => _compareLines
        .Where(c => c.IngredientId == line.IngredientId && c.MixedFeedId == line.MixedFeedId).Sum(c => c.AsFedKg);

    private static FormulaLineRecord NewLine(long? ingredientId, long? mixId, IngredientProfile profile, double startWeight,
        double kg = 0) => new()
    {
        IngredientId = ingredientId,
        MixedFeedId = mixId,
        AsFedKg = kg,
        MinKg = profile.SuggestMinKg(),
        MaxKg = profile.SuggestMaxKg(startWeight, mixId != null)
    };

    /// <summary>Stores the lines held in memory, then reloads everything from the database.</summary>
    private void SaveLines(FormulaRecord formula)
    {
        Ui.Guard(() => _session.Database.ReplaceLines(formula.Id, _lines));
        Load();
    }

    private FormulaLineRecord? SelectedLine() => (FeedGrid.SelectedItem as FormulaRow)?.Line;

    private void FeedGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (e.Row.Item is FormulaRow { Line: null }) e.Cancel = true;
    }

    private void FeedGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit) return;
        _dirty = true;
        // The new kg reaches the line only after this event, and the grid must leave its row
        // edit before its items are replaced.
        Dispatcher.BeginInvoke(() =>
        {
            // A kg that is not a number keeps the row in edit, and the grid stays as it is.
            if (FeedGrid.CommitEdit(DataGridEditingUnit.Row, true)) Show();
        });
    }

    private void FeedGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double clicks in the kg and tick columns are for typing and ticking, not for a dialog.
        if (FeedGrid.CurrentColumn is DataGridTextColumn column && column != KgColumn && SelectedLine() != null)
            Edit_Click(sender, e);
    }

    private void CompareBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _session.Formula is not { } f || CompareBox.SelectedItem is not FormulaRecord pick) return;
        long? compareId = pick.Id == 0 ? null : pick.Id;
        if (compareId == f.CompareFormulaId || !Flush()) return;
        var db = _session.Database;
        Ui.Guard(() =>
        {
            var fresh = db.GetFormula(f.Id) ?? throw new DomainException("找不到这个配方。");
            if (compareId == null) db.ClearFormulaCompare(f.Id);
            else
            {
                fresh.CompareFormulaId = compareId;
                db.SaveFormula(fresh);
            }
            fresh.CompareFormulaId = compareId;
            _session.ReplaceFormula(fresh);
        });
        Load();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (!Flush() || _session.Formula is not { } f) return;
        var dialog = new AddIngredientWindow(_session, true, _lines.Select(l => l.IngredientId).OfType<long>())
        { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        foreach (var ingredient in dialog.PickedIngredients.Where(i => _lines.All(l => l.IngredientId != i.Id)))
            _lines.Add(NewLine(ingredient.Id, null, ingredient.Profile, f.StartWeight));
        foreach (var mix in dialog.PickedMixedFeeds.Where(m => _lines.All(l => l.MixedFeedId != m.Id)))
            _lines.Add(NewLine(null, mix.Id, MixProfile(mix), f.StartWeight));
        SaveLines(f);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (!Flush() || _session.Formula is not { } f || SelectedLine() is not { } line) return;
        _lines.Remove(line);
        SaveLines(f);
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (!Flush() || _session.Formula is not { } f || SelectedLine() is not { } line) return;
        var owner = Window.GetWindow(this);
        var (_, mix) = Resolve(line);
        if (mix != null)
        {
            // MixSave may point this formula at a new copy of the mix, so everything is reloaded.
            new MixRatioWindow(_session, mix, line.AsFedKg, f.Id) { Owner = owner }.ShowDialog();
            Load();
            return;
        }
        if (line.IngredientId is not { } id || !_ingredients.TryGetValue(id, out var record)) return;
        var db = _session.Database;
        if (!record.IsSystem && !db.IngredientUsedElsewhere(_session.User.Id, id, f.Id))
        {
            if (new IngredientWindow(_session, record) { Owner = owner }.ShowDialog() == true) Load();
            return;
        }
        // 被其他配方或混合料用着的原料（以及基础原料）另存为新原料，只有当前配方改用它。
        var name = Ui.Ask(owner, "另存为新原料",
            record.IsSystem ? "基础原料不能修改，修改后将另存为新原料，请命名" : "此原料还被其他配方或混合料使用，修改后将另存为新原料，请命名",
            record.Profile.Name + "复本");
        if (name == null) return;
        var profile = record.Profile.Clone();
        profile.Name = name;
        profile.Code = "";
        var copy = new IngredientRecord
        {
            UserId = _session.User.Id,
            Scope = record.IsSystem ? IngredientScope.User : record.Scope,
            FarmId = record.IsSystem ? null : record.FarmId,
            Profile = profile
        };
        if (new IngredientWindow(_session, copy) { Owner = owner }.ShowDialog() != true) return;
        Ui.Guard(() => db.RetargetFormulaIngredient(f.Id, id, copy.Id));
        Load();
    }

    private void MakeMix_Click(object sender, RoutedEventArgs e)
    {
        if (!Flush() || _session.Formula is not { } f || _session.Farm is not { } farm) return;
        var ticked = _rows.Where(r => r.Ticked && r.CanTick).Select(r => r.Line!).ToList();
        if (ticked.Count < 2)
        {
            MessageBox.Show("请先勾选至少两种原料，再制作混合料。", "肉牛日粮配方");
            return;
        }
        double kg = ticked.Sum(l => l.AsFedKg);
        if (kg <= 0)
        {
            MessageBox.Show("勾选原料的公斤数合计为 0，无法算出配比。", "肉牛日粮配方");
            return;
        }
        var name = Ui.Ask(Window.GetWindow(this), "制作混合料", "混合料名称");
        if (name == null) return;
        var parts = ticked.Select((l, i) =>
        {
            var p = _ingredients[l.IngredientId!.Value].Profile;
            return new MixedFeedLineRecord
            {
                SortOrder = i, IngredientId = l.IngredientId.Value,
                Percent = l.AsFedKg / kg * 100, BagKg = BagWeights.For(p.Name, p.Category)
            };
        }).ToList();
        var mix = new MixedFeedRecord { UserId = _session.User.Id, FarmId = farm.Id, Name = name };
        var db = _session.Database;
        Ui.Guard(() =>
        {
            mix.Id = db.SaveMixedFeed(mix);
            db.ReplaceMixedFeedLines(mix.Id, parts);
            // The mix takes the place of the first ticked line.
            int at = _lines.IndexOf(ticked[0]);
            _lines.RemoveAll(ticked.Contains);
            // It carries the ticked lines' summed bounds, so the kg moved into it stay inside them.
            var line = NewLine(null, mix.Id, MixProfile(mix), f.StartWeight, kg);
            (line.MinKg, line.MaxKg) = (ticked.Sum(l => l.MinKg), ticked.Sum(l => l.MaxKg));
            _lines.Insert(at, line);
            db.ReplaceLines(f.Id, _lines);
        });
        Load();
    }

    private void Optimize_Click(object sender, RoutedEventArgs e)
    {
        if (!Flush() || _session.Formula is not { } f) return;
        var used = _lines.Where(l => Resolve(l).Profile != null).ToList();
        if (used.Count == 0)
        {
            MessageBox.Show("请先添加原料。", "肉牛日粮配方");
            return;
        }
        if (_evaluated is not { } baseline)
        {
            MessageBox.Show(MessageText.Text, "肉牛日粮配方");
            return;
        }
        var items = used.Select(line =>
        {
            var (profile, mix) = Resolve(line);
            // Per kg of mix, the components as DietBuilder.Expand splits one kg of it.
            var parts = mix == null ? null : Expand([new FormulaLineRecord { MixedFeedId = mix.Id, AsFedKg = 1 }])
                .Select(a => (a.Profile, a.AsFedKg)).ToList();
            return new OptimizeIngredient
            {
                Key = mix != null ? "mix:" + mix.Id : "ingredient:" + line.IngredientId,
                Profile = profile!,
                Parts = parts,
                MinKg = line.MinKg,
                MaxKg = line.MaxKg,
                CurrentKg = line.AsFedKg
            };
        }).ToList();

        var saved = new Dictionary<string, NutrientBoundRecord>();
        foreach (var bound in _session.Database.GetBounds(f.Id)) saved[bound.Key] = bound;
        // A bound saved by an adopted optimization wins; else the evaluated row's need, which for
        // the forage, fibre and starch keys already comes from RationConstraints.
        var limits = baseline.Select(row =>
        {
            var (min, max) = saved.TryGetValue(row.Key, out var b) ? (b.Min, b.Max) : (row.NeedMin, row.NeedMax);
            return new NutrientLimit { Key = row.Key, Name = row.Name, Min = min, Max = max, RelaxOrder = row.RelaxOrder };
        }).ToList();

        var animal = f.ToAnimal();
        var window = new OptimizeWindow(animal, items, limits, baseline, Expand(_compareLines),
            _compare?.ToAnimal() ?? animal, _session.LimitsFor(f.Id)) { Owner = Window.GetWindow(this) };
        window.SetCompareKilograms(used.Select(CompareKg).ToList());
        window.ShowDialog();
        if (!window.Adopted) return;
        for (int i = 0; i < used.Count && i < window.Amounts.Length; i++)
        {
            used[i].AsFedKg = window.Amounts[i];
            used[i].MinKg = window.Mins[i];
            used[i].MaxKg = window.Maxes[i];
        }
        Ui.Guard(() =>
        {
            _session.Database.ReplaceLines(f.Id, _lines);
            _session.Database.ReplaceBounds(f.Id, window.Bounds);
        });
        Load();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (!Flush() || _session.Formula is not { } f) return;
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(f.Name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        var dialog = new SaveFileDialog
        {
            Filter = "Excel|*.xlsx",
            FileName = $"日粮配方_{(safe.Length == 0 ? "配方" : safe)}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        var table = _rows.Select(r => (r.Name, r.Dm, r.Price, r.CompareKg, r.Kg, r.DmKg, r.FedPct, r.DmPct)).ToList();
        Ui.Guard(() => ExcelReports.WriteDiet(dialog.FileName, _session.Farm?.Name ?? "", f, table,
            _evaluated ?? []));
    }

    /// <summary>
    /// One line of the table, or the total row when Line is null. A kg edit goes straight into the
    /// line, which Flush later stores.
    /// </summary>
    private sealed class FormulaRow
    {
        private double _kg;

        public FormulaLineRecord? Line { get; init; }
        public bool CanTick { get; init; }
        public bool Ticked { get; set; }
        public string Name { get; init; } = "";
        public double Dm { get; init; }
        public double Price { get; init; }
        public double CompareKg { get; init; }
        public double Kg
        {
            get => _kg;
            set
            {
                _kg = Math.Max(0, value);
                if (Line != null) Line.AsFedKg = _kg;
            }
        }
        public double DmKg { get; init; }
        public double FedPct { get; init; }
        public double DmPct { get; init; }
    }
}
