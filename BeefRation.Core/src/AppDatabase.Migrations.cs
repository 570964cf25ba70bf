/*
 * Brings the SQLite schema up to date and reconciles each user's Base ingredient rows with the
 * library from CurrentLibrary(). Migrate creates any missing tables. EnsureIngredientColumns then
 * adds the columns older ingredient tables lack, backfills them, numbers unnumbered rows and syncs
 * the base library. Last in that step, RelaxIngredientNames rebuilds the table without its UNIQUE
 * constraint and puts scope-aware unique indexes in its place. EnsureMixedFeedFarm then adds
 * farm_id to mixed_feeds. Item numbers fall into a base range of 1 to BaseNumberLimit and a
 * generated range from GeneratedNumberStart up; NextItemNo and NextIngredientCode hand out the
 * next free value for new rows.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace BeefRation.Core;

public sealed partial class AppDatabase : IDisposable
{
    /// <summary>
    /// Runs on its own connection from Open and disposes it afterwards. Every CREATE uses IF NOT
    /// EXISTS, so on an existing file this batch leaves old tables as they are, and only the Ensure
    /// steps below change their layout.
    /// </summary>
    private void Migrate()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // WAL journal mode is stored in the database file, so it also holds for later connections.
        // These column lists must stay in step with the ALTERs in EnsureIngredientColumns and with
        // the column-by-column copy in RelaxIngredientNames.
        cmd.CommandText = """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS users (
              id INTEGER PRIMARY KEY,
              phone TEXT NOT NULL UNIQUE,
              password_hash BLOB NOT NULL,
              salt BLOB NOT NULL,
              iterations INTEGER NOT NULL,
              created_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS farms (
              id INTEGER PRIMARY KEY,
              user_id INTEGER NOT NULL REFERENCES users(id) ON DELETE CASCADE,
              name TEXT NOT NULL,
              notes TEXT NOT NULL DEFAULT '',
              created_at TEXT NOT NULL,
              UNIQUE(user_id, name)
            );
            CREATE TABLE IF NOT EXISTS formulas (
              id INTEGER PRIMARY KEY,
              farm_id INTEGER NOT NULL REFERENCES farms(id) ON DELETE CASCADE,
              name TEXT NOT NULL,
              compare_formula_id INTEGER REFERENCES formulas(id) ON DELETE SET NULL,
              age_class TEXT NOT NULL,
              breed TEXT NOT NULL,
              sex TEXT NOT NULL,
              start_weight REAL NOT NULL,
              end_weight REAL NOT NULL,
              mature_weight REAL NOT NULL,
              daily_gain REAL NOT NULL,
              bcs REAL NOT NULL,
              marbling TEXT NOT NULL,
              prev_temp REAL NOT NULL,
              current_temp REAL NOT NULL,
              humidity REAL NOT NULL,
              night_temp REAL NOT NULL,
              heat_stress INTEGER NOT NULL,
              cold_stress INTEGER NOT NULL,
              head_count REAL NOT NULL,
              start_portions REAL NOT NULL,
              step_portions REAL NOT NULL,
              meals_per_day REAL NOT NULL,
              updated_at TEXT NOT NULL,
              UNIQUE(farm_id, name)
            );
            CREATE TABLE IF NOT EXISTS ingredients (
              id INTEGER PRIMARY KEY,
              user_id INTEGER NOT NULL REFERENCES users(id) ON DELETE CASCADE,
              name TEXT NOT NULL,
              category TEXT NOT NULL,
              is_forage INTEGER NOT NULL,
              typical_micro INTEGER NOT NULL,
              dm_percent REAL NOT NULL,
              price REAL NOT NULL,
              cp REAL NOT NULL, rdp_of_cp REAL NOT NULL, soluble_cp REAL NOT NULL,
              fat REAL NOT NULL, starch REAL NOT NULL, sugar REAL NOT NULL, ndf REAL NOT NULL,
              ash REAL NOT NULL, salt REAL NOT NULL,
              ca REAL NOT NULL, p REAL NOT NULL, na REAL NOT NULL, cl REAL NOT NULL,
              s REAL NOT NULL, k REAL NOT NULL, mg REAL NOT NULL,
              co REAL NOT NULL, cu REAL NOT NULL, fe REAL NOT NULL, zn REAL NOT NULL,
              mn REAL NOT NULL, i REAL NOT NULL, se REAL NOT NULL,
              vita REAL NOT NULL, vitd REAL NOT NULL, vite REAL NOT NULL,
              vitb1 REAL NOT NULL, biotin REAL NOT NULL, monensin REAL NOT NULL,
              tdn REAL NOT NULL, pef REAL NOT NULL,
              lys_of_cp REAL NOT NULL, met_of_cp REAL NOT NULL, his_of_cp REAL NOT NULL,
              notes TEXT NOT NULL DEFAULT '',
              item_no INTEGER NOT NULL DEFAULT 0,
              is_system INTEGER NOT NULL,
              code TEXT NOT NULL DEFAULT '',
              forage_percent REAL NOT NULL DEFAULT 0,
              scope TEXT NOT NULL DEFAULT 'User',
              farm_id INTEGER,
              extra_json TEXT NOT NULL DEFAULT '{}'
            );
            CREATE TABLE IF NOT EXISTS formula_lines (
              id INTEGER PRIMARY KEY,
              formula_id INTEGER NOT NULL REFERENCES formulas(id) ON DELETE CASCADE,
              sort_order INTEGER NOT NULL,
              ingredient_id INTEGER REFERENCES ingredients(id),
              mixed_feed_id INTEGER,
              as_fed_kg REAL NOT NULL,
              min_kg REAL NOT NULL,
              max_kg REAL NOT NULL
            );
            CREATE TABLE IF NOT EXISTS mixed_feeds (
              id INTEGER PRIMARY KEY,
              user_id INTEGER NOT NULL REFERENCES users(id) ON DELETE CASCADE,
              name TEXT NOT NULL,
              batch_kg REAL NOT NULL,
              notes TEXT NOT NULL DEFAULT '',
              updated_at TEXT NOT NULL,
              farm_id INTEGER,
              UNIQUE(user_id, name)
            );
            CREATE TABLE IF NOT EXISTS mixed_feed_lines (
              id INTEGER PRIMARY KEY,
              mixed_feed_id INTEGER NOT NULL REFERENCES mixed_feeds(id) ON DELETE CASCADE,
              sort_order INTEGER NOT NULL,
              ingredient_id INTEGER NOT NULL REFERENCES ingredients(id),
              percent REAL NOT NULL,
              bag_kg REAL NOT NULL
            );
            CREATE TABLE IF NOT EXISTS nutrient_bounds (
              formula_id INTEGER NOT NULL REFERENCES formulas(id) ON DELETE CASCADE,
              nutrient_key TEXT NOT NULL,
              min_value REAL,
              max_value REAL,
              PRIMARY KEY (formula_id, nutrient_key)
            );
            CREATE TABLE IF NOT EXISTS settings (
              user_id INTEGER NOT NULL REFERENCES users(id) ON DELETE CASCADE,
              key TEXT NOT NULL,
              value TEXT,
              PRIMARY KEY (user_id, key)
            );
            """;
        cmd.ExecuteNonQuery();
        // Ingredients are handled first, so every user's base rows match CurrentLibrary() before
        // the mixed feed step runs.
        EnsureIngredientColumns(db, CurrentLibrary());
        EnsureMixedFeedFarm(db);
    }

    /// <summary>
    /// Adds farm_id to a mixed_feeds table created before that column existed, then calls
    /// AssignMixedFeedFarms.
    /// </summary>
    private static void EnsureMixedFeedFarm(SqliteConnection connection)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(mixed_feeds)";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) columns.Add(reader.GetString(1));
        }
        if (!columns.Contains("farm_id"))
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "ALTER TABLE mixed_feeds ADD COLUMN farm_id INTEGER";
            cmd.ExecuteNonQuery();
        }
        // Called on every migration, not only when the column has just been added; the null
        // argument is passed as it stands.
        AssignMixedFeedFarms(connection, null);
    }

    /// <summary>
    /// Upgrades an older ingredients table in place, then numbers rows, syncs the given library and
    /// rebuilds the name constraints.
    /// </summary>
    private static void EnsureIngredientColumns(SqliteConnection connection, IReadOnlyList<BaseIngredient> library)
    {
        var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(ingredients)";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) have.Add(reader.GetString(1));
        }
        // Captured before the ALTERs below. Once a column is added, the set can no longer tell a
        // fresh column from one that already holds user data, and only a fresh column gets the
        // backfill.
        var forageAdded = !have.Contains("forage_percent");
        var scopeAdded = !have.Contains("scope");
        // Local helper that skips any column already present, so each ALTER runs at most once per
        // database. SQLite only accepts ADD COLUMN with NOT NULL when a non-null default is given,
        // which is why those columns carry one.
        void addColumn(string key, string sql) { if (!have.Contains(key)) { using var c = connection.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); } }
        addColumn("code", "ALTER TABLE ingredients ADD COLUMN code TEXT NOT NULL DEFAULT ''");
        addColumn("forage_percent", "ALTER TABLE ingredients ADD COLUMN forage_percent REAL NOT NULL DEFAULT 0");
        addColumn("scope", "ALTER TABLE ingredients ADD COLUMN scope TEXT NOT NULL DEFAULT 'User'");
        addColumn("farm_id", "ALTER TABLE ingredients ADD COLUMN farm_id INTEGER");
        addColumn("extra_json", "ALTER TABLE ingredients ADD COLUMN extra_json TEXT NOT NULL DEFAULT '{}'");
        addColumn("item_no", "ALTER TABLE ingredients ADD COLUMN item_no INTEGER NOT NULL DEFAULT 0");
        if (forageAdded)
        {
            using var c = connection.CreateCommand();
            // Older rows only had the is_forage flag. A forage row becomes 100 percent forage, and
            // all other rows keep the default 0.
            c.CommandText = "UPDATE ingredients SET forage_percent = 100 WHERE is_forage = 1";
            c.ExecuteNonQuery();
        }
        if (scopeAdded)
        {
            using var c = connection.CreateCommand();
            // System rows become 'Base' and the rest keep the default 'User'. AssignItemNumbers
            // and SyncBaseLibrary select rows by scope, so this has to run before them.
            c.CommandText = "UPDATE ingredients SET scope = 'Base' WHERE is_system = 1";
            c.ExecuteNonQuery();
        }
        // The order matters. Numbers are assigned before SyncBaseLibrary matches base rows by
        // item_no, and RelaxIngredientNames comes last because its copy names every column added
        // above.
        AssignItemNumbers(connection);
        SyncBaseLibrary(connection, library);
        RelaxIngredientNames(connection);
    }

    /// <summary>
    /// Removes any UNIQUE constraint inside the ingredients table definition by rebuilding the
    /// table, then makes sure the two partial unique indexes exist.
    /// </summary>
    private static void RelaxIngredientNames(SqliteConnection connection)
    {
        using (var check = connection.CreateCommand())
        {
            check.CommandText = "SELECT sql FROM sqlite_master WHERE type='table' AND name='ingredients'";
            var sql = (check.ExecuteScalar() as string) ?? "";
            // Looks for the word anywhere in the stored CREATE text. The rebuilt table contains
            // none, so later runs go straight to the indexes.
            if (sql.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase))
            {
                using var pragma = connection.CreateCommand();
                pragma.CommandText = "PRAGMA foreign_keys=OFF";
                pragma.ExecuteNonQuery();
                using var tx = connection.BeginTransaction();
                using var cmd = connection.CreateCommand();
                cmd.Transaction = tx;
                // Copies every row with its id unchanged, so ingredient_id values in formula_lines
                // and mixed_feed_lines point at the same rows after the rename.
                cmd.CommandText = """
                    CREATE TABLE ingredients_new (
                      id INTEGER PRIMARY KEY,
                      user_id INTEGER NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                      name TEXT NOT NULL,
                      category TEXT NOT NULL,
                      is_forage INTEGER NOT NULL,
                      typical_micro INTEGER NOT NULL,
                      dm_percent REAL NOT NULL,
                      price REAL NOT NULL,
                      cp REAL NOT NULL, rdp_of_cp REAL NOT NULL, soluble_cp REAL NOT NULL,
                      fat REAL NOT NULL, starch REAL NOT NULL, sugar REAL NOT NULL, ndf REAL NOT NULL,
                      ash REAL NOT NULL, salt REAL NOT NULL,
                      ca REAL NOT NULL, p REAL NOT NULL, na REAL NOT NULL, cl REAL NOT NULL,
                      s REAL NOT NULL, k REAL NOT NULL, mg REAL NOT NULL,
                      co REAL NOT NULL, cu REAL NOT NULL, fe REAL NOT NULL, zn REAL NOT NULL,
                      mn REAL NOT NULL, i REAL NOT NULL, se REAL NOT NULL,
                      vita REAL NOT NULL, vitd REAL NOT NULL, vite REAL NOT NULL,
                      vitb1 REAL NOT NULL, biotin REAL NOT NULL, monensin REAL NOT NULL,
                      tdn REAL NOT NULL, pef REAL NOT NULL,
                      lys_of_cp REAL NOT NULL, met_of_cp REAL NOT NULL, his_of_cp REAL NOT NULL,
                      notes TEXT NOT NULL DEFAULT '',
                      item_no INTEGER NOT NULL DEFAULT 0,
                      is_system INTEGER NOT NULL,
                      code TEXT NOT NULL DEFAULT '',
                      forage_percent REAL NOT NULL DEFAULT 0,
                      scope TEXT NOT NULL DEFAULT 'User',
                      farm_id INTEGER,
                      extra_json TEXT NOT NULL DEFAULT '{}'
                    );
                    INSERT INTO ingredients_new (
                      id, user_id, name, category, is_forage, typical_micro, dm_percent, price,
                      cp, rdp_of_cp, soluble_cp, fat, starch, sugar, ndf, ash, salt,
                      ca, p, na, cl, s, k, mg, co, cu, fe, zn, mn, i, se,
                      vita, vitd, vite, vitb1, biotin, monensin, tdn, pef,
                      lys_of_cp, met_of_cp, his_of_cp, notes, item_no, is_system,
                      code, forage_percent, scope, farm_id, extra_json)
                    SELECT
                      id, user_id, name, category, is_forage, typical_micro, dm_percent, price,
                      cp, rdp_of_cp, soluble_cp, fat, starch, sugar, ndf, ash, salt,
                      ca, p, na, cl, s, k, mg, co, cu, fe, zn, mn, i, se,
                      vita, vitd, vite, vitb1, biotin, monensin, tdn, pef,
                      lys_of_cp, met_of_cp, his_of_cp, notes, item_no, is_system,
                      code, forage_percent, scope, farm_id, extra_json
                    FROM ingredients;
                    DROP TABLE ingredients;
                    ALTER TABLE ingredients_new RENAME TO ingredients;
                    """;
                cmd.ExecuteNonQuery();
                tx.Commit();
                pragma.CommandText = "PRAGMA foreign_keys=ON";
                pragma.ExecuteNonQuery();
            }
        }
        using var indexes = connection.CreateCommand();
        // Within each user, names are unique among non-Farm rows, and unique per farm among Farm
        // rows, so a name can exist once as shared and once more on each farm. SQLite treats NULLs
        // as distinct in a unique index, so Farm rows with a NULL farm_id never clash with each
        // other.
        indexes.CommandText = """
            CREATE UNIQUE INDEX IF NOT EXISTS ux_ingredient_shared_name
              ON ingredients(user_id, name) WHERE scope <> 'Farm';
            CREATE UNIQUE INDEX IF NOT EXISTS ux_ingredient_farm_name
              ON ingredients(user_id, farm_id, name) WHERE scope = 'Farm';
            """;
        indexes.ExecuteNonQuery();
    }

    /// <summary>
    /// Gives a number to every row whose item_no is still 0, for each user that owns ingredients.
    /// </summary>
    private static void AssignItemNumbers(SqliteConnection connection)
    {
        var users = new List<long>();
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT DISTINCT user_id FROM ingredients";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) users.Add(reader.GetInt64(0));
        }
        foreach (var userId in users)
        {
            var unnumberedBase = new List<long>();
            using (var cmd = connection.CreateCommand())
            {
                // Ascending id fixes the order in which base rows are numbered.
                cmd.CommandText = "SELECT id FROM ingredients WHERE user_id=$u AND scope='Base' AND item_no=0 ORDER BY id";
                cmd.Parameters.AddWithValue("$u", userId);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) unnumberedBase.Add(reader.GetInt64(0));
            }
            long next = 1;
            using (var cmd = connection.CreateCommand())
            {
                // Only base numbers inside 1 to BaseNumberLimit count here. If a user's base rows
                // hold 1 to 5 and three are unnumbered, those three get 6, 7 and 8.
                cmd.CommandText = """
                    SELECT COALESCE(MAX(item_no), 0) FROM ingredients
                    WHERE user_id=$u AND scope='Base' AND item_no BETWEEN 1 AND $limit
                    """;
                cmd.Parameters.AddWithValue("$u", userId);
                cmd.Parameters.AddWithValue("$limit", BaseNumberLimit);
                next = Convert.ToInt64(cmd.ExecuteScalar()) + 1;
            }
            foreach (var id in unnumberedBase)
            {
                // When the base range is full the loop stops, and the remaining base rows keep
                // item_no 0. NextItemNo throws in the same situation instead.
                if (next > BaseNumberLimit) break;
                SetItemNo(connection, userId, id, next);
                next++;
            }
            long custom = GeneratedNumberStart;
            using (var cmd = connection.CreateCommand())
            {
                // With no row at or above GeneratedNumberStart, COALESCE yields
                // GeneratedNumberStart - 1, so the first number given out is GeneratedNumberStart
                // itself. The maximum covers every scope, so any row already numbered in this
                // range raises it.
                cmd.CommandText = """
                    SELECT COALESCE(MAX(item_no), $start - 1) FROM ingredients
                    WHERE user_id=$u AND item_no >= $start
                    """;
                cmd.Parameters.AddWithValue("$u", userId);
                cmd.Parameters.AddWithValue("$start", GeneratedNumberStart);
                custom = Convert.ToInt64(cmd.ExecuteScalar()) + 1;
            }
            var unnumberedOthers = new List<long>();
            using (var cmd = connection.CreateCommand())
            {
                // User and Farm rows alike, and any other non-Base scope, draw from the same
                // generated sequence.
                cmd.CommandText = "SELECT id FROM ingredients WHERE user_id=$u AND scope<>'Base' AND item_no=0 ORDER BY id";
                cmd.Parameters.AddWithValue("$u", userId);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) unnumberedOthers.Add(reader.GetInt64(0));
            }
            foreach (var id in unnumberedOthers)
            {
                SetItemNo(connection, userId, id, custom);
                custom++;
            }
        }
    }

    /// <summary>
    /// Because of the user_id filter, an id that belongs to another user updates nothing.
    /// </summary>
    private static void SetItemNo(SqliteConnection connection, long userId, long id, long itemNo)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE ingredients SET item_no=$no WHERE id=$id AND user_id=$u";
        cmd.Parameters.AddWithValue("$no", itemNo);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$u", userId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the number a new row of the given scope should take, using the same two queries as
    /// AssignItemNumbers.
    /// </summary>
    private static long NextItemNo(SqliteConnection connection, long userId, IngredientScope scope)
    {
        using var cmd = connection.CreateCommand();
        if (scope == IngredientScope.Base)
        {
            cmd.CommandText = """
                SELECT COALESCE(MAX(item_no), 0) FROM ingredients
                WHERE user_id=$u AND scope='Base' AND item_no BETWEEN 1 AND $limit
                """;
            cmd.Parameters.AddWithValue("$limit", BaseNumberLimit);
            cmd.Parameters.AddWithValue("$u", userId);
            var n = Convert.ToInt64(cmd.ExecuteScalar()) + 1;
            // AssignItemNumbers leaves overflow rows at 0; here a new base ingredient past
            // BaseNumberLimit is refused with a DomainException.
            if (n > BaseNumberLimit) throw new DomainException("基础原料编号最多到 300。");
            return n;
        }
        // Every scope other than Base draws from the generated range.
        cmd.CommandText = """
            SELECT COALESCE(MAX(item_no), $start - 1) FROM ingredients
            WHERE user_id=$u AND item_no >= $start
            """;
        cmd.Parameters.AddWithValue("$u", userId);
        cmd.Parameters.AddWithValue("$start", GeneratedNumberStart);
        return Convert.ToInt64(cmd.ExecuteScalar()) + 1;
    }

    /// <summary>
    /// Suggests the next ingredient code for a user, one above the largest numeric code that user
    /// already has, on a connection of its own.
    /// </summary>
    public string NextIngredientCode(long userId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT code FROM ingredients WHERE user_id=$u AND code <> ''";
        cmd.Parameters.AddWithValue("$u", userId);
        // 301 is the floor: a user with no numeric codes gets "301".
        long n = 301;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Only codes that parse as whole numbers after trimming count. For example, codes
            // "305", " 12 " and "A7" give 306. Nothing is written, so two calls before a save
            // return the same code.
            long v; if (long.TryParse(reader.GetString(0).Trim(), out v) && v >= n) n = v + 1;
        }
        return n.ToString();
    }

    /// <summary>
    /// Makes each user's Base rows match the library by item number. Matched rows are overwritten,
    /// missing entries are inserted, and leftover Base rows are either demoted or deleted.
    /// </summary>
    private static void SyncBaseLibrary(SqliteConnection connection, IReadOnlyList<BaseIngredient> library)
    {
        var usedIds = new HashSet<long>();
        using (var cmd = connection.CreateCommand())
        {
            // Collects the ids referenced by any formula line or mixed feed line across all users.
            // Those rows are demoted later rather than deleted, so the lines keep their target.
            cmd.CommandText = """
                SELECT ingredient_id FROM formula_lines WHERE ingredient_id IS NOT NULL
                UNION
                SELECT ingredient_id FROM mixed_feed_lines
                """;
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) usedIds.Add(reader.GetInt64(0));
        }

        var users = new List<long>();
        using (var cmd = connection.CreateCommand())
        {
            // Users come from the users table here, so a user with no ingredients still receives
            // the base library.
            cmd.CommandText = "SELECT id FROM users";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) users.Add(reader.GetInt64(0));
        }

        // One transaction covers all users. If any statement throws, disposing tx without Commit
        // rolls back every user's changes.
        using var tx = connection.BeginTransaction();
        foreach (var userId in users)
        {
            var existing = new List<(long Id, string Name, long ItemNo)>();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT id, name, item_no FROM ingredients WHERE user_id=$u AND scope='Base'";
                cmd.Parameters.AddWithValue("$u", userId);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) existing.Add((reader.GetInt64(0), reader.GetString(1), reader.GetInt64(2)));
            }

            // Only numbers in the base range can match. TryAdd keeps the first row read for a
            // repeated number; the other rows stay unmatched and are handled in the last loop.
            var byNo = new Dictionary<long, (long Id, string Name, long ItemNo)>();
            foreach (var row in existing)
                if (row.ItemNo is >= 1 and <= BaseNumberLimit)
                    byNo.TryAdd(row.ItemNo, row);

            var matchedExisting = new HashSet<long>();
            var update = new List<(long Id, BaseIngredient From)>();
            var create = new List<BaseIngredient>();
            var seenNo = new HashSet<long>();
            foreach (var b in library)
            {
                // Library entries outside the range are ignored, and for a repeated number only
                // the first entry is used.
                if (b.ItemNo is not (>= 1 and <= BaseNumberLimit)) continue;
                if (!seenNo.Add(b.ItemNo)) continue;
                if (byNo.TryGetValue(b.ItemNo, out var match))
                {
                    // Every matched row gets a placeholder name, built from a control character
                    // and its id, before any real name is written. This frees all the old names at
                    // once. If #3 is "Corn" and #4 is "Wheat" and the library swaps them, naming
                    // #3 "Wheat" would otherwise clash with row #4 under the unique name index.
                    SetIngredientName(connection, tx, match.Id, "\u0001" + match.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    update.Add((match.Id, b));
                    matchedExisting.Add(match.Id);
                }
                else create.Add(b);
            }

            foreach (var (id, b) in update)
            {
                // Name is reassigned on the result of Clone(), not on b.Profile itself.
                var profile = b.Profile.Clone();
                profile.Name = AvailableBaseName(connection, tx, userId, profile.Name, b.ItemNo, id);
                WriteBaseIngredient(connection, tx, userId, id, b.ItemNo, profile);
            }
            foreach (var b in create)
            {
                var profile = b.Profile.Clone();
                // When NonFarmNameTaken reports the name, the item number is appended, so "Corn"
                // at number 12 becomes "Corn(12)". If that is taken as well, the entry is not
                // inserted in this run.
                if (NonFarmNameTaken(connection, tx, userId, profile.Name))
                    profile.Name += "(" + b.ItemNo.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
                if (!NonFarmNameTaken(connection, tx, userId, profile.Name))
                    InsertBaseIngredient(connection, tx, userId, b.ItemNo, profile);
            }

            // Read once, after all inserts, then counted up locally for each demoted row.
            long nextNo = NextCustomNumber(connection, tx, userId);
            foreach (var row in existing)
            {
                if (matchedExisting.Contains(row.Id)) continue;
                // An unmatched base row that some formula or mixed feed uses becomes an ordinary
                // User row with a generated number and is_system 0. Unused ones are deleted.
                if (usedIds.Contains(row.Id))
                {
                    using var cmd = connection.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE ingredients SET item_no=$no, scope='User', is_system=0 WHERE id=$id AND user_id=$u AND scope='Base'";
                    cmd.Parameters.AddWithValue("$no", nextNo++);
                    cmd.Parameters.AddWithValue("$id", row.Id);
                    cmd.Parameters.AddWithValue("$u", userId);
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    using var cmd = connection.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = "DELETE FROM ingredients WHERE id=$id AND user_id=$u AND scope='Base'";
                    cmd.Parameters.AddWithValue("$id", row.Id);
                    cmd.Parameters.AddWithValue("$u", userId);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        tx.Commit();
    }

    /// <summary>
    /// No user filter is needed because id is the primary key.
    /// </summary>
    private static void SetIngredientName(SqliteConnection connection, SqliteTransaction tx, long id, string name)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE ingredients SET name=$name WHERE id=$id";
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Picks the name for a matched base row. It tries the library name, then the name with the
    /// item number, then the name with a middle dot and the row id, and finally the placeholder the
    /// row already holds. For "Corn" at number 12 on row 57, the candidates are "Corn", "Corn(12)"
    /// and "Corn·57". The row's old name has already been replaced, so it can't block these checks.
    /// </summary>
    private static string AvailableBaseName(SqliteConnection connection, SqliteTransaction tx, long userId, string name, long itemNo, long id)
    {
        if (!NonFarmNameTaken(connection, tx, userId, name)) return name;
        var withNo = name + "(" + itemNo.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
        if (!NonFarmNameTaken(connection, tx, userId, withNo)) return withNo;
        var fallback = name + "·" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (!NonFarmNameTaken(connection, tx, userId, fallback)) return fallback;
        return "\u0001" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
