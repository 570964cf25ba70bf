/*
 * Edits the ingredient mix of one mixed feed as a grid of batch kilograms, from which percentages,
 * as-fed amounts for a given diet weight and a table of blended nutrients are recomputed. Rows are
 * loaded from the database scaled to the feed's batch weight, and a trailing total row is refilled
 * on each recalculation. Grid edits first push a snapshot of (ingredient id, batch kg, bag kg)
 * onto an undo stack, and undo or redo rebuild the rows from such snapshots. On save, the current
 * snapshot is compared with the one taken at load or last save, which decides whether only the
 * feed record or also its lines are persisted. A dirty flag makes closing ask for confirmation.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BeefRation.Core;

namespace BeefRation;

public partial class MixRatioWindow : Window
{
	/// <summary>
	/// A record, so RecipeChanged compares snapshots by value with != rather than by reference.
	/// </summary>
	private sealed record RatioSnap(long Id, double Kg, double Bag);

	private readonly AppSession _session;
	private readonly MixedFeedRecord _feed;
	/// <summary>
	/// Clamped to non-negative; this diet weight is spread over the rows by percentage as the
	/// as-fed amount.
	/// </summary>
	private readonly double _dietKg;
	private readonly long? _formulaId;
	private readonly ObservableCollection<RatioRow> _rows = new();
	private readonly Stack<List<RatioSnap>> _undo = new();
	private readonly Stack<List<RatioSnap>> _redo = new();
	/// <summary>
	/// Baseline from load or the last successful save that RecipeChanged compares against.
	/// </summary>
	private List<RatioSnap> _loaded = new();
	/// <summary>
	/// Name at load or last save, handed to MixSave.Persist along with the possibly renamed feed.
	/// </summary>
	private string _loadedName = "";
	/// <summary>
	/// Set while rows are rebuilt so Kg_LostFocus ignores focus-loss events raised as cells are
	/// cleared.
	/// </summary>
	private bool _loading;
	private bool _dirty;
	private bool _saved;

	public bool Saved => _saved;

	public MixRatioWindow(AppSession session, MixedFeedRecord feed, double dietKg, long? formulaId)
	{
		_session = session;
		_feed = feed;
		_dietKg = Math.Max(0, dietKg);
		_formulaId = formulaId;
		_loadedName = feed.Name;
		InitializeComponent();
		TitleText.Text = "混合饲料配比 — " + feed.Name;
		FeedGrid.ItemsSource = _rows;
		Closing += OnClosing;
		LoadLines();
		// Baseline is captured after LoadLines has rounded the rows, and the flag is reset, so
		// opening the window counts as unchanged.
		_loaded = Capture();
		_dirty = false;
	}

	private void LoadLines()
	{
		_loading = true;
		_rows.Clear();
		var ingredients = _session.Database.GetIngredients(_session.User.Id).ToDictionary(i => i.Id);
		var lines = _session.Database.GetMixedFeedLines(_feed.Id)
			.Where(l => ingredients.ContainsKey(l.IngredientId)).ToList();
		// Stored percents are normalised rather than trusted. For example, 30 and 90 with a 1000
		// kg batch give fractions 0.25 and 0.75, so 250 and 750 kg. Negative percents count as
		// zero, and lines whose ingredient is not in the user's list are dropped before the sum.
		double inputTotal = lines.Sum(l => Math.Max(0, l.Percent));
		foreach (var line in lines)
		{
			var p = ingredients[line.IngredientId].Profile;
			double fraction = inputTotal <= 0 ? 0 : Math.Max(0, line.Percent) / inputTotal;
			_rows.Add(new RatioRow
			{
				IngredientId = line.IngredientId,
				Name = p.Name,
				Dm = p.DmPercent,
				Price = p.Price,
				ForagePercent = p.ForagePercent,
				Profile = p,
				BagKg = BagWeights.Resolve(p.Name, line.BagKg, p.Category),
				BatchKg = _feed.BatchKg * fraction
			});
		}
		// Always appended last, because Recalculate and Print_Click locate it with LastOrDefault
		// plus IsTotal.
		_rows.Add(new RatioRow { IsTotal = true, Name = "合计" });
		_loading = false;
		Recalculate(push: false);
	}

	private void Recalc_Click(object sender, RoutedEventArgs e) => Recalculate(push: true);

	private void Recalculate(bool push)
	{
		if (push) Push();
		var body = _rows.Where(r => !r.IsTotal).ToList();
		foreach (var row in body)
		{
			// Batch kg is rounded to feed precision so that percentages derive from the shown
			// values. It is written back only when it differs by more than 1e-7.
			double shown = Num.RoundFeedKg(row.BatchKg);
			if (Math.Abs(shown - row.BatchKg) > 1e-7) row.BatchKg = shown;
		}
		double total = body.Sum(r => Math.Max(0, r.BatchKg));
		// If every batch is zero, rows get equal shares instead, e.g. 4 rows at 25% each.
		foreach (var row in body)
			row.Percent = total > 0 ? Math.Max(0, row.BatchKg) / total * 100
				: (body.Count == 0 ? 0 : 100.0 / body.Count);
		double pctTotal = body.Sum(r => Math.Max(0, r.Percent));
		// As-fed kg is the diet weight times the row's share, e.g. a 20 kg diet with 25% and 75%
		// gives 5 and 15 kg.
		foreach (var row in body)
			row.AsFedKg = pctTotal > 0 ? _dietKg * Math.Max(0, row.Percent) / pctTotal : 0;

		var totalRow = _rows.LastOrDefault();
		if (totalRow is { IsTotal: true })
		{
			totalRow.BatchKg = total;
			totalRow.Percent = body.Sum(r => r.Percent);
			totalRow.AsFedKg = body.Sum(r => r.AsFedKg);
			// Price and dry matter on the total row are percent-weighted averages, not sums.
			totalRow.Price = pctTotal > 0 ? body.Sum(r => r.Percent * r.Price) / pctTotal : 0;
			totalRow.Dm = pctTotal > 0 ? body.Sum(r => r.Percent * r.Dm) / pctTotal : 0;
		}
		ShowNutrients(body);
		if (push) _dirty = true;
	}

	private void ShowNutrients(List<RatioRow> data)
	{
		// Only rows with a positive percent enter the blend.
		var blend = MixMath.Blend(data.Where(r => r.Percent > 0)
			.Select(r => (r.Profile, r.Percent)).ToList());
		// Blend values are on a dry basis, and each as-fed column multiplies them by this
		// fraction, e.g. CP 14% of DM at 50% DM shows 7% as-fed.
		double dmFraction = blend.DmPercent / 100.0;
		var ratioEnergy = Energy.FromTdn(blend.Tdn);
		double percentTotal = data.Sum(r => Math.Max(0, r.Percent));
		double roughageKg = data.Sum(r => Math.Max(0, r.Percent) * r.ForagePercent / 100);
		double dmKg = data.Sum(r => Math.Max(0, r.Percent) * r.Dm / 100);
		double roughageDmKg = data.Sum(r => Math.Max(0, r.Percent) * r.Dm / 100 * r.ForagePercent / 100);
		string pct(double value) => Num.N(value, 2);
		// As-fed roughage share weights ForagePercent by percent alone, while the dry-basis share
		// also weights each row by its DM.
		double fiberInputPct = percentTotal > 0 ? roughageKg / percentTotal * 100 : 0;
		double fiberDmPct = dmKg > 0 ? roughageDmKg / dmKg * 100 : 0;
		NutrientGrid.ItemsSource = new[]
		{
			Row("干物质比例, %", pct(blend.DmPercent), "100.00"),
			Row("干物质, kg", Num.N(_dietKg, 2), Num.N(_dietKg * dmFraction, 2)),
			Row("粗蛋白(CP), %", pct(blend.Cp * dmFraction), pct(blend.Cp)),
			Row("粗饲料比例, %", pct(fiberInputPct), pct(fiberDmPct)),
			Row("NDF, %", pct(blend.Ndf * dmFraction), pct(blend.Ndf)),
			Row("淀粉, %", pct(blend.Starch * dmFraction), pct(blend.Starch)),
			Row("TDN, %", pct(blend.Tdn * dmFraction), pct(blend.Tdn)),
			Row("代谢能 ME, Mcal/kg", Num.N(ratioEnergy.Me * dmFraction, 2), Num.N(ratioEnergy.Me, 2)),
			Row("维持净能 NEm, Mcal/kg", Num.N(ratioEnergy.Nem * dmFraction, 2), Num.N(ratioEnergy.Nem, 2)),
			Row("增重净能 NEg, Mcal/kg", Num.N(ratioEnergy.Neg * dmFraction, 2), Num.N(ratioEnergy.Neg, 2)),
			Row("钙 Ca, %", pct(blend.Ca * dmFraction), pct(blend.Ca)),
			Row("磷 P, %", pct(blend.P * dmFraction), pct(blend.P))
		};
	}

	private static RatioNutrient Row(string name, string asFed, string dry) =>
		new() { Name = name, AsFed = asFed, Dry = dry };

	private void Kg_LostFocus(object sender, RoutedEventArgs e)
	{
		// Skips events during rebuilds and on the total row.
		if (_loading || sender is not TextBox box || box.DataContext is not RatioRow row || row.IsTotal) return;
		// Unparseable or negative input reverts the box to the row's current text without
		// recording an undo step.
		if (!Num.Try(box.Text, out double v) || v < 0) { box.Text = row.BatchText; return; }
		// An unchanged value pushes no undo state and leaves the dirty flag alone.
		if (Math.Abs(v - row.BatchKg) < 1e-7) return;
		Push();
		row.BatchKg = v;
		_dirty = true;
		Recalculate(push: false);
	}

	private void Add_Click(object sender, RoutedEventArgs e)
	{
		var picker = new AddIngredientWindow(_session, false, _rows.Where(r => !r.IsTotal).Select(r => r.IngredientId)) { Owner = this };
		if (picker.ShowDialog() != true) return;
		Push();
		foreach (var ingredient in picker.PickedIngredients)
		{
			// Ingredients already in the grid are skipped, and each new one starts at 40 kg.
			if (_rows.Any(r => r.IngredientId == ingredient.Id)) continue;
			// New rows go above the 合计 row and take the ingredient's standard bag.
			_rows.Insert(Math.Max(0, _rows.Count - 1), new RatioRow
			{
				IngredientId = ingredient.Id,
				Name = ingredient.Profile.Name,
				Dm = ingredient.Profile.DmPercent,
				Price = ingredient.Profile.Price,
				ForagePercent = ingredient.Profile.ForagePercent,
				Profile = ingredient.Profile,
				BagKg = BagWeights.For(ingredient.Profile.Name, ingredient.Profile.Category),
				BatchKg = 40
			});
		}
		_dirty = true;
		Recalculate(push: false);
	}

	private void Delete_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not Button { DataContext: RatioRow row } || row.IsTotal) return;
		Push();
		_rows.Remove(row);
		_dirty = true;
		Recalculate(push: false);
	}

	private void Rename_Click(object sender, RoutedEventArgs e)
	{
		string? name = Ui.Ask(this, "修改混合料名称", "混合饲料名称",
			_feed.Name);
		// Renaming takes no snapshot, so undo does not revert it and RecipeChanged ignores it,
		// though it still marks the window dirty.
		if (name == null || name == _feed.Name) return;
		_feed.Name = name;
		TitleText.Text = "混合饲料配比 — " + name;
		_dirty = true;
	}

	private void Save_Click(object sender, RoutedEventArgs e)
	{
		// A failed or cancelled save leaves both flags as they were, so closing still asks.
		if (!Persist(out bool created)) return;
		_saved = true;
		_dirty = false;
		if (!created) MessageBox.Show("已保存混合饲料。", "肉牛日粮配方");
	}

	private bool RecipeChanged()
	{
		var snaps = Capture();
		// Snapshots are compared position by position, so reordering alone counts as a change.
		return snaps.Count != _loaded.Count ||
			snaps.Where((s, i) => s != _loaded[i]).Any();
	}

	/// <summary>Returns false when the save was cancelled or failed.</summary>
	private bool Persist(out bool created)
	{
		created = false;

		var body = _rows.Where(r => !r.IsTotal).ToList();
		double total = body.Sum(r => Math.Max(0, r.BatchKg));
		// With no positive batch kg, the feed's stored batch weight is used, or 1000 kg if that is
		// not positive.
		if (total <= 0) total = _feed.BatchKg > 0 ? _feed.BatchKg : 1000;

		var lines = body.Select(r => new MixedFeedLineRecord
		{
			IngredientId = r.IngredientId,
			Percent = r.Percent,
			BagKg = r.BagKg > 0 ? r.BagKg : BagWeights.For(r.Name, r.Profile.Category)
		}).ToList();

		// An unchanged recipe saves only the feed record with its batch total; a false result from
		// Ui.Guard fails the save.
		if (!RecipeChanged())
		{
			_feed.BatchKg = total;
			if (!Ui.Guard(() => _session.Database.SaveMixedFeed(_feed))) return false;
			_loadedName = _feed.Name;
			_loaded = Capture();
			return true;
		}

		var decision = MixSave.Persist(_session, this, _feed, lines, total,
			_formulaId, true, "混合料", _loadedName);
		// Cancelled or deferred results report failure, which keeps the window dirty.
		if (decision is MixSave.Result.Cancelled or MixSave.Result.Deferred) return false;
		TitleText.Text = "混合饲料配比 — " + _feed.Name;
		_loadedName = _feed.Name;
		_loaded = Capture();
		created = decision == MixSave.Result.Created;
		return true;
	}

	private void Batch_Click(object sender, RoutedEventArgs e)
	{
		var body = _rows.Where(r => !r.IsTotal).ToList();
		var lines = new List<MixBatchLine>();
		int order = 1;
		foreach (var r in body)
		{
			double kg = Num.RoundFeedKg(r.BatchKg);
			// Bag counts may be fractional, and rows without a positive bag weight count zero
			// bags.
			double bags = r.BagKg <= 0 ? 0 : kg / r.BagKg;
			lines.Add(new MixBatchLine
			{
				Order = order, Name = r.Name, Percent = r.Percent, Kg = kg,
				BagKg = r.BagKg, Bags = bags
			});
			order++;
		}
		// Total kg sums the rounded line kg, so it matches the listed lines.
		lines.Add(new MixBatchLine
		{
			Name = "合计", Percent = body.Sum(r => r.Percent),
			Kg = lines.Sum(l => l.Kg), Bags = lines.Sum(l => l.Bags), IsTotal = true
		});
		new MixBatchWindow(_feed.Name, lines) { Owner = this }.ShowDialog();
	}

	private void Print_Click(object sender, RoutedEventArgs e)
	{
		var rows = _rows.Where(r => !r.IsTotal).Select(r => (IReadOnlyList<string>)new[]
		{
			r.Name, Num.N(r.Dm, 1), Num.N(r.Price, 2), Num.N(r.AsFedKg, 3), Num.N(r.Percent, 2),
			Num.FeedKg(r.BatchKg)
		}).ToList();
		var totalRow = _rows.LastOrDefault();
		if (totalRow is { IsTotal: true })
			rows.Add(new[]
			{
				"合计", Num.N(totalRow.Dm, 1), Num.N(totalRow.Price, 2),
				Num.N(totalRow.AsFedKg, 3), Num.N(totalRow.Percent, 2), Num.FeedKg(totalRow.BatchKg)
			});
		PrintSheets.Print("混合饲料配比", _feed.Name, new[]
		{
			"原料名称", "干物质%", "单价", "鲜基饲喂量kg", "配比%", "配料kg"
		}, rows, true);
	}

	private void Close_Click(object sender, RoutedEventArgs e) => Close();

	private void OnClosing(object? sender, CancelEventArgs e)
	{
		if (_dirty && !Ui.Confirm("还有未保存的配比修改。确定关闭并放弃这些修改？"))
			e.Cancel = true;
	}

	private List<RatioSnap> Capture() => _rows.Where(r => !r.IsTotal)
		.Select(r => new RatioSnap(r.IngredientId, r.BatchKg, r.BagKg)).ToList();

	/// <summary>
	/// Any new edit discards the redo history.
	/// </summary>
	private void Push() { _undo.Push(Capture()); _redo.Clear(); }

	private void Undo_Click(object sender, RoutedEventArgs e) => Shift(_undo, _redo);
	private void Redo_Click(object sender, RoutedEventArgs e) => Shift(_redo, _undo);

	/// <summary>
	/// The current state goes onto the opposite stack before the popped one is applied, so each
	/// undo can be redone and vice versa.
	/// </summary>
	private void Shift(Stack<List<RatioSnap>> from, Stack<List<RatioSnap>> to)
	{
		if (from.Count == 0) return;
		to.Push(Capture());
		Apply(from.Pop());
		_dirty = true;
	}

	/// <summary>
	/// Snapshot bag weights are kept as stored, and ingredients no longer in the user's list are
	/// dropped from the rebuilt grid.
	/// </summary>
	private void Apply(List<RatioSnap> snaps)
	{
		var ingredients = _session.Database.GetIngredients(_session.User.Id).ToDictionary(i => i.Id);
		_loading = true;
		_rows.Clear();
		foreach (var snap in snaps)
			if (ingredients.TryGetValue(snap.Id, out var ingredient))
				_rows.Add(new RatioRow
				{
					IngredientId = snap.Id,
					Name = ingredient.Profile.Name,
					Dm = ingredient.Profile.DmPercent,
					Price = ingredient.Profile.Price,
					ForagePercent = ingredient.Profile.ForagePercent,
					Profile = ingredient.Profile,
					BagKg = snap.Bag,
					BatchKg = snap.Kg
				});
		_rows.Add(new RatioRow { IsTotal = true, Name = "合计" });
		_loading = false;
		Recalculate(push: false);
	}
}
