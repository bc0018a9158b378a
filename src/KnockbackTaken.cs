/*
 * Banks the local player's knockback while they block with MasteryPushres1, capped at braced.max
 * and kept for braced.window seconds; Take hands it out once and clears it. The same ApplyPushback
 * prefix then cuts the incoming push by KnockbackTakenPct, so storing comes before resistance.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The knockback the owner took while behind their shield, held briefly and released into their
    /// next shield push. The destructive read spends it exactly once.
    /// </summary>
    public static class KnockbackTaken
    {
        public static float Stored { get; private set; }
        private static float storedUntil;

        /// <summary>The stored knockback, destructively; nothing once the window has passed.</summary>
        public static float Take()
        {
            // Past the window nothing is owed, but the stored value is still cleared.
            float owed = Time.time < storedUntil ? Stored : 0f;
            Stored = 0f;
            storedUntil = 0f;
            // once a push spends it, the badge has to stop promising it
            if (owed > 0f)
            {
                TimedStatus.Hide("Braced");
            }
            return owed;
        }

        [HarmonyPatch(typeof(Character), "ApplyPushback", typeof(Vector3), typeof(float))]
        private static class Push
        {
            /// <summary>Stores knockback taken while blocking, then applies knockback resistance.</summary>
            private static void Prefix(Character __instance, ref float pushForce)
            {
                if (__instance != Player.m_localPlayer || pushForce <= 0f)
                {
                    return;
                }
                StatSet s = Progress.Current?.Stats;
                if (s == null)
                {
                    return;
                }
                Player p = (Player)__instance;
                if (s.Has(Stat.MasteryPushres1) && p.IsBlocking())
                {
                    // Banks the raw push before resistance is applied below. Each blocked push
                    // restarts the window; for example, with a max of 100, a stored 80 plus a 30
                    // push holds 100.
                    if (Time.time >= storedUntil)
                    {
                        Stored = 0f;
                    }
                    Stored = Mathf.Min(Stored + pushForce, Tunables.Of("braced.max"));
                    storedUntil = Time.time + Tunables.Of("braced.window");
                    TimedStatus.Show("Braced", "Braced", "Knockback you took behind your shield is added to your next shield push.",
                        "v2:knockback-res", Tunables.Of("braced.window"), false, null, false, false, StatusIcons.Stats(Stat.MasteryPushres1));
                }
                // Clamp01 means a resistance of 1 or more cancels the push entirely; 0.3 leaves
                // 70%.
                float res = Mathf.Clamp01(s.Get(Stat.KnockbackTakenPct));
                if (res > 0f)
                {
                    pushForce *= 1f - res;
                }
            }
        }
    }
}
