/*
 * Maps ingredient rows between SQLite and IngredientRecord objects, and imports ingredients from
 * CSV text. ReadIngredient builds a record and its nutrient profile, using small column readers
 * that fall back to defaults when a column is missing or NULL. BindIngredient fills the parameters
 * that the insert and update statements share. ImportIngredients parses the CSV and loads the
 * user's ingredients and farms. It then builds and upserts each row in turn, refreshing its
 * in-memory list so later rows see the effect of earlier ones.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;

namespace BeefRation.Core;

public sealed partial class AppDatabase : IDisposable
{
    private static IngredientRecord ReadIngredient(SqliteDataReader reader)
    {
        // Local shorthand for reading a numeric column by name; unlike the fallback readers below,
        // it has no handling for a missing column.
        double D(string name) => reader.GetDouble(reader.GetOrdinal(name));
        var ingredient = new IngredientRecord
        {
            Id = reader.GetInt64(reader.GetOrdinal("id")),
            ItemNo = ReadItemNo(reader),
            UserId = reader.GetInt64(reader.GetOrdinal("user_id")),
            Scope = ReadScope(reader),
            FarmId = ReadFarmId(reader),
            FarmName = ReadFarmName(reader),
        };
        // Category is parsed with Enum.Parse, so stored text that no longer matches a FeedCategory
        // member makes the whole read throw, while scope text falls back (see ReadScope).
        ingredient.Profile = new IngredientProfile
        {
            Name = reader.GetString(reader.GetOrdinal("name")), Code = ReadText(reader, "code"),
            Category = Enum.Parse<FeedCategory>(reader.GetString(reader.GetOrdinal("category"))),
            ForagePercent = ReadForagePercent(reader), TypicalMicro = reader.GetInt32(reader.GetOrdinal("typical_micro")) == 1,
            DmPercent = D("dm_percent"), Price = D("price"), Cp = D("cp"), RdpOfCp = D("rdp_of_cp"), SolubleCp = D("soluble_cp"),
            Fat = D("fat"), Starch = D("starch"), Sugar = D("sugar"), Ndf = D("ndf"), Ash = D("ash"), Salt = D("salt"),
            Ca = D("ca"), P = D("p"), Na = D("na"), Cl = D("cl"), S = D("s"), K = D("k"), Mg = D("mg"), Co = D("co"),
            Cu = D("cu"), Fe = D("fe"), Zn = D("zn"), Mn = D("mn"), Iodine = D("i"), Se = D("se"), VitA = D("vita"),
            VitD = D("vitd"), VitE = D("vite"), VitB1 = D("vitb1"), Biotin = D("biotin"), Monensin = D("monensin"),
            Tdn = D("tdn"), Pef = D("pef"), LysOfCp = D("lys_of_cp"), MetOfCp = D("met_of_cp"), HisOfCp = D("his_of_cp"),
            Notes = reader.GetString(reader.GetOrdinal("notes")),
        };
        // ReadText turns a missing or NULL extra_json column into an empty string before it
        // reaches ApplyExtraJson.
        ingredient.Profile.ApplyExtraJson(ReadText(reader, "extra_json"));
        return ingredient;
    }

    private static IngredientScope ReadScope(SqliteDataReader reader)
    {
        // Stored scope text wins when it parses; otherwise the is_system flag decides, 1 giving
        // Base and anything else giving User.
        if (Enum.TryParse<IngredientScope>(ReadText(reader, "scope"), out var scope)) return scope;
        return reader.GetInt32(reader.GetOrdinal("is_system")) == 1 ? IngredientScope.Base : IngredientScope.User;
    }

    private static long ReadItemNo(SqliteDataReader reader)
    {
        // An IndexOutOfRangeException from the column lookup is treated as "no item_no column" and
        // yields 0.
        try { return reader.GetInt64(reader.GetOrdinal("item_no")); }
        catch (IndexOutOfRangeException) { return 0; }
    }

    private static long? ReadFarmId(SqliteDataReader reader)
    {
        var ordinal = reader.GetOrdinal("farm_id");
        return reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);
    }

    private static string ReadFarmName(SqliteDataReader reader)
    {
        // Scans column names case-insensitively instead of calling GetOrdinal, so queries that do
        // not select farm_name still read; no column or NULL both give "".
        for (var i = 0; i < reader.FieldCount; i++)
            if (reader.GetName(i).Equals("farm_name", StringComparison.OrdinalIgnoreCase))
                return reader.IsDBNull(i) ? "" : reader.GetString(i);
        return "";
    }

    private static string ReadText(SqliteDataReader reader, string name)
    {
        try
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? "" : reader.GetString(ordinal);
        }
        catch (IndexOutOfRangeException) { return ""; }
    }

    /// <summary>
    /// With no forage_percent column the legacy is_forage flag is mapped to 100 or 0, the same
    /// threshold BindIngredient writes back.
    /// </summary>
    private static double ReadForagePercent(SqliteDataReader reader)
    {
        try { return reader.GetDouble(reader.GetOrdinal("forage_percent")); }
        catch (IndexOutOfRangeException) { return reader.GetInt32(reader.GetOrdinal("is_forage")) == 1 ? 100 : 0; }
    }

    private static string IngredientInsertSql() => """
        INSERT INTO ingredients(
          user_id, name, category, is_forage, typical_micro, dm_percent, price,
          cp, rdp_of_cp, soluble_cp, fat, starch, sugar, ndf, ash, salt,
          ca, p, na, cl, s, k, mg, co, cu, fe, zn, mn, i, se,
          vita, vitd, vite, vitb1, biotin, monensin, tdn, pef,           lys_of_cp, met_of_cp, his_of_cp,
          notes, is_system, item_no, code, forage_percent, scope, farm_id, extra_json)
        VALUES (
          $u, $name, $cat, $forage, $micro, $dm, $price,
          $cp, $rdp, $sol, $fat, $starch, $sugar, $ndf, $ash, $salt,
          $ca, $p, $na, $cl, $s, $k, $mg, $co, $cu, $fe, $zn, $mn, $i, $se,
          $vita, $vitd, $vite, $vitb1, $biotin, $monensin, $tdn, $pef, $lys, $met, $his,
          $notes, $system, $itemNo, $code, $foragePct, $scope, $farm, $extra)
        """;

    /// <summary>
    /// The WHERE on both id and user_id limits the change to the caller's own row; user_id itself
    /// is never rewritten. BindIngredient does not add $id, so the caller must bind it.
    /// </summary>
    private static string IngredientUpdateSql() => """
        UPDATE ingredients SET
          name=$name, category=$cat, typical_micro=$micro, dm_percent=$dm, price=$price,
          cp=$cp, rdp_of_cp=$rdp, soluble_cp=$sol, fat=$fat, starch=$starch, sugar=$sugar, ndf=$ndf, ash=$ash, salt=$salt,
          ca=$ca, p=$p, na=$na, cl=$cl, s=$s, k=$k, mg=$mg, co=$co, cu=$cu, fe=$fe, zn=$zn, mn=$mn, i=$i, se=$se,
          vita=$vita, vitd=$vitd, vite=$vite, vitb1=$vitb1, biotin=$biotin, monensin=$monensin, tdn=$tdn, pef=$pef,
          lys_of_cp=$lys, met_of_cp=$met, his_of_cp=$his, notes=$notes,
          item_no=$itemNo, code=$code, forage_percent=$foragePct, scope=$scope, farm_id=$farm, extra_json=$extra,
          is_forage=$forage, is_system=$system
        WHERE id=$id AND user_id=$u
        """;

    private static void BindIngredient(SqliteCommand command, long userId, IngredientRecord ingredient)
    {
        // One binder serves both statements, so any column added to either SQL needs its parameter
        // here.
        var p = ingredient.Profile;
        command.Parameters.AddWithValue("$u", userId);
        // The name is stored trimmed, and null notes or code become "", keeping those columns
        // non-NULL for ReadIngredient's GetString and ReadText.
        command.Parameters.AddWithValue("$name", p.Name.Trim());
        command.Parameters.AddWithValue("$cat", p.Category.ToString());
        // The legacy flag is derived from the percentage. For example, 99.6 gives 1 while 99.4
        // gives 0.
        command.Parameters.AddWithValue("$forage", p.ForagePercent >= 99.5 ? 1 : 0);
        command.Parameters.AddWithValue("$foragePct", p.ForagePercent);
        command.Parameters.AddWithValue("$micro", p.TypicalMicro ? 1 : 0);
        command.Parameters.AddWithValue("$dm", p.DmPercent);
        command.Parameters.AddWithValue("$price", p.Price);
        command.Parameters.AddWithValue("$cp", p.Cp);
        command.Parameters.AddWithValue("$rdp", p.RdpOfCp);
        command.Parameters.AddWithValue("$sol", p.SolubleCp);
        command.Parameters.AddWithValue("$fat", p.Fat);
        command.Parameters.AddWithValue("$starch", p.Starch);
        command.Parameters.AddWithValue("$sugar", p.Sugar);
        command.Parameters.AddWithValue("$ndf", p.Ndf);
        command.Parameters.AddWithValue("$ash", p.Ash);
        command.Parameters.AddWithValue("$salt", p.Salt);
        command.Parameters.AddWithValue("$ca", p.Ca);
        command.Parameters.AddWithValue("$p", p.P);
        command.Parameters.AddWithValue("$na", p.Na);
        command.Parameters.AddWithValue("$cl", p.Cl);
        command.Parameters.AddWithValue("$s", p.S);
        command.Parameters.AddWithValue("$k", p.K);
        command.Parameters.AddWithValue("$mg", p.Mg);
        command.Parameters.AddWithValue("$co", p.Co);
        command.Parameters.AddWithValue("$cu", p.Cu);
        command.Parameters.AddWithValue("$fe", p.Fe);
        command.Parameters.AddWithValue("$zn", p.Zn);
        command.Parameters.AddWithValue("$mn", p.Mn);
        command.Parameters.AddWithValue("$i", p.Iodine);
        command.Parameters.AddWithValue("$se", p.Se);
        command.Parameters.AddWithValue("$vita", p.VitA);
        command.Parameters.AddWithValue("$vitd", p.VitD);
        command.Parameters.AddWithValue("$vite", p.VitE);
        command.Parameters.AddWithValue("$vitb1", p.VitB1);
        command.Parameters.AddWithValue("$biotin", p.Biotin);
        command.Parameters.AddWithValue("$monensin", p.Monensin);
        command.Parameters.AddWithValue("$tdn", p.Tdn);
        command.Parameters.AddWithValue("$pef", p.Pef);
        command.Parameters.AddWithValue("$lys", p.LysOfCp);
        command.Parameters.AddWithValue("$met", p.MetOfCp);
        command.Parameters.AddWithValue("$his", p.HisOfCp);
        command.Parameters.AddWithValue("$notes", p.Notes ?? "");
        command.Parameters.AddWithValue("$system", ingredient.IsSystem ? 1 : 0);
        command.Parameters.AddWithValue("$itemNo", ingredient.ItemNo);
        command.Parameters.AddWithValue("$code", p.Code ?? "");
        // Enums are stored by member name, so renaming a member changes what ReadScope and the
        // Category parse can read back.
        command.Parameters.AddWithValue("$scope", ingredient.Scope.ToString());
        // A null farm is sent as DBNull.Value because ADO.NET parameters need it to write SQL
        // NULL.
        command.Parameters.AddWithValue("$farm", ingredient.FarmId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$extra", p.ToExtraJson());
    }

    /// <summary>
    /// Calls map once per row in result order; the reader is disposed when the method returns.
    /// </summary>
    private static List<T> Read<T>(SqliteCommand command, Func<SqliteDataReader, T> map)
    {
        var results = new List<T>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) results.Add(map(reader));
        return results;
    }

    /// <summary>
    /// Trims before checking, so "  abc  " is stored as "abc" and a null or all-space name raises
    /// the caller's empty message. The 40 limit counts UTF-16 chars.
    /// </summary>
    private static string CleanName(string name, string emptyMessage)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new DomainException(emptyMessage);
        if (name.Length > 40) throw new DomainException("名称不能超过 40 个字。");
        return name;
    }

    /// <summary>
    /// Tries the plain suffix first, then numbered suffixes 2 through 99. For example, if "X-副本"
    /// and "X-副本2" are taken, it returns "X-副本3". The time-of-day fallback is not checked against
    /// names, and matching follows the set's own comparer.
    /// </summary>
    private static string UniqueCopyName(string source, HashSet<string> names)
    {
        var first = source + "-副本";
        if (!names.Contains(first)) return first;
        for (var i = 2; i < 100; i++)
        {
            var candidate = source + "-副本" + i;
            if (!names.Contains(candidate)) return candidate;
        }
        return source + "-" + DateTime.Now.ToString("HHmmss");
    }

    /// <summary>
    /// Local time in a fixed year-first text format.
    /// </summary>
    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

    public IngredientImportResult ImportIngredients(long userId, string csvText)
    {
        // Each row carries its source line number, which is used to prefix that row's error
        // message.
        var rows = IngredientCsv.Read(csvText);
        var result = new IngredientImportResult();
        var all = GetIngredients(userId).ToList();
        var farms = GetFarms(userId).ToList();
        // The next base number is one past the highest base item number. For example, base items
        // 1, 2 and 5 give 6, and no base items give 1.
        var nextBase = all.Where(i => i.Scope == IngredientScope.Base).Select(i => i.ItemNo).DefaultIfEmpty(0).Max() + 1;
        // The next generated number is one past the larger of BaseNumberLimit and the highest item
        // number at or above GeneratedNumberStart; with no such items it is BaseNumberLimit + 1.
        var nextUser = Math.Max(BaseNumberLimit, all.Where(i => i.ItemNo >= GeneratedNumberStart).Select(i => i.ItemNo).DefaultIfEmpty(BaseNumberLimit).Max()) + 1;
        foreach (var row in rows)
        {
            // Only DomainException is caught per row, so a bad row is recorded and skipped while
            // other exceptions abort the whole import.
            try
            {
                var added = false;
                // The counters are passed by ref so numbers handed out for one row are not reused
                // by the next. BuildImported sets added to choose which total to increment.
                var ingredient = BuildImported(userId, row, all, farms, ref nextBase, ref nextUser, ref added);
                ingredient.Id = UpsertImported(userId, ingredient);
                if (added) result.Added++; else result.Updated++;
                // Drops any cached entry sharing this id or item number before adding the saved
                // one, so matching for later rows uses the updated record.
                all.RemoveAll(i => i.Id == ingredient.Id || i.ItemNo == ingredient.ItemNo);
                all.Add(ingredient);
            }
            catch (DomainException ex) { result.Errors.Add($"第 {row.Line} 行：{ex.Message}"); }
        }
        return result;
    }
}
