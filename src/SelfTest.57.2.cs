using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using PassiveTree.Data;
using PassiveTree.Encounters;
using PassiveTree.Gear;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Checks the craft categories and that the Hotkeys settings page shows a row for every key.
        // The log must read "quickkeys: OK", and the page shot is saved as "quickkeys-hotkeys".
        private static IEnumerator QuickKeysStep(Player p)
        {
            ErrStart();
            int bad = 0;

            // the craft list groups what the tree gives you: tools and weapons
            var of = AccessTools.Method(typeof(CraftCategories), "OfItem");
            foreach (var (prefab, want) in new[] { ("Scythe", "Tools"), ("BombOoze", "Weapons"), ("PickaxeIron", "Tools"), ("SwordIron", "Weapons") }.ToList())
            {
                var item = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData;
                // When the item prefab or the OfItem method is missing, "-" is used, which never
                // equals a category, so that prefab is counted as a failure instead of throwing.
                string got = item != null && of != null ? of.Invoke(null, new object[] { item })!.ToString() : "-";
                bool ok = got == want;
                if (!ok) bad++;
                Line("  quickkeys craft category " + prefab + ": " + got + " (expected " + want + ")" + (ok ? "" : "  ! FAIL"));
            }

            TreeWindow.Ensure();
            if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            yield return W(0.6f);

            SettingsWindow.Toggle(TreeWindow.Instance.Root);
            yield return W(0.5f);
            var sw = SettingsWindow.Instance;
            var tsw = Traverse.Create(sw);
            var pages = tsw.Field("pages").GetValue() as IList;
            object hot = null;
            // Every page is scanned and the last one keyed "hotkeys" wins; a null pages list
            // leaves hot null and lands in the not-found branch.
            if (pages != null) foreach (var x in pages) if (Traverse.Create(x).Field("Key").GetValue<string>() == "hotkeys") hot = x;
            if (hot == null)
            {
                Line("  ! quickkeys: Hotkeys page not found");
                bad++;
            }
            else
            {
                // and open it on the top row, the way you land on it fresh
                tsw.Method("Select", new[] { hot.GetType() }, new[] { hot }).GetValue();
                Canvas.ForceUpdateCanvases();
                yield return W(0.3f);
                var content = Traverse.Create(hot).Field("Content").GetValue<RectTransform>();
                var labels = content.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(t => t.text).ToList();
                // A null key array counts as zero keys, which the check below treats as a failure
                // for food and tool keys but not for potions.
                int nFood = Module.FoodKeys?.Length ?? 0, nPot = Module.PotionKeys?.Length ?? 0, nTool = Module.ToolKeys?.Length ?? 0;
                // The arrows, scythe and axe rows are always expected, whatever the key counts
                // are; with 2 food and 3 potion keys this gives 2 + 3 + 3 = 8 labels.
                var expected = Enumerable.Range(1, nFood).Select(i => L.Id("settings.key-food-" + i + ".name", "Food slot " + i))
                    .Concat(Enumerable.Range(1, nPot).Select(i => L.Id("settings.key-potion-" + i + ".name", "Potion slot " + i)))
                    .Concat(new[] { L.Id("settings.key-arrows.name", "Next arrows"),
                                    L.Id("settings.key-tool-scythe.name", "Scythe"), L.Id("settings.key-tool-axe.name", "Axe") })
                    .ToArray();
                // This holds the expected labels that no text on the page matches exactly,
                // including inactive children.
                var equipped = expected.Where(w => !labels.Contains(w)).ToList();
                // All rows being present is not enough: the page must also have at least one food
                // key and one tool key configured.
                bool ok = equipped.Count == 0 && nFood > 0 && nTool > 0;
                if (!ok) bad++;
                Line($"  quickkeys Hotkeys page: keys food {nFood}, potion {nPot}, tool {nTool}; rows found {expected.Length - equipped.Count}/{expected.Length}" +
                     (equipped.Count > 0 ? ", missing: " + string.Join(", ", equipped) : "") + (ok ? "" : "  ! FAIL"));
                // and scroll to the bottom, so the shot is the page down to the tool keys too
                var sc = tsw.Field("scroll").GetValue<ScrollRect>();
                // In a ScrollRect, 0 is the bottom and 1 is the top, so this shows the last rows.
                if (sc != null) sc.verticalNormalizedPosition = 0;
                yield return Shot("quickkeys-hotkeys", 0.4f);
            }
            // The settings window is hidden on both branches, so a missing page does not leave it
            // open for later steps.
            SettingsWindow.Hide();
            Line("  quickkeys: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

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
                for (int i = 0; i < 30; i++) Line(string.Format("  quiver-shot {0:00}: {1:0.###} off the origin, lying down {2:0} deg", i, Vector3.Distance(tsh.position, p.transform.position), Vector3.Angle(tsh.up, Vector3.up)));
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

        private static GameObject? Worn(Player p)
        {
            // The worn quiver is searched for only among the direct children of the Spine2 bone;
            // no Spine2 means nothing is worn.
            var spine = Utils.FindChild(p.m_visEquipment.transform, "Spine2");
            if (spine == null) return null;
            foreach (Transform c in spine)
                if (c.GetComponentsInChildren<MeshRenderer>(true).Any(r => r.name.StartsWith("PT_Worn_"))) return c.gameObject;
            return null;
        }

        private static void Measure(Player p, GameObject go, string what)
        {
            var m = go.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(x => x.name.StartsWith("PT_Worn_"));
            if (m == null) return;
            var b = m.bounds;
            float feet = p.transform.position.y;
            var spine = Utils.FindChild(p.m_visEquipment.transform, "Spine2");
            // A positive value means the mesh centre lies behind the spine along the player's back
            // direction; without a spine bone this is logged as 0.
            float behind = spine != null ? Vector3.Dot(b.center - spine.position, -p.transform.forward) : 0f;
            int ammo = go.GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith("ammo "));
            var head = Utils.FindChild(p.m_visEquipment.transform, "Head");
            Line($"  {what}: mouth {go.transform.position.y - feet:0.##} m over the feet (head bone {(head != null ? head.position.y - feet : 0f):0.##}), axis tilt {Vector3.Angle(go.transform.up, Vector3.up):0} deg");
            // The side comes from the sign of the offset along the player's right axis, and the
            // distance from its absolute value; for example -0.12 is logged as "left 0.12 m".
            Line($"  {what}: quiver {b.size.y:0.##} m tall, from {b.min.y - feet:0.##} to {b.max.y - feet:0.##} m over the feet, {behind:0.##} m behind the spine, " +
                 $"{(Vector3.Dot(b.center - p.transform.position, p.transform.right) >= 0 ? "right" : "left")} {Mathf.Abs(Vector3.Dot(b.center - p.transform.position, p.transform.right)):0.##} m; ammo models {ammo}");
        }

        private static string RagnState(RagnStall? r)
        {
            if (r == null) return "Ragn is gone (destroyed)";
            return RagnModel.Info(r.gameObject);
        }

        // what stands between a spot and Ragn at each of the given heights - Ragn himself, rigs and players do not count
        private static List<string> RagnBlockers(RagnStall r, Vector3 from, float[] heights)
        {
            var found = new List<string>();
            foreach (var h in heights)
            {
                var to = r.transform.position + Vector3.up * h - from;
                // The ray stops 0.25 m short of the target point, hits all layers, and ignores
                // triggers, so only solid colliders in front of the aim point count.
                foreach (var hit in Physics.RaycastAll(from, to.normalized, to.magnitude - 0.25f, -1, QueryTriggerInteraction.Ignore))
                {
                    // Ragn's own root collider, NPC rigs and players are skipped; colliders on
                    // Ragn's child objects are not skipped by this test.
                    if (hit.collider.transform == r.transform || hit.collider.GetComponentInParent<NpcRig>() != null || hit.collider.GetComponentInParent<Player>() != null) continue;
                    found.Add($"{hit.collider.transform.root.name}/{hit.collider.name}@{h:0.0}");
                }
            }
            return found;
        }

        private static IEnumerator RagnLookShot(Player p, RagnStall? r, string name, float angle, float eye,
            float[] dists, float aimY, float[]? see = null)
        {
            if (r == null) { Ac(false, name + ": Ragn is gone"); yield break; }
            // The default sight heights are low, mid and eye level, so a camera spot must see
            // Ragn's whole height to count as clear.
            see ??= new[] { 0.3f, 0.7f, eye };
            var from = Quaternion.Euler(0, angle, 0) * r.transform.forward;
            var best = Vector3.zero; var bestBad = (List<string>?)null;
            foreach (var d in dists)
            {
                // Each distance tries eye level, then 0.25 m higher, then 0.15 m lower.
                foreach (var lift in new[] { 0f, 0.25f, -0.15f })
                {
                    var spot = r.transform.position + from * d + Vector3.up * (eye + lift);
                    var blocked = RagnBlockers(r, spot, see!);
                    // A strict less-than keeps the earliest spot on ties, so a nearer distance and
                    // an unlifted eye are preferred.
                    if (bestBad == null || blocked.Count < bestBad.Count) { best = spot; bestBad = blocked; }
                    if (blocked.Count == 0) break;
                }
                // The first fully clear spot ends the whole search; otherwise the spot with the
                // fewest blockers is kept.
                if (bestBad != null && bestBad.Count == 0) break;
            }
            // and a step back from the camera spot, put down on the ground
            var eyes = best + (best - r.transform.position).normalized * 3f;
            // The height is reset to Ragn's level first, so if no solid ground is found the player
            // is placed at his height rather than at camera height.
            eyes.y = r.transform.position.y;
            if (ZoneSystem.instance.GetSolidHeight(eyes, out var ground)) eyes.y = ground;
            Move(p, eyes + Vector3.up * 0.1f);
            // Putting the body to sleep keeps physics from moving the player off the spot before
            // the shot.
            p.m_body?.Sleep();
            p.SetLookDir((r.transform.position - eyes).normalized);
            RagnCam.Shoulder = false; RagnCam.At = best; RagnCam.Look = r.transform.position + Vector3.up * aimY; RagnCam.On = true;
            yield return W(0.8f);
            yield return Shot("ragnlook-" + name);
            Line($"  {name}: camera {Vector3.Distance(best, r.transform.position):0.0} m at {best.y - r.transform.position.y:0.00} m, {(bestBad.Count == 0 ? "clear sight" : "blocked by " + string.Join(", ", bestBad.Distinct()))}; {RagnState(r)}");
        }
        private static IEnumerator RagnWide(Player p, RagnStall? r, string name, Vector3 cam, Vector3 look)
        {
            // cam and look are offsets in Ragn's local space, so the framing turns with him.
            var at = r.transform.TransformPoint(cam);
            var eyes = at + (at - r.transform.position).normalized * 3f;
            eyes.y = r.transform.position.y;
            if (ZoneSystem.instance.GetSolidHeight(eyes, out var ground)) eyes.y = ground;
            Move(p, eyes + Vector3.up * 0.1f);
            p.m_body?.Sleep();
            RagnCam.Shoulder = false; RagnCam.At = at; RagnCam.Look = r.transform.TransformPoint(look); RagnCam.On = true;
            yield return W(1.0f);
            yield return Shot("ragnlook-camp-" + name);
            Line($"  camp {name}: camera at {cam}, {RagnBlockers(r, at, new[] { ArenaFlat }).Count} blocker(s) to his chest");
        }
        private static IEnumerator RagnFilm(RagnStall? r, string name, int frames, float every)
        {
            if (r == null) { Ac(false, name + ": Ragn is gone"); yield break; }
            for (int i = 0; i < frames; i++) yield return Shot($"ragnlook-{name}-{i:00}", every);
            Line("  " + name + ": " + RagnState(r));
        }
        private static IEnumerator RagnWalk(Player p, RagnStall r, float fromDist, float toDist, float angle, float pause = 0.12f)
        {
            var dir = Quaternion.Euler(0, angle, 0) * r.transform.forward;
            // The walk moves in 0.5 m steps and includes both ends when the span is a multiple of
            // the step; for example 2 to 4 visits 2, 2.5, 3, 3.5 and 4.
            float step = toDist >= fromDist ? 0.5f : -0.5f;
            for (var d = fromDist; step > 0 ? d <= toDist : d >= toDist; d += step)
            {
                var spot = r.transform.position + dir * d;
                if (ZoneSystem.instance.GetSolidHeight(spot, out var ground)) spot.y = ground;
                Move(p, spot + Vector3.up * 0.1f);
                p.m_body?.Sleep();
                var toHim = r.transform.position - spot;
                toHim.y = 0;
                // Walking inward, the player faces Ragn; walking outward, the player faces away
                // from him.
                p.SetLookDir(step < 0 ? toHim.normalized : -toHim.normalized);
                yield return W(pause);
            }
        }
        private static void RagnClean(Vector3 at)
        {
            // Every trader within 80 m of the given point is removed.
            foreach (var t in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
                if (t != null && Vector3.Distance(t.transform.position, at) < 80f)
                {
                    var z = t.GetComponent<ZNetView>();
                    // Networked traders with a valid view are removed through ZNetScene so the
                    // removal is kept in step with the network scene; the others are destroyed
                    // locally.
                    if (z != null && z.IsValid()) ZNetScene.instance.Destroy(t.gameObject);
                    else UnityEngine.Object.Destroy(t.gameObject);
                }
        }
    }
}
