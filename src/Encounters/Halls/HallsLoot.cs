using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ItemData = ItemDrop.ItemData;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree.Encounters.Halls
{
	// The regular drops are ours too: chest roller parameterised by trial, a shared crypt
	// breakable roll, and a recomputed veins table (native vein levels don't line up with a
	// boss ladder this steep). Everything routes through LootDrops, so the relic rolls and
	// filtering treat these as normal world drops.
	public static class HallsLoot
	{
		/// <summary>
		/// Guards Hook so the KillScope and KillExtra handlers are added once; a second Game.Start
		/// would otherwise stack them and apply every bonus twice.
		/// </summary>
		static bool hooked;

		/// <summary>
		/// Coin multiplier: 1 plus the BarrowGold bonus, so a 0.4 bonus gives 1.4 times the coins.
		/// </summary>
		static float Gold(Ledger led) { return 1f + led.Get(Bonus.BarrowGold); }

		/// <summary>A reward roll for one of the crypt's own sources. node and idx identify which of
		/// them, so a re-open pays the same thing it paid the first time rather than a fresh coin.</summary>
		public static List<ItemData> Roll(HallsRun run, Source src, int node, int idx, int dealCount, Vector3 at, string extra)
		{
			Player p = Player.m_localPlayer;
			// Only the first dealCount deals count, clamped to 0..Deals.Count, so a roll replayed
			// later sees the bonuses that were in force when it was first made.
			Ledger led = new Ledger(run.Deals.Take(Mathf.Clamp(dealCount, 0, run.Deals.Count)));
			// The seed comes only from run id, source, node and index, so reopening the same
			// source repeats the same sequence of draws and pays the same items.
			System.Random rng = new System.Random(LootDrops.SeedOf(run.Id + ":" + src + ":" + node + ":" + idx));
			string eid = "halls:" + run.Id + ":" + src + ":" + node + ":" + idx;
			int level = run.Level;
			// Node 99 marks the final treasury, which has no route entry; every "here" test below
			// splits room rewards from that end reward.
			bool here = node != 99;
			Trial trial = here ? (run.Route?[node]?.Trial ?? default(Trial)) : Trial.Treasury;
			// Layer is the room's depth; the treasury uses the route's room count, falling back to
			// 5 when there is no route.
			int rooms = here ? (run.Route?[node]?.Layer ?? 1) : (run.Route?.Rooms ?? 5);
			List<ItemData> items = new List<ItemData>();

			switch (src) {
				case Source.Chests: {
					EncounterLoot.Kind kind = ChestKind(trial, idx);
					// Rarity adds the JarlLegacy bonus, 0.5 for a Gatekeeper room and 0.3 for the
					// treasury.
					float rarity = led.Get(Bonus.JarlLegacy) + (trial == Trial.Gatekeeper ? 0.5f : 0f) + (here ? 0f : 0.3f);
					// Falls back to Mixed when the picked kind can't drop for this player and
					// level, so the chest still pays something.
					if (!EncounterLoot.Available(kind, p, level)) kind = EncounterLoot.Kind.Mixed;
					LootDrops.Context ctx = EncounterLoot.Context(p, eid, at, level, led.Get(Bonus.FullCoffers), rarity, "dungeon-chest");
					// Room chests give 1 + floor(layer / 2) rolls, so layer 5 gives 3; the
					// treasury gives 4 + tier.
					int n = here ? 1 + Mathf.FloorToInt(rooms * 0.5f) : 4 + run.Tier;
					items.AddRange(EncounterLoot.Roll(kind, ctx, n, rng));
					if (trial == Trial.Hearths || !here) {
						// The treasury pays double coins compared with a Hearths room.
						ItemData coins = EncounterLoot.Coins(level, (here ? 1f : 2f) * Gold(led), rng);
						if (coins != null) items.Add(coins);
					}
					// Each bonus draws from the same rng in a fixed order; adding, removing or
					// reordering a draw changes every later result for the same seed.
					if (rng.NextDouble() < led.Get(Bonus.ForgottenArmour))
						items.AddRange(EncounterLoot.Roll(rng.NextDouble() < 0.5 ? EncounterLoot.Kind.Armour : EncounterLoot.Kind.Weapons, Plain(ctx), 1, rng));
					if (rng.NextDouble() < led.Get(Bonus.SagaLegacy))
						items.AddRange(Unique(ctx, rng));
					if (rng.NextDouble() < led.Get(Bonus.SeafarerTrail) && EncounterLoot.MapMaker != null) {
						ItemData map = EncounterLoot.MapMaker(level, run.Gate, rng);
						if (map != null) items.Add(map);
					}
					if (here && rng.NextDouble() < led.Get(Bonus.ChestRune))
						items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Currency, Plain(ctx), 1, rng));
					// Only the first treasury chest (idx 0) gets the unique and the socket, so
					// they pay out once per run rather than once per chest.
					if (!here && idx == 0) {
						if (led.Count(Bonus.TreasuryUnique) > 0) items.AddRange(Unique(ctx, rng));
						if (led.Count(Bonus.FinalSocket) > 0) {
							// The socket goes on the first item that can take one; if none can,
							// nothing is added.
							ItemData g = items.FirstOrDefault(i => i != null && ItemSockets.CanPunch(i, 'r'));
							if (g != null) ItemSockets.Add(g, 'r');
						}
					}
					break;
				}
				case Source.Breakables: {
					// Most breakables drop nothing; the halls.breakable value is the chance to
					// drop at all.
					if (rng.NextDouble() >= HallsDefs.K("halls.breakable")) break;
					LootDrops.Context ctx = EncounterLoot.Context(p, eid, at, level, led.Get(Bonus.HiddenStores), led.Get(Bonus.ForgottenWorth), "dungeon-breakable");
					// These are set again after Context was built, so a breakable ends with
					// quantity 1 + HiddenStores and rarity ForgottenWorth whatever Context stored.
					ctx.Quantity = 1f + led.Get(Bonus.HiddenStores);
					ctx.Rarity = led.Get(Bonus.ForgottenWorth);
					// Bands of one draw: under 0.45 materials, under 0.7 coins, under 0.9
					// currency, otherwise gear.
					double r = rng.NextDouble();
					if (r < 0.45)
						items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Materials, ctx, 1, rng));
					else if (r < 0.7) {
						ItemData coins = EncounterLoot.Coins(level, 0.5f * ctx.Quantity * Gold(led), rng);
						if (coins != null) items.Add(coins);
					} else if (r < 0.9)
						items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Currency, ctx, 1, rng));
					else
						items.AddRange(EncounterLoot.Roll(rng.NextDouble() < 0.5 ? EncounterLoot.Kind.Weapons : EncounterLoot.Kind.Armour, ctx, 1, rng));
					break;
				}
				case Source.Veins: {
					List<(string Prefab, int MinLevel, int Min, int Max)> ores = Ores(level);
					if (ores.Count > 0) {
						// The table is ordered shallow to deep, so the last entry left after
						// filtering is the richest ore allowed at this level.
						var deepest = ores[ores.Count - 1];
						GameObject prefab = LootDrops.ItemPrefab(deepest.Prefab);
						// Next's upper bound is exclusive, so Max + 1 makes the stack range
						// Min..Max inclusive.
						if (prefab != null) items.Add(Stack(prefab, rng.Next(deepest.Min, deepest.Max + 1)));
						if (ores.Count > 1 && rng.NextDouble() < led.Get(Bonus.DeepAlloy)) {
							// Next(Count - 1) leaves out the deepest entry, so the second stack is
							// always a shallower ore.
							var second = ores[rng.Next(ores.Count - 1)];
							GameObject twice = LootDrops.ItemPrefab(second.Prefab);
							if (twice != null) items.Add(Stack(twice, rng.Next(second.Min, second.Max + 1)));
						}
					}
					break;
				}
				case Source.Lobby: {
					LootDrops.Context ctx = EncounterLoot.Context(p, eid, at, level, 0f, 0f, "dungeon-chest");
					items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Mixed, Plain(ctx), 1, rng));
					break;
				}
			}
			// Marks the list as unfiltered so the usual drop filtering leaves these rewards alone.
			LootDrops.Unfiltered(items);
			return items;
		}

		static LootDrops.Context Plain(LootDrops.Context c)
		{
			// The ":x" suffix gives extras their own event id apart from the main roll.
			return new LootDrops.Context {
				Source = c.Source, EventId = c.EventId + ":x", Pos = c.Pos, Level = c.Level, Gate = c.Gate, Biome = c.Biome,
				Quantity = 1f, Rarity = 0f
			};
		}

		static List<ItemData> Unique(LootDrops.Context ctx, System.Random rng)
		{
			LootDrops.Reward u = LootDrops.UniqueOf(LootDrops.UniquesFor(ctx, null), rng);
			return u == null ? new List<ItemData>() : LootDrops.Materialize(ctx, new List<LootDrops.Reward> { u }, rng);
		}

		static ItemData Stack(GameObject go, int n)
		{
			ItemData it = go.GetComponent<ItemDrop>().m_itemData.Clone();
			it.m_dropPrefab = go;
			// Clamped to 1..max stack size, so a count of zero or an oversized count still makes
			// one valid stack.
			it.m_stack = Mathf.Clamp(n, 1, it.m_shared.m_maxStackSize);
			return it;
		}

		static EncounterLoot.Kind ChestKind(Trial t, int idx)
		{
			switch (t) {
				default: return EncounterLoot.Kind.Mixed;
				case Trial.Watch:
				case Trial.Gatekeeper: return idx % 2 == 0 ? EncounterLoot.Kind.Weapons : EncounterLoot.Kind.Armour;
				case Trial.Seals: return EncounterLoot.Kind.Currency;
				case Trial.Embers:
				case Trial.Rift: return EncounterLoot.Kind.Materials;
				case Trial.Hearths: return idx % 2 == 0 ? EncounterLoot.Kind.Mixed : EncounterLoot.Kind.Currency;
				case Trial.Hunt: return EncounterLoot.Kind.Accessories;
				case Trial.Treasury: return idx % 3 == 0 ? (idx % 2 == 0 ? EncounterLoot.Kind.Weapons : EncounterLoot.Kind.Armour) : idx % 3 == 1 ? EncounterLoot.Kind.Currency : EncounterLoot.Kind.Mixed;
			}
		}

		// Level ladder for veins, shallow to deep.
		static readonly (string Prefab, int MinLevel, int Min, int Max)[] OreTable = {
			("CopperOre", 19, 5, 9), ("TinOre", 19, 4, 8), ("IronScrap", 43, 4, 8), ("SilverOre", 77, 4, 8),
			("BlackMetalScrap", 97, 4, 8), ("FlametalOreNew", 181, 3, 6),
		};

		internal static List<(string Prefab, int MinLevel, int Min, int Max)> Ores(int level)
		{
			// Levels under 19 are treated as 19, so the two shallowest ores can always appear;
			// ores whose prefab isn't loaded are dropped.
			return OreTable.Where(o => o.MinLevel <= Mathf.Max(19, level) && LootDrops.ItemPrefab(o.Prefab) != null).ToList();
		}

		/// <summary>Style pick for the seam being dug into. Ores() drives what you actually mine,
		/// this just dresses the rock.</summary>
		public static string VeinLook(int level)
		{
			if (level < 19) return "MineRock_Tin";
			if (level < 43) return "MineRock_Copper";
			if (level < 181) return "MineRock_Iron";
			return "MineRock_Obsidian";
		}

		/// <summary>What's racked, item:count like a chest's pipeline minus state. Three brackets so the
		/// same prop reads differently as you go deeper.</summary>
		public static string RackItems(HallsRun run, int node, int count, System.Random rng)
		{
			List<string> parts = new List<string>();
			Player p = Player.m_localPlayer;
			int level = run.Level;
			LootDrops.Context ctx = EncounterLoot.Context(p, "halls-rack:" + run.Id + ":" + node, run.Root, level, 0f, 0f, "dungeon-rack");
			for (int i = 0; i < count; i++) {
				// The bracket is a random offset plus the slot index, so a rack spreads its slots
				// across all three brackets.
				int bracket = (i + rng.Next(3)) % 3;
				string pick = null;
				int stack = 1;
				// Core item by level: Flametal from 181, BlackCore from 130, Crystal from 77,
				// SurtlingCore from 19, none below that.
				string core = level >= 181 ? "FlametalOreNew" : level >= 130 ? "BlackCore" : level >= 77 ? "Crystal" : level >= 19 ? "SurtlingCore" : null;
				if (bracket == 0 && core != null && LootDrops.ItemPrefab(core) != null) { pick = core; stack = rng.Next(1, 3); }
				else if (bracket == 1) {
					LootDrops.Reward cur = LootDrops.CurrencyFor(ctx, rng);
					if (cur != null) { pick = cur.Prefab.name; stack = cur.Stack; }
				}
				// Any bracket that gave nothing falls through to materials, then to 10 to 29
				// coins, so every slot names an item.
				if (pick == null) {
					List<ItemData> dropped = EncounterLoot.Roll(EncounterLoot.Kind.Materials, ctx, 1, rng);
					if (dropped.Count > 0 && dropped[0].m_dropPrefab != null) { pick = dropped[0].m_dropPrefab.name; stack = dropped[0].m_stack; }
				}
				if (pick == null) { pick = "Coins"; stack = 10 + rng.Next(20); }
				parts.Add(pick + ":" + stack);
			}
			return String.Join(",", parts);
		}

		/// <summary>Parse it back. An empty or broken string is a bare rack, same as never dressed.</summary>
		public static List<(string Item, int Count)> Racks(string s)
		{
			List<(string, int)> outp = new List<(string, int)>();
			foreach (string part in (s ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
				string[] kv = part.Split(':');
				int q;
				// Entries without exactly one ':' or with a count that isn't a number are skipped
				// without an error.
				if (kv.Length == 2 && int.TryParse(kv[1], out q)) outp.Add((kv[0], q));
			}
			return outp;
		}

		/// <summary>What the rack holds, shown once. Copies of the real object with its scripts and
		/// collider stripped back, so it sits on the set looking like the thing and deals nothing. The
		/// model's own core lump goes out of view unless that core IS the item, since otherwise you
		/// would see the item and a dead core in the same hands.</summary>
		public static void DressRack(HallsProp rack, (string Item, int Count) item)
		{
			if (rack == null || rack.Body == null) return;
			// A SurtlingCore on a rack with no set is shown by the model's own core lump, so no
			// copy is spawned.
			bool core = item.Item1 == "SurtlingCore" && rack.Set == null;
			foreach (Renderer r in rack.Body.GetComponentsInChildren<Renderer>(true))
				if (!core && r.name.IndexOf("core", StringComparison.OrdinalIgnoreCase) >= 0) r.enabled = false;
			if (core) return;
			GameObject prefab = LootDrops.ItemPrefab(item.Item1);
			if (prefab == null) return;
			GameObject held = Decor.Local(prefab.name, rack.transform, Vector3.zero, Quaternion.identity, Vector3.one);
			if (held == null) return;
			held.name = "item";
			// Anchored ports sit where the rack's own model says, so a staff lies on the support instead of
			// through it. No tags: fall back to where this item always sat before the set wanted ports.
			held.transform.localPosition = rack.Set != null ? rack.Set.L.Anchor("item", new Vector3(0f, 1.15f, 0f)) : new Vector3(0f, 1.15f, 0f);
			held.transform.localRotation = Quaternion.Euler(0f, 30f, 0f);
			// Scripts are removed before bodies and colliders, so no component is left holding a
			// reference to a rigidbody that has already gone.
			foreach (MonoBehaviour mb in held.GetComponentsInChildren<MonoBehaviour>(true)) if (mb != null) UnityEngine.Object.DestroyImmediate(mb);
			foreach (Rigidbody rb in held.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
			foreach (Collider c in held.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
		}

		public static List<ItemData> RackGift(HallsRun run, int node, int idx, int dealCount)
		{
			List<ItemData> items = new List<ItemData>();
			var rk = Racks(run.Z.GetString(run.R("rk", node), ""));
			// An index outside the stored rack list gives an empty reward.
			if (idx < 0 || idx >= rk.Count) return items;
			GameObject main = LootDrops.ItemPrefab(rk[idx].Item);
			if (main != null) items.Add(Stack(main, rk[idx].Count));
			Ledger led = new Ledger(run.Deals.Take(Mathf.Clamp(dealCount, 0, run.Deals.Count)));
			System.Random rng = new System.Random(LootDrops.SeedOf(run.Id + ":rack:" + node + ":" + idx));
			foreach (KeyValuePair<string, int> gem in led.Runes) {
				// Each rune owned raises the chance by CarverGift.Per, capped at 1: with 3 runes
				// and a per value of 0.2, the chance is 0.6.
				float chance = Mathf.Min(1f, gem.Value * HallsDefs.Of(Bonus.CarverGift).Per);
				if (rng.NextDouble() >= chance) continue;
				GameObject prefab = LootDrops.ItemPrefab(gem.Key);
				if (prefab != null) items.Add(Stack(prefab, 1));
			}
			return items;
		}

		public static void Hook()
		{
			if (hooked) return;
			hooked = true;
			// Everything that buffs kill rewards elsewhere applies to kills in this crypt too.
			LootDrops.KillScope += ctx => {
				// Kills outside any run are left untouched.
				HallsRun run = ctx == null ? null : HallsRun.At(ctx.Pos);
				if (run == null) return;
				Ledger led = new Ledger(run.DealsInForce);
				ctx.Quantity += led.Get(Bonus.HunterShare);
				ctx.Rarity += led.Get(Bonus.HunterEye);
			};
			// Gifts are extras, so the kill's base list never changes shape.
			LootDrops.KillExtra += (ctx, items) => {
				HallsRun run = ctx == null ? null : HallsRun.At(ctx.Pos);
				if (run == null) return;
				Ledger led = new Ledger(run.DealsInForce);
				// The seed comes from the kill's event id, so the same kill always rolls the same
				// gifts.
				System.Random rng = new System.Random(LootDrops.SeedOf(ctx.EventId + ":halls"));
				LootDrops.Context plain = Plain(ctx);
				if (rng.NextDouble() < led.Get(Bonus.FallenArms) + led.Get(Bonus.KillGear))
					items.AddRange(EncounterLoot.Roll(rng.NextDouble() < 0.5 ? EncounterLoot.Kind.Weapons : EncounterLoot.Kind.Armour, plain, 1, rng));
				if (rng.NextDouble() < led.Get(Bonus.SagaSign))
					items.AddRange(Unique(plain, rng));
				if (rng.NextDouble() < led.Get(Bonus.FallenCoin)) {
					ItemData coins = EncounterLoot.Coins(run.Level, 0.25f * Gold(led), rng);
					if (coins != null) items.Add(coins);
				}
			};
		}

		[HarmonyPatch(typeof(Game), "Start")]
		static class OnGame { static void Postfix() { HallsLoot.Hook(); } }

		public static void Availability(HallsRun run, Player p, Offers.Ctx ctx)
		{
			int level = run.Level;
			LootDrops.Context c = EncounterLoot.Context(p, "halls-avail:" + run.Id, run.Root, level, 0f, 0f, "dungeon-chest");
			// A failing lookup counts as no uniques available and does not stop the other checks.
			try {
				ctx.Uniques = p != null && LootDrops.UniquesFor(c, null).Count > 0;
			} catch {
				ctx.Uniques = false;
			}
			ctx.Maps = EncounterLoot.MapMaker != null;
			ctx.Gear = p != null && (EncounterLoot.Available(EncounterLoot.Kind.Weapons, p, level) || EncounterLoot.Available(EncounterLoot.Kind.Armour, p, level));
			ctx.Ore = Ores(level).Count > 0;
			try {
				// A fixed seed per run and node keeps the advertised rune the same each time this
				// is called.
				LootDrops.Reward cur = LootDrops.CurrencyFor(c, new System.Random(LootDrops.SeedOf(run.Id + ":rune:" + run.Node)));
				ctx.Rune = cur?.Prefab != null ? cur.Prefab.name : null;
			} catch {
				ctx.Rune = null;
			}
		}
	}
}
