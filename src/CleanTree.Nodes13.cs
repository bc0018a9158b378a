/*
 * Registers one batch of passive-tree nodes by calling Tree.AddNode once per node, each time with
 * an id, display name, size, branch, 2D position and either a list of Mod objects or an array of
 * (Stat, value) pairs. It then sets presentation fields on the node that AddNode returns. Most
 * nodes come in pairs whose x coordinates differ only in sign, which places a node of one branch
 * opposite a node of another. Wind and War nodes come first, then small nodes on six further
 * branches.
 */
using System;
using System.Collections.Generic;
using static PassiveTree.Form;
using static PassiveTree.NodeSize;
using static PassiveTree.Branch;
using static PassiveTree.Stat;
using static PassiveTree.Subject;
using static PassiveTree.AffixSource;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no input and returns nothing; its whole effect is the nodes it passes to
        /// Tree.AddNode and the fields it sets on them, so calling it twice would hand AddNode the
        /// same ids again.
        /// </summary>
        static void Nodes13()
        {
            // Holds the node that AddNode returned last. Each statement below overwrites it before
            // setting Extra, Icon, Category and, on most nodes, TopicTerms, so every block of
            // assignments must stay after its own AddNode call or it would change the previous
            // node.
            Node node;
            // One Form.Inc Mod whose Overs lists Spell and Projectile together, so this DamagePct
            // value is scoped to both subjects at once. The Mod constructor's third argument is
            // false for every mod in this method, and Extra is null on every node. The position
            // mirrors the Infusion node own9770 at (690, 1390).
            node = Tree.AddNode("own9767", "Spell Projectiles", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(-690f, 1390f), new List<Mod>() { new Mod(Stat.DamagePct, 0.06f, false) {Form = Form.Inc, Overs = new Subject[] {Subject.Spell, Subject.Projectile}} }); node.Extra = null; node.Icon = "v2:spell"; node.Category = "Spells"; node.TopicTerms = new List<string>() { "Spells", "Заклинания", "spell", "with spells", "projectile", "with projectiles" };
            // Uses the AddNode overload that takes ValueTuple<Stat, float> pairs instead of Mod
            // objects; a pair carries no Form, Overs, From or Per. Here AttrMight gets a plain 6.
            node = Tree.AddNode("own9768", "Strength", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1549f, -97f), new ValueTuple<Stat, float>[] { new ValueTuple<Stat, float>(Stat.AttrMight, 6f) }); node.Extra = null; node.Icon = "v2:attribute-strength"; node.Category = "Attributes"; node.TopicTerms = new List<string>() { "Attributes", "Атрибуты" };
            // Tradeoff node: both mods share From = CriticalMultiplierFocus and Per = 1, so both
            // follow the same source, with crit chance at -0.06 and crit damage at +0.1. The nodes
            // own9781 and own9787 reverse the signs under CriticalChanceFocus.
            node = Tree.AddNode("own9769", "Critical Strikes", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(859f, -1293f), new List<Mod>() { new Mod(Stat.CritChance, -0.06f, false) {Form = Form.Inc, From = AffixSource.CriticalMultiplierFocus, Per = 1f}, new Mod(Stat.CritDamagePct, 0.1f, false) {Form = Form.Inc, From = AffixSource.CriticalMultiplierFocus, Per = 1f} }); node.Extra = null; node.Icon = "v2:crit"; node.Category = "Critical Strikes"; node.TopicTerms = new List<string>() { "Critical Strikes", "Критические удары", "selected critical tradeoff mode", "режим компромисса критов" };
            // PotencyPct is scoped by Overs to Infusion. The TopicTerms include the
            // infusion-duration key, which matches the EffectDurationPct nodes own9782 and own9788
            // in the same category.
            node = Tree.AddNode("own9770", "Infusion", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(690f, 1390f), new List<Mod>() { new Mod(Stat.PotencyPct, 0.06f, false) {Form = Form.Inc, Overs = new Subject[] {Subject.Infusion}} }); node.Extra = null; node.Icon = "v2:infusion"; node.Category = "Infusion"; node.TopicTerms = new List<string>() { "Infusion", "infusion-duration", "Infusion" };
            // Carry Weight appears in two forms in this batch: this node passes CarryCapacityPct
            // 0.04 as a tuple, and own9777 passes CarryWeightFlat 12. Both sit opposite Wind crit
            // nodes across x, at own9775 and own9781.
            node = Tree.AddNode("own9771", "Carry Weight", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-801f, -1211f), new ValueTuple<Stat, float>[] { new ValueTuple<Stat, float>(Stat.CarryCapacityPct, 0.04f) }); node.Extra = null; node.Icon = "v2:capacity"; node.Category = "Carry Capacity"; node.TopicTerms = new List<string>() { "Carry Capacity", "Грузоподъёмность" };
            // Empty name and category, null Icon, an empty stat array from Array.Empty, and no
            // TopicTerms assignment, so TopicTerms keeps whatever AddNode gave it. It sits at
            // (1449, -88), opposite the Strength node own9774; own9778 and the notable own9784
            // have the same shape.
            node = Tree.AddNode("own9772", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1449f, -88f), Array.Empty<ValueTuple<Stat, float>>()); node.Extra = null; node.Icon = null; node.Category = "";
            // Repeats the mod and tags of own9767 under its own id, at a point nearer the origin.
            node = Tree.AddNode("own9773", "Spell Projectiles", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(-648f, 1299f), new List<Mod>() { new Mod(Stat.DamagePct, 0.06f, false) {Form = Form.Inc, Overs = new Subject[] {Subject.Spell, Subject.Projectile}} }); node.Extra = null; node.Icon = "v2:spell"; node.Category = "Spells"; node.TopicTerms = new List<string>() { "Spells", "Заклинания", "spell", "with spells", "projectile", "with projectiles" };
            node = Tree.AddNode("own9774", "Strength", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1449f, -88f), new ValueTuple<Stat, float>[] { new ValueTuple<Stat, float>(Stat.AttrMight, 6f) }); node.Extra = null; node.Icon = "v2:attribute-strength"; node.Category = "Attributes"; node.TopicTerms = new List<string>() { "Attributes", "Атрибуты" };
            node = Tree.AddNode("own9775", "Critical Strikes", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(801f, -1211f), new List<Mod>() { new Mod(Stat.CritChance, -0.06f, false) {Form = Form.Inc, From = AffixSource.CriticalMultiplierFocus, Per = 1f}, new Mod(Stat.CritDamagePct, 0.1f, false) {Form = Form.Inc, From = AffixSource.CriticalMultiplierFocus, Per = 1f} }); node.Extra = null; node.Icon = "v2:crit"; node.Category = "Critical Strikes"; node.TopicTerms = new List<string>() { "Critical Strikes", "Критические удары", "selected critical tradeoff mode", "режим компромисса критов" };
            node = Tree.AddNode("own9776", "Infusion", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(648f, 1299f), new List<Mod>() { new Mod(Stat.PotencyPct, 0.06f, false) {Form = Form.Inc, Overs = new Subject[] {Subject.Infusion}} }); node.Extra = null; node.Icon = "v2:infusion"; node.Category = "Infusion"; node.TopicTerms = new List<string>() { "Infusion", "infusion-duration", "Infusion" };
            node = Tree.AddNode("own9777", "Carry Weight", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-941f, -1234f), new ValueTuple<Stat, float>[] { new ValueTuple<Stat, float>(Stat.CarryWeightFlat, 12f) }); node.Extra = null; node.Icon = "v2:capacity"; node.Category = "Carry Capacity"; node.TopicTerms = new List<string>() { "Carry Capacity", "Грузоподъёмность" };
            node = Tree.AddNode("own9778", "", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(1539f, -198f), Array.Empty<ValueTuple<Stat, float>>()); node.Extra = null; node.Icon = null; node.Category = "";
            // Unlike the other Spell Projectiles nodes, this Mod sets no Form, so it keeps the
            // default that Mod gives. It adds 0.04 ProjectileSpeedPct, scoped by Overs to Spell
            // and Projectile.
            node = Tree.AddNode("own9779", "Spell Projectiles", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(-598f, 1432f), new List<Mod>() { new Mod(Stat.ProjectileSpeedPct, 0.04f, false) {Overs = new Subject[] {Subject.Spell, Subject.Projectile}} }); node.Extra = null; node.Icon = "v2:spell"; node.Category = "Spells"; node.TopicTerms = new List<string>() { "Spells", "Заклинания", "spell", "with spells", "projectile", "with projectiles" };
            // AttrMight comes here as a Form.Inc Mod of 0.04, not as the plain 6 tuple of own9768
            // and own9774, so the War branch carries the same stat in two forms.
            node = Tree.AddNode("own9780", "Strength", NodeSize.Small, Branch.War, new UnityEngine.Vector2(-1539f, -198f), new List<Mod>() { new Mod(Stat.AttrMight, 0.04f, false) {Form = Form.Inc} }); node.Extra = null; node.Icon = "v2:attribute-strength"; node.Category = "Attributes"; node.TopicTerms = new List<string>() { "Attributes", "Атрибуты" };
            // Reverse of the own9769 tradeoff: crit chance +0.6 and crit damage -0.4, both tied to
            // CriticalChanceFocus with Per = 1.
            node = Tree.AddNode("own9781", "Critical Strikes", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(941f, -1234f), new List<Mod>() { new Mod(Stat.CritChance, 0.6f, false) {Form = Form.Inc, From = AffixSource.CriticalChanceFocus, Per = 1f}, new Mod(Stat.CritDamagePct, -0.4f, false) {Form = Form.Inc, From = AffixSource.CriticalChanceFocus, Per = 1f} }); node.Extra = null; node.Icon = "v2:crit"; node.Category = "Critical Strikes"; node.TopicTerms = new List<string>() { "Critical Strikes", "Критические удары", "selected critical tradeoff mode", "режим компромисса критов" };
            // Infusion duration: EffectDurationPct 0.08 with Form.Inc, scoped by Overs to
            // Infusion.
            node = Tree.AddNode("own9782", "Infusion", NodeSize.Small, Branch.Wind, new UnityEngine.Vector2(598f, 1432f), new List<Mod>() { new Mod(Stat.EffectDurationPct, 0.08f, false) {Form = Form.Inc, Overs = new Subject[] {Subject.Infusion}} }); node.Extra = null; node.Icon = "v2:infusion"; node.Category = "Infusion"; node.TopicTerms = new List<string>() { "Infusion", "infusion-duration", "Infusion" };
            // Notable that combines three mods: CarryWeightFlat 30, CarryCapacityPct 0.1 with no
            // Form set, and a KnockbackTakenPct entry that is Form.Flat and tied to the
            // MaxCarryCapacity source with Per = 100. Only the third mod names a From. The
            // TopicTerms add both a readable phrase and the raw source name MaxCarryCapacity.
            node = Tree.AddNode("own9783", "Giant's Belt", NodeSize.Notable, Branch.War, new UnityEngine.Vector2(-871f, -1231f), new List<Mod>() { new Mod(Stat.CarryWeightFlat, 30f, false), new Mod(Stat.CarryCapacityPct, 0.1f, false), new Mod(Stat.KnockbackTakenPct, 0.025f, false) {Form = Form.Flat, From = AffixSource.MaxCarryCapacity, Per = 100f} }); node.Extra = null; node.Icon = "v2:capacity"; node.Category = "Carry Capacity"; node.TopicTerms = new List<string>() { "Carry Capacity", "Грузоподъёмность", "maximum carry capacity", "MaxCarryCapacity" };
            // Notable counterpart of the empty small nodes, at (1501, -139), opposite the Jotun
            // Bone node own9786.
            node = Tree.AddNode("own9784", "", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(1501f, -139f), Array.Empty<ValueTuple<Stat, float>>()); node.Extra = null; node.Icon = null; node.Category = "";
            // The only node in this method marked MasteryNotable, with a MasteryId and five
            // NodeOption entries whose ids run from o1934 to o1938. Each of the first three has an
            // icon and one projectile-behaviour Mod of value 1: chain created, return, or wall
            // chain. The last two have a null Icon, an Extra note and a Form.Flat MasterySlot Mod
            // instead. The base mods pair ProjectileSpeedPct 0.1 with DamagePct 0.15, both
            // Form.Inc on Spell and Projectile.
            node = Tree.AddNode("own9785", "Runekeeper's Arrow", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(-630f, 1370f), new List<Mod>() { new Mod(Stat.ProjectileSpeedPct, 0.1f, false) {Form = Form.Inc, Overs = new Subject[] {Subject.Spell, Subject.Projectile}}, new Mod(Stat.DamagePct, 0.15f, false) {Form = Form.Inc, Overs = new Subject[] {Subject.Spell, Subject.Projectile}} }); node.Extra = null; node.Icon = "v2:spell"; node.Category = "Spells"; node.TopicTerms = new List<string>() { "Spells", "Заклинания", "spell", "with spells", "projectile", "with projectiles" }; node.MasteryNotable = true; node.MasteryId = "cat:pov:newtry-projectile-routes"; node.Options = new List<NodeOption>() { new NodeOption() { Name = "Цепь через боевые цели", Id = "o1934", Icon = "v2m:n-relay", Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.ProjectileChainCreated, 1f, false) } }, new NodeOption() { Name = "Обратная траектория", Id = "o1935", Icon = "v2m:n-return", Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.ProjectileReturn, 1f, false) } }, new NodeOption() { Name = "От стены к цели", Id = "o1936", Icon = "v2m:newtry-ProjectileWallChain", Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.ProjectileWallChain, 1f, false) } }, new NodeOption() { Name = "◇ Свободный вариант 1", Id = "o1937", Icon = null, Broken = false, Extra = "Резерв темы. Игрового эффекта пока нет.", Mods = new List<Mod>() { new Mod(Stat.MasterySlot, 1f, false) {Form = Form.Flat} } }, new NodeOption() { Name = "◇ Свободный вариант 2", Id = "o1938", Icon = null, Broken = false, Extra = "Резерв темы. Игрового эффекта пока нет.", Mods = new List<Mod>() { new Mod(Stat.MasterySlot, 1f, false) {Form = Form.Flat} } } };
            // Notable form of the Strength tuples: AttrMight 15, against 6 on the small nodes
            // own9768 and own9774.
            node = Tree.AddNode("own9786", "Jotun Bone", NodeSize.Notable, Branch.War, new UnityEngine.Vector2(-1501f, -139f), new ValueTuple<Stat, float>[] { new ValueTuple<Stat, float>(Stat.AttrMight, 15f) }); node.Extra = null; node.Icon = "v2:attribute-strength"; node.Category = "Attributes"; node.TopicTerms = new List<string>() { "Attributes", "Атрибуты" };
            // Notable size of the CriticalChanceFocus tradeoff: +1.5 crit chance and -1 crit
            // damage. That is 2.5 times the small node own9781, since 0.6 × 2.5 = 1.5 and -0.4 ×
            // 2.5 = -1.
            node = Tree.AddNode("own9787", "Hunter's Wager", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(871f, -1231f), new List<Mod>() { new Mod(Stat.CritChance, 1.5f, false) {Form = Form.Inc, From = AffixSource.CriticalChanceFocus, Per = 1f}, new Mod(Stat.CritDamagePct, -1f, false) {Form = Form.Inc, From = AffixSource.CriticalChanceFocus, Per = 1f} }); node.Extra = null; node.Icon = "v2:crit"; node.Category = "Critical Strikes"; node.TopicTerms = new List<string>() { "Critical Strikes", "Критические удары", "selected critical tradeoff mode", "режим компромисса критов" };
            // Combines both Infusion small-node effects at larger values: EffectDurationPct 0.2,
            // against 0.08 on own9782, and PotencyPct 0.15, against 0.06 on own9770 and own9776.
            node = Tree.AddNode("own9788", "Held in the Hands", NodeSize.Notable, Branch.Wind, new UnityEngine.Vector2(630f, 1370f), new List<Mod>() { new Mod(Stat.EffectDurationPct, 0.2f, false) {Form = Form.Inc, Overs = new Subject[] {Subject.Infusion}}, new Mod(Stat.PotencyPct, 0.15f, false) {Form = Form.Inc, Overs = new Subject[] {Subject.Infusion}} }); node.Extra = null; node.Icon = "v2:infusion"; node.Category = "Infusion"; node.TopicTerms = new List<string>() { "Infusion", "infusion-duration", "Infusion" };
            // From here each Foot node at (x, y) has a Flesh node at (-x, y); Claw pairs with
            // Steel and Bite with Toil in the same way. This Spears mod applies Form.Flat to
            // CritDamagePct 0.08, scoped to Spears.
            node = Tree.AddNode("own9825", "Spears", NodeSize.Small, Branch.Foot, new UnityEngine.Vector2(-456f, -1252f), new List<Mod>() { new Mod(Stat.CritDamagePct, 0.08f, false) {Form = Form.Flat, Overs = new Subject[] {Subject.Spears}} }); node.Extra = null; node.Icon = "v2:weapon-spears"; node.Category = "Spears"; node.TopicTerms = new List<string>() { "Spears", "Копья", "spear", "with spears" };
            // AilmentBuildPct 0.08 with Overs = Poisoning and no Form. The Poison node own9832
            // instead scopes DamagePct to Subject.Poison, and each node's TopicTerms name its own
            // subject.
            node = Tree.AddNode("own9826", "Poison", NodeSize.Small, Branch.Claw, new UnityEngine.Vector2(1312f, 231f), new List<Mod>() { new Mod(Stat.AilmentBuildPct, 0.08f, false) {Overs = new Subject[] {Subject.Poisoning}} }); node.Extra = null; node.Icon = "v2:poison"; node.Category = "Poison and Poisoning"; node.TopicTerms = new List<string>() { "Poison and Poisoning", "Яд и отравление", "poisoning" };
            // Scopes DamagePct 0.08 to VsBoss. The node own9833 switches to VsRareOrUnique with
            // matching TopicTerms, and own9839 goes back to VsBoss.
            node = Tree.AddNode("own9827", "Combat Rhythm", NodeSize.Small, Branch.Bite, new UnityEngine.Vector2(-856f, 1021f), new List<Mod>() { new Mod(Stat.DamagePct, 0.08f, false) {Form = Form.Inc, Overs = new Subject[] {Subject.VsBoss}} }); node.Extra = null; node.Icon = "v2:general-combat"; node.Category = "Combat"; node.TopicTerms = new List<string>() { "Combat", "Бой", "against bosses" };
            // GlancingChance 0.02 passed as a tuple. The Glancing Blow nodes own9834 and own9840
            // repeat it unchanged at other positions.
            node = Tree.AddNode("own9828", "Glancing Blow", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(456f, -1252f), new ValueTuple<Stat, float>[] { new ValueTuple<Stat, float>(Stat.GlancingChance, 0.02f) }); node.Extra = null; node.Icon = "v2:glancing"; node.Category = "Glancing Blows"; node.TopicTerms = new List<string>() { "Glancing Blows", "Скользящие удары" };
            // ShieldFlat is passed with Form.Inc and 0.05. The node own9835 between the two shield
            // nodes instead passes ShieldDelayPct -0.05 as a tuple, so that negative value carries
            // no Form at all.
            node = Tree.AddNode("own9829", "Evasion and Rune Shield", NodeSize.Small, Branch.Toil, new UnityEngine.Vector2(856f, 1021f), new List<Mod>() { new Mod(Stat.ShieldFlat, 0.05f, false) {Form = Form.Inc} }); node.Extra = null; node.Icon = "v2:composite-evasion-rune"; node.Category = "Evasion and Rune Shield"; node.TopicTerms = new List<string>() { "Evasion and Rune Shield", "Уклонение и рунный щит" };
            // DamagePct 0.01 is tied to the Comfort source with Per = 10. Rested Fighter own9836
            // uses the same value but the RestedStacks source with Per = 1, so the two nodes
            // differ only in source and Per.
            node = Tree.AddNode("own9830", "Comfort", NodeSize.Small, Branch.Steel, new UnityEngine.Vector2(-1312f, 231f), new List<Mod>() { new Mod(Stat.DamagePct, 0.01f, false) {Form = Form.Inc, From = AffixSource.Comfort, Per = 10f} }); node.Extra = null; node.Icon = "v2:comfort"; node.Category = "Comfort and Rest"; node.TopicTerms = new List<string>() { "Comfort and Rest", "Комфорт и отдых", "comfort" };
            // Overs lists Impale and Spears together, and TopicTerms add impale next to the spear
            // tags; the other Spears nodes scope only to Spears.
            node = Tree.AddNode("own9831", "Spears", NodeSize.Small, Branch.Foot, new UnityEngine.Vector2(-568f, -1196f), new List<Mod>() { new Mod(Stat.AilmentBuildPct, 0.16f, false) {Form = Form.Inc, Overs = new Subject[] {Subject.Impale, Subject.Spears}} }); node.Extra = null; node.Icon = "v2:weapon-spears"; node.Category = "Spears"; node.TopicTerms = new List<string>() { "Spears", "Копья", "impale", "spear", "with spears" };
            node = Tree.AddNode("own9832", "Poison", NodeSize.Small, Branch.Claw, new UnityEngine.Vector2(1320f, 106f), new List<Mod>() { new Mod(Stat.DamagePct, 0.06f, false) {Overs = new Subject[] {Subject.Poison}} }); node.Extra = null; node.Icon = "v2:poison"; node.Category = "Poison and Poisoning"; node.TopicTerms = new List<string>() { "Poison and Poisoning", "Яд и отравление", "poison" };
            node = Tree.AddNode("own9833", "Combat Rhythm", NodeSize.Small, Branch.Bite, new UnityEngine.Vector2(-752f, 1090f), new List<Mod>() { new Mod(Stat.DamagePct, 0.08f, false) {Form = Form.Inc, Overs = new Subject[] {Subject.VsRareOrUnique}} }); node.Extra = null; node.Icon = "v2:general-combat"; node.Category = "Combat"; node.TopicTerms = new List<string>() { "Combat", "Бой", "against rare or unique enemies", "по редким и уникальным врагам" };
            node = Tree.AddNode("own9834", "Glancing Blow", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(568f, -1196f), new ValueTuple<Stat, float>[] { new ValueTuple<Stat, float>(Stat.GlancingChance, 0.02f) }); node.Extra = null; node.Icon = "v2:glancing"; node.Category = "Glancing Blows"; node.TopicTerms = new List<string>() { "Glancing Blows", "Скользящие удары" };
            node = Tree.AddNode("own9835", "Evasion and Rune Shield", NodeSize.Small, Branch.Toil, new UnityEngine.Vector2(752f, 1090f), new ValueTuple<Stat, float>[] { new ValueTuple<Stat, float>(Stat.ShieldDelayPct, -0.05f) }); node.Extra = null; node.Icon = "v2:composite-evasion-rune"; node.Category = "Evasion and Rune Shield"; node.TopicTerms = new List<string>() { "Evasion and Rune Shield", "Уклонение и рунный щит" };
            // Sits at (-1320, 106), opposite Claw node own9832. Its TopicTerms use rested charge,
            // where the Comfort nodes use comfort.
            node = Tree.AddNode("own9836", "Rested Fighter", NodeSize.Small, Branch.Steel, new UnityEngine.Vector2(-1320f, 106f), new List<Mod>() { new Mod(Stat.DamagePct, 0.01f, false) {Form = Form.Inc, From = AffixSource.RestedStacks, Per = 1f} }); node.Extra = null; node.Icon = "v2:comfort"; node.Category = "Comfort and Rest"; node.TopicTerms = new List<string>() { "Comfort and Rest", "Комфорт и отдых", "rested charge" };
            node = Tree.AddNode("own9837", "Spears", NodeSize.Small, Branch.Foot, new UnityEngine.Vector2(-517f, -1357f), new List<Mod>() { new Mod(Stat.CritDamagePct, 0.08f, false) {Form = Form.Flat, Overs = new Subject[] {Subject.Spears}} }); node.Extra = null; node.Icon = "v2:weapon-spears"; node.Category = "Spears"; node.TopicTerms = new List<string>() { "Spears", "Копья", "spear", "with spears" };
            node = Tree.AddNode("own9838", "Poison", NodeSize.Small, Branch.Claw, new UnityEngine.Vector2(1434f, 231f), new List<Mod>() { new Mod(Stat.AilmentBuildPct, 0.08f, false) {Overs = new Subject[] {Subject.Poisoning}} }); node.Extra = null; node.Icon = "v2:poison"; node.Category = "Poison and Poisoning"; node.TopicTerms = new List<string>() { "Poison and Poisoning", "Яд и отравление", "poisoning" };
            node = Tree.AddNode("own9839", "Combat Rhythm", NodeSize.Small, Branch.Bite, new UnityEngine.Vector2(-917f, 1126f), new List<Mod>() { new Mod(Stat.DamagePct, 0.08f, false) {Form = Form.Inc, Overs = new Subject[] {Subject.VsBoss}} }); node.Extra = null; node.Icon = "v2:general-combat"; node.Category = "Combat"; node.TopicTerms = new List<string>() { "Combat", "Бой", "against bosses" };
            node = Tree.AddNode("own9840", "Glancing Blow", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(517f, -1357f), new ValueTuple<Stat, float>[] { new ValueTuple<Stat, float>(Stat.GlancingChance, 0.02f) }); node.Extra = null; node.Icon = "v2:glancing"; node.Category = "Glancing Blows"; node.TopicTerms = new List<string>() { "Glancing Blows", "Скользящие удары" };
            node = Tree.AddNode("own9841", "Evasion and Rune Shield", NodeSize.Small, Branch.Toil, new UnityEngine.Vector2(917f, 1126f), new List<Mod>() { new Mod(Stat.ShieldFlat, 0.05f, false) {Form = Form.Inc} }); node.Extra = null; node.Icon = "v2:composite-evasion-rune"; node.Category = "Evasion and Rune Shield"; node.TopicTerms = new List<string>() { "Evasion and Rune Shield", "Уклонение и рунный щит" };
            // Same Comfort mod as own9830, placed opposite the Claw node own9838 at (1434, 231).
            node = Tree.AddNode("own9842", "Comfort", NodeSize.Small, Branch.Steel, new UnityEngine.Vector2(-1434f, 231f), new List<Mod>() { new Mod(Stat.DamagePct, 0.01f, false) {Form = Form.Inc, From = AffixSource.Comfort, Per = 10f} }); node.Extra = null; node.Icon = "v2:comfort"; node.Category = "Comfort and Rest"; node.TopicTerms = new List<string>() { "Comfort and Rest", "Комфорт и отдых", "comfort" };
        }
    }
}
