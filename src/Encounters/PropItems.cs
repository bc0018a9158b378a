using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters
{
    /// <summary>Комплектации предметов: модель из раскладки насаживается поверх предмета.</summary>
    public static class PropItems
    {
        /// <summary>
        /// Предметы, чей набор собран не полностью, с именем набора: после ZNetScene.Awake
        /// их комплектация повторяется.
        /// </summary>
        static readonly Dictionary<GameObject, string> dressed = new Dictionary<GameObject, string>();

        /// <summary>
        /// Прячет рендереры предмета и насаживает на него модель набора set; коллайдер предмета
        /// подгоняется под границы модели.
        /// </summary>
        public static void Dress(GameObject item, string set)
        {
            if (item == null) return;
            try
            {
                // A model from an earlier dressing is removed first, so repeated calls do not
                // stack copies.
                Transform stale = item.transform.Find("pov-model");
                if (stale != null) UnityEngine.Object.DestroyImmediate(stale.gameObject);
                foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    r.enabled = false;
                    // forceRenderingOff is also set, so the item stays hidden even if game code
                    // enables its renderers again.
                    r.forceRenderingOff = true;
                }
                PropSet pr = PropSet.Build(set, item.transform, Vector3.zero, Quaternion.identity);
                if (pr == null) { dressed[item] = set; return; }
                pr.name = "pov-model";
                // The set's own fitted box is dropped; the item's existing collider is resized
                // instead.
                foreach (BoxCollider c in pr.GetComponents<BoxCollider>()) UnityEngine.Object.DestroyImmediate(c);
                // Слой модели — слой предмета.
                pr.gameObject.layer = item.layer;
                foreach (Transform o in pr.GetComponentsInChildren<Transform>(true))
                    o.gameObject.layer = item.layer;
                // Коллайдер предмета — по границам модели.
                BoxCollider c0 = item.GetComponentInChildren<BoxCollider>(true);
                if (c0 != null)
                {
                    Bounds b = pr.LocalBounds(c0.transform);
                    if (b.size != Vector3.zero)
                    {
                        c0.center = b.center;
                        // Each side is at least 0.08 units, so a flat model still gets a collider
                        // with thickness.
                        c0.size = Vector3.Max(b.size, Vector3.one * 0.08f);
                    }
                }
                // Only incomplete sets are kept for a retry; a complete one removes the item from
                // the list.
                if (pr.Complete) dressed.Remove(item);
                else dressed[item] = set;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Реквизит] предмет " + set + ": " + ex.Message);
            }
        }

        /// <summary>Повторяет комплектацию неполных наборов после ZNetScene.Awake.</summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class Redo
        {
            static void Postfix()
            {
                if (dressed.Count == 0) return;
                // The dictionary is copied because Dress writes back to it while the loop runs.
                foreach (KeyValuePair<GameObject, string> kv in new List<KeyValuePair<GameObject, string>>(dressed))
                    if (kv.Key != null) Dress(kv.Key, kv.Value);
            }
        }
    }
}
