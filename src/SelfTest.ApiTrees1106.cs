/*
 * Runs an in-game check of the PoV public interface as a coroutine, step by step, against the live
 * player. First it reads the library's own trees, classes, item kinds and world state, then offers
 * definitions that must be refused. Next it registers a small custom tree of its own, takes and
 * gives back nodes through the tree window, adds a custom attribute and affix, and rolls, saves
 * and wears an item carrying that affix. Every result goes through the local Chk, which prints a
 * line and counts failures. Each step waits on W so the game and window can react, and everything
 * the test added is removed before the summary.
 */
using System;
using System.Linq;
using Selnotix.Api;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Yields waits between steps, so it must be driven as a Unity coroutine; p is the player
        /// whose custom data, inventory and stats the checks read and change.
        /// </summary>
        private static System.Collections.IEnumerator ApiTrees1106Step(Player p)
        {
            // Paired with ErrStop at the end, whose result is printed as the error tally for this
            // run.
            ErrStart();
            const string id = "pov.selftest.tree";
            int bad = 0;
            // Prints ok or FAIL with the label and counts failures in bad, which decides the final
            // OK or problem count; a failed check never stops the run.
            void Chk(bool ok, string what)
            {
                if (ok) Line("  ok   " + what);
                else { Line("  FAIL " + what); bad++; }
            }

            // ---- the library's own surface ----------------------------------
            Chk(Pov.Has("trees") && Pov.Has("trees.custom") && Pov.Has("ascendancies") && Pov.AtLeast(1, 7), "features and version: " + Pov.Version);

            var main = Trees.Get("main");
            var nodes = main.Nodes;
            // Picks the first notable that carries affixes, so the Affixes[0] reads below have an
            // entry; the message uses ?. because plain may still be null.
            var plain = nodes.FirstOrDefault(n => n.Affixes.Count > 0 && n.Kind == "notable");
            Chk(nodes.Count > 1000 && plain != null && plain.Name.Length > 0 && plain.Affixes[0].Stat.Length > 0 &&
                plain.Affixes[0].Text.Length > 0 && plain.Links.Count > 0,
                "main tree: " + nodes.Count + " nodes; " + plain?.Id + " «" + plain?.Name + "», " + plain?.Kind + ", category «" + plain?.Category + "», " +
                plain?.Affixes.Count + " affix(es): " + plain?.Affixes[0].Stat + " " + plain?.Affixes[0].Value + " " + plain?.Affixes[0].Form +
                " [" + string.Join(",", plain?.Affixes[0].Chips ?? new string[0]) + "] «" + plain?.Affixes[0].Text + "»");
            // Rejects the main tree if any node id starts with "cls:" or any affix text contains
            // "<", so class nodes and markup must stay out of it.
            Chk(System.Linq.Enumerable.All(nodes, n => !n.Id.StartsWith("cls:") && System.Linq.Enumerable.All(n.Affixes, a => !a.Text.Contains("<"))),
                "no class nodes in the main tree, plain texts");
            // Any node with options counts as the mastery checked here; its first option must have
            // a name.
            var mastery = nodes.FirstOrDefault(n => n.Options.Count > 0);
            Chk(mastery != null && mastery.Options[0].Name.Length > 0, "a mastery with " + mastery?.Options.Count + " variants, first «" + mastery?.Options[0].Name + "», id " + mastery?.Options[0].Id);
            // Needs at least one start node, and every node must have non-null Links, Affixes and
            // Options lists.
            Chk(nodes.Any(n => n.Start) && nodes.All(n => n.Links != null && n.Affixes != null && n.Options != null), "every node is whole, the root is a start");
            // Round-trips the exported JSON and compares its "nodes" list length with the node
            // count read through the API.
            var mainJson = MiniJson.Parse(Trees.ToJson("main")) as System.Collections.Generic.Dictionary<string, object>;
            Chk(mainJson != null && (mainJson["nodes"] as System.Collections.Generic.List<object>)?.Count == nodes.Count,
                "main tree as JSON parses, same node count");

            var craft = Trees.Get("craft").Nodes;
            Chk(craft.Count > 100 && MiniJson.Parse(Trees.ToJson("craft")) != null, "craft tree: " + craft.Count + " nodes, JSON parses");
            // An unknown tree id must give null from Get and an empty string from ToJson.
            Chk(Trees.Get("nope") == null && Trees.ToJson("nope") == "", "an unknown tree: null and empty");

            var all = Ascendancies.All;
            // Expects 12 classes split evenly: 6 open to all and 6 reached through Link.
            Chk(all.Count == 12 && all.Count(c => c.Access == "all") == 6 && all.Count(c => c.Access == "link") == 6,
                "classes: " + all.Count + ", for all " + all.Count(c => c.Access == "all") + ", through Link " + all.Count(c => c.Access == "link"));
            foreach (var c in all)
            {
                // The node-id set lets the next check require every link to point to a node of the
                // same class.
                var ids = new System.Collections.Generic.HashSet<string>(System.Linq.Enumerable.Select(c.Nodes, n => n.Id));
                // Each class needs a name, a path, points, a portrait, more than three nodes and
                // exactly one start.
                Chk(c.Name.Length > 0 && c.Path.Length > 0 && c.Points > 0 && c.Nodes.Count(n => n.Start) == 1 && c.Nodes.Count > 3 &&
                    c.Nodes.All(n => n.Links.All(ids.Contains)) && c.Portrait != null,
                    c.Key + ": «" + c.Name + "», " + c.PathTitle + ", " + c.Access + ", " + c.Nodes.Count + " nodes, " + c.Points + " points, open " + c.Open + (c.Open ? "" : " («" + c.Locked + "»)"));
            }
            var ascJson = MiniJson.Parse(Ascendancies.ToJson()) as System.Collections.Generic.List<object>;
            Chk(ascJson != null && ascJson.Count == 12, "classes as JSON parse");

            Chk(Items.AffixLimit(Rarity.Rare, AffixPlace.Prefix) == 3 && Items.AffixLimit(Rarity.Rare, AffixPlace.Suffix) == 3 &&
                Items.AffixLimit(Rarity.Magic, AffixPlace.Prefix) == 1, "affix limits: rare 3+3, magic 1+1");
            // Maps a prefab name to the kind Items.Kind must report for it.
            foreach (var kind in new System.Collections.Generic.Dictionary<string, string> { { "SwordBronze", "gear" }, { "Stone", "other" }, { "PT_RuneOfAscent", "rune" } })
            {
                // A missing prefab, component or item gives null here and fails the check instead
                // of throwing.
                var it = ObjectDB.instance.GetItemPrefab(kind.Key)?.GetComponent<ItemDrop>()?.m_itemData;
                Chk(it != null && Items.Kind(it) == kind.Value, kind.Key + " is " + (it != null ? Items.Kind(it) : "-"));
            }

            var map = Encounters.TreasureMaps.Make(40, p.transform.position, new Random(), "runes");
            var info = Items.TreasureMap(map);
            Chk(map != null && Items.Kind(map) == "treasure-map" && info != null && info.Kind == "runes" && info.Level > 0 && info.Biome.Length > 0,
                "a treasure map: " + info?.Kind + ", " + info?.Biome + ", level " + info?.Level);

            // Run outside the halls: status empty and level 0, a socket list present, at least one
            // ballista allowed and more than ten professions.
            Chk(!Halls.Inside && Halls.Status == "" && Halls.Level == 0 && Gems.Socketed != null && Ballistas.Limit >= 1 && Crafting.Professions.Count > 10,
                "halls outside; board cells " + Gems.OpenCells + ", gems " + Gems.Socketed.Count + "; ballistas " + Ballistas.Count + "/" + Ballistas.Limit +
                "; professions " + string.Join(",", Crafting.Professions));

            // Something no client of PoV's may do: a definition the library
            // refuses, before a point is spent on it.
            int points = 2;
            // Collects the NodeChanged events for the test tree as node id plus "+" for taken or
            // "-" for given back.
            var seen = new System.Collections.Generic.List<string>();

            // ---- definitions are checked before PoV takes them on -----------
            var bad1 = MakeTree("pov.selftest.bad");
            bad1.Nodes[0].Kind = CustomNodeKind.Small;                   // a start that takes no point
            // A link to an id that no node has.
            var bad2 = MakeTree("pov.selftest.bad");
            bad2.Nodes[1].Links.Add("nowhere");
            // Four refusals: a start changed to a small node, a dangling link, an id already used
            // by the main tree, and null.
            Chk(!Trees.Register(bad1) && !Trees.Register(bad2) && !Trees.Register(MakeTree("main")) && !Trees.Register(null),
                "a bad definition is refused");

            // ---- a tree of a mod's own, taken on and given away -------------
            p.m_customData.Remove("pov.tree." + id);
            // Filters on the tree id, so events from other trees never reach seen.
            Action<string, string, bool> onNode = (t, node, taken) => { if (t == id) seen.Add(node + (taken ? "+" : "-")); };
            Trees.NodeChanged += onNode;

            UI.TreeWindow.Instance?.Open();
            yield return W(1f);
            // Read after the wait, so the window instance checked below is the one open at that
            // point.
            var window2 = UI.TreeWindow.Instance;

            // The second registration with the same id must fail.
            Chk(Trees.Register(MakeTree(id)) && !Trees.Register(MakeTree(id)), "registered once, a second time refused");
            yield return W(0.2f);
            // Three trees are listed: main, craft and this one.
            Chk(window2 != null && window2.TestCustomTabs == 1 && Trees.All.Count == 3 && Trees.Get(id).Custom,
                "its button stands right of the two (" + window2?.TestCustomTabs + "), All lists it");
            if (window2 == null)
            {
                Trees.NodeChanged -= onNode;
                Trees.Unregister(id);
                p.m_customData.Remove("pov.tree." + id);
                Line("  apitrees1106: " + (bad == 0 ? "OK" : bad + " problem(s)"));
                Line("  errors: " + ErrStop());
                yield break;
            }

            Trees.Open(id);
            yield return W(0.6f);
            Chk(window2.CustomShown == id && window2.TestCustomNodes == 4 && window2.TestMainHidden,
                "opened: " + window2.TestCustomNodes + " nodes drawn, PoV's layers stepped aside");
            // With only the start s held, b links to neither s nor a taken node, and the start
            // itself cannot be taken.
            Chk(!window2.TestClickCustom("nope", false) && !Trees.Take(id, "b") && !Trees.Take(id, "s"), "a node not connected and the start cannot be taken");
            window2.TestClickCustom("a", false);
            window2.TestClickCustom("b", false);
            yield return W(0.2f);
            // The tree has 2 points: a (linked to start) and then b take both, so c is refused for
            // lack of points.
            Chk(Trees.IsTaken(id, "a") && Trees.IsTaken(id, "b") && Trees.Get(id).FreePoints == 0 && !Trees.Take(id, "c"), "two clicks take two nodes, the third has no point");
            window2.TestClickCustom("a", true);
            // b is taken and depends on a, so the give-back click on a is refused and raises no
            // event.
            Chk(Trees.IsTaken(id, "a") && !Trees.CanGiveBack(id, "a"), "a node others hang on stays");
            window2.TestClickCustom("b", true);
            // After b goes, only a is saved, and the events read "a+ b+ b-", with nothing from the
            // refused give-back of a.
            Chk(!Trees.IsTaken(id, "b") && p.m_customData["pov.tree." + id] == "a" && string.Join(" ", seen) == "a+ b+ b-",
                "given back, saved on the character, events: " + string.Join(" ", seen));

            var built = Trees.Get(id).Node("b");
            // b was defined with links to a and c and must read back with both.
            Chk(built != null && built.Kind == "notable" && built.Links.Contains("a") && built.Links.Contains("c") && !built.Taken,
                "its nodes read like PoV's, links both ways");

            // Naming the number a bonus is built from, whole before it is worn.
            Chk(Attributes.Register(new CustomAttribute { Id = "pov.selftest.FrostWard", Text = "{0} frost ward" }) &&
                !Attributes.Register(new CustomAttribute { Id = "pov.selftest.FrostWard", Text = "x" }) &&
                !Attributes.Register(new CustomAttribute { Id = "DamagePct", Text = "x" }),
                "an attribute registers once; PoV's names are taken");
            // 7 is the value the stats check below must see once the node holding this row is
            // taken.
            var row = new AttributeRow { Attribute = "pov.selftest.FrostWard", Value = 7 };
            Chk(Attributes.Describe(row).Contains("frost ward") && !Attributes.Describe(row).Contains("<"), "its line: " + Attributes.Describe(row));

            var rowd = MakeTree("pov.selftest.rows");
            // Nodes[1] is a, the node taken next, so both rows land on it.
            rowd.Nodes[1].Rows.Add(row);
            rowd.Nodes[1].Rows.Add(new AttributeRow { Attribute = "XpGainPct", Value = 0.1f, Form = "flat" });
            var bad3 = MakeTree("pov.selftest.bad2");
            bad3.Nodes[1].Rows.Add(new AttributeRow { Attribute = "NoSuchThing", Value = 1 });
            // The tree with the unknown attribute must be refused, while the one with known
            // attributes registers.
            Chk(!Trees.Register(bad3) && Trees.Register(rowd), "a node with an unknown attribute is refused, with a known one registered");
            // Clears saved state for the rows tree before its node is taken.
            p.m_customData.Remove("pov.tree.pov.selftest.rows");

            // The number itself moves, next to PoV's own, and a given back
            // node gives nothing.
            var xpBefore = Stats.Get("XpGainPct");
            Trees.Take("pov.selftest.rows", "a");
            yield return W(0.2f);
            // Approximately because stats are floats; the two rows on a must show up as 2 affixes.
            Chk(UnityEngine.Mathf.Approximately(Stats.Get("pov.selftest.FrostWard"), 7) && Stats.Get("XpGainPct") > xpBefore &&
                Trees.Get("pov.selftest.rows").Node("a").Affixes.Count == 2, "the taken node gives: " + "pov.selftest.FrostWard" + " " + Stats.Get("pov.selftest.FrostWard") + ", XP share " + xpBefore.ToString("0.##") + " -> " + Stats.Get("XpGainPct").ToString("0.##"));
            Trees.GiveBack("pov.selftest.rows", "a");
            yield return W(0.2f);
            // An exact 0 is required once a is given back.
            Chk(Stats.Get("pov.selftest.FrostWard") == 0, "given back: gone from the stats");
            // Unregisters the rows tree and drops its save key, leaving no trace of it on the
            // character.
            Trees.Unregister("pov.selftest.rows");
            p.m_customData.Remove("pov.tree.pov.selftest.rows");

            // An affix, its own text and all, rolled onto armour — then worn,
            // and counted.
            Chk(!Attributes.AddAffix(new CustomAffix { Id = "pov.selftest.none", Attribute = "NoSuchThing" }) &&
                Attributes.AddAffix(new CustomAffix { Id = "pov.selftest.ward", Attribute = "pov.selftest.FrostWard", Min = 3, Max = 9, Weight = 100000, ItemTags = { "armour" } }),
                "an affix goes into the pools; an unknown attribute does not");
            var armour = ObjectDB.instance.GetItemPrefab("ArmorLeatherChest");
            // A fixed seed gives the same roll sequence on every run.
            var rng = new Random(1106);
            ItemDrop.ItemData item = null;
            // Rolls up to 60 fresh copies and keeps the first that carries the ward affix, which
            // the envelope lists under "ext." plus its id.
            for (int i = 0; i < 60 && item == null; i++)
            {
                // Each attempt works on a clone with its own empty custom data, so the prefab and
                // earlier attempts stay untouched.
                var it = armour.GetComponent<ItemDrop>().m_itemData.Clone();
                it.m_dropPrefab = armour;
                it.m_customData = new System.Collections.Generic.Dictionary<string, string>();
                PassiveTree.Loot.LootRoller.Generate(it, 60, ItemRarity.Rare, 0, rng, "drop", out _);
                if (PassiveTree.Loot.GearEnvelope.Of(it)?.Affixes.Exists(a => a.Def == "ext.pov.selftest.ward") == true) item = it;
            }
            // One rare sword roll from the same generator; being no armour, it must never get the
            // ward affix.
            var swordRoll = armour != null ? ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData.Clone() : null;
            if (swordRoll != null) { swordRoll.m_dropPrefab = ObjectDB.instance.GetItemPrefab("SwordBronze"); swordRoll.m_customData = new System.Collections.Generic.Dictionary<string, string>(); PassiveTree.Loot.LootRoller.Generate(swordRoll, 60, ItemRarity.Rare, 0, rng, "drop", out _); }
            Chk(item != null && swordRoll != null && !(PassiveTree.Loot.GearEnvelope.Of(swordRoll) is { } swd && swd.Affixes.Exists(a => a.Def == "ext.pov.selftest.ward")), "rolled on armour, never on a sword");
            if (item != null)
            {
                // Encodes the item's envelope and decodes it again, then finds the ward affix in
                // the result.
                var back = PassiveTree.Loot.GearEnvelope.Decode(PassiveTree.Loot.GearEnvelope.Of(item).Encode())?.Affixes.Find(a => a.Def == "ext.pov.selftest.ward");
                // The affix must come back with one known mod whose value lies in the 3 to 9 range
                // it was added with.
                Chk(back != null && back.Mods.Count == 1 && back.Mods[0].Known && back.Mods[0].Value >= 3 && back.Mods[0].Value <= 9, "the item keeps it through save and load: " + back?.Mods[0].Value);
                // worn stays null when the inventory refuses the item, and then equip and cleanup
                // are skipped.
                ItemDrop.ItemData worn = ((Humanoid)p).GetInventory().AddItem(item) ? item : null;
                if (worn != null) ((Humanoid)p).EquipItem(worn);
                yield return W(0.4f);
                // Equipped, the affix value (at least 3) must show in the stats.
                Chk(Stats.Get("pov.selftest.FrostWard") >= 3, "worn, it counts: " + Stats.Get("pov.selftest.FrostWard"));
                if (worn != null) { ((Humanoid)p).UnequipItem(worn, false); ((Humanoid)p).GetInventory().RemoveItem(worn); }
                yield return W(0.2f);
                worn = null;
            }
            // Takes the ward affix out of the pools, so later rolls cannot produce it.
            Attributes.RemoveAffix("pov.selftest.ward");

            // Its button goes: back on the main tree, its layers back.
            Trees.ShowButton(id, false);
            yield return W(ArenaBumpsMax);
            // Hiding the button must also leave the custom view and bring the main tree's layers
            // back.
            Chk(window2.TestCustomTabs == 0 && window2.CustomShown == null && !window2.TestMainHidden, "button hidden: back on the main tree, its layers back");
            // Shown again so the next step can open the tree and unregister it while it is on
            // screen.
            Trees.ShowButton(id, true);
            yield return W(0.2f);

            // Unregistered while open: it goes, the main tree comes back.
            Trees.Open(id);
            yield return W(ArenaBumpsMax);
            Trees.Unregister(id);
            yield return W(ArenaBumpsMax);
            // After unregistering, the tree, its tab and the custom view must all be gone.
            Chk(Trees.Get(id) == null && window2.TestCustomTabs == 0 && window2.CustomShown == null, "unregistered while open: gone, main tree back");

            // Unsubscribes the handler and drops the saved state, so nothing from the test stays
            // on the player.
            Trees.NodeChanged -= onNode;
            p.m_customData.Remove("pov.tree." + id);
            window2.Close();
            yield return W(ArenaBumpsMax);

            Line("  apitrees1106: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());

            // Builds four nodes: start s, a linked to s, b linked to a and c, and c linked to b.
            // It uses the 2 points of the enclosing method, which the point-limit check relies on.
            Selnotix.Api.CustomTree MakeTree(string treeId) => new Selnotix.Api.CustomTree
            {
                Id = treeId, Name = "T", Points = points,
                Nodes = new System.Collections.Generic.List<Selnotix.Api.CustomNode>
                {
                    new Selnotix.Api.CustomNode { Id = "s", Kind = Selnotix.Api.CustomNodeKind.Start },
                    new Selnotix.Api.CustomNode { Id = "a", Links = { "s" } },
                    new Selnotix.Api.CustomNode { Id = "b", Links = { "a", "c" } },
                    new Selnotix.Api.CustomNode { Id = "c", Links = { "b" } }
                }
            };
        }
    }
}
