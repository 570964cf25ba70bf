/*
 * A WPF help window that shows a fixed Chinese help text and the path of the recipe database, with
 * a button that opens the database's folder in Windows Explorer. The constructor stores the path,
 * fills both text elements, and the click handler later reads the stored path to find the folder.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace BeefRation;

public partial class HelpWindow : Window
{
    /// <summary>
    /// User-facing help covering accounts, the recipe workflow, animal parameters, nutrition
    /// formulas, optimization and batching sheets; the \r\n pairs give line and paragraph breaks in
    /// the text box.
    /// </summary>
    private const string HelpText =
        "肉牛日粮配方 1.0\r\n\r\n" +
        "账号由许可证服务器校验。一个手机号只能注册一次，并且只能在绑定的那一台电脑上使用。新注册可使用 7 天，到期后请联系管理员延期。配方数据保存在本机，路径可在本窗口底部打开。请定期复制 beefration.db 做备份。\r\n\r\n" +
        "制作流程\r\n" +
        "新配方：新建农场 → 新建配方 → 填写动物参数 → 添加原料 → 修改原料营养和价格 → 优化配方 → 在配方表里手动调整公斤数 → 勾选原料后制作混合料。\r\n" +
        "也可以先在“精补料”里做好精补料，再在日粮里把它当作一种原料添加。\r\n" +
        "调整配方：复制配方时确认名称和动物参数。复制后的配方仍用原来的原料。若修改的原料还被其他配方或精补料使用，则另存为新原料，当前配方改用新原料。展开混合料后，可以修改其中原料的当前配方公斤。若因此改变了配比，且该混合料还被其他日粮使用，则另存为新混合料，当前配方改用新混合料。然后优化、手动调整、制作混合料。\r\n" +
        "精补料：新建精补料 → 填写名称 → 添加原料 → 修改营养和价格 → 保存。配比合计应为 100%。修改配料公斤后保存时，若此精补料已被日粮使用，则另存为新精补料，原来的日粮仍用原精补料。\r\n\r\n" +
        "动物参数\r\n" +
        "配方用体重 =（初始体重 + 结束体重）/ 2。结束体重必须大于初始体重；改完初始体重后，结束体重会改成初始体重 + 50 kg，仍可再改。目标日增重也按初始体重填写，仍可再改：250 kg 以下 1.2，250～300 为 1.3，300～350 为 1.4，350～400 为 1.45，400～450 为 1.5，450～550 为 1.65，550～650 为 1.45，650 kg 及以上 1.4。\r\n" +
        "12 月龄以上或 300 kg 以上选择周岁牛。成熟体重默认 1000 kg；安格斯、红安格斯、杂交牛、中国黄牛、牦牛杂交默认 700 kg。膘情评分随初始体重填写，仍可再改：325 kg 及以下为 5，326～450 kg 为 6，451～550 kg 为 7，551 kg 及以上为 8。\r\n" +
        "雪花类别按目标空体脂肪（EBF）区分，默认 22%EBF无大理纹。新建配方的品种默认为西门塔尔，前期温度和当前温度默认为 20℃，当前湿度默认为 50，夜间最低温度默认为 15℃。\r\n" +
        "热应激和冷应激只能选一种，也可以都选无应激。新建配方这两项都是无应激。当前温度低于 28℃ 时热应激为无应激，高于 5℃ 时冷应激为无应激。前期温度、当前温度、夜间最低温度须在 -40 到 45℃。\r\n" +
        "当前温度高于 20℃，或选择了热喘气时，用 CETI（当前温度、湿度、夜间最低温度）调整采食量。冷应激按泥泞因子下调采食量。\r\n" +
        "计算按舍饲，不另加放牧活动量。\r\n\r\n" +
        "营养需要\r\n" +
        "维持净能、增重净能和代谢蛋白按 NASEM（2016）《肉牛营养需要》第 19 章计算。维持净能用绝食体重，并按品种、公牛、膘情和前期温度修正。增重净能用等效体重：成熟体重是达到所选体脂时的饱腹体重，雪花决定标准参考体重。代谢蛋白维持为 3.8×绝食体重的 0.75 次方；增重效率取 0.492 与 0.834−0.00114×等效体重中的较大值。干物质采食量按第 10 章：日粮维持净能低于 2.06 或增重净能低于 1.40 Mcal/kg 时，用绝食体重和维持净能浓度的二次式；两项都达到时，改用高谷物围栏肥育公式，阉牛和公牛为 3.830+0.0143×初始绝食体重，母牛和后备母牛为 3.184+0.01536×初始绝食体重。品种、体脂、温度和冷应激仍在此基础上修正。莫能菌素为 27.5～33 mg/kg 干物质时，采食量再下调 3%。\r\n" +
        "肉用母牛另按第 19 章 19.5.2 节所引 NRC（1996，2000）公式。DMI = DMI′ × GRAZE ×〈TEMP1 × MUD1〉+ 0.2 × 日产奶量。妊娠天数大于 93 时，DMI′ = 绝食体重的 0.75 次方 ×（0.04631 + 0.04997 × NEma′ 的平方）/ NEma′；不超过 93 天时，式中 0.04631 改为 0.0384。日粮维持净能低于 1 Mcal/kg 时，NEma′ 取 0.95；达到或超过 1 Mcal/kg 时，NEma′ 取日粮维持净能。DMI′ 的单位是 kg/天，NEma′ 的单位是 Mcal/kg，日产奶量的单位是 kg/天。尖括号内的放牧、温度和泥泞因子应谨慎使用，用错会使采食量大幅改变。所需干物质采食量再按第 10 章反向计算，用目标搜索寻找与预期生产性能相符的采食量。\r\n" +
        "表中 NEm、NEg 的“当前配方”是日粮净能进食量（浓度 × 干物质采食量）。是否达到目标增重，请看“能量支持的预估增重”和“代谢蛋白支持的预估增重”。\r\n" +
        "预估造肉成本 = 日粮成本 /（能量和代谢蛋白中较低的预估增重 × 2），单位是元/斤。\r\n" +
        "微生物代谢蛋白先按可消化养分的 13% 估算微生物粗蛋白。物理有效中性洗涤纤维低于 20% 时，每低 1 个百分点把这份产量下调 2.5%，再与瘤胃降解蛋白允许量取较小值，最后乘 0.64。代谢氨基酸按微生物蛋白的固定氨基酸比例，加上过瘤胃蛋白中的氨基酸估算。\r\n" +
        "原料库里的养分和价格是行业典型参考值，做生产配方前请改成检测值和进厂价。尿素、瘤胃素和预混料请按产品标签修改，并控制用量。\r\n\r\n" +
        "优化\r\n" +
        "线性规划求最低成本，并给出影子价格和机会成本。若原料无法同时满足全部上下限，程序会从瘤胃 pH、代谢蛋白、矿物等开始放开，并在窗口里说明。\r\n" +
        "粗饲料比例、粗饲料采食量、NDF、粗饲料 NDF 只填下限，淀粉只填上限。粗饲料比例下限只按初始体重：300 kg 及以下为 50，301～400 kg 为 45，401～500 kg 为 40，501～550 kg 为 35，550 kg 以上为 30。粗饲料采食量、NDF、粗饲料 NDF 和淀粉仍按初始体重和目标日增重查表：日增重落在两档之间时用不低于目标的最近一档，高于 1.7 kg/天用 1.7 这一档。这五项会随当前动物重算，其余营养素仍沿用上次采用的上下限。\r\n" +
        "演化计算会直接检查预估增重和氨基酸，并给出影子价格和机会成本。\r\n" +
        "优化结果要点“采用此结果”才会写回配方。\r\n\r\n" +
        "打料单\r\n" +
        "配方量是每头每天的鲜重公斤。头份列 = 括弧内头份 × 配方量，四舍五入取整数。配方量小于 0.49 kg 的原料，头份保留两位小数。\r\n" +
        "牛头数默认 100，每日顿数默认 2。开始头份 = 牛头数 ÷ 每日顿数，取整数。牛头数达到 150 时增加头份为 2，不足 150 时为 1。\r\n" +
        "第三组头份 = 开始头份 + 增加头份 × 2。秤显示第一行等于左侧头份，之后每行等于左侧头份加上一行秤显示。顺序可以改，点“顺序”后按数字从小到大排列。\r\n" +
        "日粮打料单按配方表的每一行过秤。精补料在日粮里是一行；要输出精补料打料单，请到精补料页。";

    /// <summary>
    /// Kept so the folder button can work out the directory from the database file path.
    /// </summary>
    private readonly string _databasePath;

    public HelpWindow(string databasePath)
    {
        _databasePath = databasePath;
        // Must run before the next two lines, because BodyText and PathText are the named XAML
        // elements that InitializeComponent creates.
        InitializeComponent();
        BodyText.Text = HelpText;
        // Shows the path exactly as passed in, so the user can see where the data is stored.
        PathText.Text = databasePath;
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Strips the file name: for example, a path ending in \data\beefration.db gives the \data
        // folder.
        var folder = Path.GetDirectoryName(_databasePath);
        // GetDirectoryName returns null for a root path such as C:\ and an empty string for a bare
        // file name like beefration.db; either way no Explorer window is opened.
        if (string.IsNullOrEmpty(folder)) return;
        // With UseShellExecute set, the shell starts explorer.exe, which receives the folder as
        // its argument and opens it.
        Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
    }
}
