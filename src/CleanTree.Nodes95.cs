/*
 * Registers one batch of passive-tree nodes, own13442 through own13481, by calling Tree.AddNode
 * once per node and then setting display and search fields on the node it returns. Each node has
 * its own brace block so the local n can be reused, and inside a block the order is fixed: AddNode
 * first, then Extra, Icon, Category and, where present, Tags, TopicTerms and mastery data. Most
 * nodes come in groups of six that share a category, branch and icon and sit a few units apart.
 * Each such group has a partner group at the same y with x negated. The only shared state touched
 * is whatever Tree.AddNode updates, and AddNode is fed either a List of Mod objects or an array of
 * (Stat, float) pairs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Jotunn.Utils;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using BepInEx;
using HarmonyLib;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Private, parameterless and void, so it is reached from elsewhere in the partial class
        /// CleanTree and has effect only through Tree.AddNode and the fields assigned on the nodes
        /// it returns.
        /// </summary>
        private static void Nodes95()
        {
            // ---- own13442 ----
            // Adrenaline and Trinkets / Small / pos (-3760,440)
            {
                // The id is the first argument and the display name the second; names repeat
                // across nodes, so the id is what tells nodes apart. Blocks with this Category are
                // own13442, own13448, own13454, own13460, own13466 and own13472, and all six carry
                // the same Category, Tags and TopicTerms.
                var n = Tree.AddNode("own13442", "Adrenaline and Trinkets",
                    NodeSize.Small, Branch.Blood, new Vector2(-3760f, 440f), new List<Mod>
                    {
                        new Mod(Stat.AdrenalineGainPct, 0.08f) { Gates = new[] { Gate.On(Trigger.Block, 3f) } },
                    });
                // Every node in this method sets Extra to null explicitly, and so does every
                // mastery option except o2099, whose Extra holds descriptive text.
                n.Extra = null;
                // Node icons here use the "v2:" prefix, mastery option icons use "v2m:", and the
                // nodes with no mods get a null Icon.
                n.Icon = "v2:adrenaline";
                n.Category = "Adrenaline and Trinkets";
                // In this method, Tags is assigned only on the Adrenaline and Trinkets nodes and
                // on the Phantom Strikes node. Every other node keeps whatever Tags value AddNode
                // gave it.
                n.Tags = new List<string> { "Adrenaline and Trinkets" };
                // TopicTerms hold English and Russian forms of the same topic side by side. When a
                // topic is renamed, keep both forms in step.
                n.TopicTerms = new List<string> { "Adrenaline", "Trinkets", "Адреналин", "Тринкеты" };
            }
            // ---- own13443 ----
            // Crossbows / Small / pos (1499,-3476)
            {
                // The six Crossbows-category nodes pair with six empty Flesh nodes at x negated:
                // own13443 (1499,-3476) with own13446 (-1499,-3476), and in the same way
                // 13449/13452, 13455/13458, 13461/13464, 13467/13470 and 13473/13476. Moving one
                // node without its partner breaks that symmetry.
                var n = Tree.AddNode("own13443", "Crossbows",
                    NodeSize.Small, Branch.Finesse2, new Vector2(1499f, -3476f), new List<Mod>
                    {
                        new Mod(Stat.KnockbackPct, 0.04f) { Overs = new[] { Subject.Bolt } },
                    });
                n.Extra = null;
                n.Icon = "v2:weapon-crossbows";
                n.Category = "Crossbows";
                // "bolt" appears here because the mod targets Subject.Bolt. The crit nodes that
                // target Subject.Crossbows carry "crossbow" and "with crossbows" instead, and
                // own13473, which has both mods, lists all three terms.
                n.TopicTerms = new List<string> { "Crossbows", "Арбалеты", "bolt" };
            }
            // ---- own13444 ----
            // Spores / Small / pos (2261,3036)
            {
                // The Spores nodes pair with the Forging the Link nodes at x negated: own13444
                // (2261,3036) with own13445 (-2261,3036), then 13450/13451, 13456/13457,
                // 13462/13463, 13468/13469 and 13474/13475. This AreaPct mod sets no Form, so it
                // takes whatever Mod defaults to, while the Poisoned Ground area mods set Form.Inc
                // explicitly.
                var n = Tree.AddNode("own13444", "Spores",
                    NodeSize.Small, Branch.Growth, new Vector2(2261f, 3036f), new List<Mod>
                    {
                        new Mod(Stat.AreaPct, 0.04f) { Overs = new[] { Subject.Spore } },
                    });
                n.Extra = null;
                n.Icon = "v2:spores";
                n.Category = "Spores";
                n.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };
            }
            // ---- own13445 ----
            // Forging the Link / Small / pos (-2261,3036)
            {
                // Category and TopicTerms use "Ally Links", not the display name. Grouping
                // therefore follows Category: nodes named "Forging the Link", "Circle of
                // Brotherhood" and "Loyalty to the Bond" all fall under it.
                var n = Tree.AddNode("own13445", "Forging the Link",
                    NodeSize.Small, Branch.Steel, new Vector2(-2261f, 3036f), new List<Mod>
                    {
                        new Mod(Stat.LinkAimAreaPct, 0.04f) { Form = Form.Inc },
                    });
                n.Extra = null;
                n.Icon = "v2:link";
                n.Category = "Ally Links";
                n.TopicTerms = new List<string> { "Ally Links", "Связи с союзниками" };
            }
            // ---- own13446 ----
            // - / Small / pos (-1499,-3476)
            {
                // The name equals the id, and Array.Empty needs its explicit (Stat, float) type
                // argument, which selects the tuple form of AddNode with zero entries. The node
                // has no mods, a null Icon and Category, and no TopicTerms.
                var n = Tree.AddNode("own13446", "own13446",
                    NodeSize.Small, Branch.Flesh, new Vector2(-1499f, -3476f), Array.Empty<(Stat, float)>());
                n.Extra = null;
                n.Icon = null;
                n.Category = null;
            }
            // ---- own13447 ----
            // Poisoned Ground / Small / pos (3760,440)
            {
                // The Poisoned Ground nodes pair with the Adrenaline and Trinkets nodes at x
                // negated: 13447/13442 at (±3760,440), 13453/13448, 13459/13454, 13465/13460,
                // 13471/13466 and 13477/13472. Each of their mods lists two Subjects, GroundEffect
                // and Poison, in its Overs array.
                var n = Tree.AddNode("own13447", "Poisoned Ground",
                    NodeSize.Small, Branch.Growth, new Vector2(3760f, 440f), new List<Mod>
                    {
                        new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.GroundEffect, Subject.Poison } },
                    });
                n.Extra = null;
                n.Icon = "v2:ground-poisoned";
                n.Category = "Poisoned Ground";
                n.TopicTerms = new List<string> { "Poisoned Ground", "source-Poison", "Ground Effects" };
            }
            // ---- own13448 ----
            // Adrenaline and Trinkets / Small / pos (-3830,360)
            {
                // The adrenaline smalls alternate between Trigger.Block and
                // Trigger.ConsecutiveHits, always with 3f as the second argument to Gate.On.
                // own13472 later carries one gate of each kind.
                var n = Tree.AddNode("own13448", "Adrenaline and Trinkets",
                    NodeSize.Small, Branch.Blood, new Vector2(-3830f, 360f), new List<Mod>
                    {
                        new Mod(Stat.AdrenalineGainPct, 0.08f) { Gates = new[] { Gate.On(Trigger.ConsecutiveHits, 3f) } },
                    });
                n.Extra = null;
                n.Icon = "v2:adrenaline";
                n.Category = "Adrenaline and Trinkets";
                n.Tags = new List<string> { "Adrenaline and Trinkets" };
                n.TopicTerms = new List<string> { "Adrenaline", "Trinkets", "Адреналин", "Тринкеты" };
            }
            // ---- own13449 ----
            // Crossbows / Small / pos (1603,-3497)
            {
                // CritChance 0.12 with Form.Inc over Subject.Crossbows. The notable own13467
                // raises the same mod to 0.30, which is 2.5 times 0.12.
                var n = Tree.AddNode("own13449", "Crossbows",
                    NodeSize.Small, Branch.Finesse2, new Vector2(1603f, -3497f), new List<Mod>
                    {
                        new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } },
                    });
                n.Extra = null;
                n.Icon = "v2:weapon-crossbows";
                n.Category = "Crossbows";
                n.TopicTerms = new List<string> { "Crossbows", "Арбалеты", "crossbow", "with crossbows" };
            }
            // ---- own13450 ----
            // Spores / Small / pos (2227,3137)
            {
                // StatusDurationPct over Subject.Spore at 0.08. The notable Lasting Bloom uses
                // 0.20 for the same stat.
                var n = Tree.AddNode("own13450", "Spores",
                    NodeSize.Small, Branch.Growth, new Vector2(2227f, 3137f), new List<Mod>
                    {
                        new Mod(Stat.StatusDurationPct, 0.08f) { Overs = new[] { Subject.Spore } },
                    });
                n.Extra = null;
                n.Icon = "v2:spores";
                n.Category = "Spores";
                n.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };
            }
            // ---- own13451 ----
            // Forging the Link / Small / pos (-2227,3137)
            {
                // Unlike the Pct stats, which use fractions such as 0.04 and 0.08,
                // LinkGraceSeconds uses 0.5 with Form.Flat. The notable own13469 uses 1.25, which
                // is again 2.5 times the small value.
                var n = Tree.AddNode("own13451", "Forging the Link",
                    NodeSize.Small, Branch.Steel, new Vector2(-2227f, 3137f), new List<Mod>
                    {
                        new Mod(Stat.LinkGraceSeconds, 0.5f) { Form = Form.Flat },
                    });
                n.Extra = null;
                n.Icon = "v2:link";
                n.Category = "Ally Links";
                n.TopicTerms = new List<string> { "Ally Links", "Связи с союзниками" };
            }
            // ---- own13452 ----
            // - / Small / pos (-1603,-3497)
            {
                // Empty Flesh node, built the same way as own13446, at x negated from own13449.
                var n = Tree.AddNode("own13452", "own13452",
                    NodeSize.Small, Branch.Flesh, new Vector2(-1603f, -3497f), Array.Empty<(Stat, float)>());
                n.Extra = null;
                n.Icon = null;
                n.Category = null;
            }
            // ---- own13453 ----
            // Poisoned Ground / Small / pos (3830,360)
            {
                // The area counterpart of own13447's damage mod, with the same two Overs subjects
                // and Form.Inc. Venomous Reach raises it from 0.04 to 0.10.
                var n = Tree.AddNode("own13453", "Poisoned Ground",
                    NodeSize.Small, Branch.Growth, new Vector2(3830f, 360f), new List<Mod>
                    {
                        new Mod(Stat.AreaPct, 0.04f) { Form = Form.Inc, Overs = new[] { Subject.GroundEffect, Subject.Poison } },
                    });
                n.Extra = null;
                n.Icon = "v2:ground-poisoned";
                n.Category = "Poisoned Ground";
                n.TopicTerms = new List<string> { "Poisoned Ground", "source-Poison", "Ground Effects" };
            }
            // ---- own13454 ----
            // Adrenaline and Trinkets / Small / pos (-3720,390)
            {
                // This third round of smalls repeats the first round's mods exactly at new
                // positions. For example, own13454 carries own13442's Block-gated 0.08 unchanged,
                // and the following five blocks repeat own13443 through own13447 in the same way.
                var n = Tree.AddNode("own13454", "Adrenaline and Trinkets",
                    NodeSize.Small, Branch.Blood, new Vector2(-3720f, 390f), new List<Mod>
                    {
                        new Mod(Stat.AdrenalineGainPct, 0.08f) { Gates = new[] { Gate.On(Trigger.Block, 3f) } },
                    });
                n.Extra = null;
                n.Icon = "v2:adrenaline";
                n.Category = "Adrenaline and Trinkets";
                n.Tags = new List<string> { "Adrenaline and Trinkets" };
                n.TopicTerms = new List<string> { "Adrenaline", "Trinkets", "Адреналин", "Тринкеты" };
            }
            // ---- own13455 ----
            // Crossbows / Small / pos (1522,-3417)
            {
                // Same mod and TopicTerms as own13443, at (1522,-3417).
                var n = Tree.AddNode("own13455", "Crossbows",
                    NodeSize.Small, Branch.Finesse2, new Vector2(1522f, -3417f), new List<Mod>
                    {
                        new Mod(Stat.KnockbackPct, 0.04f) { Overs = new[] { Subject.Bolt } },
                    });
                n.Extra = null;
                n.Icon = "v2:weapon-crossbows";
                n.Category = "Crossbows";
                n.TopicTerms = new List<string> { "Crossbows", "Арбалеты", "bolt" };
            }
            // ---- own13456 ----
            // Spores / Small / pos (2198,3027)
            {
                // Same AreaPct 0.04 Spore mod as own13444.
                var n = Tree.AddNode("own13456", "Spores",
                    NodeSize.Small, Branch.Growth, new Vector2(2198f, 3027f), new List<Mod>
                    {
                        new Mod(Stat.AreaPct, 0.04f) { Overs = new[] { Subject.Spore } },
                    });
                n.Extra = null;
                n.Icon = "v2:spores";
                n.Category = "Spores";
                n.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };
            }
            // ---- own13457 ----
            // Forging the Link / Small / pos (-2198,3027)
            {
                // Same LinkAimAreaPct 0.04 Form.Inc mod as own13445.
                var n = Tree.AddNode("own13457", "Forging the Link",
                    NodeSize.Small, Branch.Steel, new Vector2(-2198f, 3027f), new List<Mod>
                    {
                        new Mod(Stat.LinkAimAreaPct, 0.04f) { Form = Form.Inc },
                    });
                n.Extra = null;
                n.Icon = "v2:link";
                n.Category = "Ally Links";
                n.TopicTerms = new List<string> { "Ally Links", "Связи с союзниками" };
            }
            // ---- own13458 ----
            // - / Small / pos (-1522,-3417)
            {
                // Empty Flesh node at x negated from own13455.
                var n = Tree.AddNode("own13458", "own13458",
                    NodeSize.Small, Branch.Flesh, new Vector2(-1522f, -3417f), Array.Empty<(Stat, float)>());
                n.Extra = null;
                n.Icon = null;
                n.Category = null;
            }
            // ---- own13459 ----
            // Poisoned Ground / Small / pos (3720,390)
            {
                // Same DamagePct 0.08 mod as own13447, at (3720,390).
                var n = Tree.AddNode("own13459", "Poisoned Ground",
                    NodeSize.Small, Branch.Growth, new Vector2(3720f, 390f), new List<Mod>
                    {
                        new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.GroundEffect, Subject.Poison } },
                    });
                n.Extra = null;
                n.Icon = "v2:ground-poisoned";
                n.Category = "Poisoned Ground";
                n.TopicTerms = new List<string> { "Poisoned Ground", "source-Poison", "Ground Effects" };
            }
            // ---- own13460 ----
            // Shield Riposte / Notable / pos (-3680,340)
            {
                // Notables scale the matching small by 2.5 in most groups: 0.08 becomes 0.20 here,
                // 0.04 becomes 0.10, 0.12 becomes 0.30 and 0.5 seconds becomes 1.25. The node
                // keeps the smalls' Category, Tags, Icon and TopicTerms and changes only the name
                // and size.
                var n = Tree.AddNode("own13460", "Shield Riposte",
                    NodeSize.Notable, Branch.Blood, new Vector2(-3680f, 340f), new List<Mod>
                    {
                        new Mod(Stat.AdrenalineGainPct, 0.20f) { Gates = new[] { Gate.On(Trigger.Block, 3f) } },
                    });
                n.Extra = null;
                n.Icon = "v2:adrenaline";
                n.Category = "Adrenaline and Trinkets";
                n.Tags = new List<string> { "Adrenaline and Trinkets" };
                n.TopicTerms = new List<string> { "Adrenaline", "Trinkets", "Адреналин", "Тринкеты" };
            }
            // ---- own13461 ----
            // Recoil Step / Notable / pos (1546,-3357)
            {
                // This notable has three mods. The first has its own Form, Gates and Overs, the
                // second is a flat AttrFinesse of 15, and the third is CrossbowRecoilMovement 1f
                // with no Form.
                var n = Tree.AddNode("own13461", "Recoil Step",
                    NodeSize.Notable, Branch.Finesse2, new Vector2(1546f, -3357f), new List<Mod>
                    {
                        new Mod(Stat.KnockbackPct, 0.25f)
                        {
                            // These three initializer properties apply only to the KnockbackPct
                            // Mod. Its Trigger.Crit gate is why "on crit" is added to this node's
                            // TopicTerms.
                            Form = Form.Inc,
                            Gates = new[] { Gate.On(Trigger.Crit, 3f) },
                            Overs = new[] { Subject.Bolt }
                        },
                        new Mod(Stat.AttrFinesse, 15f) { Form = Form.Flat },
                        new Mod(Stat.CrossbowRecoilMovement, 1f),
                    });
                n.Extra = null;
                n.Icon = "v2:weapon-crossbows";
                n.Category = "Crossbows";
                n.TopicTerms = new List<string> { "Crossbows", "Арбалеты", "bolt", "on crit" };
            }
            // ---- own13462 ----
            // Breath of Spores / Notable / pos (2134,3017)
            {
                // Notable counterpart of the Spore AreaPct smalls: 0.10 against their 0.04.
                var n = Tree.AddNode("own13462", "Breath of Spores",
                    NodeSize.Notable, Branch.Growth, new Vector2(2134f, 3017f), new List<Mod>
                    {
                        new Mod(Stat.AreaPct, 0.10f) { Overs = new[] { Subject.Spore } },
                    });
                n.Extra = null;
                n.Icon = "v2:spores";
                n.Category = "Spores";
                n.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };
            }
            // ---- own13463 ----
            // Circle of Brotherhood / Notable / pos (-2134,3017)
            {
                // Notable counterpart of the LinkAimAreaPct smalls, 0.10 Form.Inc, and the
                // x-negated partner of own13462.
                var n = Tree.AddNode("own13463", "Circle of Brotherhood",
                    NodeSize.Notable, Branch.Steel, new Vector2(-2134f, 3017f), new List<Mod>
                    {
                        new Mod(Stat.LinkAimAreaPct, 0.10f) { Form = Form.Inc },
                    });
                n.Extra = null;
                n.Icon = "v2:link";
                n.Category = "Ally Links";
                n.TopicTerms = new List<string> { "Ally Links", "Связи с союзниками" };
            }
            // ---- own13464 ----
            // - / Notable / pos (-1546,-3357)
            {
                // Notable-sized but built the same way as the small Flesh nodes, with no mods,
                // Icon or Category.
                var n = Tree.AddNode("own13464", "own13464",
                    NodeSize.Notable, Branch.Flesh, new Vector2(-1546f, -3357f), Array.Empty<(Stat, float)>());
                n.Extra = null;
                n.Icon = null;
                n.Category = null;
            }
            // ---- own13465 ----
            // Blighted Soil / Notable / pos (3680,340)
            {
                // Blighted Soil gates its second mod with the Gate constructor taking a Condition,
                // not with Gate.On and a Trigger. That mod targets Subject.Poisoning, which
                // differs from the Subject.Poison used by the other two. The third mod is a flat
                // CreateGround of 1 over Spell and Poison.
                var n = Tree.AddNode("own13465", "Blighted Soil",
                    NodeSize.Notable, Branch.Growth, new Vector2(3680f, 340f), new List<Mod>
                    {
                        new Mod(Stat.DamagePct, 0.20f) { Form = Form.Inc, Overs = new[] { Subject.GroundEffect, Subject.Poison } },
                        new Mod(Stat.AilmentDamagePct, 0.30f) { Form = Form.Inc, Gates = new[] { new Gate(Condition.OnPoisonedGround) }, Overs = new[] { Subject.Poisoning } },
                        new Mod(Stat.CreateGround, 1f) { Form = Form.Flat, Overs = new[] { Subject.Spell, Subject.Poison } },
                    });
                n.Extra = null;
                n.Icon = "v2:ground-poisoned";
                n.Category = "Poisoned Ground";
                n.TopicTerms = new List<string> { "Poisoned Ground", "source-Poison", "Ground Effects" };
            }
            // ---- own13466 ----
            // Rising Thrill / Notable / pos (-3830,290)
            {
                // Notable counterpart of own13448's ConsecutiveHits-gated gain: 0.20 against 0.08.
                var n = Tree.AddNode("own13466", "Rising Thrill",
                    NodeSize.Notable, Branch.Blood, new Vector2(-3830f, 290f), new List<Mod>
                    {
                        new Mod(Stat.AdrenalineGainPct, 0.20f) { Gates = new[] { Gate.On(Trigger.ConsecutiveHits, 3f) } },
                    });
                n.Extra = null;
                n.Icon = "v2:adrenaline";
                n.Category = "Adrenaline and Trinkets";
                n.Tags = new List<string> { "Adrenaline and Trinkets" };
                n.TopicTerms = new List<string> { "Adrenaline", "Trinkets", "Адреналин", "Тринкеты" };
            }
            // ---- own13467 ----
            // Marksman's Verdict / Notable / pos (1664,-3462)
            {
                // Form is chosen per mod, not per node: CritChance uses Form.Inc at 0.30 while
                // CritDamagePct uses Form.Flat at 0.20, both over Subject.Crossbows.
                var n = Tree.AddNode("own13467", "Marksman's Verdict",
                    NodeSize.Notable, Branch.Finesse2, new Vector2(1664f, -3462f), new List<Mod>
                    {
                        new Mod(Stat.CritChance, 0.30f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } },
                        new Mod(Stat.CritDamagePct, 0.20f) { Form = Form.Flat, Overs = new[] { Subject.Crossbows } },
                    });
                n.Extra = null;
                n.Icon = "v2:weapon-crossbows";
                n.Category = "Crossbows";
                n.TopicTerms = new List<string> { "Crossbows", "Арбалеты", "crossbow", "with crossbows" };
            }
            // ---- own13468 ----
            // Lasting Bloom / Notable / pos (2166,3172)
            {
                // Besides its 0.20 Spore duration mod, this node sets mastery fields below.
                var n = Tree.AddNode("own13468", "Lasting Bloom",
                    NodeSize.Notable, Branch.Growth, new Vector2(2166f, 3172f), new List<Mod>
                    {
                        new Mod(Stat.StatusDurationPct, 0.20f) { Overs = new[] { Subject.Spore } },
                    });
                n.Extra = null;
                n.Icon = "v2:spores";
                n.Category = "Spores";
                n.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };
                // Only own13468 and own13469 in this method set MasteryNotable, MasteryId and
                // Options. Every other node leaves them as AddNode left them.
                n.MasteryNotable = true;
                // Mastery ids are strings with a "cat:pov:" prefix. own13469 uses a different
                // suffix style, "plan-link".
                n.MasteryId = "cat:pov:newtry-spores";
                // Each NodeOption carries its own Id, Icon and Mods list separate from the node's
                // own mods, with Broken set to false explicitly. The option Ids in this method,
                // o2134 and o2135 here and o2096 to o2099 below, are all distinct.
                n.Options = new List<NodeOption> { new NodeOption { Name = "Засеять ударом", Id = "o2134", Icon = "v2m:newtry-SporeOnImpact", Broken = false, Extra = null,
                                     Mods = new List<Mod> { new Mod(Stat.SporeOnImpact, 1f) { Form = Form.Flat } } },
                                 new NodeOption { Name = "Лопнуть по цепи", Id = "o2135", Icon = "v2m:newtry-SporeRelay", Broken = false, Extra = null,
                                     Mods = new List<Mod> { new Mod(Stat.SporeRelay, 1f) { Form = Form.Flat } } } };
            }
            // ---- own13469 ----
            // Loyalty to the Bond / Notable / pos (-2166,3172)
            {
                // LinkGraceSeconds 1.25 Form.Flat, 2.5 times the 0.5 of the small Forging the Link
                // nodes.
                var n = Tree.AddNode("own13469", "Loyalty to the Bond",
                    NodeSize.Notable, Branch.Steel, new Vector2(-2166f, 3172f), new List<Mod>
                    {
                        new Mod(Stat.LinkGraceSeconds, 1.25f) { Form = Form.Flat },
                    });
                n.Extra = null;
                n.Icon = "v2:link";
                n.Category = "Ally Links";
                n.TopicTerms = new List<string> { "Ally Links", "Связи с союзниками" };
                // Second mastery notable, at x negated from Lasting Bloom's position.
                n.MasteryNotable = true;
                n.MasteryId = "cat:pov:plan-link";
                // The first option holds two mods. ModifierTransferPct 0.25 Flat targets
                // AttackSpeedBonuses, and AttackSpeedPct -0.50 over LinkedAlly is the only
                // negative value and the only three-argument Mod constructor call in this method.
                // The last option, LinkAdrenaline, sets no Form and is the only one with a
                // non-null Extra.
                n.Options = new List<NodeOption> { new NodeOption { Name = "Разделить темп", Id = "o2096", Icon = "v2m:newtry-ModifierTransferPct", Broken = false, Extra = null,
                                     Mods = new List<Mod> { new Mod(Stat.ModifierTransferPct, 0.25f) { Form = Form.Flat, Overs = new[] { Subject.AttackSpeedBonuses } },
                                         new Mod(Stat.AttackSpeedPct, -0.50f, true) { Overs = new[] { Subject.LinkedAlly } } } },
                                 new NodeOption { Name = "Связь со спутником", Id = "o2097", Icon = "v2m:plan-link-m-ed854452", Broken = false, Extra = null,
                                     Mods = new List<Mod> { new Mod(Stat.MasteryLink2, 1f) { Form = Form.Flat } } },
                                 new NodeOption { Name = "Командный трамплин", Id = "o2098", Icon = "v2m:plan-link-m-team-launch", Broken = false, Extra = null,
                                     Mods = new List<Mod> { new Mod(Stat.MasteryLink3, 1f) { Form = Form.Flat } } },
                                 new NodeOption { Name = "Адреналин союзников", Id = "o2099", Icon = "v2m:newtry-LinkAdrenaline", Broken = false, Extra = "Действия связанных союзников, дающие адреналин, также дают его носителю. Союзники сохраняют своё начисление; пересылка по цепочке невозможна.",
                                     Mods = new List<Mod> { new Mod(Stat.LinkAdrenaline, 1f) } } };
            }
            // ---- own13470 ----
            // - / Notable / pos (-1664,-3462)
            {
                // Empty notable Flesh node at x negated from own13467.
                var n = Tree.AddNode("own13470", "own13470",
                    NodeSize.Notable, Branch.Flesh, new Vector2(-1664f, -3462f), Array.Empty<(Stat, float)>());
                n.Extra = null;
                n.Icon = null;
                n.Category = null;
            }
            // ---- own13471 ----
            // Venomous Reach / Notable / pos (3830,290)
            {
                // Area notable for Poisoned Ground, 0.10 Form.Inc over GroundEffect and Poison.
                var n = Tree.AddNode("own13471", "Venomous Reach",
                    NodeSize.Notable, Branch.Growth, new Vector2(3830f, 290f), new List<Mod>
                    {
                        new Mod(Stat.AreaPct, 0.10f) { Form = Form.Inc, Overs = new[] { Subject.GroundEffect, Subject.Poison } },
                    });
                n.Extra = null;
                n.Icon = "v2:ground-poisoned";
                n.Category = "Poisoned Ground";
                n.TopicTerms = new List<string> { "Poisoned Ground", "source-Poison", "Ground Effects" };
            }
            // ---- own13472 ----
            // Adrenaline and Trinkets / Small / pos (-3760,340)
            {
                // The last small of each group combines the two earlier small kinds. Here both
                // AdrenalineGainPct 0.08 mods appear as separate entries, each with its own gate,
                // rather than as one merged value.
                var n = Tree.AddNode("own13472", "Adrenaline and Trinkets",
                    NodeSize.Small, Branch.Blood, new Vector2(-3760f, 340f), new List<Mod>
                    {
                        new Mod(Stat.AdrenalineGainPct, 0.08f) { Gates = new[] { Gate.On(Trigger.Block, 3f) } },
                        new Mod(Stat.AdrenalineGainPct, 0.08f) { Gates = new[] { Gate.On(Trigger.ConsecutiveHits, 3f) } },
                    });
                n.Extra = null;
                n.Icon = "v2:adrenaline";
                n.Category = "Adrenaline and Trinkets";
                n.Tags = new List<string> { "Adrenaline and Trinkets" };
                n.TopicTerms = new List<string> { "Adrenaline", "Trinkets", "Адреналин", "Тринкеты" };
            }
            // ---- own13473 ----
            // Crossbows / Small / pos (1586,-3426)
            {
                // Combines own13443's knockback mod and own13449's crit mod, and its TopicTerms
                // are the union of both sets of terms.
                var n = Tree.AddNode("own13473", "Crossbows",
                    NodeSize.Small, Branch.Finesse2, new Vector2(1586f, -3426f), new List<Mod>
                    {
                        new Mod(Stat.KnockbackPct, 0.04f) { Overs = new[] { Subject.Bolt } },
                        new Mod(Stat.CritChance, 0.12f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } },
                    });
                n.Extra = null;
                n.Icon = "v2:weapon-crossbows";
                n.Category = "Crossbows";
                n.TopicTerms = new List<string> { "Crossbows", "Арбалеты", "bolt", "crossbow", "with crossbows" };
            }
            // ---- own13474 ----
            // Spores / Small / pos (2174,3086)
            {
                // Combines the Spore AreaPct 0.04 and StatusDurationPct 0.08 mods.
                var n = Tree.AddNode("own13474", "Spores",
                    NodeSize.Small, Branch.Growth, new Vector2(2174f, 3086f), new List<Mod>
                    {
                        new Mod(Stat.AreaPct, 0.04f) { Overs = new[] { Subject.Spore } },
                        new Mod(Stat.StatusDurationPct, 0.08f) { Overs = new[] { Subject.Spore } },
                    });
                n.Extra = null;
                n.Icon = "v2:spores";
                n.Category = "Spores";
                n.TopicTerms = new List<string> { "Spores", "Споры", "spore", "for spores" };
            }
            // ---- own13475 ----
            // Forging the Link / Small / pos (-2174,3086)
            {
                // Combines LinkAimAreaPct 0.04 Inc and LinkGraceSeconds 0.5 Flat.
                var n = Tree.AddNode("own13475", "Forging the Link",
                    NodeSize.Small, Branch.Steel, new Vector2(-2174f, 3086f), new List<Mod>
                    {
                        new Mod(Stat.LinkAimAreaPct, 0.04f) { Form = Form.Inc },
                        new Mod(Stat.LinkGraceSeconds, 0.5f) { Form = Form.Flat },
                    });
                n.Extra = null;
                n.Icon = "v2:link";
                n.Category = "Ally Links";
                n.TopicTerms = new List<string> { "Ally Links", "Связи с союзниками" };
            }
            // ---- own13476 ----
            // - / Small / pos (-1586,-3426)
            {
                // Empty Flesh node at x negated from own13473, closing that pairing.
                var n = Tree.AddNode("own13476", "own13476",
                    NodeSize.Small, Branch.Flesh, new Vector2(-1586f, -3426f), Array.Empty<(Stat, float)>());
                n.Extra = null;
                n.Icon = null;
                n.Category = null;
            }
            // ---- own13477 ----
            // Poisoned Ground / Small / pos (3760,340)
            {
                // Combines own13447's damage mod and own13453's area mod, both over GroundEffect
                // and Poison.
                var n = Tree.AddNode("own13477", "Poisoned Ground",
                    NodeSize.Small, Branch.Growth, new Vector2(3760f, 340f), new List<Mod>
                    {
                        new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.GroundEffect, Subject.Poison } },
                        new Mod(Stat.AreaPct, 0.04f) { Form = Form.Inc, Overs = new[] { Subject.GroundEffect, Subject.Poison } },
                    });
                n.Extra = null;
                n.Icon = "v2:ground-poisoned";
                n.Category = "Poisoned Ground";
                n.TopicTerms = new List<string> { "Poisoned Ground", "source-Poison", "Ground Effects" };
            }
            // ---- own13478 ----
            // Slam Shockwave / Small / pos (-4150,-168)
            {
                // The last four nodes stand alone, each on its own branch (Thunder, Wind, Death,
                // War). Of them, only Phantom Strikes and Strength share a y with x negated, at
                // (±2220,-3510).
                var n = Tree.AddNode("own13478", "Slam Shockwave",
                    NodeSize.Small, Branch.Thunder, new Vector2(-4150f, -168f), new List<Mod>
                    {
                        new Mod(Stat.AreaPct, 0.04f) { Overs = new[] { Subject.Slam } },
                    });
                n.Extra = null;
                n.Icon = "v2:slam";
                n.Category = "Slams";
                n.TopicTerms = new List<string> { "Slams", "Слэмы", "slam", "with slams" };
            }
            // ---- own13479 ----
            // Phantom Strikes / Small / pos (2220,-3510)
            {
                // A flat 0.04 chance with no Overs. Its Tags are lowercase "phantom" and "melee",
                // unlike the Adrenaline nodes' Tags, which repeat the category name.
                var n = Tree.AddNode("own13479", "Phantom Strikes",
                    NodeSize.Small, Branch.Wind, new Vector2(2220f, -3510f), new List<Mod>
                    {
                        new Mod(Stat.PhantomStrikeChance, 0.04f) { Form = Form.Flat },
                    });
                n.Extra = null;
                n.Icon = "v2:phantom-strikes";
                n.Category = "Phantom Strikes";
                n.Tags = new List<string> { "phantom", "melee" };
                n.TopicTerms = new List<string> { "Phantom Strikes", "Фантомные удары" };
            }
            // ---- own13480 ----
            // Minions / Small / pos (1930,3678)
            {
                // DamagePct 0.08 Form.Inc over Subject.Minion. TopicTerms here list several
                // synonyms in both languages.
                var n = Tree.AddNode("own13480", "Minions",
                    NodeSize.Small, Branch.Death, new Vector2(1930f, 3678f), new List<Mod>
                    {
                        new Mod(Stat.DamagePct, 0.08f) { Form = Form.Inc, Overs = new[] { Subject.Minion } },
                    });
                n.Extra = null;
                n.Icon = "v2:minions";
                n.Category = "Minions";
                n.TopicTerms = new List<string> { "Minions", "Приспешники", "minion", "summon", "summoned creatures", "призыв", "for minions" };
            }
            // ---- own13481 ----
            // Strength / Small / pos (-2220,-3510)
            {
                // Uses the (Stat, float) array form with one pair. That form cannot carry Form,
                // Gates or Overs, so how AttrMight 6 is applied is left to that AddNode overload.
                var n = Tree.AddNode("own13481", "Strength",
                    NodeSize.Small, Branch.War, new Vector2(-2220f, -3510f), new[]
                    {
                        (Stat.AttrMight, 6f)
                    });
                n.Extra = null;
                n.Icon = "v2:attribute-strength";
                n.Category = "Attributes";
                n.TopicTerms = new List<string> { "Attributes", "Атрибуты" };
            }
        }
    }
}
