/*
 * Registers forty passive-tree nodes, numbered 62 through 101 in the header comments, by calling
 * Tree.AddNode once per node in a fixed order. After each call it sets display and lookup
 * properties on the node that AddNode returns. Each node sits in its own brace block so that later
 * blocks can declare the same local names again. AddNode receives one of three argument shapes: a
 * List<Mod>, an array of (Stat, float) pairs, or an empty pair array for nodes with no stats. Many
 * positions come in pairs mirrored across the vertical axis, such as (2662, 1410) and (-2662,
 * 1410).
 */
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no arguments and returns nothing. Its only effects are the forty Tree.AddNode
        /// calls and the property writes on the nodes those calls return.
        /// </summary>
        private static void Nodes62()
        {
            // [62] Poison Penetration (small) own11962
            { string k="own11962", t="Poison Penetration"; int s=(int)NodeSize.Small, b=(int)Branch.Moose; float x=2662.0f, y=1410.0f;
              // The locals k, t, s, b, x and y are filled first and then passed to AddNode. s and
              // b are cast from NodeSize and Branch to int and back again, which leaves the enum
              // values unchanged.
              var m=new System.Collections.Generic.List<Mod>();
              // Poison penetration of 0.04, limited by Overs to Subject.Poison. The notable Green
              // Point (own11968) uses the same stat and subject at 0.12, three times this value.
              m.Add(new Mod(Stat.PenetrationPct,0.04f,false){Form=Form.Flat,Overs=new Subject[]{Subject.Poison}});
              // Each key is "own" followed by 11900 plus the bracketed index in its header
              // comment: [62] gives own11962 and [100] gives own12000. AddNode has to run before
              // the assignments below, because they write to the node it returns.
              var n = Tree.AddNode(k,t,(NodeSize)s,(Branch)b,new Vector2(x,y),m);
              // Extra is set to null and Icon to a "v2:" name. TopicTerms holds the English
              // category label, its Russian counterpart and a lowercase keyword.
              n.Extra=null; n.Icon="v2:poison"; n.Category="Poison and Poisoning"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Poison and Poisoning","Яд и отравление","poison"}; }
            // [63] Area of Effect (small) own11963
            { string k="own11963", t="Area of Effect"; int s=(int)NodeSize.Small, b=(int)Branch.Soul; float x=-2552.0f, y=1600.0f;
              var m=new System.Collections.Generic.List<Mod>();
              // DamagePct is limited by Overs to Subject.Area. The notable Might of the Broad Blow
              // (own11969) repeats this at 0.15, which is 2.5 times 0.06. This node sits at
              // (-2552, 1600), the mirror of the Knives node own11965 at (2552, 1600).
              m.Add(new Mod(Stat.DamagePct,0.06f,false){Form=Form.Inc,Overs=new Subject[]{Subject.Area}});
              var n = Tree.AddNode(k,t,(NodeSize)s,(Branch)b,new Vector2(x,y),m);
              n.Extra=null; n.Icon="v2:area"; n.Category="Area"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Area","Область действия","area"}; }
            // [64] Health and Stamina (small) own11964
            { var n = Tree.AddNode("own11964","Health and Stamina",NodeSize.Small,Branch.Flesh,new Vector2(110.0f,-3010.0f),new System.Collections.Generic.List<Mod>(){new Mod(Stat.MaxHealthFlat,0.03f,false){Form=Form.Inc}});
              n.Extra=null; n.Icon="v2:composite-health-stamina"; n.Category="Health and Stamina"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Health and Stamina","Здоровье и стамина"}; }
            // [65] Knives (small) own11965
            { string k="own11965", t="Knives"; int s=(int)NodeSize.Small, b=(int)Branch.Moose; float x=2552.0f, y=1600.0f;
              var m=new System.Collections.Generic.List<Mod>();
              // Overs names two subjects, Knives and Ailment. Knife's Trace (own11971) uses the
              // same pair at 0.4, 2.5 times this 0.16.
              m.Add(new Mod(Stat.AilmentBuildPct,0.16f,false){Form=Form.Inc,Overs=new Subject[]{Subject.Knives,Subject.Ailment}});
              var n = Tree.AddNode(k,t,(NodeSize)s,(Branch)b,new Vector2(x,y),m);
              n.Extra=null; n.Icon="v2:weapon-knives"; n.Category="Knives"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Knives","Ножи","knife","with knives","ailment","недуг"}; }
            // [66] Resilience (small) own11966
            { var n = Tree.AddNode("own11966","Resilience",NodeSize.Small,Branch.Steel,new Vector2(-2662.0f,1410.0f),new System.Collections.Generic.List<Mod>(){new Mod(Stat.SteadfastReductionPct,0.02f,false){Form=Form.Inc}});
              // Unlike most blocks, this one also sets Tags. Weight of Survival (own11972) sets
              // the same single-entry Tags and TopicTerms. The position (-2662, 1410) mirrors
              // Poison Penetration (own11962).
              n.Extra=null; n.Icon="v2:damage-mitigation"; n.Category="Endurance"; n.Tags=new System.Collections.Generic.List<string>(){"Endurance"}; n.TopicTerms=new System.Collections.Generic.List<string>(){"Endurance"}; }
            // [67] Links of the Fray (notable) own11967
            { var n = Tree.AddNode("own11967","Links of the Fray",NodeSize.Notable,Branch.Flesh,new Vector2(-170.0f,-3080.0f),new System.Collections.Generic.List<Mod>(){new Mod(Stat.DamagePct,0.025f,false){Form=Form.Inc,From=AffixSource.StreakLinks,Per=1f},new Mod(Stat.SeriesLimit,1f,false){Form=Form.Flat}});
              n.Extra=null; n.Icon="v2:attack-combo"; n.Category="Attack Combo"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Attack Combo","Серия атак","combo hit","Combo hit"}; }
            // [68] Green Point (notable) own11968
            { string k="own11968", t="Green Point"; int s=(int)NodeSize.Notable, b=(int)Branch.Moose; float x=2752.0f, y=1393.0f;
              var m=new System.Collections.Generic.List<Mod>();
              // Same stat, Form and subject as own11962 at three times the value. This block also
              // sets a three-entry Tags list that own11962 does not have.
              m.Add(new Mod(Stat.PenetrationPct,0.12f,false){Form=Form.Flat,Overs=new Subject[]{Subject.Poison}});
              var n = Tree.AddNode(k,t,(NodeSize)s,(Branch)b,new Vector2(x,y),m);
              n.Extra=null; n.Icon="v2:poison"; n.Category="Poison and Poisoning"; n.Tags=new System.Collections.Generic.List<string>(){"poison","damage","penetration"}; n.TopicTerms=new System.Collections.Generic.List<string>(){"Poison and Poisoning","Яд и отравление","poison"}; }
            // [69] Might of the Broad Blow (notable) own11969
            { string k="own11969", t="Might of the Broad Blow"; int s=(int)NodeSize.Notable, b=(int)Branch.Soul; float x=-2582.0f, y=1687.0f;
              var m=new System.Collections.Generic.List<Mod>();
              m.Add(new Mod(Stat.DamagePct,0.15f,false){Form=Form.Inc,Overs=new Subject[]{Subject.Area}});
              var n = Tree.AddNode(k,t,(NodeSize)s,(Branch)b,new Vector2(x,y),m);
              n.Extra=null; n.Icon="v2:area"; n.Category="Area"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Area","Область действия","area"}; }
            // [70] Deer's Stature (notable) own11970
            { var n = Tree.AddNode("own11970","Deer's Stature",NodeSize.Notable,Branch.Flesh,new Vector2(170.0f,-3080.0f),new System.Collections.Generic.List<Mod>(){new Mod(Stat.MaxHealthFlat,0.075f,false){Form=Form.Inc}});
              n.Extra=null; n.Icon="v2:composite-health-stamina"; n.Category="Health and Stamina"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Health and Stamina","Здоровье и стамина"}; }
            // [71] Knife's Trace (notable) own11971
            { string k="own11971", t="Knife's Trace"; int s=(int)NodeSize.Notable, b=(int)Branch.Moose; float x=2582.0f, y=1687.0f;
              var m=new System.Collections.Generic.List<Mod>();
              m.Add(new Mod(Stat.AilmentBuildPct,0.4f,false){Form=Form.Inc,Overs=new Subject[]{Subject.Knives,Subject.Ailment}});
              var n = Tree.AddNode(k,t,(NodeSize)s,(Branch)b,new Vector2(x,y),m);
              // Tags mixes Russian and English entries. Any code that matches on Tags sees all
              // five strings exactly as written.
              n.Extra=null; n.Icon="v2:weapon-knives"; n.Category="Knives"; n.Tags=new System.Collections.Generic.List<string>(){"Ножи","недуги","накопление","ailment buildup","Knives"}; n.TopicTerms=new System.Collections.Generic.List<string>(){"Knives","Ножи","knife","with knives","ailment","недуг"}; }
            // [72] Weight of Survival (notable) own11972
            { var n = Tree.AddNode("own11972","Weight of Survival",NodeSize.Notable,Branch.Steel,new Vector2(-2752.0f,1393.0f),new System.Collections.Generic.List<Mod>(){new Mod(Stat.SteadfastReductionPct,0.05f,false){Form=Form.Inc}});
              n.Extra=null; n.Icon="v2:damage-mitigation"; n.Category="Endurance"; n.Tags=new System.Collections.Generic.List<string>(){"Endurance"}; n.TopicTerms=new System.Collections.Generic.List<string>(){"Endurance"}; }
            // [73] Armour Break (small) own11973
            { string k="own11973", t="Armour Break"; int s=(int)NodeSize.Small, b=(int)Branch.Fang; float x=-200.0f, y=-2530.0f;
              var m=new System.Collections.Generic.List<Mod>();
              // Overs limits this DamagePct to Subject.VsArmourBroken. An identical node appears
              // later as own11985 at a different position. The notable own11979 uses the same mod
              // at 0.3, 2.5 times 0.12.
              m.Add(new Mod(Stat.DamagePct,0.12f,false){Form=Form.Inc,Overs=new Subject[]{Subject.VsArmourBroken}});
              var n = Tree.AddNode(k,t,(NodeSize)s,(Branch)b,new Vector2(x,y),m);
              n.Extra=null; n.Icon="v2:armour-break"; n.Category="Armour Break"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Armour Break","Разрушение брони","against enemies with broken armour"}; }
            // [74] Small Passive Skill II (small) own11974
            { var n = Tree.AddNode("own11974","",NodeSize.Small,Branch.Toil,new Vector2(2291.0f,1092.0f),System.Array.Empty<(Stat,float)>());
              n.Extra=null; n.Icon=null; n.Category=""; }
            // [75] Small Passive Skill II (small) own11975
            { var n = Tree.AddNode("own11975","",NodeSize.Small,Branch.Steel,new Vector2(-2091.0f,1438.0f),System.Array.Empty<(Stat,float)>());
              n.Extra=null; n.Icon=null; n.Category=""; }
            // [76] Offensive Stagger (small) own11976
            { string k="own11976", t="Offensive Stagger"; int s=(int)NodeSize.Small, b=(int)Branch.Fang; float x=200.0f, y=-2530.0f;
              var m=new System.Collections.Generic.List<Mod>();
              // Overs names Blunt and Staggering. Troll's Weight (own11982) uses the same pair at
              // 0.4. This node sits at (200, -2530), mirroring Armour Break (own11973) at (-200,
              // -2530).
              m.Add(new Mod(Stat.AilmentBuildPct,0.16f,false){Form=Form.Inc,Overs=new Subject[]{Subject.Blunt,Subject.Staggering}});
              var n = Tree.AddNode(k,t,(NodeSize)s,(Branch)b,new Vector2(x,y),m);
              n.Extra=null; n.Icon="v2:stagger"; n.Category="Stagger"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Stagger","Оглушение","blunt","stagger"}; }
            // [77] Small Passive Skill II (small) own11977
            { var n = Tree.AddNode("own11977","",NodeSize.Small,Branch.Toil,new Vector2(2091.0f,1438.0f),System.Array.Empty<(Stat,float)>());
              n.Extra=null; n.Icon=null; n.Category=""; }
            // [78] Small Passive Skill II (small) own11978
            { var n = Tree.AddNode("own11978","",NodeSize.Small,Branch.Steel,new Vector2(-2291.0f,1092.0f),System.Array.Empty<(Stat,float)>());
              n.Extra=null; n.Icon=null; n.Category=""; }
            // [79] Strike Into the Breach (notable) own11979
            { string k="own11979", t="Strike Into the Breach"; int s=(int)NodeSize.Notable, b=(int)Branch.Fang; float x=-123.0f, y=-2573.0f;
              var m=new System.Collections.Generic.List<Mod>();
              m.Add(new Mod(Stat.DamagePct,0.3f,false){Form=Form.Inc,Overs=new Subject[]{Subject.VsArmourBroken}});
              var n = Tree.AddNode(k,t,(NodeSize)s,(Branch)b,new Vector2(x,y),m);
              n.Extra=null; n.Icon="v2:armour-break"; n.Category="Armour Break"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Armour Break","Разрушение брони","against enemies with broken armour"};
              // This is the only node in the method that sets MasteryNotable, MasteryId and
              // Options. Every other node leaves them untouched.
              n.MasteryNotable=true; n.MasteryId="cat:pov:plan-armourbreak";
              // Five options with Ids o1758 to o1762 in sequence, each with Broken=false,
              // Extra=null and exactly one Mod. Their names mix Russian and English. The second
              // option's Mod has an empty initializer, so none of Form, Overs or From is set on
              // it. The fifth ties AilmentBuildPct 0.25 on Corrosion to
              // AffixSource.TargetImpaleStacks with Per=1f.
              n.Options=new System.Collections.Generic.List<NodeOption>()
              { new NodeOption{ Name="Зазубренный пролом", Id="o1758", Icon="v2m:plan-armourbreak-m-3de72e1d", Broken=false, Extra=null, Mods=new System.Collections.Generic.List<Mod>(){ new Mod(Stat.Conversion, 0.225f, false){ Form=Form.Inc, Overs=new Subject[]{Subject.Blunt,Subject.Slashing,Subject.VsArmourBroken} } } },
                new NodeOption{ Name="Обломки брони", Id="o1759", Icon="v2m:plan-armourbreak-m-8a2b74a0", Broken=false, Extra=null, Mods=new System.Collections.Generic.List<Mod>(){ new Mod(Stat.MasteryArmourbreak2, 1f, false){} } },
                new NodeOption{ Name="Bared to the Bone", Id="o1760", Icon="v2m:newtry-CorrosionStun", Broken=false, Extra=null, Mods=new System.Collections.Generic.List<Mod>(){ new Mod(Stat.CorrosionStun, 1f, false){ Form=Form.Flat } } },
                new NodeOption{ Name="Рассекающий пролом", Id="o1761", Icon="v2m:newtry-AilmentSource", Broken=false, Extra=null, Mods=new System.Collections.Generic.List<Mod>(){ new Mod(Stat.AilmentSource, 1f, false){ Overs=new Subject[]{Subject.Slashing,Subject.Corrosion} } } },
                new NodeOption{ Name="Расклинить броню", Id="o1762", Icon="v2m:newtry-WedgeTheArmour", Broken=false, Extra=null, Mods=new System.Collections.Generic.List<Mod>(){ new Mod(Stat.AilmentBuildPct, 0.25f, false){ Form=Form.Inc, Overs=new Subject[]{Subject.Corrosion}, From=AffixSource.TargetImpaleStacks,Per=1f } } } };
            }
            // [80] Small Passive Skill III (notable) own11980
            { var n = Tree.AddNode("own11980","",NodeSize.Notable,Branch.Toil,new Vector2(2290.0f,1180.0f),System.Array.Empty<(Stat,float)>());
              // Empty node like own11974, but added with NodeSize.Notable and still given no title
              // and no stats.
              n.Extra=null; n.Icon=null; n.Category=""; }
            // [81] Small Passive Skill III (notable) own11981
            { var n = Tree.AddNode("own11981","",NodeSize.Notable,Branch.Steel,new Vector2(-2167.0f,1393.0f),System.Array.Empty<(Stat,float)>());
              // Notable-size empty node at (-2167, 1393), mirroring the Toil node own11983 at
              // (2167, 1393).
              n.Extra=null; n.Icon=null; n.Category=""; }
            // [82] Troll's Weight (notable) own11982
            { string k="own11982", t="Troll's Weight"; int s=(int)NodeSize.Notable, b=(int)Branch.Fang; float x=123.0f, y=-2573.0f;
              var m=new System.Collections.Generic.List<Mod>();
              // Same stat and subjects as Offensive Stagger (own11976) at 0.4 instead of 0.16. It
              // sits at (123, -2573), mirroring Strike Into the Breach at (-123, -2573).
              m.Add(new Mod(Stat.AilmentBuildPct,0.4f,false){Form=Form.Inc,Overs=new Subject[]{Subject.Blunt,Subject.Staggering}});
              var n = Tree.AddNode(k,t,(NodeSize)s,(Branch)b,new Vector2(x,y),m);
              n.Extra=null; n.Icon="v2:stagger"; n.Category="Stagger"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Stagger","Оглушение","blunt","stagger"}; }
            // [83] Small Passive Skill III (notable) own11983
            { var n = Tree.AddNode("own11983","",NodeSize.Notable,Branch.Toil,new Vector2(2167.0f,1393.0f),System.Array.Empty<(Stat,float)>());
              n.Extra=null; n.Icon=null; n.Category=""; }
            // [84] Small Passive Skill III (notable) own11984
            { var n = Tree.AddNode("own11984","",NodeSize.Notable,Branch.Steel,new Vector2(-2290.0f,1180.0f),System.Array.Empty<(Stat,float)>());
              n.Extra=null; n.Icon=null; n.Category=""; }
            // [85] Armour Break (small) own11985
            { string k="own11985", t="Armour Break"; int s=(int)NodeSize.Small, b=(int)Branch.Fang; float x=-60.0f, y=-2640.0f;
              // Repeats own11973 exactly except for the key and position (-60, -2640). Because the
              // two share a title, only the key tells them apart.
              var m=new System.Collections.Generic.List<Mod>();
              m.Add(new Mod(Stat.DamagePct,0.12f,false){Form=Form.Inc,Overs=new Subject[]{Subject.VsArmourBroken}});
              var n = Tree.AddNode(k,t,(NodeSize)s,(Branch)b,new Vector2(x,y),m);
              n.Extra=null; n.Icon="v2:armour-break"; n.Category="Armour Break"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Armour Break","Разрушение брони","against enemies with broken armour"}; }
            // [86] Small Passive Skill II (small) own11986
            { var n = Tree.AddNode("own11986","",NodeSize.Small,Branch.Toil,new Vector2(2316.0f,1268.0f),System.Array.Empty<(Stat,float)>());
              // Empty Toil node at (2316, 1268). Its mirror on Branch.Steel is own11990 at (-2316,
              // 1268).
              n.Extra=null; n.Icon=null; n.Category=""; }
            // [87] Small Passive Skill II (small) own11987
            { var n = Tree.AddNode("own11987","",NodeSize.Small,Branch.Steel,new Vector2(-2256.0f,1372.0f),System.Array.Empty<(Stat,float)>());
              n.Extra=null; n.Icon=null; n.Category=""; }
            // [88] Offensive Stagger (small) own11988
            { string k="own11988", t="Offensive Stagger"; int s=(int)NodeSize.Small, b=(int)Branch.Fang; float x=60.0f, y=-2640.0f;
              var m=new System.Collections.Generic.List<Mod>();
              // Identical to own11976 apart from the key and position (60, -2640). It mirrors the
              // second Armour Break node at (-60, -2640).
              m.Add(new Mod(Stat.AilmentBuildPct,0.16f,false){Form=Form.Inc,Overs=new Subject[]{Subject.Blunt,Subject.Staggering}});
              var n = Tree.AddNode(k,t,(NodeSize)s,(Branch)b,new Vector2(x,y),m);
              n.Extra=null; n.Icon="v2:stagger"; n.Category="Stagger"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Stagger","Оглушение","blunt","stagger"}; }
            // [89] Small Passive Skill II (small) own11989
            { var n = Tree.AddNode("own11989","",NodeSize.Small,Branch.Toil,new Vector2(2256.0f,1372.0f),System.Array.Empty<(Stat,float)>());
              n.Extra=null; n.Icon=null; n.Category=""; }
            // [90] Small Passive Skill II (small) own11990
            { var n = Tree.AddNode("own11990","",NodeSize.Small,Branch.Steel,new Vector2(-2316.0f,1268.0f),System.Array.Empty<(Stat,float)>());
              n.Extra=null; n.Icon=null; n.Category=""; }
            // [91] Health Leech (small) own11991
            { var n = Tree.AddNode("own11991","Health Leech",NodeSize.Small,Branch.Flesh,new Vector2(-200.0f,-2410.0f),new System.Collections.Generic.List<Mod>(){new Mod(Stat.LifestealPct,0.002f,false){Form=Form.Flat}});
              n.Extra=null; n.Icon="v2:life-leech"; n.Category="Leech"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Leech","Похищение здоровья","life leech","здоровье"}; }
            // [92] Eitr (small) own11992
            { var n = Tree.AddNode("own11992","Eitr",NodeSize.Small,Branch.Toil,new Vector2(2187.0f,1032.0f),new System.Collections.Generic.List<Mod>(){new Mod(Stat.MaxEitrFlat,5f,false){Form=Form.Flat}});
              n.Extra=null; n.Icon="v2:eitr"; n.Category="Eitr"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Eitr","Эйтр"}; }
            // [93] Armour and Rune Shield (small) own11993
            { var n = Tree.AddNode("own11993","Armour and Rune Shield",NodeSize.Small,Branch.Steel,new Vector2(-1987.0f,1378.0f),new (Stat,float)[]{(Stat.ArmorPct,0.06f),(Stat.ShieldPct,0.05f)});
              n.Extra=null; n.Icon="v2:composite-armour-rune"; n.Category="Armour and Rune Shield"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Armour and Rune Shield","Броня и рунный щит"}; }
            // [94] Parry (small) own11994
            { var n = Tree.AddNode("own11994","Parry",NodeSize.Small,Branch.Flesh,new Vector2(200.0f,-2410.0f),new System.Collections.Generic.List<Mod>(){new Mod(Stat.ParryBonusPct,0.05f,false){Form=Form.Inc}});
              n.Extra=null; n.Icon="v2:parry"; n.Category="Parrying"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Parrying","Парирование","parry bonus","множитель парирования"}; }
            // [95] Evasion and Rune Shield (small) own11995
            { var n = Tree.AddNode("own11995","Evasion and Rune Shield",NodeSize.Small,Branch.Toil,new Vector2(1987.0f,1378.0f),new (Stat,float)[]{(Stat.EvasionRatingPct,0.03f),(Stat.ShieldPct,0.05f)});
              // Pairs EvasionRatingPct 0.03 with the same ShieldPct 0.05 as the armour node. Its
              // position (1987, 1378) mirrors own11993 at (-1987, 1378).
              n.Extra=null; n.Icon="v2:composite-evasion-rune"; n.Category="Evasion and Rune Shield"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Evasion and Rune Shield","Уклонение и рунный щит"}; }
            // [96] Area at Full Eitr (small) own11996
            { string k="own11996", t="Area at Full Eitr"; int s=(int)NodeSize.Small, b=(int)Branch.Soul; float x=-2187.0f, y=1032.0f;
              var m=new System.Collections.Generic.List<Mod>();
              // This is the only node-level mod in the method without a Form. Instead it is
              // conditioned by one Gate built from Condition.FullEitr and 0f. It uses
              // Stat.AreaPct, a different stat from the DamagePct-with-Subject.Area form used by
              // own11963.
              m.Add(new Mod(Stat.AreaPct,0.06f,false){Gates=new Gate[]{new Gate(Condition.FullEitr,0f)}});
              var n = Tree.AddNode(k,t,(NodeSize)s,(Branch)b,new Vector2(x,y),m);
              n.Extra=null; n.Icon="v2:eitr"; n.Category="Eitr"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Eitr","Эйтр","area of effect","область эффекта","full eitr","полный эйтр"}; }
            // [97] Health Leech (small) own11997
            { var n = Tree.AddNode("own11997","Health Leech",NodeSize.Small,Branch.Flesh,new Vector2(-190.0f,-2340.0f),new System.Collections.Generic.List<Mod>(){new Mod(Stat.LifestealPct,0.002f,false){Form=Form.Flat}});
              // Second Health Leech node with the same mod as own11991. Its position (-190, -2340)
              // mirrors the Parry node own12000 at (190, -2340).
              n.Extra=null; n.Icon="v2:life-leech"; n.Category="Leech"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Leech","Похищение здоровья","life leech","здоровье"}; }
            // [98] Eitr (small) own11998
            { var n = Tree.AddNode("own11998","Eitr",NodeSize.Small,Branch.Toil,new Vector2(2121.0f,1005.0f),new System.Collections.Generic.List<Mod>(){new Mod(Stat.MaxEitrFlat,5f,false){Form=Form.Flat}});
              n.Extra=null; n.Icon="v2:eitr"; n.Category="Eitr"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Eitr","Эйтр"}; }
            // [99] Armour and Rune Shield (small) own11999
            { var n = Tree.AddNode("own11999","Armour and Rune Shield",NodeSize.Small,Branch.Steel,new Vector2(-1931.0f,1335.0f),new (Stat,float)[]{(Stat.ArmorPct,0.06f),(Stat.ShieldPct,0.05f)});
              // Duplicate of own11993 at (-1931, 1335), mirrored by the evasion node own12001 at
              // (1931, 1335).
              n.Extra=null; n.Icon="v2:composite-armour-rune"; n.Category="Armour and Rune Shield"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Armour and Rune Shield","Броня и рунный щит"}; }
            // [100] Parry (small) own12000
            { var n = Tree.AddNode("own12000","Parry",NodeSize.Small,Branch.Flesh,new Vector2(190.0f,-2340.0f),new System.Collections.Generic.List<Mod>(){new Mod(Stat.ParryBonusPct,0.05f,false){Form=Form.Inc}});
              // Same ParryBonusPct 0.05 as own11994. Both Parry nodes are on Branch.Flesh and
              // mirror the two Health Leech nodes on x.
              n.Extra=null; n.Icon="v2:parry"; n.Category="Parrying"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Parrying","Парирование","parry bonus","множитель парирования"}; }
            // [101] Evasion and Rune Shield (small) own12001
            { var n = Tree.AddNode("own12001","Evasion and Rune Shield",NodeSize.Small,Branch.Toil,new Vector2(1931.0f,1335.0f),new (Stat,float)[]{(Stat.EvasionRatingPct,0.03f),(Stat.ShieldPct,0.05f)});
              // Last node registered by this method. Its values match own11995, and only the key
              // and position differ.
              n.Extra=null; n.Icon="v2:composite-evasion-rune"; n.Category="Evasion and Rune Shield"; n.TopicTerms=new System.Collections.Generic.List<string>(){"Evasion and Rune Shield","Уклонение и рунный щит"}; }
        }
    }
}
