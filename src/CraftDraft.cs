using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
/// <summary>
/// Tame animals pull the cart. Attached to it the way the player is, except not ridden: the
/// cart is hitched to the animal instead.
/// </summary>
public static class CraftDraft
{
    private static StatSet S => Progress.Current?.Stats;
    private static bool Has(Stat s) => S?.Has(s) ?? false;

    // The animal each cart is to be hitched to, chosen on interact and acted on in the next update.
    private static readonly Dictionary<Vagon, Character> hitch = new Dictionary<Vagon, Character>();

    /// <summary>The nearest tame animal following the player, within eight metres of the cart.</summary>
    internal static Character Animal(Vagon v, Player p)
    {
        Character best = null;
        float bd = 8f;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer() || !c.IsTamed() || c.IsDead() || c.m_body == null) continue;
            if (!Companions.Follows(c, p)) continue;
            float d = Vector3.Distance(c.transform.position, v.transform.position);
            if (d < bd) { bd = d; best = c; }
        }
        return best;
    }

    [HarmonyPatch(typeof(Vagon), nameof(Vagon.Interact))]
    private static class Cart_Interact
    {
        private static void Prefix(Vagon __instance, Humanoid character, bool hold)
        {
            // Only a crouched, short interact by the local player asks to hitch. Any other
            // interact falls through to the normal hitching.
            if (!(character is Player p) || hold || p != Player.m_localPlayer || !p.IsCrouching()) return;
            if (!Has(Stat.DraftAnimals) || __instance.IsAttached()) return;
            var who = Animal(__instance, p);
            if (who == null) { p.Message(MessageHud.MessageType.Center, L.Id("ui.draft.none", "No tamed animal following you nearby")); return; }
            // Picked up by the Update prefix once the cart has a requester.
            hitch[__instance] = who;
        }
    }

    [HarmonyPatch(typeof(Vagon), nameof(Vagon.Update))]
    private static class Cart_Update
    {
        private static void Prefix(Vagon __instance)
        {
            var v = __instance;
            if (v.m_nview == null || !v.m_nview.IsValid() || !v.m_nview.IsOwner()) return;
            if (v.m_useRequester == null) return;
            if (!hitch.TryGetValue(v, out var who)) return;
            // Removed before any check, so a failed attempt is not retried on every frame.
            hitch.Remove(v);
            if (v.IsAttached() || who == null || who.m_nview == null || !who.m_nview.IsValid()) return;
            // Moving the animal and its body only sticks on the owner of its ZDO.
            if (!who.m_nview.IsOwner()) who.m_nview.ClaimOwnership();
            Vector3 p = v.m_attachPoint.position - v.m_attachOffset;
            who.transform.position = p;
            who.m_body.position = p;
            // Stops any leftover motion, so the joint is not built while the animal is still
            // drifting away from the attach point.
            who.m_body.linearVelocity = Vector3.zero;
            v.AttachTo(who.gameObject);
            v.m_useRequester.Message(MessageHud.MessageType.Center, Localization.instance.Localize(string.Format(L.Id("ui.draft.hitched", "Harnessed: {0}"), who.GetHoverName())));
            // Cleared here so that vanilla Update does not then attach the cart to the player who
            // asked.
            v.m_useRequester = null;
        }
    }

    [HarmonyPatch(typeof(Vagon), nameof(Vagon.CanAttach))]
    private static class Cart_CanAttach
    {
        private static void Postfix(Vagon __instance, GameObject go, ref bool __result)
        {
            if (__result || go == null || go.GetComponent<Player>() != null) return;
            var c = go.GetComponent<Character>();
            if (c == null || !c.IsTamed() || c.IsDead()) return;
            // Requires the cart to be roughly upright, and the animal within draft.slack metres of
            // the attach point.
            __result = __instance.transform.up.y >= 0.1f
                && Vector3.Distance(go.transform.position + __instance.m_attachOffset, __instance.m_attachPoint.position) < Tunables.Of("draft.slack");
        }
    }

    /// <summary>
    /// When an animal pulls the cart, the cart's mass is divided by how heavy the animal is
    /// against the base mass, within set bounds.
    /// </summary>
    [HarmonyPatch(typeof(Vagon), nameof(Vagon.SetMass))]
    private static class Cart_Mass
    {
        private static void Prefix(Vagon __instance, ref float mass)
        {
            var att = __instance.m_attachedObject;
            if (att == null || att.GetComponent<Player>() != null) return;
            var rb = att.GetComponent<Rigidbody>();
            if (rb == null) return;
            // Lighter animals make the cart heavier, down to a scale of 0.3, and heavier ones make
            // it lighter, up to 4. With a base of 100, an animal of rigidbody mass 200 halves the
            // cart's mass. A base below 1 counts as 1.
            float scale = Mathf.Clamp(rb.mass / Mathf.Max(1f, Tunables.Of("draft.base")), 0.3f, 4f);
            mass /= scale;
        }
    }
}
}
