/*
 * Runs three admin self-test coroutines: socket punching rules and affix catalog checks, review
 * checks (rarity glossary links, legacy jewel limits, dual shields, training-dummy survival), and
 * socket punching through the inventory UI with its floating +1/−1 text. Each probe brackets its
 * work between ErrStart and ErrStop and routes every assertion through a local Check that logs a
 * FAIL line and bumps a counter. It ends by printing one OK or problem-count summary line. The
 * probes that take the player also change their inventory, custom data and allocations, so they
 * reset or restore those in finally blocks or with Clear and Rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TMPro;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.UI;
using PassiveTree.Loot;

namespace PassiveTree {
    public static partial class SelfTest {
        /// Admin punch soak: socket bounds from every starting count, Runecarver/Divine
        /// bonuses, special-socket recolouring and jewellery affix checks.
        private static System.Collections.IEnumerator SocketBonusProbe() {
            ErrStart();
            int bad = 0;
            void Check(bool ok, string what) { if (!ok) { bad++; Line("  FAIL " + what); } }
            GameObject axe = ObjectDB.instance.GetItemPrefab("AxeFlint");
            // The test works on a cloned item with a fresh empty custom-data dictionary, so
            // punching never writes into the prefab's own item data.
            ItemDrop.ItemData item = axe.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = axe;
            item.m_customData = new Dictionary<string, string>();
            // A fixed seed keeps the 10000-roll frequency check reproducible from run to run.
            System.Random random = new System.Random(1771);
            for (int root = 0; root <= 3; root++) { bool legal = true; int increments = 0;
                // A punch must move the count one step up or down, clamped to 0..3. From 0 the
                // only legal results are 1 or 0. From 3 they are 3 or 2. Any result above the
                // starting count is counted as an increment.
                for (int i = 0; i < 10000; i++) { item.m_customData["pt.sockets"] = new string('r', root); ItemSockets.Punch(item, 'r', random, 0f, 0f); int n = ItemSockets.Count(item); legal &= n >= 0 && n <= 3 && (n == Mathf.Clamp(root + 1, 0, 3) || n == Mathf.Clamp(root - 1, 0, 3)); if (n > root) increments++; }
                // The frequency is only sampled from two sockets, where both directions are
                // possible. It expects between 33% and 37% increments.
                Check(legal, "t1771 socket bounds from " + root); if (root == 2) Check(increments > 3300 && increments < 3700, "t1771 base +1 frequency=" + increments + "/10000"); }
            // With both trailing chances at 1 and a single ordinary socket, the kinds string must
            // become exactly "rd".
            item.m_customData["pt.sockets"] = "r"; ItemSockets.Punch(item, 'r', random, 1f, 1f); Check(ItemSockets.Kinds(item) == "rd", "t1771 Runecarver extra and divine bonuses preserved");
            foreach (char kind in new[] { 'd', 'c' }) { var roll = new int[4]; bool legal = true;
                // A special punch on "rrr" must keep the length at three and recolour one to three
                // sockets. The roll array is indexed by how many sockets now carry the kind, and
                // slot 0 stays unused.
                for (int i = 0; i < 9000; i++) { item.m_customData["pt.sockets"] = "rrr"; ItemSockets.Punch(item, kind, random, 0f, 0f); string kinds = ItemSockets.Kinds(item); int changed = kinds.Count(c => c == kind); legal &= kinds.Length == 3 && changed >= 1 && changed <= 3; roll[changed]++; }
                // With 9000 trials, each of the outcomes 1, 2 and 3 must land between 2700 and
                // 3300, which is near 3000 apiece.
                Check(legal && roll.Skip(1).All(n => n > 2700 && n < 3300), "t1771 recolour " + kind + " uniformly 1..3: " + string.Join(",", roll.Skip(1)));
                // On "dcr" only the trailing ordinary socket may change, so the existing d and c
                // stay in place.
                item.m_customData["pt.sockets"] = "dcr"; ItemSockets.Punch(item, kind, random, 0f, 0f); Check(ItemSockets.Kinds(item) == "dc" + kind, "t1771 preserves existing special sockets");
                // This runs after the punch above, when no 'r' is left, so CanPunch must refuse.
                Check(!ItemSockets.CanPunch(item, kind), "t1771 no ordinary sockets blocks special punch"); }
            // A non-empty saved sigil entry is enough to block punching. Its content is never
            // parsed here.
            item.m_customData["pt.sockets"] = "rr"; item.m_customData["pt.sigils"] = "unknown-saved-sigil|";
            // Every kind, even with both chances at 1, must return false and leave "rr" untouched.
            foreach (char kind in new[] { 'r', 'd', 'c' }) Check(!ItemSockets.Punch(item, kind, random, 1f, 1f) && ItemSockets.Kinds(item) == "rr", "t1771 installed sigil blocks " + kind);
            foreach (string id in new[] { "ring.jump-height", "ring.jump-range" }) Check(LootCatalog.ById.TryGetValue(id, out var property) && property.Generation && property.Mods.Count == 1, "t1769 separate generated property " + id);
            // The older combined id must remain in the catalog for loading saves, but excluded
            // from generation and holding both mods.
            Check(LootCatalog.ById.TryGetValue("ring.jump", out var legacy) && !legacy.Generation && legacy.Mods.Count == 2, "t1769 saved combined affix still readable");
            // Every registered item prefab is scanned. Entries without an ItemDrop are skipped,
            // and a clone with its drop prefab set is what the ring and belt tests inspect.
            foreach (var prefab in ObjectDB.instance.m_items) { var source = prefab.GetComponent<ItemDrop>()?.m_itemData; if (source == null) continue; var candidate = source.Clone(); candidate.m_dropPrefab = prefab;
                // Rings are tested first, so an item that matches both expects 0.5 rather than
                // 0.7.
                if (Rings.Is(candidate) || Belts.Is(candidate)) Check(Mathf.Approximately(LootRoller.SlotMult(ItemTags.Of(candidate)), Rings.Is(candidate) ? 0.5f : 0.7f), "t1769 jewellery multiplier " + prefab.name); }
            yield return W(0.1f); Line("  adminpunch1024: " + (bad == 0 ? "OK" : bad + " problem(s)")); Line("  errors: " + ErrStop());
        }

        /// Rarity glossary links, legacy jewel limits, dual shields and training-dummy survival.
        private static System.Collections.IEnumerator ReviewProbe(Player p) {
            ErrStart();
            int bad = 0;
            void Check(bool ok, string what) { if (!ok) { bad++; Line("  FAIL " + what); } }
            foreach (Rarity.Style style in Rarity.All) {
                string marked = Wiki.Mark(style.Shown);
                // Each rarity display name, once marked, must carry a link to the "rarity"
                // glossary term.
                Check(marked.Contains("<link=\"rarity\">"), "t1706 rarity " + style.Shown + ": " + marked);
            }
            Wiki.Term article = Wiki.Find("rarity");
            // The limits are matched as literal en-dash ranges, so changing the dash character in
            // the article text fails this check.
            Check(article != null && article.Read.Contains("1–2") && article.Read.Contains("3–4"), "t1706 rarity article contains affix limits");
            foreach (Stat stat in new[] { Stat.AttrMight, Stat.AttrFinesse, Stat.AttrSpirit, Stat.MaxHealthFlat, Stat.MaxStaminaFlat, Stat.MaxEitrFlat, Stat.ShieldFlat, Stat.ArmorFlat, Stat.EvasionRating, Stat.SteadfastThresholdFlat }) {
                // A legacy trail affix is built from a Ref of the form "Stat|Flat|" with value 4.
                var rolled = new LootAffixes.Rolled { Id = LootAffixes.PathStat.Id, Ref = stat.ToString() + "|Flat|", Value = 4f };
                // ModOf must yield 4, and the rolled value itself must stay 4 afterwards, not
                // rescaled in place.
                Check(Mathf.Approximately(LootAffixes.ModOf(rolled).Value, 4f) && rolled.Value == 4f, "t1721 legacy Trail property preserved: " + stat);
                // The same rolled entry is then relabelled as a unique-stat affix to confirm it is
                // not affected by the legacy handling.
                rolled.Id = LootAffixes.UniqueStat.Id;
                Check(Mathf.Approximately(LootAffixes.ModOf(rolled).Value, 4f), "t1721 unrelated jewel unchanged: " + stat);
            }
            Check(Jewels.Find("PT_Jewel_TrailOfTheFirstAntler").LimitOf == 2, "t1721 Trail limit is two");
            var pr = Progress.Current;
            // The first five socket nodes by id are taken. If fewer exist, the check on five
            // Trails fails rather than throwing.
            Node[] nodes = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket).OrderBy(n => n.Id).Take(5).ToArray();
            // The previous jewel and allocation state of those nodes is captured here so the
            // finally block can put it back exactly, including absent keys.
            string[] savedJewels = nodes.Select(n => p.m_customData.TryGetValue("pt.jewel." + n.Id, out var saved) ? saved : null).ToArray();
            bool[] wasAllocated = nodes.Select(n => pr.Allocated.Contains(n.Id)).ToArray();
            try {
                foreach (Node node in nodes) {
                    pr.Allocated.Add(node.Id);
                    p.m_customData["pt.jewel." + node.Id] = "PT_Jewel_TrailOfTheFirstAntler";
                }
                var trails = Jewels.Socketed(pr).Where(s => s.Item2.Kind.Id == "PT_Jewel_TrailOfTheFirstAntler").ToArray();
                Check(nodes.Length == 5 && trails.Length == 5, "t1721 old save with five Trails keeps all five active");
                Check(nodes.All(n => p.m_customData.TryGetValue("pt.jewel." + n.Id, out var id) && id == "PT_Jewel_TrailOfTheFirstAntler"), "t1721 all five saved jewels preserved");
                // Item1 of a socketed pair is the node id that forms the saved key, so removing it
                // unsockets exactly that Trail.
                p.m_customData.Remove("pt.jewel." + trails[0].Item1);
                Check(Jewels.Socketed(pr).Count(s => s.Item2.Kind.Id == "PT_Jewel_TrailOfTheFirstAntler") == 4, "t1721 removing an active Trail keeps the remaining four active");
                Jewels.Kind[] crowns = Jewels.All.Where(k => k.Family == "dead-crown").ToArray();
                Check(crowns.Length == 4 && crowns.All(k => k.LimitOf == 3), "t1763 all four Crown variants share limit three");
                for (int i = 0; i < nodes.Length; i++)
                    p.m_customData["pt.jewel." + nodes[i].Id] = crowns[i % crowns.Length].Id;
                Check(Jewels.Socketed(pr).Count(s => s.Item2.Kind.Family == "dead-crown") == 5, "t1763 five mixed Crown shards keep all five legacy shards active");
                // Every variant must report five with no extra placements, showing that the count
                // covers the whole family and not just one variant.
                Check(crowns.All(k => Jewels.CountIn(k, Array.Empty<string>()) == 5), "t1763 placement counts all variants together");
                Check(nodes.All(n => p.m_customData.ContainsKey("pt.jewel." + n.Id)), "t1763 excess saved shards preserved");
            } finally {
                // Keys that did not exist before are removed instead of being set to null, and
                // only nodes this probe allocated are deallocated.
                for (int i = 0; i < nodes.Length; i++) {
                    string key = "pt.jewel." + nodes[i].Id;
                    if (savedJewels[i] == null) p.m_customData.Remove(key);
                    else p.m_customData[key] = savedJewels[i];
                    if (!wasAllocated[i]) pr.Allocated.Remove(nodes[i].Id);
                }
            }
            // The TwoShields coroutine is yielded directly, so the check below runs only after it
            // finishes.
            yield return TwoShields(p);
            Check(p.m_leftItem != null && p.m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                && p.m_rightItem != null && p.m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield,
                "t467/t532 two original shields are equipped together");
            // Clearing mods and refreshing equipment withdraws the mastery. After a short wait the
            // right hand must no longer hold a shield.
            Rows(Array.Empty<Mod>());
            Equipment.Refresh();
            yield return W(0.3f);
            Check(p.m_rightItem == null || p.m_rightItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield, "t467/t532 removing mastery removes second shield");
            Clear(p);
            Rows(Array.Empty<Mod>());
            // Prefabs missing from the scene are skipped silently, so only those that exist are
            // tested.
            foreach (string name in new[] { "FrostWisp", "Frysling", "PT_Runic_Frysling", "piece_TrainingDummy" }) {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null) continue;
                Vector3 at = p.transform.position + p.transform.forward * 4f;
                at.y = TgGround(at);
                // Each target spawns four units ahead on the ground, facing the player.
                GameObject spawned = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-p.transform.forward));
                Character character = spawned.GetComponent<Character>();
                yield return W(0.5f);
                // Null components are filtered out before their type names are logged.
                Line("  t1730 probe " + name + ": components " + string.Join(",", spawned.GetComponents<Component>().Where(x => x != null).Select(x => x.GetType().Name)));
                yield return Shot("t1730-" + name, 0.5f);
                bool dummy = name == "piece_TrainingDummy";
                Check(Dummy.Is(character) == dummy, string.Format("t1729 {0}: training dummy {1}, expected {2}", name, Dummy.Is(character), dummy));
                var hit = new HitData();
                // The hit carries ten million damage so any ordinary creature dies. Only the
                // training dummy is expected to survive it.
                hit.m_damage.m_damage = 1e7f;
                hit.SetAttacker(p);
                character.Damage(hit);
                yield return W(0.7f);
                // The null test uses Unity's destroyed-object check, so a creature removed on
                // death counts as not surviving.
                bool survived = character != null && !character.IsDead();
                Check(survived == dummy, string.Format("t1729 {0}: survives lethal hit {1}, expected {2}", name, survived, dummy));
                // The spawned object is destroyed only if it still exists, because a dead creature
                // may already be gone.
                if (spawned != null) ZNetScene.instance.Destroy(spawned);
            }
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  adminreview1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// Socket punching through the inventory UI in bag and chest, with the floating +1/−1 text.
        private static System.Collections.IEnumerator SocketFxProbe(Player p) {
            ErrStart();
            int bad = 0;
            void Check(bool ok, string what) { if (!ok) { bad++; Line("  FAIL " + what); } }
            Clear(p);
            Rows(Array.Empty<Mod>());
            ItemDrop.ItemData axe = GiveRaw(p, "AxeFlint");
            // Unidentified and corrupt markers are stripped so neither can affect punching the
            // axe.
            axe.m_customData.Remove("pt.unid");
            axe.m_customData.Remove("pt.corrupt");
            ItemDrop.ItemData punch = GiveRaw(p, "PT_RunicPunch");
            // The stack is raised so every UI attempt below can consume a punch.
            punch.m_stack = 100;
            axe.m_customData["pt.sockets"] = "r";
            // A roll of 0.99 forces failure. Starting from one socket, the axe must drop to zero
            // and its saved sockets key must be deleted.
            ItemSockets.Punch(axe, 'r', new PunchResultRandom(0.99), 0f, 0f);
            Check(ItemSockets.Count(axe) == 0 && !axe.m_customData.ContainsKey("pt.sockets"), "punch failure removes the last socket and its saved key");
            ItemSockets.Punch(axe, 'r', new PunchResultRandom(0.99), 0f, 0f);
            Check(ItemSockets.Count(axe) == 0, "punch failure at zero stays zero");
            // A roll of 0 forces success, showing that a socketless axe can be punched again.
            ItemSockets.Punch(axe, 'r', new PunchResultRandom(0d), 0f, 0f);
            Check(ItemSockets.Count(axe) == 1, "punch can add a socket after all sockets were removed");
            InventoryGui gui = InventoryGui.instance;
            GameObject chest = null;
            try {
                // The first pass uses the player's bag. The second spawns a chest two units to the
                // right, moves the axe into it and opens the container view.
                foreach (bool inChest in new[] { false, true }) {
                    Inventory inventory = p.GetInventory();
                    if (inChest) {
                        gui.Hide();
                        chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + Vector3.right * 2f, Quaternion.identity);
                        Container container = chest.GetComponent<Container>();
                        inventory = container.GetInventory();
                        p.GetInventory().RemoveItem(axe);
                        inventory.AddItem(axe);
                        gui.Show(container, 1);
                    } else {
                        gui.Show(null, 1);
                    }
                    yield return W(0.4f);
                    InventoryGrid grid = inChest ? gui.m_containerGrid : gui.m_playerGrid;
                    string place = inChest ? "chest" : "bag";
                    // Each step runs from x sockets to y sockets: add from zero, remove the last
                    // socket, add up to the cap, and remove from the cap.
                    foreach (Vector2Int step in new[] { new Vector2Int(0, 1), new Vector2Int(1, 0), new Vector2Int(2, 3), new Vector2Int(3, 2) }) {
                        bool exercised = false;
                        SocketDeltaFx fx = null;
                        Vector3 origin = Vector3.zero;
                        // Punch outcomes are random, so each step retries up to 60 times until the
                        // resulting count matches the target.
                        for (int attempt = 0; attempt < 60 && !exercised; attempt++) {
                            // Leftover effects are destroyed first, so LastOrDefault below can
                            // only find the one this punch spawns.
                            foreach (SocketDeltaFx old in UnityEngine.Object.FindObjectsByType<SocketDeltaFx>(FindObjectsSortMode.None))
                                UnityEngine.Object.Destroy(old.gameObject);
                            axe.m_customData["pt.sockets"] = new string('r', step.x);
                            inventory.Changed(false, false);
                            yield return W(0.04f);
                            // The grid element is located by row-major index, y times the
                            // inventory width plus x.
                            var element = grid.m_elements[axe.m_gridPos.y * inventory.GetWidth() + axe.m_gridPos.x];
                            ItemSockets.Sync(element.m_icon.transform, axe, element);
                            // For a removal, the position of socket x−1 is captured before
                            // punching, because that icon will be gone afterwards.
                            if (step.y < step.x) {
                                var removed = (RectTransform)element.m_icon.transform.Find("PT_Sockets").GetChild(step.x - 1);
                                origin = removed.TransformPoint(removed.rect.center);
                            }
                            int before = punch.m_stack;
                            // Right-clicking the punch and then selecting the axe applies the
                            // punch through the same UI path a player uses.
                            gui.OnRightClickItem(gui.m_playerGrid, punch, punch.m_gridPos);
                            gui.OnSelectedItem(grid, axe, axe.m_gridPos, InventoryGrid.Modifier.Select);
                            // Each attempt must consume exactly one punch, whether it succeeds or
                            // fails.
                            Check(punch.m_stack == before - 1, "punch consumed once in " + place);
                            exercised = ItemSockets.Count(axe) == step.y;
                            if (!exercised) continue;
                            fx = UnityEngine.Object.FindObjectsByType<SocketDeltaFx>(FindObjectsSortMode.None).LastOrDefault();
                            // For an addition, the new socket icon y−1 exists only after the
                            // punch, so its position is read now.
                            if (step.y > step.x) {
                                var added = (RectTransform)element.m_icon.transform.Find("PT_Sockets").GetChild(step.y - 1);
                                origin = added.TransformPoint(added.rect.center);
                            }
                            string sign = step.y > step.x ? "+1" : "−1";
                            // The text must match the exact sign, including the Unicode minus, and
                            // must sit within 0.5 units of the changed socket.
                            bool atSocket = fx != null && fx.GetComponent<TextMeshProUGUI>().text == sign && Vector3.Distance(fx.transform.position, origin) < 0.5f;
                            Check(atSocket, "punch " + step.x + "→" + step.y + " in " + place + ": " + sign + " originates at the changed socket");
                            // Only the 1→0 step reaches zero. There the socket row is hidden while
                            // the −1 text must stay visible.
                            if (step.y == 0)
                                Check(!element.m_icon.transform.Find("PT_Sockets").gameObject.activeSelf && fx != null && fx.gameObject.activeInHierarchy, "last socket hides but its −1 remains visible");
                            // Screenshots are taken only for the two steps that start below two
                            // sockets.
                            if (step.x < 2)
                                yield return Shot("socket-delta-" + place + "-" + step.x + "-" + step.y, 0.2f);
                            yield return W(ArenaFlat);
                            // After ArenaFlat seconds the effect should have destroyed itself,
                            // which Unity's null check then reports.
                            Check(fx == null, "socket text expires automatically");
                        }
                        Check(exercised, "punch UI exercised " + step.x + "→" + step.y + " in " + place);
                    }
                    gui.Hide();
                }
            } finally {
                gui.Hide();
                if (chest != null) ZNetScene.instance.Destroy(chest);
                Clear(p);
                Rows(Array.Empty<Mod>());
            }
            Line("  adminsocketfx1025: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
