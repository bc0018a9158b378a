/*
 * Registers one block of passive-tree nodes by calling Tree.AddNode forty times, with ids in order
 * from own11430 to own11469, and then sets display and search fields on each Node returned. Each
 * node gets its stat changes in one of two forms: an array of (Stat, float) pairs, or a List<Mod>
 * whose entries can carry a Form, Overs subjects and Gates. The nodes come in themed series on
 * three branches. Their coordinates form mirrored pairs across x = 0, such as a Hearth node at
 * (-1236, 1060) facing a Toil node at (1236, 1060). Two Flesh notables also receive an ordered
 * list of NodeOption choices after they are created.
 */
namespace PassiveTree
{
    using System;
    using System.Collections.Generic;

    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no input and returns nothing, so its only effects are the AddNode calls and the
        /// property assignments. The mods and options locals are reused across nodes, but each is
        /// always given a new list before the next node's entries are added. This way a list that
        /// has already been passed on is never appended to again here.
        /// </summary>
        private static void Nodes49()
        {
            List<Mod> mods = new List<Mod>();
            // Form.Inc and an Overs array naming Subject.Companion scope this 0.08 DamagePct
            // entry. companion2 and companion4 repeat the identical entry, while companion3 and
            // companion5 raise it to 0.12 and add Subject.FedCompanion.
            mods.Add(new Mod(Stat.DamagePct, 0.08f, false){ Form = Form.Inc, Overs = new Subject[]{ Subject.Companion } });
            // AddNode returns the Node it built, and every assignment that follows sets a field on
            // that returned object.
            Node companion1 = Tree.AddNode("own11430", "Companion", NodeSize.Small, Branch.Hearth, new UnityEngine.Vector2(-1236f, 1060f), mods);
            companion1.Extra = null;
            companion1.Icon = "v2:companions";
            companion1.Category = "Companions";
            // Tags is set only on companion1, faithfulCompanion and wellFedComrade in this method;
            // every other node leaves Tags untouched.
            companion1.Tags = new System.Collections.Generic.List<string>(){"companions"};
            // TopicTerms holds English and Russian forms of the topic plus extra phrases. Nodes
            // whose mods add FedCompanion also list "while fed", matching what they carry.
            companion1.TopicTerms = new System.Collections.Generic.List<string>(){"Companions", "Компаньоны", "companion", "for your companion", "для вашего компаньона"};
            // The tuple-array overload is used where a node needs one bare stat with no Form,
            // Overs or Gates; here it is ParryBonusPct 0.05.
            Node parry1 = Tree.AddNode("own11431", "Parry and Buckler", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(300f, -1600f), new ValueTuple<Stat, float>[]{( Stat.ParryBonusPct, 0.05f )});
            parry1.Extra = null;
            parry1.Icon = "v2:parry";
            parry1.Category = "Parrying";
            parry1.TopicTerms = new System.Collections.Generic.List<string>(){"Parrying", "Парирование"};
            // Placed at (1236, 1060), the mirror of companion1 at (-1236, 1060). The Toil crit
            // series pairs with the Hearth companion series in the same way throughout.
            Node crit1 = Tree.AddNode("own11432", "Critical Strikes", NodeSize.Small, Branch.Toil, new UnityEngine.Vector2(1236f, 1060f), new ValueTuple<Stat, float>[]{( Stat.CritDamagePct, 0.06f )});
            crit1.Extra = null;
            crit1.Icon = "v2:crit";
            crit1.Category = "Critical Strikes";
            crit1.TopicTerms = new System.Collections.Generic.List<string>(){"Critical Strikes", "Критические удары"};
            // A fresh list replaces the one handed to companion1, so the mead entry added next
            // never lands in that node's list.
            mods = new System.Collections.Generic.List<Mod>();
            // No Form is set here, so this DurationPct entry keeps whatever default Mod gives it.
            // Overs lists both Subject.Mead and Subject.ConsumedMead.
            mods.Add(new Mod(Stat.DurationPct, 0.08f, false){Overs = new Subject[]{Subject.Mead, Subject.ConsumedMead}});
            Node mead1 = Tree.AddNode("own11433", "Meads", NodeSize.Small, Branch.Hearth, new UnityEngine.Vector2(-1536f, 540f), mods);
            mead1.Extra = null;
            mead1.Icon = "v2:mead";
            mead1.Category = "Meads";
            mead1.TopicTerms = new System.Collections.Generic.List<string>(){"Meads", "Медовухи", "fermented mead", "consumed mead"};
            // Reserve nodes pass Array.Empty, so they carry no stats. They get a null Icon, an
            // empty Category and no TopicTerms. Each sits opposite a Flesh parry node; this one at
            // (-150, -1600) faces parry2 at (150, -1600).
            Node reserve1 = Tree.AddNode("own11434", "Reserve", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(-150f, -1600f), System.Array.Empty<ValueTuple<Stat, float>>());
            reserve1.Extra = null;
            reserve1.Icon = null;
            reserve1.Category = "";
            // The Night-themed Toil nodes mirror Meads nodes. This one at (1461, 670) faces mead2
            // at (-1461, 670).
            Node nightCrit1 = Tree.AddNode("own11435", "Critical Damage", NodeSize.Small, Branch.Toil, new UnityEngine.Vector2(1461f, 670f), new ValueTuple<Stat, float>[]{( Stat.CritDamagePct, 0.06f )});
            nightCrit1.Extra = null;
            nightCrit1.Icon = "v2:night";
            nightCrit1.Category = "Night";
            nightCrit1.TopicTerms = new System.Collections.Generic.List<string>(){"Night", "Ночь"};
            mods = new System.Collections.Generic.List<Mod>();
            mods.Add(new Mod(Stat.DamagePct, 0.08f, false){Form = Form.Inc, Overs = new Subject[]{Subject.Companion}});
            // Carries the same 0.08 companion entry as companion1 but in a separate list object,
            // since mods was replaced just before.
            Node companion2 = Tree.AddNode("own11436", "Companion", NodeSize.Small, Branch.Hearth, new UnityEngine.Vector2(-1311f, 930f), mods);
            companion2.Extra = null;
            companion2.Icon = "v2:companions";
            companion2.Category = "Companions";
            companion2.TopicTerms = new System.Collections.Generic.List<string>(){"Companions", "Компаньоны", "companion", "for your companion", "для вашего компаньона"};
            Node parry2 = Tree.AddNode("own11437", "Parry and Buckler", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(150f, -1600f), new ValueTuple<Stat, float>[]{( Stat.ParryBonusPct, 0.05f )});
            parry2.Extra = null;
            parry2.Icon = "v2:parry";
            parry2.Category = "Parrying";
            parry2.TopicTerms = new System.Collections.Generic.List<string>(){"Parrying", "Парирование"};
            Node crit2 = Tree.AddNode("own11438", "Critical Strikes", NodeSize.Small, Branch.Toil, new UnityEngine.Vector2(1311f, 930f), new ValueTuple<Stat, float>[]{( Stat.CritDamagePct, 0.06f )});
            crit2.Extra = null;
            crit2.Icon = "v2:crit";
            crit2.Category = "Critical Strikes";
            crit2.TopicTerms = new System.Collections.Generic.List<string>(){"Critical Strikes", "Критические удары"};
            mods = new System.Collections.Generic.List<Mod>();
            mods.Add(new Mod(Stat.DurationPct, 0.08f, false){Overs = new Subject[]{Subject.Mead, Subject.ConsumedMead}});
            Node mead2 = Tree.AddNode("own11439", "Meads", NodeSize.Small, Branch.Hearth, new UnityEngine.Vector2(-1461f, 670f), mods);
            mead2.Extra = null;
            mead2.Icon = "v2:mead";
            mead2.Category = "Meads";
            mead2.TopicTerms = new System.Collections.Generic.List<string>(){"Meads", "Медовухи", "fermented mead", "consumed mead"};
            Node reserve2 = Tree.AddNode("own11440", "Reserve", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(-300f, -1650f), System.Array.Empty<ValueTuple<Stat, float>>());
            reserve2.Extra = null;
            reserve2.Icon = null;
            reserve2.Category = "";
            // An ungated ArmorPct 0.06 at (1579, 565), opposite mead3 at (-1579, 565). The notable
            // Watch by Moonlight later gives a night-gated 0.3 of the same stat.
            Node nightArmour1 = Tree.AddNode("own11441", "Armour", NodeSize.Small, Branch.Toil, new UnityEngine.Vector2(1579f, 565f), new ValueTuple<Stat, float>[]{( Stat.ArmorPct, 0.06f )});
            nightArmour1.Extra = null;
            nightArmour1.Icon = "v2:night";
            nightArmour1.Category = "Night";
            nightArmour1.TopicTerms = new System.Collections.Generic.List<string>(){"Night", "Ночь"};
            mods = new System.Collections.Generic.List<Mod>();
            mods.Add(new Mod(Stat.DamagePct, 0.12f, false){Form = Form.Inc, Overs = new Subject[]{Subject.Companion, Subject.FedCompanion}});
            // The 0.12 value goes with the extra FedCompanion subject, and the TopicTerms below
            // add "while fed" to match.
            Node companion3 = Tree.AddNode("own11442", "Companion", NodeSize.Small, Branch.Hearth, new UnityEngine.Vector2(-1279f, 1085f), mods);
            companion3.Extra = null;
            companion3.Icon = "v2:companions";
            companion3.Category = "Companions";
            companion3.TopicTerms = new System.Collections.Generic.List<string>(){"Companions", "Компаньоны", "companion", "for your companion", "для вашего компаньона", "while fed"};
            // Not every Parry and Buckler node raises ParryBonusPct: this one and parry5 give
            // StaggerRecoveryPct 0.04 instead.
            Node parry3 = Tree.AddNode("own11443", "Parry and Buckler", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(300f, -1650f), new ValueTuple<Stat, float>[]{( Stat.StaggerRecoveryPct, 0.04f )});
            parry3.Extra = null;
            parry3.Icon = "v2:parry";
            parry3.Category = "Parrying";
            parry3.TopicTerms = new System.Collections.Generic.List<string>(){"Parrying", "Парирование"};
            // An inline List<Mod> is used because this CritChance entry needs Form.Inc, which a
            // (Stat, float) pair has no place for.
            Node crit3 = Tree.AddNode("own11444", "Critical Strikes", NodeSize.Small, Branch.Toil, new UnityEngine.Vector2(1279f, 1085f), new System.Collections.Generic.List<Mod>(){new Mod(Stat.CritChance, 0.12f, false){Form = Form.Inc}});
            crit3.Extra = null;
            crit3.Icon = "v2:crit";
            crit3.Category = "Critical Strikes";
            crit3.TopicTerms = new System.Collections.Generic.List<string>(){"Critical Strikes", "Критические удары"};
            mods = new System.Collections.Generic.List<Mod>();
            // ConsumedBrewEffectPct is scoped to Subject.Mead alone, without ConsumedMead. The
            // TopicTerms below leave out "consumed mead" accordingly.
            mods.Add(new Mod(Stat.ConsumedBrewEffectPct, 0.06f, false){Overs = new Subject[]{Subject.Mead}});
            Node mead3 = Tree.AddNode("own11445", "Meads", NodeSize.Small, Branch.Hearth, new UnityEngine.Vector2(-1579f, 565f), mods);
            mead3.Extra = null;
            mead3.Icon = "v2:mead";
            mead3.Category = "Meads";
            mead3.TopicTerms = new System.Collections.Generic.List<string>(){"Meads", "Медовухи", "fermented mead"};
            // Two of the six Reserve nodes, this one and reserve5, are NodeSize.Notable. They sit
            // opposite the mastery notables: (-220, -1570) against Duelist's Rim at (220, -1570),
            // and (-220, -1670) against Brief Reply.
            Node reserve3 = Tree.AddNode("own11446", "Reserve", NodeSize.Notable, Branch.Flesh, new UnityEngine.Vector2(-220f, -1570f), System.Array.Empty<ValueTuple<Stat, float>>());
            reserve3.Extra = null;
            reserve3.Icon = null;
            reserve3.Category = "";
            mods = new System.Collections.Generic.List<Mod>();
            // A single Gate on Condition.Night conditions this Form.Flat 0.3 CritDamagePct. The
            // small Critical Damage nodes, by contrast, carry an ungated 0.06.
            mods.Add(new Mod(Stat.CritDamagePct, 0.3f, false){Form = Form.Flat, Gates = new Gate[]{new Gate(Condition.Night, 0f)}});
            Node midnightKnife = Tree.AddNode("own11447", "Midnight Knife", NodeSize.Notable, Branch.Toil, new UnityEngine.Vector2(1470f, 594f), mods);
            midnightKnife.Extra = null;
            midnightKnife.Icon = "v2:night";
            midnightKnife.Category = "Night";
            midnightKnife.TopicTerms = new System.Collections.Generic.List<string>(){"Night", "Ночь", "at night"};
            mods = new System.Collections.Generic.List<Mod>();
            // Faithful Companion scopes its 0.2 only to Subject.Companion, unlike Well-Fed
            // Comrade's 0.3, which adds FedCompanion.
            mods.Add(new Mod(Stat.DamagePct, 0.2f, false){Form = Form.Inc, Overs = new Subject[]{Subject.Companion}});
            Node faithfulCompanion = Tree.AddNode("own11448", "Faithful Companion", NodeSize.Notable, Branch.Hearth, new UnityEngine.Vector2(-1250f, 976f), mods);
            faithfulCompanion.Extra = null;
            faithfulCompanion.Icon = "v2:companions";
            faithfulCompanion.Category = "Companions";
            faithfulCompanion.Tags = new System.Collections.Generic.List<string>(){"companions"};
            faithfulCompanion.TopicTerms = new System.Collections.Generic.List<string>(){"Companions", "Компаньоны", "companion", "for your companion", "для вашего компаньона"};

            mods = new List<Mod>();
            // Two ParryBonusPct entries of 0.125 each. The first has no Overs; the second is
            // restricted by Overs to FromEquipped, ItemShield and Buckler. They therefore stay two
            // separate entries rather than one 0.25 value.
            mods.Add(new Mod(Stat.ParryBonusPct, 0.125f, false));
            mods.Add(new Mod(Stat.ParryBonusPct, 0.125f, false){ Overs = new Subject[]{ Subject.FromEquipped, Subject.ItemShield, Subject.Buckler } });
            Node duelistsRim = Tree.AddNode("own11449", "Duelist's Rim", NodeSize.Notable, Branch.Flesh, new UnityEngine.Vector2(220f, -1570f), mods);
            duelistsRim.Extra = null;
            duelistsRim.Icon = "v2:parry";
            duelistsRim.Category = "Parrying";
            duelistsRim.TopicTerms = new System.Collections.Generic.List<string>(){"Parrying", "Парирование", "from equipped", "от надетого", "shield", "щит", "buckler", "with bucklers"};
            // MasteryNotable and MasteryId are set on both parry notables, which share the
            // MasteryId cat:pov:plan-parry.
            duelistsRim.MasteryNotable = true;
            duelistsRim.MasteryId = "cat:pov:plan-parry";
            // Choices are added to this list in order, so Options keeps the order in which they
            // appear below.
            List<NodeOption> options = new System.Collections.Generic.List<NodeOption>();

            // Options are built either property by property or with an object initializer. Both
            // styles set the same six properties: Name, Id, Icon, Broken, Extra and Mods.
            NodeOption option = new NodeOption();
            option.Name = "Готовый ответ";
            option.Id = "o1810";
            option.Icon = "v2m:plan-parry-m-d91c6907";
            option.Broken = false;
            option.Extra = null;
            mods = new System.Collections.Generic.List<Mod>();
            // Gate.On with Trigger.Parry and Subject.None ties ChargeNextAttack 1 to a trigger,
            // unlike the Condition-based gates on the night notables.
            mods.Add(new Mod(Stat.ChargeNextAttack, 1f, false){ Gates = new Gate[]{Gate.On(Trigger.Parry, 0f, Subject.None)} });
            option.Mods = mods;
            options.Add(option);

            options.Add(new NodeOption(){ Name = "Quick Riposte", Id = "o1812", Icon = "v2m:newtry-ParryRecoverPct", Broken = false, Extra = null, Mods = new System.Collections.Generic.List<Mod>(){new Mod(Stat.ParryRecoverPct, 0.15f, false){ Form = Form.Flat }} });
            options.Add(new NodeOption(){ Name = "Stunning Answer", Id = "o1813", Icon = "v2m:newtry-ParryStunArea", Broken = false, Extra = null, Mods = new System.Collections.Generic.List<Mod>(){new Mod(Stat.ParryStunArea, 1f, false){ Form = Form.Flat }} });

            // option is reassigned to a new NodeOption before its properties are set, so the
            // object already added to options is not overwritten.
            option = new NodeOption();
            option.Name = "Barbed Riposte";
            option.Id = "o1814";
            option.Icon = "v2m:newtry-Thorns";
            option.Broken = false;
            option.Extra = null;
            mods = new System.Collections.Generic.List<Mod>();
            // The Thorns entries here and in Brief Reply's copy are the only Mods in this method
            // built with true as the third constructor argument. Both are scoped by Overs to
            // Subject.ParryResponse.
            mods.Add(new Mod(Stat.Thorns, 1.5f, true){ Overs = new Subject[]{Subject.ParryResponse} });
            option.Mods = mods;
            options.Add(option);

            options.Add(new NodeOption(){ Name = "Projectile Reflection", Id = "o1815", Icon = "v2m:newtry-ParryReflectProjectile", Broken = false, Extra = null, Mods = new System.Collections.Generic.List<Mod>(){new Mod(Stat.ParryReflectProjectile, 1f, false){ Form = Form.Flat }} });
            // This last choice has a null Icon, a Russian note in Extra and a single Form.Flat
            // MasterySlot 1 Mod, with Broken still false.
            options.Add(new NodeOption(){ Name = "◇ Свободный вариант 1", Id = "o1816", Icon = null, Broken = false, Extra = "Резерв темы. Игрового эффекта пока нет.", Mods = new System.Collections.Generic.List<Mod>(){new Mod(Stat.MasterySlot, 1f, false){ Form = Form.Flat }} });
            // Options is assigned only after all six choices are in the list. The options local is
            // given a new list before Brief Reply's choices are built, so the two notables do not
            // share a list.
            duelistsRim.Options = options;

            // At (1250, 976), opposite Faithful Companion at (-1250, 976). Its 0.15 CritDamagePct
            // uses the tuple overload because it needs no Form or Gate.
            Node weightOfTheVerdict = Tree.AddNode("own11450", "Weight of the Verdict", NodeSize.Notable, Branch.Toil, new UnityEngine.Vector2(1250f, 976f), new ValueTuple<Stat, float>[]{( Stat.CritDamagePct, 0.15f )});
            weightOfTheVerdict.Extra = null;
            weightOfTheVerdict.Icon = "v2:crit";
            weightOfTheVerdict.Category = "Critical Strikes";
            weightOfTheVerdict.TopicTerms = new System.Collections.Generic.List<string>(){"Critical Strikes", "Критические удары"};
            mods = new System.Collections.Generic.List<Mod>();
            // Repeats the small Meads DurationPct entry with both Overs subjects, but at 0.2
            // instead of 0.08.
            mods.Add(new Mod(Stat.DurationPct, 0.2f, false){Overs = new Subject[]{Subject.Mead, Subject.ConsumedMead}});
            Node lingeringTaste = Tree.AddNode("own11451", "Lingering Taste of Mead", NodeSize.Notable, Branch.Hearth, new UnityEngine.Vector2(-1470f, 594f), mods);
            lingeringTaste.Extra = null;
            lingeringTaste.Icon = "v2:mead";
            lingeringTaste.Category = "Meads";
            lingeringTaste.TopicTerms = new System.Collections.Generic.List<string>(){"Meads", "Медовухи", "fermented mead", "consumed mead"};
            // Another stat-less Reserve node, at (-80, -1620), facing parry4 at (80, -1620).
            Node reserve4 = Tree.AddNode("own11452", "Reserve", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(-80f, -1620f), System.Array.Empty<ValueTuple<Stat, float>>());
            reserve4.Extra = null;
            reserve4.Icon = null;
            reserve4.Category = "";
            Node nightCrit2 = Tree.AddNode("own11453", "Critical Damage", NodeSize.Small, Branch.Toil, new UnityEngine.Vector2(1443f, 741f), new ValueTuple<Stat, float>[]{( Stat.CritDamagePct, 0.06f )});
            nightCrit2.Extra = null;
            nightCrit2.Icon = "v2:night";
            nightCrit2.Category = "Night";
            nightCrit2.TopicTerms = new System.Collections.Generic.List<string>(){"Night", "Ночь"};
            mods = new System.Collections.Generic.List<Mod>();
            mods.Add(new Mod(Stat.DamagePct, 0.08f, false){Form = Form.Inc, Overs = new Subject[]{Subject.Companion}});
            Node companion4 = Tree.AddNode("own11454", "Companion", NodeSize.Small, Branch.Hearth, new UnityEngine.Vector2(-1363f, 879f), mods);
            companion4.Extra = null;
            companion4.Icon = "v2:companions";
            companion4.Category = "Companions";
            companion4.TopicTerms = new System.Collections.Generic.List<string>(){"Companions", "Компаньоны", "companion", "for your companion", "для вашего компаньона"};
            Node parry4 = Tree.AddNode("own11455", "Parry and Buckler", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(80f, -1620f), new ValueTuple<Stat, float>[]{( Stat.ParryBonusPct, 0.05f )});
            parry4.Extra = null;
            parry4.Icon = "v2:parry";
            parry4.Category = "Parrying";
            parry4.TopicTerms = new System.Collections.Generic.List<string>(){"Parrying", "Парирование"};
            Node crit4 = Tree.AddNode("own11456", "Critical Strikes", NodeSize.Small, Branch.Toil, new UnityEngine.Vector2(1363f, 879f), new ValueTuple<Stat, float>[]{( Stat.CritDamagePct, 0.06f )});
            crit4.Extra = null;
            crit4.Icon = "v2:crit";
            crit4.Category = "Critical Strikes";
            crit4.TopicTerms = new System.Collections.Generic.List<string>(){"Critical Strikes", "Критические удары"};
            mods = new System.Collections.Generic.List<Mod>();
            mods.Add(new Mod(Stat.DurationPct, 0.08f, false){Overs = new Subject[]{Subject.Mead, Subject.ConsumedMead}});
            Node mead4 = Tree.AddNode("own11457", "Meads", NodeSize.Small, Branch.Hearth, new UnityEngine.Vector2(-1443f, 741f), mods);
            mead4.Extra = null;
            mead4.Icon = "v2:mead";
            mead4.Category = "Meads";
            mead4.TopicTerms = new System.Collections.Generic.List<string>(){"Meads", "Медовухи", "fermented mead", "consumed mead"};
            Node reserve5 = Tree.AddNode("own11458", "Reserve", NodeSize.Notable, Branch.Flesh, new UnityEngine.Vector2(-220f, -1670f), System.Array.Empty<ValueTuple<Stat, float>>());
            reserve5.Extra = null;
            reserve5.Icon = null;
            reserve5.Category = "";
            mods = new System.Collections.Generic.List<Mod>();
            // ArmorPct 0.3 gated on Condition.Night sets no Form, unlike Midnight Knife's
            // Form.Flat crit entry under the same gate.
            mods.Add(new Mod(Stat.ArmorPct, 0.3f, false){Gates = new Gate[]{new Gate(Condition.Night, 0f)}});
            Node watchByMoonlight = Tree.AddNode("own11459", "Watch by Moonlight", NodeSize.Notable, Branch.Toil, new UnityEngine.Vector2(1556f, 644f), mods);
            watchByMoonlight.Extra = null;
            watchByMoonlight.Icon = "v2:night";
            watchByMoonlight.Category = "Night";
            watchByMoonlight.TopicTerms = new System.Collections.Generic.List<string>(){"Night", "Ночь", "at night"};
            mods = new System.Collections.Generic.List<Mod>();
            // Uses 0.3 with both Companion and FedCompanion, the largest companion DamagePct in
            // this method; the series runs 0.08, 0.12, 0.2, 0.3.
            mods.Add(new Mod(Stat.DamagePct, 0.3f, false){Form = Form.Inc, Overs = new Subject[]{Subject.Companion, Subject.FedCompanion}});
            Node wellFedComrade = Tree.AddNode("own11460", "Well-Fed Comrade", NodeSize.Notable, Branch.Hearth, new UnityEngine.Vector2(-1336f, 1026f), mods);
            wellFedComrade.Extra = null;
            wellFedComrade.Icon = "v2:companions";
            wellFedComrade.Category = "Companions";
            wellFedComrade.Tags = new System.Collections.Generic.List<string>(){"companions"};
            wellFedComrade.TopicTerms = new System.Collections.Generic.List<string>(){"Companions", "Компаньоны", "companion", "for your companion", "для вашего компаньона", "while fed"};
            mods = new System.Collections.Generic.List<Mod>();
            // The Gate comes from Gate.On with Trigger.Dodge, 3f and Subject.None, and the node's
            // TopicTerms add "on dodge" to match.
            mods.Add(new Mod(Stat.StaggerRecoveryPct, 0.2f, false){Gates = new Gate[]{Gate.On(Trigger.Dodge, 3f, Subject.None)}});
            Node briefReply = Tree.AddNode("own11461", "Brief Reply", NodeSize.Notable, Branch.Flesh, new UnityEngine.Vector2(220f, -1670f), mods);
            briefReply.Extra = null;
            briefReply.Icon = "v2:parry";
            briefReply.Category = "Parrying";
            briefReply.TopicTerms = new System.Collections.Generic.List<string>(){"Parrying", "Парирование", "on dodge"};
            briefReply.MasteryNotable = true;
            briefReply.MasteryId = "cat:pov:plan-parry";
            // A new options list is built for Brief Reply. Its six choices match Duelist's Rim's
            // in names, icons and mods, but take ids from o1822 through o1828, so no option id
            // repeats between the two notables.
            options = new System.Collections.Generic.List<NodeOption>();

            option = new NodeOption();
            option.Name = "Готовый ответ";
            option.Id = "o1822";
            option.Icon = "v2m:plan-parry-m-d91c6907";
            option.Broken = false;
            option.Extra = null;
            mods = new System.Collections.Generic.List<Mod>();
            mods.Add(new Mod(Stat.ChargeNextAttack, 1f, false){ Gates = new Gate[]{Gate.On(Trigger.Parry, 0f, Subject.None)} });
            option.Mods = mods;
            options.Add(option);

            options.Add(new NodeOption(){ Name = "Quick Riposte", Id = "o1824", Icon = "v2m:newtry-ParryRecoverPct", Broken = false, Extra = null, Mods = new System.Collections.Generic.List<Mod>(){new Mod(Stat.ParryRecoverPct, 0.15f, false){ Form = Form.Flat }} });
            options.Add(new NodeOption(){ Name = "Stunning Answer", Id = "o1825", Icon = "v2m:newtry-ParryStunArea", Broken = false, Extra = null, Mods = new System.Collections.Generic.List<Mod>(){new Mod(Stat.ParryStunArea, 1f, false){ Form = Form.Flat }} });

            option = new NodeOption();
            option.Name = "Barbed Riposte";
            option.Id = "o1826";
            option.Icon = "v2m:newtry-Thorns";
            option.Broken = false;
            option.Extra = null;
            mods = new System.Collections.Generic.List<Mod>();
            mods.Add(new Mod(Stat.Thorns, 1.5f, true){ Overs = new Subject[]{Subject.ParryResponse} });
            option.Mods = mods;
            options.Add(option);

            options.Add(new NodeOption(){ Name = "Projectile Reflection", Id = "o1827", Icon = "v2m:newtry-ParryReflectProjectile", Broken = false, Extra = null, Mods = new System.Collections.Generic.List<Mod>(){new Mod(Stat.ParryReflectProjectile, 1f, false){ Form = Form.Flat }} });
            options.Add(new NodeOption(){ Name = "◇ Свободный вариант 1", Id = "o1828", Icon = null, Broken = false, Extra = "Резерв темы. Игрового эффекта пока нет.", Mods = new System.Collections.Generic.List<Mod>(){new Mod(Stat.MasterySlot, 1f, false){ Form = Form.Flat }} });
            briefReply.Options = options;

            // Inline Form.Inc CritChance at 0.3, the notable step above the 0.12 given by crit3
            // and crit5. It sits at (1336, 1026), facing Well-Fed Comrade.
            Node warriorsEye = Tree.AddNode("own11462", "Warrior's Eye", NodeSize.Notable, Branch.Toil, new UnityEngine.Vector2(1336f, 1026f), new System.Collections.Generic.List<Mod>(){new Mod(Stat.CritChance, 0.3f, false){Form = Form.Inc}});
            warriorsEye.Extra = null;
            warriorsEye.Icon = "v2:crit";
            warriorsEye.Category = "Critical Strikes";
            warriorsEye.TopicTerms = new System.Collections.Generic.List<string>(){"Critical Strikes", "Критические удары"};
            mods = new System.Collections.Generic.List<Mod>();
            mods.Add(new Mod(Stat.ConsumedBrewEffectPct, 0.15f, false){Overs = new Subject[]{Subject.Mead}});
            // 0.09375 is 3/32, which a float holds exactly. This Form.Flat ResistancePct is gated
            // on Condition.MeadEffectActive and scoped to Subject.Elemental. It sits alongside the
            // ungated 0.15 ConsumedBrewEffectPct entry above it.
            mods.Add(new Mod(Stat.ResistancePct, 0.09375f, false){Form = Form.Flat, Gates = new Gate[]{new Gate(Condition.MeadEffectActive, 0f)}, Overs = new Subject[]{Subject.Elemental}});
            Node brewOfFourWinds = Tree.AddNode("own11463", "Brew of Four Winds", NodeSize.Notable, Branch.Hearth, new UnityEngine.Vector2(-1556f, 644f), mods);
            brewOfFourWinds.Extra = null;
            brewOfFourWinds.Icon = "v2:mead";
            brewOfFourWinds.Category = "Meads";
            // The TopicTerms add "elemental" and the while-affected phrases in both languages,
            // matching the second Mod's subject and gate.
            brewOfFourWinds.TopicTerms = new System.Collections.Generic.List<string>(){"Meads", "Медовухи", "fermented mead", "elemental", "while affected by a mead", "под действием медовухи"};
            Node reserve6 = Tree.AddNode("own11464", "Reserve", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(-150f, -1650f), System.Array.Empty<ValueTuple<Stat, float>>());
            reserve6.Extra = null;
            reserve6.Icon = null;
            reserve6.Category = "";
            Node nightArmour2 = Tree.AddNode("own11465", "Armour", NodeSize.Small, Branch.Toil, new UnityEngine.Vector2(1504f, 695f), new ValueTuple<Stat, float>[]{( Stat.ArmorPct, 0.06f )});
            nightArmour2.Extra = null;
            nightArmour2.Icon = "v2:night";
            nightArmour2.Category = "Night";
            nightArmour2.TopicTerms = new System.Collections.Generic.List<string>(){"Night", "Ночь"};
            mods = new System.Collections.Generic.List<Mod>();
            mods.Add(new Mod(Stat.DamagePct, 0.12f, false){Form = Form.Inc, Overs = new Subject[]{Subject.Companion, Subject.FedCompanion}});
            Node companion5 = Tree.AddNode("own11466", "Companion", NodeSize.Small, Branch.Hearth, new UnityEngine.Vector2(-1354f, 955f), mods);
            companion5.Extra = null;
            companion5.Icon = "v2:companions";
            companion5.Category = "Companions";
            companion5.TopicTerms = new System.Collections.Generic.List<string>(){"Companions", "Компаньоны", "companion", "for your companion", "для вашего компаньона", "while fed"};
            Node parry5 = Tree.AddNode("own11467", "Parry and Buckler", NodeSize.Small, Branch.Flesh, new UnityEngine.Vector2(150f, -1650f), new ValueTuple<Stat, float>[]{( Stat.StaggerRecoveryPct, 0.04f )});
            parry5.Extra = null;
            parry5.Icon = "v2:parry";
            parry5.Category = "Parrying";
            parry5.TopicTerms = new System.Collections.Generic.List<string>(){"Parrying", "Парирование"};
            // Repeats crit3's inline Form.Inc CritChance 0.12 entry, at (1354, 955), the mirror of
            // companion5 at (-1354, 955).
            Node crit5 = Tree.AddNode("own11468", "Critical Strikes", NodeSize.Small, Branch.Toil, new UnityEngine.Vector2(1354f, 955f), new System.Collections.Generic.List<Mod>(){new Mod(Stat.CritChance, 0.12f, false){Form = Form.Inc}});
            crit5.Extra = null;
            crit5.Icon = "v2:crit";
            crit5.Category = "Critical Strikes";
            crit5.TopicTerms = new System.Collections.Generic.List<string>(){"Critical Strikes", "Критические удары"};
            mods = new System.Collections.Generic.List<Mod>();
            // The final node of the block, own11469, at (-1504, 695), opposite nightArmour2 at
            // (1504, 695). Like mead3, it scopes its 0.06 ConsumedBrewEffectPct to Subject.Mead
            // only.
            mods.Add(new Mod(Stat.ConsumedBrewEffectPct, 0.06f, false){Overs = new Subject[]{Subject.Mead}});
            Node mead5 = Tree.AddNode("own11469", "Meads", NodeSize.Small, Branch.Hearth, new UnityEngine.Vector2(-1504f, 695f), mods);
            mead5.Extra = null;
            mead5.Icon = "v2:mead";
            mead5.Category = "Meads";
            mead5.TopicTerms = new System.Collections.Generic.List<string>(){"Meads", "Медовухи", "fermented mead"};
        }
    }
}
