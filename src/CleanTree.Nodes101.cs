/*
 * Registers one batch of passive-tree nodes into the shared Tree: fourteen jewel sockets, sixteen
 * keystone-named entries and ten small entries, each placed at a fixed 2D coordinate under one
 * Branch. Every entry goes through Tree.AddNode with an id string, a display name, a NodeSize, a
 * Branch, a Vector2 position and optionally its mods. The returned Node is then changed in place:
 * Extra, Icon and Category are always assigned, and Tags and TopicTerms only on some nodes.
 * Nothing is returned, so the method's only effect is whatever AddNode and these property writes
 * leave in Tree.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Called with no arguments and reads only constants, so every run issues the same AddNode
        /// calls in the same order. The local variable names do not set a node's kind; only the
        /// NodeSize argument does. For example, keystone15 is created as NodeSize.Notable and
        /// notable1 as NodeSize.Small.
        /// </summary>
        private static void Nodes101()
        {
            // Each jewel socket carries exactly one Mod: Stat.JewelReveal with value 0 and Overs
            // set to Subject.ThreeFacesOfDelusion. The sockets differ only in id, name, size,
            // branch and position. jewel1 and jewel4 sit close together on Toil at (2071, 1253)
            // and (2162, 1295), and jewel2 and jewel5 form a similar pair on Steel.
            Node jewel1 = Tree.AddNode("own13687", "Mask Beneath Masks", NodeSize.Jewel, Branch.Toil, new Vector2(2071f, 1253f), new List<Mod>
            {
                new Mod(Stat.JewelReveal, 0f, false) { Overs = new[] { Subject.ThreeFacesOfDelusion } },
            });
            // Extra, Icon and Category are nulled explicitly after AddNode returns. Any value
            // AddNode put there is replaced, so these nodes end up with no icon or category,
            // whatever defaults AddNode applies.
            jewel1.Extra = null;
            jewel1.Icon = null;
            jewel1.Category = null;
            Node jewel2 = Tree.AddNode("own13688", "Waking Dream", NodeSize.Jewel, Branch.Steel, new Vector2(-2121f, 1167f), new List<Mod>
            {
                new Mod(Stat.JewelReveal, 0f, false) { Overs = new[] { Subject.ThreeFacesOfDelusion } },
            });
            jewel2.Extra = null;
            jewel2.Icon = null;
            jewel2.Category = null;
            // jewel3 is the only NodeSize.Jewel socket on Flesh, placed far up the y axis at (40,
            // -2520), while the other Jewel-size sockets come in pairs on Toil and Steel.
            Node jewel3 = Tree.AddNode("own13691", "Shifting Faces", NodeSize.Jewel, Branch.Flesh, new Vector2(40f, -2520f), new List<Mod>
            {
                new Mod(Stat.JewelReveal, 0f, false) { Overs = new[] { Subject.ThreeFacesOfDelusion } },
            });
            jewel3.Extra = null;
            jewel3.Icon = null;
            jewel3.Category = null;
            Node jewel4 = Tree.AddNode("own13692", "Norn's Glance", NodeSize.Jewel, Branch.Toil, new Vector2(2162f, 1295f), new List<Mod>
            {
                new Mod(Stat.JewelReveal, 0f, false) { Overs = new[] { Subject.ThreeFacesOfDelusion } },
            });
            jewel4.Extra = null;
            jewel4.Icon = null;
            jewel4.Category = null;
            Node jewel5 = Tree.AddNode("own13693", "Fogbound Mind", NodeSize.Jewel, Branch.Steel, new Vector2(-2202f, 1225f), new List<Mod>
            {
                new Mod(Stat.JewelReveal, 0f, false) { Overs = new[] { Subject.ThreeFacesOfDelusion } },
            });
            jewel5.Extra = null;
            jewel5.Icon = null;
            jewel5.Category = null;
            // Six SmallJewel sockets share the display name "Delusion", so only the id string
            // tells them apart. There are three each on War, Wind and Eitr, roughly mirrored in x,
            // for example War at (-2190, -1320) and Wind at (2238, -1237).
            Node jewel6 = Tree.AddNode("own13694", "Delusion", NodeSize.SmallJewel, Branch.War, new Vector2(-2190f, -1320f), new List<Mod>
            {
                new Mod(Stat.JewelReveal, 0f, false) { Overs = new[] { Subject.ThreeFacesOfDelusion } },
            });
            jewel6.Extra = null;
            jewel6.Icon = null;
            jewel6.Category = null;
            Node jewel7 = Tree.AddNode("own13695", "Delusion", NodeSize.SmallJewel, Branch.Wind, new Vector2(2238f, -1237f), new List<Mod>
            {
                new Mod(Stat.JewelReveal, 0f, false) { Overs = new[] { Subject.ThreeFacesOfDelusion } },
            });
            jewel7.Extra = null;
            jewel7.Icon = null;
            jewel7.Category = null;
            Node jewel8 = Tree.AddNode("own13696", "Delusion", NodeSize.SmallJewel, Branch.Eitr, new Vector2(-48f, 2557f), new List<Mod>
            {
                new Mod(Stat.JewelReveal, 0f, false) { Overs = new[] { Subject.ThreeFacesOfDelusion } },
            });
            jewel8.Extra = null;
            jewel8.Icon = null;
            jewel8.Category = null;
            Node jewel9 = Tree.AddNode("own13697", "Delusion", NodeSize.SmallJewel, Branch.War, new Vector2(-2220f, -1140f), new List<Mod>
            {
                new Mod(Stat.JewelReveal, 0f, false) { Overs = new[] { Subject.ThreeFacesOfDelusion } },
            });
            jewel9.Extra = null;
            jewel9.Icon = null;
            jewel9.Category = null;
            Node jewel10 = Tree.AddNode("own13698", "Delusion", NodeSize.SmallJewel, Branch.Wind, new Vector2(2097f, -1353f), new List<Mod>
            {
                new Mod(Stat.JewelReveal, 0f, false) { Overs = new[] { Subject.ThreeFacesOfDelusion } },
            });
            jewel10.Extra = null;
            jewel10.Icon = null;
            jewel10.Category = null;
            Node jewel11 = Tree.AddNode("own13699", "Delusion", NodeSize.SmallJewel, Branch.Eitr, new Vector2(123f, 2493f), new List<Mod>
            {
                new Mod(Stat.JewelReveal, 0f, false) { Overs = new[] { Subject.ThreeFacesOfDelusion } },
            });
            jewel11.Extra = null;
            jewel11.Icon = null;
            jewel11.Category = null;
            Node jewel12 = Tree.AddNode("own13700", "Delusion", NodeSize.SmallJewel, Branch.War, new Vector2(-2110f, -1360f), new List<Mod>
            {
                new Mod(Stat.JewelReveal, 0f, false) { Overs = new[] { Subject.ThreeFacesOfDelusion } },
            });
            jewel12.Extra = null;
            jewel12.Icon = null;
            jewel12.Category = null;
            Node jewel13 = Tree.AddNode("own13701", "Delusion", NodeSize.SmallJewel, Branch.Wind, new Vector2(2233f, -1147f), new List<Mod>
            {
                new Mod(Stat.JewelReveal, 0f, false) { Overs = new[] { Subject.ThreeFacesOfDelusion } },
            });
            jewel13.Extra = null;
            jewel13.Icon = null;
            jewel13.Category = null;
            Node jewel14 = Tree.AddNode("own13702", "Delusion", NodeSize.SmallJewel, Branch.Eitr, new Vector2(-123f, 2507f), new List<Mod>
            {
                new Mod(Stat.JewelReveal, 0f, false) { Overs = new[] { Subject.ThreeFacesOfDelusion } },
            });
            jewel14.Extra = null;
            jewel14.Icon = null;
            jewel14.Category = null;
            // The first Mod is a flat gain of 1 in PhantomStrikeChain. The two -0.25 mods lower
            // ProcChainChancePct, scoped by Overs to PhantomStrike, and PhantomStrikeChance, which
            // has no Overs. The third constructor argument is true on both negative mods and false
            // on the positive one.
            Node keystone1 = Tree.AddNode("own13703", "Endless Apparition", NodeSize.Keystone, Branch.Wind, new Vector2(3860f, -620f), new List<Mod>
            {
                new Mod(Stat.PhantomStrikeChain, 1f, false) { Form = Form.Flat },
                new Mod(Stat.ProcChainChancePct, -0.25f, true) { Overs = new[] { Subject.PhantomStrike } },
                new Mod(Stat.PhantomStrikeChance, -0.25f, true),
            });
            keystone1.Extra = null;
            // Icon strings use prefixes such as "v2m:" and "v2:", followed by a key that often
            // repeats the node id (here own13703). They are stored verbatim, and nothing in this
            // method interprets them.
            keystone1.Icon = "v2m:newtry-keystone-own13703";
            keystone1.Category = "Phantom Strikes";
            // Tags is assigned only on some nodes; nodes without this line keep whatever Tags
            // AddNode left them. A new List is built each time, so no two nodes share one list
            // instance.
            keystone1.Tags = new List<string> { "keystone" };
            // TopicTerms mixes English and Russian phrases for the same topic, plus spelling and
            // case variants such as "Phantom Strikes" and "Phantom strike". The list is stored as
            // given, with no de-duplication or normalising here.
            keystone1.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары", "Phantom strike", "with phantom strikes", "фантомными ударами" };
            // Unbound Charge pairs a flat 0.25 ChargedEffectDoubleChance with DamagePct -0.5. That
            // DamagePct has no Overs, unlike the Projectile-scoped DamagePct -0.5 on Arrow Rain
            // and Shotgun further down.
            Node keystone2 = Tree.AddNode("own13704", "Unbound Charge", NodeSize.Keystone, Branch.Flesh, new Vector2(60f, -3430f), new List<Mod>
            {
                new Mod(Stat.ChargedEffectDoubleChance, 0.25f, false) { Form = Form.Flat },
                new Mod(Stat.DamagePct, -0.5f, true),
            });
            keystone2.Extra = null;
            keystone2.Icon = "v2m:newtry-keystone-own13704";
            keystone2.Category = "Charged Attacks";
            keystone2.Tags = new List<string> { "keystone" };
            keystone2.TopicTerms = new List<string> { "Charged Attacks", "Заряженные атаки" };
            // This call passes an array of (Stat, float) tuples instead of a List<Mod>, so it uses
            // a different AddNode overload. No Form, Overs or bool flag is given for UnarmedGather
            // or UnarmedToolTier; each is just paired with 1.
            Node keystone3 = Tree.AddNode("own13705", "Fists for Tools", NodeSize.Keystone, Branch.Wind, new Vector2(1710f, -1700f), new[]
            {
                (Stat.UnarmedGather, 1f),
                (Stat.UnarmedToolTier, 1f),
            });
            keystone3.Extra = null;
            keystone3.Icon = "v2m:newtry-keystone-own13705";
            keystone3.Category = "Fists";
            keystone3.TopicTerms = new List<string> { "Fists", "Кулаки" };
            Node keystone4 = Tree.AddNode("own13706", "own13706", NodeSize.Keystone, Branch.Eitr, new Vector2(617f, 2331f));
            keystone4.Extra = null;
            keystone4.Icon = "v2:fists";
            keystone4.Category = null;
            // Giant's Blow is the only node here whose Mod is driven by another stat.
            // BareHandDamageFlat has value 1 with From = AffixSource.Stat, Source = Stat.AttrMight
            // and Per = 10, alongside an AttackSpeedPct -0.2 mod. Its coordinates (-2327, -631)
            // are the exact x mirror of Arrow Rain's (2327, -631) on the Wind branch.
            Node keystone5 = Tree.AddNode("own13707", "Giant's Blow", NodeSize.Keystone, Branch.War, new Vector2(-2327f, -631f), new List<Mod>
            {
                new Mod(Stat.BareHandDamageFlat, 1f, false) { Form = Form.Flat, From = AffixSource.Stat, Source = Stat.AttrMight, Per = 10f },
                new Mod(Stat.AttackSpeedPct, -0.2f, true),
            });
            keystone5.Extra = null;
            keystone5.Icon = "v2m:newtry-giants-blow";
            keystone5.Category = "Fists";
            keystone5.Tags = new List<string> { "unarmed", "might", "damage" };
            keystone5.TopicTerms = new List<string> { "Fists", "Unarmed", "Strength", "Кулаки", "Без оружия", "Сила", "Giant's Blow", "Удар великана" };
            // Arrow Rain adds a flat 2 to ExtraProjectiles and sets DrawSpeedPct -0.5 with no
            // Overs. Its DamagePct -0.5 is limited by Overs to Subject.Projectile, so the same
            // Stat appears here with a narrower scope than on Unbound Charge.
            Node keystone6 = Tree.AddNode("own13708", "Arrow Rain", NodeSize.Keystone, Branch.Wind, new Vector2(2327f, -631f), new List<Mod>
            {
                new Mod(Stat.ExtraProjectiles, 2f, false) { Form = Form.Flat },
                new Mod(Stat.DrawSpeedPct, -0.5f, true),
                new Mod(Stat.DamagePct, -0.5f, true) { Overs = new[] { Subject.Projectile } },
            });
            keystone6.Extra = null;
            keystone6.Icon = "v2m:newtry-keystone-own13708";
            keystone6.Category = "Projectiles";
            keystone6.Tags = new List<string> { "Projectiles" };
            keystone6.TopicTerms = new List<string> { "Projectiles", "Rain of Arrows", "Arrow Rain", "Arrow Downpour", "Ливень стрел", "дождь стрел", "рейн оф эрроус" };
            // ReservationEfficiencyPct -0.2 uses Form.Inc with Overs Minion, and unlike the other
            // negative mods in this method its bool argument is false. Deathless Host at (-617,
            // 2331) mirrors the Eitr keystone at (617, 2331) across x.
            Node keystone7 = Tree.AddNode("own13709", "Deathless Host", NodeSize.Keystone, Branch.Eitr, new Vector2(-617f, 2331f), new List<Mod>
            {
                new Mod(Stat.Deathless, 1f, false) { Form = Form.Flat },
                new Mod(Stat.ReservationEfficiencyPct, -0.2f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } },
            });
            keystone7.Extra = null;
            keystone7.Icon = "v2m:newtry-keystone-own13709";
            keystone7.Category = "Minions";
            keystone7.Tags = new List<string> { "minion", "duration" };
            keystone7.TopicTerms = new List<string> { "Minions", "Приспешники" };
            // Heavy Grip uses the tuple-array overload with the single pair (HeavyGrip, 1). It
            // sits at (-1710, -1700) on War, the x mirror of Fists for Tools at (1710, -1700) on
            // Wind.
            Node keystone8 = Tree.AddNode("own13710", "Heavy Grip", NodeSize.Keystone, Branch.War, new Vector2(-1710f, -1700f), new[]
            {
                (Stat.HeavyGrip, 1f),
            });
            keystone8.Extra = null;
            keystone8.Icon = "v2m:newtry-keystone-own13710";
            keystone8.Category = "Two-Handed Weapons";
            keystone8.TopicTerms = new List<string> { "Two-Handed Weapons", "Двуручное оружие" };
            // ProjectileSpeedPct and RangePct both get -0.75 with Overs listing two subjects,
            // Arrow and Bolt. An Overs array can therefore name more than one Subject. Icon is
            // null here, while Category, Tags and TopicTerms are filled.
            Node keystone9 = Tree.AddNode("own13712", "Barbed Arrows", NodeSize.Keystone, Branch.Flesh, new Vector2(-900f, -2280f), new List<Mod>
            {
                new Mod(Stat.ThornsToArrow, 0.5f, false) { Form = Form.Flat },
                new Mod(Stat.ProjectileSpeedPct, -0.75f, true) { Overs = new[] { Subject.Arrow, Subject.Bolt } },
                new Mod(Stat.RangePct, -0.75f, true) { Overs = new[] { Subject.Arrow, Subject.Bolt } },
            });
            keystone9.Extra = null;
            keystone9.Icon = null;
            keystone9.Category = "Thorns";
            keystone9.Tags = new List<string> { "Thorns" };
            keystone9.TopicTerms = new List<string> { "Thorns", "Arrow", "Bolt", "Шипы", "Стрелы", "Болты" };
            Node keystone10 = Tree.AddNode("own13713", "own13713", NodeSize.Keystone, Branch.Toil, new Vector2(2425f, 361f));
            keystone10.Extra = null;
            keystone10.Icon = null;
            keystone10.Category = null;
            Node keystone11 = Tree.AddNode("own13714", "own13714", NodeSize.Keystone, Branch.Steel, new Vector2(-1525f, 1919f));
            keystone11.Extra = null;
            keystone11.Icon = null;
            keystone11.Category = null;
            // Shield Throw has a single flat ShieldThrow mod of 1. It sits at (900, -2280) on
            // Flesh, the x mirror of Barbed Arrows at (-900, -2280).
            Node keystone12 = Tree.AddNode("own13715", "Shield Throw", NodeSize.Keystone, Branch.Flesh, new Vector2(900f, -2280f), new List<Mod>
            {
                new Mod(Stat.ShieldThrow, 1f, false) { Form = Form.Flat },
            });
            keystone12.Extra = null;
            keystone12.Icon = "v2m:nt-ShieldThrow";
            keystone12.Category = "Blocking";
            keystone12.Tags = new List<string> { "shield", "throwing" };
            keystone12.TopicTerms = new List<string> { "Shield Throw", "Бросок щита", "Blocking", "shield", "throwing", "щит", "метание" };
            Node keystone13 = Tree.AddNode("own13716", "own13716", NodeSize.Keystone, Branch.Toil, new Vector2(1525f, 1919f));
            keystone13.Extra = null;
            keystone13.Icon = null;
            keystone13.Category = null;
            Node keystone14 = Tree.AddNode("own13717", "own13717", NodeSize.Keystone, Branch.Steel, new Vector2(-2425f, 361f));
            keystone14.Extra = null;
            keystone14.Icon = null;
            keystone14.Category = null;
            // Despite its variable name, Hailstring is created as NodeSize.Notable. Its only mod
            // is FireRatePct 0.05 with Form.Inc, and it uses a plain "v2:" icon key rather than
            // the "v2m:newtry-keystone-" pattern.
            Node keystone15 = Tree.AddNode("own13718", "Hailstring", NodeSize.Notable, Branch.Flesh, new Vector2(-40f, -3070f), new List<Mod>
            {
                new Mod(Stat.FireRatePct, 0.05f, false) { Form = Form.Inc },
            });
            keystone15.Extra = null;
            keystone15.Icon = "v2:weapon-crossbows";
            keystone15.Category = "Crossbows";
            keystone15.TopicTerms = new List<string> { "Crossbows", "Crossbow fire rate", "Скорострельность арбалета" };
            // Shotgun repeats Arrow Rain's pattern: one flat enabling mod, here VolleyShotgun 1,
            // plus a DamagePct -0.5 scoped to Subject.Projectile. Its TopicTerms go beyond
            // projectiles and also include spell and cast terms in both languages.
            Node keystone16 = Tree.AddNode("own13719", "Shotgun", NodeSize.Keystone, Branch.Eitr, new Vector2(110f, 3820f), new List<Mod>
            {
                new Mod(Stat.VolleyShotgun, 1f, false) { Form = Form.Flat },
                new Mod(Stat.DamagePct, -0.5f, true) { Overs = new[] { Subject.Projectile } },
            });
            keystone16.Extra = null;
            keystone16.Icon = "v2m:newtry-keystone-own13719";
            keystone16.Category = "Projectiles";
            keystone16.TopicTerms = new List<string> { "Projectiles", "Снаряды", "Shotgun", "Дробовой залп", "Cast", "Каст", "Spell", "Заклинания" };
            // This Small node gives DamageOverTimeMultiplier 0.02 as Form.Flat. notable7 below is
            // identical except for its id and a nearby position, (-3940, -420) against (-3900,
            // -500). If both are allocated and flat values sum, the total is 0.04.
            Node notable1 = Tree.AddNode("own13720", "Damage over Time", NodeSize.Small, Branch.War, new Vector2(-3900f, -500f), new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false) { Form = Form.Flat },
            });
            notable1.Extra = null;
            notable1.Icon = "v2:damage-over-time";
            notable1.Category = "Damage over Time";
            // TopicTerms here also includes the raw stat identifier "DamageOverTimeMultiplier" and
            // the tag "STR-INT" next to the readable name, stored as plain strings.
            notable1.TopicTerms = new List<string> { "Damage over Time", "DamageOverTimeMultiplier", "STR-INT" };
            // The Small entries without mods are laid out in mirrored positions. For example, this
            // Wind node at (2383, -3127) matches the War node at (-2383, -3127), and the Eitr
            // nodes at (1517, 3627) and (-1517, 3627) match each other.
            Node notable2 = Tree.AddNode("own13721", "own13721", NodeSize.Small, Branch.Wind, new Vector2(2383f, -3127f));
            notable2.Extra = null;
            notable2.Icon = null;
            notable2.Category = null;
            Node notable3 = Tree.AddNode("own13722", "own13722", NodeSize.Small, Branch.Eitr, new Vector2(1517f, 3627f));
            notable3.Extra = null;
            notable3.Icon = null;
            notable3.Category = null;
            Node notable4 = Tree.AddNode("own13723", "own13723", NodeSize.Small, Branch.War, new Vector2(-2383f, -3127f));
            notable4.Extra = null;
            notable4.Icon = null;
            notable4.Category = null;
            Node notable5 = Tree.AddNode("own13724", "own13724", NodeSize.Small, Branch.Wind, new Vector2(3900f, -500f));
            notable5.Extra = null;
            notable5.Icon = null;
            notable5.Category = null;
            Node notable6 = Tree.AddNode("own13725", "own13725", NodeSize.Small, Branch.Eitr, new Vector2(-1517f, 3627f));
            notable6.Extra = null;
            notable6.Icon = null;
            notable6.Category = null;
            // The second copy of the Damage over Time node uses a new id, own13726. This keeps it
            // distinct from own13720 even though its name, mod, icon, category and TopicTerms
            // match exactly.
            Node notable7 = Tree.AddNode("own13726", "Damage over Time", NodeSize.Small, Branch.War, new Vector2(-3940f, -420f), new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false) { Form = Form.Flat },
            });
            notable7.Extra = null;
            notable7.Icon = "v2:damage-over-time";
            notable7.Category = "Damage over Time";
            notable7.TopicTerms = new List<string> { "Damage over Time", "DamageOverTimeMultiplier", "STR-INT" };
            // These final entries nudge the earlier mirrored positions slightly. (2334, -3202) on
            // Wind pairs with (-2334, -3202) on War, and (1606, 3622) sits beside the Eitr node at
            // (1517, 3627).
            Node notable8 = Tree.AddNode("own13727", "own13727", NodeSize.Small, Branch.Wind, new Vector2(2334f, -3202f));
            notable8.Extra = null;
            notable8.Icon = null;
            notable8.Category = null;
            Node notable9 = Tree.AddNode("own13728", "own13728", NodeSize.Small, Branch.Eitr, new Vector2(1606f, 3622f));
            notable9.Extra = null;
            notable9.Icon = null;
            notable9.Category = null;
            Node notable10 = Tree.AddNode("own13729", "own13729", NodeSize.Small, Branch.War, new Vector2(-2334f, -3202f));
            notable10.Extra = null;
            notable10.Icon = null;
            notable10.Category = null;
        }
    }
}
