using HarmonyLib;
using UnityEngine;
using PassiveTree.Encounters;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace PassiveTree.Encounters.Halls;

/// <summary>Inside the Halls and the hall maps, a monster whose AI asks
/// Player.InCrownMode gets no for an answer.</summary>
public static class HallsCrown
{
    /// <summary>
    /// Thread-static so an AI update on another thread cannot see or clear this one's monster.
    /// </summary>
    [System.ThreadStatic] private static MonsterAI asking;

    /// A Halls or hall map mob, or any character standing inside such a run.
    public static bool Unshaken(Character c)
    {
        if (c == null) return false;
        if (HallsRun.IsMob(c) || HallMaps.HallMapRun.IsMob(c))
            return true;
        Vector3 at = c.transform.position;
        return HallsRun.At(at) != null || HallMaps.HallMapRun.At(at) != null;
    }

    /// Remembers, per thread, which monster AI is updating; the finalizer
    /// clears it even when the update throws.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    private static class Ask
    {
        private static void Prefix(MonsterAI __instance) => asking = __instance;
        /// <summary>
        /// A finalizer runs even when UpdateAI throws, so the marker never sticks to a monster
        /// after its update.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            asking = null;
            return __exception;
        }
    }

    /// While such a monster updates, a true answer is turned to false.
    [HarmonyPatch(typeof(Player), nameof(Player.InCrownMode))]
    private static class NoFear
    {
        private static void Postfix(ref bool __result)
        {
            // Only true answers asked during a monster update are changed; callers outside an AI
            // update are untouched.
            if (!__result || asking == null) return;
            try
            {
                if (Unshaken(asking.GetComponent<Character>()))
                    __result = false;
            }
            catch { }
        }
    }
}
