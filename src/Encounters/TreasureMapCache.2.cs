using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters
{
    public class TreasureMapCache : MonoBehaviour, Hoverable, Interactable
    {
        public const string MapKey = "pt.tmap.cache";
        public const string RolledKey = "pt.tmap.rolled";
        public const string ItemsKey = "pt.tmap.items";
        public const string KindsKey = "pt.tmap.kinds";
        public const string GroundedKey = "pt.tmap.grounded";

        public const int Closed = 0, Taken = 2, Empty = 3;

        private const string Model = "TreasureChest_meadows_buried";
        private const string Set = "prop-treasure-chest";

        private ZNetView nview;
        private GameObject chest, lidOpen, lidClosed;
        private PropSet set;
        private bool knocked;
        private static GameObject prefab;
        private static Transform shelf;
        private float nextBurst;

        public string MapId { get { return nview != null && nview.IsValid() ? nview.GetZDO().GetString(MapKey, "") : ""; } }
        public int StateNow { get { return Encounter.State(nview); } }
        public int Level { get { return nview != null && nview.IsValid() ? Mathf.Max(1, nview.GetZDO().GetInt("pt.enc.lvl", 1)) : 1; } }
        public Vector3 LidTop { get { return transform.position; } }

        public static readonly List<TreasureMapCache> All = new List<TreasureMapCache>();

        /// <summary>
        /// Linear search over loaded chests. Returns null if the chest with this map id is not
        /// loaded.
        /// </summary>
        public static TreasureMapCache Of(string id)
        {
            foreach (TreasureMapCache c in All)
                if (c != null && c.MapId == id) return c;
            return null;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RegisterPrefab
        {
            static void Postfix()
            {
                try
                {
                    // The template is built once and parented under an inactive, persistent
                    // holder. Its components stay dormant there and it survives scene loads, yet
                    // it is still registered on every ZNetScene Awake.
                    if (prefab == null)
                    {
                        if (shelf == null)
                        {
                            GameObject holder = new GameObject("PoV_TreasureCache_Templates");
                            holder.SetActive(false);
                            UnityEngine.Object.DontDestroyOnLoad(holder);
                            shelf = holder.transform;
                        }
                        GameObject p = new GameObject("PoV_TreasureCache");
                        p.transform.SetParent(shelf, false);
                        ZNetView v = p.AddComponent<ZNetView>();
                        v.m_persistent = true;
                        v.m_type = ZDO.ObjectType.Default;
                        p.AddComponent<TreasureMapCache>();
                        p.AddComponent<Beacon>().m_range = Tunables.Of("tmap.beacon");
                        prefab = p;
                    }
                    Content.Prefab(prefab);
                }
                catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogWarning("[Карты] префаб сундука: " + e.Message); }
            }
        }

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null) return;

            set = PropSet.Build(Set, transform, Vector3.zero, Quaternion.identity, 1f, null, "closed", false);
            if (set != null) chest = set.gameObject;
            else chest = Decor.Local(Model, transform, Vector3.zero, Quaternion.identity, Vector3.one);

            if (chest != null)
            {
                float bottom = 0f; bool any = false;
                foreach (Renderer r in chest.GetComponentsInChildren<Renderer>(false))
                {
                    if (r is ParticleSystemRenderer) continue;
                    bottom = any ? Mathf.Max(bottom, r.bounds.max.y) : r.bounds.max.y;
                    any = true;
                }
                // Lifts the model so the highest renderer top sits at this object's height, with
                // the rest of the chest hanging below it. The loop takes the maximum bounds.max.y,
                // so despite the variable name it is the top, not the bottom. Particle renderers
                // are skipped so effect volumes don't move the lid line.
                if (any) chest.transform.localPosition = new Vector3(0f, transform.position.y - bottom, 0f);

                foreach (Transform t in chest.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "woodchesttop_open") lidOpen = t.gameObject;
                    else if (t.name == "woodchesttop_closed") lidClosed = t.gameObject;
                }
            }
            All.Add(this);
            InvokeRepeating("Tick", UnityEngine.Random.Range(0.2f, 0.6f), 0.5f);
        }

        private void OnDestroy() { All.Remove(this); }

        private static bool GroundAt(Vector3 p, out float h)
        {
            h = 0f;
            Heightmap hm = Heightmap.FindHeightmap(p);
            if (hm == null) return false;
            return hm.GetWorldHeight(p, out h);
        }

        public bool Exposed()
        {
            float lid = LidTop.y;
            float here;
            // The lid counts as dug out only if the ground above it is at most 0.12 above the lid,
            // and at least 3 of 4 probes 0.35 around it are no more than 0.25 above. A missing
            // heightmap counts as covered.
            if (!GroundAt(LidTop, out here) || here > lid + 0.12f) return false;
            int taken = 0;
            for (int i = 0; i < 4; i++)
            {
                float a = i * Mathf.PI * 0.5f + 0.4f;
                float g;
                if (GroundAt(LidTop + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.35f, out g) && g <= lid + 0.25f) taken++;
            }
            return taken >= 3;
        }

        public float Cover()
        {
            float g;
            // Returns -1 when there is no heightmap, otherwise the depth of earth over the lid,
            // clamped to zero.
            if (!GroundAt(LidTop, out g)) return -1f;
            return Mathf.Max(0f, g - LidTop.y);
        }

        private void Tick()
        {
            if (nview == null || !nview.IsValid()) return;
            int s = StateNow;
            Show(s);

            // The knock sound plays once per loaded instance, when the local player is within 8 m
            // of a dug-out, still closed chest.
            if (!knocked && s == Closed && Player.m_localPlayer != null &&
                Utils.DistanceXZ(Player.m_localPlayer.transform.position, LidTop) < 8f && Exposed())
            {
                knocked = true;
                Fx("sfx_wood_hit", LidTop);
            }

            // Everything below writes the ZDO, so it runs only on the owner.
            if (!nview.IsOwner()) return;
            Ground();
            if (s == Taken) Eject();
        }

        private void Ground()
        {
            ZDO z = nview.GetZDO();
            // Snaps to the terrain once per chest, and only on the owner. The chest moves only if
            // the ground lies within -0.3 to +1.5 of the expected surface (lid + depth). The flag
            // is set even when the chest is not moved, so the check never repeats.
            if (z.GetBool(GroundedKey, false)) return;
            float ground;
            if (!GroundAt(LidTop, out ground)) return;
            float depth = Tunables.Of("tmap.depth");
            float lid = LidTop.y + depth;
            if (ground > lid - 0.3f && ground < lid + 1.5f)
            {
                Vector3 p = new Vector3(LidTop.x, ground - depth, LidTop.z);
                transform.position = p;
                z.SetPosition(p);
            }
            z.Set(GroundedKey, true);
        }

        private int shownState = -1;

        private void Show(int s)
        {
            // Reacts only to state changes. The beacon is removed as soon as the chest leaves
            // Closed.
            if (s == shownState) return;
            shownState = s;

            if (s != Closed)
            {
                Beacon b = GetComponent<Beacon>();
                if (b != null) UnityEngine.Object.Destroy(b);
            }

            // Both Taken and Empty show the open lid.
            bool open = s >= Taken;
            // The lid animates only when the state has been seen before and more than 5 s have
            // passed since the level loaded. When first loaded, the chest shows its current lid
            // without animation.
            if (set != null) set.Show(open ? "open" : "closed", shownState >= 0 && Time.timeSinceLevelLoad > 5f);
            if (lidOpen != null) lidOpen.SetActive(open);
            if (lidClosed != null) lidClosed.SetActive(!open);
        }

        public static List<ItemDrop.ItemData> Roll(Player p, string id, Vector3 pos, int level, int seed, out string kinds)
        {
            // The rng is seeded from the map record, so the same map always rolls the same haul.
            // The order of rng calls below is part of that result, so reordering draws changes
            // every chest's loot.
            System.Random rng = new System.Random(seed);
            LootDrops.Context cx = EncounterLoot.Context(p, "tmap:" + id, pos, level, Tunables.Of("tmap.quantity"), Tunables.Of("tmap.rarity"), "dungeon-chest");

            // An expected number of draws, so a net above or below one scales the haul.
            float want = Tunables.Of("tmap.rolls") * Mathf.Max(0f, cx.Quantity);
            // Rounds the expected draw count randomly by its fraction and never goes below two.
            // For example, want = 3.4 gives 3 draws with 60% odds and 4 draws with 40% odds. The
            // minimum of two guarantees the fixed gear and currency draws below.
            int n = Mathf.Max(2, Mathf.FloorToInt(want) + (rng.NextDouble() < want - Mathf.Floor(want) ? 1 : 0));

            // Rolls accessories and materials with zero quantity and then pins Quantity to exactly
            // 1. That way each single item roll yields one item rather than a scaled stack.
            LootDrops.Context cur = EncounterLoot.Context(p, "tmap:" + id, pos, level, 0f, Tunables.Of("tmap.rarity"), "dungeon-chest");
            cur.Quantity = 1f;

            List<LootCatalog.EntryDef> uniques = LootDrops.UniquesFor(cx, null);
            float chance = LootCatalog.UniqueChance * (1f + LootRoller.Curve(cx.Rarity)) * Mathf.Max(0f, Tunables.Of("tmap.unique"));

            List<LootDrops.Reward> rewards = new List<LootDrops.Reward>();
            List<ItemDrop.ItemData> spawned = new List<ItemDrop.ItemData>();

            int gear = 0, cash = 0, metal = 0, gold = 0, unique = 0;
            // One coin bag, however many draws came up gold.
            int coinDraws = 0;

            for (int i = 0; i < n; i++)
            {
                // Kinds: 0 gear, 1 currency, 2 metal, 3 gold.
                int kind = i == 0 ? 0 : i == 1 ? 1 : Pick(rng);

                if (kind == 0)
                {
                    LootDrops.Reward r = null;
                    if (uniques.Count > 0 && rng.NextDouble() < chance)
                    {
                        r = LootDrops.UniqueOf(uniques, rng);
                        if (r != null) unique++;
                    }
                    if (r == null) r = LootDrops.GearFor(cx, null, rng);
                    if (r != null) { rewards.Add(r); gear++; continue; }

                    // Gear falls back first to an accessory, then to currency. Every gear draw
                    // therefore still produces something if possible.
                    List<ItemDrop.ItemData> acc = EncounterLoot.Roll(EncounterLoot.Kind.Accessories, cur, 1, rng);
                    if (acc.Count > 0) { spawned.AddRange(acc); gear++; continue; }
                    kind = 1;
                }

                if (kind == 2)
                {
                    List<ItemDrop.ItemData> m = EncounterLoot.Roll(EncounterLoot.Kind.Materials, cur, 1, rng);
                    if (m.Count > 0) { spawned.AddRange(m); metal++; continue; }
                    kind = 1;
                }

                if (kind == 3) { coinDraws++; gold++; continue; }

                LootDrops.Reward c = LootDrops.CurrencyFor(cx, rng);
                if (c != null) { rewards.Add(c); cash++; }
            }

            List<ItemDrop.ItemData> items = LootDrops.Materialize(cx, rewards, rng);
            items.AddRange(spawned);

            if (coinDraws > 0)
            {
                // Gold draws are merged into one coin item worth 1.5 per draw. Three gold draws
                // ask for 4.5. The coins are placed first, so Eject, which takes from the end,
                // throws them out last.
                ItemDrop.ItemData coins = EncounterLoot.Coins(level, 1.5f * coinDraws, rng);
                if (coins != null) items.Insert(0, coins);
            }

            kinds = "rolls:" + n + ",gear:" + gear + ",currency:" + cash + ",metal:" + metal + ",gold:" + gold + ",unique:" + unique;
            return items;
        }

        public static List<ItemDrop.ItemData> RollKind(Player p, TreasureMaps.Record rec, out string kinds)
        {
            kinds = null;
            // Returns null for an unknown kind or one without a table. RollReward relies on that
            // null to fall back to the generic Roll.
            if (rec == null || !TreasureMapKinds.Known(rec.Kind) || LootDrops.TreasureTable(rec.Kind) == null) return null;

            System.Random rng = new System.Random(rec.Seed);
            LootDrops.Context cx = EncounterLoot.Context(p, "tmap:" + rec.Id, rec.Pos, rec.Level,
                Tunables.Of("tmap.quantity"), Tunables.Of("tmap.rarity"), "chest");

            List<LootDrops.Reward> rewards = LootDrops.TreasureRewards(rec.Kind, cx, rng);
            List<ItemDrop.ItemData> items = LootDrops.Materialize(cx, rewards, rng);
            kinds = "kind:" + rec.Kind + ",rewards:" + items.Count;
            return items;
        }

        private static int Pick(System.Random rng)
        {
            // The weights are 40% gear, 30% currency, 15% metal and 15% gold.
            double roll = rng.NextDouble() * 100.0;
            if (roll < 40.0) return 0;
            if (roll < 70.0) return 1;
            if (roll < 85.0) return 2;
            return 3;
        }

        private void RollReward()
        {
            ZDO z = nview.GetZDO();
            // The loot is rolled only once per chest. The RolledKey flag is stored on the ZDO
            // alongside the items, so reloads and owner changes do not reroll.
            if (z.GetBool(RolledKey, false)) return;
            TreasureMaps.Record rec = TreasureMaps.Get(MapId);
            if (rec == null) return;

            List<ItemDrop.ItemData> items;
            string kinds;
            items = RollKind(Player.m_localPlayer, rec, out kinds) ?? Roll(Player.m_localPlayer, rec.Id, rec.Pos, rec.Level, rec.Seed, out kinds);

            // An 8x8 inventory is used only as a serializer for the item list. Items that don't
            // fit are not stored.
            Inventory inv = new Inventory("tmap", null, 8, 8);
            foreach (ItemDrop.ItemData it in items) inv.AddItem(it);
            ZPackage pkg = new ZPackage(); inv.Save(pkg);

            z.Set(ItemsKey, pkg.GetBase64());
            z.Set(KindsKey, kinds);
            z.Set(RolledKey, true);
            if (Plugin.Log != null) Plugin.Log.LogInfo("[Карты] клад " + rec.Id + " ур." + rec.Level + ": " + items.Count + " наград (" + kinds + ")");
        }

        private void Eject()
        {
            ZDO z = nview.GetZDO();

            // On the first owner tick after opening, only the roll happens. The first burst waits
            // 0.7 s, so the opening sound and effect play before any items fly out.
            if (!z.GetBool(RolledKey, false))
            {
                RollReward();
                nextBurst = Time.time + 0.7f;
                Fx("sfx_chest_open", LidTop);
                Fx("vfx_spawn_small", LidTop + Vector3.up * 0.3f);
                return;
            }

            if (Time.time < nextBurst) return;

            Inventory inv = new Inventory("tmap", null, 8, 8);
            string encoded = z.GetString(ItemsKey, "");
            if (encoded.Length > 0) inv.Load(new ZPackage(encoded));

            List<ItemDrop.ItemData> left = inv.GetAllItems();
            // Only once the stored list is empty does the chest move to Empty. After that, Tick
            // stops calling Eject.
            if (left.Count == 0)
            {
                z.Set("pt.enc.state", Empty);
                return;
            }

            List<ItemDrop.ItemData> go = new List<ItemDrop.ItemData>();
            // Takes up to two items from the end of the list per burst, every 0.55 s. The
            // remainder is written back to the ZDO before spawning, so a change of owner resumes
            // the ejection without duplicating items.
            for (int i = 0; i < 2 && left.Count > 0; i++)
            {
                ItemDrop.ItemData it = left[left.Count - 1];
                inv.RemoveItem(it);
                go.Add(it);
            }

            ZPackage pkg = new ZPackage(); inv.Save(pkg);
            z.Set(ItemsKey, pkg.GetBase64());

            LootDrops.SpawnFresh(LidTop + Vector3.up * 0.4f, go);
            Fx("sfx_lootspawn", LidTop);
            nextBurst = Time.time + 0.55f;
        }

        private static void Fx(string prefab, Vector3 at)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (p != null) UnityEngine.Object.Instantiate(p, at, Quaternion.identity);
        }

        public static ItemDrop.ItemData MapIn(Player p, string id)
        {
            if (p == null || string.IsNullOrEmpty(id)) return null;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (TreasureMaps.IsMap(it) && !TreasureMaps.IsRead(it) && TreasureMaps.IdOf(it) == id && TreasureMaps.InThisWorld(it)) return it;
            return null;
        }

        private bool OwedTo(Player p)
        {
            TreasureMaps.Record rec = TreasureMaps.Get(MapId);
            // Lets the player who already opened the map (record state 2) open the chest again
            // without the map item.
            return p != null && rec != null && rec.State == 2 && rec.By == p.GetPlayerID();
        }

        public float GetHoverOffset() { return 0f; }
        public string GetHoverName() { return L.Id("enc.tmap.chest", "Buried Chest"); }

        public string GetHoverText()
        {
            if (nview == null || !nview.IsValid()) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(GetHoverName()).Append("  <color=#9A9A9A>").Append(string.Format(L.Id("enc.level", "Level {0}"), Level)).Append("</color>\n");
            if (StateNow >= Taken) sb.Append("<color=#9A9A9A>").Append(L.Id("enc.tmap.opened", "Opened")).Append("</color>");
            else if (!Exposed()) sb.Append("<color=#9A9A9A>").Append(L.Id("enc.tmap.dig", "Dig away the earth over the lid")).Append("</color>");
            else if (MapIn(Player.m_localPlayer, MapId) != null || OwedTo(Player.m_localPlayer)) sb.Append("[<color=yellow><b>$KEY_Use</b></color>] ").Append(L.Id("enc.tmap.open", "Open"));
            else sb.Append("<color=#e0a060>").Append(L.Id("enc.tmap.bearer-only", "Only the bearer of its map can open it")).Append("</color>");
            return Localization.instance.Localize(sb.ToString());
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's own press is handled; holding the key is ignored.
            if (hold || user != Player.m_localPlayer) return false;
            Player p = (Player)user;

            if (StateNow >= Taken) { p.Message(MessageHud.MessageType.Center, L.Id("enc.tmap.already", "This chest has already been opened")); return false; }
            if (!Exposed()) { p.Message(MessageHud.MessageType.Center, L.Id("enc.tmap.dig", "Dig away the earth over the lid")); return false; }
            if (MapIn(p, MapId) == null && !OwedTo(p))
            {
                p.Message(MessageHud.MessageType.Center, L.Id("enc.tmap.bearer-only", "Only the bearer of its map can open it"));
                return false;
            }

            // Opening is settled through TreasureMaps.Open. On failure the callback reports the
            // chest as already opened. Loot rolling itself happens later on the chest owner's
            // Tick.
            TreasureMaps.Open(MapId, delegate(bool ok)
            {
                if (!ok) { p.Message(MessageHud.MessageType.Center, L.Id("enc.tmap.already", "This chest has already been opened")); return; }
                Fx("sfx_chest_open", LidTop);
                TreasureMaps.Fulfil(p);
            });
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    public static class TreasureMapKinds
    {
        public static string[] Ids { get { return LootDrops.TreasureKinds; } }
        public static bool Known(string id) { return id != null && Array.IndexOf(Ids, id) >= 0; }

        /// <summary>
        /// Falls back to a uniformly random known kind when no level-based pick comes back.
        /// </summary>
        public static string Roll(System.Random rng, int level = int.MaxValue) { return LootDrops.RollTreasureKind(rng, level) ?? Ids[rng.Next(Ids.Length)]; }

        public static string Name(string id) { return LootDrops.TreasureMapName(id); }

        /// <summary>
        /// Returns an empty string for unknown kinds.
        /// </summary>
        public static string Holds(string id)
        {
            switch (id)
            {
                case "weapons": return L.Id("enc.tmap.holds.weapons", "weapons");
                case "armour": return L.Id("enc.tmap.holds.armour", "armour and shields");
                case "currency": return L.Id("enc.tmap.holds.currency", "currency of every kind");
                case "alloys": return L.Id("enc.tmap.holds.alloys", "alloys and glyphs");
                case "runes": return L.Id("enc.tmap.holds.runes", "runes, great runes among them");
                case "jewellery": return L.Id("enc.tmap.holds.jewellery", "rings, belts and trinkets");
                case "jewels": return L.Id("enc.tmap.holds.jewels", "tree jewels");
                case "gems": return L.Id("enc.tmap.holds.gems", "skill gems");
                case "rooms": return L.Id("enc.tmap.holds.rooms", "rooms of the Halls of Oaths");
                case "unique": return L.Id("enc.tmap.holds.unique", "one unique item");
                default: return "";
            }
        }
    }
}
