/*
 * Small state holders for the self-test coroutines. Each run class carries a failure count, the
 * player or objects under test, and predicate methods that the test steps hand to LINQ queries or
 * loops. Each Check method logs an indented line for every condition and appends a failure marker
 * when it fails. Only failures raise bad, so a caller reads bad after its steps for the overall
 * verdict. MeleeRun and PortalRun also move the player, yield delays and start attacks or
 * teleports, so their IEnumerator methods must run as coroutines. Sets named before hold a
 * snapshot taken earlier, so the predicates pick out only objects that appeared after a step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Holds an integer total per struck object.
    /// </summary>
    private sealed class HitTally
    {
        public Dictionary<GameObject, int> hits;

        /// <summary>
        /// Appends the object's total divided by 2000, with a three-decimal pattern, so a total of
        /// 1000 becomes 0.5. The indexer throws KeyNotFoundException if k has no entry in hits.
        /// </summary>
        internal string Describe(GameObject k)
        {
            return k.name + " " + F(hits[k] / 2000f, "0.000");
        }
    }

    private sealed class MeleeRun
    {
        public int bad;
        public Player p;
        public Vector3 fwd;

        internal void Check(bool ok, string t)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + t + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Characters that are null, dead or without a valid network view are skipped, so damage is
        /// never sent to an object that cannot process it.
        /// </summary>
        internal void Kill(Character c)
        {
            if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid())
            {
                return;
            }
            // The hit is one million unblockable, undodgeable blunt damage, applied downward at
            // the center point. It is attributed to p through SetAttacker.
            HitData hit = new HitData { m_point = c.GetCenterPoint(), m_dir = Vector3.down, m_blockable = false, m_dodgeable = false };
            hit.m_damage.m_blunt = 1e+06f;
            hit.SetAttacker(p);
            c.Damage(hit);
        }

        /// <summary>
        /// True only when no living non-player creature is within 7 units of either the given point
        /// or the player. The value 49 is 7 squared, which lets squared distances skip the square
        /// root.
        /// </summary>
        internal bool IsClear(Vector3 at)
        {
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other == p || other.IsDead() || other.IsPlayer())
                {
                    continue;
                }
                if ((other.transform.position - at).sqrMagnitude < 49f || (other.transform.position - p.transform.position).sqrMagnitude < 49f)
                {
                    return false;
                }
            }
            return true;
        }

        internal IEnumerator FindClearGround()
        {
            // Up to six times, while the spot 1.8 units ahead is crowded, the player jumps 14
            // units forward and waits one step. Then fwd is recomputed with RcOpen, so the next
            // probe uses the new heading.
            for (int tries = 0; tries < 6 && !IsClear(p.transform.position + fwd * 1.8f); tries++)
            {
                Vector3 to = p.transform.position + fwd * 14f;
                // The jump target keeps its old height unless the zone system reports a solid
                // height there.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(to, out float height, 1000))
                {
                    to.y = height;
                }
                p.transform.position = to;
                // The rigidbody position is set as well as the transform, and velocity is zeroed,
                // so physics does not carry the old motion into the new spot.
                p.m_body.position = to;
                p.m_body.linearVelocity = Vector3.zero;
                yield return W(1f);
                fwd = RcOpen(p, GbClear);
            }
            // Logs the final clear state; a crowded spot after six tries is only reported here,
            // not counted in bad.
            Line(string.Format("  ground clear of other creatures: {0} at {1}", IsClear(p.transform.position + fwd * 1.8f), p.transform.position.ToString("F0")));
        }

        internal IEnumerator StepIn(Character mob)
        {
            // Waits at most two seconds, in 20 steps of 0.1, for an attack already in progress to
            // finish before repositioning.
            for (float t = 0f; t < 2f && p.InAttack(); t += 0.1f)
            {
                yield return W(0.1f);
            }
            if (mob != null)
            {
                Vector3 dir = mob.transform.position - p.transform.position;
                dir.y = 0f;
                // When the player stands almost on the mob (under 0.1 units apart horizontally),
                // the stored fwd replaces the near-zero direction so Normalize gets a usable
                // vector.
                if (dir.sqrMagnitude < 0.01f)
                {
                    dir = fwd;
                }
                dir.Normalize();
                // Places the player just outside the mob's radius along the approach line. For
                // example, a radius of 0.5 puts the player 1.6 units back from the mob's position.
                Vector3 to = mob.transform.position - dir * (mob.GetRadius() + 1.1f);
                to.y = p.transform.position.y;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(to, out float height, 1000))
                {
                    to.y = height;
                }
                p.transform.position = to;
                p.m_body.position = to;
                p.m_body.linearVelocity = Vector3.zero;
                // The look direction, transform rotation and body rotation are all set, so the
                // swing faces the mob.
                p.SetLookDir(dir, 0f);
                p.transform.rotation = p.m_body.rotation = Quaternion.LookRotation(dir);
            }
            // One frame passes after the move before stamina is topped up and the attack starts,
            // even when mob is null.
            yield return null;
            p.AddStamina(999f);
            p.StartAttack(null, false);
        }
    }

    private sealed class PinRun
    {
        public int bad;
        public Player p;

        internal void Check(bool ok, string text)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        internal bool IsNear(Minimap.PinData pin)
        {
            // Compares horizontal distance only against GbClear, so a pin's height is ignored.
            return Utils.DistanceXZ(pin.m_pos, p.transform.position) < GbClear;
        }
    }

    private sealed class PinGroup
    {
        public Minimap.PinData[] members;

        internal bool Contains(Minimap.PinData pin)
        {
            // Matches by equality through LINQ; a null members array throws ArgumentNullException.
            return members.Contains(pin);
        }
    }

    private sealed class CraftRun
    {
        public int bad;
        public Recipe recipe;
        public Player p;
        public ItemDrop.ItemData sword;

        internal void Check(bool ok, string text)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        internal bool IsRecipeItem(ItemDrop.ItemData i)
        {
            return i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name;
        }

        /// <summary>
        /// Requires the pt.food stamp to equal 0.66 within 0.001, pt.fooddur above 0.24, a positive
        /// pt.foodfresh, and p's id as the crafter.
        /// </summary>
        internal bool IsStampedFood(ItemDrop.ItemData i)
        {
            return Mathf.Abs(Crafting.Stamped(i, "pt.food") - 0.66f) < 0.001f && Crafting.Stamped(i, "pt.fooddur") > 0.24f && Crafting.Stamped(i, "pt.foodfresh") > 0f && i.m_crafterID == p.GetPlayerID();
        }

        internal bool IsSword(InventoryGui.RecipeDataPair r)
        {
            // Reference comparison: only the exact sword instance matches, not another item with
            // the same name.
            return r.ItemData == sword;
        }
    }

    private sealed class CraftDrops
    {
        public HashSet<ItemDrop> beforeDrops;
        public CraftRun craft;

        /// <summary>
        /// Drops in the snapshot are rejected first. A new drop matches when its shared name equals
        /// the recipe item's. The null-conditional chain turns a drop without item data into false.
        /// </summary>
        internal bool IsNewDrop(ItemDrop d)
        {
            if (!beforeDrops.Contains(d))
            {
                return d.m_itemData?.m_shared?.m_name == craft.recipe.m_item.m_itemData.m_shared.m_name;
            }
            return false;
        }
    }

    private sealed class CookRun
    {
        public HashSet<ItemDrop> before;
        public long maker;

        internal bool IsNewMeat(ItemDrop d)
        {
            if (!before.Contains(d))
            {
                // Matches by drop prefab name rather than by shared name, so a new drop without
                // item data or prefab gives false.
                return d.m_itemData?.m_dropPrefab?.name == "CookedMeat";
            }
            return false;
        }

        internal bool IsStampedFood(ItemDrop.ItemData i)
        {
            // Same stamp rule as CraftRun.IsStampedFood, but the crafter id is compared with the
            // stored maker.
            return Mathf.Abs(Crafting.Stamped(i, "pt.food") - 0.66f) < 0.001f && Crafting.Stamped(i, "pt.fooddur") > 0.24f && Crafting.Stamped(i, "pt.foodfresh") > 0f && i.m_crafterID == maker;
        }
    }

    private sealed class ProjectileRun
    {
        public int bad;
        public Player p;

        internal void Check(bool ok, string text)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }
    }

    private sealed class NewProjectiles
    {
        public HashSet<Projectile> before;
        public ProjectileRun run;

        internal bool IsNewOwned(Projectile x)
        {
            // A projectile counts only if it was absent from the snapshot and its owner is the
            // run's player.
            return !before.Contains(x) && x.m_owner == run.p;
        }
    }

    private sealed class RecipeRun
    {
        public int bad;
        public HashSet<ItemDrop> before;
        public Recipe recipe;

        internal void Check(bool ok, string text)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        internal bool IsNewDrop(ItemDrop d)
        {
            // If m_itemData is null, the whole member chain short-circuits to null, and the
            // comparison is false unless the recipe name is also null.
            if (!before.Contains(d))
            {
                return d.m_itemData?.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name;
            }
            return false;
        }

        internal bool IsRecipeItem(ItemDrop.ItemData i)
        {
            return i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name;
        }

        internal bool IsRecipeItemInBag(ItemDrop.ItemData i)
        {
            return i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name;
        }
    }

    private sealed class DragHold
    {
        public GameObject drag;
        public bool holdDrag;

        internal IEnumerator Hold()
        {
            // Each frame while holdDrag stays true, drag is pinned at a quarter of the screen
            // width and 55 percent of the height, for example (480, 594) on a 1920 by 1080 screen.
            // Clearing holdDrag ends the coroutine on its next frame.
            while (holdDrag)
            {
                if (drag != null)
                {
                    drag.transform.position = new Vector3(Screen.width * 0.25f, Screen.height * 0.55f, 0f);
                }
                yield return null;
            }
        }
    }

    private sealed class TelegraphRun
    {
        public int bad;
        public Character reek;

        internal void Check(bool ok, string s)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        internal bool FollowsReek(GroundTelegraph t)
        {
            // True only for a non-null telegraph whose Follows is exactly reek.
            return t != null && t.Follows == reek;
        }
    }

    private sealed partial class PortalRun
    {
        public ZoneSystem zs;
        public Vector3 home;
        public TeleportWorld ta;

        /// <summary>Iron ore the local player carries, over all stacks.</summary>
        int OreCount() => Player.m_localPlayer.GetInventory().GetAllItems().Where(x => x.m_dropPrefab?.name == "IronOre").Sum(x => x.m_stack);

        /// <summary>
        /// The toll parameter decides what ore change counts as a pass: with toll the count must
        /// drop, and without it the count must stay the same. A pass also needs the teleport to
        /// have started exactly when expect says so.
        /// </summary>
        internal IEnumerator Try(string what, bool modifier, bool expect, bool toll = false)
        {
            if (modifier && !zs.GetGlobalKey(GlobalKeys.TeleportAll))
            {
                zs.SetGlobalKey(GlobalKeys.TeleportAll);
            }
            if (!modifier && zs.GetGlobalKey(GlobalKeys.TeleportAll))
            {
                zs.RemoveGlobalKey(GlobalKeys.TeleportAll);
            }
            // The key change is polled up to 10 times at 0.2 seconds, so the attempt proceeds
            // after about two seconds even if the key never matches modifier.
            for (int i = 0; i < 10 && zs.GetGlobalKey(GlobalKeys.TeleportAll) != modifier; i++)
            {
                yield return W(0.2f);
            }
            Player me = Player.m_localPlayer;
            // The player is sent back to home only when more than 5 units away, with up to ten
            // seconds of waiting for that teleport to finish.
            if (Vector3.Distance(me.transform.position, home) > 5f)
            {
                me.TeleportTo(home, me.transform.rotation, false);
                for (int i = 0; i < 40 && me.IsTeleporting(); i++)
                {
                    yield return W(0.25f);
                }
            }
            yield return W(2.5f);
            // Clearing lastMessage first means the logged message reflects only this attempt.
            lastMessage = null;
            // Inventory and player teleportability are read before the attempt only for the log
            // line; they do not affect the verdict.
            bool bagPasses = me.GetInventory().IsTeleportable(false);
            bool playerPasses = me.IsTeleportable(false);
            int before = OreCount();
            ta.Teleport(me);
            // Sampled right after Teleport, before any wait, so went records whether a teleport
            // began, not whether it completed.
            bool went = me.IsTeleporting();
            for (int i = 0; i < 60 && me.IsTeleporting(); i++)
            {
                yield return W(0.25f);
            }
            int after = OreCount();
            Ac(went == expect && (toll ? after < before : after == before), string.Format("{0}: key TeleportAll {1}, bag passes {2}, player passes {3}, went {4}, message '{5}', ore {6} -> {7} (expected went {8}, {9})", what, zs.GetGlobalKey(GlobalKeys.TeleportAll), bagPasses, playerPasses, went, lastMessage, before, after, expect, toll ? "the portal's cut taken" : "no cut"));
            // Restores ore to 20 by adding the shortfall to the first IronOre stack, for example 3
            // when after is 17, so the next attempt starts from the same count. Nothing is
            // restored if no IronOre stack remains.
            if (after < 20)
            {
                ItemDrop.ItemData ore = me.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab?.name == "IronOre");
                if (ore != null)
                {
                    ore.m_stack += 20 - after;
                    me.GetInventory().Changed(false, false);
                }
            }
        }
    }

    private sealed class AffixRun
    {
        public int bad;
        public Progress pr;
        public StatSet expect;
        public Dictionary<Stat, float> before;

        internal void Check(bool ok, string s)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + s + (ok ? " -> PASS" : " -> FAIL"));
        }

        internal float Sum(Stat k)
        {
            return pr.Stats.Sum(k);
        }

        internal bool IsFreeAndAllocated(string r)
        {
            // True for a node that FreeByAffix lists and IsAllocated reports as allocated, yet
            // that is absent from Allocated.
            return pr.FreeByAffix.Contains(r) && pr.IsAllocated(r) && !pr.Allocated.Contains(r);
        }

        internal bool IsExpected(Stat k)
        {
            // Treats a stat as expected only when its expected sum differs from zero by more than
            // 0.0001.
            return Mathf.Abs(expect.Sum(k)) > 0.0001f;
        }

        internal bool IsOff(Stat k)
        {
            // The allowed error grows with the expected gain. An expected gain of 200 tolerates
            // 0.01 + 0.2 = 0.21, while a gain of 0 tolerates 0.01. Throws if before has no entry
            // for k.
            return Mathf.Abs(pr.Stats.Sum(k) - before[k] - expect.Sum(k)) > 0.01f + Mathf.Abs(expect.Sum(k)) * 0.001f;
        }

        internal string Describe(Stat k)
        {
            return string.Format("{0} {1:0.##} -> {2:0.##} (+{3:0.##})", k, before[k], pr.Stats.Sum(k), expect.Sum(k));
        }

        internal bool IsNotFree(string r)
        {
            return !pr.FreeByAffix.Contains(r);
        }
    }

    private sealed class VisualRun
    {
        public int bad;
        public Player p;
        public Func<Projectile, bool> isChanged;

        internal void Check(bool ok, string s)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        internal bool HasChangedVisual(Projectile x)
        {
            // Requires a live projectile owned by p that has a visual and has m_changedVisual set.
            return x != null && x.m_owner == p && x.m_visual != null && x.m_changedVisual;
        }
    }

    private sealed class GemPlacement
    {
        public List<string> put;
        public GemBoardPanel board;

        internal bool NotPut(string id)
        {
            return !put.Contains(id);
        }
    }

    private sealed class NamedButton
    {
        public string name;

        internal bool IsNamed((string, RectTransform, UITooltip) t)
        {
            return t.Item1 == name;
        }

        internal bool IsSibling((string, RectTransform, UITooltip) t)
        {
            // Picks another entry whose name has the same btn-prefix state: both names start with
            // btn, or neither does.
            return t.Item1 != name && t.Item1.StartsWith("btn") == name.StartsWith("btn");
        }

        internal bool IsOther((string, RectTransform, UITooltip) t)
        {
            return t.Item1 != name;
        }
    }

    private sealed class GemMove
    {
        public BoardState st;
        public string from;
        public GemPlacement placement;

        internal bool IsFreeCell(string id)
        {
            // A target cell must be open, empty in the board state, and have a hex rect on the
            // panel.
            return st.IsOpen(id) && st.At(id) == null && placement.board.HexRect(id) != null;
        }

        internal bool IsFrom((string, RectTransform, UITooltip) t)
        {
            return t.Item1 == from;
        }
    }

    private sealed class CellHold
    {
        public bool held;
        public RectTransform cellRt;

        internal bool IsHeld()
        {
            return held;
        }

        internal bool IsInCell(GameObject g)
        {
            // IsChildOf is also true for cellRt itself, so the cell's own object counts as inside
            // it.
            return g != null && g.transform.IsChildOf(cellRt);
        }
    }

    private sealed class InventoryRun
    {
        public int bad;
        public Inventory inv;
        public Player p;
        public InventoryGui gui;
        public int shots;
        public Func<UITooltip, string> tooltipText;

        internal void Check(bool ok, string s)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Fills every visible empty slot of the grid with an iron sword at that slot's position,
        /// and stops at the first item that cannot be created.
        /// </summary>
        internal void FillGrid(InventoryGrid grid, Inventory into)
        {
            int n = 0;
            foreach (InventoryElement c in grid.m_elements)
            {
                if (c == null || !c.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Vector2i pos = c.Position;
                if (into.GetItemAt(pos.x, pos.y) != null)
                {
                    continue;
                }
                // The run's own inventory is filled through GiveRaw; any other inventory gets the
                // item through AddItem, with p as the crafter.
                ItemDrop.ItemData item = into == inv ? GiveRaw(p, "SwordIron") : into.AddItem("SwordIron", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                if (item == null)
                {
                    return;
                }
                // Grid position is assigned after creation so the item lands on the element's
                // slot, and Changed is raised once per placed item.
                item.m_gridPos = pos;
                // Quality cycles 1 to 4 in slot order, so six filled slots get 1, 2, 3, 4, 1, 2.
                item.m_quality = 1 + n++ % 4;
                into.Changed(false, false);
            }
        }
    }
}
