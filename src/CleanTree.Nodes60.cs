/*
 * Adds forty passive-tree nodes, with ids running from own11882 to own11921, by calling
 * Tree.AddNode once per node. Each call passes an id, a display name, a size, a branch, a 2D
 * position and usually a modifier list. The node it returns then has its presentation fields set
 * directly: Extra, Icon, Category and TopicTerms, plus mastery data on a few notables. Small nodes
 * repeat in a fixed cycle of themes: polearms, food, an unnamed slot, sceptres, oils and bombs. A
 * notable for each theme follows, carrying the same stat and subjects at a larger value. The rest
 * are one-handed, accessory, throwing and rune-shield nodes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// The method is private by default and static, so only code inside the CleanTree partial class
    /// can call it. It takes no arguments and returns nothing; its whole effect is the set of nodes
    /// registered on Tree.
    /// </summary>
    static void Nodes60()
    {
        // The single Mod raises AilmentBuildPct by 0.16 in the Inc form. Its Overs array limits it
        // to the Polearms and Staggering subjects together. Every later polearm node, small or
        // notable, repeats these subjects.
        var polearms1 = Tree.AddNode("own11882", "Polearms", NodeSize.Small, Branch.Flesh,
            new Vector2(-2153f, 851f),
            new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Polearms, Subject.Staggering } } });
        // Setting Extra to null after creation overwrites any value AddNode may have stored. Every
        // node in this method does the same.
        polearms1.Extra = null;
        // Icons are plain keys with a "v2:" prefix. Each theme's notable reuses its small nodes'
        // key, so polearms1 and st both use "v2:weapon-polearms".
        polearms1.Icon = "v2:weapon-polearms";
        polearms1.Category = "Polearms";
        // Target-typed new() builds a fresh list for each node, so editing one node's TopicTerms
        // never changes another's, even where the contents match. The lists mix the English theme
        // name, its Russian form and lower-case phrases.
        polearms1.TopicTerms = new() { "Polearms", "Древковое оружие", "polearm", "with polearms", "stagger" };

        // Food nodes raise FoodPowerPct by 0.08 Inc for the OfStamina subject. They sit as mirror
        // pairs with the oil nodes: food1 at (-320, -2190) and oils1 at (320, -2190) differ only
        // in the sign of x.
        var food1 = Tree.AddNode("own11883", "Stamina from Food", NodeSize.Small, Branch.Toil,
            new Vector2(-320f, -2190f),
            new List<Mod> { new Mod(Stat.FoodPowerPct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.OfStamina } } });
        food1.Extra = null;
        food1.Icon = "v2:fed";
        food1.Category = "Food";
        food1.TopicTerms = new() { "Food", "Еда", "stamina" };

        var placeholder1 = Tree.AddNode("own11884", "own11884", NodeSize.Small, Branch.Toil,
            new Vector2(2057f, 818f));
        placeholder1.Extra = null;
        placeholder1.Icon = null;
        placeholder1.Category = null;

        // Sceptre nodes raise CritChance by 0.12 Inc for Scepters. Each one mirrors a bomb node in
        // x: sceptres1 at (-1737, 1372) and bombs1 at (1737, 1372). The Category here is
        // "Scepters", spelled differently from the display name "Sceptres".
        var sceptres1 = Tree.AddNode("own11885", "Sceptres", NodeSize.Small, Branch.Flesh,
            new Vector2(-1737f, 1372f),
            new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Scepters } } });
        sceptres1.Extra = null;
        sceptres1.Icon = "v2:weapon-sceptres";
        sceptres1.Category = "Scepters";
        sceptres1.TopicTerms = new() { "Scepters", "Скипетры", "scepter", "with scepters" };

        // No Form is set on this Mod, so the oil nodes take whatever default the Mod type gives.
        // This differs from the food, sceptre and polearm nodes, which set Form.Inc. Changing that
        // default would therefore change every oil node in this method.
        var oils1 = Tree.AddNode("own11886", "Weapon Oils", NodeSize.Small, Branch.Toil,
            new Vector2(320f, -2190f),
            new List<Mod> { new Mod(Stat.PotencyPct, 0.06f, false) { Overs = new[] { Subject.AppliedOil } } });
        oils1.Extra = null;
        oils1.Icon = "v2:oils";
        oils1.Category = "Weapon Oils";
        oils1.TopicTerms = new() { "Weapon Oils", "Оружейные масла", "applied oil" };

        // Bomb nodes use Form.Flat rather than Inc and add 0.05 to RefundChance. Overs holds two
        // subjects, ThrownAmmo and Throwing.
        var bombs1 = Tree.AddNode("own11887", "Bomb Conservation", NodeSize.Small, Branch.Steel,
            new Vector2(1737f, 1372f),
            new List<Mod> { new Mod(Stat.RefundChance, 0.05f, false) { Form = Form.Flat, Overs = new[] { Subject.ThrownAmmo, Subject.Throwing } } });
        bombs1.Extra = null;
        bombs1.Icon = "v2:bombs";
        bombs1.Category = "Bombs";
        bombs1.TopicTerms = new() { "Bombs", "Бомбы", "bomb throwing", "бросок бомбы", "chance to save bombs", "шанс не потратить бомбу" };

        // From here the six-node cycle repeats with the same mods and only a new id and position.
        // The cycle runs four full times, for ids own11882 through own11905, and then one more
        // polearm node. From this node on, each polearm position is the x-negation of the unnamed
        // node just before it: polearms2 at (-2057, 818) pairs with (2057, 818).
        var polearms2 = Tree.AddNode("own11888", "Polearms", NodeSize.Small, Branch.Flesh,
            new Vector2(-2057f, 818f),
            new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Polearms, Subject.Staggering } } });
        polearms2.Extra = null;
        polearms2.Icon = "v2:weapon-polearms";
        polearms2.Category = "Polearms";
        polearms2.TopicTerms = new() { "Polearms", "Древковое оружие", "polearm", "with polearms", "stagger" };

        var food2 = Tree.AddNode("own11889", "Stamina from Food", NodeSize.Small, Branch.Toil,
            new Vector2(-380f, -2140f),
            new List<Mod> { new Mod(Stat.FoodPowerPct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.OfStamina } } });
        food2.Extra = null;
        food2.Icon = "v2:fed";
        food2.Category = "Food";
        food2.TopicTerms = new() { "Food", "Еда", "stamina" };

        var placeholder2 = Tree.AddNode("own11890", "own11890", NodeSize.Small, Branch.Toil,
            new Vector2(2043f, 741f));
        placeholder2.Extra = null;
        placeholder2.Icon = null;
        placeholder2.Category = null;

        var sceptres2 = Tree.AddNode("own11891", "Sceptres", NodeSize.Small, Branch.Flesh,
            new Vector2(-1663f, 1399f),
            new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Scepters } } });
        sceptres2.Extra = null;
        sceptres2.Icon = "v2:weapon-sceptres";
        sceptres2.Category = "Scepters";
        sceptres2.TopicTerms = new() { "Scepters", "Скипетры", "scepter", "with scepters" };

        var oils2 = Tree.AddNode("own11892", "Weapon Oils", NodeSize.Small, Branch.Toil,
            new Vector2(380f, -2140f),
            new List<Mod> { new Mod(Stat.PotencyPct, 0.06f, false) { Overs = new[] { Subject.AppliedOil } } });
        oils2.Extra = null;
        oils2.Icon = "v2:oils";
        oils2.Category = "Weapon Oils";
        oils2.TopicTerms = new() { "Weapon Oils", "Оружейные масла", "applied oil" };

        var bombs2 = Tree.AddNode("own11893", "Bomb Conservation", NodeSize.Small, Branch.Steel,
            new Vector2(1663f, 1399f),
            new List<Mod> { new Mod(Stat.RefundChance, 0.05f, false) { Form = Form.Flat, Overs = new[] { Subject.ThrownAmmo, Subject.Throwing } } });
        bombs2.Extra = null;
        bombs2.Icon = "v2:bombs";
        bombs2.Category = "Bombs";
        bombs2.TopicTerms = new() { "Bombs", "Бомбы", "bomb throwing", "бросок бомбы", "chance to save bombs", "шанс не потратить бомбу" };

        // Same polearm definition as the first two. Its position (-2043, 741) negates the
        // preceding unnamed node's (2043, 741).
        var polearms3 = Tree.AddNode("own11894", "Polearms", NodeSize.Small, Branch.Flesh,
            new Vector2(-2043f, 741f),
            new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Polearms, Subject.Staggering } } });
        polearms3.Extra = null;
        polearms3.Icon = "v2:weapon-polearms";
        polearms3.Category = "Polearms";
        polearms3.TopicTerms = new() { "Polearms", "Древковое оружие", "polearm", "with polearms", "stagger" };

        var food3 = Tree.AddNode("own11895", "Stamina from Food", NodeSize.Small, Branch.Toil,
            new Vector2(-460f, -2150f),
            new List<Mod> { new Mod(Stat.FoodPowerPct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.OfStamina } } });
        food3.Extra = null;
        food3.Icon = "v2:fed";
        food3.Category = "Food";
        food3.TopicTerms = new() { "Food", "Еда", "stamina" };

        var placeholder3 = Tree.AddNode("own11896", "own11896", NodeSize.Small, Branch.Toil,
            new Vector2(2092f, 677f));
        placeholder3.Extra = null;
        placeholder3.Icon = null;
        placeholder3.Category = null;

        var sceptres3 = Tree.AddNode("own11897", "Sceptres", NodeSize.Small, Branch.Flesh,
            new Vector2(-1632f, 1473f),
            new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Scepters } } });
        sceptres3.Extra = null;
        sceptres3.Icon = "v2:weapon-sceptres";
        sceptres3.Category = "Scepters";
        sceptres3.TopicTerms = new() { "Scepters", "Скипетры", "scepter", "with scepters" };

        var oils3 = Tree.AddNode("own11898", "Weapon Oils", NodeSize.Small, Branch.Toil,
            new Vector2(460f, -2150f),
            new List<Mod> { new Mod(Stat.PotencyPct, 0.06f, false) { Overs = new[] { Subject.AppliedOil } } });
        oils3.Extra = null;
        oils3.Icon = "v2:oils";
        oils3.Category = "Weapon Oils";
        oils3.TopicTerms = new() { "Weapon Oils", "Оружейные масла", "applied oil" };

        var bombs3 = Tree.AddNode("own11899", "Bomb Conservation", NodeSize.Small, Branch.Steel,
            new Vector2(1632f, 1473f),
            new List<Mod> { new Mod(Stat.RefundChance, 0.05f, false) { Form = Form.Flat, Overs = new[] { Subject.ThrownAmmo, Subject.Throwing } } });
        bombs3.Extra = null;
        bombs3.Icon = "v2:bombs";
        bombs3.Category = "Bombs";
        bombs3.TopicTerms = new() { "Bombs", "Бомбы", "bomb throwing", "бросок бомбы", "chance to save bombs", "шанс не потратить бомбу" };

        var polearms4 = Tree.AddNode("own11900", "Polearms", NodeSize.Small, Branch.Flesh,
            new Vector2(-2092f, 677f),
            new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Polearms, Subject.Staggering } } });
        polearms4.Extra = null;
        polearms4.Icon = "v2:weapon-polearms";
        polearms4.Category = "Polearms";
        polearms4.TopicTerms = new() { "Polearms", "Древковое оружие", "polearm", "with polearms", "stagger" };

        var food4 = Tree.AddNode("own11901", "Stamina from Food", NodeSize.Small, Branch.Toil,
            new Vector2(-480f, -2220f),
            new List<Mod> { new Mod(Stat.FoodPowerPct, 0.08f, false) { Form = Form.Inc, Overs = new[] { Subject.OfStamina } } });
        food4.Extra = null;
        food4.Icon = "v2:fed";
        food4.Category = "Food";
        food4.TopicTerms = new() { "Food", "Еда", "stamina" };

        var placeholder4 = Tree.AddNode("own11902", "own11902", NodeSize.Small, Branch.Toil,
            new Vector2(2163f, 694f));
        placeholder4.Extra = null;
        placeholder4.Icon = null;
        placeholder4.Category = null;

        var sceptres4 = Tree.AddNode("own11903", "Sceptres", NodeSize.Small, Branch.Flesh,
            new Vector2(-1683f, 1526f),
            new List<Mod> { new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Scepters } } });
        sceptres4.Extra = null;
        sceptres4.Icon = "v2:weapon-sceptres";
        sceptres4.Category = "Scepters";
        sceptres4.TopicTerms = new() { "Scepters", "Скипетры", "scepter", "with scepters" };

        var oils4 = Tree.AddNode("own11904", "Weapon Oils", NodeSize.Small, Branch.Toil,
            new Vector2(480f, -2220f),
            new List<Mod> { new Mod(Stat.PotencyPct, 0.06f, false) { Overs = new[] { Subject.AppliedOil } } });
        oils4.Extra = null;
        oils4.Icon = "v2:oils";
        oils4.Category = "Weapon Oils";
        oils4.TopicTerms = new() { "Weapon Oils", "Оружейные масла", "applied oil" };

        var bombs4 = Tree.AddNode("own11905", "Bomb Conservation", NodeSize.Small, Branch.Steel,
            new Vector2(1683f, 1526f),
            new List<Mod> { new Mod(Stat.RefundChance, 0.05f, false) { Form = Form.Flat, Overs = new[] { Subject.ThrownAmmo, Subject.Throwing } } });
        bombs4.Extra = null;
        bombs4.Icon = "v2:bombs";
        bombs4.Category = "Bombs";
        bombs4.TopicTerms = new() { "Bombs", "Бомбы", "bomb throwing", "бросок бомбы", "chance to save bombs", "шанс не потратить бомбу" };

        // Last small node of the cycle. Its position (-2163, 694) negates the unnamed node at
        // (2163, 694).
        var polearms5 = Tree.AddNode("own11906", "Polearms", NodeSize.Small, Branch.Flesh,
            new Vector2(-2163f, 694f),
            new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.16f, false) { Form = Form.Inc, Overs = new[] { Subject.Polearms, Subject.Staggering } } });
        polearms5.Extra = null;
        polearms5.Icon = "v2:weapon-polearms";
        polearms5.Category = "Polearms";
        polearms5.TopicTerms = new() { "Polearms", "Древковое оружие", "polearm", "with polearms", "stagger" };

        // Each theme's notable carries its small nodes' stat and subjects at 2.5 times the value.
        // Here 0.2 = 2.5 × 0.08 FoodPowerPct. The notable sits at (-420, -2260), mirroring the oil
        // notable at (420, -2260).
        var sustain = Tree.AddNode("own11907", "Hearty Reserves", NodeSize.Notable, Branch.Toil,
            new Vector2(-420f, -2260f),
            new List<Mod> { new Mod(Stat.FoodPowerPct, 0.2f, false) { Form = Form.Inc, Overs = new[] { Subject.OfStamina } } });
        sustain.Extra = null;
        sustain.Icon = "v2:fed";
        sustain.Category = "Food";
        sustain.TopicTerms = new() { "Food", "Еда", "stamina" };
        // Three nodes in this method set MasteryNotable: this one, the unnamed notable and the
        // bomb notable. Only this one also gets a MasteryId and Options.
        sustain.MasteryNotable = true;
        sustain.MasteryId = "cat:pov:plan-fed";
        // The two options each hold one Mod at value 1f, on different stats: FoodNoDecay and
        // MasteryFed2. Each option has its own id and icon key, and Broken is set to false on
        // both.
        sustain.Options = new()
        {
            new NodeOption { Name = "Undying Meal", Id = "o1653", Icon = "v2m:plan-fed-m-6f449c12", Broken = false, Extra = null, Mods = new() { new Mod(Stat.FoodNoDecay, 1f, false) } },
            new NodeOption { Name = "Иная пища", Id = "o1654", Icon = "v2m:plan-fed-m-0758cc10", Broken = false, Extra = null, Mods = new() { new Mod(Stat.MasteryFed2, 1f, false) } },
        };

        var placeholder5 = Tree.AddNode("own11908", "own11908", NodeSize.Notable, Branch.Toil,
            new Vector2(2167f, 766f));
        placeholder5.Extra = null;
        placeholder5.Icon = null;
        placeholder5.Category = null;
        placeholder5.MasteryNotable = true;

        // 0.3 = 2.5 × 0.12 CritChance for Scepters. This is the only node in the method that fills
        // Tags as well as TopicTerms. Its position (-1747, 1494) mirrors the bomb notable at
        // (1747, 1494).
        var lawgiver = Tree.AddNode("own11909", "Lawgiver's Gaze", NodeSize.Notable, Branch.Flesh,
            new Vector2(-1747f, 1494f),
            new List<Mod> { new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc, Overs = new[] { Subject.Scepters } } });
        lawgiver.Extra = null;
        lawgiver.Icon = "v2:weapon-sceptres";
        lawgiver.Category = "Scepters";
        lawgiver.Tags = new() { "Скипетры", "Scepters", "Шанс крита" };
        lawgiver.TopicTerms = new() { "Scepters", "Скипетры", "scepter", "with scepters" };

        // The oil notable keeps the small oil nodes' pattern, with no Form set and AppliedOil as
        // the subject. Its value is 0.15 = 2.5 × 0.06.
        var shield = Tree.AddNode("own11910", "Oiled Steel", NodeSize.Notable, Branch.Toil,
            new Vector2(420f, -2260f),
            new List<Mod> { new Mod(Stat.PotencyPct, 0.15f, false) { Overs = new[] { Subject.AppliedOil } } });
        shield.Extra = null;
        shield.Icon = "v2:oils";
        shield.Category = "Weapon Oils";
        shield.TopicTerms = new() { "Weapon Oils", "Оружейные масла", "applied oil" };

        // 0.125 = 2.5 × 0.05, in the same Flat form and with the same two subjects as the small
        // bomb nodes. MasteryNotable is set here, but no MasteryId or Options are given.
        var acc = Tree.AddNode("own11911", "Spare Fuse", NodeSize.Notable, Branch.Steel,
            new Vector2(1747f, 1494f),
            new List<Mod> { new Mod(Stat.RefundChance, 0.125f, false) { Form = Form.Flat, Overs = new[] { Subject.ThrownAmmo, Subject.Throwing } } });
        acc.Extra = null;
        acc.Icon = "v2:bombs";
        acc.Category = "Bombs";
        acc.TopicTerms = new() { "Bombs", "Бомбы", "bomb throwing", "бросок бомбы", "chance to save bombs", "шанс не потратить бомбу" };
        acc.MasteryNotable = true;

        // 0.4 = 2.5 × 0.16 AilmentBuildPct for polearms and stagger. Its position (-2167, 766)
        // negates the unnamed notable's (2167, 766).
        var st = Tree.AddNode("own11912", "Ragged Sweep", NodeSize.Notable, Branch.Flesh,
            new Vector2(-2167f, 766f),
            new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.4f, false) { Form = Form.Inc, Overs = new[] { Subject.Polearms, Subject.Staggering } } });
        st.Extra = null;
        st.Icon = "v2:weapon-polearms";
        st.Category = "Polearms";
        st.TopicTerms = new() { "Polearms", "Древковое оружие", "polearm", "with polearms", "stagger" };

        // One-handed nodes add 0.02 AttackSpeedPct for the OneHanded subject and, like the oil
        // nodes, leave Form unset. This one sits at (-1320, -3410), and the unnamed node at (1320,
        // -3410) negates that x.
        var api = Tree.AddNode("own11913", "One-Handed Weapons", NodeSize.Small, Branch.Toil,
            new Vector2(-1320f, -3410f),
            new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.02f, false) { Overs = new[] { Subject.OneHanded } } });
        api.Extra = null;
        api.Icon = "v2:onehanded";
        api.Category = "One-Handed Weapons";
        api.TopicTerms = new() { "One-Handed Weapons", "Одноручное оружие", "one-handed", "with one-handed weapons" };

        var placeholder6 = Tree.AddNode("own11914", "own11914", NodeSize.Small, Branch.Toil,
            new Vector2(3613f, 562f));
        placeholder6.Extra = null;
        placeholder6.Icon = null;
        placeholder6.Category = null;

        // Two Mods share EquipmentAffixEffectPct at 0.06 and differ only in their second subject.
        // One targets defensive affixes and the other resource affixes, both on accessories. Both
        // entries are needed: dropping one would leave that affix group without the bonus.
        var accessories1 = Tree.AddNode("own11915", "Defensive Accessories", NodeSize.Small, Branch.Flesh,
            new Vector2(-2293f, 2848f),
            new List<Mod>
            {
                new Mod(Stat.EquipmentAffixEffectPct, 0.06f, false) { Overs = new[] { Subject.ItemAccessory, Subject.EquipmentDefensiveAffixes } },
                new Mod(Stat.EquipmentAffixEffectPct, 0.06f, false) { Overs = new[] { Subject.ItemAccessory, Subject.EquipmentResourceAffixes } },
            });
        accessories1.Extra = null;
        accessories1.Icon = "v2:utility-equipment";
        accessories1.Category = "Equipment and Accessories";
        accessories1.TopicTerms = new() { "Equipment and Accessories", "Экипировка и аксессуары", "accessory", "аксессуар", "for defensive affixes", "for resource and recovery affixes" };

        var pint = Tree.AddNode("own11916", "", NodeSize.Small, Branch.Flesh,
            new Vector2(1320f, -3410f));
        pint.Extra = null;
        pint.Icon = null;
        pint.Category = "";

        // Throwing nodes add 0.06 DamagePct for the Throwing subject. The position (2293, 2848)
        // negates accessories1's x at the same y.
        var pit = Tree.AddNode("own11917", "Throwing Weapons", NodeSize.Small, Branch.Steel,
            new Vector2(2293f, 2848f),
            new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.Throwing } } });
        pit.Extra = null;
        pit.Icon = "v2:throwing";
        pit.Category = "Throwing Weapons";
        pit.TopicTerms = new() { "Throwing Weapons", "Метательное оружие", "throwing", "when throwing" };

        // This call uses a different AddNode overload that takes an array of (Stat, float) tuples
        // rather than a List<Mod>. It gives 8 ShieldFlat without setting Form or Overs. Its
        // position (-3613, 562) negates an unnamed node's x at the same y.
        var runeShield = Tree.AddNode("own11918", "Rune Shield", NodeSize.Small, Branch.Steel,
            new Vector2(-3613f, 562f),
            new[] { (Stat.ShieldFlat, 8f) });
        runeShield.Extra = null;
        runeShield.Icon = "v2:rune-shield";
        runeShield.Category = "Rune Shield";
        runeShield.TopicTerms = new() { "Rune Shield", "Рунный щит" };

        // Same mod as the first one-handed node, 0.02 AttackSpeedPct; only the id and position
        // (-950, -2510) differ.
        var oneHanded2 = Tree.AddNode("own11919", "One-Handed Weapons", NodeSize.Small, Branch.Toil,
            new Vector2(-950f, -2510f),
            new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.02f, false) { Overs = new[] { Subject.OneHanded } } });
        oneHanded2.Extra = null;
        oneHanded2.Icon = "v2:onehanded";
        oneHanded2.Category = "One-Handed Weapons";
        oneHanded2.TopicTerms = new() { "One-Handed Weapons", "Одноручное оружие", "one-handed", "with one-handed weapons" };

        var placeholder7 = Tree.AddNode("own11920", "own11920", NodeSize.Small, Branch.Toil,
            new Vector2(2649f, 432f));
        placeholder7.Extra = null;
        placeholder7.Icon = null;
        placeholder7.Category = null;

        // Repeats accessories1's pair of mods and its Icon, Category and TopicTerms exactly. Only
        // the id and position (-1699, 2078) change.
        var app = Tree.AddNode("own11921", "Defensive Accessories", NodeSize.Small, Branch.Flesh,
            new Vector2(-1699f, 2078f),
            new List<Mod>
            {
                new Mod(Stat.EquipmentAffixEffectPct, 0.06f, false) { Overs = new[] { Subject.ItemAccessory, Subject.EquipmentDefensiveAffixes } },
                new Mod(Stat.EquipmentAffixEffectPct, 0.06f, false) { Overs = new[] { Subject.ItemAccessory, Subject.EquipmentResourceAffixes } },
            });
        app.Extra = null;
        app.Icon = "v2:utility-equipment";
        app.Category = "Equipment and Accessories";
        app.TopicTerms = new() { "Equipment and Accessories", "Экипировка и аксессуары", "accessory", "аксессуар", "for defensive affixes", "for resource and recovery affixes" };
    }
}
