/*
 * Registers custom items, prefabs and recipes with Jotunn, and patches the game's databases
 * directly when they already exist. Item and Prefab both end in ToScene, which maps a prefab into
 * the live ZNetScene under the stable hash of its name. The prefabs dictionary and the items set
 * remember every registration, so the ZNetScene Awake postfix can re-insert all of them into each
 * new scene. Registering again under an existing name replaces the older object and does not add a
 * duplicate.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Content
    {
        /// <summary>
        /// Non-item prefabs keyed by name, holding the latest object registered under each name.
        /// </summary>
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Items that Jotunn accepted; OwnsItem and the scene postfix read this set.
        /// </summary>
        static readonly HashSet<GameObject> items = new HashSet<GameObject>();

        public static void Item(GameObject go)
        {
            if (go == null) return;
            var existing = Jotunn.Managers.ItemManager.Instance.GetItem(go.name);
            // An entry with the same name but a different prefab object is removed so the new
            // object replaces it; the same object stays registered and is not added twice.
            if (existing != null && existing.ItemPrefab != go)
            {
                items.Remove(existing.ItemPrefab);
                Jotunn.Managers.ItemManager.Instance.RemoveItem(existing);
                existing = null;
            }
            // If Jotunn refuses the item, it is logged and is neither tracked nor pushed into
            // ObjectDB or the scene.
            if (existing == null && !Jotunn.Managers.ItemManager.Instance.AddItem(new Jotunn.Entities.CustomItem(go, false)))
            {
                Plugin.Log?.LogError("[Contents] item not accepted: " + go.name);
                return;
            }
            items.Add(go);

            var odb = ObjectDB.instance;
            if (odb != null && !odb.m_items.Contains(go))
            {
                // Stale entries with the same name are removed before the add, and UpdateRegisters
                // rebuilds ObjectDB's lookups so the new prefab is found by name.
                odb.m_items.RemoveAll(x => x != null && x.name == go.name);
                odb.m_items.Add(go);
                odb.UpdateRegisters();
            }
            ToScene(go);
        }

        public static void Prefab(GameObject go)
        {
            if (go == null) return;
            // Anything with an ItemDrop component is registered as an item instead.
            if (go.GetComponent<ItemDrop>() != null) { Item(go); return; }

            if (prefabs.TryGetValue(go.name, out var old) && old != go)
            {
                // Only prefabs with a ZNetView are handed to Jotunn's PrefabManager, so removal
                // happens only when the old object had one too.
                if (old != null && old.GetComponent<ZNetView>() != null)
                    Jotunn.Managers.PrefabManager.Instance.RemovePrefab(go.name);
                old = null;
            }
            if (old == null)
            {
                if (go.GetComponent<ZNetView>() != null)
                    Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(go, false));
                prefabs[go.name] = go;
            }
            ToScene(go);
        }

        internal static bool OwnsItem(GameObject prefab) => items.Contains(prefab);

        static void ToScene(GameObject go)
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            // m_namedPrefabs is keyed by the stable hash of the name; if that key already maps to
            // this object, nothing changes.
            int hash = go.name.GetStableHashCode();
            if (scene.m_namedPrefabs.TryGetValue(hash, out var have) && have == go) return;
            // Other objects with the same name are taken out of m_prefabs so only this one
            // remains.
            scene.m_prefabs.RemoveAll(x => x != null && x != go && x.name == go.name);
            if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
            scene.m_namedPrefabs[hash] = go;
        }

        public static void Recipe(Recipe r)
        {
            if (r == null) return;
            var existing = Jotunn.Managers.ItemManager.Instance.GetRecipe(r.name);
            if (existing != null && existing.Recipe != r)
            {
                Jotunn.Managers.ItemManager.Instance.RemoveRecipe(existing);
                existing = null;
            }
            if (existing == null && !Jotunn.Managers.ItemManager.Instance.AddRecipe(new Jotunn.Entities.CustomRecipe(r, false, false)))
            {
                Plugin.Log?.LogError("[Contents] recipe not accepted: " + r.name);
                return;
            }
            var odb = ObjectDB.instance;
            // ObjectDB's recipe list is patched the same way as items, but without an
            // UpdateRegisters call.
            if (odb != null && !odb.m_recipes.Contains(r))
            {
                odb.m_recipes.RemoveAll(x => x != null && x.name == r.name);
                odb.m_recipes.Add(r);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class EveryScene
        {
            /// <summary>
            /// Low priority makes this run after normal-priority Awake postfixes, re-inserting
            /// every tracked prefab and item into each new scene.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Postfix()
            {
                foreach (var g in prefabs.Values) if (g != null) Content.ToScene(g);
                foreach (var g in items) if (g != null) Content.ToScene(g);
            }
        }
    }
}
