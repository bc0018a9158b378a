/*
 * Puts the player's sighting perks on the game minimap as pins: ore veins and deposits, world and
 * hall chests, hall openings, rare creatures, fish schools, marked treasure chests, ready
 * kitchens, owned ships and dungeon entrances. A postfix on Minimap.Update runs Scan about once a
 * second. Each scan calls Show for every object that qualifies within the explore radius, and
 * every mark that Show did not touch during that scan is then removed, so the marks dictionary
 * always mirrors the latest scan. Spent or cleared sites get a darkened grey icon, and they are
 * dimmed again after every UpdatePins. Treasure marks are kept in the player's custom data for
 * each world, and the positions of owned ships out of range come from a server RPC. Patches on
 * scene start and teardown empty the caches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>
    /// All state is static, so it outlives a world; the Exit patch and the map-change check in the
    /// Update postfix are what reset it between worlds.
    /// </summary>
    public static class MapSight
    {
        /// <summary>
        /// One pin that this class owns, stored under a string key. Spent mirrors the pin's
        /// m_checked flag and decides whether UpdatePins dims the icon.
        /// </summary>
        class Mark
        {
            public Kind Kind;
            public Vector3 Pos;
            public Minimap.PinData Pin;
            public bool Spent;
            public bool Seen;
        }
        /// <summary>
        /// The integer value of a kind is the prefix of the default keys built by Id, so reordering
        /// the members changes every such key.
        /// </summary>
        enum Kind { Ore, Dungeon, Chest, Rare, Shoal, Ship, Herd, Treasure, Kitchen }
        /// <summary>
        /// Seconds between scans; ChestOpened sets nextScan to zero to force the next frame to
        /// scan.
        /// </summary>
        const float ScanEvery = 1f;
        /// <summary>
        /// The live pin of every current mark, skipping marks that have no pin.
        /// </summary>
        internal static IEnumerable<Minimap.PinData> Pins
        {
            get
            {
                foreach (var m in marks.Values) if (m.Pin != null) yield return m.Pin;
            }
        }
        /// <summary>
        /// Read from Tunables on every use; this is the broken fraction of a vein's hit areas above
        /// which the vein counts as spent.
        /// </summary>
        static float SpentShare => Tunables.Of("ore.spent.share");
        /// <summary>
        /// Keyed either by Id(kind, position) or by an explicit key: "r:" for creatures, "k:" for
        /// kitchens, "s:" for ships, "t:" for treasure spots, "f:" for schools.
        /// </summary>
        static readonly Dictionary<string, Mark> marks = new Dictionary<string, Mark>();
        /// <summary>
        /// The minimap whose m_pins holds the marks' pins; the Update postfix compares it with the
        /// current instance so that a new map starts empty.
        /// </summary>
        static Minimap marksMap;
        /// <summary>
        /// Counts how many times a pin rebuild was requested on a non-null map.
        /// </summary>
        internal static int PinRebuilds;
        /// <summary>
        /// m_pinUpdateRequired makes the vanilla map rebuild its pin elements, which is needed
        /// after pins are added or removed or their icon changes.
        /// </summary>
        static void Dirty(Minimap map)
        {
            if (map == null) return;
            map.m_pinUpdateRequired = true;
            PinRebuilds++;
        }
        /// <summary>
        /// The Time.time at or after which the next scan may run.
        /// </summary>
        static float nextScan;

        /// <summary>
        /// Total milliseconds spent per named scan section; PartMax holds the largest single sample
        /// for each section. Both are only filled while Measure is on.
        /// </summary>
        internal static readonly Dictionary<string, double> PartMs = new Dictionary<string, double>();
        internal static readonly Dictionary<string, double> PartMax = new Dictionary<string, double>();
        internal static bool Measure;
        /// <summary>
        /// When set, every cache and the registry's ore-deposit list are bypassed and the full
        /// lookups run each time.
        /// </summary>
        internal static bool Uncached;

        /// <summary>
        /// Returns zero while Measure is off, so timing costs one flag test.
        /// </summary>
        static long T0() { return Measure ? Stopwatch.GetTimestamp() : 0; }
        static void Part(string what, long t0)
        {
            if (!Measure) return;
            // Converts the tick difference to milliseconds. For example, 25,000 ticks at a
            // frequency of 10,000,000 give 2.5 ms.
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            PartMs.TryGetValue(what, out double s); PartMs[what] = s + ms;
            if (!PartMax.TryGetValue(what, out double m) || ms > m) PartMax[what] = ms;
        }

        /// <summary>
        /// Caches the loaded sprite for each icon id, including a null result, so a missing
        /// resource is looked up only once.
        /// </summary>
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Grey copies keyed by their source sprite, so each sprite is converted once.
        /// </summary>
        static readonly Dictionary<Sprite, Sprite> greys = new Dictionary<Sprite, Sprite>();
        /// <summary>
        /// Maps ore prefab names to icon ids. Scrap and ore of one metal share an id. A null id
        /// still makes the item a sighted ore, but OreIconId then falls back to the "item:" id.
        /// </summary>
        static readonly Dictionary<string, string> SightOres = new Dictionary<string, string>
        {
            { "CopperOre", "ore-copper" }, { "CopperScrap", "ore-copper" }, { "TinOre", "ore-tin" },
            { "IronScrap", "ore-iron-scrap" }, { "IronOre", "ore-iron-scrap" }, { "SilverOre", "ore-silver" },
            { "Obsidian", "ore-obsidian" }, { "BlackMarble", "ore-black-marble" }, { "Softtissue", "ore-soft-tissue" },
            { "FlametalOre", "ore-meteorite" }, { "FlametalOreNew", "ore-flametal" }, { "Grausten", "ore-grausten" },
            { "BlackMetalScrap", null }, { "GoldOre", null },
            { "PT_Azurite", "ore-azurite" }, { "PT_CorruptedAzurite", "ore-azurite-corrupted" },
            { "PT_DivineAzurite", "ore-azurite-divine" }
        };

        /// <summary>
        /// A null id goes straight to the fallback. Otherwise the embedded
        /// "PassiveTree.map.sight-&lt;id&gt;.png" is loaded once, registered with MapIconRegistry
        /// and cached. The fallback is never cached, so it runs on every call while the resource is
        /// missing.
        /// </summary>
        internal static Sprite Icon(string id, Func<Sprite> fallback = null)
        {
            if (id == null) return fallback == null ? null : fallback();
            if (!icons.TryGetValue(id, out Sprite s)) icons[id] = s = MapIconRegistry.Mark(UiKit.LoadSprite("PassiveTree.map.sight-" + id + ".png"));
            return s ?? (fallback == null ? null : fallback());
        }

        static Sprite GreyOf(Sprite s)
        {
            if (s == null) return null;
            // The grey copy is registered with MapIconRegistry only when its source is one of the
            // registry's own sprites.
            if (!greys.TryGetValue(s, out Sprite g)) greys[s] = g = MapIconRegistry.IsOurs(s) ? MapIconRegistry.Mark(Grey(s)) : Grey(s);
            return g;
        }

        /// <summary>
        /// The icon of the item that a prefab drops, or null if the prefab has no ItemDrop or item
        /// data.
        /// </summary>
        static Sprite ItemIcon(GameObject go)
        {
            if (go == null) return null;
            var drop = go.GetComponent<ItemDrop>();
            return drop != null && drop.m_itemData != null ? drop.m_itemData.GetIcon() : null;
        }

        /// <summary>
        /// If the "chest-sight" resource is missing, the wood chest piece's own icon is used.
        /// </summary>
        static Sprite ChestIcon() => Icon("chest-sight", () =>
            {
                var z = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_chest_wood") : null;
                var p = z != null ? z.GetComponent<Piece>() : null;
                return p != null ? p.m_icon : null;
            });
        /// <summary>
        /// Falls back to the vanilla boss pin sprite of the map being drawn.
        /// </summary>
        static Sprite RareIcon(Minimap map) => Icon("rare-creature", () => map.GetSprite(Minimap.PinType.Boss));
        // Falls back to the fish's own item icon.
        static Sprite ShoalIcon(GameObject fish) => Icon("fish-shoal", () => ItemIcon(fish));
        static Sprite ShipIcon() => Icon("harbor-ship", () =>
            {
                var z = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Karve") : null;
                var p = z != null ? z.GetComponent<Piece>() : null;
                return p != null ? p.m_icon : null;
            });
        /// <summary>
        /// Falls back to the vanilla Icon3 pin sprite.
        /// </summary>
        static Sprite HerdIcon(Minimap map) => Icon("named-herd", () => map.GetSprite(Minimap.PinType.Icon3));
        /// <summary>
        /// All kitchens share the single id "kitchen-ready". Only its fallback varies: first the
        /// given prefab's piece icon, then the chest icon.
        /// </summary>
        static Sprite KitchenIcon(string prefab) => Icon("kitchen-ready", () =>
            {
                var z = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                var p = z != null ? z.GetComponent<Piece>() : null;
                return p != null ? p.m_icon : ChestIcon();
            });

        /// <summary>
        /// Caches the sighted ore per DropTable reference; SightOreCached empties it once it grows
        /// past 20,000 entries, which bounds its growth.
        /// </summary>
        static readonly Dictionary<DropTable, GameObject> oreOfTable = new Dictionary<DropTable, GameObject>();
        /// <summary>
        /// Keyed by prefab hash, so every deposit of one prefab shares one answer.
        /// </summary>
        static readonly Dictionary<int, GameObject> oreOfDeposit = new Dictionary<int, GameObject>();
        /// <summary>
        /// Caches prefab names for ore GameObjects, used by the per-mark name tests.
        /// </summary>
        static readonly Dictionary<GameObject, string> oreNames = new Dictionary<GameObject, string>();
        // The map icon id of the ore a drop table yields, or null.
        internal static string OreIdOf(DropTable t) { var o = SightOreOf(t); return o != null ? OreIconId(o) : null; }
        /// <summary>
        /// For example, "CopperScrap" gives "ore-copper", "GoldOre" (mapped to null) gives
        /// "item:GoldOre", and an ore that only the vein table knows, "X", gives "item:X".
        /// </summary>
        internal static string OreIconId(GameObject ore)
        {
            string name = Utils.GetPrefabName(ore);
            return SightOres.TryGetValue(name, out string id) && id != null ? id : "item:" + name;
        }
        /// <summary>
        /// A null table skips the cache and goes through SightOreOf, which returns null for it.
        /// </summary>
        static GameObject SightOreCached(DropTable t)
        {
            if (t == null || Uncached) return SightOreOf(t);
            if (!oreOfTable.TryGetValue(t, out GameObject o))
            {
                if (oreOfTable.Count > 20000) oreOfTable.Clear();
                oreOfTable[t] = o = SightOreOf(t);
            }
            return o;
        }
        /// <summary>
        /// Looks up the deposit's drop table through WeakSpots.OreTable and caches the answer under
        /// the deposit's prefab key.
        /// </summary>
        static GameObject DepositOre(Destructible d)
        {
            if (Uncached) return SightOreOf(WeakSpots.OreTable(d));
            int key = DepositKey(d);
            if (!oreOfDeposit.TryGetValue(key, out GameObject o)) oreOfDeposit[key] = o = SightOreOf(WeakSpots.OreTable(d));
            return o;
        }
        /// <summary>
        /// Uses the prefab hash stored in the ZDO while the net view is valid, and otherwise the
        /// stable hash of the object's prefab name.
        /// </summary>
        static int DepositKey(Destructible d)
        {
            var z = d.m_nview != null && d.m_nview.IsValid() ? d.m_nview.GetZDO() : null;
            return z != null ? z.GetPrefab() : Utils.GetPrefabName(d.gameObject).GetStableHashCode();
        }
        /// <summary>
        /// Any exception thrown during the lookup counts as "not an ore deposit".
        /// </summary>
        internal static bool IsOreDeposit(Destructible d)
        {
            try { return d != null && DepositOre(d) != null; }
            catch { return false; }
        }
        /// <summary>
        /// The same test as IsOreDeposit but without the cache or the exception guard.
        /// </summary>
        internal static bool IsOreDepositFresh(Destructible d)
        {
            return d != null && SightOreOf(WeakSpots.OreTable(d)) != null;
        }
        /// <summary>
        /// Returns "" for null, so name comparisons never see null.
        /// </summary>
        static string OreName(GameObject ore)
        {
            if (ore == null) return "";
            if (Uncached) return Utils.GetPrefabName(ore);
            if (!oreNames.TryGetValue(ore, out string n)) oreNames[ore] = n = Utils.GetPrefabName(ore);
            return n;
        }
        /// <summary>
        /// Returns the first drop entry whose prefab is in SightOres or is known to Veins.OfOre, so
        /// when a table holds several ores, the order of m_drops decides which one is shown.
        /// </summary>
        static GameObject SightOreOf(DropTable t)
        {
            if (t == null || t.m_drops == null) return null;
            foreach (var entry in t.m_drops)
            {
                if (entry.m_item == null) continue;
                if (SightOres.ContainsKey(Utils.GetPrefabName(entry.m_item))) return entry.m_item;
                if (Veins.OfOre(Utils.GetPrefabName(entry.m_item)) != null) return entry.m_item;
            }
            return null;
        }
        internal static bool Sights(DropTable t) { return SightOreOf(t) != null; }
        /// <summary>
        /// True only for the three azurite prefab names.
        /// </summary>
        static bool Azurite(GameObject ore)
        {
            string n = OreName(ore);
            return n == "PT_Azurite" || n == "PT_CorruptedAzurite" || n == "PT_DivineAzurite";
        }
        static bool Soft(GameObject ore) { return OreName(ore) == "Softtissue"; }
        // The boss each ore waits on before it is sighted; ores not listed ask the vein table.
        internal static string OreSightBoss(string ore)
        {
            // Each result is a global key name that Sees passes to Dungeons.BossSlain; a null
            // result from the vein table means the ore is not gated.
            switch (ore)
            {
                case "CopperOre": case "CopperScrap": case "TinOre": return "defeated_eikthyr";
                case "IronScrap": case "IronOre":      return "defeated_gdking";
                case "SilverOre": case "Obsidian":     return "defeated_bonemass";
                case "BlackMetalScrap":                return "defeated_dragon";
                case "BlackMarble": case "Softtissue": return "defeated_goblinking";
                case "FlametalOre": case "Grausten":
                case "FlametalOreNew":                 return "defeated_queen";
                case "GoldOre":                        return "defeated_fader";
                default:                               return Veins.SightBoss(ore);
            }
        }
        /// <summary>
        /// Azurite depends only on azurite sight. Soft tissue is also shown under azurite sight,
        /// without ore sight or a boss. Every other ore needs ore sight plus its boss. For example,
        /// TinOre with ore sight stays hidden until "defeated_eikthyr" is set for the local player.
        /// </summary>
        internal static bool Sees(GameObject ore, bool oreSight, bool azuriteSight)
        {
            if (Azurite(ore)) return azuriteSight;
            if (Soft(ore) && azuriteSight) return true;
            if (!oreSight) return false;
            string need = OreSightBoss(OreName(ore));
            return need == null || Dungeons.BossSlain(Player.m_localPlayer, need);
        }
        /// <summary>
        /// Prefers the registry icon for the ore's id and falls back to the item icon.
        /// </summary>
        static Sprite OreIcon(GameObject ore)
        {
            return ore == null ? null : (MapIconRegistry.Icon(OreIconId(ore)) ?? ItemIcon(ore));
        }

        // The icon id for a dungeon location, matched on its lowercased prefab name, or null.
        internal static string DungeonIconId(string prefab)
        {
            // The first matching rule wins, so order matters. For example, "SunkenCrypt4"
            // lowercases to "sunkencrypt4" and gets the sunken crypt icon before the general
            // "crypt" rule can claim it, and the Hildir prefixes are tested before all the others.
            if (string.IsNullOrEmpty(prefab)) return null;
            var n = prefab.ToLowerInvariant();
            if (n.StartsWith("hildir_crypt")) return "dungeon-burial-chambers"; // Hildir's crypts share the burial chambers icon.
            if (n.StartsWith("hildir_cave")) return "dungeon-frost-cave";
            if (n.StartsWith("hildir_plainsfortress") || n.StartsWith("hildir_fortress")) return "dungeon-ruins-tower";
            if (n.StartsWith("sunkencrypt")) return "dungeon-sunken-crypt"; // ahead of the general crypt rule
            if (n.StartsWith("crypt")) return "dungeon-burial-chambers";
            if (n.StartsWith("mountaincave")) return "dungeon-frost-cave";
            if (n.StartsWith("mistlands_dvergrtownentrance")) return "dungeon-infested-mine";
            if (n.StartsWith("mistlands_dvergrbossentrance")) return "boss-queen";
            if (n.StartsWith("trollcave")) return "dungeon-troll-cave";
            if (n.StartsWith("bearcave")) return "dungeon-bear-cave";
            if (n.StartsWith("morgenhole")) return "dungeon-morgen-hole";
            if (n.StartsWith("morkborg")) return "dungeon-morkhalla";
            if (n.StartsWith("thehole")) return "dungeon-winding-tunnels";
            if (n.Contains("charredfortress")) return "dungeon-charred-fortress";
            if (n.StartsWith("goblincamp")) return "dungeon-goblin-camp";
            // Tower ruins, including the Ashlands variants.
            if (n.StartsWith("stonetowerruins") || n.Contains("ashlandruins") || n.StartsWith("ashlands_ruins")) return "dungeon-ruins-tower";
            return null;
        }

        // A Hildir quest dungeon; its icon gets a marker overlay.
        static bool Quest(string prefab)
        {
            // The match ignores case, so "hildir_cave1" counts as a quest dungeon.
            return prefab != null && prefab.StartsWith("Hildir_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Composited quest icons, cached per base sprite.
        /// </summary>
        static readonly Dictionary<Sprite, Sprite> quests = new Dictionary<Sprite, Sprite>();

        static Sprite QuestOf(Sprite s)
        {
            if (s == null) return null;
            // Lays the "marker-generic" icon over the base sprite through ShipCrate.Compose,
            // passing 0.46, and builds each combination once.
            if (!quests.TryGetValue(s, out Sprite q)) quests[s] = q = ShipCrate.Compose(s, MapIconRegistry.Icon("marker-generic"), 0.46f);
            return q;
        }

        /// <summary>
        /// A prefab without a known id gets the vanilla Icon4 pin sprite, and quest prefabs also
        /// get the marker overlay.
        /// </summary>
        static Sprite DungeonIcon(Minimap map, string prefab)
        {
            Sprite s = Icon(DungeonIconId(prefab), () => map.GetSprite(Minimap.PinType.Icon4));
            return Quest(prefab) ? QuestOf(s) : s;
        }

        // A darkened greyscale copy of a sprite, for spent or cleared sites.
        static Sprite Grey(Sprite source)
        {
            // A sprite without a texture is returned unchanged, and so is the source after any
            // exception, so a failed conversion leaves the colour icon on the map.
            if (source == null || source.texture == null) return source;
            RenderTexture temp = null;
            // The active render texture is saved and restored in finally, so other rendering is
            // not left pointing at the temporary target.
            RenderTexture previous = RenderTexture.active;
            try
            {
                var rect = source.textureRect;
                // Width and height are rounded and kept at least 1, so an empty rect still
                // produces a valid texture.
                int w = Mathf.Max(1, Mathf.RoundToInt(rect.width)), h = Mathf.Max(1, Mathf.RoundToInt(rect.height));
                // The icon atlas is not readable, so route the pixels through a render texture.
                temp = RenderTexture.GetTemporary(source.texture.width, source.texture.height, 0,
                    RenderTextureFormat.ARGB32);
                Graphics.Blit(source.texture, temp);
                RenderTexture.active = temp;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                // Reads only the sprite's own rectangle out of the blitted atlas into the new
                // texture.
                tex.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
                var pixels = tex.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    var px = pixels[i];
                    // Luminance uses the weights 0.299, 0.587 and 0.114, then darkens by 0.7. For
                    // example, pure red (255, 0, 0) gives 255 × 0.299 × 0.7 ≈ 53.4, which rounds
                    // to 53. Alpha is kept.
                    byte v = (byte)Mathf.Clamp(Mathf.RoundToInt((px.r * 0.299f + px.g * 0.587f + px.b * 0.114f) * 0.7f), 0, 255);
                    pixels[i] = new Color32(v, v, v, px.a);
                }
                tex.SetPixels32(pixels);
                tex.Apply(false, false);
                // The new sprite covers the whole copied texture, has a centred pivot and keeps
                // the source's pixels per unit, so it draws at the same size.
                return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
            }
            catch { return source; }
            finally
            {
                RenderTexture.active = previous;
                if (temp != null) RenderTexture.ReleaseTemporary(temp);
            }
        }

        // A vein is spent once the broken share of its hit areas passes the tuned threshold.
        public static bool Spent(MineRock5 v)
        {
            // A vein with no hit areas never counts as spent.
            if (v == null || v.m_hitAreas == null || v.m_hitAreas.Count == 0) return false;
            int alive = 0;
            foreach (var area in v.m_hitAreas) if (area != null && area.m_health > 0) alive++;
            // Broken share = 1 − alive/total. For example, with 10 areas of which 3 still have
            // health, the share is 0.7, which is spent under a tuned share of 0.6.
            return 1f - (float)alive / v.m_hitAreas.Count > SpentShare;
        }
        public static bool Spent(MineRock v)
        {
            if (v == null || v.m_hitAreas == null || v.m_hitAreas.Length == 0) return false;
            int alive = 0;
            // For this rock type, an area counts as alive while its GameObject is active.
            foreach (var area in v.m_hitAreas) if (area != null && area.gameObject.activeSelf) alive++;
            return 1f - (float)alive / v.m_hitAreas.Length > SpentShare;
        }
        /// <summary>
        /// A chest without a ZDO counts as empty. A chest whose default items have not been added
        /// yet counts as full; otherwise the inventory's item count decides.
        /// </summary>
        static bool HasLoot(Container c)
        {
            var z = c.m_nview != null ? c.m_nview.GetZDO() : null;
            if (z == null) return false;
            if (c.m_defaultItems != null && c.m_defaultItems.m_drops != null && c.m_defaultItems.m_drops.Count > 0 && !z.GetBool(ZDOVars.s_addedDefaultItems)) return true;
            var inv = c.GetInventory();
            return inv != null && inv.NrOfItems() > 0;
        }
        // Player constructions are left off the map; they are not treasure and would spam it in a
        // base.
        static bool WorldChest(Container c) { return WorldChests.IsWorld(c); }

        /// <summary>
        /// For example, a chest (Kind value 2) at (103.6, 5, -47.2) gets "2:104_-47". Two objects
        /// of one kind that round to the same metre share a single mark.
        /// </summary>
        static string Id(Kind k, Vector3 p)
        {
            return ((int)k).ToString(CultureInfo.InvariantCulture) + ":" + Mathf.RoundToInt(p.x).ToString(CultureInfo.InvariantCulture)
                + "_" + Mathf.RoundToInt(p.z).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Show creates, updates or keeps the mark under key. A null icon is skipped. A key hidden
        /// through MapForget is skipped before it is recorded in seenNow, so an existing mark under
        /// that key is removed by the scan's final pass.
        /// </summary>
        static void Show(Minimap map, Kind kind, Vector3 pos, Sprite icon, bool spent, string key = null, string name = null)
        {
            if (icon == null) return;
            key = key ?? Id(kind, pos);
            if (MapForget.Hidden("s:" + key)) return;
            Sources();
            // Recording the key here is what keeps the mark alive through the removal pass at the
            // end of Scan.
            seenNow.Add(key);
            // A null name and an empty name compare equal.
            if (marks.TryGetValue(key, out var old) && (old.Pin.m_name ?? "") != (name ?? ""))
            {
                // A mark whose name changed is rebuilt from scratch.
                map.DestroyPinMarker(old.Pin);
                map.m_pins.Remove(old.Pin);
                marks.Remove(key);
            }
            // New pins use type None, are not saved with the map (m_save false), and show the
            // spent state through m_checked.
            if (!marks.TryGetValue(key, out var mark))
            {
                mark = new Mark { Kind = kind, Pos = pos };
                mark.Pin = new Minimap.PinData
                {
                    m_name = name ?? "", m_type = Minimap.PinType.None, m_icon = icon, m_pos = pos,
                    m_save = false, m_checked = spent
                };
                // Name data is attached only when a name is given, so unnamed marks draw no label.
                if (!string.IsNullOrEmpty(name)) mark.Pin.m_NamePinData = new Minimap.PinNameData(mark.Pin);
                map.m_pins.Add(mark.Pin);
                marks[key] = mark;
                mark.Spent = spent;
                Dirty(map);
            }
            // Movements of up to 1 m are ignored. A move changes only the pin's position and does
            // not request a rebuild.
            if ((mark.Pos - pos).sqrMagnitude > 1f)
            {
                mark.Pos = pos;
                mark.Pin.m_pos = pos;
            }
            // A changed icon or spent state also updates the live icon element if one exists, so
            // the change shows before the rebuild.
            if (mark.Pin.m_icon != icon || mark.Spent != spent)
            {
                mark.Pin.m_icon = icon;
                mark.Pin.m_checked = spent;
                mark.Spent = spent;
                if (mark.Pin.m_iconElement != null) mark.Pin.m_iconElement.sprite = icon;
                Dirty(map);
            }
        }

        // Hands the marks to the forget list once, so a forgotten mark stays hidden.
        static void Sources()
        {
            // sourced is never reset, so the provider is registered once per session, however many
            // worlds are entered.
            if (sourced) return;
            sourced = true;
            MapForget.Source(Keyed);
        }

        /// <summary>
        /// Every key gets the "s:" prefix, which matches the MapForget.Hidden check in Show, so a
        /// forgotten mark is hidden under the same key.
        /// </summary>
        static IEnumerable<KeyValuePair<Minimap.PinData, string>> Keyed()
        {
            foreach (var m in marks) if (m.Value.Pin != null) yield return new KeyValuePair<Minimap.PinData, string>(m.Value.Pin, "s:" + m.Key);
        }

        static bool sourced;

        /// <summary>
        /// Pin markers are destroyed only when the map and its pin list exist. The dictionary is
        /// emptied either way, and a rebuild is requested only if there were marks.
        /// </summary>
        static void Clear(Minimap map)
        {
            bool any = marks.Count > 0;
            if (map != null && map.m_pins != null)
                foreach (var m in marks.Values) { map.DestroyPinMarker(m.Pin); map.m_pins.Remove(m.Pin); }
            marks.Clear();
            if (any) Dirty(map);
        }

        /// <summary>
        /// Reused result buffers for Registry.Near. chestBuf is shared by Scan, ChestAt,
        /// ChestOpened and ChestNear, so a loop over one Near result must not call another method
        /// that refills it.
        /// </summary>
        static readonly List<MineRock5> veinBuf = new List<MineRock5>();
        static readonly List<MineRock> rockBuf = new List<MineRock>();
        static readonly List<Destructible> destructBuf = new List<Destructible>();
        static readonly List<Container> chestBuf = new List<Container>();
        /// <summary>
        /// Keys shown during the current scan; Treasures also reads it to skip spots already
        /// covered by a live chest mark.
        /// </summary>
        static readonly HashSet<string> seenNow = new HashSet<string>();

        /// <summary>
        /// The radius is the map's explore radius, with 10 m as the minimum. Inside an interior,
        /// ore, school, gate and dungeon sections are skipped, and chests and creatures must pass
        /// SameFloor. Each section is timed through Part.
        /// </summary>
        static void Scan(Minimap map, Player p, StatSet s)
        {
            seenNow.Clear();
            Vector3 me = p.transform.position;
            float radius = Mathf.Max(10f, map.m_exploreRadius);
            bool inside = p.InInterior();
            bool oreOn = s.Has(Stat.OreSight), azuOn = s.Has(Stat.AzuriteSight);
            long t0 = T0();
            if ((oreOn || azuOn) && !inside)
            {
                // Veins are marked only while not spent; non-azurite finds are also reported to
                // the crafting quests as a found deposit.
                foreach (var vein in Registry.Near(Registry.Veins, veinBuf, me, radius))
                {
                    GameObject ore = SightOreCached(vein.m_dropItems);
                    if (ore != null && Sees(ore, oreOn, azuOn) && !Spent(vein))
                    {
                        Show(map, Kind.Ore, vein.transform.position, OreIcon(ore), false);
                        if (!Azurite(ore)) CraftQuestWorldAdapters.Discovered(vein, "find-deposit", CraftWorkRuntime.Normalize(ore.name));
                    }
                }
                Part("ore: veins", t0); t0 = T0();
                foreach (var rock in Registry.Near(Registry.Rocks, rockBuf, me, radius))
                {
                    GameObject ore = SightOreCached(rock.m_dropItems);
                    if (ore != null && Sees(ore, oreOn, azuOn) && !Spent(rock))
                    {
                        Show(map, Kind.Ore, rock.transform.position, OreIcon(ore), false);
                        if (!Azurite(ore)) CraftQuestWorldAdapters.Discovered(rock, "find-deposit", CraftWorkRuntime.Normalize(ore.name));
                    }
                }
                Part("ore: rocks", t0); t0 = T0();
                // With Uncached set, every destructible nearby is scanned and DepositOre filters
                // out the ones that are not ore deposits.
                foreach (var node in Registry.Near(Uncached ? Registry.Destructibles : Registry.OreDeposits, destructBuf, me, radius))
                {
                    GameObject ore = DepositOre(node);
                    if (ore == null || !Sees(ore, oreOn, azuOn)) continue;
                    Show(map, Kind.Ore, node.transform.position, OreIcon(ore), false);
                    if (!Azurite(ore)) CraftQuestWorldAdapters.Discovered(node, "find-deposit",
                        CraftWorkRuntime.Normalize(ore.name));
                }
            }
            // Part runs even when the ore section was skipped, so the timings line up from scan to
            // scan.
            Part("ore: deposits", t0); t0 = T0();
            if (s.Has(Stat.ChestSight))
                foreach (var c in Registry.Near(Registry.Chests, chestBuf, me, radius))
                    if (WorldChest(c) && SameFloor(me, c.transform.position, inside))
                    {
                        bool spent = !HasLoot(c);
                        Show(map, Kind.Chest, c.transform.position, spent ? GreyOf(ChestIcon()) : ChestIcon(), spent);
                    }
            // In the halls, HallsDelver.Marks yields (position, spent, treasure-marked) tuples.
            if (inside && (s.Has(Stat.ChestSight) || s.Has(Stat.TreasureMap) || s.Has(Stat.Breadcrumbs)))
            {
                // Chest sight shows every hall chest; a treasure map only the marked ones.
                foreach (var d in HallsDelver.Marks(me, radius))
                {
                    if (!s.Has(Stat.ChestSight) && !(d.Item3 && s.Has(Stat.TreasureMap))) continue;
                    // A chest shown only because of the treasure map uses Kind.Treasure, so its
                    // key differs from the key the same chest would get under chest sight.
                    Show(map, d.Item3 && !s.Has(Stat.ChestSight) ? Kind.Treasure : Kind.Chest, d.Item1,
                        d.Item2 ? GreyOf(ChestIcon()) : ChestIcon(), d.Item2);
                }
                // Hall openings reuse the "Crypt2" dungeon icon, which resolves to the burial
                // chambers id.
                if (s.Has(Stat.Breadcrumbs))
                    foreach (var o in HallsDelver.Openings(me))
                        Show(map, Kind.Dungeon, o, DungeonIcon(map, "Crypt2"), false);
            }
            Part("chests + halls inside", t0); t0 = T0();
            if (s.Has(Stat.RareSight))
                foreach (var c in Character.GetAllCharacters())
                {
                    // Players, tamed, dead and non-rare characters are skipped.
                    if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead() || !Rare(c)) continue;
                    Vector3 at = c.transform.position;
                    if (Utils.DistanceXZ(me, at) > radius || !SameFloor(me, at, inside)) continue;
                    // Keyed by the creature's ZDOID rather than its position, so one mark follows
                    // the creature as it moves.
                    Show(map, Kind.Rare, at, RareIcon(map), false, "r:" + c.GetZDOID());
                }
            Part("rare creatures", t0); t0 = T0();
            if (s.Has(Stat.ShoalSight) && !inside) Shoals(map, me, radius);
            Part("shoals", t0); t0 = T0();
            if (s.Has(Stat.TreasureMap)) Treasures(map, p);
            Part("treasure maps", t0); t0 = T0();
            if (s.Has(Stat.KitchenBell))
                foreach (var r in CraftCook.Ready(p))
                    Show(map, Kind.Kitchen, r.Value.Pos, KitchenIcon(r.Value.Prefab), false, "k:" + r.Key);
            Part("kitchen", t0); t0 = T0();
            // Loaded ships are matched by the creator of their piece. Ships reported by the server
            // fill in the rest, skipping ids already found nearby. Both use "s:" plus the ZDO uid,
            // so each ship has only one mark.
            if (s.Has(Stat.HarborMark))
            {
                AskFar(p);
                var nearIds = new HashSet<string>();
                long me2 = p.GetPlayerID();
                foreach (var m in Ship.Instances)
                {
                    var ship = m as Ship;
                    var piece = ship != null ? ship.GetComponentInParent<Piece>() : null;
                    var nv = piece != null ? piece.GetComponent<ZNetView>() : null;
                    if (piece == null || nv == null || !nv.IsValid()) continue;
                    if (piece.GetCreator() != me2) continue;
                    string id = nv.GetZDO().m_uid.ToString();
                    nearIds.Add(id);
                    Show(map, Kind.Ship, ship.transform.position, ShipIcon(), false, "s:" + id);
                }
                // Server-reported entries can lag by up to the ask interval plus the reply time,
                // so a far ship's mark may trail its real position.
                foreach (var known in far)
                    if (known.Ship && !nearIds.Contains(known.Id))
                        Show(map, Kind.Ship, known.Pos, ShipIcon(), false, "s:" + known.Id);
            }
            Part("ships", t0); t0 = T0();
            if (s.Has(Stat.DungeonSight) && !inside)
            {
                // Hall doors are not Location instances, so the seal shows through its own marker
                // rather than a location neighbourhood.
                IEnumerable<HallsGate> gates = Uncached
                    ? (IEnumerable<HallsGate>)UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None)
                    : HallsGate.Live;
                foreach (var gate in gates)
                    if (gate != null && Utils.DistanceXZ(me, gate.transform.position) <= radius)
                    {
                        // A resting gate is shown grey and marked as spent.
                        bool dry = HallsCooldown.Resting(gate);
                        Sprite sprite = DungeonIcon(map, "Crypt2");
                        Show(map, Kind.Dungeon, gate.transform.position, dry ? GreyOf(sprite) : sprite, dry);
                    }
            }
            Part("halls gates", t0); t0 = T0();
            if (s.Has(Stat.DungeonSight) && !inside)
            {
                foreach (var l in Location.s_allLocations)
                {
                    if (l == null) continue;
                    Vector3 at = l.transform.position;
                    if (Utils.DistanceXZ(me, at) > radius) continue;
                    string prefab = Utils.GetPrefabName(l.gameObject);
                    // A location qualifies if it has an interior, is a dungeon location, or has a
                    // known dungeon icon id.
                    if (!l.m_hasInterior && !Dungeons.IsDungeonLocation(prefab) && DungeonIconId(prefab) == null) continue;
                    bool cleared = Dungeons.IsCleared(l);
                    Sprite sp = DungeonIcon(map, prefab);
                    Show(map, Kind.Dungeon, at, cleared ? GreyOf(sp) : sp, cleared);
                    CraftQuestWorldAdapters.Discovered(l, "find-dungeon", prefab);
                }
            }
            Part("dungeons", t0); t0 = T0();
            // Keys are collected first and removed afterwards, because the dictionary cannot be
            // changed while it is being enumerated.
            List<string> gone = null;
            foreach (var m in marks)
                if (!seenNow.Contains(m.Key))
                    (gone ?? (gone = new List<string>())).Add(m.Key);
            if (gone != null)
            {
                foreach (var key in gone)
                {
                    var m = marks[key];
                    map.DestroyPinMarker(m.Pin); map.m_pins.Remove(m.Pin); marks.Remove(key);
                }
                Dirty(map);
            }
            Part("gone marks", t0);
        }

        // Inside, only marks within a floor's height of the player count; outside, the whole
        // radius applies.
        const float ShoalApart = 12f;
        /// <summary>
        /// Outside, this is always true. Inside, the height difference must stay under 12 m; for
        /// example, a chest 15 m below the player is left off.
        /// </summary>
        static bool SameFloor(Vector3 me, Vector3 at, bool inside) { return !inside || Mathf.Abs(me.y - at.y) < ShoalApart; }
        /// <summary>
        /// A creature is rare if it is a boss or its star tier is at least Rare.
        /// </summary>
        static bool Rare(Character c) { return c.IsBoss() || CreatureStars.Tier(CreatureStars.Of(c)) >= ItemRarity.Rare; }

        static readonly List<KeyValuePair<Vector3, GameObject>> fishNow = new List<KeyValuePair<Vector3, GameObject>>();
        /// <summary>
        /// Fish within the radius are grouped greedily. Each fish not yet taken starts a school and
        /// takes the later fish of the same prefab within 12 m of it, measured from that first
        /// fish, not from the centre. The mark sits at the school's average position.
        /// </summary>
        static void Shoals(Minimap map, Vector3 me, float radius)
        {
            fishNow.Clear();
            foreach (var f in Fish.Instances)
            {
                var fish = f as Fish;
                if (fish == null) continue;
                Vector3 at = fish.transform.position;
                if (Utils.DistanceXZ(me, at) <= radius) fishNow.Add(new KeyValuePair<Vector3, GameObject>(at, fish.gameObject));
            }
            bool[] taken = new bool[fishNow.Count];
            for (int i = 0; i < fishNow.Count; i++)
            {
                if (taken[i]) continue;
                string prefab = Utils.GetPrefabName(fishNow[i].Value);
                Vector3 sum = fishNow[i].Key;
                int n = 1;
                taken[i] = true;
                for (int k = i + 1; k < fishNow.Count; k++)
                    if (!taken[k] && Utils.GetPrefabName(fishNow[k].Value) == prefab && Utils.DistanceXZ(fishNow[i].Key, fishNow[k].Key) <= ShoalApart)
                    {
                        taken[k] = true;
                        sum += fishNow[k].Key;
                        n++;
                    }
                Vector3 at = sum / n;
                // The key is the 40 m grid cell of the school's first fish, wider than the apart
                // test, so a slow school keeps its key between scans.
                Show(map, Kind.Shoal, at, ShoalIcon(fishNow[i].Value), false,
                    "f:" + prefab + ":" + Mathf.RoundToInt(fishNow[i].Key.x / 40f) + "_"
                    + Mathf.RoundToInt(fishNow[i].Key.z / 40f), null);
            }
        }

        static float TreasureChance => Tunables.Of("treasure.chance");
        static readonly List<string> treasures = new List<string>();
        /// <summary>
        /// One save key per world UID, with "0" used when no network instance exists.
        /// </summary>
        static string TreasureKey { get { return "pt.sight.tmap." + (ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : "0"); } }
        static string treasuresFor;
        /// <summary>
        /// Reloads only when the world key changes. Entries are "x_y_z" strings joined by ';', and
        /// empty entries are dropped.
        /// </summary>
        static void LoadTreasures(Player p)
        {
            string key = TreasureKey;
            if (treasuresFor == key) return;
            treasuresFor = key;
            treasures.Clear();
            if (p != null && p.m_customData != null && p.m_customData.TryGetValue(key, out string raw) && !string.IsNullOrEmpty(raw))
                treasures.AddRange(raw.Split(';'));
            treasures.RemoveAll(string.IsNullOrEmpty);
        }
        /// <summary>
        /// Rounded integer coordinates; for example, (12.4, 30.6, -7.4) becomes "12_31_-7".
        /// </summary>
        static string TreasureId(Vector3 v)
        {
            return Mathf.RoundToInt(v.x).ToString() + "_" + Mathf.RoundToInt(v.y).ToString() + "_" + Mathf.RoundToInt(v.z).ToString();
        }
        /// <summary>
        /// Accepts exactly three integer parts, otherwise returns false and leaves at at zero. A
        /// minus sign inside a part parses, because the separator is '_'.
        /// </summary>
        static bool ParseTreasure(string s, out Vector3 at)
        {
            at = Vector3.zero;
            var parts = s.Split('_');
            if (parts.Length != 3) return false;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)) return false;
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y)) return false;
            if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int z)) return false;
            at = new Vector3(x, y, z);
            return true;
        }
        // A marked spot's chest is the first one within two metres.
        static Container ChestAt(Vector3 at)
        {
            // The squared-distance test < 4 is the 2 m limit.
            foreach (var c in Registry.Near(Registry.Chests, chestBuf, at, 2f))
                if ((c.transform.position - at).sqrMagnitude < 4f) return c;
            return null;
        }
        /// <summary>
        /// Distance limits and the wait for Gone: within 40 m of the spot, and 4 s of continuous
        /// absence.
        /// </summary>
        const float GoneNear = 40f, GoneAfter = 4f;
        static readonly Dictionary<string, float> missingSince = new Dictionary<string, float>();
        // A marked chest not found this scan may be gone, or only unloaded. It counts as missing once
        // the player is near the spot, its zone is loaded and it is not there; an unloaded zone is
        // never read as empty ground. The spot must also stay empty for a few seconds running, so a
        // chest that is only loading cannot drop its own marker.
        static bool Gone(string k, Vector3 at, Vector3 me, Container c)
        {
            // A world chest standing at the spot clears any running countdown.
            if (c != null && WorldChest(c)) { missingSince.Remove(k); return false; }
            var zones = ZoneSystem.instance;
            // The player must be within 40 m horizontally and 30 m vertically of the spot, with
            // its zone loaded; otherwise the countdown is reset.
            if (!(Utils.DistanceXZ(me, at) < GoneNear && Mathf.Abs(me.y - at.y) < 30f && zones != null && zones.IsZoneLoaded(at)))
            {
                missingSince.Remove(k);
                return false;
            }
            // For example, the first miss at t = 100 starts the countdown and returns false, and a
            // miss at t = 104 returns true. Stepping away at t = 102 resets it.
            if (!missingSince.TryGetValue(k, out float since)) { missingSince[k] = Time.time; return false; }
            return Time.time - since >= GoneAfter;
        }
        // One small save key, written when the marked spots change rather than each scan.
        static void SaveTreasures(Player p) { if (p != null && p.m_customData != null) p.m_customData[TreasureKey] = string.Join(";", treasures); }
        /// <summary>
        /// Expired spots are collected during the loop and removed afterwards. Each remaining spot
        /// is shown greyed if its chest is loaded and empty.
        /// </summary>
        static void Treasures(Minimap map, Player p)
        {
            LoadTreasures(p);
            List<string> gone = null;
            Vector3 me = p.transform.position;
            foreach (var t in treasures)
            {
                if (!ParseTreasure(t, out Vector3 at)) continue;
                Container here = ChestAt(at);
                if (Gone(t, at, me, here))
                {
                    (gone ?? (gone = new List<string>())).Add(t);
                    continue;
                }
                // Id(Kind.Chest, at) rounds the stored integers to the same key that chest sight
                // gives the live chest, so one chest is not marked twice.
                if (seenNow.Contains(Id(Kind.Chest, at))) continue; // The live chest pin is the chest itself.
                bool spent = here != null && !HasLoot(here);
                Show(map, Kind.Treasure, at, spent ? GreyOf(ChestIcon()) : ChestIcon(), spent, "t:" + t);
            }
            if (gone != null)
            {
                // The removed spots are saved at once and logged.
                foreach (var t in gone) { treasures.Remove(t); missingSince.Remove(t); }
                SaveTreasures(p);
                Plugin.Log?.LogInfo("[Карта сокровищ] сундука под меткой больше нет, метка снята: " + string.Join(", ", gone.ToArray()));
            }
        }
        /// <summary>
        /// A position counts as already marked within 2.5 m horizontally and 3 m vertically of a
        /// stored spot.
        /// </summary>
        static bool Treasured(Vector3 pos)
        {
            foreach (var t in treasures)
            {
                if (!ParseTreasure(t, out Vector3 at)) continue;
                if (Utils.DistanceXZ(at, pos) < 2.5f && Mathf.Abs(at.y - pos.y) < 3f) return true;
            }
            return false;
        }
        // Forgets the visible treasure mark nearest pos within radius, and saves the change.
        internal static bool ForgetTreasureNear(Vector3 pos, float radius)
        {
            var p = Player.m_localPlayer;
            if (p == null) return false;
            LoadTreasures(p);
            string found = null;
            float best = radius;
            foreach (var t in treasures)
            {
                if (!ParseTreasure(t, out Vector3 at)) continue;
                if (!marks.TryGetValue("t:" + t, out var m)) continue;
                if (m.Pin?.m_uiElement == null || !m.Pin.m_uiElement.gameObject.activeInHierarchy) continue;
                float d = Utils.DistanceXZ(pos, at);
                if (d < best) { best = d; found = t; }
            }
            if (found == null) return false;
            treasures.Remove(found);
            missingSince.Remove(found);
            SaveTreasures(p);
            if (marks.TryGetValue("t:" + found, out var mark) && marksMap != null)
            {
                marksMap.DestroyPinMarker(mark.Pin);
                marksMap.m_pins.Remove(mark.Pin);
                marks.Remove("t:" + found);
                marksMap.m_pinUpdateRequired = true;
            }
            return true;
        }
        [HarmonyPatch(typeof(Minimap), "RemovePinUnderPointer")]
        static class Minimap_RemoveTreasure
        {
            /// <summary>
            /// Returning false skips vanilla pin removal. A treasure mark is tried first, then the
            /// MapForget marks, and vanilla runs only when neither took the click.
            /// </summary>
            static bool Prefix(Minimap __instance)
            {
                var pos = __instance.ScreenToWorldPoint(ZInput.pointerPosition);
                bool gone = ForgetTreasureNear(pos, __instance.PinInteractRadius);
                return !gone && !MapForget.ForgetNear(__instance, pos, __instance.PinInteractRadius);
            }
        }

        // Opening a world chest may mark the nearest other unlooted world chest on the map.
        internal static void ChestOpened(Container opened, Player p)
        {
            // Only a world chest opened while the treasure map stat is active can mark another
            // chest.
            var s = Progress.Current != null ? Progress.Current.Stats : null;
            if (p == null || s == null || !s.Has(Stat.TreasureMap) || opened == null || !WorldChest(opened)) return;
            LoadTreasures(p);
            string openedId = TreasureId(opened.transform.position);
            // Random.value lies between 0 and 1, so a chance of 0.25 marks a chest on roughly one
            // open in four.
            if (UnityEngine.Random.value >= TreasureChance) return;
            Container pick = null;
            float best = float.MaxValue;
            // Picks the nearest loaded world chest that still has loot, is not the opened chest or
            // its rounded spot, is not already marked, and lies more than 2 m from the opened
            // chest.
            foreach (var c in Registry.Live(Registry.Chests, chestBuf))
            {
                if (c == opened || !WorldChest(c) || !HasLoot(c)) continue;
                if (TreasureId(c.transform.position) == openedId) continue;
                if (Treasured(c.transform.position)) continue;
                if ((c.transform.position - opened.transform.position).sqrMagnitude < 4f) continue;
                float d = (c.transform.position - opened.transform.position).sqrMagnitude;
                if (d < best) { best = d; pick = c; }
            }
            if (pick == null) return;
            // The newest spot goes at the end, and the list is trimmed from the front to
            // TreasureMax, so the oldest marks are dropped first.
            treasures.Add(TreasureId(pick.transform.position));
            while (treasures.Count > TreasureMax) treasures.RemoveAt(0);
            SaveTreasures(p);
            p.Message(MessageHud.MessageType.Center, L.Id("ui.sight.treasure-marked", "A chest nearby is marked on your map"));
            // Forces a scan on the next map update so the new mark appears at once.
            nextScan = 0f;
        }
        const int TreasureMax = 30;

        /// <summary>
        /// Rounded x and z only, formatted with the invariant culture; for example, (3.6, 9, -12.2)
        /// becomes "4_-12".
        /// </summary>
        static string SpotKey(Vector3 p) { return Mathf.RoundToInt(p.x).ToString(CultureInfo.InvariantCulture) + "_" + Mathf.RoundToInt(p.z).ToString(CultureInfo.InvariantCulture); }

        // The nearest world chest within 3 m of a spot, on roughly the same level.
        static Container ChestNear(Vector3 at)
        {
            Container pick = null;
            float best = 3f;
            foreach (var c in Registry.Near(Registry.Chests, chestBuf, at, 8f))
            {
                float d = Utils.DistanceXZ(c.transform.position, at);
                if (d < best && Mathf.Abs(c.transform.position.y - at.y) < 6f
                    && WorldChest(c)) { best = d; pick = c; }
            }
            return pick;
        }

        /// <summary>
        /// Refill due times per chest spot, in CraftDelver.WorldNow units. They survive while the
        /// chest is unloaded, so a distant pin keeps its countdown.
        /// </summary>
        static readonly Dictionary<string, double> refillAt = new Dictionary<string, double>();
        /// <summary>
        /// Countdown text for each pin, rebuilt every scan; refillLabels holds the text objects
        /// that show it.
        /// </summary>
        static readonly Dictionary<Minimap.PinData, string> refillText = new Dictionary<Minimap.PinData, string>();
        static readonly Dictionary<Minimap.PinData, TMPro.TextMeshProUGUI> refillLabels
            = new Dictionary<Minimap.PinData, TMPro.TextMeshProUGUI>();

        // Resolve a pin's chest, with the countdown recorded against the chest's spot rather
        // than the pin so pins on one chest share one.
        static void RefillFor(Minimap.PinData pin, Vector3 at, double now)
        {
            if (pin == null) return;
            Container c = ChestNear(at);
            string spot = SpotKey(c != null ? c.transform.position : at);
            // With the chest loaded, its current refill time replaces or removes the stored one.
            // With no chest near, the last stored value for the spot is used.
            if (c != null)
            {
                if (CraftDelver.RefillsAt(c, out double t)) refillAt[spot] = t;
                else refillAt.Remove(spot);
            }
            // Only a due time still in the future produces text.
            if (refillAt.TryGetValue(spot, out double due) && due - now > 0d)
                refillText[pin] = CraftDelver.Clock(due - now);
        }

        // The refill countdown beneath a delver-filled chest's pin.
        static void Refills(Minimap map, StatSet s)
        {
            // Without second sweep nothing is resolved, so ApplyRefills removes every existing
            // label.
            refillText.Clear();
            if (s.Has(Stat.SecondSweep))
            {
                double now = CraftDelver.WorldNow;
                foreach (var m in marks.Values)
                    if (m.Kind == Kind.Chest || m.Kind == Kind.Treasure) RefillFor(m.Pin, m.Pos, now);
                // Other pins with the chest icon are resolved too, so a hand-marked chest
                // carries the countdown as well.
                foreach (var pin in map.m_pins)
                    if (QuickMark.IconAt(pin) == "chest-sight") RefillFor(pin, pin.m_pos, now);
            }
            ApplyRefills();
        }

        /// <summary>
        /// The first pass destroys labels whose object is gone, whose pin no longer has text, whose
        /// pin lost its element, or that are no longer under the pin's current element because the
        /// map recreated it. Labels are created only on pins that are active, and their text is set
        /// only when it changes.
        /// </summary>
        static void ApplyRefills()
        {
            List<Minimap.PinData> dead = null;
            foreach (var kv in refillLabels)
                if (kv.Value == null || !refillText.ContainsKey(kv.Key) || kv.Key.m_uiElement == null
                    || kv.Value.transform.parent != kv.Key.m_uiElement)
                {
                    if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value.gameObject);
                    (dead ?? (dead = new List<Minimap.PinData>())).Add(kv.Key);
                }
            if (dead != null) foreach (var p in dead) refillLabels.Remove(p);
            foreach (var kv in refillText)
            {
                var pin = kv.Key;
                if (pin.m_uiElement == null) continue;
                if (!refillLabels.TryGetValue(pin, out var label))
                {
                    if (!pin.m_uiElement.gameObject.activeInHierarchy) continue;
                    // Parented to the pin so its visibility and removal follow vanilla's.
                    label = UiKit.Text(pin.m_uiElement, "PT_ChestRefill", "", 11f,
                        new Color(0.86f, 0.9f, 0.96f, 1f), TMPro.TextAlignmentOptions.Top, false);
                    var rt = label.rectTransform;
                    // Anchored at the pin's bottom centre with a top pivot, so the 70×14 label
                    // hangs 1 unit below the icon.
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
                    rt.pivot = new Vector2(0.5f, 1f);
                    rt.anchoredPosition = new Vector2(0f, -1f);
                    rt.sizeDelta = new Vector2(70f, 14f);
                    label.raycastTarget = false;
                    label.enableWordWrapping = false;
                    label.outlineWidth = 0.25f;
                    label.outlineColor = new Color32(0, 0, 0, 220);
                    refillLabels[pin] = label;
                }
                if (label.text != kv.Value) label.text = kv.Value;
            }
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        static class Minimap_Update_Sight
        {
            /// <summary>
            /// The map-change check runs every frame, before the one-second throttle.
            /// </summary>
            static void Postfix(Minimap __instance)
            {
                if (__instance == null || __instance.m_pins == null) return;
                // The static mark list survives a world change, so a new map empties it rather
                // than keep stale pin references.
                if (marksMap != __instance) { Clear(marksMap); marksMap = __instance; }
                if (Time.time < nextScan) return;
                nextScan = Time.time + ScanEvery;
                var p = Player.m_localPlayer;
                var s = Progress.Current != null ? Progress.Current.Stats : null;
                // With no local player or no stats, every mark is removed.
                if (p == null || s == null)
                {
                    if (marks.Count > 0) Clear(__instance);
                    return;
                }
                // Nothing is sighted and no labels are up: nothing to do.
                if (marks.Count == 0 && refillLabels.Count == 0 && !AnySight(s)) return;
                // PinType.None is the type every mark uses, so this index is forced on in the
                // visibility filter.
                int chest = (int)Minimap.PinType.None;
                // The marks' pin type is forced visible in the type filter.
                if (__instance.m_visibleIconTypes != null && chest < __instance.m_visibleIconTypes.Length)
                    __instance.m_visibleIconTypes[chest] = true;
                // The total time is always measured for FrameSpikes, even while Measure is off.
                long t0 = Stopwatch.GetTimestamp();
                Scan(__instance, p, s);
                long t1 = Measure ? Stopwatch.GetTimestamp() : 0;
                Refills(__instance, s);
                if (Measure) Part("refill clocks", t1);
                FrameSpikes.Took("MapSight.Scan", (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
            }
        }

        // UpdatePins rebuilds pin visibility and size from scratch every time it runs, which is
        // every frame the map screen is open, so a spent pin's dimmed icon has to be reapplied
        // here after it runs rather than set once on the element.
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        static class Minimap_UpdatePins_Sight
        {
            /// <summary>
            /// Spent marks are drawn at 75% alpha on top of their grey icon.
            /// </summary>
            static void Postfix()
            {
                foreach (var m in marks.Values)
                    if (m.Spent && m.Pin.m_iconElement != null)
                        m.Pin.m_iconElement.color = new Color(1f, 1f, 1f, 0.75f);
                // Refill labels are only touched when there are any.
                if (refillText.Count > 0 || refillLabels.Count > 0) ApplyRefills();
            }
        }

        // --- Sighted ships and herds are server knowledge, so the server answers a bounded,
        // per-request query for player-owned ships and named tameables.
        const string RpcAsk = "PT_SightAsk", RpcList = "PT_SightList";
        const string HerdKey = "named";
        /// <summary>
        /// Seconds between server queries; askAt holds the next time a query is allowed.
        /// </summary>
        const float AskEvery = 5f;
        static float askAt;
        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on; a new instance triggers
        /// registration again.
        /// </summary>
        static ZRoutedRpc registered;
        /// <summary>
        /// One entry of a server reply; Name is empty for ships.
        /// </summary>
        class Far { public bool Ship; public string Id; public string Name; public Vector3 Pos; }
        static readonly List<Far> far = new List<Far>();
        /// <summary>
        /// Prefab hashes for ships and tameables, and the prefab names to query, built once from
        /// the scene's prefab list.
        /// </summary>
        static readonly HashSet<int> shipHashes = new HashSet<int>(), tameHashes = new HashSet<int>();
        static readonly List<string> askNames = new List<string>();
        static readonly List<ZDO> askBuf = new List<ZDO>();

        [HarmonyPatch(typeof(Game), "Start")]
        static class ListenFromStart
        {
            /// <summary>
            /// Clearing registered forces registration on the new game's RPC instance.
            /// </summary>
            static void Postfix() { registered = null; Register(); }
        }
        [HarmonyPatch(typeof(Tameable), "Awake")]
        static class Tameable_Awake
        {
            static void Postfix(Tameable __instance) { Credit.Listen(__instance.m_nview); }
        }
        /// <summary>
        /// Registers the ask and list handlers at most once per RPC instance.
        /// </summary>
        static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<long>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(RpcList, OnList);
            registered = ZRoutedRpc.instance;
        }
        static void AskFar(Player p)
        {
            Register();
            if (Time.time < askAt || ZRoutedRpc.instance == null) return;
            askAt = Time.time + AskEvery;
            // A hosting player asks itself; a client asks the server peer. A zero id means no
            // server is known yet, so nothing is sent.
            long server = ZNet.instance != null && ZNet.instance.IsServer() ? ZRoutedRpc.instance.m_id : ZRoutedRpc.instance.GetServerPeerID();
            if (server == 0) return;
            // The reply arrives later in OnList, so the far list lags by one round trip.
            ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcAsk, p.GetPlayerID());
        }
        static void Hashes()
        {
            // Runs only until the ship set has any entries.
            if (shipHashes.Count > 0 || ZNetScene.instance == null) return;
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                if (prefab.GetComponent<Ship>() != null) { shipHashes.Add(prefab.name.GetStableHashCode()); askNames.Add(prefab.name); }
                if (prefab.GetComponent<Tameable>() != null) { tameHashes.Add(prefab.name.GetStableHashCode()); askNames.Add(prefab.name); }
            }
        }
        static void OnAsk(long sender, long playerId)
        {
            // Answers only on the server, and only for a non-zero player id.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || playerId == 0) return;
            // The sending peer must control the player it asks about, so each reply holds only
            // that player's ships and herds.
            if (SenderPlayer(sender) != playerId) return;
            Hashes();
            var pkg = new ZPackage();
            var found = new List<ZDO>();
            askBuf.Clear();
            // Every name is tracked before any is read back into askBuf.
            foreach (string name in askNames) ZdoRegistry.Track(name);
            foreach (string name in askNames) ZdoRegistry.Of(name, askBuf);
            foreach (var z in askBuf)
            {
                int hash = z.GetPrefab();
                // Ships are matched by their creator. Tameables must be owned through "pt.by.id",
                // have a positive "pt.cr.named" value, be tamed and carry a non-empty name.
                if (shipHashes.Contains(hash) && z.GetLong(ZDOVars.s_creator, 0) == playerId) found.Add(z);
                else if (tameHashes.Contains(hash) && z.GetLong("pt.by.id", 0) == playerId && z.GetFloat("pt.cr.named", 0f) > 0f && z.GetBool(ZDOVars.s_tamed) && z.GetString(ZDOVars.s_tamedName, "").Length > 0) found.Add(z);
                // The reply is capped at 200 entries.
                if (found.Count >= 200) break;
            }
            // Layout: the count, then for each entry the ship flag, uid string, name and position,
            // which is the order OnList reads them in.
            pkg.Write(found.Count);
            foreach (var z in found)
            {
                bool ship = shipHashes.Contains(z.GetPrefab());
                pkg.Write(ship);
                pkg.Write(z.m_uid.ToString()); // a string so the client compares without a second read
                pkg.Write(ship ? "" : z.GetString(ZDOVars.s_tamedName, ""));
                pkg.Write(z.GetPosition());
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcList, pkg);
        }
        // The player id of the character the sending peer controls, or 0 while it is not known.
        static long SenderPlayer(long sender)
        {
            if (ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.m_id)
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            var peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            var z = peer != null && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            return z != null ? z.GetLong(ZDOVars.s_playerID, 0L) : 0L;
        }
        /// <summary>
        /// Only the server's reply is accepted. It replaces the whole far list, and at most 200
        /// entries are read whatever the count says.
        /// </summary>
        static void OnList(long sender, ZPackage pkg)
        {
            if (pkg == null || ZRoutedRpc.instance == null) return;
            long server = ZNet.instance != null && ZNet.instance.IsServer() ? ZRoutedRpc.instance.m_id : ZRoutedRpc.instance.GetServerPeerID();
            if (sender != server) return;
            far.Clear();
            int n = Mathf.Min(pkg.ReadInt(), 200);
            for (int i = 0; i < n; i++) far.Add(new Far { Ship = pkg.ReadBool(), Id = pkg.ReadString(), Name = pkg.ReadString(), Pos = pkg.ReadVector3() });
        }
        /// <summary>
        /// True if any stat this class draws or labels for is active, including SecondSweep, which
        /// only adds refill labels.
        /// </summary>
        static bool AnySight(StatSet s)
        {
            return s.Has(Stat.OreSight) || s.Has(Stat.AzuriteSight) || s.Has(Stat.ChestSight)
                || s.Has(Stat.TreasureMap) || s.Has(Stat.Breadcrumbs) || s.Has(Stat.RareSight) || s.Has(Stat.ShoalSight)
                || s.Has(Stat.KitchenBell) || s.Has(Stat.HarborMark) || s.Has(Stat.DungeonSight) || s.Has(Stat.SecondSweep);
        }

        /// <summary>
        /// Runs one scan and one refill pass, as the Update postfix does, but without the throttle
        /// or any of its checks.
        /// </summary>
        internal static void ScanForTest(Minimap map, Player p, StatSet s) { Scan(map, p, s); Refills(map, s); }
        internal static int MarkCount => marks.Count;
        internal static int OreMarkCount
        {
            // Counts marks of the ore kind.
            get { int n = 0; foreach (var m in marks.Values) if (m.Kind == Kind.Ore) n++; return n; }
        }

        [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
        static class Container_Open_Treasure
        {
            /// <summary>
            /// Only granted opens seen by a local player can roll a treasure mark.
            /// </summary>
            static void Postfix(Container __instance, bool granted)
            {
                if (!granted || __instance == null || Player.m_localPlayer == null) return;
                ChestOpened(__instance, Player.m_localPlayer);
            }
        }

        // The ore lookups are cached per scene, so they are emptied when a scene starts.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class Enter
        {
            /// <summary>
            /// The keys are DropTables and prefab objects of a scene, so they are emptied when a
            /// new scene starts.
            /// </summary>
            static void Prefix() { oreOfTable.Clear(); oreOfDeposit.Clear(); oreNames.Clear(); }
        }
        // On leaving the world every cached reference is dropped.
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class Exit
        {
            static void Prefix()
            {
                // Marks are dropped without destroying their pins, because the map is going away
                // too. marksMap is cleared so the next map does not try to remove the old pins.
                // The icon, grey and quest sprite caches are kept.
                oreOfTable.Clear(); oreOfDeposit.Clear(); oreNames.Clear();
                marks.Clear(); marksMap = null; treasuresFor = null; treasures.Clear(); far.Clear(); registered = null; askAt = 0f;
                missingSince.Clear();
                refillAt.Clear(); refillText.Clear(); refillLabels.Clear();
            }
        }
    }
}
