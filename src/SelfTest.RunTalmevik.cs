/*
 * Runs a visual check of the rune vein and the chisel as a coroutine. It spawns a vein beside the
 * player, turns the player and camera toward it and places a tin rock nearby for comparison. It
 * then lands six plain tier-4 pickaxe blows, and after that three rounds of blows with the chisel
 * equipped, logging the standing chunk count after each phase. The player and the vein travel
 * together in a VeinRun passed by ref to the helpers. The run ends by writing the text report to
 * Out when it is set, and then it quits the application.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree.UI;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Visual check of the rune vein and the chisel: spawns a vein next to
        // the player, hits it without and then with the chisel, and saves
        // screenshots and a text report.
        private struct VeinRun { public Player p; public MineRock5 rock; }

        // Chunks still standing: the vein's enabled colliders on active objects.
        private static int chunks(ref VeinRun a)
            => a.rock.GetComponentsInChildren<Collider>().Count(c => c.enabled && c.gameObject.activeInHierarchy);

        // A pickaxe blow on the collider: 30 pickaxe damage at tool tier 4, dealt by the run's player.
        private static HitData hand(Collider c, ref VeinRun a)
        {
            // The blow lands at the centre of the collider's bounds and names that collider, so
            // the damage goes to that one chunk.
            var h = new HitData { m_point = c.bounds.center, m_hitCollider = c };
            h.m_damage.m_pickaxe = 30f;
            h.m_toolTier = 4;
            h.SetAttacker(a.p);
            return h;
        }

        static IEnumerator RunTalmevik(Player p)
        {
            VeinRun a = default;
            a.p = p;
            System.Text.StringBuilder txt = new System.Text.StringBuilder();
            // dir is used as a filename prefix, not a folder. With Out set to "r.txt" the shots
            // become "r.txt-vein-0.png" and "r.txt-vein-1.png". With Out empty they become
            // "pov-shot-vein-0.png" and "pov-shot-vein-1.png" under the config path.
            string dir = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-shot") : Out;

            // Records as true/false whether the vein prefab, the chisel item and a recipe
            // producing the chisel are registered.
            txt.AppendLine("vein prefab: " + (ZNetScene.instance.GetPrefab("PT_RuneVein") != null)
                + ", chisel: " + (ObjectDB.instance.GetItemPrefab("PT_MagicChisel") != null)
                + ", recipe: " + ObjectDB.instance.m_recipes.Any(r => r.m_item != null && r.m_item.name == "PT_MagicChisel"));

            // The two-second real-time wait comes before RuneVein.Last is read, so the spawned
            // vein has time to appear. Real time is unaffected by timeScale.
            txt.AppendLine("spawned: " + RuneVein.Spawn(a.p, "PT_RuneVein", false));
            yield return new WaitForSecondsRealtime(2f);
            a.rock = RuneVein.Last != null ? RuneVein.Last.GetComponent<MineRock5>() : null;
            if (a.rock == null)
            {
                txt.AppendLine("no vein in the world");
                // When no vein is found, lists every root object whose name contains RuneVein,
                // inactive ones included, along with its state.
                foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (t.name.Contains("RuneVein") && t.parent == null)
                        txt.AppendLine("  found " + t.name + " active=" + t.gameObject.activeInHierarchy +
                            " pos=" + t.position + " mr5=" + (t.GetComponent<MineRock5>() != null) +
                            " enabled=" + t.GetComponent<MineRock5>()?.enabled +
                            " zdo=" + (t.GetComponent<ZNetView>()?.GetZDO() != null));
            }
            else
            {
                GameCamera gc = GameCamera.instance;
                if (gc != null) gc.m_distance = 6f;
                Vector3 toRock = a.rock.transform.position - a.p.transform.position;
                // Flattening the vector keeps the body rotation to a pure yaw. The look direction
                // is then tipped slightly downward.
                toRock.y = 0;
                a.p.transform.rotation = Quaternion.LookRotation(toRock);
                a.p.SetLookDir(toRock.normalized + Vector3.down * 0.15f, 0f);

                // another rock for context
                GameObject otherPrefab = ZNetScene.instance.GetPrefab("MineRock_Tin");
                if (otherPrefab != null)
                    Object.Instantiate(otherPrefab, a.rock.transform.position + Vector3.Cross(Vector3.up, toRock.normalized) * 2.6f, Quaternion.identity);

                yield return new WaitForSecondsRealtime(1f);
                ScreenCapture.CaptureScreenshot(dir + "-vein-0.png");
                txt.AppendLine("chunks: " + chunks(ref a));

                // six hits on the topmost collider without the chisel
                Collider hit = a.rock.GetComponentsInChildren<Collider>().OrderByDescending(c => c.bounds.max.y).First();
                for (int i = 0; i < 6; i++)
                {
                    // All six blows land in the same frame with no wait between them.
                    a.rock.Damage(hand(hit, ref a));
                }
                yield return new WaitForSecondsRealtime(1f);
                txt.AppendLine("after 6 tier-4 pickaxe hits without chisel: " + chunks(ref a) + " chunks");

                // give and equip the chisel, then hit the topmost chunk in rounds
                a.p.GetInventory().AddItem("PT_MagicChisel", 1, 1, 0, a.p.GetPlayerID(), a.p.GetPlayerName(), false, false);
                ItemDrop.ItemData chisel = a.p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == "PT_MagicChisel");
                // If the chisel is not found, the rounds still run, only without it equipped.
                if (chisel != null) a.p.EquipItem(chisel);
                yield return new WaitForSecondsRealtime(0.5f);
                for (int round = 0; round < 3; round++)
                {
                    // Unity's null check also catches a vein destroyed by earlier blows.
                    if (a.rock == null) break;
                    List<Collider> cs = a.rock.GetComponentsInChildren<Collider>()
                        .Where(c => c.enabled && c.gameObject.activeInHierarchy)
                        .OrderByDescending(c => c.bounds.max.y).ToList();
                    if (cs.Count == 0) break;
                    for (int k = 0; k < 6; k++)
                    {
                        // The target is fixed for the round. Hitting stops once that chunk is
                        // destroyed or disabled, and the next round re-sorts the remaining chunks.
                        if (cs[0] == null || !cs[0].enabled) break;
                        a.rock.Damage(hand(cs[0], ref a));
                        yield return new WaitForSecondsRealtime(0.1f);
                    }
                    yield return new WaitForSecondsRealtime(0.8f);
                    txt.AppendLine("chisel round " + round + ": " + (a.rock != null ? chunks(ref a).ToString() : "vein gone") + " chunks");
                }
                ScreenCapture.CaptureScreenshot(dir + "-vein-1.png");
                yield return new WaitForSecondsRealtime(0.5f);
            }

            // The report is written only when Out is set, but the message and the quit happen
            // either way.
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, txt.ToString());
            Say("опись записана: " + Out);
            Application.Quit();
        }
    }
}
