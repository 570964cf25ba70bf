/*
 * Dialog that lists the user's ingredients, and optionally the mixed feeds usable on the current
 * farm, as rows that can be ticked and filtered by category and search text. The rows are built
 * once in the constructor, and filtering only changes which of them the grid shows. On OK, the
 * ticked rows are split into PickedIngredients and PickedMixedFeeds for the caller to read after
 * ShowDialog.
 */
using System.Windows;
using BeefRation.Core;

namespace BeefRation;

/// <summary>从原料库（和精补料）里勾选若干项加入当前表格。</summary>
public partial class AddIngredientWindow : Window
{
    private const string MixedFeedCategory = "精补料";
    private readonly List<Row> _rows;

    public IReadOnlyList<IngredientRecord> PickedIngredients { get; private set; } = Array.Empty<IngredientRecord>();
    public IReadOnlyList<MixedFeedRecord> PickedMixedFeeds { get; private set; } = Array.Empty<MixedFeedRecord>();

    public AddIngredientWindow(AppSession session, bool includeMixedFeeds = false, IEnumerable<long>? excludeIds = null)
    {
        InitializeComponent();
        // Ids in excludeIds are left out of the list, for example items already in the caller's
        // table.
        var excluded = excludeIds?.ToHashSet() ?? new HashSet<long>();
        var farmId = session.Farm?.Id;
        var all = session.Database.GetIngredients(session.User.Id);
        // Farm ingredients of other farms are not usable here.
        _rows = all.Where(i => (i.Scope != IngredientScope.Farm || i.FarmId == farmId) && !excluded.Contains(i.Id))
            .Select(i => new Row { Ingredient = i, ItemNo = i.ItemNo.ToString(), Name = i.Profile.Name, Code = i.Profile.Code, Scope = i.ScopeText, Category = Catalogs.CategoryName(i.Profile.Category) })
            .ToList();
        // Mixed feeds need a current farm, so none are added without one, even if
        // includeMixedFeeds is true; each feed's lines are loaded and checked against the
        // ingredients, looked up by id, through VisibleInFarm.
        if (includeMixedFeeds && farmId is { } farm)
        {
            var byId = all.ToDictionary(i => i.Id);
            _rows.AddRange(session.Database.GetMixedFeeds(session.User.Id)
                .Where(f => f.VisibleInFarm(farm, session.Database.GetMixedFeedLines(f.Id), byId))
                .Select(f => new Row { MixedFeed = f, Name = f.Name, Scope = MixedFeedCategory, Category = MixedFeedCategory }));
        }
        // The first entry is the "all" choice, then the catalog categories, then the mixed-feed
        // category only when it is included; index 0 starts on all.
        CategoryBox.ItemsSource = new[] { "全部" }.Concat(Catalogs.CategoryNames).Concat(includeMixedFeeds ? new[] { MixedFeedCategory } : Array.Empty<string>()).ToList();
        CategoryBox.SelectedIndex = 0;
        ApplyFilter();
    }

    /// <summary>
    /// A row passes when the category is all or matches, and the search word is empty, found in the
    /// name or code ignoring case, or found in the item number as typed. Mixed-feed rows have an
    /// empty Code and ItemNo, so a search can only match their name.
    /// </summary>
    private void ApplyFilter()
    {
        var word = SearchBox.Text.Trim();
        var category = CategoryBox.SelectedItem as string ?? "全部";
        // Ticks live on the rows, so picks survive a change of filter.
        Grid.ItemsSource = _rows.Where(r => category == "全部" || r.Category == category)
            .Where(r => word.Length == 0 || r.Name.Contains(word, StringComparison.OrdinalIgnoreCase)
                     || r.Code.Contains(word, StringComparison.OrdinalIgnoreCase) || r.ItemNo.Contains(word, StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>
    /// Setting SelectedIndex in the constructor raises SelectionChanged; the constructor filters once itself.
    /// </summary>
    private void Filter_Changed(object sender, RoutedEventArgs e) { if (IsLoaded) ApplyFilter(); }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Only ticked rows: clicking a row's check box also highlights it, so highlight says nothing.
        var picked = _rows.Where(r => r.Picked).ToList();
        // Each row carries either an Ingredient or a MixedFeed, and that decides which list it
        // lands in.
        PickedIngredients = picked.Where(r => r.Ingredient != null).Select(r => r.Ingredient!).ToList();
        PickedMixedFeeds = picked.Where(r => r.MixedFeed != null).Select(r => r.MixedFeed!).ToList();
        DialogResult = true;
    }

    private sealed class Row
    {
        public IngredientRecord? Ingredient { get; init; }
        public MixedFeedRecord? MixedFeed { get; init; }
        public string ItemNo { get; init; } = "";
        public string Name { get; init; } = "";
        public string Code { get; init; } = "";
        public string Scope { get; init; } = "";
        public string Category { get; init; } = "";
        public bool Picked { get; set; }
    }
}
