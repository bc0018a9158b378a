using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // A feast built with stamped food keeps that food's stamps.
    // They are read off the consumed stack when the piece is placed, stored on the piece's ZDO,
    // and put back on the dish when it is eaten.
    internal static class ServedFood
    {
        /// <summary>
        /// Keys and Hashes are matched by index: Keys name the item's stamps, Hashes the values
        /// stored on the piece.
        /// </summary>
        static readonly string[] Keys = { "pt.food", "pt.fooddur", "pt.foodfresh" };
        static readonly int[] Hashes =
        {
            "pt.served.food".GetStableHashCode(),
            "pt.served.fooddur".GetStableHashCode(),
            "pt.served.fresh".GetStableHashCode(),
        };

        // Carried from PlacePiece to the placed piece's SetCreator.
        static float[] pending;

        // Names of the items that some feast piece is built from.
        private static System.Collections.Generic.HashSet<string> feastMaterials;
        // The prefab count the set was built from; a change rebuilds it.
        static int feastFor = -1;

        // An item a feast keeps stamps from: food, or a material of a feast piece.
        internal static bool Cooked(ItemDrop.ItemData.SharedData s)
        {
            // Null shared data is never cooked.
            return s != null && (s.m_food > 0f || FeastMaterial(s.m_name));
        }
        static bool FeastMaterial(string name)
        {
            var scene = ZNetScene.instance;
            if (scene == null || string.IsNullOrEmpty(name)) return false;
            // The set is rebuilt when the prefab count changes, e.g. after another mod registers
            // prefabs.
            if (feastMaterials == null || feastFor != scene.m_prefabs.Count)
            {
                feastMaterials = new System.Collections.Generic.HashSet<string>();
                feastFor = scene.m_prefabs.Count;
                foreach (var go in scene.m_prefabs)
                {
                    // Only prefabs carrying a Feast component anywhere below them add their
                    // materials.
                    if (go == null || go.GetComponentInChildren<Feast>(true) == null) continue;
                    var piece = go.GetComponent<Piece>();
                    if (piece?.m_resources == null) continue;
                    foreach (var r in piece.m_resources)
                    {
                        string n = r?.m_resItem?.m_itemData?.m_shared?.m_name;
                        if (!string.IsNullOrEmpty(n)) feastMaterials.Add(n);
                    }
                }
            }
            return feastMaterials.Contains(name);
        }

        static ItemDrop.ItemData Consumed(Player p, Piece piece)
        {
            Inventory inv = p?.GetInventory();
            if (inv == null || piece?.m_resources == null) return null;
            foreach (var r in piece.m_resources)
            {
                var shared = r?.m_resItem?.m_itemData?.m_shared;
                if (shared == null || !Cooked(shared)) continue;
                foreach (var it in inv.GetAllItems())
                    if (it?.m_shared != null && it.m_shared.m_name == shared.m_name && it.m_worldLevel >= Game.m_worldLevel) return it;
            }
            return null;
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        static class Player_PlacePiece
        {
            /// <summary>
            /// Pending is cleared first so a failed or non-feast placement never hands stale stamps
            /// to the next piece; it is only set when at least one stamp is above zero.
            /// </summary>
            static void Prefix(Player __instance, Piece piece) { pending = null; if (piece == null || piece.GetComponentInChildren<Feast>() == null) return; ItemDrop.ItemData it = Consumed(__instance, piece); if (it == null) return; float[] v = new float[Keys.Length]; bool any = false; for (int i = 0; i < Keys.Length; i++) { v[i] = Crafting.Stamped(it, Keys[i]); any |= v[i] > 0f; } if (any) pending = v; }
            // Cleared whatever happens, also when PlacePiece throws.
            static void Finalizer() { pending = null; }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        static class Piece_SetCreator
        {
            /// <summary>
            /// Pending is taken once, so only the first feast piece created after the placement
            /// receives the stamps; zero stamps are not written.
            /// </summary>
            static void Postfix(Piece __instance) { var v = pending; if (v == null || __instance == null || __instance.GetComponentInChildren<Feast>() == null) return; pending = null; var nv = __instance.GetComponent<ZNetView>(); if (!nv) nv = __instance.GetComponentInParent<ZNetView>(); var zdo = nv ? nv.GetZDO() : null; if (zdo == null) return; for (int i = 0; i < Keys.Length; i++) if (v[i] > 0f) zdo.Set(Hashes[i], v[i]); }
        }

        [HarmonyPatch(typeof(Feast), "RPC_EatConfirmation")]
        static class Feast_EatConfirmation
        {
            static bool Prefix(Feast __instance)
            {
                var nvf = HarmonyLib.Traverse.Create(__instance).Field("m_nview");
                var nv = nvf.GetValue<ZNetView>();
                var zdo = nv ? nv.GetZDO() : null;
                ItemDrop.ItemData food = __instance.m_foodItem?.m_itemData;
                var p = Player.m_localPlayer;
                // With nothing to go on the game's own eating runs unchanged.
                if (zdo == null || food == null || p == null) return true;
                ItemDrop.ItemData served = null;
                // The stored stamps go onto a clone of the dish, which is eaten in its place.
                for (int i = 0; i < Hashes.Length; i++)
                {
                    float v = zdo.GetFloat(Hashes[i], 0f);
                    if (v <= 0f) continue;
                    // The dish is cloned so the feast's prefab item itself never carries the
                    // stamps.
                    served = served ?? food.Clone();
                    // "R" with the invariant culture keeps the float exact on every client
                    // whatever its locale.
                    served.m_customData[Keys[i]] = v.ToString("R", CultureInfo.InvariantCulture);
                }
                // A feast without stored stamps is eaten the normal way.
                if (served == null) return true;
                if (served.m_shared.m_consumeStatusEffect) p.GetSEMan().AddStatusEffect(served.m_shared.m_consumeStatusEffect, true, 0, 0f, -1);
                if (served.m_shared.m_food > 0f) p.EatFood(served);
                // Skips the game's own eating so the dish is not applied twice.
                return false;
            }
        }
    }
}
