/*
 * Stores and reads accounts, farms, formulas, formula lines and ingredients in SQLite for the
 * ration app. Each public method opens its own connection, and only DeleteFarm and ReplaceLines
 * wrap their writes in a transaction. SQLite error code 19 (constraint violation) is turned into a
 * DomainException with a user-facing message, as are not-found cases detected by a zero row count.
 * Registration and EnsureLocalUser insert the user row first and seed starter data only after its
 * id is known. CopyFormula composes GetFormula, InsertFormula, ReplaceLines and ReplaceBounds,
 * each running on its own connection.
 */
using Microsoft.Data.Sqlite;

namespace BeefRation.Core;

public sealed partial class AppDatabase : IDisposable
{
    /// <summary>
    /// Runs inside the caller's transaction and returns true when any ingredient of this user,
    /// outside the Farm scope, already uses this exact name; farm ingredients are ignored.
    /// </summary>
    private static bool NonFarmNameTaken(SqliteConnection connection, SqliteTransaction tx, long userId, string name)
    {
        using var check = connection.CreateCommand();
        check.Transaction = tx;
        check.CommandText = "SELECT 1 FROM ingredients WHERE user_id=$u AND scope<>'Farm' AND name=$name LIMIT 1";
        check.Parameters.AddWithValue("$u", userId);
        check.Parameters.AddWithValue("$name", name);
        return check.ExecuteScalar() is not null;
    }

    private static long NextCustomNumber(SqliteConnection connection, SqliteTransaction tx, long userId)
    {
        using var number = connection.CreateCommand();
        number.Transaction = tx;
        // COALESCE covers the case with no item at or above GeneratedNumberStart: the query then
        // yields start - 1 and the method returns start. If the largest such number is start + 4,
        // the result is start + 5.
        number.CommandText = "SELECT COALESCE(MAX(item_no), $start - 1) FROM ingredients WHERE user_id=$u AND item_no >= $start";
        number.Parameters.AddWithValue("$u", userId);
        number.Parameters.AddWithValue("$start", GeneratedNumberStart);
        return Convert.ToInt64(number.ExecuteScalar()) + 1;
    }

    /// <summary>
    /// Inserts a row flagged IsSystem with a fixed item number, inside the caller's transaction;
    /// nothing is returned.
    /// </summary>
    private static void InsertBaseIngredient(SqliteConnection connection, SqliteTransaction tx, long userId,
        long itemNo, IngredientProfile profile)
    {
        using var insert = connection.CreateCommand();
        insert.Transaction = tx;
        insert.CommandText = IngredientInsertSql();
        BindIngredient(insert, userId, new IngredientRecord
        {
            IsSystem = true,
            ItemNo = itemNo,
            Profile = profile
        });
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites the system ingredient row with the given id inside the caller's transaction; a
    /// missing row changes nothing and raises no error.
    /// </summary>
    private static void WriteBaseIngredient(SqliteConnection connection, SqliteTransaction tx, long userId,
        long id, long itemNo, IngredientProfile profile)
    {
        using var update = connection.CreateCommand();
        update.Transaction = tx;
        update.CommandText = IngredientUpdateSql();
        BindIngredient(update, userId, new IngredientRecord
        {
            Id = id,
            IsSystem = true,
            ItemNo = itemNo,
            Profile = profile
        });
        // The update statement's $id is bound here, after BindIngredient, in the same way as the
        // update path of SaveIngredient.
        update.Parameters.AddWithValue("$id", id);
        update.ExecuteNonQuery();
    }

    public UserRecord Register(string phoneInput, string password)
    {
        // The phone is normalised before use, so the same number entered in different formats maps
        // to one stored value.
        if (!PhoneNumber.TryNormalize(phoneInput, out var phone))
            throw new DomainException("请输入 11 位手机号。");
        if (string.IsNullOrEmpty(password) || password.Length < 6)
            throw new DomainException("密码至少 6 位。");

        // The salt and hash are produced before the connection opens, and the iteration count is
        // stored with them so Login can verify with the count used at creation.
        var (hash, salt) = PasswordHasher.Hash(password);
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
INSERT INTO users(phone, password_hash, salt, iterations, created_at)
VALUES ($phone, $hash, $salt, $iter, $at);
SELECT last_insert_rowid();
""";
        cmd.Parameters.AddWithValue("$phone", phone);
        cmd.Parameters.Add("$hash", SqliteType.Blob).Value = hash;
        cmd.Parameters.Add("$salt", SqliteType.Blob).Value = salt;
        cmd.Parameters.AddWithValue("$iter", PasswordHasher.Iterations);
        cmd.Parameters.AddWithValue("$at", Now());
        try
        {
            // The batch runs the INSERT and then returns last_insert_rowid(), so the scalar is the
            // new user's id that the seeding calls need.
            var id = (long)cmd.ExecuteScalar()!;
            // Seeding happens only after the user row exists, in this order: feeds on the same
            // connection, then the demo farm, then installed ingredients.
            SeedFeeds(connection, id);
            SeedDemoFarm(id, null);
            SeedInstalledIngredients(id, null);
            return new UserRecord { Id = id, Phone = phone };
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            throw new DomainException("该电话号码已注册。");
        }
    }

    public UserRecord? Login(string phoneInput, string password)
    {
        // An unparsable phone, an unknown phone and a wrong password all return null, so callers
        // cannot tell which one failed.
        if (!PhoneNumber.TryNormalize(phoneInput, out var phone))
            return null;
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT id, password_hash, salt, iterations FROM users WHERE phone = $phone";
        cmd.Parameters.AddWithValue("$phone", phone);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            return null;
        var hash = (byte[])reader["password_hash"];
        var salt = (byte[])reader["salt"];
        // Column 3 is iterations, by the order of the SELECT list.
        var iterations = reader.GetInt32(3);
        if (!PasswordHasher.Verify(password, hash, salt, iterations))
            return null;
        // The id is read after verification, while the reader is still open on the same row.
        return new UserRecord { Id = reader.GetInt64(0), Phone = phone };
    }

    public void SetPassword(string phoneInput, string password)
    {
        if (!PhoneNumber.TryNormalize(phoneInput, out var phone))
            throw new DomainException("请输入 11 位手机号。");
        if (string.IsNullOrEmpty(password) || password.Length < 6)
            throw new DomainException("密码至少 6 位。");
        var (hash, salt) = PasswordHasher.Hash(password);
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
UPDATE users SET password_hash = $hash, salt = $salt, iterations = $iter
WHERE phone = $phone
""";
        cmd.Parameters.Add("$hash", SqliteType.Blob).Value = hash;
        cmd.Parameters.Add("$salt", SqliteType.Blob).Value = salt;
        cmd.Parameters.AddWithValue("$iter", PasswordHasher.Iterations);
        cmd.Parameters.AddWithValue("$phone", phone);
        // Any affected-row count other than one is reported as a missing local account.
        if (cmd.ExecuteNonQuery() != 1)
            throw new DomainException("本地账号不存在。");
    }

    public UserRecord EnsureLocalUser(string phoneInput)
    {
        if (!PhoneNumber.TryNormalize(phoneInput, out var phone))
            throw new DomainException("请输入 11 位手机号。");

        using var connection = Open();
        using (var check = connection.CreateCommand())
        {
            check.CommandText = "SELECT id FROM users WHERE phone = $phone";
            check.Parameters.AddWithValue("$phone", phone);
            var existing = check.ExecuteScalar();
            // ExecuteScalar returns null when no row matches; DBNull is checked as well before the
            // value is converted.
            if (existing is not null and not DBNull)
            {
                var existingId = Convert.ToInt64(existing);
                // An existing account is reused without touching its password, and starter seeding
                // is attempted with false.
                TrySeedStarter(existingId, false);
                return new UserRecord { Id = existingId, Phone = phone };
            }
        }

        // The account gets a hash of a random GUID whose text is discarded, so no known password
        // matches it until SetPassword replaces it.
        var (hash, salt) = PasswordHasher.Hash(Guid.NewGuid().ToString("N"));
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
INSERT INTO users(phone, password_hash, salt, iterations, created_at)
VALUES ($phone, $hash, $salt, $iter, $at);
SELECT last_insert_rowid();
""";
        cmd.Parameters.AddWithValue("$phone", phone);
        cmd.Parameters.Add("$hash", SqliteType.Blob).Value = hash;
        cmd.Parameters.Add("$salt", SqliteType.Blob).Value = salt;
        cmd.Parameters.AddWithValue("$iter", PasswordHasher.Iterations);
        cmd.Parameters.AddWithValue("$at", Now());
        try
        {
            var id = Convert.ToInt64(cmd.ExecuteScalar());
            SeedFeeds(connection, id);
            // A newly created user gets seeding attempted with true, in contrast to the false
            // passed for an existing account.
            TrySeedStarter(id, true);
            return new UserRecord { Id = id, Phone = phone };
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            // Another request created the same account between the existence probe and INSERT.
            using var lookup = connection.CreateCommand();
            lookup.CommandText = "SELECT id FROM users WHERE phone = $phone";
            lookup.Parameters.AddWithValue("$phone", phone);
            var id = Convert.ToInt64(lookup.ExecuteScalar());
            TrySeedStarter(id, false);
            return new UserRecord { Id = id, Phone = phone };
        }
    }

    public IReadOnlyList<FarmRecord> GetFarms(long userId)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Farms are scoped to the user and sorted by name.
        cmd.CommandText = "SELECT id, user_id, name, notes FROM farms WHERE user_id = $u ORDER BY name";
        cmd.Parameters.AddWithValue("$u", userId);
        return Read(cmd, reader => new FarmRecord
        {
            Id = reader.GetInt64(0),
            UserId = reader.GetInt64(1),
            Name = reader.GetString(2),
            Notes = reader.GetString(3)
        });
    }

    public long CreateFarm(long userId, string name, string notes)
    {
        // CleanName returns the cleaned name or throws with the given message, and the cleaned
        // value is what gets stored and checked for duplicates.
        name = CleanName(name, "请填写农场名称。");
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "INSERT INTO farms(user_id, name, notes, created_at) VALUES ($u, $n, $notes, $at);\nSELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$u", userId);
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$notes", notes.Trim());
        cmd.Parameters.AddWithValue("$at", Now());
        // A constraint failure on insert is reported as a duplicate farm name.
        try { return (long)cmd.ExecuteScalar()!; }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19) { throw new DomainException("同名农场已存在。"); }
    }

    public void UpdateFarm(long userId, long farmId, string name, string notes)
    {
        name = CleanName(name, "请填写农场名称。");
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Filtering on user_id makes another user's farm look missing: zero rows are updated, and
        // the not-found error follows.
        cmd.CommandText = "UPDATE farms SET name = $n, notes = $notes WHERE id = $id AND user_id = $u";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$notes", notes.Trim());
        cmd.Parameters.AddWithValue("$id", farmId);
        cmd.Parameters.AddWithValue("$u", userId);
        try
        {
            // This DomainException is not a SqliteException, so it passes the catch below
            // unchanged.
            if (cmd.ExecuteNonQuery() == 0) throw new DomainException("找不到这个农场。");
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            throw new DomainException("同名农场已存在。");
        }
    }

    public void DeleteFarm(long userId, long farmId)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // Both statements filter by user_id. The farm goes first, so its formulas and their lines,
        // which point at farm ingredients, cascade away before those ingredients are deleted. One
        // transaction: a failure leaves the farm whole. A farm of another user deletes nothing.
        cmd.CommandText = """
DELETE FROM farms WHERE id = $id AND user_id = $u;
DELETE FROM ingredients WHERE user_id = $u AND farm_id = $id
""";
        cmd.Parameters.AddWithValue("$id", farmId);
        cmd.Parameters.AddWithValue("$u", userId);
        // Both DELETE statements in the batch run in this one call.
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    public IReadOnlyList<FormulaRecord> GetFormulas(long farmId)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Formulas are selected by farm only, with no user filter, and sorted by name.
        cmd.CommandText = "SELECT * FROM formulas WHERE farm_id = $f ORDER BY name";
        cmd.Parameters.AddWithValue("$f", farmId);
        return Read(cmd, ReadFormula);
    }

    public FormulaRecord? GetFormula(long formulaId)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM formulas WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", formulaId);
        // Returns null when no formula has this id.
        return Read(cmd, ReadFormula).FirstOrDefault();
    }

    public long CreateFormula(long farmId, string name)
    {
        // Only the farm and the cleaned name are set; all other fields keep the defaults of a new
        // FormulaRecord.
        var formula = new FormulaRecord { FarmId = farmId, Name = CleanName(name, "请填写配方名称。") };
        return InsertFormula(formula);
    }

    public void ClearFormulaCompare(long formulaId)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE formulas SET compare_formula_id = NULL WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", formulaId);
        cmd.ExecuteNonQuery();
    }

    public void SaveFormula(FormulaRecord formula)
    {
        // The cleaned name is written back into the caller's record before validation and binding.
        formula.Name = CleanName(formula.Name, "请填写配方名称。");
        // Validation runs on the animal view of the formula and returns an error message or null;
        // the database is not opened if it fails.
        var error = formula.ToAnimal().Validate();
        if (error is not null) throw new DomainException(error);
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // farm_id is not in the SET list, so saving never moves a formula to another farm.
        cmd.CommandText = """
UPDATE formulas SET
  name=$name, compare_formula_id=$cmp, age_class=$age, breed=$breed, sex=$sex,
  start_weight=$sw, end_weight=$ew, mature_weight=$mw, daily_gain=$gain, bcs=$bcs, marbling=$marbling,
  prev_temp=$prev, current_temp=$cur, humidity=$hum, night_temp=$night,
  heat_stress=$heat, cold_stress=$cold,
  head_count=$heads, start_portions=$startp, step_portions=$step, meals_per_day=$meals,
  updated_at=$at
WHERE id=$id
""";
        BindFormula(cmd, formula, includeId: true);
        try
        {
            if (cmd.ExecuteNonQuery() == 0) throw new DomainException("找不到这个配方。");
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            throw new DomainException("同名配方已存在。");
        }
    }

    public long CopyFormula(long formulaId, string? requestedName = null, AnimalInput? animal = null)
    {
        var source = GetFormula(formulaId) ?? throw new DomainException("找不到要复制的配方。");
        // Names are compared case-insensitively, so "Mix A" and "mix a" count as the same name
        // when choosing or checking the copy's name.
        var existingNames = GetFormulas(source.FarmId)
            .Select(f => f.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var newName = string.IsNullOrWhiteSpace(requestedName)
            ? UniqueCopyName(source.Name, existingNames)
            : CleanName(requestedName, "请填写配方名称。");
        // This check applies to both a requested name and a generated one.
        if (existingNames.Contains(newName)) throw new DomainException("同名配方已存在。");

        // The loaded source record is reused as the new row: it is renamed, loses its compare link
        // and, when given, takes the new animal data.
        source.Name = newName;
        source.CompareFormulaId = null;
        if (animal is not null) source.ApplyAnimal(animal);
        var newId = InsertFormula(source);
        // New line records copy only the content fields; ReplaceLines writes them under newId and
        // renumbers their sort order.
        ReplaceLines(newId, GetLines(formulaId).Select(l => new FormulaLineRecord
        {
            SortOrder = l.SortOrder,
            IngredientId = l.IngredientId,
            MixedFeedId = l.MixedFeedId,
            AsFedKg = l.AsFedKg,
            MinKg = l.MinKg,
            MaxKg = l.MaxKg
        }).ToList());
        // Bounds are copied last; the insert, lines and bounds each run on their own connection,
        // so each step commits separately.
        ReplaceBounds(newId, GetBounds(formulaId));
        return newId;
    }

    public void DeleteFormula(long formulaId)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Deletes by id alone, with no farm or user filter; an unknown id deletes nothing.
        cmd.CommandText = "DELETE FROM formulas WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", formulaId);
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<FormulaLineRecord> GetLines(long formulaId)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // The id is a tie-breaker so lines with equal sort_order keep a stable order.
        cmd.CommandText = "SELECT id, formula_id, sort_order, ingredient_id, mixed_feed_id, as_fed_kg, min_kg, max_kg FROM formula_lines WHERE formula_id=$id ORDER BY sort_order, id";
        cmd.Parameters.AddWithValue("$id", formulaId);
        return Read(cmd, reader => new FormulaLineRecord
        {
            Id = reader.GetInt64(0),
            FormulaId = reader.GetInt64(1),
            SortOrder = reader.GetInt32(2),
            IngredientId = reader.IsDBNull(3) ? null : reader.GetInt64(3),
            MixedFeedId = reader.IsDBNull(4) ? null : reader.GetInt64(4),
            AsFedKg = reader.GetDouble(5),
            MinKg = reader.GetDouble(6),
            MaxKg = reader.GetDouble(7)
        });
    }

    /// <summary>
    /// Deletes every line of the formula and inserts the given list in one transaction, so the old
    /// lines are kept if any insert fails.
    /// </summary>
    public void ReplaceLines(long formulaId, IReadOnlyList<FormulaLineRecord> lines)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = tx;
            delete.CommandText = "DELETE FROM formula_lines WHERE formula_id=$id";
            delete.Parameters.AddWithValue("$id", formulaId);
            delete.ExecuteNonQuery();
        }
        var sort = 0;
        foreach (var line in lines)
        {
            // Lines that point at neither an ingredient nor a mixed feed are dropped and do not
            // use up a sort number.
            if (line.IngredientId is null && line.MixedFeedId is null) continue;
            using var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
INSERT INTO formula_lines(formula_id, sort_order, ingredient_id, mixed_feed_id, as_fed_kg, min_kg, max_kg)
VALUES ($f, $o, $i, $m, $kg, $min, $max)
""";
            cmd.Parameters.AddWithValue("$f", formulaId);
            // Sort numbers are reassigned from 0 across the kept lines only: input sort orders 5,
            // an empty line and 9 are stored as 0 and 1.
            cmd.Parameters.AddWithValue("$o", sort++);
            cmd.Parameters.AddWithValue("$i", (object?)line.IngredientId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$m", (object?)line.MixedFeedId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$kg", line.AsFedKg);
            cmd.Parameters.AddWithValue("$min", line.MinKg);
            cmd.Parameters.AddWithValue("$max", line.MaxKg);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public IReadOnlyList<IngredientRecord> GetIngredients(long userId)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // The LEFT JOIN keeps ingredients that have no farm, and IFNULL gives them an empty
        // farm_name.
        cmd.CommandText = """
SELECT i.*, IFNULL(f.name, '') AS farm_name
FROM ingredients i
LEFT JOIN farms f ON f.id = i.farm_id
WHERE i.user_id=$u
ORDER BY i.item_no, i.name
""";
        cmd.Parameters.AddWithValue("$u", userId);
        return Read(cmd, ReadIngredient);
    }

    public long SaveIngredient(long userId, IngredientRecord ingredient)
    {
        var profileError = ingredient.Profile.Validate();
        if (profileError is not null) throw new DomainException(profileError);
        // An existing Base ingredient is read-only; a new one asking for Base scope is saved as a
        // User ingredient instead.
        if (ingredient.Id != 0 && ingredient.Scope == IngredientScope.Base)
            throw new DomainException("基础原料不能修改。");
        if (ingredient.Id == 0 && ingredient.Scope == IngredientScope.Base)
            ingredient.Scope = IngredientScope.User;
        if (ingredient.Scope == IngredientScope.Farm && ingredient.FarmId is null)
            throw new DomainException("请先选择农场，再保存农场原料。");
        // The name is trimmed after validation, so the stored and duplicate-checked value has no
        // surrounding spaces.
        ingredient.Profile.Name = ingredient.Profile.Name.Trim();
        if (ingredient.Id == 0 && string.IsNullOrWhiteSpace(ingredient.Profile.Code))
            ingredient.Profile.Code = NextIngredientCode(userId);

        using var connection = Open();
        // A missing or non-positive item number is assigned per scope on this connection before
        // the insert or update is built.
        if (ingredient.ItemNo <= 0) ingredient.ItemNo = NextItemNo(connection, userId, ingredient.Scope);
        using var cmd = connection.CreateCommand();
        if (ingredient.Id == 0)
        {
            cmd.CommandText = IngredientInsertSql() + "; SELECT last_insert_rowid();";
            BindIngredient(cmd, userId, ingredient);
        }
        else
        {
            cmd.CommandText = IngredientUpdateSql();
            BindIngredient(cmd, userId, ingredient);
            cmd.Parameters.AddWithValue("$id", ingredient.Id);
        }
        try
        {
            if (ingredient.Id == 0)
                return (long)cmd.ExecuteScalar()!;
            if (cmd.ExecuteNonQuery() == 0) throw new DomainException("找不到这个原料。");
            return ingredient.Id;
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            throw new DomainException("同名原料已存在。");
        }
    }

    /// <summary>
    /// Returns true when the ingredient appears in a line of any other formula on this user's
    /// farms, or in any mixed feed of this user.
    /// </summary>
    public bool IngredientUsedElsewhere(long userId, long ingredientId, long formulaId)
    {
        using var connection = Open();
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = """
SELECT 1 FROM formula_lines l
JOIN formulas f ON f.id = l.formula_id
JOIN farms farm ON farm.id = f.farm_id
WHERE l.ingredient_id = $id AND farm.user_id = $u AND f.id <> $formula
LIMIT 1
""";
            cmd.Parameters.AddWithValue("$id", ingredientId);
            cmd.Parameters.AddWithValue("$u", userId);
            cmd.Parameters.AddWithValue("$formula", formulaId);
            // The first query stops the search on a match, so the mixed-feed query runs only when
            // no other formula uses the ingredient.
            if (cmd.ExecuteScalar() is not null) return true;
        }
        using (var cmd = connection.CreateCommand())
        {
            // This query has no formula exclusion; any use inside the user's mixed feeds counts.
            cmd.CommandText = """
SELECT 1 FROM mixed_feed_lines l
JOIN mixed_feeds m ON m.id = l.mixed_feed_id
WHERE l.ingredient_id = $id AND m.user_id = $u
LIMIT 1
""";
            cmd.Parameters.AddWithValue("$id", ingredientId);
            cmd.Parameters.AddWithValue("$u", userId);
            return cmd.ExecuteScalar() is not null;
        }
    }

    /// <summary>
    /// When exceptFormulaId is null, the $except IS NULL test is true and every formula of the user
    /// is searched.
    /// </summary>
    public bool MixedFeedUsedElsewhere(long userId, long mixedFeedId, long? exceptFormulaId)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT 1 FROM formula_lines l
JOIN formulas f ON f.id = l.formula_id
JOIN farms farm ON farm.id = f.farm_id
WHERE l.mixed_feed_id = $id AND farm.user_id = $u
  AND ($except IS NULL OR f.id <> $except)
LIMIT 1
""";
        cmd.Parameters.AddWithValue("$id", mixedFeedId);
        cmd.Parameters.AddWithValue("$u", userId);
        cmd.Parameters.AddWithValue("$except", (object?)exceptFormulaId ?? DBNull.Value);
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Repoints every line of one formula from the old mixed feed to the new one and returns how
    /// many lines changed; zero means no line used the old feed.
    /// </summary>
    public int RetargetFormulaMix(long formulaId, long oldMixId, long newMixId)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
UPDATE formula_lines SET mixed_feed_id = $new
WHERE formula_id = $formula AND mixed_feed_id = $old
""";
        cmd.Parameters.AddWithValue("$new", newMixId);
        cmd.Parameters.AddWithValue("$formula", formulaId);
        cmd.Parameters.AddWithValue("$old", oldMixId);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Same as RetargetFormulaMix but for ingredient links; lines with a NULL ingredient_id never
    /// match the old id.
    /// </summary>
    public int RetargetFormulaIngredient(long formulaId, long oldIngredientId, long newIngredientId)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
UPDATE formula_lines SET ingredient_id = $new
WHERE formula_id = $formula AND ingredient_id = $old
""";
        cmd.Parameters.AddWithValue("$new", newIngredientId);
        cmd.Parameters.AddWithValue("$formula", formulaId);
        cmd.Parameters.AddWithValue("$old", oldIngredientId);
        return cmd.ExecuteNonQuery();
    }
}
