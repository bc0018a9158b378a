// Stand-in for the modding library Jotunn's managers (Jotunn.Managers): they keep what is added and hand it to the game's registries.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>Keeps added and cloned prefabs and puts them into the game's ZNetScene.</summary>
    public class PrefabManager
    {
        private static PrefabManager instance;
        public static PrefabManager Instance { get { GameHooks.Ensure(); return instance ??= new PrefabManager(); } }

        private readonly Dictionary<string, CustomPrefab> prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject container;

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (container == null)
            {
                container = new GameObject("Jotunn prefabs");
                container.SetActive(false);
                Object.DontDestroyOnLoad(container);
            }
            GameObject clone = Object.Instantiate(baseObject, container.transform);
            clone.name = name;
            Cache.Add(clone);
            return clone;
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            // A null or duplicate prefab is dropped silently here, where Jotunn logs a warning for
            // a duplicate name.
            if (customPrefab?.Prefab == null || prefabs.ContainsKey(customPrefab.Prefab.name)) return;
            prefabs[customPrefab.Prefab.name] = customPrefab;
            Cache.Add(customPrefab.Prefab);
            ToScene(ZNetScene.instance, customPrefab.Prefab);
        }

        public void RemovePrefab(string prefabName)
        {
            if (!prefabs.TryGetValue(prefabName, out CustomPrefab custom)) return;
            prefabs.Remove(prefabName);
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            scene.m_prefabs.Remove(custom.Prefab);
            int hash = prefabName.GetStableHashCode();
            if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject have) && have == custom.Prefab) scene.m_namedPrefabs.Remove(hash);
        }

        /// <summary>Hands every kept prefab to a scene that has just woken.</summary>
        internal void Register(ZNetScene scene)
        {
            foreach (CustomPrefab p in prefabs.Values) ToScene(scene, p.Prefab);
        }

        internal static void ToScene(ZNetScene scene, GameObject prefab)
        {
            if (scene == null || prefab == null) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        /// <summary>Finds objects by name: those the library holds, then the game's registries.</summary>
        public static class Cache
        {
            private static readonly Dictionary<string, Object> known = new Dictionary<string, Object>();

            internal static void Add(Object obj) { if (obj != null) known[obj.name] = obj; }

            public static T GetPrefab<T>(string name) where T : Object
            {
                if (known.TryGetValue(name, out Object obj) && obj is T typed) return typed;
                if (typeof(T) == typeof(GameObject) || typeof(T) == typeof(Object))
                {
                    GameObject go = ZNetScene.instance?.GetPrefab(name);
                    if (go == null) go = ObjectDB.instance?.GetItemPrefab(name);
                    return go as T;
                }
                // Other types are found only when added to this cache, while Jotunn's cache also
                // searches every loaded object of the type.
                return null;
            }
        }
    }

    /// <summary>Keeps added items and recipes and puts them into the game's ObjectDB.</summary>
    public class ItemManager
    {
        private static ItemManager instance;
        public static ItemManager Instance { get { GameHooks.Ensure(); return instance ??= new ItemManager(); } }

        private readonly Dictionary<string, CustomItem> items = new Dictionary<string, CustomItem>();
        private readonly Dictionary<string, CustomRecipe> recipes = new Dictionary<string, CustomRecipe>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || items.ContainsKey(customItem.ItemPrefab.name)) return false;
            items[customItem.ItemPrefab.name] = customItem;
            PrefabManager.Cache.Add(customItem.ItemPrefab);
            ToObjectDB(ObjectDB.instance);
            PrefabManager.ToScene(ZNetScene.instance, customItem.ItemPrefab);
            return true;
        }

        public CustomItem GetItem(string itemName) => itemName != null && items.TryGetValue(itemName, out CustomItem item) ? item : null;

        public void RemoveItem(CustomItem item)
        {
            if (item?.ItemPrefab == null || !items.Remove(item.ItemPrefab.name)) return;
            ObjectDB db = ObjectDB.instance;
            if (db != null && db.m_items.Remove(item.ItemPrefab)) db.UpdateRegisters();
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe?.Recipe == null || recipes.ContainsKey(customRecipe.Recipe.name)) return false;
            recipes[customRecipe.Recipe.name] = customRecipe;
            ToObjectDB(ObjectDB.instance);
            return true;
        }

        public CustomRecipe GetRecipe(string recipeName) => recipeName != null && recipes.TryGetValue(recipeName, out CustomRecipe recipe) ? recipe : null;

        public void RemoveRecipe(CustomRecipe recipe)
        {
            if (recipe?.Recipe == null || !recipes.Remove(recipe.Recipe.name)) return;
            ObjectDB.instance?.m_recipes.Remove(recipe.Recipe);
        }

        /// <summary>Hands every kept item and recipe to a game database.</summary>
        internal void ToObjectDB(ObjectDB db)
        {
            if (db == null) return;
            bool changed = false;
            foreach (CustomItem item in items.Values.Where(i => !db.m_items.Contains(i.ItemPrefab)))
            {
                db.m_items.Add(item.ItemPrefab);
                changed = true;
            }
            foreach (CustomRecipe recipe in recipes.Values.Where(r => !db.m_recipes.Contains(r.Recipe))) db.m_recipes.Add(recipe.Recipe);
            if (changed) db.UpdateRegisters();
        }

        internal void ToScene(ZNetScene scene)
        {
            foreach (CustomItem item in items.Values) PrefabManager.ToScene(scene, item.ItemPrefab);
        }
    }

    /// <summary>When the game's registries wake, the managers hand them what they keep.</summary>
    internal static class GameHooks
    {
        private static bool applied;

        internal static void Ensure()
        {
            if (applied) return;
            applied = true;
            try
            {
                var harmony = new HarmonyLib.Harmony(Main.ModGuid);
                harmony.Patch(HarmonyLib.AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyLib.HarmonyMethod(typeof(GameHooks), nameof(ObjectDBAwake)));
                harmony.Patch(HarmonyLib.AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyLib.HarmonyMethod(typeof(GameHooks), nameof(ZNetSceneAwake)));
            }
            catch (System.Exception e) { System.Console.WriteLine("[Warning:Jotunn] registries not hooked: " + e.Message); }
        }

        private static void ObjectDBAwake(ObjectDB __instance) => ItemManager.Instance.ToObjectDB(__instance);

        private static void ZNetSceneAwake(ZNetScene __instance)
        {
            PrefabManager.Instance.Register(__instance);
            ItemManager.Instance.ToScene(__instance);
        }
    }
}
