/*
 * Registers forty passive-tree nodes, ids own12042 through own12081, by calling Tree.AddNode once
 * per node and passing each returned node straight to Dressed along with its icon, category and
 * search terms. The calls cycle through the Spark, Toil and Steel branches in that order, so each
 * branch gets every third id. Spark nodes sit near x = 0 with negative y, Toil nodes at positive x
 * and Steel nodes at negative x, and many Toil and Steel nodes mirror each other across x = 0. The
 * method keeps no state of its own. All results go through Tree.AddNode and Dressed.
 */
using System.Collections.Generic;
using UnityEngine;
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// In every statement, AddNode is the first argument of Dressed, so it runs first and its
        /// return value is what Dressed receives. The named arguments after it (icon, category,
        /// topicTerms and, on some nodes, tags or mastery data) are evaluated only after the node
        /// exists.
        /// </summary>
        private static void Nodes64()
        {
            // The single mod lists two subjects in Overs, AltAttack and Staggering. The "stagger"
            // entry in topicTerms goes with that second subject. No node in this method sits at
            // the mirrored point (-100, -2840).
            Dressed(Tree.AddNode(id: "own12042", name: "Alternate Attacks", size: NodeSize.Small, b: Branch.Spark, pos: new Vector2(100f, -2840f), mods: new List<Mod> {
                new Mod(Stat.AilmentBuildPct, 0.16f, more: false) { Overs = new[] { Subject.AltAttack, Subject.Staggering } },
            }), icon: "v2:alternative", category: "Alternative Attacks", topicTerms: new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks", "stagger" });
            // This node sets Form.Inc explicitly. The Swords node below uses the same DamagePct
            // and 0.08f but sets no Form, so the two nodes carry different Form values unless
            // Mod's default is Inc.
            Dressed(Tree.AddNode(id: "own12043", name: "Pinned Prey", size: NodeSize.Small, b: Branch.Toil, pos: new Vector2(2410f, 1507f), mods: new List<Mod> {
                new Mod(Stat.DamagePct, 0.08f, more: false) { Form = Form.Inc, Overs = new[] { Subject.VsImmobilized } },
            }), icon: "v2:immobilize", category: "Immobilize", topicTerms: new List<string> { "Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным" });
            // Names repeat throughout this method: four more Swords nodes follow. A node can be
            // told apart from its namesakes only by its id, position and mods.
            Dressed(Tree.AddNode(id: "own12044", name: "Swords", size: NodeSize.Small, b: Branch.Steel, pos: new Vector2(-2510f, 1333f), mods: new List<Mod> {
                new Mod(Stat.DamagePct, 0.08f, more: false) { Overs = new[] { Subject.Swords } },
            }), icon: "v2:weapon-swords", category: "Swords", topicTerms: new List<string> { "Swords", "Мечи", "sword", "with swords" });
            // This node at (-130, -2750) mirrors the Alternate Attacks node own12048 at (130,
            // -2750). Later Bleeding and Alternate Attacks pairs repeat the pattern:
            // own12051/own12054, own12057/own12060, own12063/own12066, own12069/own12072 and
            // own12075/own12078.
            Dressed(Tree.AddNode(id: "own12045", name: "Bleeding", size: NodeSize.Small, b: Branch.Spark, pos: new Vector2(-130f, -2750f), mods: new List<Mod> {
                new Mod(Stat.AilmentBuildPct, 0.16f, more: false) { Overs = new[] { Subject.Bleeding } },
            }), icon: "v2:bleed", category: "Bleeding", topicTerms: new List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding" });
            // ImmobilizeChance is Flat and has no Overs, so it names no subject. For that reason
            // its topicTerms hold only the two category terms and none of the "against immobilized
            // enemies" phrases.
            Dressed(Tree.AddNode(id: "own12046", name: "Immobilize Chance", size: NodeSize.Small, b: Branch.Toil, pos: new Vector2(2447f, 1262f), mods: new List<Mod> {
                new Mod(Stat.ImmobilizeChance, 0.04f, more: false) { Form = Form.Flat },
            }), icon: "v2:immobilize", category: "Immobilize", topicTerms: new List<string> { "Immobilize", "Иммобилизация" });
            // This Steel node at (-2317, 1488) mirrors the Toil node own12049 at (2317, 1488). Its
            // mod is scoped to OfHealth, and the extra "health" topic term matches that subject.
            Dressed(Tree.AddNode(id: "own12047", name: "Shared Health Regeneration", size: NodeSize.Small, b: Branch.Steel, pos: new Vector2(-2317f, 1488f), mods: new List<Mod> {
                new Mod(Stat.LinkRegenTransferPct, 0.02f, more: false) { Form = Form.Flat, Overs = new[] { Subject.OfHealth } },
            }), icon: "v2:link", category: "Ally Links", topicTerms: new List<string> { "Ally Links", "Связи с союзниками", "health" });
            // The mods and terms are identical to own12042. Only the id and position differ.
            Dressed(Tree.AddNode(id: "own12048", name: "Alternate Attacks", size: NodeSize.Small, b: Branch.Spark, pos: new Vector2(130f, -2750f), mods: new List<Mod> {
                new Mod(Stat.AilmentBuildPct, 0.16f, more: false) { Overs = new[] { Subject.AltAttack, Subject.Staggering } },
            }), icon: "v2:alternative", category: "Alternative Attacks", topicTerms: new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks", "stagger" });
            // The content repeats own12043 at a new point that mirrors own12047.
            Dressed(Tree.AddNode(id: "own12049", name: "Pinned Prey", size: NodeSize.Small, b: Branch.Toil, pos: new Vector2(2317f, 1488f), mods: new List<Mod> {
                new Mod(Stat.DamagePct, 0.08f, more: false) { Form = Form.Inc, Overs = new[] { Subject.VsImmobilized } },
            }), icon: "v2:immobilize", category: "Immobilize", topicTerms: new List<string> { "Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным" });
            // This Steel counterpart sits at (-2447, 1262), opposite the Toil node own12046 at
            // (2447, 1262).
            Dressed(Tree.AddNode(id: "own12050", name: "Swords", size: NodeSize.Small, b: Branch.Steel, pos: new Vector2(-2447f, 1262f), mods: new List<Mod> {
                new Mod(Stat.DamagePct, 0.08f, more: false) { Overs = new[] { Subject.Swords } },
            }), icon: "v2:weapon-swords", category: "Swords", topicTerms: new List<string> { "Swords", "Мечи", "sword", "with swords" });
            // Unlike the other small Bleeding nodes, this one carries two mods, both scoped to
            // Bleeding: the usual 0.16f AilmentBuildPct plus 0.08f AilmentDamagePct.
            Dressed(Tree.AddNode(id: "own12051", name: "Bleeding", size: NodeSize.Small, b: Branch.Spark, pos: new Vector2(-200f, -2790f), mods: new List<Mod> {
                new Mod(Stat.AilmentBuildPct, 0.16f, more: false) { Overs = new[] { Subject.Bleeding } },
                new Mod(Stat.AilmentDamagePct, 0.08f, more: false) { Overs = new[] { Subject.Bleeding } },
            }), icon: "v2:bleed", category: "Bleeding", topicTerms: new List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding" });
            // This node mirrors the Swords node own12056 at (-2516, 1222).
            Dressed(Tree.AddNode(id: "own12052", name: "Immobilize Chance", size: NodeSize.Small, b: Branch.Toil, pos: new Vector2(2516f, 1222f), mods: new List<Mod> {
                new Mod(Stat.ImmobilizeChance, 0.04f, more: false) { Form = Form.Flat },
            }), icon: "v2:immobilize", category: "Immobilize", topicTerms: new List<string> { "Immobilize", "Иммобилизация" });
            // The second mod, LinkRangePct, is Inc and has no Overs, so it names no subject. It is
            // the only range bonus among the small Ally Links nodes. The position mirrors
            // own12055.
            Dressed(Tree.AddNode(id: "own12053", name: "Shared Health Regeneration", size: NodeSize.Small, b: Branch.Steel, pos: new Vector2(-2316f, 1568f), mods: new List<Mod> {
                new Mod(Stat.LinkRegenTransferPct, 0.02f, more: false) { Form = Form.Flat, Overs = new[] { Subject.OfHealth } },
                new Mod(Stat.LinkRangePct, 0.04f, more: false) { Form = Form.Inc },
            }), icon: "v2:link", category: "Ally Links", topicTerms: new List<string> { "Ally Links", "Связи с союзниками", "health" });
            // CostPct carries a negative value, -0.04f, and is scoped to AltAttack alone. The
            // build mod above it lists both AltAttack and Staggering.
            Dressed(Tree.AddNode(id: "own12054", name: "Alternate Attacks", size: NodeSize.Small, b: Branch.Spark, pos: new Vector2(200f, -2790f), mods: new List<Mod> {
                new Mod(Stat.AilmentBuildPct, 0.16f, more: false) { Overs = new[] { Subject.AltAttack, Subject.Staggering } },
                new Mod(Stat.CostPct, -0.04f, more: false) { Overs = new[] { Subject.AltAttack } },
            }), icon: "v2:alternative", category: "Alternative Attacks", topicTerms: new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks", "stagger" });
            // This node mirrors own12053 at (-2316, 1568).
            Dressed(Tree.AddNode(id: "own12055", name: "Pinned Prey", size: NodeSize.Small, b: Branch.Toil, pos: new Vector2(2316f, 1568f), mods: new List<Mod> {
                new Mod(Stat.DamagePct, 0.08f, more: false) { Form = Form.Inc, Overs = new[] { Subject.VsImmobilized } },
            }), icon: "v2:immobilize", category: "Immobilize", topicTerms: new List<string> { "Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным" });
            // The negative CostPct lists both Swords and Attack. For that reason, "attack" and
            // "with attacks" are added to topicTerms here, as they are on own12080.
            Dressed(Tree.AddNode(id: "own12056", name: "Swords", size: NodeSize.Small, b: Branch.Steel, pos: new Vector2(-2516f, 1222f), mods: new List<Mod> {
                new Mod(Stat.DamagePct, 0.08f, more: false) { Overs = new[] { Subject.Swords } },
                new Mod(Stat.CostPct, -0.04f, more: false) { Overs = new[] { Subject.Swords, Subject.Attack } },
            }), icon: "v2:weapon-swords", category: "Swords", topicTerms: new List<string> { "Swords", "Мечи", "sword", "with swords", "attack", "with attacks" });
            // This is a plain small Bleeding node that mirrors own12060 at (130, -2640).
            Dressed(Tree.AddNode(id: "own12057", name: "Bleeding", size: NodeSize.Small, b: Branch.Spark, pos: new Vector2(-130f, -2640f), mods: new List<Mod> {
                new Mod(Stat.AilmentBuildPct, 0.16f, more: false) { Overs = new[] { Subject.Bleeding } },
            }), icon: "v2:bleed", category: "Bleeding", topicTerms: new List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding" });
            // This node mirrors own12062 at (-2351, 1207).
            Dressed(Tree.AddNode(id: "own12058", name: "Immobilize Chance", size: NodeSize.Small, b: Branch.Toil, pos: new Vector2(2351f, 1207f), mods: new List<Mod> {
                new Mod(Stat.ImmobilizeChance, 0.04f, more: false) { Form = Form.Flat },
            }), icon: "v2:immobilize", category: "Immobilize", topicTerms: new List<string> { "Immobilize", "Иммобилизация" });
            // LinkDamageTransferPct is Flat and has no subject, so only the two category terms
            // appear. The position mirrors own12061.
            Dressed(Tree.AddNode(id: "own12059", name: "Take an Ally's Damage", size: NodeSize.Small, b: Branch.Steel, pos: new Vector2(-2221f, 1433f), mods: new List<Mod> {
                new Mod(Stat.LinkDamageTransferPct, 0.02f, more: false) { Form = Form.Flat },
            }), icon: "v2:link", category: "Ally Links", topicTerms: new List<string> { "Ally Links", "Связи с союзниками" });
            // This node carries AttackSpeedPct 0.03f instead of the build bonus. With no
            // Staggering subject, its topicTerms drop "stagger".
            Dressed(Tree.AddNode(id: "own12060", name: "Alternate Attacks", size: NodeSize.Small, b: Branch.Spark, pos: new Vector2(130f, -2640f), mods: new List<Mod> {
                new Mod(Stat.AttackSpeedPct, 0.03f, more: false) { Overs = new[] { Subject.AltAttack } },
            }), icon: "v2:alternative", category: "Alternative Attacks", topicTerms: new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks" });
            // CritChance 0.12f Inc uses the same value as the Swords crit nodes own12062 and
            // own12068, scoped here to VsImmobilized.
            Dressed(Tree.AddNode(id: "own12061", name: "Open Mark", size: NodeSize.Small, b: Branch.Toil, pos: new Vector2(2221f, 1433f), mods: new List<Mod> {
                new Mod(Stat.CritChance, 0.12f, more: false) { Form = Form.Inc, Overs = new[] { Subject.VsImmobilized } },
            }), icon: "v2:immobilize", category: "Immobilize", topicTerms: new List<string> { "Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным" });
            // This node mirrors own12058 at (2351, 1207).
            Dressed(Tree.AddNode(id: "own12062", name: "Swords", size: NodeSize.Small, b: Branch.Steel, pos: new Vector2(-2351f, 1207f), mods: new List<Mod> {
                new Mod(Stat.CritChance, 0.12f, more: false) { Form = Form.Inc, Overs = new[] { Subject.Swords } },
            }), icon: "v2:weapon-swords", category: "Swords", topicTerms: new List<string> { "Swords", "Мечи", "sword", "with swords" });
            // This node mirrors own12066 at (220, -2660).
            Dressed(Tree.AddNode(id: "own12063", name: "Bleeding", size: NodeSize.Small, b: Branch.Spark, pos: new Vector2(-220f, -2660f), mods: new List<Mod> {
                new Mod(Stat.AilmentBuildPct, 0.16f, more: false) { Overs = new[] { Subject.Bleeding } },
            }), icon: "v2:bleed", category: "Bleeding", topicTerms: new List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding" });
            // The subject is Immobilize rather than VsImmobilized. The topicTerms match: they add
            // "immobilize" and its Russian counterpart instead of the phrases for enemies that are
            // already immobilized.
            Dressed(Tree.AddNode(id: "own12064", name: "Lasting Roots", size: NodeSize.Small, b: Branch.Toil, pos: new Vector2(2414f, 1139f), mods: new List<Mod> {
                new Mod(Stat.AilmentDurationPct, 0.06f, more: false) { Form = Form.Inc, Overs = new[] { Subject.Immobilize } },
            }), icon: "v2:immobilize", category: "Immobilize", topicTerms: new List<string> { "Immobilize", "Иммобилизация", "immobilize", "обездвиживание" });
            // This node mirrors own12067 at (2194, 1521).
            Dressed(Tree.AddNode(id: "own12065", name: "Take an Ally's Damage", size: NodeSize.Small, b: Branch.Steel, pos: new Vector2(-2194f, 1521f), mods: new List<Mod> {
                new Mod(Stat.LinkDamageTransferPct, 0.02f, more: false) { Form = Form.Flat },
            }), icon: "v2:link", category: "Ally Links", topicTerms: new List<string> { "Ally Links", "Связи с союзниками" });
            // This node repeats own12060's attack-speed mod at the mirror point of own12063.
            Dressed(Tree.AddNode(id: "own12066", name: "Alternate Attacks", size: NodeSize.Small, b: Branch.Spark, pos: new Vector2(220f, -2660f), mods: new List<Mod> {
                new Mod(Stat.AttackSpeedPct, 0.03f, more: false) { Overs = new[] { Subject.AltAttack } },
            }), icon: "v2:alternative", category: "Alternative Attacks", topicTerms: new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks" });
            // This node repeats own12061's content at the mirror point of own12065.
            Dressed(Tree.AddNode(id: "own12067", name: "Open Mark", size: NodeSize.Small, b: Branch.Toil, pos: new Vector2(2194f, 1521f), mods: new List<Mod> {
                new Mod(Stat.CritChance, 0.12f, more: false) { Form = Form.Inc, Overs = new[] { Subject.VsImmobilized } },
            }), icon: "v2:immobilize", category: "Immobilize", topicTerms: new List<string> { "Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным" });
            // This node mirrors own12064 at (2414, 1139).
            Dressed(Tree.AddNode(id: "own12068", name: "Swords", size: NodeSize.Small, b: Branch.Steel, pos: new Vector2(-2414f, 1139f), mods: new List<Mod> {
                new Mod(Stat.CritChance, 0.12f, more: false) { Form = Form.Inc, Overs = new[] { Subject.Swords } },
            }), icon: "v2:weapon-swords", category: "Swords", topicTerms: new List<string> { "Swords", "Мечи", "sword", "with swords" });
            // This Medium node gives 0.4f AilmentBuildPct, 2.5 times the 0.16f of the small
            // Bleeding nodes (0.16 × 2.5 = 0.4), and lists both Bleeding and VsBleeding. It
            // carries a masteryId and five NodeOption entries, o1690 to o1694, each with its own
            // mod list. Only o1692 has Extra text, and each option sets Broken to false. The last
            // option's Mod passes no more argument, so it takes the constructor's default.
            Dressed(Tree.AddNode(id: "own12069", name: "Open Wound", size: NodeSize.Medium, b: Branch.Spark, pos: new Vector2(-320f, -2600f), mods: new List<Mod> {
                new Mod(Stat.AilmentBuildPct, 0.4f, more: false) { Overs = new[] { Subject.Bleeding, Subject.VsBleeding } },
            }), icon: "v2:bleed", category: "Bleeding", topicTerms: new List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding", "against bleeding enemies" }, masteryNotable: true, masteryId: "cat:pov:plan-bleed", options: new List<NodeOption> {
                new NodeOption { Name = "Пересадка раны", Id = "o1690", Icon = "v2m:plan-bleed-m-57288206", Broken = false, Extra = null, Mods = new List<Mod> {
                    new Mod(Stat.MasteryBleed1, 1, more: false), } },
                new NodeOption { Name = "Рана к земле", Id = "o1691", Icon = "v2m:plan-bleed-m-78fedad8", Broken = false, Extra = null, Mods = new List<Mod> {
                    new Mod(Stat.MasteryBleed2, 1, more: false), } },
                new NodeOption { Name = "Unclosing Wound", Id = "o1692", Icon = "v2m:newtry-BleedWhileMoving", Broken = false, Extra = "Кровотечение на враге не затухает, пока он движется — самостоятельно или от внешнего воздействия, включая отталкивание. Когда цель останавливается, затухание возобновляется. Эффект сам не накладывает кровотечение.", Mods = new List<Mod> {
                    new Mod(Stat.BleedWhileMoving, 1, more: false) { Form = Form.Flat }, } },
                new NodeOption { Name = "Blood Burst", Id = "o1693", Icon = "v2m:newtry-BleedBurstPct", Broken = false, Extra = null, Mods = new List<Mod> {
                    new Mod(Stat.BleedBurstPct, 0.5f, more: false) { Form = Form.Inc }, } },
                new NodeOption { Name = "Кровь в движении", Id = "o1694", Icon = "v2m:newtry-bleed-moving", Broken = false, Extra = null, Mods = new List<Mod> {
                    new Mod(Stat.AilmentDamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Bleeding, Subject.VsMoving } }, } },
            });
            // masteryNotable is true here, but masteryId and options are omitted, so Dressed uses
            // whatever it takes when they are absent. Both mods are 2.5 times their small
            // counterparts: chance 0.1 against 0.04, and duration 0.15 against own12064's 0.06.
            Dressed(Tree.AddNode(id: "own12070", name: "Bramble Snare", size: NodeSize.Medium, b: Branch.Toil, pos: new Vector2(2412f, 1023f), mods: new List<Mod> {
                new Mod(Stat.ImmobilizeChance, 0.1f, more: false) { Form = Form.Flat },
                new Mod(Stat.AilmentDurationPct, 0.15f, more: false) { Form = Form.Inc, Overs = new[] { Subject.Immobilize } },
            }), icon: "v2:immobilize", category: "Immobilize", topicTerms: new List<string> { "Immobilize", "Иммобилизация", "immobilize", "обездвиживание" }, masteryNotable: true);
            // Both values are 2.5 times the small Ally Links figures: 0.05 against 0.02, and range
            // 0.1 against 0.04. Option o1606 pairs a 0.25 ModifierTransferPct for
            // AttackSpeedBonuses with AttackSpeedPct -0.5f on LinkedAlly, and that second Mod
            // omits more. The mastery options use the integer literal 1, which C# widens
            // implicitly to the floating-point value parameter the other calls fill with float
            // literals. Only o1609 has Extra text.
            Dressed(Tree.AddNode(id: "own12071", name: "Shared Wound", size: NodeSize.Medium, b: Branch.Steel, pos: new Vector2(-2092f, 1577f), mods: new List<Mod> {
                new Mod(Stat.LinkDamageTransferPct, 0.05f, more: false) { Form = Form.Flat },
                new Mod(Stat.LinkRangePct, 0.1f, more: false) { Form = Form.Inc },
            }), icon: "v2:link", category: "Ally Links", topicTerms: new List<string> { "Ally Links", "Связи с союзниками" }, masteryNotable: true, masteryId: "cat:pov:plan-link", options: new List<NodeOption> {
                new NodeOption { Name = "Разделить темп", Id = "o1606", Icon = "v2m:newtry-ModifierTransferPct", Broken = false, Extra = null, Mods = new List<Mod> {
                    new Mod(Stat.ModifierTransferPct, 0.25f, more: false) { Form = Form.Flat, Overs = new[] { Subject.AttackSpeedBonuses } },
                    new Mod(Stat.AttackSpeedPct, -0.5f) { Form = Form.Inc, Overs = new[] { Subject.LinkedAlly } }, } },
                new NodeOption { Name = "Связь со спутником", Id = "o1607", Icon = "v2m:plan-link-m-ed854452", Broken = false, Extra = null, Mods = new List<Mod> {
                    new Mod(Stat.MasteryLink2, 1, more: false) { Form = Form.Flat }, } },
                new NodeOption { Name = "Командный трамплин", Id = "o1608", Icon = "v2m:plan-link-m-team-launch", Broken = false, Extra = null, Mods = new List<Mod> {
                    new Mod(Stat.MasteryLink3, 1, more: false) { Form = Form.Flat }, } },
                new NodeOption { Name = "Адреналин союзников", Id = "o1609", Icon = "v2m:newtry-LinkAdrenaline", Broken = false, Extra = "Действия связанных союзников, дающие адреналин, также дают его носителю. Союзники сохраняют своё начисление; пересылка по цепочке невозможна.", Mods = new List<Mod> {
                    new Mod(Stat.LinkAdrenaline, 1, more: false), } },
            });
            // Only the attack-speed mod carries a Gates entry, built on Trigger.Dodge; the crit
            // mod has none. The "on dodge" topic term goes with that gate. Attack speed here is
            // 0.15f, five times the small node's 0.03f. The position mirrors own12069.
            Dressed(Tree.AddNode(id: "own12072", name: "Blade's Other End", size: NodeSize.Medium, b: Branch.Spark, pos: new Vector2(320f, -2600f), mods: new List<Mod> {
                new Mod(Stat.AttackSpeedPct, 0.15f, more: false) { Gates = new[] { Gate.On(Trigger.Dodge, 3f, Subject.None) }, Overs = new[] { Subject.AltAttack } },
                new Mod(Stat.CritChance, 0.3f, more: false) { Form = Form.Inc, Overs = new[] { Subject.AltAttack } },
            }), icon: "v2:alternative", category: "Alternative Attacks", topicTerms: new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks", "on dodge" });
            // masteryNotable is set but no options are given, as on own12070. The crit chance is
            // 0.3f, 2.5 times the small Open Mark's 0.12f.
            Dressed(Tree.AddNode(id: "own12073", name: "Nowhere to Run", size: NodeSize.Medium, b: Branch.Toil, pos: new Vector2(2092f, 1577f), mods: new List<Mod> {
                new Mod(Stat.CritChance, 0.3f, more: false) { Form = Form.Inc, Overs = new[] { Subject.VsImmobilized } },
                new Mod(Stat.CritDamagePct, 0.15f, more: false) { Form = Form.Inc, Overs = new[] { Subject.VsImmobilized } },
            }), icon: "v2:immobilize", category: "Immobilize", topicTerms: new List<string> { "Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным" }, masteryNotable: true);
            // This node has a single crit mod and no masteryNotable flag, although it mirrors the
            // flagged own12070 at (2412, 1023).
            Dressed(Tree.AddNode(id: "own12074", name: "Gap in the Mail", size: NodeSize.Medium, b: Branch.Steel, pos: new Vector2(-2412f, 1023f), mods: new List<Mod> {
                new Mod(Stat.CritChance, 0.3f, more: false) { Form = Form.Inc, Overs = new[] { Subject.Swords } },
            }), icon: "v2:weapon-swords", category: "Swords", topicTerms: new List<string> { "Swords", "Мечи", "sword", "with swords" });
            // The build mod is ungated, while the 0.6f damage mod applies under a Trigger.Parry
            // gate, which is why "on parry" is in topicTerms. Both mods set Form.Inc explicitly,
            // unlike the small Bleeding nodes, which leave Form unset.
            Dressed(Tree.AddNode(id: "own12075", name: "Scarlet Stream", size: NodeSize.Medium, b: Branch.Spark, pos: new Vector2(-210f, -2880f), mods: new List<Mod> {
                new Mod(Stat.AilmentBuildPct, 0.4f, more: false) { Form = Form.Inc, Overs = new[] { Subject.Bleeding } },
                new Mod(Stat.AilmentDamagePct, 0.6f, more: false) { Form = Form.Inc, Gates = new[] { Gate.On(Trigger.Parry, 3f, Subject.None) }, Overs = new[] { Subject.Bleeding } },
            }), icon: "v2:bleed", category: "Bleeding", topicTerms: new List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding", "on parry" });
            // This node combines the chance bonus from own12070 with a damage bonus 2.5 times
            // Pinned Prey's 0.08f. It mirrors own12080 at (-2599, 1258).
            Dressed(Tree.AddNode(id: "own12076", name: "Held Fast", size: NodeSize.Medium, b: Branch.Toil, pos: new Vector2(2599f, 1258f), mods: new List<Mod> {
                new Mod(Stat.ImmobilizeChance, 0.1f, more: false) { Form = Form.Flat },
                new Mod(Stat.DamagePct, 0.2f, more: false) { Form = Form.Inc, Overs = new[] { Subject.VsImmobilized } },
            }), icon: "v2:immobilize", category: "Immobilize", topicTerms: new List<string> { "Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным" });
            // This is the only node in this method that passes a tags list to Dressed. The node
            // otherwise pairs the link range and health-regeneration transfer mods.
            Dressed(Tree.AddNode(id: "own12077", name: "Outstretched Thread", size: NodeSize.Medium, b: Branch.Steel, pos: new Vector2(-2389f, 1622f), mods: new List<Mod> {
                new Mod(Stat.LinkRangePct, 0.1f, more: false) { Form = Form.Inc },
                new Mod(Stat.LinkRegenTransferPct, 0.05f, more: false) { Form = Form.Flat, Overs = new[] { Subject.OfHealth } },
            }), icon: "v2:link", category: "Ally Links", tags: new List<string> { "Связь: регенерация здоровья" }, topicTerms: new List<string> { "Ally Links", "Связи с союзниками", "health" });
            // Both mods carry the same Trigger.PrimaryAttackHit gate, and the trigger appears in
            // topicTerms in English and Russian. CostPct is negative again, at -0.075f.
            Dressed(Tree.AddNode(id: "own12078", name: "Stubborn Press", size: NodeSize.Medium, b: Branch.Spark, pos: new Vector2(210f, -2880f), mods: new List<Mod> {
                new Mod(Stat.CostPct, -0.075f, more: false) { Gates = new[] { Gate.On(Trigger.PrimaryAttackHit, 3f, Subject.None) }, Overs = new[] { Subject.AltAttack } },
                new Mod(Stat.AilmentBuildPct, 0.6f, more: false) { Gates = new[] { Gate.On(Trigger.PrimaryAttackHit, 3f, Subject.None) }, Overs = new[] { Subject.AltAttack, Subject.Staggering } },
            }), icon: "v2:alternative", category: "Alternative Attacks", topicTerms: new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks", "on primary attack hit", "при попадании основной атакой", "stagger" });
            // This node mirrors own12077 at (-2389, 1622) and shares Nowhere to Run's
            // CritDamagePct 0.15f.
            Dressed(Tree.AddNode(id: "own12079", name: "Stake Through the Heart", size: NodeSize.Medium, b: Branch.Toil, pos: new Vector2(2389f, 1622f), mods: new List<Mod> {
                new Mod(Stat.DamagePct, 0.2f, more: false) { Form = Form.Inc, Overs = new[] { Subject.VsImmobilized } },
                new Mod(Stat.CritDamagePct, 0.15f, more: false) { Form = Form.Inc, Overs = new[] { Subject.VsImmobilized } },
            }), icon: "v2:immobilize", category: "Immobilize", topicTerms: new List<string> { "Immobilize", "Иммобилизация", "against immobilized enemies", "по обездвиженным" });
            // Both mods are 2.5 times own12056: damage 0.2 against 0.08, and cost -0.1 against
            // -0.04. As on the small Swords nodes, DamagePct here sets no Form.
            Dressed(Tree.AddNode(id: "own12080", name: "Loyalty to the Sword", size: NodeSize.Medium, b: Branch.Steel, pos: new Vector2(-2599f, 1258f), mods: new List<Mod> {
                new Mod(Stat.DamagePct, 0.2f, more: false) { Overs = new[] { Subject.Swords } },
                new Mod(Stat.CostPct, -0.1f, more: false) { Overs = new[] { Subject.Swords, Subject.Attack } },
            }), icon: "v2:weapon-swords", category: "Swords", topicTerms: new List<string> { "Swords", "Мечи", "sword", "with swords", "attack", "with attacks" });
            // The last node, own12081, has only the 0.08f AilmentDamagePct and no build mod. No
            // node in this method sits at its mirror point (390, -2730).
            Dressed(Tree.AddNode(id: "own12081", name: "Bleeding", size: NodeSize.Small, b: Branch.Spark, pos: new Vector2(-390f, -2730f), mods: new List<Mod> {
                new Mod(Stat.AilmentDamagePct, 0.08f, more: false) { Overs = new[] { Subject.Bleeding } },
            }), icon: "v2:bleed", category: "Bleeding", topicTerms: new List<string> { "Bleeding", "Кровотечение", "bleed", "bleeding" });
        }
    }
}
