/*
 * Runs the in-game checks as Unity coroutines, each step spawning objects near the character,
 * waiting in real time, logging what it finds through Line and taking screenshots before
 * destroying what it made. NewTry splits the argument into class names and runs each one through
 * Safe around ClassClean, resetting the inventory and camera between classes and writing the
 * report to Out after each one. Safe advances a step by hand so that an exception or a lost
 * character ends only that step, and it resets shared flags before and after the step. ClassClean
 * snapshots the character's tree, runs the scenario on a tree cut back to its root, and puts the
 * snapshot back in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using PassiveTree.Gems;
using PassiveTree.Encounters.Mirror;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The Mirror event started through its dev command at the test arena; the step waits for the event's
        // object to go (at most 330 s)
        private static IEnumerator MirrorEventStep(Player p, bool die)
        {
            // An unset or empty POV_MIRROR_SHOTS falls back to a pov-mirror-event folder under the
            // temp path, and the folder is passed to the command after the colon.
            string dir = Environment.GetEnvironmentVariable("POV_MIRROR_SHOTS");
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Path.GetTempPath(), "pov-mirror-event");
            yield return ToArena(p);
            // The die flag only switches the command prefix, eventdie: against event:, while the
            // folder stays the same.
            Line("  " + MirrorCommand.Run(p, new[] { (die ? "eventdie:" : "event:") + dir }));
            float t0 = Time.time;
            // This wait comes before the polling, so an event object that is not present yet
            // cannot end the loop at once.
            yield return new WaitForSeconds(2f);
            while (GameObject.Find("PoV_MirrorDevEvent") != null && Time.time - t0 < 330f) yield return new WaitForSeconds(1f);
            // The elapsed time counts from t0 and includes the first 2 s; if the loop stopped at
            // the 330 s limit, the object is still found and the check gets false.
            Ac(GameObject.Find("PoV_MirrorDevEvent") == null, $"the event's own run ended in {Time.time - t0:0} s (its lines are in the log, [Mirror] event:)");
        }

        // The common shell of a step: an exception or a gone character ends the step, not the rest of the run
        private static IEnumerator Safe(string name, IEnumerator body)
        {
            Line("== " + name);
            // flags a failed step may leave on are reset before the step and after it
            PassiveTree.Gems.GemGrants.RowsAlone = false;
            PassiveTree.Gems.GemPlayer.CombatLockOff = false;
            // The body is advanced by hand rather than yielded whole, because C# allows no yield
            // return inside a try that has a catch, and the catch has to wrap MoveNext.
            while (true)
            {
                // This is checked before every advance, so a death between two yields stops the
                // body before any more of it runs.
                if (CharacterGone) { Line("  ! " + name + ": the character is gone (dead or respawning) - step aborted"); break; }
                object cur;
                // Current is read inside the try and yielded outside it; Unity runs a yielded
                // IEnumerator as a nested coroutine.
                try { if (!body.MoveNext()) break; cur = body.Current; }
                catch (Exception e) { Line("  ! " + name + ": " + e.GetType().Name + ": " + e.Message + " @ " + ((e.StackTrace ?? "").Split('\n')[0].Trim())); UnityEngine.Debug.LogException(e); break; }
                yield return cur;
            }
            // Disposing an iterator stopped partway runs its pending finally blocks, so an aborted
            // ClassClean still puts the character's tree back.
            try { (body as IDisposable)?.Dispose(); } catch (Exception e) { Line("  ! " + name + " cleanup: " + e.Message); }
            // This runs after every step, including aborted and failed ones.
            sgFreeze = false; PassiveTree.Gems.GemGrants.RowsAlone = false; PassiveTree.Gems.GemPlayer.CombatLockOff = false; Revive();
        }
        private static IEnumerator ClassClean(Player p, string arg)
        {
            // class scenarios run on a tree reset to its root, with any path allowed and the implicits muted;
            // the character's own tree is put back afterwards
            SkillButtons.TestAllLive = !ButtonScenarios.Contains((arg ?? "").Split('=')[0]);
            var pr = Progress.Current;
            // A scenario outside ClassScenarios, or a missing Progress, runs directly with no tree
            // reset and no restore.
            if (!ClassScenarios.Contains((arg ?? "").Split('=')[0]) || pr == null)
            { yield return RunOne(p, arg); yield break; }
            // Copies are taken before the live collections are cleared on the next lines, and the
            // restore depends on them.
            var wasAlloc = new HashSet<string>(pr.Allocated);
            var wasChoices = new Dictionary<string, int>(pr.Choices);
            var wasDebug = new HashSet<string>(pr.DebugNodes);
            // The logged node count leaves out one entry, matching the single root entry that the
            // reset keeps.
            Line("  class baseline: the character's tree (" + (wasAlloc.Count - 1) + " nodes) off, any base class allowed and the outfit's implicits muted for the run");
            // AfterChange is called after the collections are edited, both here and in the
            // restore.
            pr.Allocated.Clear(); pr.Allocated.Add("root"); pr.Choices.Clear(); pr.DebugNodes.Clear(); pr.AfterChange();
            // The finally runs on a normal end, on an exception, and on Dispose from Safe, so
            // AnyPath and the muting never stay on.
            try
            { Subclasses.AnyPath = true; PassiveTree.Implicits.QaMuteOn = true; yield return RunOne(p, arg); }
            finally
            {
                Subclasses.AnyPath = false;
                PassiveTree.Implicits.QaMuteOn = false;
                // Progress.Current is read again because it may have changed or become null during
                // the run; the snapshot is copied into that object's own collections.
                var q = Progress.Current;
                if (q != null) { q.Allocated.Clear(); q.Allocated.UnionWith(wasAlloc); q.Choices.Clear();
                    foreach (var kv in wasChoices) q.Choices[kv.Key] = kv.Value; q.DebugNodes.Clear(); q.DebugNodes.UnionWith(wasDebug); q.AfterChange(); }
            }
        }

        // The inventory's info panel, screenshotted
        private static IEnumerator InfoBarStep(Player p)
        {
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSecondsRealtime(1f);
            Walk(InventoryGui.instance.m_info, 0);
            yield return Shot("infobar", 0.3f); InventoryGui.instance.Hide();
        }

        // Lists a UI object and everything under it, one line each, indented by depth, marking objects that are off
        private static void Walk(Transform t, int depth)
        {
            if (t == null) return;
            Line(new string(' ', 2 + depth * 2) + t.name + (t.gameObject.activeSelf ? "" : " (off)"));
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1);
        }

        // Azurite veins: a plain one mined with five hits, then a corrupted and a divine one, each checked for
        // the azurite it leaves on the ground
        private static IEnumerator AzuriteStep(Player p)
        {
            RuneVein.Spawn(p, "PT_AzuriteVein", false, -1);
            var go = RuneVein.Last;
            yield return new WaitForSecondsRealtime(1.5f);
            var rock = go != null ? go.GetComponent<MineRock5>() : null;
            // A chunk count of -1 means the vein has no MineRock5.
            Line("  placed " + (go != null) + ", chunks " + (rock != null ? rock.m_hitAreas.Count : -1) + ", renderer on " + (rock?.m_meshRenderer != null && rock.m_meshRenderer.enabled));
            // the camera close and the look turned to the vein
            GameCamera.instance.m_distance = 5f; p.SetLookDir((go.transform.position + Vector3.up * ArenaFlat - (p.transform.position + Vector3.up * 1.6f)).normalized);
            yield return Shot("azurite-whole", 1f);
            // Unity's == treats destroyed objects as null, so the loop also stops once the rock or
            // the vein is gone, and never after 5 hits or past the last hit area.
            for (int i = 0; i < 5 && rock != null && go != null && i < rock.m_hitAreas.Count; i++)
            {
                // Tool tier 99 and 99999 pickaxe damage make each hit break its chunk, and hit i
                // targets the centre of hit area i.
                var hit = new HitData() { m_toolTier = 99, m_point = rock.m_hitAreas[i].m_collider.bounds.center, m_hitCollider = rock.m_hitAreas[i].m_collider };
                hit.m_damage.m_pickaxe = 99999f;
                // The exception is unwrapped to its innermost cause before it is logged, and a
                // failed hit does not end the loop.
                try { rock.RPC_Damage(0L, hit, i); } catch (Exception e) { for (; e.InnerException != null; e = e.InnerException) ; Line("  hit " + i + " failed: " + e.GetType().Name + ": " + e.Message + " @ " + (e.StackTrace ?? "").Split('\n').FirstOrDefault()); }
                yield return new WaitForSecondsRealtime(0.4f);
            }
            yield return new WaitForSecondsRealtime(0.5f);
            var chunksLeft = 0;
            // A chunk is counted as left only if it has health above zero and an active collider.
            if (rock != null && go != null) foreach (var c in rock.m_hitAreas) if (c.m_health > 0f && c.m_collider != null && c.m_collider.gameObject.activeSelf) chunksLeft++;
            Line("  after five hits: vein gone " + (go == null) + ", chunks left " + chunksLeft + ", azurite on the ground " +
                UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.m_itemData?.m_dropPrefab?.name == "PT_Azurite").Sum(d => d.m_itemData.m_stack));
            yield return Shot("azurite-broken", 1.5f);
            if (go != null) ZNetScene.instance.Destroy(go);
            // a corrupted vein leaves corrupted azurite
            RuneVein.Spawn(p, "PT_AzuriteVein", true, -1);
            var bad = RuneVein.Last;
            yield return new WaitForSecondsRealtime(1.5f);
            var badRock = bad != null ? bad.GetComponent<MineRock5>() : null;
            if (badRock != null)
            {
                var hit = new HitData() { m_toolTier = 99, m_point = badRock.m_hitAreas[0].m_collider.bounds.center, m_hitCollider = badRock.m_hitAreas[0].m_collider };
                hit.m_damage.m_pickaxe = 99999f; badRock.RPC_Damage(0L, hit, 0);
            }
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  corrupted vein: corrupted azurite on the ground " + UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d.m_itemData?.m_dropPrefab?.name == "PT_CorruptedAzurite").Sum(d => d.m_itemData.m_stack));
            if (bad != null) ZNetScene.instance.Destroy(bad);
            RuneVein.Spawn(p, "PT_AzuriteVein", false, 2);
            var holy = RuneVein.Last;
            // a divine azurite item set down beside it, held still and not picked up
            var stone = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_DivineAzurite"), p.transform.position + p.transform.forward * 2f + p.transform.right * 0.8f + Vector3.up * ArenaBumpsMax, Quaternion.identity);
            var stoneRb = stone != null ? stone.GetComponent<Rigidbody>() : null; if (stoneRb != null) stoneRb.isKinematic = true;
            var stoneDrop = stone != null ? stone.GetComponent<ItemDrop>() : null; if (stoneDrop != null) stoneDrop.m_autoPickup = false;
            yield return new WaitForSecondsRealtime(1.5f);
            Line("  divine vein: kind " + AzuriteState.KindOf(holy));
            yield return Shot("azurite-divine", 1f);
            var holyRock = holy != null ? holy.GetComponent<MineRock5>() : null;
            if (holyRock != null)
            {
                var hit = new HitData() { m_toolTier = 99, m_point = holyRock.m_hitAreas[0].m_collider.bounds.center, m_hitCollider = holyRock.m_hitAreas[0].m_collider };
                hit.m_damage.m_pickaxe = 99999f; holyRock.RPC_Damage(0L, hit, 0);
            }
            yield return new WaitForSecondsRealtime(0.5f);
            // The placed stone is itself a PT_DivineAzurite drop, so this total includes its stack
            // along with anything the vein left.
            Line("  divine vein: divine azurite on the ground " + UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d.m_itemData?.m_dropPrefab?.name == "PT_DivineAzurite").Sum(d => d.m_itemData.m_stack));
            if (holy != null) ZNetScene.instance.Destroy(holy); if (stone != null) ZNetScene.instance.Destroy(stone);
        }
    }
}
