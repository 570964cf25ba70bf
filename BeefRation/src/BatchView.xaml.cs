/*
 * Shows a batching sheet for the session's current formula and keeps four numeric inputs (head
 * count, start portions, step portions, meals per day) in step with the database. Refresh reloads
 * the formula by id, rewrites one particular old combination of settings, fills the boxes and
 * calls Rebuild. SaveInputs checks the boxes, recalculates the portions when head count or meals
 * change, saves, and then rebuilds. Rebuild gives each formula line a name, turns the lines into
 * rows with BatchSheet and recreates the grid columns. SortOrder_Click and Excel_Click both work
 * from the rows that Rebuild leaves behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BeefRation.Core;
using Microsoft.Win32;

namespace BeefRation;

public partial class BatchView : UserControl, IScreen
{
    private readonly AppSession _session;
    /// <summary>
    /// Set while code writes the input boxes, so SaveInputs returns at once and does not save
    /// values that are only partly filled in.
    /// </summary>
    private bool _loading;
    private List<BatchRow> _rows = [];
    /// <summary>
    /// Kept in the same order as the first non-total rows of _rows, because SortOrder_Click pairs
    /// row i with line i.
    /// </summary>
    private List<FormulaLineRecord> _lines = [];

    public BatchView(AppSession session) { _session = session; InitializeComponent(); }

    public void Refresh()
    {
        // Reads a fresh copy by id instead of the session's object, so edits saved elsewhere show
        // up here.
        var f = _session.Formula == null ? null : _session.Database.GetFormula(_session.Formula.Id);
        _loading = true;
        NameBox.Text = f?.Name ?? ""; BreedBox.Text = f?.Breed ?? "";
        // Only the exact values 20 heads, 1 meal, 20 start and 10 step count as this case; they
        // become 100 heads, 2 meals and derived portions, and are saved once.
        if (f != null && IsLegacyBatch(f))
        {
            f.HeadCount = 100; f.MealsPerDay = 2;
            f.StartPortions = BatchSheet.StartPortionsFor(100, 2);
            f.StepPortions = BatchSheet.StepPortionsFor(100);
            _session.Database.SaveFormula(f);
        }
        HeadBox.Text = f == null ? "" : Num.N(f.HeadCount, 0);
        StartBox.Text = f == null ? "" : Num.N(f.StartPortions, 0);
        StepBox.Text = f == null ? "" : Num.N(f.StepPortions, 0);
        MealsBox.Text = f == null ? "" : Num.N(f.MealsPerDay, 0);
        _loading = false;
        // Keeps the session's copy the same as the stored record, including after the rewrite
        // above.
        if (f != null) _session.ReplaceFormula(f);
        Rebuild();
    }

    /// <summary>
    /// Returns true even when checking fails and a message is shown instead of saving.
    /// </summary>
    public bool Flush() { SaveInputs(this, new RoutedEventArgs()); return true; }

    private void SaveInputs(object sender, RoutedEventArgs e)
    {
        if (_loading || _session.Formula == null) return;
        // All four boxes must parse, or nothing is saved.
        if (!Num.Try(HeadBox.Text, out var heads) || !Num.Try(StartBox.Text, out var start)
            || !Num.Try(StepBox.Text, out var step) || !Num.Try(MealsBox.Text, out var meals))
        { MessageBox.Show("牛头数、头份和顿数需要填数字。", "肉牛日粮配方"); return; }
        if (meals <= 0) { MessageBox.Show("每日顿数至少为 1。", "肉牛日粮配方"); return; }
        var current = _session.Database.GetFormula(_session.Formula.Id); if (current == null) return;
        // Portions are recalculated when the head or meals box raised the event, or when either
        // value differs from the stored one by more than .001. An edit made only in the start or
        // step box therefore keeps the typed portions.
        if (sender == HeadBox || sender == MealsBox || Math.Abs(current.HeadCount - heads) > .001 || Math.Abs(current.MealsPerDay - meals) > .001)
        {
            // For example, 12.5 heads rounds to 13 and -3 becomes 0. A meals value of 0.4 gets
            // past the check above, rounds to 0, and is then raised to 1.
            heads = Math.Round(Math.Max(0, heads), MidpointRounding.AwayFromZero);
            meals = Math.Max(1, Math.Round(meals, MidpointRounding.AwayFromZero));
            start = BatchSheet.StartPortionsFor(heads, meals); step = BatchSheet.StepPortionsFor(heads);
            _loading = true;
            HeadBox.Text = Num.N(heads, 0); MealsBox.Text = Num.N(meals, 0);
            StartBox.Text = Num.N(start, 0); StepBox.Text = Num.N(step, 0);
            _loading = false;
        }
        current.HeadCount = heads; current.StartPortions = start;
        current.StepPortions = step; current.MealsPerDay = meals;
        // If the save fails, the session and the grid are left as they were.
        if (!Ui.Guard(() => _session.Database.SaveFormula(current))) return;
        _session.ReplaceFormula(current); Rebuild();
    }

    private void Rebuild()
    {
        // Columns are rebuilt each time because their headers include the current portion counts.
        Grid.Columns.Clear(); Grid.ItemsSource = null;
        if (_session.Formula == null) return;
        var f = _session.Formula;
        var ingredients = _session.Database.GetIngredients(_session.User.Id).ToDictionary(i => i.Id);
        var mixes = _session.Database.GetMixedFeeds(_session.User.Id).ToDictionary(i => i.Id);
        _lines = _session.Database.GetLines(f.Id).ToList();
        // The name comes from the ingredient's profile, then from the mixed feed, and otherwise
        // from a generic label. A line whose id is not found still produces a row.
        var values = _lines.Select(line => (line.IngredientId is { } iid && ingredients.TryGetValue(iid, out var ing) ? ing.Profile.Name
            : line.MixedFeedId is { } mid && mixes.TryGetValue(mid, out var mix) ? mix.Name : "原料", line.AsFedKg)).ToList();
        _rows = BatchSheet.Build(values, f.StartPortions, f.StepPortions).ToList();
        var (p1, p2, p3) = BatchSheet.Portions(f.StartPortions, f.StepPortions);
        // Only the order column can be edited, and only the name column stretches to fill the
        // width.
        AddText("顺序", "OrderText", 72, editable: true); AddText("原料名称", "Name", 180, star: true); AddText("配方量kg", "FormulaKg", 110);
        AddText($"头份({BatchSheet.Whole(p1)})", "Portions1Text", 120); AddText($"秤显示({BatchSheet.Whole(p1)})", "Scale1Text", 140);
        AddText($"头份({BatchSheet.Whole(p2)})", "Portions2Text", 120); AddText($"秤显示({BatchSheet.Whole(p2)})", "Scale2Text", 140);
        AddText($"头份({BatchSheet.Whole(p3)})", "Portions3Text", 120); AddText($"秤显示({BatchSheet.Whole(p3)})", "Scale3Text", 140);
        Grid.ItemsSource = _rows;
    }

    private void AddText(string header, string path, double width, bool star = false, bool editable = false) => Grid.Columns.Add(new DataGridTextColumn
    {
        Header = header, Binding = new Binding(path) { StringFormat = path == "FormulaKg" ? "F3" : null,
            Mode = editable ? BindingMode.TwoWay : BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
        Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width), MinWidth = width, IsReadOnly = !editable,
        ElementStyle = (Style)FindResource(path == "Name" ? "NameCell" : "NumCell")
    });

    private void Grid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        // Editing is allowed only in the first displayed column, and never on a total row.
        if (e.Column.DisplayIndex != 0 || e.Row.Item is BatchRow { IsTotal: true }) e.Cancel = true;
    }

    private void SortOrder_Click(object sender, RoutedEventArgs e)
    {
        if (_session.Formula == null || _lines.Count == 0) return;
        // Commits any open cell and row edit, so typed order values reach the rows before they are
        // read.
        Grid.CommitEdit(DataGridEditingUnit.Cell, true);
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        int count = Math.Min(_lines.Count, _rows.Count(r => !r.IsTotal));
        // Ties in Order keep the previous position. For example, orders 2, 1, 2 give the lines at
        // positions 1, 0, 2.
        var ordered = _rows.Take(count).Select((row, index) => (row, line: _lines[index], index))
            .OrderBy(item => item.row.Order).ThenBy(item => item.index).Select(item => item.line).ToList();
        _session.Database.ReplaceLines(_session.Formula.Id, ordered);
        Rebuild();
    }

    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character that is not allowed in file names becomes '_', and surrounding spaces are
        // trimmed.
        var safe = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        // A name that ends up blank falls back to a fixed default.
        return string.IsNullOrWhiteSpace(safe) ? "配方" : safe;
    }

    private static bool IsLegacyBatch(FormulaRecord formula)
        => Math.Abs(formula.HeadCount - 20) < .001 && Math.Abs(formula.MealsPerDay - 1) < .001
        && Math.Abs(formula.StartPortions - 20) < .001 && Math.Abs(formula.StepPortions - 10) < .001;

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        if (_session.Formula == null || _rows.Count == 0) return;
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // The time stamp keeps each export's file name distinct, down to the second.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var fileName = $"打料单_{SafeFileName(_session.Formula.Name)}_{stamp}.xlsx";
        var dialog = new SaveFileDialog { Filter = "Excel|*.xlsx", InitialDirectory = desktop,
            FileName = string.IsNullOrEmpty(desktop) ? fileName : Path.Combine(desktop, fileName) };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        var formula = _session.Formula;
        // Exports the rows as they were last built; the result of Guard is not checked.
        Ui.Guard(() => ExcelReports.WriteBatch(dialog.FileName, "打料单  " + formula.Name,
            $"{formula.Breed}    牛头数 {Num.N(formula.HeadCount, 0)}    每日顿数 {Num.N(formula.MealsPerDay, 0)}", _rows, formula.StartPortions, formula.StepPortions));
    }
}
