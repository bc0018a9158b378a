/*
 * Defines the special bonus lines that unique jewels and gear carry, rolls them when an item first
 * appears, and keeps them in the item's custom data as a compact text string. Each kind of line is
 * a Def registered by id in a shared table, while a Rolled row stores only the id, a number and an
 * optional reference, and looks its Def up again when rendered. EnsureRolled takes rows from an
 * external unique table or from this class's own per-prefab recipes, puts prefixes before suffixes
 * and encodes them under Key; Raw and Of decode them back, and Of also adds reflected rows and
 * scales them by the item's bonus implicits. Def.Line and Describe turn rows into tooltip text
 * with ranges, while Legacy, Outdated, CompleteKvasir and RerollValues find and repair items
 * rolled under older rules. Two Harmony postfixes make sure every item is rolled when it wakes in
 * the world or is created in an inventory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// All state is static and shared: defs and uniques are filled during type initialisation by
    /// field initialisers and the static constructor, later only read (apart from Unique), while
    /// numeric grows as lines are probed.
    /// </summary>
    public static class LootAffixes
    {
        /// <summary>
        /// Order matters: Prefix sorts before Suffix, which is how EnsureRolled and CompleteKvasir
        /// put prefix lines above suffix lines.
        /// </summary>
        public enum Slot { Prefix, Suffix }

        /// <summary>
        /// One kind of bonus line: its localisable template, the tiers its number is drawn from,
        /// and flags telling Line whether {0} is filled from the number or from the row's Ref.
        /// </summary>
        public sealed class Def
        {
            public string Id;
            public Slot Place;
            public string Text;
            /// <summary>
            /// Drawn from by RollValue and matched by Range; RollValue reads Tiers[0] as its
            /// fallback, so every Def here has at least one tier.
            /// </summary>
            public Tier[] Tiers;
            /// <summary>
            /// A Def with Shown set is treated by ShowsNumber as never showing a number, so Scale
            /// and Describe leave its value unscaled.
            /// </summary>
            public Func<float, string> Shown; // what {0} reads as, if not the number
            /// <summary>
            /// Line(Rolled) checks these flags in the order PathRef, ModRef, NodeRef, ThemeRef and
            /// uses the first that is set.
            /// </summary>
            public bool NodeRef;
            public bool ThemeRef;
            public bool ModRef;
            public bool PathRef;
            /// <summary>
            /// Makes Pick skip pool entries that JewelStrongMods reports as strong, unless that
            /// would leave the pool empty.
            /// </summary>
            public bool SmallNodes;
            /// <summary>
            /// Relative chance of this Def being drawn by PickWeighted from a group; zero or
            /// negative counts as never.
            /// </summary>
            public int Weight = 100;
            /// <summary>
            /// Also makes RollValue return whole numbers, and makes Scale round again after
            /// multiplying unless the line is ModRef.
            /// </summary>
            public bool Whole = true;    // round to int
            /// <summary>
            /// The template comes from L.Id under "affix."+Id with Text as fallback and passes
            /// through Wiki.Live before formatting. With ranges set, the tier range follows the
            /// number: a small-effect row at 40 reads
            /// "40&lt;color=#FFFFFF&gt;(25-100)&lt;/color&gt;% increased Effect…".
            /// </summary>
            public string Line(float v, bool ranges = false) => string.Format(Wiki.Live(L.Id("affix." + Id, Text)), Shown != null
                ? Rolls(Shown(v)) : Num(v) + (ranges ? Range(v) : ""));
            /// <summary>
            /// Chooses how to fill {0}: a coloured path name, a mod description built by ModOf, a
            /// wiki link to a node, or a theme title; other rows fall through to the numeric form.
            /// A null row renders with value 0 or a "?" placeholder.
            /// </summary>
            public string Line(Rolled r, bool ranges = false)
            {
                if (PathRef) return string.Format(L.Id("affix." + Id, Text), PathName(r != null ? r.Ref : null));
                if (ModRef) return string.Format(L.Id("affix." + Id, Text), StatText.DescribeMod(ModOf(r)));
                if (NodeRef) return string.Format(L.Id("affix." + Id, Text), NodeLink(r));
                if (ThemeRef) return string.Format(L.Id("affix." + Id, Text), Rolls(ThemeTitle(r != null ? r.Ref : null)));
                return Line(r != null ? r.Value : 0f, ranges);
            }
            /// <summary>
            /// Whole values print as rounded integers (24.6 gives "25"); others keep at most two
            /// decimals with a dot, so 0.5 gives "0.5".
            /// </summary>
            string Num(float v) => Whole ? Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture)
                    : v.ToString("0.##", CultureInfo.InvariantCulture);
            /// <summary>
            /// Uses the first tier that contains v, allowing 0.001 of slack for float error; fixed
            /// tiers (Min equal to Max) and values outside every tier print nothing.
            /// </summary>
            string Range(float v)
            {
                if (Tiers == null) return "";
                foreach (var t in Tiers)
                {
                    if (v < t.Min - 0.001f || v > t.Max + 0.001f) continue;
                    return Mathf.Approximately(t.Min, t.Max) ? ""
                        : "<color=#FFFFFF>(" + Num(t.Min) + "-" + Num(t.Max) + ")</color>";
                }

                return "";
            }
            static string Rolls(string word) => word;
        }

        /// <summary>
        /// One rolled line as stored on an item: the Def id, its number, and an optional Ref that,
        /// depending on the Def's flags, names a node, a path, a theme or an encoded mod.
        /// </summary>
        public sealed class Rolled
        {
            public string Id;
            public float Value;
            public string Ref;
            /// <summary>
            /// Looked up on every access; null when the id is not registered. Rows produced by
            /// Decode always have a Def, since Decode drops unknown ids.
            /// </summary>
            public Def Def { get => Find(Id); }
        }

        /// <summary>
        /// A value band and its relative chance in RollValue; both Min and Max can be rolled.
        /// </summary>
        public sealed class Tier { public float Min; public float Max; public int Weight = 100; }

        /// <summary>
        /// Recipe for one prefab: Custom builds a row list, and each group then draws n distinct
        /// Defs from its array; EnsureRolled runs Custom first and appends the group picks after
        /// it.
        /// </summary>
        public sealed class UniqueDef
        {
            public Func<List<Rolled>> Custom;
            public readonly List<(Def[] a, int n)> Groups = new List<(Def[] a, int n)>();
        }

        /// <summary>
        /// Id to Def, filled by Add as each static Def field is initialised; a second Add with the
        /// same id replaces the first.
        /// </summary>
        private static readonly Dictionary<string, Def> defs = new Dictionary<string, Def>();

        /// <summary>
        /// Returns its argument so a field initialiser can register and store a Def in one
        /// expression.
        /// </summary>
        static Def Add(Def d) { defs[d.Id] = d; return d; }

        /// <summary>
        /// Indexed by the rounded value of a radius line; RadiusUnits is laid out in the same
        /// order.
        /// </summary>
        public static readonly string[] RadiusNames = { "Small", "Medium", "Large", "Very Large" };
        public static readonly float[] RadiusUnits = { 400f, 500f, 600f, 750f };
        /// <summary>
        /// Rounds and clamps the value into 0..3 before indexing: 2 gives "Large", 2.6 rounds to 3
        /// and 7 is clamped to 3. The English name is the fallback for L.Id.
        /// </summary>
        public static string RadiusShown(float v) => L.Id("affix.radius." + Mathf.Clamp(Mathf.RoundToInt(v), 0, RadiusNames.Length - 1),
                                                          RadiusNames[Mathf.Clamp(Mathf.RoundToInt(v), 0, RadiusNames.Length - 1)]);

        /// <summary>
        /// Custom-data key holding the encoded rows; its presence alone marks the item as rolled
        /// (see Rolled_).
        /// </summary>
        public const string Key = "pt.loot";
        /// <summary>
        /// Second custom-data key whose rows Of appends; Raw, EnsureRolled and RerollValues read
        /// and write only Key.
        /// </summary>
        public const string ReflectedKey = "pt.loot.reflection";

        /// <summary>
        /// Parses a ModRef row's Ref, laid out as "Stat|Form|Subject,Subject|Source:per", into a
        /// Mod carrying the row's Value. Only the stat part is needed; later parts are optional and
        /// pieces that don't parse are skipped. For example "DamagePct|Inc|" gives an increased
        /// DamagePct mod with no subjects and no source.
        /// </summary>
        public static Mod ModOf(Rolled r)
        {
            // A missing row or Ref yields a zero health mod, so callers always get something to
            // describe.
            if (r == null || r.Ref == null) return new Mod(Stat.MaxHealthFlat, 0f);
            var parts = r.Ref.Split('|');
            // An unknown stat name falls back to default(Stat) instead of failing.
            var key = Attrs.ParseStat(parts[0], out var st) ? st : default(Stat);
            var m = new Mod(key, r.Value);
            if (parts.Length > 1 && Enum.TryParse(parts[1], out Form f)) m.Form = f;
            if (parts.Length > 2 && parts[2].Length > 0)
            {
                var subs = new List<Subject>();
                foreach (var o in parts[2].Split(','))
                    if (Enum.TryParse(o, out Subject s)) subs.Add(s);
                if (subs.Count > 0) m.Overs = subs.ToArray();
            }

            // The fourth part ties the mod to another quantity; the text after ':' is the per
            // amount, defaulting to 1 and floored at 0.0001 so it is never zero or negative. Three
            // forms are accepted: "@Source" names an AffixSource directly, "Increased" followed by
            // a stat name (its 9 letters are cut off) uses that stat's increases, and a bare stat
            // name uses the stat itself.
            if (parts.Length > 3)
            {
                var land = parts[3].Split(':');
                var per = land.Length > 1 && float.TryParse(land[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var roll) ? roll : 1f;
                if (land[0].StartsWith("@") && Enum.TryParse(land[0].Substring(1), out AffixSource source))
                {
                    m.From = source;
                    m.Per = Mathf.Max(0.0001f, per);
                }
                else if (land[0].StartsWith("Increased") && Attrs.ParseStat(land[0].Substring(9), out var increased))
                {
                    m.Source = increased;
                    m.Per = Mathf.Max(0.0001f, per);
                    m.From = AffixSource.IncreasesOf;
                }
                else if (Attrs.ParseStat(land[0], out var sourceStat))
                {
                    m.Source = sourceStat;
                    m.Per = Mathf.Max(0.0001f, per);
                    m.From = AffixSource.Stat;
                }
            }

            return m;
        }

        /// <summary>
        /// Tries the Ref as a path key first; failing that, treats it as a node id and takes the
        /// path whose Sector matches the node's Branch. Null when neither works.
        /// </summary>
        public static TreePaths.Def PathOf(string r)
        {
            var path = TreePaths.Find(r);
            if (path != null || r == null) return path;
            return Tree.Nodes.TryGetValue(r, out var n)
                ? TreePaths.All.Find(x => x.Sector == n.Branch)
                : null;
        }
        /// <summary>
        /// Shows the path name in the path's colour, or the raw Ref, or "?" when there is none.
        /// </summary>
        static string PathName(string r) => PathOf(r) is { } path
            ? "<color=#" + path.Hex + ">" + path.Shown + "</color>"
            : r ?? "?";

        /// <summary>
        /// Builds the Ref string ModOf reads back: Ref(Stat.DamagePct, Form.Inc) gives
        /// "DamagePct|Inc|" with an empty subject list.
        /// </summary>
        static string Ref(Stat s, Form f = Form.Native, params Subject[] subs) =>
            s.ToString() + "|" + f + "|" + string.Join(",", Array.ConvertAll(subs, x => x.ToString()));

        /// <summary>
        /// Looks in the main tree first; ids starting with "cls:" are then searched in each class
        /// tree. Null or unknown ids give null.
        /// </summary>
        public static Node NodeOf(string id)
        {
            if (id == null) return null;
            if (Tree.Nodes.TryGetValue(id, out var node)) return node;
            if (id.StartsWith("cls:", StringComparison.Ordinal))
            {
                foreach (var cls in ClassTrees.All)
                    if (cls.ById.TryGetValue(id, out var classNode)) return classNode.Node;
            }

            return null;
        }

        /// <summary>
        /// Falls back to the raw id, or "?", when the node can't be found; class-tree nodes get
        /// their localised class name in brackets.
        /// </summary>
        static string NodeTitle(string id)
        {
            var node = NodeOf(id);
            if (node == null) return id ?? "?";
            var cls = ClassTrees.DefOf(node);
            var title = JewelReveal.SourceTitle(node);
            return cls != null
                ? title + " (" + L.Id("class." + cls.Key + ".name", cls.Name) + ")"
                : title;
        }

        /// <summary>
        /// Registers a wiki entry keyed "node:"+id whose body is what the node grants (or its title
        /// when that is empty), then returns the title wrapped as a link to that entry; unknown
        /// nodes get plain text.
        /// </summary>
        static string NodeLink(Rolled r)
        {
            var title = NodeTitle(r != null ? r.Ref : null);
            if (r == null || r.Ref == null || NodeOf(r.Ref) == null) return title;
            var key = "node:" + r.Ref;
            var gives = NodeGives(r);
            Wiki.Ensure(key, title, string.IsNullOrEmpty(gives) ? title : gives);
            return Wiki.Wrap(key, title);
        }

        /// <summary>
        /// Only NodeRef rows resolve to a node. The node's description is used when it has Mods,
        /// and each option follows on its own line as "Title: mod; mod", with multi-line mod text
        /// joined by "; ".
        /// </summary>
        public static string NodeGives(Rolled r)
        {
            var node = r?.Def != null && r.Def.NodeRef ? NodeOf(r.Ref) : null;
            if (node == null) return "";
            var sb = new StringBuilder(node.Mods != null ? node.Description : "");
            if (node.Options != null)
            {
                foreach (var option in node.Options)
                {
                    if (sb.Length > 0) sb.Append('\n');
                    var text = StatText.DescribeAll(option.Mods).Replace("\n", "; ");
                    sb.Append(option.Title).Append(string.IsNullOrEmpty(text) ? "" : ": " + text);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Lookup that tolerates null ids, used by Rolled.Def and Decode.
        /// </summary>
        public static Def Find(string id) =>
            id != null && defs.TryGetValue(id, out var d) ? d : null;

        /// <summary>
        /// Maps the retired jewel.adds-node id onto allocates-node so rows saved under it still
        /// decode.
        /// </summary>
        public static string Canon(string id) => id == LegacyAddsNodeId ? AllocatesNode.Id : id;

        /// <summary>
        /// Null or empty categories show as "?".
        /// </summary>
        static string ThemeTitle(string cat) =>
            !string.IsNullOrEmpty(cat) ? L.T(cat) : "?";

        /// <summary>
        /// Radius is fixed at 2, which RadiusShown renders as "Large"; with Shown set, the line is
        /// never scaled.
        /// </summary>
        public static readonly Def JewelRadius = Add(new Def { Id = "jewel.radius", Place = Slot.Prefix, Text = "Affects Passives in {0} Radius",
            Tiers = new[] { new Tier { Min = 2, Max = 2 } }, Shown = RadiusShown });
        public static readonly Def JewelSmallEffect = Add(new Def { Id = "jewel.small-effect", Place = Slot.Suffix,
            Text = "{0}% increased Effect of Small Passives in Radius",
            Tiers = new[] { new Tier { Min = 25, Max = 100 } } });
        public static readonly Def JewelNotableEffect = Add(new Def { Id = "jewel.notable-effect", Place = Slot.Suffix,
            Text = "{0}% increased Effect of Notable Passives in Radius",
            Tiers = new[] { new Tier { Min = 25, Max = 100 } } });
        public const string LegacyAddsNodeId = "jewel.adds-node";
        /// <summary>
        /// Reference lines carry a 0..0 tier only so RollValue has something to read; their content
        /// is the row's Ref.
        /// </summary>
        public static readonly Def JewelRiftTo = Add(new Def { Id = "jewel.rift-to", Place = Slot.Suffix,
            Text = "Gazes through the worlds to {0}, and the way opens",
            NodeRef = true,
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def JewelTheme = Add(new Def { Id = "jewel.theme", Place = Slot.Suffix,
            Text = "Passives in Radius can become {0} Passives",
            ThemeRef = true,
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def JewelFreeAround = Add(new Def {
            Id = "jewel.free-around", Place = Slot.Suffix, NodeRef = true,
            Text = "Passives in Radius of {0} can be Allocated without being connected to your tree",
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def JewelReflects = Add(new Def {
            Id = "jewel.reflects", Place = Slot.Suffix, NodeRef = true,
            Text = "Grants {0} while Name in Silence and Answer from Mist that both bear it are socketed",
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def AllocatesNode = Add(new Def { Id = "allocates-node", Place = Slot.Suffix,
            Text = "Allocates {0}",
            NodeRef = true,
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def PathStat = Add(new Def { Id = "jewel.path-stat", Place = Slot.Suffix,
            Text = "{0} per allocated passive on the path from this socket to your start",
            ModRef = true,
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def ChoirSmall = Add(new Def { Id = "jewel.choir-small", Place = Slot.Prefix,
            Text = "Small Passives in Radius grant their effects without being allocated",
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def ChoirNotable = Add(new Def { Id = "jewel.choir-notable", Place = Slot.Suffix,
            Text = "Notable Passives, Mastery Notables and Masteries in Radius are switched off",
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def HuginGain = Add(new Def { Id = "jewel.hugin-gain", Place = Slot.Prefix,
            Text = "If no Notable Passives are Allocated in Radius, when you kill a Rare or Unique monster, you gain one of its Modifiers for 20 seconds",
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def HearthKept = Add(new Def { Id = "jewel.hearth-kept", Place = Slot.Prefix,
            Text = "If no Notable Passives are Allocated in Radius, burning, getting wet, cold and damage do not switch off your Comfort",
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def FlameSpirit = Add(new Def { Id = "jewel.flame-spirit", Place = Slot.Prefix,
            Text = "If no Notable Passives are Allocated in Radius, your Ignites deal Spirit damage instead of Fire damage",
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        /// <summary>
        /// Braced names such as {winter-debt.share} are not format items; Line(float) passes the
        /// template through Wiki.Live before string.Format, which would reject them.
        /// </summary>
        public static readonly Def WinterDebt = Add(new Def { Id = "jewel.winter-debt", Place = Slot.Prefix,
            Text = "If no Notable Passives are Allocated in Radius, {winter-debt.share} of Damage from Enemy Hits against you is dealt to you evenly over {winter-debt.seconds} seconds instead",
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def ThroneLone = Add(new Def { Id = "jewel.throne-lone", Place = Slot.Prefix,
            Text = "If no Notable Passives are Allocated in Radius, you can have only {empty-throne.limit} summoned Skeleton. It deals ×{=1 + empty-throne.damage-more} Damage, has ×{=1 + empty-throne.health-more} Health and counts as your Companion",
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def OathWear = Add(new Def { Id = "jewel.oath-wear", Place = Slot.Prefix,
            Text = "If no Notable Passives are Allocated in Radius, your Endurance also reduces the durability your Equipment loses from incoming damage",
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def SkeletonArchers = Add(new Def { Id = "jewel.skeleton-archers", Place = Slot.Prefix,
            Text = "All your summoned Skeletons become Skeleton Archers",
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def SkeletonMages = Add(new Def { Id = "jewel.skeleton-mages", Place = Slot.Prefix,
            Text = "All your summoned Skeletons become Skeleton Mages that cast Fireballs",
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def HelTribute = Add(new Def { Id = "unique.hel-tribute", Place = Slot.Prefix,
            Text = "When you kill a Rare monster, you gain its Modifiers for 60 seconds",
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        /// <summary>
        /// Tier 1..3 matches the custom roll Random.Range(1, 4), whose integer upper bound is
        /// exclusive.
        /// </summary>
        public static readonly Def MeadSlots = Add(new Def { Id = "unique.mead-slots", Place = Slot.Prefix,
            Text = "+{0} mead slots whose meads are drunk automatically",
            Tiers = new[] { new Tier { Min = 1, Max = 3 } } });
        public static readonly Def KvasirMeadDuration = Add(new Def { Id = "unique.kvasir-duration", Place = Slot.Prefix,
            Text = "{0}% increased duration of meads in belt slots",
            Tiers = new[] { new Tier { Min = 25, Max = 25 } } });
        public static readonly Def KvasirMeadPotency = Add(new Def { Id = "unique.kvasir-potency", Place = Slot.Suffix,
            Text = "{0}% increased potency of meads in belt slots",
            Tiers = new[] { new Tier { Min = 25, Max = 25 } } });
        /// <summary>
        /// The text already carries the minus sign, so the stored value is positive (30..50).
        /// </summary>
        public static readonly Def AllResistMinus = Add(new Def { Id = "unique.all-resist", Place = Slot.Suffix,
            Text = "-{0}% to all Resistances",
            Tiers = new[] { new Tier { Min = 30, Max = 50 } } });
        public static readonly Def ExtraStart = Add(new Def { Id = "jewel.extra-start", Place = Slot.Suffix, PathRef = true,
            Text = "You can allocate passives from the starting point of the {0} path",
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        /// <summary>
        /// The value is the per-shard amount drawn in the static constructor, and Ref names which
        /// increased stat it raises.
        /// </summary>
        public static readonly Def CrownShare = Add(new Def { Id = "jewel.crown-share", Place = Slot.Prefix,
            Text = "{0} per Dead Crown Shard set into the tree, this one included",
            ModRef = true,
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        /// <summary>
        /// The value 1..3 is shown through RadiusShown as Medium, Large or Very Large.
        /// </summary>
        public static readonly Def RingRadius = Add(new Def { Id = "jewel.ring", Place = Slot.Prefix,
            Text = "Passives in a {0} Ring around this socket can be Allocated without being connected to your tree",
            Shown = RadiusShown,
            Tiers = new[] { new Tier { Min = 1, Max = 3 } } });
        public static readonly Def RingResist = Add(new Def { Id = "jewel.ring-resist", Place = Slot.Suffix,
            Text = "-{0}% to Fire, Cold and Lightning Resistance",
            Tiers = new[] { new Tier { Min = 5, Max = 15 } } });
        public static readonly Def TearSmall = Add(new Def { Id = "jewel.tear-small", Place = Slot.Prefix,
            Text = "Allocated Small Passives in Radius also grant {0}",
            ModRef = true, SmallNodes = true,
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def TearNotable = Add(new Def { Id = "jewel.tear-notable", Place = Slot.Suffix,
            Text = "Allocated Notable Passives in Radius also grant {0}",
            ModRef = true,
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def CorruptMagicEffect = Add(new Def { Id = "jewel.corrupt-magic-effect", Place = Slot.Suffix,
            Text = "{0}% increased Effect of Jewel Socket Passive Skills containing Corrupted Magic Jewels",
            Tiers = new[] { new Tier { Min = 0, Max = 100 } } });
        /// <summary>
        /// The whole line is the mod description, so the Ref alone decides the wording.
        /// </summary>
        public static readonly Def UniqueStat = Add(new Def { Id = "unique.stat", Place = Slot.Suffix,
            Text = "{0}",
            ModRef = true,
            Tiers = new[] { new Tier { Min = 0, Max = 0 } } });
        public static readonly Def MirrorGift = Add(new Def { Id = "jewel.mirror-gift", Place = Slot.Suffix, ModRef = true,
            Text = "Reflected Perfection: {0}",
            Tiers = new[] { new Tier { Min = 1, Max = 1 } } });
        /// <summary>
        /// Read back by BonusFactor to scale every number-showing line on the item.
        /// </summary>
        public static readonly Def ItemBonuses = Add(new Def { Id = "unique.item-bonuses", Place = Slot.Prefix,
            Text = "{0}% increased item bonuses",
            Tiers = new[] { new Tier { Min = 20, Max = 35 } } });
        /// <summary>
        /// Read back by RadiusFactor as an additive percentage.
        /// </summary>
        public static readonly Def JewelRadiusBonus = Add(new Def { Id = "jewel.corrupt-radius", Place = Slot.Prefix,
            Text = "{0}% increased jewel effect radius",
            Tiers = new[] { new Tier { Min = 5, Max = 12 } } });

        /// <summary>
        /// Caches ShowsNumber per Id|Ref pair; the value is not part of the key, so the first probe
        /// for a pair decides it for every later row.
        /// </summary>
        private static readonly Dictionary<string, bool> numeric = new Dictionary<string, bool>();
        /// <summary>
        /// Matches runs of digits with an optional decimal part using a dot or a comma, such as
        /// "12", "0.5" or "1,5".
        /// </summary>
        static readonly Regex digits = new Regex(@"[0-9]+([.,][0-9]+)?");

        /// <summary>
        /// Candidates for the path-stat line: a mod Ref and the bounds its per-passive value is
        /// drawn from by Pick.
        /// </summary>
        static readonly (string Ref, float Min, float Max)[] PathPool =
        {
            (Ref(Stat.AttrStrength), 0.2f, 0.3f),
            (Ref(Stat.AttrDexterity), 0.2f, 0.3f),
            (Ref(Stat.AttrIntelligence), 0.2f, 0.3f),
            (Ref(Stat.MaxHealthFlat), 1f, 2f),
            (Ref(Stat.MaxStaminaFlat), 0.25f, 0.4f),
            (Ref(Stat.MaxEitrFlat), 1f, 2f),
            (Ref(Stat.ShieldFlat), 1f, 2f),
            (Ref(Stat.ArmorFlat), 0.15f, 0.25f),
            (Ref(Stat.EvasionRating), 0.225f, 0.375f),
            (Ref(Stat.SteadfastThresholdFlat), 1f, 2f),
        };

        /// <summary>
        /// Pick filters this pool through JewelStrongMods because TearSmall sets SmallNodes.
        /// </summary>
        static readonly (string Ref, float Min, float Max)[] TearSmallPool =
        {
            (Ref(Stat.MaxHealthFlat), 3f, 5f),
            (Ref(Stat.MaxStaminaFlat), 3f, 5f),
            (Ref(Stat.MaxEitrFlat), 3f, 5f),
            (Ref(Stat.ShieldFlat), 2f, 4f),
            (Ref(Stat.ArmorFlat), 2f, 4f),
            (Ref(Stat.DamagePct, Form.Inc), 0.02f, 0.04f),
            (Ref(Stat.AttackSpeedPct, Form.Inc), 0.01f, 0.015f),
            (Ref(Stat.CritChance, Form.Inc), 0.04f, 0.06f),
        };

        static readonly (string Ref, float Min, float Max)[] TearNotablePool =
        {
            (Ref(Stat.GainAsExtra, Form.Native, Subject.Poison), 0.03f, 0.05f),
            (Ref(Stat.GainAsExtra, Form.Native, Subject.Fire), 0.03f, 0.05f),
            (Ref(Stat.GainAsExtra, Form.Native, Subject.Frost), 0.03f, 0.05f),
            (Ref(Stat.GainAsExtra, Form.Native, Subject.Lightning), 0.03f, 0.05f),
            (Ref(Stat.DamagePct, Form.Inc), 0.06f, 0.1f),
            (Ref(Stat.CritDamagePct), 0.06f, 0.1f),
            (Ref(Stat.MaxHealthPct, Form.Inc), 0.02f, 0.03f),
            (Ref(Stat.AilmentBuildPct, Form.Inc, Subject.Ailment), 0.1f, 0.15f),
        };

        /// <summary>
        /// Prefab name to the increased-stat Ref its shard grants; the static constructor builds
        /// one recipe per entry.
        /// </summary>
        static readonly Dictionary<string, string> CrownStat = new Dictionary<string, string>
        {
            ["PT_Jewel_DeadCrownFlesh"] = Ref(Stat.MaxHealthPct, Form.Inc),
            ["PT_Jewel_DeadCrownBreath"] = Ref(Stat.MaxStaminaPct, Form.Inc),
            ["PT_Jewel_DeadCrownSpirit"] = Ref(Stat.MaxEitrPct, Form.Inc),
            ["PT_Jewel_DeadCrownVeil"] = Ref(Stat.ShieldPct, Form.Inc),
        };

        /// <summary>
        /// Prefab name to its recipe, filled in the static constructor and by Unique.
        /// </summary>
        static readonly Dictionary<string, UniqueDef> uniques = new Dictionary<string, UniqueDef>();

        /// <summary>
        /// Registered like every other Def, so Find and Decode accept their ids.
        /// </summary>
        public static readonly Def[] WombPenalties =
        {
            Add(new Def { Id = "jewel.womb-damage", Place = Slot.Suffix,
                Text = "{0}% less Damage",
                Tiers = new[] { new Tier { Min = 10, Max = 20 } } }),
            Add(new Def { Id = "jewel.womb-defences", Place = Slot.Suffix,
                Text = "{0}% less Armour, Evasion Rating and Rune Shield",
                Tiers = new[] { new Tier { Min = 10, Max = 20 } } }),
            Add(new Def { Id = "jewel.womb-health", Place = Slot.Suffix,
                Text = "{0}% less Maximum Health",
                Tiers = new[] { new Tier { Min = 10, Max = 20 } } }),
            Add(new Def { Id = "jewel.womb-eitr", Place = Slot.Suffix,
                Text = "{0}% less Maximum Eitr",
                Tiers = new[] { new Tier { Min = 10, Max = 20 } } }),
            Add(new Def { Id = "jewel.womb-speed", Place = Slot.Suffix,
                Text = "{0}% less Movement Speed",
                Tiers = new[] { new Tier { Min = 10, Max = 20 } } }),
            Add(new Def { Id = "jewel.womb-stamina", Place = Slot.Suffix,
                Text = "{0}% less Maximum Stamina",
                Tiers = new[] { new Tier { Min = 10, Max = 20 } } }),
        };

        /// <summary>
        /// Seeded from a fresh Guid's hash; RandomKeystone locks on it because System.Random is not
        /// thread-safe.
        /// </summary>
        static readonly System.Random keystoneRng = new System.Random(Guid.NewGuid().GetHashCode());

        /// <summary>
        /// Builds the per-prefab recipes. A Custom that returns null means the roll can't happen
        /// yet (no keystones, themes or rift targets exist), and EnsureRolled then leaves the item
        /// unrolled so a later call can try again.
        /// </summary>
        static LootAffixes()
        {
            uniques["PT_Jewel_WombOfCorruption"] = new UniqueDef { Custom = WombOfCorruption.Roll };
            uniques["PT_Jewel_BarrowVolley"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = SkeletonArchers.Id } } };
            uniques["PT_Jewel_SeidrOfTheSilent"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = SkeletonMages.Id } } };
            uniques["PT_Jewel_WhisperOfNiflheim"] = new UniqueDef { Custom = () =>
            {
                var keystone = RandomKeystone();
                if (keystone == null) return null;
                return new List<Rolled> { new Rolled { Id = JewelFreeAround.Id, Value = 0f, Ref = keystone } };
            } };
            uniques["PT_Jewel_HeartOfFallenRunes"] = new UniqueDef { Custom = () =>
            {
                var themes = FallenRunes.Themes();
                if (themes.Count == 0) return null;
                var rows = new List<Rolled>();
                // Three theme lines drawn with replacement, so the same theme can appear more than
                // once.
                for (int i = 0; i < 3; i++)
                    rows.Add(new Rolled { Id = JewelTheme.Id, Value = 0f, Ref = themes[UnityEngine.Random.Range(0, themes.Count)] });
                return rows;
            } };
            uniques["PT_Jewel_TrailOfTheFirstAntler"] = new UniqueDef { Custom = () => new List<Rolled> { Pick(PathStat, PathPool) } };
            uniques["PT_Jewel_ChoirOfTheUnburied"] = new UniqueDef { Custom = () => new List<Rolled>
            {
                new Rolled { Id = ChoirSmall.Id },
                new Rolled { Id = ChoirNotable.Id },
            } };
            uniques["PT_Jewel_HuginsMemory"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = HuginGain.Id } } };
            uniques["PT_Jewel_WanderingHearth"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = HearthKept.Id } } };
            uniques["PT_Jewel_FlameWithoutABurial"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = FlameSpirit.Id } } };
            uniques["PT_Jewel_WintersDebt"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = WinterDebt.Id } } };
            uniques["PT_Jewel_EmptyThrone"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = ThroneLone.Id } } };
            uniques["PT_Jewel_OathOfIron"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = OathWear.Id } } };
            uniques["PT_BeltHelsTribute"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = HelTribute.Id } } };
            // Integer Random.Range excludes its upper bound: Range(1, 4) yields 1..3 and Range(30,
            // 51) yields 30..50, matching the Def tiers; the two 25% lines are fixed.
            uniques["PT_BeltKvasirsBlood"] = new UniqueDef { Custom = () => new List<Rolled>
            {
                new Rolled { Id = MeadSlots.Id, Value = UnityEngine.Random.Range(1, 4) },
                new Rolled { Id = KvasirMeadDuration.Id, Value = 25f },
                new Rolled { Id = KvasirMeadPotency.Id, Value = 25f },
                new Rolled { Id = AllResistMinus.Id, Value = UnityEngine.Random.Range(30, 51) },
            } };
            uniques["PT_Jewel_HeartOfTheMountainMother"] = new UniqueDef { Custom = () =>
            {
                // Leaves out TreePaths.Chosen unless that leaves no path at all.
                var paths = TreePaths.All.FindAll(d => d != TreePaths.Chosen);
                if (paths.Count == 0) paths = TreePaths.All;
                return new List<Rolled> { new Rolled { Id = ExtraStart.Id, Ref = paths[UnityEngine.Random.Range(0, paths.Count)].Key } };
            } };
            // Each recipe captures its own stat string. Values are rounded to three decimals, so
            // 0.04372 is stored as 0.044.
            foreach (var e in CrownStat)
            {
                var stat = e.Value;
                uniques[e.Key] = new UniqueDef { Custom = () => new List<Rolled>
                {
                    new Rolled { Id = CrownShare.Id, Ref = stat, Value = Mathf.Round(UnityEngine.Random.Range(0.03f, 0.05f) * 1000f) / 1000f },
                } };
            }
            // Range(1, 4) and Range(5, 16) give 1..3 and 5..15, matching the ring tiers.
            uniques["PT_Jewel_CircletOfEmeraldFlame"] = new UniqueDef { Custom = () => new List<Rolled>
            {
                new Rolled { Id = RingRadius.Id, Value = UnityEngine.Random.Range(1, 4) },
                new Rolled { Id = RingResist.Id, Value = UnityEngine.Random.Range(5, 16) },
            } };
            uniques["PT_Jewel_AmberOfTheFirstRoot"] = new UniqueDef { Custom = () => new List<Rolled>
            {
                Pick(TearSmall, TearSmallPool),
                Pick(TearNotable, TearNotablePool),
            } };
            // Uses a group instead of Custom: one of the two effect lines is drawn by weight and
            // its value by RollValue.
            Unique("PT_Jewel_HeartOfElderRunes", (new[] { JewelSmallEffect, JewelNotableEffect }, 1));
            uniques["PT_Jewel_EyeBetweenWorlds"] = new UniqueDef { Custom = () =>
            {
                var targets = Rifts.Targets();
                if (targets.Count == 0) return null;
                return new List<Rolled> { new Rolled { Id = JewelRiftTo.Id, Value = 0f, Ref = targets[UnityEngine.Random.Range(0, targets.Count)] } };
            } };
            // Draws up to three distinct notables by removing each pick from the pool; a pool of
            // two gives two lines.
            uniques["PT_Jewel_ThreeFacesOfDelusion"] = new UniqueDef { Custom = () =>
            {
                var pool = PassiveTree.Loot.UniqueItems.NotablePool();
                if (pool.Count == 0) return null;
                var rows = new List<Rolled>();
                for (int i = 0; i < 3 && pool.Count > 0; i++)
                {
                    int at = UnityEngine.Random.Range(0, pool.Count);
                    rows.Add(new Rolled { Id = AllocatesNode.Id, Value = 0f, Ref = pool[at] });
                    pool.RemoveAt(at);
                }

                return rows;
            } };
        }

        /// <summary>
        /// Adds each radius-bonus percentage to 1, so rows of 10 and 5 give 1.15; a null list or no
        /// matching rows gives 1.
        /// </summary>
        public static float RadiusFactor(List<Rolled> implicits)
        {
            float factor = 1f;
            if (implicits != null)
                foreach (var r in implicits)
                    if (r.Id == JewelRadiusBonus.Id) factor += r.Value / 100f;
            return factor;
        }

        /// <summary>
        /// Adds each item-bonus percentage to 1, so one row of 20 gives 1.2; a null list gives 1.
        /// </summary>
        public static float BonusFactor(List<Rolled> implicits)
        {
            float factor = 1f;
            if (implicits != null)
                foreach (var r in implicits)
                    if (r.Id == ItemBonuses.Id) factor += r.Value / 100f;
            return factor;
        }

        /// <summary>
        /// Tells whether a row's rendered text contains its number by rendering it at two values
        /// and comparing the digits found. Reference and Shown lines are ruled out first, and a
        /// zero value is probed as 1. A 40% small-effect row renders "40" and "148", which differ,
        /// while fixed text such as the choir lines yields the same digits twice and returns false.
        /// </summary>
        public static bool ShowsNumber(Rolled r)
        {
            var d = r?.Def;
            if (d == null || d.NodeRef || d.ThemeRef || d.PathRef || d.Shown != null) return false;
            var key = r.Id + "|" + r.Ref;
            if (numeric.TryGetValue(key, out var known)) return known;
            bool shows;
            try
            {
                var v = Mathf.Approximately(r.Value, 0f) ? 1f : r.Value;
                shows = Nums(v) != Nums(v * 3.7f);
            }
            catch
            {
                // Any failure while rendering counts as not showing a number and is cached like a
                // normal answer.
                shows = false;
            }

            numeric[key] = shows;
            return shows;

            string Nums(float v)
            {
                var probe = new Rolled { Id = r.Id, Ref = r.Ref, Value = v };
                var sb = new StringBuilder();
                foreach (Match m in digits.Matches(d.Line(probe)))
                    sb.Append(m.Value).Append(' ');
                return sb.ToString();
            }
        }

        /// <summary>
        /// Multiplies in place only the rows whose number is visible, so text-only and reference
        /// rows keep their stored values; whole non-mod lines are rounded again, so 40 × 1.25 gives
        /// 50. A null list or k of 1 returns the list unchanged.
        /// </summary>
        public static List<Rolled> Scale(List<Rolled> rows, float k)
        {
            if (rows == null || Mathf.Approximately(k, 1f)) return rows;
            foreach (var r in rows)
            {
                if (!ShowsNumber(r)) continue;
                r.Value *= k;
                if (!r.Def.ModRef && r.Def.Whole) r.Value = Mathf.Round(r.Value);
            }

            return rows;
        }

        /// <summary>
        /// Draws one pool entry uniformly and a value within its bounds, then rounds by size: a Max
        /// of at least 1.5 rounds to whole numbers (3..5 gives 3, 4 or 5), a Max under 0.1 keeps
        /// three decimals (0.0317 gives 0.032), and the rest keep two (0.237 gives 0.24).
        /// </summary>
        static Rolled Pick(Def d, (string Ref, float Min, float Max)[] pool)
        {
            if (d.SmallNodes)
            {
                var plain = Array.FindAll(pool, x => !JewelStrongMods.IsStrongRef(x.Ref));
                if (plain.Length != 0) pool = plain;
            }

            var entry = pool[UnityEngine.Random.Range(0, pool.Length)];
            var v = UnityEngine.Random.Range(entry.Min, entry.Max);
            var scale = entry.Max < 0.1f ? 1000f : 100f;
            v = entry.Max >= 1.5f ? Mathf.Round(v) : Mathf.Round(v * scale) / scale;
            return new Rolled { Id = d.Id, Value = v, Ref = entry.Ref };
        }

        /// <summary>
        /// True when any source knows the prefab: the local recipes, the unique item table or the
        /// unique gear table.
        /// </summary>
        public static bool HasPresetAffixes(string prefab) =>
            prefab != null && (uniques.ContainsKey(prefab)
                               || PassiveTree.Loot.UniqueItems.Find(prefab) != null
                               || PassiveTree.Loot.UniqueGear.Find(prefab) != null);

        /// <summary>
        /// Same as HasPresetAffixes but excludes mirror-vow prefabs.
        /// </summary>
        public static bool HasUnique(string prefab)
        {
            return !Jewels.IsMirrorVow(prefab) && HasPresetAffixes(prefab);
        }

        /// <summary>
        /// Registers a group-based recipe, replacing any recipe already held for the prefab.
        /// </summary>
        public static void Unique(string prefab, params (Def[] a, int n)[] groups)
        {
            var u = new UniqueDef();
            u.Groups.AddRange(groups);
            uniques[prefab] = u;
        }

        /// <summary>
        /// Parses "id=value@ref;id=value" back into rows. Entries with nothing before '=', with a
        /// value that is not a finite number, or with an unregistered id are dropped; the first '@'
        /// in the value starts the Ref, which may contain '|', ':' or ','.
        /// "jewel.small-effect=40;jewel.theme=0@x" gives two rows, the second with Ref "x".
        /// </summary>
        public static List<Rolled> Decode(string raw)
        {
            var rows = new List<Rolled>();
            if (string.IsNullOrEmpty(raw)) return rows;
            foreach (var part in raw.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                var value = part.Substring(eq + 1);
                string reference = null;
                int at = value.IndexOf('@');
                if (at >= 0)
                {
                    reference = value.Substring(at + 1);
                    value = value.Substring(0, at);
                }

                if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                    || float.IsNaN(v) || float.IsInfinity(v)) continue;
                var id = Canon(part.Substring(0, eq));
                if (Find(id) != null) rows.Add(new Rolled { Id = id, Value = v, Ref = reference });
            }

            return rows;
        }

        /// <summary>
        /// Inverse of Decode: values use the round-trip "R" format with the invariant culture so
        /// they parse back to the same float, and '@'+Ref is written only when Ref is non-empty.
        /// </summary>
        public static string Encode(List<Rolled> rows)
        {
            var sb = new StringBuilder();
            foreach (var r in rows)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(r.Id).Append('=').Append(r.Value.ToString("R", CultureInfo.InvariantCulture));
                if (!string.IsNullOrEmpty(r.Ref)) sb.Append('@').Append(r.Ref);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Rows as gameplay and tooltips see them: stored rows plus reflected rows, scaled by the
        /// item's item-bonus implicits. Scaling changes only the freshly decoded list, not the
        /// stored string.
        /// </summary>
        public static List<Rolled> Of(ItemDrop.ItemData item)
        {
            var rows = Raw(item);
            if (item?.m_customData != null && item.m_customData.TryGetValue(ReflectedKey, out var reflected))
                rows.AddRange(Decode(reflected));
            return Scale(rows, BonusFactor(ItemCorruption.UniqueImplicits(item)));
        }

        /// <summary>
        /// Unscaled stored rows only; a missing item, dictionary or key gives an empty list.
        /// </summary>
        public static List<Rolled> Raw(ItemDrop.ItemData item)
        {
            string raw = null;
            item?.m_customData?.TryGetValue(Key, out raw);
            return Decode(raw);
        }

        /// <summary>
        /// Tested on raw values, since scaling never changes whether a number is visible.
        /// </summary>
        public static bool HasShownNumbers(ItemDrop.ItemData item) =>
            Jewels.Is(item) && Rarity.Of(item) >= ItemRarity.Unique && Raw(item).Exists(ShowsNumber);

        /// <summary>
        /// The key's presence alone counts, even when it holds no valid rows.
        /// </summary>
        public static bool Rolled_(ItemDrop.ItemData item) =>
            item?.m_customData != null && item.m_customData.ContainsKey(Key);

        /// <summary>
        /// Keystones that can be targets: not broken, not empty, not partial on the remote tree and
        /// not reveal nodes. Sorted by ordinal so the order doesn't depend on dictionary order.
        /// </summary>
        public static List<string> WorkingKeystones()
        {
            var ids = new List<string>();
            foreach (var n in Tree.Nodes.Values)
                if (n.Size == NodeSize.Keystone && !n.Broken && !n.Empty && !TreeRemote.Partial(n.Id) && !JewelReveal.IsRevealNode(n))
                    ids.Add(n.Id);
            ids.Sort(StringComparer.Ordinal);
            return ids;
        }

        /// <summary>
        /// Null when no keystone qualifies, which makes that jewel's recipe return null and leaves
        /// it unrolled.
        /// </summary>
        public static string RandomKeystone()
        {
            var ids = WorkingKeystones();
            if (ids.Count == 0) return null;
            lock (keystoneRng)
                return ids[keystoneRng.Next(ids.Count)];
        }

        /// <summary>
        /// Picks a tier by weight, then a value inside it: the roll is reduced by each weight until
        /// it drops below zero, and with a total of 0 the roll is 0 and Tiers[0] is kept. Whole
        /// values draw from Min to Max + 0.999 and subtract 0.4999 before rounding, so for 25..100
        /// the range is about 24.5..100.5 and each of 25..100 gets a near-equal share. A 0..0 tier
        /// always gives 0.
        /// </summary>
        public static float RollValue(Def d)
        {
            int total = 0;
            foreach (var t in d.Tiers) total += Mathf.Max(0, t.Weight);
            int roll = UnityEngine.Random.Range(0, Mathf.Max(1, total));
            var tier = d.Tiers[0];
            foreach (var t in d.Tiers)
            {
                roll -= Mathf.Max(0, t.Weight);
                if (roll < 0)
                {
                    tier = t;
                    break;
                }
            }

            var v = UnityEngine.Random.Range(tier.Min, tier.Max);
            if (!d.Whole) return v;
            return Mathf.Round(UnityEngine.Random.Range(tier.Min, tier.Max + 0.999f) - 0.4999f);
        }

        /// <summary>
        /// Weighted draw that ignores ids already taken; returns null once every Def is taken or
        /// the remaining weights are all zero, which ends that group early.
        /// </summary>
        static Def PickWeighted(Def[] pool, HashSet<string> taken)
        {
            int total = 0;
            foreach (var d in pool)
                if (!taken.Contains(d.Id)) total += Mathf.Max(0, d.Weight);
            if (total <= 0) return null;
            int roll = UnityEngine.Random.Range(0, total);
            foreach (var d in pool)
            {
                if (taken.Contains(d.Id)) continue;
                roll -= Mathf.Max(0, d.Weight);
                if (roll < 0) return d;
            }

            return null;
        }

        /// <summary>
        /// Unlike HasPresetAffixes, unique gear does not count.
        /// </summary>
        public static bool HasUniqueRows(string prefab) =>
            !string.IsNullOrEmpty(prefab) && (PassiveTree.Loot.UniqueItems.Find(prefab) != null || uniques.ContainsKey(prefab));

        /// <summary>
        /// Rolls an item's lines once and stores them, returning true only when new rows were
        /// written. Unique gear is handed off entirely. The external table wins over the local
        /// recipe; with historical set the table is looked up for this item rather than by prefab,
        /// and the table stamp is skipped.
        /// </summary>
        public static bool EnsureRolled(ItemDrop.ItemData item, bool historical = false)
        {
            if (item == null || item.m_dropPrefab == null) return false;
            if (PassiveTree.Loot.UniqueGear.Is(item)) return PassiveTree.Loot.UniqueGear.EnsureRolled(item, null);
            if (Rolled_(item)) return false;
            var prefab = item.m_dropPrefab.name;
            var table = historical ? PassiveTree.Loot.UniqueItems.FindFor(item) : PassiveTree.Loot.UniqueItems.Find(prefab);
            UniqueDef u = null;
            // Neither source knows the prefab. When a table is found, u stays null, so local
            // groups are not used.
            if (table == null && !uniques.TryGetValue(prefab, out u)) return false;
            var rows = new List<Rolled>();
            var taken = new HashSet<string>();
            if (table != null)
            {
                rows = PassiveTree.Loot.UniqueItems.Roll(table, PassiveTree.Loot.UniqueLevel.Of(item));
                // A null roll leaves the item without Key, so the next call tries again.
                if (rows == null) return false;
            }
            else if (u.Custom != null)
            {
                rows = u.Custom();
                if (rows == null) return false;
            }

            // One taken set is shared across all groups, so the same Def is never drawn twice for
            // an item.
            if (u != null)
            {
                foreach (var group in u.Groups)
                {
                    for (int i = 0; i < group.n; i++)
                    {
                        var d = PickWeighted(group.a, taken);
                        if (d == null) break;
                        taken.Add(d.Id);
                        rows.Add(new Rolled { Id = d.Id, Value = RollValue(d) });
                    }
                }
            }

            // Prefix rows go before Suffix rows; every row here has a registered Def.
            rows.Sort((a, b) => a.Def.Place.CompareTo(b.Def.Place));
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[Key] = Encode(rows);
            Jewels.StampNewRules(item);
            if (!historical) PassiveTree.Loot.UniqueItems.Stamp(item);
            return true;
        }

        /// <summary>
        /// Adds the fixed 25% duration and potency lines to a rolled belt of that prefab that lacks
        /// them, keeping the other rows and their values; false when neither was missing.
        /// </summary>
        public static bool CompleteKvasir(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != "PT_BeltKvasirsBlood" || !Rolled_(item))
                return false;
            var rows = Raw(item);
            bool hasDuration = rows.Exists(r => r.Id == KvasirMeadDuration.Id);
            bool hasPotency = rows.Exists(r => r.Id == KvasirMeadPotency.Id);
            if (hasDuration && hasPotency) return false;
            if (!hasDuration) rows.Add(new Rolled { Id = KvasirMeadDuration.Id, Value = 25f });
            if (!hasPotency) rows.Add(new Rolled { Id = KvasirMeadPotency.Id, Value = 25f });
            rows.Sort((a, b) => a.Def.Place.CompareTo(b.Def.Place));
            item.m_customData[Key] = Encode(rows);
            return true;
        }

        /// <summary>
        /// True for a rolled item of that prefab that still carries tear-small or tear-notable
        /// rows.
        /// </summary>
        public static bool Outdated(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != "PT_Jewel_TearOfTheMistMother" || !Rolled_(item))
                return false;
            foreach (var r in Of(item))
                if (r.Id == TearSmall.Id || r.Id == TearNotable.Id) return true;
            return false;
        }

        /// <summary>
        /// Uses a new, unseeded System.Random on every call.
        /// </summary>
        public static bool Reroll(ItemDrop.ItemData item) => RerollValues(item, new System.Random());

        /// <summary>
        /// Decides whether an item's rows are old enough for RerollValues to replace them entirely.
        /// Any stale gear affix counts at once. Otherwise only items with a unique table and stored
        /// rows are checked: certain jewels lacking the balance marker key, an old table revision,
        /// rows the table calls stale, or a value outside its table range by more than 0.001.
        /// </summary>
        public static bool Legacy(ItemDrop.ItemData item)
        {
            var envelope = PassiveTree.Loot.GearEnvelope.Of(item);
            if (envelope != null && envelope.Affixes.Exists(a => PassiveTree.Loot.LootRoller.Stale(a))) return true;
            var prefab = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            var rows = Raw(item);
            var table = PassiveTree.Loot.UniqueItems.Find(prefab);
            if (table == null || rows.Count == 0) return false;
            var kind = Jewels.Find(prefab);
            // Applies only to the path-stat prefab and the dead-crown family.
            if (kind != null && (prefab == "PT_Jewel_TrailOfTheFirstAntler" || kind.Family == "dead-crown"))
            {
                if (item.m_customData == null || !item.m_customData.ContainsKey("pt.jewel.balance532")) return true;
            }

            if (PassiveTree.Loot.UniqueItems.OldRevision(item) || PassiveTree.Loot.UniqueItems.Stale(table, rows)) return true;
            foreach (var r in rows)
            {
                if (PassiveTree.Loot.UniqueItems.TryRange(table, r, out var min, out var max)
                    && (r.Value < min - 0.001f || r.Value > max + 0.001f))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Tooltip text for one row without socket scaling.
        /// </summary>
        public static string Describe(ItemDrop.ItemData item, Rolled r, bool details) => Describe(item, r, details, 1f);

        /// <summary>
        /// With details set, appends the table's value range after the line. The bounds are
        /// multiplied by the same bonus and socket factors as the number, and only when that number
        /// is visible, so the range matches the scaled value. Reference lines, fixed ranges and
        /// rows the table can't range fall back to the plain line or the Def's own tier range.
        /// </summary>
        internal static string Describe(ItemDrop.ItemData item, Rolled r, bool details, float socketFactor)
        {
            var line = r.Def.Line(r);
            if (!details || r.Def.NodeRef || r.Def.ThemeRef || r.Def.PathRef) return line;
            if (!PassiveTree.Loot.UniqueItems.TryRange(PassiveTree.Loot.UniqueItems.FindFor(item), r, out var min, out var max))
                return r.Def.Line(r, details);
            // Jewels of this prefab without the balance marker key show a doubled range.
            if (item.m_dropPrefab.name == "PT_Jewel_TrailOfTheFirstAntler" && !item.m_customData.ContainsKey("pt.jewel.balance532"))
            {
                min *= 2f;
                max *= 2f;
            }

            if (Mathf.Approximately(min, max)) return line;
            var factor = BonusFactor(ItemCorruption.UniqueImplicits(item)) * socketFactor;
            if (!Mathf.Approximately(factor, 1f) && ShowsNumber(r))
            {
                min *= factor;
                max *= factor;
            }

            // Mod lines print their bounds as percentages when the stat's form is increased or
            // more; a default form from normalising falls back to the stat's native form.
            var percent = false;
            if (r.Def.ModRef)
            {
                var mod = ModOf(r);
                var form = Attrs.Normalize(mod.Key, mod.Form).Item2;
                if (form == default(Form)) form = Attrs.NativeForm(mod.Key);
                percent = form == Form.Inc || form == Form.More;
            }

            string Number(float n) => StatText.Num(Mathf.Abs(n), percent);

            // Negative bounds get a typographic minus before their absolute value, and the two
            // bounds are joined by an en dash inside a white bracket.
            return line + " <color=#FFFFFF>(" + (min < 0f ? "−" : "") + Number(min) + "–" + (max < 0f ? "−" : "") + Number(max) + ")</color>";
        }

        /// <summary>
        /// Redraws a rolled item's values and writes them back; reflection halves and unrolled
        /// items are left alone. Mirror-vow tables reroll only their gifts, legacy items with a
        /// table get a fresh full roll at their level, other table items reroll through the table,
        /// and items with only a local recipe redraw each plain numeric row from its Def tiers,
        /// keeping reference and mod rows.
        /// </summary>
        public static bool RerollValues(ItemDrop.ItemData item, System.Random rng)
        {
            if (item == null || item.m_dropPrefab == null || GemEffects.IsReflectionHalf(item.m_dropPrefab.name) || !Rolled_(item))
                return false;
            var rows = Raw(item);
            if (rows.Count == 0) return false;
            bool changed;
            var table = PassiveTree.Loot.UniqueItems.Find(item.m_dropPrefab.name);
            // Worked out before any change, so the later stamp reflects the item's state before
            // rerolling.
            bool legacy = Legacy(item);
            if (table != null && Jewels.IsMirrorVow(table.Id))
            {
                changed = PassiveTree.Loot.UniqueItems.RerollMirrorGifts(table, rows, rng);
            }
            else if (table != null && legacy)
            {
                var fresh = PassiveTree.Loot.UniqueItems.Roll(table, PassiveTree.Loot.UniqueLevel.Of(item));
                if (fresh == null || fresh.Count == 0) return false;
                rows = fresh;
                changed = true;
            }
            else if (table != null)
            {
                changed = PassiveTree.Loot.UniqueItems.RerollValues(table, rows, rng, PassiveTree.Loot.UniqueLevel.Of(item));
            }
            else
            {
                changed = false;
                foreach (var r in rows)
                {
                    var d = r.Def;
                    if (d?.Tiers != null && d.Tiers.Length != 0 && !d.NodeRef && !d.ThemeRef && !d.ModRef)
                    {
                        r.Value = RollValue(d);
                        changed = true;
                    }
                }
            }

            // On change the rows are saved, legacy items get the new-rules stamp, the table stamp
            // is refreshed, and ItemAffixes drops what it holds for the item.
            if (!changed) return false;
            item.m_customData[Key] = Encode(rows);
            if (legacy) Jewels.StampNewRules(item);
            PassiveTree.Loot.UniqueItems.Stamp(item);
            ItemAffixes.Invalidate(item);
            return true;
        }

        /// <summary>
        /// Rolls items as their world object wakes; only the owner of a valid network view saves,
        /// so the new custom data is written by one peer.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class OnWorld
        {
            private static void Postfix(ItemDrop __instance)
            {
                try
                {
                    if (!EnsureRolled(__instance.m_itemData)) return;
                    var view = __instance.GetComponent<ZNetView>();
                    if (view != null && view.IsValid() && view.IsOwner()) __instance.Save();
                }
                catch (Exception e)
                {
                    // Errors are logged through LogOnce instead of thrown, so a bad item can't
                    // stop the object from waking.
                    LogOnce.Say("[Affixes]", "roll on the ground: " + e.Message, true);
                }
            }
        }

        /// <summary>
        /// Targets the ten-parameter Inventory.AddItem overload that returns ItemData, found by
        /// exact signature; Prepare skips the patch when that overload isn't found.
        /// </summary>
        [HarmonyPatch]
        private static class OnCreate
        {
            private static MethodBase Door => GameMethods.Exact(typeof(Inventory), "AddItem",
                new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) },
                typeof(ItemDrop.ItemData));

            private static bool Prepare() => Door != null;

            private static MethodBase TargetMethod() => Door;

            /// <summary>
            /// Rolls items created straight into an inventory; the result of EnsureRolled is not
            /// used.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData __result)
            {
                if (__result != null) EnsureRolled(__result);
            }
        }
    }
}
