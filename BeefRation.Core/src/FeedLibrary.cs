using System.Text;

namespace BeefRation.Core;

/// <summary>
/// The base library shipped inside the program, as the table data/BaseFeeds.csv.
/// </summary>
public static class FeedLibrary
{
    public static IReadOnlyList<BaseIngredient> Create()
    {
        using var stream = typeof(FeedLibrary).Assembly.GetManifestResourceStream("BaseFeeds.csv")
            ?? throw new InvalidOperationException("程序缺少基础原料表。");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return Parse(reader.ReadToEnd());
    }

    /// <summary>
    /// Reads a base table; a row without a positive 编号 or with an invalid profile fails the whole
    /// table with a DomainException.
    /// </summary>
    internal static List<BaseIngredient> Parse(string csvText) =>
        IngredientCsv.Read(csvText).Select(row => new BaseIngredient
        {
            ItemNo = long.TryParse(row.Cell("编号"), out var no) && no > 0
                ? no
                : throw new DomainException($"第 {row.Line} 行：编号要填正整数。"),
            Profile = AppDatabase.ReadBaseProfile(row)
        }).ToList();
}
