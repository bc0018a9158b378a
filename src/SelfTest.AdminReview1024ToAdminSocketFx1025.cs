/*
 * Runs two coroutine self-test steps against the live player, counting failures instead of
 * stopping at the first one. Each step defines a local Check that bumps a counter and prints a
 * FAIL line, wraps its work in ErrStart/ErrStop, and ends with a summary line. The first step
 * works in several stages. It checks rarity help links and legacy jewel values and limits,
 * temporarily writing jewel keys into the player's custom data and restoring them in a finally
 * block. It then checks the two-shield equipment and spawns enemies to see which survive a huge
 * hit. The second step punches sockets on an axe, first directly with fixed rolls and then through
 * the inventory UI in the bag and in a chest, checking where the +1/−1 text appears and that it
 * expires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using JetBrains.Annotations;
using Jotunn;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Nothing in the shown code calls this method directly; the attribute keeps the analyzer
        /// from reporting it as unused.
        /// </summary>
        [UsedImplicitly]
        private static IEnumerator AdminReview1024Step(Player p)
        {
            // Only the local Check changes this failure count, and the final summary prints it.
            var bad = 0;
            void Check(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("  FAIL " + what);
            }
            // Paired with the ErrStop call in the last line, whose result is printed as the errors
            // count.
            ErrStart();
            foreach (var style in Rarity.All)
            {
                // The markup for every rarity's shown name must carry a rarity link tag.
                var mark = Wiki.Mark(style.Shown);
                Check(mark.Contains("<link=\"rarity\">"), "t1706 rarity " + style.Shown + ": " + mark);
            }
            var rarity = Wiki.Find("rarity");
            // The null test comes first so that a missing article counts as a failure rather than
            // throwing.
            Check(rarity != null && rarity.Read.Contains("1–2") && rarity.Read.Contains("3–4"), "t1706 rarity article contains affix limits");

            // Flat stats that older saves stored in the "Stat|Flat|" form under the path-stat
            // affix id.
            var trailStats = new[] { Stat.AttrStrength, Stat.AttrDexterity, Stat.AttrIntelligence,
                Stat.MaxHealthFlat, Stat.MaxStaminaFlat, Stat.MaxEitrFlat, Stat.ShieldFlat,
                Stat.ArmorFlat, Stat.EvasionRating, Stat.SteadfastThresholdFlat };
            foreach (var stat in trailStats)
            {
                // ModOf must return 4 for the old encoding and must also leave the rolled value
                // itself at 4.
                var rolled = new LootAffixes.Rolled { Id = LootAffixes.PathStat.Id, Ref = stat.ToString() + "|Flat|", Value = 4f };
                Check(UnityEngine.Mathf.Approximately(LootAffixes.ModOf(rolled).Value, 4f) && rolled.Value == 4f,
                    "t1721 legacy Trail property preserved: " + stat.ToString());
                // The same Ref under the unique-stat id must also come out as 4.
                rolled.Id = LootAffixes.UniqueStat.Id;
                Check(UnityEngine.Mathf.Approximately(LootAffixes.ModOf(rolled).Value, 4f), "t1721 unrelated jewel unchanged: " + stat.ToString());
            }
            Check(Jewels.Find("PT_Jewel_TrailOfTheFirstAntler").LimitOf == 2, "t1721 Trail limit is two");
            var pr = Progress.Current;
            // The first five socket nodes in Id order. If fewer exist, the count check below
            // fails.
            var trails = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket).OrderBy(n => n.Id).Take(5).ToArray();
            // Snapshot of each socket's saved jewel (null when absent) and its allocation flag, so
            // the finally block can put back exactly what was there.
            var oldJewels = trails.Select(n => p.m_customData.TryGetValue("pt.jewel." + n.Id, out var v) ? v : null).ToArray();
            var wereAllocated = trails.Select(n => pr.Allocated.Contains(n.Id)).ToArray();
            try
            {
                foreach (var trail in trails)
                {
                    // Sockets one Trail jewel in all five nodes, more than its limit of two, the
                    // way an old save could.
                    pr.Allocated.Add(trail.Id);
                    p.m_customData["pt.jewel." + trail.Id] = "PT_Jewel_TrailOfTheFirstAntler";
                }
                var trailSockets = Jewels.Socketed(pr).Where(s => s.Item2.Kind.Id == "PT_Jewel_TrailOfTheFirstAntler").ToArray();
                Check(trails.Length == 5 && trailSockets.Length == 5, "t1721 old save with five Trails keeps all five active");
                Check(trails.All(trail => Jewels.Socketed(pr).Any(s => s.Item1 == trail.Id)), "t1721 all five saved jewels preserved");
                // Drops the saved key of the first active Trail, which leaves four.
                p.m_customData.Remove("pt.jewel." + trailSockets[0].Item1);
                Check(Jewels.Socketed(pr).Count(s => s.Item2.Kind.Id == "PT_Jewel_TrailOfTheFirstAntler") == 4,
                    "t1721 removing an active Trail keeps the remaining four active");
                var crownVariants = Jewels.All.Where(k => k.Family == "dead-crown").ToArray();
                Check(crownVariants.Length == 4 && crownVariants.All(k => k.LimitOf == 3),
                    "t1763 all four Crown variants share limit three");
                // With four variants and five sockets, i % 4 gives variants 0,1,2,3,0. That totals
                // five shards of the family, above the shared limit of three.
                for (var i = 0; i < trails.Length; i++)
                    p.m_customData["pt.jewel." + trails[i].Id] = crownVariants[i % crownVariants.Length].Id;
                Check(Jewels.Socketed(pr).Count(s => s.Item2.Kind.Family == "dead-crown") == 5,
                    "t1763 five mixed Crown shards keep all five legacy shards active");
                // Each variant's count must be 5, which shows that the count covers the whole
                // family and not one variant.
                Check(crownVariants.All(k => Jewels.CountIn(k) == 5), "t1763 placement counts all variants together");
                Check(trails.All(trail => Jewels.Socketed(pr).Any(s => s.Item1 == trail.Id)), "t1763 excess saved shards preserved");
            }
            finally
            {
                for (var i = 0; i < trails.Length; i++)
                {
                    var key = "pt.jewel." + trails[i].Id;
                    // A key that did not exist before is removed rather than set to null. Only
                    // nodes this test allocated are unallocated.
                    if (oldJewels[i] == null) p.m_customData.Remove(key); else p.m_customData[key] = oldJewels[i];
                    if (!wereAllocated[i]) pr.Allocated.Remove(trails[i].Id);
                }
            }
            // Yielded, so the shield setup finishes before the equipped items are read.
            yield return TwoShields(p);
            Check(p.m_leftItem != null && p.m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                && p.m_rightItem != null && p.m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield,
                "t467/t532 two original shields are equipped together");
            // After Rows and an equipment refresh, the right hand must not hold a shield; an empty
            // hand also passes.
            Rows();
            Equipment.Refresh();
            yield return W(ArenaBumpsMax);
            Check(p.m_rightItem == null || p.m_rightItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield,
                "t467/t532 removing mastery removes second shield");
            Clear(p);
            Rows();

            // Three enemies and the training dummy piece. A prefab missing from the scene is
            // skipped without counting as a failure.
            var enemyOptions = new[] { "FrostWisp", "Frysling", "PT_Runic_Frysling", "piece_TrainingDummy" };
            for (var i = 0; i < enemyOptions.Length; i++)
            {
                var probe = enemyOptions[i];
                var prefab = ZNetScene.instance.GetPrefab(probe);
                if (prefab == null) continue;
                // Spawns 4 units in front of the player, with height taken from TgGround, facing
                // back toward the player.
                var spot = p.transform.position + (p.transform.forward * 4f);
                spot.y = TgGround(spot);
                GameObject go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.LookRotation(-p.transform.forward));
                var c = go.GetComponent<Character>();
                yield return W(0.5f);
                // Logs the component type names for diagnosis, skipping null entries.
                Line("  t1730 probe " + probe + ": components " + string.Join(",", go.GetComponents<UnityEngine.Component>()
                    .Where(x => x != null).Select(x => x.GetType().Name)));
                yield return Shot("t1730-" + probe, 0.5f);
                var dummy = probe == "piece_TrainingDummy";
                // Dummy.Is must be true for the dummy piece and false for every enemy.
                Check(Dummy.Is(c) == dummy, $"t1729 {probe}: training dummy {Dummy.Is(c)}, expected {dummy}");
                var hit = new HitData();
                // A 10,000,000 hit with the player as attacker. After 0.7 s only the dummy should
                // still be alive, and a destroyed Character compares equal to null, so it counts
                // as dead.
                hit.m_damage.m_damage = 10000000f;
                hit.SetAttacker(p);
                c.Damage(hit);
                yield return W(0.7f);
                var alive = c != null && !c.IsDead();
                Check(alive == dummy, $"t1729 {probe}: survives lethal hit {alive}, expected {dummy}");
                // Destroys the spawned object only if it still exists after the hit.
                if (go != null) ZNetScene.instance.Destroy(go);
                go = null; c = null;
            }
            Clear(p);
            Rows();

            Line("  adminreview1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Nothing in the shown code calls this method directly; the attribute keeps the analyzer
        /// from reporting it as unused.
        /// </summary>
        [UsedImplicitly]
        private static IEnumerator AdminSocketFx1025Step(Player p)
        {
            var bad = 0;
            void Check(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("  FAIL " + what);
            }
            ErrStart();
            Clear(p);
            Rows();
            // Strips the unid and corrupt flags from the axe. The punch stack is set to 100 so
            // each UI punch can be counted by the stack dropping by one.
            var item = GiveRaw(p, "AxeFlint");
            item.m_customData.Remove("pt.unid");
            item.m_customData.Remove("pt.corrupt");
            var tools = GiveRaw(p, "PT_RunicPunch");
            tools.m_stack = 100;
            // Starts with one saved socket. Going by the checks, a 0.99 roll fails and removes a
            // socket, while a 0.0 roll adds one.
            item.m_customData["pt.sockets"] = "r";
            PassiveTree.Loot.ItemSockets.Punch(item, 'r', new PunchResultRandom(0.99), 0f, 0f);
            Check(PassiveTree.Loot.ItemSockets.Count(item) == 0 && !item.m_customData.ContainsKey("pt.sockets"),
                "punch failure removes the last socket and its saved key");
            PassiveTree.Loot.ItemSockets.Punch(item, 'r', new PunchResultRandom(0.99), 0f, 0f);
            Check(PassiveTree.Loot.ItemSockets.Count(item) == 0,
                "punch failure at zero stays zero");
            PassiveTree.Loot.ItemSockets.Punch(item, 'r', new PunchResultRandom(0.0), 0f, 0f);
            Check(PassiveTree.Loot.ItemSockets.Count(item) == 1,
                "punch can add a socket after all sockets were removed");
            var inventories = InventoryGui.instance;
            // Declared outside the try so the finally block can destroy the chest.
            GameObject chest = null;
            try
            {
                // The first pass uses the bag. The second spawns a wood chest 2 units to the
                // right, moves the axe into it and opens it.
                foreach (bool container in new[] { false, true })
                {
                    bool chestMode = container;
                    Inventory left;
                    if (chestMode)
                    {
                        inventories.Hide();
                        chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),
                                                               p.transform.position + (Vector3.right * 2f),
                                                               Quaternion.identity);
                        var chestComponent = chest.GetComponent<Container>();
                        left = chestComponent.GetInventory();
                        p.GetInventory().RemoveItem(item);
                        left.AddItem(item);
                        inventories.Show(chestComponent);
                    }
                    else
                    {
                        inventories.Show(null);
                        left = p.GetInventory();
                    }
                    yield return W(0.4f);
                    // The grid that shows the inventory currently holding the axe.
                    var visible = chestMode ? inventories.m_containerGrid : inventories.m_playerGrid;
                    // Each pair means: start with x sockets and expect y after one punch. This
                    // covers adding and removing from 0/1 and from 2/3.
                    var tests = new[] { new Vector2Int(0, 1), new Vector2Int(1, 0), new Vector2Int(2, 3), new Vector2Int(3, 2) };
                    foreach (Vector2Int counts in tests)
                    {
                        SocketDeltaFx last = null;
                        var anchor = Vector3.zero;
                        // Since the punch outcome is random, this retries up to 60 times. Each try
                        // removes old bubbles and resets the axe to x sockets.
                        for (var frame = 0; frame < 60; frame++)
                        {
                            foreach (var bubble in UnityEngine.Object.FindObjectsByType<SocketDeltaFx>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(bubble.gameObject);
                            item.m_customData["pt.sockets"] = new string('r', counts.x);
                            left.Changed();
                            yield return W(0.04f);
                            // Row-major slot index; for example, grid position (3,1) in an
                            // inventory 8 wide gives 1*8+3 = 11.
                            var index = item.m_gridPos.y * left.GetWidth() + item.m_gridPos.x;
                            var element = visible.m_elements[index];
                            // Sync lays out the socket icons, so before a removal the anchor is
                            // the centre of the last socket child (index x−1).
                            PassiveTree.Loot.ItemSockets.Sync(element.m_icon.transform, item, element);
                            if (counts.y < counts.x)
                            {
                                var gone = (RectTransform)element.m_icon.transform.Find("PT_Sockets").GetChild(counts.x - 1);
                                anchor = gone.TransformPoint(gone.rect.center);
                            }
                            var toolCount = tools.m_stack;
                            // A right-click on the punch followed by selecting the axe applies it
                            // once. The stack must drop by exactly one whether the punch succeeds
                            // or fails.
                            inventories.OnRightClickItem(inventories.m_playerGrid, tools, tools.m_gridPos);
                            inventories.OnSelectedItem(visible, item, item.m_gridPos, InventoryGrid.Modifier.Select);
                            Check(tools.m_stack == toolCount - 1, "punch consumed once in " + (chestMode ? "chest" : "bag"));
                            // Only a try that lands on y is checked; any other outcome falls
                            // through to the next try.
                            if (PassiveTree.Loot.ItemSockets.Count(item) == counts.y)
                            {
                                last = UnityEngine.Object.FindObjectsByType<SocketDeltaFx>(FindObjectsSortMode.None).LastOrDefault();
                                if (counts.y > counts.x)
                                {
                                    // For an addition the anchor is the new socket child (index
                                    // y−1), which exists only after the punch.
                                    var made = (RectTransform)element.m_icon.transform.Find("PT_Sockets").GetChild(counts.y - 1);
                                    anchor = made.TransformPoint(made.rect.center);
                                }
                                // The removal text uses the Unicode minus sign. The bubble must be
                                // within 0.5 world units of the anchor.
                                var expected = counts.y > counts.x ? "+1" : "−1";
                                var originates = last != null && last.GetComponent<TextMeshProUGUI>().text == expected
                                    && Vector3.Distance(last.transform.position, anchor) < 0.5f;
                                Check(originates, "punch " + counts.x + "→" + counts.y + " in " + (chestMode ? "chest" : "bag")
                                    + ": " + expected + " originates at the changed socket");
                                // When the last socket goes, the socket container hides while the
                                // −1 bubble stays active.
                                if (counts.y == 0)
                                    Check(!element.m_icon.transform.Find("PT_Sockets").gameObject.activeSelf
                                        && last != null && last.gameObject.activeInHierarchy,
                                        "last socket hides but its −1 remains visible");
                                // Screenshots are taken only for the 0→1 and 1→0 cases.
                                if (counts.x < 2) yield return Shot("socket-delta-" + (chestMode ? "chest" : "bag")
                                    + "-" + counts.x + "-" + counts.y, 0.2f);
                                yield return W(ArenaFlat);
                                // A destroyed bubble compares equal to null, so this passes only
                                // if the text removed itself during the wait.
                                Check(last == null, "socket text expires automatically");
                                break;
                            }
                        }
                        // Fails if none of the 60 tries produced y sockets.
                        var changeExercised = PassiveTree.Loot.ItemSockets.Count(item) == counts.y;
                        Check(changeExercised, "punch UI exercised " + counts.x + "→" + counts.y
                            + " in " + (chestMode ? "chest" : "bag"));
                        last = null;
                    }
                    inventories.Hide();
                }
            }
            finally
            {
                // Runs even if a check throws: it closes the inventory, destroys any spawned
                // chest, and resets with Clear and Rows.
                inventories.Hide();
                if (chest != null) ZNetScene.instance.Destroy(chest);
                Clear(p);
                Rows();
            }
            // The summary prints OK or the number of failed checks, followed by the ErrStop
            // result.
            Line("  adminsocketfx1025: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
