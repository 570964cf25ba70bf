/*
 * Turns parsed CSV rows of feed ingredients into ingredient records and base catalog profiles,
 * checking each row against the items and farms it is given. BuildImported matches a row to an
 * existing item by number or by name, fixes its scope, number and farm, copies the row's text and
 * number columns into the profile, and then resolves any name clash. The caller passes in the base
 * and other number counters by reference so that numbers handed out continue across rows.
 * ReadBaseProfile builds a fresh base profile from a row and rejects it when the profile's own
 * Validate reports a reason. ApplyText and ApplyNumber share one rule: a missing column leaves the
 * value alone.
 */
using Microsoft.Data.Sqlite;

namespace BeefRation.Core;

public sealed partial class AppDatabase
{
	/// <summary>
	/// Builds the record for one import row without writing it anywhere, and reports through isNew
	/// whether it matched an item in existing. Any bad cell throws DomainException with a
	/// user-facing message, which stops this row. When no number is given, the new number comes
	/// from nextBase or nextOther, and that counter is then advanced.
	/// </summary>
	private static IngredientRecord BuildImported(long userId, IngredientCsvRow row,
		List<IngredientRecord> existing, List<FarmRecord> farms,
		ref long nextBase, ref long nextOther, ref bool isNew)
	{
		var name = row.Cell("原料名称");
		if (name.Length == 0) throw new DomainException("请填写原料名称。");
		var scope = ReadImportScope(row, out bool explicitScope);
		var itemNo = ReadImportNumber(row);
		// With a number, the row matches by number only; without one, it matches an existing item
		// by name, ignoring case, on the row's side of farm ownership and in the farm it names, so
		// a same-named item elsewhere is neither moved nor taken for a clash.
		var farmCell = row.Cell("农场");
		// A blank scope cell leaves explicitScope false, and then an item of any scope can match
		// by name. A farm item in that case still has to belong to the farm named in the row,
		// unless the farm cell is blank.
		var current = itemNo is long no
			? existing.FirstOrDefault(i => i.ItemNo == no)
			: existing.FirstOrDefault(i => i.Profile.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
				&& (!explicitScope || (i.Scope == IngredientScope.Farm) == (scope == IngredientScope.Farm))
				&& (i.Scope != IngredientScope.Farm || farmCell.Length == 0 || i.FarmName.Equals(farmCell, StringComparison.OrdinalIgnoreCase)));
		if (current != null && itemNo is long number && current.ItemNo != number)
			throw new DomainException($"编号 {number} 与已有原料不一致。");
		if (current != null && explicitScope && current.Scope != scope)
			throw new DomainException($"编号 {current.ItemNo} 已是{current.ScopeText}，与表中的归属不一致。");
		if (current is null && itemNo is long taken && existing.Any(i => i.ItemNo == taken))
			throw new DomainException($"编号 {taken} 已被使用。");
		// A new item starts with Pef 0.2. A matched item is rebuilt with its own id, number, scope
		// and farm, and the row's values are written to a clone of its profile.
		var record = current is null
			? new IngredientRecord { UserId = userId, Profile = new IngredientProfile { Name = name, Pef = 0.2 } }
			: new IngredientRecord {
				Id = current.Id, UserId = userId, ItemNo = current.ItemNo, Scope = current.Scope,
				FarmId = current.FarmId, FarmName = current.FarmName, Profile = current.Profile.Clone(),
			};
		isNew = current is null;
		// An explicit scope must already equal the matched item's scope, since the check above
		// throws otherwise. So the scope only really changes for new items here.
		if (explicitScope || current is null) record.Scope = current is null ? scope : current.Scope;
		// A new row with no scope cell takes its scope from the number. For example, number 12
		// makes it Base, number 305 or no number makes it User.
		if (current is null && !explicitScope) record.Scope = itemNo is long no2 && no2 <= 300 ? IngredientScope.Base : IngredientScope.User;
		if (record.Scope == IngredientScope.Base) record.IsSystem = true;
		if (itemNo is long no3)
		{
			// Base numbers must be 1 to 300, and user and farm numbers must be 301 or more. For
			// example, a farm row numbered 150 throws here.
			if (record.Scope == IngredientScope.Base && (no3 is < 1 or > 300))
				throw new DomainException("基础原料编号要在 1 到 300。");
			if (record.Scope != IngredientScope.Base && no3 < 301)
				throw new DomainException("用户原料和农场原料编号从 301 起。");
			record.ItemNo = no3;
		}
		else if (record.ItemNo <= 0)
		{
			if (record.Scope == IngredientScope.Base)
			{
				// The base counter is checked before use, so a full base range stops the row
				// instead of handing out a number past BaseNumberLimit.
				if (nextBase > BaseNumberLimit) throw new DomainException("基础原料编号已用到 300。");
				record.ItemNo = nextBase++;
			}
			else record.ItemNo = nextOther++;
		}
		// A farm item needs a farm name, except when it is an existing item that already has a
		// FarmId; a blank cell then keeps that farm. The name must match one of the given farms,
		// ignoring case, and the record takes that farm's stored spelling.
		if (record.Scope == IngredientScope.Farm)
		{
			var farmName = row.Cell("农场");
			if (farmName.Length == 0) { if (isNew || record.FarmId == null) throw new DomainException("农场原料请填写农场名称。"); }
			else
			{
				var farm = farms.FirstOrDefault(f => f.Name.Equals(farmName, StringComparison.OrdinalIgnoreCase))
					?? throw new DomainException("找不到农场“" + farmName + "”。");
				record.FarmId = farm.Id; record.FarmName = farm.Name;
			}
		}
		else if (current == null) { record.FarmId = null; record.FarmName = ""; }
		var p = record.Profile;
		p.Name = name;
		// For an existing item a blank cell keeps the old text, while for a new item it clears the
		// field. A missing column leaves the field alone in both cases.
		ApplyText(row, "原料代码", isNew, value => p.Code = value, () => p.Code = "");
		ApplyText(row, "备注", isNew, value => p.Notes = value, () => p.Notes = "");
		// Category changes only when the column exists and is filled. An unrecognised value
		// throws, and a new item without one defaults to Energy.
		if (row.HasColumn("分类") && row.Cell("分类").Length > 0)
		{
			if (!Catalogs.TryCategory(row.Cell("分类"), out var category))
				throw new DomainException("无法识别分类“" + row.Cell("分类") + "”。");
			p.Category = category;
		}
		else if (isNew) p.Category = FeedCategory.Energy;
		ApplyNumber(row, "干物质%", isNew, value => p.DmPercent = value);
		ApplyNumber(row, "粗饲料比例%", isNew, value => p.ForagePercent = value);
		ApplyNumber(row, "价格元每kg", isNew, value => p.Price = value);
		// A PAF of zero or below becomes 1, so the stored factor is never non-positive when the
		// column is filled.
		ApplyNumber(row, "PAF", isNew, value => p.Paf = value <= 0 ? 1 : value);
		ApplyNumber(row, "粗蛋白%DM", isNew, value => p.Cp = value);
		ApplyNumber(row, "粗脂肪%DM", isNew, value => p.Fat = value);
		ApplyNumber(row, "粗灰分%DM", isNew, value => p.Ash = value);
		ApplyNumber(row, "ADF%DM", isNew, value => p.Adf = value);
		ApplyNumber(row, "NDF%DM", isNew, value => p.Ndf = value);
		ApplyNumber(row, "粗饲料NDF%DM", isNew, value => p.ForageNdf = value);
		ApplyNumber(row, "淀粉%DM", isNew, value => p.Starch = value);
		ApplyNumber(row, "糖%DM", isNew, value => p.Sugar = value);
		ApplyNumber(row, "可溶性纤维%DM", isNew, value => p.SolubleFiber = value);
		ApplyNumber(row, "TDN%DM", isNew, value => p.Tdn = value);
		ApplyNumber(row, "ME", isNew, value => p.Me = value);
		ApplyNumber(row, "NEm", isNew, value => p.Nem = value);
		ApplyNumber(row, "NEg", isNew, value => p.Neg = value);
		ApplyNumber(row, "NEl", isNew, value => p.Nel = value);
		ApplyNumber(row, "eNDF%DM", isNew, value => p.ENdf = value);
		ApplyNumber(row, "eNDF占NDF%", isNew, value => p.ENdfOfNdf = value);
		ApplyNumber(row, "木质素%DM", isNew, value => p.Lignin = value);
		ApplyNumber(row, "SP%DM", isNew, value => p.SolubleCp = value);
		ApplyNumber(row, "RDP占CP%", isNew, value => p.RdpOfCp = value);
		ApplyNumber(row, "ADICP%DM", isNew, value => p.Adicp = value);
		ApplyNumber(row, "NDICP%DM", isNew, value => p.Ndicp = value);
		ApplyNumber(row, "RUP消化率%", isNew, value => p.RupDigest = value);
		ApplyNumber(row, "精氨酸%CP", isNew, value => p.ArgOfCp = value);
		ApplyNumber(row, "异亮氨酸%CP", isNew, value => p.IleOfCp = value);
		ApplyNumber(row, "亮氨酸%CP", isNew, value => p.LeuOfCp = value);
		ApplyNumber(row, "赖氨酸%CP", isNew, value => p.LysOfCp = value);
		ApplyNumber(row, "蛋氨酸%CP", isNew, value => p.MetOfCp = value);
		ApplyNumber(row, "组氨酸%CP", isNew, value => p.HisOfCp = value);
		ApplyNumber(row, "苯丙氨酸%CP", isNew, value => p.PheOfCp = value);
		ApplyNumber(row, "苏氨酸%CP", isNew, value => p.ThrOfCp = value);
		ApplyNumber(row, "色氨酸%CP", isNew, value => p.TrpOfCp = value);
		ApplyNumber(row, "胱氨酸%CP", isNew, value => p.CysOfCp = value);
		ApplyNumber(row, "缬氨酸%CP", isNew, value => p.ValOfCp = value);
		ApplyNumber(row, "可消化赖氨酸%", isNew, value => p.DigLys = value);
		ApplyNumber(row, "可消化蛋氨酸%", isNew, value => p.DigMet = value);
		ApplyNumber(row, "可消化组氨酸%", isNew, value => p.DigHis = value);
		ApplyNumber(row, "钙%DM", isNew, value => p.Ca = value);
		ApplyNumber(row, "磷%DM", isNew, value => p.P = value);
		ApplyNumber(row, "食盐%DM", isNew, value => p.Salt = value);
		ApplyNumber(row, "镁%DM", isNew, value => p.Mg = value);
		ApplyNumber(row, "钾%DM", isNew, value => p.K = value);
		ApplyNumber(row, "氯%DM", isNew, value => p.Cl = value);
		ApplyNumber(row, "钠%DM", isNew, value => p.Na = value);
		ApplyNumber(row, "硫%DM", isNew, value => p.S = value);
		ApplyNumber(row, "钴ppm", isNew, value => p.Co = value);
		ApplyNumber(row, "铜ppm", isNew, value => p.Cu = value);
		ApplyNumber(row, "碘ppm", isNew, value => p.Iodine = value);
		ApplyNumber(row, "铁ppm", isNew, value => p.Fe = value);
		ApplyNumber(row, "锰ppm", isNew, value => p.Mn = value);
		ApplyNumber(row, "锌ppm", isNew, value => p.Zn = value);
		ApplyNumber(row, "硒ppm", isNew, value => p.Se = value);
		ApplyNumber(row, "有机硒ppm", isNew, value => p.OrgSe = value);
		ApplyNumber(row, "维生素AIU每g", isNew, value => p.VitA = value);
		ApplyNumber(row, "维生素DIU每g", isNew, value => p.VitD = value);
		ApplyNumber(row, "维生素EIU每kg", isNew, value => p.VitE = value);
		ApplyNumber(row, "硫胺素mg每kg", isNew, value => p.VitB1 = value);
		ApplyNumber(row, "核黄素mg每kg", isNew, value => p.VitB2 = value);
		ApplyNumber(row, "泛酸mg每kg", isNew, value => p.Pantothenate = value);
		ApplyNumber(row, "烟酸mg每kg", isNew, value => p.Niacin = value);
		ApplyNumber(row, "胆碱mg每kg", isNew, value => p.Choline = value);
		ApplyNumber(row, "叶酸mg每kg", isNew, value => p.Folic = value);
		ApplyNumber(row, "生物素mg每kg", isNew, value => p.Biotin = value);
		ApplyNumber(row, "莫能菌素mg每kg", isNew, value => p.Monensin = value);
		ApplyNumber(row, "黄曲霉毒素B1ppb", isNew, value => p.Aflatoxin = value);
		ApplyNumber(row, "玉米赤霉烯酮ppb", isNew, value => p.Zearalenone = value);
		ApplyNumber(row, "呕吐毒素ppb", isNew, value => p.Don = value);
		ApplyNumber(row, "伏马毒素ppb", isNew, value => p.Fumonisin = value);
		ApplyNumber(row, "赭曲霉毒素ppb", isNew, value => p.Ochratoxin = value);
		ApplyNumber(row, "T2毒素ppb", isNew, value => p.T2 = value);
		// This covers new rows where the PAF column is missing or empty and nothing set it, so
		// every new item ends with a positive PAF.
		if (isNew && p.Paf <= 0) p.Paf = 1;
		// A clash counts only on the same side of farm ownership, as SameIngredientName defines
		// it. The name gets the item number appended, for example 玉米 numbered 305 becomes 玉米(305),
		// and it throws only if that renamed form also exists.
		if (existing.Any(i => i.Id != record.Id && SameIngredientName(i, record)))
		{
			var displayName = $"{p.Name}({record.ItemNo})";
			p.Name = displayName;
			if (existing.Any(i => i.Id != record.Id && SameIngredientName(i, record)))
				throw new DomainException("同名原料“" + displayName + "”已存在。");
		}
		return record;
	}

	/// <summary>
	/// Farm items clash only with farm items of the same FarmId. Base and user items clash with
	/// each other but never with farm items. Names are compared ignoring case.
	/// </summary>
	private static bool SameIngredientName(IngredientRecord other, IngredientRecord record) =>
		other.Profile.Name.Equals(record.Profile.Name, StringComparison.OrdinalIgnoreCase)
			? record.Scope == IngredientScope.Farm
				? other.Scope == IngredientScope.Farm && other.FarmId == record.FarmId
				: other.Scope != IngredientScope.Farm
			: false;

	/// <summary>
	/// A blank cell means User with explicitScope false, so callers can tell a default apart from a
	/// choice. Only the long and short Chinese words for base, user and farm are accepted; anything
	/// else throws.
	/// </summary>
	private static IngredientScope ReadImportScope(IngredientCsvRow row, out bool explicitScope)
	{
		var value = row.Cell("归属");
		explicitScope = value.Length > 0;
		if (!explicitScope) return IngredientScope.User;
		return value is "基础原料" or "基础" ? IngredientScope.Base :
			value is "用户原料" or "用户" ? IngredientScope.User :
			value is "农场原料" or "农场" ? IngredientScope.Farm :
			throw new DomainException("归属请填基础原料、用户原料或农场原料。");
	}

	/// <summary>
	/// A blank cell returns null, which means the number is to be matched by name or assigned. Text
	/// that is not an integer, or is zero or below, throws rather than being ignored.
	/// </summary>
	private static long? ReadImportNumber(IngredientCsvRow row)
	{
		var text = row.Cell("编号");
		if (text.Length == 0) return null;
		if (!long.TryParse(text, out var value) || value <= 0)
			throw new DomainException("编号要填正整数。");
		return value;
	}

		/// <summary>
		/// Used for base catalog rows and always treats the row as new, so blank text cells clear
		/// their fields. Unlike BuildImported, it trims the name and always reads the category
		/// cell, throwing when TryCategory rejects it. TypicalMicro is true for every category
		/// except Mineral, Vitamin and Additive.
		/// </summary>
		internal static IngredientProfile ReadBaseProfile(IngredientCsvRow row)
		{
			var name = row.Cell("原料名称").Trim();
			if (name.Length == 0) throw new DomainException("基础原料缺少名称。");
			if (!Catalogs.TryCategory(row.Cell("分类"), out var category))
				throw new DomainException("原料“" + name + "”的分类无法识别。");
			var profile = new IngredientProfile {
				Name = name, Category = category, DmPercent = 0, RdpOfCp = 0, Pef = 0,
				TypicalMicro = category != FeedCategory.Mineral && category != FeedCategory.Vitamin && category != FeedCategory.Additive,
			};
			ApplyText(row, "原料代码", true, value => profile.Code = value, () => profile.Code = "");
			ApplyText(row, "备注", true, value => profile.Notes = value, () => profile.Notes = "");
			// Notes that begin with the sample-row marker are dropped, so template sample text is
			// not stored as a real note.
			if (profile.Notes.StartsWith("示例行", StringComparison.Ordinal)) profile.Notes = "";
			ApplyNumber(row, "干物质%", true, value => profile.DmPercent = value);
			ApplyNumber(row, "粗饲料比例%", true, value => profile.ForagePercent = value);
			ApplyNumber(row, "价格元每kg", true, value => profile.Price = value);
			ApplyNumber(row, "PAF", true, value => profile.Paf = value <= 0 ? 1 : value);
			ApplyNumber(row, "粗蛋白%DM", true, value => profile.Cp = value);
			ApplyNumber(row, "粗脂肪%DM", true, value => profile.Fat = value);
			ApplyNumber(row, "粗灰分%DM", true, value => profile.Ash = value);
			ApplyNumber(row, "ADF%DM", true, value => profile.Adf = value);
			ApplyNumber(row, "NDF%DM", true, value => profile.Ndf = value);
			ApplyNumber(row, "粗饲料NDF%DM", true, value => profile.ForageNdf = value);
			ApplyNumber(row, "淀粉%DM", true, value => profile.Starch = value);
			ApplyNumber(row, "糖%DM", true, value => profile.Sugar = value);
			ApplyNumber(row, "可溶性纤维%DM", true, value => profile.SolubleFiber = value);
			ApplyNumber(row, "TDN%DM", true, value => profile.Tdn = value);
			ApplyNumber(row, "ME", true, value => profile.Me = value);
			ApplyNumber(row, "NEm", true, value => profile.Nem = value);
			ApplyNumber(row, "NEg", true, value => profile.Neg = value);
			ApplyNumber(row, "NEl", true, value => profile.Nel = value);
			ApplyNumber(row, "eNDF%DM", true, value => profile.ENdf = value);
			ApplyNumber(row, "eNDF占NDF%", true, value => profile.ENdfOfNdf = value);
			ApplyNumber(row, "木质素%DM", true, value => profile.Lignin = value);
			ApplyNumber(row, "SP%DM", true, value => profile.SolubleCp = value);
			ApplyNumber(row, "RDP占CP%", true, value => profile.RdpOfCp = value);
			ApplyNumber(row, "ADICP%DM", true, value => profile.Adicp = value);
			ApplyNumber(row, "NDICP%DM", true, value => profile.Ndicp = value);
			ApplyNumber(row, "RUP消化率%", true, value => profile.RupDigest = value);
			ApplyNumber(row, "精氨酸%CP", true, value => profile.ArgOfCp = value);
			ApplyNumber(row, "异亮氨酸%CP", true, value => profile.IleOfCp = value);
			ApplyNumber(row, "亮氨酸%CP", true, value => profile.LeuOfCp = value);
			ApplyNumber(row, "赖氨酸%CP", true, value => profile.LysOfCp = value);
			ApplyNumber(row, "蛋氨酸%CP", true, value => profile.MetOfCp = value);
			ApplyNumber(row, "组氨酸%CP", true, value => profile.HisOfCp = value);
			ApplyNumber(row, "苯丙氨酸%CP", true, value => profile.PheOfCp = value);
			ApplyNumber(row, "苏氨酸%CP", true, value => profile.ThrOfCp = value);
			ApplyNumber(row, "色氨酸%CP", true, value => profile.TrpOfCp = value);
			ApplyNumber(row, "胱氨酸%CP", true, value => profile.CysOfCp = value);
			ApplyNumber(row, "缬氨酸%CP", true, value => profile.ValOfCp = value);
			ApplyNumber(row, "可消化赖氨酸%", true, value => profile.DigLys = value);
			ApplyNumber(row, "可消化蛋氨酸%", true, value => profile.DigMet = value);
			ApplyNumber(row, "可消化组氨酸%", true, value => profile.DigHis = value);
			ApplyNumber(row, "钙%DM", true, value => profile.Ca = value);
			ApplyNumber(row, "磷%DM", true, value => profile.P = value);
			ApplyNumber(row, "食盐%DM", true, value => profile.Salt = value);
			ApplyNumber(row, "镁%DM", true, value => profile.Mg = value);
			ApplyNumber(row, "钾%DM", true, value => profile.K = value);
			ApplyNumber(row, "氯%DM", true, value => profile.Cl = value);
			ApplyNumber(row, "钠%DM", true, value => profile.Na = value);
			ApplyNumber(row, "硫%DM", true, value => profile.S = value);
			ApplyNumber(row, "钴ppm", true, value => profile.Co = value);
			ApplyNumber(row, "铜ppm", true, value => profile.Cu = value);
			ApplyNumber(row, "碘ppm", true, value => profile.Iodine = value);
			ApplyNumber(row, "铁ppm", true, value => profile.Fe = value);
			ApplyNumber(row, "锰ppm", true, value => profile.Mn = value);
			ApplyNumber(row, "锌ppm", true, value => profile.Zn = value);
			ApplyNumber(row, "硒ppm", true, value => profile.Se = value);
			ApplyNumber(row, "有机硒ppm", true, value => profile.OrgSe = value);
			ApplyNumber(row, "维生素AIU每g", true, value => profile.VitA = value);
			ApplyNumber(row, "维生素DIU每g", true, value => profile.VitD = value);
			ApplyNumber(row, "维生素EIU每kg", true, value => profile.VitE = value);
			ApplyNumber(row, "硫胺素mg每kg", true, value => profile.VitB1 = value);
			ApplyNumber(row, "核黄素mg每kg", true, value => profile.VitB2 = value);
			ApplyNumber(row, "泛酸mg每kg", true, value => profile.Pantothenate = value);
			ApplyNumber(row, "烟酸mg每kg", true, value => profile.Niacin = value);
			ApplyNumber(row, "胆碱mg每kg", true, value => profile.Choline = value);
			ApplyNumber(row, "叶酸mg每kg", true, value => profile.Folic = value);
			ApplyNumber(row, "生物素mg每kg", true, value => profile.Biotin = value);
			ApplyNumber(row, "莫能菌素mg每kg", true, value => profile.Monensin = value);
			ApplyNumber(row, "黄曲霉毒素B1ppb", true, value => profile.Aflatoxin = value);
			ApplyNumber(row, "玉米赤霉烯酮ppb", true, value => profile.Zearalenone = value);
			ApplyNumber(row, "呕吐毒素ppb", true, value => profile.Don = value);
			ApplyNumber(row, "伏马毒素ppb", true, value => profile.Fumonisin = value);
			ApplyNumber(row, "赭曲霉毒素ppb", true, value => profile.Ochratoxin = value);
			ApplyNumber(row, "T2毒素ppb", true, value => profile.T2 = value);
			// This is needed as well as the PAF lambda above, because a row without a PAF value
			// would otherwise keep a PAF of zero or below.
			if (profile.Paf <= 0) profile.Paf = 1;
			// Pef is worked out from eNDF as a share of NDF. For example, 45 gives 0.45 and 130 is
			// clamped to 1, while zero or no value leaves the Pef of 0 set above.
			if (profile.ENdfOfNdf > 0) profile.Pef = Math.Clamp(profile.ENdfOfNdf / 100, 0, 1);
			// Validate returns null when the profile is acceptable. Otherwise its reason is
			// prefixed with the ingredient name and thrown, so one bad row names itself.
			var reason = profile.Validate();
			if (reason is not null) throw new DomainException("原料“" + name + "”：" + reason);
			return profile;
		}

		/// <summary>
		/// Calls set for a filled cell. For an empty cell it calls clear only when isNew, so
		/// updates keep old text. It does nothing when the column is absent from the file.
		/// </summary>
		private static void ApplyText(IngredientCsvRow row, string column, bool isNew,
			Action<string> set, Action clear)
		{
			if (!row.HasColumn(column)) return;
			var value = row.Cell(column);
			if (value.Length == 0) { if (isNew) clear(); return; }
			set(value);
		}
}
