/*
 * After the game places a shield in the right hand or a one- or two-handed weapon in the left,
 * Place repositions the visual instance as the mirror image of how the item would sit in the
 * opposite hand. Bind reads both hand joints in the body's bind space, Reflect builds the
 * reflection across the plane halfway between them, and Axis picks an axis of the item to flip
 * back so the result stays a proper rotation.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Зеркальный хват: оружие в левой руке и щит в правой ставятся отражением их обычной посадки
    // через плоскость посередине между костями рук.
    public static class HandMirror
    {
        private static void Place(VisEquipment ve, GameObject inst, bool rightHand)
        {
            // Any exception is reported through Guard, and the game's own placement stays.
            try
            {
            // The item is looked up from the hash the equipment currently shows for this hand.
            int id = rightHand ? ve.m_currentRightItemHash : ve.m_currentLeftItemHash;
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(id);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            ItemDrop.ItemData.ItemType t = drop.m_itemData.m_shared.m_itemType;
            bool shield = t == ItemDrop.ItemData.ItemType.Shield;
            bool hand = t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            // The right hand handles only shields and the left only one- or two-handed weapons;
            // anything else keeps the game's placement.
            if (rightHand ? !shield : !hand) return;
            SkinnedMeshRenderer body = ve.m_bodyModel;
            if (body == null || body.sharedMesh == null) return;
            Matrix4x4 l, r;
            if (!Bind(body, ve.m_leftHand, out l) || !Bind(body, ve.m_rightHand, out r)) return;
            Vector3 pl = l.GetColumn(3), pr = r.GetColumn(3);
            Vector3 axis = pl - pr;
            // Hands under 1 cm apart give no usable plane normal.
            if (axis.sqrMagnitude < 0.0001f) return;
            axis.Normalize();
            Vector3 c = (pl + pr) * 0.5f;
            Matrix4x4 mirror = Reflect(axis, c);
            // The visual item sits on the anchor through the prefab's offset, which the rig reflection must preserve.
            Transform off = prefab.transform.Find("equipoffset");
            Matrix4x4 offset = off != null ? Matrix4x4.TRS(off.position, off.rotation, Vector3.one) : Matrix4x4.identity;
            Matrix4x4 anchor = rightHand ? l : r;
            Matrix4x4 mine = rightHand ? r : l;
            Matrix4x4 orient = Reflect(Axis(inst, shield), Vector3.zero);
            // Read right to left: the item's pose in the opposite hand, with prefab offset and a
            // flip across its own axis, carried over the plane and expressed in this hand's frame.
            // Two reflections make the product a rotation, which LookRotation from columns 2 and 1
            // can represent.
            Matrix4x4 m = mine.inverse * mirror * anchor * offset * orient;
            inst.transform.localPosition = m.GetColumn(3);
            inst.transform.localRotation = Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
            }
            catch (Exception e) { Guard.Report("хват: зеркало предмета", e); }
        }

        // Affine transform that reflects across the plane with normal n through point c.
        private static Matrix4x4 Reflect(Vector3 n, Vector3 c)
        {
            Matrix4x4 m = Matrix4x4.identity;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    m[i, j] = (i == j ? 1f : 0f) - 2f * n[i] * n[j];
            // The translation keeps c fixed; n must be unit length. Example: n = (1,0,0) and c =
            // (1,0,0) flip x with t = (2,0,0), so x maps to 2 - x and c stays put.
            Vector3 t = c - m.MultiplyVector(c);
            m.SetColumn(3, new Vector4(t.x, t.y, t.z, 1f));
            return m;
        }

        // Pose of a joint in the body mesh's bind space, through its nearest ancestor that has a bindpose.
        // False when the joint is missing or no such ancestor exists.
        private static bool Bind(SkinnedMeshRenderer body, Transform joint, out Matrix4x4 m)
        {
            m = Matrix4x4.identity;
            if (joint == null) return false;
            Transform[] bones = body.bones;
            Matrix4x4[] bind = body.sharedMesh.bindposes;
            for (Transform b = joint; b != null; b = b.parent)
            {
                int i = Array.IndexOf(bones, b);
                // A transform that is not a bone, or whose index runs past the bindposes, is
                // skipped and the walk moves to its parent.
                if (i < 0 || i >= bind.Length) continue;
                m = bind[i].inverse * (b.worldToLocalMatrix * joint.localToWorldMatrix);
                return true;
            }
            return false;
        }

        // Local axis along which the item's mesh bounds are thinnest; for shields the second-thinnest.
        private static Vector3 Axis(GameObject inst, bool shield)
        {
            Transform tr = inst.transform;
            Bounds b = default(Bounds);
            bool has = false;
            // Inactive children count too.
            foreach (MeshFilter mf in tr.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds m = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 v = new Vector3(
                        (i & 1) == 0 ? m.min.x : m.max.x,
                        (i & 2) == 0 ? m.min.y : m.max.y,
                        (i & 4) == 0 ? m.min.z : m.max.z);
                    // Each corner of a mesh's bounds is taken into the item root's local space.
                    Vector3 p = tr.InverseTransformPoint(mf.transform.TransformPoint(v));
                    if (!has) { b = new Bounds(p, Vector3.zero); has = true; }
                    else b.Encapsulate(p);
                }
            }
            // With no meshes all sizes are equal, so which axis the sort puts first is not fixed.
            Vector3 size = has ? b.size : Vector3.one;
            int[] order = { 0, 1, 2 };
            Array.Sort(order, (a, c) => size[a].CompareTo(size[c]));
            Vector3 axis = Vector3.zero;
            // Example: size (0.1, 1.2, 0.5) sorts to x, z, y, so weapons flip x and shields z.
            axis[shield ? order[1] : order[0]] = 1f;
            return axis;
        }

        // Fires only when the item really landed (instance present).
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetRightHandEquipped))]
        private static class Right
        {
            private static void Postfix(VisEquipment __instance, bool __result)
            {
                if (__result && __instance.m_rightItemInstance != null) HandMirror.Place(__instance, __instance.m_rightItemInstance, true);
            }
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetLeftHandEquipped))]
        private static class Left
        {
            private static void Postfix(VisEquipment __instance, bool __result)
            {
                // The left-hand instance passes false, so Place only acts on it for weapons.
                if (__result && __instance.m_leftItemInstance != null) HandMirror.Place(__instance, __instance.m_leftItemInstance, false);
            }
        }
    }
}
