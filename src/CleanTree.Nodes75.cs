/*
 * Registers forty passive-tree nodes with the shared Tree, with ids own12482 through own12521.
 * Each node is created by one Tree.AddNode call, and the node it returns is then filled in by
 * property assignments. AddNode receives the id, display name, size, branch and a Vector2
 * position, plus the node's stats in one of three shapes: a single (Stat, float) tuple, an empty
 * tuple array, or a List<Mod> whose entries may set Form, Overs and Gates. Icon, Category, Tags,
 * TopicTerms and mastery options are assigned only after AddNode returns, so anything AddNode does
 * at registration cannot see them. Many nodes sit in x-mirrored pairs, such as Steel opposite Toil
 * or Flesh opposite Claw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// The registrations run in a fixed order with no branching, so every call adds a node,
        /// even one with no stats. Display names repeat: "Auras and Presence" appears twice and
        /// "Bomb Throw Speed" three times. Where the same name repeats, only the id string and the
        /// position differ between the nodes, and between the two aura nodes the stat differs as
        /// well.
        /// </summary>
        private static void Nodes75()
        {
            // Uses the single-tuple form, AuraEffectPct at 0.04. v13 reuses the same display name
            // with AuraLingerSeconds 1.2f instead, so a shared name does not mean a shared effect.
            var v1 = Tree.AddNode("own12482", "Auras and Presence", NodeSize.Small, Branch.Steel, new Vector2(-3293, 1416), (Stat.AuraEffectPct, 0.04f));
            // Extra is set to null explicitly on every node here. Icon uses a "v2:" string
            // matching the node's theme, and the filler nodes set Icon to null.
            v1.Extra = null; v1.Icon = "v2:auras"; v1.Category = "Auras";
            // Each node builds its own new List, so editing one node's TopicTerms never changes
            // another node's. The escaped strings sit in the same list as the English terms and
            // are matched the same way.
            v1.TopicTerms = new List<string>{"Auras", "\u0410\u0443\u0440\u044b"};
            // A Flesh filler node with an empty name, empty Category and Array.Empty stats, and no
            // TopicTerms assignment. Every Flesh filler here uses "" for Category, while every
            // Toil filler (v6, v18, v24, v33, v36, v39) uses null and repeats its id as its name,
            // so any code reading Category or name must handle both "" and null.
            var v2 = Tree.AddNode("own12483", "", NodeSize.Small, Branch.Flesh, new Vector2(-120, -3280), Array.Empty<(Stat, float)>());
            v2.Extra = null; v2.Icon = null; v2.Category = "";
            // Uses the List<Mod> form: AttackSpeedPct 0.02 with Form.Inc, limited through Overs to
            // Subject.Bombs. v15 and v21 repeat this mod word for word, but each call builds its
            // own Mod and array, so the three nodes share no objects.
            var v3 = Tree.AddNode("own12484", "Bomb Throw Speed", NodeSize.Small, Branch.Toil, new Vector2(2901, 1536), new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.02f, false) { Form = Form.Inc, Overs = new[] { Subject.Bombs } } });
            v3.Extra = null; v3.Icon = "v2:bombs"; v3.Category = "Bombs";
            v3.TopicTerms = new List<string>{"Bombs", "\u0411\u043E\u043C\u0431\u044B", "bomb throwing", "\u0431\u0440\u043E\u0441\u043E\u043A \u0431\u043E\u043C\u0431\u044B", "chance to save bombs", "\u0448\u0430\u043D\u0441 \u043D\u0435 \u043F\u043E\u0442\u0440\u0430\u0442\u0438\u0442\u044C \u0431\u043E\u043C\u0431\u0443", "bomb throw speed", "\u0441\u043A\u043E\u0440\u043E\u0441\u0442\u044C \u0431\u0440\u043E\u0441\u043A\u0430 \u0431\u043E\u043C\u0431"};
            // ArmorPct at 0.06 under the "Recovery Through Defence" name. The five copies (v4,
            // v16, v22, v34, v40) differ only in id and position.
            var v4 = Tree.AddNode("own12485", "Recovery Through Defence", NodeSize.Small, Branch.Steel, new Vector2(-2781, 1744), (Stat.ArmorPct, 0.06f));
            v4.Extra = null; v4.Icon = "v2:composite-health-armour"; v4.Category = "Health and Armour";
            v4.TopicTerms = new List<string>{"Health and Armour", "\u0417\u0434\u043E\u0440\u043E\u0432\u044C\u0435 \u0438 \u0431\u0440\u043E\u043D\u044F"};
            // Unlike v3, this Mod sets no Form, so Form keeps whatever default Mod gives it. Its
            // position (120, -3280) mirrors the Flesh filler v2 at (-120, -3280).
            var v5 = Tree.AddNode("own12486", "One-Handed Weapons", NodeSize.Small, Branch.Claw, new Vector2(120, -3280), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.OneHanded } } });
            v5.Extra = null; v5.Icon = "v2:onehanded"; v5.Category = "One-Handed Weapons";
            v5.TopicTerms = new List<string>{"One-Handed Weapons", "\u041E\u0434\u043D\u043E\u0440\u0443\u0447\u043D\u043E\u0435 \u043E\u0440\u0443\u0436\u0438\u0435", "one-handed", "with one-handed weapons"};
            // A Toil filler whose name is its own id. Its position (2781, 1744) mirrors the Steel
            // node v4 at (-2781, 1744).
            var v6 = Tree.AddNode("own12487", "own12487", NodeSize.Small, Branch.Toil, new Vector2(2781, 1744), Array.Empty<(Stat, float)>());
            v6.Extra = null; v6.Icon = null; v6.Category = null;
            // Overs lists two subjects, TwoHanded and Melee. How several Overs entries combine is
            // decided wherever Mod is consumed, not here.
            var v7 = Tree.AddNode("own12488", "Two-Handed Melee Weapons", NodeSize.Small, Branch.Steel, new Vector2(-2901, 1536), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.TwoHanded, Subject.Melee } } });
            v7.Extra = null; v7.Icon = "v2:twohanded"; v7.Category = "Two-Handed Weapons";
            // Tags is assigned only on v7, v9, v12, v27 and v30. v19, v25 and v37 carry the same
            // two-handed mod without Tags, so their Tags stay as AddNode left them.
            v7.Tags = new List<string>{"twohand"};
            v7.TopicTerms = new List<string>{"Two-Handed Weapons", "\u0414\u0432\u0443\u0440\u0443\u0447\u043D\u043E\u0435 \u043E\u0440\u0443\u0436\u0438\u0435", "two-handed", "with two-handed weapons", "melee", "in melee"};
            // OilApplySpeedPct at 0.04 for this small node. The notable v26, "Oiled Palm", gives
            // 0.10 of the same stat.
            var v8 = Tree.AddNode("own12489", "Weapon Oils", NodeSize.Small, Branch.Flesh, new Vector2(-250, -3610), (Stat.OilApplySpeedPct, 0.04f));
            v8.Extra = null; v8.Icon = "v2:oils"; v8.Category = "Weapon Oils";
            v8.TopicTerms = new List<string>{"Weapon Oils", "\u041E\u0440\u0443\u0436\u0435\u0439\u043D\u044B\u0435 \u043C\u0430\u0441\u043B\u0430"};
            // CritDamagePct 0.08 with Form.Flat over Traps. The notable v27 raises this to 0.20
            // and adds a second mod.
            var v9 = Tree.AddNode("own12490", "Traps", NodeSize.Small, Branch.Toil, new Vector2(3251, 1588), new List<Mod> { new Mod(Stat.CritDamagePct, 0.08f, false) { Form = Form.Flat, Overs = new[] { Subject.Traps } } });
            v9.Extra = null; v9.Icon = "v2:traps"; v9.Category = "Traps";
            v9.Tags = new List<string>{"traps"};
            v9.TopicTerms = new List<string>{"Traps", "\u041B\u043E\u0432\u0443\u0448\u043A\u0438", "trap", "with mines and traps"};
            // AreaPct 0.04 limited to Subject.Healing. The notable v28 at (-2901, 1975) gives 0.10
            // of the same stat.
            var v10 = Tree.AddNode("own12491", "Healing", NodeSize.Small, Branch.Steel, new Vector2(-3001, 2022), new List<Mod> { new Mod(Stat.AreaPct, 0.04f, false) { Overs = new[] { Subject.Healing } } });
            v10.Extra = null; v10.Icon = "v2:healing"; v10.Category = "Healing";
            v10.TopicTerms = new List<string>{"Healing", "\u041B\u0435\u0447\u0435\u043D\u0438\u0435", "healing", "with healing"};
            // ArmorFlat carries 2f, a plain amount rather than one of the small fractional Pct
            // values used elsewhere, such as 0.04 or 0.06.
            var v11 = Tree.AddNode("own12492", "Armour", NodeSize.Small, Branch.Flesh, new Vector2(250, -3610), (Stat.ArmorFlat, 2f));
            v11.Extra = null; v11.Icon = "v2:armour"; v11.Category = "Armour";
            v11.TopicTerms = new List<string>{"Armour", "\u0411\u0440\u043E\u043D\u044F"};
            // Gates holds one Gate.On(Trigger.Sprint, 3f, Subject.None), which ties this 0.32
            // AilmentBuildPct to the Sprint trigger, and TopicTerms adds "on sprint" to match. The
            // notable v30 gives 0.40 with no gate and no such term.
            var v12 = Tree.AddNode("own12493", "Ailment Potency", NodeSize.Small, Branch.Toil, new Vector2(3001, 2022), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.32f, false) { Form = Form.Inc, Gates = new[] { Gate.On(Trigger.Sprint, 3f, Subject.None) }, Overs = new[] { Subject.Ailment } } });
            v12.Extra = null; v12.Icon = "v2:general-ailments"; v12.Category = "Ailments";
            v12.Tags = new List<string>{"general-ailments"};
            v12.TopicTerms = new List<string>{"Ailments", "\u041D\u0435\u0434\u0443\u0433\u0438", "ailment", "\u043D\u0435\u0434\u0443\u0433", "on sprint"};
            // AuraLingerSeconds at 1.2f. The notable v31, "Banner's Trace", gives 3f of the same
            // stat.
            var v13 = Tree.AddNode("own12494", "Auras and Presence", NodeSize.Small, Branch.Steel, new Vector2(-3251, 1588), (Stat.AuraLingerSeconds, 1.2f));
            v13.Extra = null; v13.Icon = "v2:auras"; v13.Category = "Auras";
            v13.TopicTerms = new List<string>{"Auras", "\u0410\u0443\u0440\u044b"};
            // Another empty Flesh filler at (-200, -3200), mirrored by the Claw node v17 at (200,
            // -3200).
            var v14 = Tree.AddNode("own12495", "", NodeSize.Small, Branch.Flesh, new Vector2(-200, -3200), Array.Empty<(Stat, float)>());
            v14.Extra = null; v14.Icon = null; v14.Category = "";
            // Same as v3 apart from id and position. (2871, 1427) mirrors the Steel node v19 at
            // (-2871, 1427).
            var v15 = Tree.AddNode("own12496", "Bomb Throw Speed", NodeSize.Small, Branch.Toil, new Vector2(2871, 1427), new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.02f, false) { Form = Form.Inc, Overs = new[] { Subject.Bombs } } });
            v15.Extra = null; v15.Icon = "v2:bombs"; v15.Category = "Bombs";
            v15.TopicTerms = new List<string>{"Bombs", "\u0411\u043E\u043C\u0431\u044B", "bomb throwing", "\u0431\u0440\u043E\u0441\u043E\u043A \u0431\u043E\u043C\u0431\u044B", "chance to save bombs", "\u0448\u0430\u043D\u0441 \u043D\u0435 \u043F\u043E\u0442\u0440\u0430\u0442\u0438\u0442\u044C \u0431\u043E\u043C\u0431\u0443", "bomb throw speed", "\u0441\u043A\u043E\u0440\u043E\u0441\u0442\u044C \u0431\u0440\u043E\u0441\u043A\u0430 \u0431\u043E\u043C\u0431"};
            var v16 = Tree.AddNode("own12497", "Recovery Through Defence", NodeSize.Small, Branch.Steel, new Vector2(-2671, 1773), (Stat.ArmorPct, 0.06f));
            v16.Extra = null; v16.Icon = "v2:composite-health-armour"; v16.Category = "Health and Armour";
            v16.TopicTerms = new List<string>{"Health and Armour", "\u0417\u0434\u043E\u0440\u043E\u0432\u044C\u0435 \u0438 \u0431\u0440\u043E\u043D\u044F"};
            var v17 = Tree.AddNode("own12498", "One-Handed Weapons", NodeSize.Small, Branch.Claw, new Vector2(200, -3200), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.OneHanded } } });
            v17.Extra = null; v17.Icon = "v2:onehanded"; v17.Category = "One-Handed Weapons";
            v17.TopicTerms = new List<string>{"One-Handed Weapons", "\u041E\u0434\u043D\u043E\u0440\u0443\u0447\u043D\u043E\u0435 \u043E\u0440\u0443\u0436\u0438\u0435", "one-handed", "with one-handed weapons"};
            // A Toil filler at (2671, 1773), mirroring the Steel node v16 at (-2671, 1773).
            var v18 = Tree.AddNode("own12499", "own12499", NodeSize.Small, Branch.Toil, new Vector2(2671, 1773), Array.Empty<(Stat, float)>());
            v18.Extra = null; v18.Icon = null; v18.Category = null;
            var v19 = Tree.AddNode("own12500", "Two-Handed Melee Weapons", NodeSize.Small, Branch.Steel, new Vector2(-2871, 1427), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.TwoHanded, Subject.Melee } } });
            v19.Extra = null; v19.Icon = "v2:twohanded"; v19.Category = "Two-Handed Weapons";
            v19.TopicTerms = new List<string>{"Two-Handed Weapons", "\u0414\u0432\u0443\u0440\u0443\u0447\u043D\u043E\u0435 \u043E\u0440\u0443\u0436\u0438\u0435", "two-handed", "with two-handed weapons", "melee", "in melee"};
            var v20 = Tree.AddNode("own12501", "", NodeSize.Small, Branch.Flesh, new Vector2(-320, -3270), Array.Empty<(Stat, float)>());
            v20.Extra = null; v20.Icon = null; v20.Category = "";
            var v21 = Tree.AddNode("own12502", "Bomb Throw Speed", NodeSize.Small, Branch.Toil, new Vector2(2992, 1358), new List<Mod> { new Mod(Stat.AttackSpeedPct, 0.02f, false) { Form = Form.Inc, Overs = new[] { Subject.Bombs } } });
            v21.Extra = null; v21.Icon = "v2:bombs"; v21.Category = "Bombs";
            v21.TopicTerms = new List<string>{"Bombs", "\u0411\u043E\u043C\u0431\u044B", "bomb throwing", "\u0431\u0440\u043E\u0441\u043E\u043A \u0431\u043E\u043C\u0431\u044B", "chance to save bombs", "\u0448\u0430\u043D\u0441 \u043D\u0435 \u043F\u043E\u0442\u0440\u0430\u0442\u0438\u0442\u044C \u0431\u043E\u043C\u0431\u0443", "bomb throw speed", "\u0441\u043A\u043E\u0440\u043E\u0441\u0442\u044C \u0431\u0440\u043E\u0441\u043A\u0430 \u0431\u043E\u043C\u0431"};
            var v22 = Tree.AddNode("own12503", "Recovery Through Defence", NodeSize.Small, Branch.Steel, new Vector2(-2672, 1912), (Stat.ArmorPct, 0.06f));
            v22.Extra = null; v22.Icon = "v2:composite-health-armour"; v22.Category = "Health and Armour";
            v22.TopicTerms = new List<string>{"Health and Armour", "\u0417\u0434\u043E\u0440\u043E\u0432\u044C\u0435 \u0438 \u0431\u0440\u043E\u043D\u044F"};
            var v23 = Tree.AddNode("own12504", "One-Handed Weapons", NodeSize.Small, Branch.Claw, new Vector2(320, -3270), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.OneHanded } } });
            v23.Extra = null; v23.Icon = "v2:onehanded"; v23.Category = "One-Handed Weapons";
            v23.TopicTerms = new List<string>{"One-Handed Weapons", "\u041E\u0434\u043D\u043E\u0440\u0443\u0447\u043D\u043E\u0435 \u043E\u0440\u0443\u0436\u0438\u0435", "one-handed", "with one-handed weapons"};
            var v24 = Tree.AddNode("own12505", "own12505", NodeSize.Small, Branch.Toil, new Vector2(2672, 1912), Array.Empty<(Stat, float)>());
            v24.Extra = null; v24.Icon = null; v24.Category = null;
            var v25 = Tree.AddNode("own12506", "Two-Handed Melee Weapons", NodeSize.Small, Branch.Steel, new Vector2(-2992, 1358), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.TwoHanded, Subject.Melee } } });
            v25.Extra = null; v25.Icon = "v2:twohanded"; v25.Category = "Two-Handed Weapons";
            v25.TopicTerms = new List<string>{"Two-Handed Weapons", "\u0414\u0432\u0443\u0440\u0443\u0447\u043D\u043E\u0435 \u043E\u0440\u0443\u0436\u0438\u0435", "two-handed", "with two-handed weapons", "melee", "in melee"};
            // The single-tuple form is also used for notables. NodeSize.Notable is what sets this
            // node apart from the 0.04 small oil node v8.
            var v26 = Tree.AddNode("own12507", "Oiled Palm", NodeSize.Notable, Branch.Flesh, new Vector2(-260, -3500), (Stat.OilApplySpeedPct, 0.10f));
            v26.Extra = null; v26.Icon = "v2:oils"; v26.Category = "Weapon Oils";
            v26.TopicTerms = new List<string>{"Weapon Oils", "\u041E\u0440\u0443\u0436\u0435\u0439\u043D\u044B\u0435 \u043C\u0430\u0441\u043B\u0430"};
            // One list holds two mods, both limited to Traps: CritDamagePct 0.20 with Form.Flat
            // and AttackSpeedPct 0.05 with Form.Inc. Position (3161, 1525) mirrors the Steel
            // notable v31 at (-3161, 1525).
            var v27 = Tree.AddNode("own12508", "Trapper's Hand", NodeSize.Notable, Branch.Toil, new Vector2(3161, 1525), new List<Mod> { new Mod(Stat.CritDamagePct, 0.20f, false) { Form = Form.Flat, Overs = new[] { Subject.Traps } }, new Mod(Stat.AttackSpeedPct, 0.05f, false) { Form = Form.Inc, Overs = new[] { Subject.Traps } } });
            v27.Extra = null; v27.Icon = "v2:traps"; v27.Category = "Traps";
            v27.Tags = new List<string>{"traps"};
            v27.TopicTerms = new List<string>{"Traps", "\u041B\u043E\u0432\u0443\u0448\u043A\u0438", "trap", "with mines and traps"};
            // AreaPct 0.10 over Healing, set like the small v10 but at a higher value, with
            // NodeSize.Notable.
            var v28 = Tree.AddNode("own12509", "Circle of Mercy", NodeSize.Notable, Branch.Steel, new Vector2(-2901, 1975), new List<Mod> { new Mod(Stat.AreaPct, 0.10f, false) { Overs = new[] { Subject.Healing } } });
            v28.Extra = null; v28.Icon = "v2:healing"; v28.Category = "Healing";
            v28.TopicTerms = new List<string>{"Healing", "\u041B\u0435\u0447\u0435\u043D\u0438\u0435", "healing", "with healing"};
            // Two ArmorPct mods stay separate entries because their conditions differ. 0.3 has no
            // Overs but a Gate.On(Trigger.WasHit, 3f, Subject.None), while 0.1 has no gate and
            // Overs FromEquipped and ItemLegs. TopicTerms adds "when hit", "from equipped" and
            // "leg armour" to match.
            var v29 = Tree.AddNode("own12510", "Drengr's Greaves", NodeSize.Notable, Branch.Claw, new Vector2(260, -3500), new List<Mod> { new Mod(Stat.ArmorPct, 0.3f, false) { Gates = new[] { Gate.On(Trigger.WasHit, 3f, Subject.None) } }, new Mod(Stat.ArmorPct, 0.1f, false) { Overs = new[] { Subject.FromEquipped, Subject.ItemLegs } } });
            v29.Extra = null; v29.Icon = "v2:armour"; v29.Category = "Armour";
            v29.TopicTerms = new List<string>{"Armour", "\u0411\u0440\u043E\u043D\u044F", "when hit", "from equipped", "\u043E\u0442 \u043D\u0430\u0434\u0435\u0442\u043E\u0433\u043E", "leg armour", "\u043F\u043E\u043D\u043E\u0436\u0438"};
            // The same stat, Form and Overs as v12, at 0.40 and without the Sprint gate. Position
            // (2901, 1975) mirrors v28.
            var v30 = Tree.AddNode("own12511", "Seal of Affliction", NodeSize.Notable, Branch.Toil, new Vector2(2901, 1975), new List<Mod> { new Mod(Stat.AilmentBuildPct, 0.40f, false) { Form = Form.Inc, Overs = new[] { Subject.Ailment } } });
            v30.Extra = null; v30.Icon = "v2:general-ailments"; v30.Category = "Ailments";
            v30.Tags = new List<string>{"general-ailments"};
            v30.TopicTerms = new List<string>{"Ailments", "\u041D\u0435\u0434\u0443\u0433\u0438", "ailment", "\u043D\u0435\u0434\u0443\u0433"};
            // The base stat comes through the tuple form, and the mastery data is attached in the
            // next statement.
            var v31 = Tree.AddNode("own12512", "Banner's Trace", NodeSize.Notable, Branch.Steel, new Vector2(-3161, 1525), (Stat.AuraLingerSeconds, 3f));
            v31.Extra = null; v31.Icon = "v2:auras"; v31.Category = "Auras";
            v31.TopicTerms = new List<string>{"Auras", "\u0410\u0443\u0440\u044B"};
            // MasteryNotable and MasteryId mark this node, and Options holds two NodeOption
            // entries. Each entry has its own Id, a "v2m:" Icon, Broken false, and one Mod at 1f
            // on MasteryAuras1 or MasteryAuras2. Only the second entry fills Extra with
            // descriptive text.
            v31.MasteryNotable = true; v31.MasteryId = "cat:pov:plan-auras"; v31.Options = new List<NodeOption>{
                new NodeOption { Name = "Remote Bearer", Id = "o1776", Icon = "v2m:plan-auras-m-bc2b0824", Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.MasteryAuras1, 1f, false) } },
                new NodeOption { Name = "Guarding Pulse", Id = "o1777", Icon = "v2m:plan-auras-m-e75bd211", Broken = false, Extra = "While blocking, your aura pulses at the listed strength for its listed duration, then waits for its cooldown.", Mods = new List<Mod> { new Mod(Stat.MasteryAuras2, 1f, false) } }
            };
            // A Flesh filler at (-100, -3360), mirrored by the Claw node v35 at (100, -3360).
            var v32 = Tree.AddNode("own12513", "", NodeSize.Small, Branch.Flesh, new Vector2(-100, -3360), Array.Empty<(Stat, float)>());
            v32.Extra = null; v32.Icon = null; v32.Category = "";
            // A Toil filler at (2960, 1593), mirrored by the Steel node v37 at (-2960, 1593).
            var v33 = Tree.AddNode("own12514", "own12514", NodeSize.Small, Branch.Toil, new Vector2(2960, 1593), Array.Empty<(Stat, float)>());
            v33.Extra = null; v33.Icon = null; v33.Category = null;
            var v34 = Tree.AddNode("own12515", "Recovery Through Defence", NodeSize.Small, Branch.Steel, new Vector2(-2860, 1767), (Stat.ArmorPct, 0.06f));
            v34.Extra = null; v34.Icon = "v2:composite-health-armour"; v34.Category = "Health and Armour";
            v34.TopicTerms = new List<string>{"Health and Armour", "\u0417\u0434\u043E\u0440\u043E\u0432\u044C\u0435 \u0438 \u0431\u0440\u043E\u043D\u044F"};
            var v35 = Tree.AddNode("own12516", "One-Handed Weapons", NodeSize.Small, Branch.Claw, new Vector2(100, -3360), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.OneHanded } } });
            v35.Extra = null; v35.Icon = "v2:onehanded"; v35.Category = "One-Handed Weapons";
            v35.TopicTerms = new List<string>{"One-Handed Weapons", "\u041E\u0434\u043D\u043E\u0440\u0443\u0447\u043D\u043E\u0435 \u043E\u0440\u0443\u0436\u0438\u0435", "one-handed", "with one-handed weapons"};
            var v36 = Tree.AddNode("own12517", "own12517", NodeSize.Small, Branch.Toil, new Vector2(2860, 1767), Array.Empty<(Stat, float)>());
            v36.Extra = null; v36.Icon = null; v36.Category = null;
            var v37 = Tree.AddNode("own12518", "Two-Handed Melee Weapons", NodeSize.Small, Branch.Steel, new Vector2(-2960, 1593), new List<Mod> { new Mod(Stat.DamagePct, 0.06f, false) { Overs = new[] { Subject.TwoHanded, Subject.Melee } } });
            v37.Extra = null; v37.Icon = "v2:twohanded"; v37.Category = "Two-Handed Weapons";
            v37.TopicTerms = new List<string>{"Two-Handed Weapons", "\u0414\u0432\u0443\u0440\u0443\u0447\u043D\u043E\u0435 \u043E\u0440\u0443\u0436\u0438\u0435", "two-handed", "with two-handed weapons", "melee", "in melee"};
            // A Flesh filler at (-210, -3390). No node here sits at the mirrored (210, -3390).
            var v38 = Tree.AddNode("own12519", "", NodeSize.Small, Branch.Flesh, new Vector2(-210, -3390), Array.Empty<(Stat, float)>());
            v38.Extra = null; v38.Icon = null; v38.Category = "";
            // A Toil filler at (3041, 1513). None of these registrations places a Steel node at
            // (-3041, 1513).
            var v39 = Tree.AddNode("own12520", "own12520", NodeSize.Small, Branch.Toil, new Vector2(3041, 1513), Array.Empty<(Stat, float)>());
            v39.Extra = null; v39.Icon = null; v39.Category = null;
            // The fifth and last "Recovery Through Defence" copy, at (-2831, 1877). The method
            // ends once this node's TopicTerms is set.
            var v40 = Tree.AddNode("own12521", "Recovery Through Defence", NodeSize.Small, Branch.Steel, new Vector2(-2831, 1877), (Stat.ArmorPct, 0.06f));
            v40.Extra = null; v40.Icon = "v2:composite-health-armour"; v40.Category = "Health and Armour";
            v40.TopicTerms = new List<string>{"Health and Armour", "\u0417\u0434\u043E\u0440\u043E\u0432\u044C\u0435 \u0438 \u0431\u0440\u043E\u043D\u044F"};
        }
    }
}
