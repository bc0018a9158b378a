/*
 * Runs a quiver as a worn item beside the game's normal equipment. Patches on Humanoid's equip,
 * unequip, equipped-check and unequip-all calls send quiver items to a per-character table instead
 * of the normal slots. A once-a-second check on the local player keeps that table in step with the
 * inventory. Put and Take update the table, the item's equipped flag and a custom-data mark, then
 * write a hash of the prefab to show, and the ammo names, into the character's ZDO. The
 * VisEquipment patch reads those keys on every client and rebuilds a model on the Spine2 bone,
 * filled with arrow copies.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class QuiverSlot
    {
        /// <summary>
        /// Holder for the worn item, so a character's entry is swapped as a whole; a character with
        /// no entry wears no quiver.
        /// </summary>
        private sealed class Worn { public ItemDrop.ItemData Item; }
        /// <summary>
        /// Keyed weakly by character, so an entry goes away with its Humanoid and needs no cleanup
        /// when a character is destroyed.
        /// </summary>
        private static readonly ConditionalWeakTable<Humanoid, Worn> worn = new ConditionalWeakTable<Humanoid, Worn>();
        /// <summary>
        /// Slot name handed to the optional slot registration in Slots.
        /// </summary>
        public const string Id = "PoV_Quiver";
        /// <summary>
        /// Custom-data key that records an item as worn; Check uses it to put the quiver back on
        /// when the character has no table entry.
        /// </summary>
        private const string Mark = "pt.quiver";
        /// <summary>
        /// ZDO int holding the stable hash of the prefab to show, 0 for none; written by the owner
        /// in Publish, read by every client in Vis.
        /// </summary>
        private const string ZdoKey = "pt.quiver.item";
        /// <summary>
        /// ZDO string of up to three comma-separated ammo prefab names; written in PublishAmmo and
        /// read in Vis.
        /// </summary>
        private const string AmmoKey = "pt.quiver.ammo";

        private static float nextCheck;
        private const float Stick = 0.34f;

        private static string AmmoNow(Player p)
        {
            // An empty string means no ammo to draw, both when no quiver is worn and when the gear
            // module is off.
            if (p == null || Get(p) == null || !Gear.Module.On) return "";
            int n = Gear.State.ArrowCount(p);
            var names = new System.Collections.Generic.List<string>();
            // Reads at most three arrow cells from Arrow0 upward; empty cells and items without a
            // drop prefab are skipped, so two filled cells of three give a two-name list.
            for (int i = 0; i < n && i < 3; i++)
            {
                ItemDrop.ItemData a = Gear.Cells.At(p, Gear.Slot.Arrow0 + i);
                if (a?.m_dropPrefab != null) names.Add(a.m_dropPrefab.name);
            }
            return string.Join(",", names.ToArray());
        }
        private static void PublishAmmo(Player p)
        {
            ZNetView view = p.m_nview;
            // Only the owner of the network view writes its ZDO, so every other client returns
            // here.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            string ammo = AmmoNow(p);
            // An unchanged list is not written again, which also skips the visual refresh below.
            if (view.GetZDO().GetString(AmmoKey, "") == ammo) return;
            view.GetZDO().Set(AmmoKey, ammo);
            // The refresh lets the Vis postfix see the new ammo string and rebuild the filled
            // quiver locally.
            p.m_visEquipment?.UpdateEquipmentVisuals();
        }

        /// <summary>The quiver this player is wearing, if any.</summary>
        public static ItemDrop.ItemData Get(Humanoid h)
        {
            // A null character, or one missing from the table, wears nothing.
            if (h != null && worn.TryGetValue(h, out Worn w)) return w.Item;
            return null;
        }

        // ---- what is put in the slot -------------------------------------

        private static bool Marked(ItemDrop.ItemData it) =>
            it?.m_customData != null && it.m_customData.ContainsKey(Mark);

        // What the body should show: the prefab recorded in the item's look
        // (custom data "selnotix.equipment.v1.look") if it names a real item,
        // otherwise the actual item.
        private static string Shows(ItemDrop.ItemData it)
        {
            if (it?.m_dropPrefab == null) return "";
            if (it.m_customData != null
                && it.m_customData.TryGetValue("selnotix.equipment.v1.look", out string look)
                && !string.IsNullOrEmpty(look))
            {
                // "hidden" hides the visual; "prefab:variant" names a prefab,
                // possibly with a variant after the last ':'.
                if (look == "hidden") return "";
                // Only a colon after the first character splits off a variant: "Name:red" gives
                // "Name", while a look with no colon, or with one only at the start, is used
                // whole.
                int colon = look.LastIndexOf(':');
                string prefab = colon > 0 ? look.Substring(0, colon) : look;
                // A look that names no known item prefab falls through to the item's own prefab.
                if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) != null) return prefab;
            }
            return it.m_dropPrefab.name;
        }

        // ---- the body ----------------------------------------------------

        private static void Publish(Humanoid h, ItemDrop.ItemData it)
        {
            ZNetView view = h.m_nview;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            string shows = Shows(it);
            // An empty result, from "hidden" or a null item, publishes 0, which Vis reads as no
            // quiver.
            int hash = shows.Length > 0 ? shows.GetStableHashCode() : 0;
            // The write happens only on change, so the once-a-second calls from Check do not
            // rewrite the same value.
            if (view.GetZDO().GetInt(ZdoKey, 0) != hash)
            {
                view.GetZDO().Set(ZdoKey, hash);
            }
            // The local visuals are refreshed even when the hash is unchanged.
            h.m_visEquipment?.UpdateEquipmentVisuals();
        }

        // ---- the stats ---------------------------------------------------

        private static void Changed(Humanoid h)
        {
            // Stats and effects belong to the local player only, so other characters' quivers
            // recompute nothing here.
            if (h != Player.m_localPlayer) return;
            Progress.Current?.RecomputeStats();
            Effects.Refresh((Player)h);
        }

        // ---- being put in and taken out -----------------------------------

        private static void Put(Humanoid h, ItemDrop.ItemData it)
        {
            ItemDrop.ItemData before = Get(h);
            // A different quiver that is already worn is taken off first without notify, so stats
            // are recomputed once, by the Changed call at the end.
            if (before != null && before != it) Take(h, before, notify: false);

            // ConditionalWeakTable.Add throws when the key already exists, so the old entry is
            // removed first; this also covers putting the same item in again.
            worn.Remove(h);
            worn.Add(h, new Worn { Item = it });
            it.m_equipped = true;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            // The mark stays with the item's custom data, which lets Check re-equip this quiver
            // when the character later has no entry.
            it.m_customData[Mark] = "1";

            Quivers.Rows(it);
            Publish(h, it);
            Changed(h);
        }

        private static void Take(Humanoid h, ItemDrop.ItemData it, bool notify = true)
        {
            // The table is cleared only when this item is the one worn; the item's flag and mark
            // are cleared either way.
            if (Get(h) == it) worn.Remove(h);
            it.m_equipped = false;
            it.m_customData?.Remove(Mark);

            // Publishes whatever is still worn, normally null, which writes hash 0 and removes the
            // model on every client.
            Publish(h, Get(h));
            if (notify) Changed(h);
        }

        // ---- putting it on her back ------------------------------------------

        // Bone-relative transform that lands the model on the back: the bone's
        // rest position plus the tuned offsets, leaned and tilted by the tuned angles.
        private static void Place(VisEquipment vis, Transform bone, Transform go)
        {
            // The target is built in the VisEquipment's frame: the bone's rest origin plus the
            // tuned x and y offsets and the negated z offset.
            Matrix4x4 rest = RestPose(vis, bone);
            Vector3 wanted = (Vector3)rest.GetColumn(3)
                             + new Vector3(Tunables.Of("quiver.x"), Tunables.Of("quiver.y"), -Tunables.Of("quiver.z"));
            Quaternion lean = Quaternion.Euler(-Tunables.Of("quiver.lean"), 0f, -Tunables.Of("quiver.tilt"));

            // The rest matrix maps bone space into that frame, so its inverse turns the wanted
            // point into a position local to the bone the model hangs from.
            go.localPosition = rest.inverse.MultiplyPoint3x4(wanted);
            // Undoing the rest rotation makes the lean and tilt act relative to the VisEquipment's
            // frame rather than the bone's axes; lean turns about x and tilt about z, both
            // negated.
            go.localRotation = Quaternion.Inverse(rest.rotation) * lean;
        }

        // The bone's bind pose read off the body's own mesh, in the
        // VisEquipment's local space, so the quiver follows the rest pose
        // rather than the bone's current pose. Falls back to the bone's
        // current pose when the mesh is not loaded or does not know the bone.
        private static Matrix4x4 RestPose(VisEquipment vis, Transform bone)
        {
            Transform parent = vis.transform;

            try
            {
                SkinnedMeshRenderer body = vis.m_bodyModel;
                Mesh mesh = body != null ? body.sharedMesh : null;

                if (mesh != null)
                {
                    Transform[] bones = body.bones;
                    Matrix4x4[] poses = mesh.bindposes;
                    // IndexOf gives -1 for a bone the renderer does not list, which leads to the
                    // fallback; the bound check also covers a mesh with fewer bind poses than
                    // bones.
                    int i = System.Array.IndexOf(bones, bone);

                    if (i >= 0 && i < poses.Length)
                    {
                        // The inverse bind pose is the bone in the body's
                        // space; reframe it into the parent's local space.
                        return parent.worldToLocalMatrix
                             * body.transform.localToWorldMatrix * poses[i].inverse;
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogWarning($"[Quiver] rest pose of {bone.name}: {e.Message}");
            }

            // The fallback, also used after a caught exception, is the bone's current world matrix
            // reframed into the same local space.
            return parent.worldToLocalMatrix * bone.localToWorldMatrix;
        }

        // The floor of the quiver in quiver-local space, following the tuned length.
        private static float Bottom => 0.03f - Mathf.Max(0.1f, Tunables.Of("quiver.length")) + 0.05f;

        /// <summary>
        /// Transforms the eight corners of each child mesh's local bounds into quiver space and
        /// keeps the largest y; with no usable mesh it returns float.MinValue.
        /// </summary>
        private static float Highest(Transform quiver, Transform part)
        {
            float high = float.MinValue;
            MeshFilter[] meshes = part.GetComponentsInChildren<MeshFilter>(true);

            foreach (MeshFilter mf in meshes)
            {
                if (mf.sharedMesh == null) continue;

                Bounds b = mf.sharedMesh.bounds;
                Matrix4x4 toQuiver = quiver.worldToLocalMatrix * mf.transform.localToWorldMatrix;

                // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i from 0 to 7 covers every
                // corner; i = 5 gives (+, -, +).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    high = Mathf.Max(high, toQuiver.MultiplyPoint3x4(c).y);
                }
            }

            return high;
        }

        /// <summary>
        /// Same corner walk as Highest, keeping the smallest y; with no usable mesh the result
        /// stays float.MaxValue, which Fill checks before fitting.
        /// </summary>
        private static float Lowest(Transform quiver, Transform part)
        {
            float low = float.MaxValue;
            MeshFilter[] meshes = part.GetComponentsInChildren<MeshFilter>(true);

            foreach (MeshFilter mf in meshes)
            {
                if (mf.sharedMesh == null) continue;

                Bounds b = mf.sharedMesh.bounds;
                Matrix4x4 toQuiver = quiver.worldToLocalMatrix * mf.transform.localToWorldMatrix;

                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    low = Mathf.Min(low, toQuiver.MultiplyPoint3x4(c).y);
                }
            }

            return low;
        }

        // ---- the model on her back ----------------------------------------

        private static readonly ConditionalWeakTable<VisEquipment, Shown> shown = new ConditionalWeakTable<VisEquipment, Shown>();
        /// <summary>
        /// Per-VisEquipment cache of the hash and ammo string the current model was built from, and
        /// the attached object, so Vis rebuilds only when one of them changes.
        /// </summary>
        private sealed class Shown { public int Hash; public GameObject Go; public string Ammo = ""; }

        internal static void Fill(Transform quiver, string ammo)
        {
            // With no ammo string, the attached quiver stays empty.
            if (string.IsNullOrEmpty(ammo)) return;

            // Three of each listed ammo, fanned around the opening.
            string[] list = ammo.Split(',');
            int kinds = list.Length;
            // Each listed kind is copied three times; with two kinds there are six copies, spaced
            // 360 / 6 = 60 degrees apart.
            int rows = 3;
            for (int a = 0; a < kinds; a++)
            {
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(list[a]);
                if (prefab == null) continue;
                // Uses the prefab's "attach" child if there is one, otherwise "model"; a prefab
                // with neither is skipped.
                Transform src = prefab.transform.Find("attach") ?? prefab.transform.Find("model");
                if (src == null) continue;
                for (int i = 0; i < rows; i++)
                {
                    Transform go = Object.Instantiate(src.gameObject, quiver).transform;
                    go.name = "ammo " + list[a];
                    // One ring around the opening, the items spiralled.
                    float ang = (((a * rows) + i) * (360f / Mathf.Max(1, kinds * rows)) + (a * 17f)) * Mathf.Deg2Rad;
                    // The radius grows by 0.012 per extra kind, so one kind uses 0.025 and three
                    // kinds use 0.049.
                    float rr = 0.025f + 0.012f * (kinds - 1);
                    go.localPosition = new Vector3(Mathf.Cos(ang) * rr, 0.01f * i, Mathf.Sin(ang) * rr);
                    // Copies tilt by -4, 0 and +4 degrees around -90 and turn 37 degrees apart
                    // about y, so neighbours do not line up.
                    go.localRotation = Quaternion.Euler(-90f + ((i - 1) * 4f), (a * rows + i) * 37f, 0f);

                    // Colliders and rigidbodies are destroyed on the copies, so they are only
                    // visual.
                    foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
                    foreach (Rigidbody b in go.GetComponentsInChildren<Rigidbody>(true)) Object.Destroy(b);

                    // Fit the tube: shrink what is too long, then seat it on the floor.
                    float lo = Lowest(quiver, go);
                    float hi = Highest(quiver, go);
                    // Fitting is skipped when no mesh was found, because lo then stays at
                    // float.MaxValue and hi at float.MinValue.
                    if (lo < float.MaxValue && hi > lo)
                    {
                        // Room from the floor up, 0.03 shorter for each later copy in the row:
                        // with quiver.length 0.4, Bottom is 0.03 - 0.4 + 0.05 = -0.32, so copy 0
                        // gets 0.37 - 0.06 + 0.32 = 0.63 and copy 2 gets 0.69.
                        float fit = 0.37f - 0.03f * (rows - 1 - i) - Bottom;
                        if (hi - lo > fit)
                        {
                            // A uniform shrink to exactly fit; the low point moves with the scale,
                            // so it is measured again before seating.
                            go.localScale *= fit / (hi - lo);
                            lo = Lowest(quiver, go);
                        }
                        // Shifts the copy so that its lowest point sits on Bottom.
                        go.localPosition += Vector3.up * (Bottom - lo);
                    }
                }
            }
        }

        // ---- the controller: the ONLY place that equips it -----------------

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class Equip
        {
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Only players equipping an item that Quivers.Is accepts are diverted; everything
                // else runs the game's own equip.
                if (!(__instance is Player) || item == null || !Quivers.Is(item)) return true;

                // Already in the slot: nothing to put in again.
                if (Get(__instance) != item) Put(__instance, item);
                // Reports success and skips the original, so the quiver never enters a regular
                // equipment slot.
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static class Unequip
        {
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                // Unequipping anything other than the worn quiver runs the original unchanged.
                if (item == null || Get(__instance) != item) return true;
                Take(__instance, item);
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
        private static class IsEquiped
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Only turns false into true for the worn quiver; all other answers from the game
                // pass through.
                if (!__result && item != null && Get(__instance) == item) __result = true;
            }
        }

        // Everything coming off takes the quiver off too.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
        private static class UnequipAll
        {
            private static void Postfix(Humanoid __instance)
            {
                ItemDrop.ItemData it = Get(__instance);
                if (it != null) Take(__instance, it);
            }
        }

        // Once a second, for the local player only: publish the ammo and the
        // quiver, take the quiver off once it has left the inventory, and put
        // a marked quiver back on when none is worn.
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Check
        {
            private static void Postfix(Player __instance)
            {
                // nextCheck is a single static timer, tied to the local player by the test before
                // it.
                if (__instance != Player.m_localPlayer || Time.time < nextCheck) return;
                nextCheck = Time.time + 1f;
                PublishAmmo(__instance);

                ItemDrop.ItemData it = Get(__instance);
                if (it != null)
                {
                    // Republishing every second keeps the ZDO hash current, for example after the
                    // item's look has changed.
                    Publish(__instance, it);
                }

                // A worn quiver that has left the inventory is taken off, and the re-equip search
                // below waits for the next check.
                if (it != null && !__instance.GetInventory().ContainsItem(it))
                {
                    Take(__instance, it);
                    return;
                }

                if (it == null)
                {
                    // Only the first marked quiver in inventory order is put back on.
                    foreach (ItemDrop.ItemData it2 in __instance.GetInventory().GetAllItems())
                    {
                        if (!Quivers.Is(it2) || !Marked(it2)) continue;
                        Put(__instance, it2);
                        break;
                    }
                }
            }
        }

        // ---- everyone else sees her with one ---------------------------

        // ExtraSlots is optional: the quiver slot is registered only when it is installed.
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class Slots
        {
            private static bool done;

            private static void Postfix()
            {
                // The static done flag limits registration to the first Game.Start.
                if (done) return;
                done = true;
                try
                {
                    System.Type api = System.Type.GetType("ExtraSlots.API, ExtraSlots");
                    // Finds the API by name through reflection, so nothing is registered when the
                    // assembly, or an AddSlot with this exact four-parameter signature, is absent.
                    MethodInfo add = api?.GetMethod("AddSlot", new[] { typeof(string), typeof(System.Func<string>), typeof(System.Func<ItemDrop.ItemData, bool>), typeof(System.Func<bool>) });
                    if (add == null) return;
                    System.Func<string> name = () => L.Id("ui.quiver.slot", "Quiver");
                    System.Func<ItemDrop.ItemData, bool> fits = Quivers.Is;
                    System.Func<bool> available = () => true;
                    // The slot accepts exactly the items that Quivers.Is accepts and is always
                    // available.
                    add.Invoke(null, new object[] { Id, name, fits, available });
                }
                catch (System.Exception e) { Plugin.Log?.LogWarning("[Quiver] ExtraSlots: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
        private static class Vis
        {
            private static void Postfix(VisEquipment __instance)
            {
                // Runs on every client for every VisEquipment; without a valid view, the hash and
                // ammo read as 0 and empty, which removes any built model.
                ZDO zdo = __instance.m_nview != null && __instance.m_nview.IsValid() ? __instance.m_nview.GetZDO() : null;
                int hash = zdo != null ? zdo.GetInt(ZdoKey, 0) : 0;
                string ammo = zdo != null ? zdo.GetString(AmmoKey, "") : "";
                Shown cur = shown.GetOrCreateValue(__instance);
                // Rebuilds are skipped when nothing changed; the Go test also catches a model that
                // Unity has destroyed, since a destroyed object compares equal to null.
                if (cur.Hash == hash && cur.Ammo == ammo && (hash == 0 || cur.Go != null)) return;

                cur.Ammo = ammo;
                if (cur.Go != null)
                {
                    // The old model is taken out of the LOD group before it is destroyed.
                    if (__instance.m_lodGroup) Utils.RemoveFromLodgroup(__instance.m_lodGroup, cur.Go);
                    Object.Destroy(cur.Go);
                    cur.Go = null;
                }

                cur.Hash = hash;
                // Hash 0 means no quiver: the cache now records that, and nothing is attached.
                if (hash == 0) return;

                Transform spine = Utils.FindChild(__instance.transform, "Spine2", Utils.IterativeSearchType.DepthFirst);
                // A rig without Spine2 shows no quiver; Go stays null, so the next visuals update
                // tries again.
                if (spine == null) return;

                // AttachItem builds the model from the hash under the bone; Place then sets its
                // local transform to the rest-pose placement, and Fill adds the arrows.
                GameObject go = __instance.AttachItem(hash, 0, spine, true, false, 0);
                if (go == null) return;
                Place(__instance, spine, go.transform);
                Fill(go.transform, ammo);

                cur.Go = go;
                // The LOD group is rebuilt so that it includes the new model.
                __instance.UpdateLodgroup();
            }
        }
    }
}
