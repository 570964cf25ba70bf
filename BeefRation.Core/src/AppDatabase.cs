/*
 * Stores the app's data in one SQLite file and can merge farms, formulas and feeds from another
 * file with the same tables into one user's data. Every operation opens its own short-lived
 * connection through Open, and the instance keeps no connection between calls.
 * ImportMissingDemoFarm attaches the other file as schema "backup" and copies the data in a fixed
 * order: farms, then formulas, ingredients, mixed feeds, mix lines, formula lines and nutrient
 * bounds. Each stage builds an old-id to new-id map that the later stages read, all inside one
 * transaction. Small static helpers each run one parameterised command on the given connection and
 * optional transaction.
 */
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace BeefRation.Core;

public sealed partial class AppDatabase : IDisposable
{
    /// <summary>
    /// Path of the live database; SameFile compares against it so the live file is never imported
    /// into itself.
    /// </summary>
    public string FilePath { get; }

    /// <summary>
    /// Sets up the parent folder and schema up front, so a new path can be used directly.
    /// </summary>
    public AppDatabase(string filePath, IReadOnlyList<BaseIngredient>? baseLibrary = null)
    {
        FilePath = filePath;
        // An empty list counts the same as null, so CurrentLibrary then falls back to
        // FeedLibrary.Create().
        _baseLibrary = baseLibrary is { Count: > 0 } ? baseLibrary : null;
        // For a bare name such as "beefration.db" the directory is empty, and the creation step is
        // skipped.
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // Migration runs before the constructor returns, so callers get an instance whose schema
        // step has already run.
        Migrate();
    }

    /// <summary>
    /// Puts "beefration.db" under a "BeefRation" folder in the per-user local application data
    /// folder. Whatever TryLoadVerified returns becomes the base library, and a null or empty
    /// result falls back to the built-in library.
    /// </summary>
    public static AppDatabase OpenDefault()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BeefRation");
        return new AppDatabase(Path.Combine(root, "beefration.db"), FeedCatalogFile.TryLoadVerified());
    }

    private IReadOnlyList<BaseIngredient> CurrentLibrary() => _baseLibrary ?? FeedLibrary.Create();

    /// <summary>
    /// Does nothing if the file is missing or is the live database. A first pass, with no
    /// transaction, checks whether any backup farm needs filling. A farm counts as needed when this
    /// user has no farm of that name, or has one with zero formulas. Example: the backup holds
    /// farms A and B, local A has 3 formulas and B is absent; only B is imported, and rows tied to
    /// A are skipped.
    /// </summary>
    private void ImportMissingDemoFarm(long userId, string filePath)
    {
        if (!File.Exists(filePath) || SameFile(filePath, FilePath))
        {
            return;
        }
        using var connection = Open();
        // With the file attached, one connection can query both files, and later SQL reaches the
        // backup's tables as "backup.<table>".
        Attach(connection, filePath);
        try
        {
            // Used only as a format check: it throws DomainException unless the backup's meta kind
            // is "farms-formulas". The summary it returns is discarded.
            ReadSummary(connection, "backup");
            var backupFarms = ReadRows(connection, null,
                "SELECT id, name, notes, created_at FROM backup.farms ORDER BY id",
                reader => (id: reader.GetInt64(0), name: reader.GetString(1),
                    notes: reader.GetString(2), createdAt: reader.GetString(3)));
            var needed = false;
            foreach (var farm in backupFarms)
            {
                var existing = ScalarLong(connection, null,
                    "SELECT id FROM farms WHERE user_id=$u AND name=$n",
                    ("$u", userId), ("$n", farm.name));
                // A missing farm counts as zero formulas, so it is needed.
                if ((existing is null ? 0L : ScalarLong(connection, null,
                    "SELECT COUNT(*) FROM formulas WHERE farm_id=$f", ("$f", existing.Value)) ?? 0) == 0)
                {
                    needed = true;
                }
            }
            if (!needed)
            {
                return;
            }
            // Every later write goes through tx. A throw before Commit disposes it uncommitted, so
            // a failed import leaves the live data unchanged.
            using var tx = connection.BeginTransaction();
            // Backup farm id to local farm id, holding only farms being filled. Later stages skip
            // or reject rows whose farm is absent here.
            var remappedFarms = new Dictionary<long, long>();
            foreach (var farm in backupFarms)
            {
                var existing = ScalarLong(connection, tx,
                    "SELECT id FROM farms WHERE user_id=$u AND name=$n",
                    ("$u", userId), ("$n", farm.name));
                if ((existing is null ? 0L : ScalarLong(connection, tx,
                    "SELECT COUNT(*) FROM formulas WHERE farm_id=$f", ("$f", existing.Value)) ?? 0) > 0)
                {
                    continue;
                }
                // An existing local farm with no formulas is reused; otherwise a new farm is
                // inserted, and the trailing SELECT returns its rowid.
                existing ??= InsertReturning(connection, tx,
                    "INSERT INTO farms(user_id, name, notes, created_at) VALUES ($u, $n, $notes, $at);"
                    + "\r\nSELECT last_insert_rowid();",
                    ("$u", userId), ("$n", farm.name), ("$notes", farm.notes), ("$at", farm.createdAt));
                remappedFarms[farm.id] = existing.Value;
            }
            // Every backup farm already had formulas locally by now, so there is nothing to copy.
            if (remappedFarms.Count == 0)
            {
                tx.Commit();
                return;
            }
            var remappedFormulas = new Dictionary<long, long>();
            // compare_formula_id may point to a formula whose new id does not exist yet. The link
            // is stored as null on insert and set after all formulas exist. If the target belonged
            // to a skipped farm, the link stays null.
            var cmpLinks = new List<(long newId, long oldCompareId)>();
            foreach (var formula in ReadRows(connection, tx,
                "SELECT * FROM backup.formulas ORDER BY id", ReadFormula))
            {
                if (!remappedFarms.TryGetValue(formula.FarmId, out var newFarmId))
                {
                    continue;
                }
                var oldCompareId = formula.CompareFormulaId;
                formula.FarmId = newFarmId;
                formula.CompareFormulaId = null;
                // formula.Id still holds the backup id here; it becomes the key mapped to the new
                // id.
                var newId = InsertFormula(connection, tx, formula);
                remappedFormulas[formula.Id] = newId;
                if (oldCompareId is { } oldId)
                {
                    cmpLinks.Add((newId, oldId));
                }
            }
            foreach (var (newId, oldCompareId) in cmpLinks)
            {
                if (remappedFormulas.TryGetValue(oldCompareId, out var newCompareId))
                {
                    Exec(connection, tx, "UPDATE formulas SET compare_formula_id=$cmp WHERE id=$id",
                        ("$cmp", newCompareId), ("$id", newId));
                }
            }
            // Ingredient ids are mapped so mix and formula lines can be repointed. Base
            // ingredients must already exist locally by name, using the lowest id. Farm
            // ingredients of imported farms reuse a same-name ingredient on that local farm. Other
            // scopes reuse any non-Farm ingredient with the same name; anything unmatched is
            // inserted.
            var remappedIngredients = new Dictionary<long, long>();
            foreach (var ingredient in ReadRows(connection, tx,
                "SELECT * FROM backup.ingredients ORDER BY id", ReadIngredient))
            {
                var backupId = ingredient.Id;
                if (ingredient.Scope == IngredientScope.Base)
                {
                    var baseId = ScalarLong(connection, tx,
                        "SELECT id FROM ingredients\r\n" +
                        "WHERE user_id=$u AND scope='Base' AND name=$name\r\nORDER BY id LIMIT 1",
                        ("$u", userId), ("$name", ingredient.Profile.Name));
                    if (baseId is null)
                    {
                        // Throwing here abandons the transaction, so nothing from this import is
                        // kept.
                        throw new DomainException("本机基础原料库没有“" + ingredient.Profile.Name + "”，无法导入示范配方。");
                    }
                    remappedIngredients[backupId] = baseId.Value;
                    continue;
                }
                if (ingredient.Scope == IngredientScope.Farm)
                {
                    // Ingredients of skipped farms get no mapping. A line that still references
                    // one throws later, when its ingredient lookup fails.
                    if (ingredient.FarmId is not { } backupFarmId || !remappedFarms.TryGetValue(backupFarmId, out var localFarmId))
                    {
                        continue;
                    }
                    // FarmId is rewritten before binding, so the inserted row points at the local
                    // farm and not the backup id.
                    ingredient.FarmId = localFarmId;
                    var existing = ScalarLong(connection, tx,
                        "SELECT id FROM ingredients\r\n" +
                        "WHERE user_id=$u AND scope='Farm' AND farm_id=$f AND name=$name\r\nLIMIT 1",
                        ("$u", userId), ("$f", localFarmId), ("$name", ingredient.Profile.Name));
                    if (existing is { } farmIngredientId)
                    {
                        remappedIngredients[backupId] = farmIngredientId;
                        continue;
                    }
                }
                else
                {
                    // Non-farm scopes are stored without a farm.
                    ingredient.FarmId = null;
                    var existingShared = ScalarLong(connection, tx,
                        "SELECT id FROM ingredients\r\n" +
                        "WHERE user_id=$u AND scope<>'Farm' AND name=$name\r\nLIMIT 1",
                        ("$u", userId), ("$name", ingredient.Profile.Name));
                    if (existingShared is { } sharedId)
                    {
                        remappedIngredients[backupId] = sharedId;
                        continue;
                    }
                }
                // The shared ingredient INSERT runs with a trailing rowid SELECT. BindIngredient
                // supplies the user id and the rewritten ingredient.
                var newIngId = InsertReturning(connection, tx,
                    $"{IngredientInsertSql()}; SELECT last_insert_rowid();",
                    command => BindIngredient(command, userId, ingredient));
                remappedIngredients[backupId] = newIngId;
            }
            // Mixes are matched by name per user, whatever their farm. A mix whose backup farm was
            // skipped is left out; a mix without a farm is always taken.
            var remappedMixes = new Dictionary<long, long>();
            foreach (var mix in ReadBackupMixes(connection, tx))
            {
                long? localFarmId = null;
                if (mix.FarmId is { } backupFarmId)
                {
                    if (!remappedFarms.TryGetValue(backupFarmId, out var mappedFarmId))
                    {
                        continue;
                    }
                    localFarmId = mappedFarmId;
                }
                var newMixId = ScalarLong(connection, tx,
                    "SELECT id FROM mixed_feeds WHERE user_id=$u AND name=$n",
                    ("$u", userId), ("$n", mix.Name));
                if (newMixId is null)
                {
                    newMixId = InsertReturning(connection, tx,
                        "INSERT INTO mixed_feeds(user_id, name, batch_kg, notes, updated_at, farm_id)\r\n" +
                        "VALUES ($u, $n, $b, $notes, $at, $farm);\r\nSELECT last_insert_rowid();",
                        ("$u", userId), ("$n", mix.Name), ("$b", mix.BatchKg), ("$notes", mix.Notes),
                        ("$at", mix.UpdatedAt), ("$farm", (object?)localFarmId ?? DBNull.Value));
                }
                else if (localFarmId is { } farmIdForMix)
                {
                    // An existing mix gains the mapped farm only if it has none; an existing
                    // assignment is kept.
                    Exec(connection, tx,
                        "UPDATE mixed_feeds SET farm_id=$farm WHERE id=$id AND farm_id IS NULL",
                        ("$farm", farmIdForMix), ("$id", newMixId.Value));
                }
                remappedMixes[mix.Id] = newMixId.Value;
            }
            // Mix lines follow backup order. A line is inserted only if the mix does not already
            // contain that ingredient, so importing into an existing mix does not duplicate its
            // rows.
            foreach (var line in ReadRows(connection, tx,
                "SELECT mixed_feed_id, sort_order, ingredient_id, percent, bag_kg FROM backup.mixed_feed_lines ORDER BY mixed_feed_id, sort_order, id",
                reader => (mixedFeedId: reader.GetInt64(0), sortOrder: reader.GetInt32(1),
                    ingredientId: reader.GetInt64(2), percent: reader.GetDouble(3),
                    bagKg: reader.GetDouble(4))))
            {
                if (!remappedMixes.TryGetValue(line.mixedFeedId, out var mapped))
                {
                    continue;
                }
                if (!remappedIngredients.TryGetValue(line.ingredientId, out var ingId))
                {
                    // A mix line whose ingredient has no mapping cancels the whole import.
                    throw new DomainException("示范精补料的原料无法对应，导入已取消。");
                }
                if (ScalarLong(connection, tx,
                    "SELECT 1 FROM mixed_feed_lines WHERE mixed_feed_id=$m AND ingredient_id=$i LIMIT 1",
                    ("$m", mapped), ("$i", ingId)) is null)
                {
                    Exec(connection, tx,
                        "INSERT INTO mixed_feed_lines(mixed_feed_id, sort_order, ingredient_id, percent, bag_kg)\r\n" +
                        "VALUES ($m, $o, $i, $p, $b)",
                        ("$m", mapped), ("$o", line.sortOrder), ("$i", ingId),
                        ("$p", line.percent), ("$b", line.bagKg));
                }
            }
            // Every formula in remappedFormulas was inserted in this transaction, so there are no
            // existing lines to clash with and no duplicate check is needed. A line may reference
            // an ingredient, a mixed feed or both. An unmapped reference throws.
            foreach (var line in ReadRows(connection, tx,
                "SELECT formula_id, sort_order, ingredient_id, mixed_feed_id, as_fed_kg, min_kg, max_kg FROM backup.formula_lines ORDER BY formula_id, sort_order, id",
                reader => (formulaId: reader.GetInt64(0), sortOrder: reader.GetInt32(1),
                    ingredientId: reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2),
                    mixedFeedId: reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3),
                    asFedKg: reader.GetDouble(4), minKg: reader.GetDouble(5), maxKg: reader.GetDouble(6))))
            {
                if (!remappedFormulas.TryGetValue(line.formulaId, out var mappedFormula))
                {
                    continue;
                }
                long? ingId = null;
                long? mixedId = null;
                if (line.ingredientId is { } backupIngredientId)
                {
                    if (!remappedIngredients.TryGetValue(backupIngredientId, out var mapped))
                    {
                        throw new DomainException("示范配方的原料无法对应，导入已取消。");
                    }
                    ingId = mapped;
                }
                if (line.mixedFeedId is { } backupMixId)
                {
                    if (!remappedMixes.TryGetValue(backupMixId, out var mapped))
                    {
                        throw new DomainException("示范配方的精补料无法对应，导入已取消。");
                    }
                    mixedId = mapped;
                }
                // A line that references neither is dropped, not copied as an empty row.
                if (ingId is null && mixedId is null)
                {
                    continue;
                }
                Exec(connection, tx,
                    "INSERT INTO formula_lines(formula_id, sort_order, ingredient_id, mixed_feed_id, as_fed_kg, min_kg, max_kg)\r\n" +
                    "VALUES ($f, $o, $i, $m, $kg, $min, $max)",
                    ("$f", mappedFormula), ("$o", line.sortOrder),
                    ("$i", (object?)ingId ?? DBNull.Value), ("$m", (object?)mixedId ?? DBNull.Value),
                    ("$kg", line.asFedKg), ("$min", line.minKg), ("$max", line.maxKg));
            }
            // Bounds of imported formulas only. A bound with neither min nor max carries no limit,
            // so it is not stored.
            foreach (var b in ReadRows(connection, tx,
                "SELECT formula_id, nutrient_key, min_value, max_value FROM backup.nutrient_bounds",
                reader => (formulaId: reader.GetInt64(0),
                    key: reader.GetString(1),
                    min: reader.IsDBNull(2) ? (double?)null : reader.GetDouble(2),
                    max: reader.IsDBNull(3) ? (double?)null : reader.GetDouble(3))))
            {
                if (!remappedFormulas.TryGetValue(b.formulaId, out var mapped))
                {
                    continue;
                }
                if (b.min is not null || b.max is not null)
                {
                    Exec(connection, tx,
                        "INSERT INTO nutrient_bounds(formula_id, nutrient_key, min_value, max_value)\r\n" +
                        "VALUES ($f, $k, $min, $max)",
                        ("$f", mapped), ("$k", b.key), ("$min", (object?)b.min ?? DBNull.Value),
                        ("$max", (object?)b.max ?? DBNull.Value));
                }
            }
            // Runs over every mixed feed in the live database, not only imported ones, giving
            // farms to those still without one.
            AssignMixedFeedFarms(connection, tx);
            tx.Commit();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            throw new DomainException("示范农场数据和现有名称冲突，导入已取消。");
        }
        catch (SqliteException)
        {
            throw new DomainException("示范农场数据无法读取。");
        }
        finally
        {
            // tx is declared inside the try block, so it is disposed before this runs. That
            // matters because SQLite refuses DETACH while a transaction is open.
            Detach(connection);
        }
    }

    /// <summary>
    /// schema is placed into the SQL text as given, so it must be a plain schema name such as
    /// "backup". A missing phone gives "", and missing counts give 0.
    /// </summary>
    private static BackupSummary ReadSummary(SqliteConnection connection, string schema)
    {
        var kind = ScalarText(connection, null, $"SELECT value FROM {schema}.meta WHERE key='kind'");
        if (kind != "farms-formulas")
        {
            throw new DomainException("这不是本软件的农场和配方备份。");
        }
        return new BackupSummary
        {
            Phone = ScalarText(connection, null, $"SELECT value FROM {schema}.meta WHERE key='phone'") ?? "",
            Farms = (int)(ScalarLong(connection, null, $"SELECT COUNT(*) FROM {schema}.farms") ?? 0),
            Formulas = (int)(ScalarLong(connection, null, $"SELECT COUNT(*) FROM {schema}.formulas") ?? 0)
        };
    }

    /// <summary>
    /// Returns the new formula's rowid. $farm is bound here from formula.FarmId, and BindFormula
    /// with includeFarm: false fills the remaining parameters of the statement.
    /// </summary>
    private long InsertFormula(SqliteConnection connection, SqliteTransaction? tx, FormulaRecord formula)
    {
        return InsertReturning(connection, tx,
            "INSERT INTO formulas(\r\n" +
            "  farm_id, name, compare_formula_id, age_class, breed, sex,\r\n" +
            "  start_weight, end_weight, mature_weight, daily_gain, bcs, marbling,\r\n" +
            "  prev_temp, current_temp, humidity, night_temp, heat_stress, cold_stress,\r\n" +
            "  head_count, start_portions, step_portions, meals_per_day, updated_at)\r\n" +
            "VALUES (\r\n" +
            "  $farm, $name, $cmp, $age, $breed, $sex,\r\n" +
            "  $sw, $ew, $mw, $gain, $bcs, $marbling,\r\n" +
            "  $prev, $cur, $hum, $night, $heat, $cold,\r\n" +
            "  $heads, $startp, $step, $meals, $at);\r\n" +
            "SELECT last_insert_rowid();",
            command =>
            {
                command.Parameters.AddWithValue("$farm", formula.FarmId);
                BindFormula(command, formula, includeFarm: false);
            });
    }

    /// <summary>
    /// The path is passed as a parameter, not spliced into the SQL text, so quotes or spaces in it
    /// cannot break the statement.
    /// </summary>
    private static void Attach(SqliteConnection connection, string filePath)
    {
        Exec(connection, null, "ATTACH DATABASE $path AS backup",
            ("$path", filePath));
    }

    /// <summary>
    /// Errors are swallowed so that a failed detach inside the finally block does not replace the
    /// exception already being thrown.
    /// </summary>
    private static void Detach(SqliteConnection connection)
    {
        try
        {
            Exec(connection, null, "DETACH DATABASE backup");
        }
        catch (SqliteException)
        {
        }
    }

    /// <summary>
    /// Compares absolute paths ignoring case. Example: "data\..\beefration.db" and "BEEFRATION.DB",
    /// resolved from the same folder, count as the same file.
    /// </summary>
    private static bool SameFile(string left, string right)
    {
        return string.Equals(
            Path.GetFullPath(left),
            Path.GetFullPath(right),
            StringComparison.OrdinalIgnoreCase);
    }

    private static List<BackupMix> ReadBackupMixes(SqliteConnection connection, SqliteTransaction? tx)
    {
        var hasFarm = (ScalarLong(connection, tx,
            "SELECT COUNT(*) FROM pragma_table_info('mixed_feeds', 'backup') WHERE name='farm_id'") ?? 0) > 0;
        var sql = hasFarm
            ? "SELECT id, name, batch_kg, notes, updated_at, farm_id FROM backup.mixed_feeds ORDER BY id"
            : "SELECT id, name, batch_kg, notes, updated_at, NULL FROM backup.mixed_feeds ORDER BY id";
        return ReadRows(connection, tx, sql, reader => new BackupMix(
            reader.GetInt64(0), reader.GetString(1), reader.GetDouble(2),
            reader.GetString(3), reader.GetString(4), reader.IsDBNull(5) ? (long?)null : reader.GetInt64(5)));
    }

    /// <summary>
    /// First pass for mixes with no farm: the farm whose formulas use the mix on the most formula
    /// lines wins. Ties go to the farm owning the lowest formula id. Example: 3 lines in farm 2's
    /// formulas and 1 in farm 7's gives farm 2. Mixes used by no formula are untouched here.
    /// </summary>
    private static void AssignMixedFeedFarms(SqliteConnection connection, SqliteTransaction tx)
    {
        // 旧副本没有农场支撑时，按引用它的配方确定一个主农场；
        // 重复导入时只填补仍缺失的归属。
        Exec(connection, tx,
            "UPDATE mixed_feeds\r\n" +
            "SET farm_id = (\r\n" +
            "    SELECT f.farm_id\r\n" +
            "    FROM formula_lines l\r\n" +
            "    JOIN formulas f ON f.id = l.formula_id\r\n" +
            "    WHERE l.mixed_feed_id = mixed_feeds.id\r\n" +
            "    GROUP BY f.farm_id\r\n" +
            "    ORDER BY COUNT(*) DESC, MIN(f.id)\r\n" +
            "    LIMIT 1\r\n" +
            ")\r\n" +
            "WHERE farm_id IS NULL\r\n" +
            "  AND EXISTS (SELECT 1 FROM formula_lines l WHERE l.mixed_feed_id = mixed_feeds.id)");
        // Second pass for mixes still without a farm: the farm owning the most Farm-scoped
        // ingredients in the mix wins, and ties go to the lower farm id. A mix meeting neither
        // pass keeps a null farm.
        Exec(connection, tx,
            "UPDATE mixed_feeds\r\n" +
            "SET farm_id = (\r\n" +
            "    SELECT i.farm_id\r\n" +
            "    FROM mixed_feed_lines l\r\n" +
            "    JOIN ingredients i ON i.id = l.ingredient_id\r\n" +
            "    WHERE l.mixed_feed_id = mixed_feeds.id\r\n" +
            "      AND i.scope = 'Farm'\r\n" +
            "      AND i.farm_id IS NOT NULL\r\n" +
            "    GROUP BY i.farm_id\r\n" +
            "    ORDER BY COUNT(*) DESC, i.farm_id\r\n" +
            "    LIMIT 1\r\n" +
            ")\r\n" +
            "WHERE farm_id IS NULL\r\n" +
            "  AND EXISTS (\r\n" +
            "    SELECT 1\r\n" +
            "    FROM mixed_feed_lines l\r\n" +
            "    JOIN ingredients i ON i.id = l.ingredient_id\r\n" +
            "    WHERE l.mixed_feed_id = mixed_feeds.id\r\n" +
            "      AND i.scope = 'Farm'\r\n" +
            "      AND i.farm_id IS NOT NULL\r\n" +
            "  )");
    }

    /// <summary>
    /// Null parameter values are sent as DBNull.Value, meaning SQL NULL, so optional columns can be
    /// passed as plain nulls.
    /// </summary>
    private static void Exec(SqliteConnection connection, SqliteTransaction? tx, string sql,
        params (string Name, object? Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The SQL must end with a statement yielding one value, here always SELECT
    /// last_insert_rowid(). ExecuteScalar returns that value as the new id.
    /// </summary>
    private static long InsertReturning(SqliteConnection connection, SqliteTransaction? tx, string sql,
        params (string Name, object? Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Same as above, but the caller binds parameters through a callback, as used for ingredients
    /// and formulas with many columns.
    /// </summary>
    private static long InsertReturning(SqliteConnection connection, SqliteTransaction? tx, string sql,
        Action<SqliteCommand> bind)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        bind(command);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// No parameters can be bound, so the SQL text must be complete; Read maps each row with map.
    /// </summary>
    private static List<T> ReadRows<T>(SqliteConnection connection, SqliteTransaction? tx, string sql,
        Func<SqliteDataReader, T> map)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        return Read(command, map);
    }

    /// <summary>
    /// Returns null when there is no row or the value is SQL NULL, so callers can tell "not found"
    /// from 0. COUNT callers add ?? 0.
    /// </summary>
    private static long? ScalarLong(SqliteConnection connection, SqliteTransaction? tx, string sql,
        params (string Name, object? Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        var result = command.ExecuteScalar();
        return result is null or DBNull ? null : Convert.ToInt64(result);
    }

    /// <summary>
    /// Any non-text result, including no row, comes back as null because of the as-cast.
    /// </summary>
    private static string? ScalarText(SqliteConnection connection, SqliteTransaction? tx, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        return command.ExecuteScalar() as string;
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection($"Data Source={FilePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 5000;";
        command.ExecuteNonQuery();
        return connection;
    }

    public void Dispose()
    {
        // 每次操作自己管理短生命周期连接，避免长时间阻塞其他工具。
    }
}
