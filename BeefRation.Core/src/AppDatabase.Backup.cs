/*
 * Copies one user's farms, formulas, formula lines, nutrient bounds, mixed feeds with their lines,
 * and ingredients into a separate SQLite file attached under the schema name "backup", and reads a
 * summary back from such a file. It also restores from that file. The backup builds each table
 * with CREATE TABLE AS SELECT, scoped to the user directly or through joins on the user's farms
 * and mixed feeds. The restore runs in one transaction: it deletes the user's current rows, then
 * re-inserts backup rows parents first, keeping old-to-new id maps so each child row points at the
 * freshly assigned ids. Each public method detaches the "backup" schema before it returns or
 * throws.
 */
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace BeefRation.Core;

public sealed partial class AppDatabase : IDisposable
{
    private readonly IReadOnlyList<BaseIngredient> _baseLibrary;
    public const int BaseNumberLimit = 300;
    public const int GeneratedNumberStart = 301;

    /// <summary>
    /// Returns the summary read from the schema it has just written, so the caller sees what the
    /// new file holds.
    /// </summary>
    public BackupSummary BackupFarmsAndFormulas(long userId, string phone, string filePath)
    {
        if (SameFile(filePath, FilePath))
            throw new DomainException("不能把备份写到正在使用的数据库上。");
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // An existing file is removed first because its tables already exist and would make the
        // CREATE TABLE statements below fail.
        if (File.Exists(filePath)) File.Delete(filePath);
        using var connection = Open();
        Attach(connection, filePath);
        try
        {
            // The meta table records format '1', kind 'farms-formulas' and the phone, and a null
            // phone is stored as an empty string because value is NOT NULL.
            Exec(connection, null, $"""
CREATE TABLE backup.meta(key TEXT PRIMARY KEY, value TEXT NOT NULL);
INSERT INTO backup.meta(key, value) VALUES ('format', '1');
INSERT INTO backup.meta(key, value) VALUES ('kind', 'farms-formulas');
INSERT INTO backup.meta(key, value) VALUES ('phone', $phone);
""", ("$phone", phone ?? ""));
            // Only these four farm columns are copied, the same four that the restore reads back,
            // and user_id is left out.
            Exec(connection, null, $"CREATE TABLE backup.farms AS SELECT id, name, notes, created_at FROM farms WHERE user_id=$u", ("$u", userId));
            // Formulas carry no user column in this query, so ownership is reached through the
            // formula's farm.
            Exec(connection, null, $"""
CREATE TABLE backup.formulas AS
SELECT f.* FROM formulas f
JOIN farms farm ON farm.id = f.farm_id
WHERE farm.user_id=$u
""", ("$u", userId));
            // Formula lines are two joins away from the user: line to formula to farm.
            Exec(connection, null, $"""
CREATE TABLE backup.formula_lines AS
SELECT l.* FROM formula_lines l
JOIN formulas f ON f.id = l.formula_id
JOIN farms farm ON farm.id = f.farm_id
WHERE farm.user_id=$u
""", ("$u", userId));
            Exec(connection, null, $"""
CREATE TABLE backup.nutrient_bounds AS
SELECT b.* FROM nutrient_bounds b
JOIN formulas f ON f.id = b.formula_id
JOIN farms farm ON farm.id = f.farm_id
WHERE farm.user_id=$u
""", ("$u", userId));
            Exec(connection, null, $"CREATE TABLE backup.mixed_feeds AS SELECT * FROM mixed_feeds WHERE user_id=$u", ("$u", userId));
            Exec(connection, null, $"""
CREATE TABLE backup.mixed_feed_lines AS
SELECT l.* FROM mixed_feed_lines l
JOIN mixed_feeds m ON m.id = l.mixed_feed_id
WHERE m.user_id=$u
""", ("$u", userId));
            // All of the user's ingredient rows are copied, Base scope included, so that the
            // restore can match Base rows by name.
            Exec(connection, null, $"CREATE TABLE backup.ingredients AS SELECT * FROM ingredients WHERE user_id=$u", ("$u", userId));
        }
        catch
        {
            // The schema is detached before the file is deleted, and any delete error is swallowed
            // so the original exception is the one that is rethrown.
            Detach(connection);
            try { File.Delete(filePath); } catch { }
            throw;
        }
        // The summary must be read while the schema is still attached.
        var summary = ReadSummary(connection, "backup");
        Detach(connection);
        return summary;
    }

    public BackupSummary ReadBackupSummary(string filePath)
    {
        if (!File.Exists(filePath)) throw new DomainException("找不到备份文件。");
        using var connection = Open();
        Attach(connection, filePath);
        // The finally block detaches the schema even when reading the summary throws.
        try { return ReadSummary(connection, "backup"); }
        finally { Detach(connection); }
    }

    /// <summary>
    /// Replaces the given user's farm, mixed feed and formula data with the backup.
    /// Base ingredients are left as they are and matched by name.
    /// </summary>
    public void RestoreFarmsAndFormulas(long userId, string filePath)
    {
        if (!File.Exists(filePath)) throw new DomainException("找不到备份文件。");
        if (SameFile(filePath, FilePath)) throw new DomainException("不能从正在使用的数据库恢复。");
        using var connection = Open();
        Attach(connection, filePath);
        try
        {
            // The result is discarded; the call runs before the transaction and the deletes, so if
            // it throws, current data is left unchanged.
            ReadSummary(connection, "backup");
            // Any exception before Commit leaves the transaction uncommitted, and disposing it
            // rolls back the deletes and inserts.
            using var transaction = connection.BeginTransaction();
            Exec(connection, transaction, "DELETE FROM farms WHERE user_id=$u", ("$u", userId));
            Exec(connection, transaction, "DELETE FROM mixed_feeds WHERE user_id=$u", ("$u", userId));
            // Base ingredients are kept so that backup lines using Base ingredients can be
            // remapped to them below.
            Exec(connection, transaction, "DELETE FROM ingredients WHERE user_id=$u AND scope <> 'Base'", ("$u", userId));

            // Maps each backup farm id to the id the insert assigned, e.g. backup farm 12 becoming
            // 40.
            var farms = new Dictionary<long, long>();
            foreach (var row in ReadRows(connection, transaction, "SELECT id, name, notes, created_at FROM backup.farms ORDER BY id",
                r => (Id: r.GetInt64(0), Name: r.GetString(1), Notes: r.GetString(2), CreatedAt: r.GetString(3))))
            {
                var id = InsertReturning(connection, transaction, $"INSERT INTO farms(user_id, name, notes, created_at) VALUES ($u, $n, $notes, $at);\nSELECT last_insert_rowid();",
                    ("$u", userId), ("$n", row.Name), ("$notes", row.Notes), ("$at", row.CreatedAt));
                farms[row.Id] = id;
            }

            var formulas = new Dictionary<long, long>();
            // A compare target may have a higher id and not be inserted yet, so formulas go in
            // with a null compare id and are patched once every formula has a new id.
            var deferredFormulaCompares = new List<(long NewId, long OldCompareId)>();
            foreach (var formulaRow in ReadRows(connection, transaction, "SELECT * FROM backup.formulas ORDER BY id", ReadFormula))
            {
                if (!farms.TryGetValue(formulaRow.FarmId, out var newFarmId))
                    throw new DomainException($"配方“{formulaRow.Name}”找不到对应农场。");
                var oldCompareId = formulaRow.CompareFormulaId;
                formulaRow.FarmId = newFarmId;
                formulaRow.CompareFormulaId = null;
                var newId = InsertFormula(connection, transaction, formulaRow);
                formulas[formulaRow.Id] = newId;
                if (oldCompareId is { } cmp) deferredFormulaCompares.Add((newId, cmp));
            }
            foreach (var (id, oldCompareId) in deferredFormulaCompares)
            {
                // A compare target that is not in the backup is silently left null.
                if (formulas.TryGetValue(oldCompareId, out var compareId))
                    Exec(connection, transaction, "UPDATE formulas SET compare_formula_id=$cmp WHERE id=$id", ("$cmp", compareId), ("$id", id));
            }

            var ingredients = new Dictionary<long, long>();
            foreach (var ingredient in ReadRows(connection, transaction, "SELECT * FROM backup.ingredients ORDER BY id", ReadIngredient))
            {
                // Base ingredients are not inserted. Each one maps to the lowest-id local Base row
                // for this user with the same name, e.g. backup id 7 to local id 3, and a missing
                // name aborts the restore.
                if (ingredient.Scope == IngredientScope.Base)
                {
                    var id = ScalarLong(connection, transaction, @"SELECT id FROM ingredients
WHERE user_id=$u AND scope='Base' AND name=$name
ORDER BY id LIMIT 1", ("$u", userId), ("$name", ingredient.Profile.Name));
                    if (id is null) throw new DomainException($"本机基础原料库没有“{ingredient.Profile.Name}”，无法恢复使用它的配方。");
                    ingredients[ingredient.Id] = id.Value;
                    continue;
                }
                // Farm-scoped ingredients need their farm remapped. Every other non-Base scope has
                // its farm cleared.
                if (ingredient.Scope == IngredientScope.Farm)
                {
                    if (ingredient.FarmId is not { } oldFarmId || !farms.TryGetValue(oldFarmId, out var newFarmId))
                        throw new DomainException($"农场原料“{ingredient.Profile.Name}”找不到对应农场。");
                    ingredient.FarmId = newFarmId;
                }
                else ingredient.FarmId = null;
                var newId = InsertReturning(connection, transaction, IngredientInsertSql() + "; SELECT last_insert_rowid();", command => BindIngredient(command, userId, ingredient));
                ingredients[ingredient.Id] = newId;
            }

            var mixes = new Dictionary<long, long>();
            foreach (var mix in ReadBackupMixes(connection, transaction))
            {
                // Unlike ingredients, a mix whose farm is missing or unmapped is restored with no
                // farm rather than aborting.
                long? newFarmId = null;
                if (mix.FarmId is { } oldFarmId && farms.TryGetValue(oldFarmId, out var mapped))
                    newFarmId = mapped;
                var newId = InsertReturning(connection, transaction, """
INSERT INTO mixed_feeds(user_id, name, batch_kg, notes, updated_at, farm_id)
VALUES ($u, $n, $b, $notes, $at, $farm);
SELECT last_insert_rowid();
""", ("$u", userId), ("$n", mix.Name), ("$b", mix.BatchKg), ("$notes", mix.Notes), ("$at", mix.UpdatedAt),
                    ("$farm", newFarmId ?? (object)DBNull.Value));
                mixes[mix.Id] = newId;
            }

            // Every mix line must resolve both its mix and its ingredient, otherwise the whole
            // restore is cancelled.
            foreach (var line in ReadRows(connection, transaction, "SELECT mixed_feed_id, sort_order, ingredient_id, percent, bag_kg FROM backup.mixed_feed_lines ORDER BY mixed_feed_id, sort_order, id",
                r => (MixId: r.GetInt64(0), Order: r.GetInt32(1), Ingredient: r.GetInt64(2), Percent: r.GetDouble(3), BagKg: r.GetDouble(4))))
            {
                if (!mixes.TryGetValue(line.MixId, out var mixId) || !ingredients.TryGetValue(line.Ingredient, out var ingredientId))
                    throw new DomainException("备份里的精补料原料无法对应，恢复已取消。");
                Exec(connection, transaction, """
INSERT INTO mixed_feed_lines(mixed_feed_id, sort_order, ingredient_id, percent, bag_kg)
VALUES ($m, $o, $i, $p, $b)
""", ("$m", mixId), ("$o", line.Order), ("$i", ingredientId), ("$p", line.Percent), ("$b", line.BagKg));
            }

            foreach (var line in ReadRows(connection, transaction, "SELECT formula_id, sort_order, ingredient_id, mixed_feed_id, as_fed_kg, min_kg, max_kg FROM backup.formula_lines ORDER BY formula_id, sort_order, id",
                r => (FormulaId: r.GetInt64(0), Order: r.GetInt32(1), Ingredient: r.IsDBNull(2) ? null : (long?)r.GetInt64(2), Mix: r.IsDBNull(3) ? null : (long?)r.GetInt64(3), AsFed: r.GetDouble(4), Min: r.GetDouble(5), Max: r.GetDouble(6))))
            {
                // Lines of formulas that were not restored are skipped rather than failing.
                if (!formulas.TryGetValue(line.FormulaId, out var formulaId)) continue;
                long? ingredientId = null;
                if (line.Ingredient is { } oldIngredient)
                {
                    if (!ingredients.TryGetValue(oldIngredient, out var mapped)) throw new DomainException("备份里的配方原料无法对应，恢复已取消。");
                    ingredientId = mapped;
                }
                long? mixId = null;
                if (line.Mix is { } oldMix)
                {
                    if (!mixes.TryGetValue(oldMix, out var mapped)) throw new DomainException("备份里的精补料无法对应，恢复已取消。");
                    mixId = mapped;
                }
                // A line that referenced neither an ingredient nor a mix is dropped.
                if (ingredientId is null && mixId is null) continue;
                Exec(connection, transaction, """
INSERT INTO formula_lines(formula_id, sort_order, ingredient_id, mixed_feed_id, as_fed_kg, min_kg, max_kg)
VALUES ($f, $o, $i, $m, $kg, $min, $max)
""", ("$f", formulaId), ("$o", line.Order), ("$i", ingredientId ?? (object)DBNull.Value), ("$m", mixId ?? (object)DBNull.Value), ("$kg", line.AsFed), ("$min", line.Min), ("$max", line.Max));
            }

            // Bounds are inserted after all formulas exist, and a bound whose min and max are both
            // null is skipped.
            foreach (var bound in ReadRows(connection, transaction, "SELECT formula_id, nutrient_key, min_value, max_value FROM backup.nutrient_bounds",
                r => (FormulaId: r.GetInt64(0), Key: r.GetString(1), Min: r.IsDBNull(2) ? null : (double?)r.GetDouble(2), Max: r.IsDBNull(3) ? null : (double?)r.GetDouble(3))))
            {
                if (!formulas.TryGetValue(bound.FormulaId, out var formulaId) || (bound.Min is null && bound.Max is null)) continue;
                Exec(connection, transaction, """
INSERT INTO nutrient_bounds(formula_id, nutrient_key, min_value, max_value)
VALUES ($f, $k, $min, $max)
""", ("$f", formulaId), ("$k", bound.Key), ("$min", bound.Min ?? (object)DBNull.Value), ("$max", bound.Max ?? (object)DBNull.Value));
            }

            // Runs inside the same transaction after every row is in place, so its changes commit
            // or roll back together with the restore.
            AssignMixedFeedFarms(connection, transaction);
            transaction.Commit();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            throw new DomainException("备份里有和现有数据冲突的名称，恢复已取消。");
        }
        catch (SqliteException)
        {
            // Any other SQLite error, such as a missing backup table or column, is reported as a
            // file that is not this program's backup.
            throw new DomainException("这不是本软件的备份文件。");
        }
        finally { Detach(connection); }
    }
}
