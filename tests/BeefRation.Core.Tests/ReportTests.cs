/*
 * Builds batch sheets with BatchSheet and writes workbooks with ExcelReports, then reopens each
 * file with ClosedXML and checks cell text, values and number formats at fixed addresses. Each
 * test runs on its own instance and so gets its own temporary folder, which Dispose removes
 * together with the files.
 */
using BeefRation.Core;
using ClosedXML.Excel;

namespace BeefRation.Core.Tests;

public sealed class ReportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("beefration-xl-").FullName;

    /// <summary>
    /// Deletes recursively, since each test leaves its workbook in the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    private string PathFor(string name) => Path.Combine(_folder, name + ".xlsx");

    /// <summary>
    /// Read back as price in B and DM in C, percent in D (60 + 40 = 100), kg in E (600 + 400 =
    /// 1000), the sixth value in F and the last in G (15 + 8 = 23).
    /// </summary>
    private static readonly (string, double, double, double, double, double, double)[] PremixLines =
    [
        ("玉米", 2.0, 88, 60, 600, 40, 15),
        ("豆粕", 3.0, 89, 40, 400, 50, 8),
    ];

    [Fact]
    public void BatchSheetIsBuiltForAHeadCountAndExported()
    {
        // 125 heads over 2 meals is 62.5, which gives 63 portions. Under 150 heads the step is 1.
        var start = BatchSheet.StartPortionsFor(125, 2);
        var step = BatchSheet.StepPortionsFor(125);

        // Each row holds amounts for start, start + step and start + 2·step portions, and a total
        // row is appended at the end.
        var rows = BatchSheet.Build([("玉米", 2.5), ("预混料", 0.3)], start, step);

        // 63, 64 and 65 heads: corn rounds to whole kg (157.5 → 158, 160, 162.5 → 163), the
        // premix keeps two decimals (18.90, 19.20, 19.50), and each scale adds the rounded amounts.
        Assert.Equal((63, 1), (start, step));
        // Scale1 is a running sum of the rounded amounts: 158, then 158 + 18.9 = 176.9. At 65
        // portions it is 163 + 19.5 = 182.5. The total row repeats the last scale reading.
        Assert.Equal([(158d, 158d, 163d), (18.9, 176.9, 182.5), (176.9, 176.9, 182.5)],
            rows.Select(r => (Math.Round(r.Portions1, 6), Math.Round(r.Scale1, 6), Math.Round(r.Scale3, 6))));
        var total = rows[^1];
        // The total's FormulaKg is 2.5 + 0.3 = 2.8, and it has no order text.
        Assert.Equal((true, "合计", 2.8, "", "176.90"), (total.IsTotal, total.Name, Math.Round(total.FormulaKg, 6), total.OrderText, total.Portions1Text));
        Assert.Equal(("18.90", "176.90", "158"), (rows[1].Portions1Text, rows[1].Scale1Text, rows[0].Scale1Text));

        var path = PathFor("batch");
        ExcelReports.WriteBatch(path, "打料单  育肥", "西门塔尔", rows, start, step);

        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet("打料单");
        Assert.Equal(("头份(63)", "秤显示(64)", "头份(65)"), (sheet.Cell("D4").GetString(), sheet.Cell("G4").GetString(), sheet.Cell("H4").GetString()));
        // Data rows start at row 5 with the order number in A. I5 is the 65-portion scale reading,
        // 163.
        Assert.Equal((1d, "玉米", 158d, 163d), (sheet.Cell("A5").GetDouble(), sheet.Cell("B5").GetString(), sheet.Cell("D5").GetDouble(), sheet.Cell("I5").GetDouble()));
        // The number format follows the rounding: whole kg gets "0" and two-decimal amounts get
        // "0.00".
        Assert.Equal(("0", "0.00"), (sheet.Cell("D5").Style.NumberFormat.Format, sheet.Cell("D6").Style.NumberFormat.Format));
        Assert.True(sheet.Cell("A7").IsEmpty());
        // The total row, row 7, leaves its order cell blank.
        Assert.Equal(("合计", 176.9, "0.00"), (sheet.Cell("B7").GetString(), Math.Round(sheet.Cell("E7").GetDouble(), 6), sheet.Cell("E7").Style.NumberFormat.Format));
    }

    /// <summary>
    /// 150 heads over 3 meals is 50 portions stepping by 2. 149 heads with 0 meals stays 149, and
    /// −4 heads gives 0.
    /// </summary>
    [Theory]
    [InlineData(150, 3, 50, 2)]
    [InlineData(149, 0, 149, 1)]
    [InlineData(-4, 2, 0, 1)]
    public void BatchPortionsComeFromHeadsAndMeals(double heads, double meals, int start, int step)
    {
        // Meals of 0 count as one, negative heads as none; 150 heads and up step by 2.
        Assert.Equal((start, step), (BatchSheet.StartPortionsFor(heads, meals), BatchSheet.StepPortionsFor(heads)));
    }

    [Fact]
    public void DietExportLeavesMissingBoundsBlank()
    {
        var path = PathFor("diet");
        NutrientRow[] nutrients =
        [
            new() { Key = "fat", Name = "脂肪", Kind = NutrientKind.AtMost, Required = 6.5, Compare = 3, Current = 4, Difference = -2.5 },
            new() { Key = "forage_pct", Name = "粗饲料比例", Kind = NutrientKind.AtLeast, Required = 45, SuggestMin = 45, Current = 20 },
        ];

        // The tuple's fifth value, 5 kg, lands in E7, which is the first row of the line table.
        ExcelReports.WriteDiet(path, "一场", new FormulaRecord { Name = "育肥" }, [("玉米", 88, 2.0, 0, 5, 4.4, 100, 100)], nutrients);

        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet("日粮配方");
        // Row 3 comes from the record's default fields, since only Name is set.
        Assert.Equal(("一场", "育肥", "周岁牛 / 西门塔尔 / 阉牛 / 22%EBF无大理纹"),
            (sheet.Cell("B2").GetString(), sheet.Cell("D2").GetString(), sheet.Cell("B3").GetString()));
        Assert.Equal(("玉米", 5d), (sheet.Cell("A7").GetString(), sheet.Cell("E7").GetDouble()));
        // Nutrients start two rows below the single line: header on row 9.
        Assert.Equal("营养素", sheet.Cell("A9").GetString());
        // The AtMost row puts its 6.5 in E and leaves B blank. F holds the difference.
        Assert.Equal((true, 6.5, -2.5), (sheet.Cell("B10").IsEmpty(), sheet.Cell("E10").GetDouble(), sheet.Cell("F10").GetDouble()));
        // The AtLeast row puts its 45 in B and leaves E blank.
        Assert.Equal((45d, true), (sheet.Cell("B11").GetDouble(), sheet.Cell("E11").IsEmpty()));
    }

    [Fact]
    public void PremixExportWritesLinesThenNutrients()
    {
        var path = PathFor("premix");

        // Nutrient values are passed as ready-made text and written as given.
        ExcelReports.WritePremix(path, "精补料A", 1000, PremixLines, [new PremixNutrientRow { Name = "粗蛋白(%)", AsFed = "29.00", Dry = "33.14" }]);

        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet("精补料");
        // The name goes in B1 and the batch kg in D1. The second line sits on row 5.
        Assert.Equal(("精补料A", 1000d), (sheet.Cell("B1").GetString(), sheet.Cell("D1").GetDouble()));
        Assert.Equal(("豆粕", 400d, 8d), (sheet.Cell("A5").GetString(), sheet.Cell("E5").GetDouble(), sheet.Cell("G5").GetDouble()));
        // The nutrient header is on row 7 and the first nutrient on row 8.
        Assert.Equal(("营养素", "粗蛋白(%)", "29.00", "33.14"),
            (sheet.Cell("A7").GetString(), sheet.Cell("A8").GetString(), sheet.Cell("B8").GetString(), sheet.Cell("C8").GetString()));
    }

    [Fact]
    public void PremixSheetTotalsWeighPriceAndDryMatterByPercent()
    {
        var path = PathFor("premix-sheet");

        ExcelReports.WritePremixSheet(path, "精补料A", 1000, PremixLines);

        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet("精补料打料单");
        // The batch size is printed with two decimals in the heading.
        Assert.Equal("配料量 1000.00 kg", sheet.Cell("A2").GetString());
        // (60×2 + 40×3) / 100 = 2.4 and (60×88 + 40×89) / 100 = 88.4; pack weights do not add.
        Assert.Equal(("合计", 2.4, 88.4, 100d, 1000d, 23d),
            (sheet.Cell("A7").GetString(), Math.Round(sheet.Cell("B7").GetDouble(), 6), Math.Round(sheet.Cell("C7").GetDouble(), 6),
             sheet.Cell("D7").GetDouble(), sheet.Cell("E7").GetDouble(), sheet.Cell("G7").GetDouble()));
        Assert.True(sheet.Cell("F7").IsEmpty());
    }

    [Fact]
    public void MixBatchRoundsFeedKgAndSkipsTheTotalInTheHeader()
    {
        var path = PathFor("mix-batch");

        // The last flag marks the total row, which the caller passes in along with the lines.
        ExcelReports.WriteMixBatch(path, "混合料", [
            (1, "玉米", 60, 600.4, 60, 10, false),
            (2, "预混料", 0.5, 4.96, 20, 0.25, false),
            (0, "合计", 60.5, 605.36, 0, 10.25, true),
        ]);

        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet("打料单");
        // 600.4 → 600 and 4.96 → 5.0, so the header reads 605 rather than adding the total row too.
        Assert.Equal("配料量 605 kg", sheet.Cell("A2").GetString());
        // Kg under 10 keeps one decimal with format "0.0"; larger amounts are whole kg with format
        // "0".
        Assert.Equal((600d, "0", 5d, "0.0"),
            (sheet.Cell("D5").GetDouble(), sheet.Cell("D5").Style.NumberFormat.Format, sheet.Cell("D6").GetDouble(), sheet.Cell("D6").Style.NumberFormat.Format));
        // The total row's 605.36 shows as 605, and its order cell and E stay blank.
        Assert.Equal((true, "合计", 605d, true), (sheet.Cell("A7").IsEmpty(), sheet.Cell("B7").GetString(), sheet.Cell("D7").GetDouble(), sheet.Cell("E7").IsEmpty()));
    }
}
