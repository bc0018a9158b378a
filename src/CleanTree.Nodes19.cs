/*
 * Registers one batch of passive tree nodes across the War, Wind and Whisper branches. For each
 * node it calls Tree.AddNode with an id, name, size, branch, position and mods, then sets
 * presentation and search fields on the Node that call returns. Small nodes come in repeated runs
 * of six themes. Each run uses the same mods, icons and categories, and only the id and position
 * change. Notables follow with larger values of the same stats. Swift Fray is the one node that
 * also builds a list of selectable options and attaches it after its other fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Only registration code lives here. The tree itself holds the nodes once AddNode returns.
    /// </summary>
    public static partial class CleanTree
    {
        /// <summary>
        /// Registers one batch of passive tree nodes. Each block follows the same order: AddNode
        /// creates the node with its id, display name, size, branch, position and mods, and the
        /// property assignments after it fill in presentation and search data. Ids rise in order
        /// within the batch, and every id string must stay unique, because it is the key that
        /// identifies the node.
        /// </summary>
        private static void Nodes19()
        {
            // One variable is reused for every plain node, since each block is finished before the
            // next AddNode call. Swift Fray gets its own variable because its options list is
            // built and attached after the node's other fields.
            Node node;

            // --- Pickaxes [small] ---
            node = Tree.AddNode("own10065", "Pickaxes", NodeSize.Small, Branch.War, new Vector2(-1100f, -1450f), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes, Subject.Staggering } }
            });
            // Extra is set to null on every node in this batch, so no node shows extra description
            // text. Mastery options keep their own Extra text.
            node.Extra = null;
            // Icons use the "v2:" prefix. Mastery option icons further down use "v2m:" instead.
            node.Icon = "v2:weapon-pickaxes";
            // In every block here, Category equals the first TopicTerms entry; here both are
            // "Pickaxes". Keep the two in step when renaming a theme.
            node.Category = "Pickaxes";
            // TopicTerms holds both English and Russian words, so a search in either language
            // finds the node. Keep both when editing.
            node.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes", "stagger" };

            // --- Fists and Unarmed [small] ---
            node = Tree.AddNode("own10066", "Fists and Unarmed", NodeSize.Small, Branch.Wind, new Vector2(1806f, -228f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Fists } }
            });
            // This Fists node on Branch.Wind sits at (1806, -228), and the General Melee node on
            // Branch.War sits at the negated x with the same y, (-1806, -228). Most nodes in this
            // batch have such a partner across x = 0.
            node.Extra = null;
            node.Icon = "v2:fists";
            // The category "Fists" is shorter than the display name "Fists and Unarmed". The word
            // "unarmed" reaches search only through TopicTerms.
            node.Category = "Fists";
            node.TopicTerms = new List<string> { "Fists", "Кулаки", "unarmed", "with fists" };

            // --- Staves [small] ---
            node = Tree.AddNode("own10067", "Staves", NodeSize.Small, Branch.Whisper, new Vector2(-706f, 1678f), new List<Mod>
            {
                new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Staves } }
            });
            // CostPct is the only stat among the small nodes with a negative value. Each small
            // Staves node gives -0.04, and Seer's Grip later gives -0.1.
            node.Extra = null;
            node.Icon = "v2:weapon-staves";
            node.Category = "Staves";
            // Tags are set only on some nodes. Nodes without this line keep whatever AddNode left
            // in Tags.
            node.Tags = new List<string> { "Посохи", "Staves", "Расход стамины и эйтра" };
            node.TopicTerms = new List<string> { "Staves", "Посохи", "staff", "with staves" };

            // --- General Melee [small] ---
            node = Tree.AddNode("own10068", "General Melee", NodeSize.Small, Branch.War, new Vector2(-1806f, -228f), new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.02f, false) { Overs = new[] { Subject.Melee } }
            });
            // The General Melee mod sets Overs but no Form. Its AttackSpeedPct of 0.02 therefore
            // keeps whatever Form the Mod type gives by default. Swift Fray's attack speed mod
            // does the same.
            node.Extra = null;
            node.Icon = "v2:alternative";
            node.Category = "Alternative Attacks";
            node.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "melee", "in melee" };

            // --- Bows [small] ---
            node = Tree.AddNode("own10069", "Bows", NodeSize.Small, Branch.Wind, new Vector2(1100f, -1450f), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Bows, Subject.Ailment } }
            });
            // Bows uses the same stat and value as Pickaxes, AilmentBuildPct at 0.16 with
            // Form.Inc, but over Bows and Ailment instead of Pickaxes and Staggering. That is why
            // its TopicTerms add "ailment" and "недуг" where Pickaxes adds "stagger".
            node.Extra = null;
            node.Icon = "v2:bow";
            node.Category = "Bows";
            node.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows", "ailment", "недуг" };

            // --- Fire Penetration [small] ---
            node = Tree.AddNode("own10070", "Fire Penetration", NodeSize.Small, Branch.Whisper, new Vector2(706f, 1678f), new List<Mod>
            {
                new Mod(Stat.PenetrationPct, 0.04f, false) { Form = Form.Flat, Overs = new[] { Subject.Fire } }
            });
            // Fire Penetration uses Form.Flat where the weapon themes use Form.Inc. Each small
            // node gives 0.04.
            node.Extra = null;
            node.Icon = "v2:fire";
            node.Category = "Fire and Burning";
            // Among the Fire nodes, only own10070 and Surtr's Heat set these Tags. own10076 and
            // own10082 leave Tags as AddNode set it.
            node.Tags = new List<string> { "fire", "damage", "penetration" };
            node.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "fire" };

            // --- Pickaxes [small] ---
            node = Tree.AddNode("own10071", "Pickaxes", NodeSize.Small, Branch.War, new Vector2(-930f, -1490f), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes, Subject.Staggering } }
            });
            // This block starts the second run of the same six themes, ids own10071 to own10076.
            // Mods, icons, categories and TopicTerms repeat the first run, and only the id and
            // position change. A new block must begin with its own node = Tree.AddNode(...)
            // assignment. Without it, the property lines would overwrite the fields of the
            // previous node.
            node.Extra = null;
            // Position (-930, -1490) sits close to the first Pickaxes node at (-1100, -1450), so
            // nodes of one theme cluster in one area of their branch.
            node.Icon = "v2:weapon-pickaxes";
            node.Category = "Pickaxes";
            node.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes", "stagger" };

            // --- Fists and Unarmed [small] ---
            node = Tree.AddNode("own10072", "Fists and Unarmed", NodeSize.Small, Branch.Wind, new Vector2(1755f, -60f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Fists } }
            });
            node.Extra = null;
            node.Icon = "v2:fists";
            node.Category = "Fists";
            node.TopicTerms = new List<string> { "Fists", "Кулаки", "unarmed", "with fists" };

            // --- Staves [small] ---
            node = Tree.AddNode("own10073", "Staves", NodeSize.Small, Branch.Whisper, new Vector2(-825f, 1550f), new List<Mod>
            {
                new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Staves } }
            });
            // Unlike own10067, this Staves node sets no Tags.
            node.Extra = null;
            node.Icon = "v2:weapon-staves";
            node.Category = "Staves";
            node.TopicTerms = new List<string> { "Staves", "Посохи", "staff", "with staves" };

            // --- General Melee [small] ---
            node = Tree.AddNode("own10074", "General Melee", NodeSize.Small, Branch.War, new Vector2(-1755f, -60f), new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.02f, false) { Overs = new[] { Subject.Melee } }
            });
            node.Extra = null;
            node.Icon = "v2:alternative";
            node.Category = "Alternative Attacks";
            node.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "melee", "in melee" };

            // --- Bows [small] ---
            node = Tree.AddNode("own10075", "Bows", NodeSize.Small, Branch.Wind, new Vector2(929f, -1490f), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Bows, Subject.Ailment } }
            });
            // Bows here sits at x = 929, one unit from the negated x of its Pickaxes partner
            // own10071 at -930. Staves own10073 at -825 and Fire own10076 at 826 also differ by
            // one unit.
            node.Extra = null;
            node.Icon = "v2:bow";
            node.Category = "Bows";
            node.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows", "ailment", "недуг" };

            // --- Fire Penetration [small] ---
            node = Tree.AddNode("own10076", "Fire Penetration", NodeSize.Small, Branch.Whisper, new Vector2(826f, 1550f), new List<Mod>
            {
                new Mod(Stat.PenetrationPct, 0.04f, false) { Form = Form.Flat, Overs = new[] { Subject.Fire } }
            });
            node.Extra = null;
            node.Icon = "v2:fire";
            node.Category = "Fire and Burning";
            node.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "fire" };

            // --- Pickaxes [small] ---
            node = Tree.AddNode("own10077", "Pickaxes", NodeSize.Small, Branch.War, new Vector2(-1000f, -1490f), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes, Subject.Staggering } }
            });
            // This block starts the third run of small nodes, ids own10077 to own10082. It follows
            // the same theme order with new positions, and these six nodes set no Tags.
            node.Extra = null;
            node.Icon = "v2:weapon-pickaxes";
            node.Category = "Pickaxes";
            node.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes", "stagger" };

            // --- Fists and Unarmed [small] ---
            node = Tree.AddNode("own10078", "Fists and Unarmed", NodeSize.Small, Branch.Wind, new Vector2(1790f, -121f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Fists } }
            });
            node.Extra = null;
            node.Icon = "v2:fists";
            node.Category = "Fists";
            node.TopicTerms = new List<string> { "Fists", "Кулаки", "unarmed", "with fists" };

            // --- Staves [small] ---
            node = Tree.AddNode("own10079", "Staves", NodeSize.Small, Branch.Whisper, new Vector2(-790f, 1611f), new List<Mod>
            {
                new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Staves } }
            });
            node.Extra = null;
            node.Icon = "v2:weapon-staves";
            node.Category = "Staves";
            node.TopicTerms = new List<string> { "Staves", "Посохи", "staff", "with staves" };

            // --- General Melee [small] ---
            node = Tree.AddNode("own10080", "General Melee", NodeSize.Small, Branch.War, new Vector2(-1790f, -121f), new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.02f, false) { Overs = new[] { Subject.Melee } }
            });
            node.Extra = null;
            node.Icon = "v2:alternative";
            node.Category = "Alternative Attacks";
            node.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "melee", "in melee" };

            // --- Bows [small] ---
            node = Tree.AddNode("own10081", "Bows", NodeSize.Small, Branch.Wind, new Vector2(1000f, -1490f), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Bows, Subject.Ailment } }
            });
            node.Extra = null;
            node.Icon = "v2:bow";
            node.Category = "Bows";
            node.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows", "ailment", "недуг" };

            // --- Fire Penetration [small] ---
            node = Tree.AddNode("own10082", "Fire Penetration", NodeSize.Small, Branch.Whisper, new Vector2(790f, 1611f), new List<Mod>
            {
                new Mod(Stat.PenetrationPct, 0.04f, false) { Form = Form.Flat, Overs = new[] { Subject.Fire } }
            });
            // This is the last small node before the notables. One notable per theme follows, in
            // the same Pickaxes, Fists, Staves, Melee, Bows, Fire order.
            node.Extra = null;
            node.Icon = "v2:fire";
            node.Category = "Fire and Burning";
            node.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "fire" };

            // --- Vein Fissure [notable] ---
            node = Tree.AddNode("own10083", "Vein Fissure", NodeSize.Notable, Branch.War, new Vector2(-1030f, -1420f), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes, Subject.Staggering } }
            });
            // Vein Fissure is the Pickaxes notable. It has the same stat and Overs as the small
            // Pickaxes nodes but 0.4 instead of 0.16, which is 2.5 times the small value. The same
            // 2.5 ratio holds for Hunter's Knuckles (0.3 against 0.12) and Seer's Grip (-0.1
            // against -0.04).
            node.Extra = null;
            node.Icon = "v2:weapon-pickaxes";
            node.Category = "Pickaxes";
            node.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes", "stagger" };

            // --- Hunter's Knuckles [notable] ---
            node = Tree.AddNode("own10084", "Hunter's Knuckles", NodeSize.Notable, Branch.Wind, new Vector2(1745f, -182f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc, Overs = new[] { Subject.Fists } }
            });
            node.Extra = null;
            node.Icon = "v2:fists";
            node.Category = "Fists";
            // Hunter's Knuckles sets Tags, which no small Fists node in this batch does. Its first
            // tag differs from the Staves pattern: it names the theme rather than repeating the
            // TopicTerms form.
            node.Tags = new List<string> { "Кулаки и бой без оружия", "Fists", "Шанс крита" };
            node.TopicTerms = new List<string> { "Fists", "Кулаки", "unarmed", "with fists" };

            // --- Seer's Grip [notable] ---
            node = Tree.AddNode("own10085", "Seer's Grip", NodeSize.Notable, Branch.Whisper, new Vector2(-715f, 1602f), new List<Mod>
            {
                new Mod(Stat.CostPct, -0.1f, false) { Form = Form.Inc, Overs = new[] { Subject.Staves } },
                new Mod(Stat.EitrCostPct, -0.1f, false) { Form = Form.Inc, Overs = new[] { Subject.Staves } }
            });
            // Seer's Grip has two mods with the same value and subject: CostPct and EitrCostPct,
            // each -0.1 over Staves. The small Staves nodes carry only the CostPct mod.
            node.Extra = null;
            node.Icon = "v2:weapon-staves";
            node.Category = "Staves";
            node.Tags = new List<string> { "Посохи", "Staves", "Расход стамины и эйтра" };
            node.TopicTerms = new List<string> { "Staves", "Посохи", "staff", "with staves" };

            // --- Swift Fray [notable mastery] ---
            Node swiftFray = Tree.AddNode("own10086", "Swift Fray", NodeSize.Notable, Branch.War, new Vector2(-1745f, -182f), new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.05f, false) { Overs = new[] { Subject.Melee } },
                new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = new[] { Subject.Melee, Subject.Ailment } }
            });
            // Swift Fray raises the General Melee attack speed from 0.02 to 0.05, again 2.5 times.
            // It also adds an AilmentBuildPct mod of 0.4 over Melee and Ailment. That second mod
            // is why its TopicTerms add "ailment" and "недуг" to the General Melee terms.
            swiftFray.Extra = null;
            swiftFray.Icon = "v2:alternative";
            swiftFray.Category = "Alternative Attacks";
            swiftFray.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "melee", "in melee", "ailment", "недуг" };
            // MasteryNotable and MasteryId together link this notable to its mastery category.
            // Options are assigned below.
            swiftFray.MasteryNotable = true;
            // The same plan-melee text also appears in both option icon keys below.
            swiftFray.MasteryId = "cat:pov:plan-melee";

            // Options are listed in a fixed order, and each option has its own Id that must not
            // repeat.
            var opts = new List<NodeOption>();
            // The option's behaviour comes from a single ChargeNextAttack mod with a Dodge trigger
            // gate. The Extra text describes the cooldown and consumption rules to the player, so
            // keep it in step with whatever applies that mod.
            opts.Add(new NodeOption
            {
                Name = "Rolling Charge",
                Id = "o1872",
                Icon = "v2m:plan-melee-m-13b295d0",
                Broken = false,
                Extra = "Performing a dodge roll charges your next attack. Cooldown: 2 s; a perfect dodge ignores it and always charges the attack. The charge is consumed when that attack is performed, even if it misses; spells do not consume it.",
                Mods = new List<Mod>
                {
                    new Mod(Stat.ChargeNextAttack, 1f, false) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Dodge, 0f, Subject.None) } }
                }
            });
            // This option has no Extra text. Its effect comes only from the MasteryMelee2 stat.
            opts.Add(new NodeOption
            {
                Name = "Отжать пространство",
                Id = "o1873",
                Icon = "v2m:plan-melee-m-3d5efffb",
                Broken = false,
                Extra = null,
                Mods = new List<Mod> { new Mod(Stat.MasteryMelee2, 1f, false) }
            });
            // Options are attached after the list is complete. Until this line runs, the node has
            // no options.
            swiftFray.Options = opts;

            // --- Hunter's Arrowhead [notable] ---
            node = Tree.AddNode("own10087", "Hunter's Arrowhead", NodeSize.Notable, Branch.Wind, new Vector2(1030f, -1420f), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = new[] { Subject.Bows, Subject.Ailment } }
            });
            // Hunter's Arrowhead is the Bows notable. It gives 0.4 where each small Bows node
            // gives 0.16, with the same Overs of Bows and Ailment.
            node.Extra = null;
            node.Icon = "v2:bow";
            node.Category = "Bows";
            node.TopicTerms = new List<string> { "Bows", "Луки", "bow", "with bows", "ailment", "недуг" };

            // --- Surtr's Heat [notable] ---
            node = Tree.AddNode("own10088", "Surtr's Heat", NodeSize.Notable, Branch.Whisper, new Vector2(715f, 1602f), new List<Mod>
            {
                new Mod(Stat.PenetrationPct, 0.12f, false) { Form = Form.Flat, Overs = new[] { Subject.Fire } }
            });
            // Surtr's Heat gives 0.12 flat penetration, three times the 0.04 of a small Fire node.
            // It is the only notable in this batch whose value is not 2.5 times that of its small
            // nodes.
            node.Extra = null;
            node.Icon = "v2:fire";
            node.Category = "Fire and Burning";
            node.Tags = new List<string> { "fire", "damage", "penetration" };
            node.TopicTerms = new List<string> { "Fire and Burning", "Огонь и горение", "fire" };

            // --- Critical Strikes [small] ---
            node = Tree.AddNode("own10095", "Critical Strikes", NodeSize.Small, Branch.War, new Vector2(-1010f, -1650f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc },
                new Mod(Stat.CritDamagePct, 0.06f, false) { Form = Form.Flat }
            });
            // This block starts the second theme set: Critical Strikes, Phantom Strikes, Shared
            // Rune Shield Regeneration, Pickaxes, Projectile Paths and Magic Weapons, run twice.
            // These Critical Strikes mods and Fatal Edge set no Overs. They combine Form.Inc crit
            // chance with Form.Flat crit damage.
            node.Extra = null;
            node.Icon = "v2:crit";
            node.Category = "Critical Strikes";
            node.TopicTerms = new List<string> { "Critical Strikes", "Критические удары" };

            // --- Phantom Strikes [small] ---
            node = Tree.AddNode("own10096", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(1934f, -50f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.PhantomStrike } },
                new Mod(Stat.CritDamagePct, 0.08f, false) { Form = Form.Flat, Overs = new[] { Subject.PhantomStrike } }
            });
            // Phantom Strikes uses the same pair of crit stats as Critical Strikes but limited to
            // PhantomStrike. Its crit damage is 0.08 instead of 0.06.
            node.Extra = null;
            node.Icon = "v2:phantom-strikes";
            node.Category = "Phantom Strikes";
            // The Phantom Strikes nodes set these Tags in both runs and on Unseen Executioner. In
            // the second run, own10102 is the only node that sets Tags.
            node.Tags = new List<string> { "phantom", "melee" };
            node.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары", "Phantom strike", "with phantom strikes", "фантомными ударами" };

            // --- Shared Rune Shield Regeneration [small] ---
            node = Tree.AddNode("own10097", "Shared Rune Shield Regeneration", NodeSize.Small, Branch.Whisper, new Vector2(-924f, 1700f), new List<Mod>
            {
                new Mod(Stat.LinkRegenTransferPct, 0.02f, false) { Form = Form.Flat, Overs = new[] { Subject.OfShield } }
            });
            // The single mod is LinkRegenTransferPct at 0.02, Form.Flat, over OfShield. The
            // TopicTerms entry "rune shield" lets search find it by that phrase.
            node.Extra = null;
            node.Icon = "v2:link";
            node.Category = "Ally Links";
            node.TopicTerms = new List<string> { "Ally Links", "Связи с союзниками", "rune shield" };

            // --- Pickaxes [small] ---
            node = Tree.AddNode("own10098", "Pickaxes", NodeSize.Small, Branch.War, new Vector2(-1934f, -50f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } }
            });
            // This Pickaxes theme uses CritChance over Pickaxes, not AilmentBuildPct over
            // Staggering. Its TopicTerms therefore drop the "stagger" term that the earlier
            // Pickaxes nodes carry.
            node.Extra = null;
            node.Icon = "v2:weapon-pickaxes";
            node.Category = "Pickaxes";
            // Only own10098 and Point Beneath the Helm set this Tags list; own10104 leaves Tags as
            // AddNode set it.
            node.Tags = new List<string> { "Кирки", "Pickaxes", "Критические удары" };
            node.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };

            // --- Projectile Paths [track: projectile-routes] ---
            node = Tree.AddNode("own10099", "Projectile Paths", NodeSize.Small, Branch.Wind, new Vector2(1010f, -1650f), new (Stat, float)[] { (Stat.ProjectileSpeedPct, 0.04f) });
            // This call uses the AddNode overload that takes (Stat, float) pairs instead of Mod
            // objects. No Form or Overs is given here for the ProjectileSpeedPct value of 0.04.
            // What the node gets for those depends on that overload.
            node.Extra = null;
            node.Icon = "v2:projectiles";
            node.Category = "Projectiles";
            // This tag marks the node as part of the projectile-routes group, as the block header
            // says. Its twin node own10105 does not set this tag.
            node.Tags = new List<string> { "projectile-routes" };
            node.TopicTerms = new List<string> { "Projectiles", "Снаряды" };

            // --- Magic Weapons [small] ---
            node = Tree.AddNode("own10100", "Magic Weapons", NodeSize.Small, Branch.Whisper, new Vector2(924f, 1700f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Magical } }
            });
            // The category "Magical Weapons" differs from the display name "Magic Weapons".
            // TopicTerms carry "magical" and "with magic" for search.
            node.Extra = null;
            node.Icon = "v2:magical";
            node.Category = "Magical Weapons";
            node.Tags = new List<string> { "magical" };
            node.TopicTerms = new List<string> { "Magical Weapons", "Магическое оружие", "magical", "with magic" };

            // --- Critical Strikes [small] ---
            node = Tree.AddNode("own10101", "Critical Strikes", NodeSize.Small, Branch.War, new Vector2(-980f, -1580f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc },
                new Mod(Stat.CritDamagePct, 0.06f, false) { Form = Form.Flat }
            });
            // This block starts the second run of the second theme set, ids own10101 to own10106.
            // Mods, icons, categories and TopicTerms repeat the first run at new positions.
            node.Extra = null;
            node.Icon = "v2:crit";
            node.Category = "Critical Strikes";
            node.TopicTerms = new List<string> { "Critical Strikes", "Критические удары" };

            // --- Phantom Strikes [small] ---
            node = Tree.AddNode("own10102", "Phantom Strikes", NodeSize.Small, Branch.Wind, new Vector2(1858f, -59f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.PhantomStrike } },
                new Mod(Stat.CritDamagePct, 0.08f, false) { Form = Form.Flat, Overs = new[] { Subject.PhantomStrike } }
            });
            node.Extra = null;
            node.Icon = "v2:phantom-strikes";
            node.Category = "Phantom Strikes";
            node.Tags = new List<string> { "phantom", "melee" };
            node.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары", "Phantom strike", "with phantom strikes", "фантомными ударами" };

            // --- Shared Rune Shield Regeneration [small] ---
            node = Tree.AddNode("own10103", "Shared Rune Shield Regeneration", NodeSize.Small, Branch.Whisper, new Vector2(-878f, 1639f), new List<Mod>
            {
                new Mod(Stat.LinkRegenTransferPct, 0.02f, false) { Form = Form.Flat, Overs = new[] { Subject.OfShield } }
            });
            node.Extra = null;
            node.Icon = "v2:link";
            node.Category = "Ally Links";
            node.TopicTerms = new List<string> { "Ally Links", "Связи с союзниками", "rune shield" };

            // --- Pickaxes [small] ---
            node = Tree.AddNode("own10104", "Pickaxes", NodeSize.Small, Branch.War, new Vector2(-1858f, -59f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } }
            });
            node.Extra = null;
            node.Icon = "v2:weapon-pickaxes";
            node.Category = "Pickaxes";
            node.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };

            // --- Projectile Paths [small] ---
            node = Tree.AddNode("own10105", "Projectile Paths", NodeSize.Small, Branch.Wind, new Vector2(980f, -1580f), new (Stat, float)[] { (Stat.ProjectileSpeedPct, 0.04f) });
            // This is the twin of own10099, with the same stat pair and icon. Its position (980,
            // -1580) is the negated x of Critical Strikes own10101 at (-980, -1580).
            node.Extra = null;
            node.Icon = "v2:projectiles";
            node.Category = "Projectiles";
            node.TopicTerms = new List<string> { "Projectiles", "Снаряды" };

            // --- Magic Weapons [small] ---
            node = Tree.AddNode("own10106", "Magic Weapons", NodeSize.Small, Branch.Whisper, new Vector2(878f, 1639f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Magical } }
            });
            node.Extra = null;
            node.Icon = "v2:magical";
            node.Category = "Magical Weapons";
            node.TopicTerms = new List<string> { "Magical Weapons", "Магическое оружие", "magical", "with magic" };

            // --- Fatal Edge [notable] ---
            node = Tree.AddNode("own10107", "Fatal Edge", NodeSize.Notable, Branch.War, new Vector2(-1060f, -1590f), new List<Mod>
            {
                new Mod(Stat.CritDamagePct, 0.15f, false) { Form = Form.Flat }
            });
            // Fatal Edge keeps only the crit damage part of the Critical Strikes nodes. It gives
            // 0.15 flat, 2.5 times the 0.06 on each small node, and has no CritChance mod.
            node.Extra = null;
            node.Icon = "v2:crit";
            node.Category = "Critical Strikes";
            node.TopicTerms = new List<string> { "Critical Strikes", "Критические удары" };

            // --- Unseen Executioner [notable] ---
            node = Tree.AddNode("own10108", "Unseen Executioner", NodeSize.Notable, Branch.Wind, new Vector2(1907f, -123f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc, Overs = new[] { Subject.PhantomStrike } },
                new Mod(Stat.CritDamagePct, 0.2f, false) { Form = Form.Flat, Overs = new[] { Subject.PhantomStrike } }
            });
            // Unseen Executioner scales both Phantom Strikes mods by 2.5: crit chance from 0.12 to
            // 0.3 and crit damage from 0.08 to 0.2, both still over PhantomStrike.
            node.Extra = null;
            node.Icon = "v2:phantom-strikes";
            node.Category = "Phantom Strikes";
            node.Tags = new List<string> { "phantom", "melee" };
            node.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары", "Phantom strike", "with phantom strikes", "фантомными ударами" };

            // --- Runic Thread [notable mastery] ---
            node = Tree.AddNode("own10109", "Runic Thread", NodeSize.Notable, Branch.Whisper, new Vector2(-847f, 1713f), new List<Mod>
            {
                new Mod(Stat.LinkRegenTransferPct, 0.05f, false) { Form = Form.Flat, Overs = new[] { Subject.OfShield } }
            });
            // Runic Thread gives 0.05 flat LinkRegenTransferPct over OfShield, 2.5 times the 0.02
            // on the small Shared Rune Shield Regeneration nodes.
            node.Extra = null;
            node.Icon = "v2:link";
            node.Category = "Ally Links";
            node.TopicTerms = new List<string> { "Ally Links", "Связи с союзниками", "rune shield" };
            // This block sets only the MasteryNotable flag. MasteryId and Options are not assigned
            // here, so they keep what AddNode left, unlike Swift Fray, which sets both.
            node.MasteryNotable = true;

            // --- Point Beneath the Helm [notable] ---
            node = Tree.AddNode("own10110", "Point Beneath the Helm", NodeSize.Notable, Branch.War, new Vector2(-1907f, -123f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } },
                new Mod(Stat.CritDamagePct, 0.2f, false) { Form = Form.Flat, Overs = new[] { Subject.Pickaxes } }
            });
            // Point Beneath the Helm is 2.5 times the small crit Pickaxes nodes for crit chance
            // (0.3 against 0.12). It also adds a flat CritDamagePct of 0.2 over Pickaxes, a stat
            // those small nodes do not have.
            node.Extra = null;
            node.Icon = "v2:weapon-pickaxes";
            node.Category = "Pickaxes";
            // These Tags are the same list as on own10098. The two nodes share theme, icon,
            // category and TopicTerms.
            node.Tags = new List<string> { "Кирки", "Pickaxes", "Критические удары" };
            node.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };
        }
    }
}
