/*
 * Holds three separate helpers. ObjectDbGuard removes null item and recipe entries before
 * ObjectDB.UpdateRegisters runs. ObjectIndexMaintenance prunes dead entries from a caller's list
 * only once it grows past a threshold the caller keeps. OfferingRegrowth handles pickables whose
 * prefab name is in a fixed set: it sets their respawn time from a tunable given in in-game days
 * and adds a trigger child that is active while they are picked. For any picked pickable with a
 * respawn time, it also appends the time left to the hover text.
 */
using System;
using System.Collections.Generic;

using HarmonyLib;

using UnityEngine;

namespace PassiveTree
{
    // Перед UpdateRegisters удаляем пустые записи предметов и рецептов из ObjectDB.
    [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
    internal static class ObjectDbGuard
    {
        private static void Prefix(ObjectDB __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // The lambdas compare Unity objects, so destroyed objects also count as null and are
            // removed; a missing list counts as 0.
            int items = __instance.m_items?.RemoveAll(g => g == null) ?? 0;
            int recipes = __instance.m_recipes?.RemoveAll(r => r == null) ?? 0;
            if (items + recipes > 0)
            {
                Plugin.Log?.LogWarning($"[ObjectDB] убраны пустые записи: предметов {items}, рецептов {recipes}");
            }
        }
    }

    public static class ObjectIndexMaintenance
    {
        public const int MinimumSweep = 512;

        /// <summary>
        /// The caller owns due and must keep it between calls; a due of 0 makes the first Add prune
        /// at once.
        /// </summary>
        public static void Add<T>(List<T> list, ref int due, T item, Predicate<T> dead)
        {
            list.Add(item);
            if (list.Count >= due)
            {
                Prune(list, ref due, dead);
            }
        }

        public static void Prune<T>(List<T> list, ref int due, Predicate<T> dead)
        {
            list.RemoveAll(dead);
            // The next sweep comes when the list reaches 1.5 times its surviving size, never below
            // 512. For example, 1000 survivors give 1500 and 100 survivors give 512, which spreads
            // the pruning cost over many adds.
            due = Math.Max(MinimumSweep, list.Count + list.Count / 2);
        }
    }

    public static class OfferingRegrowth
    {
        private const string AimName = "PT_OfferingAim";
        private static readonly HashSet<string> Offerings = new HashSet<string> { "DragonEgg" };

        public static bool Is(Pickable p)
        {
            return p != null && p.m_itemPrefab != null && Offerings.Contains(p.m_itemPrefab.name);
        }

        private static readonly AccessTools.FieldRef<Pickable, int> enabledRef =
            AccessTools.FieldRefAccess<Pickable, int>("m_enabled");

        /// <summary>
        /// Length of an in-game day in real minutes; it falls back to 1800 seconds, that is 30
        /// minutes, when EnvMan is absent or reports no length.
        /// </summary>
        private static float DayMinutes => ((EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0L ? EnvMan.instance.m_dayLengthSec : 1800L) / 60f);

        [HarmonyPatch(typeof(Pickable), "Awake")]
        private static class Awake
        {
            static void Prefix(Pickable __instance)
            {
                if (!Is(__instance)) return;
                // This runs before the original Awake. With 2 days and 30-minute days, the respawn
                // time becomes 60 minutes; a tunable of 0 or less keeps the prefab's own time.
                float days = Tunables.Of("offering.regrow-days");
                if (days > 0f)
                {
                    __instance.m_respawnTimeMinutes = days * DayMinutes;
                }
            }

            static void Postfix(Pickable __instance)
            {
                try { if (Is(__instance)) Aim(__instance); } catch (Exception e) { Guard.Report("подношения: точка прицела", e); }
            }
        }

        private static void Aim(Pickable p)
        {
            var origin = p.m_hideWhenPicked;
            // The name lookup stops a repeated Awake from adding a second aim object.
            if (origin == null || p.transform.Find(AimName) != null) return;
            var aim = new GameObject(AimName) { layer = origin.layer };
            aim.transform.SetParent(p.transform, false);
            aim.transform.position = origin.transform.position;
            var collider = aim.AddComponent<SphereCollider>();
            // A trigger sphere of radius 0.5 sits where the hidden object is, on that object's
            // layer. It is active only while the pickable is picked, and the SetPicked postfix
            // below keeps it in step.
            collider.isTrigger = true;
            collider.radius = 0.5f;
            aim.SetActive(p.GetPicked());
        }

        [HarmonyPatch(typeof(Pickable), "SetPicked")]
        private static class Picked
        {
            static void Postfix(Pickable __instance)
            {
                if (!Is(__instance)) return;
                var aim = __instance.transform.Find(AimName);
                if (aim != null)
                {
                    aim.gameObject.SetActive(__instance.GetPicked());
                }
            }
        }

        [HarmonyPatch(typeof(Pickable), "GetHoverText")]
        private static class Hover
        {
            static void Postfix(Pickable __instance, ref string __result)
            {
                // This applies to every pickable, not just offerings. It needs a valid network
                // view, a picked state, a positive respawn time and a running ZNet.
                if (__instance == null
                    || __instance.m_nview == null
                    || !__instance.m_nview.IsValid()
                    || !__instance.GetPicked()
                    || __instance.m_respawnTimeMinutes <= 0f
                    || ZNet.instance == null)
                {
                    return;
                }
                // Reads the private m_enabled through a field ref; a value of 0 or a failed read
                // leaves the hover text unchanged.
                try { if (enabledRef(__instance) == 0) return; } catch { return; }

                long pickedTime = __instance.m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
                double remaining = __instance.m_respawnTimeMinutes;
                if (pickedTime > 1L)
                {
                    // pickedTime holds DateTime ticks; a value of 0 or 1 counts as unstamped and
                    // leaves the full respawn time.
                    remaining -= (ZNet.instance.GetTime() - new DateTime(pickedTime)).TotalMinutes;
                }

                string tail;
                // With 30-minute days, 45 minutes left shows 1.5 days, 10 minutes shows 10/30*24 =
                // 8 h, and 0.5 minutes rounds up to the 1 h minimum.
                if (remaining <= 0d)
                {
                    tail = L.Id("ui.regrow.soon", "Grows back soon");
                }
                else if (remaining >= DayMinutes)
                {
                    tail = string.Format(L.Id("ui.regrow.days", "Grows back in {0} days"), (remaining / DayMinutes).ToString("0.#"));
                }
                else
                {
                    tail = string.Format(L.Id("ui.regrow.hours", "Grows back in {0} h"), Mathf.Max(1, Mathf.CeilToInt((float)(remaining / DayMinutes * 24d))));
                }

                if (string.IsNullOrEmpty(__result))
                {
                    __result = Localization.instance.Localize(__instance.GetHoverName());
                }
                __result = __result + "\n<color=#9a9a9a>" + tail + "</color>";
            }
        }
    }
}
