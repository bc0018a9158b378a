/*
 * Registers the next batch of passive tree nodes, own11790 to own11810 and own11823 to own11841,
 * with one brace-scoped block per node. Each block builds a List<Mod> or a (Stat, float)[] array
 * and passes it to Tree.AddNode along with the id, name, size, branch and position. It then writes
 * the display fields directly onto the returned node, which has the same effect as the Set helper
 * in Nodes57. Most nodes face a partner at the same y with x negated, and many larger nodes carry
 * 2.5 times the value of a matching small node. Only Rune of the Counterblow also gets mastery
 * fields and an options list.
 */
using System.Collections.Generic;
using UnityEngine;
namespace PassiveTree
{
    /// <summary>
    /// Registers one batch of passive tree nodes through Tree.AddNode; every node block follows the
    /// same steps: build the mod list, add the node, then set Extra, Icon, Category and TopicTerms
    /// on the returned node.
    /// </summary>
    public static partial class CleanTree
    {
        /// <summary>
        /// Every node id used here is declared once at the top, so each id string appears in
        /// exactly one block below; reusing an id in two blocks would register two nodes under the
        /// same key.
        /// </summary>
        static void Nodes58()
        {
            // The ids run 11790 to 11810 and then jump to 11823; nothing here depends on them
            // being contiguous, only on each being distinct.
            string s11790 = "own11790";
            // Each sNNNNN local is read only once, when it is copied into the x variable at the
            // top of its block. Editing an id string here therefore changes the key passed to
            // AddNode without touching the block itself.
            string s11791 = "own11791";
            string s11792 = "own11792";
            string s11793 = "own11793";
            string s11794 = "own11794";
            string s11795 = "own11795";
            string s11796 = "own11796";
            string s11797 = "own11797";
            string s11798 = "own11798";
            string s11799 = "own11799";
            string s11800 = "own11800";
            string s11801 = "own11801";
            string s11802 = "own11802";
            string s11803 = "own11803";
            string s11804 = "own11804";
            string s11805 = "own11805";
            string s11806 = "own11806";
            string s11807 = "own11807";
            string s11808 = "own11808";
            string s11809 = "own11809";
            string s11810 = "own11810";
            // The ids from here to s11841 belong to the second half of the batch. First come more
            // small Slash, Eitr, rune shield and Movement nodes, then their larger versions and
            // the remaining notables.
            string s11823 = "own11823";
            string s11824 = "own11824";
            string s11825 = "own11825";
            string s11826 = "own11826";
            string s11827 = "own11827";
            string s11828 = "own11828";
            string s11829 = "own11829";
            string s11830 = "own11830";
            string s11831 = "own11831";
            string s11832 = "own11832";
            string s11833 = "own11833";
            string s11834 = "own11834";
            string s11835 = "own11835";
            string s11836 = "own11836";
            string s11837 = "own11837";
            string s11838 = "own11838";
            string s11839 = "own11839";
            string s11840 = "own11840";
            // s11841 is the id of Wound Beneath the Rib. Like the Comfort nodes, it has no node at
            // its negated x in either batch.
            string s11841 = "own11841";
            {
                // The local scope braces let every block reuse the names s, b and pos without
                // clashes, while the numbered names keep the node variables apart.
                string x11790 = s11790, n11790 = "Glaive's Thorn";
                // NodeSize and Branch appear both as casts from integers and as named members in
                // this batch; the cast values must stay within the values those enums define for
                // AddNode to receive a meaningful size and branch.
                NodeSize s = (NodeSize)2; Branch b = (Branch)10; Vector2 pos = new Vector2(-1265f, 1908f);
                // Two mods on one node apply together; the cost mod here carries no Form, so it
                // takes whatever default Mod gives, while the ailment mod is explicitly Form.Inc.
                var m11790 = new List<Mod> {
                    new Mod(Stat.CostPct, -0.1f, false){ Overs = new[] {Subject.Polearms, Subject.Attack }},
                    new Mod(Stat.AilmentDamagePct, 0.1f, false){ Form = Form.Inc, Overs = new[] {Subject.Impale, Subject.Polearms }},
                };
                // AddNode returns the node object, and all the following property writes change
                // that same node after it has been registered.
                var a11790 = Tree.AddNode(x11790, n11790, s, b, pos, m11790);
                // Extra is set to null explicitly on every node, so each node's extra text starts
                // empty unless a later line sets it.
                a11790.Extra = null;
                // Node icons use the v2: prefix, while mastery option icons use v2m:. Icon is
                // written after AddNode has already registered the node.
                a11790.Icon = "v2:weapon-polearms";
                // On every node here that sets both, Category equals the first TopicTerms entry.
                // Renaming a category therefore means changing both strings together.
                a11790.Category = "Polearms";
                // Search terms mix the category name, its Russian translation and the subject
                // keywords of the node's mods, so a search in either language finds the node.
                a11790.TopicTerms = new List<string> { "Polearms", "Древковое оружие", "polearm", "with polearms", "attack", "with attacks", "impale" };
            }
            {
                // Bitter Antidote sits at (1020, -2050), the negated x of Gliding Riposte own11788
                // at (-1020, -2050). Its 0.1 flat poisoning resistance is 2.5 times the 0.04 on
                // each Ailment Build-up Resistance small node in Nodes57.
                string x11791 = s11791, n11791 = "Bitter Antidote";
                NodeSize s = (NodeSize)2; Branch b = (Branch)11; Vector2 pos = new Vector2(1020f, -2050f);
                var m11791 = new List<Mod> {
                    new Mod(Stat.AilmentResistPct, 0.1f, false){ Form = Form.Flat, Overs = new[] {Subject.Poisoning }},
                };
                // AddNode takes this List<Mod> form here and the (Stat, float)[] form in other
                // blocks. Both calls use the same first five arguments, so either mod form can be
                // swapped in without changing the rest of the block.
                var a11791 = Tree.AddNode(x11791, n11791, s, b, pos, m11791);
                a11791.Extra = null;
                a11791.Icon = "v2:poison-defence";
                a11791.Category = "Ailment Resistance";
                a11791.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам", "poisoning" };
            }
            {
                // Deer's Trail at (1265, 1908) faces Glaive's Thorn at (-1265, 1908). Its 15 is
                // 2.5 times the flat 6 given by the Attribute node own11786.
                string x11792 = s11792, n11792 = "Deer's Trail";
                // This is the only block that passes a tuple array of (Stat, float) with a whole
                // number; 15f is a flat attribute amount, unlike the fractional percentages used
                // elsewhere.
                NodeSize s = NodeSize.Notable; Branch b = Branch.Toil; Vector2 pos = new Vector2(1265f, 1908f);
                // The tuple form carries no Form, Gates or Overs, so it can only express plain
                // unconditioned bonuses; a node that needs conditions must use the List<Mod> form
                // instead.
                var m11792 = new (Stat, float)[] {
                    (Stat.AttrFinesse, 15f),
                };
                var a11792 = Tree.AddNode(x11792, n11792, s, b, pos, m11792);
                a11792.Extra = null;
                a11792.Icon = "v2:attribute-dexterity";
                a11792.Category = "Attributes";
                a11792.TopicTerms = new List<string> { "Attributes", "Атрибуты" };
            }
            {
                // Stolen Spark at (-2285, 142) faces Beyond the Horizon own11789 at (2285, 142).
                // Its 0.005 eitr leech is 2.5 times the 0.002 on the small Leech nodes own11775
                // and own11781.
                string x11793 = s11793, n11793 = "Stolen Spark";
                NodeSize s = (NodeSize)2; Branch b = (Branch)10; Vector2 pos = new Vector2(-2285f, 142f);
                var m11793 = new List<Mod> {
                    new Mod(Stat.ResourceLeechPct, 0.005f, false){ Form = Form.Flat, Overs = new[] {Subject.OfEitr }},
                };
                var a11793 = Tree.AddNode(x11793, n11793, s, b, pos, m11793);
                a11793.Extra = null;
                a11793.Icon = "v2:life-leech";
                a11793.Category = "Leech";
                a11793.TopicTerms = new List<string> { "Leech", "Похищение ресурсов", "eitr" };
            }
            {
                // Its 18.75 eitr on parry is 2.5 times the 7.5 from own11782. Its MasteryId is the
                // same string as on Gliding Riposte own11788, so both notables carry the same
                // mastery id.
                string x11794 = s11794, n11794 = "Rune of the Counterblow";
                // Rune of the Counterblow sits at (-990, -2130), facing Swamp Lessons own11797 at
                // (990, -2130).
                NodeSize s = (NodeSize)2; Branch b = (Branch)11; Vector2 pos = new Vector2(-990f, -2130f);
                // Gate.On is called here with one argument, so its second parameter takes whatever
                // default Gate defines. Nodes57 passes 0f explicitly for the same parry gate, so
                // the two forms only match if that default is 0f.
                var m11794 = new List<Mod> {
                    new Mod(Stat.Restore, 18.75f, false){ Form = Form.Flat, Gates = new[] {Gate.On(Trigger.Parry) }, Overs = new[] {Subject.OfEitr }},
                };
                var a11794 = Tree.AddNode(x11794, n11794, s, b, pos, m11794);
                a11794.Extra = null;
                a11794.Icon = "v2:parry";
                a11794.Category = "Parrying";
                // The "eitr" and "on parry" terms come from the mod's OfEitr scope and its parry
                // gate. This is the same pattern as own11782.
                a11794.TopicTerms = new List<string> { "Parrying", "Парирование", "eitr", "on parry" };
                // Marking the node as a mastery notable and giving it a MasteryId ties it to the
                // options list built below; the options should be set on this same node before the
                // method returns.
                a11794.MasteryNotable = true; a11794.MasteryId = "cat:pov:plan-parry";
                        {
                            // Each NodeOption is one selectable mastery choice; its Id must be
                            // unique among options, and the ids here skip o1728.
                            var grp = new List<NodeOption>();
                            // This option's display name is in Russian while the rest are in
                            // English, so the name is shown exactly as written.
                            grp.Add(new NodeOption { Name = "Готовый ответ", Id = "o1727", Icon = "v2m:plan-parry-m-d91c6907",
                                Mods = new List<Mod> {
                                    new Mod(Stat.ChargeNextAttack, 1f, false){ Gates = new[] {Gate.On(Trigger.Parry) }},
                                }
                            });
                            // These options repeat the six choices on Gliding Riposte, in the same
                            // order and with the same icons and mods. The ids start at o1727
                            // instead of o1697, so no option id is shared between the two nodes.
                            grp.Add(new NodeOption { Name = "Quick Riposte", Id = "o1729", Icon = "v2m:newtry-ParryRecoverPct",
                                Mods = new List<Mod> {
                                    new Mod(Stat.ParryRecoverPct, 0.15f, false){ Form = Form.Flat },
                                }
                            });
                            // These initializers leave out Broken and Extra, and the last option
                            // leaves out Icon, so those properties keep NodeOption's own defaults.
                            // The matching options in Nodes57 write Broken = false and Extra =
                            // null explicitly.
                            grp.Add(new NodeOption { Name = "Stunning Answer", Id = "o1730", Icon = "v2m:newtry-ParryStunArea",
                                Mods = new List<Mod> {
                                    new Mod(Stat.ParryStunArea, 1f, false){ Form = Form.Flat },
                                }
                            });
                            // Barbed Riposte's Thorns mod is the only Mod in this batch built with
                            // true as the third argument. Every other Mod here passes false.
                            grp.Add(new NodeOption { Name = "Barbed Riposte", Id = "o1731", Icon = "v2m:newtry-Thorns",
                                Mods = new List<Mod> {
                                    new Mod(Stat.Thorns, 1.5f, true){ Overs = new[] {Subject.ParryResponse }},
                                }
                            });
                            grp.Add(new NodeOption { Name = "Projectile Reflection", Id = "o1732", Icon = "v2m:newtry-ParryReflectProjectile",
                                Mods = new List<Mod> {
                                    new Mod(Stat.ParryReflectProjectile, 1f, false){ Form = Form.Flat },
                                }
                            });
                            // This option grants only a MasterySlot mod and its Extra text says
                            // the option has no gameplay effect yet, so choosing it changes no
                            // stats.
                            grp.Add(new NodeOption { Name = "◇ Свободный вариант 1", Id = "o1733", Extra = "Резерв темы. Игрового эффекта пока нет.",
                                Mods = new List<Mod> {
                                    new Mod(Stat.MasterySlot, 1f, false){ Form = Form.Flat },
                                }
                            });
                            // Options is assigned once the list is complete, so the node never
                            // holds a partly filled list.
                            a11794.Options = grp;
                        }
            }
            {
                // Fateful Flight at (2340, 208) faces Thirst to Survive at (-2340, 208). Its 0.2
                // projectile crit damage is 2.5 times the 0.08 on Projectile Crits own11771 and
                // own11783, and like them it sets no Form.
                string x11795 = s11795, n11795 = "Fateful Flight";
                // (Branch)14 appears here and on Ghostly Vestment only. The mirror node, Thirst to
                // Survive, uses (Branch)10.
                NodeSize s = (NodeSize)2; Branch b = (Branch)14; Vector2 pos = new Vector2(2340f, 208f);
                var m11795 = new List<Mod> {
                    new Mod(Stat.CritDamagePct, 0.2f, false){ Overs = new[] {Subject.Projectile }},
                };
                var a11795 = Tree.AddNode(x11795, n11795, s, b, pos, m11795);
                a11795.Extra = null;
                a11795.Icon = "v2:projectiles";
                a11795.Category = "Projectiles";
                a11795.TopicTerms = new List<string> { "Projectiles", "Снаряды", "projectile", "with projectiles" };
            }
            {
                // Draugr's Tooth at (-1350, 1922) faces Steady Hand at (1350, 1922). Its 0.4
                // ailment build-up is 2.5 times the 0.16 on Polearms own11772. Its 0.4 damage sets
                // no Form, while own11784 gives 0.16 damage with Form.Inc.
                string x11796 = s11796, n11796 = "Draugr's Tooth";
                NodeSize s = (NodeSize)2; Branch b = (Branch)10; Vector2 pos = new Vector2(-1350f, 1922f);
                // The damage mod is scoped to Polearms alone, while the build-up mod adds Impale.
                // The impale scope is why "impale" is among the search terms and "attack" is not.
                var m11796 = new List<Mod> {
                    new Mod(Stat.DamagePct, 0.4f, false){ Overs = new[] {Subject.Polearms }},
                    new Mod(Stat.AilmentBuildPct, 0.4f, false){ Form = Form.Inc, Overs = new[] {Subject.Impale, Subject.Polearms }},
                };
                var a11796 = Tree.AddNode(x11796, n11796, s, b, pos, m11796);
                a11796.Extra = null;
                a11796.Icon = "v2:weapon-polearms";
                a11796.Category = "Polearms";
                a11796.TopicTerms = new List<string> { "Polearms", "Древковое оружие", "polearm", "with polearms", "impale" };
            }
            {
                // Swamp Lessons carries the same mod and search terms as Bitter Antidote. The two
                // differ only in id, name and position.
                string x11797 = s11797, n11797 = "Swamp Lessons";
                NodeSize s = (NodeSize)2; Branch b = (Branch)11; Vector2 pos = new Vector2(990f, -2130f);
                var m11797 = new List<Mod> {
                    new Mod(Stat.AilmentResistPct, 0.1f, false){ Form = Form.Flat, Overs = new[] {Subject.Poisoning }},
                };
                var a11797 = Tree.AddNode(x11797, n11797, s, b, pos, m11797);
                a11797.Extra = null;
                a11797.Icon = "v2:poison-defence";
                a11797.Category = "Ailment Resistance";
                a11797.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам", "poisoning" };
            }
            {
                // Steady Hand at (1350, 1922) mirrors Draugr's Tooth. Its 0.1 is 2.5 times the
                // 0.04 Form.Inc on the Attribute nodes own11774 and own11780.
                string x11798 = s11798, n11798 = "Steady Hand";
                // Same stat as the Deer's Trail node but as a Form.Inc fraction: 0.1f is a 10%
                // increase, not ten points.
                NodeSize s = NodeSize.Notable; Branch b = Branch.Toil; Vector2 pos = new Vector2(1350f, 1922f);
                var m11798 = new List<Mod> {
                    new Mod(Stat.AttrFinesse, 0.1f, false){ Form = Form.Inc },
                };
                var a11798 = Tree.AddNode(x11798, n11798, s, b, pos, m11798);
                a11798.Extra = null;
                a11798.Icon = "v2:attribute-dexterity";
                a11798.Category = "Attributes";
                a11798.TopicTerms = new List<string> { "Attributes", "Атрибуты" };
            }
            {
                // Thirst to Survive gives 0.01 lifesteal at low health, 2.5 times the 0.004 on
                // Leech own11787. It builds the gate with the one-argument Gate constructor,
                // whereas own11787 passes 0f.
                string x11799 = s11799, n11799 = "Thirst to Survive";
                NodeSize s = (NodeSize)2; Branch b = (Branch)10; Vector2 pos = new Vector2(-2340f, 208f);
                var m11799 = new List<Mod> {
                    new Mod(Stat.LifestealPct, 0.01f, false){ Form = Form.Flat, Gates = new[] {new Gate(Condition.LowHealth) }},
                };
                var a11799 = Tree.AddNode(x11799, n11799, s, b, pos, m11799);
                a11799.Extra = null;
                a11799.Icon = "v2:life-leech";
                a11799.Category = "Leech";
                a11799.TopicTerms = new List<string> { "Leech", "Похищение ресурсов", "at low life" };
            }
            {
                // The Comfort cluster own11800 to own11804 lies entirely left of x = 0, between x
                // -534 and -760 and y -2201 and -2293. The notable own11802 sits among the small
                // nodes at (-640, -2260).
                string x11800 = s11800, n11800 = "Comfort";
                // Several small nodes share the name "Comfort" and the same mod; only their ids
                // and positions tell them apart.
                NodeSize s = NodeSize.Small; Branch b = Branch.Flesh; Vector2 pos = new Vector2(-534f, -2293f);
                // Per is 10 and From is AffixSource.Comfort on all five Comfort mods. Only the
                // 0.002 on the small nodes and the 0.005 on the notable differ between them.
                var m11800 = new List<Mod> {
                    new Mod(Stat.AttackSpeedPct, 0.002f, false){ Form = Form.Inc, From = AffixSource.Comfort, Per = 10f },
                };
                var a11800 = Tree.AddNode(x11800, n11800, s, b, pos, m11800);
                a11800.Extra = null;
                a11800.Icon = "v2:comfort";
                a11800.Category = "Comfort and Rest";
                a11800.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            }
            {
                string x11801 = s11801, n11801 = "Comfort";
                NodeSize s = NodeSize.Small; Branch b = Branch.Flesh; Vector2 pos = new Vector2(-569f, -2221f);
                var m11801 = new List<Mod> {
                    new Mod(Stat.AttackSpeedPct, 0.002f, false){ Form = Form.Inc, From = AffixSource.Comfort, Per = 10f },
                };
                var a11801 = Tree.AddNode(x11801, n11801, s, b, pos, m11801);
                a11801.Extra = null;
                a11801.Icon = "v2:comfort";
                a11801.Category = "Comfort and Rest";
                a11801.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            }
            {
                string x11802 = s11802, n11802 = "Strength Beyond the Door";
                NodeSize s = NodeSize.Notable; Branch b = Branch.Flesh; Vector2 pos = new Vector2(-640f, -2260f);
                // The notable uses the same scaling as the small comfort nodes at 0.005f per 10
                // comfort, two and a half times a small node.
                var m11802 = new List<Mod> {
                    new Mod(Stat.AttackSpeedPct, 0.005f, false){ Form = Form.Inc, From = AffixSource.Comfort, Per = 10f },
                };
                var a11802 = Tree.AddNode(x11802, n11802, s, b, pos, m11802);
                a11802.Extra = null;
                a11802.Icon = "v2:comfort";
                a11802.Category = "Comfort and Rest";
                a11802.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            }
            {
                string x11803 = s11803, n11803 = "Comfort";
                NodeSize s = NodeSize.Small; Branch b = Branch.Flesh; Vector2 pos = new Vector2(-695f, -2201f);
                var m11803 = new List<Mod> {
                    new Mod(Stat.AttackSpeedPct, 0.002f, false){ Form = Form.Inc, From = AffixSource.Comfort, Per = 10f },
                };
                var a11803 = Tree.AddNode(x11803, n11803, s, b, pos, m11803);
                a11803.Extra = null;
                a11803.Icon = "v2:comfort";
                a11803.Category = "Comfort and Rest";
                a11803.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            }
            {
                string x11804 = s11804, n11804 = "Comfort";
                NodeSize s = NodeSize.Small; Branch b = Branch.Flesh; Vector2 pos = new Vector2(-760f, -2246f);
                var m11804 = new List<Mod> {
                    new Mod(Stat.AttackSpeedPct, 0.002f, false){ Form = Form.Inc, From = AffixSource.Comfort, Per = 10f },
                };
                var a11804 = Tree.AddNode(x11804, n11804, s, b, pos, m11804);
                a11804.Extra = null;
                a11804.Icon = "v2:comfort";
                a11804.Category = "Comfort and Rest";
                a11804.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            }
            {
                // Slash Damage at (-50, -2210) faces Movement own11808 at (50, -2210). The slash
                // nodes sit at x -50, -120 and -80, and the movement nodes at the matching
                // positive x.
                string x11805 = s11805, n11805 = "Slash Damage";
                // The small Slash, Movement and area Eitr nodes use the cast (NodeSize)1. Their
                // larger versions own11829, own11832 and own11834 use (NodeSize)2.
                NodeSize s = (NodeSize)1; Branch b = (Branch)11; Vector2 pos = new Vector2(-50f, -2210f);
                var m11805 = new List<Mod> {
                    new Mod(Stat.DamagePct, 0.06f, false){ Overs = new[] {Subject.Slashing }},
                };
                var a11805 = Tree.AddNode(x11805, n11805, s, b, pos, m11805);
                a11805.Extra = null;
                a11805.Icon = "v2:physical-slash";
                a11805.Category = "Slashing Damage";
                a11805.TopicTerms = new List<string> { "Slashing Damage", "Рассекающий урон", "slashing" };
            }
            {
                // own11806 at (1939, 1062) faces own11810 at (-1939, 1062). The two share the name
                // Eitr but differ in stat: this one gives flat max eitr 5, while the other gives
                // area at full eitr.
                string x11806 = s11806, n11806 = "Eitr";
                NodeSize s = NodeSize.Small; Branch b = Branch.Toil; Vector2 pos = new Vector2(1939f, 1062f);
                var m11806 = new List<Mod> {
                    new Mod(Stat.MaxEitrFlat, 5f, false){ Form = Form.Flat },
                };
                var a11806 = Tree.AddNode(x11806, n11806, s, b, pos, m11806);
                a11806.Extra = null;
                a11806.Icon = "v2:eitr";
                a11806.Category = "Eitr";
                a11806.TopicTerms = new List<string> { "Eitr", "Эйтр" };
            }
            {
                // own11807 at (-1889, 1148) faces Evasion and Rune Shield own11809 at (1889,
                // 1148). Both give ShieldPct 0.05 and differ only in the first entry: 0.06 armour
                // here against 0.03 evasion there.
                string x11807 = s11807, n11807 = "Armour and Rune Shield";
                NodeSize s = NodeSize.Small; Branch b = Branch.Steel; Vector2 pos = new Vector2(-1889f, 1148f);
                // The composite nodes pair two stats in one tuple array; both bonuses apply
                // together whenever the node is taken.
                var m11807 = new (Stat, float)[] {
                    (Stat.ArmorPct, 0.06f),
                    (Stat.ShieldPct, 0.05f),
                };
                var a11807 = Tree.AddNode(x11807, n11807, s, b, pos, m11807);
                a11807.Extra = null;
                a11807.Icon = "v2:composite-armour-rune";
                a11807.Category = "Armour and Rune Shield";
                a11807.TopicTerms = new List<string> { "Armour and Rune Shield", "Броня и рунный щит" };
            }
            {
                // The negative CostPct lowers cost, as on Polearms own11778. Here it holds only
                // while Condition.Moving is true, not for a weapon or skill subject.
                string x11808 = s11808, n11808 = "Movement";
                NodeSize s = (NodeSize)1; Branch b = (Branch)11; Vector2 pos = new Vector2(50f, -2210f);
                var m11808 = new List<Mod> {
                    new Mod(Stat.CostPct, -0.05f, false){ Gates = new[] {new Gate(Condition.Moving) }},
                };
                // Movement nodes get no TopicTerms and a null Category, so they don't match
                // category or keyword searches the way the other nodes do.
                var a11808 = Tree.AddNode(x11808, n11808, s, b, pos, m11808);
                a11808.Extra = null;
                a11808.Icon = "v2:movement";
                a11808.Category = null;
            }
            {
                string x11809 = s11809, n11809 = "Evasion and Rune Shield";
                NodeSize s = NodeSize.Small; Branch b = Branch.Toil; Vector2 pos = new Vector2(1889f, 1148f);
                var m11809 = new (Stat, float)[] {
                    (Stat.EvasionRatingPct, 0.03f),
                    (Stat.ShieldPct, 0.05f),
                };
                var a11809 = Tree.AddNode(x11809, n11809, s, b, pos, m11809);
                a11809.Extra = null;
                a11809.Icon = "v2:composite-evasion-rune";
                a11809.Category = "Evasion and Rune Shield";
                a11809.TopicTerms = new List<string> { "Evasion and Rune Shield", "Уклонение и рунный щит" };
            }
            {
                string x11810 = s11810, n11810 = "Eitr";
                // Named "Eitr", but the mod raises area while at full eitr, so the name describes
                // the condition rather than the stat.
                NodeSize s = (NodeSize)1; Branch b = (Branch)10; Vector2 pos = new Vector2(-1939f, 1062f);
                var m11810 = new List<Mod> {
                    new Mod(Stat.AreaPct, 0.06f, false){ Gates = new[] {new Gate(Condition.FullEitr) }},
                };
                var a11810 = Tree.AddNode(x11810, n11810, s, b, pos, m11810);
                a11810.Extra = null;
                a11810.Icon = "v2:eitr";
                a11810.Category = "Eitr";
                // "at full eitr" is listed because of the Condition.FullEitr gate. own11806 and
                // own11824 only raise max eitr and leave this term out.
                a11810.TopicTerms = new List<string> { "Eitr", "Эйтр", "at full eitr" };
            }
            {
                // Second small slash node, with the same 0.06 as own11805. It sits at (-120,
                // -2240) and faces Movement own11826 at (120, -2240).
                string x11823 = s11823, n11823 = "Slash Damage";
                NodeSize s = (NodeSize)1; Branch b = (Branch)11; Vector2 pos = new Vector2(-120f, -2240f);
                var m11823 = new List<Mod> {
                    new Mod(Stat.DamagePct, 0.06f, false){ Overs = new[] {Subject.Slashing }},
                };
                var a11823 = Tree.AddNode(x11823, n11823, s, b, pos, m11823);
                a11823.Extra = null;
                a11823.Icon = "v2:physical-slash";
                a11823.Category = "Slashing Damage";
                a11823.TopicTerms = new List<string> { "Slashing Damage", "Рассекающий урон", "slashing" };
            }
            {
                // own11824 at (2000, 1016) faces the area node own11828 at (-2000, 1016). It
                // repeats own11806's flat 5 max eitr.
                string x11824 = s11824, n11824 = "Eitr";
                NodeSize s = NodeSize.Small; Branch b = Branch.Toil; Vector2 pos = new Vector2(2000f, 1016f);
                var m11824 = new List<Mod> {
                    new Mod(Stat.MaxEitrFlat, 5f, false){ Form = Form.Flat },
                };
                var a11824 = Tree.AddNode(x11824, n11824, s, b, pos, m11824);
                a11824.Extra = null;
                a11824.Icon = "v2:eitr";
                a11824.Category = "Eitr";
                a11824.TopicTerms = new List<string> { "Eitr", "Эйтр" };
            }
            {
                // own11825 at (-1880, 1224) faces own11827 at (1880, 1224). Its values match
                // own11807 exactly.
                string x11825 = s11825, n11825 = "Armour and Rune Shield";
                NodeSize s = NodeSize.Small; Branch b = Branch.Steel; Vector2 pos = new Vector2(-1880f, 1224f);
                var m11825 = new (Stat, float)[] {
                    (Stat.ArmorPct, 0.06f),
                    (Stat.ShieldPct, 0.05f),
                };
                var a11825 = Tree.AddNode(x11825, n11825, s, b, pos, m11825);
                a11825.Extra = null;
                a11825.Icon = "v2:composite-armour-rune";
                a11825.Category = "Armour and Rune Shield";
                a11825.TopicTerms = new List<string> { "Armour and Rune Shield", "Броня и рунный щит" };
            }
            {
                // Identical to Movement own11808 apart from its position at (120, -2240).
                string x11826 = s11826, n11826 = "Movement";
                NodeSize s = (NodeSize)1; Branch b = (Branch)11; Vector2 pos = new Vector2(120f, -2240f);
                var m11826 = new List<Mod> {
                    new Mod(Stat.CostPct, -0.05f, false){ Gates = new[] {new Gate(Condition.Moving) }},
                };
                var a11826 = Tree.AddNode(x11826, n11826, s, b, pos, m11826);
                a11826.Extra = null;
                a11826.Icon = "v2:movement";
                a11826.Category = null;
            }
            {
                string x11827 = s11827, n11827 = "Evasion and Rune Shield";
                NodeSize s = NodeSize.Small; Branch b = Branch.Toil; Vector2 pos = new Vector2(1880f, 1224f);
                var m11827 = new (Stat, float)[] {
                    (Stat.EvasionRatingPct, 0.03f),
                    (Stat.ShieldPct, 0.05f),
                };
                var a11827 = Tree.AddNode(x11827, n11827, s, b, pos, m11827);
                a11827.Extra = null;
                a11827.Icon = "v2:composite-evasion-rune";
                a11827.Category = "Evasion and Rune Shield";
                a11827.TopicTerms = new List<string> { "Evasion and Rune Shield", "Уклонение и рунный щит" };
            }
            {
                string x11828 = s11828, n11828 = "Eitr";
                NodeSize s = (NodeSize)1; Branch b = (Branch)10; Vector2 pos = new Vector2(-2000f, 1016f);
                var m11828 = new List<Mod> {
                    new Mod(Stat.AreaPct, 0.06f, false){ Gates = new[] {new Gate(Condition.FullEitr) }},
                };
                var a11828 = Tree.AddNode(x11828, n11828, s, b, pos, m11828);
                a11828.Extra = null;
                a11828.Icon = "v2:eitr";
                a11828.Category = "Eitr";
                a11828.TopicTerms = new List<string> { "Eitr", "Эйтр", "at full eitr" };
            }
            {
                // own11829 at (-80, -2300) lies further out in y than both small slash nodes and
                // faces Movement own11832 at (80, -2300).
                string x11829 = s11829, n11829 = "Slash Damage";
                // The larger node of a pair carries two and a half times the small value: 0.06f on
                // the small slash nodes against 0.15f here, and the same ratio holds for the
                // movement, eitr and rune shield pairs.
                NodeSize s = (NodeSize)2; Branch b = (Branch)11; Vector2 pos = new Vector2(-80f, -2300f);
                var m11829 = new List<Mod> {
                    new Mod(Stat.DamagePct, 0.15f, false){ Overs = new[] {Subject.Slashing }},
                };
                var a11829 = Tree.AddNode(x11829, n11829, s, b, pos, m11829);
                a11829.Extra = null;
                a11829.Icon = "v2:physical-slash";
                a11829.Category = "Slashing Damage";
                a11829.TopicTerms = new List<string> { "Slashing Damage", "Рассекающий урон", "slashing" };
            }
            {
                // own11830 gives 12.5 flat max eitr, 2.5 times the 5 on own11806 and own11824. It
                // faces own11834 at (-2032, 1081).
                string x11830 = s11830, n11830 = "Eitr";
                NodeSize s = NodeSize.Notable; Branch b = Branch.Toil; Vector2 pos = new Vector2(2032f, 1081f);
                var m11830 = new List<Mod> {
                    new Mod(Stat.MaxEitrFlat, 12.5f, false){ Form = Form.Flat },
                };
                var a11830 = Tree.AddNode(x11830, n11830, s, b, pos, m11830);
                a11830.Extra = null;
                a11830.Icon = "v2:eitr";
                a11830.Category = "Eitr";
                a11830.TopicTerms = new List<string> { "Eitr", "Эйтр" };
            }
            {
                // Worked ratio: 0.06 armour becomes 0.15 and 0.05 shield becomes 0.125, each 2.5
                // times the small own11807 and own11825. It faces own11833 at (1952, 1219).
                string x11831 = s11831, n11831 = "Armour and Rune Shield";
                NodeSize s = NodeSize.Notable; Branch b = Branch.Steel; Vector2 pos = new Vector2(-1952f, 1219f);
                var m11831 = new (Stat, float)[] {
                    (Stat.ArmorPct, 0.15f),
                    (Stat.ShieldPct, 0.125f),
                };
                var a11831 = Tree.AddNode(x11831, n11831, s, b, pos, m11831);
                a11831.Extra = null;
                a11831.Icon = "v2:composite-armour-rune";
                a11831.Category = "Armour and Rune Shield";
                a11831.TopicTerms = new List<string> { "Armour and Rune Shield", "Броня и рунный щит" };
            }
            {
                // -0.125 is 2.5 times the -0.05 on own11808 and own11826, under the same
                // Condition.Moving gate.
                string x11832 = s11832, n11832 = "Movement";
                NodeSize s = (NodeSize)2; Branch b = (Branch)11; Vector2 pos = new Vector2(80f, -2300f);
                var m11832 = new List<Mod> {
                    new Mod(Stat.CostPct, -0.125f, false){ Gates = new[] {new Gate(Condition.Moving) }},
                };
                var a11832 = Tree.AddNode(x11832, n11832, s, b, pos, m11832);
                a11832.Extra = null;
                a11832.Icon = "v2:movement";
                a11832.Category = null;
            }
            {
                // 0.075 evasion is 2.5 times the 0.03 on own11809 and own11827. The shield entry
                // rises from 0.05 to 0.125 in the same way.
                string x11833 = s11833, n11833 = "Evasion and Rune Shield";
                NodeSize s = NodeSize.Notable; Branch b = Branch.Toil; Vector2 pos = new Vector2(1952f, 1219f);
                var m11833 = new (Stat, float)[] {
                    (Stat.EvasionRatingPct, 0.075f),
                    (Stat.ShieldPct, 0.125f),
                };
                var a11833 = Tree.AddNode(x11833, n11833, s, b, pos, m11833);
                a11833.Extra = null;
                a11833.Icon = "v2:composite-evasion-rune";
                a11833.Category = "Evasion and Rune Shield";
                a11833.TopicTerms = new List<string> { "Evasion and Rune Shield", "Уклонение и рунный щит" };
            }
            {
                // own11834 has exactly the same mod as Fullness of Knowledge own11840. Only
                // position and search terms tell them apart.
                string x11834 = s11834, n11834 = "Eitr";
                NodeSize s = (NodeSize)2; Branch b = (Branch)10; Vector2 pos = new Vector2(-2032f, 1081f);
                var m11834 = new List<Mod> {
                    new Mod(Stat.AreaPct, 0.15f, false){ Gates = new[] {new Gate(Condition.FullEitr) }},
                };
                var a11834 = Tree.AddNode(x11834, n11834, s, b, pos, m11834);
                a11834.Extra = null;
                a11834.Icon = "v2:eitr";
                a11834.Category = "Eitr";
                a11834.TopicTerms = new List<string> { "Eitr", "Эйтр", "at full eitr" };
            }
            {
                // Battle Hunger at (-130, -2370) faces Precise Interception at (130, -2370). Its
                // lifesteal has no gate and no Overs, unlike the low-health Leech nodes.
                string x11835 = s11835, n11835 = "Battle Hunger";
                NodeSize s = NodeSize.Notable; Branch b = Branch.Flesh; Vector2 pos = new Vector2(-130f, -2370f);
                var m11835 = new List<Mod> {
                    new Mod(Stat.LifestealPct, 0.005f, false){ Form = Form.Flat },
                };
                var a11835 = Tree.AddNode(x11835, n11835, s, b, pos, m11835);
                a11835.Extra = null;
                a11835.Icon = "v2:life-leech";
                a11835.Category = "Leech";
                // These terms translate to life leech rather than the resource leech wording used
                // on the other leech nodes, since this mod names no resource subject.
                a11835.TopicTerms = new List<string> { "Leech", "Похищение здоровья", "life leech", "здоровье" };
            }
            {
                // Raven's Vessel at (2117, 1072) faces Fullness of Knowledge. Its first mod equals
                // own11830's 12.5 max eitr. The second adds 1.25 tied to
                // AffixSource.ItemRuneHelmet with Per 1, and both mods apply together.
                string x11836 = s11836, n11836 = "Raven's Vessel";
                NodeSize s = NodeSize.Notable; Branch b = Branch.Toil; Vector2 pos = new Vector2(2117f, 1072f);
                var m11836 = new List<Mod> {
                    new Mod(Stat.MaxEitrFlat, 12.5f, false){ Form = Form.Flat },
                    new Mod(Stat.MaxEitrFlat, 1.25f, false){ Form = Form.Flat, From = AffixSource.ItemRuneHelmet, Per = 1f },
                };
                var a11836 = Tree.AddNode(x11836, n11836, s, b, pos, m11836);
                a11836.Extra = null;
                a11836.Icon = "v2:eitr";
                a11836.Category = "Eitr";
                a11836.TopicTerms = new List<string> { "Eitr", "Эйтр", "eitr per rune shield on equipped helmet", "эйтр за рунный щит надетого шлема" };
            }
            {
                // Forged Inscription at (-1987, 1298) faces Ghostly Vestment at (1987, 1298). Both
                // scope their two mods to FromEquipped and ItemBody, which is why the body armour
                // terms are added. Both share shield 0.125, while armour here is 0.1 and evasion
                // there is 0.225.
                string x11837 = s11837, n11837 = "Forged Inscription";
                NodeSize s = (NodeSize)2; Branch b = (Branch)10; Vector2 pos = new Vector2(-1987f, 1298f);
                var m11837 = new List<Mod> {
                    new Mod(Stat.ArmorPct, 0.1f, false){ Overs = new[] {Subject.FromEquipped, Subject.ItemBody }},
                    new Mod(Stat.ShieldPct, 0.125f, false){ Overs = new[] {Subject.FromEquipped, Subject.ItemBody }},
                };
                var a11837 = Tree.AddNode(x11837, n11837, s, b, pos, m11837);
                a11837.Extra = null;
                a11837.Icon = "v2:composite-armour-rune";
                a11837.Category = "Armour and Rune Shield";
                a11837.TopicTerms = new List<string> { "Armour and Rune Shield", "Броня и рунный щит", "from equipped body armour", "от надетого нагрудника" };
            }
            {
                // Its 0.125 Form.Inc parry bonus is 2.5 times the 0.05 on own11776. That node
                // gives its bonus through the tuple form with no Form set.
                string x11838 = s11838, n11838 = "Precise Interception";
                NodeSize s = NodeSize.Notable; Branch b = Branch.Flesh; Vector2 pos = new Vector2(130f, -2370f);
                var m11838 = new List<Mod> {
                    new Mod(Stat.ParryBonusPct, 0.125f, false){ Form = Form.Inc },
                };
                var a11838 = Tree.AddNode(x11838, n11838, s, b, pos, m11838);
                a11838.Extra = null;
                a11838.Icon = "v2:parry";
                a11838.Category = "Parrying";
                a11838.TopicTerms = new List<string> { "Parrying", "Парирование", "parry bonus", "множитель парирования" };
            }
            {
                string x11839 = s11839, n11839 = "Ghostly Vestment";
                NodeSize s = (NodeSize)2; Branch b = (Branch)14; Vector2 pos = new Vector2(1987f, 1298f);
                var m11839 = new List<Mod> {
                    new Mod(Stat.EvasionRatingPct, 0.225f, false){ Overs = new[] {Subject.FromEquipped, Subject.ItemBody }},
                    new Mod(Stat.ShieldPct, 0.125f, false){ Overs = new[] {Subject.FromEquipped, Subject.ItemBody }},
                };
                var a11839 = Tree.AddNode(x11839, n11839, s, b, pos, m11839);
                a11839.Extra = null;
                a11839.Icon = "v2:composite-evasion-rune";
                a11839.Category = "Evasion and Rune Shield";
                a11839.TopicTerms = new List<string> { "Evasion and Rune Shield", "Уклонение и рунный щит", "from equipped body armour", "от надетого нагрудника" };
            }
            {
                // Fullness of Knowledge sits at (-2117, 1072) and mirrors Raven's Vessel. Its mod
                // is the same 0.15 area at full eitr as own11834.
                string x11840 = s11840, n11840 = "Fullness of Knowledge";
                NodeSize s = (NodeSize)2; Branch b = (Branch)10; Vector2 pos = new Vector2(-2117f, 1072f);
                var m11840 = new List<Mod> {
                    new Mod(Stat.AreaPct, 0.15f, false){ Gates = new[] {new Gate(Condition.FullEitr) }},
                };
                var a11840 = Tree.AddNode(x11840, n11840, s, b, pos, m11840);
                a11840.Extra = null;
                a11840.Icon = "v2:eitr";
                a11840.Category = "Eitr";
                // Besides the category terms, this node also lists its stat and condition in both
                // languages so it can be found by area or full eitr.
                a11840.TopicTerms = new List<string> { "Eitr", "Эйтр", "area of effect", "область эффекта", "full eitr", "полный эйтр" };
            }
            {
                // Wound Beneath the Rib uses the same 0.1 Form.Inc impale ailment damage as
                // Glaive's Thorn, but scoped to Spears instead of Polearms. The search terms
                // therefore switch to the spear terms and keep "impale".
                string x11841 = s11841, n11841 = "Wound Beneath the Rib";
                NodeSize s = (NodeSize)2; Branch b = (Branch)11; Vector2 pos = new Vector2(250f, -2230f);
                var m11841 = new List<Mod> {
                    new Mod(Stat.AilmentDamagePct, 0.1f, false){ Form = Form.Inc, Overs = new[] {Subject.Impale, Subject.Spears }},
                };
                var a11841 = Tree.AddNode(x11841, n11841, s, b, pos, m11841);
                a11841.Extra = null;
                a11841.Icon = "v2:weapon-spears";
                a11841.Category = "Spears";
                a11841.TopicTerms = new List<string> { "Spears", "Копья", "impale", "spear", "with spears" };
            }
        }
    }
}
