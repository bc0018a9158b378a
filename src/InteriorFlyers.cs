/*
 * Flying characters indoors get a new wander height fitted between the floor and the ceiling above
 * their chosen spot, applied around BaseAI.RandomMovement. Indoors.Prefix checks before the call
 * whether it qualifies. Postfix then acts only if the move timer was zero or below before the call
 * and is above zero after it, and writes Height's result back through the private-field
 * references.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Летуны в помещениях: новая высота блуждания выбирается между полом и потолком над целью.
    public static class InteriorFlyers
    {
        static int mask;
        /// <summary>
        /// Built on first use and cached; a value of zero means it has not been built yet.
        /// </summary>
        static int Mask => mask == 0 ? mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle") : mask;
        const float Headroom = 1.5f, FloorClear = 1f, Look = 60f;
        static readonly AccessTools.FieldRef<BaseAI, Vector3> target = AccessTools.FieldRefAccess<BaseAI, Vector3>("m_randomMoveTarget");
        static readonly AccessTools.FieldRef<BaseAI, float> timer = AccessTools.FieldRefAccess<BaseAI, float>("m_randomMoveUpdateTimer");
        static readonly AccessTools.FieldRef<BaseAI, Character> characterOf = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        public static float Height(BaseAI ai, Vector3 from, Vector3 to)
        {
            var over = new Vector3(to.x, from.y, to.z);
            // The floor is the first hit straight below the target column, else the first hit
            // below the flyer, else the flyer's own height.
            float floor = Physics.Raycast(over + Vector3.up * 0.5f, Vector3.down, out var down, Look, Mask, QueryTriggerInteraction.Ignore) ? down.point.y
                : Physics.Raycast(from + Vector3.up * 0.5f, Vector3.down, out var hereDown, Look, Mask, QueryTriggerInteraction.Ignore) ? hereDown.point.y : from.y;
            // With no ceiling within Look, the roof is taken as 60 units above the floor.
            float roof = Physics.Raycast(new Vector3(over.x, floor + 0.5f, over.z), Vector3.up, out var up, Look, Mask, QueryTriggerInteraction.Ignore) ? up.point.y : floor + Look;
            float pick = floor + Random.Range(ai.m_flyAltitudeMin, ai.m_flyAltitudeMax);
            float baseline = floor + FloorClear; // от пола
            float top = roof - Headroom;
            // Example: floor 0, roof 5 and altitude range 3 to 20 give top 3.5, so any pick lands
            // in 1 to 3.5. With roof 2, top 0.5 is below baseline 1 and the result is the
            // midpoint, 1.
            return top > baseline ? Mathf.Clamp(pick, baseline, top) : (floor + roof) / 2f; // зазор тесен → середина
        }
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.RandomMovement))]
        static class Indoors
        {
            static void Prefix(BaseAI __instance, out bool __state) { try { var c = characterOf(__instance); __state = c != null && c.IsFlying() && timer(__instance) <= 0f && Character.InInterior(c.transform.position); } catch { __state = false; } }
            static void Postfix(BaseAI __instance, bool __state)
            {
                if (!__state) return;
                // Vector3 is a struct, so the changed copy must be assigned back through the field
                // reference.
                try { if (timer(__instance) <= 0f) return; var c = characterOf(__instance); var t = target(__instance); t.y = Height(__instance, c.transform.position, t); target(__instance) = t; }
                catch (System.Exception e) { LogOnce.Say("interior-flyers", "[Летуны] " + e.Message, true); }
            }
        }
    }
}
