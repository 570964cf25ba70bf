/*
 * Maps formula rows to and from FormulaRecord, keeps each formula's nutrient bounds, saves mixed
 * feeds with their ordered lines, seeds a user's starter feeds, demo farm and ingredient table,
 * and stores per-user settings. Each public method opens its own connection through Open and
 * disposes it on return. Replacement methods delete the old rows and insert the new set inside one
 * transaction, so a failed insert leaves the earlier rows in place. SQLite error code 19, a
 * constraint violation, is turned into a DomainException that carries a message for the user.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace BeefRation.Core;

public sealed partial class AppDatabase : IDisposable
{
    /// <summary>
    /// Reads a SELECT * row of formulas; enum columns go through the lenient Catalogs parsers, so
    /// older or foreign spellings still load.
    /// </summary>
    private static FormulaRecord ReadFormula(SqliteDataReader reader)
    {
        // D and T look a column up by name before reading it as a double or a string, so the
        // column order of SELECT * does not matter, but a column that is not there throws.
        double D(string name) => reader.GetDouble(reader.GetOrdinal(name));
        string T(string name) => reader.GetString(reader.GetOrdinal(name));
        // compare_formula_id is the one nullable column read here; it is checked with IsDBNull
        // first, because GetInt64 throws on NULL.
        var compare = reader.GetOrdinal("compare_formula_id");
        // Heat and cold stress are stored as integers and go through ParseHeat and ParseCold,
        // while the other enum columns are stored as names.
        return new FormulaRecord
        {
            Id = reader.GetInt64(reader.GetOrdinal("id")),
            FarmId = reader.GetInt64(reader.GetOrdinal("farm_id")),
            Name = T("name"),
            CompareFormulaId = reader.IsDBNull(compare) ? null : reader.GetInt64(compare),
            AgeClass = Catalogs.ParseAge(T("age_class")),
            Breed = T("breed"),
            Sex = Catalogs.ParseSex(T("sex")),
            StartWeight = D("start_weight"),
            EndWeight = D("end_weight"),
            MatureWeight = D("mature_weight"),
            DailyGain = D("daily_gain"),
            Bcs = D("bcs"),
            Marbling = Catalogs.ParseMarbling(T("marbling")),
            PreviousTemp = D("prev_temp"),
            CurrentTemp = D("current_temp"),
            Humidity = D("humidity"),
            LowestNightTemp = D("night_temp"),
            HeatStress = Catalogs.ParseHeat(reader.GetInt32(reader.GetOrdinal("heat_stress"))),
            ColdStress = Catalogs.ParseCold(reader.GetInt32(reader.GetOrdinal("cold_stress"))),
            HeadCount = D("head_count"),
            StartPortions = D("start_portions"),
            StepPortions = D("step_portions"),
            MealsPerDay = D("meals_per_day")
        };
    }

    /// <summary>
    /// Adds every formula column as a named parameter to the caller's INSERT or UPDATE text;
    /// includeFarm and includeId leave out $farm and $id for statements that do not use them, and
    /// $at stamps the write with Now().
    /// </summary>
    private static void BindFormula(SqliteCommand command, FormulaRecord formula, bool includeFarm = true, bool includeId = false)
    {
        var p = command.Parameters;
        if (includeFarm) p.AddWithValue("$farm", formula.FarmId);
        if (includeId) p.AddWithValue("$id", formula.Id);
        p.AddWithValue("$name", formula.Name);
        // A null CompareFormulaId binds DBNull.Value, so the column gets NULL; the cast to object?
        // lets ?? combine a long with DBNull.
        p.AddWithValue("$cmp", (object?)formula.CompareFormulaId ?? DBNull.Value);
        // Enums are written by name through ToString, which the lenient Catalogs parsers in
        // ReadFormula read back.
        p.AddWithValue("$age", formula.AgeClass.ToString());
        p.AddWithValue("$breed", formula.Breed);
        p.AddWithValue("$sex", formula.Sex.ToString());
        p.AddWithValue("$sw", formula.StartWeight);
        p.AddWithValue("$ew", formula.EndWeight);
        p.AddWithValue("$mw", formula.MatureWeight);
        p.AddWithValue("$gain", formula.DailyGain);
        p.AddWithValue("$bcs", formula.Bcs);
        p.AddWithValue("$marbling", formula.Marbling.ToString());
        p.AddWithValue("$prev", formula.PreviousTemp);
        p.AddWithValue("$cur", formula.CurrentTemp);
        p.AddWithValue("$hum", formula.Humidity);
        p.AddWithValue("$night", formula.LowestNightTemp);
        // Stress levels are written as their integer values, matching the GetInt32 reads in
        // ReadFormula.
        p.AddWithValue("$heat", (int)formula.HeatStress);
        p.AddWithValue("$cold", (int)formula.ColdStress);
        p.AddWithValue("$heads", formula.HeadCount);
        p.AddWithValue("$startp", formula.StartPortions);
        p.AddWithValue("$step", formula.StepPortions);
        p.AddWithValue("$meals", formula.MealsPerDay);
        p.AddWithValue("$at", Now());
    }

    /// <summary>
    /// Opens a connection and calls the overload with no transaction; any constraint violation
    /// (code 19) is reported to the user as a duplicate formula name.
    /// </summary>
    private long InsertFormula(FormulaRecord formula)
    {
        using var connection = Open();
        try { return InsertFormula(connection, null, formula); }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            throw new DomainException("同名配方已存在。");
        }
    }

    public IReadOnlyList<NutrientBoundRecord> GetBounds(long formulaId)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Rows come back sorted by nutrient_key, and a NULL min or max becomes a null limit on
        // that side.
        cmd.CommandText = "SELECT nutrient_key, min_value, max_value FROM nutrient_bounds WHERE formula_id=$f ORDER BY nutrient_key";
        cmd.Parameters.AddWithValue("$f", formulaId);
        return Read(cmd, reader => new NutrientBoundRecord
        {
            Key = reader.GetString(0),
            Min = reader.IsDBNull(1) ? null : reader.GetDouble(1),
            Max = reader.IsDBNull(2) ? null : reader.GetDouble(2)
        });
    }

    /// <summary>
    /// The delete and every insert share one transaction, so if an insert throws, the transaction
    /// is disposed without Commit and the old bounds stay.
    /// </summary>
    public void ReplaceBounds(long formulaId, IReadOnlyList<NutrientBoundRecord> bounds)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        Exec(connection, tx, "DELETE FROM nutrient_bounds WHERE formula_id=$f", ("$f", formulaId));
        // A bound with neither limit carries nothing and is not stored, as restore does.
        foreach (var b in bounds.Where(b => b.Min is not null || b.Max is not null))
        {
            // With INSERT OR REPLACE, a row that conflicts on a unique constraint replaces the
            // earlier row instead of failing the batch.
            Exec(connection, tx, "INSERT OR REPLACE INTO nutrient_bounds(formula_id, nutrient_key, min_value, max_value) VALUES ($f, $k, $min, $max)",
                ("$f", formulaId), ("$k", b.Key), ("$min", b.Min), ("$max", b.Max));
        }
        tx.Commit();
    }

    /// <summary>
    /// Uses the caller's connection with a transaction of its own. Library entries whose ItemNo
    /// falls outside 1..BaseNumberLimit are skipped, and DistinctBy keeps the first entry per
    /// ItemNo, so a library that lists item 5 twice seeds it once.
    /// </summary>
    private void SeedFeeds(SqliteConnection connection, long userId)
    {
        using var tx = connection.BeginTransaction();
        foreach (var b in CurrentLibrary().Where(b => b.ItemNo is >= 1 and <= BaseNumberLimit).DistinctBy(b => b.ItemNo))
        {
            // An entry is skipped when the user already has a non-farm ingredient of that name;
            // the profile is cloned so the stored row does not share the library's object.
            if (!NonFarmNameTaken(connection, tx, userId, b.Profile.Name))
                InsertBaseIngredient(connection, tx, userId, b.ItemNo, b.Profile.Clone());
        }
        tx.Commit();
    }

    /// <summary>The demo farm shipped beside the program as demo.beefbak; a missing file is skipped.</summary>
    private void SeedDemoFarm(long userId, string? path) =>
        ImportMissingDemoFarm(userId, path ?? Path.Combine(AppContext.BaseDirectory, "demo.beefbak"));

    /// <summary>The ingredient table shipped beside the program as ingredients.csv; a missing file is skipped.</summary>
    private void SeedInstalledIngredients(long userId, string? path)
    {
        // With no path given, ingredients.csv in the program folder is used; if the file is
        // absent, nothing is imported.
        path ??= Path.Combine(AppContext.BaseDirectory, "ingredients.csv");
        if (File.Exists(path)) ImportIngredients(userId, File.ReadAllText(path));
    }

    /// <summary>
    /// The demo import only adds what is missing, so it runs on every sign-in; the ingredient
    /// table would overwrite the user's own edits, so it runs only for a new account. A broken
    /// starter file must not stop the sign-in.
    /// </summary>
    private void TrySeedStarter(long userId, bool created)
    {
        // Only DomainException, IOException and SqliteException are swallowed; any other exception
        // still reaches the caller.
        try
        {
            SeedDemoFarm(userId, null);
            if (created) SeedInstalledIngredients(userId, null);
        }
        catch (Exception ex) when (ex is DomainException or IOException or SqliteException)
        {
        }
    }

    /// <summary>
    /// The profile is validated before any connection opens. When Id is 0 the insert SQL is
    /// followed by SELECT last_insert_rowid(), so ExecuteScalar returns the new id; otherwise the
    /// update runs with $id added after BindIngredient and the given id is returned.
    /// </summary>
    private long UpsertImported(long userId, IngredientRecord ingredient)
    {
        var error = ingredient.Profile.Validate();
        if (error is not null) throw new DomainException(error);
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = ingredient.Id == 0 ? IngredientInsertSql() + "; SELECT last_insert_rowid();" : IngredientUpdateSql();
        BindIngredient(cmd, userId, ingredient);
        try
        {
            if (ingredient.Id == 0) return Convert.ToInt64(cmd.ExecuteScalar());
            cmd.Parameters.AddWithValue("$id", ingredient.Id);
            cmd.ExecuteNonQuery();
            return ingredient.Id;
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            // Any constraint violation is reported as an ingredient of the same name already
            // existing, and the message names it.
            throw new DomainException("同名原料“" + ingredient.Profile.Name + "”已存在。");
        }
    }

    /// <summary>
    /// A missing column leaves the field as it is; a blank cell sets 0 only on a new item.
    /// </summary>
    private static void ApplyNumber(IngredientCsvRow row, string column, bool isNew, Action<double> set)
    {
        // Worked cases: if the column is absent, the field keeps its value; a blank cell sets 0 on
        // a new item and leaves an existing one unchanged; a cell of "abc" throws a
        // DomainException that names the column and the text.
        if (!row.HasColumn(column)) return;
        var text = row.Cell(column);
        if (text.Length == 0) { if (isNew) set(0); return; }
        if (!Num.Try(text, out var value)) throw new DomainException("“" + column + "”不是数字：" + text);
        set(value);
    }

    public IReadOnlyList<MixedFeedRecord> GetMixedFeeds(long userId)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Sorted by name; a NULL farm_id becomes a null FarmId.
        cmd.CommandText = "SELECT id, user_id, farm_id, name, batch_kg, notes FROM mixed_feeds WHERE user_id=$u ORDER BY name";
        cmd.Parameters.AddWithValue("$u", userId);
        return Read(cmd, reader => new MixedFeedRecord
        {
            Id = reader.GetInt64(0),
            UserId = reader.GetInt64(1),
            FarmId = reader.IsDBNull(2) ? null : reader.GetInt64(2),
            Name = reader.GetString(3),
            BatchKg = reader.GetDouble(4),
            Notes = reader.GetString(5)
        });
    }

    public IReadOnlyList<MixedFeedLineRecord> GetMixedFeedLines(long mixedFeedId)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Sorted by sort_order and then id, so lines with equal sort_order keep insertion order.
        cmd.CommandText = "SELECT id, mixed_feed_id, sort_order, ingredient_id, percent, bag_kg FROM mixed_feed_lines WHERE mixed_feed_id=$m ORDER BY sort_order, id";
        cmd.Parameters.AddWithValue("$m", mixedFeedId);
        return Read(cmd, reader => new MixedFeedLineRecord
        {
            Id = reader.GetInt64(0),
            MixedFeedId = reader.GetInt64(1),
            SortOrder = reader.GetInt32(2),
            IngredientId = reader.GetInt64(3),
            Percent = reader.GetDouble(4),
            BagKg = reader.GetDouble(5)
        });
    }

    /// <summary>
    /// The cleaned name is written back into feed before saving. Id 0 inserts and returns the new
    /// row id; any other id updates that row and returns the same id. A null Notes is stored as an
    /// empty string, and a constraint violation is reported as a duplicate name.
    /// </summary>
    public long SaveMixedFeed(MixedFeedRecord feed)
    {
        feed.Name = CleanName(feed.Name, "请填写精补料名称。");
        using var connection = Open();
        try
        {
            if (feed.Id == 0)
            {
                return InsertReturning(connection, null,
                    "INSERT INTO mixed_feeds(user_id, name, batch_kg, notes, updated_at, farm_id) VALUES ($u, $n, $b, $notes, $at, $farm);\nSELECT last_insert_rowid();",
                    ("$u", feed.UserId), ("$n", feed.Name), ("$b", feed.BatchKg), ("$notes", feed.Notes ?? ""), ("$at", Now()), ("$farm", feed.FarmId));
            }
            Exec(connection, null,
                "UPDATE mixed_feeds SET name=$n, batch_kg=$b, notes=$notes, updated_at=$at, farm_id=$farm WHERE id=$id",
                ("$n", feed.Name), ("$b", feed.BatchKg), ("$notes", feed.Notes ?? ""), ("$at", Now()), ("$farm", feed.FarmId), ("$id", feed.Id));
            return feed.Id;
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            throw new DomainException("同名精补料已存在。");
        }
    }

    /// <summary>
    /// All old lines are deleted and the given lines are inserted in list order, with sort_order
    /// counting 0, 1, 2, and so on. The lines' own Id and SortOrder are not used, and
    /// GetMixedFeedLines returns them in the order passed in.
    /// </summary>
    public void ReplaceMixedFeedLines(long mixedFeedId, IReadOnlyList<MixedFeedLineRecord> lines)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        Exec(connection, tx, "DELETE FROM mixed_feed_lines WHERE mixed_feed_id=$m", ("$m", mixedFeedId));
        var sort = 0;
        foreach (var line in lines)
        {
            Exec(connection, tx,
                "INSERT INTO mixed_feed_lines(mixed_feed_id, sort_order, ingredient_id, percent, bag_kg) VALUES ($m, $o, $i, $p, $b)",
                ("$m", mixedFeedId), ("$o", sort++), ("$i", line.IngredientId), ("$p", line.Percent), ("$b", line.BagKg));
        }
        tx.Commit();
    }

    /// <summary>
    /// The delete matches only this user's non-Base row, so a wrong user or a base row removes
    /// nothing and raises no error; a constraint violation is reported as the ingredient still
    /// being in use.
    /// </summary>
    public void DeleteIngredient(long userId, long ingredientId)
    {
        using var connection = Open();
        try
        {
            // Base rows are never deleted; lines still pointing at the row trip its foreign keys.
            Exec(connection, null, "DELETE FROM ingredients WHERE id=$id AND user_id=$u AND scope<>'Base'",
                ("$id", ingredientId), ("$u", userId));
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            throw new DomainException("这个原料还在日粮配方或精补料里使用，不能删除。");
        }
    }

    public string? GetSetting(long userId, string key)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE user_id=$u AND key=$k";
        cmd.Parameters.AddWithValue("$u", userId);
        cmd.Parameters.AddWithValue("$k", key);
        // Returns null when there is no row; the "as string" cast also returns null for a NULL or
        // non-text value.
        return cmd.ExecuteScalar() as string;
    }

    public void SetSetting(long userId, string key, string? value)
    {
        using var connection = Open();
        // INSERT OR REPLACE acts as an upsert: a row that conflicts on a unique constraint is
        // replaced, not duplicated.
        Exec(connection, null, "INSERT OR REPLACE INTO settings(user_id, key, value) VALUES ($u, $k, $v)",
            ("$u", userId), ("$k", key), ("$v", value));
    }
}
