/*
 * A WPF control that lists the current user's feed ingredients in a wide read-only grid and lets
 * the user create, edit, import from CSV and delete them. Data comes in only through Load, which
 * caches every record from the session database for the user in _all; ApplyFilter then narrows
 * that cache by scope, category and search text and wraps each match in an IngredientVm row whose
 * string properties the code-built columns bind to by name. Every dialog or import that succeeds
 * calls Load again, so the grid is re-queried rather than patched. Records whose CanEdit is false
 * cannot be edited or deleted from here.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using BeefRation.Core;
using Microsoft.Win32;

namespace BeefRation;

public partial class LibraryView : UserControl, IScreen
{
    private readonly AppSession _session;
    /// <summary>
    /// Full unfiltered list for the user; the filters run over this cache, so changing them never
    /// queries the database.
    /// </summary>
    private List<IngredientRecord> _all = new();

    public LibraryView(AppSession session)
    {
        _session = session;
        InitializeComponent();
        BuildColumns();
        ScopeBox.ItemsSource = new[] { "全部", "基础原料", "用户原料", "农场原料" };
        CategoryBox.ItemsSource = new[] { "全部" }.Concat(Catalogs.CategoryNames).ToList();
        // Setting these indexes raises the selection handlers, but they skip filtering while the
        // control is not yet loaded; the grid stays empty until Refresh runs Load.
        ScopeBox.SelectedIndex = 0;
        CategoryBox.SelectedIndex = 0;
    }

    public void Refresh() => Load();
    /// <summary>
    /// Returns true every time: this screen keeps no pending edits of its own, because changes are
    /// made inside IngredientWindow dialogs.
    /// </summary>
    public bool Flush() => true;

    private void Load()
    {
        _all = _session.Database.GetIngredients(_session.User.Id).ToList();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var word = SearchBox.Text.Trim();
        // A missing selection is treated like the "全部" entry, which switches that filter off.
        var scope = ScopeBox.SelectedItem as string ?? "全部";
        var category = CategoryBox.SelectedItem as string ?? "全部";

        // Scope matches by prefix of ScopeText, so a record whose scope text adds detail after the
        // scope name still matches it. Category is compared by display name, not by enum value.
        Grid.ItemsSource = _all.Where(i => scope == "全部" || i.ScopeText.StartsWith(scope, StringComparison.Ordinal))
            .Where(i => category == "全部" || Catalogs.CategoryName(i.Profile.Category) == category)
            .Where(i => word.Length == 0 || i.Profile.Name.Contains(word, StringComparison.OrdinalIgnoreCase)
                     || i.Profile.Code.Contains(word, StringComparison.OrdinalIgnoreCase) || i.ItemNo.ToString().Contains(word, StringComparison.Ordinal))
            .Select(i => new IngredientVm(i))
            .ToList();
        // Rebinding can leave a different selection, so the Edit button is recomputed; with no
        // selection it is disabled.
        EditButton.IsEnabled = Selected()?.CanEdit ?? false;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();
    private void ScopeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsLoaded) ApplyFilter(); }
    private void CategoryBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsLoaded) ApplyFilter(); }

    /// <summary>
    /// One grid row: each property formats or derives a single column value from the wrapped
    /// record, and Source carries the record back for editing and deleting.
    /// </summary>
    private sealed class IngredientVm
    {
        public IngredientRecord Source { get; }
        private IngredientProfile Feed => Source.Profile;
        public IngredientVm(IngredientRecord source) => Source = source;

        /// <summary>
        /// NaN and infinities show as "—"; other values are rounded to three decimals in invariant
        /// culture with trailing zeros dropped, so 12.34567 shows "12.346" and 5.0 shows "5".
        /// </summary>
        private static string F(double value) => double.IsNaN(value) || double.IsInfinity(value) ? "—" : Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);

        public string ItemNo => Source.ItemNo.ToString();
        public string Name => Feed.Name;
        public string Scope => Source.ScopeText;
        public string Category => Catalogs.CategoryName(Feed.Category);
        public string Forage => F(Feed.ForagePercent);
        public string Dm => F(Feed.DmPercent);
        /// <summary>
        /// Price is the one numeric column formatted through Num.N rather than F.
        /// </summary>
        public string Price => Num.N(Feed.Price);
        public string Paf => F(Feed.Paf);
        public string Cp => F(Feed.Cp);
        public string Fat => F(Feed.Fat);
        public string Ash => F(Feed.Ash);
        public string Adf => F(Feed.Adf);
        public string Ndf => F(Feed.Ndf);
        /// <summary>
        /// Falls back to ForageNdfEffective whenever ForageNdf is zero or negative.
        /// </summary>
        public string ForageNdf => F(Feed.ForageNdf > 0 ? Feed.ForageNdf : Feed.ForageNdfEffective);
        /// <summary>
        /// NFC by difference, clamped at zero: CP 20, fat 5, ash 6, NDF 40 gives 29; if those four
        /// add to more than 100 the cell shows 0.
        /// </summary>
        public string Nfc => F(Math.Max(0, 100 - Feed.Cp - Feed.Fat - Feed.Ash - Feed.Ndf));
        public string Starch => F(Feed.Starch);
        public string Sugar => F(Feed.Sugar);
        public string SolubleFiber => F(Feed.SolubleFiber);
        public string Tdn => F(Feed.Tdn);
        public string Me => F(Feed.Me);
        public string Nem => F(Feed.Nem);
        public string Neg => F(Feed.Neg);
        public string Nel => F(Feed.Nel);
        public string ENdf => F(Feed.ENdf);
        public string ENdfOfNdf => F(Feed.ENdfOfNdf);
        public string Lignin => F(Feed.Lignin);
        /// <summary>
        /// Converts the %CP share to %DM: CP 20 with RdpOfCp 60 gives 12.
        /// </summary>
        public string Rdp => F(Feed.Cp * Feed.RdpOfCp / 100);
        /// <summary>
        /// The remainder of CP after RDP, clamped so RdpOfCp above 100 yields 0: CP 20 with RdpOfCp
        /// 60 gives 8.
        /// </summary>
        public string Rup => F(Feed.Cp * Math.Max(0, 100 - Feed.RdpOfCp) / 100);
        public string SolubleCp => F(Feed.SolubleCp);
        public string RdpOfCp => F(Feed.RdpOfCp);
        public string RupOfCp => F(Math.Max(0, 100 - Feed.RdpOfCp));
        /// <summary>
        /// Soluble protein as a share of CP, 0 when CP is not positive to avoid dividing by zero:
        /// SolubleCp 6 with CP 20 gives 30.
        /// </summary>
        public string SolubleOfCp => F(Feed.Cp > 0 ? Feed.SolubleCp / Feed.Cp * 100 : 0);
        public string Adicp => F(Feed.Adicp);
        public string Ndicp => F(Feed.Ndicp);
        public string RupDigest => F(Feed.RupDigest);
        public string Arg => F(Feed.ArgOfCp);
        public string Ile => F(Feed.IleOfCp);
        public string Leu => F(Feed.LeuOfCp);
        public string Lys => F(Feed.LysOfCp);
        public string Met => F(Feed.MetOfCp);
        public string His => F(Feed.HisOfCp);
        public string Phe => F(Feed.PheOfCp);
        public string Thr => F(Feed.ThrOfCp);
        public string Trp => F(Feed.TrpOfCp);
        public string Cys => F(Feed.CysOfCp);
        public string Val => F(Feed.ValOfCp);
        public string DigLys => F(Feed.DigLys);
        public string DigMet => F(Feed.DigMet);
        public string DigHis => F(Feed.DigHis);
        public string Ca => F(Feed.Ca);
        public string P => F(Feed.P);
        public string Mg => F(Feed.Mg);
        public string K => F(Feed.K);
        public string S => F(Feed.S);
        public string Na => F(Feed.Na);
        public string Cl => F(Feed.Cl);
        /// <summary>
        /// Computed from the four minerals rather than stored on the profile.
        /// </summary>
        public string Dcad => F(NutritionEngine.Dcad(Feed.Na, Feed.K, Feed.Cl, Feed.S));
        public string Salt => F(Feed.Salt);
        public string Mn => F(Feed.Mn);
        public string Zn => F(Feed.Zn);
        public string Cu => F(Feed.Cu);
        public string Fe => F(Feed.Fe);
        public string Co => F(Feed.Co);
        public string Iodine => F(Feed.Iodine);
        public string Se => F(Feed.Se);
        public string OrgSe => F(Feed.OrgSe);
        public string VitA => F(Feed.VitA);
        public string VitD => F(Feed.VitD);
        public string VitE => F(Feed.VitE);
        public string Biotin => F(Feed.Biotin);
        public string Niacin => F(Feed.Niacin);
        public string VitB1 => F(Feed.VitB1);
        public string Monensin => F(Feed.Monensin);
        public string VitB2 => F(Feed.VitB2);
        public string Pantothenate => F(Feed.Pantothenate);
        public string Choline => F(Feed.Choline);
        public string Folic => F(Feed.Folic);
        public string Aflatoxin => F(Feed.Aflatoxin);
        public string Zearalenone => F(Feed.Zearalenone);
        public string Don => F(Feed.Don);
        public string Fumonisin => F(Feed.Fumonisin);
        public string Ochratoxin => F(Feed.Ochratoxin);
        public string T2 => F(Feed.T2);
    }

    private void BuildColumns()
    {
        // Text columns use the left-aligned style and number columns use the right-aligned style.
        // Width defaults to 88.
        var name = (Style)FindResource("NameCell");
        // FindResource throws if either style key is absent from the resources, so the constructor
        // fails before any column exists.
        var number = (Style)FindResource("NumCell");
        void textColumn(string header, string path, double width) => AddColumn(header, path, width, name);
        void numberColumn(string header, string path, double width = 88) => AddColumn(header, path, width, number);
        // Columns appear in call order. Paths use nameof so renaming an IngredientVm property also
        // breaks the build instead of leaving a silently empty column; the "\n" in headers puts
        // the unit on a second line.
        textColumn("编号", nameof(IngredientVm.ItemNo), 72);
        textColumn("原料名称", nameof(IngredientVm.Name), 168);
        textColumn("归属", nameof(IngredientVm.Scope), 150);
        textColumn("类别", nameof(IngredientVm.Category), 110);
        numberColumn("粗饲料\n%", nameof(IngredientVm.Forage), 76);
        numberColumn("干物质\n%", nameof(IngredientVm.Dm), 76);
        numberColumn("单价\n元/kg", nameof(IngredientVm.Price), 80);
        numberColumn("PAF", nameof(IngredientVm.Paf), 64);
        numberColumn("粗蛋白\n%DM", nameof(IngredientVm.Cp), 88);
        numberColumn("粗脂肪\n%DM", nameof(IngredientVm.Fat), 88);
        numberColumn("粗灰分\n%DM", nameof(IngredientVm.Ash), 88);
        numberColumn("ADF\n%DM", nameof(IngredientVm.Adf), 88);
        numberColumn("NDF\n%DM", nameof(IngredientVm.Ndf), 88);
        numberColumn("粗饲料NDF\n%DM", nameof(IngredientVm.ForageNdf), 108);
        numberColumn("NFC\n%DM", nameof(IngredientVm.Nfc), 88);
        numberColumn("淀粉\n%DM", nameof(IngredientVm.Starch), 88);
        numberColumn("糖\n%DM", nameof(IngredientVm.Sugar), 88);
        numberColumn("可溶性纤维\n%DM", nameof(IngredientVm.SolubleFiber), 108);
        numberColumn("TDN\n%DM", nameof(IngredientVm.Tdn), 88);
        numberColumn("ME\nMcal/kg", nameof(IngredientVm.Me), 92);
        numberColumn("NEm\nMcal/kg", nameof(IngredientVm.Nem), 92);
        numberColumn("NEg\nMcal/kg", nameof(IngredientVm.Neg), 92);
        numberColumn("NEl\nMcal/kg", nameof(IngredientVm.Nel), 92);
        numberColumn("eNDF\n%DM", nameof(IngredientVm.ENdf), 88);
        numberColumn("eNDF\n%NDF", nameof(IngredientVm.ENdfOfNdf), 88);
        numberColumn("木质素\n%DM", nameof(IngredientVm.Lignin), 88);
        numberColumn("RDP\n%DM", nameof(IngredientVm.Rdp), 88);
        numberColumn("RUP\n%DM", nameof(IngredientVm.Rup), 88);
        numberColumn("SP\n%DM", nameof(IngredientVm.SolubleCp), 88);
        numberColumn("RDP\n%CP", nameof(IngredientVm.RdpOfCp), 88);
        numberColumn("RUP\n%CP", nameof(IngredientVm.RupOfCp), 88);
        numberColumn("SP\n%CP", nameof(IngredientVm.SolubleOfCp), 88);
        numberColumn("ADICP\n%DM", nameof(IngredientVm.Adicp), 88);
        numberColumn("NDICP\n%DM", nameof(IngredientVm.Ndicp), 88);
        numberColumn("RUP消化率\n%", nameof(IngredientVm.RupDigest), 100);
        numberColumn("精氨酸\n%CP", nameof(IngredientVm.Arg), 88);
        numberColumn("异亮氨酸\n%CP", nameof(IngredientVm.Ile), 96);
        numberColumn("亮氨酸\n%CP", nameof(IngredientVm.Leu), 88);
        numberColumn("赖氨酸\n%CP", nameof(IngredientVm.Lys), 88);
        numberColumn("蛋氨酸\n%CP", nameof(IngredientVm.Met), 88);
        numberColumn("组氨酸\n%CP", nameof(IngredientVm.His), 88);
        numberColumn("苯丙氨酸\n%CP", nameof(IngredientVm.Phe), 96);
        numberColumn("苏氨酸\n%CP", nameof(IngredientVm.Thr), 88);
        numberColumn("色氨酸\n%CP", nameof(IngredientVm.Trp), 88);
        numberColumn("胱氨酸\n%CP", nameof(IngredientVm.Cys), 88);
        numberColumn("缬氨酸\n%CP", nameof(IngredientVm.Val), 88);
        numberColumn("可消化赖氨酸\n%", nameof(IngredientVm.DigLys), 120);
        numberColumn("可消化蛋氨酸\n%", nameof(IngredientVm.DigMet), 120);
        numberColumn("可消化组氨酸\n%", nameof(IngredientVm.DigHis), 120);
        numberColumn("钙 Ca\n%DM", nameof(IngredientVm.Ca), 88);
        numberColumn("磷 P\n%DM", nameof(IngredientVm.P), 88);
        numberColumn("镁 Mg\n%DM", nameof(IngredientVm.Mg), 88);
        numberColumn("钾 K\n%DM", nameof(IngredientVm.K), 88);
        numberColumn("硫 S\n%DM", nameof(IngredientVm.S), 88);
        numberColumn("钠 Na\n%DM", nameof(IngredientVm.Na), 88);
        numberColumn("氯 Cl\n%DM", nameof(IngredientVm.Cl), 88);
        numberColumn("DCAD\nmEq/kg", nameof(IngredientVm.Dcad), 96);
        numberColumn("食盐\n%DM", nameof(IngredientVm.Salt), 88);
        numberColumn("锰 Mn\nppm", nameof(IngredientVm.Mn), 88);
        numberColumn("锌 Zn\nppm", nameof(IngredientVm.Zn), 88);
        numberColumn("铜 Cu\nppm", nameof(IngredientVm.Cu), 88);
        numberColumn("铁 Fe\nppm", nameof(IngredientVm.Fe), 88);
        numberColumn("钴 Co\nppm", nameof(IngredientVm.Co), 88);
        numberColumn("碘 I\nppm", nameof(IngredientVm.Iodine), 88);
        numberColumn("硒 Se\nppm", nameof(IngredientVm.Se), 88);
        numberColumn("有机硒\nppm", nameof(IngredientVm.OrgSe), 88);
        numberColumn("维生素A\nIU/g", nameof(IngredientVm.VitA), 96);
        numberColumn("维生素D\nIU/g", nameof(IngredientVm.VitD), 96);
        numberColumn("维生素E\nIU/kg", nameof(IngredientVm.VitE), 96);
        numberColumn("生物素\nmg/kg", nameof(IngredientVm.Biotin), 88);
        numberColumn("烟酸\nmg/kg", nameof(IngredientVm.Niacin), 88);
        numberColumn("硫胺素\nmg/kg", nameof(IngredientVm.VitB1), 88);
        numberColumn("莫能菌素\nmg/kg", nameof(IngredientVm.Monensin), 96);
        numberColumn("核黄素\nmg/kg", nameof(IngredientVm.VitB2), 88);
        numberColumn("泛酸\nmg/kg", nameof(IngredientVm.Pantothenate), 88);
        numberColumn("胆碱\nmg/kg", nameof(IngredientVm.Choline), 88);
        numberColumn("叶酸\nmg/kg", nameof(IngredientVm.Folic), 88);
        numberColumn("黄曲霉毒素\nppb", nameof(IngredientVm.Aflatoxin), 108);
        numberColumn("玉米赤霉烯酮\nppb", nameof(IngredientVm.Zearalenone), 120);
        numberColumn("呕吐毒素\nppb", nameof(IngredientVm.Don), 96);
        numberColumn("伏马毒素\nppb", nameof(IngredientVm.Fumonisin), 96);
        numberColumn("赭曲霉毒素\nppb", nameof(IngredientVm.Ochratoxin), 108);
        numberColumn("T-2毒素\nppb", nameof(IngredientVm.T2), 96);
    }

    /// <summary>
    /// ElementStyle styles the TextBlock shown in display mode, which is where the alignment styles
    /// take effect.
    /// </summary>
    private void AddColumn(string header, string path, double width, Style style) => Grid.Columns.Add(new DataGridTextColumn
    {
        Header = header,
        Binding = new System.Windows.Data.Binding(path),
        Width = width,
        ElementStyle = style
    });

    /// <summary>
    /// Returns the record behind the selected row, or null when no row is selected.
    /// </summary>
    private IngredientRecord? Selected() => (Grid.SelectedItem as IngredientVm)?.Source;

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // Only builds the record in memory with starter values and the next code from the
        // database; it becomes visible in the list only through the reload after the dialog.
        var fresh = new IngredientRecord { UserId = _session.User.Id, Profile = new IngredientProfile { Name = "新原料", Code = _session.Database.NextIngredientCode(_session.User.Id), Category = FeedCategory.Energy, DmPercent = 88, Tdn = 70, RdpOfCp = 60, Pef = 0.3 } };
        // Load runs only when the dialog returns true; a cancelled dialog leaves the list
        // untouched.
        if (new IngredientWindow(_session, fresh) { Owner = Window.GetWindow(this) }.ShowDialog() == true) Load();
    }
    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) => EditButton.IsEnabled = Selected()?.CanEdit ?? false;
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is { } record)
        {
            /// <summary>
            /// Checked again here even though the button is disabled for such rows.
            /// </summary>
            if (!record.CanEdit) { MessageBox.Show("基础原料不能编辑。", "肉牛日粮配方"); return; }
            if (new IngredientWindow(_session, record) { Owner = Window.GetWindow(this) }.ShowDialog() == true) Load();
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "导入原料", Filter = "CSV 文件|*.csv|所有文件|*.*" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            var text = ReadCsv(dialog.FileName);
            // The whole decoded text goes to the database in one call, which reports added and
            // updated counts and per-row errors.
            var result = _session.Database.ImportIngredients(_session.User.Id, text);
            var sb = new StringBuilder();
            sb.Append($"新增 {result.Added} 条，更新 {result.Updated} 条。");
            if (result.Errors.Count > 0)
            {
                sb.Append($"\n有 {result.Errors.Count} 行没有导入：");
                // At most eight errors are listed, followed by an ellipsis when more exist: twelve
                // errors show the first eight and "……".
                foreach (var error in result.Errors.Take(8)) sb.Append('\n').Append(error);
                if (result.Errors.Count > 8) sb.Append("\n……");
            }
            MessageBox.Show(sb.ToString(), "肉牛日粮配方");
            // Reloads even when some rows failed, so the rows that were imported still appear.
            Load();
        }
        catch (Exception ex) when (ex is IOException or DomainException or UnauthorizedAccessException)
        {
            MessageBox.Show(ex.Message, "肉牛日粮配方");
        }
    }

    /// <summary>Excel saves Chinese CSV in the local ANSI codepage, not UTF-8, so
    /// sniff the bytes: valid UTF-8 that carries the Chinese header stays UTF-8,
    /// otherwise the file is decoded as GBK.</summary>
    private static string ReadCsv(string path)
    {
        // The file is read once into a byte array so it can be decoded twice without reopening it.
        byte[] bytes;
        try
        {
            // FileShare.ReadWrite lets the read succeed while another program still has the file
            // open for writing.
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var copy = new MemoryStream();
            source.CopyTo(copy);
            bytes = copy.ToArray();
        }
        catch (IOException ex) when (ex.HResult == unchecked((int)0x80070020))
        {
            // CSV files are often still held open in Excel or a spreadsheet viewer
            throw new IOException("这个 CSV 文件正在被其他程序占用，请先关闭后重新导入。", ex);
        }
        var utf8 = Encoding.UTF8.GetString(bytes);
        // The test is only whether the decoded text contains the header string; a file lacking
        // that header is decoded again below even if it was UTF-8.
        if (utf8.Contains("原料名称", StringComparison.Ordinal)) return utf8;
        // Code-page encodings are not available in .NET by default, so the provider must be
        // registered before GetEncoding can return code page 936.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(936).GetString(bytes);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing without a selected row.
        if (Selected() is not { } record) return;
        if (!record.CanEdit) { MessageBox.Show("基础原料不能删除。", "肉牛日粮配方"); return; }
        if (!Ui.Confirm($"删除原料“{record.Profile.Name}”？")) return;
        // The list is reloaded only when Ui.Guard returns true.
        if (Ui.Guard(() => _session.Database.DeleteIngredient(_session.User.Id, record.Id))) Load();
    }
}
