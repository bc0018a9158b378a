/*
 * Builds a fixed batch of forty passive-tree nodes on the Wind, War and Eitr branches. Each node
 * is created by an AddNode call and then given its icon, category and search terms, and a few
 * notables also get mastery choices. Six themes each get three small nodes and one notable, and
 * most nodes sit in left-right pairs that mirror each other across x = 0. A shorter run of themed
 * pairs and two unlabelled Eitr nodes follows. Each local variable is used only for the
 * assignments right after its own AddNode call, so any of them can be renamed without effect
 * elsewhere in this method.
 */
using System.Collections.Generic;
using UnityEngine;
using static PassiveTree.Branch;
using static PassiveTree.Stat;
using static PassiveTree.Tree;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Registers one batch of passive-tree nodes through AddNode, then sets presentation and
        /// search data on each returned Node. Every node is built in the same order: AddNode fixes
        /// id, label, size, branch, position and mods, and the later assignments only touch the
        /// object it returned. Ids run own10616 to own10655 with no gaps and must stay unique
        /// across all partial Nodes methods, since options and links elsewhere can refer to them by
        /// id.
        /// </summary>
        private static void Nodes31()
        {
            // This notable has no mods, an empty label and an empty Category, unlike the
            // unlabelled smalls further down that use null Category. Code that groups or searches
            // by Category sees "" and null as different values, so keep whichever form is there.
            Node temp = AddNode(id: "own10616", name: "", size: NodeSize.Notable, b: Wind,
                pos: new Vector2(3236f, -1445f));
            // Like the two unlabelled Eitr nodes further down, this node gets no TopicTerms
            // assignment, so it keeps whatever TopicTerms value AddNode leaves on a new Node.
            temp.Extra = null;
            temp.Icon = null;
            temp.Category = "";
            // The variable name does not match the node: this is the "Soul Vessel" keystone in
            // Eitr. It sits at x -366 and the "Thread of Wisdom" notable sits at x 367, so the two
            // straddle the vertical axis at the same height of 3525.
            Node heartOfTheShield = AddNode(id: "own10617", name: "Soul Vessel", size: NodeSize.Keystone,
                b: Eitr, pos: new Vector2(-366f, 3525f),
                mods: new[] { (SoulVessel, 1f) });
            // The keystone's only mod is the SoulVessel stat at 1, given in the short tuple form.
            // A tuple supplies just a stat and a value, while the List<Mod> form used elsewhere
            // can also set Form, Gates, Overs, From and Per.
            heartOfTheShield.Extra = null;
            // Keystone and mastery-option icons in this batch use the "v2:" prefix with an "m"
            // added ("v2m:"), and plain nodes use "v2:". The strings are passed exactly as
            // written, so they must match whatever keys the icon lookup expects.
            heartOfTheShield.Icon = "v2m:newtry-keystone-own10617";
            heartOfTheShield.Category = "Rune Shield";
            // Every TopicTerms list in this batch starts with the node's own Category string,
            // often followed by a Russian equivalent and sometimes by phrases for the mod's
            // conditions. Keep the first entry equal to Category when either one changes.
            heartOfTheShield.TopicTerms = new List<string>
                { "Rune Shield", "Рунный щит" };
            // Positions in this batch come in mirrored pairs: War nodes use the negated x of a
            // matching Wind node at the same y, for example (-3236, -1445) here and (3236, -1445)
            // for own10616. Moving one node of a pair on its own breaks that symmetry.
            Node giantsBurden = AddNode(id: "own10618", name: "Giant's Burden", size: NodeSize.Notable,
                b: War, pos: new Vector2(-3236f, -1445f),
                mods: new List<Mod>
                {
                    new Mod(CarryWeightFlat, 30f) { Form = Form.Flat },
                    new Mod(KnockbackTakenPct, 0.025f) { Form = Form.Flat, From = AffixSource.MaxCarryCapacity, Per = 100f },
                }
            );
            // Both mods set Form.Flat explicitly. The second draws on AffixSource.MaxCarryCapacity
            // through From and carries Per = 100 alongside its 0.025, so that value and Per are
            // meant to be read together.
            giantsBurden.Extra = null;
            giantsBurden.Icon = "v2:capacity";
            giantsBurden.Category = "Carry Capacity";
            // The extra terms "maximum carry capacity" and "MaxCarryCapacity" repeat the From
            // source of the knockback mod, so a search for that source finds this node too.
            giantsBurden.TopicTerms = new List<string>
                { "Carry Capacity", "Грузоподъёмность", "maximum carry capacity", "MaxCarryCapacity" };
            // MasteryNotable together with MasteryId and Options makes this a choice node. Option
            // Ids (o2025, o2026) are separate from node ids and must also be unique, because a
            // saved choice is matched by that Id.
            giantsBurden.MasteryNotable = true;
            // All three MasteryId strings here share the "cat:pov:plan-" prefix. For the carry and
            // stagger notables the option icons repeat the suffix, for example "plan-carry" inside
            // "v2m:plan-carry-m-…".
            giantsBurden.MasteryId = "cat:pov:plan-carry";
            // Options holds two NodeOption entries. Both set Broken = false and Extra = null
            // explicitly, matching the node-level Extra assignments.
            giantsBurden.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // Each option carries a single marker stat with value 1; what the choice
                    // actually does depends on how MasteryCarry1 and MasteryCarry2 are read
                    // elsewhere, not on this value.
                    Name = "Unbending Bearer",
                    Id = "o2025",
                    Icon = "v2m:plan-carry-m-15b2a1b2",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(MasteryCarry1, 1f),
                    },
                },
                new NodeOption
                {
                    Name = "Weight Behind the Shield",
                    Id = "o2026",
                    Icon = "v2m:plan-carry-m-ce944668",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(MasteryCarry2, 1f),
                    },
                },
            };
            // Two mods on one stat with different forms: a flat +15 Finesse, then a 0.1 Inc, which
            // in a usual additive model gives 10% more. The variable name refers to accuracy, but
            // only Finesse is granted.
            Node secondaryAttackAccuracy = AddNode(id: "own10619", name: "Fox's Cunning", size: NodeSize.Notable,
                b: Wind, pos: new Vector2(2869f, -2080f),
                mods: new List<Mod>
                {
                    new Mod(AttrFinesse, 15f),
                    new Mod(AttrFinesse, 0.1f) { Form = Form.Inc },
                }
            );
            // Both Finesse mods sit on one node, so allocating Fox's Cunning always applies the
            // flat part and the Inc part together. This notable has no partner at (-2869, -2080)
            // in this batch.
            secondaryAttackAccuracy.Extra = null;
            secondaryAttackAccuracy.Icon = "v2:attribute-dexterity";
            secondaryAttackAccuracy.Category = "Attributes";
            secondaryAttackAccuracy.TopicTerms = new List<string>
                { "Attributes", "Атрибуты" };
            // Thread of Wisdom limits its 0.05 LinkRegenTransferPct to Subject.OfEitr through
            // Overs. Its lowercase "eitr" search term and its Russian tag both name that same
            // subject.
            Node mountainPoise19 = AddNode(id: "own10620", name: "Thread of Wisdom", size: NodeSize.Notable,
                b: Eitr, pos: new Vector2(367f, 3525f),
                mods: new List<Mod>
                {
                    new Mod(LinkRegenTransferPct, 0.05f) { Form = Form.Flat, Overs = new[] { Subject.OfEitr }},
                }
            );
            mountainPoise19.Extra = null;
            mountainPoise19.Icon = "v2:link";
            // "Ally Links" is used as a Category only here in this batch.
            mountainPoise19.Category = "Ally Links";
            // Only three nodes in this batch assign Tags: this one, own10625 and own10637. Every
            // other node keeps the Tags value AddNode gives it.
            mountainPoise19.Tags = new List<string> { "Связь: регенерация эйтра" };
            mountainPoise19.TopicTerms = new List<string>
                { "Ally Links", "Связи с союзниками", "eitr" };
            // Marked as a mastery notable but given no MasteryId or Options, unlike the other
            // mastery notables here.
            mountainPoise19.MasteryNotable = true;
            // Small nodes in this batch repeat identical stats at several nearby positions, for
            // example three 4% stagger smalls near (-2600, -2500). Each one is a separate
            // allocatable node, so the bonuses stack per node taken.
            Node temp3 = AddNode(id: "own10621", name: "Stagger Protection", size: NodeSize.Small,
                b: War, pos: new Vector2(-2670f, -2514f), mods: new[] { (StaggerResistPct, 0.04f) });
            // The three stagger smalls own10621, own10627 and own10639 each give 0.04
            // StaggerResistPct, and Mountain Poise gives 0.1. With all four allocated, that is 3 ×
            // 0.04 + 0.1 = 0.22 if values of one stat are summed.
            temp3.Extra = null;
            temp3.Icon = "v2:stagger-res";
            temp3.Category = "Stagger Resistance";
            temp3.TopicTerms = new List<string>
                { "Stagger Resistance", "Сопротивление оглушению" };
            // Ids own10621 to own10626 form one round of six themes in the order stagger, bows,
            // damage over time, armour, night, comfort. own10627 to own10632 and own10639 to
            // own10644 repeat that order, and the notables own10633 to own10638 follow it as well.
            Node bowChanceLoop33872 = AddNode(id: "own10622", name: "Additional Arrow Chance", size: NodeSize.Small,
                b: Wind, pos: new Vector2(3512f, -1055f),
                mods: new List<Mod>
                {
                    new Mod(AdditionalProjectileChance, 0.08f) { Form = Form.Flat, Overs = new[] { Subject.Bows }},
                }
            );
            // Each Additional Arrow Chance small grants 0.08 AdditionalProjectileChance limited to
            // Subject.Bows, and Fletched Fortune grants 0.2. All four together give 0.08 × 3 + 0.2
            // = 0.44 when summed.
            bowChanceLoop33872.Extra = null;
            bowChanceLoop33872.Icon = "v2:additional-projectiles";
            bowChanceLoop33872.Category = "Bows";
            bowChanceLoop33872.TopicTerms = new List<string>
                { "Bows", "Additional projectiles", "Луки", "Дополнительные снаряды" };
            // The damage-over-time smalls add 0.02 DamageOverTimeMultiplier with Form.Flat, and
            // Slow Ruin adds 0.05. The three smalls plus the notable come to 0.11.
            Node dotLoop33919 = AddNode(id: "own10623", name: "Damage over Time", size: NodeSize.Small,
                b: Eitr, pos: new Vector2(-842f, 3569f),
                mods: new List<Mod>
                {
                    new Mod(DamageOverTimeMultiplier, 0.02f) { Form = Form.Flat },
                }
            );
            dotLoop33919.Extra = null;
            dotLoop33919.Icon = "v2:damage-over-time";
            dotLoop33919.Category = "Damage over Time";
            // "Damage over Time" appears twice in this list. Search matching has to tolerate
            // duplicate terms, and removing one copy does not change which terms match.
            dotLoop33919.TopicTerms = new List<string>
                { "Damage over Time", "dot-int", "Damage over Time" };
            // The armour smalls give 0.06 ArmorPct through the tuple form, each one mirroring a
            // bows small at the same y. Three of them plus the unrestricted 0.15 of Retainer's
            // Cuirass give 0.33.
            Node temp2 = AddNode(id: "own10624", name: "Armour", size: NodeSize.Small, b: War,
                pos: new Vector2(-3512f, -1055f), mods: new[] { (ArmorPct, 0.06f) });
            temp2.Extra = null;
            temp2.Icon = "v2:armour";
            temp2.Category = "Armour";
            temp2.TopicTerms = new List<string>
                { "Armour", "Броня" };
            // Category and Icon are Night, but the mod has no Night gate: this small gives
            // regeneration at all times. Only the notable "Twilight's Breath" is gated on
            // Condition.Night.
            Node nightPffectLoop34046 = AddNode(id: "own10625", name: "Stamina Regeneration", size: NodeSize.Small,
                b: Wind, pos: new Vector2(2670f, -2514f),
                mods: new[] { (StaminaRegenPct, 0.04f) });
            nightPffectLoop34046.Extra = null;
            nightPffectLoop34046.Icon = "v2:night";
            nightPffectLoop34046.Category = "Night";
            // Only some Night smalls carry Tags; own10631 and own10643 do not, so anything
            // filtered by tag will miss them.
            nightPffectLoop34046.Tags = new List<string> { "Силы ночи", "stamina" };
            // These TopicTerms lack "at night", which only Twilight's Breath adds to match its
            // Night gate. A search for "at night" therefore finds only the gated notable.
            nightPffectLoop34046.TopicTerms = new List<string>
                { "Night", "Ночь" };
            // Each Comfort and Rest small adds a flat 14 ShieldFlat gated on Condition.Rested.
            // This one mirrors the damage-over-time small own10623 at (±842, 3569).
            Node restedShieldLoop35112 = AddNode(id: "own10626", name: "Comfort and Rest", size: NodeSize.Small,
                b: Eitr, pos: new Vector2(842f, 3569f),
                mods: new List<Mod>
                {
                    new Mod(ShieldFlat, 14f) { Form = Form.Flat, Gates = new[] { new Gate(Condition.Rested, 0f) }},
                }
            );
            restedShieldLoop35112.Extra = null;
            restedShieldLoop35112.Icon = "v2:comfort";
            restedShieldLoop35112.Category = "Comfort and Rest";
            // "while rested" is the search phrase for the Rested gate. It appears on all four
            // rested-gated nodes and on no others.
            restedShieldLoop35112.TopicTerms = new List<string>
                { "Comfort and Rest", "Комфорт и отдых", "while rested" };
            // This starts the second themed round with the same stat and value as own10621. Its
            // mirror is the night small own10631 at (2580, -2540).
            Node mountainPoise2001 = AddNode(id: "own10627", name: "Stagger Protection", size: NodeSize.Small,
                b: War, pos: new Vector2(-2580f, -2540f), mods: new[] { (StaggerResistPct, 0.04f) });
            mountainPoise2001.Extra = null;
            mountainPoise2001.Icon = "v2:stagger-res";
            mountainPoise2001.Category = "Stagger Resistance";
            mountainPoise2001.TopicTerms = new List<string>
                { "Stagger Resistance", "Сопротивление оглушению" };
            // Stats match own10622 and only the position differs. The three bows smalls sit within
            // roughly a hundred units of one another around (3470, -1010).
            Node bowChanceLoop33932 = AddNode(id: "own10628", name: "Additional Arrow Chance", size: NodeSize.Small,
                b: Wind, pos: new Vector2(3490f, -964f),
                mods: new List<Mod>
                {
                    new Mod(AdditionalProjectileChance, 0.08f) { Form = Form.Flat, Overs = new[] { Subject.Bows }},
                }
            );
            bowChanceLoop33932.Extra = null;
            bowChanceLoop33932.Icon = "v2:additional-projectiles";
            bowChanceLoop33932.Category = "Bows";
            bowChanceLoop33932.TopicTerms = new List<string>
                { "Bows", "Additional projectiles", "Луки", "Дополнительные снаряды" };
            // This second damage-over-time small mirrors the rested-shield small own10632 at
            // (±910, 3504).
            Node dotLoop34989 = AddNode(id: "own10629", name: "Damage over Time", size: NodeSize.Small,
                b: Eitr, pos: new Vector2(-910f, 3504f),
                mods: new List<Mod>
                {
                    new Mod(DamageOverTimeMultiplier, 0.02f) { Form = Form.Flat },
                }
            );
            dotLoop34989.Extra = null;
            dotLoop34989.Icon = "v2:damage-over-time";
            dotLoop34989.Category = "Damage over Time";
            dotLoop34989.TopicTerms = new List<string>
                { "Damage over Time", "dot-int", "Damage over Time" };
            Node temp5 = AddNode(id: "own10630", name: "Armour", size: NodeSize.Small, b: War,
                pos: new Vector2(-3490f, -964f), mods: new[] { (ArmorPct, 0.06f) });
            temp5.Extra = null;
            temp5.Icon = "v2:armour";
            temp5.Category = "Armour";
            temp5.TopicTerms = new List<string>
                { "Armour", "Броня" };
            // This night small repeats own10625 exactly except for its position, but it gets no
            // Tags.
            Node nightPffectLoop36170 = AddNode(id: "own10631", name: "Stamina Regeneration", size: NodeSize.Small,
                b: Wind, pos: new Vector2(2580f, -2540f),
                mods: new[] { (StaminaRegenPct, 0.04f) });
            nightPffectLoop36170.Extra = null;
            nightPffectLoop36170.Icon = "v2:night";
            nightPffectLoop36170.Category = "Night";
            nightPffectLoop36170.TopicTerms = new List<string>
                { "Night", "Ночь" };
            Node restedShieldLoop35190 = AddNode(id: "own10632", name: "Comfort and Rest", size: NodeSize.Small,
                b: Eitr, pos: new Vector2(910f, 3504f),
                mods: new List<Mod>
                {
                    new Mod(ShieldFlat, 14f) { Form = Form.Flat, Gates = new[] { new Gate(Condition.Rested, 0f) }},
                }
            );
            restedShieldLoop35190.Extra = null;
            restedShieldLoop35190.Icon = "v2:comfort";
            restedShieldLoop35190.Category = "Comfort and Rest";
            restedShieldLoop35190.TopicTerms = new List<string>
                { "Comfort and Rest", "Комфорт и отдых", "while rested" };
            // Mountain Poise is the stagger notable. Like Giant's Burden, it is a full choice node
            // with a MasteryId and two Options. Its own 0.1 StaggerResistPct sits in the node's
            // mods, apart from the option mods.
            Node mountainPoise20 = AddNode(id: "own10633", name: "Mountain Poise", size: NodeSize.Notable,
                b: War, pos: new Vector2(-2480f, -2440f), mods: new[] { (StaggerResistPct, 0.1f) });
            mountainPoise20.Extra = null;
            mountainPoise20.Icon = "v2:stagger-res";
            mountainPoise20.Category = "Stagger Resistance";
            mountainPoise20.TopicTerms = new List<string>
                { "Stagger Resistance", "Сопротивление оглушению" };
            mountainPoise20.MasteryNotable = true;
            mountainPoise20.MasteryId = "cat:pov:plan-staggerres";
            mountainPoise20.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // The stagger options follow the carry pattern: each has one marker stat at 1
                    // (MasteryStaggerres1 or MasteryStaggerres2), and their Ids are o1754 and
                    // o1755.
                    Name = "Hold the Line",
                    Id = "o1754",
                    Icon = "v2m:plan-staggerres-m-f735b768",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(MasteryStaggerres1, 1f),
                    },
                },
                new NodeOption
                {
                    Name = "Shift the Footing",
                    Id = "o1755",
                    Icon = "v2m:plan-staggerres-m-270cff6d",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(MasteryStaggerres2, 1f),
                    },
                },
            };
            // Fletched Fortune and Retainer's Cuirass are the notables of the bows and armour
            // themes, and they mirror each other at (±3353, -928).
            Node bowChanceLoop33969 = AddNode(id: "own10634", name: "Fletched Fortune", size: NodeSize.Notable,
                b: Wind, pos: new Vector2(3353f, -928f),
                mods: new List<Mod>
                {
                    new Mod(AdditionalProjectileChance, 0.2f) { Form = Form.Flat, Overs = new[] { Subject.Bows }},
                }
            );
            bowChanceLoop33969.Extra = null;
            bowChanceLoop33969.Icon = "v2:additional-projectiles";
            bowChanceLoop33969.Category = "Bows";
            bowChanceLoop33969.TopicTerms = new List<string>
                { "Bows", "Additional projectiles", "Луки", "Дополнительные снаряды" };
            // Slow Ruin mirrors Rune by the Bed at (±873, 3368), just as the damage-over-time and
            // rested-shield smalls pair up across x = 0.
            Node dotLoop34357 = AddNode(id: "own10635", name: "Slow Ruin", size: NodeSize.Notable,
                b: Eitr, pos: new Vector2(-873f, 3368f),
                mods: new List<Mod>
                {
                    new Mod(DamageOverTimeMultiplier, 0.05f) { Form = Form.Flat },
                }
            );
            dotLoop34357.Extra = null;
            dotLoop34357.Icon = "v2:damage-over-time";
            dotLoop34357.Category = "Damage over Time";
            dotLoop34357.TopicTerms = new List<string>
                { "Damage over Time", "dot-int", "Damage over Time" };
            // Two ArmorPct mods with no Form. The second is limited by Overs to armour from
            // equipped body items, so a body piece gets 0.15 + 0.1 and other sources get only
            // 0.15, assuming both mods add together.
            Node ironMine = AddNode(id: "own10636", name: "Retainer's Cuirass", size: NodeSize.Notable, b: War,
                pos: new Vector2(-3353f, -928f), mods: new List<Mod>
                {
                    new Mod(ArmorPct, 0.15f),
                    new Mod(ArmorPct, 0.1f) { Overs = new[] { Subject.FromEquipped, Subject.ItemBody }},
                }
            );
            ironMine.Extra = null;
            ironMine.Icon = "v2:armour";
            ironMine.Category = "Armour";
            // The extra terms "from equipped" and "body armour", with their Russian forms, match
            // the Overs subjects of the second ArmorPct mod.
            ironMine.TopicTerms = new List<string>
                { "Armour", "Броня", "from equipped", "от надетого", "body armour", "нагрудник" };
            // Retainer's Cuirass is the third choice notable, and its two options differ in kind.
            // The first is a Block-triggered restore. The second, o2074, converts 0.5 of the rune
            // shield from helmet and body items to armour, and its Russian Extra text is the only
            // description of that rule in this method.
            ironMine.MasteryNotable = true;
            ironMine.MasteryId = "cat:pov:plan-armour";
            ironMine.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // Gate.On(Trigger.Block) here passes a single argument, while the Evade gates
                    // on the movement smalls pass a second value of 3f.
                    Name = "Tempered Guard",
                    Id = "o2073",
                    Icon = "v2m:s2",
                    Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Restore, 1f)
                        {
                            // Fires on block and restores a flat 1 of the fortification subject
                            // per trigger.
                            Form = Form.Flat,
                            Gates = new[] { Gate.On(Trigger.Block) },
                            Overs = new[] { Subject.OfFortification },
                        },
                    },
                },
                new NodeOption
                {
                    Name = "Рунная закалка",
                    Id = "o2074",
                    Icon = "v2m:newtry-EquipmentDefenceConversionPct",
                    Broken = false,
                    Extra = "Указанная доля рунного щита от шлема и нагрудника становится бронёй по обратному коэффициенту защитных баз. Перенесённый рунный щит теряется. Несовместимо с «Пластинами и рунами».",
                    Mods = new List<Mod>
                    {
                        new Mod(EquipmentDefenceConversionPct, 0.5f) { Overs = new[] { Subject.FromItemRuneShield, Subject.ToItemArmour, Subject.ItemHelmet, Subject.ItemBody }},
                    },
                },
            };
            // At night the Night theme gives 3 × 0.04 + 0.2 = 0.32 StaminaRegenPct when summed. At
            // other times only the smalls' 0.12 applies.
            Node nightPffectLoop34014 = AddNode(id: "own10637", name: "Twilight's Breath", size: NodeSize.Notable,
                b: Wind, pos: new Vector2(2480f, -2440f),
                mods: new List<Mod>
                {
                    new Mod(StaminaRegenPct, 0.2f) { Gates = new[] { new Gate(Condition.Night, 0f) }},
                }
            );
            nightPffectLoop34014.Extra = null;
            nightPffectLoop34014.Icon = "v2:night";
            nightPffectLoop34014.Category = "Night";
            nightPffectLoop34014.Tags = new List<string> { "Силы ночи", "stamina" };
            nightPffectLoop34014.TopicTerms = new List<string>
                { "Night", "Ночь", "at night" };
            // Rune by the Bed gives a flat 35 ShieldFlat while rested. With the three smalls that
            // makes 3 × 14 + 35 = 77 while rested, and nothing from this theme otherwise.
            Node restedShieldLoop35208 = AddNode(id: "own10638", name: "Rune by the Bed", size: NodeSize.Notable,
                b: Eitr, pos: new Vector2(873f, 3368f),
                mods: new List<Mod>
                {
                    new Mod(ShieldFlat, 35f) { Form = Form.Flat, Gates = new[] { new Gate(Condition.Rested, 0f) }},
                }
            );
            restedShieldLoop35208.Extra = null;
            restedShieldLoop35208.Icon = "v2:comfort";
            restedShieldLoop35208.Category = "Comfort and Rest";
            restedShieldLoop35208.TopicTerms = new List<string>
                { "Comfort and Rest", "Комфорт и отдых", "while rested" };
            // This last stagger small mirrors the night small own10643 at (2581, -2444).
            Node temp4 = AddNode(id: "own10639", name: "Stagger Protection", size: NodeSize.Small, b: War,
                pos: new Vector2(-2581f, -2444f), mods: new[] { (StaggerResistPct, 0.04f) });
            temp4.Extra = null;
            temp4.Icon = "v2:stagger-res";
            temp4.Category = "Stagger Resistance";
            temp4.TopicTerms = new List<string>
                { "Stagger Resistance", "Сопротивление оглушению" };
            Node bowChanceLoop33840 = AddNode(id: "own10640", name: "Additional Arrow Chance", size: NodeSize.Small,
                b: Wind, pos: new Vector2(3407f, -1013f),
                mods: new List<Mod>
                {
                    new Mod(AdditionalProjectileChance, 0.08f) { Form = Form.Flat, Overs = new[] { Subject.Bows }},
                }
            );
            bowChanceLoop33840.Extra = null;
            bowChanceLoop33840.Icon = "v2:additional-projectiles";
            bowChanceLoop33840.Category = "Bows";
            bowChanceLoop33840.TopicTerms = new List<string>
                { "Bows", "Additional projectiles", "Луки", "Дополнительные снаряды" };
            Node dotLoop34283 = AddNode(id: "own10641", name: "Damage over Time", size: NodeSize.Small,
                b: Eitr, pos: new Vector2(-826f, 3457f),
                mods: new List<Mod>
                {
                    new Mod(DamageOverTimeMultiplier, 0.02f) { Form = Form.Flat },
                }
            );
            dotLoop34283.Extra = null;
            dotLoop34283.Icon = "v2:damage-over-time";
            dotLoop34283.Category = "Damage over Time";
            dotLoop34283.TopicTerms = new List<string>
                { "Damage over Time", "dot-int", "Damage over Time" };
            Node temp6 = AddNode(id: "own10642", name: "Armour", size: NodeSize.Small, b: War,
                pos: new Vector2(-3407f, -1013f), mods: new[] { (ArmorPct, 0.06f) });
            temp6.Extra = null;
            temp6.Icon = "v2:armour";
            temp6.Category = "Armour";
            temp6.TopicTerms = new List<string>
                { "Armour", "Броня" };
            // This is the third night small. Like own10631 it sets no Tags.
            Node nightPffectLoop36192 = AddNode(id: "own10643", name: "Stamina Regeneration", size: NodeSize.Small,
                b: Wind, pos: new Vector2(2581f, -2444f),
                mods: new[] { (StaminaRegenPct, 0.04f) });
            nightPffectLoop36192.Extra = null;
            nightPffectLoop36192.Icon = "v2:night";
            nightPffectLoop36192.Category = "Night";
            nightPffectLoop36192.TopicTerms = new List<string>
                { "Night", "Ночь" };
            Node restedShieldLoop35154 = AddNode(id: "own10644", name: "Comfort and Rest", size: NodeSize.Small,
                b: Eitr, pos: new Vector2(826f, 3457f),
                mods: new List<Mod>
                {
                    new Mod(ShieldFlat, 14f) { Form = Form.Flat, Gates = new[] { new Gate(Condition.Rested, 0f) }},
                }
            );
            restedShieldLoop35154.Extra = null;
            restedShieldLoop35154.Icon = "v2:comfort";
            restedShieldLoop35154.Category = "Comfort and Rest";
            restedShieldLoop35154.TopicTerms = new List<string>
                { "Comfort and Rest", "Комфорт и отдых", "while rested" };
            // From here ids run in two rounds of five: blunt, evasion, an unlabelled Eitr node,
            // thorns, then movement. The first round is own10645 to own10649, the second is
            // own10651 to own10655, and Afflicted Prey at own10650 sits between them.
            Node fearlessDefender = AddNode(id: "own10645", name: "Blunt Damage", size: NodeSize.Small, b: War,
                pos: new Vector2(-2350f, -2250f), mods: new List<Mod>
                {
                    new Mod(DamagePct, 0.06f) { Overs = new[] { Subject.Blunt }},
                }
            );
            // Blunt Damage sets DamagePct 0.06 with Overs = Blunt and leaves Form unset. Afflicted
            // Prey sets Form.Inc on the same DamagePct stat, so the two can combine differently,
            // depending on Mod's default Form.
            fearlessDefender.Extra = null;
            fearlessDefender.Icon = "v2:physical-blunt";
            fearlessDefender.Category = "Blunt Damage";
            fearlessDefender.TopicTerms = new List<string>
                { "Blunt Damage", "Дробящий урон", "blunt" };
            // Both evasion smalls set Form.Inc explicitly on 0.03 EvasionRatingPct. Each one
            // mirrors a Thorns small: (3124, -910) with (-3124, -910), and (2682, -764) with
            // (-2682, -764).
            Node highFinesse15 = AddNode(id: "own10646", name: "Evasion Rating", size: NodeSize.Small,
                b: Wind, pos: new Vector2(3124f, -910f),
                mods: new List<Mod>
                {
                    new Mod(EvasionRatingPct, 0.03f) { Form = Form.Inc },
                }
            );
            highFinesse15.Extra = null;
            highFinesse15.Icon = "v2:evasion";
            highFinesse15.Category = "Evasion";
            highFinesse15.TopicTerms = new List<string>
                { "Evasion", "Пассивное уклонение" };
            // A placeholder node: the label equals the id, and it has no mods, no Icon and a null
            // Category. It still takes up a position and an id in the tree.
            Node keystoneInEitr30 = AddNode(id: "own10647", name: "own10647", size: NodeSize.Small, b: Eitr,
                pos: new Vector2(-774f, 3160f));
            // This unlabelled node mirrors Afflicted Prey at (±774, 3160).
            keystoneInEitr30.Extra = null;
            keystoneInEitr30.Icon = null;
            keystoneInEitr30.Category = null;
            // Thorns uses the tuple form with a value of 4 and gives no Form, the same as its twin
            // own10654.
            Node ironTips7 = AddNode(id: "own10648", name: "Thorns", size: NodeSize.Small, b: War,
                pos: new Vector2(-3124f, -910f), mods: new[] { (Thorns, 4f) });
            ironTips7.Extra = null;
            ironTips7.Icon = "v2:thorns";
            ironTips7.Category = "Thorns";
            ironTips7.TopicTerms = new List<string>
                { "Thorns", "Шипы" };
            // Each movement small gates 0.04 MoveSpeedPct on Gate.On(Trigger.Evade, 3f). Both
            // copies use identical arguments, and the "on evade" search terms follow from this
            // gate.
            Node evasionMovementLoop33821 = AddNode(id: "own10649", name: "Movement and Stamina", size: NodeSize.Small,
                b: Wind, pos: new Vector2(2350f, -2250f),
                mods: new List<Mod>
                {
                    new Mod(MoveSpeedPct, 0.04f) { Gates = new[] { Gate.On(Trigger.Evade, 3f)}},
                }
            );
            evasionMovementLoop33821.Extra = null;
            evasionMovementLoop33821.Icon = "v2:movement";
            evasionMovementLoop33821.Category = "Movement";
            evasionMovementLoop33821.TopicTerms = new List<string>
                { "Movement", "Передвижение", "on evade", "при пассивном уклонении" };
            // Afflicted Prey limits its 0.08 Inc DamagePct to Subject.VsElementalAilment. Its two
            // long search phrases, in English and Russian, spell out that condition.
            Node afflictedPrey = AddNode(id: "own10650", name: "Afflicted Prey", size: NodeSize.Small,
                b: Eitr, pos: new Vector2(774f, 3160f), mods: new List<Mod>
                {
                    new Mod(DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.VsElementalAilment }},
                }
            );
            afflictedPrey.Extra = null;
            afflictedPrey.Icon = null;
            afflictedPrey.Category = "Elemental Ailments";
            afflictedPrey.TopicTerms = new List<string>
                { "Elemental Ailments", "Стихийные недуги", "against enemies with an elemental ailment", "по целям со стихийным недугом" };
            // This second Blunt Damage small has the same stats as own10645 and is mirrored by the
            // movement small own10655 at (2003, -1941).
            Node fearlessDefender2 = AddNode(id: "own10651", name: "Blunt Damage", size: NodeSize.Small, b: War,
                pos: new Vector2(-2003f, -1941f), mods: new List<Mod>
                {
                    new Mod(DamagePct, 0.06f) { Overs = new[] { Subject.Blunt }},
                }
            );
            fearlessDefender2.Extra = null;
            fearlessDefender2.Icon = "v2:physical-blunt";
            fearlessDefender2.Category = "Blunt Damage";
            fearlessDefender2.TopicTerms = new List<string>
                { "Blunt Damage", "Дробящий урон", "blunt" };
            // This is the second evasion small. With both allocated, the Inc on EvasionRatingPct
            // totals 0.03 × 2 = 0.06.
            Node highFinesse16 = AddNode(id: "own10652", name: "Evasion Rating", size: NodeSize.Small,
                b: Wind, pos: new Vector2(2682f, -764f),
                mods: new List<Mod>
                {
                    new Mod(EvasionRatingPct, 0.03f) { Form = Form.Inc },
                }
            );
            highFinesse16.Extra = null;
            highFinesse16.Icon = "v2:evasion";
            highFinesse16.Category = "Evasion";
            highFinesse16.TopicTerms = new List<string>
                { "Evasion", "Пассивное уклонение" };
            // This second unlabelled Eitr node has no counterpart at (679, 2705) in this batch,
            // unlike own10647, which pairs with Afflicted Prey.
            Node keystoneInEitr31 = AddNode(id: "own10653", name: "own10653", size: NodeSize.Small, b: Eitr,
                pos: new Vector2(-679f, 2705f));
            keystoneInEitr31.Extra = null;
            keystoneInEitr31.Icon = null;
            keystoneInEitr31.Category = null;
            Node ironTips6 = AddNode(id: "own10654", name: "Thorns", size: NodeSize.Small, b: War,
                pos: new Vector2(-2682f, -764f), mods: new[] { (Thorns, 4f) });
            ironTips6.Extra = null;
            ironTips6.Icon = "v2:thorns";
            ironTips6.Category = "Thorns";
            ironTips6.TopicTerms = new List<string>
                { "Thorns", "Шипы" };
            // The final node of the batch repeats the gate and value of own10649 exactly and
            // mirrors the blunt small own10651.
            Node evasionMovementLoop33789 = AddNode(id: "own10655", name: "Movement and Stamina", size: NodeSize.Small,
                b: Wind, pos: new Vector2(2003f, -1941f),
                mods: new List<Mod>
                {
                    new Mod(MoveSpeedPct, 0.04f) { Gates = new[] { Gate.On(Trigger.Evade, 3f)}},
                }
            );
            evasionMovementLoop33789.Extra = null;
            evasionMovementLoop33789.Icon = "v2:movement";
            evasionMovementLoop33789.Category = "Movement";
            evasionMovementLoop33789.TopicTerms = new List<string>
                { "Movement", "Передвижение", "on evade", "при пассивном уклонении" };
        }
    }
}
