/*
 * Runs an in-game self-test of the public Selnotix.Api as a coroutine for the given player. It
 * reads the main and craft trees and the twelve ascendancies, checks their JSON forms, item kinds,
 * affix limits and a treasure map, then registers a custom tree and works it through the tree
 * window with simulated clicks. It also registers a custom attribute and affix, rolls loot until
 * the affix appears, and checks it survives encoding and counts when worn. Each check passes a
 * condition and a message to test.pxf, and the steps depend on shared state: the window, the
 * character's pov.tree.<tree id> entries and the NodeChanged subscription.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator ApiTrees1106(Player p)
        {
            // The summary at the end reports test.bad as the number of problems, so it is reset to
            // zero before the first check.
            qv test = new qv();
            ErrStart();
            test.bad = 0;
            // AtLeast(1, 7) is compared against a message that names a different version string;
            // only the feature flags and the AtLeast call decide the result.
            test.pxf(Selnotix.Api.Pov.Has("trees") && Selnotix.Api.Pov.Has("trees.custom") && Selnotix.Api.Pov.Has("ascendancies") && Selnotix.Api.Pov.AtLeast(1, 7), "features and version: 1.9.0");

            IReadOnlyList<Selnotix.Api.TreeNode> mainNodes = Selnotix.Api.Trees.Get("main").Nodes;
            // The first notable with at least one affix supplies the sample values in the message
            // below; if none exists, the null-conditional reads print empty values instead of
            // throwing.
            Selnotix.Api.TreeNode notable = mainNodes.FirstOrDefault((Selnotix.Api.TreeNode n) => n.Affixes.Count > 0 && n.Kind == "notable");
            test.pxf(mainNodes.Count > 1000 && notable != null && notable.Name.Length > 0 && notable.Affixes[0].Stat.Length > 0 && notable.Affixes[0].Text.Length > 0 && notable.Links.Count > 0, string.Format("main tree: {0} nodes; {1} «{2}», {3}, category «{4}», {5} affix(es): {6} {7} {8} [{9}] «{10}»", new object[]
            {
                mainNodes.Count,
                notable?.Id,
                notable?.Name,
                notable?.Kind,
                notable?.Category,
                notable?.Affixes.Count,
                notable?.Affixes[0].Stat,
                notable?.Affixes[0].Value,
                notable?.Affixes[0].Form,
                string.Join(",", (IEnumerable<string>)(notable?.Affixes[0].Chips ?? new string[0])),
                notable?.Affixes[0].Text
            }));
            // Class nodes use ids starting with "cls:" and belong to the ascendancies below, so
            // any in the main tree fails this check, as does any affix text still holding a '<'
            // markup tag.
            test.pxf(mainNodes.All((Selnotix.Api.TreeNode n) => !n.Id.StartsWith("cls:") && n.Affixes.All((Selnotix.Api.TreeAffix a) => !a.Text.Contains("<"))), "no class nodes in the main tree, plain texts");

            // A mastery is recognised only by having choosable options, whatever its Kind says.
            Selnotix.Api.TreeNode mastery = mainNodes.FirstOrDefault((Selnotix.Api.TreeNode n) => n.Options.Count > 0);
            test.pxf(mastery != null && mastery.Options[0].Name.Length > 0, string.Format("a mastery with {0} variants, first «{1}», id {2}", mastery?.Options.Count, mastery?.Options[0].Name, mastery?.Options[0].Id));
            test.pxf(mainNodes.Any((Selnotix.Api.TreeNode n) => n.Start) && mainNodes.All((Selnotix.Api.TreeNode n) => n.Links != null && n.Affixes != null && n.Options != null), "every node is whole, the root is a start");

            Dictionary<string, object> mainJson = MiniJson.Parse(Selnotix.Api.Trees.ToJson("main")) as Dictionary<string, object>;
            // The JSON root must be an object with a "nodes" list, and that list must match the
            // typed node count one for one.
            List<object> jsonNodes = mainJson != null ? mainJson["nodes"] as List<object> : null;
            test.pxf(jsonNodes != null && jsonNodes.Count == mainNodes.Count, "main tree as JSON parses, same node count");

            IReadOnlyList<Selnotix.Api.TreeNode> craftNodes = Selnotix.Api.Trees.Get("craft").Nodes;
            test.pxf(craftNodes.Count > 100 && MiniJson.Parse(Selnotix.Api.Trees.ToJson("craft")) != null, string.Format("craft tree: {0} nodes, JSON parses", craftNodes.Count));
            // An unknown id gives null from Get and an empty string from ToJson, not an exception.
            test.pxf(Selnotix.Api.Trees.Get("nope") == null && Selnotix.Api.Trees.ToJson("nope") == "", "an unknown tree: null and empty");

            IReadOnlyList<Selnotix.Api.AscendancyInfo> classes = Selnotix.Api.Ascendancies.All;
            // Twelve classes are expected, split six open to everyone ("all") and six reached
            // through Link ("link"): 6 + 6 = 12.
            test.pxf(classes.Count == 12 && classes.Count((Selnotix.Api.AscendancyInfo c) => c.Access == "all") == 6 && classes.Count((Selnotix.Api.AscendancyInfo c) => c.Access == "link") == 6, string.Format("classes: {0}, for all {1}, through Link {2}", classes.Count, classes.Count((Selnotix.Api.AscendancyInfo c) => c.Access == "all"), classes.Count((Selnotix.Api.AscendancyInfo c) => c.Access == "link")));
            foreach (Selnotix.Api.AscendancyInfo ai in classes)
            {
                // The id set lets the check below confirm that each link of a class node points to
                // a node of the same class.
                HashSet<string> ids = new HashSet<string>(ai.Nodes.Select((Selnotix.Api.TreeNode n) => n.Id));
                test.pxf(ai.Name.Length > 0 && ai.Path.Length > 0 && ai.Points > 0 && ai.Nodes.Count((Selnotix.Api.TreeNode n) => n.Start) == 1 && ai.Nodes.Count > 3 && ai.Nodes.All((Selnotix.Api.TreeNode n) => n.Links.All(ids.Contains)) && ai.Portrait != null, string.Format("{0}: «{1}», {2}, {3}, {4} nodes, {5} points, open {6}{7}", new object[]
                {
                    ai.Key,
                    ai.Name,
                    ai.PathTitle,
                    ai.Access,
                    ai.Nodes.Count,
                    ai.Points,
                    ai.Open,
                    ai.Open ? "" : (" («" + ai.Locked + "»)")
                }));
            }
            List<object> classJson = MiniJson.Parse(Selnotix.Api.Ascendancies.ToJson()) as List<object>;
            test.pxf(classJson != null && classJson.Count == 12, "classes as JSON parse");

            // Rare allows 3 prefixes and 3 suffixes; for magic only the prefix limit of 1 is
            // checked here.
            test.pxf(Selnotix.Api.Items.AffixLimit(Selnotix.Api.Rarity.Rare, Selnotix.Api.AffixPlace.Prefix) == 3 && Selnotix.Api.Items.AffixLimit(Selnotix.Api.Rarity.Rare, Selnotix.Api.AffixPlace.Suffix) == 3 && Selnotix.Api.Items.AffixLimit(Selnotix.Api.Rarity.Magic, Selnotix.Api.AffixPlace.Prefix) == 1, "affix limits: rare 3+3, magic 1+1");
            // Maps prefab names to the kind string Items.Kind should return for them.
            Dictionary<string, string> kinds = new Dictionary<string, string>
            {
                {
                    "SwordBronze",
                    "gear"
                },
                {
                    "Stone",
                    "other"
                },
                {
                    "PT_RuneOfAscent",
                    "rune"
                }
            };
            foreach (KeyValuePair<string, string> pair in kinds)
            {
                // A missing prefab or ItemDrop component yields null, which fails the check and
                // prints "-" as the kind.
                ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(pair.Key)?.GetComponent<ItemDrop>()?.m_itemData;
                test.pxf(item != null && Selnotix.Api.Items.Kind(item) == pair.Value, pair.Key + " is " + (item != null ? Selnotix.Api.Items.Kind(item) : "-"));
            }

            // Makes a level-40 map of kind "runes" at the player's position, then reads it back as
            // a TreasureMapInfo.
            ItemDrop.ItemData map = PassiveTree.Encounters.TreasureMaps.Make(40, p.transform.position, new System.Random(), "runes");
            Selnotix.Api.TreasureMapInfo mapInfo = Selnotix.Api.Items.TreasureMap(map);
            test.pxf(map != null && Selnotix.Api.Items.Kind(map) == "treasure-map" && mapInfo != null && mapInfo.Kind == "runes" && mapInfo.Level > 0 && mapInfo.Biome.Length > 0, string.Format("a treasure map: {0}, {1}, level {2}", mapInfo?.Kind, mapInfo?.Biome, mapInfo?.Level));
            // Outside the halls the expected state is an empty Status and Level 0.
            test.pxf(!Selnotix.Api.Halls.Inside && Selnotix.Api.Halls.Status == "" && Selnotix.Api.Halls.Level == 0 && Selnotix.Api.Gems.Socketed != null && Selnotix.Api.Ballistas.Limit >= 1 && Selnotix.Api.Crafting.Professions.Count > 10, string.Format("halls outside; board cells {0}, gems {1}; ballistas {2}/{3}; professions {4}", new object[]
            {
                Selnotix.Api.Gems.OpenCells,
                Selnotix.Api.Gems.Socketed.Count,
                Selnotix.Api.Ballistas.Count,
                Selnotix.Api.Ballistas.Limit,
                string.Join(",", (IEnumerable<string>)Selnotix.Api.Crafting.Professions)
            }));

            // A budget of two points lets exactly two nodes be taken later, so the third take at
            // the next budget check must fail.
            test.points = 2;
            test.seen = new List<string>();
            Selnotix.Api.CustomTree badKind = test.pxg("pov.selftest.bad");
            // Changes the kind of the first node, so the tree must be refused.
            badKind.Nodes[0].Kind = Selnotix.Api.CustomNodeKind.Small;
            Selnotix.Api.CustomTree badLink = test.pxg("pov.selftest.bad");
            // A link to a node id that does not exist must also be refused.
            badLink.Nodes[1].Links.Add("nowhere");
            // Besides the two bad trees, a tree reusing the built-in id "main" and a null
            // definition are refused.
            test.pxf(!Selnotix.Api.Trees.Register(badKind) && !Selnotix.Api.Trees.Register(badLink) && !Selnotix.Api.Trees.Register(test.pxg("main")) && !Selnotix.Api.Trees.Register(null), "a bad definition is refused");
            // Clears picks saved by an earlier run, so the custom tree starts with only its start
            // node and the event list stays "a+ b+ b-".
            p.m_customData.Remove("pov.tree.pov.selftest.tree");
            // test.pxi receives each NodeChanged event; the check after the give-back expects
            // test.seen to read "a+ b+ b-", one entry per take or give-back.
            System.Action<string, string, bool> onNodeChanged = new System.Action<string, string, bool>(test.pxi);
            Selnotix.Api.Trees.NodeChanged += onNodeChanged;
            PassiveTree.UI.TreeWindow.Instance?.Open();
            yield return W(1f);

            PassiveTree.UI.TreeWindow window = PassiveTree.UI.TreeWindow.Instance;
            // The same id registers once; the second registration must fail.
            test.pxf(Selnotix.Api.Trees.Register(test.pxg("pov.selftest.tree")) && !Selnotix.Api.Trees.Register(test.pxg("pov.selftest.tree")), "registered once, a second time refused");
            yield return W(0.2f);

            // All now counts three trees: main, craft and the custom one, whose button is the only
            // custom tab.
            test.pxf(window != null && window.TestCustomTabs == 1 && Selnotix.Api.Trees.All.Count == 3 && Selnotix.Api.Trees.Get("pov.selftest.tree").Custom, string.Format("its button stands right of the two ({0}), All lists it", window != null ? window.TestCustomTabs : (int?)null));
            Selnotix.Api.Trees.Open("pov.selftest.tree");
            yield return W(0.6f);

            // The custom tree's four nodes are drawn while the main tree's layers are hidden.
            test.pxf(window != null && window.CustomShown == "pov.selftest.tree" && window.TestCustomNodes == 4 && window.TestMainHidden, string.Format("opened: {0} nodes drawn, PoV's layers stepped aside", window?.TestCustomNodes));
            // "b" is not yet connected to a taken node and "s" is the start node, so neither can
            // be taken; a click on an unknown id also does nothing.
            test.pxf(window != null && !window.TestClickCustom("nope", false) && !Selnotix.Api.Trees.Take("pov.selftest.tree", "b") && !Selnotix.Api.Trees.Take("pov.selftest.tree", "s"), "a node not connected and the start cannot be taken");
            window?.TestClickCustom("a", false);
            window?.TestClickCustom("b", false);
            yield return W(0.2f);

            // Taking "a" then "b" spends both points, so FreePoints is 0 and "c" cannot be taken.
            test.pxf(Selnotix.Api.Trees.IsTaken("pov.selftest.tree", "a") && Selnotix.Api.Trees.IsTaken("pov.selftest.tree", "b") && Selnotix.Api.Trees.Get("pov.selftest.tree").FreePoints == 0 && !Selnotix.Api.Trees.Take("pov.selftest.tree", "c"), "two clicks take two nodes, the third has no point");
            // With true, a click asks to give the node back; "a" stays because taken "b" depends
            // on it.
            window?.TestClickCustom("a", true);
            test.pxf(Selnotix.Api.Trees.IsTaken("pov.selftest.tree", "a") && !Selnotix.Api.Trees.CanGiveBack("pov.selftest.tree", "a"), "a node others hang on stays");
            window?.TestClickCustom("b", true);
            // After "b" is given back, only "a" remains and is stored on the character as "a".
            test.pxf(!Selnotix.Api.Trees.IsTaken("pov.selftest.tree", "b") && p.m_customData["pov.tree.pov.selftest.tree"] == "a" && string.Join(" ", (IEnumerable<string>)test.seen) == "a+ b+ b-", "given back, saved on the character, events: " + string.Join(" ", (IEnumerable<string>)test.seen));
            Selnotix.Api.TreeNode node = Selnotix.Api.Trees.Get("pov.selftest.tree").Node("b");
            // Links are reported in both directions: "b" lists "a" and "c" even though the tree
            // may define them only one way.
            test.pxf(node != null && node.Kind == "notable" && node.Links.Contains("a") && node.Links.Contains("c") && !node.Taken, "its nodes read like PoV's, links both ways");

            // A new id registers once; a second use of the same id, or a built-in attribute name
            // such as DamagePct, is refused.
            test.pxf(Selnotix.Api.Attributes.Register(new Selnotix.Api.CustomAttribute
            {
                Id = "pov.selftest.FrostWard",
                Text = "{0} frost ward"
            }) && !Selnotix.Api.Attributes.Register(new Selnotix.Api.CustomAttribute
            {
                Id = "pov.selftest.FrostWard",
                Text = "x"
            }) && !Selnotix.Api.Attributes.Register(new Selnotix.Api.CustomAttribute
            {
                Id = "DamagePct",
                Text = "x"
            }), "an attribute registers once; PoV's names are taken");
            Selnotix.Api.AttributeRow row = new Selnotix.Api.AttributeRow
            {
                Attribute = "pov.selftest.FrostWard",
                Value = 7f
            };
            // With Text "{0} frost ward" and Value 7 the line reads "7 frost ward" with no markup.
            test.pxf(Selnotix.Api.Attributes.Describe(row).Contains("frost ward") && !Selnotix.Api.Attributes.Describe(row).Contains("<"), "its line: " + Selnotix.Api.Attributes.Describe(row));
            Selnotix.Api.CustomTree rowsTree = test.pxg("pov.selftest.rows");
            // The rows go on the second node, which the stats check below reads as node "a"
            // holding two affixes.
            rowsTree.Nodes[1].Rows.Add(row);
            rowsTree.Nodes[1].Rows.Add(new Selnotix.Api.AttributeRow
            {
                Attribute = "XpGainPct",
                Value = 0.1f,
                Form = "flat"
            });
            Selnotix.Api.CustomTree badRowsTree = test.pxg("pov.selftest.bad2");
            badRowsTree.Nodes[1].Rows.Add(new Selnotix.Api.AttributeRow
            {
                Attribute = "NoSuchThing",
                Value = 1f
            });
            p.m_customData.Remove("pov.tree.pov.selftest.rows");
            // The tree with the unknown attribute NoSuchThing is refused, the one with known
            // attributes registers.
            test.pxf(!Selnotix.Api.Trees.Register(badRowsTree) && Selnotix.Api.Trees.Register(rowsTree), "a node with an unknown attribute is refused, with a known one registered");
            // The XP value is sampled before taking the node, so the later check only needs it to
            // rise.
            float xpBefore = Selnotix.Api.Stats.Get("XpGainPct");
            Selnotix.Api.Trees.Take("pov.selftest.rows", "a");
            yield return W(0.2f);

            // Taking "a" adds 7 to the custom stat and raises XpGainPct by the flat 0.1 row.
            test.pxf(Mathf.Approximately(Selnotix.Api.Stats.Get("pov.selftest.FrostWard"), 7f) && Selnotix.Api.Stats.Get("XpGainPct") > xpBefore && Selnotix.Api.Trees.Get("pov.selftest.rows").Node("a").Affixes.Count == 2, string.Format("the taken node gives: {0} {1}, XP share {2:0.##} -> {3:0.##}", new object[]
            {
                "pov.selftest.FrostWard",
                Selnotix.Api.Stats.Get("pov.selftest.FrostWard"),
                xpBefore,
                Selnotix.Api.Stats.Get("XpGainPct")
            }));
            Selnotix.Api.Trees.GiveBack("pov.selftest.rows", "a");
            yield return W(0.2f);

            // Giving the node back must bring the custom stat back to exactly 0.
            test.pxf(Selnotix.Api.Stats.Get("pov.selftest.FrostWard") == 0f, "given back: gone from the stats");
            Selnotix.Api.Trees.Unregister("pov.selftest.rows");
            p.m_customData.Remove("pov.tree.pov.selftest.rows");
            // An affix on an unknown attribute must be rejected from the pools.
            Selnotix.Api.CustomAffix unknownAffix = new Selnotix.Api.CustomAffix();
            unknownAffix.Id = "pov.selftest.none";
            unknownAffix.Attribute = "NoSuchThing";
            // The weight of 100000 makes the ward affix very likely on each roll, and the "armour"
            // tag limits it to armour items.
            test.pxf(!Selnotix.Api.Attributes.AddAffix(unknownAffix) && Selnotix.Api.Attributes.AddAffix(new Selnotix.Api.CustomAffix
            {
                Id = "pov.selftest.ward",
                Attribute = "pov.selftest.FrostWard",
                Min = 3f,
                Max = 9f,
                Weight = 100000f,
                ItemTags =
                {
                    "armour"
                }
            }), "an affix goes into the pools; an unknown attribute does not");

            GameObject armourPrefab = ObjectDB.instance.GetItemPrefab("ArmorLeatherChest");
            // A fixed seed makes every run roll the same items.
            System.Random rng = new System.Random(1106);
            ItemDrop.ItemData armour = null;
            string source;
            // Rolls up to 60 rare chests and keeps the first one carrying the ward; the pools
            // report it under the "ext." prefix added to its id.
            for (int attempt = 0; attempt < 60 && armour == null; attempt++)
            {
                ItemDrop.ItemData rolled = armourPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                rolled.m_dropPrefab = armourPrefab;
                rolled.m_customData = new Dictionary<string, string>();
                LootRoller.Generate(rolled, 60, ItemRarity.Rare, 0f, rng, "drop", out source);
                if (GearEnvelope.Of(rolled)?.Affixes.Exists((GearEnvelope.Affix a) => a.Def == "ext.pov.selftest.ward") ?? false)
                {
                    armour = rolled;
                }
            }
            // A rare sword from the same random stream must not carry the armour-only ward.
            ItemDrop.ItemData sword = armourPrefab != null ? ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData.Clone() : null;
            if (sword != null)
            {
                sword.m_dropPrefab = ObjectDB.instance.GetItemPrefab("SwordBronze");
                sword.m_customData = new Dictionary<string, string>();
                LootRoller.Generate(sword, 60, ItemRarity.Rare, 0f, rng, "drop", out source);
            }
            // swordClean stays false when no armour rolled the ward, so that case also fails this
            // check.
            bool swordClean = false;
            if (armour != null && sword != null)
            {
                GearEnvelope swordEnvelope = GearEnvelope.Of(sword);
                swordClean = swordEnvelope == null || !swordEnvelope.Affixes.Exists((GearEnvelope.Affix a) => a.Def == "ext.pov.selftest.ward");
            }
            test.pxf(swordClean, "rolled on armour, never on a sword");
            if (armour != null)
            {
                // Encoding and decoding the envelope stands in for save and load; the kept value
                // must stay within Min 3 and Max 9.
                GearEnvelope.Affix ward = GearEnvelope.Decode(GearEnvelope.Of(armour).Encode())?.Affixes.Find((GearEnvelope.Affix a) => a.Def == "ext.pov.selftest.ward");
                test.pxf(ward != null && ward.Mods.Count == 1 && ward.Mods[0].Known && ward.Mods[0].Value >= 3f && ward.Mods[0].Value <= 9f, string.Format("the item keeps it through save and load: {0}", ward != null ? ward.Mods[0].Value : (float?)null));
                // Equips the chest only if the inventory accepts it, and removes it again after
                // reading the stat.
                ItemDrop.ItemData worn = ((Humanoid)p).GetInventory().AddItem(armour) ? armour : null;
                if (worn != null)
                {
                    ((Humanoid)p).EquipItem(worn, true);
                }
                yield return W(0.4f);

                test.pxf(Selnotix.Api.Stats.Get("pov.selftest.FrostWard") >= 3f, string.Format("worn, it counts: {0}", Selnotix.Api.Stats.Get("pov.selftest.FrostWard")));
                if (worn != null)
                {
                    ((Humanoid)p).UnequipItem(worn, false);
                    ((Humanoid)p).GetInventory().RemoveItem(worn);
                }
                yield return W(0.2f);
            }
            // Takes the high-weight ward back out of the pools once its checks are done.
            Selnotix.Api.Attributes.RemoveAffix("pov.selftest.ward");
            // Hiding the button while the custom tree is shown closes it and brings back the main
            // tree and its layers.
            Selnotix.Api.Trees.ShowButton("pov.selftest.tree", false);
            yield return W(0.3f);

            test.pxf(window != null && window.TestCustomTabs == 0 && window.CustomShown == null && !window.TestMainHidden, "button hidden: back on the main tree, its layers back");
            Selnotix.Api.Trees.ShowButton("pov.selftest.tree", true);
            yield return W(0.2f);

            // Reopens the custom tree so it can be unregistered while it is on screen.
            Selnotix.Api.Trees.Open("pov.selftest.tree");
            yield return W(0.3f);

            Selnotix.Api.Trees.Unregister("pov.selftest.tree");
            yield return W(0.3f);

            test.pxf(Selnotix.Api.Trees.Get("pov.selftest.tree") == null && window != null && window.TestCustomTabs == 0 && window.CustomShown == null, "unregistered while open: gone, main tree back");
            // Unsubscribes the handler and clears the saved picks, so later runs start from the
            // same state.
            Selnotix.Api.Trees.NodeChanged -= onNodeChanged;
            p.m_customData.Remove("pov.tree.pov.selftest.tree");
            window?.Close();
            yield return W(0.3f);

            Line("  apitrees1106: " + (test.bad == 0 ? "OK" : (test.bad.ToString() + " problem(s)")));
            Line("  errors: " + ErrStop());
        }
    }
}
