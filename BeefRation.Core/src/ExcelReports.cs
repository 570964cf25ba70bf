/*
 * Writes one-worksheet ClosedXML workbooks and saves each to the given path. There are writers for
 * the diet formula, the premix formula and its batching sheet, the mixed-feed batching sheet and
 * the ration batching sheet. Each follows the same steps: title cells, a header row styled by
 * StyleHeader, one sheet row per input line, thin grid lines from Border, number formats, then
 * widths and SaveAs. Callers pass values already computed. The only arithmetic here is the totals
 * and weighted averages in the premix and mixed-feed batching sheets. Each workbook is disposed by
 * its using declaration once the method returns.
 */
using ClosedXML.Excel;

namespace BeefRation.Core;

/// <summary>导出与打印的表格报表。</summary>
public static class ExcelReports
{
    /// <summary>
    /// Rows 1 to 4 describe the farm, formula and animal. The ingredient table's header sits on row
    /// 6. The nutrient table starts two rows below the last ingredient and is written only when
    /// there is at least one nutrient.
    /// </summary>
    public static void WriteDiet(string path, string farmName, FormulaRecord formula,
        IReadOnlyList<(string Name, double Dm, double Price, double CompareKg, double Kg, double DmKg, double FedPct, double DmPct)> lines,
        IReadOnlyList<NutrientRow> nutrients)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("日粮配方");
        sheet.Cell(1, 1).Value = "肉牛日粮配方";
        sheet.Cell(2, 1).Value = "农场"; sheet.Cell(2, 2).Value = farmName; sheet.Cell(2, 3).Value = "配方"; sheet.Cell(2, 4).Value = formula.Name;
        var animal = formula.ToAnimal();
        sheet.Cell(3, 1).Value = "动物"; sheet.Cell(3, 2).Value = $"{Catalogs.AgeName(animal.AgeClass)} / {animal.Breed} / {Catalogs.SexName(animal.Sex)} / {Catalogs.MarblingName(animal.Marbling)}";
        sheet.Cell(4, 1).Value = "体重"; sheet.Cell(4, 2).Value = $"初始 {Num.N(animal.StartWeight, 1)} kg，结束 {Num.N(animal.EndWeight, 1)} kg，成熟 {Num.N(animal.MatureWeight, 1)} kg，目标日增重 {Num.N(animal.DailyGain, 2)} kg";
        int row = 6;
        string[] headers = { "原料名称", "干物质%", "单价,元/kg", "对比配方,kg/天", "当前配方,kg/天", "干物质,kg/天", "比例,鲜基%", "比例,干基%" };
        for (int i = 0; i < headers.Length; i++) sheet.Cell(row, i + 1).Value = headers[i];
        StyleHeader(sheet.Range(row, 1, row, headers.Length));
        // tableStart is the header row, so the border spans header plus data. With no lines it
        // covers the header alone.
        int tableStart = row;
        foreach (var line in lines)
        {
            row++;
            sheet.Cell(row, 1).Value = line.Name; sheet.Cell(row, 2).Value = line.Dm; sheet.Cell(row, 3).Value = line.Price; sheet.Cell(row, 4).Value = line.CompareKg;
            sheet.Cell(row, 5).Value = line.Kg; sheet.Cell(row, 6).Value = line.DmKg; sheet.Cell(row, 7).Value = line.FedPct; sheet.Cell(row, 8).Value = line.DmPct;
        }
        Border(sheet.Range(tableStart, 1, row, headers.Length));
        // The empty third section of the format leaves zero values blank. The guard applies the
        // format only when at least one data row exists below the header.
        if (row > tableStart) sheet.Range(tableStart + 1, 2, row, headers.Length).Style.NumberFormat.Format = "0.000;-0.000;";
        if (nutrients.Count > 0)
        {
            row += 2;
            sheet.Cell(row, 1).Value = "营养素"; sheet.Cell(row, 2).Value = "最低"; sheet.Cell(row, 3).Value = "对比配方"; sheet.Cell(row, 4).Value = "当前配方"; sheet.Cell(row, 5).Value = "最高"; sheet.Cell(row, 6).Value = "差异";
            StyleHeader(sheet.Range(row, 1, row, 6));
            int nutrientStart = row;
            foreach (var item in nutrients)
            {
                row++;
                sheet.Cell(row, 1).Value = item.Name;
                // A missing lower or upper limit leaves the cell empty rather than writing 0.
                if (item.NeedMin is { } min) sheet.Cell(row, 2).Value = min;
                sheet.Cell(row, 3).Value = item.Compare; sheet.Cell(row, 4).Value = item.Current;
                if (item.NeedMax is { } max) sheet.Cell(row, 5).Value = max;
                sheet.Cell(row, 6).Value = item.Difference;
            }
            Border(sheet.Range(nutrientStart, 1, row, 6));
            // Reached only when nutrients is non-empty, so this range always has at least one data
            // row.
            sheet.Range(nutrientStart + 1, 2, row, 6).Style.NumberFormat.Format = "0.000;-0.000;";
        }
        sheet.Column(1).Width = 28;
        for (int i = 2; i <= headers.Length; i++) sheet.Column(i).Width = 12;
        // Keeps the title block and the ingredient header (rows 1 to 6) visible while scrolling.
        sheet.SheetView.FreezeRows(6);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Same layout as WriteDiet, but the header is on row 3. Unlike WriteDiet, the nutrient header
    /// is always written even when the list is empty, and columns are auto-fitted to content
    /// instead of set to fixed widths.
    /// </summary>
    public static void WritePremix(string path, string name, double batchKg,
        IReadOnlyList<(string Name, double Price, double Dry, double Pct, double WeighKg, double PackKg, double Packs)> lines,
        IReadOnlyList<PremixNutrientRow> nutrients)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("精补料");
        sheet.Cell(1, 1).Value = "精补料配方"; sheet.Cell(1, 2).Value = name; sheet.Cell(1, 3).Value = "配料量kg"; sheet.Cell(1, 4).Value = batchKg;
        int row = 3;
        string[] headers = { "原料名称", "价格", "干物质%", "配比%", "配料kg", "包重kg/包", "包数" };
        for (int i = 0; i < headers.Length; i++) sheet.Cell(row, i + 1).Value = headers[i];
        StyleHeader(sheet.Range(row, 1, row, headers.Length));
        int tableStart = row;
        foreach (var line in lines)
        {
            row++;
            sheet.Cell(row, 1).Value = line.Name; sheet.Cell(row, 2).Value = line.Price; sheet.Cell(row, 3).Value = line.Dry; sheet.Cell(row, 4).Value = line.Pct;
            sheet.Cell(row, 5).Value = line.WeighKg; sheet.Cell(row, 6).Value = line.PackKg; sheet.Cell(row, 7).Value = line.Packs;
        }
        Border(sheet.Range(tableStart, 1, row, headers.Length));
        row += 2;
        sheet.Cell(row, 1).Value = "营养素"; sheet.Cell(row, 2).Value = "鲜基结果"; sheet.Cell(row, 3).Value = "干基结果";
        StyleHeader(sheet.Range(row, 1, row, 3));
        int nutrientStart = row;
        foreach (var item in nutrients) { row++; sheet.Cell(row, 1).Value = item.Name; sheet.Cell(row, 2).Value = item.AsFed; sheet.Cell(row, 3).Value = item.Dry; }
        Border(sheet.Range(nutrientStart, 1, row, 3));
        sheet.Columns().AdjustToContents();
        workbook.SaveAs(path);
    }

    public static void WritePremixSheet(string path, string name, double batchKg, IReadOnlyList<(string Name, double Price, double Dry, double Pct, double WeighKg, double PackKg, double Packs)> lines)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("精补料打料单");
        sheet.Cell(1, 1).Value = "精补料打料单  " + name; sheet.Cell(2, 1).Value = "配料量 " + Num.N(batchKg, 2) + " kg";
        int row = 4;
        string[] headers = { "原料名称", "价格", "干物质%", "配比%", "配料kg", "包重kg/包", "包数" };
        for (int i = 0; i < headers.Length; i++) sheet.Cell(row, i + 1).Value = headers[i];
        StyleHeader(sheet.Range(row, 1, row, headers.Length));
        // totalPct is the weight for the averaged price and dry matter in the total row. For
        // example, 60% at 2.0 and 40% at 3.0 gives (120 + 120) / 100 = 2.4. A zero total writes 0
        // instead of dividing.
        double totalPct = lines.Sum(line => line.Pct);
        foreach (var line in lines) { row++;
            sheet.Cell(row, 1).Value = line.Name; sheet.Cell(row, 2).Value = line.Price; sheet.Cell(row, 3).Value = line.Dry; sheet.Cell(row, 4).Value = line.Pct;
            sheet.Cell(row, 5).Value = line.WeighKg; sheet.Cell(row, 6).Value = line.PackKg; sheet.Cell(row, 7).Value = line.Packs; }
        row++;
        sheet.Cell(row, 1).Value = "合计";
        sheet.Cell(row, 2).Value = totalPct > 0 ? lines.Sum(line => line.Pct * line.Price) / totalPct : 0;
        sheet.Cell(row, 3).Value = totalPct > 0 ? lines.Sum(line => line.Pct * line.Dry) / totalPct : 0;
        // The pack-weight column has no total; order, weighed kilograms and pack counts are summed
        // directly.
        sheet.Cell(row, 4).Value = totalPct; sheet.Cell(row, 5).Value = lines.Sum(line => line.WeighKg); sheet.Cell(row, 7).Value = lines.Sum(line => line.Packs);
        sheet.Range(row, 1, row, headers.Length).Style.Font.Bold = true;
        // The formats start at row 5, the first data row, and extend through the total row.
        sheet.Range(5, 2, row, 2).Style.NumberFormat.Format = "0.00";
        sheet.Range(5, 3, row, 3).Style.NumberFormat.Format = "0.0";
        sheet.Range(5, 4, row, 5).Style.NumberFormat.Format = "0.00";
        sheet.Range(5, 6, row, 6).Style.NumberFormat.Format = "0.0";
        sheet.Range(5, 7, row, 7).Style.NumberFormat.Format = "0.00";
        Border(sheet.Range(4, 1, row, headers.Length));
        sheet.Column(1).Width = 30;
        for (int column = 2; column <= headers.Length; column++) sheet.Column(column).Width = 10;
        // Every row from the header to the total is given the same fixed height.
        for (int sheetRow = 4; sheetRow <= row; sheetRow++) sheet.Row(sheetRow).Height = 18;
        workbook.SaveAs(path);
    }

    /// <summary>
    /// The lines may include a row flagged IsTotal. It is written where it appears, in bold, with
    /// no order or pack weight.
    /// </summary>
    public static void WriteMixBatch(string path, string name, IReadOnlyList<(int Order, string Name, double Pct, double FeedKg, double PackKg, double Packs, bool IsTotal)> lines)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("打料单");
        // The subtitle total adds the rounded feed kilograms of non-total lines only, so it
        // matches the per-line amounts printed below it.
        double totalFeedKg = lines.Where(line => !line.IsTotal).Sum(line => Num.RoundFeedKg(line.FeedKg));
        sheet.Cell(1, 1).Value = "混合饲料打料单  " + name;
        sheet.Cell(2, 1).Value = "配料量 " + Num.FeedKg(totalFeedKg) + " kg";
        int row = 4;
        string[] headers = { "顺序", "原料名称", "配比%", "配料kg", "包重kg/包", "包数" };
        for (int i = 0; i < headers.Length; i++) sheet.Cell(row, i + 1).Value = headers[i];
        StyleHeader(sheet.Range(row, 1, row, headers.Length));
        foreach (var line in lines)
        {
            row++;
            if (!line.IsTotal) sheet.Cell(row, 1).Value = line.Order;
            sheet.Cell(row, 2).Value = line.Name;
            sheet.Cell(row, 3).Value = line.Pct;
            double feedKg = Num.RoundFeedKg(line.FeedKg);
            sheet.Cell(row, 4).Value = feedKg;
            // The format is chosen per cell from the rounded value: below 10 kg one decimal is
            // shown, otherwise whole kilograms, so 8.4 shows as 8.4 and 25.0 as 25.
            sheet.Cell(row, 4).Style.NumberFormat.Format = feedKg < 10 ? "0.0" : "0";
            if (!line.IsTotal) sheet.Cell(row, 5).Value = line.PackKg;
            sheet.Cell(row, 6).Value = line.Packs;
            if (line.IsTotal) sheet.Range(row, 1, row, headers.Length).Style.Font.Bold = true;
        }
        // Applied only when at least one line was written; otherwise row is still the header row.
        if (row >= 5)
        {
            sheet.Range(5, 3, row, 3).Style.NumberFormat.Format = "0.00";
            sheet.Range(5, 5, row, 5).Style.NumberFormat.Format = "0.0";
            sheet.Range(5, 6, row, 6).Style.NumberFormat.Format = "0.00";
        }
        Border(sheet.Range(4, 1, row, headers.Length));
        sheet.Column(1).Width = 10; sheet.Column(2).Width = 30;
        for (int column = 3; column <= headers.Length; column++) sheet.Column(column).Width = 10;
        for (int sheetRow = 4; sheetRow <= row; sheetRow++) sheet.Row(sheetRow).Height = 18;
        workbook.SaveAs(path);
    }

    /// <summary>
    /// The column headers name the three head counts from start and step. These must be the same
    /// values passed to BatchSheet.Build to make the rows, or the headers will not match the
    /// amounts.
    /// </summary>
    public static void WriteBatch(string path, string title, string subtitle, IReadOnlyList<BatchRow> rows, double start, double step)
    {
        var (p1, p2, p3) = BatchSheet.Portions(start, step);
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("打料单");
        sheet.Cell(1, 1).Value = title;
        sheet.Cell(2, 1).Value = subtitle;
        int row = 4;
        string[] headers = { "顺序", "原料名称", "配方量kg",
            "头份(" + BatchSheet.Whole(p1) + ")", "秤显示(" + BatchSheet.Whole(p1) + ")",
            "头份(" + BatchSheet.Whole(p2) + ")", "秤显示(" + BatchSheet.Whole(p2) + ")",
            "头份(" + BatchSheet.Whole(p3) + ")", "秤显示(" + BatchSheet.Whole(p3) + ")" };
        for (int i = 0; i < headers.Length; i++) sheet.Cell(row, i + 1).Value = headers[i];
        StyleHeader(sheet.Range(row, 1, row, headers.Length));
        foreach (var line in rows)
        {
            row++;
            if (!line.IsTotal) sheet.Cell(row, 1).Value = line.Order;
            sheet.Cell(row, 2).Value = line.Name;
            // The per-head formula amount is always shown with three decimals.
            sheet.Cell(row, 3).Value = line.FormulaKg; sheet.Cell(row, 3).Style.NumberFormat.Format = "0.000";
            // Each amount gets its own format from BatchSheet: an ingredient row's decimals follow
            // the per-head threshold, and the scale decimals follow whether the running total has
            // a fraction. This matches BatchRow's text properties.
            WriteAmount(sheet.Cell(row, 4), line.Portions1, BatchSheet.AmountFormat(line.FormulaKg, line.Portions1, line.IsTotal));
            WriteAmount(sheet.Cell(row, 5), line.Scale1, BatchSheet.ScaleFormat(line.Scale1));
            WriteAmount(sheet.Cell(row, 6), line.Portions2, BatchSheet.AmountFormat(line.FormulaKg, line.Portions2, line.IsTotal));
            WriteAmount(sheet.Cell(row, 7), line.Scale2, BatchSheet.ScaleFormat(line.Scale2));
            WriteAmount(sheet.Cell(row, 8), line.Portions3, BatchSheet.AmountFormat(line.FormulaKg, line.Portions3, line.IsTotal));
            WriteAmount(sheet.Cell(row, 9), line.Scale3, BatchSheet.ScaleFormat(line.Scale3));
            if (line.IsTotal) sheet.Range(row, 1, row, headers.Length).Style.Font.Bold = true;
        }
        Border(sheet.Range(4, 1, row, headers.Length));
        sheet.Column(1).Width = 6; sheet.Column(2).Width = 30;
        for (int i = 3; i <= headers.Length; i++) sheet.Column(i).Width = 10;
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Stores the full numeric value; the format changes only how the cell displays it.
    /// </summary>
    private static void WriteAmount(IXLCell cell, double value, string format)
    {
        cell.Value = value;
        cell.Style.NumberFormat.Format = format;
    }

    private static void Border(IXLRange range)
    {
        range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
    }

    private static void StyleHeader(IXLRange range)
    { range.Style.Font.Bold = true; range.Style.Fill.BackgroundColor = XLColor.FromHtml("#E2CDB0"); range.Style.Font.FontColor = XLColor.FromHtml("#1F1B16"); }
}
