/*
 * Registers one batch of passive-tree nodes with the shared Tree, then adds display data to each
 * returned Node. Each node comes from a single Tree.AddNode call that takes a string id, a display
 * name, a size, a branch, a 2D position and its modifiers. The method then writes Icon, Category
 * and TopicTerms onto the returned object, and for some nodes also Tags, mastery flags and a list
 * of selectable options. No node reference is returned or stored here, so the lasting effect is
 * what Tree keeps from AddNode plus the property writes made through the returned references. The
 * ids run in order from own10329 to own10368.
 */
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Nodes25 takes no arguments and returns nothing; all of its work is done through side
        /// effects on Tree and on the Node objects that Tree hands back. It has no access modifier,
        /// so it is private and can be called only from code inside CleanTree.
        /// </summary>
        static void Nodes25()
        {
            {
                // Every node below follows the same two steps: AddNode builds the node from its
                // id, name, size, branch, position and mod list, and the following lines set
                // presentation fields on the returned reference. Those edits must come after
                // AddNode, because the Node variable exists only once that call returns. Armour's
                // first mod sets Form = Form.Flat explicitly, while its second mod leaves Form at
                // the Mod default, so mods on one node can use different forms.
                Node armour = Tree.AddNode("own10329", "Armour", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1474f, -1806f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.EquipmentMovePenaltyReductionPct, 0.06f, false) { Form = Form.Flat }, new Mod(Stat.ArmorPct, 0.06f, false) });
                // In every node of this method, TopicTerms starts with the exact Category string,
                // then a Russian rendering of it, then on many nodes extra lowercase keywords. New
                // nodes in this batch keep that order.
                armour.Extra = null; armour.Icon = "v2:armour"; armour.Category = "Armour"; armour.TopicTerms = new System.Collections.Generic.List<string> { "Armour", "Броня" };
                // Frostbite's two mods each narrow to Subject.Chill through their own Overs array,
                // so restricting one mod does not restrict its neighbour. Here size and branch are
                // written as casts from integers rather than named members, as in most calls in
                // this method.
                Node frostbite = Tree.AddNode("own10330", "Frostbite", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(2301f, -374f), new System.Collections.Generic.List<Mod>
                {
                    new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new[] { Subject.Chill } },
                    new Mod(Stat.AilmentDurationPct, 0.04f, false) { Overs = new[] { Subject.Chill } }
                });
                frostbite.Extra = null; frostbite.Icon = "v2:cold"; frostbite.Category = "Cold and Chill";
                frostbite.TopicTerms = new System.Collections.Generic.List<string> { "Cold and Chill", "Холод и обморожение", "chill" };
                // A mod amount may be negative: EitrCostPct is given -0.04, while CastSpeedPct on
                // the same node is 0.02. Both list Subject.Staves in Overs, and each is limited to
                // that subject on its own.
                Node staves = Tree.AddNode("own10331", "Staves", (NodeSize)1, (Branch)13, new UnityEngine.Vector2(-827f, 2180f),
                    new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.EitrCostPct, -0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Staves } },
                        new Mod(Stat.CastSpeedPct, 0.02f, false) { Overs = new[] { Subject.Staves } }
                    });
                staves.Extra = null; staves.Icon = "v2:weapon-staves"; staves.Category = "Staves";
                // TopicTerms can carry several phrasings of one idea as separate entries, here
                // "Staves", "staff" and "with staves".
                staves.TopicTerms = new System.Collections.Generic.List<string> { "Staves", "Посохи", "staff", "with staves" };
                // Health and Armour sits at (-2301, -374), which is Frostbite's (2301, -374) with
                // x negated. Armour and Comfort, and Staves and Critical Strikes, pair up the same
                // way, so many nodes in this batch have a mirror across the vertical axis.
                Node healthArmour = Tree.AddNode("own10332", "Health and Armour", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2301f, -374f),
                    new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.MaxHealthFlat, 0.03f, false) { Form = Form.Inc },
                        new Mod(Stat.ArmorPct, 0.06f, false)
                    });
                healthArmour.Extra = null; healthArmour.Icon = "v2:composite-health-armour";
                healthArmour.Category = "Health and Armour"; healthArmour.TopicTerms = new System.Collections.Generic.List<string> { "Health and Armour", "Здоровье и броня" };
                // Comfort mixes an ungated mod with a gated one. ComfortFlat 1 has no Gates, while
                // DamagePct 0.14 has a Gate built from Condition.Rested with a second argument of
                // 0f. The topic term "while rested" repeats that gate in text.
                Node comfort = Tree.AddNode("own10333", "Comfort", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(1474f, -1806f), new System.Collections.Generic.List<Mod>
                {
                    new Mod(Stat.ComfortFlat, 1f, false) { Form = Form.Flat },
                    new Mod(Stat.DamagePct, 0.14f, false) { Gates = new[] { new Gate(Condition.Rested, 0f) } }
                });
                comfort.Extra = null; comfort.Icon = "v2:comfort"; comfort.Category = "Comfort and Rest";
                comfort.TopicTerms = new System.Collections.Generic.List<string> { "Comfort and Rest", "Комфорт и отдых", "while rested" };
                // Critical Strikes sets Form.Inc only on the CritChance mod, and CritDamagePct
                // keeps the Mod default. Both mods are limited to Subject.Spell, which matches the
                // "spell" and "with spells" topic terms.
                Node critical = Tree.AddNode("own10334", "Critical Strikes", (NodeSize)1, (Branch)13, new UnityEngine.Vector2(827f, 2180f),
                    new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Spell } },
                        new Mod(Stat.CritDamagePct, 0.08f, false) { Overs = new[] { Subject.Spell } }
                    });
                critical.Extra = null; critical.Icon = "v2:crit"; critical.Category = "Critical Strikes";
                critical.TopicTerms = new System.Collections.Generic.List<string> { "Critical Strikes", "Критические удары", "spell", "with spells" };
                // Fire Damage has a single 0.06 mod over Subject.Fire. Another node with the same
                // name and mod is created below as own10341 at (-1820, -1450). Display names are
                // therefore not unique, and only the id separates such nodes.
                Node fireDamage = Tree.AddNode("own10335", "Fire Damage", (NodeSize)1, (Branch)9, new UnityEngine.Vector2(-1840f, -1520f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Fire } } });
                fireDamage.Extra = null; fireDamage.Icon = "v2:fire"; fireDamage.Category = "Fire and Burning";
                fireDamage.TopicTerms = new System.Collections.Generic.List<string> { "Fire and Burning", "Огонь и горение", "fire" };
                // Puncture uses AilmentDurationPct narrowed to Subject.Impale rather than a damage
                // stat. Its Category and topic terms say "Impale" instead of the node's own name.
                Node puncture = Tree.AddNode("own10336", "Puncture", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(2236f, -833f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentDurationPct, 0.04f, false) { Overs = new[] { Subject.Impale } } });
                puncture.Extra = null; puncture.Icon = "v2:impale"; puncture.Category = "Impale";
                puncture.TopicTerms = new System.Collections.Generic.List<string> { "Impale", "Прокол", "impale" };
                Node minionDefence = Tree.AddNode("own10337", "Minion Defence", (NodeSize)1, (Branch)13, new UnityEngine.Vector2(-396f, 2353f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.MaxHealthPct, 0.03f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } } });
                minionDefence.Extra = null; minionDefence.Icon = "v2:minions"; minionDefence.Category = "Minions";
                minionDefence.TopicTerms = new System.Collections.Generic.List<string> { "Minions", "Приспешники", "minion", "for minions", "для приспешников" };
                Node bluntDamage = Tree.AddNode("own10338", "Blunt Damage", (NodeSize)1, (Branch)9, new UnityEngine.Vector2(-2236f, -833f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Blunt } } });
                bluntDamage.Extra = null; bluntDamage.Icon = "v2:physical-blunt"; bluntDamage.Category = "Blunt Damage";
                bluntDamage.TopicTerms = new System.Collections.Generic.List<string> { "Blunt Damage", "Дробящий урон", "blunt" };
                // Measured Breath restores a flat 5, gated by Gate.On(Trigger.Crit), and Overs
                // names Subject.OfStamina. Gates in this method come in two shapes: a Gate
                // constructed over a Condition, and Gate.On over a Trigger.
                Node measuredBreath = Tree.AddNode("own10339", "Measured Breath", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(1839f, -1520f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.Restore, 5f, false) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Crit) }, Overs = new[] { Subject.OfStamina } } });
                measuredBreath.Extra = null; measuredBreath.Icon = "v2:stamina"; measuredBreath.Category = "Stamina";
                measuredBreath.TopicTerms = new System.Collections.Generic.List<string> { "Stamina", "Стамина", "stamina", "on crit" };
                // This second Staves node shares its display name with own10331 but has a
                // different mod. Its AilmentBuildPct 0.16 is limited by two subjects, Staves and
                // Ailment, in one Overs array.
                Node stavesBuildup = Tree.AddNode("own10340", "Staves", (NodeSize)1, (Branch)13, new UnityEngine.Vector2(397f, 2353f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Staves, Subject.Ailment } } });
                stavesBuildup.Extra = null; stavesBuildup.Icon = "v2:weapon-staves"; stavesBuildup.Category = "Staves";
                // Tags is assigned on only three nodes in this method: this one, Runic Imprint and
                // the first Airborne. The other nodes leave Tags untouched here. The list mixes
                // Russian and English entries.
                stavesBuildup.Tags = new System.Collections.Generic.List<string> { "Посохи", "недуги", "накопление", "ailment buildup", "Staves" };
                stavesBuildup.TopicTerms = new System.Collections.Generic.List<string> { "Staves", "Посохи", "staff", "with staves", "ailment", "недуг" };
                // The six nodes from here to own10346 repeat Fire Damage, Puncture, Minion
                // Defence, Blunt Damage, Measured Breath and Staves buildup with the same mods,
                // icons and categories. Only their ids and their nearby positions differ.
                Node fireDamage2 = Tree.AddNode("own10341", "Fire Damage", (NodeSize)1, (Branch)9, new UnityEngine.Vector2(-1820f, -1450f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Fire } } });
                fireDamage2.Extra = null; fireDamage2.Icon = "v2:fire"; fireDamage2.Category = "Fire and Burning";
                fireDamage2.TopicTerms = new System.Collections.Generic.List<string> { "Fire and Burning", "Огонь и горение", "fire" };
                // Puncture2 at (2166, -851) and Blunt Damage2 at (-2166, -851) mirror each other
                // across the vertical axis, as the first pair did at x = ±2236.
                Node puncture2 = Tree.AddNode("own10342", "Puncture", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(2166f, -851f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentDurationPct, 0.04f, false) { Overs = new[] { Subject.Impale } } });
                puncture2.Extra = null; puncture2.Icon = "v2:impale"; puncture2.Category = "Impale";
                puncture2.TopicTerms = new System.Collections.Generic.List<string> { "Impale", "Прокол", "impale" };
                Node minionDefence2 = Tree.AddNode("own10343", "Minion Defence", (NodeSize)1, (Branch)13, new UnityEngine.Vector2(-346f, 2301f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.MaxHealthPct, 0.03f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } } });
                minionDefence2.Extra = null; minionDefence2.Icon = "v2:minions"; minionDefence2.Category = "Minions";
                minionDefence2.TopicTerms = new System.Collections.Generic.List<string> { "Minions", "Приспешники", "minion", "for minions", "для приспешников" };
                Node bluntDamage2 = Tree.AddNode("own10344", "Blunt Damage", (NodeSize)1, (Branch)9, new UnityEngine.Vector2(-2166f, -851f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Blunt } } });
                bluntDamage2.Extra = null; bluntDamage2.Icon = "v2:physical-blunt"; bluntDamage2.Category = "Blunt Damage";
                bluntDamage2.TopicTerms = new System.Collections.Generic.List<string> { "Blunt Damage", "Дробящий урон", "blunt" };
                Node measuredBreath2 = Tree.AddNode("own10345", "Measured Breath", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(1820f, -1450f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.Restore, 5f, false) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Crit) }, Overs = new[] { Subject.OfStamina } } });
                measuredBreath2.Extra = null; measuredBreath2.Icon = "v2:stamina"; measuredBreath2.Category = "Stamina";
                measuredBreath2.TopicTerms = new System.Collections.Generic.List<string> { "Stamina", "Стамина", "stamina", "on crit" };
                // This copy of the Staves buildup node gets no Tags, although its mods, icon,
                // category and topic terms match own10340.
                Node stavesBuildup2 = Tree.AddNode("own10346", "Staves", (NodeSize)1, (Branch)13, new UnityEngine.Vector2(346f, 2301f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Staves, Subject.Ailment } } });
                stavesBuildup2.Extra = null; stavesBuildup2.Icon = "v2:weapon-staves"; stavesBuildup2.Category = "Staves";
                stavesBuildup2.TopicTerms = new System.Collections.Generic.List<string> { "Staves", "Посохи", "staff", "with staves", "ailment", "недуг" };
                // Breath of Embers is the first node in this batch with size (NodeSize)2 and the
                // first with options. Its DamagePct 0.225 is gated by
                // Gate.On(Trigger.TrinketActivation, 3f), which passes an extra number that the
                // crit gates here omit. Its GainAsExtra 0.15 mod is ungated. Both mods are limited
                // to Subject.Fire.
                Node breathOfEmbers = Tree.AddNode("own10347", "Breath of Embers", (NodeSize)2, (Branch)9, new UnityEngine.Vector2(-1750f, -1440f),
                    new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.DamagePct, 0.225f, false) { Gates = new[] { Gate.On(Trigger.TrinketActivation, 3f) }, Overs = new[] { Subject.Fire } },
                        new Mod(Stat.GainAsExtra, 0.15f, false) { Form = Form.Inc, Overs = new[] { Subject.Fire } }
                    });
                breathOfEmbers.Extra = null; breathOfEmbers.Icon = "v2:fire"; breathOfEmbers.Category = "Fire and Burning";
                // The "on trinket activation" topic term names the gate carried by the first mod.
                breathOfEmbers.TopicTerms = new System.Collections.Generic.List<string> { "Fire and Burning", "Огонь и горение", "fire", "on trinket activation" };
                // MasteryNotable and MasteryId are set only on the three nodes here that also
                // receive Options: Breath of Embers, Bones Under Oath and Poll's Song. Each
                // MasteryId begins with "cat:pov:".
                breathOfEmbers.MasteryNotable = true; breathOfEmbers.MasteryId = "cat:pov:plan-fire";
                // Each NodeOption carries its own Id, an Icon with a "v2m:" prefix instead of the
                // nodes' "v2:", Broken set to false, Extra null and its own Mods list. Options are
                // not created through AddNode, so they get no position, size or branch. Option
                // names here may be Russian or English.
                breathOfEmbers.Options = new System.Collections.Generic.List<NodeOption> {
                    new NodeOption { Name = "Угольный след", Id = "o1674", Icon = "v2m:plan-fire-m-d731eaf8", Broken = false, Extra = null, Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.MasteryFire1, 1f, false) } },
                    new NodeOption { Name = "Расплавленный удар", Id = "o1675", Icon = "v2m:plan-fire-m-003fbb25", Broken = false, Extra = null, Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.GainAsExtra, 0.06f, false) { Form = Form.Inc, Overs = new[] { Subject.Physical, Subject.Fire } } } } };
                // Lodged Point's 0.1 is 2.5 times each Puncture node's 0.04. The same factor links
                // Poll's Song's 0.15 to Blunt Damage's 0.06, Exhilaration's 12.5 to Measured
                // Breath's 5, and Runic Imprint's 0.4 to the Staves buildup's 0.16. Lodged Point
                // itself gets no options or mastery fields.
                Node lodgedPoint = Tree.AddNode("own10348", "Lodged Point", (NodeSize)2, (Branch)12, new UnityEngine.Vector2(2122f, -796f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentDurationPct, 0.1f, false) { Overs = new[] { Subject.Impale } } });
                lodgedPoint.Extra = null; lodgedPoint.Icon = "v2:impale"; lodgedPoint.Category = "Impale";
                lodgedPoint.TopicTerms = new System.Collections.Generic.List<string> { "Impale", "Прокол", "impale" };
                // Bones Under Oath stacks three minion mods. MaxHealthPct 0.075 is 2.5 times
                // Minion Defence's 0.03, and DamageTakenPct is negative at -0.0375.
                // ModifierTransferPct 0.25 is Form.Flat over two subjects, Minion and
                // HealthBonuses, and that second subject matches the added "maximum health bonus"
                // topic terms.
                Node bonesUnderOath = Tree.AddNode("own10349", "Bones Under Oath", (NodeSize)2, (Branch)13, new UnityEngine.Vector2(-372f, 2236f),
                    new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.MaxHealthPct, 0.075f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } },
                        new Mod(Stat.DamageTakenPct, -0.0375f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } },
                        new Mod(Stat.ModifierTransferPct, 0.25f, false) { Form = Form.Flat, Overs = new[] { Subject.Minion, Subject.HealthBonuses } }
                    });
                bonesUnderOath.Extra = null; bonesUnderOath.Icon = "v2:minions"; bonesUnderOath.Category = "Minions";
                bonesUnderOath.TopicTerms = new System.Collections.Generic.List<string>
                {
                    "Minions", "Приспешники", "minion", "for minions", "для приспешников",
                    "maximum health bonus", "maximum health bonuses", "прибавки к максимальному здоровью"
                };
                bonesUnderOath.MasteryNotable = true; bonesUnderOath.MasteryId = "cat:pov:newtry-minion-defence";
                // Each of the two options holds one mod of amount 1 whose stat belongs only to
                // that option, MinionSharedGuard or MinionLastStand, rather than a general stat
                // with Overs. Breath of Embers' first option uses the same shape with
                // MasteryFire1.
                bonesUnderOath.Options = new System.Collections.Generic.List<NodeOption> { new NodeOption { Name = "Общая руна", Id = "o2114", Icon = "v2m:newtry-MinionSharedGuard", Broken = false, Extra = null, Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.MinionSharedGuard, 1f, false) } }, new NodeOption { Name = "Последнее служение", Id = "o2115", Icon = "v2m:newtry-MinionLastStand", Broken = false, Extra = null, Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.MinionLastStand, 1f, false) } } };
                Node pollsSong = Tree.AddNode("own10350", "Poll's Song", (NodeSize)2, (Branch)9, new UnityEngine.Vector2(-2122f, -796f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.15f, false) { Overs = new[] { Subject.Blunt } } });
                pollsSong.Extra = null; pollsSong.Icon = "v2:physical-blunt"; pollsSong.Category = "Blunt Damage";
                pollsSong.TopicTerms = new System.Collections.Generic.List<string> { "Blunt Damage", "Дробящий урон", "blunt" };
                pollsSong.MasteryNotable = true; pollsSong.MasteryId = "cat:pov:plan-blunt";
                // Ember of the Maul gives two mods that share the gate
                // Condition.NextHitAfterParry: GainAsExtra 0.27 over Blunt and Fire, and
                // AilmentBuildPct -0.45 over Staggering. That second mod is the only Mod in this
                // method built with true as its third argument; every other Mod passes false.
                // Split the Blow has one ungated Conversion mod of 0.5 over Blunt and Slashing.
                pollsSong.Options = new System.Collections.Generic.List<NodeOption> {
                    new NodeOption { Name = "Ember of the Maul", Id = "o1841", Icon = "v2m:plan-blunt-m-b425a864", Broken = false, Extra = null, Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.GainAsExtra, 0.27f, false) { Form = Form.Inc, Gates = new[] { new Gate(Condition.NextHitAfterParry, 0f) }, Overs = new[] { Subject.Blunt, Subject.Fire } }, new Mod(Stat.AilmentBuildPct, -0.45f, true) { Gates = new[] { new Gate(Condition.NextHitAfterParry, 0f) }, Overs = new[] { Subject.Staggering } } } },
                    new NodeOption { Name = "Split the Blow", Id = "o1842", Icon = "v2m:plan-blunt-m-9e9ab4a9", Broken = false, Extra = null, Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.Conversion, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Blunt, Subject.Slashing } } } } };
                // Exhilaration restores 12.5 on crit against each Measured Breath node's 5, with
                // the same gate, subject and Form.Flat.
                Node exhilaration = Tree.AddNode("own10351", "Exhilaration", (NodeSize)2, (Branch)12, new UnityEngine.Vector2(1750f, -1440f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.Restore, 12.5f, false) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Crit) }, Overs = new[] { Subject.OfStamina } } });
                exhilaration.Extra = null; exhilaration.Icon = "v2:stamina"; exhilaration.Category = "Stamina";
                exhilaration.TopicTerms = new System.Collections.Generic.List<string> { "Stamina", "Стамина", "stamina", "on crit" };
                // Runic Imprint keeps the Staves buildup shape with 0.4 in place of 0.16, and like
                // own10340 it also gets Tags.
                Node runicImprint = Tree.AddNode("own10352", "Runic Imprint", (NodeSize)2, (Branch)13, new UnityEngine.Vector2(372f, 2236f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = new[] { Subject.Staves, Subject.Ailment } } });
                runicImprint.Extra = null; runicImprint.Icon = "v2:weapon-staves"; runicImprint.Category = "Staves";
                runicImprint.Tags = new System.Collections.Generic.List<string> { "Посохи", "недуги", "накопление", "ailment buildup", "Staves" };
                runicImprint.TopicTerms = new System.Collections.Generic.List<string> { "Staves", "Посохи", "staff", "with staves", "ailment", "недуг" };
                // The three Stamina nodes, own10353, own10359 and own10365, share one name and one
                // mod: StaggerResistPct 0.08 gated on Condition.LowStamina. Their positions step
                // from (-1750, -1610) to (-1680, -1640) and then (-1600, -1620).
                Node lowStamina = Tree.AddNode("own10353", "Stamina", (NodeSize)1, (Branch)9, new UnityEngine.Vector2(-1750f, -1610f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.StaggerResistPct, 0.08f, false) { Gates = new[] { new Gate(Condition.LowStamina, 0f) } } });
                lowStamina.Extra = null; lowStamina.Icon = "v2:stamina"; lowStamina.Category = "Stamina";
                lowStamina.TopicTerms = new System.Collections.Generic.List<string> { "Stamina", "Стамина", "at low stamina" };
                // Movement gives MoveSpeedPct 0.03 only under Condition.FullShield, and the topic
                // phrase "at full rune shield" records that gate in text.
                Node movement = Tree.AddNode("own10354", "Movement", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(2269f, -711f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.MoveSpeedPct, 0.03f, false) { Gates = new[] { new Gate(Condition.FullShield, 0f) } } });
                movement.Extra = null; movement.Icon = "v2:movement"; movement.Category = "Movement";
                movement.TopicTerms = new System.Collections.Generic.List<string> { "Movement", "Передвижение", "at full rune shield" };
                // Both Airborne mods use Form.Inc and are gated on Condition.Airborne: DamagePct
                // 0.24 and CostPct -0.12. Each mod has its own Gate array, so removing the gate
                // from one leaves the other gated.
                Node airborne = Tree.AddNode("own10355", "Airborne", (NodeSize)1, (Branch)13, new UnityEngine.Vector2(-519f, 2321f),
                    new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.DamagePct, 0.24f, false) { Form = Form.Inc, Gates = new[] { new Gate(Condition.Airborne, 0f) } },
                        new Mod(Stat.CostPct, -0.12f, false) { Form = Form.Inc, Gates = new[] { new Gate(Condition.Airborne, 0f) } }
                    });
                // This first Airborne node is the only one of the three with a Tags list, which
                // holds a single Russian entry.
                airborne.Extra = null; airborne.Icon = "v2:air"; airborne.Category = "Airborne"; airborne.Tags = new System.Collections.Generic.List<string> { "В воздухе" };
                airborne.TopicTerms = new System.Collections.Generic.List<string> { "Airborne", "В воздухе", "airborne" };
                // Stagger Protection uses a different AddNode overload that takes an array of
                // (Stat, float) tuples instead of a List<Mod>. No Form, Gates or Overs are given
                // for its single StaggerResistPct 0.04 entry. Its position (-2269, -711) mirrors
                // Movement at (2269, -711).
                Node staggerProtection = Tree.AddNode("own10356", "Stagger Protection", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2269f, -711f), new System.ValueTuple<Stat, float>[] { (Stat.StaggerResistPct, 0.04f) });
                staggerProtection.Extra = null; staggerProtection.Icon = "v2:stagger-res"; staggerProtection.Category = "Stagger Resistance";
                staggerProtection.TopicTerms = new System.Collections.Generic.List<string> { "Stagger Resistance", "Сопротивление оглушению" };
                // Shield Guard's BlockPowerPct 0.09 is gated on Condition.ShieldUp, which matches
                // the "while shield raised" topic term. It sits at (1750, -1610), the mirror of
                // the first Stamina node.
                Node shieldGuard = Tree.AddNode("own10357", "Shield Guard", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(1750f, -1610f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.BlockPowerPct, 0.09f, false) { Gates = new[] { new Gate(Condition.ShieldUp, 0f) } } });
                shieldGuard.Extra = null; shieldGuard.Icon = "v2:block"; shieldGuard.Category = "Blocking";
                shieldGuard.TopicTerms = new System.Collections.Generic.List<string> { "Blocking", "Блокирование", "while shield raised" };
                // Lightning Penetration gives a Form.Flat 0.04 over Subject.Lightning. It sits at
                // (519, 2321), the mirror of the first Airborne node at (-519, 2321).
                Node lightningPenetration = Tree.AddNode("own10358", "Lightning Penetration", (NodeSize)1, (Branch)13, new UnityEngine.Vector2(519f, 2321f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.PenetrationPct, 0.04f, false) { Form = Form.Flat, Overs = new[] { Subject.Lightning } } });
                lightningPenetration.Extra = null; lightningPenetration.Icon = "v2:shock"; lightningPenetration.Category = "Lightning and Shock";
                lightningPenetration.TopicTerms = new System.Collections.Generic.List<string> { "Lightning and Shock", "Молния и шок", "lightning" };
                // The block from own10359 to own10364 repeats Stamina, Movement, Airborne, Stagger
                // Protection, Shield Guard and Lightning Penetration with the same mods at shifted
                // positions. Within it, Stamina2 at (-1680, -1640) still mirrors Shield Guard2 at
                // (1680, -1640).
                Node lowStamina2 = Tree.AddNode("own10359", "Stamina", (NodeSize)1, (Branch)9, new UnityEngine.Vector2(-1680f, -1640f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.StaggerResistPct, 0.08f, false) { Gates = new[] { new Gate(Condition.LowStamina, 0f) } } });
                lowStamina2.Extra = null; lowStamina2.Icon = "v2:stamina"; lowStamina2.Category = "Stamina";
                lowStamina2.TopicTerms = new System.Collections.Generic.List<string> { "Stamina", "Стамина", "at low stamina" };
                Node movement2 = Tree.AddNode("own10360", "Movement", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(2260f, -635f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.MoveSpeedPct, 0.03f, false) { Gates = new[] { new Gate(Condition.FullShield, 0f) } } });
                movement2.Extra = null; movement2.Icon = "v2:movement"; movement2.Category = "Movement";
                movement2.TopicTerms = new System.Collections.Generic.List<string> { "Movement", "Передвижение", "at full rune shield" };
                Node airborne2 = Tree.AddNode("own10361", "Airborne", (NodeSize)1, (Branch)13, new UnityEngine.Vector2(-580f, 2275f),
                    new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.DamagePct, 0.24f, false) { Form = Form.Inc, Gates = new[] { new Gate(Condition.Airborne, 0f) } },
                        new Mod(Stat.CostPct, -0.12f, false) { Form = Form.Inc, Gates = new[] { new Gate(Condition.Airborne, 0f) } }
                    });
                airborne2.Extra = null; airborne2.Icon = "v2:air"; airborne2.Category = "Airborne";
                airborne2.TopicTerms = new System.Collections.Generic.List<string> { "Airborne", "В воздухе", "airborne" };
                // Stagger Protection2 again uses the tuple-array overload, at (-2260, -635), the
                // mirror of Movement2.
                Node staggerProtection2 = Tree.AddNode("own10362", "Stagger Protection", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2260f, -635f), new System.ValueTuple<Stat, float>[] { (Stat.StaggerResistPct, 0.04f) });
                staggerProtection2.Extra = null; staggerProtection2.Icon = "v2:stagger-res"; staggerProtection2.Category = "Stagger Resistance";
                staggerProtection2.TopicTerms = new System.Collections.Generic.List<string> { "Stagger Resistance", "Сопротивление оглушению" };
                Node shieldGuard2 = Tree.AddNode("own10363", "Shield Guard", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(1680f, -1640f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.BlockPowerPct, 0.09f, false) { Gates = new[] { new Gate(Condition.ShieldUp, 0f) } } });
                shieldGuard2.Extra = null; shieldGuard2.Icon = "v2:block"; shieldGuard2.Category = "Blocking";
                shieldGuard2.TopicTerms = new System.Collections.Generic.List<string> { "Blocking", "Блокирование", "while shield raised" };
                Node lightningPenetration2 = Tree.AddNode("own10364", "Lightning Penetration", (NodeSize)1, (Branch)13, new UnityEngine.Vector2(580f, 2275f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.PenetrationPct, 0.04f, false) { Form = Form.Flat, Overs = new[] { Subject.Lightning } } });
                lightningPenetration2.Extra = null; lightningPenetration2.Icon = "v2:shock"; lightningPenetration2.Category = "Lightning and Shock";
                lightningPenetration2.TopicTerms = new System.Collections.Generic.List<string> { "Lightning and Shock", "Молния и шок", "lightning" };
                // The last block, own10365 to own10368, holds four nodes: Stamina, Movement,
                // Airborne and Stagger Protection. Within it, Movement3 and Stagger Protection3
                // mirror each other at x = ±2203, y = -576.
                Node lowStamina3 = Tree.AddNode("own10365", "Stamina", (NodeSize)1, (Branch)9, new UnityEngine.Vector2(-1600f, -1620f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.StaggerResistPct, 0.08f, false) { Gates = new[] { new Gate(Condition.LowStamina, 0f) } } });
                lowStamina3.Extra = null; lowStamina3.Icon = "v2:stamina"; lowStamina3.Category = "Stamina";
                lowStamina3.TopicTerms = new System.Collections.Generic.List<string> { "Stamina", "Стамина", "at low stamina" };
                Node movement3 = Tree.AddNode("own10366", "Movement", (NodeSize)1, (Branch)12, new UnityEngine.Vector2(2203f, -576f),
                    new System.Collections.Generic.List<Mod> { new Mod(Stat.MoveSpeedPct, 0.03f, false) { Gates = new[] { new Gate(Condition.FullShield, 0f) } } });
                movement3.Extra = null; movement3.Icon = "v2:movement"; movement3.Category = "Movement";
                movement3.TopicTerms = new System.Collections.Generic.List<string> { "Movement", "Передвижение", "at full rune shield" };
                Node airborne3 = Tree.AddNode("own10367", "Airborne", (NodeSize)1, (Branch)13, new UnityEngine.Vector2(-603f, 2196f),
                    new System.Collections.Generic.List<Mod>
                    {
                        new Mod(Stat.DamagePct, 0.24f, false) { Form = Form.Inc, Gates = new[] { new Gate(Condition.Airborne, 0f) } },
                        new Mod(Stat.CostPct, -0.12f, false) { Form = Form.Inc, Gates = new[] { new Gate(Condition.Airborne, 0f) } }
                    });
                airborne3.Extra = null; airborne3.Icon = "v2:air"; airborne3.Category = "Airborne";
                airborne3.TopicTerms = new System.Collections.Generic.List<string> { "Airborne", "В воздухе", "airborne" };
                // The final node also uses the tuple-array overload. After its property writes the
                // inner block ends, and every Node local in this method goes out of scope.
                Node staggerProtection3 = Tree.AddNode("own10368", "Stagger Protection", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2203f, -576f), new System.ValueTuple<Stat, float>[] { (Stat.StaggerResistPct, 0.04f) });
                staggerProtection3.Extra = null; staggerProtection3.Icon = "v2:stagger-res"; staggerProtection3.Category = "Stagger Resistance";
                staggerProtection3.TopicTerms = new System.Collections.Generic.List<string> { "Stagger Resistance", "Сопротивление оглушению" };
            }
        }
    }
}
