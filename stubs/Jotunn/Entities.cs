// Stand-in for the modding library Jotunn's entities (Jotunn.Entities): the wrappers for what a plug-in adds.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }

        /// <summary>
        /// fixReference is ignored here, while Jotunn resolves the prefab's mock references when it
        /// is true.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        /// <summary>The plug-in whose assembly made the item.</summary>
        public BepInPlugin SourceMod { get; }

        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            SourceMod = PluginOf(Assembly.GetCallingAssembly());
        }

        private static readonly System.Collections.Generic.Dictionary<Assembly, BepInPlugin> plugins = new System.Collections.Generic.Dictionary<Assembly, BepInPlugin>();

        private static BepInPlugin PluginOf(Assembly asm)
        {
            if (plugins.TryGetValue(asm, out BepInPlugin found)) return found;
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return plugins[asm] = types.Select(t => t.GetCustomAttribute<BepInPlugin>()).FirstOrDefault(a => a != null);
        }
    }

    public class CustomRecipe
    {
        public Recipe Recipe { get; }

        /// <summary>
        /// allowMultiple and requireOnlyOneIngredient are ignored in this stub.
        /// </summary>
        public CustomRecipe(Recipe recipe, bool allowMultiple, bool requireOnlyOneIngredient)
        {
            Recipe = recipe;
        }
    }
}
