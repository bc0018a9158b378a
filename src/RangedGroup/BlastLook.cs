/*
 * Shrinks, thins and dims the visual effects of blasts the skills mark. The owning client writes
 * the size to the blast's ZDO; other clients read it in the first Aoe.Update they see, and the
 * Seen component makes each Aoe checked only once. Effects created while an Aoe initiates are
 * caught through EffectList.Create and tamed to the same size.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.RangedGroup
{
    /// <summary>
    /// Scales down the effects of skill blasts. The size is stored on the blast's ZDO so that every client
    /// tames its own copy.
    /// </summary>
    public static class BlastLook
    {
        const string Key = "pt.rs.blast";

        public const float BombletSize = 0.6f;
        public const float CookMax = 1.3f;

        public const float Count = 0.35f, Life = 0.4f;

        /// <summary>
        /// Size of the Aoe currently initiating, or 0; effects created meanwhile are tamed to it.
        /// </summary>
        [ThreadStatic] static float initiating;

        /// <summary>
        /// The networked object the blast belongs to, or the Aoe itself if none, so all of its
        /// effects are tamed.
        /// </summary>
        static GameObject Root(Aoe a)
        {
            ZNetView n = a.GetComponentInParent<ZNetView>();
            return n != null ? n.gameObject : a.gameObject;
        }

        /// <summary>Stores the size on the blast's ZDO when this client owns it, and tames the local copy.
        /// Other clients pick the size up in Aoe.Update.</summary>
        public static void Mark(Aoe aoe, float size)
        {
            if (aoe == null) return;
            // Clamped to 0.2–1.3, so a cooked size of 1.5 is stored as 1.3.
            size = Mathf.Clamp(size, 0.2f, CookMax);
            ZNetView n = aoe.GetComponentInParent<ZNetView>();
            // Only the owner writes the size; other clients read it in OnEveryClient.
            if (n != null && n.IsValid() && n.IsOwner()) n.GetZDO().Set(Key, size);
            Tame(aoe, size);
        }

        /// <summary>Records the size on the Aoe's own component and tames its effects.</summary>
        static void Tame(Aoe aoe, float size)
        {
            (aoe.GetComponent<Seen>() ?? aoe.gameObject.AddComponent<Seen>()).Size = size;
            // Tamed counts every Aoe given a positive size, even headless, where nothing visual
            // changes.
            if (size > 0f) { Tame(Root(aoe), size); Tamed++; }
        }

        static void Tame(GameObject go, float size)
        {
            // Nothing to tame without graphics or at zero size; effect counts and lifetimes scale
            // to 0.35 and 0.4, brightness to half.
            if (Env.Headless || go == null || size <= 0f) return;
            try
            {
                VanillaLook.Thin(go, Count, Life);
                VanillaLook.Dim(go, 0.5f);
                WaveFx.Shrink(go, size);
            }
            catch (Exception ex) { LogOnce.Say("[BlastLook]", ex.Message, true); }
        }

        /// <summary>How many blasts have had their effects tamed.</summary>
        public static int Tamed;

        /// <summary>The size given to this Aoe; its presence also marks the Aoe as already checked.</summary>
        sealed class Seen : MonoBehaviour { public float Size; }

        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Initiate))]
        static class GoesOff
        {
            static void Prefix(Aoe __instance, out float __state)
            {
                // Saves the previous size so nested initiations restore it; the finalizer puts it
                // back even if Initiate throws.
                __state = initiating;
                Seen s = __instance.GetComponent<Seen>();
                if (s != null && s.Size > 0f) initiating = s.Size;
            }
            static void Finalizer(float __state) { initiating = __state; }
        }

        [HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
        static class Burst
        {
            static void Postfix(GameObject[] __result)
            {
                if (initiating <= 0f || __result == null) return;
                foreach (GameObject g in __result) Tame(g, initiating);
            }
        }

        /// <summary>Picks the synced size up on clients that do not own the blast.</summary>
        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Update))]
        static class OnEveryClient
        {
            static void Postfix(Aoe __instance)
            {
                // Already sized or checked, including the owner's blasts marked through Mark.
                if (__instance.GetComponent<Seen>() != null) return;
                ZNetView n = __instance.GetComponentInParent<ZNetView>();
                float size = n != null && n.IsValid() && !n.IsOwner() ? n.GetZDO().GetFloat(Key, 0f) : 0f;
                // A zero or missing size still adds Seen, so the ZDO is read once per blast.
                if (size > 0f) Tame(__instance, size);
                else __instance.gameObject.AddComponent<Seen>();
            }
        }
    }
}
