/*
 * Registers outside items, drop tables, reward types and per-creature rules into the PassiveTree
 * loot stores, and also rolls, drops, chest-fills and makes single items on request. Registration
 * writes into the static maps of PassiveTree.Loot.LootExt; the local items dictionary only
 * remembers what came through AddItem. Roll is the shared core. Context builds a seeded roll
 * context from a request, then Roll gathers rewards from the standard draw, content rows, tables
 * and named reward types before materializing them. Drop, Fill and DropFor all go through Roll,
 * while Make builds one item by its own path and never calls Roll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Selnotix.Api;

/// <summary>
/// Loot for the world: <see cref="AddItem"/> an item into a drop draw - it then drops
/// from mobs, in chests and from events with PoV's rules; <see cref="Make"/> one item
/// for the spot the mod needs it in with the catalogue's rolls.
/// </summary>
public static class Loot
{
	/// <summary>
	/// Logs the message as a warning, skipped when Log is null, and hands the same text back so
	/// callers can reuse it.
	/// </summary>
	static string Bad(string what)
	{
		PassiveTree.Plugin.Log?.LogWarning("[API] Loot: " + what);
		return what;
	}

	/// <summary>
	/// Every item given to AddItem, keyed by its item name; a later AddItem for the same name
	/// replaces the earlier entry.
	/// </summary>
	static readonly Dictionary<string, LootItem> items = new Dictionary<string, LootItem>();

	public static bool AddItem(LootItem it)
	{
		// Validation runs before anything is withdrawn, so a rejected call leaves an earlier
		// registration of the item in place.
		if (it == null || string.IsNullOrEmpty(it.Item)) { Bad("no item"); return false; }
		if (it.Weight < 0 || it.StackMin < 1 || it.StackMax < it.StackMin) { Bad(it.Item + ": the weight cannot be below zero, the stack is 1 or more and min..max"); return false; }
		foreach (string s in it.Sources ?? new List<string>())
			if (Array.IndexOf(SourceWords, s) < 0) { Bad(it.Item + ": unknown source " + s + " (known: " + string.Join(", ", SourceWords) + ")"); return false; }

		// withdrawn first: the same shape, overwriting
		PassiveTree.Loot.LootExt.NoDrop.Remove(it.Item);
		PassiveTree.Loot.LootExt.Remove(it.Item);
		// A MaxLevel of 0 or less means no upper level bound.
		int cap = it.MaxLevel > 0 ? it.MaxLevel : int.MaxValue;
		string[] where = (it.Places ?? new List<string>()).ToArray();
		switch (it.Category)
		{
			case LootCategory.Gear:
				// Gear only goes on the no-drop list when Drops is false; gear with Drops true is
				// just recorded in items.
				if (!it.Drops) PassiveTree.Loot.LootExt.NoDrop.Add(it.Item);
				break;
			case LootCategory.Currency:
				// The item's Places become the def's Sources and its Sources become Kinds; with no
				// Family, the family is "mod:" plus the item name.
				if (it.Drops) PassiveTree.Loot.LootExt.AddCurrency(new PassiveTree.Loot.LootCatalog.CurrencyDef
				{
					Id = it.Item,
					Family = string.IsNullOrEmpty(it.Family) ? "mod:" + it.Item : it.Family,
					Tier = Math.Max(1, it.Tier), MinLevel = Math.Max(0, it.MinLevel), MaxLevel = cap,
					FromLevel = Math.Max(0, it.MinLevel),
					Weight = it.Weight, StackMin = it.StackMin, StackMax = it.StackMax,
					Sources = where, Kinds = (it.Sources ?? new List<string>()).ToArray(),
					WorldKey = it.WorldKey ?? "" });
				break;
			case LootCategory.Uniques:
				if (it.Drops) PassiveTree.Loot.LootExt.AddUnique(new PassiveTree.Loot.LootCatalog.EntryDef
					{ Id = it.Item, Weight = it.Weight, MinLevel = Math.Max(0, it.MinLevel), MaxLevel = cap, Sources = where });
				break;
		}
		// The record is stored for every category, including Currency or Unique with Drops false,
		// which reach no LootExt list.
		items[it.Item] = it;
		Pov.Mark("loot");
		return true;
	}

	public static bool RemoveItem(string item)
	{
		// Only items registered through AddItem can be removed; for any other name this returns
		// false and touches nothing.
		if (item == null || !items.Remove(item)) return false;
		PassiveTree.Loot.LootExt.NoDrop.Remove(item);
		PassiveTree.Loot.LootExt.Remove(item);
		Pov.Mark("loot");
		return true;
	}

	/// <summary>what has been put in, by you or by anyone</summary>
	public static IReadOnlyCollection<string> Items => items.Keys.ToList();

	/// <summary>false when its ordinary drop is off - PoV's own draw may still hand it over</summary>
	public static bool DropsByItself(string item) =>
		!PassiveTree.Loot.LootExt.NoDrop.Contains(item) && (!items.TryGetValue(item, out LootItem it) || it.Drops);

	// ============ tables + rewards ============

	public static bool AddTable(LootTable t)
	{
		// The id must contain at least one dot, as in "my.mod.chest".
		if (t == null || string.IsNullOrEmpty(t.Id) || !t.Id.Contains(".")) { Bad("a table needs an id with your mod's name first: my.mod.chest"); return false; }
		if (t.Entries == null || t.Entries.Count == 0) { Bad(t.Id + ": no entries"); return false; }
		var table = new PassiveTree.Loot.LootExt.Table
		{
			Id = t.Id, Attempts = Mathf.Max(0, t.Attempts), Chance = Mathf.Clamp01(t.Chance),
			QuantityAttempts = t.QuantityAttempts, RarityChance = t.RarityChance
		};
		// Entries are checked in order and the first bad one aborts the call, so a table is never
		// stored half-built.
		foreach (LootEntry e in t.Entries)
		{
			// Rejects an entry that names both an item and a type, or neither: exactly one of the
			// two must be set.
			if (e == null || string.IsNullOrEmpty(e.Item) == string.IsNullOrEmpty(e.Type))
			{ Bad(t.Id + ": an entry names an item or a reward type, one of them"); return false; }
			if (!string.IsNullOrEmpty(e.Type) && !PassiveTree.Loot.LootExt.KnownType(e.Type))
			{ Bad(t.Id + ": unknown reward type " + e.Type + " (known: " + string.Join(", ", RewardTypes.ToArray()) + ")"); return false; }
			if (e.Weight < 0 || e.StackMin < 1) { Bad(t.Id + ": an entry's weight cannot be below zero and its stack is 1 or more"); return false; }
			// MaxLevel of 0 or less becomes no cap, and StackMax is raised to StackMin, so min 3
			// with max 1 becomes 3..3.
			table.Entries.Add(new PassiveTree.Loot.LootExt.Entry
			{
				Item = string.IsNullOrEmpty(e.Item) ? null : e.Item,
				Type = string.IsNullOrEmpty(e.Type) ? null : e.Type,
				Weight = e.Weight, MinLevel = Math.Max(0, e.MinLevel),
				MaxLevel = e.MaxLevel > 0 ? e.MaxLevel : int.MaxValue,
				StackMin = e.StackMin, StackMax = Math.Max(e.StackMin, e.StackMax)
			});
		}
		foreach (string c in t.Creatures ?? new List<string>()) table.Creatures.Add(c);
		foreach (string c in t.Chests ?? new List<string>()) table.Chests.Add(c);
		// An existing table with the same id is replaced outright.
		PassiveTree.Loot.LootExt.Tables[t.Id] = table;
		Pov.Mark("loot");
		return true;
	}

	public static bool RemoveTable(string id)
	{
		return id != null && PassiveTree.Loot.LootExt.Tables.Remove(id);
	}

	public static IReadOnlyCollection<string> Tables => PassiveTree.Loot.LootExt.Tables.Keys.ToList();

	/// <summary>what a reward can be named - the plugin's own types and yours</summary>
	public static IReadOnlyList<string> RewardTypes =>
		PassiveTree.Loot.LootExt.OwnTypes.Concat(PassiveTree.Loot.LootExt.Types.Keys).ToList();

	/// <summary>a name for a reward type your table makes, so a request can ask for it</summary>
	public static bool AddRewardType(string type, string table, string name = null)
	{
		if (!string.IsNullOrEmpty(name) && type != null) PassiveTree.Loot.LootExt.TypeNames[type] = name;
		// The type needs a dot and must not be one of the plugin's own types, so "my.mod.relics"
		// passes and a bare built-in name fails.
		if (string.IsNullOrEmpty(type) || !type.Contains(".") || Array.IndexOf(PassiveTree.Loot.LootExt.OwnTypes, type) >= 0)
		{ Bad("a reward type needs a name with your mod's name first: my.mod.relics"); return false; }
		// The table must already be added, so AddTable has to be called before AddRewardType.
		if (table == null || !PassiveTree.Loot.LootExt.Tables.ContainsKey(table)) { Bad(type + ": unknown table " + table + " (add it first)"); return false; }
		PassiveTree.Loot.LootExt.Types[type] = table;
		Pov.Mark("loot");
		return true;
	}

	/// <summary>
	/// The drop rules of one creature prefab. Null takes them away.
	/// </summary>
	public static bool SetCreatureLoot(string prefab, CreatureLoot rules)
	{
		if (string.IsNullOrEmpty(prefab)) { Bad("no creature prefab"); return false; }
		// A null rules object removes any stored rules and reports success even when none existed.
		if (rules == null) { PassiveTree.Loot.LootExt.Rules.Remove(prefab); return true; }
		// Searches only the first three source words (creature, elite, boss), so chest sources are
		// refused here.
		if (rules.Source != null && Array.IndexOf(SourceWords, rules.Source, 0, 3) < 0)
		{ Bad(prefab + ": Source must be creature, elite or boss"); return false; }
		// Custom is wrapped so it receives a LootRoll built by Facts. That roll's Items is the
		// same list the drop uses, so edits made in the callback change the drop itself.
		Action<LootRoll> custom = rules.Custom;
		PassiveTree.Loot.LootExt.Rules[prefab] = new PassiveTree.Loot.LootExt.Rule
		{
			Standard = rules.Standard, Source = rules.Source,
			Quantity = rules.IncreasedQuantity, Rarity = rules.IncreasedRarity,
			Level = Math.Max(0, rules.Level), NoGear = rules.NoGear,
			Tables = new List<string>(rules.Tables ?? new List<string>()),
			Extra = custom == null ? null : new Action<PassiveTree.Loot.LootDrops.Context, List<ItemDrop.ItemData>>((c, list) => custom(Facts(c, list)))
		};
		Pov.Mark("loot");
		return true;
	}

	public static bool HasCreatureLoot(string prefab) => prefab != null && PassiveTree.Loot.LootExt.Rules.ContainsKey(prefab);

	/// <summary>
	/// Copies the context's facts into a LootRoll. Player is taken from the context's Gate, and
	/// Items is the live list, not a copy.
	/// </summary>
	static LootRoll Facts(PassiveTree.Loot.LootDrops.Context ctx, List<ItemDrop.ItemData> list) => new LootRoll
	{
		Source = ctx.Source, Creature = ctx.Creature, Position = ctx.Pos,
		Level = ctx.Level, Stars = ctx.Stars, Quantity = ctx.Quantity, Rarity = ctx.Rarity,
		Player = ctx.Gate, Items = list
	};

	/// <summary>
	/// Draw a set of loot for any place or purpose - a chest, a dungeon, a quest, an event
	/// or a kill - with PoV's own rolls: items from the drop pools and its tables, the
	/// chosen rewards, the numbers bent to the spot and to the player.
	/// </summary>
	public static List<ItemDrop.ItemData> Roll(LootRequest request)
	{
		// Stays empty when Context refuses the request (null request, loot off, no player or an
		// unknown source), so callers always get a list.
		var items = new List<ItemDrop.ItemData>();
		PassiveTree.Loot.LootDrops.Context ctx = Context(request, out System.Random rng);
		if (ctx == null) return items;
		try
		{
			// the rows in play here
			var mods = new PassiveTree.ContentRules.Sums();
			// Zone rows for the position are added only when the request asks for them. Content
			// and tag rows are always added, and player bonuses are scoped in only when
			// PlayerBonuses is set.
			if (request.Zones) mods.Add(PassiveTree.ContentRules.At(ctx.Pos, null, null));
			mods.Add(Content.Sums(request.Content, request.ContentId));
			mods.Add(PassiveTree.ContentRules.Parse(request.ContentTag));
			PassiveTree.ContentRules.Sums sums = PassiveTree.ContentRules.Scope(ctx, mods, request.PlayerBonuses ? ctx.Gate : null);

			// what the spot always gives: the draw, then the owner's tables for it
			var rewards = request.Standard ? PassiveTree.Loot.LootDrops.Roll(ctx, rng) : new List<PassiveTree.Loot.LootDrops.Reward>();
			PassiveTree.Loot.LootExt.Bound(ctx, rng, rewards, null);
			PassiveTree.ContentRules.Extras(ctx, sums, rng, rewards);

			// An id that is not a registered table is handed to EventRewards instead, so built-in
			// event ids work here too.
			foreach (string tid in request.Tables ?? new List<string>())
				if (PassiveTree.Loot.LootExt.Tables.TryGetValue(tid, out PassiveTree.Loot.LootExt.Table table))
					PassiveTree.Loot.LootExt.RollTable(table, ctx, rng, rewards);
				else
					rewards.AddRange(PassiveTree.Loot.LootDrops.EventRewards(tid, ctx, rng));

			// the rewards it picked for the spot: type name -> times
			foreach (KeyValuePair<string, int> want in request.Rewards ?? new List<KeyValuePair<string, int>>())
			{
				if (!PassiveTree.Loot.LootExt.KnownType(want.Key)) { Bad("unknown reward type " + want.Key); continue; }
				// Coins come as a single reward whose stack is the asked count, so "coins" with
				// 250 gives one stack of 250, not 250 rolls.
				if (want.Key == "coins")
				{
					PassiveTree.Loot.LootDrops.Reward c = PassiveTree.Loot.LootExt.OfType("coins", ctx, rng);
					if (c != null && want.Value > 0) { c.Stack = want.Value; rewards.Add(c); }
					continue;
				}
				// Each other type is rolled once per asked time, with the count capped at 256 per
				// entry; a failed roll adds nothing.
				for (int i = 0; i < want.Value && i < 256; i++)
				{
					PassiveTree.Loot.LootDrops.Reward r = PassiveTree.Loot.LootExt.OfType(want.Key, ctx, rng);
					if (r != null) rewards.Add(r);
				}
			}

			// Turns the gathered rewards into item instances using the same context and generator.
			items = PassiveTree.Loot.LootDrops.Materialize(ctx, rewards, rng);
			PassiveTree.Loot.LootDrops.Unfiltered(items);
		}
		catch (Exception e) { PassiveTree.Guard.Report("loot: a mod's roll", e); }
		// After an exception, the list holds whatever had been materialized before it, often
		// nothing.
		return items;
	}

	/// <summary>Roll and throw it all down at the request's position, or in front of the
	/// player.</summary>
	public static List<ItemDrop.ItemData> Drop(LootRequest request)
	{
		List<ItemDrop.ItemData> items = Roll(request);
		if (items.Count == 0) return items;
		// With no player on the request, the local player is used both for the fallback position
		// and inside Roll.
		Player player = request != null ? request.Player : null;
		if (player == null) player = Player.m_localPlayer;
		Vector3 here = (request != null ? request.Position : null)
			?? (player != null ? player.transform.position + player.transform.forward : Vector3.zero);
		PassiveTree.Loot.LootDrops.SpawnFresh(here, items);
		return items;
	}

	/// <summary>
	/// Put a roll into a chest. Whatever does not fit comes down at the chest.
	/// </summary>
	public static List<ItemDrop.ItemData> Fill(Container chest, LootRequest request)
	{
		if (chest == null) return new List<ItemDrop.ItemData>();
		// A request without a position is given the chest's position, which changes the caller's
		// request object.
		if (request != null && request.Position == null) request.Position = chest.transform.position;
		List<ItemDrop.ItemData> items = Roll(request);
		Inventory inv = chest.GetInventory();
		foreach (ItemDrop.ItemData item in items)
		{
			PassiveTree.Identify.Birth(item);
			// Items go into the chest's inventory; anything that does not fit, or every item when
			// there is no inventory, drops one unit above the chest.
			if (inv == null || !inv.AddItem(item)) ItemDrop.DropItem(item, item.m_stack, chest.transform.position + Vector3.up, Quaternion.identity);
		}
		// The chest is saved only when something was rolled.
		if (items.Count > 0) chest.Save();
		return items;
	}

	/// <summary>The drops of a creature with PoV's own rules for the place, its level, its
	/// upgrades and the player - as if it had died beside that player.</summary>
	public static List<ItemDrop.ItemData> DropFor(Character creature, Player player = null)
	{
		if (creature == null) return new List<ItemDrop.ItemData>();
		int stars = PassiveTree.CreatureStars.Of(creature);
		// Source is boss for a real boss, elite when it has stars, and creature otherwise. The id
		// comes from the creature's ZDO uid, or its instance id when there is none, so the seed is
		// tied to that one creature.
		return Drop(new LootRequest
		{
			Source = PassiveTree.CreatureStars.RealBoss(creature) ? "boss" : (stars > 0 ? "elite" : "creature"),
			Position = creature.transform.position,
			Level = PassiveTree.CreatureLevels.Combat(creature),
			Stars = stars, Zones = false,
			ContentTag = PassiveTree.ContentRules.LootTag(creature),
			Id = "api-kill:" + (creature.m_nview?.GetZDO()?.m_uid.ToString() ?? creature.GetInstanceID().ToString()),
			Creature = Utils.GetPrefabName(creature.gameObject),
			Player = player
		});
	}

	/// <summary>Make an item for the spot the mod needs it in: catalogue affixes rolled
	/// with the catalogue's rolls (or pinned to a tier or a fixed roll), rarity from its
	/// own roll or given, the player's modifiers, quest/map/shrine as birth.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static ItemDrop.ItemData Make(ItemSpec spec) => Make(spec, out _, ApiTiers.Old(Assembly.GetCallingAssembly()));

	/// <summary>Make an item and say why it came out empty, if it did.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static ItemDrop.ItemData Make(ItemSpec spec, out string why) => Make(spec, out why, ApiTiers.Old(Assembly.GetCallingAssembly()));

	/// <summary>
	/// Wraps MakeItem so any failure reaches the caller as null plus a reason, and an exception's
	/// message becomes the reason. The public overloads are marked NoInlining so
	/// Assembly.GetCallingAssembly sees the outside caller and not this assembly.
	/// </summary>
	static ItemDrop.ItemData Make(ItemSpec spec, out string why, bool oldTiers)
	{
		why = null;
		try
		{
			ItemDrop.ItemData item = MakeItem(spec, out why, oldTiers);
			if (item == null) Bad("Make " + (spec?.Item ?? spec?.Type) + ": " + why);
			else Pov.Mark("loot");
			return item;
		}
		catch (Exception e) { PassiveTree.Guard.Report("loot: an item made for a mod", e); why = e.Message; return null; }
	}

	static ItemDrop.ItemData MakeItem(ItemSpec q, out string why, bool oldTiers)
	{
		why = null;
		// Exactly one of Item or Type must be set, just as for table entries.
		if (q == null || string.IsNullOrEmpty(q.Item) == string.IsNullOrEmpty(q.Type))
		{ why = "name an item or a reward type, one of them"; return null; }
		if (PassiveTree.Loot.LootSystem.Disabled) { why = "PoV's loot is off in this world"; return null; }

		Player player = q.Player ?? Player.m_localPlayer;
		Vector3 pos = q.Position ?? (player != null ? player.transform.position : Vector3.zero);
		// A Level of 0 or less falls back to the biome level at the position.
		int level = q.Level > 0 ? q.Level : LevelAt(pos);
		// With an Id, the seed comes from SeedOf of "make:" plus the Id; without one, a fresh
		// GUID's hash is used.
		var rng = new System.Random(q.Id != null
			? PassiveTree.Loot.LootDrops.SeedOf("make:" + q.Id) : Guid.NewGuid().GetHashCode());
		PassiveTree.Loot.LootCatalog.Ensure();

		// which item: the named one, or one the suiting rewards would have handed over
		GameObject prefab = null;
		if (q.Item != null)
		{
			prefab = PassiveTree.Loot.LootDrops.ItemPrefab(q.Item);
			if (prefab == null) { why = "no item " + q.Item; return null; }
		}
		else
		{
			if (!PassiveTree.Loot.LootExt.KnownType(q.Type)) { why = "unknown reward type " + q.Type; return null; }
			// A Type is resolved by rolling that reward type once in a plain creature context at
			// quantity 1, with the request's rarity bonus.
			var ctx = new PassiveTree.Loot.LootDrops.Context
				{ Source = "creature", EventId = "make", Pos = pos, Level = level, Gate = player,
				  Biome = Heightmap.FindBiome(pos).ToString(), Quantity = 1f, Rarity = q.IncreasedRarity };
			prefab = PassiveTree.Loot.LootExt.OfType(q.Type, ctx, rng)?.Prefab;
			if (prefab == null) { why = "nothing of the type " + q.Type + " is open at level " + level + " for this player"; return null; }
		}
		ItemDrop drop = prefab.GetComponent<ItemDrop>();
		if (drop == null) { why = prefab.name + " is not an item"; return null; }

		ItemDrop.ItemData item = drop.m_itemData.Clone();
		item.m_dropPrefab = prefab;
		// The stack is clamped to 1..max stack, so a Stack of 0 becomes 1 and 500 on a 100-stack
		// item becomes 100.
		item.m_stack = Mathf.Clamp(q.Stack, 1, Mathf.Max(1, item.m_shared.m_maxStackSize));
		PassiveTree.Implicits.Roll(item, rng, true);
		item.m_quality = Mathf.Clamp(q.Quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
		item.m_durability = item.GetMaxDurability();
		item.m_worldLevel = (byte)Game.m_worldLevel;
		// Gives the item a dictionary made here, empty or seeded with the existing entries, before
		// the writes below and the Data copy at the end.
		item.m_customData = item.m_customData == null
			? new Dictionary<string, string>() : new Dictionary<string, string>(item.m_customData);

		// a gem starts at rank 1 unless a rank is named
		PassiveTree.Gems.GemDef gem = PassiveTree.Gems.GemItems.DefOf(item);
		// A GemLevel of 0 gives rank 1; a GemLevel above TopRank is clamped, so 9 with a top rank
		// of 5 becomes 5.
		if (gem != null) item.m_quality = q.GemLevel > 0 ? Mathf.Clamp(q.GemLevel, 1, gem.TopRank) : 1;
		// an uncut stone: the named rank, or the one its drop gives it
		else if (PassiveTree.Gems.GemItems.IsUncut(item))
		{
			// A named rank for an uncut stone is clamped to 1..5; with none, OnDropped sets it
			// from the level.
			if (q.GemLevel > 0) item.m_quality = Mathf.Clamp(q.GemLevel, 1, 5);
			else PassiveTree.Gems.GemItems.OnDropped(item, level);
		}

		// its place: a catalogued unique is unique, a jewel (ordinary or mirror
		// vow) refines its own way, any other item can be given a rarity
		bool unique = PassiveTree.LootAffixes.HasUnique(prefab.name) || PassiveTree.Jewels.Find(prefab.name)?.Rarity == PassiveTree.ItemRarity.Unique;
		bool gear = PassiveTree.Rarity.CanHave(item) && !PassiveTree.Jewels.IsSpecial(item) && !PassiveTree.Runes.IsCurrency(item);
		// Sockets below zero means leave sockets to the roll (see the socket step), so any value
		// of 0 or more counts as shaping the item.
		bool shaped = q.Rarity != MakeRarity.Roll || q.Affixes.Count > 0 || q.Sockets >= 0 || q.Corrupted;
		// Mirror vows are checked before uniques, so a prefab that is both takes this branch.
		if (PassiveTree.Jewels.IsMirrorVow(prefab.name))
		{
			// Only Roll or Magic are accepted here, and Sockets 0 is allowed because only a
			// positive count is refused.
			if ((q.Rarity != MakeRarity.Roll && q.Rarity != MakeRarity.Magic) || q.Affixes.Count > 0 || q.Sockets > 0 || q.Corrupted)
			{ why = prefab.name + " is a fixed magic jewel with its own affixes"; return null; }
			PassiveTree.Loot.UniqueLevel.Set(item, level);
			PassiveTree.LootAffixes.EnsureRolled(item, false);
		}
		else if (unique)
		{
			// A unique may ask for Roll or Unique rarity only, and takes no affix picks; it still
			// accepts sockets and corruption.
			if (q.Rarity != MakeRarity.Roll && q.Rarity != MakeRarity.Unique)
			{ why = prefab.name + " is a unique: its rarity cannot be " + q.Rarity; return null; }
			if (q.Affixes.Count > 0) { why = prefab.name + " is a unique: its rows are its own"; return null; }
			PassiveTree.Rarity.Set(item, PassiveTree.ItemRarity.Unique);
			PassiveTree.LootAffixes.EnsureRolled(item, false);
			PassiveTree.Loot.UniqueLevel.Set(item, level);
		}
		else if (gear)
		{
			// Unique rarity on a non-unique prefab is refused before any affix is looked up.
			if (q.Rarity == MakeRarity.Unique) { why = prefab.name + " is not a unique item (name a unique's own prefab, or Type = \"unique\")"; return null; }

			// the picked affixes, each checked against the item
			var picks = new List<KeyValuePair<PassiveTree.Loot.LootCatalog.AffixDef, PassiveTree.Loot.LootCatalog.TierDef>>();
			foreach (AffixPick p in q.Affixes)
			{
				PassiveTree.Loot.LootCatalog.AffixDef def = p != null && p.Id != null ? PassiveTree.Loot.LootCatalog.Find(p.Id) : null;
				if (def == null) { why = "unknown affix " + p?.Id; return null; }
				// The fit check uses the higher of the item level and the affix's minimum, so at
				// level 10 an affix with MinLevel 30 is checked as level 30 and is not refused for
				// level.
				if (!def.Fits(PassiveTree.Loot.ItemTags.Of(item), Mathf.Max(level, def.MinLevel)))
				{ why = "the affix " + p.Id + " cannot roll on " + prefab.name; return null; }
				PassiveTree.Loot.LootCatalog.TierDef tier = null;
				// A pick with no tier leaves its tier null for GenerateWith to choose; a named
				// tier must exist on the affix.
				string want = ApiTiers.ItemIn(p.Tier, oldTiers);
				if (!string.IsNullOrEmpty(want))
				{
					tier = def.Tiers.Find(t => t.Id == want);
					if (tier == null) { why = "the affix " + p.Id + " has no tier " + p.Tier; return null; }
				}
				picks.Add(new KeyValuePair<PassiveTree.Loot.LootCatalog.AffixDef, PassiveTree.Loot.LootCatalog.TierDef>(def, tier));
			}

			PassiveTree.ItemRarity rarity;
			// Common maps to 0 and Magic to 1, and anything else to 2; Unique was already refused
			// above, so 2 means Rare.
			if (q.Rarity != MakeRarity.Roll) rarity = (PassiveTree.ItemRarity)(
				q.Rarity == MakeRarity.Common ? 0 : q.Rarity == MakeRarity.Magic ? 1 : 2);
			// a jewel may be white - its own weight, where any other item without a
			// picked rarity is magic at least
			else
			{
				rarity = PassiveTree.Jewels.Is(item)
					? PassiveTree.Loot.LootRoller.RollRarity(rng, level, q.IncreasedRarity,
						Mathf.Max(0f, PassiveTree.Tunables.Of("loot.white-jewel-weight")))
					: PassiveTree.Loot.LootRoller.RollMagicPlus(rng, level, q.IncreasedRarity);
				// picks raise it: any pick makes it magic, more than one prefix or
				// suffix makes it rare
				int pre = picks.Count(f => f.Key.Place == PassiveTree.Loot.LootCatalog.Place.Prefix);
				int suf = picks.Count - pre;
				// For example, one prefix and one suffix lift a common roll to magic, while two
				// prefixes or two suffixes make it rare whatever was rolled.
				if (picks.Count > 0 && (int)rarity < (int)PassiveTree.ItemRarity.Magic) rarity = PassiveTree.ItemRarity.Magic;
				if (pre > 1 || suf > 1) rarity = PassiveTree.ItemRarity.Rare;
			}

			// Only an asked-for Common can reach this with picks, since a rolled rarity was
			// already lifted by them.
			if (rarity == PassiveTree.ItemRarity.Common && picks.Count > 0) { why = "a common item has no affixes"; return null; }
			// GenerateWith fills in the reason itself when it fails.
			if (!PassiveTree.Loot.LootRoller.GenerateWith(item, level, rarity, picks, q.Fill,
					q.IncreasedRarity, rng, "api", out why)) return null;

			// a jewel keeps the level it was made at
			if (PassiveTree.Jewels.Is(item)) PassiveTree.Loot.UniqueLevel.Set(item, level);
			// Sockets below zero rolls them; 0 leaves the item as generated; a positive count is
			// set and refused on items that cannot take sockets.
			if (q.Sockets < 0) PassiveTree.Loot.ItemSockets.Roll(item, rng);
			else if (q.Sockets > 0 && !PassiveTree.Loot.ItemSockets.SetRunic(item, q.Sockets))
			{ why = prefab.name + " cannot have sockets"; return null; }
		}
		else if (shaped)
		{
			// Items with no rarity are made plainly, and any shaping on them is refused instead of
			// being ignored.
			why = prefab.name + " has no rarity, affixes or sockets: it is made as it is - leave them out";
			return null;
		}

		// corrupted on request, on any item that can have a rarity
		if (q.Corrupted && PassiveTree.Rarity.CanHave(item))
		{
			PassiveTree.ItemCorruption.Corrupt(item, rng, false, false);
			PassiveTree.ItemCorruption.Set(item);
		}

		// Birth runs before the caller's Data is copied in, so Data keys are written last and
		// overwrite any key of the same name.
		PassiveTree.Identify.Birth(item);
		if (q.Data != null) foreach (var pair in q.Data) item.m_customData[pair.Key] = pair.Value;
		return item;
	}

	/// <summary>Put finished items down in the world.</summary>
	public static void DropItems(Vector3 position, params ItemDrop.ItemData[] items)
	{
		// Null entries are dropped, and nothing is spawned when none are left.
		List<ItemDrop.ItemData> real = (items ?? new ItemDrop.ItemData[0]).Where(i => i != null).ToList();
		if (real.Count > 0) PassiveTree.Loot.LootDrops.SpawnFresh(position, real);
	}

	/// <summary>Put finished items in a player's inventory, dropping what does not fit at them.</summary>
	public static void Give(Player player, params ItemDrop.ItemData[] items)
	{
		Player target = player ?? Player.m_localPlayer;
		if (target == null) return;
		foreach (ItemDrop.ItemData item in items ?? new ItemDrop.ItemData[0])
		{
			if (item == null) continue;
			PassiveTree.Identify.Birth(item);
			// Items that do not fit fall in front of the player, one unit up.
			if (!target.GetInventory().AddItem(item))
				ItemDrop.DropItem(item, item.m_stack, target.transform.position + target.transform.forward + Vector3.up, Quaternion.identity);
		}
	}

	/// <summary>The level a place stands for - from its biome.</summary>
	public static int LevelAt(Vector3 position) => PassiveTree.BiomeLevels.Of(Heightmap.FindBiome(position));

	/// <summary>
	/// The order matters: SetCreatureLoot accepts only the first three words as creature sources.
	/// </summary>
	static readonly string[] SourceWords = { "creature", "elite", "boss", "chest", "dungeon-chest" };

	/// <summary>
	/// The roll that goes with a request: the same stars, zone, level and bent numbers a
	/// kill/chest/dungeon roll has. Null when the loot system is off here.
	/// </summary>
	static PassiveTree.Loot.LootDrops.Context Context(LootRequest q, out System.Random rng)
	{
		rng = null;
		if (q == null || PassiveTree.Loot.LootSystem.Disabled) return null;
		Player player = q.Player ?? Player.m_localPlayer;
		// Without a player, whether given or local, there is no roll at all.
		if (player == null) return null;
		if (Array.IndexOf(SourceWords, q.Source ?? "") < 0)
		{ Bad("unknown source " + q.Source + " (known: " + string.Join(", ", SourceWords) + ")"); return null; }

		Vector3 pos = q.Position ?? player.transform.position;
		Heightmap.Biome biome = Heightmap.FindBiome(pos);
		int level = q.Level > 0 ? q.Level : PassiveTree.BiomeLevels.Of(biome);
		// With no Id, a new GUID-based id is made, so each such call seeds differently.
		string id = q.Id ?? ("api:" + Guid.NewGuid().ToString("N"));
		bool box = q.Source == "chest" || q.Source == "dungeon-chest";
		PassiveTree.Loot.LootDrops.Context ctx;
		// Without player bonuses, or for a player who is not local, the context is built from the
		// request alone. Quantity is then 1 plus the loot stars times QuantityPerStar times the
		// gear scale, which is 1 for bosses and StarScale otherwise.
		if (!q.PlayerBonuses || player != Player.m_localPlayer)
		{
			int stars = PassiveTree.CreatureStars.LootStars(q.Stars);
			float gear = q.Source == "boss" ? 1f : PassiveTree.Loot.LootDifficulty.StarScale;
			ctx = new PassiveTree.Loot.LootDrops.Context
			{
				Source = q.Source, EventId = id, Pos = pos, Level = level, Stars = q.Stars,
				Boss = q.Source == "boss", Creature = q.Creature, Gate = player, Biome = biome.ToString(),
				Quantity = 1f + stars * PassiveTree.Loot.LootCatalog.QuantityPerStar * gear,
				Rarity = stars * PassiveTree.Loot.LootCatalog.RarityPerStar * gear
			};
		}
		else if (box)
		{
			// A chest context takes the request's level and raw stars after it is built.
			ctx = PassiveTree.Loot.LootDrops.ChestContext(player, q.Source == "dungeon-chest", biome, pos, id);
			ctx.Level = level;
			ctx.Stars = q.Stars;
		}
		else ctx = PassiveTree.Loot.LootDrops.KillContext(player, q.Source, id, pos, biome, level,
			q.Stars, q.Creature, 0f, false, false, false);

		// These request fields override whatever the chosen context builder set.
		ctx.Chest = q.Chest;
		ctx.Creature = q.Creature;
		ctx.Corrupted = q.Corrupted;
		ctx.NoGear = q.NoGear;

		// the request's own bonuses on top; the quantity not below zero
		ctx.Quantity = Mathf.Max(0f, ctx.Quantity + q.IncreasedQuantity);
		ctx.Rarity += q.IncreasedRarity;

		// The generator is seeded through SeedOf from the id, so the id, given or generated, is
		// what the roll's randomness depends on.
		rng = new System.Random(PassiveTree.Loot.LootDrops.SeedOf(id));
		return ctx;
	}
}
