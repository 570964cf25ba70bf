using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using BeefRation.Core;
using P = BeefRation.Core.IngredientProfile;

namespace BeefRation;

/// <summary>新建 / 编辑原料：编辑资料的副本，保存成功后才写回原记录。</summary>
public partial class IngredientWindow : Window
{
    // Labels and units follow the library grid columns; derived columns (NFC, RDP/RUP %DM, RUP/SP %CP, DCAD) are computed, not edited.
    private static readonly (string Label, string Property)[] Table =
    {
        ("粗饲料 %", nameof(P.ForagePercent)), ("干物质 %", nameof(P.DmPercent)), ("单价 元/kg", nameof(P.Price)), ("PAF", nameof(P.Paf)),
        ("粗蛋白 %DM", nameof(P.Cp)), ("粗脂肪 %DM", nameof(P.Fat)), ("粗灰分 %DM", nameof(P.Ash)), ("ADF %DM", nameof(P.Adf)),
        ("NDF %DM", nameof(P.Ndf)), ("粗饲料NDF %DM", nameof(P.ForageNdf)), ("淀粉 %DM", nameof(P.Starch)), ("糖 %DM", nameof(P.Sugar)),
        ("可溶性纤维 %DM", nameof(P.SolubleFiber)), ("TDN %DM", nameof(P.Tdn)), ("ME Mcal/kg", nameof(P.Me)), ("NEm Mcal/kg", nameof(P.Nem)),
        ("NEg Mcal/kg", nameof(P.Neg)), ("NEl Mcal/kg", nameof(P.Nel)), ("eNDF %DM", nameof(P.ENdf)), ("eNDF %NDF", nameof(P.ENdfOfNdf)),
        ("木质素 %DM", nameof(P.Lignin)), ("SP %DM", nameof(P.SolubleCp)), ("RDP %CP", nameof(P.RdpOfCp)), ("ADICP %DM", nameof(P.Adicp)),
        ("NDICP %DM", nameof(P.Ndicp)), ("RUP消化率 %", nameof(P.RupDigest)), ("精氨酸 %CP", nameof(P.ArgOfCp)), ("异亮氨酸 %CP", nameof(P.IleOfCp)),
        ("亮氨酸 %CP", nameof(P.LeuOfCp)), ("赖氨酸 %CP", nameof(P.LysOfCp)), ("蛋氨酸 %CP", nameof(P.MetOfCp)), ("组氨酸 %CP", nameof(P.HisOfCp)),
        ("苯丙氨酸 %CP", nameof(P.PheOfCp)), ("苏氨酸 %CP", nameof(P.ThrOfCp)), ("色氨酸 %CP", nameof(P.TrpOfCp)), ("胱氨酸 %CP", nameof(P.CysOfCp)),
        ("缬氨酸 %CP", nameof(P.ValOfCp)), ("可消化赖氨酸 %", nameof(P.DigLys)), ("可消化蛋氨酸 %", nameof(P.DigMet)), ("可消化组氨酸 %", nameof(P.DigHis)),
        ("钙 Ca %DM", nameof(P.Ca)), ("磷 P %DM", nameof(P.P)), ("镁 Mg %DM", nameof(P.Mg)), ("钾 K %DM", nameof(P.K)),
        ("硫 S %DM", nameof(P.S)), ("钠 Na %DM", nameof(P.Na)), ("氯 Cl %DM", nameof(P.Cl)), ("食盐 %DM", nameof(P.Salt)),
        ("锰 Mn ppm", nameof(P.Mn)), ("锌 Zn ppm", nameof(P.Zn)), ("铜 Cu ppm", nameof(P.Cu)), ("铁 Fe ppm", nameof(P.Fe)),
        ("钴 Co ppm", nameof(P.Co)), ("碘 I ppm", nameof(P.Iodine)), ("硒 Se ppm", nameof(P.Se)), ("有机硒 ppm", nameof(P.OrgSe)),
        ("维生素A IU/g", nameof(P.VitA)), ("维生素D IU/g", nameof(P.VitD)), ("维生素E IU/kg", nameof(P.VitE)), ("生物素 mg/kg", nameof(P.Biotin)),
        ("烟酸 mg/kg", nameof(P.Niacin)), ("硫胺素 mg/kg", nameof(P.VitB1)), ("莫能菌素 mg/kg", nameof(P.Monensin)), ("核黄素 mg/kg", nameof(P.VitB2)),
        ("泛酸 mg/kg", nameof(P.Pantothenate)), ("胆碱 mg/kg", nameof(P.Choline)), ("叶酸 mg/kg", nameof(P.Folic)), ("黄曲霉毒素 ppb", nameof(P.Aflatoxin)),
        ("玉米赤霉烯酮 ppb", nameof(P.Zearalenone)), ("呕吐毒素 ppb", nameof(P.Don)), ("伏马毒素 ppb", nameof(P.Fumonisin)), ("赭曲霉毒素 ppb", nameof(P.Ochratoxin)),
        ("T-2毒素 ppb", nameof(P.T2))
    };

    private readonly AppSession _session;
    private readonly IngredientRecord _record;
    private readonly IngredientProfile _profile;
    private readonly List<TextBox> _boxes = new();

    public IngredientWindow(AppSession session, IngredientRecord record)
    {
        _session = session;
        _record = record;
        _profile = record.Profile.Clone();
        InitializeComponent();
        Title = record.Id == 0 ? "新建原料" : record.CanEdit ? "编辑原料" : "基础原料（只读）";
        NameBox.Text = _profile.Name;
        CodeBox.Text = _profile.Code;
        CategoryBox.ItemsSource = Catalogs.CategoryNames;
        CategoryBox.SelectedItem = Catalogs.CategoryName(_profile.Category);
        // Only a new record chooses its scope; a saved one keeps it.
        ScopeBox.ItemsSource = record.Id == 0 ? new[] { "用户原料", session.Farm is { } farm ? $"农场原料 · {farm.Name}" : "农场原料" } : new[] { record.ScopeText };
        ScopeBox.SelectedIndex = record.Id == 0 && record.Scope == IngredientScope.Farm ? 1 : 0;
        ScopeBox.IsEnabled = record.Id == 0;
        // Enough decimals that an untouched box saves back the stored value.
        foreach (var field in Table)
        {
            var box = new TextBox { Width = 90, Text = ((double)typeof(P).GetProperty(field.Property)!.GetValue(_profile)!).ToString("0.######", CultureInfo.InvariantCulture), IsReadOnly = !record.CanEdit };
            _boxes.Add(box);
            Fields.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 6),
                Children = { new TextBlock { Text = field.Label, Width = 120, VerticalAlignment = VerticalAlignment.Center }, box }
            });
        }
        OkButton.IsEnabled = record.CanEdit;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        for (var i = 0; i < Table.Length; i++)
        {
            if (!Num.Try(_boxes[i].Text, out var value))
            {
                MessageBox.Show($"“{Table[i].Label}”请填写数字。", "肉牛日粮配方");
                _boxes[i].Focus();
                return;
            }
            typeof(P).GetProperty(Table[i].Property)!.SetValue(_profile, value);
        }
        _profile.Name = NameBox.Text;
        _profile.Code = CodeBox.Text.Trim();
        if (Catalogs.TryCategory(CategoryBox.SelectedItem as string ?? "", out var category)) _profile.Category = category;
        var farmScope = _record.Id == 0 ? ScopeBox.SelectedIndex == 1 : _record.Scope == IngredientScope.Farm;
        // The store fills Id, ItemNo and code on this copy; the caller's record changes only after a successful save.
        var copy = new IngredientRecord
        {
            Id = _record.Id, ItemNo = _record.ItemNo, UserId = _record.UserId, FarmName = _record.FarmName,
            Scope = farmScope ? IngredientScope.Farm : IngredientScope.User,
            FarmId = _record.Id != 0 ? _record.FarmId : farmScope ? _session.Farm?.Id : null,
            Profile = _profile
        };
        long id = 0;
        if (!Ui.Guard(() => id = _session.Database.SaveIngredient(_session.User.Id, copy))) return;
        _record.Id = id;
        _record.ItemNo = copy.ItemNo;
        _record.Scope = copy.Scope;
        _record.FarmId = copy.FarmId;
        _record.Profile = _profile;
        DialogResult = true;
    }
}
