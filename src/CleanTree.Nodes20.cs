/*
 * Defines forty passive-tree nodes, with ids own10111 through own10150, by calling Tree.AddNode
 * once per node and then setting display and grouping properties on the node it returns. Each call
 * passes a name, a size, a branch, a 2D position and the stat modifiers, given either as a
 * List<Mod> or as a single (Stat, value) tuple. Five nodes are marked as mastery notables and also
 * get a MasteryId and a list of NodeOption choices, each option with its own id, icon and Mod
 * list. Many nodes come in pairs at positions mirrored across the vertical axis, such as (1946,
 * -1070) and (-1946, -1070), though each pair spans two different branches.
 */
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Builds these nodes one after another. Each AddNode result is kept in its own local only
        /// while its properties are set, and no local is read outside its own block, so one node's
        /// settings never depend on another's.
        /// </summary>
        private static void Nodes20()
        {
            // Medium Magic node with two mods: ProjectileSpeedPct at 0.1 and ProjectilePierce at
            // 1. Only the pierce mod sets Form = Form.Flat, so the speed mod keeps whatever Form
            // the Mod constructor leaves it with.
            var n1600 = Tree.AddNode("own10111", "Through Enemy Ranks", NodeSize.Medium, Branch.Magic, new Vector2(1060, -1590),
                new List<Mod>
                {
                    new Mod(Stat.ProjectileSpeedPct, 0.1f, false),
                    new Mod(Stat.ProjectilePierce, 1) { Form = Form.Flat },
                });
            // Every node here sets Extra to null explicitly. Some of the options below put
            // description text in Extra instead.
            n1600.Extra = null;
            n1600.Icon = "v2:projectiles";
            n1600.Category = "Projectiles";
            // Tags holds a short key for the node, while TopicTerms lists the same topic in
            // English and Russian along with related phrases.
            n1600.Tags = new List<string> { "projectile-routes" };
            n1600.TopicTerms = new List<string> { "Projectiles", "Снаряды" };
            // MasteryNotable, MasteryId and Options are set together on each of the five mastery
            // nodes in this method. MasteryIds share the "cat:pov:" prefix.
            n1600.MasteryNotable = true;
            n1600.MasteryId = "cat:pov:newtry-projectile-routes";
            // Options o1929 to o1933. The first three each grant 1 of a projectile behaviour stat
            // (chain created, return, wall chain). The last two have a null Icon and grant
            // Stat.MasterySlot 1 with Form.Flat, and their Extra holds explanatory text.
            n1600.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Цепь через боевые цели", Id = "o1929", Icon = "v2m:n-relay", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.ProjectileChainCreated, 1) } },
                new NodeOption { Name = "Обратная траектория", Id = "o1930", Icon = "v2m:n-return", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.ProjectileReturn, 1) } },
                new NodeOption { Name = "От стены к цели", Id = "o1931", Icon = "v2m:newtry-ProjectileWallChain", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.ProjectileWallChain, 1) } },
                new NodeOption { Name = "◇ Свободный вариант 1", Id = "o1932", Icon = null, Broken = false, Extra = "Резерв темы. Игрового эффекта пока нет.", Mods = new List<Mod>{ new Mod(Stat.MasterySlot, 1) { Form = Form.Flat } } },
                new NodeOption { Name = "◇ Свободный вариант 2", Id = "o1933", Icon = null, Broken = false, Extra = "Резерв темы. Игрового эффекта пока нет.", Mods = new List<Mod>{ new Mod(Stat.MasterySlot, 1) { Form = Form.Flat } } },
            };

            // CritChance at 0.3 with Form.Inc, tied through Overs to Subject.Magical. Overs is the
            // array used throughout this method to attach a mod to one or more subjects.
            var n1708 = Tree.AddNode("own10112", "Shining Point", NodeSize.Medium, Branch.Eitr, new Vector2(847, 1713), new List<Mod> { new Mod(Stat.CritChance, 0.3f) { Form = Form.Inc, Overs = new[] { Subject.Magical } } });
            n1708.Extra = null;
            n1708.Icon = "v2:magical";
            n1708.Category = "Magical Weapons";
            n1708.Tags = new List<string> { "magical" };
            n1708.TopicTerms = new List<string> { "Magical Weapons", "Магическое оружие", "magical", "with magic" };

            // Uses the tuple overload of AddNode, (Stat.AttrMight, 6), instead of a Mod list. A
            // second "Strength" node with the same stat and value is added as own10119 at (-1880,
            // -1220), so the name alone does not identify a node.
            var n1667 = Tree.AddNode("own10113", "Strength", NodeSize.Small, Branch.War, new Vector2(-1900, -1150), (Stat.AttrMight, 6));
            n1667.Extra = null;
            n1667.Icon = "v2:attribute-strength";
            n1667.Category = "Attributes";
            n1667.TopicTerms = new List<string> { "Attributes", "Атрибуты" };

            // DamageOverTimeMultiplier 0.02 with Form.Flat for Subject.Frost. The same mod appears
            // again on own10120. The medium node own10126 uses 0.05, two and a half times this
            // value.
            var n1680 = Tree.AddNode("own10114", "Damage over Time — Frost", NodeSize.Small, Branch.Magic, new Vector2(1946, -1070), new List<Mod> { new Mod(Stat.DamageOverTimeMultiplier, 0.02f) { Form = Form.Flat, Overs = new[] { Subject.Frost } } });
            n1680.Extra = null;
            n1680.Icon = "v2:cold";
            n1680.Category = "Cold and Chill";
            n1680.TopicTerms = new List<string> { "Damage over Time — Frost", "dot-Frost", "Damage over Time — Frost" };

            // DamagePct 0.01 with From = AffixSource.MissingHealthPct and Per = 10. How From and
            // Per turn this into a bonus is decided by the code that reads Mod. The medium node
            // own10127 uses the same From and Per with 0.025.
            var n1674 = Tree.AddNode("own10115", "Last Strength", NodeSize.Small, Branch.Eitr, new Vector2(-46, 2220), new List<Mod> { new Mod(Stat.DamagePct, 0.01f, false) { Form = Form.Inc, From = AffixSource.MissingHealthPct, Per = 10 } });
            n1674.Extra = null;
            n1674.Icon = "v2:health";
            n1674.Category = "Health";
            n1674.Tags = new List<string> { "low-life-offence" };
            n1674.TopicTerms = new List<string> { "Health", "Здоровье", "% of missing health" };

            // Mirror of own10114: same position with x negated, (-1946, -1070), but on
            // Branch.Evasion. DamagePct 0.06 for Subject.Melee, the same stat and subject as the
            // medium torch node own10128 at 0.15.
            var n1673 = Tree.AddNode("own10116", "Torch in Battle", NodeSize.Small, Branch.Evasion, new Vector2(-1946, -1070), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Form = Form.Inc, Overs = new[] { Subject.Melee } } });
            n1673.Extra = null;
            n1673.Icon = "v2:torch";
            n1673.Category = "Torches";
            n1673.Tags = new List<string> { "torch" };
            n1673.TopicTerms = new List<string> { "Torches", "Факелы", "melee", "in melee" };

            // Mirrors own10113 at (1900, -1150). Its single mod is Stat.MaxHealthFlat 0.03 with
            // Form.Inc. The medium node own10129 gives 0.075 with the same stat and form.
            var n1677 = Tree.AddNode("own10117", "Health and Stamina", NodeSize.Small, Branch.Magic, new Vector2(1900, -1150), new List<Mod> { new Mod(Stat.MaxHealthFlat, 0.03f, false) { Form = Form.Inc } });
            n1677.Extra = null;
            n1677.Icon = "v2:composite-health-stamina";
            n1677.Category = "Health and Stamina";
            n1677.TopicTerms = new List<string> { "Health and Stamina", "Здоровье и стамина" };

            // DurationPct 0.06 with Form.Inc for Subject.Trinket. Its Tags entry is a Russian
            // phrase, not a hyphenated key like "low-life-offence".
            var n1682 = Tree.AddNode("own10118", "Lasting Wards", NodeSize.Small, Branch.Eitr, new Vector2(46, 2220), new List<Mod> { new Mod(Stat.DurationPct, 0.06f) { Form = Form.Inc, Overs = new[] { Subject.Trinket } } });
            n1682.Extra = null;
            n1682.Icon = "v2:adrenaline";
            n1682.Category = "Adrenaline and Trinkets";
            n1682.Tags = new List<string> { "Долгое действие оберегов" };
            n1682.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };

            // Same stat and value as own10113, placed at (-1880, -1220). It mirrors own10123 at
            // (1880, -1220).
            var n1675 = Tree.AddNode("own10119", "Strength", NodeSize.Small, Branch.War, new Vector2(-1880, -1220), (Stat.AttrMight, 6));
            n1675.Extra = null;
            n1675.Icon = "v2:attribute-strength";
            n1675.Category = "Attributes";
            n1675.TopicTerms = new List<string> { "Attributes", "Атрибуты" };

            // Second copy of the frost damage-over-time mod from own10114, placed at (1997, -1018)
            // as the mirror of own10122.
            var n1681 = Tree.AddNode("own10120", "Damage over Time — Frost", NodeSize.Small, Branch.Magic, new Vector2(1997, -1018), new List<Mod> { new Mod(Stat.DamageOverTimeMultiplier, 0.02f) { Form = Form.Flat, Overs = new[] { Subject.Frost } } });
            n1681.Extra = null;
            n1681.Icon = "v2:cold";
            n1681.Category = "Cold and Chill";
            n1681.TopicTerms = new List<string> { "Damage over Time — Frost", "dot-Frost", "Damage over Time — Frost" };

            // Same missing-health damage mod as own10115, at (-117, 2238), mirroring own10124 at
            // (117, 2238).
            var n1679 = Tree.AddNode("own10121", "Last Strength", NodeSize.Small, Branch.Eitr, new Vector2(-117, 2238), new List<Mod> { new Mod(Stat.DamagePct, 0.01f, false) { Form = Form.Inc, From = AffixSource.MissingHealthPct, Per = 10 } });
            n1679.Extra = null;
            n1679.Icon = "v2:health";
            n1679.Category = "Health";
            n1679.TopicTerms = new List<string> { "Health", "Здоровье", "% of missing health" };

            // Same melee DamagePct 0.06 as own10116, at the mirrored position of own10120.
            var n1678 = Tree.AddNode("own10122", "Torch in Battle", NodeSize.Small, Branch.Evasion, new Vector2(-1997, -1018), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Form = Form.Inc, Overs = new[] { Subject.Melee } } });
            n1678.Extra = null;
            n1678.Icon = "v2:torch";
            n1678.Category = "Torches";
            n1678.TopicTerms = new List<string> { "Torches", "Факелы", "melee", "in melee" };

            // Same mod as own10117, placed at (1880, -1220).
            var n1676 = Tree.AddNode("own10123", "Health and Stamina", NodeSize.Small, Branch.Magic, new Vector2(1880, -1220), new List<Mod> { new Mod(Stat.MaxHealthFlat, 0.03f, false) { Form = Form.Inc } });
            n1676.Extra = null;
            n1676.Icon = "v2:composite-health-stamina";
            n1676.Category = "Health and Stamina";
            n1676.TopicTerms = new List<string> { "Health and Stamina", "Здоровье и стамина" };

            // Same trinket DurationPct 0.06 as own10118, placed at (117, 2238).
            var n1683 = Tree.AddNode("own10124", "Lasting Wards", NodeSize.Small, Branch.Eitr, new Vector2(117, 2238), new List<Mod> { new Mod(Stat.DurationPct, 0.06f) { Form = Form.Inc, Overs = new[] { Subject.Trinket } } });
            n1683.Extra = null;
            n1683.Icon = "v2:adrenaline";
            n1683.Category = "Adrenaline and Trinkets";
            n1683.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };

            // The only NodeSize.Notable node here. It gives AttrMight 15 through the tuple
            // overload, against 6 on the small Strength nodes.
            var n1766 = Tree.AddNode("own10125", "Drengr's Shoulders", NodeSize.Notable, Branch.War, new Vector2(-1900, -1300), (Stat.AttrMight, 15));
            n1766.Extra = null;
            n1766.Icon = "v2:attribute-strength";
            n1766.Category = "Attributes";
            n1766.TopicTerms = new List<string> { "Attributes", "Атрибуты" };
            n1766.MasteryNotable = true;
            n1766.MasteryId = "cat:pov:plan-attrs";
            // Two options, o1850 and o1851. Each grants 1 of its own mastery stat (MasteryAttrs1,
            // MasteryAttrs2), with no Form set.
            n1766.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Shifted Requirements", Id = "o1850", Icon = "v2m:plan-attrs-m-631eb28f", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.MasteryAttrs1, 1) } },
                new NodeOption { Name = "Blood Strength", Id = "o1851", Icon = "v2m:plan-attrs-m-df83ecfb", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.MasteryAttrs2, 1) } },
            };

            // Frost DamageOverTimeMultiplier at 0.05 with Form.Flat, the medium step above the
            // 0.02 small nodes in the same category.
            var n1168 = Tree.AddNode("own10126", "Winter Without End", NodeSize.Medium, Branch.Magic, new Vector2(2076, -995), new List<Mod> { new Mod(Stat.DamageOverTimeMultiplier, 0.05f) { Form = Form.Flat, Overs = new[] { Subject.Frost } } });
            n1168.Extra = null;
            n1168.Icon = "v2:cold";
            n1168.Category = "Cold and Chill";
            n1168.TopicTerms = new List<string> { "Damage over Time — Frost", "dot-Frost", "Damage over Time — Frost" };

            // Medium version of the missing-health damage mod: 0.025 against 0.01 on the small
            // nodes, with the same From and Per = 10.
            var n1498 = Tree.AddNode("own10127", "Life on the Edge", NodeSize.Medium, Branch.Eitr, new Vector2(-176, 2295), new List<Mod> { new Mod(Stat.DamagePct, 0.025f, false) { Form = Form.Inc, From = AffixSource.MissingHealthPct, Per = 10 } });
            n1498.Extra = null;
            n1498.Icon = "v2:health";
            n1498.Category = "Health";
            n1498.Tags = new List<string> { "low-life-offence" };
            n1498.TopicTerms = new List<string> { "Health", "Здоровье", "% of missing health" };

            // Melee DamagePct 0.15, 2.5 times the 0.06 on the small torch nodes. It is also a
            // mastery node.
            var n1716 = Tree.AddNode("own10128", "Firebrand in the Fist", NodeSize.Medium, Branch.Evasion, new Vector2(-2076, -995), new List<Mod> { new Mod(Stat.DamagePct, 0.15f, false) { Form = Form.Inc, Overs = new[] { Subject.Melee } } });
            n1716.Extra = null;
            n1716.Icon = "v2:torch";
            n1716.Category = "Torches";
            n1716.Tags = new List<string> { "torch" };
            n1716.TopicTerms = new List<string> { "Torches", "Факелы", "melee", "in melee" };
            n1716.MasteryNotable = true;
            n1716.MasteryId = "cat:pov:plan-torch";
            // One option only, o1939, which grants TorchAsClub 1 with Form.Flat.
            n1716.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Torch as a Club", Id = "o1939", Icon = "v2m:newtry-TorchAsClub", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.TorchAsClub, 1) { Form = Form.Flat } } },
            };

            // MaxHealthFlat 0.075 with Form.Inc, 2.5 times the 0.03 on the small nodes of this
            // category. It is not a mastery node.
            var n1445 = Tree.AddNode("own10129", "Traveller's Heart", NodeSize.Medium, Branch.Magic, new Vector2(1900, -1300), new List<Mod> { new Mod(Stat.MaxHealthFlat, 0.075f, false) { Form = Form.Inc } });
            n1445.Extra = null;
            n1445.Icon = "v2:composite-health-stamina";
            n1445.Category = "Health and Stamina";
            n1445.TopicTerms = new List<string> { "Health and Stamina", "Здоровье и стамина" };

            // Trinket DurationPct 0.15 passes false as the third constructor argument. The small
            // nodes own10118 and own10124 call the same stat without it.
            var n1448 = Tree.AddNode("own10130", "Ward's Lingering Whisper", NodeSize.Medium, Branch.Eitr, new Vector2(176, 2295), new List<Mod> { new Mod(Stat.DurationPct, 0.15f, false) { Form = Form.Inc, Overs = new[] { Subject.Trinket } } });
            n1448.Extra = null;
            n1448.Icon = "v2:adrenaline";
            n1448.Category = "Adrenaline and Trinkets";
            n1448.Tags = new List<string> { "Долгое действие оберегов" };
            n1448.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };
            n1448.MasteryNotable = true;
            n1448.MasteryId = "cat:pov:trinket-effects";
            // Options o2007 to o2010. o2007 carries two mods: ChargeNextAttack 1 with Form.Flat,
            // gated by Gate.On(Trigger.TrinketActivation, 0, Subject.None), plus DurationPct -0.3
            // for Subject.Trinket with true as the third argument. Choosing it therefore pairs the
            // charge with a negative trinket-duration value, and its Extra text describes the
            // behaviour to the player. o2008 to o2010 each grant 1 of a single stat.
            n1448.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Flash Response", Id = "o2007", Icon = "v2m:plan-adrenaline-m-e281e6c7", Broken = false, Extra = "Activating a trinket charges your next attack. The charge is spent when the attack is performed, even if it misses. Cooldown: 2 s.", Mods = new List<Mod>{ new Mod(Stat.ChargeNextAttack, 1) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.TrinketActivation, 0, Subject.None) } }, new Mod(Stat.DurationPct, -0.3f, true) { Overs = new[] { Subject.Trinket } } } },
                new NodeOption { Name = "Shared Fervour", Id = "o2008", Icon = "v2m:plan-adrenaline-m-8de088c7", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.MasteryAdrenaline2, 1) } },
                new NodeOption { Name = "Тринкет в свободной руке", Id = "o2009", Icon = "v2m:newtry-TrinketHandSlot", Broken = false, Extra = "Дополнительная ячейка тринкета занимает левую руку только пока заполнена. Пустая ячейка оставляет руку свободной.", Mods = new List<Mod>{ new Mod(Stat.TrinketHandSlot, 1) } },
                new NodeOption { Name = "Тринкеты становятся аурами", Id = "o2010", Icon = "v2m:newtry-TrinketAura", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.TrinketAura, 1) } },
            };

            // FortEffectPct 0.04 through the tuple overload. own10137 repeats it, own10143 uses
            // FortFlat 2 instead, and the medium node own10149 combines FortFlat 5 with
            // FortEffectPct 0.1.
            var n803 = Tree.AddNode("own10131", "Fortification", NodeSize.Small, Branch.War, new Vector2(-2000, -1340), (Stat.FortEffectPct, 0.04f));
            n803.Extra = null;
            n803.Icon = "v2:fortification";
            n803.Category = "Fortification";
            n803.TopicTerms = new List<string> { "Fortification", "Укрепление" };

            // GlancingChance 0.02 with Form.Flat. own10144 repeats it, and the medium node
            // own10150 combines GlancingChance 0.05 with GlancingReductionPct 0.05.
            var n844 = Tree.AddNode("own10132", "Glancing Blow Chance", NodeSize.Small, Branch.Magic, new Vector2(2160, -1062), new List<Mod> { new Mod(Stat.GlancingChance, 0.02f) { Form = Form.Flat } });
            n844.Extra = null;
            n844.Icon = "v2:glancing";
            n844.Category = "Glancing Blow";
            n844.TopicTerms = new List<string> { "Glancing Blow", "Скользящий удар" };

            // Two mods on one node: ShieldFlat 8 with Form.Flat and ShieldPct 0.05 with no Form
            // set. own10139 repeats the pair, while own10145 gives ShieldRegenPct instead.
            var n567 = Tree.AddNode("own10133", "Rune Shield", NodeSize.Small, Branch.Eitr, new Vector2(-160, 2402), new List<Mod> { new Mod(Stat.ShieldFlat, 8) { Form = Form.Flat }, new Mod(Stat.ShieldPct, 0.05f) });
            n567.Extra = null;
            n567.Icon = "v2:rune-shield";
            n567.Category = "Rune Shield";
            n567.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };

            // AilmentBuildPct 0.16 with Form.Inc, tied to two subjects at once, Pickaxes and
            // Staggering. Its TopicTerms include "stagger" to match.
            var n806 = Tree.AddNode("own10134", "War Picks", NodeSize.Small, Branch.Evasion, new Vector2(-2160, -1062), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes, Subject.Staggering } } });
            n806.Extra = null;
            n806.Icon = "v2:weapon-pickaxes";
            n806.Category = "Pickaxes";
            n806.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes", "stagger" };

            // ProjectileChainChance 0.08 with Form.Flat. Its TopicTerms pair "Overflowing Chance"
            // with "chain chance". own10147 uses the same pattern for AdditionalProjectileChance.
            var n845 = Tree.AddNode("own10135", "Projectile Chain Chance", NodeSize.Small, Branch.Magic, new Vector2(2000, -1340), new List<Mod> { new Mod(Stat.ProjectileChainChance, 0.08f) { Form = Form.Flat } });
            n845.Extra = null;
            n845.Icon = "v2:chain";
            n845.Category = "Projectiles";
            n845.TopicTerms = new List<string> { "Projectiles", "Overflowing Chance", "chain chance" };

            // EitrCostPct uses a negative value, -0.04, with Form.Inc. The sign is passed as given
            // to the Mod.
            var n568 = Tree.AddNode("own10136", "Eitr", NodeSize.Small, Branch.Eitr, new Vector2(160, 2402), new List<Mod> { new Mod(Stat.EitrCostPct, -0.04f, false) { Form = Form.Inc } });
            n568.Extra = null;
            n568.Icon = "v2:eitr";
            n568.Category = "Eitr";
            n568.Tags = new List<string> { "eitr" };
            n568.TopicTerms = new List<string> { "Eitr", "Эйтр" };

            // Second FortEffectPct 0.04 tuple node, at (-2060, -1250). It mirrors own10141 at
            // (2060, -1250).
            var n800 = Tree.AddNode("own10137", "Fortification", NodeSize.Small, Branch.War, new Vector2(-2060, -1250), (Stat.FortEffectPct, 0.04f));
            n800.Extra = null;
            n800.Icon = "v2:fortification";
            n800.Category = "Fortification";
            n800.TopicTerms = new List<string> { "Fortification", "Укрепление" };

            // GlancingReductionPct 0.02 with Form.Inc and false as the third argument.
            // GlancingChance on the neighbouring nodes uses Form.Flat.
            var n847 = Tree.AddNode("own10138", "Glancing Blow Protection", NodeSize.Small, Branch.Magic, new Vector2(2113, -1159), new List<Mod> { new Mod(Stat.GlancingReductionPct, 0.02f, false) { Form = Form.Inc } });
            n847.Extra = null;
            n847.Icon = "v2:glancing";
            n847.Category = "Glancing Blow";
            n847.TopicTerms = new List<string> { "Glancing Blow", "Скользящий удар" };

            // Same ShieldFlat and ShieldPct pair as own10133, at (-53, 2409), mirroring own10142
            // at (53, 2409).
            var n565 = Tree.AddNode("own10139", "Rune Shield", NodeSize.Small, Branch.Eitr, new Vector2(-53, 2409), new List<Mod> { new Mod(Stat.ShieldFlat, 8) { Form = Form.Flat }, new Mod(Stat.ShieldPct, 0.05f) });
            n565.Extra = null;
            n565.Icon = "v2:rune-shield";
            n565.Category = "Rune Shield";
            n565.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };

            // Same two-subject AilmentBuildPct mod as own10134, at the mirror of own10138.
            var n804 = Tree.AddNode("own10140", "War Picks", NodeSize.Small, Branch.Evasion, new Vector2(-2113, -1159), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes, Subject.Staggering } } });
            n804.Extra = null;
            n804.Icon = "v2:weapon-pickaxes";
            n804.Category = "Pickaxes";
            n804.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes", "stagger" };

            // Same chain-chance mod as own10135, at (2060, -1250).
            var n843 = Tree.AddNode("own10141", "Projectile Chain Chance", NodeSize.Small, Branch.Magic, new Vector2(2060, -1250), new List<Mod> { new Mod(Stat.ProjectileChainChance, 0.08f) { Form = Form.Flat } });
            n843.Extra = null;
            n843.Icon = "v2:chain";
            n843.Category = "Projectiles";
            n843.TopicTerms = new List<string> { "Projectiles", "Overflowing Chance", "chain chance" };

            // Same EitrCostPct -0.04 as own10136. This copy sets no Tags.
            var n566 = Tree.AddNode("own10142", "Eitr", NodeSize.Small, Branch.Eitr, new Vector2(53, 2409), new List<Mod> { new Mod(Stat.EitrCostPct, -0.04f, false) { Form = Form.Inc } });
            n566.Extra = null;
            n566.Icon = "v2:eitr";
            n566.Category = "Eitr";
            n566.TopicTerms = new List<string> { "Eitr", "Эйтр" };

            // Flat fortification through the tuple overload: FortFlat 2, not the FortEffectPct
            // used on the other small fortification nodes.
            var n797 = Tree.AddNode("own10143", "Fortification", NodeSize.Small, Branch.War, new Vector2(-1940, -1250), (Stat.FortFlat, 2));
            n797.Extra = null;
            n797.Icon = "v2:fortification";
            n797.Category = "Fortification";
            n797.TopicTerms = new List<string> { "Fortification", "Укрепление" };

            // Third small glancing node, repeating GlancingChance 0.02 from own10132 at (2053,
            // -1055).
            var n846 = Tree.AddNode("own10144", "Glancing Blow Chance", NodeSize.Small, Branch.Magic, new Vector2(2053, -1055), new List<Mod> { new Mod(Stat.GlancingChance, 0.02f) { Form = Form.Flat } });
            n846.Extra = null;
            n846.Icon = "v2:glancing";
            n846.Category = "Glancing Blow";
            n846.TopicTerms = new List<string> { "Glancing Blow", "Скользящий удар" };

            // Tuple overload with ShieldRegenPct 0.05, the only rune-shield node here that does
            // not give ShieldFlat and ShieldPct.
            var n564 = Tree.AddNode("own10145", "Rune Shield", NodeSize.Small, Branch.Eitr, new Vector2(-113, 2305), (Stat.ShieldRegenPct, 0.05f));
            n564.Extra = null;
            n564.Icon = "v2:rune-shield";
            n564.Category = "Rune Shield";
            n564.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };

            // CostPct -0.04 with Form.Inc for Subject.Pickaxes only, so unlike own10134 its
            // TopicTerms leave out "stagger".
            var n805 = Tree.AddNode("own10146", "Combat pickaxes", NodeSize.Small, Branch.Evasion, new Vector2(-2053, -1055), new List<Mod> { new Mod(Stat.CostPct, -0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Pickaxes } } });
            n805.Extra = null;
            n805.Icon = "v2:weapon-pickaxes";
            n805.Category = "Pickaxes";
            n805.TopicTerms = new List<string> { "Pickaxes", "Кирки", "pickaxe", "with pickaxes" };

            // AdditionalProjectileChance 0.08 with Form.Flat, at (1940, -1250), mirroring own10143
            // at (-1940, -1250).
            var n842 = Tree.AddNode("own10147", "Additional Projectile Chance", NodeSize.Small, Branch.Magic, new Vector2(1940, -1250), new List<Mod> { new Mod(Stat.AdditionalProjectileChance, 0.08f) { Form = Form.Flat } });
            n842.Extra = null;
            n842.Icon = "v2:additional-projectiles";
            n842.Category = "Projectiles";
            n842.TopicTerms = new List<string> { "Projectiles", "Overflowing Chance", "additional projectile chance" };

            // MaxEitrPct 0.05 with Form.Inc. This Eitr node raises a maximum rather than lowering
            // a cost.
            var n563 = Tree.AddNode("own10148", "Eitr", NodeSize.Small, Branch.Eitr, new Vector2(113, 2305), new List<Mod> { new Mod(Stat.MaxEitrPct, 0.05f, false) { Form = Form.Inc } });
            n563.Extra = null;
            n563.Icon = "v2:eitr";
            n563.Category = "Eitr";
            n563.Tags = new List<string> { "eitr" };
            n563.TopicTerms = new List<string> { "Eitr", "Эйтр" };

            // Medium fortification mastery node combining two mods: FortFlat 5 with Form.Flat and
            // FortEffectPct 0.1 with Form.Inc. Those are 2.5 times the small nodes' values of 2
            // and 0.04.
            var n1755 = Tree.AddNode("own10149", "Stone Stance", NodeSize.Medium, Branch.Evasion, new Vector2(-2000, -1210), new List<Mod> { new Mod(Stat.FortFlat, 5) { Form = Form.Flat }, new Mod(Stat.FortEffectPct, 0.1f) { Form = Form.Inc } });
            n1755.Extra = null;
            n1755.Icon = "v2:fortification";
            n1755.Category = "Fortification";
            n1755.TopicTerms = new List<string> { "Fortification", "Укрепление" };
            n1755.MasteryNotable = true;
            n1755.MasteryId = "cat:pov:plan-fort";
            // Options o1752 and o1753 each grant 1 of their own mastery stat, MasteryFort1 and
            // MasteryFort2.
            n1755.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Recoil Bulwark", Id = "o1752", Icon = "v2m:plan-fort-m-e8d9a274", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.MasteryFort1, 1) } },
                new NodeOption { Name = "Moving Rampart", Id = "o1753", Icon = "v2m:plan-fort-m-fe9d7d6c", Broken = false, Extra = null, Mods = new List<Mod>{ new Mod(Stat.MasteryFort2, 1) } },
            };

            // Medium glancing node combining GlancingChance 0.05 with Form.Flat and
            // GlancingReductionPct 0.05 with Form.Inc. That is 2.5 times the 0.02 on the small
            // nodes. It sets no mastery fields.
            var n1384 = Tree.AddNode("own10150", "A Turn of the Edge", NodeSize.Medium, Branch.Magic, new Vector2(2048, -1127), new List<Mod> { new Mod(Stat.GlancingChance, 0.05f) { Form = Form.Flat }, new Mod(Stat.GlancingReductionPct, 0.05f, false) { Form = Form.Inc } });
            n1384.Extra = null;
            n1384.Icon = "v2:glancing";
            n1384.Category = "Glancing Blow";
            n1384.TopicTerms = new List<string> { "Glancing Blow", "Скользящий удар" };
        }
    }
}
