/*
 * Builds and caches a renamed clone of the SeekerQueen prefab and registers it with
 * Content.Prefab. The clone sits under an inactive holder, so the template copy never runs. It
 * gets its own display name and defeat key, and outside headless mode its Queen materials are
 * swapped for textures loaded through BlightLook. A Harmony postfix on ZNetScene.Awake drops the
 * cache and rebuilds the clone for each new scene.
 */
using System;
using UnityEngine;
using HarmonyLib;

namespace PassiveTree
{
    /// <summary>
    /// The Blight's own boss: a clone of the Seeker Queen, decked in its own colours.
    /// </summary>
    public static class MistMother
    {
        public const string Name = "PT_MistMother";
        public const string DefeatKey = "defeated_mistmother";

        static GameObject prefab;
        static Transform shelf;

        public static string Title => L.Id("blight.mother.name", "Mist Mother");

        /// <summary>Clone the Queen, reskin her, and put her away.</summary>
        public static GameObject Prefab()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;
            // A cached clone is handed to Content.Prefab again on every call before it is
            // returned.
            if (prefab != null) { Content.Prefab(prefab); return prefab; }

            GameObject source = scene.GetPrefab("SeekerQueen");
            // Returns null when there is no scene or the Queen prefab has no Character, so callers
            // need a fallback.
            if (source == null || source.GetComponent<Character>() == null) return null;

            if (shelf == null)
            {
                // an inactive holder keeps the template copy asleep.
                GameObject holder = new GameObject("PT_MistMother_Template");
                holder.SetActive(false);
                // DontDestroyOnLoad keeps the holder, and every clone under it, alive across scene
                // loads.
                UnityEngine.Object.DontDestroyOnLoad(holder);
                shelf = holder.transform;
            }

            GameObject go = UnityEngine.Object.Instantiate(source, shelf);
            go.name = Name;

            Character ch = go.GetComponent<Character>();
            ch.m_name = Title;
            // Defeating the clone sets DefeatKey instead of the Queen's own global key.
            ch.m_defeatSetGlobalKey = DefeatKey;
            ch.m_dreamCinematic = "";

            Skin(go);
            Content.Prefab(go);
            prefab = go;
            return go;
        }

        static void Skin(GameObject go)
        {
            if (Env.Headless) return;
            Texture2D tex = BlightLook.Load("PassiveTree.mist-mother.queen-albedo.png");
            Texture2D em = BlightLook.Load("PassiveTree.mist-mother.queen-emission-red.png", true);
            if (tex == null) { Plugin.Log?.LogWarning("[MistMother] no texture - vanilla look"); return; }

            // Maps each original material to its one replacement, so a material shared by several
            // renderers is copied only once.
            var made = new System.Collections.Generic.Dictionary<Material, Material>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null || !m.HasProperty("_MainTex")) continue;
                    Texture t = m.GetTexture("_MainTex");
                    // Only materials whose main texture name contains SeekerQueen, in any letter
                    // case, are replaced; all others keep their look.
                    if (t == null || t.name.IndexOf("SeekerQueen", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    if (!made.TryGetValue(m, out Material nm))
                    {
                        nm = new Material(m) { name = "PT_MistMother_" + m.name };
                        nm.SetTexture("_MainTex", tex);
                        nm.SetTextureScale("_MainTex", Vector2.one);
                        nm.SetTextureOffset("_MainTex", Vector2.zero);
                        if (em != null && nm.HasProperty("_EmissionMap"))
                        {
                            nm.SetTexture("_EmissionMap", em);
                            nm.SetTextureScale("_EmissionMap", Vector2.one);
                            nm.SetTextureOffset("_EmissionMap", Vector2.zero);
                            // A white colour scaled by 2.2 passes the emission map through at that
                            // multiplier.
                            if (nm.HasProperty("_EmissionColor"))
                                nm.SetColor("_EmissionColor", Color.white * 2.2f);
                            nm.EnableKeyword("_EMISSION");
                            nm.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                        }
                        made[m] = nm;
                    }
                    mats[i] = nm;
                    changed = true;
                }
                // The array from sharedMaterials is a copy, so edits take effect only when it is
                // assigned back.
                if (changed) r.sharedMaterials = mats;
            }

            BlightBlood.Redden(go);
            Plugin.Log?.LogInfo($"[MistMother] skin: {made.Count} materials");
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class Register
        {
            static void Postfix()
            {
                // Clearing the cache first forces a fresh clone for the new scene; the old clone
                // and the materials made for it are destroyed once the new one is in place. Any
                // exception is only logged, so scene startup carries on.
                try
                {
                    GameObject old = prefab;
                    prefab = null; Prefab();
                    if (old != null)
                    {
                        var mats = new System.Collections.Generic.HashSet<Material>();
                        foreach (Renderer r in old.GetComponentsInChildren<Renderer>(true))
                            foreach (Material m in r.sharedMaterials)
                                if (m != null && m.name.StartsWith("PT_MistMother_", StringComparison.Ordinal)) mats.Add(m);
                        foreach (Material m in mats) UnityEngine.Object.Destroy(m);
                        UnityEngine.Object.Destroy(old);
                    }
                }
                catch (Exception ex) { Plugin.Log?.LogWarning($"[MistMother] {ex.Message}"); }
            }
        }
    }
}
