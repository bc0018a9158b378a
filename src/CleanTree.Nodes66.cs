/*
 * Builds forty passive-tree nodes. It calls Tree.AddNode once per node and then sets display and
 * search fields on the Node it returns. Each call passes an id, name, size, branch, 2D position
 * and modifiers. Modifiers go in as Mod objects when they need Form, a source, gates or subjects,
 * and as plain (stat, value) tuples otherwise. After each call the method assigns Extra, Icon and
 * Category, and for most nodes TopicTerms; a few also get Tags or mastery fields. The method uses
 * no state besides Tree. Each property block must follow its own AddNode call, because it writes
 * to the Node that call returns.
 */
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Runs straight through with no loops or branching. Ids go up by one from own12122 to
        /// own12161 in call order, and the branch cycles Steel, Flesh, Toil across all forty calls.
        /// Names repeat, with four nodes called Comfort for example, so only the id tells such
        /// nodes apart.
        /// </summary>
        private static void Nodes66()

        {
            // Uses the List<Mod> overload because the modifier needs object-initializer fields.
            // Form.Inc, From = AffixSource.Comfort and Per = 10f appear together on every Comfort
            // and Rest mod here. The value is 0.01f on small nodes and 0.025f on the two notables.
            // PassiveTree1 and PassiveTree13 use HealthRegenPct, while PassiveTree7 and
            // PassiveTree19 use StaminaRegenPct.
            Node PassiveTree1 = Tree.AddNode(
     id: "own12122",
     name: "Comfort",
     size: NodeSize.Small,
     b: Branch.Steel,
     pos: new UnityEngine.Vector2(-2809f, 155f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.HealthRegenPct, 0.01f, false)
            { Form = Form.Inc, From = AffixSource.Comfort, Per = 10f }
    });
            // Extra is written as null on every node in this method, including the nodes that
            // carry content, instead of being left out.
            PassiveTree1.Extra = null;
            // Icon strings are shared within a category: every Comfort and Rest node here uses the
            // same one, as do the Glancing Blows and Evasion nodes.
            PassiveTree1.Icon = "v2:comfort";
            PassiveTree1.Category = "Comfort and Rest";
            // TopicTerms starts with the category name in English and Russian, followed by
            // lower-case keywords. Nodes in one category begin from the same base terms, and nodes
            // with a gate or subject add matching phrases.
            PassiveTree1.TopicTerms = new() { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            // Single-stat nodes use the tuple-array overload. Its elements hold only a stat and a
            // value, so it cannot express Form, Overs, Gates or a source. Each of the three small
            // Glancing Blow nodes gives GlancingChance 0.02f.
            Node PassiveTree2 = Tree.AddNode(
     id: "own12123",
     name: "Glancing Blow",
     size: NodeSize.Small,
     b: Branch.Flesh,
     pos: new UnityEngine.Vector2(-1120f, -2440f),
     mods: new (Stat stat, float value)[] { (Stat.GlancingChance, 0.02f) });
            PassiveTree2.Extra = null;
            PassiveTree2.Icon = "v2:glancing";
            PassiveTree2.Category = "Glancing Blows";
            PassiveTree2.TopicTerms = new() { "Glancing Blows", "Скользящие удары" };
            // Empty Toil node pattern. The name repeats the id, the tuple array is empty, Icon and
            // Category are null and TopicTerms is never set. Its position (2673, 250) mirrors the
            // Steel Comfort node PassiveTree7 at (-2673, 250). Each empty Toil node here mirrors a
            // Steel node across x = 0 in the same way.
            Node PassiveTree3 = Tree.AddNode(
     id: "own12124",
     name: "own12124",
     size: NodeSize.Small,
     b: Branch.Toil,
     pos: new UnityEngine.Vector2(2673f, 250f),
     mods: new (Stat stat, float value)[] {  });
            PassiveTree3.Extra = null;
            PassiveTree3.Icon = null;
            PassiveTree3.Category = null;
            // Overs lists both Subject.Ring and Subject.Suffixes. The Ring prefixes node puts
            // Subject.Prefixes in place of Suffixes. Polished Bands lists Subject.Ring alone, with
            // 0.08f instead of 0.03f.
            Node PassiveTree4 = Tree.AddNode(
     id: "own12125",
     name: "Ring suffixes",
     size: NodeSize.Small,
     b: Branch.Steel,
     pos: new UnityEngine.Vector2(-1553f, 2190f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.EquipmentAffixEffectPct, 0.03f, false)
            { Form = Form.Inc, Overs = new Subject[] { Subject.Ring, Subject.Suffixes } }
    });
            PassiveTree4.Extra = null;
            PassiveTree4.Icon = "v2m:newtry-ring-polished-bands";
            PassiveTree4.Category = "Rings";
            PassiveTree4.TopicTerms = new() { "Rings", "Кольца", "ring affixes", "аффиксы колец" };
            // Most Flesh nodes come in pairs at equal height, with Glancing Blows at negative x
            // and Evasion at positive x: for example (-1120, -2440) and (1120, -2440). This
            // evasion value goes through the tuple overload, so no Form is set, unlike the ring
            // and comfort mods that set Form.Inc.
            Node PassiveTree5 = Tree.AddNode(
     id: "own12126",
     name: "Armour and Passive Evasion",
     size: NodeSize.Small,
     b: Branch.Flesh,
     pos: new UnityEngine.Vector2(1120f, -2440f),
     mods: new (Stat stat, float value)[] { (Stat.EvasionRatingPct, 0.03f) });
            PassiveTree5.Extra = null;
            PassiveTree5.Icon = "v2:evasion";
            PassiveTree5.Category = "Evasion";
            PassiveTree5.TopicTerms = new() { "Evasion", "Уклонение" };
            // Empty Toil node mirroring the Ring suffixes node PassiveTree4 at (-1553, 2190).
            Node PassiveTree6 = Tree.AddNode(
     id: "own12127",
     name: "own12127",
     size: NodeSize.Small,
     b: Branch.Toil,
     pos: new UnityEngine.Vector2(1553f, 2190f),
     mods: new (Stat stat, float value)[] {  });
            PassiveTree6.Extra = null;
            PassiveTree6.Icon = null;
            PassiveTree6.Category = null;
            Node PassiveTree7 = Tree.AddNode(
     id: "own12128",
     name: "Comfort",
     size: NodeSize.Small,
     b: Branch.Steel,
     pos: new UnityEngine.Vector2(-2673f, 250f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.StaminaRegenPct, 0.01f, false)
            { Form = Form.Inc, From = AffixSource.Comfort, Per = 10f }
    });
            PassiveTree7.Extra = null;
            PassiveTree7.Icon = "v2:comfort";
            PassiveTree7.Category = "Comfort and Rest";
            PassiveTree7.TopicTerms = new() { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            Node PassiveTree8 = Tree.AddNode(
     id: "own12129",
     name: "Glancing Blow",
     size: NodeSize.Small,
     b: Branch.Flesh,
     pos: new UnityEngine.Vector2(-1140f, -2590f),
     mods: new (Stat stat, float value)[] { (Stat.GlancingChance, 0.02f) });
            PassiveTree8.Extra = null;
            PassiveTree8.Icon = "v2:glancing";
            PassiveTree8.Category = "Glancing Blows";
            PassiveTree8.TopicTerms = new() { "Glancing Blows", "Скользящие удары" };
            Node PassiveTree9 = Tree.AddNode(
     id: "own12130",
     name: "own12130",
     size: NodeSize.Small,
     b: Branch.Toil,
     pos: new UnityEngine.Vector2(2813f, 308f),
     mods: new (Stat stat, float value)[] {  });
            PassiveTree9.Extra = null;
            PassiveTree9.Icon = null;
            PassiveTree9.Category = null;
            Node PassiveTree10 = Tree.AddNode(
     id: "own12131",
     name: "Ring prefixes",
     size: NodeSize.Small,
     b: Branch.Steel,
     pos: new UnityEngine.Vector2(-1673f, 2282f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.EquipmentAffixEffectPct, 0.03f, false)
            { Form = Form.Inc, Overs = new Subject[] { Subject.Ring, Subject.Prefixes } }
    });
            PassiveTree10.Extra = null;
            PassiveTree10.Icon = "v2m:newtry-ring-polished-bands";
            PassiveTree10.Category = "Rings";
            PassiveTree10.TopicTerms = new() { "Rings", "Кольца", "ring affixes", "аффиксы колец" };
            // This is the only small evasion node with a condition. It gives 0.0375f instead of
            // the usual 0.03f, gated by Condition.Moving with a second argument of 0. It switches
            // to the List<Mod> overload because a gate cannot go in a tuple.
            Node PassiveTree11 = Tree.AddNode(
     id: "own12132",
     name: "Armour and Passive Evasion",
     size: NodeSize.Small,
     b: Branch.Flesh,
     pos: new UnityEngine.Vector2(1140f, -2590f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.EvasionRatingPct, 0.0375f, false)
            { Gates = new Gate[] { new Gate(Condition.Moving, 0) } }
    });
            PassiveTree11.Extra = null;
            PassiveTree11.Icon = "v2:evasion";
            PassiveTree11.Category = "Evasion";
            // The extra term "while moving" matches the Condition.Moving gate on this node's mod.
            PassiveTree11.TopicTerms = new() { "Evasion", "Уклонение", "while moving" };
            Node PassiveTree12 = Tree.AddNode(
     id: "own12133",
     name: "own12133",
     size: NodeSize.Small,
     b: Branch.Toil,
     pos: new UnityEngine.Vector2(1673f, 2282f),
     mods: new (Stat stat, float value)[] {  });
            PassiveTree12.Extra = null;
            PassiveTree12.Icon = null;
            PassiveTree12.Category = null;
            Node PassiveTree13 = Tree.AddNode(
     id: "own12134",
     name: "Comfort",
     size: NodeSize.Small,
     b: Branch.Steel,
     pos: new UnityEngine.Vector2(-2813f, 308f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.HealthRegenPct, 0.01f, false)
            { Form = Form.Inc, From = AffixSource.Comfort, Per = 10f }
    });
            PassiveTree13.Extra = null;
            PassiveTree13.Icon = "v2:comfort";
            PassiveTree13.Category = "Comfort and Rest";
            PassiveTree13.TopicTerms = new() { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            Node PassiveTree14 = Tree.AddNode(
     id: "own12135",
     name: "Glancing Blow",
     size: NodeSize.Small,
     b: Branch.Flesh,
     pos: new UnityEngine.Vector2(-1260f, -2320f),
     mods: new (Stat stat, float value)[] { (Stat.GlancingChance, 0.02f) });
            PassiveTree14.Extra = null;
            PassiveTree14.Icon = "v2:glancing";
            PassiveTree14.Category = "Glancing Blows";
            PassiveTree14.TopicTerms = new() { "Glancing Blows", "Скользящие удары" };
            Node PassiveTree15 = Tree.AddNode(
     id: "own12136",
     name: "own12136",
     size: NodeSize.Small,
     b: Branch.Toil,
     pos: new UnityEngine.Vector2(2639f, 69f),
     mods: new (Stat stat, float value)[] {  });
            PassiveTree15.Extra = null;
            PassiveTree15.Icon = null;
            PassiveTree15.Category = null;
            Node PassiveTree16 = Tree.AddNode(
     id: "own12137",
     name: "Ring suffixes",
     size: NodeSize.Small,
     b: Branch.Steel,
     pos: new UnityEngine.Vector2(-1379f, 2251f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.EquipmentAffixEffectPct, 0.03f, false)
            { Form = Form.Inc, Overs = new Subject[] { Subject.Ring, Subject.Suffixes } }
    });
            PassiveTree16.Extra = null;
            PassiveTree16.Icon = "v2m:newtry-ring-polished-bands";
            PassiveTree16.Category = "Rings";
            PassiveTree16.TopicTerms = new() { "Rings", "Кольца", "ring affixes", "аффиксы колец" };
            Node PassiveTree17 = Tree.AddNode(
     id: "own12138",
     name: "Armour and Passive Evasion",
     size: NodeSize.Small,
     b: Branch.Flesh,
     pos: new UnityEngine.Vector2(1260f, -2320f),
     mods: new (Stat stat, float value)[] { (Stat.EvasionRatingPct, 0.03f) });
            PassiveTree17.Extra = null;
            PassiveTree17.Icon = "v2:evasion";
            PassiveTree17.Category = "Evasion";
            PassiveTree17.TopicTerms = new() { "Evasion", "Уклонение" };
            Node PassiveTree18 = Tree.AddNode(
     id: "own12139",
     name: "own12139",
     size: NodeSize.Small,
     b: Branch.Toil,
     pos: new UnityEngine.Vector2(1379f, 2251f),
     mods: new (Stat stat, float value)[] {  });
            PassiveTree18.Extra = null;
            PassiveTree18.Icon = null;
            PassiveTree18.Category = null;
            Node PassiveTree19 = Tree.AddNode(
     id: "own12140",
     name: "Comfort",
     size: NodeSize.Small,
     b: Branch.Steel,
     pos: new UnityEngine.Vector2(-2639f, 69f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.StaminaRegenPct, 0.01f, false)
            { Form = Form.Inc, From = AffixSource.Comfort, Per = 10f }
    });
            PassiveTree19.Extra = null;
            PassiveTree19.Icon = "v2:comfort";
            PassiveTree19.Category = "Comfort and Rest";
            PassiveTree19.TopicTerms = new() { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            // GlancingChance 0.1f, five times a small node's 0.02f, gated by
            // Gate.On(Trigger.Dodge, 3, Subject.None). Hunter's Cloak passes the same gate
            // arguments. The "on dodge" topic term follows from this gate.
            Node PassiveTree20 = Tree.AddNode(
     id: "own12141",
     name: "Step Past the Edge",
     size: NodeSize.Notable,
     b: Branch.Flesh,
     pos: new UnityEngine.Vector2(-1220f, -2410f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.GlancingChance, 0.1f, false)
            { Gates = new Gate[] { Gate.On(Trigger.Dodge, 3, Subject.None) } }
    });
            PassiveTree20.Extra = null;
            PassiveTree20.Icon = "v2:glancing";
            PassiveTree20.Category = "Glancing Blows";
            PassiveTree20.TopicTerms = new() { "Glancing Blows", "Скользящие удары", "on dodge" };
            Node PassiveTree21 = Tree.AddNode(
     id: "own12142",
     name: "own12142",
     size: NodeSize.Notable,
     b: Branch.Toil,
     pos: new UnityEngine.Vector2(2697f, 148f),
     mods: new (Stat stat, float value)[] {  });
            PassiveTree21.Extra = null;
            PassiveTree21.Icon = null;
            PassiveTree21.Category = null;
            // Covers rings as a whole: Overs holds only Subject.Ring, and the value is 0.08f
            // against 0.03f on the prefix and suffix small nodes.
            Node PassiveTree22 = Tree.AddNode(
     id: "own12143",
     name: "Polished Bands",
     size: NodeSize.Notable,
     b: Branch.Steel,
     pos: new UnityEngine.Vector2(-1477f, 2262f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.EquipmentAffixEffectPct, 0.08f, false)
            { Form = Form.Inc, Overs = new Subject[] { Subject.Ring } }
    });
            PassiveTree22.Extra = null;
            PassiveTree22.Icon = "v2m:newtry-ring-polished-bands";
            PassiveTree22.Category = "Rings";
            PassiveTree22.TopicTerms = new() { "Rings", "Кольца", "ring affixes", "аффиксы колец" };
            // Adds two separate EvasionRatingPct entries for the same stat. The first, 0.075f, has
            // no gate or subject. The second, 0.45f, is limited by Overs to FromEquipped and
            // ItemBody and also gated on dodge. Wanderer's Hood uses the same two-entry layout.
            Node PassiveTree23 = Tree.AddNode(
     id: "own12144",
     name: "Hunter's Cloak",
     size: NodeSize.Notable,
     b: Branch.Flesh,
     pos: new UnityEngine.Vector2(1220f, -2410f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.EvasionRatingPct, 0.075f, false),
        new Mod(Stat.EvasionRatingPct, 0.45f, false)
            { Gates = new Gate[] { Gate.On(Trigger.Dodge, 3, Subject.None) }
            , Overs = new Subject[] { Subject.FromEquipped, Subject.ItemBody } }
    });
            PassiveTree23.Extra = null;
            PassiveTree23.Icon = "v2:evasion";
            PassiveTree23.Category = "Evasion";
            // Each subject and gate on the second mod has matching terms in English and Russian,
            // plus "on dodge".
            PassiveTree23.TopicTerms = new() { "Evasion", "Уклонение", "from equipped", "от надетого", "body armour", "нагрудник", "on dodge" };
            Node PassiveTree24 = Tree.AddNode(
     id: "own12145",
     name: "own12145",
     size: NodeSize.Notable,
     b: Branch.Toil,
     pos: new UnityEngine.Vector2(1477f, 2262f),
     mods: new (Stat stat, float value)[] {  });
            PassiveTree24.Extra = null;
            PassiveTree24.Icon = null;
            PassiveTree24.Category = null;
            Node PassiveTree25 = Tree.AddNode(
     id: "own12146",
     name: "Breath of the Hearth",
     size: NodeSize.Notable,
     b: Branch.Steel,
     pos: new UnityEngine.Vector2(-2697f, 148f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.StaminaRegenPct, 0.025f, false)
            { Form = Form.Inc, From = AffixSource.Comfort, Per = 10f }
    });
            PassiveTree25.Extra = null;
            PassiveTree25.Icon = "v2:comfort";
            PassiveTree25.Category = "Comfort and Rest";
            PassiveTree25.TopicTerms = new() { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            // A plain 0.05f GlancingChance notable that is also set up as a mastery:
            // MasteryNotable, MasteryId and Options are all assigned after the usual display
            // fields.
            Node PassiveTree26 = Tree.AddNode(
     id: "own12147",
     name: "Glancing Steel",
     size: NodeSize.Notable,
     b: Branch.Flesh,
     pos: new UnityEngine.Vector2(-1180f, -2500f),
     mods: new (Stat stat, float value)[] { (Stat.GlancingChance, 0.05f) });
            PassiveTree26.Extra = null;
            PassiveTree26.Icon = "v2:glancing";
            PassiveTree26.Category = "Glancing Blows";
            PassiveTree26.TopicTerms = new() { "Glancing Blows", "Скользящие удары" };
            PassiveTree26.MasteryNotable = true;
            PassiveTree26.MasteryId = "cat:pov:plan-glancing";
            // Holds two choices. Each NodeOption carries its own name, id, icon and a one-entry
            // Mod list. Each list uses a Stat found only in that option, with value 1f. The option
            // ids o1817 and o1818 are literal strings, separate from the own-prefixed node ids.
            PassiveTree26.Options = new() {
    new NodeOption {
        Name = "Edge of the Block", Id = "o1817", Icon = "v2m:plan-glancing-m-39c63e48", Broken = false, Extra = null,
        Mods = new System.Collections.Generic.List<Mod> {
            new Mod(Stat.MasteryGlancing1, 1f, false) }
    }, new NodeOption {
        Name = "Sharp Reply", Id = "o1818", Icon = "v2m:plan-glancing-m-6b890e69", Broken = false, Extra = null,
        Mods = new System.Collections.Generic.List<Mod> {
            new Mod(Stat.MasteryGlancing2, 1f, false) }
    }, };
            Node PassiveTree27 = Tree.AddNode(
     id: "own12148",
     name: "own12148",
     size: NodeSize.Notable,
     b: Branch.Toil,
     pos: new UnityEngine.Vector2(2755f, 228f),
     mods: new (Stat stat, float value)[] {  });
            PassiveTree27.Extra = null;
            PassiveTree27.Icon = null;
            PassiveTree27.Category = null;
            // Sets MasteryNotable on an empty Toil node but assigns no MasteryId or Options,
            // unlike PassiveTree26. PassiveTree30 does the same.
            PassiveTree27.MasteryNotable = true;
            // Every other Rings node raises EquipmentAffixEffectPct. This one instead adds
            // EquipmentSlots 1f with Form.Flat over Subject.Ring, and it has its own icon string.
            Node PassiveTree28 = Tree.AddNode(
     id: "own12149",
     name: "One More Ring",
     size: NodeSize.Notable,
     b: Branch.Steel,
     pos: new UnityEngine.Vector2(-1575f, 2272f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.EquipmentSlots, 1f, false)
            { Form = Form.Flat, Overs = new Subject[] { Subject.Ring } }
    });
            PassiveTree28.Extra = null;
            PassiveTree28.Icon = "v2m:newtry-ring-one-more";
            PassiveTree28.Category = "Rings";
            PassiveTree28.TopicTerms = new() { "Rings", "Кольца", "ring affixes", "аффиксы колец" };
            // Has the same layout as Hunter's Cloak: an ungated 0.075f plus a subject-limited
            // entry. Here the second entry is 0.3f over FromEquipped and ItemHelmet, with no gate.
            Node PassiveTree29 = Tree.AddNode(
     id: "own12150",
     name: "Wanderer's Hood",
     size: NodeSize.Notable,
     b: Branch.Flesh,
     pos: new UnityEngine.Vector2(1180f, -2500f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.EvasionRatingPct, 0.075f, false),
        new Mod(Stat.EvasionRatingPct, 0.3f, false)
            { Overs = new Subject[] { Subject.FromEquipped, Subject.ItemHelmet } }
    });
            PassiveTree29.Extra = null;
            PassiveTree29.Icon = "v2:evasion";
            PassiveTree29.Category = "Evasion";
            PassiveTree29.TopicTerms = new() { "Evasion", "Уклонение", "from equipped", "от надетого", "helmet", "шлем" };
            Node PassiveTree30 = Tree.AddNode(
     id: "own12151",
     name: "own12151",
     size: NodeSize.Notable,
     b: Branch.Toil,
     pos: new UnityEngine.Vector2(1575f, 2272f),
     mods: new (Stat stat, float value)[] {  });
            PassiveTree30.Extra = null;
            PassiveTree30.Icon = null;
            PassiveTree30.Category = null;
            PassiveTree30.MasteryNotable = true;
            // Health version of Breath of the Hearth. Value, Form, source and Per all match; only
            // HealthRegenPct replaces StaminaRegenPct.
            Node PassiveTree31 = Tree.AddNode(
     id: "own12152",
     name: "Healing Repose",
     size: NodeSize.Notable,
     b: Branch.Steel,
     pos: new UnityEngine.Vector2(-2755f, 228f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.HealthRegenPct, 0.025f, false)
            { Form = Form.Inc, From = AffixSource.Comfort, Per = 10f }
    });
            PassiveTree31.Extra = null;
            PassiveTree31.Icon = "v2:comfort";
            PassiveTree31.Category = "Comfort and Rest";
            PassiveTree31.TopicTerms = new() { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            // Both mods are limited to Subject.AppliedOil, and neither sets Form. PassiveTree38
            // later repeats only the DurationPct 0.08f entry.
            Node PassiveTree32 = Tree.AddNode(
     id: "own12153",
     name: "Weapon Oils",
     size: NodeSize.Small,
     b: Branch.Flesh,
     pos: new UnityEngine.Vector2(-1370f, -2620f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.PotencyPct, 0.06f, false)
            { Overs = new Subject[] { Subject.AppliedOil } },
        new Mod(Stat.DurationPct, 0.08f, false)
            { Overs = new Subject[] { Subject.AppliedOil } }
    });
            PassiveTree32.Extra = null;
            PassiveTree32.Icon = "v2:oils";
            PassiveTree32.Category = "Weapon Oils";
            PassiveTree32.TopicTerms = new() { "Weapon Oils", "Оружейные масла", "applied oil" };
            // This tuple array carries two pairs. ShieldFlat takes the whole number 8f, while
            // ShieldRegenPct takes the fraction 0.05f like the other Pct stats here. It is the
            // first Toil node in this method with content, and it mirrors Auras and Presence at
            // (-2954, 124).
            Node PassiveTree33 = Tree.AddNode(
     id: "own12154",
     name: "Rune Shield",
     size: NodeSize.Small,
     b: Branch.Toil,
     pos: new UnityEngine.Vector2(2954f, 124f),
     mods: new (Stat stat, float value)[] {
         (Stat.ShieldFlat, 8f),
         (Stat.ShieldRegenPct, 0.05f),
        });
            PassiveTree33.Extra = null;
            PassiveTree33.Icon = "v2:rune-shield";
            PassiveTree33.Category = "Rune Shield";
            PassiveTree33.TopicTerms = new() { "Rune Shield", "Рунный щит" };
            // CritChance 0.12f uses Form.Inc, while CritDamagePct 0.08f uses Form.Flat; both are
            // limited to Subject.TwoHanded. This node also sets Tags to "twohand". PassiveTree40
            // shares its category but has no Tags assigned.
            Node PassiveTree34 = Tree.AddNode(
     id: "own12155",
     name: "Two-Handed Melee Weapons",
     size: NodeSize.Small,
     b: Branch.Steel,
     pos: new UnityEngine.Vector2(-1584f, 2496f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.CritChance, 0.12f, false)
            { Form = Form.Inc, Overs = new Subject[] { Subject.TwoHanded } },
        new Mod(Stat.CritDamagePct, 0.08f, false)
            { Form = Form.Flat, Overs = new Subject[] { Subject.TwoHanded } }
    });
            PassiveTree34.Extra = null;
            PassiveTree34.Icon = "v2:twohanded";
            PassiveTree34.Category = "Two-Handed Weapons";
            PassiveTree34.Tags = new() { "twohand" };
            PassiveTree34.TopicTerms = new() { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons" };
            // AilmentBuildPct 0.16f is twice AilmentDamagePct 0.08f. Both are limited to
            // Subject.Bleeding and set no Form.
            Node PassiveTree35 = Tree.AddNode(
     id: "own12156",
     name: "Bleeding",
     size: NodeSize.Small,
     b: Branch.Flesh,
     pos: new UnityEngine.Vector2(1370f, -2620f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.AilmentDamagePct, 0.08f, false)
            { Overs = new Subject[] { Subject.Bleeding } },
        new Mod(Stat.AilmentBuildPct, 0.16f, false)
            { Overs = new Subject[] { Subject.Bleeding } }
    });
            PassiveTree35.Extra = null;
            PassiveTree35.Icon = "v2:bleed";
            PassiveTree35.Category = "Bleeding";
            PassiveTree35.TopicTerms = new() { "Bleeding", "Кровотечение", "bleed", "bleeding" };
            // DeathXpLossPct carries -0.04f with Form.Inc, the only negative modifier value in
            // this method. It mirrors the Two-Handed node PassiveTree34 at (-1584, 2496) and adds
            // the tag "experience".
            Node PassiveTree36 = Tree.AddNode(
     id: "own12157",
     name: "Experience and Skill Retention",
     size: NodeSize.Small,
     b: Branch.Toil,
     pos: new UnityEngine.Vector2(1584f, 2496f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.XpGainPct, 0.04f, false) { Form = Form.Inc },
        new Mod(Stat.DeathXpLossPct, -0.04f, false) { Form = Form.Inc }
    });
            PassiveTree36.Extra = null;
            PassiveTree36.Icon = "v2:skill-experience";
            PassiveTree36.Category = "Experience and Skill Retention";
            PassiveTree36.Tags = new() { "experience" };
            PassiveTree36.TopicTerms = new() { "Experience and Skill Retention", "Опыт и сохранение навыков" };
            // The two 0.04f entries cover different things. AuraEffectPct has no Overs, while
            // AreaPct is limited to Subject.Aura.
            Node PassiveTree37 = Tree.AddNode(
     id: "own12158",
     name: "Auras and Presence",
     size: NodeSize.Small,
     b: Branch.Steel,
     pos: new UnityEngine.Vector2(-2954f, 124f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.AuraEffectPct, 0.04f, false) ,
        new Mod(Stat.AreaPct, 0.04f, false)
            { Overs = new Subject[] { Subject.Aura } }
    });
            PassiveTree37.Extra = null;
            PassiveTree37.Icon = "v2:auras";
            PassiveTree37.Category = "Auras";
            PassiveTree37.TopicTerms = new() { "Auras", "Ауры", "aura", "with auras" };
            // Keeps only the DurationPct half of PassiveTree32. No Flesh node in this method sits
            // at the mirrored x of 1270.
            Node PassiveTree38 = Tree.AddNode(
     id: "own12159",
     name: "Weapon Oils",
     size: NodeSize.Small,
     b: Branch.Flesh,
     pos: new UnityEngine.Vector2(-1270f, -2620f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.DurationPct, 0.08f, false)
            { Overs = new Subject[] { Subject.AppliedOil } }
    });
            PassiveTree38.Extra = null;
            PassiveTree38.Icon = "v2:oils";
            PassiveTree38.Category = "Weapon Oils";
            PassiveTree38.TopicTerms = new() { "Weapon Oils", "Оружейные масла", "applied oil" };
            // Repeats only the ShieldRegenPct pair of PassiveTree33, without ShieldFlat, and still
            // uses the tuple overload.
            Node PassiveTree39 = Tree.AddNode(
     id: "own12160",
     name: "Rune Shield",
     size: NodeSize.Small,
     b: Branch.Toil,
     pos: new UnityEngine.Vector2(2904f, 210f),
     mods: new (Stat stat, float value)[] {
         (Stat.ShieldRegenPct, 0.05f),
        });
            PassiveTree39.Extra = null;
            PassiveTree39.Icon = "v2:rune-shield";
            PassiveTree39.Category = "Rune Shield";
            PassiveTree39.TopicTerms = new() { "Rune Shield", "Рунный щит" };
            // Keeps only the Form.Flat CritDamagePct entry of PassiveTree34. It sets no Tags, so
            // "twohand" ends up only on PassiveTree34 in this method.
            Node PassiveTree40 = Tree.AddNode(
     id: "own12161",
     name: "Two-Handed Melee Weapons",
     size: NodeSize.Small,
     b: Branch.Steel,
     pos: new UnityEngine.Vector2(-1634f, 2410f),
     mods: new System.Collections.Generic.List<Mod> {
        new Mod(Stat.CritDamagePct, 0.08f, false)
            { Form = Form.Flat, Overs = new Subject[] { Subject.TwoHanded } }
    });
            PassiveTree40.Extra = null;
            PassiveTree40.Icon = "v2:twohanded";
            PassiveTree40.Category = "Two-Handed Weapons";
            PassiveTree40.TopicTerms = new() { "Two-Handed Weapons", "Двуручное оружие", "two-handed", "with two-handed weapons" };

        }
    }
}
