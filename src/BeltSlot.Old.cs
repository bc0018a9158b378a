/*
 * Keeps one extra belt item per player that counts as equipped but is never put in a hand, and
 * shows its model at the hips. The Humanoid patches catch equip, unequip and equipped-state
 * queries for that item and send them to Put and Take. Put and Take track the item per Humanoid,
 * mark it in its custom data, and let the owner write its prefab hash to the ZDO. The visuals
 * patch reads that hash back, so every client builds the same hip model. A per-second check on the
 * local player drops the item once it no longer fits or has left the inventory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Ячейка пояса, добавляемая через ExtraSlots.
    ///
    /// Вещь в ячейке считается надетой, но не экипируется в руку: её вид
    /// показывается на бедре, а раз в секунду проверяется, что она ещё подходит
    /// и лежит в инвентаре.</summary>
    public static class BeltSlot
    {
        /// <summary>Условия, по которым вещь может встать в ячейку.</summary>
        private static readonly List<Func<ItemDrop.ItemData, bool>> fits =
            new List<Func<ItemDrop.ItemData, bool>>();

        /// <summary>
        /// Slot id handed to ExtraSlots.AddSlot in Game_Start.
        /// </summary>
        public const string Id = "PoV_Belt";

        public static void Register(Func<ItemDrop.ItemData, bool> canWear)
        {
            // Null predicates are ignored, so Fits never has to check for them.
            if (canWear != null) fits.Add(canWear);
        }

        /// <summary>Можно ли носить вещь: достаточно, чтобы подошло хотя бы одно
        /// зарегистрированное условие.</summary>
        public static bool Fits(ItemDrop.ItemData it)
        {
            // An item with no m_shared is rejected before any predicate sees it.
            if (it?.m_shared == null) return false;
            foreach (Func<ItemDrop.ItemData, bool> f in fits)
                if (f(it))
                    return true;
            return false;
        }

        /// <summary>
        /// Custom-data key set on the worn item, so the item still counts as a belt item after it
        /// stops passing Fits.
        /// </summary>
        private const string Mark = "pt.belt";
        /// <summary>
        /// ZDO key holding the stable hash of the worn item's drop-prefab name; 0 means nothing is
        /// shown.
        /// </summary>
        private const string ZdoKey = "pt.belt.item";

        private sealed class Worn
        {
            public ItemDrop.ItemData Item;
        }

        /// <summary>
        /// Weak keys: an entry goes away with its Humanoid, so nothing has to clear it when a
        /// player is destroyed.
        /// </summary>
        private static readonly ConditionalWeakTable<Humanoid, Worn> worn =
            new ConditionalWeakTable<Humanoid, Worn>();

        /// <summary>
        /// Time.time before which Player_Check does nothing, which spaces the checks about one
        /// second apart.
        /// </summary>
        private static float nextCheck;

        private static bool Marked(ItemDrop.ItemData it) =>
            it?.m_customData != null && it.m_customData.ContainsKey(Mark);

        public static ItemDrop.ItemData Get(Humanoid h)
        {
            if (h == null || !worn.TryGetValue(h, out Worn w))
                return null;
            return w.Item;
        }

        private sealed class Shown
        {
            public GameObject Go;
            public int Hash;
        }

        private static readonly ConditionalWeakTable<VisEquipment, Shown> shown =
            new ConditionalWeakTable<VisEquipment, Shown>();

        private static void Publish(Humanoid h, ItemDrop.ItemData it)
        {
            ZNetView nv = h.m_nview;
            // Only the owner of the net view writes the ZDO; other clients just read it in
            // Vis_Update.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            // A null item, or one with no drop prefab, publishes 0, which removes the hip model.
            int hash = it?.m_dropPrefab != null ? it.m_dropPrefab.name.GetStableHashCode() : 0;
            // The value is written only when it differs from the stored one, so republishing the
            // same item does not send a ZDO change.
            if (nv.GetZDO().GetInt(ZdoKey, 0) != hash) nv.GetZDO().Set(ZdoKey, hash);
            h.m_visEquipment?.UpdateEquipmentVisuals();
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class Hum_Equip
        {
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Only players are affected, and only items that fit or already carry the mark;
                // all other items go through the normal equip.
                if (!(__instance is Player) || item == null || (!Fits(item) && !Marked(item))) return true;
                if (Get(__instance) != item) Put(__instance, item);
                // Reports success and skips the original method, so the item is never attached to
                // a hand slot.
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        private static class Hum_Unequip
        {
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                // Only the worn belt item is handled here; anything else is left to the normal
                // unequip.
                if (item == null || Get(__instance) != item) return true;
                Take(__instance, item);
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "IsItemEquiped")]
        private static class Hum_IsEquiped
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // The belt item is not in any vanilla slot, so the normal check returns false for
                // it; this turns that into true.
                if (!__result && item != null && Get(__instance) == item) __result = true;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipAllItems")]
        private static class Hum_UnequipAll
        {
            private static void Postfix(Humanoid __instance)
            {
                ItemDrop.ItemData it = Get(__instance);
                if (it != null) Take(__instance, it);
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Check
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // Waits until progress stats are loaded, and throttles the check to once per
                // second.
                if (Time.time < nextCheck || Progress.Current?.Stats == null) return;
                nextCheck = Time.time + 1f;
                ItemDrop.ItemData it = Get(__instance);
                if (it == null) return;
                // An item that stops passing Fits or has left the inventory is taken off. Example:
                // a dropped item fails ContainsItem on the next check.
                if (!Fits(it) || !((Humanoid)__instance).GetInventory().ContainsItem(it)) Take(__instance, it);
            }
        }

        /// <summary>Посадить вещь в ячейку - вид и учёт, без сообщения и звука.</summary>
        private static void Put(Humanoid h, ItemDrop.ItemData it)
        {
            ItemDrop.ItemData prev = Get(h);
            // The previous item goes through Take, which clears its flag and mark before the new
            // one is stored.
            if (prev != null && prev != it) Take(h, prev);
            // ConditionalWeakTable.Add throws if the key already exists, so the old entry is
            // removed first.
            worn.Remove(h);
            worn.Add(h, new Worn { Item = it });
            it.m_equipped = true;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            it.m_customData[Mark] = "1";
            Publish(h, it);
        }

        /// <summary>Снять вещь из ячейки: пометка убрана, вид обновлён.</summary>
        private static void Take(Humanoid h, ItemDrop.ItemData it)
        {
            // The entry is removed only when it is the item being taken, so calling this on some
            // other item leaves the worn one in place.
            if (Get(h) == it) worn.Remove(h);
            it.m_equipped = false;
            it.m_customData?.Remove(Mark);
            // Publishes whatever is still worn, which is null after a normal take, so the hip
            // model is removed.
            Publish(h, Get(h));
        }

        /// <summary>Модель вещи, показанная на поясе, если она есть.</summary>
        public static GameObject ShownOn(VisEquipment v) =>
            v != null && shown.TryGetValue(v, out Shown s) ? s.Go : null;

        /// <summary>Вид вещи на бедре: хэш вещи читается из ZDO, так что его
        /// видят и другие игроки.</summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static class Vis_Update
        {
            private static void Postfix(VisEquipment __instance)
            {
                // Without a valid net view the hash is 0 and any existing model is removed.
                ZDO zdo = __instance.m_nview != null && __instance.m_nview.IsValid()
                    ? __instance.m_nview.GetZDO() : null;
                int hash = zdo != null ? zdo.GetInt(ZdoKey, 0) : 0;
                Shown s = shown.GetOrCreateValue(__instance);
                // Nothing is rebuilt when the hash is unchanged and the model exists. If the hash
                // is unchanged but an earlier build failed (Go is null), it is tried again.
                if (s.Hash == hash && (hash == 0 || s.Go != null)) return;
                if (s.Go != null)
                {
                    // The old model is taken out of the LOD group before it is destroyed.
                    if (__instance.m_lodGroup) Utils.RemoveFromLodgroup(__instance.m_lodGroup, s.Go);
                    UnityEngine.Object.Destroy(s.Go);
                    s.Go = null;
                }
                // The new hash is stored before the hips lookup, so a missing hips bone ends this
                // call with no model. The next call then retries through the Go == null case.
                s.Hash = hash;
                if (hash == 0) return;
                Transform hips = Utils.FindChild(__instance.transform, "Hips");
                if (hips == null) return;
                GameObject go = __instance.AttachItem(hash, 0, hips, true, false, 0);
                if (go == null) return;
                // The model is scaled by a tunable factor.
                go.transform.localScale *= Tunables.Of("belt.scale");
                BeltFollow seat = go.AddComponent<BeltFollow>();
                seat.Root = __instance.transform;
                seat.Hips = hips;
                seat.Lights = go.GetComponentsInChildren<Light>(true);
                // Runs once right away, so the model is placed before the first frame is drawn.
                seat.LateUpdate();
                s.Go = go;
                // Adds the new model's renderers to the LOD group.
                __instance.UpdateLodgroup();
            }
        }

        /// <summary>Держит вещь у бедра со смещениями из настроек и переносит её
        /// источники света. Нет бедра - остаётся то, что посадила игра.</summary>
        private sealed class BeltFollow : MonoBehaviour
        {
            public Transform Root;
            public Transform Hips;
            public Light[] Lights;

            internal void LateUpdate()
            {
                // Without a root or hips, the model stays where AttachItem put it.
                if (Root == null || Hips == null) return;
                Vector3 p = Hips.position + Root.right * Tunables.Of("belt.x")
                                          + Root.up * Tunables.Of("belt.y")
                                          + Root.forward * Tunables.Of("belt.z");
                // Rotation follows the character root rather than the hips bone, so the item does
                // not swing with the hip animation.
                transform.SetPositionAndRotation(p, Root.rotation);
                if (Lights == null) return;
                Vector3 lp = p + Root.forward * Tunables.Of("belt.light.forward")
                               + Root.up * Tunables.Of("belt.light.up");
                foreach (Light light in Lights)
                    if (light != null) light.transform.position = lp;
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Game_Start
        {
            /// <summary>
            /// Stops the slot from being registered a second time when Game.Start runs again in the
            /// same process.
            /// </summary>
            private static bool done;

            private static void Postfix()
            {
                if (done) return;
                done = true;
                try
                {
                    // ExtraSlots is found only by reflection. If it is not loaded, Type.GetType
                    // returns null and the method returns quietly.
                    System.Reflection.MethodInfo add =
                        Type.GetType("ExtraSlots.API, ExtraSlots")
                            ?.GetMethod("AddSlot", new[]
                            {
                                typeof(string), typeof(Func<string>),
                                typeof(Func<ItemDrop.ItemData, bool>), typeof(Func<bool>)
                            });
                    if (add == null)
                        return;
                    // Arguments: slot id, a localized label, Fits as the acceptance test, and a
                    // check that makes the slot available only when the BeltLantern stat is
                    // present.
                    add.Invoke(null, new object[]
                    {
                        Id,
                        new Func<string>(() => L.Id("ui.belt.slot", "Belt")),
                        (Func<ItemDrop.ItemData, bool>)Fits,
                        new Func<bool>(() => Progress.Current?.Stats?.Has(Stat.BeltLantern) ?? false),
                    });
                    Plugin.Log?.LogInfo("[Belt] ячейка пояса добавлена в ExtraSlots");
                }
                catch (Exception e)
                {
                    // Any reflection or invocation failure is logged as a warning and does not
                    // stop game start.
                    Plugin.Log?.LogWarning("[Belt] ExtraSlots: " + e.Message);
                }
            }
        }

    }
}
