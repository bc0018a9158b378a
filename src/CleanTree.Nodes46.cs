/*
 * Registers one batch of passive-tree nodes by calling Tree.AddNode for each, then setting display
 * and choice data on the Node it returns. The nodes form clusters: on the Wind branch there are
 * unnamed placeholders, trinket duration, frost damage and jumping; on Core there are two travel
 * nodes that offer an attribute choice; on Eitr there are minion, adrenaline and rune-shield
 * clusters. Each node is fully configured right after it is created. Each local holds its node
 * only until its properties are set and is not read afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// Runs top to bottom with no branching. Each AddNode call passes an id string, a display name,
    /// a NodeSize, a Branch, a Vector2 position and a mod collection. That collection is an empty
    /// tuple array, a tuple array or a List&lt;Mod&gt;.
    /// </summary>
    private static void Nodes46()
    {
        // The first four nodes pass id-like strings as their names and carry no mods through
        // System.Array.Empty. Extra, Icon and Category are set to null, so these nodes hold a
        // Wind-branch position but no stats or display category.
        Node n1124 = Tree.AddNode("own11307", "own10891", NodeSize.Small, Branch.Wind, new Vector2(3803f, -1327f), System.Array.Empty<(Stat stat, float val)>());
        n1124.Extra = null;
        n1124.Icon = null;
        n1124.Category = null;

        Node n1125 = Tree.AddNode("own11308", "own10897", NodeSize.Small, Branch.Wind, new Vector2(3782f, -1150f), System.Array.Empty<(Stat stat, float val)>());
        n1125.Extra = null;
        n1125.Icon = null;
        n1125.Category = null;

        Node n1126 = Tree.AddNode("own11309", "own10903", NodeSize.Small, Branch.Wind, new Vector2(3867f, -1193f), System.Array.Empty<(Stat stat, float val)>());
        n1126.Extra = null;
        n1126.Icon = null;
        n1126.Category = null;

        // The only notable among the empty nodes. It sets MasteryNotable but, unlike the later
        // mastery notables here, gets no MasteryId and no Options.
        Node n1127 = Tree.AddNode("own11310", "own10909", NodeSize.Notable, Branch.Wind, new Vector2(3880f, -1279f), System.Array.Empty<(Stat stat, float val)>());
        n1127.Extra = null;
        n1127.Icon = null;
        n1127.Category = null;
        n1127.MasteryNotable = true;

        // Four Lasting Wards nodes repeat the same mod: 0.06 of DurationPct in Form.Inc, limited
        // by Overs to Subject.Trinket. Across the four that is 4 × 0.06 = 0.24.
        Node n1129 = Tree.AddNode("own11311", "Lasting Wards", NodeSize.Small, Branch.Wind, new Vector2(3834f, -800f), new List<Mod>
        {
            new(Stat.DurationPct, 0.06f) {Form = Form.Inc, Overs=new[]{Subject.Trinket}},
        });
        n1129.Extra = null;
        n1129.Icon = "v2:adrenaline";
        n1129.Category = "Adrenaline and Trinkets";
        // In this method Tags is set only here and on n1606. The other three Lasting Wards nodes
        // leave it untouched.
        n1129.Tags = new List<string> { "Долгое действие оберегов" };
        // TopicTerms holds the category name in English and Russian plus subject words such as
        // trinket. The list is repeated verbatim on every node of the cluster, so a change to one
        // should be copied to all four.
        n1129.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };
        Node n1152 = Tree.AddNode("own11312", "Lasting Wards", NodeSize.Small, Branch.Wind, new Vector2(3943f, -830f), new List<Mod>
        {
            new(Stat.DurationPct, 0.06f) {Form = Form.Inc, Overs=new[]{Subject.Trinket}},
        });
        n1152.Extra = null;
        n1152.Icon = "v2:adrenaline";
        n1152.Category = "Adrenaline and Trinkets";
        n1152.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };
        Node n1150 = Tree.AddNode("own11313", "Lasting Wards", NodeSize.Small, Branch.Wind, new Vector2(3861f, -692f), new List<Mod>
        {
            new(Stat.DurationPct, 0.06f) {Form = Form.Inc, Overs=new[]{Subject.Trinket}},
        });
        n1150.Extra = null;
        n1150.Icon = "v2:adrenaline";
        n1150.Category = "Adrenaline and Trinkets";
        n1150.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };
        Node n1151 = Tree.AddNode("own11314", "Lasting Wards", NodeSize.Small, Branch.Wind, new Vector2(3964f, -725f), new List<Mod>
        {
            new(Stat.DurationPct, 0.06f) {Form = Form.Inc, Overs=new[]{Subject.Trinket}},
        });
        n1151.Extra = null;
        n1151.Icon = "v2:adrenaline";
        n1151.Category = "Adrenaline and Trinkets";
        n1151.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };

        // The Frost Damage smalls give 0.06 DamagePct restricted to Subject.Frost with no Form
        // set. They therefore use the Mod default form, unlike the Form.Inc trinket mods above.
        Node n1194 = Tree.AddNode("own11315", "Frost Damage", NodeSize.Small, Branch.Wind, new Vector2(4025f, -632f), new List<Mod>
        {
            new(Stat.DamagePct, 0.06f) { Overs=new[]{Subject.Frost}},
        });
        n1194.Extra = null;
        n1194.Icon = "v2:cold";
        n1194.Category = "Cold and Chill";
        n1194.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "frost" };
        Node n1193 = Tree.AddNode("own11316", "Frost Damage", NodeSize.Small, Branch.Wind, new Vector2(4080f, -715f), new List<Mod>
        {
            new(Stat.DamagePct, 0.06f) { Overs=new[]{Subject.Frost}},
        });
        n1193.Extra = null;
        n1193.Icon = "v2:cold";
        n1193.Category = "Cold and Chill";
        n1193.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "frost" };
        Node n1138 = Tree.AddNode("own11317", "Frost Damage", NodeSize.Small, Branch.Wind, new Vector2(4107f, -573f), new List<Mod>
        {
            new(Stat.DamagePct, 0.06f) { Overs=new[]{Subject.Frost}},
        });
        n1138.Extra = null;
        n1138.Icon = "v2:cold";
        n1138.Category = "Cold and Chill";
        n1138.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "frost" };
        Node n1195 = Tree.AddNode("own11318", "Frost Damage", NodeSize.Small, Branch.Wind, new Vector2(4193f, -743f), new List<Mod>
        {
            new(Stat.DamagePct, 0.06f) { Overs=new[]{Subject.Frost}},
        });
        n1195.Extra = null;
        n1195.Icon = "v2:cold";
        n1195.Category = "Cold and Chill";
        n1195.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "frost" };
        // Blue Twilight gives 0.375, which is 6.25 times a small Frost node's 0.06. The bonus sits
        // behind a gate built by Gate.On(Trigger.Crit, 3f), and the extra TopicTerms entry "on
        // crit" matches that gate.
        Node n1139 = Tree.AddNode("own11319", "Blue Twilight", NodeSize.Notable, Branch.Wind, new Vector2(4130f, -653f), new List<Mod>
        {
            new(Stat.DamagePct, 0.375f) {Gates=new[]{Gate.On(Trigger.Crit, 3f)}, Overs=new[]{Subject.Frost}},
        });
        n1139.Extra = null;
        n1139.Icon = "v2:cold";
        n1139.Category = "Cold and Chill";
        n1139.TopicTerms = new List<string> { "Cold and Chill", "Холод и обморожение", "frost", "on crit" };
        // The Jump smalls use the tuple-array form of AddNode and pass (Stat.JumpPct, 0.04f)
        // directly instead of a Mod. As a result no Form, Gates or Overs can be given to them.
        Node n1196 = Tree.AddNode("own11320", "Jump", NodeSize.Small, Branch.Wind, new Vector2(3944f, -494f), new[]{(Stat.JumpPct, 0.04f)});
        n1196.Extra = null;
        n1196.Icon = "v2:movement";
        n1196.Category = "Jumping";
        n1196.TopicTerms = new List<string> { "Jumping", "Прыжки" };
        Node n1197 = Tree.AddNode("own11321", "Jump", NodeSize.Small, Branch.Wind, new Vector2(3926f, -401f), new[]{(Stat.JumpPct, 0.04f)});
        n1197.Extra = null;
        n1197.Icon = "v2:movement";
        n1197.Category = "Jumping";
        n1197.TopicTerms = new List<string> { "Jumping", "Прыжки" };
        // Last Leap gives 0.2 JumpPct, five times a small Jump node. It is gated by
        // Condition.LowStamina with 0f as the gate value.
        Node n1202 = Tree.AddNode("own11322", "Last Leap", NodeSize.Notable, Branch.Wind, new Vector2(4038f, -474f), new List<Mod>
        {
            new(Stat.JumpPct, 0.2f) {Gates=new[]{new Gate(Condition.LowStamina, 0f)}},
        });
        n1202.Extra = null;
        n1202.Icon = "v2:movement";
        n1202.Category = "Jumping";
        n1202.TopicTerms = new List<string> { "Jumping", "Прыжки", "at low stamina" };
        // As a mastery notable it gets a MasteryId and an Options list. Each option has its own
        // Id, icon key and Mods.
        n1202.MasteryNotable = true;
        n1202.MasteryId = "cat:pov:newtry-jump";
        // Each of the three options carries one mod of value 1f. Only Wall Rebound sets Form.Flat
        // explicitly; the other two keep the Mod default.
        n1202.Options = new List<NodeOption>
        {
            new NodeOption { Name = "Второй толчок", Id = "o1618", Icon = "v2m:d3", Broken = false, Extra=null,
                Mods = new List<Mod> {
                    new Mod(Stat.DoubleJump, 1f),
                } },
            new NodeOption { Name = "Прыжок из кувырка", Id = "o1619", Icon = "v2m:d2", Broken = false, Extra=null,
                Mods = new List<Mod> {
                    new Mod(Stat.JumpDodgeCarry, 1f),
                } },
            new NodeOption { Name = "Wall Rebound", Id = "o1620", Icon = "v2m:newtry-WallJump", Broken = false, Extra=null,
                Mods = new List<Mod> {
                    new Mod(Stat.WallJump, 1f) {Form=Form.Flat},
                } },
        };
        // This is the third Jump small. With n1196 and n1197, the three smalls total 3 × 0.04 =
        // 0.12 JumpPct around the 0.2 notable.
        Node n1200 = Tree.AddNode("own11323", "Jump", NodeSize.Small, Branch.Wind, new Vector2(4019f, -381f), new[]{(Stat.JumpPct, 0.04f)});
        n1200.Extra = null;
        n1200.Icon = "v2:movement";
        n1200.Category = "Jumping";
        n1200.TopicTerms = new List<string> { "Jumping", "Прыжки" };
        // Two Path travel nodes sit on Branch.Core at x = -594 and x = 594 and pass no stats to
        // AddNode. Whatever they grant comes from the single attribute option chosen from their
        // Options.
        Node n1232 = Tree.AddNode("own11324", "Path", NodeSize.Travel, Branch.Core, new Vector2(-594f, 1563f), System.Array.Empty<(Stat stat, float val)>());
        n1232.Extra = null;
        n1232.Icon = "v2:attribute";
        n1232.Category = "Attributes";
        // Each option adds 5f to a single attribute stat (AttrFinesse, AttrMight or AttrSpirit)
        // with Icon left null. Option Ids differ between the twins: o2385 to o2387 here and o2388
        // to o2390 on n1228.
        n1232.Options = new List<NodeOption>
        {
            new NodeOption { Name = "Dexterity", Id = "o2385", Icon = null, Broken = false, Extra=null,
                Mods = new List<Mod> {
                    new Mod(Stat.AttrFinesse, 5f),
                } },
            new NodeOption { Name = "Strength", Id = "o2386", Icon = null, Broken = false, Extra=null,
                Mods = new List<Mod> {
                    new Mod(Stat.AttrMight, 5f),
                } },
            new NodeOption { Name = "Intelligence", Id = "o2387", Icon = null, Broken = false, Extra=null,
                Mods = new List<Mod> {
                    new Mod(Stat.AttrSpirit, 5f),
                } },
        };
        // Twin of n1232 with x mirrored; its y is 1562 where n1232 has 1563. The three options
        // repeat n1232's stats under new Ids.
        Node n1228 = Tree.AddNode("own11325", "Path", NodeSize.Travel, Branch.Core, new Vector2(594f, 1562f), System.Array.Empty<(Stat stat, float val)>());
        n1228.Extra = null;
        n1228.Icon = "v2:attribute";
        n1228.Category = "Attributes";
        n1228.Options = new List<NodeOption>
        {
            new NodeOption { Name = "Dexterity", Id = "o2388", Icon = null, Broken = false, Extra=null,
                Mods = new List<Mod> {
                    new Mod(Stat.AttrFinesse, 5f),
                } },
            new NodeOption { Name = "Strength", Id = "o2389", Icon = null, Broken = false, Extra=null,
                Mods = new List<Mod> {
                    new Mod(Stat.AttrMight, 5f),
                } },
            new NodeOption { Name = "Intelligence", Id = "o2390", Icon = null, Broken = false, Extra=null,
                Mods = new List<Mod> {
                    new Mod(Stat.AttrSpirit, 5f),
                } },
        };
        // Like the first four nodes, this Eitr small node uses its id as its name and has no mods,
        // icon or category.
        Node n1554 = Tree.AddNode("own11326", "own11326", NodeSize.Small, Branch.Eitr, new Vector2(760f, 1480f), System.Array.Empty<(Stat stat, float val)>());
        n1554.Extra = null;
        n1554.Icon = null;
        n1554.Category = null;
        // Minion ailment resistance is Form.Flat. This notable gives 0.1, which is 2.5 times the
        // 0.04 of the Minion Defence small n1546.
        Node n1553 = Tree.AddNode("own11327", "Tempering of the Summoned", NodeSize.Notable, Branch.Eitr, new Vector2(-519f, 2020f), new List<Mod>
        {
            new(Stat.AilmentResistPct, 0.1f) {Form = Form.Flat, Overs=new[]{Subject.Minion}},
        });
        n1553.Extra = null;
        n1553.Icon = "v2:minions";
        n1553.Category = "Minions";
        n1553.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "for minions", "для приспешников" };
        // DamageTakenPct is negative here: -0.015 in Form.Inc for Subject.Minion. The sign is what
        // makes this node reduce damage taken rather than add to it.
        Node n1552 = Tree.AddNode("own11328", "Minion Defence", NodeSize.Small, Branch.Eitr, new Vector2(-561f, 1929f), new List<Mod>
        {
            new(Stat.DamageTakenPct, -0.015f) {Form = Form.Inc, Overs=new[]{Subject.Minion}},
        });
        n1552.Extra = null;
        n1552.Icon = "v2:minions";
        n1552.Category = "Minions";
        n1552.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "for minions", "для приспешников" };
        // Summoner's Veil uses the same stat and form at -0.0375, 2.5 times a Minion Defence
        // small. It is also a mastery notable with a MasteryId and two options.
        Node n1556 = Tree.AddNode("own11329", "Summoner's Veil", NodeSize.Notable, Branch.Eitr, new Vector2(-640f, 1871f), new List<Mod>
        {
            new(Stat.DamageTakenPct, -0.0375f) {Form = Form.Inc, Overs=new[]{Subject.Minion}},
        });
        n1556.Extra = null;
        n1556.Icon = "v2:minions";
        n1556.Category = "Minions";
        n1556.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "for minions", "для приспешников" };
        n1556.MasteryNotable = true;
        n1556.MasteryId = "cat:pov:newtry-minion-defence";
        // Both options carry a single 1f mod, MinionSharedGuard or MinionLastStand, with no Form
        // given.
        n1556.Options = new List<NodeOption>
        {
            new NodeOption { Name = "Общая руна", Id = "o1940", Icon = "v2m:newtry-MinionSharedGuard", Broken = false, Extra=null,
                Mods = new List<Mod> {
                    new Mod(Stat.MinionSharedGuard, 1f),
                } },
            new NodeOption { Name = "Последнее служение", Id = "o1941", Icon = "v2m:newtry-MinionLastStand", Broken = false, Extra=null,
                Mods = new List<Mod> {
                    new Mod(Stat.MinionLastStand, 1f),
                } },
        };
        // This second -0.015 Minion Defence small, together with n1552, gives 2 × -0.015 = -0.03
        // across the two.
        Node n1550 = Tree.AddNode("own11330", "Minion Defence", NodeSize.Small, Branch.Eitr, new Vector2(-710f, 1830f), new List<Mod>
        {
            new(Stat.DamageTakenPct, -0.015f) {Form = Form.Inc, Overs=new[]{Subject.Minion}},
        });
        n1550.Extra = null;
        n1550.Icon = "v2:minions";
        n1550.Category = "Minions";
        n1550.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "for minions", "для приспешников" };
        // Bone Frame is the only minion node here that targets MaxHealthPct, giving 0.075 in
        // Form.Inc to Subject.Minion.
        Node n1551 = Tree.AddNode("own11331", "Bone Frame", NodeSize.Notable, Branch.Eitr, new Vector2(-794f, 1844f), new List<Mod>
        {
            new(Stat.MaxHealthPct, 0.075f) {Form = Form.Inc, Overs=new[]{Subject.Minion}},
        });
        n1551.Extra = null;
        n1551.Icon = "v2:minions";
        n1551.Category = "Minions";
        n1551.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "for minions", "для приспешников" };
        // Unlike the other Minion Defence smalls, this one gives flat ailment resistance (0.04)
        // instead of reduced damage taken, despite sharing their name.
        Node n1546 = Tree.AddNode("own11332", "Minion Defence", NodeSize.Small, Branch.Eitr, new Vector2(-457f, 2088f), new List<Mod>
        {
            new(Stat.AilmentResistPct, 0.04f) {Form = Form.Flat, Overs=new[]{Subject.Minion}},
        });
        n1546.Extra = null;
        n1546.Icon = "v2:minions";
        n1546.Category = "Minions";
        n1546.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "for minions", "для приспешников" };
        // Four Adrenaline smalls each give 0.12 DamagePct with no Overs, gated on
        // Condition.NearFullAdrenaline with 0f. They share Category with Lasting Wards, but their
        // TopicTerms leave out the trinket words.
        Node n1571 = Tree.AddNode("own11333", "Adrenaline", NodeSize.Small, Branch.Eitr, new Vector2(-230f, 2529f), new List<Mod>
        {
            new(Stat.DamagePct, 0.12f) { Gates=new[]{new Gate(Condition.NearFullAdrenaline, 0f)}},
        });
        n1571.Extra = null;
        n1571.Icon = "v2:adrenaline";
        n1571.Category = "Adrenaline and Trinkets";
        n1571.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты" };
        Node n1572 = Tree.AddNode("own11334", "Adrenaline", NodeSize.Small, Branch.Eitr, new Vector2(-284f, 2589f), new List<Mod>
        {
            new(Stat.DamagePct, 0.12f) { Gates=new[]{new Gate(Condition.NearFullAdrenaline, 0f)}},
        });
        n1572.Extra = null;
        n1572.Icon = "v2:adrenaline";
        n1572.Category = "Adrenaline and Trinkets";
        n1572.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты" };
        Node n1573 = Tree.AddNode("own11335", "Adrenaline", NodeSize.Small, Branch.Eitr, new Vector2(-410f, 2569f), new List<Mod>
        {
            new(Stat.DamagePct, 0.12f) { Gates=new[]{new Gate(Condition.NearFullAdrenaline, 0f)}},
        });
        n1573.Extra = null;
        n1573.Icon = "v2:adrenaline";
        n1573.Category = "Adrenaline and Trinkets";
        n1573.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты" };
        Node n1574 = Tree.AddNode("own11336", "Adrenaline", NodeSize.Small, Branch.Eitr, new Vector2(-462f, 2507f), new List<Mod>
        {
            new(Stat.DamagePct, 0.12f) { Gates=new[]{new Gate(Condition.NearFullAdrenaline, 0f)}},
        });
        n1574.Extra = null;
        n1574.Icon = "v2:adrenaline";
        n1574.Category = "Adrenaline and Trinkets";
        n1574.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты" };
        // Each Rune Shield small carries two mods: 8 ShieldFlat in Form.Flat and 0.05 ShieldPct in
        // the default form. Eight such smalls appear in this method, giving 8 × 8 = 64 flat and 8
        // × 0.05 = 0.40 ShieldPct together.
        Node n1616 = Tree.AddNode("own11337", "Rune Shield", NodeSize.Small, Branch.Eitr, new Vector2(1688f, 3756f), new List<Mod>
        {
            new(Stat.ShieldFlat, 8f) {Form = Form.Flat},
            new(Stat.ShieldPct, 0.05f),
        });
        n1616.Extra = null;
        n1616.Icon = "v2:rune-shield";
        n1616.Category = "Rune Shield";
        n1616.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
        Node n1617 = Tree.AddNode("own11338", "Rune Shield", NodeSize.Small, Branch.Eitr, new Vector2(1654f, 3863f), new List<Mod>
        {
            new(Stat.ShieldFlat, 8f) {Form = Form.Flat},
            new(Stat.ShieldPct, 0.05f),
        });
        n1617.Extra = null;
        n1617.Icon = "v2:rune-shield";
        n1617.Category = "Rune Shield";
        n1617.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
        Node n1615 = Tree.AddNode("own11339", "Rune Shield", NodeSize.Small, Branch.Eitr, new Vector2(1527f, 3899f), new List<Mod>
        {
            new(Stat.ShieldFlat, 8f) {Form = Form.Flat},
            new(Stat.ShieldPct, 0.05f),
        });
        n1615.Extra = null;
        n1615.Icon = "v2:rune-shield";
        n1615.Category = "Rune Shield";
        n1615.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
        Node n1614 = Tree.AddNode("own11340", "Rune Shield", NodeSize.Small, Branch.Eitr, new Vector2(1338f, 3768f), new List<Mod>
        {
            new(Stat.ShieldFlat, 8f) {Form = Form.Flat},
            new(Stat.ShieldPct, 0.05f),
        });
        n1614.Extra = null;
        n1614.Icon = "v2:rune-shield";
        n1614.Category = "Rune Shield";
        n1614.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
        Node n1613 = Tree.AddNode("own11341", "Rune Shield", NodeSize.Small, Branch.Eitr, new Vector2(1399f, 3938f), new List<Mod>
        {
            new(Stat.ShieldFlat, 8f) {Form = Form.Flat},
            new(Stat.ShieldPct, 0.05f),
        });
        n1613.Extra = null;
        n1613.Icon = "v2:rune-shield";
        n1613.Category = "Rune Shield";
        n1613.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
        Node n1612 = Tree.AddNode("own11342", "Rune Shield", NodeSize.Small, Branch.Eitr, new Vector2(1325f, 3869f), new List<Mod>
        {
            new(Stat.ShieldFlat, 8f) {Form = Form.Flat},
            new(Stat.ShieldPct, 0.05f),
        });
        n1612.Extra = null;
        n1612.Icon = "v2:rune-shield";
        n1612.Category = "Rune Shield";
        n1612.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
        // Runekeeper's Circlet lists ShieldPct 0.125 twice. One entry has no Overs; the other is
        // restricted to FromEquipped and ItemHelmet, so the two differ only by their subjects.
        Node n1606 = Tree.AddNode("own11343", "Runekeeper's Circlet", NodeSize.Notable, Branch.Eitr, new Vector2(1414f, 3839f), new List<Mod>
        {
            new(Stat.ShieldPct, 0.125f),
            new(Stat.ShieldPct, 0.125f) {Overs=new[]{Subject.FromEquipped, Subject.ItemHelmet}},
        });
        n1606.Extra = null;
        n1606.Icon = "v2:rune-shield";
        n1606.Category = "Rune Shield";
        // Unlike its siblings, this node sets Tags, and its TopicTerms holds only the English
        // category name.
        n1606.Tags = new List<string> { "Rune Shield" };
        n1606.TopicTerms = new List<string> { "Rune Shield" };
        n1606.MasteryNotable = true;
        n1606.MasteryId = "cat:pov:plan-rune";
        // Four options, the most of any node in this method. Only the second option fills Extra
        // with a text note. Its single mod passes 0.5 to EquipmentDefenceConversionPct with four
        // Overs: FromItemArmour, ToItemRuneShield, ItemHelmet and ItemBody.
        n1606.Options = new List<NodeOption>
        {
            new NodeOption { Name = "Between Wound and Rune", Id = "o2625", Icon = "v2m:plan-rune-m-a85ddd07", Broken = false, Extra=null,
                Mods = new List<Mod> {
                    new Mod(Stat.HealthToShieldPct, 0.1f),
                } },
            new NodeOption { Name = "Пластины и руны", Id = "o2626", Icon = "v2m:plan-armour-m-dbe83c39", Broken = false, Extra="Указанная доля брони от шлема и нагрудника становится рунным щитом по коэффициенту защитных баз. Перенесённая броня теряется. Несовместимо с «Рунной закалкой».",
                Mods = new List<Mod> {
                    new Mod(Stat.EquipmentDefenceConversionPct, 0.5f) {Overs=new[]{Subject.FromItemArmour, Subject.ToItemRuneShield, Subject.ItemHelmet, Subject.ItemBody}},
                } },
            new NodeOption { Name = "Runic Mending", Id = "o2627", Icon = "v2m:i5", Broken = false, Extra=null,
                Mods = new List<Mod> {
                    new Mod(Stat.RegenToShield, 1f),
                } },
            new NodeOption { Name = "Keep the Rune", Id = "o2628", Icon = "v2m:newtry-MasteryEvasion1", Broken = false, Extra=null,
                Mods = new List<Mod> {
                    new Mod(Stat.MasteryEvasion1, 1f) {Form=Form.Flat},
                } },
        };
        // Dvergr's Mantle pairs 20 ShieldFlat (2.5 times a small node's 8) with 0.125 ShieldPct
        // restricted to FromEquipped and ItemBody. That is the body counterpart of the circlet's
        // helmet entry, and its TopicTerms add the equipped and body-armour words.
        Node n1604 = Tree.AddNode("own11344", "Dvergr's Mantle", NodeSize.Notable, Branch.Eitr, new Vector2(1601f, 3782f), new List<Mod>
        {
            new(Stat.ShieldFlat, 20f) {Form = Form.Flat},
            new(Stat.ShieldPct, 0.125f) {Overs=new[]{Subject.FromEquipped, Subject.ItemBody}},
        });
        n1604.Extra = null;
        n1604.Icon = "v2:rune-shield";
        n1604.Category = "Rune Shield";
        n1604.TopicTerms = new List<string> { "Rune Shield", "Рунный щит", "from equipped", "от надетого", "body armour", "нагрудник" };
        // The last two Rune Shield smalls repeat the cluster's shared mod pair. A change to the
        // small-node values has to be made on all eight nodes, since each builds its own
        // List<Mod>.
        Node n1603 = Tree.AddNode("own11345", "Rune Shield", NodeSize.Small, Branch.Eitr, new Vector2(1593f, 3684f), new List<Mod>
        {
            new(Stat.ShieldFlat, 8f) {Form = Form.Flat},
            new(Stat.ShieldPct, 0.05f),
        });
        n1603.Extra = null;
        n1603.Icon = "v2:rune-shield";
        n1603.Category = "Rune Shield";
        n1603.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
        Node n1607 = Tree.AddNode("own11346", "Rune Shield", NodeSize.Small, Branch.Eitr, new Vector2(1474f, 3733f), new List<Mod>
        {
            new(Stat.ShieldFlat, 8f) {Form = Form.Flat},
            new(Stat.ShieldPct, 0.05f),
        });
        n1607.Extra = null;
        n1607.Icon = "v2:rune-shield";
        n1607.Category = "Rune Shield";
        n1607.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };
    }
}
