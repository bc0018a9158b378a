/*
 * Registers the skill-tree jewels as Valheim items and manages the jewels that sit in tree
 * sockets. At startup, each jewel kind becomes a tinted clone of the ruby prefab. A socketed jewel
 * is stored as one string in the player's custom data, under the socket prefix plus the node id,
 * as the kind id with optional packed item data. Reads go through GemIn and Gem.Parse, and writes
 * go through SetGem, which refreshes the local player's progress. Zone, boost and stat helpers
 * read that state to shape the tree. A separate hand inventory and the Lifted socket model a jewel
 * being carried on the cursor, and Settle, Drop or a move resolve it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree {
    public static class Jewels {
        // Магические самоцветы: обычная модель, раскрашенная в свой цвет.
        // 0.10.94: модель для всех одна - Рубин.
        private const string Model = "Ruby";

        // Радиус Шёпота и ширина кольца.
        public const float WhisperRadius = 600f;
        public const float RingWidth = 220f;

        /// <summary>
        /// Marker written into a gem's data when it was stamped with the newer slot limit. LimitFor
        /// reads the stored number back, and Socketed uses it to tell stamped gems from older ones.
        /// </summary>
        public const string RulesKey = "pt.jewel.balance532";
        /// <summary>
        /// Prefix of the player custom-data keys that hold socketed gems. The part after the prefix
        /// is the socket node id, or "cursor" for the gem held on the cursor.
        /// </summary>
        const string SocketKey = "pt.jewel.";

        /// <summary>
        /// One jewel's area on the tree, built by Zones: its centre, its outer radius, and an inner
        /// radius that stays 0 unless a ring affix hollows the disc.
        /// </summary>
        public struct Zone {
            public string Socket;
            public Vector2 Center;
            public float Radius;
            public float Inner;
            public Kind Jewel;
            public Gem Gem;
        }

        /// <summary>
        /// Static description of one jewel kind. Zone is a radius in tree units, and a value of 0
        /// means the kind casts no zone. FixedRadius is -1 when unset, otherwise an index into
        /// LootAffixes.RadiusUnits. Limit is -1 when unset, otherwise an explicit slot limit.
        /// </summary>
        public sealed class Kind {
            public string Id;
            public string Icon;
            public string Name;
            public string Flavor;
            public Color Tint;
            public ItemRarity? Rarity;
            public float Zone;
            public string Influence;
            public int FixedRadius = -1;
            public int Limit = -1;
            public bool OwnFrame;
            // Руническая зона.
            public bool RunicZone;
            public bool Crimson, Emerald, Amber;  // руническое оформление камня: цвет руны и обрамления
            // Технические камни: база по характеристике.
            public string Base;
            public string Family;       // семейство уникалок: общий лимит
            public int FamilyLimit;     // лимит не один, а на семейство
            public string Skin;         // форма зоны: choir, ring
            public float GlobalWeight;  // вес в глобальном пуле дропа
            public int GlobalMinLevel;  // и с какого уровня игрока падает

            /// <summary>
            /// Slot limit for the kind, taken from the first rule that applies: a family limit,
            /// then an explicit limit, then 1 for uniques, otherwise 0. Dead crown shards give 3,
            /// Trail of the First Antler gives 2, Whisper of Niflheim gives 1 and Ember Heart gives
            /// 0.
            /// </summary>
            public int LimitOf => FamilyLimit > 0 ? FamilyLimit : Limit >= 0 ? Limit
                                            : Rarity == ItemRarity.Unique ? 1 : 0;
            public Kind(string icon, string name, Color tint, ItemRarity? rarity = null, string flavor = null) {
                Icon = icon;
                Name = name;
                Tint = tint;
                Rarity = rarity;
                Flavor = flavor;
                // The default id drops the spaces, so "Ember Heart" becomes PT_Jewel_EmberHeart.
                // Many uniques override Id in their initialiser.
                Id = "PT_Jewel_" + name.Replace(" ", "");
            }
        }

        // Камень в пазу: вид и упакованные данные вещи.
        public sealed class Gem {
            /// <summary>
            /// A jewel as held in a socket: its kind plus the item's custom data, packed by Pack
            /// into one base64 string, or null when the item had none.
            /// </summary>
            public Kind Kind;
            public string Data;

            /// <summary>
            /// Socket string form, which is the kind id alone or "id|data". Base64 never contains
            /// '|', so Parse can split at the first bar.
            /// </summary>
            public string Raw => Kind.Id + (string.IsNullOrEmpty(Data) ? "" : "|" + Data);

            /// <summary>
            /// Reverses Raw. It returns null for an empty string or an id that matches no kind, so
            /// unknown socket entries are skipped by every caller.
            /// </summary>
            public static Gem Parse(string raw) {
                if (string.IsNullOrEmpty(raw)) return null;
                int bar = raw.IndexOf('|');
                Kind k = Find(bar < 0 ? raw : raw.Substring(0, bar));
                if (k == null) return null;
                return new Gem { Kind = k, Data = bar < 0 ? null : raw.Substring(bar + 1) };
            }

            /// <summary>
            /// Identifies the item by its drop prefab name, which Make set to the kind id, and
            /// captures the custom data as a packed string.
            /// </summary>
            public static Gem Of(ItemDrop.ItemData it) {
                Kind k = it?.m_dropPrefab != null ? Find(it.m_dropPrefab.name) : null;
                if (k == null) return null;
                return new Gem { Kind = k, Data = Pack(it.m_customData) };
            }

            /// <summary>
            /// Rebuilds an item's custom data from the packed data. The rules marker and
            /// "pt.unique.rules" are removed first, so only a marker inside Data survives.
            /// "pt.unid" is cleared unless Data carries it, so an identified gem never comes back
            /// unidentified. "pt.born" is always set, even when Data is empty.
            /// </summary>
            public void ApplyTo(ItemDrop.ItemData it) {
                if (it == null) return;
                if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
                Dictionary<string, string> d = Unpack(Data);
                it.m_customData.Remove(RulesKey);
                it.m_customData.Remove("pt.unique.rules");
                it.m_customData["pt.born"] = "1";
                if (!d.ContainsKey("pt.unid")) it.m_customData.Remove("pt.unid");
                if (d.Count == 0) return;
                foreach (var kv in d) it.m_customData[kv.Key] = kv.Value;
            }

            /// <summary>
            /// Each access to this property or to Affixes decodes Data again, and nothing is
            /// cached.
            /// </summary>
            public bool Unidentified => Unpack(Data).ContainsKey("pt.unid");

            /// <summary>
            /// Rolled affixes are read from the packed "pt.loot" entry. A missing entry gives an
            /// empty list, so affix loops over plain gems do nothing.
            /// </summary>
            public List<LootAffixes.Rolled> Affixes =>
                Unpack(Data).TryGetValue("pt.loot", out string loot) ? LootAffixes.Decode(loot) : new List<LootAffixes.Rolled>();
        }

        /// <summary>
        /// Every jewel kind. Find, Make, SpawnAll and Bases all walk this array in order, and ids
        /// must be unique because Find returns the first match.
        /// </summary>
        public static readonly Kind[] All = {
            new Kind("ember-heart", "Ember Heart", new Color(1f, 0.33f, 0.08f)),
            new Kind("frost-fang", "Frost Fang", new Color(0.42f, 0.74f, 1f)),
            new Kind("root-seed", "Root Seed", new Color(0.16f, 0.68f, 0.22f)) { Base = "dex" },
            new Kind("storm-knot", "Storm Knot", new Color(0.1f, 0.3f, 1f)) { Base = "int" },
            new Kind("blood-seal", "Blood Seal", new Color(0.85f, 0.04f, 0.12f)) { Base = "str" },
            new Kind("dusk-eye", "Dusk Eye", new Color(0.5f, 0.2f, 0.9f)) { Base = "str-int" },
            new Kind("sun-splinter", "Sun Splinter", new Color(1f, 0.68f, 0.1f)) { Base = "str-dex" },
            new Kind("tide-shell", "Tide Shell", new Color(0.08f, 0.82f, 0.88f)) { Base = "dex-int" },
            new Kind("ashen-crown", "Ashen Crown", new Color(0.93f, 0.9f, 0.84f)),
            new Kind("runic-saturation", "Runic Saturation", new Color(0.14f, 0.32f, 0.82f)),
            new Kind("whisper-of-niflheim", "Whisper of Niflheim", new Color(0.52f, 0.22f, 0.95f), ItemRarity.Unique, "A wisp of light wanders in its depths. Listen - the mist still remembers its queen.") { Zone = Jewels.WhisperRadius, Id = "PT_Jewel_WhisperOfNiflheim", Influence = "mistlands", FixedRadius = 0 },
            new Kind("heart-of-elder-runes", "Heart of the Elder Runes", new Color(0.16f, 0.42f, 1f), ItemRarity.Unique, "The stone is shattered. The rune is whole.") {
                Id = "PT_Jewel_HeartOfElderRunes", Zone = Jewels.WhisperRadius, RunicZone = true, FixedRadius = 1 },
            new Kind("heart-of-fallen-runes", "Heart of the Fallen Runes", new Color(0.92f, 0.08f, 0.1f), ItemRarity.Unique, "The runes are shattered, but their power has not faded. It waits for a new will.") {
                Id = "PT_Jewel_HeartOfFallenRunes", Zone = Jewels.WhisperRadius, RunicZone = true, Crimson = true,
                FixedRadius = 1 },
            new Kind("three-faces-of-delusion", "Three Faces of Delusion", new Color(0.55f, 0.25f, 0.85f), ItemRarity.Unique, "One sees the past. The second, what is to come. The third looks at you.") { Id = "PT_Jewel_ThreeFacesOfDelusion", Influence = "mistlands" },
            new Kind("eye-between-worlds", "Eye Between Worlds", new Color(0.25f, 0.78f, 1f), ItemRarity.Unique, "Not every road runs between two steps.") { Id = "PT_Jewel_EyeBetweenWorlds" },
            new Kind("first-antler-trail", "Trail of the First Antler", new Color(0.82f, 0.86f, 1f), ItemRarity.Unique, "The jewel grows stronger with the length of the road through the tree.") { Id = "PT_Jewel_TrailOfTheFirstAntler", Limit = 2 },
            new Kind("unburied-choir", "Choir of the Unburied", new Color(0.36f, 0.78f, 0.32f), ItemRarity.Unique, "Many weak voices take the place of great power.") { Id = "PT_Jewel_ChoirOfTheUnburied", Zone = 400f, FixedRadius = 0, Skin = "choir" },
            new Kind("mountain-mother-heart", "Heart of the Mountain Mother", new Color(0.74f, 0.88f, 1f), ItemRarity.Unique, "Dragon strength opens the road to another beginning.") { Id = "PT_Jewel_HeartOfTheMountainMother" },
            // Осколки мёртвой короны: одно семейство, не больше трёх.
            new Kind("dead-crown-flesh", "Dead Crown Shard: Flesh", new Color(0.88f, 0.12f, 0.14f), ItemRarity.Unique, "Four kinds of one family that strengthen one another.") { Id = "PT_Jewel_DeadCrownFlesh", Family = "dead-crown", FamilyLimit = 3, Limit = 0 },
            new Kind("dead-crown-breath", "Dead Crown Shard: Breath", new Color(0.24f, 0.78f, 0.3f), ItemRarity.Unique, "Four kinds of one family that strengthen one another.") { Id = "PT_Jewel_DeadCrownBreath", Family = "dead-crown", FamilyLimit = 3, Limit = 0 },
            new Kind("dead-crown-spirit", "Dead Crown Shard: Spirit", new Color(0.58f, 0.28f, 0.92f), ItemRarity.Unique, "Four kinds of one family that strengthen one another.") { Id = "PT_Jewel_DeadCrownSpirit", Family = "dead-crown", FamilyLimit = 3, Limit = 0 },
            new Kind("dead-crown-veil", "Dead Crown Shard: Veil", new Color(0.36f, 0.78f, 1f), ItemRarity.Unique, "Four kinds of one family that strengthen one another.") { Id = "PT_Jewel_DeadCrownVeil", Family = "dead-crown", FamilyLimit = 3, Limit = 0 },
            new Kind("emerald-flame-circlet", "Circlet of Emerald Flame", new Color(0.2f, 0.92f, 0.46f), ItemRarity.Unique, "A burning ring lets you reach distant passives at the cost of your resistances.") {
                Id = "PT_Jewel_CircletOfEmeraldFlame", Zone = Jewels.WhisperRadius, RunicZone = true, Emerald = true },
            new Kind("first-root-amber", "Amber of the First Root", new Color(0.92f, 0.62f, 0.2f), ItemRarity.Unique, "The Elder's roots grow even through fate. All they touch gains new strength.") {
                Id = "PT_Jewel_AmberOfTheFirstRoot", Zone = 400f, FixedRadius = 0, RunicZone = true, Amber = true },
            new Kind("mist-mother-tear", "Tear of the Mist Mother", new Color(0.8f, 0.08f, 0.12f), ItemRarity.Unique, "Corruption answers to its mother: the tainted stones grow stronger.") { Id = "PT_Jewel_TearOfTheMistMother" },
            new Kind("womb-of-corruption", "Womb of Corruption", new Color(0.85f, 0.08f, 0.1f), ItemRarity.Unique, "The mist does not grant strength. It grows it in what remains of you.") { Id = "PT_Jewel_WombOfCorruption" },
            new Kind("hugin-memory", "Hugin's Memory", new Color(0.46f, 0.52f, 0.95f), ItemRarity.Unique, "The fallen fell silent. The raven remembered its strength.") { Id = "PT_Jewel_HuginsMemory", Zone = 500f, FixedRadius = 1, GlobalWeight = 10f, GlobalMinLevel = 97, Skin = "ring" },
            new Kind("wandering-hearth", "Wandering Hearth", new Color(0.96f, 0.62f, 0.22f), ItemRarity.Unique, "Home is the ember you managed to carry away.") { Id = "PT_Jewel_WanderingHearth", Zone = Jewels.WhisperRadius, FixedRadius = 2, GlobalWeight = 10f, GlobalMinLevel = 97, Skin = "ring" },
            new Kind("funeral-flame", "Flame Without a Burial", new Color(0.46f, 0.86f, 0.98f), ItemRarity.Unique, "This fire seeks not the flesh, but what refused to leave it.") { Id = "PT_Jewel_FlameWithoutABurial", Zone = Jewels.WhisperRadius, FixedRadius = 2, GlobalWeight = 10f, GlobalMinLevel = 97, Skin = "ring" },
            new Kind("winter-debt", "Winter's Debt", new Color(0.66f, 0.84f, 1f), ItemRarity.Unique, "Winter forgives no debt. It only lets you pay later.") { Id = "PT_Jewel_WintersDebt", Zone = Jewels.WhisperRadius, FixedRadius = 2, GlobalWeight = 10f, GlobalMinLevel = 97, Skin = "ring" },
            new Kind("empty-throne", "The Empty Throne", new Color(0.6f, 0.42f, 0.86f), ItemRarity.Unique, "It needs no retinue. It bears all their oaths alone.") { Id = "PT_Jewel_EmptyThrone", Zone = Jewels.WhisperRadius, FixedRadius = 2, GlobalWeight = 10f, GlobalMinLevel = 97, Skin = "ring" },
            new Kind("iron-oath", "Oath of Iron", new Color(0.78f, 0.74f, 0.66f), ItemRarity.Unique, "What the master withstands, so will his steel.") { Id = "PT_Jewel_OathOfIron", Zone = Jewels.WhisperRadius, FixedRadius = 2, GlobalWeight = 10f, GlobalMinLevel = 97, Skin = "ring" },
            new Kind("barrow-volley", "Barrow Volley", new Color(0.4f, 0.66f, 0.18f), ItemRarity.Unique, "The bowstrings rotted away with the bows. But the fingers of the dead still remember how to draw them.") { Id = "PT_Jewel_BarrowVolley", Family = "skeleton-form", FamilyLimit = 1, Limit = 0 },
            new Kind("silent-seidr", "Seidr of the Silent", new Color(0.72f, 0.32f, 0.95f), ItemRarity.Unique, "Their tongues have turned to dust, but the spells remain. Now the runes speak for the buried.") { Id = "PT_Jewel_SeidrOfTheSilent", Family = "skeleton-form", FamilyLimit = 1, Limit = 0 },
            new Kind("crown-of-the-imagined-sovereign", "Crown of the Imagined Sovereign", new Color(0.58f, 0.36f, 0.92f), ItemRarity.Unique, "He heard three voices - and decided that all of them were praising him."){
                Id="PT_Jewel_CrownOfTheImaginedSovereign",
            }
        };

        // Технические камни (с базой).
        public static readonly List<Kind> Bases = new List<Kind>(Array.FindAll(All, k => k.Base != null));

        /// <summary>
        /// Runs a registration step and swallows its exception. Only the first exception ever is
        /// logged, because the "jewels" key stays in the told set afterwards.
        /// </summary>
        static void Safely(Action run) {
            try {
                run();
            } catch (Exception e) {
                if (told.Add("jewels")) Plugin.Log?.LogError("Jewels: " + e);
            }
        }
        /// <summary>
        /// Make is hooked to the ObjectDB and ZNetScene setup points. It skips kinds that are
        /// already registered, so repeated calls add only what is missing.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")] static class ObjectDB_Awake { static void Postfix() => Safely(Make); }
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")] static class ObjectDB_CopyOtherDB { static void Postfix() => Safely(Make); }
        [HarmonyPatch(typeof(ZNetScene), "Awake")] static class ZNetScene_Awake { static void Postfix() => Safely(Make); }

        static readonly HashSet<string> told = new HashSet<string>();
        /// <summary>
        /// Sprite cache keyed by icon key. Only successful loads are stored, so a missing icon is
        /// looked up and warned about again on each call.
        /// </summary>
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Inactive holder that parents all jewel prefab clones. Because it is inactive, the clones
        /// stay inactive in the scene while still serving as prefabs.
        /// </summary>
        static GameObject shelf;
        static bool made;

        /// <summary>
        /// Builds the zones of the jewels in allocated socket nodes. With shown set, the socket
        /// currently lifted onto the cursor is left out, so its area vanishes while it is carried.
        /// The test uses the kind's own Zone, so a kind with Zone 0 (every base kind in All) gives
        /// no zone even when it has radius affixes.
        /// </summary>
        public static List<Zone> Zones(Progress pr, bool shown = false) {
            var zones = new List<Zone>();
            Player player = pr?.Owner ?? Player.m_localPlayer;
            if (pr == null || player == null) return zones;
            foreach (Node n in Tree.Nodes.Values) {
                if (n.Size != NodeSize.Socket || !pr.IsAllocated(n.Id)) continue;
                if (shown && n.Id == Lifted) continue;
                Gem g = GemIn(player, n.Id); Kind k = g?.Kind;
                // Битый радиус (ноль, NaN, бесконечность) зон не даёт.
                if (k == null || k.Zone <= 0f || float.IsNaN(k.Zone) || float.IsInfinity(k.Zone)) continue;
                // When the kind has a zone, the actual radius, centre and inner edge still come
                // from the gem's rolled affixes through RadiusOf, CenterOf and InnerOf.
                zones.Add(new Zone { Socket = n.Id, Center = CenterOf(g, n), Radius = RadiusOf(g),
                    Inner = InnerOf(g), Jewel = k, Gem = g });
            }
            return zones;
        }

        // Самоцвет где угодно (0.10.69): якорь - узел из аффикса,
        // иначе - паз камня.
        public static Vector2 CenterOf(Gem g, Node socket) {
            // Only the first free-centre affix whose referenced node exists moves the anchor. A
            // reference to an unknown node falls through to the socket position.
            foreach (LootAffixes.Rolled a in g.Affixes)
                if (a.Id == LootAffixes.JewelFreeAround.Id && a.Ref != null && Tree.Nodes.TryGetValue(a.Ref, out Node n))
                    return n.Pos;
            return socket.Pos;
        }

        // Свободная выделка: по аффиксу свободного центра или кольца.
        public static bool FreeAllocate(Gem g) {
            // A free-centre or ring affix lets nodes in the zone be allocated without a path. The
            // check only looks at the affix ids and ignores their values.
            foreach (LootAffixes.Rolled a in g.Affixes)
                if (a.Id == LootAffixes.JewelFreeAround.Id || a.Id == LootAffixes.RingRadius.Id) return true;
            return false;
        }

        // Внутренний край кольца (0.10.69): аффикс "кольцо" (0.10.75): пустой центр, влияние лишь у края.
        public static float InnerOf(Gem g) {
            // The ring keeps a band of RingWidth at the outer edge. A radius of 600 gives an inner
            // edge of 380, and any radius at or below 220 gives 0, which is a full disc.
            foreach (LootAffixes.Rolled a in g.Affixes)
                if (a.Id == LootAffixes.RingRadius.Id) return Mathf.Max(0f, RadiusOf(g) - Jewels.RingWidth);
            return 0f;
        }

        // Радиус - из ролла (0.10.69): значение аффикса индексирует шкалу фиксированных радиусов;
        // нет аффикса - прежняя жёсткая природа уникалки (FixedRadius) и запас размера базы.
        public static float RadiusOf(Gem g) {
            // A fixed radius on the kind wins over any affix. The index is clamped into
            // RadiusUnits, so out-of-range values pick the first or last step.
            if (g.Kind.FixedRadius >= 0) return LootAffixes.RadiusUnits[Mathf.Clamp(g.Kind.FixedRadius, 0, LootAffixes.RadiusUnits.Length - 1)];
            // Otherwise the first radius or ring affix's value is rounded to a step index, so 2.6
            // picks step 3, clamped to the table. Without such an affix the kind's raw Zone is
            // returned as the radius.
            foreach (LootAffixes.Rolled a in g.Affixes)
                if (a.Id == LootAffixes.JewelRadius.Id || a.Id == LootAffixes.RingRadius.Id)
                    return LootAffixes.RadiusUnits[Mathf.Clamp(Mathf.RoundToInt(a.Value), 0, LootAffixes.RadiusUnits.Length - 1)];
            return g.Kind.Zone;
        }

        // Влияние самоцвета отдельного узла, доля (0.10.65): сумма по всем камням, чья зона
        // его взяла. Сумма, не максимум: пересекающиеся зоны усиливают вместе.
        public static float BoostOf(Progress pr, Node n) {
            // Socket nodes never receive a boost, and a null progress or null node gives 0.
            if (pr == null || n == null || n.Size == NodeSize.Socket) return 0f;
            float boost = 0f;
            // Every affecting area adds its small or notable effect percent as a fraction, so
            // areas with 10 and 15 give 0.25 in total.
            foreach (var area in TreeAreas.Jewels_(pr, true)) {
                if (!TreeAreas.Affects(area, n)) continue;
                foreach (LootAffixes.Rolled a in area.Gem.Affixes) {
                    if (n.IsSmall && a.Id == LootAffixes.JewelSmallEffect.Id) boost += a.Value / 100f;
                    else if (n.Size == NodeSize.Notable && a.Id == LootAffixes.JewelNotableEffect.Id)
                        boost += a.Value / 100f;
                }
            }
            return boost;
        }

        // Вещь по камню: копия предмета с данными камня.
        public static ItemDrop.ItemData ItemOf(Gem g) {
            // Returns null when there is no gem, no ObjectDB or no registered prefab, so callers
            // must check the result.
            GameObject prefab = g != null ? ObjectDB.instance?.GetItemPrefab(g.Kind.Id) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            // The clone gets a fresh dictionary before ApplyTo, so the prefab's own data never
            // leaks into the copy.
            ItemDrop.ItemData it = drop.m_itemData.Clone();
            it.m_dropPrefab = prefab;
            it.m_customData = new Dictionary<string, string>();
            it.m_stack = 1;
            g.ApplyTo(it);
            return it;
        }

        // Узлы, выделенные аффиксом камня (0.10.69).
        public static void AllocatedByAffix(Player p, HashSet<string> into) {
            // Collects nodes that identified socketed gems allocate through an affix. The lifted
            // socket and the cursor entry are skipped, and references to unknown nodes are
            // ignored. The into set must be non-null, and the method only adds to it.
            if (p == null) return;
            foreach (var kv in p.m_customData) {
                if (!kv.Key.StartsWith(SocketKey)) continue;
                string sid = kv.Key.Substring(SocketKey.Length);
                if (sid == Lifted || sid == "cursor") continue;
                Gem g = Gem.Parse(kv.Value);
                if (g == null || g.Unidentified) continue;
                foreach (LootAffixes.Rolled a in g.Affixes)
                    if (a.Id == LootAffixes.AllocatesNode.Id && a.Ref != null && Tree.Nodes.ContainsKey(a.Ref))
                        into.Add(a.Ref);
            }
        }

        // Сводка влияния камней по узлам, доля (0.10.70): малые и крупные состояния отдельно.
        public static Dictionary<string, float> NodeBoosts(Progress pr) {
            // Per-node effect fractions summed over all visible zones. Unlike BoostOf, only
            // allocated nodes are included.
            var boosts = new Dictionary<string, float>();
            foreach (var z in Zones(pr, true)) {
                float small = 0f, notable = 0f;
                foreach (LootAffixes.Rolled a in z.Gem.Affixes) {
                    if (a.Id == LootAffixes.JewelSmallEffect.Id) small += a.Value / 100f;
                    else if (a.Id == LootAffixes.JewelNotableEffect.Id) notable += a.Value / 100f;
                }
                // Zones with neither effect affix are skipped before the whole node table is
                // scanned for them.
                if (small <= 0f && notable <= 0f) continue;
                var area = new TreeAreas.Area { Kind = TreeAreas.Kind.Jewel, Source = z.Socket,
                    Center = z.Center, Radius = z.Radius, Jewel = z.Jewel, Gem = z.Gem, Pr = pr };
                foreach (Node n in Tree.Nodes.Values) {
                    if (!pr.IsAllocated(n.Id) || !TreeAreas.Affects(area, n)) continue;
                    // Small nodes take the zone's small total and notables take its notable total.
                    // Other sizes get nothing.
                    float add = n.IsSmall ? small : n.Size == NodeSize.Notable ? notable : 0f;
                    if (add <= 0f) continue;
                    boosts.TryGetValue(n.Id, out float cur);
                    // Overlapping zones add together, so the same node hit by 0.1 and 0.15 ends at
                    // 0.25.
                    boosts[n.Id] = cur + add;
                }
            }
            return boosts;
        }

        // Отпечаток зон (0.10.64): кольцо перерисовывается только по реальному изменению.
        public static string ZoneKey(Progress pr) {
            // Fingerprint built from the socket, kind id and radius of each visible zone, one
            // segment per zone, such as "n12:PT_Jewel_WintersDebt:600,". Callers compare it with
            // the previous value to detect a change.
            var sb = new System.Text.StringBuilder();
            foreach (Zone z in Zones(pr, true))
                sb.Append(z.Socket).Append(':').Append(z.Jewel.Id).Append(':')
                  .Append(z.Radius.ToString("0.#")).Append(',');
            return sb.ToString();
        }

        // Стоит ли точка в зоне (0.10.64): сравнение квадратов (без sqrt).
        public static bool Inside(Vector2 pos, Zone z) => (pos - z.Center).sqrMagnitude <= z.Radius * z.Radius;

        // Камни, чья зона берёт узел.
        public static List<string> Influences(string nodeId) {
            // Lists the source of every jewel area that covers the node, using the current
            // progress and all jewels including the lifted one. An unknown node or a missing
            // progress gives an empty list.
            var result = new List<string>();
            Progress pr = Progress.Current;
            if (pr == null || !Tree.Nodes.TryGetValue(nodeId, out Node node)) return result;
            foreach (var area in TreeAreas.Jewels_(pr, false))
                if (TreeAreas.Affects(area, node)) result.Add(area.Source);
            return result;
        }
        /// <summary>
        /// Creates and registers one item prefab per kind. It waits until the ObjectDB has items
        /// and the ruby prefab exists, and it skips ids that are already registered.
        /// </summary>
        static void Make() {
            var db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            // База - обычная модель рубина, раскрашенная в свой цвет.
            GameObject baseModel = db.GetItemPrefab(Model);
            if (baseModel == null) return;

            int created = 0;
            foreach (Kind k in All) {
                if (db.GetItemPrefab(k.Id) != null) continue;

                // The shelf is created lazily on the first missing kind. DontDestroyOnLoad keeps
                // it across scene loads, so later calls reuse it.
                if (shelf == null) {
                    shelf = new GameObject("PT_JewelShelf");
                    shelf.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(shelf);
                }
                // Each clone is named after the kind id, and Find, Is and GemIn rely on that name
                // to map items back to kinds.
                GameObject go = UnityEngine.Object.Instantiate(baseModel, shelf.transform);
                go.name = k.Id;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                // A clone without item data is destroyed and skipped, and a later Make call will
                // try that kind again.
                if (drop?.m_itemData?.m_shared == null) { UnityEngine.Object.Destroy(go); continue; }
                ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
                s.m_name = L.Id("item." + k.Id + ".name", k.Name);
                s.m_description = k.Flavor != null ? L.Id("item." + k.Id + ".flavor", k.Flavor) : "";
                // Jewels become unstackable, worthless, teleportable materials that show the
                // kind's own icon when one loads.
                s.m_itemType = ItemDrop.ItemData.ItemType.Material;
                s.m_maxStackSize = 1;
                s.m_value = 0;
                s.m_teleportable = true;
                Sprite icon = Icon(k.Icon);
                if (icon != null) s.m_icons = new[] { icon };

                Paint(go, k.Tint);

                if (k.Rarity != null) Rarity.Fix(k.Id, k.Rarity.Value);
                if (k.Influence != null) PassiveTree.Influences.Fix(k.Id, k.Influence);

                // The drop prefab points at the clone itself, so items made from it resolve to
                // this kind.
                drop.m_itemData.m_dropPrefab = go;
                Content.Item(go);
                created++;
            }
            // Logs once per session, on the first call that actually creates prefabs.
            if (created > 0 && !made) { made = true; Plugin.Log?.LogInfo("Jewels: самоцветов " + created); }
        }

        // Камень рисуется своими копиями материалов, окрашенными в его цвет.
        static void Paint(GameObject go, Color tint) {
            // Each material is copied rather than edited, so the ruby's own shared materials stay
            // unchanged for the real ruby.
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in rs) {
                if (r is ParticleSystemRenderer) continue;
                Material[] ms = r.sharedMaterials;
                for (int i = 0; i < ms.Length; i++) {
                    if (ms[i] == null) continue;
                    var m = new Material(ms[i]) { name = ms[i].name + "_" + go.name };
                    // _Color: тон оттенка, альфа своя.
                    if (m.HasProperty("_Color")) { Color c = m.GetColor("_Color"); m.SetColor("_Color", new Color(tint.r, tint.g, tint.b, c.a)); }
                    // Основная текстура тонируется в цвет камня.
                    if (m.mainTexture != null) {
                        Texture2D t = Tinted(m.mainTexture, tint);
                        if (t != null) m.mainTexture = t;
                    }
                    Object.DontDestroyOnLoad(m);
                    ms[i] = m;
                }
                r.sharedMaterials = ms;
            }
            // Блики: частицы в клонах рубина.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) {
                ParticleSystem.MainModule main = ps.main;
                // Particles pick a start colour between the tint lightened 45% toward white and
                // the pure tint.
                main.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(tint, Color.white, 0.45f), tint);
            }
        }

        /// <summary>
        /// Returns a new texture tinted by brightness, or null on a headless build, where there is
        /// nothing to render into. The source is blitted into a temporary render target so that its
        /// pixels can be read back even when the source itself is not readable.
        /// </summary>
        static Texture2D Tinted(Texture source, Color tint) {
            if (Env.Headless) return null;
            RenderTexture rt = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
            RenderTexture prev = RenderTexture.active;
            try {
                Graphics.Blit(source, rt);
                RenderTexture.active = rt;
                var tex = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
                tex.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                Color[] cs = tex.GetPixels();
                // tint * maxChannel: светлые места тинта цветные (0.10.59).
                for (int i = 0; i < cs.Length; i++) {
                    // Each pixel becomes the tint scaled by its brightest channel. A pixel of
                    // (0.2, 0.6, 0.4) under the tint (1, 0.33, 0.08) becomes (0.6, 0.198, 0.048),
                    // with its alpha kept.
                    float k = cs[i].maxColorComponent;
                    cs[i] = new Color(tint.r * k, tint.g * k, tint.b * k, cs[i].a);
                }
                tex.SetPixels(cs);
                tex.Apply();
                Object.DontDestroyOnLoad(tex);
                return tex;
            } finally {
                // The previous active render target is restored and the temporary one released,
                // even when reading fails.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

  static Sprite Icon(string key) {
            if (icons.TryGetValue(key, out Sprite s)) return s;
            // Icons are embedded resources named after the key. A missing resource logs a warning
            // and returns null, and the caller then keeps the base icon.
            using (Stream st = typeof(Jewels).Assembly.GetManifestResourceStream("PassiveTree.jewel." + key + ".png")) {
                if (st == null) { Plugin.Log?.LogWarning("Jewels: нет значка " + key); return null; }
                var data = new byte[st.Length];
                st.Read(data, 0, data.Length);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
                if (!UI.UiKit.LoadPng(tex, data, true)) {
                    Object.Destroy(tex);
                    return null;
                }
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                Object.DontDestroyOnLoad(tex);
                // The sprite covers the whole texture, with its pivot at the centre and 100 pixels
                // per unit.
                s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                                  new Vector2(0.5f, 0.5f), 100f);
                s.name = "PT_Jewel_" + key;
                Object.DontDestroyOnLoad(s);
                icons[key] = s;
                return s;
            }
        }

        /// <summary>
        /// An item counts as a jewel when its drop prefab name is a known kind id.
        /// </summary>
        public static bool Is(ItemDrop.ItemData it) {
            return it?.m_dropPrefab != null && Find(it.m_dropPrefab.name) != null;
        }

        public static bool IsBase(ItemDrop.ItemData it) {
            return BaseOf(it) != null;
        }

        public static string BaseOf(ItemDrop.ItemData it) {
            return it?.m_dropPrefab != null ? Find(it.m_dropPrefab.name)?.Base : null;
        }

        /// <summary>
        /// A special jewel is any jewel whose kind has no stat base, which covers the uniques and
        /// the plain coloured kinds.
        /// </summary>
        public static bool IsSpecial(ItemDrop.ItemData it) {
            return Is(it) && !IsBase(it);
        }

        /// <summary>
        /// Only Trail of the First Antler and the dead crown shards get the marker. The value
        /// stored is the kind's current LimitOf, so 2 and 3.
        /// </summary>
        public static void StampNewRules(ItemDrop.ItemData item) {
            Kind kind = item?.m_dropPrefab != null ? Find(item.m_dropPrefab.name) : null;
            if (kind != null && (kind.Id == "PT_Jewel_TrailOfTheFirstAntler" || kind.Family == "dead-crown"))
                item.m_customData[RulesKey] = kind.LimitOf.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A gem counts as stamped with the current rules when its packed data contains the marker.
        /// </summary>
        static bool CurrentRules(Gem g) => g != null && Unpack(g.Data).ContainsKey(RulesKey);

        /// <summary>
        /// A stamped gem uses its stored number. An unstamped Trail gets 5 and an unstamped dead
        /// crown shard gets 0, and every other kind uses LimitOf. A stored value that fails to
        /// parse also falls through to these defaults.
        /// </summary>
        public static int LimitFor(Gem g) {
            if (g == null) return 0;
            if (CurrentRules(g) && int.TryParse(Unpack(g.Data)[RulesKey], out int stored)) return stored;
            return g.Kind.Id == "PT_Jewel_TrailOfTheFirstAntler" ? 5
                 : g.Kind.Family == "dead-crown" ? 0
                 : g.Kind.LimitOf;
        }

        /// <summary>
        /// Identified gems in allocated sockets, sorted by socket id, with the cursor entry and the
        /// lifted socket left out. Stamped Trails and dead crown shards beyond their limit are
        /// dropped.
        /// </summary>
        public static List<(string socket, Gem gem)> Socketed(Progress pr) {
            var result = new List<(string socket, Gem gem)>();
            Player p = pr?.Owner ?? Player.m_localPlayer;
            if (pr == null || p?.m_customData == null) return result;
            foreach (KeyValuePair<string, string> kv in p.m_customData) {
                if (!kv.Key.StartsWith(SocketKey, StringComparison.Ordinal) || kv.Key == LooseKey)
                    continue;
                string socket = kv.Key.Substring(SocketKey.Length);
                if (socket == Lifted || socket == "cursor" || !pr.IsAllocated(socket)) continue;
                Gem gem = Gem.Parse(kv.Value);
                if (gem != null && !gem.Unidentified) result.Add((socket, gem));
            }
            result.Sort((a, b) => string.CompareOrdinal(a.socket, b.socket));
            // Unstamped copies are counted first and take slots before any stamped copy.
            int trails = result.FindAll(s => s.gem.Kind.Id == "PT_Jewel_TrailOfTheFirstAntler" && !CurrentRules(s.gem)).Count;
            int crowns = result.FindAll(s => s.gem.Kind.Family == "dead-crown" && !CurrentRules(s.gem)).Count;
            // RemoveAll checks entries in sorted order, so stamped copies fill the remaining slots
            // socket by socket. With one unstamped Trail and two stamped Trails limited to 2, the
            // first stamped one brings the count to 2 and stays, and the second brings it to 3 and
            // is removed.
            result.RemoveAll(s => CurrentRules(s.gem) && (s.gem.Kind.Id == "PT_Jewel_TrailOfTheFirstAntler"
                ? ++trails > LimitFor(s.gem)
                : s.gem.Kind.Family == "dead-crown" ? ++crowns > LimitFor(s.gem) : false));
            return result;
        }
        /// <summary>
        /// Adds the stats of socketed base jewels, then delegates the other gem effects to
        /// GemEffects.AddStats.
        /// </summary>
        public static void AddStats(StatSet target, Progress pr) {
            Player p = pr?.Owner ?? Player.m_localPlayer;
            if (target == null || pr == null || p == null || p.m_customData == null) return;
            List<Mod> mods = null;
            // A positive corruption boost scales the base jewels that count as corrupt magic. A
            // boost of 0.3 multiplies their mods by 1.3.
            float home = GemEffects.CorruptMagicBoost(pr);
            foreach (KeyValuePair<string, string> kv in p.m_customData) {
                if (!kv.Key.StartsWith(SocketKey)) continue;
                string socket = kv.Key.Substring(SocketKey.Length);
                // Поднятый и лежащий на курсоре камень не действует.
                if (socket == Lifted || socket == "cursor") continue;
                // Only sockets the progress has allocated contribute.
                if (!pr.IsAllocated(socket)) continue;
                Gem gem = Gem.Parse(kv.Value);
                if (gem == null) continue;
                // Технические камни (Base): имплиситы вещи (0.10.62).
                // Неактивированные камни дают эффекты только после идентификации.
                if (gem.Kind?.Base != null && !gem.Unidentified) {
                    ItemDrop.ItemData jit = ItemOf(gem);
                    if (jit != null) {
                        float jb = home > 0f && GemEffects.CorruptMagic(jit) ? 1f + home : 1f;
                        foreach (Mod im in Implicits.StoredMods(jit)) {
                            Mod scaled = im; scaled.Value *= jb;
                            (mods ?? (mods = new List<Mod>())).Add(scaled);
                        }
                        // И аффиксы на персонажа (0.10.71).
                        PassiveTree.Loot.GearEnvelope env = PassiveTree.Loot.GearEnvelope.Of(jit);
                        if (env != null) foreach (PassiveTree.Loot.GearEnvelope.Affix a in env.Affixes) {
                            // Only affixes aimed at the character apply, and only their known
                            // mods.
                            if (a.Target != PassiveTree.Loot.LootCatalog.Target.Character) continue;
                            for (int i = 0; i < a.Mods.Count; i++) {
                                if (!a.Mods[i].Known) continue;
                                Mod am = a.ModAt(i);
                                am.Value *= jb;
                                (mods ?? (mods = new List<Mod>())).Add(am);
                            }
                        }
                    }
                    continue;
                }
            }
            // Mods are gathered first and added in one call, and nothing is added when no base gem
            // applied.
            if (mods != null) target.AddAll(mods);
            GemEffects.AddStats(target, pr);
        }

        /// <summary>
        /// Linear scan over All by exact id, which returns null for a null id or an unknown id.
        /// </summary>
        public static Kind Find(string id) {
            if (id == null) return null;
            foreach (Kind k in All) if (k.Id == id) return k;
            return null;
        }

        public static Sprite IconOf(Kind k) => k == null ? null : Icon(k.Icon);

        /// <summary>
        /// Prefers a socket-specific icon and falls back to the normal one.
        /// </summary>
        public static Sprite SocketIconOf(Kind k) {
            return k == null ? null : Icon("socket." + k.Icon) ?? Icon(k.Icon);
        }

        /// <summary>
        /// Joins the entries as key, unit separator, value, with record separators between entries.
        /// The result is base64-encoded, so it holds no '|'. Null or empty data packs to null.
        /// </summary>
        static string Pack(Dictionary<string, string> d) {
            if (d == null || d.Count == 0) return null;
            var sb = new StringBuilder();
            foreach (var kv in d) { if (sb.Length > 0) sb.Append('\u001E'); sb.Append(kv.Key).Append('\u001F').Append(kv.Value); }
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>
        /// Reverses Pack. Input that is not valid base64 yields an empty dictionary rather than
        /// throwing. Parts without a separator or with an empty key are skipped, and a repeated key
        /// keeps its last value.
        /// </summary>
        static Dictionary<string, string> Unpack(string data) {
            var d = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(data)) return d;
            try {
                string raw = Encoding.UTF8.GetString(Convert.FromBase64String(data));
                foreach (string part in raw.Split('\u001E')) {
                    int i = part.IndexOf('\u001F');
                    if (i > 0) d[part.Substring(0, i)] = part.Substring(i + 1);
                }
            } catch (FormatException) { d.Clear(); }
            return d;
        }

        /// <summary>
        /// Reads from the local player, and the Insert, Place, TakeOut and lift helpers use this
        /// overload.
        /// </summary>
        public static Gem GemIn(string nodeId) => GemIn(Player.m_localPlayer, nodeId);

        /// <summary>
        /// Returns the gem in the socket or null. A unique gem stored without data gets its affixes
        /// rolled on first read, and the result is written back, so later reads see the same rolls.
        /// </summary>
        public static Gem GemIn(Player p, string nodeId) {
            if (p == null || !p.m_customData.TryGetValue(SocketKey + nodeId, out string raw)) return null;
            var g = Gem.Parse(raw);
            // Родословная роллов (0.10.61): старый камень без данных при первом обращении
            // получает аффиксный ролл.
            if (g != null && g.Data == null && LootAffixes.HasUnique(g.Kind.Id)) {
                // Свежий предмет: его роллы привяжутся к камню (пул уникалок 0.10.62).
                var fresh = new ItemDrop.ItemData { m_customData = new Dictionary<string, string>(),
                    m_dropPrefab = ZNetScene.instance?.GetPrefab(g.Kind.Id) };
                // Rolling needs the registered prefab. If the prefab is missing or rolling fails,
                // the gem is returned without data and the next read tries again.
                if (fresh.m_dropPrefab != null && LootAffixes.EnsureRolled(fresh, true)) {
                    // След: роллы пути удвоены.
                    if (g.Kind.Id == "PT_Jewel_TrailOfTheFirstAntler") {
                        var rolled = LootAffixes.Of(fresh);
                        // Trail of the First Antler doubles its path-stat rolls, and the list is
                        // re-encoded into "pt.loot".
                        foreach (LootAffixes.Rolled r in rolled) if (r.Id == LootAffixes.PathStat.Id) r.Value *= 2f;
                        fresh.m_customData["pt.loot"] = LootAffixes.Encode(rolled);
                    }
                    // The marker is removed, so lazily rolled gems count as unstamped under the
                    // slot rules.
                    fresh.m_customData.Remove(RulesKey);
                    g.Data = Pack(fresh.m_customData);
                    p.m_customData[SocketKey + nodeId] = g.Raw;
                }
            }
            return g;
        }

        public static Kind In(string nodeId) => GemIn(nodeId)?.Kind;

        /// <summary>
        /// A null gem empties the socket. Only the local player's changes trigger the progress and
        /// reveal refresh.
        /// </summary>
        static void SetGem(Player p, string nodeId, Gem g) {
            if (g == null) p.m_customData.Remove(SocketKey + nodeId);
            else p.m_customData[SocketKey + nodeId] = g.Raw;
            if (p == Player.m_localPlayer) { Progress.Current?.AfterChange(); JewelReveal.AfterSocketChange(); }
        }

        public static List<ItemDrop.ItemData> InBag(Player p) {
            var list = new List<ItemDrop.ItemData>();
            if (p == null) return list;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (Is(it)) list.Add(it);
            return list;
        }

        // Старый камень из паза - в сумку.
        public static bool Insert(Player p, string nodeId, ItemDrop.ItemData item) {
            // On success, the jewel that was in the socket goes back to the player through Give.
            Gem og = InsertSwap(p, nodeId, item, out bool ok);
            if (ok && og != null) Give(p, og);
            return ok;
        }

        /// <summary>
        /// The item must be a jewel that is in the player's inventory. Its data is packed before
        /// one unit is removed from the inventory, so the socket keeps the item's rolls.
        /// </summary>
        public static Gem InsertSwap(Player p, string nodeId, ItemDrop.ItemData item, out bool ok) {
            ok = false;
            if (p == null || !Is(item) || !p.GetInventory().ContainsItem(item)) return null;
            Gem old = GemIn(nodeId);
            Gem neu = Gem.Of(item);
            p.GetInventory().RemoveOneItem(item);
            SetGem(p, nodeId, neu);
            ok = true;
            return old;
        }

        /// <summary>
        /// Writes the gem into the socket. The displaced gem is given back unless giveOld is false,
        /// in which case the caller owns it.
        /// </summary>
        public static void Place(Player p, string nodeId, Gem g, bool giveOld = true) {
            if (p == null || g == null) return;
            Gem old = GemIn(nodeId);
            SetGem(p, nodeId, g);
            if (old != null && giveOld) Give(p, old);
        }

        /// <summary>
        /// The socket is cleared before the gem is handed out, and the result is null both for an
        /// empty socket and for a gem that landed on the ground.
        /// </summary>
        public static ItemDrop.ItemData TakeOut(Player p, string nodeId) {
            Gem old = GemIn(nodeId);
            if (p == null || old == null) return null;
            SetGem(p, nodeId, null);
            return Give(p, old);
        }

        /// <summary>
        /// Tries the inventory first. When AddItem fails, the jewel is spawned half a metre up, one
        /// metre in front of the player, with its data applied and saved onto the dropped object. A
        /// null return therefore means the jewel is on the ground or was not created.
        /// </summary>
        public static ItemDrop.ItemData Give(Player p, Gem g) {
            if (p == null || g == null) return null;
            ItemDrop.ItemData item = p.GetInventory().AddItem(g.Kind.Id, 1, 1, 0, 0L, "", false, false);
            if (item != null) { g.ApplyTo(item); p.GetInventory().Changed(false, false); return item; }
            GameObject prefab = ZNetScene.instance?.GetPrefab(g.Kind.Id);
            if (prefab != null) {
                GameObject go = UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.forward + Vector3.up * 0.5f, Quaternion.identity);
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop != null) { g.ApplyTo(drop.m_itemData); drop.Save(); }
            }
            return null;
        }

        // Паз, чей камень сейчас поднят.
        public static string Lifted {
            // Socket whose gem is being carried. The gem stays in the player data, but Zones,
            // Socketed, AddStats and Shown ignore that socket while it is lifted.
            get => lifted;
            private set {
                // Setting the same value does nothing. Any real change reruns the local player's
                // progress and the reveal refresh, so effects disappear on lift and return on
                // drop.
                if (lifted == value) return;
                lifted = value;
                Player p = Player.m_localPlayer;
                if (p != null) { Progress.Peek(p)?.AfterChange(); JewelReveal.AfterSocketChange(); }
            }
        }

        public static Kind Shown(string nodeId) => nodeId == Lifted ? null : In(nodeId);

        /// <summary>
        /// One-slot inventory that holds the cursor copy of a lifted or loose jewel.
        /// </summary>
        public static readonly Inventory Hand = new Inventory("PT_JewelHand", null, 1, 1);
        /// <summary>
        /// Scratch list used by ReturnLoose to collect sockets before their keys are removed.
        /// </summary>
        static readonly List<string> loose = new List<string>();

        const string LooseKey = "pt.jewel.cursor";

        /// <summary>
        /// The copy in Hand made for the current lift. Settle uses it to tell whether the player
        /// moved the copy out.
        /// </summary>
        static ItemDrop.ItemData handItem;
        static string lifted;

        /// <summary>
        /// Adds a copy of the gem to Hand with its data applied. If Hand is full, the add yields
        /// null and ApplyTo ignores it.
        /// </summary>
        static ItemDrop.ItemData HandCopy(Gem g) {
            ItemDrop.ItemData it = Hand.AddItem(g.Kind.Id, 1, 1, 0, 0L, "", false, false);
            g.ApplyTo(it);
            return it;
        }

        /// <summary>
        /// Marks the socket as lifted without creating a hand item, so the tree shows it as removed
        /// while it is previewed.
        /// </summary>
        public static Gem LiftView(string nodeId) {
            Gem g = GemIn(nodeId);
            if (g == null) return null;
            Drop();
            Lifted = nodeId;
            return g;
        }

        /// <summary>
        /// Drops any previous lift first, then lifts this socket and puts a copy in Hand. An empty
        /// socket returns null and changes nothing.
        /// </summary>
        public static ItemDrop.ItemData PutInHand(string nodeId) {
            Gem g = GemIn(nodeId);
            if (g == null) {
                return null;
            }
            Drop();
            Lifted = nodeId;
            handItem = HandCopy(g);
            return handItem;
        }

        /// <summary>
        /// Turns a preview lift into a real hand item. If the socket emptied in the meantime, the
        /// lift is cancelled.
        /// </summary>
        public static ItemDrop.ItemData HandFromView() {
            if (Lifted == null) return null;
            Gem g = GemIn(Lifted);
            if (g == null) { Lifted = null; return null; }
            if (handItem != null) Hand.RemoveItem(handItem);
            handItem = HandCopy(g);
            return handItem;
        }

        /// <summary>
        /// Ends any carry. If the hand copy left Hand, the player has moved it, so the socket is
        /// emptied and that copy becomes the real jewel. If the copy is still in Hand, it is
        /// discarded and the socket keeps its gem.
        /// </summary>
        public static void Settle() {
            Player p = Player.m_localPlayer;
            bool handOut = handItem != null && !Hand.ContainsItem(handItem);
            foreach (ItemDrop.ItemData it in Hand.GetAllItems().ToArray()) {
                Hand.RemoveItem(it);
                // The lifted copy is only a view of the socket, so it is dropped here rather than
                // given to the player.
                if (it == handItem && Lifted != null) continue;
                // Any other item left in Hand goes to the bag, or onto the ground one metre
                // forward and up when the bag is full.
                if (p != null && !p.GetInventory().AddItem(it))
                    ItemDrop.DropItem(it, it.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            }
            // Камень унесён из руки - паз освобождается.
            if (handOut && Lifted != null && p != null) SetGem(p, Lifted, null);
            handItem = null;
            Lifted = null;
            Loose(null);      // лежавший на курсоре камень не должен возвращаться после перезахода
        }

        /// <summary>
        /// Removes only the hand copy and clears the lift. The socket data is untouched, so the gem
        /// is simply put back.
        /// </summary>
        public static void Drop() {
            foreach (ItemDrop.ItemData it in Hand.GetAllItems().ToArray())
                if (it == handItem) Hand.RemoveItem(it);
            handItem = null;
            Lifted = null;
        }

        public static bool IsHandItem(ItemDrop.ItemData it) => it != null && it == handItem;
        public static bool HasHand => handItem != null;

        // Камень, лежащий на курсоре: запоминается, чтобы вернуть его после выхода из игры.
        public static void Loose(Gem g) {
            // Stores the cursor jewel under the cursor key, so RestoreLoose can return it after a
            // relog. A null gem clears the entry.
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (g != null) p.m_customData[LooseKey] = g.Raw;
            else p.m_customData.Remove(LooseKey);
        }

        /// <summary>
        /// Carries a jewel that belongs to no socket. Lifted stays null, and the jewel is recorded
        /// as loose until Settle clears it.
        /// </summary>
        public static ItemDrop.ItemData PutInHandLoose(Gem g) {
            if (g == null) return null;
            Drop();
            handItem = HandCopy(g);
            Loose(g);
            return handItem;
        }

        // Поднятый камень - в другой паз; камень, стоявший там, возвращается вызывающему.
        public static Gem MoveLiftedSwap(Player p, string nodeId) {
            // The source is read before Drop clears Lifted. Dropping onto the same socket, or
            // having no lifted gem, changes nothing and returns null.
            string from = Lifted;
            Gem g = from != null ? GemIn(from) : null;
            Drop();
            if (p == null || g == null || from == nodeId) return null;
            // The target's old gem is read before it is overwritten, and it is returned to the
            // caller rather than given to the player.
            Gem old = GemIn(nodeId);
            SetGem(p, from, null);
            SetGem(p, nodeId, g);
            return old;
        }

        // Камни того же вида или семейства в пазах.
        public static int CountIn(Kind k, params string[] except) {
            // Counts every socket entry of the same kind object or the same family, whether or not
            // the socket is allocated or lifted, and skips the listed socket ids. With Breath and
            // Veil socketed, counting Flesh gives 2.
            Player p = Player.m_localPlayer;
            if (p == null || k == null) return 0;
            int n = 0;
            foreach (KeyValuePair<string, string> kv in p.m_customData) {
                if (!kv.Key.StartsWith(SocketKey, StringComparison.Ordinal) || kv.Key == LooseKey)
                    continue;
                string sid = kv.Key.Substring(SocketKey.Length);
                if (Array.IndexOf(except, sid) >= 0) continue;
                Gem g = Gem.Parse(kv.Value);
                if (g == null) continue;
                if (g.Kind == k || (k.Family != null && g.Kind.Family == k.Family)) n++;
            }
            return n;
        }

        // Камни из невыделенных пазов - обратно игроку.
        public static void ReturnLoose(Progress pr) {
            // Returns the gems whose sockets are no longer allocated. Keys are collected first
            // because TakeOut removes entries, and changing a Dictionary during foreach throws.
            Player p = Player.m_localPlayer;
            if (p == null || pr == null) return;
            foreach (KeyValuePair<string, string> kv in p.m_customData)
                if (kv.Key.StartsWith(SocketKey, StringComparison.Ordinal) && kv.Key != LooseKey
                    && !pr.IsAllocated(kv.Key.Substring(SocketKey.Length)))
                    loose.Add(kv.Key.Substring(SocketKey.Length));
            if (loose.Count == 0) return;
            var sockets = new List<string>(loose);
            loose.Clear();
            foreach (string s in sockets) TakeOut(p, s);
        }

        // Пустышка: ни базы, ни уникальных роллов.
        static bool Blank(Kind k) => k.Base == null && !LootAffixes.HasUnique(k.Id);

        /// <summary>
        /// Spawns one of each non-blank kind in front of the player and returns how many were
        /// placed.
        /// </summary>
        public static int SpawnAll(Player p) {
            if (p == null || ZNetScene.instance == null) return 0;
            var kinds = new List<Kind>(Array.FindAll(All, k => !Blank(k)));
            int made = 0;
            for (int i = 0; i < kinds.Count; i++) {
                Kind k = kinds[i];
                GameObject prefab = ZNetScene.instance.GetPrefab(k.Id);
                if (prefab == null) continue;
                // Fans the items around the facing direction at 0.12 radians apart. With 5 kinds,
                // the angles run from -0.24 to +0.24 radians, and each item lands 3 metres out and
                // 0.6 metres up with a random yaw.
                float spread = (i - (kinds.Count - 1) * 0.5f) * 0.12f;
                Vector3 fwd = Quaternion.Euler(0f, spread * Mathf.Rad2Deg, 0f) * p.transform.forward;
                Vector3 pos = p.transform.position + fwd * 3f + Vector3.up * 0.6f;
                Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

                // Base kinds are rolled as rare items at level 100 before dropping, while the
                // other kinds are spawned bare from their prefab.
                if (k.Base != null) {
                    ItemDrop.ItemData it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    it.m_dropPrefab = prefab;
                    it.m_stack = 1;
                    it.m_customData = new Dictionary<string, string>();
                    string key;
                    PassiveTree.Loot.LootRoller.Generate(it, 100, ItemRarity.Rare, 0f,
                        new System.Random(), "pt_jewels", out key);
                    ItemDrop.DropItem(it, 1, pos, rot);
                } else {
                    UnityEngine.Object.Instantiate(prefab, pos, rot);
                }
                made++;
            }
            return made;
        }

        // Камень с курсора, оставшийся после выхода из игры, возвращается при появлении.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class RestoreLoose {
            /// <summary>
            /// Only the local player is handled. The key is removed before Give, so the jewel is
            /// returned once, to the bag or onto the ground.
            /// </summary>
            static void Postfix(Player __instance) {
                if (__instance != Player.m_localPlayer || !__instance.m_customData.TryGetValue(LooseKey, out string raw)) return;
                __instance.m_customData.Remove(LooseKey);
                Gem g = Gem.Parse(raw);
                if (g == null) return;
                ItemDrop.ItemData item = Give(__instance, g);
                Plugin.Log?.LogInfo("[Самоцветы] камень с курсора после выхода из игры возвращён: " + g.Kind.Id + (item != null ? " - в сумку" : " - на землю"));
            }
        }

        // Правый клик по самоцвету в сумке - камень переносится в окно дерева.
        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        static class RightClick {
            /// <summary>
            /// Another prefix that already cancelled the original also cancels this one. Only
            /// jewels in the player's own inventory are intercepted.
            /// </summary>
            static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item, bool __runOriginal) {
                if (!__runOriginal) return false;
                Player p = Player.m_localPlayer;
                if (p == null || item == null || grid == null || grid.GetInventory() != p.GetInventory() || !Is(item)) return true;
                // Unidentified jewels are refused with a message, and the original right-click is
                // blocked.
                if (Identify.Unidentified(item)) { Identify.TellNeedsIdentify(); return false; }
                UI.TreeWindow w = UI.TreeWindow.Instance;
                // Without an open tree window the game's normal right-click runs. Otherwise the
                // jewel is handed to the window and the original is skipped.
                if (w == null) return true;
                w.CarryFromInventory(item);
                return false;
            }
        }

        /// <summary>
        /// Adds the pt_jewels console command. The existence check keeps a repeated terminal init
        /// from registering it twice.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        static class Command {
            static void Postfix() {
                if (Terminal.commands != null && Terminal.commands.ContainsKey("pt_jewels")) return;
                new Terminal.ConsoleCommand("pt_jewels", "- drop every skill tree jewel (base jewels rolled rare, every unique) on the ground in front of you",
                    new Terminal.ConsoleEvent(args => {
                        int n = SpawnAll(Player.m_localPlayer);
                        args.Context?.AddString(n > 0 ? "jewels on the ground: " + n : "no jewels - no character or the items are not registered");
                    }), true, false, false, false, false, false, null, false, false, false);
            }
        }
    }
}
