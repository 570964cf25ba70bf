/*
 * Edits one premix recipe as a grid of ingredient rows, followed by a single total row, plus a
 * nutrient analysis grid. Loading a feed turns its stored percentages into kilograms. Any later
 * row edit runs Recalculate, which derives percentages back from kilograms, refreshes the totals
 * and nutrients, and autosaves through Persist when the rows differ from the saved baseline. The
 * _loading flag silences row and selection handlers while the code rewrites rows itself. Undo and
 * redo keep snapshots of each row's ingredient, kilograms and bag weight on two stacks. An
 * autosave that is deferred sets _dirtyShared, which Flush and a feed switch check before
 * discarding edits.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using BeefRation.Core;

namespace BeefRation;

public partial class PremixView : UserControl, IScreen
{
    private readonly AppSession _session;

    /// <summary>步骤说明。</summary>
    private sealed record StepHint(string Title, string Body);
    /// <summary>
    /// Grid source: ingredient rows first, then exactly one total row kept last. Recalculate looks
    /// for the total at the end, and Add inserts new rows before it.
    /// </summary>
    private readonly ObservableCollection<PremixRow> _rows = [];
    /// <summary>
    /// Snapshots of the non-total rows, newest on top. A snapshot is pushed before an add or
    /// delete, and after a committed cell edit.
    /// </summary>
    private readonly Stack<List<(long Id, double Kg, double BagKg)>> _undo = new();
    private readonly Stack<List<(long Id, double Kg, double BagKg)>> _redo = new();
    /// <summary>
    /// While true, row Changed handlers and NameBox_SelectionChanged return at once. This stops
    /// programmatic row updates from re-entering Recalculate and autosaving half-built state.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set only when an autosave came back Deferred, meaning the edits are not stored yet. It is
    /// cleared by a successful save, by a reload, or by the user confirming a discard.
    /// </summary>
    private bool _dirtyShared;
    /// <summary>
    /// Taken when a cell edit begins and pushed onto _undo only if the edit is committed.
    /// </summary>
    private List<(long Id, double Kg, double BagKg)>? _beforeEdit;
    /// <summary>
    /// Rows as last loaded or saved, in grid order. CompositionChanged compares against this list
    /// position by position.
    /// </summary>
    private List<(long Id, double Kg, double BagKg, double Percent)> _baseline = [];
    /// <summary>
    /// Sum of the non-negative kilograms at baseline time, using the same rule as Recalculate.
    /// </summary>
    private double _baselineBatch;
    private List<MixedFeedRecord> _feeds = [];
    /// <summary>当前表格承载的那份精补料。</summary>
    private MixedFeedRecord? _editingFeed;

    public PremixView(AppSession session)
    {
        _session = session;
        InitializeComponent();
        StepBox.ItemsSource = new[] { new StepHint("精补料制作步骤",
            "(1)新建精补料\n(2)添加原料\n(3)输入各原料的添加量(公斤)和各原料的每包重量\n(4)保存精补料配方\n(5)如果需要输出精补料打料单，点击精补料打料单\n(6)点击新建配方") };
        StepBox.SelectedIndex = 0;
        // The grid stays bound to this one collection, so later code clears and refills _rows
        // rather than rebinding.
        FeedGrid.ItemsSource = _rows;
    }

    /// <summary>
    /// Reloads the feed list and keeps the current feed selected by id. If it is gone, the first
    /// feed is selected.
    /// </summary>
    public void Refresh() => LoadFeeds((NameBox.SelectedItem as MixedFeedRecord)?.Id);

    private void StepBox_DropDownOpened(object? sender, EventArgs e)
    {
        // 放到下一轮布局里再加宽弹出框，并防止弹出框溢出窗口右边。
        Dispatcher.BeginInvoke(() =>
        {
            // The popup part only exists once the template is applied, so without it nothing is
            // changed.
            if (StepBox.Template.FindName("PART_Popup", StepBox) is not Popup popup) return;
            popup.Width = 560;
            if (Window.GetWindow(this) is not { } window) return;
            double left = StepBox.TranslatePoint(new(0, 0), window).X;
            double room = window.ActualWidth - left - 24;
            // Example: left edge at 700 in a 1000-wide window gives room = 276 and offset = -284.
            // The popup shifts left so its right edge sits 24 px inside the window. Math.Min never
            // lets it shift right.
            popup.HorizontalOffset = room >= 560 ? 0 : Math.Min(0, room - 560);
        });
    }

    /// <summary>离开本页时提示未保存的精补料修改。</summary>
    public bool Flush()
    {
        // Returning false keeps the user on the page. Confirming only clears the flag; the unsaved
        // rows remain until the next load.
        if (!_dirtyShared) return true;
        if (!Ui.Confirm("精补料配料公斤已修改，还没有另存。离开将放弃这些修改。确定离开？")) return false;
        _dirtyShared = false;
        return true;
    }

    /// <summary>
    /// A keepId that is null or not found falls back to the first feed, or to no selection when the
    /// list is empty.
    /// </summary>
    private void LoadFeeds(long? keepId)
    {
        _feeds = _session.Database.GetMixedFeeds(_session.User.Id).ToList();
        // The selection is set under _loading so the selection handler neither prompts nor loads
        // lines; LoadLines is then called exactly once below.
        _loading = true;
        NameBox.ItemsSource = null;
        NameBox.ItemsSource = _feeds;
        NameBox.SelectedItem = _feeds.FirstOrDefault(f => f.Id == keepId) ?? _feeds.FirstOrDefault();
        _loading = false;
        // Mirrors the farm check in New_Click so the button is not offered without a farm.
        NewPremixButton.IsEnabled = _session.Farm != null;
        NewPremixButton.ToolTip = _session.Farm == null ? "请先新建农场。" : null;
        LoadLines();
    }

    private void NameBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Prompts only when a deferred edit exists and the user picked a different feed than the
        // one being edited.
        if (_dirtyShared && _editingFeed != null && NameBox.SelectedItem != _editingFeed)
        {
            if (!Ui.Confirm("配料公斤已修改，还没有另存为新精补料。确定放弃这些修改？"))
            {
                // Restoring the old selection under _loading keeps this handler from running again
                // for the reverted change.
                _loading = true; NameBox.SelectedItem = _editingFeed; _loading = false;
                return;
            }
            _dirtyShared = false;
        }
        // 换一份精补料就是换一盘磁带，旧盘的 撤销/恢复 一起丢掉。
        _undo.Clear();
        _redo.Clear();
        LoadLines();
    }

    /// <summary>装载当前精补料的配方行，并重新计算合计行。</summary>
    private void LoadLines()
    {
        _loading = true;
        _rows.Clear();
        // With no feed selected, all per-feed state is reset so later saves and comparisons see an
        // empty recipe.
        if (NameBox.SelectedItem is not MixedFeedRecord feed)
        {
            BatchBox.Text = "";
            NutrientGrid.ItemsSource = null;
            _loading = false;
            _editingFeed = null;
            _baseline = [];
            _baselineBatch = 0;
            _dirtyShared = false;
            return;
        }
        BatchBox.Text = Num.N(feed.BatchKg);
        var ingredients = _session.Database.GetIngredients(_session.User.Id).ToDictionary(i => i.Id);
        foreach (var line in _session.Database.GetMixedFeedLines(feed.Id))
        {
            // Stored lines whose ingredient no longer exists are skipped, so the grid can show
            // fewer rows than are stored.
            if (!ingredients.TryGetValue(line.IngredientId, out var ingredient)) continue;
            var row = new PremixRow
            {
                IngredientId = ingredient.Id,
                Name = ingredient.Profile.Name,
                Price = ingredient.Profile.Price,
                Dm = ingredient.Profile.DmPercent,
                Percent = line.Percent,
                Kg = feed.BatchKg * line.Percent / 100d,   // 添加量：kg
                BagKg = BagWeights.Resolve(ingredient.Profile.Name, line.BagKg, ingredient.Profile.Category)
            };
            row.Changed += () => { if (!_loading) Recalculate(true); };
            _rows.Add(row);
        }
        _rows.Add(new PremixRow { IsTotal = true, Name = "合计" });
        _loading = false;
        // Refreshes percentages, totals and nutrients without saving. The baseline is taken
        // afterwards, so recomputed percentages do not count as a change.
        Recalculate(false);
        RememberBaseline();
        _editingFeed = feed;
        _dirtyShared = false;
    }

    /// <summary>记下已保存的配比，用来判断数值有没有变化。</summary>
    private void RememberBaseline()
    {
        _baseline = _rows.Where(r => !r.IsTotal)
            .Select(r => (r.IngredientId, r.Kg, r.BagKg, r.Percent)).ToList();
        // Negative kilograms count as zero, as in Recalculate.
        _baselineBatch = _baseline.Sum(r => Math.Max(0, r.Kg));
    }

    /// <summary>
    /// Order matters: the same rows in another order count as changed. Each field uses a 0.0001
    /// tolerance, and the batch total uses 0.001.
    /// </summary>
    private bool CompositionChanged()
    {
        var lines = _rows.Where(r => !r.IsTotal).ToList();
        if (lines.Count != _baseline.Count) return true;
        for (int i = 0; i < lines.Count; i++)
        {
            var row = lines[i];
            var old = _baseline[i];
            if (row.IngredientId != old.Id) return true;
            if (Math.Abs(row.Kg - old.Kg) > 0.0001) return true;
            if (Math.Abs(row.BagKg - old.BagKg) > 0.0001) return true;
            if (Math.Abs(row.Percent - old.Percent) > 0.0001) return true;
        }
        double batch = lines.Sum(r => Math.Max(0, r.Kg));
        if (Math.Abs(batch - _baselineBatch) > 0.001) return true;
        return false;
    }

    /// <summary>
    /// 由「添加量」(kg) 算比例 %，再算合计行的价格/DM 和右侧营养分析。
    /// </summary>
    /// <param name="save">true=编辑后保存配方；装载时传 false。</param>
    private void Recalculate(bool save)
    {
        if (NameBox.SelectedItem is not MixedFeedRecord) return;
        var data = _rows.Where(r => !r.IsTotal).ToList();
        // Price or DM typed into the grid is written back to the ingredient record before anything
        // is derived from it.
        RememberIngredientPriceAndDm(data);
        double sum = data.Sum(r => Math.Max(0, r.Kg));
        _loading = true;   // 刷新显示时别连带触发再装入
        foreach (var r in data)
        {
            if (r.Kg < 0) r.Kg = 0;
            // 比例 = kg / 总公斤
            r.Percent = sum > 0 ? r.Kg / sum * 100d : 0;
            r.Bags = r.BagKg <= 0 ? 0 : r.Kg / r.BagKg;
        }
        var totalRow = _rows.LastOrDefault();
        if (totalRow != null && totalRow.IsTotal)
        {
            totalRow.Percent = data.Sum(r => r.Percent);
            totalRow.Kg = sum;
            totalRow.Bags = data.Sum(r => r.Bags);
            // Price and DM are kilogram-weighted averages. Prices 2 and 3 on 300 and 700 kg give
            // (600 + 2100) / 1000 = 2.7.
            totalRow.Price = sum > 0 ? data.Sum(r => r.Kg * r.Price) / sum : 0;
            totalRow.Dm = sum > 0 ? data.Sum(r => r.Kg * r.Dm) / sum : 0;
        }
        // BatchBox is rewritten only when it does not already match the sum, so text the user
        // typed is left alone. Whole numbers use the plain format; other values pass 2 to Num.N.
        if (sum > 0 && (!Num.Try(BatchBox.Text, out double t) || Math.Abs(t - sum) > 0.001))
            BatchBox.Text = Math.Abs(sum - Math.Round(sum)) < 0.001 ? Num.N(sum) : Num.N(sum, 2);
        _loading = false;
        var ingredients = _session.Database.GetIngredients(_session.User.Id).ToDictionary(i => i.Id);
        var nutrients = NutritionEngine.EvaluatePremix(data.Where(r => ingredients.ContainsKey(r.IngredientId))
            .Select(r => { var p = ingredients[r.IngredientId].Profile.Clone(); p.Price = r.Price; p.DmPercent = r.Dm; return (p, r.Percent); }).ToList());
        NutrientGrid.ItemsSource = nutrients;
        if (!save) return;
        // Autosave runs only when called with save and the rows differ from the baseline. It never
        // prompts; a Deferred result is remembered in _dirtyShared.
        if (!CompositionChanged()) { _dirtyShared = false; return; }
        if (Persist(allowPrompt: false) == MixSave.Result.Deferred) _dirtyShared = true;
    }

    /// <summary>
    /// Only editable ingredients whose price or DM actually differ are saved. If the save fails,
    /// both the record and the row go back to the old values, with the row reset under _loading so
    /// no recalculation fires.
    /// </summary>
    private void RememberIngredientPriceAndDm(List<PremixRow> data)
    {
        var ingredients = _session.Database.GetIngredients(_session.User.Id).ToDictionary(i => i.Id);
        foreach (var r in data)
        {
            if (!ingredients.TryGetValue(r.IngredientId, out var ingredient)) continue;
            if (Math.Abs(ingredient.Profile.Price - r.Price) < 0.0001
                && Math.Abs(ingredient.Profile.DmPercent - r.Dm) < 0.0001) continue;
            if (!ingredient.CanEdit) continue;
            double oldPrice = ingredient.Profile.Price, oldDm = ingredient.Profile.DmPercent;
            ingredient.Profile.Price = r.Price;
            ingredient.Profile.DmPercent = r.Dm;
            if (Ui.Guard(() => _session.Database.SaveIngredient(_session.User.Id, ingredient))) continue;
            ingredient.Profile.Price = oldPrice;
            ingredient.Profile.DmPercent = oldDm;
            _loading = true; r.Price = oldPrice; r.Dm = oldDm; _loading = false;
        }
    }

    /// <summary>改总公斤：各行按原比例等比缩放，钱跟着算。</summary>
    private void BatchBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Text that is not a number, or is zero or negative, is ignored.
        if (!Num.Try(BatchBox.Text, out double batch) || batch <= 0) return;
        var data = _rows.Where(r => !r.IsTotal).ToList();
        double sum = data.Sum(r => Math.Max(0, r.Kg));
        if (sum > 0 && Math.Abs(sum - batch) > 0.001)
        {
            _loading = true;
            // Example: rows of 300 and 700 kg with a new batch of 500 become 150 and 350 kg. With
            // a zero sum nothing is scaled, but Recalculate still runs.
            foreach (var r in data) r.Kg = r.Kg / sum * batch;   // 按原比例等比缩放
            _loading = false;
        }
        Recalculate(true);
    }

    // ---------- 保存 ----------

    /// <returns>本次保存的结果。</returns>
    private MixSave.Result Persist(bool allowPrompt)
    {
        if (NameBox.SelectedItem is not MixedFeedRecord feed)
        {
            MessageBox.Show("请先新建精补料。", "肉牛日粮配方");
            return MixSave.Result.Cancelled;
        }
        var data = _rows.Where(r => !r.IsTotal).ToList();
        double sum = data.Sum(r => Math.Max(0, r.Kg));
        // 以本页的公斤合计为准，没有合计时回退到输入框或已存的总公斤。
        double batch = sum > 0 ? sum : (Num.Try(BatchBox.Text, out double parsed) && parsed > 0 ? parsed : feed.BatchKg);
        if (batch <= 0) batch = 1000;
        var lines = data.Select(r => new MixedFeedLineRecord
        {
            IngredientId = r.IngredientId,
            Percent = r.Percent,
            // 包重记到行上
            BagKg = r.BagKg > 0 ? r.BagKg : BagWeights.For(r.Name)
        }).ToList();
        var owner = Window.GetWindow(this);
        // Without a hosting window, nothing is saved.
        if (owner == null) return MixSave.Result.Cancelled;
        var result = MixSave.Persist(_session, owner, feed, lines, batch, null, allowPrompt: allowPrompt,
            kind: "精补料", reservedName: feed.Name);
        // After a successful save, the current rows become the new baseline.
        if (result is MixSave.Result.Saved or MixSave.Result.Created) { _dirtyShared = false; RememberBaseline(); }
        // Created reloads the list with feed.Id selected, which also rebuilds the rows and
        // baseline through LoadLines.
        if (result == MixSave.Result.Created) LoadFeeds(feed.Id);
        return result;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (NameBox.SelectedItem is not MixedFeedRecord)
        {
            MessageBox.Show("请先新建精补料。", "肉牛日粮配方");
            return;
        }
        // Unchanged rows are reported as saved without writing anything.
        if (!CompositionChanged())
        {
            if (Window.GetWindow(this) is MainWindow owner) owner.SetStatus("保存成功");
            MessageBox.Show("保存成功", "肉牛日粮配方");
            return;
        }
        var result = Persist(allowPrompt: true);
        // Cancelled and Deferred return silently. Created is reported only in the status bar, not
        // in a message box.
        if (result == MixSave.Result.Cancelled || result == MixSave.Result.Deferred) return;
        if (Window.GetWindow(this) is MainWindow w) w.SetStatus(result == MixSave.Result.Created ? "已生成新精补料" : "保存成功");
        if (result != MixSave.Result.Created) MessageBox.Show("保存成功", "肉牛日粮配方");
    }

    // ---------- 新建 / 改名 ----------

    private void New_Click(object sender, RoutedEventArgs e)
    {
        var farm = _session.Farm;
        if (farm == null) { MessageBox.Show("请先新建农场。", "肉牛日粮配方"); return; }
        string? name = Ui.Ask(Window.GetWindow(this), "新建精补料", "精补料名称");
        if (name == null) return;   // 取消：不建空白精补料、不动任何已有配方
        // Switching to the new premix asks before dropping unsaved edits, as switching feeds does.
        if (!Flush()) return;
        // The id is captured from inside the guarded call; a failed save leaves the current feed
        // in place.
        long id = 0;
        if (!Ui.Guard(() => id = _session.Database.SaveMixedFeed(new MixedFeedRecord
        { UserId = _session.User.Id, FarmId = farm.Id, Name = name, BatchKg = 1000 }))) return;
        // The old feed's undo history must not be applied to, and saved into, the new one.
        _undo.Clear();
        _redo.Clear();
        // Selecting the new id loads its empty rows and resets the baseline.
        LoadFeeds(id);
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (NameBox.SelectedItem is not MixedFeedRecord feed) return;
        string? name = Ui.Ask(Window.GetWindow(this), "重命名精补料", "精补料名称", feed.Name);
        if (name == null) return;
        var oldName = feed.Name;
        feed.Name = name;
        // A failed save leaves the listed record under the name that is still stored.
        if (!Ui.Guard(() => _session.Database.SaveMixedFeed(feed))) { feed.Name = oldName; return; }
        // Reloading refreshes the combo box text from the renamed record.
        LoadFeeds(feed.Id);
    }

    // ---------- 行操作 ----------

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (NameBox.SelectedItem is not MixedFeedRecord)
        {
            MessageBox.Show("请先新建精补料。", "肉牛日粮配方");
            return;
        }
        // Ingredients already in the grid are excluded from the picker.
        var dialog = new AddIngredientWindow(_session, excludeIds: _rows.Where(r => !r.IsTotal).Select(r => r.IngredientId)) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        // The snapshot is taken before any row is inserted, so a single undo removes the whole
        // batch of picks.
        Push();
        _loading = true;
        foreach (var ingredient in dialog.PickedIngredients)
        {
            // Duplicates are checked again, in case the dialog returns an ingredient that is
            // already listed.
            if (_rows.Any(r => r.IngredientId == ingredient.Id)) continue;
            var row = new PremixRow
            {
                IngredientId = ingredient.Id,
                Name = ingredient.Profile.Name,
                Price = ingredient.Profile.Price,
                Dm = ingredient.Profile.DmPercent,
                Percent = 0,
                BagKg = BagWeights.For(ingredient.Profile.Name, ingredient.Profile.Category)
            };
            row.Changed += () => { if (!_loading) Recalculate(true); };
            // 插在合计行之前
            _rows.Insert(Math.Max(0, _rows.Count - 1), row);
        }
        _loading = false;
        Recalculate(true);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The total row can never be deleted.
        if (FeedGrid.SelectedItem is not PremixRow row || row.IsTotal) return;
        Push();
        _rows.Remove(row);
        Recalculate(true);
    }

    // ---------- 撤销 / 恢复（一份磁带，一起后退） ----------

    private List<(long Id, double Kg, double BagKg)> Capture() =>
        _rows.Where(r => !r.IsTotal).Select(r => (r.IngredientId, r.Kg, r.BagKg)).ToList();

    /// <summary>
    /// Any new action invalidates the redo history.
    /// </summary>
    private void Push() { _undo.Push(Capture()); _redo.Clear(); }

    private void Undo_Click(object sender, RoutedEventArgs e) => Shift(_undo, _redo);

    private void Redo_Click(object sender, RoutedEventArgs e) => Shift(_redo, _undo);

    private void Shift(Stack<List<(long Id, double Kg, double BagKg)>> from, Stack<List<(long Id, double Kg, double BagKg)>> to)
    {
        // The current state goes onto the opposite stack before the popped one is applied, so undo
        // followed by redo comes back to the same rows.
        if (from.Count == 0) return;
        to.Push(Capture());
        Apply(from.Pop());
    }

    /// <summary>
    /// Names, prices and DM come from the current database, not from the snapshot. Ingredients
    /// deleted since the snapshot are dropped, and the restored rows are autosaved.
    /// </summary>
    private void Apply(List<(long Id, double Kg, double BagKg)> snaps)
    {
        var ingredients = _session.Database.GetIngredients(_session.User.Id).ToDictionary(i => i.Id);
        _loading = true;
        _rows.Clear();
        foreach (var (id, kg, bag) in snaps)
        {
            if (!ingredients.TryGetValue(id, out var ingredient)) continue;
            var row = new PremixRow
            {
                IngredientId = id,
                Name = ingredient.Profile.Name,
                Price = ingredient.Profile.Price,
                Dm = ingredient.Profile.DmPercent,
                Kg = kg,
                BagKg = bag
            };
            row.Changed += () => { if (!_loading) Recalculate(true); };
            _rows.Add(row);
        }
        _rows.Add(new PremixRow { IsTotal = true, Name = "合计" });
        _loading = false;
        Recalculate(true);
    }

    private void FeedGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // Editing the total row is refused.
        if (e.Row.Item is PremixRow row && row.IsTotal) { e.Cancel = true; return; }
        _beforeEdit = Capture();
    }

    private void FeedGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction == DataGridEditAction.Cancel) { _beforeEdit = null; return; }
        var snap = _beforeEdit;
        _beforeEdit = null;
        // The snapshot is pushed through the dispatcher, after this handler returns, instead of at
        // once.
        if (snap != null) Dispatcher.BeginInvoke(() => { _undo.Push(snap); _redo.Clear(); });
    }

    // ---------- 打料单 ----------

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (NameBox.SelectedItem is not MixedFeedRecord feed) return;
        // The timestamp keeps repeated exports from sharing a default name.
        string suffix = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var dialog = new SaveFileDialog { Filter = "Excel|*.xlsx", FileName = $"{SafeFileName(feed.Name)}_{suffix}.xlsx" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        var data = _rows.Where(r => !r.IsTotal).ToList();
        var ingredients = _session.Database.GetIngredients(_session.User.Id).ToDictionary(i => i.Id);
        var table = data.Select(r => (r.Name, r.Price, r.Dm, r.Percent, r.Kg, r.BagKg, r.Bags)).ToList();
        // Nutrients are computed exactly as in Recalculate, so the file matches what the page
        // shows.
        var nutrients = NutritionEngine.EvaluatePremix(data.Where(r => ingredients.ContainsKey(r.IngredientId))
            .Select(r => { var p = ingredients[r.IngredientId].Profile.Clone(); p.Price = r.Price; p.DmPercent = r.Dm; return (p, r.Percent); }).ToList());
        double batch = Num.Try(BatchBox.Text, out double b) ? b : feed.BatchKg;   // 用输入框里最新的总公斤
        Ui.Guard(() => ExcelReports.WritePremix(dialog.FileName, feed.Name, batch, table, nutrients));   // 失败要报出来，不能装没事
    }

    private void Sheet_Click(object sender, RoutedEventArgs e)
    {
        if (NameBox.SelectedItem is not MixedFeedRecord feed) return;
        // 默认存到桌面。
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string suffix = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string file = $"精补料打料单_{SafeFileName(feed.Name)}_{suffix}.xlsx";
        var dialog = new SaveFileDialog
        {
            Filter = "Excel|*.xlsx",
            InitialDirectory = desktop,
            FileName = string.IsNullOrEmpty(desktop) ? file : Path.Combine(desktop, file)
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        var data = _rows.Where(r => !r.IsTotal).ToList();
        var table = data.Select(r => (r.Name, r.Price, r.Dm, r.Percent, r.Kg, r.BagKg, r.Bags)).ToList();
        double batch = Num.Try(BatchBox.Text, out double b) ? b : feed.BatchKg;
        Ui.Guard(() => ExcelReports.WritePremixSheet(dialog.FileName, feed.Name, batch, table));
    }

    /// <summary>名字里可能有文件名非法字符，写文件前先换成下划线。</summary>
    private static string SafeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string clean = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(clean) ? "精补料" : clean;
    }

    // ---------- 右键：从精补料编辑这一行原料的营养数据 ----------

    private void FeedGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The menu appears only for a right click inside the first displayed column.
        if (e.OriginalSource is not DependencyObject origin || !OnNameCell(origin)) return;
        var row = RowFrom(origin);
        if (row == null || row.IsTotal) return;
        var menu = new ContextMenu { PlacementTarget = FeedGrid, FontSize = 14 };
        var edit = new MenuItem { Header = "编辑原料营养" };
        edit.Click += (_, _) => OpenNutrition(row);
        menu.Items.Add(edit);
        // The clicked row is selected first, and marking the event handled stops default
        // right-click handling.
        FeedGrid.SelectedItem = row;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Walks up the visual parents until it reaches a DataGridCell. It checks display position, so
    /// this still follows whichever column is shown first after a reorder.
    /// </summary>
    private static bool OnNameCell(DependencyObject source)
    {
        while (true)
        {
            if (source is DataGridCell cell) return cell.Column.DisplayIndex == 0;
            if (VisualTreeHelper.GetParent(source) is not { } parent) return false;
            source = parent;
        }
    }

    /// <summary>
    /// Walks up the visual parents to the first DataGridRow that holds a PremixRow, or returns null
    /// at the root.
    /// </summary>
    private static PremixRow? RowFrom(DependencyObject source)
    {
        while (true)
        {
            if (source is DataGridRow row && row.Item is PremixRow item) return item;
            if (VisualTreeHelper.GetParent(source) is not { } parent) return null;
            source = parent;
        }
    }

    private void OpenNutrition(PremixRow row)
    {
        var ingredient = _session.Database.GetIngredients(_session.User.Id).FirstOrDefault(i => i.Id == row.IngredientId);
        if (ingredient == null) return;
        var window = new IngredientWindow(_session, ingredient) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() != true) return;   // 取消：表格不动
        // 重新读取改过的原料
        var fresh = _session.Database.GetIngredients(_session.User.Id).FirstOrDefault(i => i.Id == row.IngredientId);
        if (fresh == null) return;
        _loading = true;
        row.Name = fresh.Profile.Name;
        row.Price = fresh.Profile.Price;
        row.Dm = fresh.Profile.DmPercent;
        _loading = false;
        // Name, price and DM are updated under _loading and recalculated without saving, since the
        // edit was already stored by the ingredient dialog.
        Recalculate(false);
    }
}
