using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Trade talents: each trade's nodes offer two talents, opened by the trade's
/// deeds and paid with trade points; right-click removes one.
/// </summary>
public static class Professions
{
    // four nodes per trade, each with its deed
    public const int TradeNodes = 4;
    /// <summary>
    /// NodeCount covers the two trades of a ring, four nodes each, matching the 0..7 range of
    /// NodeAt.
    /// </summary>
    public const int NodeCount = TradeNodes + 4;

    // A node offers two talents, each with its own name, extra text and mods.
    public class Option
    {
        public readonly string Name;
        public readonly string Extra;
        // the i18n key for this talent (set in Node) so its row follows the
        // selected language, not the language the talent was defined in
        public string Key;
        public readonly Mod[] Mods;
        /// <summary>
        /// With no key set, the key passed is null and the literal name is used.
        /// </summary>
        public string Shown { get { return L.Id(Key == null ? null : Key + ".name", Name); } }
        public string Told { get { return L.Id(Key == null ? null : Key + ".extra", Extra); } }
        public Option(string name, string extra, params Mod[] mods)
        {
            Name = name;
            Extra = extra;
            Mods = mods;
        }
    }

    static Mod M(Stat stat, float value) { return new Mod(stat, value); }
    /// <summary>
    /// Factors are stored as their excess over one: 1.5 becomes +0.5 and 0.5 becomes -0.5.
    /// </summary>
    static Mod X(Stat stat, float times) { return new Mod(stat, times - 1f, true); }
    static Mod XO(Stat stat, float times, Subject over) { return new Mod(stat, times - 1f, true) { Overs = new Subject[] { over } }; }
    static Mod C(Stat stat, float value, Condition when) { return Mod.When(stat, value, when); }
    /// <summary>
    /// The same factor-to-excess rule as X, applied only while the condition holds.
    /// </summary>
    static Mod CX(Stat stat, float times, Condition when) { Mod m = Mod.When(stat, times - 1f, when); m.Form = Form.More; return m; }
    static Option Op(string name, string extra, params Mod[] mods) { return new Option(name, extra, mods); }

    public class Node
    {
        public readonly string Id;
        public readonly string Name;
        public readonly Option A;
        public readonly Option B;
        public Node(string id, string name, Option a, Option b)
        {
            Id = id; Name = name; A = a; B = b;
            // Keys are set when the node is built, so the same Option shared between two nodes
            // would keep the later key.
            if (a != null) a.Key = "prof." + id + ".a";
            if (b != null) b.Key = "prof." + id + ".b";
        }
        public Option this[int pick] { get { return pick == 1 ? B : A; } }

        // the node's own name in the language selected right in the tree
        public string Shown { get { return L.Id("prof." + Id + ".name", Name); } }
    }

    static Node N(string id, string name, Option a, Option b) { return new Node(id, name, a, b); }

    // A trade's deed: what opens one of its nodes.
    public class Deed
    {
        public readonly string Key;   // the progress key
        public readonly string Title;
        public readonly string Hint;
        public Deed(string key, string title, string hint)
        {
            Key = key; Title = title; Hint = hint;
        }
        public string Shown { get { return L.Id(Key + ".name", Title); } }
        public string Told { get { return L.Id(Key + ".hint", Hint); } }
    }

    // A trade: its nodes and the deeds that open them, in order.
    public class Trade
    {
        public readonly string Id;
        public readonly string Name;
        public readonly string Art;      // which hand-painted trade art is the backdrop (none = plain)
        public readonly Node[] Nodes;
        public readonly Deed[] Deeds;
        public Trade(string id, string name, string art, Node[] nodes, Deed[] deeds)
        {
            Id = id; Name = name; Art = art; Nodes = nodes;
            Deeds = deeds;
        }

        public string Shown { get { return L.Id("prof." + Id + ".name", Name); } }
    }

    // One ring: a right and a left trade (either may be missing).
    public class Def
    {
        public readonly string Id;
        public readonly string Name;
        public readonly Trade Right;
        public readonly Trade Left;
        public Def(string id, string name, Trade right, Trade left)
        {
            Id = id; Name = name; Right = right; Left = left;
        }
        public string Shown { get { return L.Id("prof.ring." + Id + ".name", Name); } }
        public bool HasArt { get { return Right != null || Left != null; } }

        // node 0..7 around the ring: the right trade's four, then the left's
        public Trade TradeAt(int index) { return index >= 4 ? Left : Right; }
        /// <summary>
        /// Index 0..3 reads the right trade and 4..7 the left; a ring missing that side throws a
        /// null reference.
        /// </summary>
        public Node NodeAt(int index) { return index >= 4 ? Left.Nodes[index - 4] : Right.Nodes[index]; }

        public IEnumerable<Trade> Trades
        {
            get
            {
                if (Right != null) yield return Right;
                if (Left != null) yield return Left;
            }
        }
    }

    static Trade T(string id, string name, string art, params Node[] nodes)
    {
        return new Trade(id, name, art, nodes, DeedsOf(id, name));
    }

    // the trade's first four deeds, padded with blank ones where it has fewer
    static Deed[] DeedsOf(string tradeId, string name)
    {
        // Deed rules beyond the fourth are ignored, so each trade keeps exactly TradeNodes deeds.
        Deed[] own = Deeds.Of(tradeId).Take(TradeNodes)
            .Select(r => D(r.Key, r.Title, r.Hint)).ToArray();
        if (own.Length == TradeNodes) return own;
        // Blank deeds are numbered from own.Length + 1: a trade with one real deed gets blanks 2,
        // 3 and 4.
        return own.Concat(Enumerable.Range(own.Length + 1, TradeNodes - own.Length)
            .Select(i => D(string.Format("deed.{0}.blank{1}", tradeId, i),
                string.Format("{0}: deed {1}", name, i), "No condition set yet"))).ToArray();
    }

    static Deed D(string key, string title, string hint) { return new Deed(key, title, hint); }

    static readonly Trade Miner = T("miner", "Miner", "miner",
        N("mn1", "Pickaxe", Op("Light swing", null, X(Stat.PickaxeStaminaPct, .5f)), Op("Pick rhythm", null, X(Stat.Spd_Pickaxes, 1.5f))),
        N("mn2", "Sack", Op("Ore sack", null, M(Stat.CellsStone, 1f)), Op("Shoulder", null, M(Stat.OreWeightPct, -0.5f))),
        N("mn3", "Sinew", Op("Cave-in", null, M(Stat.MineAreaDamagePct, .35f)), Op("Iron Sense", null, M(Stat.OreSense, 1f))),
        N("mn4", "Master", Op("Clean split", null, M(Stat.OreTierOneHit, 1f)), Op("Rich rock", null, M(Stat.OreDropChance, .1f)))
    );

    static readonly Trade Woodcutter = T("woodcutter", "Lumberjack", "woodcutter",
        N("wc1", "Swing", Op("Rhythm", null, X(Stat.WoodcuttingSpeedPct, 1.5f)), Op("Heavy axe", null, XO(Stat.DamagePct, 1.5f, Subject.VsTree))),
        N("wc2", "Firewood Bundle",
            Op("Firewood Bundle", "Already open from the tree - it becomes twice as deep.", M(Stat.CellsWood, 1f)),
            Op("Timberfall", "The grove falls in a wave: the log hits whatever it lands on.", M(Stat.TreeFallDamagePct, 1.5f))),
        N("wc3", "Splinters", Op("Seed in the chips", null, M(Stat.WildSeedChance, .1f)), Op("Extra log", null, M(Stat.WoodDropChance, .1f))),
        N("wc4", "Master", Op("Clean trunk", null, M(Stat.TreeTierOneHit, 1f)), Op("Clear-cutting", null, M(Stat.ChopAreaDamagePct, .35f)))
    );

    static readonly Trade Hunter = T("hunter", "Hunter", "hunter",
        N("ht1", "Track", Op("Quiet Step", null, M(Stat.NoisePct, -.3f)), Op("Pathfinder", null, M(Stat.HuntTracks, 1f))),
        N("ht2", "Shot", Op("Fallen arrows", "An arrow you paid for has a chance to stay lying where it hit.", M(Stat.ArrowRecoverChance, .35f)), Op("On the Trail", null, C(Stat.MoveSpeedPct, .18f, Condition.OnTrail))),
        N("ht3", "Bag and Quiver", Op("Game bag", null, M(Stat.CellsGame, 1f)), Op("Full Quiver", null, M(Stat.CellsArrows, 1f))),
        N("ht4", "Master", Op("Draw", null, M(Stat.DrawSpeedPct, .15f)), Op("Provider", null, M(Stat.HunterDropChance, .25f)))
    );

    static readonly Trade Pathfinder = T("pathfinder", "Wayfarer", "pathfinder",
        N("pf1", "Caution", Op("Soft landing", null, M(Stat.FallDamagePct, -.25f)), Op("Far sight", null, M(Stat.ExploreRadiusPct, .4f))),
        N("pf2", "Road", Op("Light Step", null, M(Stat.TrailStride, 1f)), Op("Sleep by the Fire", null, M(Stat.SleepByFire, 1f))),
        N("pf3", "Keen Eye", Op("Shared Map", null, M(Stat.MapExchange, 1f)), Op("Rune sight", null, M(Stat.RuneSight, 1f))),
        N("pf4", "Master", Op("Warm Campfire", null, M(Stat.FireComfortFlat, 5f)), Op("Second wind", null, X(Stat.RunStaminaPct, .8f)))
    );

    static readonly Trade Farmer = T("farmer", "Farmer", "farmer",
        N("fm1", "Plot", Op("Close sowing", null, M(Stat.PlantCrowding, 1f)), Op("Handful of seed", null, M(Stat.MassPlant, 1f))),
        N("fm2", "Harvest", Op("Extra root", null, M(Stat.CropYieldChance, .12f)), Op("Wild sowing", null, M(Stat.SowWild, 1f))),
        N("fm3", "Ground", Op("Quick growth", null, X(Stat.GrowSpeedPct, 1.2f)), Op("Any Soil", null, M(Stat.PlantAnyBiome, 1f))),
        N("fm4", "Master", Op("Basket", null, M(Stat.CellsHarvest, 1f)), Op("Light Hoe", null, X(Stat.CultivatorStaminaPct, .5f)))
    );

    static readonly Trade Sailor = T("sailor", "Seafarer", "sailor",
        N("sl1", "Sail", Op("Fair wind", null, M(Stat.SailSpeedPct, .15f)), Op("Steady Hand", null, M(Stat.SailControlPct, .25f))),
        N("sl2", "Shipyard", Op("Mending at Sea", null, M(Stat.ShipRepairAnywhere, 1f)), Op("Breaking on the Beach", null, M(Stat.ShipRemoveAnywhere, 1f))),
        N("sl3", "Deck", Op("Tailwind", null, M(Stat.SmallTailwindChance, .1f)), Op("Boarding", null, CX(Stat.DamagePct, 1.35f, Condition.OnShip))),
        N("sl4", "Master", Op("Navigator", null, X(Stat.ShipDamageTakenPct, .5f)), Op("Anchor", null, M(Stat.ShipAnchor, 1f)))
    );

    static readonly Trade Cook = T("cook", "Cook", "cook",
        N("ck1", "Hearth", Op("Strong stomach", null, M(Stat.RawFoodSafe, 1f)), Op("Cook's Eye", null, M(Stat.NoOvercook, 1f))),
        N("ck2", "Table", Op("Extra Portion", null, M(Stat.FoodExtraChance, .1f)), Op("Cook", null, M(Stat.FoodCraftPct, .2f))),
        N("ck3", "Billet", Op("Cellar", null, M(Stat.FoodCraftNoDecay, 1f)), Op("Quick cooking", null, M(Stat.CookSpeedPct, .25f))),
        N("ck4", "Master", Op("Hearty", null, M(Stat.FoodCraftPct, .35f)), Op("Long table", null, M(Stat.FoodCraftDurationPct, .35f)))
    );

    static readonly Trade Forager = T("forager", "Forager", "forager",
        N("fg1", "Clearing", Op("Quick Regrowth", null, X(Stat.PlantWild, 3f)), Op("Armful", null, M(Stat.MassPickupRadius, 4f))),
        N("fg2", "Handful", Op("Extra handful", null, M(Stat.ExtraPickupChance, .1f), M(Stat.ExtraHarvestChance, .1f)), Op("Scent", null, M(Stat.ForageSense, 1f))),
        N("fg3", "Bag", Op("Light Basket", null, C(Stat.MoveSpeedPct, .12f, Condition.Gathered)), Op("Big Bag", null, M(Stat.InventorySlotsFlat, 8f))),
        N("fg4", "Master", Op("Back creel", null, M(Stat.ForageWeightless, 1f)), Op("Punnet", null, M(Stat.CellsForage, 1f)))
    );

    static readonly Trade Fisher = T("fisher", "Angler", "fisher",
        N("fs1", "Tackle", Op("Sure Bite", null, M(Stat.FishBiteChance, .25f)), Op("Light Tackle", null, M(Stat.FishStaminaPct, -.3f))),
        N("fs2", "Catch", Op("Extra Fish", null, M(Stat.ExtraFishChance, .12f)), Op("Seabed Finds", null, M(Stat.FishTreasureChance, .15f))),
        N("fs3", "Fish Keepnet", Op("Rested Angler", null, M(Stat.RestedFishPerStack, .001f)), Op("Cold Water", null, M(Stat.ColdResistPct, .15f))),
        N("fs4", "Master", Op("Angler's Luck", null, M(Stat.ExtraFishChance, .25f)), Op("No-Wait Bite", null, M(Stat.FishBiteChance, .5f)))
    );

    static readonly Trade Builder = T("builder", "Builder", "builder",
        N("bd1", "Seam", Op("Solid Masonry", null, M(Stat.BuildDurabilityPct, .3f)), Op("Long Arm", null, M(Stat.BuildRangeFlat, 2f))),
        N("bd2", "Roofing", Op("Under Open Sky", null, M(Stat.CraftNoRoof, 1f)), Op("Floor as Roof", null, M(Stat.FloorAsRoof, 1f))),
        N("bd3", "Workbench", Op("Far workbench", "Your own workbench lets you build twice as far.", M(Stat.StationRangePct, 1f)), Op("Discount", null, M(Stat.BuildCostReductionPct, .25f))),
        N("bd4", "Master", Op("Area Repair", null, M(Stat.MassRepair, 1f)), Op("Dry Roof", null, M(Stat.BuildRainReductionPct, .5f)))
    );

    static readonly Trade Beekeeper = T("beekeeper", "Beekeeper", "beekeeper",
        N("bk1", "Hive", Op("New Queen", null, M(Stat.BeeQueenChance, .15f)), Op("Fast Bees", null, M(Stat.HiveSpeedPct, .25f))),
        N("bk2", "Apiary", Op("Bees at Home", null, M(Stat.BeeComfortPct, .03f)), Op("Sweet Honey", null, M(Stat.MeadPowerPct, .25f), M(Stat.OilPowerPct, .25f))),
        N("bk3", "Mead", Op("Rested Beekeeper", null, M(Stat.RestedHoneyPerStack, .003f)), Op("Lasting Honey", null, M(Stat.MeadKeepPct, .25f), M(Stat.OilKeepPct, .25f))),
        N("bk4", "Master", Op("Generous Hive", null, M(Stat.HoneyYieldPct, .08f)), Op("Extra Oil", null, M(Stat.OilExtraChance, .12f)))
    );

    static readonly Trade Herder = T("herder", "Herder", "herder",
        N("hd1", "Taming", Op("Gentle hand", null, M(Stat.TamingSpeedPct, .3f)), Op("Well-Fed Herd", null, M(Stat.FeedDurationPct, .3f))),
        N("hd2", "Offspring", Op("Fecundity", null, M(Stat.BreedChancePct, .2f)), Op("Harness", null, M(Stat.CartPullPct, .25f))),
        N("hd3", "Pack", Op("War Beast", null, M(Stat.TamedDamagePct, .2f)), Op("Butcher", null, M(Stat.HunterDropChance, .1f))),
        N("hd4", "Master", Op("Big Herd", null, M(Stat.BreedChancePct, .4f)), Op("Leader", null, M(Stat.TamedDamagePct, .4f)))
    );

    // The rings, each a pair of trades (a side may be empty).
    public static readonly List<Def> All = new List<Def>
    {
        // stone and wood: the mine and the woodcutter's camp
        new Def("stone", "Stone and Wood", Miner, Woodcutter),
        new Def("wildfield", "Beast and Field", Hunter, Farmer),
        new Def("wild", "Trail and Hearth", Pathfinder, Cook),
        new Def("craft", "Cauldron and Basket", null, Forager),
        new Def("sea", "Sea", Sailor, Fisher),
        // the forge stands alone on its anvil
        new Def("forge", "Hammer and Anvil", Builder, null),
        new Def("hive", "Hive and Pen", Beekeeper, Herder),
    };

    public static Trade FindTrade(string id)
    {
        return All.SelectMany(d => d.Trades).FirstOrDefault(t => t.Id == id);
    }

    public static Def DefOf(Trade trade)
    {
        return All.FirstOrDefault(d => d.Right == trade || d.Left == trade);
    }

    public static Def Find(string id)
    {
        return All.FirstOrDefault(d => d.Id == id);
    }

    // Node faces are cached per node so their text is refreshed in place.
    static readonly Dictionary<string, CachedFace> faces = new Dictionary<string, CachedFace>();

    public static PassiveTree.Node Face(Trade trade, Node node)
    {
        string key = trade.Id + "/" + node.Id;
        CachedFace n;
        if (faces.TryGetValue(key, out n))
        {
            // Cached faces only get their gate text refreshed; name and options stay as first
            // built.
            n.N.Extra = Gate(trade, node);
            return n.N;
        }
        PassiveTree.Node face = new PassiveTree.Node
        {
            Id = "prof:" + key,
            Name = trade.Name + " · " + node.Name,
            Size = NodeSize.Mastery, // card art - reads like the other talent rows
            Branch = Branch.Core,
            Extra = Gate(trade, node),
            Options = new List<NodeOption>
            {
                new NodeOption { Name = node.A.Name, Extra = node.A.Extra, Mods = node.A.Mods.ToList() },
                new NodeOption { Name = node.B.Name, Extra = node.B.Extra, Mods = node.B.Mods.ToList() }
            }
        };
        // Faces are keyed "trade/node" while deed faces use "trade#index", so the two kinds never
        // collide in the shared cache.
        faces[key] = new CachedFace { N = face };
        return face;
    }

    // the face's text, kept current while you hold it: what this node wants
    // next, or what it says now that its talent is out
    public static string Gate(Trade trade, Node node)
    {
        Progress p = Progress.Current;
        var nodes = trade.Nodes;
        int at = Array.IndexOf(nodes, node);
        // A node not found in this trade's list gets no text.
        if (at < 0) return null; // not this trade's talent
        int owed = Points(p, trade.Id);
        // A taken node is reported before any lock state, whatever its deed progress.
        if (Taken(p, trade.Id).ContainsKey(node.Id)) return L.Id("ui.prof.node-taken-right-click-removes", "Node taken. Right-click removes the talent and refunds the point.");
        int open = Opened(p, trade.Id);
        // Nodes below the earned count are open and only wait for a point to spend.
        if (at < open)
        {
            int spare = Free(p, trade.Id);
            return spare > 0 ? string.Format(L.Id("ui.prof.a-point-is-ready-pick", "A point is ready: pick an option. Free trade points: {0}"), spare) : L.Id("ui.prof.no-trade-points-left-right", "No trade points left: right-click another node to refund a point.");
        }
        Deed deed = at < trade.Deeds.Length ? trade.Deeds[at] : null;
        if (at < owed) return L.Id("ui.prof.deed-done-break-the-lock", "Deed done. Break the lock to open the node.") + (deed == null ? "" : "\n" + deed.Shown);
        string head = string.Format(L.Id("ui.prof.opens-with-deed-of", "Opens with deed {0} of {1}"), at + 1, TradeNodes);
        if (deed == null) return head;
        // The rule is looked up by the node's position, matching the deed order used in DeedsOf.
        Deeds.Rule rule = Deeds.Of(trade.Id).ElementAtOrDefault(at);
        string bar = rule != null && Player.m_localPlayer != null
            ? "\n" + Deeds.Bars(Player.m_localPlayer, rule, DeedGold, DeedDim) : "";
        return head + ": " + deed.Shown + ".\n" + deed.Told + bar;
    }

    // the deed bar's gold and its dark edge
    const string DeedGold = "#C79A4BFF", DeedDim = "#2A2723FF";

    /// <summary>
    /// Layout versions per trade; raising a number clears that trade's picks once on the next
    /// migration. Trades not listed are never migrated.
    /// </summary>
    static readonly Dictionary<string, int> Layout = new Dictionary<string, int> {
        { "hunter", 2 }, { "pathfinder", 2 }, { "sailor", 2 }, { "cook", 2 },
        { "forager", 3 }, { "fisher", 2 }, { "builder", 2 }, { "beekeeper", 2 }, { "miner", 2 } };

    // a deed point's own face: the deed it is waiting for and how far
    // you are toward it, so the justification sits by the point it unlocks
    public static PassiveTree.Node DeedFace(Trade trade, int index, int points)
    {
        // The index is zero-based here; shown texts use index + 1.
        string key = trade.Id + "#" + index;
        CachedFace n;
        if (faces.TryGetValue(key, out n))
        {
            n.N.Extra = DeedText(trade, index, points);
            return n.N;
        }
        PassiveTree.Node face = new PassiveTree.Node
        {
            Id = "prof:" + key,
            Name = index < trade.Deeds.Length ? trade.Deeds[index].Title
                : trade.Name + " · " + string.Format(L.Id("ui.prof.point", "point {0}"), index + 1),
            Size = NodeSize.Notable,
            Branch = Branch.Core,
            Extra = DeedText(trade, index, points)
        };
        faces[key] = new CachedFace { N = face };
        return face;
    }

    static string DeedText(Trade trade, int index, int points)
    {
        Deed deed = index < trade.Deeds.Length ? trade.Deeds[index] : null;
        Deeds.Rule rule = Deeds.Of(trade.Id).ElementAtOrDefault(index);
        Player player = Player.m_localPlayer;
        // a deed can be done on paper while its earlier one is still out: it
        // opens when that one is done, so show both truths honestly
        bool ready = rule != null && player != null && Deeds.RoadDone(player, rule);
        string stage = index < points ? L.Id("ui.prof.deed-done-point-earned", "Deed done - point earned")
            : ready ? L.Id("ui.prof.deed-done-the-point-comes", "Deed done - the point comes after the earlier deeds")
            : string.Format(L.Id("ui.prof.opens-node", "Opens node {0}"), index + 1);
        if (deed == null) return stage;
        string text = deed.Told + "\n" + stage;
        // Progress bars only show for deeds that have not yet earned their point.
        if (index >= points && rule != null && player != null)
            text += "\n" + Deeds.Bars(player, rule, DeedGold, DeedDim);
        return text;
    }

    public static bool Parse(string faceId, out Trade trade, out Node node)
    {
        trade = null; node = null;
        if (string.IsNullOrEmpty(faceId) || !faceId.StartsWith("prof:")) return false;
        // Five is the length of "prof:".
        string rest = faceId.Substring(5);
        int slash = rest.IndexOf('/');
        // A slash at position 0 means an empty trade id, which is rejected as well.
        if (slash <= 0) return false;
        trade = FindTrade(rest.Substring(0, slash));
        if (trade == null) return false;
        string nodeId = rest.Substring(slash + 1);
        node = trade.Nodes.FirstOrDefault(n => n.Id == nodeId);
        return node != null;
    }

    // ---- storage (player custom data keys) ----

    const string Key = "pt.prof.";

    // which option was taken: 0 = the first pick, 1 = the other; -1 = none
    public static int PickOf(Progress p, Trade trade, Node node)
    {
        int pick;
        return trade != null && node != null && Taken(p, trade.Id).TryGetValue(node.Id, out pick) ? pick : -1;
    }

    // trade points earned and not yet put on a talent
    public static int Free(Progress p, string trade)
    {
        return TotalHalves(p, trade) - Bits(p, trade).Values.Sum(b => (b & 1) + ((b >> 1) & 1));
    }

    // the stored point count, capped at 4
    internal static int Stored(Progress p, string trade)
    {
        string raw;
        int v;
        if (p == null || p.Owner == null || p.Owner.m_customData == null
            || !p.Owner.m_customData.TryGetValue(Key + trade + ".points", out raw) || !int.TryParse(raw, out v)) return 0;
        // Stored counts are clamped to 0..4 whatever the save holds, so a corrupt or hand-edited
        // value stays in range.
        return Mathf.Clamp(v, 0, 4);
    }

    // What a node's deed has earned: its own progress, but only once every
    // earlier deed has some; nodes below the stored count earn at least one.
    public static int Halves(Progress p, string trade, int index)
    {
        Trade t = FindTrade(trade);
        if (t == null || index < 0 || index >= t.Nodes.Length) return 0;
        // Nodes below the stored point count earn at least one, which keeps picks bought under a
        // stored count from being orphaned when live deed progress reads lower.
        if (index < Stored(p, trade)) return Mathf.Max(Own(p, trade, index), 1);
        // Any earlier deed with no progress blocks this node entirely, so nodes open strictly in
        // order: with deeds at 1, 0, 2 the third node earns 0.
        for (int i = 0; i < index; i++) if (Own(p, trade, i) == 0) return 0;
        return Own(p, trade, index);
    }

    static int Own(Progress p, string trade, int index)
    {
        Player who = p?.Owner;
        Deeds.Rule rule = Deeds.Of(trade).ElementAtOrDefault(index);
        return rule == null || who is null ? 0 : Deeds.Halves(who, rule);
    }

    public static int TotalHalves(Progress p, string trade)
    {
        Trade t = FindTrade(trade);
        if (t == null) return 0;
        int n = 0;
        for (int i = 0; i < t.Nodes.Length; i++) n += Halves(p, trade, i);
        return n;
    }

    // trade-option points earned so far: how many of the trade's deeds are
    // done, counted in order (never more than 4), but never fewer than the
    // stored count - that covers a slot picked clean in one go.
    public static int Points(Progress p, string trade)
    {
        Trade t = FindTrade(trade);
        if (t == null) return Stored(p, trade);
        int n = 0;
        for (int i = 0; i < t.Nodes.Length; i++)
        {
            if (Halves(p, trade, i) <= 0) break;
            n++;
        }
        // The stored count is a floor, so points once earned are never lost when deed progress
        // reads lower later.
        return Mathf.Max(n, Stored(p, trade));
    }

    public static void SetPoints(Progress p, string trade, int value)
    {
        if (p == null || p.Owner == null || p.Owner.m_customData == null) return;
        // Writes are clamped to the same 0..4 range that reads use.
        p.Owner.m_customData[Key + trade + ".points"] = Mathf.Clamp(value, 0, 4).ToString();
    }

    // the stored count of opened points, capped at the points earned
    public static int Sealed_(Progress p, string trade)
    {
        string raw;
        int v;
        if (p == null || p.Owner == null || p.Owner.m_customData == null
            || !p.Owner.m_customData.TryGetValue(Key + trade + ".open", out raw) || !int.TryParse(raw, out v)) return 0;
        // The stored open count is clamped to the current points, so a stale higher value never
        // exceeds what is earned.
        return Mathf.Clamp(v, 0, Points(p, trade));
    }

    // points of a trade whose choice lies open: every earned point
    public static int Opened(Progress p, string trade)
    {
        // Every earned point counts as opened, which leaves Waiting always zero and Unseal always
        // returning false.
        return Points(p, trade);
    }

    public static int Waiting(Progress p, string trade)  // still waiting to be opened
    {
        return Points(p, trade) - Opened(p, trade);
    }

    // Opens a point of a trade.
    public static bool Unseal(Progress p, string trade)
    {
        if (p == null || p.Owner == null || p.Owner.m_customData == null) return false;
        if (Waiting(p, trade) <= 0) return false;
        // The new open count is one above Opened, which reads from points, not from the stored
        // ".open" value.
        p.Owner.m_customData[Key + trade + ".open"] = (Opened(p, trade) + 1).ToString();
        return true;
    }

    // The one line the toast shows when you have trade calls: which
    // trade has a deed done (and can be decided), and which has a point
    // free to be decided now.
    public static string Calling(Progress p)
    {
        var parts = new List<string>();
        foreach (Def tree in All)
        {
            foreach (Trade trade in tree.Trades)
            {
                int waiting = Waiting(p, trade.Id), spare = Free(p, trade.Id);
                // A waiting deed is listed instead of a free point, so each trade adds at most one
                // entry.
                if (waiting > 0) parts.Add(string.Format(L.Id("ui.prof.a-deed-is-done", "{0}: a deed is done"), trade.Shown));
                else if (spare > 0) parts.Add(string.Format(L.Id("ui.prof.a-trade-point-is-free", "{0}: a trade point is free"), trade.Shown));
            }
        }
        // With no calls the result is empty, which callers can test to skip the toast.
        return parts.Count == 0 ? "" : string.Join(", ", parts.ToArray()) + ". " + L.Id("ui.prof.trade-badges-are-at-the", "Trade badges are at the bottom.");
    }

    // Trade calls across every trade (a done deed or a free point), so the
    // reminder keeps nagging until each point has found its node.
    public static int Pending(Progress p)
    {
        int n = 0;
        foreach (Def tree in All)
            foreach (Trade trade in tree.Trades)
                n += Waiting(p, trade.Id) + Free(p, trade.Id);
        return n;
    }

    // Per node, two bits: pick 0 taken = bit 0, pick 1 taken = bit 1. The older
    // ".nodes" save held one pick per node and is read when ".picks" is missing.
    public static Dictionary<string, int> Bits(Progress p, string trade)
    {
        var bits = new Dictionary<string, int>();
        var data = p?.Owner?.m_customData;
        if (data == null) return bits;
        bool pick;
        string raw;
        pick = data.TryGetValue(Key + trade + ".picks", out raw);
        // A ".picks" value with no colon cannot hold a "node:bits" pair, so the legacy ".nodes"
        // key is read instead.
        if (pick && !string.IsNullOrEmpty(raw) && raw.IndexOf(':') < 0) pick = false;
        if (!pick && !data.TryGetValue(Key + trade + ".nodes", out raw)) return bits;
        if (string.IsNullOrEmpty(raw)) return bits;
        foreach (string part in raw.Split(','))
        {
            string[] kv = part.Split(':');
            int b;
            if (kv.Length != 2 || !int.TryParse(kv[1], out b)) continue;
            // A ".picks" value keeps only bits 0 and 1; a legacy ".nodes" value of 1 maps to pick
            // 1 (bit 1) and any other number to pick 0 (bit 0), so old saves always read as one
            // talent per node.
            int keep = pick ? (b & 3) : (b == 1 ? 2 : 1);
            if (keep != 0) bits[kv[0]] = keep;
        }
        return bits;
    }

    // ---- migrating ----

    // Move every trade onto the current node layout. Runs before the tree draws and before its choices are read, so every screen sees the current tree.
    public static void MigrateLayouts(Progress p)
    {
        var data = p?.Owner?.m_customData;
        if (data == null) return;
        var changed = new List<string>();
        foreach (var layout in Layout)
        {
            string key = Key + layout.Key + ".layout", raw;
            int have;
            // A missing or unreadable layout stamp counts as layout 1, so every listed trade at
            // version 2 or more migrates once on first load.
            if ((data.TryGetValue(key, out raw) && int.TryParse(raw, out have) ? have : 1) < layout.Value)
            {
                // Choices mean nodes, so while the node set is changing they would point at nodes that no longer exist: clear them and refund the points to spend again.
                if (Bits(p, layout.Key).Count > 0)
                {
                    // Clearing the bits refunds every point of the trade, since Free derives spare
                    // points from stored picks.
                    SaveBits(p, layout.Key, new Dictionary<string, int>());
                    var trade = FindTrade(layout.Key);
                    if (trade != null) changed.Add(trade.Shown);
                }
                // The stamp is written even when no picks were cleared, so the migration runs only
                // once per trade and version.
                data[key] = layout.Value.ToString();
            }
        }
        // The message only names trades whose picks were actually cleared.
        if (changed.Count == 0) return;
        string msg = string.Format(L.Id("ui.prof.trade-talents-updated-points-refunded", "Trade talents updated: {0}. Points refunded - choose again."), string.Join(", ", changed.ToArray()));
        Plugin.Log?.LogInfo(msg);
        p.Owner.Message(MessageHud.MessageType.Center, msg);
    }

    public static bool Has(Progress p, Trade trade, Node node, int k)
    {
        int b;
        return trade != null && node != null && Bits(p, trade.Id).TryGetValue(node.Id, out b) && (b & (1 << k)) != 0;
    }

    public static Dictionary<string, int> Taken(Progress p, string trade)
    {
        // Maps a node's bits to a single pick: bit 0 set gives 0, only bit 1 set gives 1, so a
        // node holding both talents reports pick 0.
        return Bits(p, trade).ToDictionary(kv => kv.Key, kv => (kv.Value & 1) == 0 ? 1 : 0);
    }

    // Take one talent of a node, free, no branching rule - but at most what the
    // node's deed has earned.
    public static bool Choose(Progress p, string tradeId, string nodeId, int pick)
    {
        Trade trade = FindTrade(tradeId);
        int index = trade == null ? -1 : Array.FindIndex(trade.Nodes, n => n.Id == nodeId);
        if (index < 0) return false;
        int k = pick == 1 ? 1 : 0, bit = 1 << k;
        // Disabled talents are refused before the bits are read, so they can never be bought.
        if (DisabledTalents.Talent(tradeId, nodeId, k)) return false;
        var bits = Bits(p, tradeId);
        int cur;
        cur = bits.TryGetValue(nodeId, out cur) ? cur : 0;
        // taking a talent you have bought is a no-op
        if ((cur & bit) != 0) return true;
        int taken = (cur & 1) + ((cur >> 1) & 1);
        int earned = Halves(p, tradeId, index);
        // A node's talents are capped by the halves its deed has earned, so a second talent on the
        // same node needs the deed at a later stage.
        if (taken < earned) cur |= bit; else return false;
        bits[nodeId] = cur;
        SaveBits(p, tradeId, bits);
        p?.RecomputeStats();
        return true;
    }

    public static void Drop(Progress p, string tradeId, string nodeId, int pick = -1)
    {
        var bits = Bits(p, tradeId);
        int cur;
        // Dropping a node with no stored bits does nothing and leaves stats untouched.
        if (!bits.TryGetValue(nodeId, out cur)) return;
        // A negative pick clears the whole node; pick 1 clears bit 1 and any other pick clears bit
        // 0.
        cur = pick < 0 ? 0 : cur & ~(1 << (pick == 1 ? 1 : 0));
        if (cur == 0) bits.Remove(nodeId); else bits[nodeId] = cur;
        SaveBits(p, tradeId, bits);
        // Removing a node refunds its point - refresh the stats so the freed
        // point appears without a log-out.
        p?.RecomputeStats();
    }

    public static void SaveBits(Progress p, string trade, Dictionary<string, int> bits)
    {
        var data = p?.Owner?.m_customData;
        if (data == null) return;
        // Zero-valued entries are left out of both keys so an emptied node does not linger in the
        // save.
        data[Key + trade + ".picks"] = string.Join(",", bits.Where(kv => kv.Value != 0).Select(kv => kv.Key + ":" + kv.Value));
        // legacy one-char save: which pick each node's talents were bought for
        data[Key + trade + ".nodes"] = string.Join(",", bits.Where(kv => kv.Value != 0).Select(kv => kv.Key + ":" + ((kv.Value & 1) == 0 ? 1 : 0)));
    }

    public static IEnumerable<Mod> Mods(Progress p)
    {
        if (p == null) yield break;
        foreach (Def tree in All)
        foreach (Trade trade in tree.Trades)
        {
            var bits = Bits(p, trade.Id);
            foreach (var node in trade.Nodes)
            {
                int b;
                if (!bits.TryGetValue(node.Id, out b)) continue;
                for (int k = 0; k < 2; k++)
                {
                    // Disabled talents stay in the save but add no mods, so enabling them again
                    // restores them without a new purchase.
                    if ((b & (1 << k)) == 0 || DisabledTalents.Talent(trade.Id, node.Id, k)) continue;
                    // The indexer maps k = 1 to B and anything else to A, matching bit 1 and bit
                    // 0.
                    foreach (Mod m in node[k].Mods) yield return m;
                }
            }
        }
    }

    class CachedFace
    {
        public PassiveTree.Node N;
    }
}
