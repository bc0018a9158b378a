/*
 * Spawns a rune vein beside the player, checks that the vein prefab, the chisel item and its
 * recipe are registered, and then compares how many chunks survive ordinary strikes with how many
 * survive chisel strikes. Every result goes into one StringBuilder, which is written to Out only
 * when Out is set. Screenshots are saved next to Out or under the config folder. Every path ends
 * in Application.Quit, so this must be the last step of a run. The waits use real time, so they
 * still pass when game time is paused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator VeinReport(Player p)
        {
            var o = new StringBuilder();
            // When Out is empty, screenshots go under "pov-shot" in the BepInEx config path.
            // Otherwise "-vein-0.png" and similar suffixes are appended to the report path itself.
            var shot = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-shot") : Out;
            o.AppendLine("vein prefab: " + (ZNetScene.instance.GetPrefab("PT_RuneVein") != null)
                         + ", chisel: " + (ObjectDB.instance.GetItemPrefab("PT_MagicChisel") != null)
                         + ", recipe: " + ObjectDB.instance.m_recipes.Any(r => r.m_item != null && r.m_item.name == "PT_MagicChisel"));
            o.AppendLine("spawned: " + RuneVein.Spawn(p, "PT_RuneVein", false, -1));
            // The two-second wait gives the spawned vein time to appear before RuneVein.Last is
            // read.
            yield return new WaitForSecondsRealtime(2f);
            var rock = RuneVein.Last != null ? RuneVein.Last.GetComponent<MineRock5>() : null;
            if (rock == null)
            {
                o.AppendLine("no vein in the world");
                // Includes inactive objects and lists each root whose name holds "RuneVein", so a
                // vein that spawned disabled or without a ZDO shows up in the report.
                foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (t.name.Contains("RuneVein") && t.parent == null)
                    {
                        o.AppendLine("  found " + t.name + " active=" + t.gameObject.activeInHierarchy
                                     + " pos=" + t.position + " mr5=" + (t.GetComponent<MineRock5>() != null)
                                     + " enabled=" + t.GetComponent<MineRock5>()?.enabled + " zdo=" + (t.GetComponent<ZNetView>()?.GetZDO() != null));
                    }
                }
                if (!string.IsNullOrEmpty(Out))
                    File.WriteAllText(Out, o.ToString());
                Say("inventory written: " + Out);
                Application.Quit();
                yield break;
            }
            var gc = GameCamera.instance;
            if (gc != null) gc.m_distance = 6f;
            // Zeroing y turns the body only around the vertical axis. The look direction then
            // tilts slightly down toward the vein.
            var to = rock.transform.position - p.transform.position;
            to.y = 0;
            p.transform.rotation = Quaternion.LookRotation(to);
            p.SetLookDir(to.normalized + Vector3.down * 0.15f, 0f);
            // Ore for scale, off to the side so the camera line to it stays clear.
            var rock3 = ZNetScene.instance.GetPrefab("MineRock_Tin");
            if (rock3 != null)
                UnityEngine.Object.Instantiate(rock3, rock.transform.position + Vector3.Cross(Vector3.up, to.normalized) * 2.6f, Quaternion.identity);
            yield return new WaitForSecondsRealtime(1f);
            ScreenCapture.CaptureScreenshot(shot + "-vein-0.png");
            // This count is the baseline that the later counts are compared against.
            var full = HalfCells(rock);
            o.AppendLine("chunks: " + full);
            // First throws if the vein has no colliders at all.
            var top = rock.GetComponentsInChildren<Collider>().OrderByDescending(c => c.bounds.max.y).First();
            for (int i = 0; i < 6; i++)
                rock.Damage(Strike(top, p));
            yield return new WaitForSecondsRealtime(1f);
            o.AppendLine("after 6 tier-4 pickaxe hits without chisel: " + HalfCells(rock) + " chunks");

            // Real chisel.
            p.GetInventory().AddItem("PT_MagicChisel", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            var chisel = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == "PT_MagicChisel");
            if (chisel != null) p.EquipItem(chisel);
            yield return new WaitForSecondsRealtime(0.5f);
            for (int round = 0; round < 3; round++)
            {
                // Each round collects the enabled, active colliders again and aims at the highest
                // one, because broken chunks drop out of the list. An empty list ends the rounds.
                var cols = rock.GetComponentsInChildren<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy).OrderByDescending(c => c.bounds.max.y).ToList();
                if (cols.Count == 0) break;
                // cols[0] is checked before every strike because an earlier hit can destroy or
                // disable it partway through the round.
                for (int i = 0; i < 6; i++)
                    if (cols[0] != null && cols[0].enabled)
                    {
                        // HitInfo + Hand, not ItemData.Attack: Attack's swing and projectile machinery
                        // (a hidden Fireball with a setup that needs the local player to exist) hangs
                        // the process. Hand is the same dispatch, test-fired.
                        HeldStrike.Hand(rock, Strike(cols[0], p), p);
                        yield return new WaitForSecondsRealtime(0.1f);
                    }
                yield return new WaitForSecondsRealtime(0.8f);
                // Unity's overloaded == treats a destroyed rock as null, so this reports "vein
                // gone" and the loop stops.
                o.AppendLine("chisel round " + round + ": " + (rock != null ? HalfCells(rock).ToString() : "vein gone") + " chunks");
                if (rock == null) break;
            }
            ScreenCapture.CaptureScreenshot(shot + "-vein-1.png");
            yield return new WaitForSecondsRealtime(0.5f);
            if (!string.IsNullOrEmpty(Out))
                File.WriteAllText(Out, o.ToString());
            // Say reports Out even when it is empty and nothing was written.
            Say("inventory written: " + Out);
            Application.Quit();
        }

        // The vein's chunks that still stand (hit areas with health left).
        private static int HalfCells(MineRock5 rock) => rock.m_hitAreas.Count(a => a != null && a.m_health > 0f);

        // A tier-4 pickaxe blow from the player at the collider's centre.
        private static HitData Strike(Collider c, Player p)
        {
            var hit = new HitData { m_point = c.bounds.center, m_dir = p.transform.forward, m_toolTier = 4, m_hitCollider = c };
            hit.m_damage.m_pickaxe = 60f;
            hit.SetAttacker(p);
            return hit;
        }
    }
}
