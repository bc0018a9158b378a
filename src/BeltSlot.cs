/*
 * Lets a player wear one qualifying item in an extra belt slot and shows it on the character's
 * hips to everyone nearby. Harmony prefixes on equip and unequip route fitting or marked items
 * into a per-character store instead of the normal equipment, and postfixes keep the equipped
 * checks and the unequip-all path in line with that store. Put and Take are the only writers. Both
 * end in Publish, which puts the item's prefab hash on the owner's ZDO. The visuals postfix reads
 * that hash back on every client and attaches the model to the hips, where a follower component
 * holds it in place each frame.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // One extra belt slot, worn on the hips. It holds whatever item passes the predicates registered
    // for it.
    //
    // The slot is registered with ExtraSlots through its API. The worn item stays in the inventory; we
    // remember it ourselves, tag it in its custom data and publish its prefab hash on the ZDO so that
    // everyone near sees it. Checking against the inventory every second catches the rest.
    public static class BeltSlot
    {
        /// <summary>
        /// The key under which the slot is registered with ExtraSlots at game start.
        /// </summary>
        public const string Id = "PoV_Belt";                     // shared wear-slot registry

        // Predicates that decide what may be worn here; Mark tags an item worn in the slot.
        static readonly List<Func<ItemDrop.ItemData, bool>> fits = new List<Func<ItemDrop.ItemData, bool>>();
        /// <summary>
        /// Custom-data key on the item itself, so an item that no longer passes the predicates is
        /// still routed to the slot by the equip prefix while it carries it.
        /// </summary>
        const string Mark = "pt.belt";
        /// <summary>
        /// ZDO key holding the stable hash of the worn item's prefab name; 0 means nothing is worn.
        /// </summary>
        const string ZdoKey = "pt.belt.item";

        /// <summary>
        /// A null predicate is ignored; adding the same predicate twice is harmless because Fits
        /// stops at the first match.
        /// </summary>
        public static void Register(Func<ItemDrop.ItemData, bool> canWear)
        {
            if (canWear != null) fits.Add(canWear);
        }

        public static bool Fits(ItemDrop.ItemData it)
        {
            // Items without shared data never fit, and with no predicates registered nothing fits.
            if (it?.m_shared == null) return false;
            foreach (var f in fits) if (f(it)) return true;
            return false;
        }

        // Items carrying the mark were worn in this slot before.
        static bool Marked(ItemDrop.ItemData it) => it?.m_customData != null && it.m_customData.ContainsKey(Mark);

        // -----------------------------------------------------------------------------------------
        // The store: player -> item.
        // -----------------------------------------------------------------------------------------

        class Worn { public ItemDrop.ItemData Item; }
        /// <summary>
        /// Keyed weakly by the character, so the entry goes away with a destroyed character and
        /// never keeps it alive.
        /// </summary>
        static readonly ConditionalWeakTable<Humanoid, Worn> worn = new ConditionalWeakTable<Humanoid, Worn>();

        public static ItemDrop.ItemData Get(Humanoid h)
        {
            Worn w;
            // A null character, or one that has never worn anything, gives null.
            return h != null && worn.TryGetValue(h, out w) ? w.Item : null;
        }

        // Tell everyone near that the belt changed, through the one field VisEquipment settles on.
        static void Publish(Humanoid h, ItemDrop.ItemData it)
        {
            ZNetView nview = ((Character)h).m_nview;
            // Only the ZDO owner writes the key; other clients pick up the change through the
            // visuals postfix.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // An item without a drop prefab publishes 0, so it is worn but nothing is drawn.
            int hash = it?.m_dropPrefab != null ? it.m_dropPrefab.name.GetStableHashCode() : 0;
            // Setting only on change avoids marking the ZDO dirty every time.
            if (nview.GetZDO().GetInt(ZdoKey, 0) != hash) nview.GetZDO().Set(ZdoKey, hash);
            h.m_visEquipment?.UpdateEquipmentVisuals();
        }

        static void Put(Humanoid h, ItemDrop.ItemData it)
        {
            ItemDrop.ItemData old = Get(h);
            // The previous item goes through Take first, so it loses its equipped flag and mark
            // before the new one comes in.
            if (old != null && old != it) Take(h, old);
            // ConditionalWeakTable.Add throws on an existing key, so any old entry is removed
            // before adding.
            worn.Remove(h);
            worn.Add(h, new Worn { Item = it });
            it.m_equipped = true;                  // whatever reads the inventory sees it worn
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            it.m_customData[Mark] = "1";
            Publish(h, it);
        }

        static void Take(Humanoid h, ItemDrop.ItemData it)
        {
            // The store is cleared only when this is the worn item; otherwise only the flag and
            // the mark go, and Publish repeats the current state.
            if (Get(h) == it) worn.Remove(h);
            it.m_equipped = false;
            it.m_customData?.Remove(Mark);
            Publish(h, Get(h));
        }

        // -----------------------------------------------------------------------------------------
        // Equipping and unequipping a fitting item goes through the slot
        // ----------------------------------------------------------------------------------------

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        static class Hum_Equip
        {
            [HarmonyPriority(Priority.HigherThanNormal)]     // others must see the slot full when they decide
            static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Only players use the slot; everything else, including non-fitting unmarked
                // items, goes on to the game's own equip.
                if (!(__instance is Player) || item == null || (!Fits(item) && !Marked(item))) return true;
                // Equipping the already worn item changes nothing, but still reports success and
                // skips the original.
                if (Get(__instance) != item) Put(__instance, item);
                __result = true;
                // Returning false skips the original EquipItem, so the item takes no regular
                // equipment slot.
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        static class Hum_Unequip
        {
            [HarmonyPriority(Priority.HigherThanNormal)]
            static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                // Items that are not in the belt fall through to the game's unequip.
                if (item == null || Get(__instance) != item) return true;
                Take(__instance, item);
                return false;
            }
        }

        // The belt item counts as equipped, and goes when everything is unequipped.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
        static class Hum_IsEquiped
        {
            static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Only turns false into true, so the game's own answer for regular slots is left
                // as it is.
                if (!__result && item != null && Get(__instance) == item) __result = true;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
        static class Hum_UnequipAll
        {
            static void Postfix(Humanoid __instance)
            {
                var it = Get(__instance);
                if (it != null) Take(__instance, it);
            }
        }

        // Once a second: drop the item when it no longer fits or has left the inventory
        // ----------------------------------------------------------------------------------------

        static float nextCheck;

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class Player_Check
        {
            static void Postfix(Player __instance)
            {
                // Runs for the local player only, at most once a second, and not before progress
                // stats are loaded.
                if (__instance != Player.m_localPlayer || Time.time < nextCheck || Progress.Current?.Stats == null) return;
                nextCheck = Time.time + 1f;
                var it = Get(__instance);
                if (it == null) return;
                // Fits is asked again because the predicates can stop accepting an item, for
                // example when what they check has changed.
                if (!Fits(it) || !((Humanoid)__instance).GetInventory().ContainsItem(it)) Take(__instance, it);
            }
        }

        // -----------------------------------------------------------------------------------------
        // The model is shown from the hash on the ZDO and attached to the hips.
        // -----------------------------------------------------------------------------------------

        class Shown { public int Hash; public GameObject Go; }
        /// <summary>
        /// One record per VisEquipment: the hash last applied and the model made for it.
        /// </summary>
        static readonly ConditionalWeakTable<VisEquipment, Shown> shown = new ConditionalWeakTable<VisEquipment, Shown>();

        // The belt model currently shown on this VisEquipment
        public static GameObject ShownOn(VisEquipment v)
        {
            Shown s;
            return v != null && shown.TryGetValue(v, out s) ? s.Go : null;
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
        static class Vis_Update
        {
            static void Postfix(VisEquipment __instance)
            {
                ZDO zdo = __instance.m_nview != null && __instance.m_nview.IsValid() ? __instance.m_nview.GetZDO() : null;
                int hash = zdo != null ? zdo.GetInt(ZdoKey, 0) : 0;
                Shown s = shown.GetOrCreateValue(__instance);
                // With a hash to show but no model, from a failed attach earlier, the check falls
                // through and tries again.
                if (s.Hash == hash && (hash == 0 || s.Go != null)) return;     // nothing to redo

                if (s.Go != null)
                {
                    // The model is taken out of the LOD group before it is destroyed, so the group
                    // keeps no reference to it.
                    if (__instance.m_lodGroup) Utils.RemoveFromLodgroup(__instance.m_lodGroup, s.Go);
                    UnityEngine.Object.Destroy(s.Go);
                    s.Go = null;
                }
                // The hash is recorded before attaching; if the hips or the attach fail, Go stays
                // null and the next update retries.
                s.Hash = hash;
                if (hash == 0) return;

                Transform hips = Utils.FindChild(__instance.transform, "Hips", Utils.IterativeSearchType.DepthFirst);
                if (hips == null) return;
                GameObject go = __instance.AttachItem(hash, 0, hips, true);
                if (go == null) return;

                // The scale tunable multiplies the prefab's own scale; 1 leaves it unchanged.
                go.transform.localScale *= Tunables.Of("belt.scale");
                var follow = go.AddComponent<BeltFollow>();
                follow.Root = __instance.transform;
                follow.Hips = hips;
                follow.Lights = go.GetComponentsInChildren<Light>(true);
                // Called once by hand so the model is in place before its first LateUpdate,
                // without a one-frame jump.
                follow.LateUpdate();
                s.Go = go;
                // Brings the new renderers into the character's LOD group.
                __instance.UpdateLodgroup();
            }
        }

        // Keeps the model at a tunable offset from the hips, and its lights a little ahead of it.
        sealed class BeltFollow : MonoBehaviour
        {
            public Transform Root, Hips;
            public Light[] Lights;

            /// <summary>
            /// Takes its rotation from the character root, not the hips, so the model does not turn
            /// with the hip animation; the offsets run along the root's right, up and forward axes.
            /// </summary>
            internal void LateUpdate()
            {
                if (Root == null || Hips == null) return;
                Vector3 at = Hips.position + Root.right * Tunables.Of("belt.x") + Root.up * Tunables.Of("belt.y") + Root.forward * Tunables.Of("belt.z");
                transform.SetPositionAndRotation(at, Root.rotation);
                if (Lights == null) return;
                Vector3 lit = at + Root.forward * Tunables.Of("belt.light.forward") + Root.up * Tunables.Of("belt.light.up");
                // Every light is moved to the same point; lights destroyed since are skipped.
                foreach (var l in Lights) if (l != null) l.transform.position = lit;
            }
        }

        // ---------------------------------------------------------------------------------------
        // Registers the slot with ExtraSlots through reflection, once.
        // -----------------------------------------------------------------------------------------

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        static class Game_Start
        {
            /// <summary>
            /// Static, so the registration runs once per process even though Game.Start runs again
            /// for each world.
            /// </summary>
            static bool done;
            static void Postfix()
            {
                if (done) return;
                done = true;
                try
                {
                    // Type.GetType gives null when ExtraSlots is not loaded, and GetMethod gives
                    // null when no AddSlot has this signature; either way the slot is left
                    // unregistered without a warning.
                    var add = Type.GetType("ExtraSlots.API, ExtraSlots")?.GetMethod("AddSlot",
                        new[] { typeof(string), typeof(Func<string>), typeof(Func<ItemDrop.ItemData, bool>), typeof(Func<bool>) });
                    if (add == null) return;
                    // The arguments are the slot id, its localized label, the fit test and a
                    // condition that makes the slot available only with the BeltLantern stat.
                    add.Invoke(null, new object[] { Id,
                        (Func<string>)(() => L.Id("ui.belt.slot", "Belt")),
                        (Func<ItemDrop.ItemData, bool>)Fits,
                        (Func<bool>)(() => Progress.Current?.Stats?.Has(Stat.BeltLantern) == true) });
                    Plugin.Log?.LogInfo("[Belt] belt slot added to ExtraSlots");
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[Belt] ExtraSlots: " + e.Message); }
            }
        }
    }
}
