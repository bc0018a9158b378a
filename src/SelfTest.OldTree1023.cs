/*
 * Runs as a coroutine against a live player and checks several game behaviours in turn, logging an
 * "ok" or "FAIL" line for each and counting failures in a local tally. It first waits for the
 * tree's node count to settle. For every rift target it rolls Eye jewels until one points at that
 * target, sockets it, opens the tree window on the node and tests by UI raycast that the tile is
 * shown and receives clicks. It then compares the stagger threshold with (max health + rune
 * shield) × stagger factor, with and without 200 extra flat shield. It checks that four club and
 * mace prefabs classify as clubs, and that hook timing is not running, before printing a summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Extensions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.UI;
using Logger = Jotunn.Logger;
using static Localization;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Each yield of W(...) lets real time pass, so UI and stat changes are applied before they
        /// are read.
        /// </summary>
        private static IEnumerator Tree1023(Player p)
        {
            ErrStart();
            int bad = 0;
            Progress pg = Progress.Current;

            // Every failed check bumps the failure count used by the final summary line.
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok: " : "  FAIL: ") + what);
            }

            // Wait until the node count has held still for a while.
            int lastCount = -1;
            float stable = 0f;
            float waited = 0f;
            // Exits once the count has stayed the same for 4 s (eight 0.5 s polls) or after 60 s
            // in total. Because lastCount starts at -1, the first poll always resets the stable
            // timer.
            while (waited < 60f && stable < 4f)
            {
                yield return W(0.5f);
                int count = Tree.Nodes.Count;
                if (count != lastCount)
                {
                    lastCount = count;
                    stable = 0f;
                }
                else
                {
                    stable += 0.5f;
                }
                waited += 0.5f;
            }

            List<string> targets = Rifts.Targets();
            Line("  tree portals: " + string.Join(AgComma, targets
                .Select(id => Tree.Nodes.TryGetValue(id, out Node n) ? n.Title : id)
                .ToArray()));

            // Sorting by Id makes the chosen socket the same on every run when several nodes
            // qualify.
            Node socket = Tree.Nodes.Values
                .Where(n => HasHiddenNodes(n))
                .OrderBy(n => n.Id)
                .FirstOrDefault();
            if (socket == null)
            {
                Check(false, "t1538 socket with hidden nodes: none");
            }
            else
            {
                // Remembers the prior allocation so the socket can be restored afterwards instead
                // of being left allocated.
                bool had = pg.Allocated.Contains(socket.Id);
                pg.Allocated.Add(socket.Id);
                TreeWindow.Ensure();
                foreach (string target in targets)
                {
                    Jewels.Gem gem = null;
                    // Tries up to 80 fresh jewels and stops early if no item can be given. Every
                    // rolled jewel is removed from the inventory, including the one that matched;
                    // only its gem data is kept.
                    for (int k = 0; k < 80 && gem == null; k++)
                    {
                        ItemDrop.ItemData item = Give(p, "PT_Jewel_EyeBetweenWorlds");
                        if (item == null)
                            break;
                        Rarity.Set(item, ItemRarity.Unique);
                        LootAffixes.EnsureRolled(item, false);
                        // The first rolled affix with a non-empty Ref is taken as the jewel's rift
                        // destination.
                        LootAffixes.Rolled rift = LootAffixes.Of(item)
                            .FirstOrDefault(r => !string.IsNullOrEmpty(r.Ref));
                        if (rift != null && rift.Ref == target)
                            gem = Jewels.Gem.Of(item);
                        p.GetInventory().RemoveItem(item);
                    }
                    if (gem == null)
                    {
                        Check(false, "t1538 " + target + ": no Eye rolled with it");
                        continue;
                    }
                    Jewels.Place(p, socket.Id, gem, false);
                    // Reveal state is recomputed after each placement, so the target node's
                    // visibility reflects this jewel.
                    JewelReveal.AfterSocketChange();
                    yield return W(0.5f);

                    Node node = Tree.Nodes[target];
                    if (!TreeWindow.IsOpen)
                        TreeWindow.Instance.Toggle();
                    yield return W(1f);
                    TreeWindow.Instance.ShowAt(node.Pos, LumShare);
                    yield return W(2.5f);

                    // Reads the window's private "views" map by reflection. If it is missing, view
                    // stays null and every tile check below fails.
                    Dictionary<string, NodeView> views = Traverse.Create(TreeWindow.Instance)
                        .Field("views").GetValue<Dictionary<string, NodeView>>();
                    NodeView view = null;
                    views?.TryGetValue(target, out view);
                    bool shown = view != null && view.gameObject.activeInHierarchy;
                    bool icon = view != null && view.Bg != null && view.Bg.enabled
                        && view.Bg.sprite != null && view.Bg.color.a > 0.5f;
                    bool clickable = view != null && view.Bg != null && view.Bg.raycastTarget;
                    bool takes = false;
                    // Raycasts at the tile's own screen position. It passes only if the topmost
                    // hit belongs to this NodeView; otherwise the blocking object and its parent
                    // are logged.
                    if (view != null && EventSystem.current != null)
                    {
                        RectTransform rt = (RectTransform)view.transform;
                        Canvas canvas = rt.GetComponentInParent<Canvas>();
                        Vector2 at = RectTransformUtility.WorldToScreenPoint(canvas?.worldCamera, rt.position);
                        PointerEventData ev = new PointerEventData(EventSystem.current) { position = at };
                        List<RaycastResult> hits = new List<RaycastResult>();
                        EventSystem.current.RaycastAll(ev, hits);
                        takes = hits.Count > 0
                            && hits[0].gameObject.GetComponentInParent<NodeView>() == view;
                        if (!takes && hits.Count > 0)
                            Line("    first under the cursor: " + hits[0].gameObject.name
                                + " / " + hits[0].gameObject.transform.parent?.name);
                    }
                    // The node must be unconcealed, listed as a portal, and pass all four tile
                    // checks.
                    bool ok = !JewelReveal.Concealed(node) && Tree.Portals.Contains(target)
                        && shown && icon && clickable && takes;
                    Check(ok, string.Format(
                        "t1538 Eye to {0} «{1}»: visible {2}, portal {3}, tile shown {4}, icon {5}, clickable {6}, takes the click {7}",
                        target, node.Title, !JewelReveal.Concealed(node), Tree.Portals.Contains(target),
                        shown, icon, clickable, takes));
                    yield return Shot("tree1023-rift-" + target, 0.3f);

                    // Removes the jewel and deletes it, then refreshes reveal state so the next
                    // target starts from an empty socket.
                    ItemDrop.ItemData back = Jewels.TakeOut(p, socket.Id);
                    if (back != null)
                        p.GetInventory().RemoveItem(back);
                    JewelReveal.AfterSocketChange();
                    yield return W(0.3f);
                }
                if (TreeWindow.IsOpen)
                    TreeWindow.Instance.Toggle();
                // Drops the socket only if it was added above, then applies the change.
                if (!had)
                    pg.Allocated.Remove(socket.Id);
                pg.AfterChange();
            }

            // Health and factor are read before the shield bonus, so the expected value uses
            // unshielded health.
            float maxHealth = p.GetMaxHealth();
            float factor = p.m_staggerDamageFactor;
            pg.Stats.Add(Stat.ShieldFlat, 200f);
            yield return W(0.3f);
            float shield = EnergyShield.Max;
            float threshold = p.GetStaggerTreshold();
            // Allows 0.5 of error. Example: health 100, shield 200, factor 0.4 gives an expected
            // threshold of 120.
            Check(shield >= 200f && Mathf.Abs(threshold - (maxHealth + shield) * factor) < 0.5f,
                string.Format("t1536 stagger threshold: max health {0:0}, max rune shield {1:0}, factor {2:0.##} -> threshold {3:0.#} (expected {4:0.#})",
                    maxHealth, shield, factor, threshold, (maxHealth + shield) * factor));
            // Takes back the 200 added above to restore the player's stats.
            pg.Stats.Add(Stat.ShieldFlat, -200f);
            yield return W(0.3f);

            float thresholdAfter = p.GetStaggerTreshold();
            float shieldAfter = EnergyShield.Max;
            // Only the formula is checked here, because any remaining shield comes from the
            // player's own build.
            Check(Mathf.Abs(thresholdAfter - (maxHealth + shieldAfter) * factor) < 0.5f,
                string.Format("t1536 back without the extra shield: threshold {0:0.#} (max health {1:0} + shield {2:0})",
                    thresholdAfter, maxHealth, shieldAfter));

            foreach (string prefab in new[] { "Club", "MaceBronze", "MaceIron", "MaceSilver" })
            {
                // Missing prefabs are logged and skipped rather than counted as failures.
                ItemDrop.ItemData weapon = GiveRaw(p, prefab);
                if (weapon == null)
                {
                    Line("  t1535 " + prefab + ": no such item, skipped");
                    continue;
                }
                WeaponProfile profile = WeaponAffixes.For(weapon, false, false, null);
                Subjects subjects = Subjects.Weapon(profile, false);
                Check(profile.Kind == WeaponKind.Clubs && subjects.Fits(Subject.Clubs),
                    string.Format("t1535 {0} «{1}»: weapon kind {2}, takes club rows {3}",
                        prefab, Localization.instance.Localize(weapon.m_shared.m_name),
                        profile.Kind, subjects.Fits(Subject.Clubs)));
                // Removes each test weapon so none are left in the inventory.
                p.GetInventory().RemoveItem(weapon);
            }

            // Fails if deep hook timing is already running without having been started.
            Check(!PerfDeep.Running, string.Format(
                "t1539 hook timing running by itself: {0} (expected False; only «pt_frames deep» starts it)",
                PerfDeep.Running));
            // Reports "OK" only when no check failed.
            Line("  tree1023: " + (bad == 0 ? "OK" : bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
