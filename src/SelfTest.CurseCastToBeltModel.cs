/*
 * Self-test steps for the partial SelfTest class, written as coroutines that the caller steps
 * through frame by frame. CurseCastStep gives the player eitr and a curse stat row and equips a
 * fire staff. It checks that the staff's secondary attack becomes the curse cast, that a cast
 * aimed at empty sky does nothing, and that a cast aimed at a spawned boar lands, then reports its
 * acBad count. BeltModelStep logs the custom belt prefab's meshes and the worn renderer, then
 * takes screenshots from several camera and portrait angles for each belt kind. The Bl helpers
 * check and log item corruption into the blBad counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator CurseCastStep(Player p)
        {
            ErrStart();
            // Resetting here means the closing summary counts only this step's failures, not those
            // left by earlier steps.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            Rows(new Mod[] { Row("{\"stat\":\"MaxEitrFlat\",\"form\":\"flat\",\"value\":300}"), Row("{\"stat\":\"Hex\",\"subject\":\"CurseElements\",\"value\":1}") });
            ItemDrop.ItemData staff = Give(p, "StaffFireball");
            yield return Wield(p, staff, 4f);
            yield return W(0.6f);
            StatSet stats = Progress.Current.Stats;
            // Fills eitr so a cast is not blocked by a shortage, and so the eitr comparison below
            // starts from the maximum.
            p.m_eitr = p.GetMaxEitr();
            Ac(PassiveTree.Gems.StaffCurse.CurseOf(stats) != null, "the row names its curse: " + PassiveTree.Gems.StaffCurse.CurseOf(stats)?.Id);
            Ac((object)AltAttacks.MadeBy(staff.m_shared.m_secondaryAttack) == (object)PassiveTree.Gems.StaffCurse.Provider, "the staff's alternative attack is the cast: " + AltAttacks.NameOf(staff.m_shared.m_secondaryAttack));
            string described = StatText.DescribeAll(stats.All);
            // Logs whether the described stats contain "replaced by", without counting it as a
            // pass or fail.
            Line("  stat rows carry it: " + described.Contains("replaced by").ToString());
            if (GameCamera.instance != null)
            {
                GameCamera.instance.m_distance = 2f;
            }
            int casts = PassiveTree.Gems.StaffCurse.Casts;
            float eitrBefore = p.GetEitr();
            // Looking straight up leaves nothing under the aim, so the attack below should neither
            // count a cast nor spend eitr.
            p.SetLookDir(Vector3.up, 0f);
            yield return W(0.3f);
            p.StartAttack(null, true);
            yield return W(ArenaFlat);
            // Allows a drift of up to 1 eitr. For example, 300 before and 299.5 after still
            // passes, but 298 fails.
            Ac(PassiveTree.Gems.StaffCurse.Casts == casts && p.GetEitr() >= eitrBefore - 1f, string.Format("no enemy under the aim: casts {0}, eitr {1:0} -> {2:0}", PassiveTree.Gems.StaffCurse.Casts - casts, eitrBefore, p.GetEitr()));
            Character boar = Boars(p, 1, 3.2f, 1.4f)[0];
            Calm(new List<Character> { boar });
            Stout(boar, 3000f);
            yield return W(0.8f);
            // Re-aims from the camera to the boar's centre point up to 12 times, 0.25 s apart, so
            // for about 3 s at most. It stops as soon as StaffCurse.Aimed reports any target.
            for (int i = 0; i < 12 && PassiveTree.Gems.StaffCurse.Aimed(p) == null; i++)
            {
                Vector3 toBoar = boar.GetCenterPoint() - GameCamera.instance.transform.position;
                p.SetLookDir(toBoar.normalized, 0f);
                yield return W(0.25f);
            }
            Ac(PassiveTree.Gems.StaffCurse.Aimed(p) == boar, "the boar is under the aim");
            p.StartAttack(null, true);
            yield return W(1.8f);
            // Passes only if exactly one cast was counted since the snapshot and the boar carries
            // at least one curse.
            Ac(PassiveTree.Gems.StaffCurse.Casts == casts + 1 && PassiveTree.Gems.Curses.Any(boar), string.Format("the cast lands: casts {0}, cursed {1}", PassiveTree.Gems.StaffCurse.Casts - casts, PassiveTree.Gems.Curses.Any(boar)));
            // Cleanup: removes the staff, clears the stat rows with an empty array and destroys
            // the boar, so later steps start without them.
            p.UnequipItem(staff, true);
            p.GetInventory().RemoveItem(staff);
            Rows(Array.Empty<Mod>());
            ZNetScene.instance.Destroy(boar.gameObject);
            Line("  cursecast: " + (acBad == 0 ? "OK" : acBad.ToString() + " problem(s)") + "; errors: " + ErrStop());
        }

        private static IEnumerator BeltModelStep(Player p)
        {
            Clear(p);
            yield return W(0.3f);
            GameObject prefab = ObjectDB.instance.GetItemPrefab("PT_BeltBlackForest");
            // Searches only under the "attach_skin" child for the worn mesh, including inactive
            // objects. The ground model is the first MeshRenderer whose name starts with
            // "PT_Model_". With no prefab, both stay null and print as AgNone.
            SkinnedMeshRenderer worn = prefab != null ? prefab.transform.Find("attach_skin")?.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            MeshRenderer ground = prefab != null ? prefab.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.name.StartsWith("PT_Model_")) : null;
            string prefabLine = string.Format("  prefab: worn mesh {0} ({1} vertices, {2} bind poses), ", worn?.sharedMesh?.name ?? AgNone, worn?.sharedMesh?.vertexCount, worn?.sharedMesh?.bindposes.Length);
            string materialFormat = "material {0}, tex {1}; ground model {2} enabled {3} ";
            object[] materialArgs = new object[]
            {
                worn?.sharedMaterial?.name,
                worn?.sharedMaterial?.mainTexture != null ? worn.sharedMaterial.mainTexture.width.ToString() + "px" : AgNone,
                ground?.name ?? AgNone,
                ground?.enabled
            };
            // The expected values are printed beside the measured ones so the log can be compared
            // by eye.
            Line(prefabLine + string.Format(materialFormat, materialArgs) + "(expected forestbelt_worn, PT_forestbelt 1024px, PT_Model_forestbelt True)");

            // The vanilla belt is shot first as a reference for the custom belt's window picture.
            ItemDrop.ItemData vanillaBelt = Give(p, "BeltStrength");
            p.EquipItem(vanillaBelt, true);
            yield return W(0.4f);
            InventoryGui.instance.Show(null, 1);
            yield return Shot("belt-vanilla-window", ArenaFlat);
            InventoryGui.instance.Hide();
            yield return W(0.3f);

            ItemDrop.ItemData belt = Give(p, "PT_BeltBlackForest");
            p.EquipItem(belt, true);
            yield return W(0.6f);
            VisEquipment vis = p.m_visEquipment;
            List<GameObject> instances = vis != null ? vis.m_utilityItemInstances : null;
            // Collects skinned renderers from every non-null utility instance, and the first
            // enabled one is reported. With no instances, the count prints as 0 and the renderer
            // as AgNone.
            List<SkinnedMeshRenderer> renderers = instances?.Where(g => g != null).SelectMany(g => g.GetComponentsInChildren<SkinnedMeshRenderer>(true)).ToList();
            SkinnedMeshRenderer renderer = renderers?.FirstOrDefault(r => r.enabled);
            string wornLine = string.Format("  worn: utility instances {0}, renderer {1} mesh {2}, bones {3}, root {4}, ", instances?.Count ?? 0, renderer?.name ?? AgNone, renderer?.sharedMesh?.name, renderer?.bones?.Length, renderer?.rootBone?.name);
            Line(string.Concat(
                wornLine,
                "bounds ",
                renderer != null ? renderer.bounds.center.ToString("0.##") + " size " + renderer.bounds.size.ToString("0.##") : "-",
                ", player at ",
                p.transform.position.ToString("0.##"),
                " (expected 1+ instance, forestbelt_worn on the body's bones, centre ~1 m above the feet)"));

            GameCamera cam = GameCamera.instance;
            if (cam != null)
            {
                cam.m_distance = 1.6f;
            }
            // Fw supplies the reference facing. Later shots turn the look direction around it
            // while the body rotation is pinned back to it.
            Vector3 fw = Fw(p);
            p.SetLookDir(fw, 0f);
            yield return W(0.6f);
            yield return Shot("belt-back", 0.3f);
            p.SetLookDir(-fw, 0f);
            // The rotation is set before the wait and again after it, so the body faces fw at the
            // moment of the front shot.
            p.transform.rotation = Quaternion.LookRotation(fw);
            yield return W(0.15f);
            p.transform.rotation = Quaternion.LookRotation(fw);
            yield return Shot("belt-front", 0.2f);
            // Turns the look direction 90 degrees about the vertical axis from fw for the side
            // shot, while the body stays on fw.
            p.SetLookDir(Quaternion.Euler(0f, 90f, 0f) * fw, 0f);
            p.transform.rotation = Quaternion.LookRotation(fw);
            yield return Shot("belt-side", 0.2f);
            if (cam != null)
            {
                // Restores a 4 m camera distance after the close-up shots at 1.6 m.
                cam.m_distance = 4f;
            }
            p.SetLookDir(fw, 0f);

            InventoryGui.instance.Show(null, 1);
            yield return Shot("belt-window", ArenaFlat);
            // Takes one window shot with PixelModelTextures off and one with it on. The +0.01 and
            // -0.01 portrait turns cancel out.
            Plugin.PixelModelTextures.Value = false;
            PassiveTree.Gear.Module.CurrentSheet?.TurnPortrait(0.01f);
            yield return Shot("belt-window-smooth", 0.6f);
            Plugin.PixelModelTextures.Value = true;
            PassiveTree.Gear.Module.CurrentSheet?.TurnPortrait(-0.01f);
            yield return Shot("belt-window-pixel", 0.6f);
            PassiveTree.Gear.Sheet sheet = PassiveTree.Gear.Module.CurrentSheet;
            if (sheet != null)
            {
                // The turns add up to 90 + 90 + 180 = 360 degrees, leaving the portrait where it
                // started.
                sheet.TurnPortrait(90f);
                yield return Shot("belt-window-side", 0.6f);
                sheet.TurnPortrait(90f);
                yield return Shot("belt-window-back", 0.6f);
                sheet.TurnPortrait(180f);
            }
            else
            {
                Line("  ! no equipment sheet - side shots skipped");
            }
            InventoryGui.instance.Hide();
            yield return W(0.3f);

            // For each belt kind, equips it, waits for the inventory window, and shoots it
            // front-on and turned 70 degrees. It turns back by the same 70 so the next kind starts
            // from the same angle.
            foreach (Belts.Kind kind in Belts.All)
            {
                ItemDrop.ItemData item = Give(p, kind.Id);
                p.EquipItem(item, true);
                yield return W(0.4f);
                InventoryGui.instance.Show(null, 1);
                yield return W(0.8f);
                PassiveTree.Gear.Sheet kindSheet = PassiveTree.Gear.Module.CurrentSheet;
                yield return Shot("belt-" + kind.Art, 0.3f);
                if (kindSheet != null)
                {
                    kindSheet.TurnPortrait(70f);
                    yield return Shot("belt-" + kind.Art + "-side", 0.5f);
                    kindSheet.TurnPortrait(-70f);
                }
                InventoryGui.instance.Hide();
                yield return W(0.2f);
            }
        }

        /// <summary>
        /// Logs a PASS or FAIL line and increments blBad on each failure.
        /// </summary>
        private static void BlCheck(bool ok, string text)
        {
            if (!ok)
            {
                blBad++;
            }
            Line("  " + (ok ? "PASS " : "FAIL ") + text);
        }

        private static bool BlMarked(ItemDrop.ItemData it)
        {
            // A null item or null custom data counts as unmarked rather than throwing.
            return it?.m_customData != null && it.m_customData.ContainsKey("pt.corrupt");
        }

        private static string BlState(ItemDrop.ItemData it)
        {
            if (it != null)
            {
                // Builds a log string showing the three corruption signals side by side, so a
                // mismatch between them is visible.
                return string.Format("mark {0}, Is {1}, banner {2}", BlMarked(it), ItemCorruption.Is(it), PassiveTree.UI.ItemTooltip.CorruptedProbe(it));
            }
            return "missing";
        }

        private static bool BlOk(ItemDrop.ItemData it)
        {
            // The item counts as corrupted only when the custom-data key, ItemCorruption.Is and
            // the tooltip probe all agree.
            return it != null && BlMarked(it) && ItemCorruption.Is(it) && PassiveTree.UI.ItemTooltip.CorruptedProbe(it);
        }

        private static void BlRemoveAll(Inventory inv, string id)
        {
            // The matches are copied with ToList before removal so the inventory is not changed
            // while it is being enumerated. Items without a drop prefab are skipped.
            foreach (ItemDrop.ItemData item in inv.GetAllItems().Where(i => i?.m_dropPrefab != null && i.m_dropPrefab.name == id).ToList())
            {
                inv.RemoveItem(item);
            }
        }
    }
}
