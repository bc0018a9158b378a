using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PassiveTree.Loot;
using UnityEngine;
using static PassiveTree.Loot.LootCatalog;

namespace PassiveTree.RunicCraft
{
    /// <summary>
    /// Enchantments: a catalog of themed properties, six tiers each (T0 is the named zero-tier of its family).
    /// Levels are unlocked by scrolls (theme scrolls, one per level; boss scrolls, one per boss; one per named zero) and
    /// kept on the character. Application spends dust and divine dust; removal spends only dust.
    /// </summary>
    public static class Enchants
    {
        public const string Mark = "pt.enchant";
        public const string KnownKey = "pt.enchants";
        /// <summary>
        /// Indexes 0..5 run from the weakest label to the named zero. Labels, Tiers, Owners and
        /// DefaultCost all share this order, and Labels[i] is stored in the item mark.
        /// </summary>
        public static readonly string[] Labels = { "T5", "T4", "T3", "T2", "T1", "T0" };
        /// <summary>
        /// Index of the T0 slot in the six-entry tier arrays.
        /// </summary>
        public const int Zero = 5;

        public sealed class Theme
        {
            public string Id, Name;
            public AlloyDef Alloy;
            public Color Color;
            public Func<AffixDef, bool> Own;
        }
        public static readonly List<Theme> Themes = new List<Theme>
        {
            new Theme{ Id="fire",      Name="Fire",      Color=new Color(1.00f,0.50f,0.28f) },
            new Theme{ Id="frost",     Name="Frost",     Color=new Color(0.62f,0.86f,1.00f) },
            new Theme{ Id="lightning", Name="Lightning", Color=new Color(1.00f,0.86f,0.40f) },
            new Theme{ Id="poison",    Name="Poison",    Color=new Color(0.55f,0.85f,0.45f) },
            new Theme{ Id="spirit",    Name="Spirit",    Color=new Color(0.95f,0.90f,0.75f) },
            new Theme{ Id="war",       Name="War",       Color=new Color(0.92f,0.42f,0.36f) },
            new Theme{ Id="archery",   Name="Archery",   Color=new Color(0.50f,0.90f,1.00f) },
            new Theme{ Id="sorcery",   Name="Sorcery",   Color=new Color(0.78f,0.60f,1.00f) },
            new Theme{ Id="warding",   Name="Warding",   Color=new Color(0.75f,0.78f,0.85f) },
            new Theme{ Id="vitality",  Name="Vitality",  Color=new Color(0.95f,0.55f,0.45f) },
            new Theme{ Id="travel",    Name="Travel",    Color=new Color(0.95f,0.90f,0.65f) },
            new Theme{ Id="gathering", Name="Gathering", Color=new Color(0.62f,0.80f,0.42f),
                       Own = d => Array.IndexOf(d.Families,"gathering") >= 0 },
            new Theme{ Id="craft",     Name="Craft",     Color=new Color(0.80f,0.75f,0.60f) },
        };

        /// family key, boss name, display name
        public static readonly (string key, string boss, string name)[] Bosses =
        {
            ("eikthyr","Eikthyr","Eikthyr"),     ("elder","gd_king","The Elder"),      ("bonemass","Bonemass","Bonemass"),
            ("moder","Dragon","Moder"),           ("yagluth","GoblinKing","Yagluth"),   ("queen","SeekerQueen","The Queen"),
            ("fader","Fader","Fader"),
        };

        static Enchants()
        {
            // the themes take the alloys in order; the last theme is the fallback and gets none
            for (int a = 0; a < Defs.Alloys.Count && a < Themes.Count - 1; a++)
                Themes[a].Alloy = Defs.Alloys[a];
        }

        public static Theme ThemeById(string id) { return Themes.Find(t => t.Id == id); }

        public static string ThemeName(Theme t) { return L.Id("enchant.theme." + t.Id, t.Name); }

        // ------------------------------------------------------------------ rows

        public sealed class Row
        {
            public AffixDef Def;           public Theme Theme;
            public readonly TierDef[] Tiers = new TierDef[6];
            /// <summary>The definition each tier is rolled from: the row's own for T5..T1, for T0 the family that holds
            /// the named tier. Null where there is no tier.</summary>
            public readonly AffixDef[] Owners = new AffixDef[6];
            public string Boss;
            public string Id { get { return Def.Id; } }
            public Place Place { get { return Def.Place; } }
        }

        private static List<Row> rows; private static int builtFor = -1;

        public static List<Row> Rows
        {
            // Rows are rebuilt whenever the catalog has reloaded, so a held Row or TierDef may be
            // out of date after a reload.
            get { LootCatalog.Ensure(); if (rows == null || builtFor != LootCatalog.Loads) Build(); return rows; }
        }

        public static Row RowOf(string id) { return Rows.Find(r => r.Id == id); }

        private static HashSet<string> Exclude()
        {
            var set = new HashSet<string>();
            foreach (object e in MiniJson.List(LootCatalog.EnchantRaw, "exclude") ?? new List<object>())
                if (e is string s) set.Add(s);
            return set;
        }

        /// which catalogue family stands for a given enchant's zero
        private static Dictionary<string, string> ZeroOf()
        {
            var map = new Dictionary<string, string>();
            var t0 = MiniJson.Obj(LootCatalog.EnchantRaw, "t0");
            if (t0 != null) foreach (var kv in t0) if (kv.Value is string z) map[kv.Key] = z;
            return map;
        }

        private static void Build()
        {
            builtFor = LootCatalog.Loads;
            rows = new List<Row>();
            var skip = Exclude();
            var zeroOf = ZeroOf();
            // Families that serve as another row's zero never become rows of their own; they only
            // lend their special tier.
            var isZero = new HashSet<string>(zeroOf.Values);
            foreach (AffixDef d in LootCatalog.Affixes)
            {
                if (d == null || skip.Contains(d.Id) || isZero.Contains(d.Id)) continue;
                if (d.Target == Target.Activation) continue;
                string boss = null;
                // When a family lists several boss keys, the last match in Bosses wins.
                foreach (var b in Bosses) if (Array.IndexOf(d.Families, b.key) >= 0) boss = b.boss;
                bool fixedText = d.Id.StartsWith("enchant.", StringComparison.Ordinal);
                // Boss families skip the text and generation filters, so a boss row stands even
                // when ordinary enchants would drop it.
                if (boss == null && ((d.AutoText && !d.Enchant) || (!d.Generation && !fixedText))) continue;
                // the ladder, weakest first; named specials are exempt
                var ladder = d.Tiers.Where(t => !t.Special && !TierNames.Reserved(t.Id)).OrderBy(t => Mathf.Abs(t.Max)).ToList();
                if (ladder.Count == 0) continue;
                var r = new Row { Def = d, Boss = boss };
                int n = ladder.Count;
                // T5 weakest .. T1 strongest, spread over a longer ladder; a shorter one fills from the strong end
                if (n >= 5)
                    for (int i = 0; i < 5; i++)
                    {
                        // With a ladder longer than five, picks spread evenly across it, ending
                        // at the top. For n = 8, i = 0..4 gives indices 0, 2, 4, 5, 7;
                        // the rounding is Unity's, which rounds halves to even.
                        int pick = n == 5 ? i : Mathf.RoundToInt(i * (n - 1) / 4f);
                        r.Tiers[i] = ladder[pick]; r.Owners[i] = d;
                    }
                else
                    for (int i = 0; i < n; i++) { r.Tiers[4 - i] = ladder[n - 1 - i]; r.Owners[4 - i] = d; }
                // T0: this family's own named special, else its named family's
                var own = d.Tiers.Find(t => t.Special);
                // A family named in the "t0" map takes its zero from that other family's special
                // tier, even when it has a special of its own. If the named family is missing or
                // has no special, T0 stays null rather than falling back to the row's own.
                if (zeroOf.TryGetValue(d.Id, out string zid)) {
                    AffixDef zd = LootCatalog.Find(zid, -1) ?? LootCatalog.Affixes.Find(a => a.Id == zid);
                    own = zd != null ? zd.Tiers.Find(t => t.Special) : null;
                    if (own != null) r.Owners[Zero] = zd;
                }
                else if (own != null) r.Owners[Zero] = d;
                r.Tiers[Zero] = own;
                // Boss rows carry no theme. Their tiers open through the boss scroll, never
                // through theme levels.
                r.Theme = boss != null ? null : ThemeFor(d);
                rows.Add(r);
            }
        }

        /// the theme a property belongs to
        public static Theme ThemeOf(AffixDef d) { return d == null ? null : ThemeFor(d); }

        private static Theme ThemeFor(AffixDef d)
        {
            // An explicit Own rule comes before alloy matching, so gathering properties go to
            // Gathering whatever alloy they match.
            foreach (Theme t in Themes) if (t.Own != null && t.Own(d)) return t;
            foreach (Theme t in Themes) if (t.Alloy != null && t.Alloy.Matches(d)) return t;
            // Anything no rule claims falls into the last theme, so the fallback theme has to stay
            // at the end of the list.
            return Themes[Themes.Count - 1];
        }

        /// <summary>The line an enchantment adds. Hand-written text takes the number at {0}; generated text is rendered
        /// from the mods with a stand-in value, whose first standalone occurrence in each mod line becomes the number.</summary>
        public static string Line(AffixDef def, string number, bool negative = false)
        {
            if (def == null) return "";
            if (!def.AutoText) {
                try { return string.Format(def.Shown, number); }   // braces elsewhere in the text mustn't throw
                catch (FormatException) { return def.Shown; }
            }
            var aff = new GearEnvelope.Affix { Def = def.Id, Rev = def.Rev, Place = def.Place, Target = def.Target };
            foreach (ModTemplate m in def.Mods)
            {
                // Each mod is rendered with the value 73 scaled by its own factor. Only an
                // unscaled 73 is found and swapped afterwards; a mod whose scale changes the shown
                // figure keeps the scaled number.
                var mod = new GearEnvelope.RawMod { Stat = (int)m.Stat, Form = (int)m.Form, Rolled = Stand, Value = (negative ? -Stand : Stand) * m.Scale };
                if (m.Overs != null) { mod.Overs = new int[m.Overs.Length]; for (int j = 0; j < m.Overs.Length; j++) mod.Overs[j] = (int)m.Overs[j]; }
                aff.Mods.Add(mod);
            }
            var parts = new List<string>();
            // Only the first standalone 73 in each mod line is replaced, so a line with two such
            // numbers keeps the second.
            for (int i = 0; i < aff.Mods.Count; i++) parts.Add(StandIn.Replace(StatText.DescribeMod(aff.ModAt(i)), number, 1));
            return string.Join(", ", parts.ToArray());
        }
        private const float Stand = 73f;
        // only a 73 that stands alone as a number is the stand-in, never part of a larger one
        private static readonly Regex StandIn = new Regex("(?<![\\d.,])73(?![\\d.,])");

        /// application cost per ladder row when the config names none: dust, divine dust
        private static readonly int[,] DefaultCost = { { 20, 0 }, { 40, 0 }, { 70, 0 }, { 110, 10 }, { 160, 25 }, { 250, 60 } };

        /// <summary>Whether an enchant applies to an item, by the family's own tag rules.</summary>
        public static bool Fits(Row r, ItemDrop.ItemData it) { return r != null && it != null && r.Def.FitsTags(ItemTags.Of(it)); }

        /// <summary>The menu's tabs, first match wins: weapons by kind, staffs, pickaxes, the off-hand and the worn
        /// slots, all jewellery, then the other tools.</summary>
        public sealed class Tab
        {
            public string Id, Name;
            public string Sample;
            public Func<ItemTags, bool> Has;
        }
        public static readonly List<Tab> Tabs = new List<Tab>
        {
            new Tab{ Id="axe",       Name="Axes",       Sample="AxeBronze",          Has=t=>t.Has("kind.Axes") },
            new Tab{ Id="sword",     Name="Swords",     Sample="SwordBronze",        Has=t=>t.Has("kind.Swords") },
            new Tab{ Id="club",      Name="Clubs",      Sample="MaceBronze",         Has=t=>t.Has("kind.Clubs") },
            new Tab{ Id="knife",     Name="Knives",     Sample="KnifeCopper",        Has=t=>t.Has("kind.Knives") },
            new Tab{ Id="spear",     Name="Spears",     Sample="SpearBronze",        Has=t=>t.Has("kind.Spears") },
            new Tab{ Id="polearm",   Name="Polearms",   Sample="AtgeirBronze",       Has=t=>t.Has("kind.Polearms") },
            new Tab{ Id="bow",       Name="Bows",       Sample="BowFineWood",        Has=t=>t.Has("kind.Bows") },
            new Tab{ Id="crossbow",  Name="Crossbows",  Sample="CrossbowArbalest",   Has=t=>t.Has("kind.Crossbows") },
            new Tab{ Id="staff",     Name="Staffs",     Sample="StaffFireball",      Has=t=>t.Has("magical") || t.Has("can_cast") },
            new Tab{ Id="pickaxe",   Name="Pickaxes",   Sample="PickaxeBronze",      Has=t=>t.Has("kind.Pickaxes") },
            new Tab{ Id="shield",    Name="Shields",    Sample="ShieldBronzeBuckler",Has=t=>t.Has("shield") },
            new Tab{ Id="helmet",    Name="Helmets",    Sample="HelmetBronze",       Has=t=>t.Has("slot.helmet") },
            new Tab{ Id="chest",     Name="Chests",     Sample="ArmorBronzeChest",   Has=t=>t.Has("slot.chest") },
            new Tab{ Id="legs",      Name="Legs",       Sample="ArmorBronzeLegs",    Has=t=>t.Has("slot.legs") },
            new Tab{ Id="cape",      Name="Capes",      Sample="CapeDeerHide",       Has=t=>t.Has("slot.cape") },
            new Tab{ Id="jewellery", Name="Jewellery",  Sample=null,                 Has=t=>t.Has("belt") || t.Has("ring") || t.Has("jewellery") },
            new Tab{ Id="tool",      Name="Tools",      Sample="Hammer",             Has=t=>t.Has("tool") && !t.Has("kind.Pickaxes") },
        };

        /// One sample base per tab (never the inventory: the panel must not depend on what the player carries).
        /// Tags are fixed per base, so they are computed once; armour samples also come as one variant per defence kind.
        private static readonly Dictionary<string, ItemTags> sampleTags = new Dictionary<string, ItemTags>();
        private static readonly Dictionary<(string tab, DefenceBase kind), ItemTags> sampleOnBase = new Dictionary<(string, DefenceBase), ItemTags>();
        private static readonly Dictionary<string, (int items, List<DefenceBase> kinds)> tabBases = new Dictionary<string, (int, List<DefenceBase>)>();
        private static List<ItemDrop.ItemData> shields, jewellery;

        public static Tab TabOf(ItemDrop.ItemData it)
        {
            if (it == null) return null;
            ItemTags t = ItemTags.Of(it);
            return Tabs.Find(x => x.Has(t));
        }

        public static bool OnTab(Row r, Tab t, ItemDrop.ItemData target = null)
        {
            if (r == null || t == null) return false;
            // Jewellery has no single sample base, so any of the collected belt or ring bases
            // fitting is enough.
            if (t.Sample == null)               // jewellery: any belt or ring sample
            {
                foreach (ItemDrop.ItemData j in JewelleryBases())
                    if (r.Def.FitsTags(ItemTags.Of(j))) return true;
                return false;
            }
            if (!sampleTags.TryGetValue(t.Sample, out ItemTags tags))
            {
                var prefab = ObjectDB.instance?.GetItemPrefab(t.Sample)?.GetComponent<ItemDrop>();
                if (prefab == null) return false;
                var cl = prefab.m_itemData.Clone(); cl.m_dropPrefab = prefab.gameObject;
                tags = ItemTags.Of(cl);
                sampleTags[t.Sample] = tags;
            }
            if (tags.Has("shield"))             // shields vary by kind: match any shield kind's tags
            {
                // When the target item really sits on this tab, it is judged by its own tags
                // rather than by the sample kinds.
                if (target != null && t.Has(ItemTags.Of(target))) return r.Def.FitsTags(ItemTags.Of(target));
                foreach (ItemDrop.ItemData s in ShieldKinds()) if (r.Def.FitsTags(ItemTags.Of(s))) return true;
                return false;
            }
            if (tags.Has("armour"))             // armour varies by defence kind: match by kind, not by the sample alone
            {
                if (target != null && t.Has(ItemTags.Of(target))) return r.Def.FitsTags(OnBase(t, tags, EquipmentDefences.Kind(target)));
                // The sample's tags as they are are tried first; only after that is each defence
                // kind found on the tab tried.
                if (r.Def.FitsTags(tags)) return true;
                foreach (DefenceBase kind in BasesOf(t)) if (r.Def.FitsTags(OnBase(t, tags, kind))) return true;
                return false;
            }
            return r.Def.FitsTags(tags);
        }

        /// a tab's sample tags as they stand on a given defence kind
        private static ItemTags OnBase(Tab t, ItemTags tags, DefenceBase kind)
        {
            if (!sampleOnBase.TryGetValue((t.Sample, kind), out ItemTags onBase)) sampleOnBase[(t.Sample, kind)] = onBase = tags.WithDefence(kind);
            return onBase;
        }

        /// every defence kind with at least one base on a tab, discovered from ObjectDB (recomputed when its item count changes)
        private static List<DefenceBase> BasesOf(Tab t)
        {
            int n = ObjectDB.instance != null ? ObjectDB.instance.m_items.Count : 0;
            // The cache entry is tied to the item count in ObjectDB. If items are swapped while
            // the count stays the same, stale kinds are kept.
            if (tabBases.TryGetValue(t.Id, out var c) && c.items == n) return c.kinds;
            var kinds = new List<DefenceBase>();
            if (n > 0)
                foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (drop == null || !EquipmentDefences.Wear(drop.m_itemData) || LootAffixes.HasUnique(go.name)) continue;
                    var d = drop.m_itemData.Clone(); d.m_dropPrefab = go;
                    if (!Rarity.CanHave(d)) continue;
                    // Only bases whose first matching tab is this exact tab count, so kinds are
                    // not borrowed from tabs earlier in the list.
                    if (!ReferenceEquals(TabOf(d), t)) continue;
                    DefenceBase kind = EquipmentDefences.Kind(d);
                    if (!kinds.Contains(kind)) kinds.Add(kind);
                }
            tabBases[t.Id] = (n, kinds);
            return kinds;
        }
        private static List<ItemDrop.ItemData> ShieldKinds()
        {
            // A list with fewer than three kinds is rebuilt on every call; that also covers a list
            // built before ObjectDB was ready.
            if (shields != null && shields.Count >= 3) return shields;
            shields = new List<ItemDrop.ItemData>();
            if (ObjectDB.instance == null) return shields;
            var seen = new HashSet<ShieldKind>();
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null || !EquipmentDefences.IsShield(drop.m_itemData) || LootAffixes.HasUnique(go.name)) continue;
                var d = drop.m_itemData.Clone(); d.m_dropPrefab = go;
                if (!Rarity.CanHave(d)) continue;
                // Only one base per shield kind is kept, up to three.
                if (!seen.Add(EquipmentDefences.ShieldKindOf(d))) continue;
                shields.Add(d);
                if (shields.Count >= 3) break;
            }
            return shields;
        }
        private static List<ItemDrop.ItemData> JewelleryBases()
        {
            // Unlike the shields, this list is built only once. If it was built while ObjectDB was
            // missing, it stays empty.
            if (jewellery != null) return jewellery;
            jewellery = new List<ItemDrop.ItemData>();
            if (ObjectDB.instance == null) return jewellery;
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                var d = drop.m_itemData.Clone(); d.m_dropPrefab = go;
                var t = ItemTags.Of(d);
                if (!(t.Has("belt") || t.Has("ring"))) continue;
                if (!LootAffixes.HasUnique(go.name)) jewellery.Add(d);   // uniques are not bases to enchant
                if (jewellery.Count >= 6) break;                          // a few samples are all the check needs
            }
            return jewellery;
        }

        /// Remove-enchant cost from the enchant config: {"remove":{"dust":n}}.
        public static int RemoveCost { get { return Num(MiniJson.Obj(LootCatalog.EnchantRaw, "remove"), "dust", 10); } }
        /// <summary>Which enchant marks an item: the definition id, and the tier label after the bar. A mark whose
        /// definition is no longer on the item counts as no enchantment.</summary>
        public static (string def, string tier)? Of(ItemDrop.ItemData it)
        {
            if (it?.m_customData == null || !it.m_customData.TryGetValue(Mark, out string v) || string.IsNullOrEmpty(v)) return null;
            int bar = v.IndexOf('|');
            // A mark without a bar, or with the bar first, is read whole as the definition id with
            // an empty tier label.
            string def = bar > 0 ? v.Substring(0, bar) : v, tier = bar > 0 ? v.Substring(bar + 1) : "";
            var env = GearEnvelope.Of(it);
            // A mark whose definition is missing from the item's affixes is treated as no
            // enchantment, even though the mark itself is left in place.
            if (env == null || !env.Affixes.Exists(a => a.Def == def)) return null;
            return (def, tier);
        }
        /// <summary>True for the affix the enchantment placed, unless it is sealed.</summary>
        public static bool Is(ItemDrop.ItemData it, GearEnvelope.Affix a) {
            (string def, _) = Of(it) ?? (null, null);
            return def != null && a != null && a.Def == def && !ItemSeal.Is(it, a);
        }
        public static void Clear(ItemDrop.ItemData it) { if (it != null) it.m_customData?.Remove(Mark); }

        /// <summary>Unlocked enchantments: theme id -> highest level (1..5), "boss."+name -> 1, "t0."+row id -> 1. Travels with the character.</summary>
        private static Dictionary<string, string> Known(Player p)
        {
            var m = new Dictionary<string, string>();
            // The stored text takes the form "key:value,key:value". Parts with no colon, or a
            // colon first, are skipped, and a repeated key keeps its last value.
            if (p?.m_customData != null && p.m_customData.TryGetValue(KnownKey, out string v) && !string.IsNullOrEmpty(v))
                foreach (string part in v.Split(','))
                {
                    int i = part.IndexOf(':'); if (i <= 0) continue;
                    m[part.Substring(0, i)] = part.Substring(i + 1);
                }
            return m;
        }
        private static void Save(Player p, Dictionary<string, string> m)
        {
            if (p == null) return;
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            // The whole known set is rewritten on every save. The format breaks if any key or
            // value contains a comma or a colon.
            p.m_customData[KnownKey] = string.Join(",", m.Select(kv => kv.Key + ":" + kv.Value).ToArray());
        }

        /// theme tier, 1..5, 0 = none
        public static int Level(Player p, Theme t)
        {
            if (t == null || !Known(p).TryGetValue(t.Id, out string v) || !int.TryParse(v, out int l)) return 0;
            return Mathf.Clamp(l, 0, 5);
        }
        public static bool KnowsBoss(Player p, string boss) { return boss != null && Known(p).ContainsKey("boss." + boss); }
        /// <summary>Whether the player has unlocked tier i of this enchant: its own scroll for T0, the boss scroll for a
        /// boss row, otherwise the theme's level.</summary>
        public static bool Open(Player p, Row r, int i)
        {
            if (r == null || i < 0 || i > 5 || r.Tiers[i] == null) return false;
            if (i == Zero) return KnowsZero(p, r);           // the named zero: its own scroll
            if (r.Boss != null) return KnowsBoss(p, r.Boss);
            // Theme level L opens indexes 0..L-1. For example, level 3 opens T5, T4 and T3.
            return Level(p, r.Theme) >= i + 1;
        }
        /// <summary>Whether any tier of this enchant is unlocked.</summary>
        public static bool AnyOpen(Player p, Row r)
        {
            for (int i = 0; i <= 5; i++) if (Open(p, r, i)) return true;
            return false;
        }
        /// <summary>Whether this player knows T0's own scroll for this enchant.</summary>
        public static bool KnowsZero(Player p, Row r) { return r != null && Known(p).ContainsKey("t0." + r.Id); }

        /// <summary>Raises a theme to the given tier (not above 5, not below what it already has).</summary>
        public static bool LearnTheme(Player p, Theme t, int level)
        {
            var k = Known(p); int cur = Level(p, t);
            // Reads before saves: a level at or below the current one changes nothing and returns
            // false.
            if (t == null || level <= cur) return false;
            // A level above 5 is stored as 5.
            k[t.Id] = Mathf.Clamp(level, 1, 5).ToString(); Save(p, k); return true;
        }
        public static bool LearnBoss(Player p, string boss)
        {
            var k = Known(p); if (boss == null || k.ContainsKey("boss." + boss)) return false;
            k["boss." + boss] = "1"; Save(p, k); return true;
        }
        /// <summary>Teach the named zero of one row.</summary>
        public static bool LearnZero(Player p, Row r)
        {
            var k = Known(p);
            if (r?.Tiers[Zero] == null || k.ContainsKey("t0." + r.Id)) return false;
            k["t0." + r.Id] = "1"; Save(p, k); return true;
        }

        /// a boss key with at least one enchant standing on it
        public static bool HasBossRows(string boss) { return Rows.Exists(r => r.Boss == boss); }

        /// Creative kit: every theme, every boss that has enchants, every named zero.
        internal static void LearnAll(Player p)
        {
            foreach (Theme t in Themes) LearnTheme(p, t, 5);
            foreach (var b in Bosses) if (HasBossRows(b.boss)) LearnBoss(p, b.boss);
            foreach (Row r in Rows) if (r.Tiers[Zero] != null) LearnZero(p, r);
        }
        internal static void Forget(Player p) { p?.m_customData?.Remove(KnownKey); }

        private static int Num(Dictionary<string, object> o, string key, int fallback)
        {
            if (o == null || !o.TryGetValue(key, out object v) || v == null) return fallback;
            // Negative numbers are clamped to 0, and values are read with the invariant culture.
            // For example, "12.6" becomes 13.
            try { return Mathf.Max(0, Mathf.RoundToInt(Convert.ToSingle(v, CultureInfo.InvariantCulture))); }
            catch { return fallback; }
        }

        /// <summary>Application cost by ladder row ({"costs":{"T5":{"dust":20}}}), else the default schedule.</summary>
        public static void CostOf(int i, out int dust, out int divine)
        {
            var c = MiniJson.Obj(MiniJson.Obj(LootCatalog.EnchantRaw, "costs"), Labels[i]);
            dust = Num(c, "dust", DefaultCost[i, 0]);
            divine = Num(c, "divine", DefaultCost[i, 1]);
        }

        // ------------------------------------------------------------------ apply / remove

        /// the checks on the item itself, in the order the menu words them
        private static string Base(ItemDrop.ItemData it)
        {
            if (it == null) return L.Id("enchant.why.no-item", "Place an item to enchant");
            if (it.m_dropPrefab != null && LootAffixes.HasUnique(it.m_dropPrefab.name)) return L.Id("enchant.why.unique", "Unique items cannot be enchanted");
            if (!Rarity.CanHave(it) || Jewels.IsSpecial(it) || (int)Rarity.Of(it) >= (int)ItemRarity.Cursed)
                return L.Id("enchant.why.not-gear", "This item cannot be enchanted");
            if (Identify.Unidentified(it)) return L.Id("ui.identify.needed", "This item must be identified before it can be used");
            if (ItemCorruption.Is(it)) return L.Id("loot.why.corrupted", "Corrupted items cannot be modified");
            if (LootSystem.Disabled) return L.Id("loot.why.disabled", "The loot system is disabled on this server");
            return null;
        }

        /// <summary>Why an enchant can't land on an item, or null when it can.</summary>
        public static string Why(Player p, ItemDrop.ItemData it, Row r, int i)
        {
            string why = Base(it); if (why != null) return why;
            if (r == null || i < 0 || i > 5 || r.Tiers[i] == null) return L.Id("enchant.why.pick", "Choose an enchantment and its tier");
            if (!Fits(r, it)) return L.Id("enchant.why.fits", "This enchantment does not fit this item");
            if (!Open(p, r, i)) return L.Id("enchant.why.locked", "This tier is not unlocked yet: find its scroll");
            if (Of(it).HasValue) return L.Id("enchant.why.one", "The item already has an enchantment; remove it first");
            var env = GearEnvelope.Of(it);
            // Capacity is checked as if the item were at least Magic, because Apply promotes
            // Normal gear to Magic.
            ItemRarity rarityNow = Rarity.Of(it); if ((int)rarityNow < (int)ItemRarity.Magic) rarityNow = ItemRarity.Magic;
            Place where = r.Owners[i].Place;
            if ((env?.Count(where) ?? 0) >= LootRoller.Capacity(rarityNow, where))
                return where != Place.Prefix
                    ? L.Id("enchant.why.no-suffix", "No free suffix place on this item")
                    : L.Id("enchant.why.no-prefix", "No free prefix place on this item");
            AffixDef owner = r.Owners[i];
            if (env != null)
                foreach (GearEnvelope.Affix a in env.Affixes)
                {
                    AffixDef have = a.Definition;
                    // An affix of the same definition blocks the enchant, and so does any affix
                    // that shares the owner's non-empty group.
                    if (a.Def == owner.Id || (have != null && !string.IsNullOrEmpty(owner.Group) && have.Group == owner.Group))
                        return L.Id("enchant.why.group", "The item already has a property of this kind");
                }
            return null;
        }

        public static string Pay(int dust, int divine)
        {
            // the dust may also be standing in storage nearby: it counts too
            if (Anvil.InBag("PT_AzuriteDust") + Anvil.NearDust(Player.m_localPlayer, "PT_AzuriteDust") < dust)
                return string.Format(L.Id("runic.why.dust", "Not enough azurite dust: {0} needed"), dust);
            if (Anvil.InBag("PT_DivineAzuriteDust") + Anvil.NearDust(Player.m_localPlayer, "PT_DivineAzuriteDust") < divine)
                return string.Format(L.Id("runic.why.divine", "Not enough divine dust: {0} needed"), divine);
            return null;
        }

        /// <summary>Applies the row's tier i (0 = T5 .. 5 = T0) and pays in dust and divine dust; normal gear becomes
        /// magic. The item carries the mark until the enchantment is removed.</summary>
        public static bool Apply(Player p, ItemDrop.ItemData it, Row r, int i, System.Random rng, out string why)
        {
            why = Why(p, it, r, i);
            if (why != null) return false;
            CostOf(i, out int dust, out int divine);
            why = Pay(dust, divine);
            if (why != null) return false;
            GearEnvelope env = LootRoller.Enchant(it, r.Owners[i], r.Tiers[i], rng, out why);
            // The roll comes before any payment, so a failed roll costs nothing.
            if (env == null) return false;   // nothing was rolled, nothing is spent
            var inv = p.GetInventory();
            // The inventory is saved first so that a partial payment can be rolled back.
            var snap = new RuneChest.InventoryState(inv);
            var pay = new List<(string prefab, int amount)>();
            if (dust > 0) pay.Add(("PT_AzuriteDust", dust));
            if (divine > 0) pay.Add(("PT_DivineAzuriteDust", divine));
            // The item is changed only after payment succeeds, so a failed payment leaves the item
            // untouched.
            if (!Anvil.PayDust(p, inv, pay)) { snap.Restore(); why = L.Id("runic.why.failed", "The action failed; nothing was spent"); return false; }
            if ((int)Rarity.Of(it) < (int)ItemRarity.Magic) Rarity.Set(it, ItemRarity.Magic);
            env.Write(it);
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            // The mark stores the owner's id. For a borrowed T0, that is the zero family's id,
            // which is what Of and Remove look up on the item.
            it.m_customData[Mark] = r.Owners[i].Id + "|" + Labels[i];
            ItemAffixes.Invalidate(it);
            inv.Changed(false, false);
            return true;
        }

        public static string TabName(Tab t) { return L.Id("enchant.tab." + t.Id, t.Name); }

        /// <summary>Removes the enchantment for dust.</summary>
        public static bool Remove(Player p, ItemDrop.ItemData it, out string why)
        {
            why = Base(it);
            if (why != null) return false;
            var mark = Of(it);
            if (!mark.HasValue) { why = L.Id("enchant.why.none", "The item has no enchantment"); return false; }
            int dust = RemoveCost;
            why = Pay(dust, 0);
            if (why != null) return false;
            // drop the marked line from a copy of the envelope
            var allEnch = GearEnvelope.Decode(GearEnvelope.Of(it).Encode());
            // When no affix matches, the leftover mark is cleared and nothing is charged.
            if (allEnch.Affixes.RemoveAll(a => a.Def == mark.Value.def) == 0) { Clear(it); why = L.Id("enchant.why.none", "The item has no enchantment"); return false; }
            var inv = p.GetInventory();
            var snap = new RuneChest.InventoryState(inv);
            if (dust > 0 && !Anvil.PayDust(p, inv, new List<(string prefab, int amount)> { ("PT_AzuriteDust", dust) }))
            { snap.Restore(); why = L.Id("runic.why.failed", "The action failed; nothing was spent"); return false; }
            // The item is written to only after the dust has been taken.
            allEnch.Write(it);
            Clear(it);
            ItemAffixes.Invalidate(it);
            inv.Changed(false, false);
            return true;
        }
    }
}
