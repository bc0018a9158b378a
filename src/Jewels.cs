/*
 * Defines every gem kind and manages socketed gems, which are stored as entries in the player's
 * custom data rather than as inventory items. Each socket entry is a kind id plus base64-packed
 * item data. Item copies are rebuilt from that entry whenever the gem must appear as an item: on
 * the cursor, in the bag or on the ground. The static lift state (`lifted` and `handItem`) ties
 * the tree window's cursor to one socket. While a socket is lifted, zones, stats and affix
 * allocations leave it out. Harmony patches register the item prefabs, return cursor stones after
 * a respawn, route right-clicks to the tree window and add a spawning console command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    // Jewels: items that can be carried and dropped but can only be worn here. Inside the bag they allocate nothing.
    // A socket on the tree accepts a jewel item; the jewel stays in the slot until you take it out.
    public static class Jewels
    {
        /// <summary>
        /// Static description of one gem kind, shared by every gem of that kind. Per-gem rolls live
        /// in `Gem.Data`, not here.
        /// </summary>
        public sealed class Kind
        {
            /// <summary>
            /// Placement limit. A positive `FamilyLimit` wins; otherwise a negative `Limit` means 1
            /// for Unique kinds and 0 for the rest; otherwise `Limit` itself is used. Examples from
            /// `All`: the mirror vows give 2, the dead-crown shards give 3, Trail of the First
            /// Antler gives 2, a reflection Unique gives 1 and a base kind gives 0.
            /// </summary>
            public int LimitOf => FamilyLimit > 0 ? FamilyLimit : Limit < 0 ? (Rarity.GetValueOrDefault() == ItemRarity.Unique ? 1 : 0) : Limit;

            /// <summary>
            /// `Id` is both the item prefab name and the key that `Find` matches; `Icon` is the
            /// embedded resource key used by `Icon`.
            /// </summary>
            public string Id, Icon, Name, Flavor;

            public Color Tint;

            public ItemRarity? Rarity;

            /// <summary>
            /// Base radius in tree units. A kind whose `Zone` is not positive and finite produces
            /// no zone, so `Zones` and `HasRadius` skip it.
            /// </summary>
            public float Zone;

            public string Influence;

            public bool OwnFrame, RunicZone, Crimson, Emerald, Amber;

            public string Base;

            public string Family;

            public int FamilyLimit;

            /// <summary>
            /// -1 means "not fixed": `BaseRadiusOf` then reads a rolled radius affix or falls back
            /// to `Zone`. Any other value is an index into `LootAffixes.RadiusUnits`.
            /// </summary>
            public int FixedRadius = -1, Limit = -1;

            public string Skin;

            public float GlobalWeight;
            public int GlobalMinLevel;

            public Kind(string icon, string name, Color tint, ItemRarity? rarity = null, string flavor = null)
            {
                Icon = icon;
                Name = name;
                Tint = tint;
                Rarity = rarity;
                Flavor = flavor;
                // Default id from the display name with spaces removed, e.g. "Ember Heart" becomes
                // "PT_Jewel_EmberHeart". Object initializers in `All` overwrite it for most
                // Uniques.
                Id = "PT_Jewel_" + name.Replace(" ", "");
            }
        }

        /// <summary>
        /// Both mirror vows share this family, so `Socketed` counts them together against one
        /// limit.
        /// </summary>
        private const string MirrorVowFamily = "mirror-vow";
        public const string MirrorFacet = "PT_Jewel_MirrorFacet";
        public const string MirrorPerfection = "PT_Jewel_MirrorPerfection";
        /// <summary>
        /// Prefab name of the existing item that every jewel prefab is cloned from in `Make`.
        /// </summary>
        private const string Model = "Ruby";

        /// <summary>
        /// Order matters: `Find` returns the first kind with a matching id, `Bases` keeps this
        /// order, and `SpawnAll` lays the kinds out left to right in this order.
        /// </summary>
        public static readonly Kind[] All = new[]
        {
            // Looking-Glass vows: a family of two
            new Kind("vow-of-looking-glass", "Vow of the Looking-Glass", new Color(0.76f, 0.66f, 0.93f), ItemRarity.Magic,
                "Beyond the glass, a wish is never granted by halves.")
            { Id = MirrorFacet, Family = MirrorVowFamily, FamilyLimit = 2 },

            new Kind("vow-of-looking-glass", "Perfected Vow of the Looking-Glass", new Color(0.54f, 0.37f, 0.77f), ItemRarity.Magic,
                "Two wishes. One reflection.")
            { Id = MirrorPerfection, Family = MirrorVowFamily, FamilyLimit = 2 },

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

            new Kind("whisper-of-niflheim", "Whisper of Niflheim", new Color(0.52f, 0.22f, 0.95f), ItemRarity.Unique,
                "A wisp of light wanders in its depths. Listen - the mist still remembers its queen.")
            { Zone = 600f, Id = "PT_Jewel_WhisperOfNiflheim", Influence = "mistlands", FixedRadius = 0 },

            new Kind("heart-of-elder-runes", "Heart of the Elder Runes", new Color(0.16f, 0.42f, 1f), ItemRarity.Unique,
                "The stone is shattered. The rune is whole.")
            { Id = "PT_Jewel_HeartOfElderRunes", Zone = 600f, RunicZone = true, FixedRadius = 1 },

            new Kind("heart-of-fallen-runes", "Heart of the Fallen Runes", new Color(0.92f, 0.08f, 0.1f), ItemRarity.Unique,
                "The runes are shattered, but their power has not faded. It waits for a new will.")
            { Id = "PT_Jewel_HeartOfFallenRunes", Zone = 600f, RunicZone = true, Crimson = true, FixedRadius = 1 },

            new Kind("three-faces-of-delusion", "Three Faces of Delusion", new Color(0.55f, 0.25f, 0.85f), ItemRarity.Unique,
                "One sees the past. The second, what is to come. The third looks at you.")
            { Id = "PT_Jewel_ThreeFacesOfDelusion", Influence = "mistlands" },

            new Kind("eye-between-worlds", "Eye Between Worlds", new Color(0.25f, 0.78f, 1f), ItemRarity.Unique,
                "Not every road runs between two steps.") { Id = "PT_Jewel_EyeBetweenWorlds" },

            new Kind("first-antler-trail", "Trail of the First Antler", new Color(0.82f, 0.86f, 1f), ItemRarity.Unique,
                "The jewel grows stronger with the length of the road through the tree.") { Id = "PT_Jewel_TrailOfTheFirstAntler", Limit = 2 },

            new Kind("unburied-choir", "Choir of the Unburied", new Color(0.36f, 0.78f, 0.32f), ItemRarity.Unique,
                "Many weak voices take the place of great power.")
            { Id = "PT_Jewel_ChoirOfTheUnburied", Zone = 400f, FixedRadius = 0, Skin = "choir" },

            new Kind("mountain-mother-heart", "Heart of the Mountain Mother", new Color(0.74f, 0.88f, 1f), ItemRarity.Unique,
                "Dragon strength opens the road to another beginning.") { Id = "PT_Jewel_HeartOfTheMountainMother" },

            // Dead Crown: a family of four Unique jewels
            new Kind("dead-crown-flesh", "Dead Crown Shard: Flesh", new Color(0.88f, 0.12f, 0.14f), ItemRarity.Unique,
                "Four kinds of one family that strengthen one another.")
            { Id = "PT_Jewel_DeadCrownFlesh", Family = "dead-crown", FamilyLimit = 3, Limit = 0 },

            new Kind("dead-crown-breath", "Dead Crown Shard: Breath", new Color(0.24f, 0.78f, 0.30f), ItemRarity.Unique,
                "Four kinds of one family that strengthen one another.")
            { Id = "PT_Jewel_DeadCrownBreath", Family = "dead-crown", FamilyLimit = 3, Limit = 0 },

            new Kind("dead-crown-spirit", "Dead Crown Shard: Spirit", new Color(0.58f, 0.28f, 0.92f), ItemRarity.Unique,
                "Four kinds of one family that strengthen one another.")
            { Id = "PT_Jewel_DeadCrownSpirit", Family = "dead-crown", FamilyLimit = 3, Limit = 0 },

            new Kind("dead-crown-veil", "Dead Crown Shard: Veil", new Color(0.36f, 0.78f, 1f), ItemRarity.Unique,
                "Four kinds of one family that strengthen one another.")
            { Id = "PT_Jewel_DeadCrownVeil", Family = "dead-crown", FamilyLimit = 3, Limit = 0 },

            // the reflection pair
            new Kind("name-in-silence", "Name in Silence", new Color(0.8f, 0.86f, 0.96f), ItemRarity.Unique,
                "You named yourself. Beyond the glass, someone remembered.")
            { Id = "PT_Jewel_ReflectionLight", Family = "reflection" },

            new Kind("answer-from-mist", "Answer from Mist", new Color(0.34f, 0.37f, 0.42f), ItemRarity.Unique,
                "The answer came in your voice. But you had not yet opened your mouth.")
            { Id = "PT_Jewel_ReflectionShadow", Family = "reflection" },

            // Reflection renunciations
            new Kind("renunciation-of-strength", "Renunciation of Strength", new Color(0.86f, 0.26f, 0.2f), ItemRarity.Unique,
                "His hands grew weak. Beyond the glass, something clenched its fists.") { Id = "PT_Jewel_RenunciationOfStrength" },
            new Kind("renunciation-of-dexterity", "Renunciation of Dexterity", new Color(0.3f, 0.8f, 0.42f), ItemRarity.Unique,
                "The reflection dodged before he noticed the arrow.") { Id = "PT_Jewel_RenunciationOfDexterity" },
            new Kind("renunciation-of-intellect", "Renunciation of Intellect", new Color(0.34f, 0.52f, 0.96f), ItemRarity.Unique,
                "He forgot all he had learned. The one who watched from the mirror remembered.") { Id = "PT_Jewel_RenunciationOfIntellect" },

            new Kind("emerald-flame-circlet", "Circlet of Emerald Flame", new Color(0.2f, 0.92f, 0.46f), ItemRarity.Unique,
                "A burning ring lets you reach distant passives at the cost of your resistances.")
            { Id = "PT_Jewel_CircletOfEmeraldFlame", Zone = 600f, RunicZone = true, Emerald = true },

            new Kind("first-root-amber", "Amber of the First Root", new Color(0.92f, 0.62f, 0.2f), ItemRarity.Unique,
                "The Elder's roots grow even through fate. All they touch gains new strength.")
            { Id = "PT_Jewel_AmberOfTheFirstRoot", Zone = 400f, FixedRadius = 0, RunicZone = true, Amber = true },

            new Kind("mist-mother-tear", "Tear of the Mist Mother", new Color(0.8f, 0.08f, 0.12f), ItemRarity.Unique,
                "Corruption answers to its mother: the tainted stones grow stronger.") { Id = "PT_Jewel_TearOfTheMistMother" },
            new Kind("womb-of-corruption", "Womb of Corruption", new Color(0.85f, 0.08f, 0.1f), ItemRarity.Unique,
                "The mist does not grant strength. It grows it in what remains of you.") { Id = "PT_Jewel_WombOfCorruption" },

            // the Heraldry-line Uniques: radial fields with a ring skin
            new Kind("hugin-memory", "Hugin's Memory", new Color(0.46f, 0.52f, 0.95f), ItemRarity.Unique,
                "The fallen fell silent. The raven remembered its strength.")
            { Id = "PT_Jewel_HuginsMemory", Zone = 500f, FixedRadius = 1, GlobalWeight = 10f, GlobalMinLevel = 97, Skin = "ring" },
            new Kind("wandering-hearth", "Wandering Hearth", new Color(0.96f, 0.62f, 0.22f), ItemRarity.Unique,
                "Home is the ember you managed to carry away.")
            { Id = "PT_Jewel_WanderingHearth", Zone = 600f, FixedRadius = 2, GlobalWeight = 10f, GlobalMinLevel = 97, Skin = "ring" },
            new Kind("funeral-flame", "Flame Without a Burial", new Color(0.46f, 0.86f, 0.98f), ItemRarity.Unique,
                "This fire seeks not the flesh, but what refused to leave it.")
            { Id = "PT_Jewel_FlameWithoutABurial", Zone = 600f, FixedRadius = 2, GlobalWeight = 10f, GlobalMinLevel = 97, Skin = "ring" },
            new Kind("winter-debt", "Winter's Debt", new Color(0.66f, 0.84f, 1f), ItemRarity.Unique,
                "Winter forgives no debt. It only lets you pay later.")
            { Id = "PT_Jewel_WintersDebt", Zone = 600f, FixedRadius = 2, GlobalWeight = 10f, GlobalMinLevel = 97, Skin = "ring" },

            new Kind("empty-throne", "The Empty Throne", new Color(0.6f, 0.42f, 0.86f), ItemRarity.Unique,
                "It needs no retinue. It bears all their oaths alone.")
            { Id = "PT_Jewel_EmptyThrone", Zone = 600f, FixedRadius = 2, GlobalWeight = 10f, GlobalMinLevel = 97, Skin = "ring" },

            new Kind("iron-oath", "Oath of Iron", new Color(0.78f, 0.74f, 0.66f), ItemRarity.Unique,
                "What the master withstands, so will his steel.")
            { Id = "PT_Jewel_OathOfIron", Zone = 600f, FixedRadius = 2, GlobalWeight = 10f, GlobalMinLevel = 97, Skin = "ring" },

            // Skeleton form family: one of the two at a time
            new Kind("barrow-volley", "Barrow Volley", new Color(0.4f, 0.66f, 0.18f), ItemRarity.Unique,
                "The bowstrings rotted away with the bows. But the fingers of the dead still remember how to draw them.")
            { Id = "PT_Jewel_BarrowVolley", Family = "skeleton-form", FamilyLimit = 1, Limit = 0 },
            new Kind("silent-seidr", "Seidr of the Silent", new Color(0.72f, 0.32f, 0.95f), ItemRarity.Unique,
                "Their tongues have turned to dust, but the spells remain. Now the runes speak for the buried.")
            { Id = "PT_Jewel_SeidrOfTheSilent", Family = "skeleton-form", FamilyLimit = 1, Limit = 0 },
            new Kind("crown-of-the-imagined-sovereign", "Crown of the Imagined Sovereign", new Color(0.58f, 0.36f, 0.92f), ItemRarity.Unique,
                "He heard three voices - and decided that all of them were praising him.")
            { Id = "PT_Jewel_CrownOfTheImaginedSovereign" },
        };

        // custom-data keys: the socket's gem on the player, the RULES GENERATION a gem carries inside its own data,
        // and the gem that is on the cursor only for the length of a quit. The last one must never be DROPPED into
        // the world - a quit removes an ungrabbed item - so it is moved into this key instead (later restored).
        public const string RulesKey = "pt.jewel.balance532";
        /// <summary>
        /// Prefix of a player custom-data key; the socket's node id follows it, and the value is a
        /// `Gem.Raw` string.
        /// </summary>
        private const string SocketKey = "pt.jewel.";
        /// <summary>
        /// Caches `SocketKey` plus node id, so `ZoneHash` does not build a new string for every
        /// socket on every call.
        /// </summary>
        private static readonly Dictionary<string, string> socketKeys = new Dictionary<string, string>();
        /// <summary>
        /// Tags of errors already logged by `Safely`; a tag is reported only the first time.
        /// </summary>
        private static readonly HashSet<string> told = new HashSet<string>();

        public static bool IsMirrorVow(string id) => id == MirrorFacet || id == MirrorPerfection;
        /// <summary>
        /// Number of gifts a mirror vow item grants: 2 for the perfected vow and 1 for anything
        /// else, including a null item or prefab.
        /// </summary>
        public static int MirrorGiftCount(ItemDrop.ItemData item) => item?.m_dropPrefab?.name == MirrorPerfection ? 2 : 1;

        /// <summary>
        /// This key also begins with `SocketKey`, so its node part reads as "cursor". Every scan of
        /// socket keys must skip it, either by the full key or by the node name "cursor".
        /// </summary>
        private const string LooseKey = "pt.jewel.cursor";
        // LiftView's viewed node while its stone sits on the cursor; null otherwise
        private static string lifted;
        // the cursor copy of a socketed gem; null when nothing is held
        private static ItemDrop.ItemData handItem;

        /// <summary>
        /// `WhisperRadius` matches the `Zone` of the Whisper kind. `RingWidth` is the band width
        /// that `InnerOf` takes from a ring gem's radius.
        /// </summary>
        public const float WhisperRadius = 600f, RingWidth = 220f;

        /// <summary>
        /// Inactive, scene-persistent parent of the cloned jewel prefabs. It keeps the clones out
        /// of the live scene while the game can still look them up by name.
        /// </summary>
        private static GameObject shelf;
        /// <summary>
        /// Set after the first successful `Make` so the count is logged only once.
        /// </summary>
        private static bool made;

        /// <summary>
        /// Sprites by icon key. Only successful loads are stored.
        /// </summary>
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        // base jewels: the plain gem kinds, rolled like gear
        public static readonly List<Kind> Bases = new List<Kind>(Array.FindAll(All, k => k.Base != null));

        // the cursor's inventory while a jewel is carried
        public static readonly Inventory Hand = new Inventory("PT_JewelHand", null, 1, 1);

        // a few seconds after spawning, stones in sockets that are no longer allocated go back to the bag
        // (ReturnLoose); -1 when nothing is due
        private static float returnAt = -1f;

        // scratch list of the sockets whose stone goes back to the bag
        private static readonly List<string> loose = new List<string>();

        /// <summary>
        /// One jewel's area on the tree, built by `Zones`. `Inner` is above 0 only for ring-radius
        /// gems.
        /// </summary>
        public struct Zone
        {
            public string Socket;

            public Vector2 Center;

            public float Radius, Inner;

            public Kind Jewel;

            public Gem Gem;
        }

        // A jewel worn in a socket: the kind, plus its rolled values (Raw survives saving). Data is the item's
        // custom data, packed.
        public sealed class Gem
        {
            public Kind Kind;

            /// <summary>
            /// Base64 of the packed custom data (see `Pack`), or null when the gem carries no data.
            /// </summary>
            public string Data;

            /// <summary>
            /// E.g. "PT_Jewel_EmberHeart|&lt;base64&gt;", or just the id when there is no data.
            /// Base64 never contains '|', so `Parse` can split on the first one.
            /// </summary>
            public string Raw => Kind.Id + (string.IsNullOrEmpty(Data) ? "" : "|" + Data);

            // kind id, plus its rolled custom data (after a '|'). A bare id carries no data.
            public static Gem Parse(string raw)
            {
                // An empty or null entry yields no gem. So does an id that `Find` does not know,
                // because `Find` returns null.
                if (string.IsNullOrEmpty(raw))
                    return null;
                var cut = raw.IndexOf('|');
                var kind = Find(cut < 0 ? raw : raw.Substring(0, cut));
                return kind == null ? null : new Gem { Kind = kind, Data = cut < 0 ? null : raw.Substring(cut + 1) };
            }

            /// <summary>
            /// Builds a gem from a real item: the prefab name picks the kind and the item's whole
            /// custom data is packed. A non-jewel item gives null.
            /// </summary>
            public static Gem Of(ItemDrop.ItemData it)
            {
                var kind = it?.m_dropPrefab != null ? Find(it.m_dropPrefab.name) : null;
                return kind == null ? null : new Gem { Kind = kind, Data = Pack(it.m_customData) };
            }

            // writes this gem's data into a jewel item
            public void ApplyTo(ItemDrop.ItemData it)
            {
                if (it == null)
                    return;
                if (it.m_customData == null)
                    it.m_customData = new Dictionary<string, string>();
                // Unpacked data that has entries replaces the item's data wholesale, so whatever
                // the item carried before is dropped; "pt.born" is then added if missing.
                var stored = Unpack(Data);
                if (stored.Count > 0)
                {
                    it.m_customData.Clear();
                    foreach (var entry in stored)
                        it.m_customData[entry.Key] = entry.Value;
                    if (!it.m_customData.ContainsKey("pt.born"))
                        it.m_customData["pt.born"] = "1";
                    return;
                }
                // With no stored data the item is reset to a plain, born, identified jewel: both
                // rule keys and the unidentified flag are removed.
                it.m_customData.Remove(RulesKey);
                it.m_customData.Remove("pt.unique.rules");
                it.m_customData["pt.born"] = "1";
                it.m_customData.Remove("pt.unid");
            }

            /// <summary>
            /// Unpacks `Data` on every read. An undecodable `Data` counts as identified.
            /// </summary>
            public bool Unidentified => Unpack(Data).ContainsKey("pt.unid");

            // the rolled affixes (pt.loot), scaled by the corrupted implicits
            public List<LootAffixes.Rolled> Affixes =>
                LootAffixes.Scale(
                    Unpack(Data).TryGetValue("pt.loot", out var raw)
                        ? LootAffixes.Decode(raw)
                        : new List<LootAffixes.Rolled>(),
                    LootAffixes.BonusFactor(CorruptImplicits));

            /// <summary>
            /// Corrupted implicit rolls from "pt.corrupt.uimp". They feed both the affix bonus
            /// factor and `RadiusOf`; missing or bad data gives an empty list.
            /// </summary>
            public List<LootAffixes.Rolled> CorruptImplicits =>
                Unpack(Data).TryGetValue("pt.corrupt.uimp", out var raw)
                    ? LootAffixes.Decode(raw)
                    : new List<LootAffixes.Rolled>();
        }

        // the zones of the jewels in allocated sockets; shown leaves out the socket whose stone is lifted
        public static List<Zone> Zones(Progress pr, bool shown = false)
        {
            // Uses the progress owner when there is one, so another player's tree reads that
            // player's sockets.
            var list = new List<Zone>();
            var p = pr?.Owner ?? Player.m_localPlayer;
            if (pr == null || p == null)
                return list;
            foreach (var node in Tree.Nodes.Values)
            {
                // Only allocated sockets count. A stone sitting in an unallocated socket has no
                // zone.
                if (node.Size != NodeSize.Socket || !pr.IsAllocated(node.Id))
                    continue;
                if (shown && node.Id == Lifted)
                    continue;
                // `GemIn` can roll and write back a bare preset gem, so listing zones may change
                // the player's socket data.
                var gem = GemIn(p, node.Id);
                var kind = gem?.Kind;
                // The `!(Zone > 0f)` form also rejects NaN; infinity is excluded separately, so
                // every zone has a finite positive base.
                if (kind == null || !(kind.Zone > 0f) || float.IsNaN(kind.Zone) || float.IsInfinity(kind.Zone))
                    continue;
                list.Add(new Zone
                {
                    Socket = node.Id, Center = CenterOf(gem, node), Radius = RadiusOf(gem),
                    Inner = InnerOf(gem), Jewel = kind, Gem = gem,
                });
            }
            return list;
        }

        /// <summary>
        /// A rolled "free around" affix that names a known node moves the zone's centre onto that
        /// node; otherwise the socket itself is the centre. The first matching affix wins.
        /// </summary>
        public static Vector2 CenterOf(Gem g, Node socket)
        {
            foreach (var rolled in g.Affixes)
                if (rolled.Id == LootAffixes.JewelFreeAround.Id && rolled.Ref != null && Tree.Nodes.TryGetValue(rolled.Ref, out var around))
                    return around.Pos;
            return socket.Pos;
        }

        /// <summary>
        /// True when the gem has either the free-around or the ring-radius affix. This uses only
        /// the affix ids; the referenced node is not checked.
        /// </summary>
        public static bool FreeAllocate(Gem g)
        {
            foreach (var rolled in g.Affixes)
                if (rolled.Id == LootAffixes.JewelFreeAround.Id || rolled.Id == LootAffixes.RingRadius.Id)
                    return true;
            return false;
        }

        /// <summary>
        /// Ring gems cover a band, not a disc. Example: radius 600 gives an inner edge of 380,
        /// while a radius of 150 clamps to 0, giving a full disc.
        /// </summary>
        public static float InnerOf(Gem g)
        {
            foreach (var rolled in g.Affixes)
                if (rolled.Id == LootAffixes.RingRadius.Id)
                    return Mathf.Max(0f, RadiusOf(g) - RingWidth);
            return 0f;
        }

        /// <summary>
        /// The base radius times the factor from the corrupted implicits. E.g. a base of 600 and a
        /// factor of 1.1 give 660.
        /// </summary>
        public static float RadiusOf(Gem g) => BaseRadiusOf(g) * LootAffixes.RadiusFactor(g.CorruptImplicits);

        private static float BaseRadiusOf(Gem g)
        {
            // A fixed index is clamped into the table, so any out-of-range `FixedRadius` uses the
            // first or last entry.
            if (g.Kind.FixedRadius >= 0)
                return LootAffixes.RadiusUnits[Mathf.Clamp(g.Kind.FixedRadius, 0, LootAffixes.RadiusUnits.Length - 1)];
            // A rolled radius value is rounded to an index; e.g. 1.6 becomes index 2, and values
            // past the end clamp to the last entry. Kinds with neither a fixed nor a rolled radius
            // use `Zone`.
            foreach (var rolled in g.Affixes)
                if (rolled.Id == LootAffixes.JewelRadius.Id || rolled.Id == LootAffixes.RingRadius.Id)
                    return LootAffixes.RadiusUnits[Mathf.Clamp(Mathf.RoundToInt(rolled.Value), 0, LootAffixes.RadiusUnits.Length - 1)];
            return g.Kind.Zone;
        }

        /// <summary>
        /// Judges by kind only, with the same finite-positive test as `Zones`; the item's rolls are
        /// not read.
        /// </summary>
        public static bool HasRadius(ItemDrop.ItemData it)
        {
            var kind = it?.m_dropPrefab != null ? Find(it.m_dropPrefab.name) : null;
            return kind != null && kind.Zone > 0f && !float.IsNaN(kind.Zone) && !float.IsInfinity(kind.Zone);
        }

        // the summed small/notable effect of the jewel areas that reach a node
        public static float BoostOf(Progress pr, Node n)
        {
            // A socket node gets no boost itself; this keeps a jewel from boosting another socket.
            if (pr == null || n == null || n.Size == NodeSize.Socket)
                return 0f;
            float boost = 0f;
            foreach (var area in TreeAreas.Jewels_(pr, true))
            {
                if (!TreeAreas.Affects(area, n))
                    continue;
                // Values are percents. Example: a small node reached by two areas with 15 and 10
                // small effect gets 0.25; notable effects apply only to notables and are summed
                // the same way.
                foreach (var m in area.Gem.Affixes)
                {
                    if (n.IsSmall && m.Id == LootAffixes.JewelSmallEffect.Id)
                        boost += m.Value / 100f;
                    else if (n.Size == NodeSize.Notable && m.Id == LootAffixes.JewelNotableEffect.Id)
                        boost += m.Value / 100f;
                }
            }
            return boost;
        }

        // writes or clears a socket's gem
        private static void SetGem(Player p, string nodeId, Gem g)
        {
            // Removing the key empties the socket. No item is created here, so the caller must
            // have already moved the gem elsewhere.
            if (g == null)
                p.m_customData.Remove(SocketKey + nodeId);
            else
                p.m_customData[SocketKey + nodeId] = g.Raw;
            // Only the local player's change recomputes progress and reveal state; writes to other
            // players' data stay silent.
            if (p == Player.m_localPlayer)
            {
                Progress.Current?.AfterChange();
                JewelReveal.AfterSocketChange();
            }
        }

        // the jewel alone, for tooltips, socket icons and the drop menu
        public static ItemDrop.ItemData ItemOf(Gem g)
        {
            // Builds a fresh single-item copy from the registered prefab. Returns null before
            // `Make` has run or when the database is missing.
            var preset = g == null ? null : ObjectDB.instance?.GetItemPrefab(g.Kind.Id);
            var drop = preset == null ? null : preset.GetComponent<ItemDrop>();
            if (drop == null)
                return null;
            // The clone gets its own new custom-data dictionary before `ApplyTo`, so writing the
            // gem's data never touches the prefab's item data.
            var data = drop.m_itemData.Clone();
            data.m_dropPrefab = preset;
            data.m_customData = new Dictionary<string, string>();
            data.m_stack = 1;
            g.ApplyTo(data);
            return data;
        }

        // Every node a socketed, identified jewel allocates by its rolled affix.
        public static void AllocatedByAffix(Player p, HashSet<string> into)
        {
            if (p == null)
                return;
            foreach (var entry in p.m_customData)
            {
                if (!entry.Key.StartsWith(SocketKey))
                    continue;
                var owner = entry.Key.Substring(SocketKey.Length);
                if (owner == Lifted || owner == "cursor")
                    continue;
                var gem = Gem.Parse(entry.Value);
                if (gem == null || gem.Unidentified)
                    continue;
                foreach (var rolled in gem.Affixes)
                    if (rolled.Id == LootAffixes.AllocatesNode.Id && rolled.Ref != null && Tree.Nodes.ContainsKey(rolled.Ref))
                        into.Add(rolled.Ref);
            }
        }

        // per allocated node inside a shown jewel zone, the summed small/notable effect of that jewel's affixes
        public static Dictionary<string, float> NodeBoosts(Progress pr)
        {
            var total = new Dictionary<string, float>();
            foreach (var socket in Zones(pr, shown: true))
            {
                float small = 0f, notable = 0f;
                {
                    foreach (var m in socket.Gem.Affixes)
                    {
                        if (m.Id == LootAffixes.JewelSmallEffect.Id)
                            small += m.Value / 100f;
                        else if (m.Id == LootAffixes.JewelNotableEffect.Id)
                            notable += m.Value / 100f;
                    }
                }
                // A zone with no small or notable effect is skipped before the whole-tree scan.
                if (small <= 0f && notable <= 0f)
                    continue;
                // A temporary jewel area built so that `TreeAreas.Affects` decides reach by the
                // same rule used elsewhere.
                var area = new TreeAreas.Area
                {
                    Kind = TreeAreas.Kind.Jewel, Source = socket.Socket, Center = socket.Center,
                    Radius = socket.Radius, Jewel = socket.Jewel, Gem = socket.Gem, Pr = pr,
                };
                foreach (var node in Tree.Nodes.Values)
                {
                    if (!pr.IsAllocated(node.Id) || !TreeAreas.Affects(area, node))
                        continue;
                    // Small nodes take the small total and notables the notable total; any other
                    // size gets 0 and is skipped.
                    var add = node.IsSmall ? small : node.Size == NodeSize.Notable ? notable : 0f;
                    if (add <= 0f)
                        continue;
                    total.TryGetValue(node.Id, out var have);
                    total[node.Id] = have + add;
                }
            }
            return total;
        }

        // a key of the shown zones: socket, jewel and radius of each
        public static string ZoneKey(Progress pr)
        {
            var key = new StringBuilder();
            foreach (var z in Zones(pr, shown: true))
                key.Append(z.Socket).Append(':').Append(z.Jewel.Id).Append(':').Append(z.Radius.ToString("0.#")).Append(',');
            return key.ToString();
        }

        // a hash of the gems in the allocated sockets, the lifted one left out
        public static long ZoneHash(Progress pr)
        {
            long hash = -3750763034362895579;
            var p = pr?.Owner ?? Player.m_localPlayer;
            if (pr == null || p == null)
                return hash;
            var lit = Lifted;
            foreach (var node in Tree.Nodes.Values)
            {
                if (node == null || node.Size != NodeSize.Socket || node.Id == lit || !pr.IsAllocated(node.Id))
                    continue;
                if (!socketKeys.TryGetValue(node.Id, out var key))
                    socketKeys[node.Id] = key = SocketKey + node.Id;
                if (p.m_customData.TryGetValue(key, out var data) && data != null)
                {
                    // Each occupied socket folds in its node id and then its raw gem string with
                    // an xor followed by a multiply; empty sockets leave the hash unchanged.
                    hash = (hash ^ node.Id.GetHashCode()) * 1099511628211L;
                    hash = (hash ^ data.GetHashCode()) * 1099511628211L;
                }
            }
            return hash;
        }

        // whether a position lies within a zone's radius
        public static bool Inside(Vector2 pos, Zone z) => (pos - z.Center).sqrMagnitude <= z.Radius * z.Radius;

        // the sources of the jewel areas that reach a node
        public static List<string> Influences(string nodeId)
        {
            var list = new List<string>();
            var pr = Progress.Current;
            if (pr == null || !Tree.Nodes.TryGetValue(nodeId, out var node))
                return list;
            // Calls `Jewels_` with false, whereas `BoostOf` passes true, so the two may see
            // different area sets.
            foreach (var area in TreeAreas.Jewels_(pr, false))
                if (TreeAreas.Affects(area, node))
                    list.Add(area.Source);
            return list;
        }

        // a broken jewel toolbar is acceptable; a player losing the rest of the HUD and the mouse with it is not
        private static void Safely(Action run)
        {
            // Every error is swallowed, and all of them share the tag "jewels", so only the first
            // error ever reaches the log.
            try { run(); }
            catch (Exception error) { if (told.Add("jewels")) Plugin.Log?.LogError("Jewels: " + error); }
        }

        // registers a prefab for every jewel kind that is not in the item database yet, cloned from the model item
        private static void Make()
        {
            // Runs from three patches, so it has to be repeatable. It does nothing until the
            // database has items, and kinds already registered are skipped.
            var db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0)
                return;
            var model = db.GetItemPrefab(Model);
            if (model == null)
                return;
            // Counts this call only; the field of the same name is reached through `Jewels.made`.
            int made = 0;
            foreach (var kind in All)
            {
                if (db.GetItemPrefab(kind.Id) != null)
                    continue;
                if (shelf == null)
                {
                    shelf = new GameObject("PT_JewelShelf");
                    shelf.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(shelf);
                }
                // The clone is parented to the inactive shelf, so it never becomes live in the
                // scene.
                var go = UnityEngine.Object.Instantiate(model, shelf.transform);
                go.name = kind.Id;
                var drop = go.GetComponent<ItemDrop>();
                if (drop?.m_itemData?.m_shared == null)
                {
                    // A clone without usable item data is destroyed and that kind stays
                    // unregistered; the next run of `Make` tries again.
                    UnityEngine.Object.Destroy(go);
                    continue;
                }
                var shared = drop.m_itemData.m_shared;
                // localized name and flavour text, with the English text as fallback
                shared.m_name = L.Id("item." + kind.Id + ".name", kind.Name);
                shared.m_description = kind.Flavor != null ? L.Id("item." + kind.Id + ".flavor", kind.Flavor) : "";
                // Every jewel is a single, valueless, teleportable material item, whatever the
                // model item was.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                shared.m_maxStackSize = 1;
                shared.m_value = 0;
                shared.m_teleportable = true;
                var icon = Icon(kind.Icon);
                if (icon != null)
                    shared.m_icons = new[] { icon };
                Paint(go, kind.Tint);
                if (kind.Rarity != null)
                    Rarity.Fix(kind.Id, kind.Rarity.Value);
                if (kind.Influence != null)
                    PassiveTree.Influences.Fix(kind.Id, kind.Influence);
                // Points the item at its own clone, so `Is`, `Find` and `Gem.Of` can read the kind
                // from `m_dropPrefab.name`.
                drop.m_itemData.m_dropPrefab = go;
                Content.Item(go);
                made++;
            }
            if (made > 0 && !Jewels.made)
            {
                Jewels.made = true;
                Plugin.Log?.LogInfo("Jewels: jewels " + made);
            }
        }

        // tints the cloned model's materials, textures and particles
        private static void Paint(GameObject go, Color tint)
        {
            // Particle renderers are skipped here and tinted through their systems below.
            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer)
                    continue;
                var mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null)
                        continue;
                    // Each material is copied before it is tinted, so the shared materials of the
                    // model item stay untouched.
                    var mat = new Material(mats[i]) { name = mats[i].name + "_" + go.name };
                    if (mat.HasProperty("_Color"))
                    {
                        var old = mat.GetColor("_Color");
                        // Replaces the colour but keeps the original alpha.
                        mat.SetColor("_Color", new Color(tint.r, tint.g, tint.b, old.a));
                    }
                    if (mat.mainTexture != null)
                    {
                        var tinted = Tinted(mat.mainTexture, tint);
                        if (tinted != null)
                            mat.mainTexture = tinted;
                    }
                    UnityEngine.Object.DontDestroyOnLoad(mat);
                    mats[i] = mat;
                }
                renderer.sharedMaterials = mats;
            }
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Particles start between the tint lifted 45% toward white and the pure tint.
                main.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(tint, Color.white, 0.45f), tint);
            }
        }

        // a readable copy of a texture recoloured by its brightness; none on a headless server
        private static Texture2D Tinted(Texture source, Color tint)
        {
            if (Env.Headless)
                return null;
            // The source is blitted into a temporary render texture and read back, so it does not
            // need to be readable itself.
            var rt = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, rt);
                RenderTexture.active = rt;
                var tex = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
                tex.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                var pixels = tex.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    // Brightness is the strongest channel. Example: pixel (0.2, 0.8, 0.4) with
                    // tint (1, 0.33, 0.08) becomes (0.8, 0.264, 0.064) and keeps its alpha.
                    var v = pixels[i].maxColorComponent;
                    pixels[i] = new Color(tint.r * v, tint.g * v, tint.b * v, pixels[i].a);
                }
                tex.SetPixels(pixels);
                tex.Apply();
                UnityEngine.Object.DontDestroyOnLoad(tex);
                return tex;
            }
            finally
            {
                // Always restores the previous active render texture and releases the temporary
                // one, even when reading fails.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        // an embedded icon, loaded once
        private static Sprite Icon(string key)
        {
            if (icons.TryGetValue(key, out var cached))
                return cached;
            // Resource name "PassiveTree.jewel.<key>.png". A missing resource is not cached, so
            // each later call retries and logs the warning again.
            using (Stream stream = typeof(Jewels).Assembly.GetManifestResourceStream("PassiveTree.jewel." + key + ".png"))
            {
                if (stream == null)
                {
                    Plugin.Log?.LogWarning("Jewels: no icon " + key);
                    return null;
                }
                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!UiKit.LoadPng(tex, bytes, true))
                {
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                UnityEngine.Object.DontDestroyOnLoad(tex);
                // 100 pixels per unit, with a centred pivot.
                var sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = "PT_Jewel_" + key;
                UnityEngine.Object.DontDestroyOnLoad(sprite);
                icons[key] = sprite;
                return sprite;
            }
        }

        /// <summary>
        /// Recognises jewels by prefab name alone, so a cloned item counts as long as its prefab is
        /// set.
        /// </summary>
        public static bool Is(ItemDrop.ItemData it) => it?.m_dropPrefab != null && Find(it.m_dropPrefab.name) != null;

        public static bool IsBase(ItemDrop.ItemData it) => BaseOf(it) != null;

        public static string BaseOf(ItemDrop.ItemData it) => it?.m_dropPrefab != null ? Find(it.m_dropPrefab.name)?.Base : null;

        /// <summary>
        /// True for any jewel kind without a `Base`, which means every Unique and every mirror vow.
        /// </summary>
        public static bool IsSpecial(ItemDrop.ItemData it) => Is(it) && !IsBase(it);

        // the limited kinds carry the current limit in their own data from the moment they are rolled
        public static void StampNewRules(ItemDrop.ItemData item)
        {
            var kind = item?.m_dropPrefab != null ? Find(item.m_dropPrefab.name) : null;
            if (kind == null)
                return;
            // Only these kinds get the stamp, which records the kind's `LimitOf` at roll time: "2"
            // for the trail and "3" for a dead-crown shard.
            if (kind.Id == "PT_Jewel_TrailOfTheFirstAntler" || kind.Family == "dead-crown")
                item.m_customData[RulesKey] = kind.LimitOf.ToString(CultureInfo.InvariantCulture);
        }

        private static bool CurrentRules(Gem g) => g != null && Unpack(g.Data).ContainsKey(RulesKey);

        /// <summary>
        /// A stamped gem uses its stamped number. Unstamped gems fall back to 5 for the trail and 0
        /// for dead-crown shards; every other kind uses its kind's `LimitOf`.
        /// </summary>
        public static int LimitFor(Gem g)
        {
            if (g == null)
                return 0;
            if (CurrentRules(g) && int.TryParse(Unpack(g.Data)[RulesKey], out var limit))
                return limit;
            if (g.Kind.Id == "PT_Jewel_TrailOfTheFirstAntler")
                return 5;
            if (g.Kind.Family == "dead-crown")
                return 0;
            return g.Kind.LimitOf;
        }

        // the identified gems in allocated sockets, in socket order, beyond their limits left out
        public static List<(string, Gem)> Socketed(Progress pr)
        {
            var list = new List<(string, Gem)>();
            var p = pr?.Owner ?? Player.m_localPlayer;
            if (pr == null || p?.m_customData == null)
                return list;
            // Uses the same skips as `AddStats` and additionally drops unidentified gems and the
            // loose cursor key.
            foreach (var entry in p.m_customData)
            {
                if (!entry.Key.StartsWith(SocketKey, StringComparison.Ordinal) || entry.Key == LooseKey)
                    continue;
                var node = entry.Key.Substring(SocketKey.Length);
                if (node == Lifted || node == "cursor" || !pr.IsAllocated(node))
                    continue;
                var gem = Gem.Parse(entry.Value);
                if (gem != null && !gem.Unidentified)
                    list.Add((node, gem));
            }
            // Sorting by socket id makes it deterministic which surplus gems are dropped: later
            // sockets lose.
            list.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
            // Unstamped trails and crowns are always kept, but they start the counters, so they
            // use up room under a stamped gem's limit. Example: one unstamped trail plus two
            // stamped trails with limit 2 — the counter starts at 1, the first stamped trail makes
            // 2 and stays, the second makes 3 and is removed.
            int trails = list.FindAll(s => s.Item2.Kind.Id == "PT_Jewel_TrailOfTheFirstAntler" && !CurrentRules(s.Item2)).Count;
            int crowns = list.FindAll(s => s.Item2.Kind.Family == "dead-crown" && !CurrentRules(s.Item2)).Count;
            int facets = 0;
            list.RemoveAll(s =>
            {
                // Mirror vows share one counter across both kinds. With a limit of 2, a third vow
                // in socket order is removed.
                if (s.Item2.Kind.Family == MirrorVowFamily)
                    return ++facets > s.Item2.Kind.LimitOf;
                if (!CurrentRules(s.Item2))
                    return false;
                if (s.Item2.Kind.Id == "PT_Jewel_TrailOfTheFirstAntler")
                    return ++trails > LimitFor(s.Item2);
                if (s.Item2.Kind.Family == "dead-crown")
                    return ++crowns > LimitFor(s.Item2);
                return false;
            });
            return list;
        }

        // the stats of the base jewels in allocated sockets, then the special gems' effects
        public static void AddStats(StatSet target, Progress pr)
        {
            // Only base jewels add their own mods here; special gems are handed to `GemEffects` at
            // the end.
            var p = pr?.Owner ?? Player.m_localPlayer;
            if (target == null || pr == null || p == null || p.m_customData == null)
                return;
            List<Mod> mods = null;
            var corruptBoost = GemEffects.CorruptMagicBoost(pr);
            foreach (var entry in p.m_customData)
            {
                if (!entry.Key.StartsWith(SocketKey))
                    continue;
                var node = entry.Key.Substring(SocketKey.Length);
                if (node == Lifted || node == "cursor" || !pr.IsAllocated(node))
                    continue;
                var gem = Gem.Parse(entry.Value);
                if (gem == null || gem.Kind?.Base == null || gem.Unidentified)
                    continue;
                var item = ItemOf(gem);
                if (item == null)
                    continue;
                // Example: a corrupt-magic boost of 0.2 and a socket effect of 0.1 scale every mod
                // by 1.2 × 1.1 = 1.32. Jewels that are not corrupt magic get only the socket
                // factor.
                float scale = corruptBoost > 0f && GemEffects.CorruptMagic(item) ? 1f + corruptBoost : 1f;
                scale *= 1f + RavenTree.SocketEffect(node, p);
                foreach (var stored in Implicits.StoredMods(item))
                {
                    // `mod` is a copy, so scaling it leaves the stored mods unchanged.
                    var mod = stored;
                    mod.Value *= scale;
                    if (mods == null)
                        mods = new List<Mod>();
                    mods.Add(mod);
                }
                var envelope = GearEnvelope.Of(item);
                if (envelope == null)
                    continue;
                foreach (var affix in envelope.Affixes)
                {
                    // Only character-targeted, known affix mods become stats; any other affix
                    // target is ignored here.
                    if (affix.Target != LootCatalog.Target.Character)
                        continue;
                    for (int i = 0; i < affix.Mods.Count; i++)
                    {
                        if (!affix.Mods[i].Known)
                            continue;
                        var mod = affix.ModAt(i);
                        mod.Value *= scale;
                        if (mods == null)
                            mods = new List<Mod>();
                        mods.Add(mod);
                    }
                }
            }
            // All base-jewel mods are added in one batch, and only when at least one exists.
            if (mods != null)
                target.AddAll(mods);
            GemEffects.AddStats(target, pr);
        }

        /// <summary>
        /// Linear scan of `All`; returns null for a null or unknown id.
        /// </summary>
        public static Kind Find(string id)
        {
            if (id == null)
                return null;
            foreach (var kind in All)
                if (kind.Id == id)
                    return kind;
            return null;
        }

        public static Sprite IconOf(Kind k) => k != null ? Icon(k.Icon) : null;

        // the socket's own icon, or the item icon when there is none
        public static Sprite SocketIconOf(Kind k)
        {
            if (k == null)
                return null;
            var icon = Icon("socket." + k.Icon);
            // The cast to object compares references and skips Unity's overloaded null check;
            // `Icon` returns either a live sprite or null.
            return (object)icon == null ? Icon(k.Icon) : icon;
        }

        /// <summary>
        /// Entries are joined as key U+001F value, separated by U+001E, and the whole text is
        /// base64 of its UTF-8 bytes. An empty or null dictionary packs to null, so `Raw` becomes
        /// the bare id.
        /// </summary>
        private static string Pack(Dictionary<string, string> d)
        {
            if (d == null || d.Count == 0)
                return null;
            var text = new StringBuilder();
            foreach (var entry in d)
            {
                if (text.Length > 0)
                    text.Append('\u001E');
                text.Append(entry.Key).Append('\u001F').Append(entry.Value);
            }
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text.ToString()));
        }

        private static Dictionary<string, string> Unpack(string data)
        {
            var map = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(data))
                return map;
            try
            {
                // Undecodable base64 ends in an empty map. Pieces without a separator, or with an
                // empty key (`cut` of 0), are dropped.
                foreach (var pair in Encoding.UTF8.GetString(Convert.FromBase64String(data)).Split('\u001E'))
                {
                    var cut = pair.IndexOf('\u001F');
                    if (cut > 0)
                        map[pair.Substring(0, cut)] = pair.Substring(cut + 1);
                }
            }
            catch (FormatException)
            {
                map.Clear();
            }
            return map;
        }

        public static Gem GemIn(string nodeId) => GemIn(Player.m_localPlayer, nodeId);

        // a bare preset gem is rolled once and written back to its socket
        public static Gem GemIn(Player p, string nodeId)
        {
            // A missing entry, or no player, gives null.
            if (p == null || !p.m_customData.TryGetValue(SocketKey + nodeId, out var raw))
                return null;
            var gem = Gem.Parse(raw);
            // A bare preset gem, which has no data, is rolled once here and written back, so every
            // later read sees the same roll.
            if (gem != null && gem.Data == null && LootAffixes.HasPresetAffixes(gem.Kind.Id))
            {
                // A throwaway item carries the roll; `EnsureRolled` fills its custom data.
                var item = new ItemDrop.ItemData
                {
                    m_customData = new Dictionary<string, string>(),
                    m_dropPrefab = ZNetScene.instance?.GetPrefab(gem.Kind.Id),
                };
                if (item.m_dropPrefab != null && LootAffixes.EnsureRolled(item, true))
                {
                    if (gem.Kind.Id == "PT_Jewel_TrailOfTheFirstAntler")
                    {
                        var rolled = LootAffixes.Raw(item);
                        foreach (var r in rolled)
                            if (r.Id == LootAffixes.PathStat.Id)
                                r.Value *= 2f;
                        item.m_customData["pt.loot"] = LootAffixes.Encode(rolled);
                    }
                    // The rules stamp is removed before packing, so a gem rolled here counts as
                    // unstamped in `Socketed`.
                    item.m_customData.Remove(RulesKey);
                    gem.Data = Pack(item.m_customData);
                    p.m_customData[SocketKey + nodeId] = gem.Raw;
                }
            }
            return gem;
        }

        public static Kind In(string nodeId) => GemIn(nodeId)?.Kind;

        /// <summary>
        /// All jewel items in the player's main inventory, stack entries as they are.
        /// </summary>
        public static List<ItemDrop.ItemData> InBag(Player p)
        {
            var list = new List<ItemDrop.ItemData>();
            if (p == null)
                return list;
            foreach (var it in p.GetInventory().GetAllItems())
                if (Is(it))
                    list.Add(it);
            return list;
        }

        public static bool Insert(Player p, string nodeId, ItemDrop.ItemData item)
        {
            // A displaced gem goes back to the bag, or to the ground when the bag is full, and
            // only after the insert succeeds.
            var old = InsertSwap(p, nodeId, item, out var ok);
            if (ok && old != null)
                Give(p, old);
            return ok;
        }

        // moves a jewel from the bag into a socket and hands back the gem it displaced
        public static Gem InsertSwap(Player p, string nodeId, ItemDrop.ItemData item, out bool ok)
        {
            ok = false;
            // The item must be a jewel that is actually in this player's inventory; otherwise
            // nothing changes and `ok` stays false.
            if (p == null || !Is(item) || !p.GetInventory().ContainsItem(item))
                return null;
            // Reads the socket's old gem before the write, because `SetGem` overwrites it.
            var old = GemIn(nodeId);
            var gem = Gem.Of(item);
            // Only one item is removed; jewel stacks are capped at 1 in `Make`.
            p.GetInventory().RemoveOneItem(item);
            SetGem(p, nodeId, gem);
            ok = true;
            return old;
        }

        /// <summary>
        /// Writes a gem that is not taken from the bag, such as the loose cursor gem. With
        /// `giveOld` false the displaced gem is simply overwritten.
        /// </summary>
        public static void Place(Player p, string nodeId, Gem g, bool giveOld = true)
        {
            if (p == null || g == null)
                return;
            var old = GemIn(nodeId);
            SetGem(p, nodeId, g);
            if (old != null && giveOld)
                Give(p, old);
        }

        public static ItemDrop.ItemData TakeOut(Player p, string nodeId)
        {
            var gem = GemIn(nodeId);
            if (p == null || gem == null)
                return null;
            // The socket is cleared before the item is made, so a drop onto the ground still
            // leaves the socket empty. Returns null when the gem landed on the ground.
            SetGem(p, nodeId, null);
            return Give(p, gem);
        }

        // into the bag, or onto the ground in front of the player when it does not fit
        public static ItemDrop.ItemData Give(Player p, Gem g)
        {
            if (p == null || g == null)
                return null;
            var item = ItemOf(g);
            if (item == null)
                return null;
            // The new item gets the current world level, like a freshly found item.
            item.m_worldLevel = (byte)Game.m_worldLevel;
            if (p.GetInventory().AddItem(item))
            {
                p.GetInventory().Changed(false, false);
                return item;
            }
            // When the bag is full the item is dropped about a metre ahead and half a metre up,
            // and null is returned; callers cannot tell this apart from a failed build.
            ItemDrop.DropItem(item, 1, p.transform.position + p.transform.forward + Vector3.up * 0.5f, Quaternion.identity);
            return null;
        }

        /// <summary>
        /// Node id of the socket whose stone is on the cursor or being viewed. Zones, stats and
        /// affix allocations skip it.
        /// </summary>
        public static string Lifted
        {
            get => lifted;
            private set
            {
                // Recalculation runs only on a real change, so setting the same value again is
                // cheap.
                if (lifted == value)
                    return;
                lifted = value;
                var p = Player.m_localPlayer;
                if (p != null)
                {
                    Progress.Peek(p)?.AfterChange();
                    JewelReveal.AfterSocketChange();
                }
            }
        }

        /// <summary>
        /// A lifted socket shows as empty.
        /// </summary>
        public static Kind Shown(string nodeId) => nodeId == Lifted ? null : In(nodeId);

        /// <summary>
        /// `Hand` is 1x1, so this returns null when something already occupies it.
        /// </summary>
        private static ItemDrop.ItemData HandCopy(Gem g)
        {
            var item = ItemOf(g);
            if (item == null || !Hand.AddItem(item))
                return null;
            return item;
        }

        /// <summary>
        /// Lifts a socket for viewing only; the cursor gets no copy. Any earlier hand copy is
        /// dropped first.
        /// </summary>
        public static Gem LiftView(string nodeId)
        {
            var gem = GemIn(nodeId);
            if (gem != null)
            {
                Drop();
                Lifted = nodeId;
            }
            return gem;
        }

        /// <summary>
        /// The socket keeps its gem; the cursor holds a copy. `Settle` later decides whether the
        /// socket is emptied.
        /// </summary>
        public static ItemDrop.ItemData PutInHand(string nodeId)
        {
            var gem = GemIn(nodeId);
            if (gem == null)
                return null;
            Drop();
            Lifted = nodeId;
            handItem = HandCopy(gem);
            return handItem;
        }

        /// <summary>
        /// Turns a view-only lift into a held copy. If the socket was emptied meanwhile, the lift
        /// is cleared and nothing is returned.
        /// </summary>
        public static ItemDrop.ItemData HandFromView()
        {
            var node = Lifted;
            if (node == null)
                return null;
            var gem = GemIn(node);
            if (gem == null)
            {
                Lifted = null;
                return null;
            }
            if (handItem != null)
                Hand.RemoveItem(handItem);
            handItem = HandCopy(gem);
            return handItem;
        }

        // ends a lift: whatever else is on the cursor goes to the bag, and a held copy that was placed elsewhere
        // empties its socket
        public static void Settle()
        {
            var p = Player.m_localPlayer;
            // Checked before the loop empties `Hand`: a hand copy that has left `Hand` was placed
            // somewhere else by the window.
            bool taken = handItem != null && !Hand.ContainsItem(handItem);
            foreach (var it in Hand.GetAllItems().ToArray())
            {
                Hand.RemoveItem(it);
                // A copy still on the cursor with a lifted socket is just discarded, since the
                // socket never lost its gem. Everything else goes to the bag or the ground.
                if (it == handItem && Lifted != null)
                    continue;
                if (p != null && !p.GetInventory().AddItem(it))
                    ItemDrop.DropItem(it, it.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            }
            // Once the copy has gone elsewhere, the source socket is emptied so the gem does not
            // exist twice.
            if (taken && Lifted != null && p != null)
                SetGem(p, Lifted, null);
            handItem = null;
            Lifted = null;
            // The loose cursor key is cleared too, so a later respawn gives nothing back.
            Loose(null);
        }

        /// <summary>
        /// Removes only the hand copy and clears the lift. Any other item in `Hand` stays, and no
        /// socket changes.
        /// </summary>
        public static void Drop()
        {
            foreach (var it in Hand.GetAllItems().ToArray())
                if (it == handItem)
                    Hand.RemoveItem(it);
            handItem = null;
            Lifted = null;
        }

        public static bool IsHandItem(ItemDrop.ItemData it) => it != null && it == handItem;

        public static bool HasHand => handItem != null;

        /// <summary>
        /// Records the cursor gem under the loose key, which `RestoreLoose` reads after a respawn;
        /// null clears it.
        /// </summary>
        public static void Loose(Gem g)
        {
            var p = Player.m_localPlayer;
            if (p == null)
                return;
            if (g != null)
                p.m_customData[LooseKey] = g.Raw;
            else
                p.m_customData.Remove(LooseKey);
        }

        /// <summary>
        /// Holds a gem that no socket owns and keeps it under the loose key, so a quit does not
        /// lose it.
        /// </summary>
        public static ItemDrop.ItemData PutInHandLoose(Gem g)
        {
            if (g == null)
                return null;
            Drop();
            handItem = HandCopy(g);
            Loose(g);
            return handItem;
        }

        // moves the lifted gem into another socket and hands back the gem it displaced
        public static Gem MoveLiftedSwap(Player p, string nodeId)
        {
            // `from` and its gem are read before `Drop` clears `Lifted`. Dropping onto the same
            // socket changes nothing and returns null.
            var from = Lifted;
            var gem = from != null ? GemIn(from) : null;
            Drop();
            if (p == null || gem == null || from == nodeId)
                return null;
            var old = GemIn(nodeId);
            // Source and target are written separately; the displaced gem is returned, not given,
            // so the caller must place or give it.
            SetGem(p, from, null);
            SetGem(p, nodeId, gem);
            return old;
        }

        // socketed gems of this kind, or of its family when the family is limited
        public static int CountIn(Kind k, params string[] except)
        {
            var p = Player.m_localPlayer;
            if (p == null || k == null)
                return 0;
            int count = 0;
            foreach (var entry in p.m_customData)
            {
                if (!entry.Key.StartsWith(SocketKey, StringComparison.Ordinal) || entry.Key == LooseKey)
                    continue;
                var node = entry.Key.Substring(SocketKey.Length);
                if (Array.IndexOf(except, node) >= 0)
                    continue;
                var gem = Gem.Parse(entry.Value);
                if (gem == null)
                    continue;
                if (gem.Kind == k || (k.FamilyLimit > 0 && k.Family != null && gem.Kind.Family == k.Family))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Returns true when the node is not allocated, or is known and is not a socket. An
        /// allocated node id the tree does not know stays.
        /// </summary>
        private static bool Loose(Progress pr, string id) =>
            !pr.IsAllocated(id) || (Tree.Nodes.TryGetValue(id, out var node) && node != null && node.Size != NodeSize.Socket);

        // stones in sockets that are not allocated (or not sockets) go back to the bag
        public static void ReturnLoose(Progress pr)
        {
            // Matches are first collected in the scratch list. `TakeOut` edits `m_customData`,
            // which cannot change while it is being enumerated.
            var p = Player.m_localPlayer;
            if (p == null || pr == null)
                return;
            foreach (var entry in p.m_customData)
                if (entry.Key.StartsWith(SocketKey, StringComparison.Ordinal) && entry.Key != LooseKey && Loose(pr, entry.Key.Substring(SocketKey.Length)))
                    loose.Add(entry.Key.Substring(SocketKey.Length));
            if (loose.Count == 0)
                return;
            // The scratch list is copied and cleared before the take-outs, so it is empty again
            // however `TakeOut` ends.
            var nodes = new List<string>(loose);
            loose.Clear();
            foreach (var node in nodes)
                TakeOut(p, node);
        }

        /// <summary>
        /// True for a kind with no base and no preset affixes; `SpawnAll` skips such kinds.
        /// </summary>
        internal static bool Blank(Kind k) => k.Base == null && !LootAffixes.HasPresetAffixes(k.Id);

        // drops every non-blank jewel in an arc in front of the player; base jewels are rolled rare
        public static int SpawnAll(Player p)
        {
            if (p == null || ZNetScene.instance == null)
                return 0;
            var kinds = new List<Kind>(Array.FindAll(All, k => !Blank(k)));
            int count = 0;
            for (int i = 0; i < kinds.Count; i++)
            {
                var prefab = ZNetScene.instance.GetPrefab(kinds[i].Id);
                if (prefab == null)
                    continue;
                // Spreads the kinds 0.12 rad apart around the facing direction. E.g. five kinds
                // sit at -0.24, -0.12, 0, 0.12 and 0.24 rad, each 3 m out and 0.6 m up.
                float angle = (i - (kinds.Count - 1) * 0.5f) * 0.12f;
                var dir = Quaternion.Euler(0f, angle * Mathf.Rad2Deg, 0f) * p.transform.forward;
                var pos = p.transform.position + dir * 3f + Vector3.up * 0.6f;
                var rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                if (kinds[i].Base != null)
                {
                    // Base kinds are cloned and rolled Rare with 100 before dropping; Uniques are
                    // spawned as bare prefabs and get their rolls later.
                    var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = prefab;
                    item.m_stack = 1;
                    item.m_customData = new Dictionary<string, string>();
                    LootRoller.Generate(item, 100, ItemRarity.Rare, 0f, new System.Random(), "pt_jewels", out _);
                    ItemDrop.DropItem(item, 1, pos, rot);
                }
                else
                {
                    UnityEngine.Object.Instantiate(prefab, pos, rot);
                }
                // Counts only kinds whose prefab exists in the scene.
                count++;
            }
            return count;
        }

        /// <summary>
        /// Registration is retried on every database or scene start, because any of them may run
        /// before the model item is present.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake { private static void Postfix() => Safely(Make); }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDB_CopyOtherDB { private static void Postfix() => Safely(Make); }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake { private static void Postfix() => Safely(Make); }

        // A quit while a stone is on the cursor must not leave it on the ground: the stone kept in the cursor key
        // goes back into the bag after respawning.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class RestoreLoose
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's spawn restores stones or schedules the return check.
                if (__instance != Player.m_localPlayer)
                    return;
                // Each spawn schedules `ReturnLoose` for five seconds later, even when no cursor
                // stone was saved.
                returnAt = Time.time + 5f;
                if (!__instance.m_customData.TryGetValue(LooseKey, out var raw))
                    return;
                // The key is removed before the stone is given, so a failure after this point
                // cannot give it back twice.
                __instance.m_customData.Remove(LooseKey);
                var gem = Gem.Parse(raw);
                if (gem == null)
                    return;
                var item = Give(__instance, gem);
                Plugin.Log?.LogInfo("[Jewels] stone on the cursor returned after quitting: " + gem.Kind.Id + (item != null ? " - to the bag" : " - on the ground"));
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class ReturnAfterSpawn
        {
            private static void Postfix(Player __instance)
            {
                // Runs once per scheduled time, and only after the progress exists; until then the
                // check keeps waiting.
                if (returnAt < 0f || __instance != Player.m_localPlayer || Time.time < returnAt)
                    return;
                var pr = Progress.Current;
                if (pr == null)
                    return;
                // Cleared before the work, so an exception does not make it retry every frame.
                returnAt = -1f;
                try
                {
                    ReturnLoose(pr);
                }
                catch (Exception error)
                {
                    Guard.Report("jewels: return after spawn", error);
                }
            }
        }

        // right-clicking a jewel in the bag picks it up into the open tree window
        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        private static class RightClick
        {
            private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item, bool __runOriginal)
            {
                // When an earlier prefix has already cancelled the original, this one stays out
                // and keeps it cancelled.
                if (!__runOriginal)
                    return false;
                var p = Player.m_localPlayer;
                // Only jewels in the player's own inventory are intercepted; every other click
                // keeps the normal behaviour.
                if (p == null || item == null || grid == null || grid.GetInventory() != p.GetInventory() || !Is(item))
                    return true;
                // Unidentified jewels are refused with a message, and the normal right-click is
                // blocked too.
                if (Identify.Unidentified(item))
                {
                    Identify.TellNeedsIdentify();
                    return false;
                }
                var window = TreeWindow.Instance;
                // With no tree window the game's own right-click runs.
                if (window == null)
                    return true;
                window.CarryFromInventory(item);
                return false;
            }
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class Command
        {
            private static void Postfix()
            {
                // `InitTerminal` may run more than once, so an existing command is not registered
                // again.
                if (Terminal.commands != null && Terminal.commands.ContainsKey("pt_jewels"))
                    return;
                new Terminal.ConsoleCommand("pt_jewels",
                    "- drop every skill tree jewel (base jewels rolled rare, every unique) on the ground in front of you",
                    args =>
                    {
                        // Reports the number spawned; 0 covers both a missing character and
                        // unregistered prefabs.
                        int count = SpawnAll(Player.m_localPlayer);
                        args.Context?.AddString(count > 0 ? "jewels on the ground: " + count : "no jewels - no character or the items are not registered");
                    },
                    true);
            }
        }
    }
}
