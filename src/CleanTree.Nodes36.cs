/*
 * Registers forty passive tree nodes, ids own10816 through own10855, by calling Tree.AddNode once
 * per node and then setting display and search fields on the Node it returns. Each call supplies a
 * name, a size, a branch, a 2D position and, for all but two nodes, the node's stat mods. Extra,
 * Icon and Category are then assigned, and usually TopicTerms; a few nodes also get Tags or
 * mastery data. Many nodes form pairs whose positions mirror each other across x = 0: Earth or War
 * nodes at negative x match Wind nodes at positive x, and Eitr nodes match each other. No node
 * here reads another, so the only ordering is the sequence of AddNode calls.
 */
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Works only through calls on Tree and property sets on the returned nodes. It returns
        /// nothing, and the Node locals go out of scope when it ends.
        /// </summary>
        private static void Nodes36()
        {
            // The List<Mod> overload lets each mod take object-initializer settings. Here Overs
            // narrows AilmentBuildPct to Subject.Corrosion. No Form is set, so the mod keeps
            // whatever Form the Mod constructor gives.
            Node n995 = Tree.AddNode("own10816", "Armour Break", NodeSize.Small, Branch.Earth, new UnityEngine.Vector2(-2759f, -519f), new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new[] { Subject.Corrosion } } });
            // Extra is set to null on every node in this method. Whatever AddNode leaves there is
            // replaced.
            n995.Extra = null;
            n995.Icon = "v2:armour-break";
            n995.Category = "Armour Break";
            // Holds the English category, its Russian form and a lowercase phrase. The three
            // Armour Break nodes share this exact list.
            n995.TopicTerms = new System.Collections.Generic.List<string> { "Armour Break", "Разрушение брони", "armour break" };
            // The value is negative with Form.Inc. The Fists node n3732 carries the same -0.04 Inc
            // CostPct mod, there over Subject.Fists instead of Evade.
            Node n2047 = Tree.AddNode("own10817", "Measured Evasion", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1829f, -2130f), new System.Collections.Generic.List<Mod> { new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Evade } } });
            n2047.Extra = null;
            n2047.Icon = "v2:evasion";
            n2047.Category = "Measured Evasion";
            n2047.TopicTerms = new System.Collections.Generic.List<string> { "Measured Evasion", "Размеренное уклонение" };
            // Overs names two subjects, Spell and Projectile. The TopicTerms below carry phrases
            // for both.
            Node n629 = Tree.AddNode("own10818", "Spell Projectiles", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(930f, 2649f), new System.Collections.Generic.List<Mod> { new Mod(Stat.ProjectileSpeedPct, 0.04f, false) { Overs = new[] { Subject.Spell, Subject.Projectile } } });
            n629.Extra = null;
            n629.Icon = "v2:spell";
            n629.Category = "Spells";
            n629.TopicTerms = new System.Collections.Generic.List<string> { "Spells", "Заклинания", "spell", "with spells", "projectile", "with projectiles" };
            // The (Stat, float) tuple overload passes one mod with no initializer, so no Form or
            // Overs is set; n1320, n1272 and n1284 use it too. Position (-1741, -2156) mirrors the
            // Wind node n1258 at (1741, -2156).
            Node n403 = Tree.AddNode("own10819", "Carry Weight", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1741f, -2156f), (Stat.CarryCapacityPct, 0.04f));
            n403.Extra = null;
            n403.Icon = "v2:capacity";
            n403.Category = "Carry Capacity";
            n403.TopicTerms = new System.Collections.Generic.List<string> { "Carry Capacity", "Грузоподъёмность" };
            // Form.Flat is set explicitly on a 0.08 chance. Like n2300, its TopicTerms hold
            // "Overflowing Chance" where other nodes put a Russian term. Mirrors n938 at (-2738,
            // -430).
            Node n2734 = Tree.AddNode("own10820", "Projectile Chain Chance", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(2738f, -430f), new System.Collections.Generic.List<Mod> { new Mod(Stat.ProjectileChainChance, 0.08f, false) { Form = Form.Flat } });
            n2734.Extra = null;
            n2734.Icon = "v2:chain";
            n2734.Category = "Projectiles";
            n2734.TopicTerms = new System.Collections.Generic.List<string> { "Projectiles", "Overflowing Chance", "chain chance" };
            // Uses the overload with no mods and passes the id again as the name. Icon and
            // Category are null and TopicTerms is never assigned, as with n209. Mirrors n2172 at
            // (997, 2586).
            Node n109 = Tree.AddNode("own10821", "own10821", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-997f, 2586f));
            n109.Extra = null;
            n109.Icon = null;
            n109.Category = null;
            // Uses AilmentEffectPct. Together with n995 (AilmentBuildPct) and n1081
            // (AilmentDurationPct), each of the three Armour Break nodes puts a different stat on
            // Corrosion.
            Node n938 = Tree.AddNode("own10822", "Armour Break", NodeSize.Small, Branch.Earth, new UnityEngine.Vector2(-2738f, -430f), new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentEffectPct, 0.1f, false) { Overs = new[] { Subject.Corrosion } } });
            n938.Extra = null;
            n938.Icon = "v2:armour-break";
            n938.Category = "Armour Break";
            n938.TopicTerms = new System.Collections.Generic.List<string> { "Armour Break", "Разрушение брони", "armour break" };
            // Two Overs, Evade and OfStamina, on one Flat RefundChance mod.
            Node n1258 = Tree.AddNode("own10823", "Effortless Evasion", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1741f, -2156f), new System.Collections.Generic.List<Mod> { new Mod(Stat.RefundChance, 0.04f, false) { Form = Form.Flat, Overs = new[] { Subject.Evade, Subject.OfStamina } } });
            n1258.Extra = null;
            n1258.Icon = "v2:evasion";
            n1258.Category = "Effortless Evasion";
            n1258.TopicTerms = new System.Collections.Generic.List<string> { "Effortless Evasion", "Лёгкое уклонение" };
            // AreaPct scoped to Subject.Spell, at the mirror position of the mod-less n109.
            Node n2172 = Tree.AddNode("own10824", "Spell Area", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(997f, 2586f), new System.Collections.Generic.List<Mod> { new Mod(Stat.AreaPct, 0.04f, false) { Overs = new[] { Subject.Spell } } });
            n2172.Extra = null;
            n2172.Icon = "v2:spell";
            n2172.Category = "Spells";
            n2172.TopicTerms = new System.Collections.Generic.List<string> { "Spells", "Заклинания", "spell", "with spells" };
            // The second "Carry Weight" node uses a different stat from n403: flat CarryWeightFlat
            // 12 instead of CarryCapacityPct 0.04. Both share Icon, Category and TopicTerms, so
            // only the mods tell them apart. Its position nearly mirrors n1252, whose y is -2145
            // rather than -2146.
            Node n1320 = Tree.AddNode("own10825", "Carry Weight", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1920f, -2146f), (Stat.CarryWeightFlat, 12f));
            n1320.Extra = null;
            n1320.Icon = "v2:capacity";
            n1320.Category = "Carry Capacity";
            n1320.TopicTerms = new System.Collections.Generic.List<string> { "Carry Capacity", "Грузоподъёмность" };
            // Mirrors n1081 at (-2818, -590). The Projectiles TopicTerms pattern matches n2734's.
            Node n2300 = Tree.AddNode("own10826", "Additional Projectile Chance", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(2818f, -590f), new System.Collections.Generic.List<Mod> { new Mod(Stat.AdditionalProjectileChance, 0.08f, false) { Form = Form.Flat } });
            n2300.Extra = null;
            n2300.Icon = "v2:additional-projectiles";
            n2300.Category = "Projectiles";
            n2300.TopicTerms = new System.Collections.Generic.List<string> { "Projectiles", "Overflowing Chance", "additional projectile chance" };
            // Second mod-less node, also with null Icon and Category and no TopicTerms. It nearly
            // mirrors n294 at (898, 2735), one unit apart in y.
            Node n209 = Tree.AddNode("own10827", "own10827", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-898f, 2736f));
            n209.Extra = null;
            n209.Icon = null;
            n209.Category = null;
            // AilmentDurationPct over Corrosion completes the build, effect and duration set of
            // Armour Break nodes.
            Node n1081 = Tree.AddNode("own10828", "Armour Break", NodeSize.Small, Branch.Earth, new UnityEngine.Vector2(-2818f, -590f), new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentDurationPct, 0.04f, false) { Overs = new[] { Subject.Corrosion } } });
            n1081.Extra = null;
            n1081.Icon = "v2:armour-break";
            n1081.Category = "Armour Break";
            n1081.TopicTerms = new System.Collections.Generic.List<string> { "Armour Break", "Разрушение брони", "armour break" };
            // This Inc MaxStaminaPct mod has no Overs, unlike most mods built with an initializer
            // in this method.
            Node n1252 = Tree.AddNode("own10829", "Stamina", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1920f, -2145f), new System.Collections.Generic.List<Mod> { new Mod(Stat.MaxStaminaPct, 0.05f, false) { Form = Form.Inc } });
            n1252.Extra = null;
            n1252.Icon = "v2:stamina";
            n1252.Category = "Stamina";
            n1252.TopicTerms = new System.Collections.Generic.List<string> { "Stamina", "Выносливость" };
            // CastSpeedPct 0.02 over Spell. It shares the Spells Icon, Category and TopicTerms
            // with n2172 and n629.
            Node n294 = Tree.AddNode("own10830", "Spell Rhythm", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(898f, 2735f), new System.Collections.Generic.List<Mod> { new Mod(Stat.CastSpeedPct, 0.02f, false) { Overs = new[] { Subject.Spell } } });
            n294.Extra = null;
            n294.Icon = "v2:spell";
            n294.Category = "Spells";
            n294.TopicTerms = new System.Collections.Generic.List<string> { "Spells", "Заклинания", "spell", "with spells" };
            // Flat AttrMight 6 through the tuple overload. The notable n1216 puts 0.1 with
            // Form.Inc on the same stat, so small and notable nodes here carry different kinds of
            // value on one stat. Mirrors n1737.
            Node n1272 = Tree.AddNode("own10831", "Strength", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1730f, -1950f), (Stat.AttrMight, 6f));
            n1272.Extra = null;
            n1272.Icon = "v2:attribute-strength";
            n1272.Category = "Attributes";
            n1272.TopicTerms = new System.Collections.Generic.List<string> { "Attributes", "Атрибуты" };
            // One of four nodes here that set Tags (with n2344, n2269 and n151). Tags and
            // TopicTerms both hold only "Endurance", and the name differs from the Category.
            Node n2337 = Tree.AddNode("own10832", "Resilience", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(2554f, -523f), new System.Collections.Generic.List<Mod> { new Mod(Stat.SteadfastReductionPct, 0.02f, false) { Form = Form.Inc } });
            n2337.Extra = null;
            n2337.Icon = "v2:damage-mitigation";
            n2337.Category = "Endurance";
            n2337.Tags = new System.Collections.Generic.List<string> { "Endurance" };
            n2337.TopicTerms = new System.Collections.Generic.List<string> { "Endurance" };
            // LifestealPct 0.002 over Spell. The notable n751's ungated mod uses 0.005, which is
            // 2.5 times this.
            Node n73 = Tree.AddNode("own10833", "Spell Leech", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-824f, 2473f), new System.Collections.Generic.List<Mod> { new Mod(Stat.LifestealPct, 0.002f, false) { Overs = new[] { Subject.Spell } } });
            n73.Extra = null;
            n73.Icon = "v2:life-leech";
            n73.Category = "Leech";
            n73.TopicTerms = new System.Collections.Generic.List<string> { "Leech", "Похищение ресурсов", "spell", "with spells" };
            // DamagePct 0.05 over Clubs with no Form set, while the Ranged Combat nodes set
            // Form.Inc on the same stat. Any difference between them comes from the Mod default.
            // Mirrors n2337.
            Node n985 = Tree.AddNode("own10834", "Clubs", NodeSize.Small, Branch.Earth, new UnityEngine.Vector2(-2554f, -523f), new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.05f, false) { Overs = new[] { Subject.Clubs } } });
            n985.Extra = null;
            n985.Icon = "v2:weapon-clubs";
            n985.Category = "Clubs";
            n985.TopicTerms = new System.Collections.Generic.List<string> { "Clubs", "Дубины", "club", "with clubs" };
            // DamagePct 0.06 Inc over Shooting, at the mirror of the Strength node n1272 at
            // (-1730, -1950).
            Node n1737 = Tree.AddNode("own10835", "Ranged Combat", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1730f, -1950f), new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Form = Form.Inc, Overs = new[] { Subject.Shooting } } });
            n1737.Extra = null;
            n1737.Icon = "v2:projectiles";
            n1737.Category = "Projectiles";
            n1737.TopicTerms = new System.Collections.Generic.List<string> { "Projectiles", "Снаряды", "shooting", "when shooting" };
            // The Gate array ties the mod to Condition.MeadEffectActive. The value 0.0625
            // reappears tripled in n3.
            Node n29 = Tree.AddNode("own10836", "Meads", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(824f, 2473f), new System.Collections.Generic.List<Mod> { new Mod(Stat.ShieldPct, 0.0625f, false) { Form = Form.Inc, Gates = new[] { new Gate(Condition.MeadEffectActive) } } });
            n29.Extra = null;
            n29.Icon = "v2:mead";
            n29.Category = "Meads";
            n29.TopicTerms = new System.Collections.Generic.List<string> { "Meads", "Медовухи", "while affected by a mead", "под действием медовухи" };
            // Same mod as n1272, placed 100 units lower in y. Mirrors n1741.
            Node n1284 = Tree.AddNode("own10837", "Strength", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1730f, -2050f), (Stat.AttrMight, 6f));
            n1284.Extra = null;
            n1284.Icon = "v2:attribute-strength";
            n1284.Category = "Attributes";
            n1284.TopicTerms = new System.Collections.Generic.List<string> { "Attributes", "Атрибуты" };
            // Same mod, Tags and TopicTerms as n2337, at the mirror position of the Clubs node
            // n989.
            Node n2344 = Tree.AddNode("own10838", "Resilience", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(2640f, -473f), new System.Collections.Generic.List<Mod> { new Mod(Stat.SteadfastReductionPct, 0.02f, false) { Form = Form.Inc } });
            n2344.Extra = null;
            n2344.Icon = "v2:damage-mitigation";
            n2344.Category = "Endurance";
            n2344.Tags = new System.Collections.Generic.List<string> { "Endurance" };
            n2344.TopicTerms = new System.Collections.Generic.List<string> { "Endurance" };
            // Duplicate of n73's mod, at (-910, 2523), mirroring the Meads node n33.
            Node n91 = Tree.AddNode("own10839", "Spell Leech", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-910f, 2523f), new System.Collections.Generic.List<Mod> { new Mod(Stat.LifestealPct, 0.002f, false) { Overs = new[] { Subject.Spell } } });
            n91.Extra = null;
            n91.Icon = "v2:life-leech";
            n91.Category = "Leech";
            n91.TopicTerms = new System.Collections.Generic.List<string> { "Leech", "Похищение ресурсов", "spell", "with spells" };
            // Same Clubs mod as n985, 86 units further out in x and 50 higher in y.
            Node n989 = Tree.AddNode("own10840", "Clubs", NodeSize.Small, Branch.Earth, new UnityEngine.Vector2(-2640f, -473f), new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.05f, false) { Overs = new[] { Subject.Clubs } } });
            n989.Extra = null;
            n989.Icon = "v2:weapon-clubs";
            n989.Category = "Clubs";
            n989.TopicTerms = new System.Collections.Generic.List<string> { "Clubs", "Дубины", "club", "with clubs" };
            // Duplicate of n1737's mod, 100 units lower in y.
            Node n1741 = Tree.AddNode("own10841", "Ranged Combat", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1730f, -2050f), new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Form = Form.Inc, Overs = new[] { Subject.Shooting } } });
            n1741.Extra = null;
            n1741.Icon = "v2:projectiles";
            n1741.Category = "Projectiles";
            n1741.TopicTerms = new System.Collections.Generic.List<string> { "Projectiles", "Снаряды", "shooting", "when shooting" };
            // Duplicate of n29's gated ShieldPct mod, mirroring n91.
            Node n33 = Tree.AddNode("own10842", "Meads", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(910f, 2523f), new System.Collections.Generic.List<Mod> { new Mod(Stat.ShieldPct, 0.0625f, false) { Form = Form.Inc, Gates = new[] { new Gate(Condition.MeadEffectActive) } } });
            n33.Extra = null;
            n33.Icon = "v2:mead";
            n33.Category = "Meads";
            n33.TopicTerms = new System.Collections.Generic.List<string> { "Meads", "Медовухи", "while affected by a mead", "под действием медовухи" };
            // Notable with one Inc AttrMight 0.1 mod, sitting among the two flat Strength nodes.
            // Mirrors n2405 at (1650, -2080).
            Node n1216 = Tree.AddNode("own10843", "Stature of Steel", NodeSize.Notable, Branch.War, new UnityEngine.Vector2(-1650f, -2080f), new System.Collections.Generic.List<Mod> { new Mod(Stat.AttrMight, 0.1f, false) { Form = Form.Inc } });
            n1216.Extra = null;
            n1216.Icon = "v2:attribute-strength";
            n1216.Category = "Attributes";
            n1216.TopicTerms = new System.Collections.Generic.List<string> { "Attributes", "Атрибуты" };
            // Notable with SteadfastReductionPct 0.05 Inc, 2.5 times the 0.02 on the two small
            // Resilience nodes. Mirrors n2963.
            Node n2269 = Tree.AddNode("own10844", "Brawler’s Stance", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(2626f, -389f), new System.Collections.Generic.List<Mod> { new Mod(Stat.SteadfastReductionPct, 0.05f, false) { Form = Form.Inc } });
            n2269.Extra = null;
            n2269.Icon = "v2:damage-mitigation";
            n2269.Category = "Endurance";
            n2269.Tags = new System.Collections.Generic.List<string> { "Endurance" };
            n2269.TopicTerms = new System.Collections.Generic.List<string> { "Endurance" };
            // Two Flat LifestealPct mods over Spell. The 0.01 mod carries a Gate on
            // Condition.LowEitr; the 0.005 mod has no gate. TopicTerms adds "at low eitr" for the
            // gated part. Mirrors n3.
            Node n751 = Tree.AddNode("own10845", "Hungry Incantation", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(-976f, 2469f), new System.Collections.Generic.List<Mod> { new Mod(Stat.LifestealPct, 0.01f, false) { Form = Form.Flat, Gates = new[] { new Gate(Condition.LowEitr) }, Overs = new[] { Subject.Spell } }, new Mod(Stat.LifestealPct, 0.005f, false) { Form = Form.Flat, Overs = new[] { Subject.Spell } } });
            n751.Extra = null;
            n751.Icon = "v2:life-leech";
            n751.Category = "Leech";
            n751.TopicTerms = new System.Collections.Generic.List<string> { "Leech", "Похищение ресурсов", "spell", "with spells", "at low eitr" };
            // Two mods on one notable. DamagePct 0.25 over Clubs uses a gate built by Gate.On from
            // Trigger.Block and 3f, not from a Condition, and sets no Form. AilmentBuildPct 0.4
            // Inc is scoped to both Clubs and Staggering. TopicTerms adds "on block" and "stagger"
            // to cover both.
            Node n2963 = Tree.AddNode("own10846", "Drengr's Maul", NodeSize.Notable, Branch.Earth, new UnityEngine.Vector2(-2626f, -389f), new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.25f, false) { Gates = new[] { Gate.On(Trigger.Block, 3f) }, Overs = new[] { Subject.Clubs } }, new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = new[] { Subject.Clubs, Subject.Staggering } } });
            n2963.Extra = null;
            n2963.Icon = "v2:weapon-clubs";
            n2963.Category = "Clubs";
            n2963.TopicTerms = new System.Collections.Generic.List<string> { "Clubs", "Дубины", "club", "with clubs", "on block", "stagger" };
            // The only node in this method marked MasteryNotable and given a MasteryId and
            // Options.
            n2963.MasteryNotable = true;
            n2963.MasteryId = "cat:pov:plan-clubs";
            // Three choices, each with its own Id, Icon, Broken false, Extra null and Mod list.
            // Conversion 0.5 over Blunt, Fire and Clubs; MasteryClubs2 at 1; Flat AftershockChance
            // 1 over Clubs and ChargedAttack. The first two names are Russian, the third English.
            // Which option is taken is not decided here.
            n2963.Options = new System.Collections.Generic.List<NodeOption>
            {
                new NodeOption { Name = "Искрящаяся дубина", Id = "o1704", Icon = "v2m:plan-clubs-m-609d5fb6", Broken = false, Extra = null, Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.Conversion, 0.5f, false) { Overs = new[] { Subject.Blunt, Subject.Fire, Subject.Clubs } } } },
                new NodeOption { Name = "Точный обух", Id = "o1705", Icon = "v2m:plan-clubs-m-7d81c6c4", Broken = false, Extra = null, Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.MasteryClubs2, 1f, false) } },
                new NodeOption { Name = "Rumbling Charge", Id = "o2448", Icon = "v2m:newtry-RumblingCharge", Broken = false, Extra = null, Mods = new System.Collections.Generic.List<Mod> { new Mod(Stat.AftershockChance, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Clubs, Subject.ChargedAttack } } } }
            };
            // DamagePct 0.15 Inc over Shooting, 2.5 times the 0.06 on the two small Ranged Combat
            // nodes.
            Node n2405 = Tree.AddNode("own10847", "Marksman's Hand", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(1650f, -2080f), new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.15f, false) { Form = Form.Inc, Overs = new[] { Subject.Shooting } } });
            n2405.Extra = null;
            n2405.Icon = "v2:projectiles";
            n2405.Category = "Projectiles";
            n2405.TopicTerms = new System.Collections.Generic.List<string> { "Projectiles", "Снаряды", "shooting", "when shooting" };
            // 0.1875 is three times the 0.0625 on the small Meads nodes, under the same
            // MeadEffectActive gate. It targets DamagePct over Elemental instead of ShieldPct.
            Node n3 = Tree.AddNode("own10848", "Draught of Elements", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(976f, 2469f), new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.1875f, false) { Form = Form.Inc, Gates = new[] { new Gate(Condition.MeadEffectActive) }, Overs = new[] { Subject.Elemental } } });
            n3.Extra = null;
            n3.Icon = "v2:mead";
            n3.Category = "Meads";
            n3.TopicTerms = new System.Collections.Generic.List<string> { "Meads", "Медовухи", "elemental", "while affected by a mead", "под действием медовухи" };
            // An Earth node placed among War coordinates. It mirrors the Quivers node n3162 at
            // (1560, -2060).
            Node n3625 = Tree.AddNode("own10849", "Pickaxes", NodeSize.Small, Branch.Earth, new UnityEngine.Vector2(-1560f, -2060f), new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } } });
            n3625.Extra = null;
            n3625.Icon = "v2:weapon-pickaxes";
            n3625.Category = "Pickaxes";
            n3625.TopicTerms = new System.Collections.Generic.List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };
            // Same negative Inc CostPct value as n2047, scoped to Fists. Mirrors n3184.
            Node n3732 = Tree.AddNode("own10850", "Fists", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(2564f, -321f), new System.Collections.Generic.List<Mod> { new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Fists } } });
            n3732.Extra = null;
            n3732.Icon = "v2:fists";
            n3732.Category = "Fists";
            n3732.TopicTerms = new System.Collections.Generic.List<string> { "Fists", "Кулаки", "unarmed", "with fists" };
            // Named "Spells", but Overs is ElementalMagic, and TopicTerms say "elemental staff"
            // rather than "spell". Only this node sets Tags to "spell". Mirrors n218.
            Node n151 = Tree.AddNode("own10851", "Spells", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-1004f, 2381f), new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.ElementalMagic } } });
            n151.Extra = null;
            n151.Icon = "v2:spell";
            n151.Category = "Spells";
            n151.Tags = new System.Collections.Generic.List<string> { "spell" };
            n151.TopicTerms = new System.Collections.Generic.List<string> { "Spells", "Заклинания", "elemental staff", "with elemental staves" };
            // KnockbackPct 0.04 over Slam, with no Form set.
            Node n3184 = Tree.AddNode("own10852", "Slam Shockwave", NodeSize.Small, Branch.Earth, new UnityEngine.Vector2(-2564f, -321f), new System.Collections.Generic.List<Mod> { new Mod(Stat.KnockbackPct, 0.04f, false) { Overs = new[] { Subject.Slam } } });
            n3184.Extra = null;
            n3184.Icon = "v2:slam";
            n3184.Category = "Slams";
            n3184.TopicTerms = new System.Collections.Generic.List<string> { "Slams", "Слэмы", "slam", "with slams" };
            // EquipmentAffixEffectPct 0.06 over ItemQuiver.
            Node n3162 = Tree.AddNode("own10853", "Quivers", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1560f, -2060f), new System.Collections.Generic.List<Mod> { new Mod(Stat.EquipmentAffixEffectPct, 0.06f, false) { Overs = new[] { Subject.ItemQuiver } } });
            n3162.Extra = null;
            n3162.Icon = "v2:quiver";
            n3162.Category = "Quivers";
            n3162.TopicTerms = new System.Collections.Generic.List<string> { "Quivers", "Колчаны", "quiver", "колчан" };
            // Same AilmentBuildPct 0.16 as n995, scoped to Shock instead of Corrosion.
            Node n218 = Tree.AddNode("own10854", "Shock", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(1004f, 2381f), new System.Collections.Generic.List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new[] { Subject.Shock } } });
            n218.Extra = null;
            n218.Icon = "v2:shock";
            n218.Category = "Lightning and Shock";
            n218.TopicTerms = new System.Collections.Generic.List<string> { "Lightning and Shock", "Молния и шок", "shock" };
            // Last node, own10855. Its mod is identical to n3625's, placed 20 units further left
            // and 80 lower, with no mirrored Wind node.
            Node n4621 = Tree.AddNode("own10855", "Pickaxes", NodeSize.Small, Branch.Earth, new UnityEngine.Vector2(-1580f, -2140f), new System.Collections.Generic.List<Mod> { new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } } });
            n4621.Extra = null;
            n4621.Icon = "v2:weapon-pickaxes";
            n4621.Category = "Pickaxes";
            n4621.TopicTerms = new System.Collections.Generic.List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };
        }
    }
}
