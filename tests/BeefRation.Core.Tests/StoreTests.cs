/*
 * Exercises AppDatabase against a new SQLite file in each test's own temporary folder. It covers
 * accounts, farms and formulas, the seeded base ingredient library, CSV import, mixed feeds with
 * backup and restore into another account, settings, and the hash-checked feed catalog kept by
 * FeedCatalogFile. Opening the same file with a new AppDatabase is how a test checks that data or
 * a library update was kept.
 */
using System.Text;
using BeefRation.Core;

namespace BeefRation.Core.Tests;

public sealed class StoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("beefration-").FullName;
    private readonly AppDatabase _db;

    public StoreTests() => _db = new AppDatabase(Path.Combine(_folder, "test.db"));

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open, which would stop the folder from being
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Single throws unless exactly one of the user's ingredients has that name.
    /// </summary>
    private IngredientRecord Base(long userId, string name) =>
        _db.GetIngredients(userId).Single(i => i.Profile.Name == name);

    [Fact]
    public void RegisterAndLogIn()
    {
        // Registering with dashes and logging in without them finds the same user, so the dashes
        // play no part in matching.
        var user = _db.Register("138-0000-0001", "secret1");
        Assert.Equal(user.Id, _db.Login("13800000001", "secret1")?.Id);
        Assert.Null(_db.Login("13800000001", "wrong-pw"));
        // A second account on the same number throws DomainException.
        Assert.Throws<DomainException>(() => _db.Register("13800000001", "secret1"));
    }

    [Fact]
    public void FormulaIsCopiedWithLinesAndBounds()
    {
        var user = _db.Register("13800000002", "secret1");
        var farm = _db.CreateFarm(user.Id, "一场", "");
        var formulaId = _db.CreateFormula(farm, "育肥");
        var corn = Base(user.Id, "玉米");
        _db.ReplaceLines(formulaId, [new FormulaLineRecord { IngredientId = corn.Id, AsFedKg = 6, MinKg = 1, MaxKg = 8 }]);
        // The ndf bound has neither Min nor Max.
        _db.ReplaceBounds(formulaId, [new NutrientBoundRecord { Key = "cp", Min = 12 }, new NutrientBoundRecord { Key = "ndf" }]);

        var copyId = _db.CopyFormula(formulaId);

        var copy = _db.GetFormula(copyId)!;
        // The copy's name gets the "-副本" suffix, and its other fields come from the source.
        Assert.Equal("育肥-副本", copy.Name);
        Assert.Equal(CattleSex.Steer, copy.Sex);
        var line = Assert.Single(_db.GetLines(copyId));
        Assert.Equal((corn.Id, 6d, 1d, 8d), (line.IngredientId!.Value, line.AsFedKg, line.MinKg, line.MaxKg));
        // Only cp comes back, so a bound with no limits is not kept.
        var bound = Assert.Single(_db.GetBounds(copyId));
        Assert.Equal(("cp", 12d, (double?)null), (bound.Key, bound.Min!.Value, bound.Max));

        copy.EndWeight = copy.StartWeight - 1;
        // SaveFormula rejects an end weight below the start weight with DomainException.
        Assert.Throws<DomainException>(() => _db.SaveFormula(copy));
    }

    [Fact]
    public void FarmIsDeletedWithFormulasThatUseItsOwnIngredients()
    {
        var user = _db.Register("13800000008", "secret1");
        var farm = _db.CreateFarm(user.Id, "三场", "");
        var formulaId = _db.CreateFormula(farm, "育肥");
        // The ingredient is scoped to this farm, and the formula below uses it.
        var own = _db.SaveIngredient(user.Id, new IngredientRecord { Scope = IngredientScope.Farm, FarmId = farm, Profile = new IngredientProfile { Name = "场内青贮" } });
        _db.ReplaceLines(formulaId, [new FormulaLineRecord { IngredientId = own, AsFedKg = 10 }]);

        // Deleting the farm also removes its formula and its farm-scoped ingredient, as the three
        // checks below show.
        _db.DeleteFarm(user.Id, farm);

        Assert.Empty(_db.GetFarms(user.Id));
        Assert.Null(_db.GetFormula(formulaId));
        Assert.DoesNotContain(_db.GetIngredients(user.Id), i => i.Id == own);
    }

    [Fact]
    public void BaseLibraryIsSeededAndSyncedByItemNumber()
    {
        var user = _db.Register("13800000003", "secret1");
        // The shipped list is the seed: each user sees its base items in the same ItemNo order.
        var shipped = FeedLibrary.Create();
        var bases = _db.GetIngredients(user.Id).Where(i => i.Scope == IngredientScope.Base).ToList();
        Assert.Equal(shipped.Select(b => b.ItemNo), bases.Select(b => b.ItemNo));
        var corn = Base(user.Id, "玉米");

        // Only corn's name changes; its ItemNo stays the same.
        var renamed = shipped.Select(b => b.ItemNo == corn.ItemNo
            ? new BaseIngredient { ItemNo = b.ItemNo, Profile = RenameCopy(b.Profile, "玉米粒") }
            : b).ToList();
        // Opening the file with the changed list syncs base rows by ItemNo, so corn keeps its Id
        // and takes the new name.
        var reopened = new AppDatabase(_db.FilePath, renamed);

        var synced = reopened.GetIngredients(user.Id).Single(i => i.ItemNo == corn.ItemNo);
        Assert.Equal((corn.Id, "玉米粒"), (synced.Id, synced.Profile.Name));
    }

    private static IngredientProfile RenameCopy(IngredientProfile profile, string name)
    {
        // Clones first so the shipped entry's profile is left as it was.
        var copy = profile.Clone();
        copy.Name = name;
        return copy;
    }

    [Fact]
    public void IngredientCsvIsImported()
    {
        var user = _db.Register("13800000004", "secret1");
        // The text has a leading BOM, then a quoted name holding a comma, an unnumbered row, a
        // numbered row, and a row with text in a number column.
        var csv = "\uFEFF编号,原料名称,分类,干物质%,价格元每kg,粗蛋白%DM\n"
            + ",\"啤酒糟, 湿\",糟渣饲料,25,0.5,26\n"
            + "1,玉米,能量饲料,88,2.6,9\n"
            + ",坏数据,能量饲料,abc,1,1\n";

        var result = _db.ImportIngredients(user.Id, csv);

        // The unnumbered row is added and the numbered corn row updates the existing base item.
        // The bad row is reported and skipped.
        Assert.Equal((1, 1), (result.Added, result.Updated));
        // Row numbers count the header, so the bad row is the text's fourth line.
        Assert.Contains("第 4 行", Assert.Single(result.Errors));
        var added = Base(user.Id, "啤酒糟, 湿");
        Assert.Equal((IngredientScope.User, FeedCategory.Residue, 26d), (added.Scope, added.Profile.Category, added.Profile.Cp));
        // An imported item with no number gets one from GeneratedNumberStart up. It lands in User
        // scope, and 糟渣饲料 maps to Residue.
        Assert.True(added.ItemNo >= AppDatabase.GeneratedNumberStart);
        Assert.Equal(2.6, Base(user.Id, "玉米").Profile.Price);
    }

    [Fact]
    public void UnnumberedFarmRowUpdatesTheSameNamedItemOfTheFarmItNames()
    {
        var user = _db.Register("13800000009", "secret1");
        var one = _db.CreateFarm(user.Id, "一场", "");
        var two = _db.CreateFarm(user.Id, "二场", "");
        IngredientRecord Silage(IngredientScope scope, long? farm) =>
            new() { Scope = scope, FarmId = farm, Profile = new IngredientProfile { Name = "全株青贮", Price = 0.5 } };
        _db.SaveIngredient(user.Id, Silage(IngredientScope.User, null));
        _db.SaveIngredient(user.Id, Silage(IngredientScope.Farm, one));
        var target = _db.SaveIngredient(user.Id, Silage(IngredientScope.Farm, two));

        // The row names scope 农场 and farm 二场, but gives no number.
        var result = _db.ImportIngredients(user.Id, "原料名称,归属,农场,价格元每kg\n全株青贮,农场,二场,0.6\n");

        Assert.Empty(result.Errors);
        var silages = _db.GetIngredients(user.Id).Where(i => i.Profile.Name == "全株青贮").ToList();
        // There are still three rows, so the import updated one and added none.
        Assert.Equal(3, silages.Count);
        Assert.Equal((two, 0.6), silages.Where(i => i.Id == target).Select(i => (i.FarmId!.Value, i.Profile.Price)).Single());
        // Only the farm-two item changed; the same-named user item and the farm-one item keep 0.5.
        Assert.All(silages.Where(i => i.Id != target), i => Assert.Equal(0.5, i.Profile.Price));
    }

    [Fact]
    public void MixedFeedIsSavedWithLinesAndBackupRestoresIntoAnotherAccount()
    {
        var user = _db.Register("13800000005", "secret1");
        var farm = _db.CreateFarm(user.Id, "二场", "备注");
        var formulaId = _db.CreateFormula(farm, "精料配方");
        var own = _db.SaveIngredient(user.Id, new IngredientRecord { Profile = new IngredientProfile { Name = "自配蛋白", Cp = 40 } });
        var mixId = _db.SaveMixedFeed(new MixedFeedRecord { UserId = user.Id, FarmId = farm, Name = "精补料A" });
        _db.ReplaceMixedFeedLines(mixId, [
            new MixedFeedLineRecord { IngredientId = Base(user.Id, "玉米").Id, Percent = 60, BagKg = 60 },
            new MixedFeedLineRecord { IngredientId = own, Percent = 40, BagKg = 50 }]);
        // The formula refers to the mix, not to its ingredients.
        _db.ReplaceLines(formulaId, [new FormulaLineRecord { MixedFeedId = mixId, AsFedKg = 5 }]);
        Assert.Equal([60d, 40d], _db.GetMixedFeedLines(mixId).Select(l => l.Percent));
        // A second mix with the same name for the same user throws, even without a farm.
        Assert.Throws<DomainException>(() => _db.SaveMixedFeed(new MixedFeedRecord { UserId = user.Id, Name = "精补料A" }));
        // An ingredient used in a mix cannot be deleted.
        Assert.Throws<DomainException>(() => _db.DeleteIngredient(user.Id, own));

        var file = Path.Combine(_folder, "farms.beefbak");
        // Backs up the user's farms and formulas to a file, with the user's phone passed along.
        var summary = _db.BackupFarmsAndFormulas(user.Id, user.Phone, file);
        var other = _db.Register("13800000006", "secret1");
        // Restores the file into a different account.
        _db.RestoreFarmsAndFormulas(other.Id, file);

        Assert.Equal((1, 1), (summary.Farms, summary.Formulas));
        var restoredFarm = Assert.Single(_db.GetFarms(other.Id));
        var restoredFormula = Assert.Single(_db.GetFormulas(restoredFarm.Id));
        var restoredMix = Assert.Single(_db.GetMixedFeeds(other.Id));
        // The restored formula line points at the restored mix's new Id.
        Assert.Equal(restoredMix.Id, Assert.Single(_db.GetLines(restoredFormula.Id)).MixedFeedId);
        // The mix's base corn is mapped to the other account's own base corn.
        Assert.Equal(Base(other.Id, "玉米").Id, _db.GetMixedFeedLines(restoredMix.Id)[0].IngredientId);
    }

    [Fact]
    public void SettingIsKept()
    {
        var user = _db.Register("13800000007", "secret1");
        _db.SetSetting(user.Id, "font-size", "14");
        // The second call replaces the first value for the same key.
        _db.SetSetting(user.Id, "font-size", "15");
        // A new AppDatabase on the same file reads 15, so the setting is stored in the file.
        Assert.Equal("15", new AppDatabase(_db.FilePath).GetSetting(user.Id, "font-size"));
        // A key never set reads as null.
        Assert.Null(_db.GetSetting(user.Id, "missing"));
    }

    [Fact]
    public void CatalogIsAcceptedAndLoadedAndATamperedOneRefused()
    {
        var table = "编号,原料名称,分类,干物质%\n1,玉米,能量饲料,88\n2,豆粕,蛋白饲料,89\n";
        var content = Encoding.UTF8.GetBytes(table);
        var hash = FeedCatalogFile.Sha256(content);

        // Content other than the hashed table is refused.
        Assert.False(FeedCatalogFile.TryAccept(Encoding.UTF8.GetBytes("not,a table\n1,2"), 3, hash, _folder));
        // An upper-cased hash is accepted, and revision 3 is recorded as verified in the folder.
        Assert.True(FeedCatalogFile.TryAccept(content, 3, hash.ToUpperInvariant(), _folder));
        Assert.Equal(new FeedCatalogFile.CatalogState(3, true), FeedCatalogFile.ReadState(_folder));
        // The loaded rows keep the table's order.
        Assert.Equal(["玉米", "豆粕"], FeedCatalogFile.TryLoadVerified(_folder)!.Select(b => b.Profile.Name));

        // Appending a row after acceptance changes the file's bytes.
        File.WriteAllText(Path.Combine(_folder, "feed-catalog.csv"), table + "3,石粉,矿物质,99\n");
        // The changed file no longer loads.
        Assert.Null(FeedCatalogFile.TryLoadVerified(_folder));
        // After the failed load, the recorded revision reads as 0.
        Assert.Equal(0, FeedCatalogFile.ReadState(_folder).Revision);
    }
}
