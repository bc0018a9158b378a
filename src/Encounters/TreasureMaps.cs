/*
 * Gives treasure-map scraps their items, server records and buried chests, and keeps all three in
 * step. A map is made with a random id, and its origin, level, biome and kind go into the item's
 * custom data. Ask sends those to the server, which looks for valid ground, spawns a persistent
 * chest object under it and stores a Record under a world key named after the id. Reads of a map's
 * state, level, biome or kind prefer that record and fall back to the scrap's own data. Opening,
 * discarding and relocating run on the server through routed RPCs, and a once-a-second bag scan
 * turns opened maps into read scraps and asks again for maps without a record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree.Encounters
{
    // A treasure map is a scrap held in the bag. The server buries a chest on free ground some way from where the map
    // was found, and the map shows the ground around it. A thrown-away map forgets its treasure for good, and a map
    // from another world reads nothing.
    public static class TreasureMaps
    {
        /// <summary>
        /// Each land in Lands gets its own item prefab, named with this prefix plus the biome's
        /// enum name; IsMap knows a map by this prefix or by ReadId.
        /// </summary>
        public const string MapPrefix = "PoV_TreasureMap_"; // + biome: PoV_TreasureMap_Meadows, ...
        public const string ReadId = "PoV_TreasureMapRead"; // the scrap once its treasure is dug up
        /// <summary>
        /// Custom-data keys on the scrap. They let a client describe a map before the server has a
        /// record, and the world key decides whether the scrap belongs to the current world.
        /// </summary>
        public const string IdKey = "pt.tmap.id";
        public const string WorldKey = "pt.tmap.world";
        public const string BiomeKey = "pt.tmap.biome";
        public const string LevelKey = "pt.tmap.lvl";

        // One record per map, kept in the world's keys.
        private const string RecordPrefix = "pov_tmap_";

        // The treasure kind rolled when the map is made; empty on a map made before kinds existed.
        public const string KindKey = "pt.tmap.kind";

        /// <summary>
        /// What StateOf reports: Ready while buried, Pending while the server has no record yet,
        /// Taken once opened, OtherWorld for a scrap tagged with another world, Lost for a
        /// discarded or unplaceable map.
        /// </summary>
        public enum Reading { Ready, Pending, Taken, OtherWorld, Lost }

        /// <summary>
        /// A map's server record. Write turns it into one pipe-separated line and Read parses it
        /// back; Id comes from the world key's suffix and is not one of the fields.
        /// </summary>
        public sealed class Record
        {
            public string Id;
            public Vector3 Pos;        // where the chest is buried
            public Heightmap.Biome Biome;
            public int Level;
            /// <summary>
            /// Drawn from the placement rng after a spot is found; CreateCache turns it into the
            /// chest's yaw.
            /// </summary>
            public int Seed;
            /// <summary>
            /// State is compared by number, so anything below Opened counts as still buried.
            /// </summary>
            public int State;           // Buried 1 -> Opened 2, thrown away 8, lost 9
            public int Moved;           // how many times the treasure was moved to a free place
            public long By;             // whoever opened, or whoever threw the map away
            public Vector2 Center;      // the map fragment's own centre and size
            public float Size;
            /// <summary>
            /// The chest's object id when it was created. CacheZdo tries it first and searches near
            /// Pos when it no longer matches.
            /// </summary>
            public ZDOID Cache;
            public string Kind = "";    // the treasure kind rolled for this map (TreasureMapKinds), "" on a pre-roll map
            /// <summary>
            /// Lower-left corner of the square fragment: Center 100,200 with Size 50 gives 75,175.
            /// </summary>
            public Vector2 Min => new Vector2(Center.x - Size * 0.5f, Center.y - Size * 0.5f);

            /// <summary>
            /// At most three decimals in the invariant culture, so a comma-decimal locale cannot
            /// break the pipe format: 12.34567 is written as 12.346.
            /// </summary>
            private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

            /// <summary>
            /// Field order is version 1, position x y z, biome, level, seed, state, centre x y,
            /// size, chest user id and id, moved count, By and kind, sixteen fields in all. Read
            /// must index them in the same order.
            /// </summary>
            public string Write()
            {
                return string.Join("|", new[] { "1",
                    F(Pos.x), F(Pos.y), F(Pos.z), ((int)Biome).ToString(CultureInfo.InvariantCulture), Level.ToString(CultureInfo.InvariantCulture),
                    Seed.ToString(CultureInfo.InvariantCulture), State.ToString(CultureInfo.InvariantCulture), F(Center.x), F(Center.y), F(Size),
                    Cache.UserID.ToString(CultureInfo.InvariantCulture), Cache.ID.ToString(CultureInfo.InvariantCulture), Moved.ToString(CultureInfo.InvariantCulture),
                    By.ToString(CultureInfo.InvariantCulture), Kind ?? "" });
            }

            public static Record Read(string id, string s)
            {
                // An absent or empty value means there is no record.
                if (string.IsNullOrEmpty(s)) return null;
                string[] p = s.Split('|');
                // Local parsers that throw on bad text; the try below turns any such failure into
                // null.
                float P(int i) { return float.Parse(p[i], CultureInfo.InvariantCulture); }
                int I(int i) { return int.Parse(p[i], CultureInfo.InvariantCulture); }
                // Fifteen fields are the fewest accepted, and any other leading version also gives
                // null.
                if (p.Length < 15 || p[0] != "1") return null;
                try
                {
                    // Kind is the 16th field: a map written before the kinds existed reads ''.
                    return new Record { Id = id, Pos = new Vector3(P(1), P(2), P(3)), Biome = (Heightmap.Biome)I(4), Level = I(5), Seed = I(6), State = I(7),
                        Center = new Vector2(P(8), P(9)), Size = P(10),
                        Cache = new ZDOID(long.Parse(p[11], CultureInfo.InvariantCulture), uint.Parse(p[12], CultureInfo.InvariantCulture)),
                        Moved = I(13), By = long.Parse(p[14], CultureInfo.InvariantCulture), Kind = p.Length > 15 ? p[15] : "" };
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// The Hook patch registers a map maker under this key in LootCatalog.CurrencyMakers.
        /// </summary>
        public const string CurrencyId = "PoV_TreasureMap";

        /// <summary>
        /// Record states. StateOf and Fulfil compare them with &lt; and &gt;=, so their numeric
        /// order matters.
        /// </summary>
        public const int Buried = 1;
        public const int Opened = 2;
        public const int Discarded = 8;
        public const int Lost = 9;

        /// <summary>
        /// Fallback icon lookup used when the item-specific map icon is absent.
        /// </summary>
        private const string IconKey = "craft:craft-mastery-delver-treasure-map";
        /// <summary>
        /// An existing item whose prefab is cloned for every map item.
        /// </summary>
        private const string Model = "LeatherScraps";

        /// <summary>
        /// Its stable hash is how chest objects are picked out of the object lists.
        /// </summary>
        public const string CachePrefab = "PoV_TreasureCache";
        /// <summary>
        /// Routed RPC names. Register binds all of them together.
        /// </summary>
        private const string DiscardRpc = "PoV_TMapDiscard";
        private const string MakeRpc = "PoV_TMapMake";
        private const string OpenRpc = "PoV_TMapOpen";
        private const string OpenedRpc = "PoV_TMapOpened";
        private const string MovedRpc = "PoV_TMapMoved";
        private const string AdminRpc = "PoV_TMapAdmin";
        private const string SayRpc = "PoV_TMapSay";

        /// <summary>
        /// Time of the last Ask that went out. All ids share it for the three-second throttle.
        /// </summary>
        private static float askedAt;
        /// <summary>
        /// The object manager that SweepDead last ran for. A new manager, or SweepAgain, allows one
        /// more sweep.
        /// </summary>
        private static ZDOMan sweptFor;
        /// <summary>
        /// The RPC instance the handlers are bound to. When a new instance appears, Register binds
        /// the handlers to it.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Counter that numbers open requests so their answers can be matched in waiting.
        /// </summary>
        private static long next;
        /// <summary>
        /// Earliest unscaled time at which the Scan patch checks the bag again.
        /// </summary>
        private static float nextScan;

        /// <summary>
        /// Current value of a tunable knob, looked up by its id.
        /// </summary>
        private static float K(string id) { return Tunables.Of(id); }

        /// <summary>
        /// Defaults for the tunables read through K: distances and depth in metres, reward rolls
        /// and multipliers. Apart raises tmap.apart to at least 60 m, and FindWide starts its rings
        /// at tmap.far.
        /// </summary>
        internal static readonly Tunables.Knob[] Knobs = new[]
        {
            new Tunables.Knob("tmap.near", Stat.ChestQuantityPct, "Treasure maps: nearest distance of the treasure from where the map was found", 250, false, "m"),
            new Tunables.Knob("tmap.far", Stat.ChestQuantityPct, "Treasure maps: farthest distance of the treasure from where the map was found", 1400, false, "m"),
            new Tunables.Knob("tmap.beacon", Stat.ChestQuantityPct, "Treasure maps: how far the Wishbone hears a buried chest", 40, false, "m"),
            new Tunables.Knob("tmap.apart", Stat.ChestQuantityPct, "Treasure maps: least distance of a new treasure from any shut treasure chest", 120, false, "m"),
            new Tunables.Knob("tmap.depth", Stat.ChestQuantityPct, "Treasure maps: depth of the chest lid under the ground", 0.6f, false, "m"),
            new Tunables.Knob("tmap.rolls", Stat.ChestQuantityPct, "Treasure maps: base PoV reward rolls of a chest", 4, false, ""),
            new Tunables.Knob("tmap.quantity", Stat.ChestQuantityPct, "Treasure maps: the chest's own item quantity", 1, true, ""),
            new Tunables.Knob("tmap.rarity", Stat.ChestRarityPct, "Treasure maps: the chest's own item rarity", 1.5f, true, ""),
            new Tunables.Knob("tmap.unique", Stat.ChestRarityPct, "Treasure maps: multiplier of the unique chance of a gear roll", 1, false, "x"),
        };

        // The lands a treasure can be buried in. Everything else is water, lava or otherwise hostile: a map does not
        // lead into any of them.
        public static readonly Heightmap.Biome[] Lands = {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands };

        /// <summary>
        /// Map item prefabs by id. They are kept across ObjectDB reloads, so the same objects are
        /// added again instead of being cloned anew.
        /// </summary>
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Icon per kind, with a separate entry for the faded read variant; null results are cached
        /// as well.
        /// </summary>
        private static readonly Dictionary<string, Sprite> kindIcons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Ids already requested from the server in this session.
        /// </summary>
        private static readonly HashSet<string> asked = new HashSet<string>();
        /// <summary>
        /// Callbacks of open requests waiting for the server's answer, keyed by request number. An
        /// entry stays until its answer arrives.
        /// </summary>
        private static readonly Dictionary<long, Action<bool>> waiting = new Dictionary<long, Action<bool>>();
        /// <summary>
        /// Inactive parent that is never destroyed. It holds the cloned prefabs so they do not run
        /// as live objects in the scene.
        /// </summary>
        private static GameObject shelf;
        /// <summary>
        /// Loaded once, and only where the game is not headless.
        /// </summary>
        private static Sprite icon;
        private static Sprite faded;

        // ---- records -------------------------------------------------------------------------------

        public static Record Get(string id)
        {
            // A null or empty id means no record. Otherwise the value under the prefixed world key
            // is parsed, so a corrupt value also gives null.
            if (string.IsNullOrEmpty(id)) return null;
            string s;
            if (!WorldKeys.Get(RecordPrefix + id, out s)) return null;
            return Record.Read(id, s);
        }

        private static void Put(Record r)
        {
            // The key name and the serialised fields go to WorldKeys.Set as one string, separated
            // by a space.
            WorldKeys.Set(RecordPrefix + r.Id + " " + r.Write());
        }

        public static List<Record> All()
        {
            List<Record> list = new List<Record>();
            // Every world key with the record prefix. Values that do not parse are skipped, so the
            // list can be shorter than the number of keys.
            foreach (string name in WorldKeys.Names(RecordPrefix))
            {
                Record r = Get(name.Substring(RecordPrefix.Length));
                if (r != null) list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// Runs item setup so that an exception is logged as a warning instead of breaking the
        /// patched method.
        /// </summary>
        private static void Safely(Action a)
        {
            try { a(); }
            catch (Exception e) { LogOnce.Say("[Карты]", "предметы: " + e.Message, warning: true); }
        }

        private static void MakeItems()
        {
            ObjectDB odb = ObjectDB.instance;
            // Nothing to do until the object database has its items; the three patches call this
            // again later.
            if (odb == null || odb.m_items == null || odb.m_items.Count == 0) return;

            GameObject model = odb.GetItemPrefab(Model);
            if (model == null) return;

            // The read icon falls back to a faded copy of the map icon.
            if (!Env.Headless && icon == null)
            {
                icon = IconRegistry.Maybe("item:PoV_TreasureMap") ?? IconRegistry.Maybe(IconKey);
                faded = IconRegistry.Maybe("item:PoV_TreasureMapRead") ?? Fade(icon);
            }

            // One map item per land, then the single read item that all lands share.
            foreach (Heightmap.Biome b in Lands)
                Item(odb, model, MapPrefix + b, MapName(b), read: false);
            Item(odb, model, ReadId, L.Id("enc.tmap.read-name", "Read Treasure Map"), read: true);
        }

        private static void Item(ObjectDB odb, GameObject model, string id, string name, bool read)
        {
            GameObject existing;
            // An already built prefab is reused. If a reload emptied the item list, the prefab is
            // only registered again.
            if (prefabs.TryGetValue(id, out existing) && existing != null)
            {
                if (odb.GetItemPrefab(id) == null) Content.Item(existing); // a reload cleared the item list: the prefab lives on
                return;
            }

            if (shelf == null)
            {
                shelf = new GameObject("PoV_TreasureMapShelf");
                shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf);
            }

            // Cloned under the inactive shelf, so the copy stays inactive. It is renamed to the id
            // that IsMap and GetItemPrefab look for.
            GameObject prefab = UnityEngine.Object.Instantiate(model, shelf.transform);
            prefab.name = id;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // A model without item data cannot become a map. The clone is destroyed and nothing is
            // recorded, so the next call tries again.
            if (drop?.m_itemData?.m_shared == null)
            {
                UnityEngine.Object.Destroy(prefab);
                return;
            }

            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = name;
            s.m_description = read
                ? L.Id("enc.tmap.read-desc", "The cross on this scrap is crossed out: its treasure has been dug up.")
                : L.Id("enc.tmap.desc", "A torn scrap of an old map: real shores, hills and a red cross. Use it to read. Dig at the cross with a pickaxe; only the bearer of the map can open the chest.");
            s.m_itemType = ItemDrop.ItemData.ItemType.Material;
            // One per stack, because every map carries its own id in custom data.
            s.m_maxStackSize = 1;
            s.m_weight = 0.1f;
            s.m_value = 0;
            s.m_teleportable = true;
            s.m_questItem = false; // it has to leave the bag when it is thrown away for good

            Sprite pic = read ? faded : icon;
            if (pic != null) s.m_icons = new[] { pic };
            PropItems.Dress(prefab, read ? "prop-map-read" : "prop-map");
            // Dropping the item spawns this clone, whose name IsMap checks.
            drop.m_itemData.m_dropPrefab = prefab;
            prefabs[id] = prefab;
            Content.Item(prefab);
        }

        private static Sprite KindIcon(string kind, bool read)
        {
            // The key is the kind, plus a suffix for the read variant: kind abc, read, gives
            // abc|read.
            string key = kind + (read ? "|read" : "");
            Sprite s;
            if (!kindIcons.TryGetValue(key, out s))
            {
                s = IconRegistry.Maybe("item:PoV_TreasureMap_" + kind);
                // The read variant is the kind's icon faded. When the kind has no icon, Fade
                // returns null, and that null is cached.
                if (read) s = Fade(s);
                kindIcons[key] = s;
            }
            return s;
        }

        // The artwork, darkened and flattened towards parchment grey: a scrap whose treasure is dug up.
        private static Sprite Fade(Sprite s)
        {
            // A sprite without a texture is returned unchanged.
            if (s == null || s.texture == null) return s;
            RenderTexture tmp = null;
            RenderTexture was = RenderTexture.active;
            try
            {
                Rect r = s.textureRect;
                int w = Mathf.Max(1, Mathf.RoundToInt(r.width));
                int h = Mathf.Max(1, Mathf.RoundToInt(r.height));
                // Blitting into a render target and reading the pixels back works even when the
                // source texture is not marked readable. Only the sprite's own rect is read back.
                tmp = RenderTexture.GetTemporary(s.texture.width, s.texture.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(s.texture, tmp);
                // ReadPixels reads from the active render texture; finally restores the previous
                // one.
                RenderTexture.active = tmp;
                Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                t.wrapMode = TextureWrapMode.Clamp;
                t.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                Color32[] px = t.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    Color32 p = px[i];
                    float l = (p.r * 0.3f + p.g * 0.59f + p.b * 0.11f) / 255f; // luminance
                    // Grey luminance is blended 45 percent toward parchment and then darkened by
                    // 0.85. A white pixel becomes about 0.705, 0.678, 0.632, written as bytes 179,
                    // 172, 161.
                    Color c = Color.Lerp(new Color(l, l, l), new Color(0.62f, 0.55f, 0.43f), 0.45f) * 0.85f;
                    // Alpha is kept, so transparent edges stay transparent.
                    px[i] = new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), p.a);
                }
                t.SetPixels32(px);
                t.Apply(false, false);
                return Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), s.pixelsPerUnit);
            }
            catch { return s; }
            finally
            {
                // Runs after a failure too, and the temporary target is always released.
                RenderTexture.active = was;
                if (tmp != null) RenderTexture.ReleaseTemporary(tmp);
            }
        }

        // ---- making and finding -------------------------------------------------------------------------------

        // The richest land the level reaches.
        public static Heightmap.Biome TargetBiome(Vector3 origin, int level)
        {
            // Starts at Meadows and keeps the land with the highest biome level that is not above
            // the given level. Because of >=, a later land in Lands wins a tie, and a level below
            // every land still gives Meadows.
            Heightmap.Biome best = Heightmap.Biome.Meadows;
            foreach (Heightmap.Biome b in Lands)
                if (BiomeLevels.Of(b) <= level && BiomeLevels.Of(b) >= BiomeLevels.Of(best)) best = b;
            return best;
        }

        public static ItemDrop.ItemData Make(int level, Vector3 origin, System.Random rng)
        {
            // With no kind given, Make rolls one.
            return Make(level, origin, rng, null);
        }

        public static ItemDrop.ItemData Make(int level, Vector3 origin, System.Random rng, string kind)
        {
            Heightmap.Biome biome = TargetBiome(origin, level);
            // A missing or unknown kind is rolled from the level.
            if (!TreasureMapKinds.Known(kind)) kind = TreasureMapKinds.Roll(rng, level);
            GameObject model = ObjectDB.instance?.GetItemPrefab(MapPrefix + biome);
            // No map while the item prefabs are not built yet.
            if (model == null) return null;
            ItemDrop.ItemData d = model.GetComponent<ItemDrop>().m_itemData.Clone();
            d.m_dropPrefab = model;
            d.m_stack = 1;
            // A fresh dictionary, so the clone does not share custom data with the prefab's item.
            d.m_customData = new Dictionary<string, string>();

            // The id is eight hex digits from one draw plus four from the low 16 bits of another.
            // Draws 42 and 0x1234ABCD give 0000002aabcd.
            uint n = (uint)rng.Next();
            string head = n.ToString("x8");
            n = (uint)(rng.Next() & 0xFFFF);
            string id = head + n.ToString("x4");
            // a discarded map's id is never handed out again
            for (int i = 0; i < 8 && Get(id)?.State == Discarded; i++)
            {
                // Only the first eight digits are derived again, from a seed of the current id,
                // and the last four are kept. After eight rounds the id is used as it stands.
                n = (uint)LootDrops.SeedOf("tmap-next:" + id);
                id = n.ToString("x8") + id.Substring(8);
            }

            d.m_customData[IdKey] = id;
            // World tag: records of any other world are never consulted for this scrap.
            d.m_customData[WorldKey] = ThisWorld.ToString(CultureInfo.InvariantCulture);
            d.m_customData[BiomeKey] = ((int)biome).ToString(CultureInfo.InvariantCulture);
            // The level stored is at least 1.
            d.m_customData[LevelKey] = Mathf.Max(1, level).ToString(CultureInfo.InvariantCulture);
            // Origin rounded to whole metres as x,z; Ask parses it back with y set to 0.
            d.m_customData["pt.tmap.from"] = Mathf.RoundToInt(origin.x).ToString() + "," + Mathf.RoundToInt(origin.z).ToString();
            d.m_customData[KindKey] = kind;
            // The burial request goes out at once. No reply comes back; later reads pick the
            // record up through Get.
            Ask(d);
            return d;
        }

        /// <summary>
        /// Rebuilds a scrap from a server record with id, world, biome, level and kind. It carries
        /// no origin, since the record already exists.
        /// </summary>
        internal static ItemDrop.ItemData ItemFor(Record r)
        {
            GameObject model = ObjectDB.instance?.GetItemPrefab(MapPrefix + r.Biome);
            if (model == null) return null;
            ItemDrop.ItemData d = model.GetComponent<ItemDrop>().m_itemData.Clone();
            d.m_dropPrefab = model;
            d.m_stack = 1;
            d.m_customData = new Dictionary<string, string> { { IdKey, r.Id }, { WorldKey, ThisWorld.ToString(CultureInfo.InvariantCulture) },
                { BiomeKey, ((int)r.Biome).ToString(CultureInfo.InvariantCulture) }, { LevelKey, r.Level.ToString(CultureInfo.InvariantCulture) },
                { KindKey, r.Kind ?? "" } };
            return d;
        }

        // Asks the server to bury the treasure of a map it has no record of yet.
        public static void Ask(ItemDrop.ItemData it)
        {
            string id = IdOf(it);
            // Nothing is sent for a scrap without an id, for one from another world, or for one
            // the server already has a record of.
            if (id == null || !InThisWorld(it) || Get(id) != null) return;
            // A first request for an id always goes out. A repeat waits until three seconds have
            // passed since the last request for any map.
            if (!asked.Add(id) && Time.unscaledTime - askedAt < 3f) return;
            askedAt = Time.unscaledTime;
            // Handlers are bound before anything is sent.
            Register();
            if (ZRoutedRpc.instance == null) return;

            // A missing or malformed origin stays at the world centre.
            Vector3 from = Vector3.zero;
            string s;
            if (it.m_customData.TryGetValue("pt.tmap.from", out s))
            {
                string[] p = s.Split(',');
                float x, z;
                if (p.Length == 2 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                    from = new Vector3(x, 0f, z);
            }

            // The payload order id, origin, level, biome, kind must match the reads in the MakeRpc
            // handler.
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(from);
            pkg.Write(LevelOf(it));
            pkg.Write((int)BiomeOf(it));
            pkg.Write(KindOf(it) ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), MakeRpc, pkg);
        }

        /// <summary>
        /// True only on a running server; the server-side handlers return early everywhere else.
        /// </summary>
        private static bool IsServer { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        public static int LevelAtPoint(Vector3 p)
        {
            int arena;
            // A positive arena level overrides the land.
            if (CreatureLevels.ArenaAt(p, out arena) && arena > 0) return arena;
            WorldGenerator wg = WorldGenerator.instance;
            // Otherwise the level of the generated biome, or of the heightmap's biome when there
            // is no generator, and never below 1.
            return Mathf.Max(1, BiomeLevels.Of(wg != null ? wg.GetBiome(p.x, p.z, 0.02f, false) : Heightmap.FindBiome(p)));
        }

        // The real ground where the zone is loaded, else the generated height.
        internal static float GroundAt(Vector3 p, float generated)
        {
            ZoneSystem zs = ZoneSystem.instance;
            float h;
            // Ground is probed from 50 m above the generated height, and only in a loaded zone.
            // Any failure keeps the generated value.
            if (zs == null || !zs.IsZoneLoaded(p) || !zs.GetGroundHeight(new Vector3(p.x, generated + 50f, p.z), out h)) return generated;
            return h;
        }

        internal static float GenHeight(float x, float z, out Heightmap.Biome biome, out float lava)
        {
            WorldGenerator wg = WorldGenerator.instance;
            // Without a world generator the biome is None and the height 0, and Valid rejects that
            // as no treasure land.
            biome = Heightmap.Biome.None;
            lava = 0f;
            if (wg == null) return 0f;
            biome = wg.GetBiome(x, z, 0.02f, false);
            Color mask;
            float h = wg.GetBiomeHeight(biome, x, z, out mask, false, true);
            // Lava strength is the mask's alpha and is read only in the Ashlands; elsewhere it
            // stays 0.
            if (biome == Heightmap.Biome.AshLands) lava = mask.a;
            return h;
        }

        /// <summary>
        /// The zone system's water level, or 30 when the zone system is absent.
        /// </summary>
        private static float Water { get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; } }

        // ---- registration -------------------------------------------------------------------------------

        private static string MapName(Heightmap.Biome b)
        {
            // Meadows and any biome not listed get the default name.
            switch (b)
            {
                case Heightmap.Biome.BlackForest: return L.Id("enc.tmap.name.blackforest", "Forgotten Treasure Map of the Black Forest");
                case Heightmap.Biome.Swamp: return L.Id("enc.tmap.name.swamp", "Forgotten Treasure Map of the Swamp");
                case Heightmap.Biome.Mountain: return L.Id("enc.tmap.name.mountain", "Forgotten Treasure Map of the Mountains");
                case Heightmap.Biome.Plains: return L.Id("enc.tmap.name.plains", "Forgotten Treasure Map of the Plains");
                case Heightmap.Biome.Mistlands: return L.Id("enc.tmap.name.mistlands", "Forgotten Treasure Map of the Mistlands");
                case Heightmap.Biome.AshLands: return L.Id("enc.tmap.name.ashlands", "Forgotten Treasure Map of the Ashlands");
                default: return L.Id("enc.tmap.name.meadows", "Forgotten Treasure Map of the Meadows");
            }
        }

        public static string NameOf(ItemDrop.ItemData it)
        {
            // A read scrap always takes the read name, whatever its kind.
            if (IsRead(it)) return L.Id("enc.tmap.read-name", "Read Treasure Map");
            string kind = KindOf(it);
            // The kind names the scrap, followed by its biome. A pre-roll scrap keeps the biome's own name.
            return TreasureMapKinds.Known(kind) ? TreasureMapKinds.Name(kind) + " · " + BiomeWord(BiomeOf(it)) : MapName(BiomeOf(it));
        }

        private static string BiomeWord(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.BlackForest: return L.Id("enc.tmap.biome.blackforest", "the Black Forest");
                case Heightmap.Biome.Swamp: return L.Id("enc.tmap.biome.swamp", "the Swamp");
                case Heightmap.Biome.Mountain: return L.Id("enc.tmap.biome.mountain", "the Mountains");
                case Heightmap.Biome.Plains: return L.Id("enc.tmap.biome.plains", "the Plains");
                case Heightmap.Biome.Mistlands: return L.Id("enc.tmap.biome.mistlands", "the Mistlands");
                case Heightmap.Biome.AshLands: return L.Id("enc.tmap.biome.ashlands", "the Ashlands");
                default: return L.Id("enc.tmap.biome.meadows", "the Meadows");
            }
        }

        public static bool IsMap(ItemDrop.ItemData it)
        {
            // A map is any item whose drop prefab carries the map prefix or is the read scrap.
            return it != null && it.m_dropPrefab != null && (it.m_dropPrefab.name.StartsWith(MapPrefix, StringComparison.Ordinal) || it.m_dropPrefab.name == ReadId);
        }

        public static bool IsRead(ItemDrop.ItemData it) { return it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == ReadId; }
        public static string IdOf(ItemDrop.ItemData it)
        {
            string id;
            return it?.m_customData != null && it.m_customData.TryGetValue(IdKey, out id) ? id : null;
        }

        private static long WorldOf(ItemDrop.ItemData it)
        {
            string s;
            long v;
            // A missing or unparseable world tag reads as 0.
            return it?.m_customData != null && it.m_customData.TryGetValue(WorldKey, out s)
                && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// 0 when there is no network instance, so a scrap whose tag also reads 0 counts as this
        /// world then.
        /// </summary>
        public static long ThisWorld { get { return ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0; } }

        // The map's kind: the record's in this world, else the scrap's own. "" for a pre-roll map.
        public static string KindOf(ItemDrop.ItemData it)
        {
            // The record's kind wins only when it is not empty. A record without one falls back to
            // the scrap's own key.
            Record rec = InThisWorld(it) ? Get(IdOf(it)) : null;
            if (rec != null && !string.IsNullOrEmpty(rec.Kind)) return rec.Kind;
            string kind; return it?.m_customData != null && it.m_customData.TryGetValue(KindKey, out kind) ? kind : "";
        }

        public static int LevelOf(ItemDrop.ItemData it)
        {
            // The record's level overrides; a scrap with no usable level key reads 1.
            Record rec = InThisWorld(it) ? Get(IdOf(it)) : null;
            if (rec != null) return rec.Level;
            string lvl; int l;
            return it?.m_customData != null && it.m_customData.TryGetValue(LevelKey, out lvl) && int.TryParse(lvl, out l) ? l : 1;
        }

        public static Heightmap.Biome BiomeOf(ItemDrop.ItemData it)
        {
            Record rec = InThisWorld(it) ? Get(IdOf(it)) : null;
            if (rec != null) return rec.Biome;
            string b; int v;
            // An absent or unparseable biome reads as Meadows.
            return it?.m_customData != null && it.m_customData.TryGetValue(BiomeKey, out b) && int.TryParse(b, out v) ? (Heightmap.Biome)v : Heightmap.Biome.Meadows;
        }

        public static bool InThisWorld(ItemDrop.ItemData it) { return WorldOf(it) == ThisWorld; } // a map from another world reads nothing

        public static Reading StateOf(ItemDrop.ItemData it, out Record rec)
        {
            rec = null;
            if (!InThisWorld(it)) return Reading.OtherWorld;
            rec = Get(IdOf(it));
            // With no record yet, a read scrap counts as Taken and any other scrap as Pending,
            // waiting on the server.
            if (rec == null) return IsRead(it) ? Reading.Taken : Reading.Pending;
            if (rec.State == Lost || rec.State == Discarded) return Reading.Lost;
            // Buried is the only state below Opened.
            return rec.State < Opened ? Reading.Ready : Reading.Taken;
        }

        /// <summary>
        /// Decides whether a treasure can lie at p. Checks run from cheapest to costliest, and the
        /// first failure puts its reason in why. All checks use the generated height, and only a
        /// spot that passes gets the real ground in h. except is the map's own id, so its own
        /// record and chest do not block it.
        /// </summary>
        public static bool Valid(Vector3 p, Heightmap.Biome want, out float h, out string why, string except = null)
        {
            why = null;
            Heightmap.Biome b;
            float lava;
            h = GenHeight(p.x, p.z, out b, out lava);
            float generated = h;
            // Points more than 9600 m from the world centre are refused.
            if (new Vector2(p.x, p.z).magnitude > 9600f) { why = "edge of the world"; return false; }
            // None as want accepts any biome, still subject to the Lands check that follows.
            if (want != Heightmap.Biome.None && b != want) { why = "biome " + b; return false; }
            if (Array.IndexOf(Lands, b) < 0) { why = "no treasure in " + b; return false; }
            // Ground must stand at least 1.5 m above the water level, and a lava mask above 0.35
            // is refused.
            if (h < Water + 1.5f) { why = "water"; return false; }
            if (lava > 0.35f) { why = "lava"; return false; }

            // flat enough ground, away from the shore
            for (int i = 0; i < 8; i++)
            {
                // Eight directions 45 degrees apart, each sampled at 3 m and at 7 m.
                float a = i * Mathf.PI / 4f;
                Heightmap.Biome nb;
                float nearLava, farLava;
                float near = GenHeight(p.x + Mathf.Cos(a) * 3f, p.z + Mathf.Sin(a) * 3f, out nb, out nearLava);
                float far = GenHeight(p.x + Mathf.Cos(a) * 7f, p.z + Mathf.Sin(a) * 7f, out nb, out farLava);
                // A rise of more than 1.1 m at 3 m, or 2.6 m at 7 m, counts as steep. A 3 m sample
                // below water level plus 0.8 m, or on lava, counts as shore.
                if (Mathf.Abs(near - h) > 1.1f || Mathf.Abs(far - h) > 2.6f) { why = "steep"; return false; }
                if (near < Water + 0.8f || nearLava > 0.35f) { why = "shore"; return false; }
            }

            ZoneSystem zs = ZoneSystem.instance;
            if (zs != null)
            {
                // Locations in the 5 by 5 zones around p keep p outside their larger radius plus
                // 15 m.
                Vector2s zone = ZoneSystem.GetZone(p);
                for (int dx = -2; dx <= 2; dx++)
                {
                    for (int dy = -2; dy <= 2; dy++)
                    {
                        ZoneSystem.LocationInstance loc;
                        if (zs.m_locationInstances.TryGetValue(new Vector2s((short)(zone.x + dx), (short)(zone.y + dy)), out loc) && loc.m_location != null)
                        {
                            float r = Mathf.Max(loc.m_location.m_exteriorRadius, loc.m_location.m_interiorRadius) + 15f;
                            if (Utils.DistanceXZ(loc.m_position, p) < r) { why = "location " + loc.m_location.m_prefabName; return false; }
                        }
                    }
                }
                // Temporary clear areas keep p 10 m beyond their radius.
                foreach (ZoneSystem.ClearArea area in zs.m_tempClearAreas)
                {
                    if (Utils.DistanceXZ(area.m_center, p) < area.m_radius + 10f) { why = "cleared area"; return false; }
                }
            }

            // Building within 25 m, or a ward within BuiltOver's wider ward distance, refuses the
            // spot.
            if (BuiltOver(p, 25f)) { why = "player buildings or a ward"; return false; }
            if (NearOtherTreasure(p, except, out why)) return false;
            // Only now is the real ground height taken, where the zone is loaded.
            h = GroundAt(p, generated);
            return true;
        }

        /// <summary>
        /// Least spacing between treasures, never under 60 m; the default knob gives 120.
        /// </summary>
        private static float Apart { get { return Mathf.Max(60f, K("tmap.apart")); } }

        /// <summary>
        /// Two passes: buried records from the world keys, then unopened chest objects in nearby
        /// sectors, which also catches chests whose record is gone. Records and chests tagged with
        /// except are ignored.
        /// </summary>
        internal static bool NearOtherTreasure(Vector3 p, string except, out string why)
        {
            why = null;
            float apart = Apart;
            foreach (Record r in All())
            {
                if (r.State == Buried && r.Id != except && Utils.DistanceXZ(r.Pos, p) < apart)
                {
                    why = "another treasure " + r.Id;
                    return true;
                }
            }

            ZDOMan zm = ZDOMan.instance;
            if (zm == null || zm.m_objectsBySector == null) return false;
            int cache = CachePrefab.GetStableHashCode();
            // Reach counts zones and rounds up: 120 m gives ceil(1.875) = 2, so a 5 by 5 block of
            // zones is scanned.
            int reach = Mathf.CeilToInt(apart / 64f);
            Vector2s zone = ZoneSystem.GetZone(p);
            for (int dx = -reach; dx <= reach; dx++)
            {
                for (int dy = -reach; dy <= reach; dy++)
                {
                    ZoneSystem.SectorIndex sector = ZoneSystem.SectorToIndex(zone.x + dx, zone.y + dy);
                    // Sector 0 and indices past the array are skipped instead of read.
                    if (sector.Sector == 0u || (long)sector.Sector >= zm.m_objectsBySector.Length) continue;
                    List<ZDO> list = zm.m_objectsBySector[(int)sector.Sector];
                    if (list == null) continue;
                    foreach (ZDO z in list)
                    {
                        // Only chests not yet opened count; a chest's tag names the map id it
                        // belongs to.
                        if (z == null || z.GetPrefab() != cache || z.GetInt("pt.enc.state", 0) >= Opened) continue;
                        string owner = z.GetString("pt.tmap.cache", "");
                        if (owner != except && Utils.DistanceXZ(z.GetPosition(), p) < apart)
                        {
                            why = "the shut chest of " + owner;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Lets SweepDead run once more on the current object manager.
        /// </summary>
        internal static void SweepAgain() { sweptFor = null; }

        // Removes shut chests whose map is gone, once per world on the server.
        internal static int SweepDead()
        {
            ZDOMan zm = ZDOMan.instance;
            // Runs on the server only, and once per object manager.
            if (!IsServer || zm == null || sweptFor == zm) return 0;
            sweptFor = zm;
            int cache = CachePrefab.GetStableHashCode();
            // Dead chests are collected first and destroyed afterwards, so the object dictionary
            // is not changed while it is being enumerated.
            List<ZDO> dead = new List<ZDO>();
            foreach (ZDO z in zm.m_objectsByID.Values)
            {
                if (z == null || z.GetPrefab() != cache || z.GetInt("pt.enc.state", 0) >= Opened) continue;
                Record r = Get(z.GetString("pt.tmap.cache", ""));
                // A shut chest is dead when its record is missing, discarded or lost. Opened
                // chests are left alone.
                if (r == null || r.State == Discarded || r.State == Lost) dead.Add(z);
            }
            foreach (ZDO z in dead)
            {
                z.SetOwner(ZDOMan.GetSessionID());
                zm.DestroyZDO(z);
            }
            if (dead.Count > 0) Plugin.Log?.LogInfo(string.Format("[Карты] убрано сундуков без живой карты: {0}", dead.Count));
            return dead.Count;
        }

        /// <summary>
        /// True when the encounter check finds building within r, a ward stands within 32 m plus r,
        /// or an object with a creator id lies within r, searching the 3 by 3 zones around p.
        /// Treasure chests are skipped, so a chest never blocks its own spot.
        /// </summary>
        public static bool BuiltOver(Vector3 p, float r)
        {
            if (Encounter.Built(p, r)) return true;
            ZDOMan zm = ZDOMan.instance;
            if (zm == null || zm.m_objectsBySector == null) return false;
            Vector2s zone = ZoneSystem.GetZone(p);
            int ward = "guard_stone".GetStableHashCode();
            int cache = CachePrefab.GetStableHashCode();
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    ZoneSystem.SectorIndex sector = ZoneSystem.SectorToIndex(zone.x + dx, zone.y + dy);
                    if (sector.Sector == 0u || (long)sector.Sector >= zm.m_objectsBySector.Length) continue;
                    List<ZDO> list = zm.m_objectsBySector[(int)sector.Sector];
                    if (list == null) continue;
                    foreach (ZDO z in list)
                    {
                        if (z == null || z.GetPrefab() == cache) continue;
                        float d = Utils.DistanceXZ(z.GetPosition(), p);
                        if (z.GetPrefab() == ward && d < 32f + r) return true;
                        // A non-zero creator id marks something a player placed.
                        if (d < r && z.GetLong(ZDOVars.s_creator, 0L) != 0L) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Random search between near and far around origin. Each candidate must pass Valid for the
        /// wanted biome and get a fragment from TreasureMapPaper, and the first that does becomes a
        /// buried record with want as its biome and the level of the spot.
        /// </summary>
        internal static Record Find(string id, Vector3 origin, Heightmap.Biome want, System.Random rng, float near, float far, int tries = 520)
        {
            for (int i = 0; i < tries; i++)
            {
                // The outer radius grows after 260 and after 420 tries. With far 1400, tries 260
                // to 419 reach 2520 m and later tries 3640 m.
                float widen = i < 260 ? 1f : i < 420 ? 1.8f : 2.6f;
                double angle = rng.NextDouble() * Math.PI * 2d;
                // The square root spreads candidates evenly over the ring's area instead of
                // crowding them at its inner edge.
                float dist = Mathf.Lerp(near, far * widen, Mathf.Sqrt((float)rng.NextDouble()));
                Vector3 p = origin + new Vector3((float)Math.Cos(angle) * dist, 0f, (float)Math.Sin(angle) * dist);
                float h;
                string why;
                if (!Valid(p, want, out h, out why, id)) continue;
                // The chest is set on the ground height that Valid returned.
                p.y = h;
                Vector2 center;
                float size;
                int step;
                if (TreasureMapPaper.Fragment(p, rng, out center, out size, out step))
                    return new Record { Id = id, Pos = p, Biome = want, Level = LevelAtPoint(p), Center = center, Size = size, State = Buried };
            }
            return null;
        }

        // Rings ever wider around the origin, falling back to poorer lands when the wanted one is nowhere.
        private static Record FindWide(string id, Vector3 origin, ref Heightmap.Biome want, System.Random rng)
        {
            // Stepping the index down walks Lands back toward Meadows. A biome missing from Lands
            // gives index -1, which skips the loop and returns null.
            for (int li = Array.IndexOf(Lands, want); li >= 0; li--)
            {
                Heightmap.Biome land = Lands[li];
                // Rings every 400 m from tmap.far out to 12000 m, each tried at 48 evenly spaced
                // angles with jitter inside each slice.
                for (float dist = K("tmap.far"); dist <= 12000f; dist += 400f)
                {
                    for (int i = 0; i < 48; i++)
                    {
                        double angle = (i + rng.NextDouble()) / 48d * Math.PI * 2d;
                        Vector3 p = origin + new Vector3((float)Math.Cos(angle) * dist, 0f, (float)Math.Sin(angle) * dist);
                        float h;
                        string why;
                        if (!Valid(p, land, out h, out why, id)) continue;
                        p.y = h;
                        Vector2 center;
                        float size;
                        int step;
                        if (!TreasureMapPaper.Fragment(p, rng, out center, out size, out step)) continue;
                        if (land != want) Plugin.Log?.LogInfo(string.Format("[Карты] {0}: земли {1} в мире нет - клад в {2}", id, want, land));
                        // want is passed by ref, so the caller learns which land was used.
                        want = land;
                        return new Record { Id = id, Pos = p, Biome = land, Level = LevelAtPoint(p), Center = center, Size = size, State = Buried };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Server-side burial that happens once per id. An existing record is returned untouched,
        /// so repeated Ask calls change nothing.
        /// </summary>
        internal static Record ServerMake(string id, Vector3 origin, int level, Heightmap.Biome want, string kind = "")
        {
            Record known = Get(id);
            if (known != null) return known;
            // Chests of dead maps are cleared first so they do not count against spacing.
            SweepDead();
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null) return null;
            // A biome outside Lands is replaced by the land the level reaches.
            if (Array.IndexOf(Lands, want) < 0) want = TargetBiome(origin, level);

            // The seed mixes the id with the world seed, so the same id always searches the same
            // way in one world.
            System.Random rng = new System.Random(LootDrops.SeedOf("tmap:" + id) ^ wg.GetSeed());
            // Near-field search first, then the widening rings.
            Record r = Find(id, origin, want, rng, K("tmap.near"), K("tmap.far"), 520);
            if (r == null) r = FindWide(id, origin, ref want, rng);
            // Only a known kind is kept; anything else is stored as empty.
            if (r != null) r.Kind = TreasureMapKinds.Known(kind) ? kind : "";

            if (r == null)
            {
                // No spot anywhere: a Lost record at the origin with a 500 m fragment and no
                // chest, stored so the request is not made again.
                r = new Record { Id = id, Pos = origin, Biome = want, Level = Mathf.Max(1, level), Center = new Vector2(origin.x, origin.z), Size = 500f, State = Lost };
                Plugin.Log?.LogWarning(string.Format("[Карты] {0}: нет места для клада ({1} у {2:F0}) - карта потеряна, замены нет", id, want, origin));
            }
            else
            {
                // The seed comes from the same rng after the search, and the chest is spawned with
                // it.
                r.Seed = rng.Next(1, int.MaxValue);
                r.Cache = CreateCache(r);
                Plugin.Log?.LogInfo(string.Format("[Карты] {0}: клад {1} ур.{2} в {3:F0}, обрывок {4:0} м", id, r.Biome, r.Level, r.Pos, r.Size));
            }
            // Stored in every case, Lost included.
            Put(r);
            return r;
        }

        // Buries a treasure right at a given spot.
        internal static Record ServerMakeAt(string id, Vector3 p, System.Random rng, string kind = null)
        {
            Record known = Get(id);
            if (known != null) return known;
            Heightmap.Biome b;
            float lava;
            // No Valid checks here. The chest goes to the given spot at ground level, or at the
            // generated height where the zone is not loaded.
            p.y = GroundAt(p, GenHeight(p.x, p.z, out b, out lava));
            Vector2 center;
            float size;
            int step;
            // Without a fragment, the map centres on the spot and takes the last of the paper
            // sizes.
            if (!TreasureMapPaper.Fragment(p, rng, out center, out size, out step))
            {
                center = new Vector2(p.x, p.z);
                size = TreasureMapPaper.Sizes[TreasureMapPaper.Sizes.Length - 1];
            }
            Record r = new Record { Id = id, Pos = p };
            // A spot outside the treasure lands is recorded as Meadows.
            r.Biome = Array.IndexOf(Lands, b) >= 0 ? b : Heightmap.Biome.Meadows;
            r.Level = LevelAtPoint(p);
            r.Center = center;
            r.Size = size;
            r.State = Buried;
            r.Seed = rng.Next(1, int.MaxValue);
            // When no known kind is given, the kind is rolled with the highest possible level.
            r.Kind = TreasureMapKinds.Known(kind) ? kind : TreasureMapKinds.Roll(rng, int.MaxValue);
            r.Cache = CreateCache(r);
            Put(r);
            return r;
        }

        /// <summary>
        /// Finds a record's chest object, first by the stored id, then by scanning the 3 by 3 zones
        /// around the record's position for a chest tagged with the map's id. Null when no chest is
        /// found or there is no object manager.
        /// </summary>
        internal static ZDO CacheZdo(Record rec)
        {
            ZDOMan zm = ZDOMan.instance;
            if (zm == null || rec == null) return null;
            int prefab = CachePrefab.GetStableHashCode();
            // A match needs both the chest prefab and a tag equal to this map's id, so a reused
            // object id is not taken for the chest.
            bool Is(ZDO z) { return z != null && z.GetPrefab() == prefab && z.GetString("pt.tmap.cache", "") == rec.Id; }

            ZDO known = zm.GetZDO(rec.Cache);
            if (Is(known)) return known;
            if (zm.m_objectsBySector == null) return null;
            Vector2s zone = ZoneSystem.GetZone(rec.Pos);
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    ZoneSystem.SectorIndex sector = ZoneSystem.SectorToIndex(zone.x + dx, zone.y + dy);
                    if (sector.Sector == 0u || (long)sector.Sector >= zm.m_objectsBySector.Length) continue;
                    List<ZDO> list = zm.m_objectsBySector[(int)sector.Sector];
                    if (list == null) continue;
                    foreach (ZDO z in list)
                        if (Is(z)) return z;
                }
            }
            return null;
        }

        /// <summary>
        /// Spawns a persistent chest object tmap.depth below the spot: with depth 0.6 and ground at
        /// 41.2, the chest sits at 40.6.
        /// </summary>
        private static ZDOID CreateCache(Record rec)
        {
            ZDOMan zm = ZDOMan.instance;
            if (zm == null) return ZDOID.None;
            int prefab = CachePrefab.GetStableHashCode();
            Vector3 at = new Vector3(rec.Pos.x, rec.Pos.y - K("tmap.depth"), rec.Pos.z);
            ZDO z = zm.CreateNewZDO(at, prefab);
            z.Persistent = true;
            z.Type = ZDO.ObjectType.Default;
            z.SetPrefab(prefab);
            // Yaw in whole degrees from the seed. The double modulo keeps it between 0 and 359
            // even for a negative value.
            z.SetRotation(Quaternion.Euler(0f, (rec.Seed % 360 + 360) % 360, 0f));
            z.Set("pt.tmap.cache", rec.Id);
            z.Set("pt.enc.lvl", rec.Level);
            // State 0 marks the chest shut; opening later writes 2.
            z.Set("pt.enc.state", 0);
            return z.m_uid;
        }

        // Moves a buried treasure whose place was built over to a free spot near it.
        internal static string ServerRelocate(string id)
        {
            // Returns a line of text for the console in every case.
            Record r = Get(id);
            if (r == null) return "no map " + id;
            if (r.State != Buried) return "map " + id + " is not buried (state " + r.State + ")";

            // Seeded with the id and the next move count, so each move draws its own fixed
            // sequence.
            System.Random rng = new System.Random(LootDrops.SeedOf("tmap-move:" + id + ":" + (r.Moved + 1)));
            Record found = null;
            for (int i = 0; i < 3 && found == null; i++)
            {
                // Three rounds of 300 tries, with base ranges 40 to 300 m, 160 to 800 m and 280 to
                // 1300 m from the old spot. A result less than 30 m away is thrown out and the
                // next round runs.
                found = Find(id, r.Pos, r.Biome, rng, 40f + i * 120f, 300f + i * 500f, 300);
                if (found != null && Utils.DistanceXZ(found.Pos, r.Pos) < 30f) found = null;
            }
            if (found == null) return "no free place around the treasure of " + id;

            // Only the position and the fragment come from the search; biome, level, seed and kind
            // stay as they were.
            Vector3 was = r.Pos;
            r.Pos = found.Pos;
            r.Center = found.Center;
            r.Size = found.Size;
            r.Moved++;
            ZDO z = CacheZdo(r);
            Vector3 at = new Vector3(r.Pos.x, r.Pos.y - K("tmap.depth"), r.Pos.z);
            // An existing chest is moved in its object data and, when loaded, in its live
            // instance. Otherwise a new chest is created.
            if (z != null)
            {
                z.SetOwner(ZDOMan.GetSessionID());
                z.SetPosition(at);
                z.Set("pt.tmap.grounded", false);
                ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                if (view != null) view.transform.position = at;
            }
            else
            {
                r.Cache = CreateCache(r);
            }
            Put(r);
            // TreasureMapPaper.Forget drops what it holds for this id, here and, through MovedRpc,
            // on each client.
            TreasureMapPaper.Forget(id);
            // Target 0 broadcasts to all peers. Each client forgets the fragment and tells its
            // player if the map is in the bag.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, MovedRpc, id);
            Plugin.Log?.LogInfo(string.Format("[Карты] {0}: клад перенесён {1:F0} -> {2:F0} (перенос {3})", id, was, r.Pos, r.Moved));
            return "moved " + id + " from " + was.ToString("F0") + " to " + r.Pos.ToString("F0");
        }

        // A map thrown away for good: the server forgets its treasure.
        private static void Deleted(ItemDrop.ItemData it)
        {
            // Only unread maps of this world count; a read scrap or another world's map is thrown
            // away without telling the server.
            if (!IsMap(it) || IsRead(it) || !InThisWorld(it)) return;
            string id = IdOf(it);
            Player player = Player.m_localPlayer;
            if (string.IsNullOrEmpty(id)) return;
            // If TreasureMapCache.MapIn still finds a map with this id for the player, the
            // treasure is kept.
            if (TreasureMapCache.MapIn(player, id) != null) return;
            Register();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            // Player id 0 when there is no local player.
            pkg.Write(player != null ? player.GetPlayerID() : 0L);
            rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), DiscardRpc, pkg);
        }

        /// <summary>
        /// Refuses unknown, unburied or already opened treasure and puts the reason in why.
        /// Otherwise the record becomes Discarded with the player in By and the chest is destroyed
        /// if found; Make then never hands out that id again.
        /// </summary>
        internal static bool ServerDiscard(string id, long player, out string why)
        {
            why = null;
            Record r = Get(id);
            if (r == null) { why = "no map " + id; return false; }
            if (r.State != Buried) { why = "map " + id + " is not buried (state " + r.State + ")"; return false; }
            ZDO z = CacheZdo(r);
            if (z != null && z.GetInt("pt.enc.state", 0) >= Opened) { why = "the chest of " + id + " is already open"; return false; }
            // The record is saved before the chest is removed, so a missing chest still leaves the
            // map discarded.
            r.State = Discarded;
            r.By = player;
            Put(r);
            if (z != null)
            {
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
            }
            TreasureMapPaper.Forget(id);
            Plugin.Log?.LogInfo(string.Format("[Карты] {0}: карта удалена - клад забыт, сундук {1} в {2:F0}", id, z != null ? "убран" : "не найден", r.Pos));
            return true;
        }

        /// <summary>
        /// Binds every handler to the current RPC instance once; a second call with the same
        /// instance does nothing. Server-side handlers return early on clients.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || registered == rpc) return;
            registered = rpc;
            TreasureMapMarks.Register(rpc);

            rpc.Register<ZPackage>(MakeRpc, (sender, pkg) =>
            {
                if (!IsServer) return;
                try
                {
                    string id = pkg.ReadString();
                    Vector3 origin = pkg.ReadVector3();
                    int level = pkg.ReadInt();
                    Heightmap.Biome want = (Heightmap.Biome)pkg.ReadInt();
                    // Kind is read only when bytes remain, so a payload without it still works.
                    string kind = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
                    ServerMake(id, origin, level, want, kind);
                }
                catch (Exception e) { LogOnce.Say("[Карты]", "регистрация: " + e.Message, warning: true); }
            });

            rpc.Register<ZPackage>(DiscardRpc, (sender, pkg) =>
            {
                if (!IsServer) return;
                try
                {
                    string id = pkg.ReadString();
                    long player = pkg.ReadLong();
                    string why;
                    ServerDiscard(id, player, out why);
                }
                catch (Exception e) { LogOnce.Say("[Карты]", "удаление карты: " + e.Message, warning: true); }
            });

            rpc.Register<ZPackage>(OpenRpc, (sender, pkg) =>
            {
                if (!IsServer) return;
                // ok stays false on any failure, and the answer is always sent so the client's
                // callback runs.
                bool ok = false;
                long request = 0L;
                try
                {
                    string id = pkg.ReadString();
                    long player = pkg.ReadLong();
                    request = pkg.ReadLong();
                    ok = ServerOpen(id, player, sender);
                }
                catch (Exception e) { LogOnce.Say("[Карты]", "открытие: " + e.Message, warning: true); }
                ZPackage answer = new ZPackage();
                answer.Write(request);
                answer.Write(ok);
                // The answer goes back to the sender only, carrying its request number.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, OpenedRpc, answer);
            });

            rpc.Register<ZPackage>(OpenedRpc, (sender, pkg) =>
            {
                long request = pkg.ReadLong();
                bool ok = pkg.ReadBool();
                Action<bool> done;
                // Unknown or already answered request numbers are ignored.
                if (!waiting.TryGetValue(request, out done)) return;
                waiting.Remove(request);
                try { done?.Invoke(ok); }
                catch (Exception e) { LogOnce.Say("[Карты]", "ответ открытия: " + e.Message, warning: true); }
            });

            rpc.Register<string>(MovedRpc, (sender, id) =>
            {
                TreasureMapPaper.Forget(id);
                Player player = Player.m_localPlayer;
                if (player == null) return;
                // Only the first matching map in the bag brings up the message.
                foreach (ItemDrop.ItemData it in player.GetInventory().GetAllItems())
                {
                    if (IsMap(it) && IdOf(it) == id)
                    {
                        player.Message(MessageHud.MessageType.Center, L.Id("enc.tmap.moved", "The place of your treasure was built over: the treasure was moved and your map redrawn"), 0, null, false);
                        return;
                    }
                }
            });

            rpc.Register<string>(AdminRpc, (sender, line) =>
            {
                if (!IsServer) return;
                string text;
                // Rights are checked here on the server for the sender.
                if (!CanAdmin(sender)) text = "only the server's admin can do this";
                else
                {
                    try { text = Admin(line); }
                    catch (Exception e) { text = "error: " + e.Message; }
                }
                // The text goes back to the sender's console and log through SayRpc.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, SayRpc, text);
            });

            rpc.Register<string>(SayRpc, (sender, text) =>
            {
                Console.instance?.Print(text);
                Plugin.Log?.LogInfo("[Карты] " + text);
            });
        }

        /// <summary>
        /// Grants opening on the server. A buried treasure whose chest is found becomes Opened by
        /// this player, the chest's state and opener are set, and the sender becomes its owner. A
        /// missing chest leaves the map unspent.
        /// </summary>
        internal static bool ServerOpen(string id, long player, long sender)
        {
            Record r = Get(id);
            if (r == null) return false;
            ZDO z = CacheZdo(r);
            if (r.State == Buried)
            {
                if (z == null)
                {
                    LogOnce.Say("[Карты]", "сундук карты " + id + " не найден: карта не тратится", warning: true);
                    return false;
                }
                r.State = Opened;
                r.By = player;
                Put(r);
                z.Set("pt.enc.state", 2);
                z.Set("pt.enc.by", player);
                z.SetOwner(sender);
                return true;
            }
            // the same player may open again while the chest has not been rolled
            if (r.State == Opened && r.By == player && z != null && !z.GetBool("pt.tmap.rolled", false))
            {
                // Writes the open state again when the chest still shows shut.
                if (z.GetInt("pt.enc.state", 0) < 2)
                {
                    z.Set("pt.enc.state", 2);
                    z.Set("pt.enc.by", player);
                }
                z.SetOwner(sender);
                return true;
            }
            return false;
        }

        // Opening at the chest itself: the server finds the chest by the map's record (CacheZdo).
        public static void Open(string id, ZDOID chest, Action<bool> done) { Open(id, done); }

        /// <summary>
        /// Sends the open request and keeps done until the server answers. With no RPC instance,
        /// done(false) is called at once.
        /// </summary>
        public static void Open(string id, Action<bool> done)
        {
            Register();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                done?.Invoke(false);
                return;
            }
            // Request numbers count up from 1 in each session.
            long request = ++next;
            waiting[request] = done;
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);
            pkg.Write(request);
            rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), OpenRpc, pkg);
        }

        /// <summary>
        /// The server's own sender id always passes; any other peer passes only when its host name
        /// is in the server's admin list.
        /// </summary>
        private static bool CanAdmin(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return false;
            if (ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.m_id) return true;
            ZNetPeer peer = net.GetPeer(sender);
            return peer != null && peer.m_socket != null && net.IsAdmin(peer.m_socket.GetHostName());
        }

        private static string Admin(string line)
        {
            // Empty input means list. relocate and discard need an id, and any other command
            // returns the usage line.
            string[] args = (line ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string cmd = args.Length != 0 ? args[0] : "list";
            if (cmd == "relocate" && args.Length > 1) return ServerRelocate(args[1]);
            if (cmd == "discard" && args.Length > 1)
            {
                string why;
                return ServerDiscard(args[1], 0L, out why) ? "the treasure of " + args[1] + " is forgotten and its chest removed" : why;
            }
            if (cmd == "list")
            {
                StringBuilder sb = new StringBuilder();
                List<Record> all = All();
                sb.Append(all.Count).Append(" treasure maps");
                foreach (Record r in all)
                {
                    // A buried treasure with building within 6 m is flagged along with the
                    // relocate command to run.
                    bool built = r.State == Buried && BuiltOver(r.Pos, 6f);
                    sb.Append("\n ").Append(r.Id).Append("  ").Append(r.Biome).Append(" lvl ").Append(r.Level).Append("  ")
                        .Append(r.State == Buried ? "buried" : r.State == Opened ? "opened" : r.State == Discarded ? "discarded" : "lost")
                        .Append("  at ").Append(r.Pos.ToString("F0"))
                        .Append(r.Moved > 0 ? "  moved " + r.Moved : "")
                        .Append(built ? "  BUILT OVER - pt_tmap relocate " + r.Id : "");
                }
                return sb.ToString();
            }
            return "pt_tmap list | relocate <id> | discard <id> | discard near | give";
        }

        // Turns every map whose treasure is dug up into a read map, and asks after maps the server has no record of.
        public static int Fulfil(Player p)
        {
            Inventory inv = p?.GetInventory();
            if (inv == null) return 0;
            int done = 0;
            // Iterates over a copy because the inventory changes inside the loop.
            foreach (ItemDrop.ItemData it in inv.GetAllItems().ToArray())
            {
                if (!IsMap(it) || IsRead(it) || !InThisWorld(it)) continue;
                Record r = Get(IdOf(it));
                if (r == null)
                {
                    // No record yet: ask again, subject to Ask's throttle.
                    Ask(it);
                }
                else if (r.State >= Opened && r.State != Discarded && r.State != Lost)
                {
                    // Opened treasure: the scrap is swapped for the read item, and its custom data
                    // is copied so id, world and kind stay.
                    GameObject readPrefab = ObjectDB.instance?.GetItemPrefab(ReadId);
                    if (readPrefab == null) continue;
                    ItemDrop.ItemData read = readPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    read.m_dropPrefab = readPrefab;
                    read.m_stack = 1;
                    read.m_customData = new Dictionary<string, string>(it.m_customData);
                    Vector2i slot = it.m_gridPos;
                    inv.RemoveItem(it);
                    // The same grid slot first, otherwise any free slot.
                    if (!inv.AddItem(read, slot)) inv.AddItem(read);
                    done++;
                }
            }
            // One message, however many maps were turned.
            if (done > 0) p.Message(MessageHud.MessageType.TopLeft, L.Id("enc.tmap.fulfilled", "The treasure is dug up: the map is read"), 0, null, false);
            return done;
        }

        // ---- hooks -------------------------------------------------------------------------------

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DbAwake
        {
            /// <summary>
            /// Runs on each of these wake-ups; Item adds existing prefabs back instead of cloning
            /// anew.
            /// </summary>
            private static void Postfix() { Safely(MakeItems); }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DbCopy
        {
            private static void Postfix() { Safely(MakeItems); }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class SceneAwake
        {
            private static void Postfix() { Safely(MakeItems); }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetIcon")]
        private static class IconOfKind
        {
            /// <summary>
            /// Any item with a non-empty kind gets that kind's icon, faded for the read scrap.
            /// Without an icon for the kind, the normal result stays.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
            {
                Dictionary<string, string> data = __instance.m_customData;
                string kind;
                if (data == null || data.Count == 0 || !data.TryGetValue(KindKey, out kind) || string.IsNullOrEmpty(kind)) return;
                Sprite s = KindIcon(kind, __instance.m_dropPrefab != null && __instance.m_dropPrefab.name == ReadId);
                if (s != null) __result = s;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Hook
        {
            private static void Postfix()
            {
                // Encounter loot makes its maps through Make.
                EncounterLoot.MapMaker = Make;
                // Runs on every scene wake, so removing before adding keeps a single Deleted
                // subscription.
                TrashMode.Deleted -= TreasureMaps.Deleted;
                TrashMode.Deleted += TreasureMaps.Deleted;
                // Currency drops make maps from the context's level and its x and z.
                LootCatalog.CurrencyMakers[CurrencyId] = (ctx, rng) => Make(ctx.Level, new Vector3(ctx.Pos.x, 0f, ctx.Pos.z), rng);
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class OnGame
        {
            /// <summary>
            /// Handlers are bound when a game starts.
            /// </summary>
            private static void Postfix() { Register(); }
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class Commands
        {
            /// <summary>
            /// The command is added once, however often the terminal initialises.
            /// </summary>
            private static bool added;

            private static void Postfix()
            {
                if (added) return;
                added = true;
                new Terminal.ConsoleCommand("pt_tmap", "list | relocate <id> | discard <id> | discard near | give - treasure maps (server admin)",
                    new Terminal.ConsoleEvent(Run), false, false, false, false, false, false, null, false, false, false);
            }

            private static void Run(Terminal.ConsoleEventArgs args)
            {
                // Arguments after the command name are joined again; with none, the command is
                // list.
                string line = args.Length > 1 ? string.Join(" ", args.Args, 1, args.Length - 1) : "list";
                // discard near is resolved on the client: the nearest chest lid within 10 m that
                // carries a map id, sent on as discard with that id.
                if (line.Trim() == "discard near")
                {
                    Player player = Player.m_localPlayer;
                    TreasureMapCache nearest = null;
                    float best = 10f;
                    if (player != null)
                    {
                        foreach (TreasureMapCache c in TreasureMapCache.All)
                        {
                            if (c == null) continue;
                            float d = Vector3.Distance(c.LidTop, player.transform.position);
                            if (d < best && c.MapId.Length > 0)
                            {
                                best = d;
                                nearest = c;
                            }
                        }
                    }
                    if (nearest == null)
                    {
                        args.Context?.AddString("no treasure chest within 10 m");
                        return;
                    }
                    line = "discard " + nearest.MapId;
                }
                if (line.Trim() == "give")
                {
                    Player player = Player.m_localPlayer;
                    // give works only for a local admin or host, and puts a new map made at the
                    // player's spot and level into the bag.
                    if (player == null || ZNet.instance == null || !ZNet.instance.LocalPlayerIsAdminOrHost())
                    {
                        args.Context?.AddString("only the server's admin can do this");
                        return;
                    }
                    ItemDrop.ItemData map = Make(Encounter.LevelAt(player.transform.position), player.transform.position, new System.Random(Environment.TickCount));
                    // A full bag gets no message.
                    if (map != null && player.GetInventory().AddItem(map))
                        args.Context?.AddString("a treasure map " + IdOf(map) + " is in the bag");
                    return;
                }
                Register();
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null) return;
                // Everything else goes to the server, where CanAdmin decides.
                rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), AdminRpc, line);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class Use
        {
            /// <summary>
            /// High priority so this prefix runs before lower-priority ones.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                Player player = Player.m_localPlayer;
                // Using a map from the local player's own bag opens the reading window, and
                // returning false stops the normal use. Other users, items and inventories pass
                // through unchanged.
                if (__instance != player || player == null || !IsMap(item)) return true;
                if (inventory != null && inventory != player.GetInventory()) return true;
                // A failure in the window is reported, and the use is still stopped.
                try { TreasureMapWindow.Show(item); }
                catch (Exception e) { Guard.Report("treasure map: read", e); }
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class Tip
        {
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                // Adds kind, level and state lines below a map's tooltip. The level is hidden for
                // another world's scrap, and Ready and Pending add no state line.
                if (!IsMap(item)) return;
                try
                {
                    StringBuilder sb = new StringBuilder("\n");
                    Record rec;
                    Reading state = StateOf(item, out rec);
                    string kind = KindOf(item);
                    if (TreasureMapKinds.Known(kind))
                        sb.Append("\n").Append(string.Format(L.Id("enc.tmap.kind-line", "The chest holds {0}"), "<color=orange>" + TreasureMapKinds.Holds(kind) + "</color>"));
                    if (state != Reading.OtherWorld)
                        sb.Append("\n").Append(string.Format(L.Id("enc.tmap.level", "Reward level {0}"), "<color=orange>" + LevelOf(item) + "</color>"));
                    switch (state)
                    {
                        case Reading.OtherWorld:
                            sb.Append("\n<color=#9A9A9A>").Append(L.Id("enc.tmap.other-world", "This treasure lies in another world")).Append("</color>");
                            break;
                        case Reading.Taken:
                            sb.Append("\n<color=#9A9A9A>").Append(L.Id("enc.tmap.taken", "Its treasure has been dug up")).Append("</color>");
                            break;
                        case Reading.Lost:
                            sb.Append("\n<color=#9A9A9A>").Append(L.Id("enc.tmap.lost", "The ink has run: this map leads nowhere")).Append("</color>");
                            break;
                    }
                    // Passed through the game's localizer when one exists.
                    __result += Localization.instance != null ? Localization.instance.Localize(sb.ToString()) : sb.ToString();
                }
                catch (Exception e) { LogOnce.Say("[Карты]", "подсказка: " + e.Message, warning: true); }
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Scan
        {
            private static void Postfix(Player __instance)
            {
                // Local player only, at most once per second of unscaled time.
                if (__instance != Player.m_localPlayer || Time.unscaledTime < nextScan) return;
                nextScan = Time.unscaledTime + 1f;
                try { Fulfil(__instance); }
                catch (Exception e) { LogOnce.Say("[Карты]", "сверка карт: " + e.Message, warning: true); }
            }
        }
    }
}
