/*
 * Registers forty passive-tree nodes, ids own10776 through own10815 in consecutive order. It calls
 * Tree.AddNode once per node, then sets display fields on the returned Node: Icon, Category and
 * TopicTerms, and on some notables MasteryNotable, MasteryId and a list of NodeOption choices. A
 * node's bonuses reach AddNode in one of three ways: as a List of Mod objects, as a single (Stat,
 * float) tuple, or not at all. Most nodes come in x-mirrored pairs, with War-branch nodes facing
 * Wind-branch nodes and Eitr-branch nodes facing Fire-branch nodes, and each local variable is
 * read only in the lines right after it is created.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// The Node variables are named apart from their ids and branches. For example, n0548b
        /// holds own10782 on Branch.Fire, and n0796wind holds a War node. When editing a node, find
        /// it by its id string, because the variable name is never passed to AddNode.
        /// </summary>
        private static void Nodes35()
{
    // This AddNode overload takes an id, a display name, a size, a branch, a Vector2 position and
    // a List<Mod>. This mod names both Spell and Projectile in Overs and sets no Form, unlike the
    // Form.Inc mods on n0807. Every node in this method has Extra set to null on the same line
    // that creates it.
    Node n0793 = Tree.AddNode("own10776", "Spell Projectiles", NodeSize.Small, Branch.Fire, new Vector2(1252f, 2871f), new List<Mod> { new Mod(Stat.ProjectileSpeedPct, 0.04f) { Overs = new Subject[] { Subject.Spell, Subject.Projectile } } }); n0793.Extra = null;
    // Node icons here use the "v2:" prefix, while NodeOption icons use "v2m:".
    n0793.Icon = "v2:spell";
    n0793.Category = "Spells";
    n0793.TopicTerms = new List<string> { "Spells", "Заклинания", "spell", "with spells", "projectile", "with projectiles" };
    // Uses the tuple overload, where (Stat.CarryWeightFlat, 30f) supplies a single stat and value
    // without a Mod object, so Form, Overs and Gates can't be set. The position (-1850, -2390) is
    // the x-mirror of the Wind notable n0796 at (1850, -2390).
    Node n0541 = Tree.AddNode("own10777", "Stout Straps", NodeSize.Notable, Branch.War, new Vector2(-1850f, -2390f), (Stat.CarryWeightFlat, 30f)); n0541.Extra = null;
    n0541.Icon = "v2:capacity";
    n0541.Category = "Carry Capacity";
    n0541.TopicTerms = new List<string> { "Carry Capacity", "Грузоподъёмность" };
    // Two options, each with a one-mod list of value 1f on its own stat (MasteryCarry1,
    // MasteryCarry2). Broken is false on every option in this method.
    n0541.Options = new List<NodeOption> { new NodeOption { Name = "Unbending Bearer", Id = "o1794", Mods = new List<Mod> { new Mod(Stat.MasteryCarry1, 1f) }, Icon = "v2m:plan-carry-m-15b2a1b2", Broken = false, Extra = null }, new NodeOption { Name = "Weight Behind the Shield", Id = "o1795", Mods = new List<Mod> { new Mod(Stat.MasteryCarry2, 1f) }, Icon = "v2m:plan-carry-m-ce944668", Broken = false, Extra = null } }; n0541.MasteryNotable = true;
    // Of the carry-capacity notables in this method, only this one sets MasteryNotable, MasteryId
    // and Options.
    n0541.MasteryId = "cat:pov:plan-carry";
    // Two Flat mods of 0.2f, on chain chance and on additional-projectile chance. MasteryNotable
    // is set, but no MasteryId or Options are assigned, unlike the armour-break notables.
    Node n0794 = Tree.AddNode("own10778", "Forking Paths", NodeSize.Notable, Branch.Wind, new Vector2(2995f, -407f), new List<Mod> { new Mod(Stat.ProjectileChainChance, 0.2f) { Form = Form.Flat }, new Mod(Stat.AdditionalProjectileChance, 0.2f) { Form = Form.Flat } }); n0794.Extra = null;
    n0794.Icon = "v2:chain";
    n0794.Category = "Projectiles";
    n0794.TopicTerms = new List<string> { "Projectiles", "Overflowing Chance", "additional projectile chance" };
    n0794.MasteryNotable = true;
    // Every Eitr node in this method (own10779, own10785, own10791, own10797, own10803, own10809,
    // own10815) follows the same pattern. Each uses the overload with no mod argument, repeats its
    // id as the display name, sets Icon and Category to null, and never assigns TopicTerms. Only
    // this Eitr node sets MasteryNotable.
    Node n0548 = Tree.AddNode("own10779", "own10779", NodeSize.Notable, Branch.Eitr, new Vector2(-1145f, 2797f)); n0548.Extra = null;
    n0548.Icon = null;
    n0548.Category = null;
    n0548.MasteryNotable = true;
    // Sits at (-2995, -407), the mirror of the Wind notable n0794 at (2995, -407). Every Armour
    // Break node in this method puts Subject.Corrosion in Overs, whether its stat is
    // AilmentBuildPct, AilmentDurationPct or AilmentEffectPct.
    Node n0795 = Tree.AddNode("own10780", "Shattered Mail", NodeSize.Notable, Branch.War, new Vector2(-2995f, -407f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.4f) { Overs = new Subject[] { Subject.Corrosion } } }); n0795.Extra = null;
    n0795.Icon = "v2:armour-break";
    n0795.Category = "Armour Break";
    n0795.TopicTerms = new List<string> { "Armour Break", "Разрушение брони", "armour break" };
    n0795.MasteryNotable = true;
    n0795.MasteryId = "cat:pov:plan-armourbreak";
    // The same five names, icons and mods are written out again on n0481 and n0805; only the
    // option Ids differ. Each copy is a separate list literal, so a value change has to be made in
    // all three. In this list, only the last option uses From (TargetImpaleStacks, Per 1f), and
    // the mods mix Form.Inc, Form.Flat and no Form.
    n0795.Options = new List<NodeOption> { new NodeOption { Name = "Зазубренный пролом", Id = "o1743", Mods = new List<Mod> { new Mod(Stat.Conversion, 0.225f) { Form = Form.Inc, Overs = new Subject[] { Subject.Blunt, Subject.Slashing, Subject.VsArmourBroken } } }, Icon = "v2m:plan-armourbreak-m-3de72e1d", Broken = false, Extra = null }, new NodeOption { Name = "Обломки брони", Id = "o1744", Mods = new List<Mod> { new Mod(Stat.MasteryArmourbreak2, 1f) }, Icon = "v2m:plan-armourbreak-m-8a2b74a0", Broken = false, Extra = null }, new NodeOption { Name = "Bared to the Bone", Id = "o1745", Mods = new List<Mod> { new Mod(Stat.CorrosionStun, 1f) { Form = Form.Flat } }, Icon = "v2m:newtry-CorrosionStun", Broken = false, Extra = null }, new NodeOption { Name = "Рассекающий пролом", Id = "o1746", Mods = new List<Mod> { new Mod(Stat.AilmentSource, 1f) { Overs = new Subject[] { Subject.Slashing, Subject.Corrosion } } }, Icon = "v2m:newtry-AilmentSource", Broken = false, Extra = null }, new NodeOption { Name = "Расклинить броню", Id = "o1747", Mods = new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.25f) { Form = Form.Inc, Overs = new Subject[] { Subject.Corrosion }, From = AffixSource.TargetImpaleStacks, Per = 1f } }, Icon = "v2m:newtry-WedgeTheArmour", Broken = false, Extra = null } };
    // A negative CostPct with Form.Inc for Subject.Evade. The small node n0812 uses the same stat
    // and subject at -0.04f.
    Node n0796 = Tree.AddNode("own10781", "Measured Footwork", NodeSize.Notable, Branch.Wind, new Vector2(1850f, -2390f), new List<Mod> { new Mod(Stat.CostPct, -0.1f) { Form = Form.Inc, Overs = new Subject[] { Subject.Evade } } }); n0796.Extra = null;
    n0796.Icon = "v2:evasion";
    n0796.Category = "Measured Evasion";
    n0796.TopicTerms = new List<string> { "Measured Evasion", "Размеренное уклонение" };
    // The first mod carries a Gates array built with Gate.On(Trigger.Crit, 3f, Subject.None), so
    // unlike n0793 and n0813 its ProjectileSpeedPct is gated. The second mod is a Flat
    // ProjectileChain of 1f, and both mods name Spell and Projectile in Overs.
    Node n0548b = Tree.AddNode("own10782", "Rune's Zigzag", NodeSize.Notable, Branch.Fire, new Vector2(1145f, 2797f), new List<Mod> { new Mod(Stat.ProjectileSpeedPct, 0.25f) { Gates = new Gate[] { Gate.On(Trigger.Crit, 3f, Subject.None) }, Overs = new Subject[] { Subject.Spell, Subject.Projectile } }, new Mod(Stat.ProjectileChain, 1f) { Form = Form.Flat, Overs = new Subject[] { Subject.Spell, Subject.Projectile } } }); n0548b.Extra = null;
    n0548b.Icon = "v2:chain";
    n0548b.Category = "Spells";
    // Repeats the spell-projectile small nodes' terms and adds "on crit", which corresponds to the
    // Crit gate on the first mod.
    n0548b.TopicTerms = new List<string> { "Spells", "Заклинания", "spell", "with spells", "projectile", "with projectiles", "on crit" };
    n0548b.MasteryNotable = true;
    n0548b.MasteryId = "cat:pov:newtry-projectile-routes";
    // Three options carry their own stats and icons. The two "◇" options each carry a Flat
    // MasterySlot mod of 1f, a null Icon and non-null Extra text. They are the only options in
    // this method with a null Icon or a non-null Extra.
    n0548b.Options = new List<NodeOption> { new NodeOption { Name = "Цепь через боевые цели", Id = "o2085", Mods = new List<Mod> { new Mod(Stat.ProjectileChainCreated, 1f) }, Icon = "v2m:n-relay", Broken = false, Extra = null }, new NodeOption { Name = "Обратная траектория", Id = "o2086", Mods = new List<Mod> { new Mod(Stat.ProjectileReturn, 1f) }, Icon = "v2m:n-return", Broken = false, Extra = null }, new NodeOption { Name = "От стены к цели", Id = "o2087", Mods = new List<Mod> { new Mod(Stat.ProjectileWallChain, 1f) }, Icon = "v2m:newtry-ProjectileWallChain", Broken = false, Extra = null }, new NodeOption { Name = "◇ Свободный вариант 1", Id = "o2088", Mods = new List<Mod> { new Mod(Stat.MasterySlot, 1f) { Form = Form.Flat } }, Icon = null, Broken = false, Extra = "Резерв темы. Игрового эффекта пока нет." }, new NodeOption { Name = "◇ Свободный вариант 2", Id = "o2089", Mods = new List<Mod> { new Mod(Stat.MasterySlot, 1f) { Form = Form.Flat } }, Icon = null, Broken = false, Extra = "Резерв темы. Игрового эффекта пока нет." } };
    // Sits at (-1960, -2616), while its Wind mirror n0797earth sits at (1960, -2617), one unit off
    // in y. The value 12f matches n0808 and n0814, against 30f on the carry notables n0541 and
    // n0550winter.
    Node n0796wind = Tree.AddNode("own10783", "Carry Weight", NodeSize.Small, Branch.War, new Vector2(-1960f, -2616f), (Stat.CarryWeightFlat, 12f)); n0796wind.Extra = null;
    n0796wind.Icon = "v2:capacity";
    n0796wind.Category = "Carry Capacity";
    n0796wind.TopicTerms = new List<string> { "Carry Capacity", "Грузоподъёмность" };
    Node n0797 = Tree.AddNode("own10784", "Additional Projectile Chance", NodeSize.Small, Branch.Wind, new Vector2(3246f, -389f), new List<Mod> { new Mod(Stat.AdditionalProjectileChance, 0.08f) { Form = Form.Flat } }); n0797.Extra = null;
    n0797.Icon = "v2:additional-projectiles";
    n0797.Category = "Projectiles";
    n0797.TopicTerms = new List<string> { "Projectiles", "Overflowing Chance", "additional projectile chance" };
    // Sits at (-1286, 3005), mirrored by the Fire small n0548c at (1286, 3006).
    Node n0549 = Tree.AddNode("own10785", "own10785", NodeSize.Small, Branch.Eitr, new Vector2(-1286f, 3005f)); n0549.Extra = null;
    n0549.Icon = null;
    n0549.Category = null;
    // AilmentDurationPct 0.04f on Corrosion; the notable n0481 uses the same stat and subject at
    // 0.1f.
    Node n0550 = Tree.AddNode("own10786", "Armour Break", NodeSize.Small, Branch.War, new Vector2(-3246f, -389f), new List<Mod> { new Mod(Stat.AilmentDurationPct, 0.04f) { Overs = new Subject[] { Subject.Corrosion } } }); n0550.Extra = null;
    n0550.Icon = "v2:armour-break";
    n0550.Category = "Armour Break";
    n0550.TopicTerms = new List<string> { "Armour Break", "Разрушение брони", "armour break" };
    // MaxStaminaPct with Form.Inc; the notable n0550wind uses the same stat at 0.125f.
    Node n0797earth = Tree.AddNode("own10787", "Stamina", NodeSize.Small, Branch.Wind, new Vector2(1960f, -2617f), new List<Mod> { new Mod(Stat.MaxStaminaPct, 0.05f) { Form = Form.Inc } }); n0797earth.Extra = null;
    n0797earth.Icon = "v2:stamina";
    n0797earth.Category = "Stamina";
    n0797earth.TopicTerms = new List<string> { "Stamina", "Выносливость" };
    Node n0548c = Tree.AddNode("own10788", "Spell Rhythm", NodeSize.Small, Branch.Fire, new Vector2(1286f, 3006f), new List<Mod> { new Mod(Stat.CastSpeedPct, 0.02f) { Overs = new Subject[] { Subject.Spell } } }); n0548c.Extra = null;
    n0548c.Icon = "v2:spell";
    n0548c.Category = "Spells";
    n0548c.TopicTerms = new List<string> { "Spells", "Заклинания", "spell", "with spells" };
    // The only carry node here with two mods. The first is a flat 30f carry weight. The second is
    // a CostPct of -0.025f that names From = AffixSource.MaxCarryCapacity with Per = 100f and
    // lists TwoHanded and Attack in Overs. Its TopicTerms include both "maximum carry capacity"
    // and the enum name "MaxCarryCapacity". It sits at (-1940, -2395), mirroring n0550wind.
    Node n0550winter = Tree.AddNode("own10789", "Traveller's Megingjord", NodeSize.Notable, Branch.War, new Vector2(-1940f, -2395f), new List<Mod> { new Mod(Stat.CarryWeightFlat, 30f), new Mod(Stat.CostPct, -0.025f) { Overs = new Subject[] { Subject.TwoHanded, Subject.Attack }, From = AffixSource.MaxCarryCapacity, Per = 100f } }); n0550winter.Extra = null;
    n0550winter.Icon = "v2:capacity";
    n0550winter.Category = "Carry Capacity";
    n0550winter.TopicTerms = new List<string> { "Carry Capacity", "Грузоподъёмность", "two-handed", "with two-handed weapons", "attack", "with attacks", "maximum carry capacity", "MaxCarryCapacity" };
    // Sits at (3044, -483), mirrored by n0481. Its Flat 0.2f matches the second mod of n0794.
    Node n0480 = Tree.AddNode("own10790", "Endless Volley", NodeSize.Notable, Branch.Wind, new Vector2(3044f, -483f), new List<Mod> { new Mod(Stat.AdditionalProjectileChance, 0.2f) { Form = Form.Flat } }); n0480.Extra = null;
    n0480.Icon = "v2:additional-projectiles";
    n0480.Category = "Projectiles";
    n0480.TopicTerms = new List<string> { "Projectiles", "Overflowing Chance", "additional projectile chance" };
    // Sits at (-1104, 2878), mirrored by the Fire notable n0549fire at (1104, 2878). Unlike n0548,
    // it leaves MasteryNotable unset.
    Node n0992 = Tree.AddNode("own10791", "own10791", NodeSize.Notable, Branch.Eitr, new Vector2(-1104f, 2878f)); n0992.Extra = null;
    n0992.Icon = null;
    n0992.Category = null;
    Node n0481 = Tree.AddNode("own10792", "Unmended Breach", NodeSize.Notable, Branch.War, new Vector2(-3044f, -483f), new List<Mod> { new Mod(Stat.AilmentDurationPct, 0.1f) { Overs = new Subject[] { Subject.Corrosion } } }); n0481.Extra = null;
    n0481.Icon = "v2:armour-break";
    n0481.Category = "Armour Break";
    n0481.TopicTerms = new List<string> { "Armour Break", "Разрушение брони", "armour break" };
    n0481.MasteryNotable = true;
    n0481.MasteryId = "cat:pov:plan-armourbreak";
    // Second copy of the armour-break option list, with ids o1856 to o1860; its content otherwise
    // matches n0795's list entry for entry.
    n0481.Options = new List<NodeOption> { new NodeOption { Name = "Зазубренный пролом", Id = "o1856", Mods = new List<Mod> { new Mod(Stat.Conversion, 0.225f) { Form = Form.Inc, Overs = new Subject[] { Subject.Blunt, Subject.Slashing, Subject.VsArmourBroken } } }, Icon = "v2m:plan-armourbreak-m-3de72e1d", Broken = false, Extra = null }, new NodeOption { Name = "Обломки брони", Id = "o1857", Mods = new List<Mod> { new Mod(Stat.MasteryArmourbreak2, 1f) }, Icon = "v2m:plan-armourbreak-m-8a2b74a0", Broken = false, Extra = null }, new NodeOption { Name = "Bared to the Bone", Id = "o1858", Mods = new List<Mod> { new Mod(Stat.CorrosionStun, 1f) { Form = Form.Flat } }, Icon = "v2m:newtry-CorrosionStun", Broken = false, Extra = null }, new NodeOption { Name = "Рассекающий пролом", Id = "o1859", Mods = new List<Mod> { new Mod(Stat.AilmentSource, 1f) { Overs = new Subject[] { Subject.Slashing, Subject.Corrosion } } }, Icon = "v2m:newtry-AilmentSource", Broken = false, Extra = null }, new NodeOption { Name = "Расклинить броню", Id = "o1860", Mods = new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.25f) { Form = Form.Inc, Overs = new Subject[] { Subject.Corrosion }, From = AffixSource.TargetImpaleStacks, Per = 1f } }, Icon = "v2m:newtry-WedgeTheArmour", Broken = false, Extra = null } };
    Node n0550wind = Tree.AddNode("own10793", "Deep Reserves", NodeSize.Notable, Branch.Wind, new Vector2(1940f, -2395f), new List<Mod> { new Mod(Stat.MaxStaminaPct, 0.125f) { Form = Form.Inc } }); n0550wind.Extra = null;
    n0550wind.Icon = "v2:stamina";
    n0550wind.Category = "Stamina";
    n0550wind.TopicTerms = new List<string> { "Stamina", "Выносливость" };
    // CastSpeedPct is gated by new Gate(Condition.FullShield, 0f), built with the Gate constructor
    // rather than the Gate.On factory used for triggers. TopicTerms adds "at full rune shield" to
    // match this gate.
    Node n0549fire = Tree.AddNode("own10794", "Swift Word", NodeSize.Notable, Branch.Fire, new Vector2(1104f, 2878f), new List<Mod> { new Mod(Stat.CastSpeedPct, 0.075f) { Gates = new Gate[] { new Gate(Condition.FullShield, 0f) }, Overs = new Subject[] { Subject.Spell } } }); n0549fire.Extra = null;
    n0549fire.Icon = "v2:spell";
    n0549fire.Category = "Spells";
    n0549fire.TopicTerms = new List<string> { "Spells", "Заклинания", "spell", "with spells", "at full rune shield" };
    n0549fire.MasteryNotable = true;
    n0549fire.MasteryId = "cat:pov:newtry-cast";
    // Four options. The first gates ChargeNextAttack with Gate.On(Trigger.Cast, 0f, Subject.None).
    // The last, Spell Echo, carries two Flat mods with identical Overs (Staves, Cast,
    // InfusedCast): RepeatChance 1f and RepeatDelaySeconds 0.2f. Option ids jump from o2062 to
    // o2457.
    n0549fire.Options = new List<NodeOption> { new NodeOption { Name = "Заклинание подготавливает удар", Id = "o2060", Mods = new List<Mod> { new Mod(Stat.ChargeNextAttack, 1f) { Gates = new Gate[] { Gate.On(Trigger.Cast, 0f, Subject.None) } } }, Icon = "v2m:newtry-ChargeNextAttack-Cast", Broken = false, Extra = null }, new NodeOption { Name = "Опорный каст", Id = "o2061", Mods = new List<Mod> { new Mod(Stat.SpellBlockAnchor, 1f) }, Icon = "v2m:n-prism", Broken = false, Extra = null }, new NodeOption { Name = "Gather the Elements", Id = "o2062", Mods = new List<Mod> { new Mod(Stat.AbsorbGround, 1f) { Form = Form.Flat, Overs = new Subject[] { Subject.Staves } } }, Icon = "v2m:gather-the-elements", Broken = false, Extra = null }, new NodeOption { Name = "Spell Echo", Id = "o2457", Mods = new List<Mod> { new Mod(Stat.RepeatChance, 1f) { Form = Form.Flat, Overs = new Subject[] { Subject.Staves, Subject.Cast, Subject.InfusedCast } }, new Mod(Stat.RepeatDelaySeconds, 0.2f) { Form = Form.Flat, Overs = new Subject[] { Subject.Staves, Subject.Cast, Subject.InfusedCast } } }, Icon = "v2m:newtry-SpellEcho", Broken = false, Extra = null } };
    // Same tuple overload as the flat carry nodes, but with Stat.CarryCapacityPct 0.04f instead of
    // a flat weight. The notable n0802 uses this stat at 0.1f.
    Node n0549fireb = Tree.AddNode("own10795", "Carry Weight", NodeSize.Small, Branch.War, new Vector2(-1779f, -2624f), (Stat.CarryCapacityPct, 0.04f)); n0549fireb.Extra = null;
    n0549fireb.Icon = "v2:capacity";
    n0549fireb.Category = "Carry Capacity";
    n0549fireb.TopicTerms = new List<string> { "Carry Capacity", "Грузоподъёмность" };
    // Flat 0.08f chain chance. Its TopicTerms end with "chain chance", where the
    // additional-projectile nodes end with "additional projectile chance"; that is the only
    // difference between the two term lists.
    Node n0548cold = Tree.AddNode("own10796", "Projectile Chain Chance", NodeSize.Small, Branch.Wind, new Vector2(3162f, -229f), new List<Mod> { new Mod(Stat.ProjectileChainChance, 0.08f) { Form = Form.Flat } }); n0548cold.Extra = null;
    n0548cold.Icon = "v2:chain";
    n0548cold.Category = "Projectiles";
    n0548cold.TopicTerms = new List<string> { "Projectiles", "Overflowing Chance", "chain chance" };
    Node n0798 = Tree.AddNode("own10797", "own10797", NodeSize.Small, Branch.Eitr, new Vector2(-1383f, 2853f)); n0798.Extra = null;
    n0798.Icon = null;
    n0798.Category = null;
    // AilmentEffectPct 0.1f on Corrosion; Split Carapace (n0805) uses the same stat at 0.25f.
    Node n0799 = Tree.AddNode("own10798", "Armour Break", NodeSize.Small, Branch.War, new Vector2(-3162f, -229f), new List<Mod> { new Mod(Stat.AilmentEffectPct, 0.1f) { Overs = new Subject[] { Subject.Corrosion } } }); n0799.Extra = null;
    n0799.Icon = "v2:armour-break";
    n0799.Category = "Armour Break";
    n0799.TopicTerms = new List<string> { "Armour Break", "Разрушение брони", "armour break" };
    // RefundChance Flat 0.04f with Overs Evade and OfStamina; Feather Step (n0806) repeats this at
    // 0.1f.
    Node n0800 = Tree.AddNode("own10799", "Effortless Evasion", NodeSize.Small, Branch.Wind, new Vector2(1779f, -2624f), new List<Mod> { new Mod(Stat.RefundChance, 0.04f) { Form = Form.Flat, Overs = new Subject[] { Subject.Evade, Subject.OfStamina } } }); n0800.Extra = null;
    n0800.Icon = "v2:evasion";
    n0800.Category = "Effortless Evasion";
    n0800.TopicTerms = new List<string> { "Effortless Evasion", "Лёгкое уклонение" };
    Node n0801 = Tree.AddNode("own10800", "Spell Area", NodeSize.Small, Branch.Fire, new Vector2(1383f, 2853f), new List<Mod> { new Mod(Stat.AreaPct, 0.04f) { Overs = new Subject[] { Subject.Spell } } }); n0801.Extra = null;
    n0801.Icon = "v2:spell";
    n0801.Category = "Spells";
    n0801.TopicTerms = new List<string> { "Spells", "Заклинания", "spell", "with spells" };
    // A single CarryCapacityPct tuple of 0.1f, with no mastery fields set.
    Node n0802 = Tree.AddNode("own10801", "Porter's Shoulders", NodeSize.Notable, Branch.War, new Vector2(-1760f, -2405f), (Stat.CarryCapacityPct, 0.1f)); n0802.Extra = null;
    n0802.Icon = "v2:capacity";
    n0802.Category = "Carry Capacity";
    n0802.TopicTerms = new List<string> { "Carry Capacity", "Грузоподъёмность" };
    Node n0803 = Tree.AddNode("own10802", "Unbroken Chain", NodeSize.Notable, Branch.Wind, new Vector2(2963f, -322f), new List<Mod> { new Mod(Stat.ProjectileChainChance, 0.2f) { Form = Form.Flat } }); n0803.Extra = null;
    n0803.Icon = "v2:chain";
    n0803.Category = "Projectiles";
    n0803.TopicTerms = new List<string> { "Projectiles", "Overflowing Chance", "chain chance" };
    // Sits at (-1203, 2727), mirrored by the Fire notable n0807 at (1203, 2727).
    Node n0804 = Tree.AddNode("own10803", "own10803", NodeSize.Notable, Branch.Eitr, new Vector2(-1203f, 2727f)); n0804.Extra = null;
    n0804.Icon = null;
    n0804.Category = null;
    Node n0805 = Tree.AddNode("own10804", "Split Carapace", NodeSize.Notable, Branch.War, new Vector2(-2963f, -322f), new List<Mod> { new Mod(Stat.AilmentEffectPct, 0.25f) { Overs = new Subject[] { Subject.Corrosion } } }); n0805.Extra = null;
    n0805.Icon = "v2:armour-break";
    n0805.Category = "Armour Break";
    n0805.TopicTerms = new List<string> { "Armour Break", "Разрушение брони", "armour break" };
    n0805.MasteryNotable = true;
    n0805.MasteryId = "cat:pov:plan-armourbreak";
    // Third copy of the armour-break option list, with ids o1645 to o1649, lower than the ids on
    // the other two copies; the order of the options is the same.
    n0805.Options = new List<NodeOption> { new NodeOption { Name = "Зазубренный пролом", Id = "o1645", Mods = new List<Mod> { new Mod(Stat.Conversion, 0.225f) { Form = Form.Inc, Overs = new Subject[] { Subject.Blunt, Subject.Slashing, Subject.VsArmourBroken } } }, Icon = "v2m:plan-armourbreak-m-3de72e1d", Broken = false, Extra = null }, new NodeOption { Name = "Обломки брони", Id = "o1646", Mods = new List<Mod> { new Mod(Stat.MasteryArmourbreak2, 1f) }, Icon = "v2m:plan-armourbreak-m-8a2b74a0", Broken = false, Extra = null }, new NodeOption { Name = "Bared to the Bone", Id = "o1647", Mods = new List<Mod> { new Mod(Stat.CorrosionStun, 1f) { Form = Form.Flat } }, Icon = "v2m:newtry-CorrosionStun", Broken = false, Extra = null }, new NodeOption { Name = "Рассекающий пролом", Id = "o1648", Mods = new List<Mod> { new Mod(Stat.AilmentSource, 1f) { Overs = new Subject[] { Subject.Slashing, Subject.Corrosion } } }, Icon = "v2m:newtry-AilmentSource", Broken = false, Extra = null }, new NodeOption { Name = "Расклинить броню", Id = "o1649", Mods = new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.25f) { Form = Form.Inc, Overs = new Subject[] { Subject.Corrosion }, From = AffixSource.TargetImpaleStacks, Per = 1f } }, Icon = "v2m:newtry-WedgeTheArmour", Broken = false, Extra = null } };
    // Sits at (1760, -2405), mirroring n0802, and shares its Category with the small node n0800.
    Node n0806 = Tree.AddNode("own10805", "Feather Step", NodeSize.Notable, Branch.Wind, new Vector2(1760f, -2405f), new List<Mod> { new Mod(Stat.RefundChance, 0.1f) { Form = Form.Flat, Overs = new Subject[] { Subject.Evade, Subject.OfStamina } } }); n0806.Extra = null;
    n0806.Icon = "v2:evasion";
    n0806.Category = "Effortless Evasion";
    n0806.TopicTerms = new List<string> { "Effortless Evasion", "Лёгкое уклонение" };
    // Two Form.Inc mods with Subject.Spell: AreaPct 0.1f and CastSpeedPct 0.05f. No mastery fields
    // are set, unlike the Fire notables n0548b and n0549fire.
    Node n0807 = Tree.AddNode("own10806", "Caster's Reach", NodeSize.Notable, Branch.Fire, new Vector2(1203f, 2727f), new List<Mod> { new Mod(Stat.AreaPct, 0.1f) { Form = Form.Inc, Overs = new Subject[] { Subject.Spell } }, new Mod(Stat.CastSpeedPct, 0.05f) { Form = Form.Inc, Overs = new Subject[] { Subject.Spell } } }); n0807.Extra = null;
    n0807.Icon = "v2:spell";
    n0807.Category = "Spells";
    n0807.TopicTerms = new List<string> { "Spells", "Заклинания", "spell", "with spells" };
    // Sits at (-1840, -2260), paired with n0812 at (1839, -2260).
    Node n0808 = Tree.AddNode("own10807", "Carry Weight", NodeSize.Small, Branch.War, new Vector2(-1840f, -2260f), (Stat.CarryWeightFlat, 12f)); n0808.Extra = null;
    n0808.Icon = "v2:capacity";
    n0808.Category = "Carry Capacity";
    n0808.TopicTerms = new List<string> { "Carry Capacity", "Грузоподъёмность" };
    Node n0809 = Tree.AddNode("own10808", "Additional Projectile Chance", NodeSize.Small, Branch.Wind, new Vector2(2877f, -463f), new List<Mod> { new Mod(Stat.AdditionalProjectileChance, 0.08f) { Form = Form.Flat } }); n0809.Extra = null;
    n0809.Icon = "v2:additional-projectiles";
    n0809.Category = "Projectiles";
    n0809.TopicTerms = new List<string> { "Projectiles", "Overflowing Chance", "additional projectile chance" };
    Node n0810 = Tree.AddNode("own10809", "own10809", NodeSize.Small, Branch.Eitr, new Vector2(-1037f, 2723f)); n0810.Extra = null;
    n0810.Icon = null;
    n0810.Category = null;
    // AilmentBuildPct 0.16f on Corrosion with no Form set; the notable n0795 uses the same stat at
    // 0.4f.
    Node n0811 = Tree.AddNode("own10810", "Armour Break", NodeSize.Small, Branch.War, new Vector2(-2877f, -463f), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f) { Overs = new Subject[] { Subject.Corrosion } } }); n0811.Extra = null;
    n0811.Icon = "v2:armour-break";
    n0811.Category = "Armour Break";
    n0811.TopicTerms = new List<string> { "Armour Break", "Разрушение брони", "armour break" };
    // Same stat, value and subject as the other Measured Evasion small, but placed at (1839,
    // -2260) under n0806.
    Node n0812 = Tree.AddNode("own10811", "Measured Evasion", NodeSize.Small, Branch.Wind, new Vector2(1839f, -2260f), new List<Mod> { new Mod(Stat.CostPct, -0.04f) { Form = Form.Inc, Overs = new Subject[] { Subject.Evade } } }); n0812.Extra = null;
    n0812.Icon = "v2:evasion";
    n0812.Category = "Measured Evasion";
    n0812.TopicTerms = new List<string> { "Measured Evasion", "Размеренное уклонение" };
    Node n0813 = Tree.AddNode("own10812", "Spell Projectiles", NodeSize.Small, Branch.Fire, new Vector2(1038f, 2723f), new List<Mod> { new Mod(Stat.ProjectileSpeedPct, 0.04f) { Overs = new Subject[] { Subject.Spell, Subject.Projectile } } }); n0813.Extra = null;
    n0813.Icon = "v2:spell";
    n0813.Category = "Spells";
    n0813.TopicTerms = new List<string> { "Spells", "Заклинания", "spell", "with spells", "projectile", "with projectiles" };
    // The last three nodes (own10813 to own10815) have no mirrored partner among the positions in
    // this method: War at (-1829, -2130), Wind at (2759, -519) and Eitr at (-930, 2649).
    Node n0814 = Tree.AddNode("own10813", "Carry Weight", NodeSize.Small, Branch.War, new Vector2(-1829f, -2130f), (Stat.CarryWeightFlat, 12f)); n0814.Extra = null;
    n0814.Icon = "v2:capacity";
    n0814.Category = "Carry Capacity";
    n0814.TopicTerms = new List<string> { "Carry Capacity", "Грузоподъёмность" };
    // Third additional-projectile small in this method, with the same Flat 0.08f as n0797 and
    // n0809.
    Node n0815 = Tree.AddNode("own10814", "Additional Projectile Chance", NodeSize.Small, Branch.Wind, new Vector2(2759f, -519f), new List<Mod> { new Mod(Stat.AdditionalProjectileChance, 0.08f) { Form = Form.Flat } }); n0815.Extra = null;
    n0815.Icon = "v2:additional-projectiles";
    n0815.Category = "Projectiles";
    n0815.TopicTerms = new List<string> { "Projectiles", "Overflowing Chance", "additional projectile chance" };
    // The last node registered; the method ends after it without returning or storing anything.
    Node n0816 = Tree.AddNode("own10815", "own10815", NodeSize.Small, Branch.Eitr, new Vector2(-930f, 2649f)); n0816.Extra = null;
    n0816.Icon = null;
    n0816.Category = null;
}
    }
}
