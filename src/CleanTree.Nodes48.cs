/*
 * Registers a batch of passive-tree nodes across the Toil, Steel and Flesh branches. Each node is
 * added by one call to Tree.AddNode, and the Node it returns then gets its display and search
 * fields filled in. Every block follows the same order: AddNode with id, name, size, branch,
 * position and mods, then Extra, Icon and Category, then TopicTerms and sometimes Tags. Two
 * notables also become mastery notables, with a MasteryId and a list of NodeOption choices. The
 * single local node variable is reassigned per block, so each property assignment applies to the
 * node added most recently.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no arguments and returns nothing; its only effect is the nodes handed to
        /// Tree.AddNode and the fields set on them. Each Steel node here sits at the mirror of a
        /// Toil node, with the same y and negated x, for example (-1100, 635) and (1100, 635).
        /// Flesh nodes sit at negative y, mostly in ±x pairs such as (-200, -1360) and (200,
        /// -1360).
        /// </summary>
        private static void Nodes48()
        {
            // The two LifestealPct mods have the same 0.005 value and differ only in Overs: the
            // first has none, the second is limited to Subject.Spell. That second mod is why
            // "spell" and "with spells" appear in this node's TopicTerms.
            Node node = Tree.AddNode("own11387", "Blood Mead", NodeSize.Notable, Branch.Toil, new Vector2(1100f, 635f), new List<Mod>
            {
                new Mod(Stat.LifestealPct, 0.005f, false),
                new Mod(Stat.LifestealPct, 0.005f, false) { Overs = new[] { Subject.Spell } }
            });
            // Extra is reset to null on each node in this method; the only Extra text given
            // anywhere here belongs to mastery option o1960 further down.
            node.Extra = null;
            node.Icon = "v2:life-leech";
            node.Category = "Leech";
            // TopicTerms start with the English category name and its Russian counterpart, then
            // add lowercase terms that match the mods' subjects.
            node.TopicTerms = new List<string> { "Leech", "Похищение ресурсов", "spell", "with spells" };

            // Steel mirror of Blood Mead at (-1100, 635). The AreaPct mod has no Overs; the 0.4
            // build-up is limited to Subject.Immobilize.
            node = Tree.AddNode("own11388", "Binding Reach", NodeSize.Notable, Branch.Steel, new Vector2(-1100f, 635f), new List<Mod>
            {
                new Mod(Stat.AreaPct, 0.1f, false),
                new Mod(Stat.AilmentBuildPct, 0.4f, false) { Overs = new[] { Subject.Immobilize } }
            });
            node.Extra = null;
            node.Icon = "v2:immobilize";
            node.Category = "Immobilize";
            node.TopicTerms = new List<string> { "Immobilize", "Иммобилизация", "immobilize", "обездвиживание" };

            // Paired with Projectile damage at (200, -1360), on the opposite side of x = 0.
            node = Tree.AddNode("own11392", "Ailment build-up", NodeSize.Small, Branch.Flesh, new Vector2(-200f, -1360f), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new[] { Subject.Ailment } }
            });
            node.Extra = null;
            node.Icon = "v2:general-ailments";
            node.Category = "Ailments";
            node.TopicTerms = new List<string> { "Ailments", "Недуги", "ailment", "недуг" };

            // Uses the AddNode overload that takes plain (Stat, float) pairs instead of Mod
            // objects, so these mods carry no Form, Overs, Gates or From settings. Each later call
            // in this shape works the same way.
            node = Tree.AddNode("own11393", "Rune shield recharge", NodeSize.Small, Branch.Toil, new Vector2(1278f, 507f), new (Stat, float)[] { (Stat.ShieldRegenPct, 0.05f) });
            node.Extra = null;
            node.Icon = "v2:rune-shield";
            node.Category = "Rune Shield";
            node.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };

            // Both mods are limited to Subject.Minion, so the TopicTerms list minion wording in
            // both languages.
            node = Tree.AddNode("own11394", "Minion Vitality", NodeSize.Small, Branch.Steel, new Vector2(-1078f, 853f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f, false) { Overs = new[] { Subject.Minion } },
                new Mod(Stat.MaxHealthPct, 0.03f, false) { Overs = new[] { Subject.Minion } }
            });
            node.Extra = null;
            node.Icon = "v2:minions";
            node.Category = "Minions";
            node.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "for minions", "для приспешников" };

            node = Tree.AddNode("own11395", "Projectile damage", NodeSize.Small, Branch.Flesh, new Vector2(200f, -1360f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Projectile } }
            });
            node.Extra = null;
            node.Icon = "v2:projectiles";
            node.Category = "Projectiles";
            node.TopicTerms = new List<string> { "Projectiles", "Снаряды", "projectile", "with projectiles" };

            // Combines two subjects: the 0.16 build-up is limited to Subject.Ailment and the 0.06
            // damage to Subject.Elemental. That second mod adds "elemental" to the TopicTerms used
            // by the plain Ailment build-up node.
            node = Tree.AddNode("own11396", "Elemental build-up", NodeSize.Small, Branch.Toil, new Vector2(1078f, 853f), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.16f, false) { Overs = new[] { Subject.Ailment } },
                new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Elemental } }
            });
            node.Extra = null;
            node.Icon = "v2:general-ailments";
            node.Category = "Ailments";
            node.TopicTerms = new List<string> { "Ailments", "Недуги", "ailment", "недуг", "elemental" };

            // Two tuple mods are passed in one array; their order follows the array order.
            node = Tree.AddNode("own11397", "Vital Force", NodeSize.Small, Branch.Steel, new Vector2(-1278f, 507f), new (Stat, float)[] { (Stat.HealthRegenPct, 0.06f), (Stat.DamagePct, 0.08f) });
            node.Extra = null;
            node.Icon = "v2:health";
            node.Category = "Health";
            node.TopicTerms = new List<string> { "Health", "Здоровье" };

            // First of three small Comfort nodes. Each gives ComfortFlat 1 with Form.Flat; the
            // other two, own11404 and own11410, also add an evasion mod.
            node = Tree.AddNode("own11398", "Comfort", NodeSize.Small, Branch.Flesh, new Vector2(-380f, -1350f), new List<Mod>
            {
                new Mod(Stat.ComfortFlat, 1f, false) { Form = Form.Flat }
            });
            node.Extra = null;
            node.Icon = "v2:comfort";
            node.Category = "Comfort and Rest";
            // Tags is set on this Comfort node and on Soft Pelt, but not on own11404 or own11410.
            node.Tags = new List<string> { "Комфорт" };
            node.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых" };

            // The 0.12 backstab bonus is Form.Inc and limited to Subject.VsFullLife, matching the
            // "against full life enemies" term below. The later Sneak Attack nodes repeat this mod
            // and add a crit damage mod.
            node = Tree.AddNode("own11399", "Sneak Attack", NodeSize.Small, Branch.Toil, new Vector2(1359f, 346f), new List<Mod>
            {
                new Mod(Stat.BackstabPct, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.VsFullLife } }
            });
            node.Extra = null;
            node.Icon = "v2:stealth";
            node.Category = "Stealth";
            node.TopicTerms = new List<string> { "Stealth", "Скрытность", "against full life enemies" };

            // Single Inc absorption mod limited to Subject.Infusion. The later Infusion nodes
            // own11406 and own11412 repeat it and add PotencyPct 0.06 with the same subject.
            node = Tree.AddNode("own11400", "Infusion", NodeSize.Small, Branch.Steel, new Vector2(-979f, 1004f), new List<Mod>
            {
                new Mod(Stat.AbsorptionRatePct, 0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Infusion } }
            });
            node.Extra = null;
            node.Icon = "v2:infusion";
            node.Category = "Infusion";
            node.TopicTerms = new List<string> { "Infusion", "infusion-rate", "Infusion" };

            // This Life Leech node gives only HealthRegenFlat 0.3. own11407 and own11413 pass the
            // same pair plus LifestealPct 0.002.
            node = Tree.AddNode("own11401", "Life Leech", NodeSize.Small, Branch.Flesh, new Vector2(380f, -1350f), new (Stat, float)[] { (Stat.HealthRegenFlat, 0.3f) });
            node.Extra = null;
            node.Icon = "v2:life-leech";
            node.Category = "Leech";
            node.TopicTerms = new List<string> { "Leech", "Похищение ресурсов" };

            node = Tree.AddNode("own11402", "Bombs", NodeSize.Small, Branch.Toil, new Vector2(979f, 1004f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f, false) { Overs = new[] { Subject.Bombs } }
            });
            node.Extra = null;
            node.Icon = "v2:bombs";
            node.Category = "Bombs";
            node.TopicTerms = new List<string> { "Bombs", "Бомбы", "bomb", "with bombs" };

            // The lifesteal here is Form.Flat and limited to Subject.VsLowLife. own11409 and
            // own11415 repeat it and add a kill-gated Restore mod.
            node = Tree.AddNode("own11403", "Health and Recovery", NodeSize.Small, Branch.Steel, new Vector2(-1359f, 346f), new List<Mod>
            {
                new Mod(Stat.LifestealPct, 0.002f, false) { Form = Form.Flat, Overs = new[] { Subject.VsLowLife } }
            });
            node.Extra = null;
            node.Icon = "v2:health";
            node.Category = "Health";
            node.TopicTerms = new List<string> { "Health", "Здоровье", "against low life enemies" };

            // The evasion mod takes From = AffixSource.Comfort and Per = 10f alongside its 0.0075
            // value. Soft Pelt uses 0.01875, which is 2.5 × 0.0075, next to ComfortFlat 2.5
            // instead of 1.
            node = Tree.AddNode("own11404", "Comfort", NodeSize.Small, Branch.Flesh, new Vector2(-370f, -1480f), new List<Mod>
            {
                new Mod(Stat.ComfortFlat, 1f, false) { Form = Form.Flat },
                new Mod(Stat.EvasionRatingPct, 0.0075f, false) { Form = Form.Inc, From = AffixSource.Comfort, Per = 10f }
            });
            node.Extra = null;
            node.Icon = "v2:comfort";
            node.Category = "Comfort and Rest";
            node.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };

            // The Sneak Attack backstab mod is repeated here, plus CritDamagePct 0.1 limited to
            // Subject.VsSneak. That adds "on an unaware target" to the TopicTerms.
            node = Tree.AddNode("own11405", "Sneak Attack", NodeSize.Small, Branch.Toil, new Vector2(1467f, 420f), new List<Mod>
            {
                new Mod(Stat.BackstabPct, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.VsFullLife } },
                new Mod(Stat.CritDamagePct, 0.1f, false) { Overs = new[] { Subject.VsSneak } }
            });
            node.Extra = null;
            node.Icon = "v2:stealth";
            node.Category = "Stealth";
            node.TopicTerms = new List<string> { "Stealth", "Скрытность", "against full life enemies", "on an unaware target" };

            // Same absorption mod as own11400, plus PotencyPct 0.06. Both mods are Form.Inc and
            // limited to Subject.Infusion.
            node = Tree.AddNode("own11406", "Infusion", NodeSize.Small, Branch.Steel, new Vector2(-1097f, 1060f), new List<Mod>
            {
                new Mod(Stat.AbsorptionRatePct, 0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Infusion } },
                new Mod(Stat.PotencyPct, 0.06f, false) { Form = Form.Inc, Overs = new[] { Subject.Infusion } }
            });
            node.Extra = null;
            node.Icon = "v2:infusion";
            node.Category = "Infusion";
            node.TopicTerms = new List<string> { "Infusion", "infusion-rate", "Infusion" };

            // Two tuples: HealthRegenFlat 0.3, as in own11401, and LifestealPct 0.002.
            node = Tree.AddNode("own11407", "Life Leech", NodeSize.Small, Branch.Flesh, new Vector2(370f, -1480f), new (Stat, float)[] { (Stat.HealthRegenFlat, 0.3f), (Stat.LifestealPct, 0.002f) });
            node.Extra = null;
            node.Icon = "v2:life-leech";
            node.Category = "Leech";
            node.TopicTerms = new List<string> { "Leech", "Похищение ресурсов" };

            // Adds an unscoped BlastRadiusPct 0.05 to the Bombs damage mod used by own11402.
            node = Tree.AddNode("own11408", "Bombs", NodeSize.Small, Branch.Toil, new Vector2(1097f, 1060f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f, false) { Overs = new[] { Subject.Bombs } },
                new Mod(Stat.BlastRadiusPct, 0.05f, false)
            });
            node.Extra = null;
            node.Icon = "v2:bombs";
            node.Category = "Bombs";
            node.TopicTerms = new List<string> { "Bombs", "Бомбы", "bomb", "with bombs" };

            // The Restore mod gives a flat 4 and is gated by Gate.On(Trigger.Kill, 0f,
            // Subject.None). It is also limited to Subject.OfHealth, which is why "health" and "on
            // kill" join the TopicTerms.
            node = Tree.AddNode("own11409", "Health and Recovery", NodeSize.Small, Branch.Steel, new Vector2(-1467f, 420f), new List<Mod>
            {
                new Mod(Stat.LifestealPct, 0.002f, false) { Form = Form.Flat, Overs = new[] { Subject.VsLowLife } },
                new Mod(Stat.Restore, 4f, false) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Kill, 0f, Subject.None) }, Overs = new[] { Subject.OfHealth } }
            });
            node.Extra = null;
            node.Icon = "v2:health";
            node.Category = "Health";
            node.TopicTerms = new List<string> { "Health", "Здоровье", "against low life enemies", "health", "on kill" };

            // Same mods, icon, category and terms as own11404; only the id and the position (-300,
            // -1410) differ. A change to this tier therefore has to be copied to both nodes.
            node = Tree.AddNode("own11410", "Comfort", NodeSize.Small, Branch.Flesh, new Vector2(-300f, -1410f), new List<Mod>
            {
                new Mod(Stat.ComfortFlat, 1f, false) { Form = Form.Flat },
                new Mod(Stat.EvasionRatingPct, 0.0075f, false) { Form = Form.Inc, From = AffixSource.Comfort, Per = 10f }
            });
            node.Extra = null;
            node.Icon = "v2:comfort";
            node.Category = "Comfort and Rest";
            node.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };

            // Duplicates own11405 at (1371, 445).
            node = Tree.AddNode("own11411", "Sneak Attack", NodeSize.Small, Branch.Toil, new Vector2(1371f, 445f), new List<Mod>
            {
                new Mod(Stat.BackstabPct, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.VsFullLife } },
                new Mod(Stat.CritDamagePct, 0.1f, false) { Overs = new[] { Subject.VsSneak } }
            });
            node.Extra = null;
            node.Icon = "v2:stealth";
            node.Category = "Stealth";
            node.TopicTerms = new List<string> { "Stealth", "Скрытность", "against full life enemies", "on an unaware target" };

            // Duplicates own11406 at (-1071, 965), the Steel mirror of the Bombs node own11414.
            node = Tree.AddNode("own11412", "Infusion", NodeSize.Small, Branch.Steel, new Vector2(-1071f, 965f), new List<Mod>
            {
                new Mod(Stat.AbsorptionRatePct, 0.04f, false) { Form = Form.Inc, Overs = new[] { Subject.Infusion } },
                new Mod(Stat.PotencyPct, 0.06f, false) { Form = Form.Inc, Overs = new[] { Subject.Infusion } }
            });
            node.Extra = null;
            node.Icon = "v2:infusion";
            node.Category = "Infusion";
            node.TopicTerms = new List<string> { "Infusion", "infusion-rate", "Infusion" };

            // Duplicates own11407 at (300, -1410), opposite Comfort own11410.
            node = Tree.AddNode("own11413", "Life Leech", NodeSize.Small, Branch.Flesh, new Vector2(300f, -1410f), new (Stat, float)[] { (Stat.HealthRegenFlat, 0.3f), (Stat.LifestealPct, 0.002f) });
            node.Extra = null;
            node.Icon = "v2:life-leech";
            node.Category = "Leech";
            node.TopicTerms = new List<string> { "Leech", "Похищение ресурсов" };

            // Duplicates own11408 at (1071, 965).
            node = Tree.AddNode("own11414", "Bombs", NodeSize.Small, Branch.Toil, new Vector2(1071f, 965f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f, false) { Overs = new[] { Subject.Bombs } },
                new Mod(Stat.BlastRadiusPct, 0.05f, false)
            });
            node.Extra = null;
            node.Icon = "v2:bombs";
            node.Category = "Bombs";
            node.TopicTerms = new List<string> { "Bombs", "Бомбы", "bomb", "with bombs" };

            // Duplicates own11409 at (-1371, 445), the mirror of Sneak Attack own11411.
            node = Tree.AddNode("own11415", "Health and Recovery", NodeSize.Small, Branch.Steel, new Vector2(-1371f, 445f), new List<Mod>
            {
                new Mod(Stat.LifestealPct, 0.002f, false) { Form = Form.Flat, Overs = new[] { Subject.VsLowLife } },
                new Mod(Stat.Restore, 4f, false) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Kill, 0f, Subject.None) }, Overs = new[] { Subject.OfHealth } }
            });
            node.Extra = null;
            node.Icon = "v2:health";
            node.Category = "Health";
            node.TopicTerms = new List<string> { "Health", "Здоровье", "against low life enemies", "health", "on kill" };

            // Notable for the Comfort group. ComfortFlat 2.5 is 2.5 times the small nodes' 1, and
            // the evasion value 0.01875 keeps the same 2.5 factor over 0.0075.
            node = Tree.AddNode("own11416", "Soft Pelt", NodeSize.Notable, Branch.Flesh, new Vector2(-420f, -1420f), new List<Mod>
            {
                new Mod(Stat.ComfortFlat, 2.5f, false) { Form = Form.Flat },
                new Mod(Stat.EvasionRatingPct, 0.01875f, false) { Form = Form.Inc, From = AffixSource.Comfort, Per = 10f }
            });
            node.Extra = null;
            node.Icon = "v2:comfort";
            node.Category = "Comfort and Rest";
            node.Tags = new List<string> { "Комфорт" };
            node.TopicTerms = new List<string> { "Comfort and Rest", "Комфорт и отдых", "comfort" };

            // Backstab 0.3 and crit damage 0.25 are 2.5 times the small Sneak Attack values of
            // 0.12 and 0.1. Unlike the small nodes, this crit mod sets Form.Flat, and the backstab
            // mod has no Overs.
            node = Tree.AddNode("own11417", "Blade Behind the Shoulder", NodeSize.Notable, Branch.Toil, new Vector2(1440f, 346f), new List<Mod>
            {
                new Mod(Stat.BackstabPct, 0.3f, false) { Form = Form.Inc },
                new Mod(Stat.CritDamagePct, 0.25f, false) { Form = Form.Flat, Overs = new[] { Subject.VsSneak } }
            });
            node.Extra = null;
            node.Icon = "v2:stealth";
            node.Category = "Stealth";
            node.TopicTerms = new List<string> { "Stealth", "Скрытность", "on an unaware target" };
            // MasteryNotable, MasteryId and Options are set only on this node and on Raider's
            // Thunder in this method.
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:newtry-backstab";
            // Two choices, ids o1960 and o1961. Each has one mod of value 1 on its own stat. Only
            // o1960 carries Extra text; o1961 sets Extra to null.
            node.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Не раскрыть замысел", Id = "o1960", Icon = "v2m:newtry-ConcealedKill", Broken = false, Extra = "Убийство врага, который вас не заметил, не раскрывает вашу скрытность соседним врагам звуком этого удара. Другие способы обнаружения сохраняются.", Mods = new List<Mod> { new Mod(Stat.ConcealedKill, 1f, false) } },
                new NodeOption { Name = "Скрыться в движении", Id = "o1961", Icon = "v2m:newtry-StealthDodge", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.StealthDodge, 1f, false) } }
            };

            // Absorption 0.1 and potency 0.15 are 2.5 times the small Infusion values of 0.04 and
            // 0.06, with the same Inc form and Infusion subject.
            node = Tree.AddNode("own11418", "Drawing the Earth", NodeSize.Notable, Branch.Steel, new Vector2(-1020f, 1074f), new List<Mod>
            {
                new Mod(Stat.AbsorptionRatePct, 0.1f, false) { Form = Form.Inc, Overs = new[] { Subject.Infusion } },
                new Mod(Stat.PotencyPct, 0.15f, false) { Form = Form.Inc, Overs = new[] { Subject.Infusion } }
            });
            node.Extra = null;
            node.Icon = "v2:infusion";
            node.Category = "Infusion";
            node.TopicTerms = new List<string> { "Infusion", "infusion-rate", "Infusion" };

            // Both mods share one gate, Gate.On(Trigger.Parry, 3f, Subject.None). Their values,
            // 0.015 lifesteal and 2.25 regen, are 7.5 times the small Life Leech values of 0.002
            // and 0.3.
            node = Tree.AddNode("own11419", "Blood for Blood", NodeSize.Notable, Branch.Flesh, new Vector2(420f, -1420f), new List<Mod>
            {
                new Mod(Stat.LifestealPct, 0.015f, false) { Gates = new[] { Gate.On(Trigger.Parry, 3f, Subject.None) } },
                new Mod(Stat.HealthRegenFlat, 2.25f, false) { Gates = new[] { Gate.On(Trigger.Parry, 3f, Subject.None) } }
            });
            node.Extra = null;
            node.Icon = "v2:life-leech";
            node.Category = "Leech";
            node.TopicTerms = new List<string> { "Leech", "Похищение ресурсов", "on parry" };

            // Blast radius 0.125 and bomb damage 0.2 are 2.5 times the small Bombs values of 0.05
            // and 0.08. The mod order is the reverse of the small nodes.
            node = Tree.AddNode("own11420", "Raider's Thunder", NodeSize.Notable, Branch.Toil, new Vector2(1020f, 1074f), new List<Mod>
            {
                new Mod(Stat.BlastRadiusPct, 0.125f, false),
                new Mod(Stat.DamagePct, 0.2f, false) { Overs = new[] { Subject.Bombs } }
            });
            node.Extra = null;
            node.Icon = "v2:bombs";
            node.Category = "Bombs";
            node.TopicTerms = new List<string> { "Bombs", "Бомбы", "bomb", "with bombs" };
            node.MasteryNotable = true;
            node.MasteryId = "cat:pov:newtry-bombs";
            // Six choices, ids o1962 through o1967, each wrapping one mod of value 1. o1964 to
            // o1966 set Form.Flat on that mod, and o1967 is gated by Gate.On(Trigger.Dodge, 0f,
            // Subject.None). Option names are a mix of English and Russian.
            node.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Ударная детонация", Id = "o1962", Icon = "v2m:newtry-BombBounceBurst", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.BombBounceBurst, 1f, false) } },
                new NodeOption { Name = "Липкий заряд", Id = "o1963", Icon = "v2m:newtry-BombSticky", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.BombSticky, 1f, false) } },
                new NodeOption { Name = "Planted Charge", Id = "o1964", Icon = "v2m:newtry-BombMine", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.BombMine, 1f, false) { Form = Form.Flat } } },
                new NodeOption { Name = "Returning Fuse", Id = "o1965", Icon = "v2m:newtry-BombReturnBlast", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.BombReturnBlast, 1f, false) { Form = Form.Flat } } },
                new NodeOption { Name = "Carpet Bombing", Id = "o1966", Icon = "v2m:newtry-BombDrop", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.BombDrop, 1f, false) { Form = Form.Flat } } },
                new NodeOption { Name = "Прощальный подарок", Id = "o1967", Icon = "v2m:newtry-ThrowInventoryBomb", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.ThrowInventoryBomb, 1f, false) { Gates = new[] { Gate.On(Trigger.Dodge, 0f, Subject.None) } } } }
            };

            // Restore 10 and lifesteal 0.005 are 2.5 times the small Health and Recovery values of
            // 4 and 0.002. The gate and subjects are kept, and the two mods are listed in reverse
            // order.
            node = Tree.AddNode("own11421", "Sip of Life", NodeSize.Notable, Branch.Steel, new Vector2(-1440f, 346f), new List<Mod>
            {
                new Mod(Stat.Restore, 10f, false) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Kill, 0f, Subject.None) }, Overs = new[] { Subject.OfHealth } },
                new Mod(Stat.LifestealPct, 0.005f, false) { Form = Form.Flat, Overs = new[] { Subject.VsLowLife } }
            });
            node.Extra = null;
            node.Icon = "v2:health";
            node.Category = "Health";
            node.TopicTerms = new List<string> { "Health", "Здоровье", "health", "on kill", "against low life enemies" };

            // Passes System.Array.Empty<(Stat, float)>() so the node gets no mods. Icon is null
            // and no TopicTerms or Tags are assigned.
            node = Tree.AddNode("own11422", "Reserve", NodeSize.Small, Branch.Flesh, new Vector2(-380f, -1620f), System.Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = "";

            // Gives ArmorPct 0.06 through the tuple overload. It uses the same Night icon and
            // category as Critical Damage own11429.
            node = Tree.AddNode("own11423", "Armour", NodeSize.Small, Branch.Toil, new Vector2(1593f, 481f), new (Stat, float)[] { (Stat.ArmorPct, 0.06f) });
            node.Extra = null;
            node.Icon = "v2:night";
            node.Category = "Night";
            node.TopicTerms = new List<string> { "Night", "Ночь" };

            // Overs lists two subjects, Subject.Companion and Subject.FedCompanion, for the one
            // Inc damage mod. Matching terms such as "while fed" appear in TopicTerms, and Tags
            // holds "companions".
            node = Tree.AddNode("own11424", "Companion", NodeSize.Small, Branch.Steel, new Vector2(-1213f, 1139f), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Companion, Subject.FedCompanion } }
            });
            node.Extra = null;
            node.Icon = "v2:companions";
            node.Category = "Companions";
            node.Tags = new List<string> { "companions" };
            node.TopicTerms = new List<string> { "Companions", "Компаньоны", "companion", "for your companion", "для вашего компаньона", "while fed" };

            // Sits at (380, -1620), across x = 0 from the Reserve node own11422, and grants
            // StaggerRecoveryPct 0.04.
            node = Tree.AddNode("own11425", "Parry and Buckler", NodeSize.Small, Branch.Flesh, new Vector2(380f, -1620f), new (Stat, float)[] { (Stat.StaggerRecoveryPct, 0.04f) });
            node.Extra = null;
            node.Icon = "v2:parry";
            node.Category = "Parrying";
            node.TopicTerms = new List<string> { "Parrying", "Парирование" };

            // Inc crit chance of 0.12 at (1213, 1139), the Toil mirror of the Companion node.
            node = Tree.AddNode("own11426", "Critical Strikes", NodeSize.Small, Branch.Toil, new Vector2(1213f, 1139f), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc }
            });
            node.Extra = null;
            node.Icon = "v2:crit";
            node.Category = "Critical Strikes";
            node.TopicTerms = new List<string> { "Critical Strikes", "Критические удары" };

            // Brew effect 0.06 limited to Subject.Mead. Placed at (-1593, 481), the mirror of
            // Armour own11423.
            node = Tree.AddNode("own11427", "Meads", NodeSize.Small, Branch.Steel, new Vector2(-1593f, 481f), new List<Mod>
            {
                new Mod(Stat.ConsumedBrewEffectPct, 0.06f, false) { Overs = new[] { Subject.Mead } }
            });
            node.Extra = null;
            node.Icon = "v2:mead";
            node.Category = "Meads";
            node.TopicTerms = new List<string> { "Meads", "Медовухи", "fermented mead" };

            // Second empty Reserve node, at (-300, -1600). Like own11422 it has no mods and no
            // icon.
            node = Tree.AddNode("own11428", "Reserve", NodeSize.Small, Branch.Flesh, new Vector2(-300f, -1600f), System.Array.Empty<(Stat, float)>());
            node.Extra = null;
            node.Icon = null;
            node.Category = "";

            // Grants CritDamagePct 0.06 at (1536, 540). It is the one Toil node in this method
            // with no Steel node at the mirrored position (-1536, 540).
            node = Tree.AddNode("own11429", "Critical Damage", NodeSize.Small, Branch.Toil, new Vector2(1536f, 540f), new (Stat, float)[] { (Stat.CritDamagePct, 0.06f) });
            node.Extra = null;
            node.Icon = "v2:night";
            node.Category = "Night";
            node.TopicTerms = new List<string> { "Night", "Ночь" };
        }
    }
}
