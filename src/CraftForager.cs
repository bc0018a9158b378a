/*
 * Foraging perks: extra items per pick, and lights on pickables at night. Twice counts the extras
 * from DoublePick's random roll plus NightForager's fixed bonus at night. For the local player,
 * once a second, Player_Update_Glow keeps a light child on each standing pickable in range while
 * NightForager and night both hold, and removes all lights otherwise. Exit empties the light map
 * when the scene is destroyed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// More of what your hands take, and some of it by night.
/// </summary>
public static class CraftForager
{
    static float DoublePickChance => Tunables.Of("doublepick.chance");
    static float GlowRange => Tunables.Of("forage.glow.range");

    /// <summary>How many extra of this one pick make.</summary>
    internal static int Twice(StatSet s)
    {
        if (s == null)
        {
            return 0;
        }
        int n = 0;
        if (s.Has(Stat.DoublePick) && Random.value < DoublePickChance)
        {
            n++;
        }
        if (s.Has(Stat.NightForager) && Effects.Night)
        {
            n += Mathf.Max(0, Mathf.RoundToInt(Tunables.Of("nightforager.extra")));
        }
        return n;
    }

    /// <summary>
    /// Maps each lit pickable to its light; near and drop are scratch lists reused on every
    /// refresh.
    /// </summary>
    static readonly Dictionary<Pickable, GameObject> glows = new();
    static readonly List<Pickable> near = new();
    static readonly List<Pickable> drop = new();
    /// <summary>
    /// Time.time at which the next glow refresh may run.
    /// </summary>
    static float nextGlow;

    static GameObject Glow(Pickable p)
    {
        GameObject go = new("PT_ForageGlow");
        // Parented with a local offset, so the light follows its pickable and is destroyed with
        // it.
        go.transform.SetParent(p.transform, false);
        go.transform.localPosition = Vector3.up * 0.6f;
        Light l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.range = 3f;
        l.intensity = 1.4f;
        l.color = new Color(0.62f, 1f, 0.55f);
        l.shadows = LightShadows.None;
        return go;
    }

    static void Clear()
    {
        foreach (GameObject glow in glows.Values)
        {
            if (glow != null)
            {
                Object.Destroy(glow);
            }
        }
        glows.Clear();
    }

    /// <summary>
    /// At night, a light by each standing pickable in range, refreshed once a second.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    static class Player_Update_Glow
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Time.time < nextGlow)
            {
                return;
            }
            // The timer advances before the stat check, so the switched-off state is also checked
            // only once a second.
            nextGlow = Time.time + 1f;
            StatSet s = Progress.Current?.Stats;
            if (s == null || !s.Has(Stat.NightForager) || !Effects.Night)
            {
                if (glows.Count > 0)
                {
                    Clear();
                }
                return;
            }
            Registry.Near(Registry.Pickables, near, __instance.transform.position, GlowRange);
            HashSet<Pickable> lit = new();
            foreach (Pickable p in near)
            {
                if (Gathering.Standing(p))
                {
                    lit.Add(p);
                }
            }
            // Removals are collected first because the dictionary cannot change while it is
            // enumerated; entries whose pickable has been destroyed compare equal to null and are
            // dropped here too.
            drop.Clear();
            foreach (KeyValuePair<Pickable, GameObject> glow in glows)
            {
                if (glow.Key == null || !lit.Contains(glow.Key))
                {
                    drop.Add(glow.Key);
                }
            }
            foreach (Pickable p in drop)
            {
                if (glows.TryGetValue(p, out GameObject go) && go != null)
                {
                    Object.Destroy(go);
                }
                glows.Remove(p);
            }
            foreach (Pickable p in lit)
            {
                // Existing lights are kept, and only newly lit pickables get one.
                if (!glows.ContainsKey(p))
                {
                    glows[p] = Glow(p);
                }
            }
        }
    }

    /// <summary>The lights are forgotten when the world is unloaded.</summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
    static class Exit
    {
        /// <summary>
        /// Only the map is emptied; the lights are children of the pickables and are destroyed
        /// along with them.
        /// </summary>
        static void Prefix() => glows.Clear();
    }
}
