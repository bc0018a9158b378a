/*
 * Registers one batch of passive-tree nodes, own12082 through own12121, into the shared Tree
 * through Tree.AddNode, as one part of the static partial CleanTree class. Every entry follows the
 * same steps. AddNode receives the id, display name, size, branch, 2D position and starting mods,
 * and returns the node. The method then fills Extra, Icon, Category and search terms on that
 * returned object. Notable entries may also get a mastery id and a fresh list of selectable
 * options. Most Toil entries at positive x face a Steel entry at the same y with x negated, so the
 * two sides of the tree mirror each other.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// The method takes no arguments, returns nothing and runs straight through. It never reads
        /// back a node it built, so entries depend on one another only through whatever
        /// Tree.AddNode does with them. Ids rise by one per entry, from own12082 to own12121.
        /// </summary>
        private static void Nodes65()
        {
            // Reassigned by every AddNode call. The property sets that follow each call apply to
            // the node just returned. Moving one of those lines below the next AddNode call would
            // attach it to the wrong node.
            Node node;
            // Gets a new List before each notable's options are filled, so no two nodes are handed
            // the same list object. Reusing the old list instead would make later Add calls land
            // in an earlier node's options.
            List<NodeOption> options;
            // Used where an option's Mods are set in a separate statement. The variable gets a new
            // object each time, so options already added keep their own Mods.
            NodeOption option;

            // Position (2559, 1027) on Toil is mirrored by own12086 at (-2559, 1027) on Steel. The
            // mod sets both Form and Overs in its initializer, while some later mods leave Form
            // unset and so keep the Mod default.
            node = Tree.AddNode("own12082", "Lasting Roots", NodeSize.Small, Branch.Toil, new Vector2(2559f, 1027f), new List<Mod>(){new Mod(Stat.AilmentDurationPct, 0.06f, false){Form = Form.Inc, Overs = new Subject[]{Subject.Immobilize}}});
            // Extra is assigned null explicitly on every entry, instead of being left to whatever
            // AddNode gives it.
            node.Extra = null;
            node.Icon = "v2:immobilize";
            node.Category = "Immobilize";
            // In every entry that sets both, the first search term repeats Category. The following
            // terms add phrases matching the mod's subjects. Here, "immobilize" matches
            // Subject.Immobilize.
            node.TopicTerms = new List<string>(){"Immobilize", "Иммобилизация", "immobilize", "обездвиживание"};

            // No Overs array is given, so this mod is not narrowed to any subject. The search
            // terms are only the two category names.
            node = Tree.AddNode("own12083", "Forging the Link", NodeSize.Small, Branch.Steel, new Vector2(-2169f, 1703f), new List<Mod>(){new Mod(Stat.LinkRangePct, 0.04f, false){Form = Form.Inc}});
            node.Extra = null;
            node.Icon = "v2:link";
            node.Category = "Ally Links";
            node.TopicTerms = new List<string>(){"Ally Links", "Связи с союзниками"};

            // Value is negative (-0.04f) and no Form is set. Overs names only Subject.AltAttack.
            // Mirrored by own12090 at (590, -2730), not by own12087 at -590.
            node = Tree.AddNode("own12084", "Alternate Attacks", NodeSize.Small, Branch.Flesh, new Vector2(390f, -2730f), new List<Mod>(){new Mod(Stat.CostPct, -0.04f, false){Overs = new Subject[]{Subject.AltAttack}}});
            node.Extra = null;
            node.Icon = "v2:alternative";
            node.Category = "Alternative Attacks";
            node.TopicTerms = new List<string>(){"Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks"};

            node = Tree.AddNode("own12085", "Open Mark", NodeSize.Small, Branch.Toil, new Vector2(2169f, 1703f), new List<Mod>(){new Mod(Stat.CritChance, 0.12f, false){Form = Form.Inc, Overs = new Subject[]{Subject.VsImmobilized}}});
            node.Extra = null;
            node.Icon = "v2:immobilize";
            node.Category = "Immobilize";
            node.TopicTerms = new List<string>(){"Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным"};

            // Overs lists two subjects, Swords and Attack. The search terms add "attack" and "with
            // attacks" for the second one. Compare own12098, which has only Subject.Swords and
            // leaves those terms out.
            node = Tree.AddNode("own12086", "Swords", NodeSize.Small, Branch.Steel, new Vector2(-2559f, 1027f), new List<Mod>(){new Mod(Stat.CostPct, -0.04f, false){Overs = new Subject[]{Subject.Swords, Subject.Attack}}});
            node.Extra = null;
            node.Icon = "v2:weapon-swords";
            node.Category = "Swords";
            node.TopicTerms = new List<string>(){"Swords", "Мечи", "sword", "with swords", "attack", "with attacks"};

            // This Bleeding entry uses Stat.AilmentDamagePct. The later small Bleeding entries
            // (own12093, own12099, own12105) use Stat.AilmentBuildPct with 0.16f, so the same
            // display name does not identify the effect.
            node = Tree.AddNode("own12087", "Bleeding", NodeSize.Small, Branch.Flesh, new Vector2(-590f, -2730f), new List<Mod>(){new Mod(Stat.AilmentDamagePct, 0.08f, false){Overs = new Subject[]{Subject.Bleeding}}});
            node.Extra = null;
            node.Icon = "v2:bleed";
            node.Category = "Bleeding";
            node.TopicTerms = new List<string>(){"Bleeding", "Кровотечение", "bleed", "bleeding"};

            // Second "Lasting Roots", with mods identical to own12082. Entries sharing a name
            // differ only by id and position, so the id is the only unique key here.
            node = Tree.AddNode("own12088", "Lasting Roots", NodeSize.Small, Branch.Toil, new Vector2(2659f, 854f), new List<Mod>(){new Mod(Stat.AilmentDurationPct, 0.06f, false){Form = Form.Inc, Overs = new Subject[]{Subject.Immobilize}}});
            node.Extra = null;
            node.Icon = "v2:immobilize";
            node.Category = "Immobilize";
            node.TopicTerms = new List<string>(){"Immobilize", "Иммобилизация", "immobilize", "обездвиживание"};

            // Mirror of own12088 below: (-2069, 1876) on Steel against (2069, 1876) on Toil. Its
            // mod matches own12083 exactly.
            node = Tree.AddNode("own12089", "Forging the Link", NodeSize.Small, Branch.Steel, new Vector2(-2069f, 1876f), new List<Mod>(){new Mod(Stat.LinkRangePct, 0.04f, false){Form = Form.Inc}});
            node.Extra = null;
            node.Icon = "v2:link";
            node.Category = "Ally Links";
            node.TopicTerms = new List<string>(){"Ally Links", "Связи с союзниками"};

            node = Tree.AddNode("own12090", "Alternate Attacks", NodeSize.Small, Branch.Flesh, new Vector2(590f, -2730f), new List<Mod>(){new Mod(Stat.CostPct, -0.04f, false){Overs = new Subject[]{Subject.AltAttack}}});
            node.Extra = null;
            node.Icon = "v2:alternative";
            node.Category = "Alternative Attacks";
            node.TopicTerms = new List<string>(){"Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks"};

            // Same Overs and Form as the "Open Mark" entries, but with Stat.CritDamagePct and half
            // their value: 0.06f against 0.12f.
            node = Tree.AddNode("own12091", "Stake Through", NodeSize.Small, Branch.Toil, new Vector2(2069f, 1876f), new List<Mod>(){new Mod(Stat.CritDamagePct, 0.06f, false){Form = Form.Inc, Overs = new Subject[]{Subject.VsImmobilized}}});
            node.Extra = null;
            node.Icon = "v2:immobilize";
            node.Category = "Immobilize";
            node.TopicTerms = new List<string>(){"Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным"};

            node = Tree.AddNode("own12092", "Swords", NodeSize.Small, Branch.Steel, new Vector2(-2659f, 854f), new List<Mod>(){new Mod(Stat.CostPct, -0.04f, false){Overs = new Subject[]{Subject.Swords, Subject.Attack}}});
            node.Extra = null;
            node.Icon = "v2:weapon-swords";
            node.Category = "Swords";
            node.TopicTerms = new List<string>(){"Swords", "Мечи", "sword", "with swords", "attack", "with attacks"};

            // Bleeding placed further out at (-780, -2860), mirrored by the Alternate Attacks
            // entry own12096 at (780, -2860).
            node = Tree.AddNode("own12093", "Bleeding", NodeSize.Small, Branch.Flesh, new Vector2(-780f, -2860f), new List<Mod>(){new Mod(Stat.AilmentBuildPct, 0.16f, false){Overs = new Subject[]{Subject.Bleeding}}});
            node.Extra = null;
            node.Icon = "v2:bleed";
            node.Category = "Bleeding";
            node.TopicTerms = new List<string>(){"Bleeding", "Кровотечение", "bleed", "bleeding"};

            node = Tree.AddNode("own12094", "Lasting Roots", NodeSize.Small, Branch.Toil, new Vector2(2867f, 755f), new List<Mod>(){new Mod(Stat.AilmentDurationPct, 0.06f, false){Form = Form.Inc, Overs = new Subject[]{Subject.Immobilize}}});
            node.Extra = null;
            node.Icon = "v2:immobilize";
            node.Category = "Immobilize";
            node.TopicTerms = new List<string>(){"Immobilize", "Иммобилизация", "immobilize", "обездвиживание"};

            // Form.Flat, with Subject.OfHealth in Overs. The extra search term "health" follows
            // from that subject. own12101, own12107 and the notable own12113 repeat this subject.
            node = Tree.AddNode("own12095", "Shared Health Regeneration", NodeSize.Small, Branch.Steel, new Vector2(-2087f, 2105f), new List<Mod>(){new Mod(Stat.LinkRegenTransferPct, 0.02f, false){Form = Form.Flat, Overs = new Subject[]{Subject.OfHealth}}});
            node.Extra = null;
            node.Icon = "v2:link";
            node.Category = "Ally Links";
            node.TopicTerms = new List<string>(){"Ally Links", "Связи с союзниками", "health"};

            // Overs combines AltAttack with Staggering, and "stagger" is appended to the search
            // terms to match. own12102 and own12108 carry the same pair.
            node = Tree.AddNode("own12096", "Alternate Attacks", NodeSize.Small, Branch.Flesh, new Vector2(780f, -2860f), new List<Mod>(){new Mod(Stat.AilmentBuildPct, 0.16f, false){Overs = new Subject[]{Subject.AltAttack, Subject.Staggering}}});
            node.Extra = null;
            node.Icon = "v2:alternative";
            node.Category = "Alternative Attacks";
            node.TopicTerms = new List<string>(){"Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks", "stagger"};

            node = Tree.AddNode("own12097", "Stake Through", NodeSize.Small, Branch.Toil, new Vector2(2087f, 2105f), new List<Mod>(){new Mod(Stat.CritDamagePct, 0.06f, false){Form = Form.Inc, Overs = new Subject[]{Subject.VsImmobilized}}});
            node.Extra = null;
            node.Icon = "v2:immobilize";
            node.Category = "Immobilize";
            node.TopicTerms = new List<string>(){"Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным"};

            // From here on, Swords entries use Stat.DamagePct with a single Swords subject. The
            // earlier ones at own12086 and own12092 use a negative CostPct over Swords and Attack.
            node = Tree.AddNode("own12098", "Swords", NodeSize.Small, Branch.Steel, new Vector2(-2867f, 755f), new List<Mod>(){new Mod(Stat.DamagePct, 0.08f, false){Overs = new Subject[]{Subject.Swords}}});
            node.Extra = null;
            node.Icon = "v2:weapon-swords";
            node.Category = "Swords";
            node.TopicTerms = new List<string>(){"Swords", "Мечи", "sword", "with swords"};

            node = Tree.AddNode("own12099", "Bleeding", NodeSize.Small, Branch.Flesh, new Vector2(-580f, -2820f), new List<Mod>(){new Mod(Stat.AilmentBuildPct, 0.16f, false){Overs = new Subject[]{Subject.Bleeding}}});
            node.Extra = null;
            node.Icon = "v2:bleed";
            node.Category = "Bleeding";
            node.TopicTerms = new List<string>(){"Bleeding", "Кровотечение", "bleed", "bleeding"};

            // Flat ImmobilizeChance with no Overs. As with other mods carrying no subject, the
            // search terms stop at the two category names.
            node = Tree.AddNode("own12100", "Immobilize Chance", NodeSize.Small, Branch.Toil, new Vector2(2732f, 908f), new List<Mod>(){new Mod(Stat.ImmobilizeChance, 0.04f, false){Form = Form.Flat}});
            node.Extra = null;
            node.Icon = "v2:immobilize";
            node.Category = "Immobilize";
            node.TopicTerms = new List<string>(){"Immobilize", "Иммобилизация"};

            node = Tree.AddNode("own12101", "Shared Health Regeneration", NodeSize.Small, Branch.Steel, new Vector2(-2152f, 1912f), new List<Mod>(){new Mod(Stat.LinkRegenTransferPct, 0.02f, false){Form = Form.Flat, Overs = new Subject[]{Subject.OfHealth}}});
            node.Extra = null;
            node.Icon = "v2:link";
            node.Category = "Ally Links";
            node.TopicTerms = new List<string>(){"Ally Links", "Связи с союзниками", "health"};

            node = Tree.AddNode("own12102", "Alternate Attacks", NodeSize.Small, Branch.Flesh, new Vector2(580f, -2820f), new List<Mod>(){new Mod(Stat.AilmentBuildPct, 0.16f, false){Overs = new Subject[]{Subject.AltAttack, Subject.Staggering}}});
            node.Extra = null;
            node.Icon = "v2:alternative";
            node.Category = "Alternative Attacks";
            node.TopicTerms = new List<string>(){"Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks", "stagger"};

            // Same subject and Form as "Open Mark" and "Stake Through", but the stat is DamagePct
            // at 0.08f. That makes three Toil names sharing Subject.VsImmobilized.
            node = Tree.AddNode("own12103", "Pinned Prey", NodeSize.Small, Branch.Toil, new Vector2(2152f, 1912f), new List<Mod>(){new Mod(Stat.DamagePct, 0.08f, false){Form = Form.Inc, Overs = new Subject[]{Subject.VsImmobilized}}});
            node.Extra = null;
            node.Icon = "v2:immobilize";
            node.Category = "Immobilize";
            node.TopicTerms = new List<string>(){"Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным"};

            node = Tree.AddNode("own12104", "Swords", NodeSize.Small, Branch.Steel, new Vector2(-2732f, 908f), new List<Mod>(){new Mod(Stat.DamagePct, 0.08f, false){Overs = new Subject[]{Subject.Swords}}});
            node.Extra = null;
            node.Icon = "v2:weapon-swords";
            node.Category = "Swords";
            node.TopicTerms = new List<string>(){"Swords", "Мечи", "sword", "with swords"};

            node = Tree.AddNode("own12105", "Bleeding", NodeSize.Small, Branch.Flesh, new Vector2(-420f, -2880f), new List<Mod>(){new Mod(Stat.AilmentBuildPct, 0.16f, false){Overs = new Subject[]{Subject.Bleeding}}});
            node.Extra = null;
            node.Icon = "v2:bleed";
            node.Category = "Bleeding";
            node.TopicTerms = new List<string>(){"Bleeding", "Кровотечение", "bleed", "bleeding"};

            // Fourth and last small "Lasting Roots", at (2704, 1076), mirrored by own12110 at
            // (-2704, 1076).
            node = Tree.AddNode("own12106", "Lasting Roots", NodeSize.Small, Branch.Toil, new Vector2(2704f, 1076f), new List<Mod>(){new Mod(Stat.AilmentDurationPct, 0.06f, false){Form = Form.Inc, Overs = new Subject[]{Subject.Immobilize}}});
            node.Extra = null;
            node.Icon = "v2:immobilize";
            node.Category = "Immobilize";
            node.TopicTerms = new List<string>(){"Immobilize", "Иммобилизация", "immobilize", "обездвиживание"};

            node = Tree.AddNode("own12107", "Shared Health Regeneration", NodeSize.Small, Branch.Steel, new Vector2(-2284f, 1804f), new List<Mod>(){new Mod(Stat.LinkRegenTransferPct, 0.02f, false){Form = Form.Flat, Overs = new Subject[]{Subject.OfHealth}}});
            node.Extra = null;
            node.Icon = "v2:link";
            node.Category = "Ally Links";
            node.TopicTerms = new List<string>(){"Ally Links", "Связи с союзниками", "health"};

            node = Tree.AddNode("own12108", "Alternate Attacks", NodeSize.Small, Branch.Flesh, new Vector2(420f, -2880f), new List<Mod>(){new Mod(Stat.AilmentBuildPct, 0.16f, false){Overs = new Subject[]{Subject.AltAttack, Subject.Staggering}}});
            node.Extra = null;
            node.Icon = "v2:alternative";
            node.Category = "Alternative Attacks";
            node.TopicTerms = new List<string>(){"Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks", "stagger"};

            node = Tree.AddNode("own12109", "Open Mark", NodeSize.Small, Branch.Toil, new Vector2(2284f, 1804f), new List<Mod>(){new Mod(Stat.CritChance, 0.12f, false){Form = Form.Inc, Overs = new Subject[]{Subject.VsImmobilized}}});
            node.Extra = null;
            node.Icon = "v2:immobilize";
            node.Category = "Immobilize";
            node.TopicTerms = new List<string>(){"Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным"};

            node = Tree.AddNode("own12110", "Swords", NodeSize.Small, Branch.Steel, new Vector2(-2704f, 1076f), new List<Mod>(){new Mod(Stat.DamagePct, 0.08f, false){Overs = new Subject[]{Subject.Swords}}});
            node.Extra = null;
            node.Icon = "v2:weapon-swords";
            node.Category = "Swords";
            node.TopicTerms = new List<string>(){"Swords", "Мечи", "sword", "with swords"};

            // First notable. After the shared fields come MasteryNotable, a MasteryId and a new
            // options list. Its base mod uses the same stat and subject as the small Bleeding
            // entries, but at 0.4f instead of 0.16f.
            node = Tree.AddNode("own12111", "Crimson Thread's Trace", NodeSize.Notable, Branch.Flesh, new Vector2(-330f, -3010f), new List<Mod>(){new Mod(Stat.AilmentBuildPct, 0.4f, false){Overs = new Subject[]{Subject.Bleeding}}});
            node.Extra = null;
            node.Icon = "v2:bleed";
            node.Category = "Bleeding";
            node.TopicTerms = new List<string>(){"Bleeding", "Кровотечение", "bleed", "bleeding"};
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:plan-bleed";
            options = new List<NodeOption>();
            // Options built in one expression, with Mods inside the initializer. Each of the first
            // two carries a single mod with value 1f and no Form or Overs.
            options.Add(new NodeOption(){Name = "Пересадка раны", Id = "o1708", Icon = "v2m:plan-bleed-m-57288206", Broken = false, Extra = null, Mods = new List<Mod>(){new Mod(Stat.MasteryBleed1, 1f, false)}});
            options.Add(new NodeOption(){Name = "Рана к земле", Id = "o1709", Icon = "v2m:plan-bleed-m-78fedad8", Broken = false, Extra = null, Mods = new List<Mod>(){new Mod(Stat.MasteryBleed2, 1f, false)}});
            // The only option in this list with non-null Extra text. Its mod sets Form.Flat, which
            // the two options above it leave unset.
            options.Add(new NodeOption(){Name = "Unclosing Wound", Id = "o1710", Icon = "v2m:newtry-BleedWhileMoving", Broken = false, Extra = "Кровотечение на враге не затухает, пока он движется — самостоятельно или от внешнего воздействия, включая отталкивание. Когда цель останавливается, затухание возобновляется. Эффект сам не накладывает кровотечение.", Mods = new List<Mod>(){new Mod(Stat.BleedWhileMoving, 1f, false){Form = Form.Flat}}});
            options.Add(new NodeOption(){Name = "Blood Burst", Id = "o1711", Icon = "v2m:newtry-BleedBurstPct", Broken = false, Extra = null, Mods = new List<Mod>(){new Mod(Stat.BleedBurstPct, 0.5f, false){Form = Form.Inc}}});
            // Built in two statements, with Mods assigned after construction. The object is the
            // same one added on the next lines, so either style yields an identical option.
            option = new NodeOption(){Name = "Кровь в движении", Id = "o1712", Icon = "v2m:newtry-bleed-moving", Broken = false, Extra = null};
            // The only mod in this batch whose third constructor argument is true. Overs pairs
            // Bleeding with VsMoving.
            option.Mods = new List<Mod>(){new Mod(Stat.AilmentDamagePct, 0.5f, true){Overs = new Subject[]{Subject.Bleeding, Subject.VsMoving}}};
            options.Add(option);
            // Five options, with ids o1708 through o1712. The next notable replaces the options
            // variable with a new list, so this node keeps the one built here.
            node.Options = options;

            // A notable whose base mod is Flat ImmobilizeChance at 0.1f. That is larger than the
            // 0.04f of the small own12100.
            node = Tree.AddNode("own12112", "Rootwarden", NodeSize.Notable, Branch.Toil, new Vector2(2772f, 1219f), new List<Mod>(){new Mod(Stat.ImmobilizeChance, 0.1f, false){Form = Form.Flat}});
            node.Extra = null;
            node.Icon = "v2:immobilize";
            node.Category = "Immobilize";
            node.TopicTerms = new List<string>(){"Immobilize", "Иммобилизация"};
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:immobilize";
            options = new List<NodeOption>();
            option = new NodeOption(){Name = "Choking Roots", Id = "o2471", Icon = "v2m:newtry-ChokingRoots", Broken = false, Extra = null};
            // Value 2f with Form.Inc. Overs mixes Subject.Poisoning with Subject.VsImmobilized, so
            // this option reaches a subject outside the node's Immobilize category.
            option.Mods = new List<Mod>(){new Mod(Stat.AilmentBuildPct, 2f, false){Form = Form.Inc, Overs = new Subject[]{Subject.Poisoning, Subject.VsImmobilized}}};
            options.Add(option);
            // Second and last option of this node (o2472). The node therefore offers two choices,
            // against five for own12111.
            options.Add(new NodeOption(){Name = "Rootburst", Id = "o2472", Icon = "v2m:newtry-Rootburst", Broken = false, Extra = null, Mods = new List<Mod>(){new Mod(Stat.ImmobilizeDeathBurst, 1f, false){Form = Form.Flat}}});
            node.Options = options;

            // A notable with no MasteryNotable, MasteryId or options. It is also the only entry in
            // this batch that assigns Tags.
            node = Tree.AddNode("own12113", "Shieldbrother's Blood", NodeSize.Notable, Branch.Steel, new Vector2(-2442f, 1791f), new List<Mod>(){new Mod(Stat.LinkRegenTransferPct, 0.05f, false){Form = Form.Flat, Overs = new Subject[]{Subject.OfHealth}}});
            node.Extra = null;
            node.Icon = "v2:link";
            node.Category = "Ally Links";
            node.Tags = new List<string>(){"Связь: регенерация здоровья"};
            node.TopicTerms = new List<string>(){"Ally Links", "Связи с союзниками", "health"};

            // The base mod list holds three mods, all narrowed by Subject.AltAttack. The third
            // adds Staggering, like the small Alternate Attacks entries, but at 0.4f instead of
            // 0.16f.
            node = Tree.AddNode("own12114", "Broad Fray", NodeSize.Notable, Branch.Flesh, new Vector2(330f, -3010f), new List<Mod>(){new Mod(Stat.AttackSpeedPct, 0.075f, false){Form = Form.Inc, Overs = new Subject[]{Subject.AltAttack}}, new Mod(Stat.AreaPct, 0.1f, false){Form = Form.Inc, Overs = new Subject[]{Subject.AltAttack}}, new Mod(Stat.AilmentBuildPct, 0.4f, false){Overs = new Subject[]{Subject.AltAttack, Subject.Staggering}}});
            node.Extra = null;
            node.Icon = "v2:alternative";
            node.Category = "Alternative Attacks";
            node.TopicTerms = new List<string>(){"Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks", "stagger"};
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:plan-alternative";
            options = new List<NodeOption>();
            options.Add(new NodeOption(){Name = "Смена акцента", Id = "o1918", Icon = "v2m:plan-alternative-m-82bba830", Broken = false, Extra = null, Mods = new List<Mod>(){new Mod(Stat.MasteryAlternative1, 1f, false)}});
            options.Add(new NodeOption(){Name = "Альтернатива ведёт", Id = "o1919", Icon = "v2m:plan-alternative-m-311c8e05", Broken = false, Extra = null, Mods = new List<Mod>(){new Mod(Stat.MasteryAlternative2, 1f, false)}});
            // Extra holds the English description. The mod below carries the behaviour through a
            // single gate.
            option = new NodeOption(){Name = "Second Edge", Id = "o1920", Icon = "v2m:newtry-ChargeNextAttack-Hit", Broken = false, Extra = "Your alternative attack hitting an enemy charges your next attack. The charge is consumed when that attack is performed, even if it misses; spells do not consume it. Cooldown: 2 s."};
            // The mod is gated by Gate.On with Trigger.Hit, 0f and Subject.None, and narrowed to
            // AltAttack through Overs.
            option.Mods = new List<Mod>(){new Mod(Stat.ChargeNextAttack, 1f, false){Form = Form.Flat, Gates = new Gate[]{Gate.On(Trigger.Hit, 0f, Subject.None)}, Overs = new Subject[]{Subject.AltAttack}}};
            options.Add(option);
            node.Options = options;

            // A notable that combines the Flat ImmobilizeChance of own12112 with a CritChance
            // bonus over VsImmobilized. It has no mastery options.
            node = Tree.AddNode("own12115", "Snare Shot", NodeSize.Notable, Branch.Toil, new Vector2(2442f, 1791f), new List<Mod>(){new Mod(Stat.ImmobilizeChance, 0.1f, false){Form = Form.Flat}, new Mod(Stat.CritChance, 0.3f, false){Form = Form.Inc, Overs = new Subject[]{Subject.VsImmobilized}}});
            node.Extra = null;
            node.Icon = "v2:immobilize";
            node.Category = "Immobilize";
            node.TopicTerms = new List<string>(){"Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным"};

            // Three mods, all narrowed to Swords. Only the second carries a gate,
            // Gate.On(Trigger.Parry, 3f, Subject.None), and the search term "on parry" is added
            // for it.
            node = Tree.AddNode("own12116", "Iron Song", NodeSize.Notable, Branch.Steel, new Vector2(-2772f, 1219f), new List<Mod>(){new Mod(Stat.DamagePct, 0.2f, false){Form = Form.Inc, Overs = new Subject[]{Subject.Swords}}, new Mod(Stat.AttackSpeedPct, 0.15f, false){Form = Form.Inc, Gates = new Gate[]{Gate.On(Trigger.Parry, 3f, Subject.None)}, Overs = new Subject[]{Subject.Swords}}, new Mod(Stat.CritDamagePct, 0.2f, false){Form = Form.Flat, Overs = new Subject[]{Subject.Swords}}});
            node.Extra = null;
            node.Icon = "v2:weapon-swords";
            node.Category = "Swords";
            node.TopicTerms = new List<string>(){"Swords", "Мечи", "sword", "with swords", "on parry"};
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:plan-swords";
            options = new List<NodeOption>();
            option = new NodeOption(){Name = "Рунная кромка", Id = "o2443", Icon = "v2m:plan-siweapons-m-39b15965", Broken = false, Extra = null};
            // A Conversion mod with no Form. Overs lists three subjects: Slashing, Lightning and
            // Swords.
            option.Mods = new List<Mod>(){new Mod(Stat.Conversion, 0.5f, false){Overs = new Subject[]{Subject.Slashing, Subject.Lightning, Subject.Swords}}};
            options.Add(option);
            option = new NodeOption(){Name = "Elemental Edge", Id = "o2444", Icon = "v2m:newtry-ElementalEdge", Broken = false, Extra = null};
            // The option's only mod. Its Overs lists three subjects: Swords, Elemental and
            // ChargedAttack.
            option.Mods = new List<Mod>(){new Mod(Stat.DamagePct, 0.6f, false){Form = Form.Inc, Overs = new Subject[]{Subject.Swords, Subject.Elemental, Subject.ChargedAttack}}};
            options.Add(option);
            node.Options = options;

            // Uses the AddNode overload that takes a (Stat, float) tuple array instead of a
            // List<Mod>. Form, Overs and Gates cannot be given here, so any such settings come
            // only from that overload.
            node = Tree.AddNode("own12117", "Glancing Blow", NodeSize.Small, Branch.Flesh, new Vector2(-1270f, -2510f), new (Stat, float)[]{(Stat.GlancingChance, 0.02f)});
            node.Extra = null;
            node.Icon = "v2:glancing";
            node.Category = "Glancing Blows";
            node.TopicTerms = new List<string>(){"Glancing Blows", "Скользящие удары"};

            // Name equals the id, and the tuple array is empty via Array.Empty, which avoids
            // allocating. Icon and Category are null, and TopicTerms is never assigned, so it
            // keeps whatever AddNode left.
            node = Tree.AddNode("own12118", "own12118", NodeSize.Small, Branch.Toil, new Vector2(2809f, 155f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;

            // Icon uses the "v2m:" prefix seen on option icons, unlike the "v2:" icons of the
            // other nodes. Overs narrows the mod to both Ring and Prefixes.
            node = Tree.AddNode("own12119", "Ring prefixes", NodeSize.Small, Branch.Steel, new Vector2(-1539f, 2355f), new List<Mod>(){new Mod(Stat.EquipmentAffixEffectPct, 0.03f, false){Form = Form.Inc, Overs = new Subject[]{Subject.Ring, Subject.Prefixes}}});
            node.Extra = null;
            node.Icon = "v2m:newtry-ring-polished-bands";
            node.Category = "Rings";
            node.TopicTerms = new List<string>(){"Rings", "Кольца", "ring affixes", "аффиксы колец"};

            // The gate is built with the Gate constructor and Condition.Moving rather than Gate.On
            // with a trigger. The search term "while moving" mirrors that condition.
            node = Tree.AddNode("own12120", "Armour and Passive Evasion", NodeSize.Small, Branch.Flesh, new Vector2(1270f, -2510f), new List<Mod>(){new Mod(Stat.EvasionRatingPct, 0.0375f, false){Gates = new Gate[]{new Gate(Condition.Moving, 0f)}}});
            node.Extra = null;
            node.Icon = "v2:evasion";
            node.Category = "Evasion";
            node.TopicTerms = new List<string>(){"Evasion", "Уклонение", "while moving"};

            // Mirror of own12119: (1539, 2355) on Toil against (-1539, 2355) on Steel. Like
            // own12118, it has an empty tuple array, the id as its name, and null Icon and
            // Category.
            node = Tree.AddNode("own12121", "own12121", NodeSize.Small, Branch.Toil, new Vector2(1539f, 2355f), Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = null;
        }
    }
}
