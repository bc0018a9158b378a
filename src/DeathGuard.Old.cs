/*
 * Looks after non-player creatures that stay alive at zero health or stay in the world after
 * death. Tick sweeps all characters once a second. A creature owned here that is seen at zero
 * health on two sweeps in a row gets the game's death check forced on it. Dead creatures, and ones
 * owned elsewhere, are timed in Stuck; ownership is claimed first, and the owned body is removed
 * once the time is up. A listener on the log keeps the latest exception so that the first warning
 * can show a likely cause.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class DeathGuard
    {
        private static readonly MethodInfo check = AccessTools.Method(typeof(Character), "CheckDeath");
        /// <summary>
        /// zeroSeen and zeroNow, like stuckSince and stuckNow, are double buffers swapped after
        /// each sweep. A creature that is missing from a sweep is therefore forgotten.
        /// </summary>
        private static HashSet<Character> zeroSeen = new HashSet<Character>();
        private static HashSet<Character> zeroNow = new HashSet<Character>();
        private static bool said;
        private static string lastError = "";
        private static readonly Stopwatch since = new Stopwatch();
        private static float nextSweep;
        private static bool listening;
        private static System.Collections.Generic.Dictionary<Character, float> stuckSince = new System.Collections.Generic.Dictionary<Character, float>();
        private static System.Collections.Generic.Dictionary<Character, float> stuckNow = new System.Collections.Generic.Dictionary<Character, float>();
        private static bool saidStuck;
		private const float StuckAfter = 5f;
		private const float StuckAfterAnimation = 60f;
		/// <summary>
		/// When set, it lets a creature that is not dead stay at zero health without being counted
		/// as stuck.
		/// </summary>
		internal static System.Func<Character, bool> MayStandAtZero;
        internal static int StuckRemoved;

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Net
        {
            /// <summary>
            /// Returning null swallows an exception from OnDeath. The creature is then removed if
            /// this client owns it, so a death that failed halfway does not leave a body behind.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static Exception Finalizer(Character __instance, Exception __exception)
            {
                if (__exception == null) return null;
                Guard.Report("смерть существа", __exception);
                try
                {
                    if (__instance != null && !__instance.IsPlayer() && __instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner()
                        && ZNetScene.instance != null)
                        DeathGuard.Remove(__instance);
                }
                catch (Exception e) { Guard.Report("смерть существа: уборка", e); }
                return null;
            }
        }

        [HarmonyPatch(typeof(LevelEffects), "GetColorChanges")]
        private static class ColorBeforeStart
        {
            private static void Prefix(LevelEffects __instance)
            {
                // Fills in the character from a parent object when GetColorChanges runs before it
                // was assigned.
                if (__instance != null && __instance.m_character == null) __instance.m_character = __instance.GetComponentInParent<Character>();
            }
        }

        /// <summary>
        /// Reports the exception and tries a death check on an owned, living creature at zero
        /// health. The exception is returned unchanged.
        /// </summary>
        private static Exception Rescue(Character c, Exception e, string where)
        {
            if (e == null) return null;
            Guard.Report(where, e);
            try
            {
                if (c != null && !c.IsPlayer() && !c.IsDead() && c.GetHealth() <= 0 && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner())
                    check?.Invoke(c, null);
            }
            catch (Exception r) { Guard.Report("проверка смерти", r); }
            return e;
        }

        /// <summary>
        /// Subscribes only once, because Tick calls this every time.
        /// </summary>
        private static void Listen()
        {
            if (listening) return;
            listening = true;
            Application.logMessageReceivedThreaded += (msg, stack, type) =>
            {
                if (type != LogType.Exception) return;
                int end = stack != null ? stack.IndexOf('\n') : -1;
                // Keeps only the message and the first line of the stack trace, and restarts the
                // stopwatch so the warning can tell how recent the error is.
                lastError = msg + (string.IsNullOrEmpty(stack) ? "" : "\n  at " + (end > 0 ? stack.Substring(0, end) : stack).Trim());
                since.Restart();
            };
        }

        public static void Tick()
        {
            Listen();
            // Sweeps at most once per second.
            if (Time.time < nextSweep) return;
            nextSweep = Time.time + 1;
            List<Character> all = Character.GetAllCharacters();
            zeroNow.Clear(); stuckNow.Clear();
            if (all != null)
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsValid()) continue;
                bool dead = c.IsDead(), mine = c.m_nview.IsOwner();
                if (!dead && c.GetHealth() > 0) continue;
                // Dead creatures and creatures owned by another client take the timed path in
                // Stuck instead of a direct death check.
                if (dead || !mine) { Stuck(c, dead, mine); continue; }
                // The first sighting at zero health is only recorded. The death check is forced on
                // the next sweep, which leaves the game one second to finish the death itself.
                if (!zeroSeen.Contains(c)) { zeroNow.Add(c); continue; }
                if (!said)
                {
                    said = true;
                    // An exception is mentioned only if one was seen in the last 30 seconds.
                    string what = lastError.Length > 0 && since.Elapsed.TotalSeconds < 30
                        ? "\nпоследнее исключение игры (" + ((int)since.Elapsed.TotalSeconds) + " с назад): " + lastError : "";
                    Plugin.Log?.LogWarning("Path of Selnotix: существо с нулём здоровья осталось живым (" + c.m_name + ") - добиваем сами" + what);
                }
                try { check?.Invoke(c, null); }
                catch (Exception e) { Guard.Report("проверка смерти", e); }
            }
            HashSet<Character> swap = zeroSeen; zeroSeen = zeroNow; zeroNow = swap;
            Dictionary<Character, float> swap2 = stuckSince; stuckSince = stuckNow; stuckNow = swap2;
        }

        /// <summary>
        /// The first time a creature is seen is carried forward through stuckNow. Removal waits 5
        /// s, or 60 s for a dead creature that plays a death animation.
        /// </summary>
        private static void Stuck(Character c, bool dead, bool owner)
        {
			if (!dead && MayStandAtZero != null && MayStandAtZero(c)) return;
            float since;
            if (!stuckSince.TryGetValue(c, out since)) since = Time.time;
            stuckNow[c] = since;
            if (Time.time - since < (dead && c.m_deathAnimation ? StuckAfterAnimation : StuckAfter)) return;
            if (!saidStuck)
            {
                saidStuck = true;
                Plugin.Log?.LogWarning("Path of Selnotix: a creature was left standing after its death (" + c.m_name
                    + ", dead " + dead + ", owner " + owner + ") - removing it");
            }
            try
            {
                // Without ownership this client only claims the creature. Removal comes on a later
                // sweep, once it owns the creature.
                if (!owner) c.m_nview.ClaimOwnership();
                else if (dead) { StuckRemoved++; Remove(c); }
            }
            catch (Exception e) { Guard.Report("проверка смерти", e); }
        }

        /// <summary>
        /// The normal network destroy is tried first. If that throws, the creature is taken apart
        /// by hand: its network record is detached and dropped from the scene, destroyed if owned
        /// here, and then the game object is destroyed.
        /// </summary>
        private static void Remove(Character c)
        {
            try { ZNetScene.instance.Destroy(c.gameObject); return; } catch (Exception e) { Guard.Report("смерть существа: уборка", e); }
            ZNetView nview = c.m_nview;
            ZDO zdo = nview != null ? nview.GetZDO() : null;
            if (zdo != null)
            {
                nview.ResetZDO();
                ZNetScene.instance.m_instances.Remove(zdo);
                if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
            }
            UnityEngine.Object.Destroy(c.gameObject);
        }
    }
}
