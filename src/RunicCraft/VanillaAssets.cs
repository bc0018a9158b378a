/*
 * Finds stock game assets by reading the game's bundle manifest under StreamingAssets once,
 * mapping the allowed asset paths to their bundle names. Load looks a path up in that map and
 * reuses the bundle if it is already loaded. Otherwise it opens the bundle from disk just long
 * enough to pull the asset out. Every result, including a miss or a failure, is cached per path,
 * type and sub-asset name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PassiveTree.RunicCraft
{
    public static class VanillaAssets
    {
        static readonly Dictionary<string, UnityEngine.Object> cache = new Dictionary<string, UnityEngine.Object>();
        static Dictionary<string, string> bundleOf;
        static string Root => Path.Combine(Application.streamingAssetsPath, "SoftRef");
        static void Index()
        {
            if (bundleOf != null) return;
            // Set before reading, so a missing or unreadable manifest is not retried on each Load.
            bundleOf = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                string man = Path.Combine(Root, "manifest_extended");
                if (!File.Exists(man)) return;
                string bundle = null;
                foreach (string raw in File.ReadLines(man))
                {
                    string l = raw.Trim();
                    // Each bundle line applies to the path lines that follow it until the next
                    // bundle line.
                    if (l.StartsWith("bundle: ", StringComparison.Ordinal)) bundle = l.Substring(8).Trim();
                    else if (l.StartsWith("path in bundle: ", StringComparison.Ordinal) && bundle != null)
                    {
                        string p = l.Substring(16).Trim();
                        // Only these three path patterns are indexed; any other path reports as
                        // not in the manifest.
                        if (p.IndexOf("/rock_a/", StringComparison.Ordinal) >= 0 ||
                            p.IndexOf("Ashlands_LavaRock6", StringComparison.Ordinal) >= 0 ||
                            p.IndexOf("BlackIceShard_01", StringComparison.Ordinal) >= 0)
                            bundleOf[p] = bundle;
                    }
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Runic craft] game bundle manifest not read: " + e.Message); }
        }
        public static T Load<T>(string path, string subName = null) where T : UnityEngine.Object
        {
            string key = path + "|" + typeof(T).Name + "|" + subName;
            if (cache.TryGetValue(key, out UnityEngine.Object hit)) return hit as T;
            T result = null;
            try
            {
                Index();
                if (!bundleOf.TryGetValue(path, out string bundle))
                {
                    Plugin.Log?.LogWarning("[Runic craft] not in the game manifest: " + path);
                    // Caching the miss means the warning is logged once per key.
                    cache[key] = null;
                    return null;
                }
                AssetBundle held = null;
                foreach (AssetBundle b in AssetBundle.GetAllLoadedAssetBundles())
                    if (b != null && b.name == bundle) { held = b; break; }
                bool opened = false;
                if (held == null)
                {
                    held = AssetBundle.LoadFromFile(Path.Combine(Root, "Bundles", bundle));
                    opened = held != null;
                }
                if (held != null)
                {
                    foreach (T sub in held.LoadAssetWithSubAssets<T>(path))
                        if (sub != null && (subName == null || sub.name == subName)) { result = sub; break; }
                    // Only a bundle opened here is unloaded; Unload(false) leaves the asset
                    // already taken out usable, and a bundle the game holds stays loaded.
                    if (opened) held.Unload(false);
                }
                Plugin.Log?.LogInfo("[Runic craft] game asset " + path + (result != null ? " found" : " not found") + " (bundle " + bundle + (opened ? ", opened temporarily" : "") + ")");
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Runic craft] game asset not loaded " + path + ": " + e.Message); }
            cache[key] = result;
            return result;
        }
    }
}
