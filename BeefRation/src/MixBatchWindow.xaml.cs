/*
 * Shows a mixed-feed batch sheet and exports it to Excel. The constructor binds the given lines to
 * the grid and shows their total weight. Export asks for a path, flattens each line into a tuple
 * and writes it through Ui.Guard, confirming only when that returns true. MixBatchLine formats one
 * row, with text cells blank on the total row.
 */
using System.IO;
using System.Windows;
using BeefRation.Core;
using Microsoft.Win32;

namespace BeefRation;

/// <summary>混合饲料「打料单」: tag 号 / 原料 / 配比% / 配方量 kg / 每包 kg / 袋数 + 合计</summary>
public partial class MixBatchWindow : Window
{
    private readonly string _name;
    private readonly IReadOnlyList<MixBatchLine> _lines;

    public MixBatchWindow(string name, IReadOnlyList<MixBatchLine> lines)
    {
        _name = name;
        _lines = lines;
        InitializeComponent();
        TitleText.Text = $"打料单 — {name}";
        // Total rows are skipped so they are not counted twice: rows of 300 kg and 200 kg plus a
        // 500 kg total row give 500, not 1000.
        var total = lines.Where(l => !l.IsTotal).Sum(l => l.Kg);
        SubtitleText.Text = $"配料量 {Num.N(total, 2)} kg";
        Grid.ItemsSource = lines;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // If the desktop path is empty, the suggested file name is used on its own, with no
        // directory.
        var dlg = new SaveFileDialog { Filter = "Excel|*.xlsx", InitialDirectory = baseDir, FileName = string.IsNullOrEmpty(baseDir) ? $"混合饲料打料单_{SafeFileName(_name)}_{ts}.xlsx" : Path.Combine(baseDir, $"混合饲料打料单_{SafeFileName(_name)}_{ts}.xlsx") };
        if (dlg.ShowDialog(this) != true) return;
        var table = _lines.Select(l => (l.Order, l.Name, l.Percent, l.Kg, l.BagKg, l.Bags, l.IsTotal)).ToList();
        if (Ui.Guard(() => ExcelReports.WriteMixBatch(dlg.FileName, _name, table)))
            MessageBox.Show("已保存打料单。", "肉牛日粮配方");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private static string SafeFileName(string name)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // Each character that is not allowed in a file name becomes an underscore, and the result
        // is trimmed. A blank result falls back to the default name.
        var safe = new string(name.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "混合饲料" : safe;
    }
}

/// <summary>打料单行 : IsTotal 为合计行</summary>
public sealed class MixBatchLine
{
    public int Order { get; init; }
    /// <summary>
    /// The total row has no order number, so its order cell is empty.
    /// </summary>
    public string OrderText => IsTotal ? "" : Order.ToString();
    public string Name { get; init; } = "";
    public double Percent { get; init; }
    public double Kg { get; init; }
    public double BagKg { get; init; }
    public double Bags { get; init; }
    public bool IsTotal { get; init; }

    public string PercentText => Num.N(Percent, 2);
    public string KgText => Num.FeedKg(Kg);
    public string BagText => IsTotal ? "" : Num.N(BagKg, 1);
    public string BagsText => Num.N(Bags, 2);
}
