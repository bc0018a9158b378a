/*
 * Finds game assets inside the game's own SoftRef bundles. Index reads manifest_extended once and
 * maps each asset path that matches three name filters to its bundle. Load uses that map, reuses a
 * bundle that is already open or opens it from disk just for the lookup, and picks the asset by
 * type and optional sub-asset name. Every result, including a miss, is cached per path, type and
 * sub-name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Utils;
using Paths = BepInEx.Paths;

namespace PassiveTree.RunicCraft
{
    /// <summary>
    /// Загрузка игровых ассетов из бандлов SoftRef.
    /// </summary>
    public static class VanillaAssets
    {
        /// <summary>
        /// Stays null until Index runs. It is left empty when the manifest is missing or
        /// unreadable, and Index does not retry in that case.
        /// </summary>
        private static Dictionary<string, string> bundleOf;

        private static string Root => Path.Combine(Application.streamingAssetsPath, "SoftRef");

        private static void Index()
        {
            if (bundleOf != null)
            {
                return;
            }
            bundleOf = new Dictionary<string, string>(StringComparer.Ordinal);

            // читаем манифест бандлов игры
            try
            {
                string man = Path.Combine(Root, "manifest_extended");
                if (!File.Exists(man))
                {
                    return;
                }

                string cur = null;
                // Each "path in bundle" line belongs to the most recent "bundle" line. Path lines
                // before any bundle line are ignored.
                foreach (string raw in File.ReadLines(man))
                {
                    string ln = raw.Trim();
                    if (ln.StartsWith("bundle: ", StringComparison.Ordinal))
                    {
                        // 8 is the length of "bundle: ".
                        cur = ln.Substring(8).Trim();
                    }
                    else if (ln.StartsWith("path in bundle: ", StringComparison.Ordinal) && cur != null)
                    {
                        // 16 is the length of "path in bundle: ".
                        var path = ln.Substring(16).Trim();
                        // Only paths matching one of these three fragments are indexed, so any
                        // other path gets a "not in manifest" miss.
                        if (path.IndexOf("/rock_a/", StringComparison.Ordinal) >= 0
                            || path.IndexOf("Ashlands_LavaRock6", StringComparison.Ordinal) >= 0
                            || path.IndexOf("BlackIceShard_01", StringComparison.Ordinal) >= 0)
                        {
                            bundleOf[path] = cur;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Рунный крафт] манифест бандлов игры не прочитан: " + e.Message);
            }
        }

        private static readonly Dictionary<string, UnityEngine.Object> cache
            = new Dictionary<string, UnityEngine.Object>();

        // A bundle that is not loaded yet is opened only for the lookup
        public static T Load<T>(string path, string subName = null) where T : UnityEngine.Object
        {
            // The type and sub-name are part of the key, so one path loaded as different types is
            // cached separately.
            string key = path + "|" + typeof(T).Name + "|" + subName;
            if (cache.TryGetValue(key, out var cachedObject))
            {
                return cachedObject as T;
            }
            T obj = default;

            try
            {
                Index();
                if (!bundleOf.TryGetValue(path, out string bundle))
                {
                    Plugin.Log?.LogWarning("[Рунный крафт] нет в манифесте игры: " + path);
                    // Misses are cached as null, so the warning appears once per key.
                    cache[key] = null;
                    return default;
                }

                AssetBundle b = null;
                foreach (AssetBundle ab in AssetBundle.GetAllLoadedAssetBundles())
                {
                    if (ab != null && ab.name == bundle)
                    {
                        b = ab;
                        break;
                    }
                }

                bool owned = false;
                if (b == null)
                {
                    b = AssetBundle.LoadFromFile(Path.Combine(Root, "Bundles", bundle));
                    // Marks that this call opened the bundle and must release it.
                    owned = b != null;
                }

                if (b != null)
                {
                    // ищем ассет по имени
                    foreach (T a in b.LoadAssetWithSubAssets<T>(path))
                    {
                        if (a != null && (subName == null || a.name == subName))
                        {
                            obj = a;
                            break;
                        }
                    }

                    if (owned)
                    {
                        // Unload(false) releases the bundle but leaves the loaded objects alive,
                        // so obj stays usable after this.
                        b.Unload(false);
                    }
                }

                Plugin.Log?.LogInfo("[Рунный крафт] ассет игры " + path
                    + (obj != null ? " найден" : " не найден")
                    + " (бандл " + bundle + (owned ? ", открыт на время" : "") + ")");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Рунный крафт] ассет игры не загружен "
                    + path + ": " + e.Message);
            }
            // Exceptions also reach here, caching a null result so a failing load is not attempted
            // again.
            cache[key] = obj;
            return obj;
        }
    }
}
