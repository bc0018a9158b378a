/*
 * Registers one batch of passive-tree nodes, ids own12322 through own12361, by calling
 * Tree.AddNode once per node and then setting display fields on each returned node. Each call
 * supplies an id, a display name, a size, a branch, a 2D position and, for most nodes, a stat
 * payload. The returned object is kept in a local only long enough to set Extra, Icon, Category,
 * TopicTerms and, for a few nodes, Tags or MasteryNotable. No links between nodes are made here
 * and nothing is returned, so the method's only effect is what AddNode records in Tree.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// Private and static, so only members of the partial CleanTree class can call it, and it needs
    /// Tree to be usable before it runs. Nodes are added in ascending id order, mostly in runs of
    /// six that repeat one category sequence: a node named by its id, Health and Armour, Axes,
    /// Knives, Eitr and Rune Shield, and Throwing Weapons. A second call would pass the same forty
    /// ids to AddNode again, and what happens then is decided by AddNode, not here.
    /// </summary>
    static void Nodes71() {
        // This node and the others whose display name repeats their id (own12328, own12334,
        // own12340, own12346) get no stat payload, and their Icon and Category are set to null.
        // They sit on the right at x from 3546 to 3670, each mirrored across the vertical axis by
        // an Eitr and Rune Shield node with the same y, e.g. (3546, 119) and (-3546, 119).
        var n12322 = Tree.AddNode("own12322", "own12322", NodeSize.Small, Branch.Toil,
            new Vector2(3546f, 119f));
        // Extra is set to null on every node in this method, replacing whatever AddNode stored
        // there.
        n12322.Extra = null;
        n12322.Icon = null;
        n12322.Category = null;
        // In this method every node built with the tuple-array overload carries one stat with no
        // Form, Overs or Gates, while every node that needs any of those goes through the
        // List<Mod> overload. This node sits at (-1876, 3011), the mirror of the Knives node at
        // (1876, 3011).
        var n12323 = Tree.AddNode("own12323", "Recovery Through Defence", NodeSize.Small, Branch.Steel,
            new Vector2(-1876f, 3011f),
            new (Stat, float)[] { (Stat.HealthRegenPct, 0.06f) });
        n12323.Extra = null;
        n12323.Icon = "v2:composite-health-armour";
        n12323.Category = "Health and Armour";
        // TopicTerms pairs an English and a Russian label, and for some categories also holds
        // lowercase phrases such as "axe" or "with axes". Each node gets a new list, so editing
        // one node's terms does not change another's.
        n12323.TopicTerms = new List<string> { "Health and Armour", "Здоровье и броня" };
        // Axes mods are scoped with Overs = Subject.Axes. The small Axes nodes alternate by run:
        // CritChance 0.12 in n12324 and n12330, then AttackSpeedPct 0.02 in n12342 and n12348.
        var n12324 = Tree.AddNode("own12324", "Axes", NodeSize.Small, Branch.Toil,
            new Vector2(1670f, -3130f),
            new List<Mod> {
            new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Axes } },
        });
        n12324.Extra = null;
        n12324.Icon = "v2:weapon-axes";
        n12324.Category = "Axes";
        n12324.TopicTerms = new List<string> { "Axes", "Топоры", "axe", "with axes" };
        // The branch is passed per node and is not derived from position or category: this Knives
        // node is on Ire while its mirror across the vertical axis is on Steel. Small Knives nodes
        // give DamagePct 0.08 in the first two runs and CritChance 0.12 in the last two.
        var n12325 = Tree.AddNode("own12325", "Knives", NodeSize.Small, Branch.Ire,
            new Vector2(1876f, 3011f),
            new List<Mod> {
            new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Knives } },
        });
        n12325.Extra = null;
        n12325.Icon = "v2:weapon-knives";
        n12325.Category = "Knives";
        n12325.TopicTerms = new List<string> { "Knives", "Ножи", "knife", "with knives" };
        // Small Eitr and Rune Shield nodes give EitrRegenPct 0.08 in the first two runs and
        // MaxEitrFlat 5 in the last two, the only whole-number value in this method.
        var n12326 = Tree.AddNode("own12326", "Eitr and Rune Shield", NodeSize.Small, Branch.Steel,
            new Vector2(-3546f, 119f),
            new (Stat, float)[] { (Stat.EitrRegenPct, 0.08f) });
        n12326.Extra = null;
        n12326.Icon = "v2:composite-eitr-rune";
        n12326.Category = "Eitr and Rune Shield";
        n12326.TopicTerms = new List<string> { "Eitr and Rune Shield", "Эйтр и рунный щит" };
        // Throwing mods leave Form unset, so they keep whatever Form the Mod constructor gives,
        // unlike the Axes and Knives mods, which set Form.Inc. The small nodes give AttackSpeedPct
        // 0.02 in the first two runs and DamagePct 0.06 in the last two.
        var n12327 = Tree.AddNode("own12327", "Throwing Weapons", NodeSize.Small, Branch.Toil,
            new Vector2(-1676f, -3227f),
            new List<Mod> {
            new Mod(Stat.AttackSpeedPct, 0.02f, false) { Overs = new Subject[] { Subject.Throwing } },
        });
        n12327.Extra = null;
        n12327.Icon = "v2:throwing";
        n12327.Category = "Throwing Weapons";
        n12327.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие", "throwing", "when throwing" };
        var n12328 = Tree.AddNode("own12328", "own12328", NodeSize.Small, Branch.Toil,
            new Vector2(3596f, 171f));
        n12328.Extra = null;
        n12328.Icon = null;
        n12328.Category = null;
        var n12329 = Tree.AddNode("own12329", "Recovery Through Defence", NodeSize.Small, Branch.Steel,
            new Vector2(-1946f, 3029f),
            new (Stat, float)[] { (Stat.HealthRegenPct, 0.06f) });
        n12329.Extra = null;
        n12329.Icon = "v2:composite-health-armour";
        n12329.Category = "Health and Armour";
        n12329.TopicTerms = new List<string> { "Health and Armour", "Здоровье и броня" };
        var n12330 = Tree.AddNode("own12330", "Axes", NodeSize.Small, Branch.Toil,
            new Vector2(1650f, -3200f),
            new List<Mod> {
            new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Axes } },
        });
        n12330.Extra = null;
        n12330.Icon = "v2:weapon-axes";
        n12330.Category = "Axes";
        n12330.TopicTerms = new List<string> { "Axes", "Топоры", "axe", "with axes" };
        var n12331 = Tree.AddNode("own12331", "Knives", NodeSize.Small, Branch.Ire,
            new Vector2(1946f, 3029f),
            new List<Mod> {
            new Mod(Stat.DamagePct, 0.08f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Knives } },
        });
        n12331.Extra = null;
        n12331.Icon = "v2:weapon-knives";
        n12331.Category = "Knives";
        n12331.TopicTerms = new List<string> { "Knives", "Ножи", "knife", "with knives" };
        var n12332 = Tree.AddNode("own12332", "Eitr and Rune Shield", NodeSize.Small, Branch.Steel,
            new Vector2(-3596f, 171f),
            new (Stat, float)[] { (Stat.EitrRegenPct, 0.08f) });
        n12332.Extra = null;
        n12332.Icon = "v2:composite-eitr-rune";
        n12332.Category = "Eitr and Rune Shield";
        n12332.TopicTerms = new List<string> { "Eitr and Rune Shield", "Эйтр и рунный щит" };
        // Medium and notable nodes here carry 2.5 times the matching small value: attack speed
        // 0.05 against 0.02 on the small Throwing nodes. The second mod gives CostPct a negative
        // value, -0.075, under Form.Inc. This node at (-1705, -3253) mirrors Jarl's Axe at (1705,
        // -3253) exactly.
        var n12333 = Tree.AddNode("own12333", "Thrower's Hand", NodeSize.Medium, Branch.Toil,
            new Vector2(-1705f, -3253f),
            new List<Mod> {
            new Mod(Stat.AttackSpeedPct, 0.05f, false) { Overs = new Subject[] { Subject.Throwing } },
            new Mod(Stat.CostPct, -0.075f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Throwing } },
        });
        n12333.Extra = null;
        n12333.Icon = "v2:throwing";
        n12333.Category = "Throwing Weapons";
        n12333.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие", "throwing", "when throwing" };
        // Notable size with no stat payload and null Icon and Category.
        var n12334 = Tree.AddNode("own12334", "own12334", NodeSize.Notable, Branch.Toil,
            new Vector2(3670f, 150f));
        n12334.Extra = null;
        n12334.Icon = null;
        n12334.Category = null;
        // Only this node in the method sets MasteryNotable; every other node keeps whatever value
        // AddNode gives.
        n12334.MasteryNotable = true;
        // HealthRegenPct 0.15 is 2.5 times the 0.06 on the small Recovery Through Defence nodes in
        // the same group.
        var n12335 = Tree.AddNode("own12335", "Vein Beneath Iron", NodeSize.Notable, Branch.Steel,
            new Vector2(-1965f, 3103f),
            new (Stat, float)[] { (Stat.HealthRegenPct, 0.15f) });
        n12335.Extra = null;
        n12335.Icon = "v2:composite-health-armour";
        n12335.Category = "Health and Armour";
        n12335.TopicTerms = new List<string> { "Health and Armour", "Здоровье и броня" };
        // CritChance 0.3 is 2.5 times the 0.12 on the small Axes nodes. The CritDamagePct mod is
        // the only one in this method built with Form.Flat; every other mod either sets Form.Inc
        // or leaves Form unset.
        var n12336 = Tree.AddNode("own12336", "Jarl's Axe", NodeSize.Medium, Branch.Toil,
            new Vector2(1705f, -3253f),
            new List<Mod> {
            new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Axes } },
            new Mod(Stat.CritDamagePct, 0.2f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Axes } },
        });
        n12336.Extra = null;
        n12336.Icon = "v2:weapon-axes";
        n12336.Category = "Axes";
        n12336.TopicTerms = new List<string> { "Axes", "Топоры", "axe", "with axes" };
        // DamagePct 0.2 is 2.5 times the 0.08 on the small Knives nodes, and like Thrower's Hand
        // it adds a negative CostPct, here -0.1, scoped to Knives.
        var n12337 = Tree.AddNode("own12337", "Traveller's Blade", NodeSize.Medium, Branch.Ire,
            new Vector2(1965f, 3103f),
            new List<Mod> {
            new Mod(Stat.DamagePct, 0.2f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Knives } },
            new Mod(Stat.CostPct, -0.1f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Knives } },
        });
        n12337.Extra = null;
        n12337.Icon = "v2:weapon-knives";
        n12337.Category = "Knives";
        n12337.TopicTerms = new List<string> { "Knives", "Ножи", "knife", "with knives" };
        // EitrRegenPct 0.2 is 2.5 times the 0.08 on the small Eitr and Rune Shield nodes, and the
        // position (-3670, 150) mirrors the notable own12334 at (3670, 150).
        var n12338 = Tree.AddNode("own12338", "Flow of Runes", NodeSize.Notable, Branch.Steel,
            new Vector2(-3670f, 150f),
            new (Stat, float)[] { (Stat.EitrRegenPct, 0.2f) });
        n12338.Extra = null;
        n12338.Icon = "v2:composite-eitr-rune";
        n12338.Category = "Eitr and Rune Shield";
        n12338.TopicTerms = new List<string> { "Eitr and Rune Shield", "Эйтр и рунный щит" };
        // Same Throwing Weapons category as the earlier small nodes, but this run switches the
        // stat from AttackSpeedPct to DamagePct 0.06.
        var n12339 = Tree.AddNode("own12339", "Throwing Weapons", NodeSize.Small, Branch.Toil,
            new Vector2(-1735f, -3123f),
            new List<Mod> {
            new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.Throwing } },
        });
        n12339.Extra = null;
        n12339.Icon = "v2:throwing";
        n12339.Category = "Throwing Weapons";
        n12339.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие", "throwing", "when throwing" };
        var n12340 = Tree.AddNode("own12340", "own12340", NodeSize.Small, Branch.Toil,
            new Vector2(3599f, 46f));
        n12340.Extra = null;
        n12340.Icon = null;
        n12340.Category = null;
        // The Restore mod is built with a single Gate from Gate.On(Trigger.WasHit), Overs =
        // Subject.OfHealth, From = AffixSource.PreventedPhysicalDamage and Per = 1f, with value
        // 0.01. The Food nodes below build their gate with new Gate(Condition.Fed), the condition
        // form, rather than the trigger form used here.
        var n12341 = Tree.AddNode("own12341", "Recovery Through Defence", NodeSize.Small, Branch.Steel,
            new Vector2(-1839f, 3094f),
            new List<Mod> {
            new Mod(Stat.Restore, 0.01f, false) { Gates = new [] { Gate.On(Trigger.WasHit) }, Overs = new Subject[] { Subject.OfHealth }, From = AffixSource.PreventedPhysicalDamage, Per = 1f },
        });
        n12341.Extra = null;
        n12341.Icon = "v2:composite-health-armour";
        n12341.Category = "Health and Armour";
        // The extra phrases match parts of the mod: "health" for OfHealth, "physical damage
        // prevented by defence" for the From source and "when hit" for the WasHit gate, each also
        // given in Russian where shown.
        n12341.TopicTerms = new List<string> { "Health and Armour", "Здоровье и броня", "health", "physical damage prevented by defence", "физический урон, предотвращённый защитой", "when hit" };
        var n12342 = Tree.AddNode("own12342", "Axes", NodeSize.Small, Branch.Toil,
            new Vector2(1760f, -3140f),
            new List<Mod> {
            new Mod(Stat.AttackSpeedPct, 0.02f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Axes } },
        });
        n12342.Extra = null;
        n12342.Icon = "v2:weapon-axes";
        n12342.Category = "Axes";
        n12342.TopicTerms = new List<string> { "Axes", "Топоры", "axe", "with axes" };
        var n12343 = Tree.AddNode("own12343", "Knives", NodeSize.Small, Branch.Ire,
            new Vector2(1839f, 3094f),
            new List<Mod> {
            new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Knives } },
        });
        n12343.Extra = null;
        n12343.Icon = "v2:weapon-knives";
        n12343.Category = "Knives";
        n12343.TopicTerms = new List<string> { "Knives", "Ножи", "knife", "with knives" };
        // A tuple payload of (MaxEitrFlat, 5f) replaces the regeneration stat used by the Eitr
        // nodes in the first two runs.
        var n12344 = Tree.AddNode("own12344", "Eitr and Rune Shield", NodeSize.Small, Branch.Steel,
            new Vector2(-3599f, 46f),
            new (Stat, float)[] { (Stat.MaxEitrFlat, 5f) });
        n12344.Extra = null;
        n12344.Icon = "v2:composite-eitr-rune";
        n12344.Category = "Eitr and Rune Shield";
        n12344.TopicTerms = new List<string> { "Eitr and Rune Shield", "Эйтр и рунный щит" };
        var n12345 = Tree.AddNode("own12345", "Throwing Weapons", NodeSize.Small, Branch.Toil,
            new Vector2(-1783f, -3179f),
            new List<Mod> {
            new Mod(Stat.DamagePct, 0.06f, false) { Overs = new Subject[] { Subject.Throwing } },
        });
        n12345.Extra = null;
        n12345.Icon = "v2:throwing";
        n12345.Category = "Throwing Weapons";
        n12345.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие", "throwing", "when throwing" };
        var n12346 = Tree.AddNode("own12346", "own12346", NodeSize.Small, Branch.Toil,
            new Vector2(3665f, 72f));
        n12346.Extra = null;
        n12346.Icon = null;
        n12346.Category = null;
        var n12347 = Tree.AddNode("own12347", "Recovery Through Defence", NodeSize.Small, Branch.Steel,
            new Vector2(-1895f, 3138f),
            new List<Mod> {
            new Mod(Stat.Restore, 0.01f, false) { Gates = new [] { Gate.On(Trigger.WasHit) }, Overs = new Subject[] { Subject.OfHealth }, From = AffixSource.PreventedPhysicalDamage, Per = 1f },
        });
        n12347.Extra = null;
        n12347.Icon = "v2:composite-health-armour";
        n12347.Category = "Health and Armour";
        n12347.TopicTerms = new List<string> { "Health and Armour", "Здоровье и броня", "health", "physical damage prevented by defence", "физический урон, предотвращённый защитой", "when hit" };
        var n12348 = Tree.AddNode("own12348", "Axes", NodeSize.Small, Branch.Toil,
            new Vector2(1770f, -3210f),
            new List<Mod> {
            new Mod(Stat.AttackSpeedPct, 0.02f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Axes } },
        });
        n12348.Extra = null;
        n12348.Icon = "v2:weapon-axes";
        n12348.Category = "Axes";
        n12348.TopicTerms = new List<string> { "Axes", "Топоры", "axe", "with axes" };
        var n12349 = Tree.AddNode("own12349", "Knives", NodeSize.Small, Branch.Ire,
            new Vector2(1895f, 3138f),
            new List<Mod> {
            new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Knives } },
        });
        n12349.Extra = null;
        n12349.Icon = "v2:weapon-knives";
        n12349.Category = "Knives";
        n12349.TopicTerms = new List<string> { "Knives", "Ножи", "knife", "with knives" };
        var n12350 = Tree.AddNode("own12350", "Eitr and Rune Shield", NodeSize.Small, Branch.Steel,
            new Vector2(-3665f, 72f),
            new (Stat, float)[] { (Stat.MaxEitrFlat, 5f) });
        n12350.Extra = null;
        n12350.Icon = "v2:composite-eitr-rune";
        n12350.Category = "Eitr and Rune Shield";
        n12350.TopicTerms = new List<string> { "Eitr and Rune Shield", "Эйтр и рунный щит" };
        // From here the six-node run no longer holds. The order becomes Alternate Attacks, Cover
        // of Night, Food, Health and Armour, Damage, Health and Armour, then repeats once, minus
        // the final Health and Armour node. The display name reads "Alternate Attacks" while
        // Category and the first TopicTerms entry read "Alternative Attacks", so code matching on
        // Category sees the latter string. Position (-1310, -3070) mirrors the Health and Armour
        // node at (1310, -3070).
        var n12351 = Tree.AddNode("own12351", "Alternate Attacks", NodeSize.Small, Branch.Toil,
            new Vector2(-1310f, -3070f),
            new List<Mod> {
            new Mod(Stat.AttackSpeedPct, 0.03f, false) { Overs = new Subject[] { Subject.AltAttack } },
        });
        n12351.Extra = null;
        n12351.Icon = "v2:alternative";
        n12351.Category = "Alternative Attacks";
        n12351.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks" };
        var n12352 = Tree.AddNode("own12352", "Cover of Night", NodeSize.Small, Branch.Toil,
            new Vector2(3314f, 401f),
            new (Stat, float)[] { (Stat.StealthPct, 0.08f) });
        n12352.Extra = null;
        n12352.Icon = "v2:night";
        n12352.Category = "Night";
        // Tags is assigned only on this node and on the two Damage nodes; all other nodes keep
        // whatever Tags AddNode gives, including the second Cover of Night node, n12358. This list
        // mixes the Russian display label with the English term "stealth".
        n12352.Tags = new List<string> { "Покров ночи", "stealth" };
        n12352.TopicTerms = new List<string> { "Night", "Ночь" };
        // ShieldPct 0.0625 is set with Form.Inc and applies only under the Condition.Fed gate. The
        // node at (-2004, 2669) mirrors the Damage node at (2004, 2669).
        var n12353 = Tree.AddNode("own12353", "Food", NodeSize.Small, Branch.Steel,
            new Vector2(-2004f, 2669f),
            new List<Mod> {
            new Mod(Stat.ShieldPct, 0.0625f, false) { Form = Form.Inc, Gates = new [] { new Gate(Condition.Fed) } },
        });
        n12353.Extra = null;
        n12353.Icon = "v2:fed";
        n12353.Category = "Food";
        n12353.TopicTerms = new List<string> { "Food", "Еда", "while fed" };
        // Placed on Flesh, while the Health and Armour node n12356 is on Steel, even though both
        // share Icon, Category, stat and value, so the branch alone tells them apart. The stat is
        // MaxHealthFlat 0.03, set with Form.Inc.
        var n12354 = Tree.AddNode("own12354", "Health and Armour", NodeSize.Small, Branch.Flesh,
            new Vector2(1310f, -3070f),
            new List<Mod> {
            new Mod(Stat.MaxHealthFlat, 0.03f, false) { Form = Form.Inc },
        });
        n12354.Extra = null;
        n12354.Icon = "v2:composite-health-armour";
        n12354.Category = "Health and Armour";
        n12354.TopicTerms = new List<string> { "Health and Armour", "Здоровье и броня" };
        // For Damage nodes, Tags and TopicTerms hold only the English "Damage", with no Russian
        // label, unlike the other categories in this method.
        var n12355 = Tree.AddNode("own12355", "Damage", NodeSize.Small, Branch.Toil,
            new Vector2(2004f, 2669f),
            new (Stat, float)[] { (Stat.DamagePct, 0.08f) });
        n12355.Extra = null;
        n12355.Icon = "v2:general-combat";
        n12355.Category = "Damage";
        n12355.Tags = new List<string> { "Damage" };
        n12355.TopicTerms = new List<string> { "Damage" };
        // Position (-3314, 401) mirrors Cover of Night at (3314, 401). The Icon, Category, stat
        // and value match those of n12354.
        var n12356 = Tree.AddNode("own12356", "Health and Armour", NodeSize.Small, Branch.Steel,
            new Vector2(-3314f, 401f),
            new List<Mod> {
            new Mod(Stat.MaxHealthFlat, 0.03f, false) { Form = Form.Inc },
        });
        n12356.Extra = null;
        n12356.Icon = "v2:composite-health-armour";
        n12356.Category = "Health and Armour";
        n12356.TopicTerms = new List<string> { "Health and Armour", "Здоровье и броня" };
        var n12357 = Tree.AddNode("own12357", "Alternate Attacks", NodeSize.Small, Branch.Toil,
            new Vector2(-1230f, -3100f),
            new List<Mod> {
            new Mod(Stat.AttackSpeedPct, 0.03f, false) { Overs = new Subject[] { Subject.AltAttack } },
        });
        n12357.Extra = null;
        n12357.Icon = "v2:alternative";
        n12357.Category = "Alternative Attacks";
        n12357.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks" };
        // The second run places its nodes a few dozen units from the first, e.g. (3300, 485)
        // against (3314, 401), so the two runs sit side by side and do not overlap.
        var n12358 = Tree.AddNode("own12358", "Cover of Night", NodeSize.Small, Branch.Toil,
            new Vector2(3300f, 485f),
            new (Stat, float)[] { (Stat.StealthPct, 0.08f) });
        n12358.Extra = null;
        n12358.Icon = "v2:night";
        n12358.Category = "Night";
        n12358.TopicTerms = new List<string> { "Night", "Ночь" };
        var n12359 = Tree.AddNode("own12359", "Food", NodeSize.Small, Branch.Steel,
            new Vector2(-2070f, 2615f),
            new List<Mod> {
            new Mod(Stat.ShieldPct, 0.0625f, false) { Form = Form.Inc, Gates = new [] { new Gate(Condition.Fed) } },
        });
        n12359.Extra = null;
        n12359.Icon = "v2:fed";
        n12359.Category = "Food";
        n12359.TopicTerms = new List<string> { "Food", "Еда", "while fed" };
        // Like n12354, this node is on Flesh, at (1230, -3100), the mirror of Alternate Attacks
        // n12357 at (-1230, -3100).
        var n12360 = Tree.AddNode("own12360", "Health and Armour", NodeSize.Small, Branch.Flesh,
            new Vector2(1230f, -3100f),
            new List<Mod> {
            new Mod(Stat.MaxHealthFlat, 0.03f, false) { Form = Form.Inc },
        });
        n12360.Extra = null;
        n12360.Icon = "v2:composite-health-armour";
        n12360.Category = "Health and Armour";
        n12360.TopicTerms = new List<string> { "Health and Armour", "Здоровье и броня" };
        // Last node of the batch, and the ids run without gaps from 12322 to 12361, forty nodes in
        // all. The position (2070, 2615) mirrors the Food node n12359.
        var n12361 = Tree.AddNode("own12361", "Damage", NodeSize.Small, Branch.Toil,
            new Vector2(2070f, 2615f),
            new (Stat, float)[] { (Stat.DamagePct, 0.08f) });
        n12361.Extra = null;
        n12361.Icon = "v2:general-combat";
        n12361.Category = "Damage";
        n12361.Tags = new List<string> { "Damage" };
        n12361.TopicTerms = new List<string> { "Damage" };
    }
}
