/*
 * Runs in-game self-check steps as coroutines against the player and the loaded tree and loot
 * data, and writes each result as a line of text. Element1208Step checks the elemental essence
 * items, stage weights, crafting, drops and creature modifiers. Emptied1025Step uses PathTo to
 * build a road of allocated nodes and checks how empty nodes on it are refunded. EncCleanStep
 * clears encounter objects, test beds, workbenches and loose items from the arena. Each step opens
 * with ErrStart and ends by printing ErrStop, and the steps that use the shared acBad counter
 * reset it first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Element1208: the elemental essences - items, icons, stack sizes, level weights, crafting and drops.
        private static IEnumerator Element1208Step(Player p)
        {
            ErrStart();
            // Reset so the verdict printed at the end counts only this step's failures.
            acBad = 0;
            Clear(p);
            yield return W(0.1f);
            // Called before any catalogue lookup, including the currency list read below.
            LootCatalog.Ensure();

            // Only a missing prefab fails the check; a missing icon is just reported, and ownIcons
            // appears only in the message.
            int items = 0, ownIcons = 0, total = 0;
            foreach (PassiveTree.Loot.ElementalEssences.Element fam in PassiveTree.Loot.ElementalEssences.All)
            {
                foreach (PassiveTree.Loot.BossEssences.Stage stage in PassiveTree.Loot.BossEssences.All)
                {
                    total++;
                    string id = PassiveTree.Loot.ElementalEssences.IdOf(fam, stage);
                    if (ObjectDB.instance?.GetItemPrefab(id) != null) items++;
                    else Line("  missing prefab " + id);
                    if (UiKit.LoadSprite("PassiveTree.item." + id + ".png") != null) ownIcons++;
                    else Line("  no own icon yet " + id);
                    // Round trip: the id built from a family and a stage must parse back to that
                    // same pair.
                    Ac(PassiveTree.Loot.ElementalEssences.Parse(id, out PassiveTree.Loot.ElementalEssences.Element pf, out PassiveTree.Loot.BossEssences.Stage ps)
                       && pf == fam && ps == stage, $"{id} parses to {fam.Family} {stage}");
                }
            }
            Ac(items == total, $"elemental stage items {items}/{total} (own icons {ownIcons}/{total})");
            Ac(!LootCatalog.Currency.Any(c => PassiveTree.Loot.ElementalEssences.Is(c.Id)), "no elemental essence left in the currency rolls");
            List<string> bad = new List<string>();
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                // Prefabs with no matching Runes kind or no ItemDrop shared data are skipped, not
                // counted as mismatches.
                if (go == null || !go.name.StartsWith("PT_EssenceOf")) continue;
                Runes.Kind kind = Runes.All.Find(x => x.Id == go.name);
                ItemDrop.ItemData.SharedData sh = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                // Each mismatch is recorded as name, prefab stack size, "≠" and the Kind's stack.
                if (kind != null && sh != null && sh.m_maxStackSize != kind.Stack) bad.Add(go.name + " " + sh.m_maxStackSize + "≠" + kind.Stack);
            }
            Ac(bad.Count == 0, "every essence prefab stacks as its Kind: " + (bad.Count == 0 ? "yes" : string.Join(AgComma, bad)));

            // The weights: no stage above the level, and each stage rarer than the one before it.
            System.Random rng = new System.Random(812);
            int[] lvls = { 1, 42, 43, 129, 130, 245, 246, 400 };
            for (int i = 0; i < lvls.Length; i++)
            {
                int lvl = lvls[i];
                Dictionary<BossEssences.Stage, int> cnt = new Dictionary<BossEssences.Stage, int>();
                // 4000 rolls per level, so every allowed stage should appear at least once.
                for (int rep = 0; rep < 4000; rep++)
                {
                    BossEssences.Stage s = PassiveTree.Loot.ElementalEssences.RollStage(lvl, rng);
                    // The first roll of a stage stores 1; later rolls add one.
                    cnt[s] = cnt.TryGetValue(s, out int c) ? c + 1 : 1;
                }
                bool noneAbove = cnt.Keys.All(s => PassiveTree.Loot.BossEssences.From(s) <= lvl);
                // The counts follow the order of BossEssences.All, with 0 for an allowed stage
                // that never rolled.
                List<int> counts = PassiveTree.Loot.BossEssences.All
                    .Where(s => PassiveTree.Loot.BossEssences.From(s) <= lvl).Select(s => cnt.TryGetValue(s, out int a) ? a : 0).ToList();
                // Each neighbouring pair must strictly fall: [3000, 800, 200] gives true, [3000,
                // 200, 800] gives false. With one allowed stage, Zip yields nothing and All
                // returns true.
                bool tapers = counts.Zip(counts.Skip(1), (a, b) => a > b).All(x => x);
                Ac(noneAbove && tapers && counts.All(c => c > 0),
                   $"level {lvl}: " + string.Join(" ", PassiveTree.Loot.BossEssences.All.Select(s => $"{s}={(cnt.TryGetValue(s, out int a) ? a : 0)}")));
            }

            // A rare axe given each stage: every tier it rolls is one of that stage's tiers.
            foreach (BossEssences.Stage st in PassiveTree.Loot.BossEssences.All)
            {
                // Collects the tiers seen over 60 fresh axes for this stage.
                HashSet<string> got = new HashSet<string>();
                for (int i = 0; i < 60; i++)
                {
                    ItemDrop.ItemData it = Give(p, "AxeFlint");
                    // If the axe can't be given the loop stops, and an empty set then fails the
                    // check below.
                    if (it == null) break;
                    Rarity.Set(it, ItemRarity.Rare);
                    // The gear envelope with item level 1 is written before the essence is added.
                    new GearEnvelope { Guid = Guid.NewGuid().ToString("N"), ItemLevel = 1, Origin = "selftest" }.Write(it);
                    // A success with no readable essence affix records "?", which no stage's tier
                    // list holds, so the check fails.
                    if (PassiveTree.Loot.LootRoller.AddEssence(it, "fire", st, rng, out _)) got.Add(PassiveTree.Loot.LootRoller.EssenceAffix(it)?.Tier ?? "?");
                    ((Humanoid)p).GetInventory().RemoveItem(it);
                }
                Ac(got.Count > 0 && got.All(t => PassiveTree.Loot.BossEssences.Tiers(st).Contains(t)),
                   $"fire {st} on a level-1 axe: tiers {string.Join(" ", got.OrderBy(x => x))}");
            }

            // Consuming one of another family replaces the first essence and keeps the property count.
            ItemDrop.ItemData ax = Give(p, "AxeFlint");
            if (ax != null)
            {
                Rarity.Set(ax, ItemRarity.Rare);
                new GearEnvelope { Guid = Guid.NewGuid().ToString("N"), ItemLevel = 1, Origin = "selftest" }.Write(ax);
                // The first essence is applied, then its affix def and the affix count are read
                // before the second one.
                bool fi = PassiveTree.Loot.RuneActions.Apply("PT_EssenceOfFire_Raging", ax, out string m1, out _, null);
                string first = PassiveTree.Loot.LootRoller.EssenceAffix(ax)?.Def;
                int propsBefore = GearEnvelope.Of(ax)?.Affixes.Count ?? 0;
                bool fr = PassiveTree.Loot.RuneActions.Apply("PT_EssenceOfFrost", ax, out string m2, out _, null);
                string second = PassiveTree.Loot.LootRoller.EssenceAffix(ax)?.Def;
                GearEnvelope env = GearEnvelope.Of(ax);
                // Replacement means both applies succeed, the essence def changes, the affix count
                // stays the same and the first def is gone.
                Ac(fi && fr && first != null && second != null && first != second
                   && env.Affixes.Count == propsBefore && !env.Affixes.Any(x => x.Def == first),
                   $"Raging fire ({first}) then Faded frost replaces it ({second}), properties {propsBefore}->{env?.Affixes.Count} {m1}{m2}");

                // A normal item takes one and becomes magic.
                ItemDrop.ItemData n = Give(p, "AxeFlint");
                // The && chain skips Apply when the axe wasn't given.
                bool ok = n != null && PassiveTree.Loot.RuneActions.Apply("PT_EssenceOfPoison_Undying", n, out string m3, out _, null)
                    && Rarity.Of(n) == ItemRarity.Magic;
                Ac(ok, "a normal item takes an elemental essence and turns magic");
            }

            // The chance itself at level 300: a frost kill carries exactly one frost essence, often above Faded;
            // the same kill without an element carries none.
            int sawFrost = 0, frostHigher = 0, none = 0;
            // Each repetition uses the same key for two kills, so the only difference between them
            // is the element argument, frost or null.
            for (int rep = 0; rep < 20; rep++)
            {
                List<ItemDrop.ItemData> list = LootDrops.KillItems("creature", "selftest:el:" + rep, p.transform.position, 300, 0, "Greyling", 0f, false, true, false, null, "frost", out LootDrops.Context ctx);
                List<ItemDrop.ItemData> frost = list?.Where(x => x != null && x.m_dropPrefab != null && PassiveTree.Loot.ElementalEssences.Parse(x.m_dropPrefab.name, out PassiveTree.Loot.ElementalEssences.Element f, out PassiveTree.Loot.BossEssences.Stage _) && f.Family == "frost").ToList();
                // Only exactly one frost essence counts; zero or two don't.
                if (frost != null && frost.Count == 1)
                {
                    sawFrost++;
                    // The bare PT_EssenceOfFrost is the one the messages call Faded, so any other
                    // name is a higher stage.
                    if (frost[0].m_dropPrefab.name != "PT_EssenceOfFrost") frostHigher++;
                }
                List<ItemDrop.ItemData> again = LootDrops.KillItems("creature", "selftest:el:" + rep, p.transform.position, 300, 0, "Greyling", 0f, false, true, false, null, null, out ctx);
                // An essence of any family in the element-less kill counts against it.
                bool elsewhere = again != null && again.Any(x => x != null && x.m_dropPrefab != null && PassiveTree.Loot.ElementalEssences.Is(x.m_dropPrefab.name));
                if (!elsewhere) none++;
            }
            // All 20 frost kills and all 20 plain kills must pass, and at least one frost essence
            // must be above Faded.
            Ac(sawFrost == 20 && frostHigher > 0 && none == 20,
               $"frost kills at level 300: essence {sawFrost}/20 (above Faded {frostHigher}); plain kills without one {none}/20");

            // A creature's own family: a Shocking one fights with lightning.
            Player pl = Player.m_localPlayer;
            // The dummy is placed 4 units ahead of the local player, facing back toward them.
            Character foe = GhostDummy(pl.transform.position + pl.transform.forward * 4f, -pl.transform.forward);
            yield return W(0.5f);
            if (foe != null)
            {
                foe.SetLevel(2);
                CreatureRarity.Set(foe, ItemRarity.Magic);
                RarityMods.Set(foe, RarityMods.Mod.Shocking);
                // Waits before reading the modifier back from the creature's ZDO.
                yield return W(0.5f);
                RarityMods.Mod got = RarityMods.Read(foe.m_nview?.GetZDO());
                // When creature rarity is off, only a note is printed and nothing counts as a
                // failure.
                if (!CreatureRarity.Working) Line($"  (creature rarity is off in this world: no modifiers, no elemental drops) stored {got}");
                else
                    Ac(PassiveTree.Loot.ElementalEssences.Of(foe)?.Family == "lightning",
                       $"a Shocking creature fights with lightning: {PassiveTree.Loot.ElementalEssences.Of(foe)?.Family} (stored {got}, worn {RarityMods.On(foe)})");
                Gone(foe);
            }

            // Clears again so the next step starts from the same state.
            Clear(p);
            yield return W(0.1f);
            Line("  element1208: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // The road from the root to a node, by breadth-first search outward.
        private static List<string> PathTo(string target)
        {
            // Maps each reached node to the node it was reached from; root maps to null, which
            // ends the walk back.
            Dictionary<string, string> prev = new Dictionary<string, string> { ["root"] = null };
            Queue<string> q = new Queue<string>();
            q.Enqueue("root");
            while (q.Count > 0)
            {
                string id = q.Dequeue();
                // Breadth-first order means the first time the target is reached uses the fewest
                // links.
                if (id == target) break;
                if (!Tree.Nodes.TryGetValue(id, out Node n)) continue;
                foreach (string l in TreeTraversal.Outgoing(n))
                    if (Tree.Nodes.ContainsKey(l) && !prev.ContainsKey(l)) { prev[l] = id; q.Enqueue(l); }
            }
            List<string> path = new List<string>();
            // An unreachable target gives an empty list, and callers treat that as a failure.
            if (!prev.ContainsKey(target)) return path;
            // Walks back and then reverses: with prev {b:a, a:root}, target b gives [b, a, root],
            // then [root, a, b].
            for (string at = target; at != null; at = prev[at]) path.Add(at);
            path.Reverse();
            return path;
        }

        // Emptied1025: choosing an empty node must not leave the ones before it as points with nothing driving them.
        private static IEnumerator Emptied1025Step(Player p)
        {
            ErrStart();
            int bad = 0;
            // Failures here are counted in the local bad, not in acBad.
            void Track(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok: " : "  FAIL: ") + what);
            }
            // This list is only used for the count printed below.
            List<string> emptied = Tree.Nodes.Values
                .Where(n => n.Empty && (n.Size == NodeSize.Small || n.Size == NodeSize.Notable) && !Tree.IsGate(n.Id))
                .Select(n => n.Id).ToList();
            Line($"  empty Small/Notable nodes in this tree: {emptied.Count}");

            foreach (string id in new[] { "own11515", "own10989" })
            {
                if (!Tree.Nodes.TryGetValue(id, out Node node)) { Track(false, id + ": not in the tree"); continue; }
                List<string> path = PathTo(id);
                if (path.Count == 0) { Track(false, id + ": no road from the root"); continue; }
                // Acts as an allocation made of the whole road, ending at the target.
                HashSet<string> alloc = new HashSet<string>(path.Where(x => x != "root"));
                Dictionary<string, int> refunds = new Dictionary<string, int>();
                int before = alloc.Count;
                // RefundEmptied changes alloc in place and returns the points given back.
                int freed = NodeUpdatePolicy.RefundEmptied(alloc, refunds, null, null, null, null);
                bool gone = !alloc.Contains(id);
                // Every non-empty node on the road must still be allocated.
                bool midKept = path.Where(x => x != "root" && Tree.Nodes.TryGetValue(x, out Node m) && !m.Empty).All(alloc.Contains);
                // Each remaining node must be non-empty, a gate, or not Small, Notable or
                // Keystone; otherwise it is allowed only if removing it makes PruneDisconnected
                // drop more than zero nodes.
                bool noEmptyEnd = alloc.All(x =>
                    !Tree.Nodes[x].Empty || Tree.IsGate(x) ||
                    (Tree.Nodes[x].Size != NodeSize.Small && Tree.Nodes[x].Size != NodeSize.Notable && Tree.Nodes[x].Size != NodeSize.Keystone) ||
                    NodeUpdatePolicy.PruneDisconnected(new HashSet<string>(alloc.Where(y => y != x)), new Dictionary<string, int>(), null, null, null, null) > 0);
                Track(node.Empty && gone && midKept && noEmptyEnd,
                    $"{id} ({node.Size}, empty {node.Empty}): road of {before} nodes, {freed} point(s) back, target refunded {gone}, nodes with rows kept {midKept}, no empty end left {noEmptyEnd}");

                // When the road continues PAST the target (through nodes already allocated), nothing is refunded.
                string beyond = Tree.Nodes[id].Links.FirstOrDefault(l =>
                    Tree.Nodes.TryGetValue(l, out Node m) && !m.Empty && !path.Contains(l) && !Tree.IsGate(l));
                if (beyond != null)
                {
                    HashSet<string> route = new HashSet<string>(path.Where(x => x != "root")) { beyond };
                    NodeUpdatePolicy.RefundEmptied(route, new Dictionary<string, int>(), null, null, null, null);
                    // With a node allocated past it, both the target and that node must be kept.
                    Track(route.Contains(id) && route.Contains(beyond), $"{id} with {beyond} allocated beyond it: road kept {route.Contains(id)}, {beyond} kept {route.Contains(beyond)}");
                }
            }

            Line("  emptied1025: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            // No waits, but the method still has to be an iterator to run as a step.
            yield break;
        }

        // EncClean: removes encounter objects, test beds and workbenches and loose items around the arena,
        // and caps the coins at 300.
        private static IEnumerator EncCleanStep(Player p)
        {
            ErrStart();
            acBad = 0;
            // Moves to the arena first, so the distances below are measured from there.
            yield return ToArena(p);
            Vector3 at = p.transform.position;
            int destroyed = 0;
            // Works on a copy, so destroying ZDOs can't change the collection being enumerated.
            foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values.ToList())
            {
                GameObject pre = ZNetScene.instance.GetPrefab(z.GetPrefab());
                if (pre == null) continue;
                string nm = pre.name;
                Vector3 pos = z.GetPosition();
                // Encounter objects are removed wherever they are, with no distance limit.
                bool enc = nm.StartsWith("PoV_BurialShip") || nm.StartsWith("PoV_Ragn") || nm.StartsWith("PoV_Sigrid")
                    || nm.StartsWith("PoV_Wanderer") || nm.StartsWith("PoV_Halls") || nm.StartsWith("PoV_TreasureCache");
                // Beds and workbenches count only within 400 on the ground plane and below a
                // height of 3000.
                bool mine = Utils.DistanceXZ(pos, at) < 400f && pos.y < 3000f && (nm == "bed" || nm == "piece_bed02" || nm == "piece_workbench");
                bool loot = Utils.DistanceXZ(pos, at) < 120f && pre.GetComponent<ItemDrop>() != null;
                if (!enc && !mine && !loot) continue;
                // Takes ownership of the ZDO before destroying it.
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
                destroyed++;
            }
            Inventory inv = ((Humanoid)p).GetInventory();
            int coins = inv.CountItems("$item_coins");
            // Only the excess is removed: 450 coins drop by 150 to 300, and 300 or fewer stay as
            // they are.
            if (coins > 300) inv.RemoveItem("$item_coins", coins - 300);
            Line($"  removed {destroyed} encounter objects, test beds/workbenches and loose items; coins {coins} -> {inv.CountItems("$item_coins")}");
            yield return W(1f);
            Line("  encclean: OK; errors: " + ErrStop());
        }

        // The first rolled value of an item's enchant affix, NaN when it has none.
        private static float EV(ItemDrop.ItemData it)
        {
            (string, string)? e = PassiveTree.RunicCraft.Enchants.Of(it);
            // Item1 of the enchant pair is matched against each affix Def, and the first match is
            // used.
            GearEnvelope.Affix a = e.HasValue ? GearEnvelope.Of(it).Affixes.FirstOrDefault(x => x.Def == e.Value.Item1) : null;
            // NaN covers three cases: no enchant, no matching affix, or an affix with no mods.
            return a != null && a.Mods.Count > 0 ? a.Mods[0].Rolled : float.NaN;
        }
    }
}
