/*
 * Builds one batch of passive-tree nodes. Each node is created through Tree.AddNode with an id,
 * display name, size, branch, 2D position and optional mods, and the returned Node is then given
 * its icon, category and search terms. The small nodes come in repeating runs across the War, Wind
 * and Eitr branches. The notables restate the same categories with larger values or extra
 * conditions. Three notables are flagged as mastery notables and get a list of NodeOption choices,
 * each with its own mods, built through the shared locals opts and o.
 */
using System;
using System.Collections.Generic;

namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// Runs straight through with no branching and no return value. Its result is the nodes created
    /// through Tree.AddNode, with ids own10576 to own10615 in order, plus the properties set on the
    /// returned objects. No node is linked to another in this method.
    /// </summary>
    private static void Nodes30()
    {
        // Mods are given as a list of Mod objects. The value goes in the constructor, and Form,
        // Overs and Gates are set by object initializer; here that is 0.12f of Stat.CritChance
        // with Form.Inc, narrowed by Subject.Melee. The notable own10594 carries 0.3f, which is
        // 2.5 × 0.12.
        Node _own10576 = Tree.AddNode("own10576", "General Melee", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-3123f, -1269f), new List<Mod>{ new Mod(Stat.CritChance, 0.12f){ Form = Form.Inc, Overs = new Subject[] { Subject.Melee } } });
        // Extra is assigned null on every node in this method. The only non-null Extra string here
        // sits on one NodeOption further down.
        _own10576.Extra = null;
        _own10576.Icon = "v2:melee";
        _own10576.Category = "Melee";
        // TopicTerms mixes the category label, a Cyrillic entry and lowercase phrases. Later
        // notables append extra terms matching their added subjects or gates, such as "against
        // bosses" and "on block".
        _own10576.TopicTerms = new List<string>(new[] { "Melee", "Ближний бой", "melee", "in melee" });
        // Wind placeholder: empty name, no mods argument, null Icon and an empty-string Category.
        // The Eitr placeholders such as own10599 instead use the id as name and a null Category,
        // so this batch holds two different "no category" values.
        Node _own10577 = Tree.AddNode("own10577", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(2660f, -2070f));
        _own10577.Extra = null;
        _own10577.Icon = null;
        _own10577.Category = "";
        // Gates ties the 0.0625f Form.Inc on Stat.ShieldPct to Condition.MeadEffectActive. The
        // notable own10596 uses 0.15625f, which is 2.5 × 0.0625, with the same gate.
        Node _own10578 = Tree.AddNode("own10578", "Meads", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(463f, 3339f), new List<Mod>{ new Mod(Stat.ShieldPct, 0.0625f){ Form = Form.Inc, Gates = new Gate[] { new Gate(Condition.MeadEffectActive) } } });
        _own10578.Extra = null;
        _own10578.Icon = "v2:mead";
        _own10578.Category = "Meads";
        _own10578.TopicTerms = new List<string>(new[] { "Meads", "Медовухи", "while affected by a mead", "под действием медовухи" });
        // This mod sets no Form, so it keeps whatever Mod defaults to, while option o1771 below
        // sets Form.Inc explicitly on the same Stat.AilmentBuildPct. Its position (-2650, -2230)
        // is mirrored by the empty Wind node own10583 at (2650, -2230).
        Node _own10579 = Tree.AddNode("own10579", "Armour Break", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2650f, -2230f), new List<Mod>{ new Mod(Stat.AilmentBuildPct, 0.16f){ Overs = new Subject[] { Subject.Corrosion } } });
        _own10579.Extra = null;
        _own10579.Icon = "v2:armour-break";
        _own10579.Category = "Armour Break";
        _own10579.TopicTerms = new List<string>(new[] { "Armour Break", "Разрушение брони", "armour break" });
        // Uses Stat.CritChance like the melee nodes but narrows it with Subject.VsBleeding. Its
        // (3256, -1180) mirrors melee node own10582 at (-3256, -1180).
        Node _own10580 = Tree.AddNode("own10580", "Bleeding", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(3256f, -1180f), new List<Mod>{ new Mod(Stat.CritChance, 0.12f){ Form = Form.Inc, Overs = new Subject[] { Subject.VsBleeding } } });
        _own10580.Extra = null;
        _own10580.Icon = "v2:bleed";
        _own10580.Category = "Bleeding";
        _own10580.TopicTerms = new List<string>(new[] { "Bleeding", "Кровотечение", "against bleeding enemies" });
        // The tuple overload passes one (stat, value) pair instead of a Mod list, leaving Form,
        // Overs and Gates out of the call. Its (-606, 3410) is mirrored by Meads node own10584 at
        // (606, 3410).
        Node _own10581 = Tree.AddNode("own10581", "Eitr Regeneration", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-606f, 3410f), (Stat.EitrRegenPct, 0.08f));
        _own10581.Extra = null;
        _own10581.Icon = "v2:eitr";
        _own10581.Category = "Eitr";
        _own10581.TopicTerms = new List<string>(new[] { "Eitr", "Эйтр", "Eitr regeneration", "Регенерация эйтра" });
        // Starts the second run of the six-node cycle begun at own10576: melee, Wind placeholder,
        // Meads, Armour Break, Bleeding, Eitr Regeneration. A third run follows and stops after
        // Meads at own10590.
        Node _own10582 = Tree.AddNode("own10582", "General Melee", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-3256f, -1180f), new List<Mod>{ new Mod(Stat.CritChance, 0.12f){ Form = Form.Inc, Overs = new Subject[] { Subject.Melee } } });
        _own10582.Extra = null;
        _own10582.Icon = "v2:melee";
        _own10582.Category = "Melee";
        _own10582.TopicTerms = new List<string>(new[] { "Melee", "Ближний бой", "melee", "in melee" });
        Node _own10583 = Tree.AddNode("own10583", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(2650f, -2230f));
        _own10583.Extra = null;
        _own10583.Icon = null;
        _own10583.Category = "";
        Node _own10584 = Tree.AddNode("own10584", "Meads", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(606f, 3410f), new List<Mod>{ new Mod(Stat.ShieldPct, 0.0625f){ Form = Form.Inc, Gates = new Gate[] { new Gate(Condition.MeadEffectActive) } } });
        _own10584.Extra = null;
        _own10584.Icon = "v2:mead";
        _own10584.Category = "Meads";
        _own10584.TopicTerms = new List<string>(new[] { "Meads", "Медовухи", "while affected by a mead", "под действием медовухи" });
        // Same mod as own10579; only the id and position differ. Its (-2730, -2370) is mirrored by
        // the empty Wind node own10589 at (2730, -2370).
        Node _own10585 = Tree.AddNode("own10585", "Armour Break", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2730f, -2370f), new List<Mod>{ new Mod(Stat.AilmentBuildPct, 0.16f){ Overs = new Subject[] { Subject.Corrosion } } });
        _own10585.Extra = null;
        _own10585.Icon = "v2:armour-break";
        _own10585.Category = "Armour Break";
        _own10585.TopicTerms = new List<string>(new[] { "Armour Break", "Разрушение брони", "armour break" });
        Node _own10586 = Tree.AddNode("own10586", "Bleeding", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(3417f, -1179f), new List<Mod>{ new Mod(Stat.CritChance, 0.12f){ Form = Form.Inc, Overs = new Subject[] { Subject.VsBleeding } } });
        _own10586.Extra = null;
        _own10586.Icon = "v2:bleed";
        _own10586.Category = "Bleeding";
        _own10586.TopicTerms = new List<string>(new[] { "Bleeding", "Кровотечение", "against bleeding enemies" });
        // Its (-687, 3549) is mirrored by Meads node own10590 at (687, 3549), the same pairing as
        // own10581 with own10584.
        Node _own10587 = Tree.AddNode("own10587", "Eitr Regeneration", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-687f, 3549f), (Stat.EitrRegenPct, 0.08f));
        _own10587.Extra = null;
        _own10587.Icon = "v2:eitr";
        _own10587.Category = "Eitr";
        _own10587.TopicTerms = new List<string>(new[] { "Eitr", "Эйтр", "Eitr regeneration", "Регенерация эйтра" });
        Node _own10588 = Tree.AddNode("own10588", "General Melee", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-3417f, -1179f), new List<Mod>{ new Mod(Stat.CritChance, 0.12f){ Form = Form.Inc, Overs = new Subject[] { Subject.Melee } } });
        _own10588.Extra = null;
        _own10588.Icon = "v2:melee";
        _own10588.Category = "Melee";
        _own10588.TopicTerms = new List<string>(new[] { "Melee", "Ближний бой", "melee", "in melee" });
        Node _own10589 = Tree.AddNode("own10589", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(2730f, -2370f));
        _own10589.Extra = null;
        _own10589.Icon = null;
        _own10589.Category = "";
        Node _own10590 = Tree.AddNode("own10590", "Meads", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(687f, 3549f), new List<Mod>{ new Mod(Stat.ShieldPct, 0.0625f){ Form = Form.Inc, Gates = new Gate[] { new Gate(Condition.MeadEffectActive) } } });
        _own10590.Extra = null;
        _own10590.Icon = "v2:mead";
        _own10590.Category = "Meads";
        _own10590.TopicTerms = new List<string>(new[] { "Meads", "Медовухи", "while affected by a mead", "под действием медовухи" });
        // Notable with two Overs subjects, Subject.Corrosion and Subject.VsBoss, and 0.4f, which
        // is 2.5 × the 0.16f of the small Armour Break nodes. TopicTerms adds "against bosses" to
        // match the extra subject.
        Node _own10591 = Tree.AddNode("own10591", "Crack in the King's Carapace", NodeSize.Notable, Branch.War, new UnityEngine.Vector2(-2640f, -2150f), new List<Mod>{ new Mod(Stat.AilmentBuildPct, 0.4f){ Overs = new Subject[] { Subject.Corrosion, Subject.VsBoss } } });
        _own10591.Extra = null;
        _own10591.Icon = "v2:armour-break";
        _own10591.Category = "Armour Break";
        _own10591.TopicTerms = new List<string>(new[] { "Armour Break", "Разрушение брони", "armour break", "against bosses" });
        // MasteryNotable and MasteryId go with the option list assigned below. The plan name in
        // the id, plan-armourbreak, also appears in the icon keys of o1767 and o1768, while o1769
        // to o1771 use newtry- keys.
        _own10591.MasteryNotable = true;
        _own10591.MasteryId = "cat:pov:plan-armourbreak";
        // Declared once and shared by the option-building blocks of own10591 and own10594. opts is
        // given a new List before each fill, and o only ever holds the option currently being
        // built.
        List<NodeOption> opts;
        NodeOption o;
        // Crack in the King's Carapace
        opts = new List<NodeOption>();
        {
            // Build-then-add form: o is filled by initializer and passed to opts.Add before its
            // next assignment. Reassigning o before that Add would drop this option. Its mod
            // applies Stat.Conversion with Form.Inc over three subjects at once: Subject.Blunt,
            // Subject.Slashing and Subject.VsArmourBroken.
            o = new NodeOption {
                Name = "\u0417\u0430\u0437\u0443\u0431\u0440\u0435\u043d\u043d\u044b\u0439 \u043f\u0440\u043e\u043b\u043e\u043c",
                Id = "o1767", Icon = "v2m:plan-armourbreak-m-3de72e1d",
                Broken = false,
                Extra = null,
                Mods = new List<Mod> {
                    new Mod(Stat.Conversion, 0.225f){ Form = Form.Inc, Overs = new Subject[] { Subject.Blunt, Subject.Slashing, Subject.VsArmourBroken } }
                },
            };
            opts.Add(o);
            // Added directly without going through o, with the same outcome in opts as the o form.
            // Its only mod is Stat.MasteryArmourbreak2 with value 1 and no Form, so the effect is
            // named by that stat alone rather than by Overs or Gates.
            opts.Add(new NodeOption {
                Name = "\u041e\u0431\u043b\u043e\u043c\u043a\u0438 \u0431\u0440\u043e\u043d\u0438",
                Id = "o1768", Icon = "v2m:plan-armourbreak-m-8a2b74a0",
                Broken = false,
                Extra = null,
                Mods = new List<Mod> {
                    new Mod(Stat.MasteryArmourbreak2, 1)
                },
            });
            // Option ids run o1767 to o1771 in the order they are added. This one applies
            // Form.Flat to Stat.CorrosionStun with value 1.
            opts.Add(new NodeOption {
                Name = "Bared to the Bone",
                Id = "o1769", Icon = "v2m:newtry-CorrosionStun",
                Broken = false,
                Extra = null,
                Mods = new List<Mod> {
                    new Mod(Stat.CorrosionStun, 1){ Form = Form.Flat }
                },
            });
            // Stat.AilmentSource takes value 1 with Subject.Slashing and Subject.Corrosion as
            // Overs and no Form.
            o = new NodeOption {
                Name = "\u0420\u0430\u0441\u0441\u0435\u043a\u0430\u044e\u0449\u0438\u0439 \u043f\u0440\u043e\u043b\u043e\u043c",
                Id = "o1770", Icon = "v2m:newtry-AilmentSource",
                Broken = false,
                Extra = null,
                Mods = new List<Mod> {
                    new Mod(Stat.AilmentSource, 1){ Overs = new Subject[] { Subject.Slashing, Subject.Corrosion } }
                },
            };
            opts.Add(o);
            // From = AffixSource.TargetImpaleStacks with Per = 1 ties this 0.25f Form.Inc on
            // Stat.AilmentBuildPct to that source in steps of one. The other options here have no
            // From.
            o = new NodeOption {
                Name = "\u0420\u0430\u0441\u043a\u043b\u0438\u043d\u0438\u0442\u044c \u0431\u0440\u043e\u043d\u044e",
                Id = "o1771", Icon = "v2m:newtry-WedgeTheArmour",
                Broken = false,
                Extra = null,
                Mods = new List<Mod> {
                    new Mod(Stat.AilmentBuildPct, 0.25f){ Form = Form.Inc, Overs = new Subject[] { Subject.Corrosion }, From = AffixSource.TargetImpaleStacks, Per = 1 }
                },
            };
            opts.Add(o);
        }
        // After this line opts is replaced with a new List at own10594 before anything else is
        // added, so the two mastery notables are given distinct list objects.
        _own10591.Options = opts;
        // Wind-branch notable with 0.3f, which is 2.5 × the 0.12f of the small Bleeding nodes, and
        // the same Subject.VsBleeding. It gets no options.
        Node _own10592 = Tree.AddNode("own10592", "Gaze Upon the Wound", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(3182f, -1211f), new List<Mod>{ new Mod(Stat.CritChance, 0.3f){ Form = Form.Inc, Overs = new Subject[] { Subject.VsBleeding } } });
        _own10592.Extra = null;
        _own10592.Icon = "v2:bleed";
        _own10592.Category = "Bleeding";
        _own10592.TopicTerms = new List<string>(new[] { "Bleeding", "Кровотечение", "against bleeding enemies" });
        // Two mods on Stat.EitrRegenPct. The first is 0.4f gated on Condition.Night, five times
        // the small nodes' 0.08f. The second is 0.2f narrowed to Subject.FromEquipped and
        // Subject.ItemArmour. TopicTerms is extended with terms for both.
        Node _own10593 = Tree.AddNode("own10593", "Whisper of Stars", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(-542f, 3361f), new List<Mod>{ new Mod(Stat.EitrRegenPct, 0.4f){ Gates = new Gate[] { new Gate(Condition.Night) } }, new Mod(Stat.EitrRegenPct, 0.2f){ Overs = new Subject[] { Subject.FromEquipped, Subject.ItemArmour } } });
        _own10593.Extra = null;
        _own10593.Icon = "v2:eitr";
        _own10593.Category = "Eitr";
        _own10593.TopicTerms = new List<string>(new[] { "Eitr", "Эйтр", "Eitr regeneration", "Регенерация эйтра", "Night", "Ночь", "at night", "From equipped armour", "От надетой брони" });
        // The first mod is 0.3f crit, 2.5 × the small melee nodes. The second scales 0.03f
        // Form.Inc Stat.DamagePct for melee from Stat.AttrMight via AffixSource.Stat with Per =
        // 30, keying the amount to that attribute in steps of 30. TopicTerms adds Strength terms
        // for this attribute-scaled mod.
        Node _own10594 = Tree.AddNode("own10594", "Amid the Fray", NodeSize.Notable, Branch.War, new UnityEngine.Vector2(-3182f, -1211f), new List<Mod>{ new Mod(Stat.CritChance, 0.3f){ Form = Form.Inc, Overs = new Subject[] { Subject.Melee } }, new Mod(Stat.DamagePct, 0.03f){ Form = Form.Inc, Overs = new Subject[] { Subject.Melee }, From = AffixSource.Stat, Source = Stat.AttrMight, Per = 30 } });
        _own10594.Extra = null;
        _own10594.Icon = "v2:melee";
        _own10594.Category = "Melee";
        _own10594.TopicTerms = new List<string>(new[] { "Melee", "Ближний бой", "melee", "in melee", "Strength", "Сила", "melee damage per strength", "урон ближнего боя за силу" });
        _own10594.MasteryNotable = true;
        _own10594.MasteryId = "cat:pov:plan-melee";
        // Starts a fresh list so this node's two options are collected apart from the five given
        // to own10591.
        opts = new List<NodeOption>();
        {
            // The only option in this method with a non-null Extra. The cooldown, perfect-dodge
            // and consumption rules are stated only in that text here, while the Mod itself
            // encodes Stat.ChargeNextAttack as Form.Flat 1 behind Gate.On(Trigger.Dodge).
            opts.Add(new NodeOption {
                Name = "Rolling Charge",
                Id = "o1921", Icon = "v2m:plan-melee-m-13b295d0",
                Broken = false,
                Extra = "Performing a dodge roll charges your next attack. Cooldown: 2 s; a perfect dodge ignores it and always charges the attack. The charge is consumed when that attack is performed, even if it misses; spells do not consume it.",
                Mods = new List<Mod> {
                    new Mod(Stat.ChargeNextAttack, 1){ Form = Form.Flat, Gates = new Gate[] { Gate.On(Trigger.Dodge) } }
                },
            });
            // Single Stat.MasteryMelee2 mod of 1 with no Form, the same shape as o1768's
            // Stat.MasteryArmourbreak2.
            opts.Add(new NodeOption {
                Name = "\u041e\u0442\u0436\u0430\u0442\u044c \u043f\u0440\u043e\u0441\u0442\u0440\u0430\u043d\u0441\u0442\u0432\u043e",
                Id = "o1922", Icon = "v2m:plan-melee-m-3d5efffb",
                Broken = false,
                Extra = null,
                Mods = new List<Mod> {
                    new Mod(Stat.MasteryMelee2, 1)
                },
            });
        }
        // The ids of these two options, o1921 and o1922, do not continue the o1767–o1771 run, so
        // option ids are not consecutive across nodes.
        _own10594.Options = opts;
        // Notable-size Wind placeholder with an empty name and no mods. Its (2640, -2150) mirrors
        // Crack in the King's Carapace at (-2640, -2150).
        Node _own10595 = Tree.AddNode("own10595", "", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(2640f, -2150f));
        _own10595.Extra = null;
        _own10595.Icon = null;
        _own10595.Category = "";
        // 0.15625f is 2.5 × the small Meads value 0.0625f, with the same MeadEffectActive gate.
        // Its (542, 3361) mirrors Whisper of Stars at (-542, 3361).
        Node _own10596 = Tree.AddNode("own10596", "Runic Brew", NodeSize.Notable, Branch.Eitr, new UnityEngine.Vector2(542f, 3361f), new List<Mod>{ new Mod(Stat.ShieldPct, 0.15625f){ Form = Form.Inc, Gates = new Gate[] { new Gate(Condition.MeadEffectActive) } } });
        _own10596.Extra = null;
        _own10596.Icon = "v2:mead";
        _own10596.Category = "Meads";
        _own10596.TopicTerms = new List<string>(new[] { "Meads", "Медовухи", "while affected by a mead", "под действием медовухи" });
        // Begins a new six-node cycle that repeats three times up to own10614: Knockback
        // Protection, Wind placeholder, Eitr placeholder, Carry Weight, Attribute, Shared Eitr
        // Regeneration. Each small knockback node gives 0.04f Form.Flat Stat.KnockbackTakenPct.
        Node _own10597 = Tree.AddNode("own10597", "Knockback Protection", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2930f, -2140f), new List<Mod>{ new Mod(Stat.KnockbackTakenPct, 0.04f){ Form = Form.Flat } });
        _own10597.Extra = null;
        _own10597.Icon = "v2:knockback-res";
        _own10597.Category = "Knockback Resistance";
        _own10597.TopicTerms = new List<string>(new[] { "Knockback Resistance", "Сопротивление отталкиванию" });
        // Its (3318, -1467) mirrors Carry Weight node own10600 at (-3318, -1467).
        Node _own10598 = Tree.AddNode("own10598", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(3318f, -1467f));
        _own10598.Extra = null;
        _own10598.Icon = null;
        _own10598.Category = "";
        // Eitr placeholder whose name repeats its id and whose Category is null rather than the
        // empty string used by the Wind placeholders. It sets no TopicTerms.
        Node _own10599 = Tree.AddNode("own10599", "own10599", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-388f, 3607f));
        _own10599.Extra = null;
        _own10599.Icon = null;
        _own10599.Category = null;
        // Tuple form with Stat.CarryWeightFlat 12f. The name says Carry Weight while Category and
        // TopicTerms use "Carry Capacity".
        Node _own10600 = Tree.AddNode("own10600", "Carry Weight", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-3318f, -1467f), (Stat.CarryWeightFlat, 12f));
        _own10600.Extra = null;
        _own10600.Icon = "v2:capacity";
        _own10600.Category = "Carry Capacity";
        _own10600.TopicTerms = new List<string>(new[] { "Carry Capacity", "Грузоподъёмность" });
        // Grants Stat.AttrFinesse 6f under the generic "Attributes" category, with an
        // attribute-dexterity icon key.
        Node _own10601 = Tree.AddNode("own10601", "Attribute", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(2929f, -2140f), (Stat.AttrFinesse, 6f));
        _own10601.Extra = null;
        _own10601.Icon = "v2:attribute-dexterity";
        _own10601.Category = "Attributes";
        _own10601.TopicTerms = new List<string>(new[] { "Attributes", "Атрибуты" });
        // Stat.LinkRegenTransferPct 0.02f Form.Flat over Subject.OfEitr. It is filed under "Ally
        // Links", not under the "Eitr" category used by the Eitr Regeneration nodes.
        Node _own10602 = Tree.AddNode("own10602", "Shared Eitr Regeneration", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(389f, 3607f), new List<Mod>{ new Mod(Stat.LinkRegenTransferPct, 0.02f){ Form = Form.Flat, Overs = new Subject[] { Subject.OfEitr } } });
        _own10602.Extra = null;
        _own10602.Icon = "v2:link";
        _own10602.Category = "Ally Links";
        // Of the three Shared Eitr Regeneration nodes, only own10602 sets Tags, with one escaped
        // string; own10608 and own10614 leave Tags unassigned.
        _own10602.Tags = new List<string>(new[] { "\u0421\u0432\u044f\u0437\u044c: \u0440\u0435\u0433\u0435\u043d\u0435\u0440\u0430\u0446\u0438\u044f \u044d\u0439\u0442\u0440\u0430" });
        _own10602.TopicTerms = new List<string>(new[] { "Ally Links", "Связи с союзниками", "eitr" });
        Node _own10603 = Tree.AddNode("own10603", "Knockback Protection", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2950f, -2050f), new List<Mod>{ new Mod(Stat.KnockbackTakenPct, 0.04f){ Form = Form.Flat } });
        _own10603.Extra = null;
        _own10603.Icon = "v2:knockback-res";
        _own10603.Category = "Knockback Resistance";
        _own10603.TopicTerms = new List<string>(new[] { "Knockback Resistance", "Сопротивление отталкиванию" });
        Node _own10604 = Tree.AddNode("own10604", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(3250f, -1530f));
        _own10604.Extra = null;
        _own10604.Icon = null;
        _own10604.Category = "";
        Node _own10605 = Tree.AddNode("own10605", "own10605", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-300f, 3580f));
        _own10605.Extra = null;
        _own10605.Icon = null;
        _own10605.Category = null;
        Node _own10606 = Tree.AddNode("own10606", "Carry Weight", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-3250f, -1530f), (Stat.CarryWeightFlat, 12f));
        _own10606.Extra = null;
        _own10606.Icon = "v2:capacity";
        _own10606.Category = "Carry Capacity";
        _own10606.TopicTerms = new List<string>(new[] { "Carry Capacity", "Грузоподъёмность" });
        Node _own10607 = Tree.AddNode("own10607", "Attribute", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(2950f, -2050f), (Stat.AttrFinesse, 6f));
        _own10607.Extra = null;
        _own10607.Icon = "v2:attribute-dexterity";
        _own10607.Category = "Attributes";
        _own10607.TopicTerms = new List<string>(new[] { "Attributes", "Атрибуты" });
        Node _own10608 = Tree.AddNode("own10608", "Shared Eitr Regeneration", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(300f, 3580f), new List<Mod>{ new Mod(Stat.LinkRegenTransferPct, 0.02f){ Form = Form.Flat, Overs = new Subject[] { Subject.OfEitr } } });
        _own10608.Extra = null;
        _own10608.Icon = "v2:link";
        _own10608.Category = "Ally Links";
        _own10608.TopicTerms = new List<string>(new[] { "Ally Links", "Связи с союзниками", "eitr" });
        Node _own10609 = Tree.AddNode("own10609", "Knockback Protection", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-2880f, -2000f), new List<Mod>{ new Mod(Stat.KnockbackTakenPct, 0.04f){ Form = Form.Flat } });
        _own10609.Extra = null;
        _own10609.Icon = "v2:knockback-res";
        _own10609.Category = "Knockback Resistance";
        _own10609.TopicTerms = new List<string>(new[] { "Knockback Resistance", "Сопротивление отталкиванию" });
        Node _own10610 = Tree.AddNode("own10610", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(3172f, -1494f));
        _own10610.Extra = null;
        _own10610.Icon = null;
        _own10610.Category = "";
        Node _own10611 = Tree.AddNode("own10611", "own10611", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(-292f, 3494f));
        _own10611.Extra = null;
        _own10611.Icon = null;
        _own10611.Category = null;
        Node _own10612 = Tree.AddNode("own10612", "Carry Weight", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-3172f, -1494f), (Stat.CarryWeightFlat, 12f));
        _own10612.Extra = null;
        _own10612.Icon = "v2:capacity";
        _own10612.Category = "Carry Capacity";
        _own10612.TopicTerms = new List<string>(new[] { "Carry Capacity", "Грузоподъёмность" });
        Node _own10613 = Tree.AddNode("own10613", "Attribute", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(2880f, -2000f), (Stat.AttrFinesse, 6f));
        _own10613.Extra = null;
        _own10613.Icon = "v2:attribute-dexterity";
        _own10613.Category = "Attributes";
        _own10613.TopicTerms = new List<string>(new[] { "Attributes", "Атрибуты" });
        Node _own10614 = Tree.AddNode("own10614", "Shared Eitr Regeneration", NodeSize.Small, Branch.Eitr, new UnityEngine.Vector2(292f, 3494f), new List<Mod>{ new Mod(Stat.LinkRegenTransferPct, 0.02f){ Form = Form.Flat, Overs = new Subject[] { Subject.OfEitr } } });
        _own10614.Extra = null;
        _own10614.Icon = "v2:link";
        _own10614.Category = "Ally Links";
        _own10614.TopicTerms = new List<string>(new[] { "Ally Links", "Связи с союзниками", "eitr" });
        // Gate.On(Trigger.Block, 3f) passes a second argument that Gate.On(Trigger.Dodge) in
        // Rolling Charge omits. The 0.2f Form.Flat is five times each small Knockback Protection
        // node's 0.04f, and TopicTerms adds "on block".
        Node _own10615 = Tree.AddNode("own10615", "Heels in the Earth", NodeSize.Notable, Branch.War, new UnityEngine.Vector2(-2870f, -2080f), new List<Mod>{ new Mod(Stat.KnockbackTakenPct, 0.2f){ Form = Form.Flat, Gates = new Gate[] { Gate.On(Trigger.Block, 3f) } } });
        _own10615.Extra = null;
        _own10615.Icon = "v2:knockback-res";
        _own10615.Category = "Knockback Resistance";
        _own10615.TopicTerms = new List<string>(new[] { "Knockback Resistance", "Сопротивление отталкиванию", "on block" });
        _own10615.MasteryNotable = true;
        _own10615.MasteryId = "cat:pov:plan-pushres";
        // Options is built inline with a collection initializer instead of through opts and o,
        // leaving the shared locals and own10594's list untouched. The two choices carry only
        // Stat.MasteryPushres1 or Stat.MasteryPushres2 with value 1, and their icon keys reuse the
        // plan-pushres name from MasteryId.
        _own10615.Options = new List<NodeOption>{ new NodeOption {
                Name = "Braced",
                Id = "o1835", Icon = "v2m:plan-pushres-m-ac90f087",
                Broken = false,
                Extra = null,
                Mods = new List<Mod> {
                    new Mod(Stat.MasteryPushres1, 1)
                },
            }, new NodeOption {
                Name = "Grounded Recoil",
                Id = "o1836", Icon = "v2m:plan-pushres-m-8c896c5c",
                Broken = false,
                Extra = null,
                Mods = new List<Mod> {
                    new Mod(Stat.MasteryPushres2, 1)
                },
            } };
    }
}
