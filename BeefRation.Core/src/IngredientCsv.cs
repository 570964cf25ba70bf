using System.Text;

namespace BeefRation.Core;

/// <summary>
/// One data row of an ingredient table, read by column header.
/// </summary>
public sealed class IngredientCsvRow
{
    private readonly IReadOnlyDictionary<string, int> _columns;
    private readonly IReadOnlyList<string> _cells;

    internal IngredientCsvRow(int line, IReadOnlyDictionary<string, int> columns, IReadOnlyList<string> cells)
    {
        Line = line;
        _columns = columns;
        _cells = cells;
    }

    /// <summary>The line number in the file, counted from 1 with the header as line 1.</summary>
    public int Line { get; }

    public bool HasColumn(string column) => _columns.ContainsKey(column);

    public string Cell(string column) =>
        _columns.TryGetValue(column, out var index) && index < _cells.Count ? _cells[index].Trim() : "";
}

public static class IngredientCsv
{
    /// <summary>
    /// Reads comma-separated text as spreadsheet programs save it: fields may be quoted, with ""
    /// for a quote and line breaks kept inside quotes. The first line is the header.
    /// </summary>
    public static List<IngredientCsvRow> Read(string csvText)
    {
        var rows = new List<IngredientCsvRow>();
        Dictionary<string, int>? columns = null;
        foreach (var (line, cells) in Records(csvText.TrimStart('\uFEFF')))
        {
            if (cells.All(c => c.Trim().Length == 0)) continue;
            if (columns is null)
            {
                columns = new Dictionary<string, int>();
                for (var i = 0; i < cells.Count; i++) columns.TryAdd(cells[i].Trim(), i);
                continue;
            }
            rows.Add(new IngredientCsvRow(line, columns, cells));
        }
        return rows;
    }

    private static IEnumerable<(int Line, List<string> Cells)> Records(string text)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        var line = 1;
        var start = 1;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else
                {
                    if (ch == '\n') line++;
                    cell.Append(ch);
                }
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { cells.Add(cell.ToString()); cell.Clear(); }
            else if (ch == '\r') { }
            else if (ch == '\n')
            {
                cells.Add(cell.ToString());
                yield return (start, cells);
                cells = [];
                cell.Clear();
                start = ++line;
            }
            else cell.Append(ch);
        }
        if (cell.Length > 0 || cells.Count > 0)
        {
            cells.Add(cell.ToString());
            yield return (start, cells);
        }
    }
}
