/*
 * Items, recipes and other prefabs enter through Item, Recipe or Prefab. Each drops any Jotunn
 * entry of the same name that holds a different object, adds the new one, and writes it into
 * ObjectDB and ZNetScene when those exist. ToScene makes ZNetScene's prefab list and its hash
 * lookup both point to the given object for its name. Non-item prefabs and items are remembered so
 * that a postfix on ZNetScene.Awake can enter them into each new scene. Recipes are written only
 * to ObjectDB.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    // The mod's own items, recipes and prefabs. They are registered with Jotunn and entered into the
    // game's registers, and entered into ZNetScene again on every ZNetScene wake.
    public static class Content
    {
        /// <summary>
        /// Non-item prefabs by name; a later object under the same name replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Every accepted item object, kept so each new ZNetScene gets it again.
        /// </summary>
        private static readonly HashSet<GameObject> items = new HashSet<GameObject>();

        /// <summary>An item of the mod - registered with Jotunn, ObjectDB and ZNetScene.</summary>
        public static void Item(GameObject go)
        {
            if (go == null) return;
            CustomItem ci = ItemManager.Instance.GetItem(go.name);
            // The same name holding another object drops the Jotunn entry; the same object keeps
            // ci and skips AddItem.
            if (ci != null && ci.ItemPrefab != go) { ItemManager.Instance.RemoveItem(ci); ci = null; }
            // A rejected item is logged and neither tracked nor written to ObjectDB or ZNetScene.
            if (ci == null && !ItemManager.Instance.AddItem(new CustomItem(go, fixReference: false)))
            { Plugin.Log?.LogError("[Содержимое] предмет не принят: " + go.name); return; }
            items.Add(go);
            ObjectDB db = ObjectDB.instance;
            if (db != null && !db.m_items.Contains(go))
            { db.m_items.RemoveAll(x => x != null && x.name == go.name); db.m_items.Add(go); db.UpdateRegisters(); }
            ToScene(go);
        }

        /// <summary>A prefab of the mod - items go through Item, the rest into the prefab register.</summary>
        public static void Prefab(GameObject go)
        {
            if (go == null) return;
            // Anything carrying ItemDrop is handled as an item.
            if (go.GetComponent<ItemDrop>() != null) { Item(go); return; }
            if (prefabs.TryGetValue(go.name, out GameObject had) && had != go)
            {
                // Only prefabs with ZNetView were given to PrefabManager, so only those are
                // removed from it.
                if (had != null && had.GetComponent<ZNetView>() != null) PrefabManager.Instance.RemovePrefab(go.name);
                had = null;
            }
            if (had == null)
            {
                // Prefabs without ZNetView skip PrefabManager and are tracked only for ZNetScene.
                if (go.GetComponent<ZNetView>() != null) PrefabManager.Instance.AddPrefab(new CustomPrefab(go, fixReference: false));
                prefabs[go.name] = go;
            }
            ToScene(go);
        }

        private static void ToScene(GameObject go)
        {
            ZNetScene sc = ZNetScene.instance;
            if (sc == null) return;
            int hash = go.name.GetStableHashCode();
            // Already mapped to this very object: nothing to change.
            if (sc.m_namedPrefabs.TryGetValue(hash, out GameObject had) && had == go) return;
            // Other same-named objects are dropped and this one is added once, so the list and the
            // hash map agree.
            sc.m_prefabs.RemoveAll(x => x != null && x != go && x.name == go.name);
            if (!sc.m_prefabs.Contains(go)) sc.m_prefabs.Add(go);
            sc.m_namedPrefabs[hash] = go;
        }

        public static void Recipe(Recipe r)
        {
            if (r == null) return;
            CustomRecipe cr = ItemManager.Instance.GetRecipe(r.name);
            // Same replace-or-keep rule as Item: a different recipe object under the same name is
            // removed first.
            if (cr != null && cr.Recipe != r) { ItemManager.Instance.RemoveRecipe(cr); cr = null; }
            if (cr == null && !ItemManager.Instance.AddRecipe(new CustomRecipe(r, allowMultiple: false, requireOnlyOneIngredient: false)))
            { Plugin.Log?.LogError("[Содержимое] рецепт не принят: " + r.name); return; }
            ObjectDB db = ObjectDB.instance;
            if (db != null && !db.m_recipes.Contains(r))
            { db.m_recipes.RemoveAll(x => x != null && x.name == r.name); db.m_recipes.Add(r); }
        }

        // Every new ZNetScene gets the registered prefabs and items entered again.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class EveryScene
        {
            /// <summary>
            /// Low priority makes this postfix run after default-priority postfixes on Awake.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix()
            {
                foreach (GameObject go in Content.prefabs.Values) if (go != null) Content.ToScene(go);
                foreach (GameObject go in Content.items) if (go != null) Content.ToScene(go);
            }
        }
    }
}
