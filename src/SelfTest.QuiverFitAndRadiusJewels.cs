using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Gear;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0051")]
        private static IEnumerator QuiverFitStep(Player p)
        {
            // with the quiver that is in the game: where it sits on its owner, pointing where its owner points, and an arrow leaves
            var inv = p.GetInventory();
            var item = ObjectDB.instance.GetItemPrefab("Quiver")?.GetComponent<ItemDrop>();
            var arrow = ObjectDB.instance.GetItemPrefab("ArrowBone")?.GetComponent<ItemDrop>();
            if (item == null || arrow == null) { Line("  ! selftest-quiver: Quiver.Quiver or ArrowBone.ArrowBone not loaded"); yield break; }
            inv.AddItem(item.m_itemData);
            inv.AddItem(arrow.m_itemData, 5);
            yield return W(0.2f);
            p.EquipItem(item.m_itemData);
            yield return W(0.3f);
            yield return Shot("quiver-fit", 0.2f);
            var worn = Worn(p);
            if (worn == null) Line("  ! selftest-quiver: it was never hung up");
            else
            {
                Measure(p, worn, "worn");
                // and what is on it is what the quiver loads, from the side a bow is raised at - not the same bodies as the one on the back
                var shot = UnityEngine.Object.Instantiate(item.m_itemData.m_shared.m_attack.m_attackProjectile);
                var tsh = shot.transform;
                tsh.SetPositionAndRotation(p.transform.position + p.transform.up * 1.5f + p.transform.forward, p.transform.rotation); // what a raised bow's projectile sits where
                var got = tsh.GetComponent<Quiver>();
                var was = worn.GetComponentInChildren<Quiver>().m_loadedArrow;
                if (got == null || was == null || got.m_loadedArrow == null || was == null || got.m_loadedArrow.name != was.name)
                    Line("  ! selftest-quiver: the arrow that left does not match what is on it: " + got?.m_loadedArrow?.name + " against " + was?.name);
                if (tsh.Find("quiveredempty" + Module.Bow) == null)
                    Line("  ! selftest-quiver: the empty view was named by nothing geometry.nex does");
                var pos = new List<Vector3>(); var rot = new List<Quaternion>();
                // One sample is taken per rendered frame, so the 30 entries cover 30 frames of the
                // projectile's motion.
                for (int i = 0; i < 30; i++) { pos.Add(tsh.position); rot.Add(tsh.rotation); yield return null; }
                for (int i = 0; i < 30; i++) Line(string.Format("  quiver-shot {0:00}: {1:0.###} off the origin, lying down {2:0} deg", i, Vector3.Distance(pos[i], p.transform.position), Vector3.Angle(rot[i] * Vector3.up, Vector3.up)));
                Line("  quiver-shot pos:" + string.Join(" ", pos.Select(v => v.ToString())) + "  rot:" + string.Join(" ", rot.Select(q => q.eulerAngles.ToString())));
                yield return Shot("quiver-across", 0.3f);
            }
            inv.RemoveItem(item.m_itemData);
            inv.RemoveItem(arrow.m_itemData);
        }

        private static IEnumerator RadiusJewelsStep(Player p)
        {
            var bad = 0;
            // out of a zone there is no trace of either one
            foreach (var name in new[] { "BootsSoft", "BootsStrong", "JewelRadius", "JewelRadiusBig", "JewelRadiusRed" })
                if (Modifiers.SeeksGear(name) || Modifiers.From(p, name.Contains("Big"))) { bad++; Line($"    ! selftest-radius: {name} holds a man outside a zone on which it works"); }
            // into one - the boots by themselves, and the jewel by itself, done with in half a minute if nothing is found
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BootsSoft").GetComponent<ItemDrop>().m_itemData);
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("JewelRadiusRed").GetComponent<ItemDrop>().m_itemData);
            // The loop waits at most 300 times 0.1 s, about 30 s, and stops early once both
            // modifiers are seen.
            for (int i = 0; i < 300 && (!Modifiers.Has(p, "BootsSoft") || !Modifiers.Has(p, "JewelRadiusRed")); i++)
                yield return W(0.1f);
            if (!Modifiers.Has(p, "BootsSoft")) { bad++; Line("    ! selftest-radius: boots on the feet not found in a zone on which boots work"); }
            if (!Modifiers.Has(p, "JewelRadiusRed")) { bad++; Line("    ! selftest-radius: red jewel on the hand not found in a zone on which a jewel works"); }
            // and both at once - in the boots, in the jewel and in the lot of it on one man
            foreach (var i in p.GetEquipment()) if (i.m_shared.m_name == "$item_boots_kun_moder_tail") p.GetInventory().RemoveItem(i);
            GearGroup lot = null;
            // The last profile with three or more items is used; if there is none, the loop below
            // does not run, goBoth stays at RadiusGo and the check further down reports a failure.
            foreach (var g in Profiles.All) if (g.Items.Count >= 3) lot = g;
            int goBoth = ConfigFile.RadiusGo;
            // The loop ends when lot becomes null. goBoth is then set to the index where all items
            // were present and worn in the same order as lot.Items.
            for (int i = 0; i < goBoth && lot != null; i++)
            {
                if (i > 50) { bad++; Line("    ! selftest-radius: the boots on the feet did not take back off when there was no zone on which they work"); break; }
                // SequenceEqual is order-sensitive, so the worn equipment must list the profile
                // items in exactly that order.
                if (!lot.Items.All(n => Modifiers.Has(p, n)) || !p.GetEquipment().Select(h => h.m_shared.m_name).SequenceEqual(lot.Items))
                { yield return W(0.1f); continue; }
                // Lowering goBoth to i ends the loop, and the logged count is the number of 0.1 s
                // waits before success.
                lot = null; goBoth = i;
            }
            // ToList copies the items first, because removing from the inventory while enumerating
            // it directly would change the collection being walked.
            foreach (var i in p.GetInventory().GetAllItems().ToList()) if (i.m_shared.m_name == JewelRadius.Name || i.m_shared.m_name == JewelRadius.NameBig || i.m_shared.m_name == JewelRadius.NameRed) p.GetInventory().RemoveItem(i);
            Line($"    selftest-radius: both on together after {goBoth} tests");
            if (goBoth >= ConfigFile.RadiusGo) { bad++; Line("    ! selftest-radius: boots, jewel and a lot of it together never found a zone on which all of them work"); }
            Line($"    selftest-radius: done{(bad > 0 ? $" - {bad} problem(s)" : "")}");
        }
    }
}
