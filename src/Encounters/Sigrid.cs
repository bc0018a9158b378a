/*
 * Runs a travelling trader that rolls one shared stock per stop and sells it row by row to nearby
 * players. RollStock or Restock writes the goods, prices and sold marks as three strings on the
 * trader's ZDO, and ReadStock, ReadPrices and ReadSold decode them the same way for the window,
 * the buy checks and the owner. A purchase is a two-step handshake: Buy asks the ZDO owner,
 * through EncounterDesk, to reserve a row, Serve marks it "r<id>" there, and the reply triggers
 * Complete, which takes the coins and item locally and then sends BuyAck (marking "d<id>") or
 * BuyCancel (clearing the mark). Each instance builds its own model, lanterns and collider in
 * Awake and follows the shared Here/Leaving state in a quarter-second Tick. Two Harmony postfixes
 * register the network prefab on every scene load and attach the visit scheduler and sale desk
 * when a game starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters
{
    /// <summary>
    /// Sigrid Far-Road, a travelling trader who stops near the players and sells a stock rolled
    /// once and stored on her ZDO, so every peer sees the same goods and a sold row is gone for
    /// everyone. She sells gear, currency, materials and a treasure map. Every price is an admin
    /// knob or a catalog entry.
    /// </summary>
    public class Sigrid : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Computed once from PrefabId; PrefabId is a const, so it already has its value here even
        /// though it is declared on the next line.
        /// </summary>
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(PrefabId);
        public const string PrefabId = "PoV_Sigrid";
        /// <summary>
        /// Encounter state values: Tick, Interact and hover compare Encounter.State against them,
        /// and Serve reads "pt.enc.state" with Here as the default, so a ZDO without the key counts
        /// as present.
        /// </summary>
        public const int Here = 0, Leaving = 1;
        /// <summary>
        /// The three stock keys hold a base64 inventory package, a comma-separated price list and a
        /// comma-separated list of sold marks, all indexed by the same row number 0..Slots-1.
        /// </summary>
        internal const string StockKey = "pt.sig.stock";
        internal const string PriceKey = "pt.sig.price";
        internal const string SoldKey = "pt.sig.sold";
        internal const string ArriveKey = "pt.sig.arrive";
        internal const string OwnersKey = "pt.sig.owners";
        internal const string BaseKey = "pt.sig.base";
        internal const string BasePosKey = "pt.sig.basepos";
        internal const string VisitKey = "pov_sig_visit";
        internal const string DayKey = "pov_sig_day";
        internal const string WaitKey = "pov_sig_wait";
        internal const string OwedKey = "pov_sig_owed";
        internal const string SerialKey = "pov_sig_serial";

        /// <summary>The stock size: three gear draws, three currency items, two material stacks
        /// and the treasure map.</summary>
        public const int Slots = 9;

        /// <summary>
        /// Model names tried in order in Awake; the first one Decor.Local returns is used and the
        /// rest are skipped.
        /// </summary>
        private static readonly string[] Models = { "Hildir", "Haldor" };

        /// <summary>
        /// Shared by every instance: the hidden template built by RegisterPrefab and the inactive
        /// root it sits under, both kept across scene loads.
        /// </summary>
        private static GameObject prefab;
        private static Transform shelf;

        #region the admin-tunable knobs

        /// <summary>Sigrid's admin knobs: visit rhythm, where she stops and what her goods cost.</summary>
        internal static readonly Tunables.Knob[] Knobs =
        {
            new Tunables.Knob("sigrid.on", Stat.ItemQuantityPct, "Sigrid: on (1) or off (0)", 1f, false, ""),
            new Tunables.Knob("sigrid.pause-days", Stat.ItemQuantityPct, "Sigrid: in-game days of pause before the first visit and after each", 5f, false, "days"),
            new Tunables.Knob("sigrid.chance", Stat.ItemQuantityPct, "Sigrid: chance of a visit each day after the pause", 0.25f, true, ""),
            new Tunables.Knob("sigrid.stay-days", Stat.ItemQuantityPct, "Sigrid: she leaves this many in-game days after the day she came", 1f, false, "days"),
            new Tunables.Knob("sigrid.discover", Stat.ItemQuantityPct, "Sigrid: discovery distance for players who do not live at the base", 300f, false, "m"),
            new Tunables.Knob("sigrid.min", Stat.ItemQuantityPct, "Sigrid: nearest stop from the base", 30f, false, "m"),
            new Tunables.Knob("sigrid.max", Stat.ItemQuantityPct, "Sigrid: farthest stop from the base", 60f, false, "m"),
            new Tunables.Knob("sigrid.bed-merge", Stat.ItemQuantityPct, "Bases: beds this close together are one base", 40f, false, "m"),
            new Tunables.Knob("sigrid.active-days", Stat.ItemQuantityPct, "Bases: a base is active while a sleeper was here within these days", 3f, false, "days"),
            new Tunables.Knob("sigrid.price-gear", Stat.ItemQuantityPct, "Sigrid: price of a magic item at level 0 (rare x2.5, legendary x6)", 90f, false, "coins"),
            new Tunables.Knob("sigrid.price-rune", Stat.ItemQuantityPct, "Sigrid: price of one rune or currency item at level 0", 30f, false, "coins"),
            new Tunables.Knob("sigrid.price-res", Stat.ItemQuantityPct, "Sigrid: price of one unit of a material without a price of its own", 3f, false, "coins"),
            new Tunables.Knob("sigrid.res.plain", Stat.ItemQuantityPct, "Sigrid: flint, resin, leather scraps, per unit, at every level", 1f, false, "coins"),
            new Tunables.Knob("sigrid.res.hide", Stat.ItemQuantityPct, "Sigrid: deer hide, per unit, at every level", 2f, false, "coins"),
            new Tunables.Knob("sigrid.res.copper-tin", Stat.ItemQuantityPct, "Sigrid: copper and tin, per unit, at every level", 20f, false, "coins"),
            new Tunables.Knob("sigrid.res.bronze", Stat.ItemQuantityPct, "Sigrid: bronze, per unit, at every level", 30f, false, "coins"),
            new Tunables.Knob("sigrid.res.iron", Stat.ItemQuantityPct, "Sigrid: iron, per unit, at every level", 50f, false, "coins"),
            new Tunables.Knob("sigrid.res.silver", Stat.ItemQuantityPct, "Sigrid: silver, per unit, at every level", 75f, false, "coins"),
            new Tunables.Knob("sigrid.res.blackmetal", Stat.ItemQuantityPct, "Sigrid: black metal, per unit, at every level", 100f, false, "coins"),
            new Tunables.Knob("sigrid.res.carapace", Stat.ItemQuantityPct, "Sigrid: carapace, per unit, at every level", 125f, false, "coins"),
            new Tunables.Knob("sigrid.res.flametal", Stat.ItemQuantityPct, "Sigrid: flametal, per unit, at every level", 200f, false, "coins"),
            new Tunables.Knob("sigrid.price-map", Stat.ItemQuantityPct, "Sigrid: price of a treasure map at level 0", 300f, false, "coins"),
            new Tunables.Knob("sigrid.price-level", Stat.ItemQuantityPct, "Sigrid: prices grow by this share per level of her stop", 0.02f, true, "")
        };

        /// <summary>Her materials are priced from a fixed catalog of per-unit knobs, keyed by
        /// prefab name; a material not listed costs sigrid.price-res per unit.</summary>
        private static readonly Dictionary<string, string> MaterialKnob = new Dictionary<string, string>
        {
            { "Flint", "sigrid.res.plain" }, { "Resin", "sigrid.res.plain" }, { "LeatherScraps", "sigrid.res.plain" },
            { "DeerHide", "sigrid.res.hide" },
            { "Copper", "sigrid.res.copper-tin" }, { "Tin", "sigrid.res.copper-tin" },
            { "Bronze", "sigrid.res.bronze" },
            { "Iron", "sigrid.res.iron" },
            { "Silver", "sigrid.res.silver" },
            { "BlackMetal", "sigrid.res.blackmetal" },
            { "Carapace", "sigrid.res.carapace" },
            { "FlametalNew", "sigrid.res.flametal" }
        };

        /// <summary>
        /// Shorthand for the current value of an admin knob, read on every call, so a changed knob
        /// applies to the next roll or price.
        /// </summary>
        private static float K(string id) => Tunables.Of(id);

        /// <summary>Her price for a material stack: the per-unit knob times the stack size.</summary>
        internal static int MaterialPrice(ItemDrop.ItemData it)
        {
            // Without a drop prefab the name is empty, which matches no catalog key, so the
            // default sigrid.price-res knob applies.
            var name = it?.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            var unit = K(MaterialKnob.TryGetValue(name, out var knob) ? knob : "sigrid.price-res");
            // Per-unit price times the stack, with a stack under 1 counted as 1 and the result
            // never below 1 coin. Example: 30 Copper at the default 20 gives 600; one unit at a
            // knob of 0.4 rounds to 0 and is raised to 1. No level factor is applied here.
            return Mathf.Max(1, Mathf.RoundToInt(unit * Mathf.Max(1, it?.m_stack ?? 1)));
        }
        #endregion

        /// <summary>
        /// Set once in Awake; when it or its ZDO is missing, Awake returns before building the
        /// model, lamps and collider or starting Tick.
        /// </summary>
        private ZNetView nview;
        private GameObject model;
        private readonly List<Light> lamps = new List<Light>();
        /// <summary>
        /// Starts at -1 so the first Tick always applies the visuals, and so the despawn effect
        /// only plays on a real change seen by this instance.
        /// </summary>
        private int shownState = -1;
        /// <summary>
        /// Counts successful snaps to the ground; after four, Tick stops snapping.
        /// </summary>
        private int grounded;
        /// <summary>
        /// Row indices with a desk request still in flight; Buy ignores a second click on the same
        /// row, and the window reports Busy while any is pending.
        /// </summary>
        private readonly HashSet<int> asking = new HashSet<int>();
        private static string coinName;
        /// <summary>
        /// The stock read when the window was last opened.
        /// </summary>
        private List<ItemDrop.ItemData> shown;

        /// <summary>The localised coin name, read once off the live Coins prefab.</summary>
        internal static string CoinName
        {
            get
            {
                // The name is cached only once ObjectDB has a Coins prefab; until then each call
                // retries and falls back to the "$item_coins" token.
                if (coinName == null)
                {
                    var c = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                    if (c != null) coinName = c.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                }
                return coinName ?? "$item_coins";
            }
        }

        /// <summary>The coins this player carries.</summary>
        internal static int CoinsOf(Player p) => p != null ? p.GetInventory().CountItems(CoinName) : 0;

        /// <summary>
        /// Every instance that got past Awake's ZDO check; added at the end of Awake and removed in
        /// OnDestroy.
        /// </summary>
        public static readonly List<Sigrid> All = new List<Sigrid>();

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null) return;

            // Stops at the first model name that yields an object; if none does, the trader has no
            // model and Tick's visuals and turning are skipped.
            foreach (var m in Models) { model = Decor.Local(m, transform, Vector3.zero, Quaternion.identity, Vector3.one); if (model != null) break; }
            // Destroys every MonoBehaviour under the model, inactive children included, so the
            // model's own scripts do not run; DestroyImmediate removes them at once rather than at
            // the end of the frame.
            if (model != null) foreach (var c in model.GetComponentsInChildren<MonoBehaviour>(true)) if (c != null) DestroyImmediate(c);

            // Two warm point lights at fixed offsets around the model; Tick switches them on only
            // while she is Here.
            foreach (var lp in new[] { new Vector3(-0.35f, 1.55f, -0.45f), new Vector3(0.38f, 1.25f, -0.42f) })
            {
                var go = new GameObject("lantern");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = lp;
                var l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.range = 4.5f;
                l.intensity = 1.2f;
                l.color = new Color(1f, 0.74f, 0.42f);
                lamps.Add(l);
            }

            // A capsule from the ground to 2 m (centre 1 m, height 2 m, radius 0.5 m) is added
            // only when the object has no collider of its own, giving hover and interaction a
            // body.
            if (GetComponent<Collider>() == null)
            {
                var col = gameObject.AddComponent<CapsuleCollider>();
                col.center = new Vector3(0f, 1f, 0f);
                col.height = 2f;
                col.radius = 0.5f;
            }

            All.Add(this);
            // Ticks four times a second; the random first delay of 0.1 to 0.4 s spreads instances
            // that wake in the same frame.
            InvokeRepeating(nameof(Tick), UnityEngine.Random.Range(0.1f, 0.4f), 0.25f);
        }

        private void OnDestroy() => All.Remove(this);

        public int StateNow => Encounter.State(nview);
        /// <summary>
        /// Never below 1: a missing key or an invalid view both read as level 1.
        /// </summary>
        public int Level => nview != null && nview.IsValid() ? Mathf.Max(1, nview.GetZDO().GetInt("pt.enc.lvl", 1)) : 1;

        /// <summary>
        /// The level of her goods at a place: the place's own level, raised to the level the
        /// players have reached, but not beyond the next boss's level (or the place's, if higher).
        /// </summary>
        public static int VisitLevel(Vector3 at)
        {
            // The result never drops below the place's level and rises toward WorldReach.Level
            // only up to the cap. Example: place 3, next boss 5, reach 7 gives cap 5 and level 5;
            // place 6, boss 5, reach 2 gives cap 6 and level 6.
            int place = EncounterWorld.PlaceLevel(at);
            int cap = Mathf.Max(place, CreatureLevels.NextBossLevel());
            return Mathf.Max(place, Mathf.Min(WorldReach.Level, cap));
        }

        public string Id => nview != null && nview.IsValid() ? nview.GetZDO().GetString("pt.enc.id", "") : "";
        internal ZNetView View => nview;

        private void Tick()
        {
            // Runs on every peer, owner or not, because each peer draws its own model and lights.
            if (nview == null || !nview.IsValid()) return;
            // The ground under a distant cell may load late; this spot never moves.
            if (grounded < 4 && Encounter.Snap(nview, transform, 0.3f)) grounded++;

            var st = StateNow;
            // Visuals change only when the shared state does. The despawn effect plays only on a
            // change to Leaving after an earlier state was shown, so a trader loaded already
            // leaving shows no effect.
            if (st != shownState)
            {
                if (shownState >= 0 && st == Leaving) EncounterWorld.Fx("vfx_odin_despawn", transform.position + Vector3.up);
                shownState = st;
                if (model != null) model.SetActive(st == Here);
                foreach (var l in lamps) if (l != null) l.enabled = st == Here;
            }

            // She turns to face the local player when near.
            var pl = Player.m_localPlayer;
            if (pl != null && model != null && st == Here)
            {
                // The offset is flattened so she turns only about the vertical axis. 225 is 15
                // squared and 0.01 is 0.1 squared, so she turns only for a player between 0.1 m
                // and 15 m away, which also keeps LookRotation off a zero vector.
                var to = pl.transform.position - transform.position;
                to.y = 0f;
                // A Slerp of 0.1 per tick closes a tenth of the remaining angle four times a
                // second, a gradual turn.
                if (to.sqrMagnitude < 225f && to.sqrMagnitude > 0.01f)
                    model.transform.rotation = Quaternion.Slerp(model.transform.rotation, Quaternion.LookRotation(to), 0.1f);
            }
        }

        // The two halves of the stock read back the same way, so the buy check and the window
        // can never disagree about what a row holds or what it costs.
        internal static List<ItemDrop.ItemData> ReadStock(ZDO zdo)
        {
            // Returns an empty list when there is no ZDO, no stored stock or a package that fails
            // to load; otherwise exactly Slots entries, with null for an empty cell. Callers use
            // Count < Slots to mean "nothing rolled".
            var stock = new List<ItemDrop.ItemData>();
            if (zdo == null) return stock;
            var pkg = zdo.GetString(StockKey, "");
            if (pkg.Length == 0) return stock;
            // A Slots-by-1 grid: RollStock puts row i at cell (i, 0), so GetItemAt(i, 0) returns
            // the item of row i.
            var inv = new Inventory("sigrid", null, Slots, 1);
            try { inv.Load(new ZPackage(pkg)); }
            catch (Exception e) { LogOnce.Say("[Сигрид]", "товар: " + e.Message, true); return stock; }
            for (int i = 0; i < Slots; i++) stock.Add(inv.GetItemAt(i, 0));
            return stock;
        }

        internal static int[] ReadPrices(ZDO zdo)
        {
            // Always Slots prices; a missing or unparseable entry stays 0.
            var prices = new int[Slots];
            var parts = (zdo?.GetString(PriceKey, "") ?? "").Split(',');
            for (int i = 0; i < Slots && i < parts.Length; i++) int.TryParse(parts[i], out prices[i]);
            return prices;
        }

        /// <summary>"" while free, "r<player id>" while bought-but-unpaid, "d<player id>" once
        /// paid for. Always Slots entries, so an index never shifts.</summary>
        internal static string[] ReadSold(ZDO zdo)
        {
            // An empty string splits into one empty part and the rest are padded with "", so a
            // fresh or cleared row reads as free.
            var sold = new string[Slots];
            var parts = (zdo?.GetString(SoldKey, "") ?? "").Split(',');
            for (int i = 0; i < Slots; i++) sold[i] = i < parts.Length ? parts[i] : "";
            return sold;
        }

        /// <summary>The current stock as stored on her ZDO; empty until one is rolled.</summary>
        public List<ItemDrop.ItemData> Stock() =>
            ReadStock(nview != null && nview.IsValid() ? nview.GetZDO() : null);

        /// <summary>Everything Sigrid may sell as gear: enabled recipes whose item can carry a
        /// rarity and whose craft level (CraftLevel) is within her level, minus jewels, currency,
        /// torches and the catalog's exclusions. With "special items" on, the ingredient-anchored
        /// exclusions lift.</summary>
        internal static List<GameObject> GearPool(int level)
        {
            // No ObjectDB means an empty pool, which RollStock turns into currency in the gear
            // rows.
            var pool = new List<GameObject>();
            var odb = ObjectDB.instance;
            if (odb == null) return pool;
            // Some prefabs have several recipes; each prefab counts once.
            var seen = new HashSet<string>();
            bool special = LootSystem.SpecialItems;
            foreach (var r in odb.m_recipes)
            {
                var item = r?.m_item;
                if (item == null || !r.m_enabled || item.m_itemData?.m_shared == null) continue;
                // A prefab is marked seen at its first enabled recipe, so only that recipe's
                // ingredients decide the anchored exclusion; later recipes of the same prefab are
                // skipped even if the first was filtered out.
                if (!seen.Add(item.gameObject.name)) continue;
                // A clone is used so setting its drop prefab for the rarity, jewel and currency
                // checks does not touch the prefab's own item data.
                var it = item.m_itemData.Clone();
                it.m_dropPrefab = item.gameObject;
                if (!Rarity.CanHave(it) || Jewels.Is(it) || Runes.IsCurrency(it) ||
                    it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) continue;
                var prefabName = item.gameObject.name;
                if (LootCatalog.Exclude.Contains(prefabName) || Rings.DropsEverywhere(prefabName)) continue;
                if (!special)
                {
                    // Anchored means any ingredient of this recipe appears in
                    // LootCatalog.ExcludeIngredients; such recipes are left out unless special
                    // items are on.
                    bool anchored = r.m_resources != null && Array.Exists(r.m_resources,
                        q => q?.m_resItem != null && PassiveTree.Loot.LootCatalog.ExcludeIngredients.Contains(q.m_resItem.gameObject.name));
                    if (anchored) continue;
                }
                // A level of 0 or less is treated as 1, so level-1 gear stays available.
                if (CraftLevel.OfPrefab(prefabName) <= Mathf.Max(1, level)) pool.Add(item.gameObject);
            }
            // Sorted so the same seed always draws the same goods.
            pool.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            return pool;
        }

        /// <summary>Rolls a fresh stock onto the ZDO: three gear draws, three currency items, two
        /// material stacks and a treasure map, with their prices, and clears the sold marks.</summary>
        internal static void RollStock(ZDO zdo, Vector3 at, int level, string eventId, System.Random rng)
        {
            LootCatalog.Ensure();
            // Every draw shares this context: a "merchant" source, at least level 1, the biome at
            // her stop, quantity 1 and no extra rarity.
            var ctx = new LootDrops.Context
            {
                Source = "merchant", EventId = eventId, Pos = at,
                Level = Mathf.Max(1, level), Biome = EncounterWorld.BiomeAt(at).ToString(),
                Quantity = 1f, Rarity = 0f
            };
            var items = new ItemDrop.ItemData[Slots];
            var prices = new int[Slots];
            // Price growth per level, with a negative knob clamped to 0. Example: the default 0.02
            // at level 10 gives 1.2.
            float lf = 1f + Mathf.Max(0f, K("sigrid.price-level")) * level;
            // Applies the level factor, rounds to the nearest multiple of 5 and never goes below
            // 5. Example: 90 × 1.2 = 108, 108 / 5 = 21.6, which rounds to 22, giving 110.
            int toFloors(float v) => Mathf.Max(5, Mathf.RoundToInt(v * lf / 5f) * 5);

            // Fills row i with one currency draw; if no currency comes back or nothing
            // materializes, row i stays empty with price 0.
            void currency(int i)
            {
                var got = LootDrops.CurrencyFor(ctx, rng);
                if (got == null) return;
                var made = LootDrops.Materialize(ctx, new List<LootDrops.Reward> { got }, rng);
                if (made.Count == 0) return;
                items[i] = made[0];
                var c = LootCatalog.Currency.Find(x => x.Id == got.Prefab.name);
                // Tier 1 or unknown costs ×1 and each tier above adds half. Example: tier 3 gives
                // ×2, so a stack of 2 at the default 30 and level 0 costs 120.
                float tm = c != null ? 1f + 0.5f * Mathf.Max(0, c.Tier - 1) : 1f;
                prices[i] = toFloors(K("sigrid.price-rune") * tm * Mathf.Max(1, made[0].m_stack));
            }

            // Rows 0 to 2 are gear. An empty pool turns each of them into a currency row instead.
            var pool = OpenGear.Keep(GearPool(level));
            var used = new HashSet<string>();
            for (int i = 0; i < 3; i++)
            {
                if (pool.Count == 0) { currency(i); continue; }
                // Unused prefabs are preferred; a prefab repeats only once every prefab in the
                // pool has been drawn, which needs a pool of fewer than three.
                var live = pool.FindAll(g => !used.Contains(g.name));
                var from = live.Count > 0 ? live : pool;
                var prefab = from[rng.Next(from.Count)];
                used.Add(prefab.name);
                var rw = new LootDrops.Reward { Prefab = prefab, Gear = true, Rarity = LootRoller.RollMagicPlus(rng, ctx.Level, 0f) };
                var made = LootDrops.Materialize(ctx, new List<LootDrops.Reward> { rw }, rng);
                // A draw that materializes nothing leaves the row empty.
                if (made.Count == 0) continue;
                items[i] = made[0];
                var rar = Rarity.Of(made[0]);
                // Rare costs ×2.5 and Legendary or above ×6, otherwise ×1. Example: a rare at
                // level 10 with default knobs is 90 × 2.5 × 1.2 = 270.
                float tier = rar >= ItemRarity.Legendary ? 6f : rar == ItemRarity.Unique ? 8f : rar == ItemRarity.Rare ? 2.5f : 1f;
                prices[i] = toFloors(K("sigrid.price-gear") * tier);
            }
            // Rows 3 to 5 are always currency.
            for (int i = 3; i < 6; i++) currency(i);

            // Two material stacks: a few rolls from the materials table, keeping only a known
            // material; failing that, a random early good.
            for (int i = 6; i < 8; i++)
            {
                ItemDrop.ItemData mat = null;
                // Up to six rolls on the materials table, keeping the first result
                // OpenGear.KnownMaterial accepts.
                for (int t = 0; t < 6 && mat == null; t++)
                {
                    var got = EncounterLoot.Roll(EncounterLoot.Kind.Materials, ctx, 1, rng);
                    if (got.Count > 0 && OpenGear.KnownMaterial(got[0])) mat = got[0];
                }
                if (mat == null)
                {
                    // The +1 makes the upper bound inclusive, since Random.Next excludes it; the
                    // stack is then clamped to between 1 and the item's max stack. Example: Flint
                    // draws 10 to 20.
                    var e = EarlyGoods[rng.Next(EarlyGoods.Length)];
                    var pre = LootDrops.ItemPrefab(e.Item1);
                    if (pre != null)
                    {
                        mat = pre.GetComponent<ItemDrop>().m_itemData.Clone();
                        mat.m_dropPrefab = pre;
                        mat.m_stack = Mathf.Clamp(rng.Next(e.Item2, e.Item3 + 1), 1, mat.m_shared.m_maxStackSize);
                    }
                }
                // Material rows use MaterialPrice, so unlike the other rows their price does not
                // grow with level or round to 5.
                if (mat != null) { items[i] = mat; prices[i] = MaterialPrice(mat); }
            }

            // The treasure map, when a map maker is registered; a map that resolves to nothing
            // leaves the row empty.
            if (EncounterLoot.MapMaker != null)
            {
                ItemDrop.ItemData map = null;
                // A failing map maker is logged and leaves row 8 empty, so the rest of the stock
                // is still stored.
                try { map = EncounterLoot.MapMaker(level, at, rng); } catch (Exception e) { LogOnce.Say("[Сигрид]", "карта: " + e.Message, true); }
                if (map != null) { items[8] = map; prices[8] = toFloors(K("sigrid.price-map")); }
            }

            // Items are added straight to the item list so each keeps the cell (i, 0) set here;
            // empty rows leave their cell empty.
            var inv = new Inventory("sigrid", null, Slots, 1);
            for (int i = 0; i < Slots; i++)
            {
                if (items[i] == null) continue;
                // Gives every stored item a custom-data dictionary before it is saved.
                if (items[i].m_customData == null) items[i].m_customData = new Dictionary<string, string>();
                items[i].m_gridPos = new Vector2i(i, 0);
                inv.GetAllItems().Add(items[i]);
            }
            var pkg = new ZPackage();
            inv.Save(pkg);
            // Stock, prices and sold marks are written together, so a restock always starts with
            // all rows free.
            zdo.Set(StockKey, pkg.GetBase64());
            zdo.Set(PriceKey, string.Join(",", Array.ConvertAll(prices, p => p.ToString(CultureInfo.InvariantCulture))));
            // Slots - 1 commas split into Slots empty marks, which clears every reservation and
            // sale from the previous stock.
            zdo.Set(SoldKey, new string(',', Slots - 1));
        }

        public static string Title => L.Id("enc.sig.name", "Sigrid Far-Road");
        public float GetHoverOffset() => 0f;
        public string GetHoverName() => Title;
        public string GetHoverText()
        {
            // Hover text is shown only while the view is valid and she is Here.
            if (nview == null || !nview.IsValid() || StateNow != Here) return "";
            var sb = new System.Text.StringBuilder();
            sb.Append(Title).Append("  <color=#9A9A9A>").Append(string.Format(L.Id("enc.level", "Level {0}"), Level)).Append("</color>\n");
            sb.Append("<color=#c9dca8>").Append(L.Id("enc.sig.hint", "Travelling pedlar: ready goods for gold")).Append("</color>\n");
            sb.Append("[<color=yellow><b>$KEY_Use</b></color>] ").Append(L.Id("enc.sig.trade", "Trade"));
            return Localization.instance.Localize(sb.ToString());
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap, not a hold, by the local player opens the window, and only while she is
            // Here; any other case reports the interaction as not handled.
            if (hold || user != Player.m_localPlayer || nview == null || !nview.IsValid() || StateNow != Here) return false;
            OpenWindow();
            return true;
        }

        /// <summary>
        /// She takes no items used on her.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        #region the shared open / restock / buy flow

        /// <summary>Rolls a new stock for her stop, seeded by the world, the stop's renew count
        /// and its id.</summary>
        internal static void Restock(ZDO zdo)
        {
            // The renew count and the stop's id feed both the event id and the seed. Example: a
            // ZDO with no id at renew 0 uses "sig-r0".
            int serial = zdo.GetInt("pt.merch.renew", 0);
            var at = zdo.GetPosition();
            var id = zdo.GetString("pt.enc.id", "sig") + "-r" + serial.ToString(CultureInfo.InvariantCulture);
            // The same world seed, renew count and id give the same random sequence, and GearPool
            // is sorted, so a restock of the same stop is repeatable.
            RollStock(zdo, at, zdo.GetInt("pt.enc.lvl", 1), id,
                new System.Random(EncounterWorld.WorldSeed ^ (serial * 92821) ^ id.GetStableHashCode()));
        }

        /// <summary>Opens the shop window on her current stock.</summary>
        internal void OpenWindow()
        {
            // ReadStock returns either no rows or exactly Slots, so a short list means nothing was
            // rolled.
            shown = Stock();
            if (shown.Count < Slots)
            {
                // No stock has been rolled yet: nothing to show.
                Plugin.Log?.LogInfo(string.Format("[Торговцы] Сигрид: окно не открыто, товаров {0} из {1}", shown.Count, Slots));
                return;
            }
            Merchants.Settle(nview.GetZDO().m_uid, transform.position);
            EncounterWorld.Fx("sfx_coins_placed", transform.position);
            // The window works through the Shop adapter, which reads the ZDO again on each call
            // rather than using this list.
            HallMaps.HallMapShopWindow.Open(new Shop(this));
        }

        /// <summary>Asks the ZDO owner to reserve row i, then completes the purchase here.</summary>
        internal void Buy(int i)
        {
            var me = Player.m_localPlayer;
            if (me == null || asking.Contains(i)) return;
            var zdo = nview.GetZDO();
            var shown = Stock();
            // The row is checked against a fresh read of the stock, not the window's copy, so a
            // row restocked away meanwhile is not requested.
            if (i < 0 || i >= shown.Count || shown[i] == null) return;
            int price = ReadPrices(zdo)[i];
            // Coins and bag room are checked before asking the owner, so a request is only sent
            // when the purchase could succeed now; Complete checks both again because they may
            // change while waiting.
            if (CoinsOf(me) < price) { me.Message(MessageHud.MessageType.Center, string.Format(L.Id("enc.sig.poor", "You need {0} coins"), price)); return; }
            if (!me.GetInventory().CanAddItem(shown[i])) { me.Message(MessageHud.MessageType.Center, L.Id("enc.sig.full", "No room in your bag")); return; }

            // The row stays in asking until the desk replies, which blocks repeat clicks and marks
            // the window Busy.
            asking.Add(i);
            EncounterDesk.Send(zdo.m_uid, EncounterDesk.Op.Buy, i,
                (code, idx) =>
                {
                    asking.Remove(i);
                    // Far gets its own message; every other refusal is reported as already sold.
                    if (code != EncounterDesk.Code.Ok)
                    {
                        me.Message(MessageHud.MessageType.Center,
                            code == EncounterDesk.Code.Far ? L.Id("enc.come-closer", "Come closer")
                            : L.Id("enc.sig.sold-out", "Someone has already bought it"));
                        return;
                    }
                    // Completes the index the desk returned.
                    Complete(idx);
                });
        }

        /// <summary>Pays for a bought pack and takes it. Only ever called once the desk has
        /// reserved it for this player; a refusal here releases the reservation instead.</summary>
        internal void Complete(int i)
        {
            var me = Player.m_localPlayer;
            if (me == null || nview == null || !nview.IsValid()) return;
            var zdo = nview.GetZDO();
            var shown = Stock();
            // Prices and stock are read from the ZDO again here, so payment uses the values stored
            // at completion time.
            int price = ReadPrices(zdo)[i];
            var item = i >= 0 && i < shown.Count ? shown[i] : null;
            var inv = me.GetInventory();
            // Any failed check releases the reservation on the owner with BuyCancel, so the row
            // becomes free again.
            if (item == null || CoinsOf(me) < price || !inv.CanAddItem(item))
            {
                EncounterDesk.Send(zdo.m_uid, EncounterDesk.Op.BuyCancel, i);
                me.Message(MessageHud.MessageType.Center, item != null && CoinsOf(me) < price
                    ? string.Format(L.Id("enc.sig.poor", "You need {0} coins"), price)
                    : L.Id("enc.sig.full", "No room in your bag"));
                return;
            }
            // Coins are taken before the item is added, so a failed add can give exactly this
            // price back.
            inv.RemoveItem(CoinName, price);
            // If the item still does not fit, the coins go back and the reservation is released.
            if (!inv.AddItem(item))
            {
                var coins = LootDrops.ItemPrefab("Coins");
                if (coins != null) inv.AddItem(coins, price);
                EncounterDesk.Send(zdo.m_uid, EncounterDesk.Op.BuyCancel, i);
                return;
            }
            // BuyAck makes the owner turn the "r" mark into "d" and add the price to her purse;
            // until then the row remains a reservation.
            EncounterDesk.Send(zdo.m_uid, EncounterDesk.Op.BuyAck, i);
            EncounterWorld.Fx("sfx_coins_placed", transform.position);
            me.Message(MessageHud.MessageType.Center, string.Format(L.Id("enc.sig.bought", "Bought: {0}"),
                Localization.instance.Localize(item.m_shared.m_name)));
            Plugin.Log?.LogInfo(string.Format("[Сигрид] куплено {0}: {1} за {2}", i, item.m_dropPrefab != null ? item.m_dropPrefab.name : "?", price));
        }

        #endregion

        /// <summary>Serves one sale step on the ZDO owner: Buy reserves a row for a buyer standing
        /// near her (r = reserved), BuyAck marks an own reservation paid (d = paid) and fills her
        /// purse, BuyCancel frees an own reservation.</summary>
        internal static EncounterDesk.Code Serve(ZDO zdo, EncounterDesk.Op op, ref int index, long player, long sender)
        {
            // Every step is refused once she is no longer Here, so nothing is sold while she
            // leaves.
            if (zdo.GetInt("pt.enc.state", Here) != Here) return EncounterDesk.Code.Gone;
            // Guards the array reads below; an index outside 0..Slots-1 is refused.
            if (index < 0 || index >= Slots) return EncounterDesk.Code.No;
            var sold = ReadSold(zdo);
            // The reservation mark is built with invariant digits, matching the "r" prefix the
            // other methods compare against.
            string mine = "r" + player.ToString(CultureInfo.InvariantCulture);
            switch (op)
            {
                case EncounterDesk.Op.Buy:
                    // A repeat Buy from the player who already holds the row succeeds without
                    // changing anything.
                    if (sold[index] == mine) return EncounterDesk.Code.Ok;
                    // Any other mark, whether someone's reservation or any paid row, refuses the
                    // buyer.
                    if (sold[index].Length > 0) return EncounterDesk.Code.Taken;
                    if (ReadStock(zdo)[index] == null) return EncounterDesk.Code.No;
                    // She stands where she was met; a player across the map does not get to buy her.
                    if (!EncounterWorld.PeerPos(sender, out var sp) || Utils.DistanceXZ(sp, zdo.GetPosition()) > 12f) return EncounterDesk.Code.Far;
                    sold[index] = mine;
                    break;
                case EncounterDesk.Op.BuyAck:
                    // Only the player holding the reservation can pay for it or cancel it; anyone
                    // else gets No.
                    if (sold[index] != mine) return EncounterDesk.Code.No;
                    sold[index] = "d" + player.ToString(CultureInfo.InvariantCulture);
                    // The purse grows by the row's stored price only when payment is confirmed,
                    // not at reservation.
                    Merchants.AddPurse(zdo, ReadPrices(zdo)[index]);
                    break;
                case EncounterDesk.Op.BuyCancel:
                    if (sold[index] != mine) return EncounterDesk.Code.No;
                    sold[index] = "";
                    break;
                default: return EncounterDesk.Code.No;
            }
            // The marks are written back only on a successful step; every refusal returns above
            // without touching the ZDO.
            zdo.Set(SoldKey, string.Join(",", sold));
            return EncounterDesk.Code.Ok;
        }

        /// <summary>Her stock as seen by the shared shop window.</summary>
        private sealed class Shop : HallMaps.ShopSource
        {
            private readonly Sigrid s;
            /// <summary>
            /// Maps each visible row to its stock slot. Rows rebuilds it and Buy reads it, so
            /// hidden or empty rows never shift which slot a click buys.
            /// </summary>
            private readonly List<int> at = new List<int>();

            public Shop(Sigrid s)
            {
                this.s = s;
            }

            private ZDO Z => s != null && s.nview != null && s.nview.IsValid() ? s.nview.GetZDO() : null;

            public override string Title => Sigrid.Title;

            public override string Info =>
                string.Format(L.Id("enc.sig.sub", "Goods of level {0}. One of each - what is sold is gone for everyone."), s.Level);

            public override long Sig
            {
                get
                {
                    var zdo = Z;
                    if (zdo == null) return 0L;
                    // Combines hashes of the stock and sold strings, so the value changes when
                    // either the goods or any mark changes.
                    return zdo.GetString(StockKey, "").GetStableHashCode() * 31L + zdo.GetString(SoldKey, "").GetStableHashCode();
                }
            }

            /// <summary>
            /// True while any of her desk requests is awaiting a reply.
            /// </summary>
            public override bool Busy => s.asking.Count > 0;

            /// <summary>
            /// The window counts her as present within 8 m of the local player, inside the 12 m
            /// Serve allows, so a buy sent from the window passes the owner's distance check.
            /// </summary>
            public override bool Here =>
                s != null && Z != null && s.StateNow == Sigrid.Here && Player.m_localPlayer != null &&
                Vector3.Distance(Player.m_localPlayer.transform.position, s.transform.position) < 8f;

            public override ZDOID PurseZid
            {
                get
                {
                    var zdo = Z;
                    return zdo == null ? ZDOID.None : zdo.m_uid;
                }
            }

            public override string RenewTarget
            {
                get
                {
                    var zdo = Z;
                    if (zdo == null) return null;
                    // Names her ZDO by its user and id parts, as "zdo:<user>:<id>".
                    return "zdo:" + zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" + zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture);
                }
            }

            public override List<HallMaps.ShopRow> Rows()
            {
                var rows = new List<HallMaps.ShopRow>();
                at.Clear();
                var zdo = Z;
                if (zdo == null) return rows;
                var stock = ReadStock(zdo);
                var prices = ReadPrices(zdo);
                var sold = ReadSold(zdo);
                var me = Player.m_localPlayer;
                long myId = me != null ? me.GetPlayerID() : 0L;
                for (int i = 0; i < stock.Count && i < Slots; i++)
                {
                    var item = stock[i];
                    if (item == null) continue;
                    // A row this player reserved but has not paid for stays visible and offers
                    // Take, which finishes the purchase.
                    bool mine = sold[i] == "r" + myId.ToString();
                    // Rows marked by anyone else, and any paid row, including this player's own,
                    // show as sold.
                    bool gone = sold[i].Length > 0 && !mine;
                    // Items that can carry a rarity are hidden when Merchants.OpenTo rejects them
                    // at her level, unless this player already reserved them.
                    if (!mine && Rarity.CanHave(item) && !Merchants.OpenTo(me, item, s.Level)) continue;
                    var rarity = Rarity.CanHave(item) ? Rarity.Of(item) : default(ItemRarity);
                    at.Add(i);
                    rows.Add(new HallMaps.ShopRow
                    {
                        Item = item,
                        Icon = item.GetIcon(),
                        Name = Localization.instance.Localize(item.m_shared.m_name) + (item.m_stack > 1 ? " x" + item.m_stack.ToString() : ""),
                        Colour = Rarity.CanHave(item) ? Rarity.Of(rarity).Name : default(Color?),
                        Sold = gone,
                        Cost = mine ? 0 : prices[i],
                        Price = mine ? L.Id("enc.sig.take", "Take") : string.Format(L.Id("enc.sig.price", "{0} coins"), prices[i])
                    });
                }
                return rows;
            }

            public override void Buy(int i, Action<string, bool> say)
            {
                // The click index is into the visible rows; at turns it back into a stock slot.
                if (i < 0 || i >= at.Count) return;
                int slot = at[i];
                var zdo = Z;
                var me = Player.m_localPlayer;
                // A row already reserved by this player goes straight to Complete without asking
                // the owner again.
                if (zdo != null && me != null && ReadSold(zdo)[slot] == "r" + me.GetPlayerID().ToString())
                {
                    s.Complete(slot);
                    return;
                }
                s.Buy(slot);
            }
        }

        #region server side

        /// <summary>
        /// The fallback materials: prefab name with the inclusive minimum and maximum stack.
        /// </summary>
        private static readonly (string, int, int)[] EarlyGoods =
        {
            ("Flint", 10, 20), ("LeatherScraps", 10, 20), ("DeerHide", 5, 10), ("Resin", 10, 20),
        };

        /// <summary>Builds the hidden template once and registers it on every scene load.</summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RegisterPrefab
        {
            /// <summary>
            /// Runs on every ZNetScene.Awake: the template is built only once, but it is registered
            /// with Content.Prefab each time.
            /// </summary>
            private static void Postfix()
            {
                try
                {
                    if (prefab == null)
                    {
                        if (shelf == null)
                        {
                            var s = new GameObject($"{PrefabId}_Template");
                            // The root is inactive, so the Sigrid component on the template never
                            // runs Awake; only spawned copies do.
                            s.SetActive(false);
                            UnityEngine.Object.DontDestroyOnLoad(s);
                            shelf = s.transform;
                        }
                        var parent = new GameObject(PrefabId);
                        parent.transform.SetParent(shelf, false);
                        var view = parent.AddComponent<ZNetView>();
                        // Persistent, so her ZDO, and with it the stock and marks, is saved with
                        // the world.
                        view.m_persistent = true;
                        view.m_type = ZDO.ObjectType.Default;
                        parent.AddComponent<Sigrid>();
                        prefab = parent;
                    }
                    Content.Prefab(prefab);
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[Сигрид] префаб: " + e.Message); }
            }
        }

        /// <summary>Adds the visit scheduler to the game and registers the sale desk.</summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class Run
        {
            private static void Postfix(Game __instance)
            {
                // The scheduler is added only if the game object lacks one, so a repeated Start
                // does not add a second; the sale desk is registered after it.
                if (__instance.GetComponent<SigridDirector>() == null) __instance.gameObject.AddComponent<SigridDirector>();
                EncounterDesk.Register();
            }
        }
        #endregion
    }
}
