/*
 * Builds prop templates on demand by copying one named part out of a world location prefab or,
 * failing that, a dungeon room, and parking the copy under an inactive shelf object. Each key is
 * resolved once: the result, or null on failure, is stored in a dictionary that both Has and
 * Template read. Callers are expected to instantiate from the returned template rather than use it
 * directly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Encounters
{
    /// <summary>
    /// Реквизит встреч, взятый из префаба локации или комнаты подземелья: копия нужной части лежит
    /// на неактивной полке и служит шаблоном.
    /// </summary>
    public static class LocationProp
    {
        /// <summary>
        /// Keyed by the full key string; null values mark keys that were tried and failed, so Has
        /// is true for them too.
        /// </summary>
        static readonly Dictionary<string, GameObject> made = new Dictionary<string, GameObject>();
        /// <summary>
        /// Created lazily and inactive, so copies placed under it stay dormant; DontDestroyOnLoad
        /// keeps templates across scene loads.
        /// </summary>
        static Transform shelf;

        /// <summary>Пробовали ли уже этот реквизит: и удача, и отказ кэшируются.</summary>
        public static bool Has(string key)
        {
            return made.ContainsKey(key);
        }

        /// <summary>
        /// Returns the cached template or null; repeated calls for a failed key return null without
        /// searching again or logging again.
        /// </summary>
        public static GameObject Template(string key)
        {
            if (made.TryGetValue(key, out GameObject t)) return t;
            GameObject copy = null;
            try
            {
                int cut = key.IndexOf('/');
                // The first character of the key is skipped and cut must be past index 1. For
                // example, with "xCamp/Stool", cut is 5, so loc is "Camp" and name is "Stool"; a
                // key with no slash gives empty strings and ends up cached as null.
                string loc = cut > 1 ? key.Substring(1, cut - 1) : "", name = cut > 1 ? key.Substring(cut + 1) : "";
                ZoneSystem zs = ZoneSystem.instance;
                if (loc.Length > 0 && name.Length > 0 && zs != null && zs.m_locations != null)
                {
                    foreach (ZoneSystem.ZoneLocation l in zs.m_locations)
                    {
                        if (l == null || l.m_prefabName != loc) continue;
                        GameObject pre = GameAssets.Keep(l.m_prefab);
                        Transform src = pre != null ? Find(pre.transform, name) : null;
                        // Only the first location with that prefab name is tried; if the part is
                        // missing there, the search falls through to dungeon rooms.
                        if (src == null) break;
                        if (shelf == null)
                        { GameObject s = new GameObject("PoV_LocationProps"); s.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(s); shelf = s.transform; }
                        // The static flag is saved and put back in finally, so an exception from
                        // Instantiate cannot leave it set for unrelated objects.
                        bool wasDisabled = ZNetView.m_forceDisableInit;
                        ZNetView.m_forceDisableInit = true;
                        try { copy = UnityEngine.Object.Instantiate(src.gameObject, shelf, false); }
                        finally { ZNetView.m_forceDisableInit = wasDisabled; }
                        copy.name = name;
                        // Resetting the local transform makes the template's root sit at the shelf
                        // origin with unit scale, whatever its placement inside the source prefab.
                        copy.transform.localPosition = Vector3.zero;
                        copy.transform.localRotation = Quaternion.identity;
                        copy.transform.localScale = Vector3.one;
                        Decor.Strip(copy);
                        break;
                    }
                }
                // Used when no location matched the name or when that location lacked the part.
                if (copy == null && loc.Length > 0 && name.Length > 0)
                {
                    GameObject src = Decor.DungeonRoom(loc);
                    Transform part = src != null ? Find(src.transform, name) : null;
                    if (part != null)
                    {
                        if (shelf == null)
                        { GameObject s = new GameObject("PoV_LocationProps"); s.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(s); shelf = s.transform; }
                        bool wasDisabled = ZNetView.m_forceDisableInit;
                        ZNetView.m_forceDisableInit = true;
                        try { copy = UnityEngine.Object.Instantiate(part.gameObject, shelf, false); }
                        finally { ZNetView.m_forceDisableInit = wasDisabled; }
                        copy.name = name;
                        copy.transform.localPosition = Vector3.zero;
                        copy.transform.localRotation = Quaternion.identity;
                        copy.transform.localScale = Vector3.one;
                        Decor.Strip(copy);
                    }
                }
                if (copy == null) Plugin.Log?.LogWarning("[Встречи] нет реквизита локации: " + key);
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Встречи] реквизит " + key + ": " + e.Message); copy = null; }
            made[key] = copy;
            return copy;
        }

        // Сначала среди прямых детей, потом вглубь. Имя подходит точно или с суффиксом через пробел
        // («Stool» находит «Stool 1»).
        static Transform Find(Transform t, string name)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                // Matches the exact name or the name followed by a space and a suffix, so "Stool"
                // finds "Stool 1" but not "Stools".
                if (c.name == name || (c.name.StartsWith(name, StringComparison.Ordinal) && c.name.Length > name.Length && c.name[name.Length] == ' '))
                    return c;
            }
            // Recursion is depth-first per child, so a closer match under a later child can lose
            // to a deeper one under an earlier child.
            for (int i = 0; i < t.childCount; i++)
            {
                Transform r = Find(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }
    }
}
