/*
 * Registers forty passive-tree nodes, ids own12242 through own12281, by calling Tree.AddNode once
 * per node. After each call it sets display and lookup fields on the Node that comes back. Most
 * small nodes appear twice with the same mods and category, differing only in id and position, and
 * sit on a short coordinate line that ends at a notable of that category. For example, Axes sits
 * at (-1460, -3090) and (-1460, -3020), and Woodcutter's Hand follows at (-1460, -2930). Three
 * notables also get a MasteryId and a list of NodeOption choices. Nothing is returned, so the
 * nodes exist only through what AddNode does with them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Every value here is a literal, so the method reads no input. Its only effects are the
        /// AddNode calls and the field writes on the nodes they return.
        /// </summary>
        private static void Nodes69()
        {
            // nId, nName, nSize, nBranch, nPos and nMods are declared once and overwritten block
            // by block, and n always holds the node currently being filled in. A block that
            // skipped one assignment would pass the previous node's value to AddNode without any
            // error.
            string nId = "own12242";
            string nName = "Swords";
            // Size and branch are stored as int and cast back to NodeSize and Branch at the
            // AddNode call, so the enum member written here is the value the node receives.
            int nSize = (int)NodeSize.Small;
            int nBranch = (int)Branch.Steel;
            // Positions follow the branch throughout: Steel nodes have negative x, Toil nodes
            // positive x, and Flesh nodes y between -2930 and -3310. Many nodes mirror each other
            // across x = 0, such as Steel Travel Gear at (-1946, 2809) and Toil Movement at (1946,
            // 2809).
            Vector2 nPos = new Vector2(-3618, 253);
            // Stat values are written as fractions, 0.08f here for DamagePct. This Mod sets no
            // Form, so it keeps whatever Form a new Mod starts with, while most later mods choose
            // Form.Flat or Form.Inc explicitly.
            List<Mod> nMods = new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.08f, false) { Overs = new[] { Subject.Swords } },
            };
            // AddNode hands back the Node that the next lines configure, and the casts here turn
            // the int locals back into their enums.
            Node n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            // Extra is assigned null explicitly on every node in this method. Descriptive text
            // appears only in NodeOption.Extra on the mastery choices.
            n.Extra = null;
            // TopicTerms usually begins with the category name in English and Russian and then
            // adds phrases matching the mods. Here "sword" and "with swords" echo Subject.Swords
            // in Overs.
            n.Icon = "v2:weapon-swords"; n.Category = "Swords"; n.TopicTerms = new List<string> { "Swords", "Мечи", "sword", "with swords" };

            nId = "own12243";
            nName = "Hide by the Fire";
            nSize = (int)NodeSize.Notable;
            nBranch = (int)Branch.Flesh;
            nPos = new Vector2(-1670, -3310);
            // This mod combines a Gate on Condition.Moving, given 0f, with Subject.Burning in
            // Overs. The TopicTerms below echo both as "while moving" and "burning".
            nMods = new List<Mod>
            {
                new Mod(Stat.AilmentResistPct, 0.125f, false) { Form = Form.Flat, Gates = new[] { new Gate(Condition.Moving, 0f) }, Overs = new[] { Subject.Burning } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:fire-defence"; n.Category = "Ailment Resistance"; n.TopicTerms = new List<string> { "Ailment Resistance", "Сопротивление недугам", "burning", "горение", "while moving" };

            // This AddNode overload takes a single (Stat, float) tuple instead of a Mod list, so
            // this call cannot pass Form, Gates or Overs. The node has ShieldDelayPct at -0.125f
            // and nothing else.
            n = Tree.AddNode("own12244", "Rune of Living Blood", NodeSize.Notable, Branch.Toil, new Vector2(3702, 209),
                ((Stat.ShieldDelayPct, -0.125f)));
            n.Extra = null;
            n.Icon = "v2:composite-health-rune"; n.Category = "Health and Rune Shield"; n.TopicTerms = new List<string> { "Health and Rune Shield", "Здоровье и рунный щит" };

            nId = "own12245";
            nName = "Knot's Strength";
            nSize = (int)NodeSize.Notable;
            nBranch = (int)Branch.Steel;
            nPos = new Vector2(-2032, 3101);
            // PotencyPct 0.15f with Form.Inc on Subject.Trinket. This notable also carries the
            // four trinket mastery choices assigned below.
            nMods = new List<Mod>
            {
                new Mod(Stat.PotencyPct, 0.15f, false) { Form = Form.Inc, Overs = new[] { Subject.Trinket } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:adrenaline"; n.Category = "Adrenaline and Trinkets"; n.TopicTerms = new List<string> { "Adrenaline and Trinkets", "Адреналин и тринкеты", "trinket", "for trinkets", "для тринкетов" };
            // Used together with MasteryId and the Options list that follows, as on the other two
            // option-bearing notables here. This node's option Ids run from o2041 to o2044.
            n.MasteryNotable = true; n.MasteryId = "cat:pov:trinket-effects";
            // Each NodeOption has its own Name, Id, Icon, Broken flag, Extra text and Mods. The
            // last three choices here each hold a single mod of value 1f (MasteryAdrenaline2,
            // TrinketHandSlot, TrinketAura), so their effect depends entirely on code that reads
            // those stats.
            n.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // The first mod fires through Gate.On(Trigger.TrinketActivation), as the Extra
                    // text describes. The second, DurationPct -0.30f on trinkets, is the only mod
                    // in this option whose third constructor argument is true.
                    Name = "Flash Response", Id = "o2041", Icon = "v2m:plan-adrenaline-m-e281e6c7", Broken = false,
                    Extra = "Activating a trinket charges your next attack. The charge is spent when the attack is performed, even if it misses. Cooldown: 2 s.",
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.ChargeNextAttack, 1f, false) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.TrinketActivation) } },
                        new Mod(Stat.DurationPct, -0.30f, true) { Overs = new[] { Subject.Trinket } },
                    },
                },
                new NodeOption
                {
                    Name = "Shared Fervour", Id = "o2042", Icon = "v2m:plan-adrenaline-m-8de088c7", Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.MasteryAdrenaline2, 1f, false),
                    },
                },
                new NodeOption
                {
                    Name = "Тринкет в свободной руке", Id = "o2043", Icon = "v2m:newtry-TrinketHandSlot", Broken = false,
                    Extra = "Дополнительная ячейка тринкета занимает левую руку только пока заполнена. Пустая ячейка оставляет руку свободной.",
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.TrinketHandSlot, 1f, false),
                    },
                },
                new NodeOption
                {
                    Name = "Тринкеты становятся аурами", Id = "o2044", Icon = "v2m:newtry-TrinketAura", Broken = false,
                    Extra = null,
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.TrinketAura, 1f, false),
                    },
                },
            };

            nId = "own12246";
            nName = "Light Hilt";
            nSize = (int)NodeSize.Notable;
            nBranch = (int)Branch.Flesh;
            nPos = new Vector2(1670, -3310);
            // CostPct -0.10f lists two Overs entries, Subject.OneHanded and Subject.Attack, and
            // the TopicTerms carry phrases for both.
            nMods = new List<Mod>
            {
                new Mod(Stat.CostPct, -0.10f, false) { Overs = new[] { Subject.OneHanded, Subject.Attack } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:onehanded"; n.Category = "One-Handed Weapons"; n.TopicTerms = new List<string> { "One-Handed Weapons", "Одноручное оружие", "one-handed", "with one-handed weapons", "attack", "with attacks" };

            nId = "own12247";
            nName = "Lucid Veil";
            nSize = (int)NodeSize.Notable;
            nBranch = (int)Branch.Toil;
            nPos = new Vector2(2032, 3101);
            // ShieldDelayPct -0.1875f behind a Condition.FullEitr gate. Compare the ungated
            // -0.125f of the same stat on Rune of Living Blood.
            nMods = new List<Mod>
            {
                new Mod(Stat.ShieldDelayPct, -0.1875f, false) { Gates = new[] { new Gate(Condition.FullEitr, 0f) } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:composite-evasion-rune"; n.Category = "Evasion and Rune Shield"; n.TopicTerms = new List<string> { "Evasion and Rune Shield", "Уклонение и рунный щит", "at full eitr" };

            nId = "own12248";
            nName = "Scarlet Flourish";
            nSize = (int)NodeSize.Notable;
            nBranch = (int)Branch.Steel;
            nPos = new Vector2(-3702, 209);
            // This node has two mods on swords. DamagePct 0.60f is behind Gate.On(Trigger.Parry,
            // 3f), the only Gate.On call in this method given a second number. AilmentDamagePct
            // 0.10f uses Form.Inc on Subject.Bleeding.
            nMods = new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.60f, false) { Gates = new[] { Gate.On(Trigger.Parry, 3f) }, Overs = new[] { Subject.Swords } },
                new Mod(Stat.AilmentDamagePct, 0.10f, false) { Form = Form.Inc, Overs = new[] { Subject.Bleeding, Subject.Swords } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:weapon-swords"; n.Category = "Swords"; n.TopicTerms = new List<string> { "Swords", "Мечи", "sword", "with swords", "on parry", "bleed", "bleeding" };

            nId = "own12249";
            nName = "Axes";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Flesh;
            nPos = new Vector2(-1460, -3090);
            // AttackSpeedPct 0.02f with Form.Inc on Subject.Axes. own12255 repeats it exactly at
            // (-1460, -3020), 70 units closer to Woodcutter's Hand.
            nMods = new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.02f, false) { Form = Form.Inc, Overs = new[] { Subject.Axes } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:weapon-axes"; n.Category = "Axes"; n.TopicTerms = new List<string> { "Axes", "Топоры", "axe", "with axes" };

            nId = "own12250";
            nName = "Poison Damage over Time";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Toil;
            nPos = new Vector2(3406, 281);
            // DamageOverTimeMultiplier 0.02f uses Form.Flat on Subject.Poison. The TopicTerms for
            // all three poison nodes in this method have no Russian entry, unlike most categories.
            nMods = new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false) { Form = Form.Flat, Overs = new[] { Subject.Poison } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:poison"; n.Category = "Poison and Poisoning"; n.TopicTerms = new List<string> { "Poison and Poisoning", "Damage over Time" };

            // Passes a one-element Mod list inline instead of using nMods, which lets Form.Flat be
            // set where the tuple overload could not. The locals still hold the poison node's
            // values and are not read here.
            n = Tree.AddNode("own12251", "Travel Gear", NodeSize.Small, Branch.Steel, new Vector2(-1946, 2809),
                new List<Mod> { new Mod(Stat.EquipmentMovePenaltyReductionPct, 0.06f, false) { Form = Form.Flat } });
            n.Extra = null;
            n.Icon = "v2:utility-equipment"; n.Category = "Equipment and Accessories"; n.TopicTerms = new List<string> { "Equipment and Accessories", "Экипировка и аксессуары" };

            nId = "own12252";
            nName = "Alternate Attacks";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Flesh;
            nPos = new Vector2(1460, -3090);
            // Same CostPct stat as Light Hilt, but -0.04f and scoped to Subject.AltAttack instead.
            nMods = new List<Mod>
            {
                new Mod(Stat.CostPct, -0.04f, false) { Overs = new[] { Subject.AltAttack } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:alternative"; n.Category = "Alternative Attacks"; n.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks" };

            nId = "own12253";
            nName = "Movement";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Toil;
            nPos = new Vector2(1946, 2809);
            // MoveSpeedPct 0.04f gated on Condition.LowHealth. The matching topic phrase is "at
            // low life".
            nMods = new List<Mod>
            {
                new Mod(Stat.MoveSpeedPct, 0.04f, false) { Gates = new[] { new Gate(Condition.LowHealth, 0f) } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:movement"; n.Category = "Movement"; n.TopicTerms = new List<string> { "Movement", "Передвижение", "at low life" };

            nId = "own12254";
            nName = "Damp Feeds the Runes";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Steel;
            nPos = new Vector2(-3406, 281);
            // EitrRegenPct 0.12f with Form.Inc behind Condition.Wet. This block sets Tags, while
            // its twin own12260 sets none.
            nMods = new List<Mod>
            {
                new Mod(Stat.EitrRegenPct, 0.12f, false) { Form = Form.Inc, Gates = new[] { new Gate(Condition.Wet, 0f) } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            // Tags appear only on some nodes, and the paired small nodes do not always agree on
            // them.
            n.Icon = "v2:wet"; n.Category = "Wet"; n.Tags = new List<string> { "Сырость питает руны" }; n.TopicTerms = new List<string> { "Wet", "Влажность", "while wet" };

            nId = "own12255";
            nName = "Axes";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Flesh;
            // Second Axes node. Only the id and the y coordinate, -3020 against -3090, differ from
            // own12249.
            nPos = new Vector2(-1460, -3020);
            nMods = new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.02f, false) { Form = Form.Inc, Overs = new[] { Subject.Axes } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:weapon-axes"; n.Category = "Axes"; n.TopicTerms = new List<string> { "Axes", "Топоры", "axe", "with axes" };

            nId = "own12256";
            nName = "Poison Damage over Time";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Toil;
            // Second poison small node, at (3345, 246) between (3406, 281) and Patient Toxin at
            // (3267, 201).
            nPos = new Vector2(3345, 246);
            nMods = new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.02f, false) { Form = Form.Flat, Overs = new[] { Subject.Poison } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:poison"; n.Category = "Poison and Poisoning"; n.TopicTerms = new List<string> { "Poison and Poisoning", "Damage over Time" };

            // Second Travel Gear, built the same inline way. Wanderer's Burden at (-1807, 2729)
            // comes next on that line.
            n = Tree.AddNode("own12257", "Travel Gear", NodeSize.Small, Branch.Steel, new Vector2(-1885, 2774),
                new List<Mod> { new Mod(Stat.EquipmentMovePenaltyReductionPct, 0.06f, false) { Form = Form.Flat } });
            n.Extra = null;
            n.Icon = "v2:utility-equipment"; n.Category = "Equipment and Accessories"; n.TopicTerms = new List<string> { "Equipment and Accessories", "Экипировка и аксессуары" };

            nId = "own12258";
            nName = "Alternate Attacks";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Flesh;
            // Second Alternate Attacks node on the Flesh x = 1460 line, which ends at Bludgeon's
            // Push.
            nPos = new Vector2(1460, -3020);
            nMods = new List<Mod>
            {
                new Mod(Stat.CostPct, -0.04f, false) { Overs = new[] { Subject.AltAttack } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:alternative"; n.Category = "Alternative Attacks"; n.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks" };

            nId = "own12259";
            nName = "Movement";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Toil;
            // Second LowHealth Movement node, mirroring Travel Gear at (-1885, 2774).
            nPos = new Vector2(1885, 2774);
            nMods = new List<Mod>
            {
                new Mod(Stat.MoveSpeedPct, 0.04f, false) { Gates = new[] { new Gate(Condition.LowHealth, 0f) } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:movement"; n.Category = "Movement"; n.TopicTerms = new List<string> { "Movement", "Передвижение", "at low life" };

            nId = "own12260";
            nName = "Damp Feeds the Runes";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Steel;
            // Second Damp Feeds the Runes node. It has the same mod as own12254 but no Tags.
            nPos = new Vector2(-3345, 246);
            nMods = new List<Mod>
            {
                new Mod(Stat.EitrRegenPct, 0.12f, false) { Form = Form.Inc, Gates = new[] { new Gate(Condition.Wet, 0f) } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:wet"; n.Category = "Wet"; n.TopicTerms = new List<string> { "Wet", "Влажность", "while wet" };

            nId = "own12261";
            nName = "Woodcutter's Hand";
            nSize = (int)NodeSize.Notable;
            nBranch = (int)Branch.Flesh;
            nPos = new Vector2(-1460, -2930);
            // Both mods target axes. AttackSpeedPct 0.05f sets no Form, unlike the 0.02f Form.Inc
            // used for the same stat on the small Axes nodes, and CostPct -0.10f uses Form.Inc.
            nMods = new List<Mod>
            {
                new Mod(Stat.AttackSpeedPct, 0.05f, false) { Overs = new[] { Subject.Axes } },
                new Mod(Stat.CostPct, -0.10f, false) { Form = Form.Inc, Overs = new[] { Subject.Axes } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:weapon-axes"; n.Category = "Axes"; n.TopicTerms = new List<string> { "Axes", "Топоры", "axe", "with axes" };

            nId = "own12262";
            nName = "Patient Toxin";
            nSize = (int)NodeSize.Notable;
            nBranch = (int)Branch.Toil;
            nPos = new Vector2(3267, 201);
            // The notable has 0.05f of the same Flat poison stat, 2.5 times the 0.02f of each
            // small poison node.
            nMods = new List<Mod>
            {
                new Mod(Stat.DamageOverTimeMultiplier, 0.05f, false) { Form = Form.Flat, Overs = new[] { Subject.Poison } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:poison"; n.Category = "Poison and Poisoning"; n.TopicTerms = new List<string> { "Poison and Poisoning", "Damage over Time" };

            // EquipmentMovePenaltyReductionPct 0.15f Flat, 2.5 times the 0.06f of each Travel Gear
            // node on the same coordinate line.
            n = Tree.AddNode("own12263", "Wanderer's Burden", NodeSize.Notable, Branch.Steel, new Vector2(-1807, 2729),
                new List<Mod> { new Mod(Stat.EquipmentMovePenaltyReductionPct, 0.15f, false) { Form = Form.Flat } });
            n.Extra = null;
            n.Icon = "v2:utility-equipment"; n.Category = "Equipment and Accessories"; n.TopicTerms = new List<string> { "Equipment and Accessories", "Экипировка и аксессуары" };
            n.MasteryNotable = true;

            nId = "own12264";
            nName = "Bludgeon's Push";
            nSize = (int)NodeSize.Notable;
            nBranch = (int)Branch.Flesh;
            nPos = new Vector2(1460, -2930);
            // Two AltAttack mods: CostPct -0.05f with no Form, and KnockbackPct 0.10f with
            // Form.Inc.
            nMods = new List<Mod>
            {
                new Mod(Stat.CostPct, -0.05f, false) { Overs = new[] { Subject.AltAttack } },
                new Mod(Stat.KnockbackPct, 0.10f, false) { Form = Form.Inc, Overs = new[] { Subject.AltAttack } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:alternative"; n.Category = "Alternative Attacks"; n.TopicTerms = new List<string> { "Alternative Attacks", "Альтернативные атаки", "alternative attack", "with alternative attacks" };
            n.MasteryNotable = true; n.MasteryId = "cat:pov:plan-alternative";
            // There are three choices. The first two each set a single mod, MasteryAlternative1 or
            // MasteryAlternative2, to 1f. Second Edge reuses ChargeNextAttack from Flash Response
            // but triggers on Trigger.Hit and is scoped to Subject.AltAttack.
            n.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Смена акцента", Id = "o1778", Icon = "v2m:plan-alternative-m-82bba830", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.MasteryAlternative1, 1f, false) } },
                new NodeOption { Name = "Альтернатива ведёт", Id = "o1779", Icon = "v2m:plan-alternative-m-311c8e05", Broken = false, Extra = null,
                    Mods = new List<Mod> { new Mod(Stat.MasteryAlternative2, 1f, false) } },
                new NodeOption
                {
                    Name = "Second Edge", Id = "o1780", Icon = "v2m:newtry-ChargeNextAttack-Hit", Broken = false,
                    Extra = "Your alternative attack hitting an enemy charges your next attack. The charge is consumed when that attack is performed, even if it misses; spells do not consume it. Cooldown: 2 s.",
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.ChargeNextAttack, 1f, false) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Hit) }, Overs = new[] { Subject.AltAttack } },
                    },
                },
            };

            nId = "own12265";
            nName = "Step Beneath the Rune";
            nSize = (int)NodeSize.Notable;
            nBranch = (int)Branch.Toil;
            nPos = new Vector2(1807, 2729);
            // MoveSpeedPct 0.075f behind Condition.FullShield, matching the "at full rune shield"
            // term. It ends the LowHealth Movement line.
            nMods = new List<Mod>
            {
                new Mod(Stat.MoveSpeedPct, 0.075f, false) { Gates = new[] { new Gate(Condition.FullShield, 0f) } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:movement"; n.Category = "Movement"; n.Tags = new List<string> { "Рунный шаг", "running" }; n.TopicTerms = new List<string> { "Movement", "Передвижение", "at full rune shield" };

            nId = "own12266";
            nName = "Runes in the Rain";
            nSize = (int)NodeSize.Notable;
            nBranch = (int)Branch.Steel;
            nPos = new Vector2(-3267, 201);
            // EitrRegenPct 0.30f with Form.Inc while wet, 2.5 times the 0.12f of each Damp Feeds
            // the Runes node.
            nMods = new List<Mod>
            {
                new Mod(Stat.EitrRegenPct, 0.30f, false) { Form = Form.Inc, Gates = new[] { new Gate(Condition.Wet, 0f) } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:wet"; n.Category = "Wet"; n.Tags = new List<string> { "wet", "eitr" }; n.TopicTerms = new List<string> { "Wet", "Влажность", "while wet" };

            nId = "own12267";
            nName = "Movement";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Flesh;
            nPos = new Vector2(-1390, -3200);
            // This starts a second run of pairs. Night-gated Movement on Flesh at (-1390, -3200)
            // is followed by (-1330, -3230) and Road Through Heather at (-1260, -3270).
            nMods = new List<Mod>
            {
                new Mod(Stat.MoveSpeedPct, 0.04f, false) { Gates = new[] { new Gate(Condition.Night, 0f) } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:movement"; n.Category = "Movement"; n.Tags = new List<string> { "бег", "спринт", "скорость", "стамина", "движение" }; n.TopicTerms = new List<string> { "Movement", "Передвижение", "at night" };

            nId = "own12268";
            nName = "Throwing Weapons";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Toil;
            nPos = new Vector2(3466, 396);
            // CritChance 0.12f with Form.Inc on Subject.Throwing. The line continues at (3462,
            // 463) and ends at Handful of Iron at (3462, 544).
            nMods = new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Throwing } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:throwing"; n.Category = "Throwing Weapons"; n.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие", "throwing", "when throwing" };

            nId = "own12269";
            nName = "Aura Damage";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Steel;
            nPos = new Vector2(-2076, 2804);
            // DamagePct 0.06f with Form.Inc on Subject.Aura. This line steps outward to Dread
            // Presence at (-2202, 2726).
            nMods = new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.06f, false) { Form = Form.Inc, Overs = new[] { Subject.Aura } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:auras"; n.Category = "Auras"; n.Tags = new List<string> { "Урон аур" }; n.TopicTerms = new List<string> { "Auras", "Ауры", "aura", "with auras" };

            // GlancingChance 0.02f through the tuple overload. The pair at (1390, -3200) and
            // (1330, -3230) has no notable following it in this method.
            n = Tree.AddNode("own12270", "Glancing Blow", NodeSize.Small, Branch.Flesh, new Vector2(1390, -3200),
                ((Stat.GlancingChance, 0.02f)));
            n.Extra = null;
            n.Icon = "v2:glancing"; n.Category = "Glancing Blows"; n.TopicTerms = new List<string> { "Glancing Blows", "Скользящие удары" };

            nId = "own12271";
            nName = "Projectile Crits";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Toil;
            nPos = new Vector2(2076, 2804);
            // Same stat, value and Form as the Throwing node, but with Subject.Projectile in
            // Overs.
            nMods = new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Projectile } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:projectiles"; n.Category = "Projectiles"; n.TopicTerms = new List<string> { "Projectiles", "Снаряды", "projectile", "with projectiles" };

            nId = "own12272";
            nName = "Area of Effect";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Steel;
            nPos = new Vector2(-3466, 396);
            // AreaPct 0.12f behind Condition.Airborne, which matches the "airborne" topic term.
            nMods = new List<Mod>
            {
                new Mod(Stat.AreaPct, 0.12f, false) { Gates = new[] { new Gate(Condition.Airborne, 0f) } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:area"; n.Category = "Area"; n.TopicTerms = new List<string> { "Area", "Область действия", "airborne" };

            nId = "own12273";
            nName = "Movement";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Flesh;
            nPos = new Vector2(-1330, -3230);
            // Second Night Movement node. It repeats the mod of own12267 but without Tags.
            nMods = new List<Mod>
            {
                new Mod(Stat.MoveSpeedPct, 0.04f, false) { Gates = new[] { new Gate(Condition.Night, 0f) } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:movement"; n.Category = "Movement"; n.TopicTerms = new List<string> { "Movement", "Передвижение", "at night" };

            nId = "own12274";
            nName = "Throwing Weapons";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Toil;
            // Second Throwing node, one step up the x ≈ 3462 line.
            nPos = new Vector2(3462, 463);
            nMods = new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Throwing } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:throwing"; n.Category = "Throwing Weapons"; n.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие", "throwing", "when throwing" };

            nId = "own12275";
            nName = "Aura Damage";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Steel;
            // Second Aura Damage node, without the Tags set on own12269.
            nPos = new Vector2(-2132, 2767);
            nMods = new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.06f, false) { Form = Form.Inc, Overs = new[] { Subject.Aura } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:auras"; n.Category = "Auras"; n.TopicTerms = new List<string> { "Auras", "Ауры", "aura", "with auras" };

            n = Tree.AddNode("own12276", "Glancing Blow", NodeSize.Small, Branch.Flesh, new Vector2(1330, -3230),
                ((Stat.GlancingChance, 0.02f)));
            n.Extra = null;
            n.Icon = "v2:glancing"; n.Category = "Glancing Blows"; n.TopicTerms = new List<string> { "Glancing Blows", "Скользящие удары" };

            nId = "own12277";
            nName = "Projectile Crits";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Toil;
            nPos = new Vector2(2132, 2767);
            nMods = new List<Mod>
            {
                new Mod(Stat.CritChance, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.Projectile } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:projectiles"; n.Category = "Projectiles"; n.TopicTerms = new List<string> { "Projectiles", "Снаряды", "projectile", "with projectiles" };

            nId = "own12278";
            nName = "Area of Effect";
            nSize = (int)NodeSize.Small;
            nBranch = (int)Branch.Steel;
            nPos = new Vector2(-3462, 463);
            nMods = new List<Mod>
            {
                new Mod(Stat.AreaPct, 0.12f, false) { Gates = new[] { new Gate(Condition.Airborne, 0f) } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:area"; n.Category = "Area"; n.TopicTerms = new List<string> { "Area", "Область действия", "airborne" };

            // This notable ends the Night Movement line, but its tuple mod MoveSpeedPct 0.05f
            // carries no Night gate, and its TopicTerms leave out "at night".
            n = Tree.AddNode("own12279", "Road Through Heather", NodeSize.Notable, Branch.Flesh, new Vector2(-1260, -3270),
                ((Stat.MoveSpeedPct, 0.05f)));
            n.Extra = null;
            n.Icon = "v2:movement"; n.Category = "Movement"; n.Tags = new List<string> { "бег", "спринт", "скорость", "стамина", "движение" }; n.TopicTerms = new List<string> { "Movement", "Передвижение" };

            nId = "own12280";
            nName = "Handful of Iron";
            nSize = (int)NodeSize.Notable;
            nBranch = (int)Branch.Toil;
            nPos = new Vector2(3462, 544);
            // AdditionalProjectileChance 0.50f Flat on Subject.Throwing is paired with DamagePct
            // -0.25f on Subject.Projectile. As with Flash Response's duration mod, the negative
            // mod passes true as its third argument.
            nMods = new List<Mod>
            {
                new Mod(Stat.AdditionalProjectileChance, 0.50f, false) { Form = Form.Flat, Overs = new[] { Subject.Throwing } },
                new Mod(Stat.DamagePct, -0.25f, true) { Overs = new[] { Subject.Projectile } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            n.Icon = "v2:additional-projectiles"; n.Category = "Throwing Weapons"; n.TopicTerms = new List<string> { "Throwing Weapons", "Метательное оружие" };
            n.MasteryNotable = true; n.MasteryId = "cat:pov:newtry-throwing";
            n.Options = new List<NodeOption>
            {
                new NodeOption
                {
                    // Weapon Return sets ThrownReturnOnImpact to 1f. The return rules described in
                    // Extra are not expressed in any mod field here.
                    Name = "Weapon Return", Id = "o1970", Icon = "v2m:newtry-ThrownReturnOnKill", Broken = false,
                    Extra = "Your thrown weapon comes back once its flight is over: after its chains, pierces and ricochets, when it strikes something or after 1.4 s of flight - faster throws fly farther. On the way back it pierces enemies. Its slot stays reserved until it returns; extra projectiles vanish. Arrows and bolts do not return.",
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.ThrownReturnOnImpact, 1f, false),
                    },
                },
                new NodeOption
                {
                    Name = "◇ Свободный вариант 1", Id = "o1971", Icon = null, Broken = false,
                    Extra = "Резерв темы. Игрового эффекта пока нет.",
                    Mods = new List<Mod>
                    {
                        new Mod(Stat.MasterySlot, 1f, false) { Form = Form.Flat },
                    },
                },
            };

            nId = "own12281";
            nName = "Dread Presence";
            nSize = (int)NodeSize.Notable;
            nBranch = (int)Branch.Steel;
            nPos = new Vector2(-2202, 2726);
            // DamagePct 0.15f with Form.Inc on Subject.Aura, 2.5 times the 0.06f of each Aura
            // Damage node. It is the last node of this method's forty.
            nMods = new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.15f, false) { Form = Form.Inc, Overs = new[] { Subject.Aura } },
            };
            n = Tree.AddNode(nId, nName, (NodeSize)nSize, (Branch)nBranch, nPos, nMods);
            n.Extra = null;
            // Tags and TopicTerms repeat those of own12269. The method then ends without checking
            // or returning anything.
            n.Icon = "v2:auras"; n.Category = "Auras"; n.Tags = new List<string> { "Урон аур" }; n.TopicTerms = new List<string> { "Auras", "Ауры", "aura", "with auras" };
        }
    }
}
