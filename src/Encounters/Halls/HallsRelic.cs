/*
 * Registers a relic item by cloning the Thunderstone prefab, renaming it, changing its shared item
 * data and passing it to Content.Item. Make runs as a Harmony postfix after ObjectDB.Awake and
 * CopyOtherDB. The clone is made once; later runs only register it again.
 */
using System;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Extensions;
using PassiveTree.Loot;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>The halls relic item, cloned from the thunderstone.</summary>
    public static class HallsRelic
    {
        public const string Id = "PoV_HallsRelic";
        const string ModelFrom = "Thunderstone";
        static GameObject made;
        static Transform shelf;

        // Clones the model under an inactive holder and registers it; runs after every
        // ObjectDB.Awake and CopyOtherDB.
        static void Make()
        {
            ObjectDB db = ObjectDB.instance;
            // Skipped while the item list is empty; a later Awake or CopyOtherDB tries again.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;   // no items yet
            if (made != null) { Content.Item(made); return; }   // already made: register it again
            GameObject body = db.GetItemPrefab(ModelFrom);
            if (body == null) return;
            if (shelf == null)
            {
                // An inactive holder kept across scene loads; clones placed under it stay
                // inactive, so the prefab copy never runs in the world.
                shelf = new GameObject("PT_HallsRelicShelf").transform;
                shelf.gameObject.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf.gameObject);
            }
            GameObject go = UnityEngine.Object.Instantiate(body, shelf);
            go.name = Id;
            ItemDrop d = go.GetComponent<ItemDrop>();
            // A model without an ItemDrop is destroyed and nothing is registered.
            if (d == null) { UnityEngine.Object.Destroy(go); return; }
            ItemDrop.ItemData.SharedData s = d.m_itemData.m_shared;
            s.m_name = L.Id("enc.halls.relic.name", "Relic of the Oath");
            s.m_description = L.Id("enc.halls.relic.text", "An ancestor's relic. Carry it to the pedestal of its hall; it stays in that hall and falls if you die.");
            // The relic never stacks, cannot be teleported and has no trade value.
            s.m_maxStackSize = 1;
            s.m_teleportable = false;
            s.m_value = 0;
            // The icon is replaced only when the registry has one; otherwise the Thunderstone's
            // icon stays.
            Sprite icon = PassiveTree.UI.IconRegistry.Maybe("item:" + Id);
            if (icon != null) s.m_icons = new[] { icon };
            DressModel?.Invoke(go);
            made = go;
            Content.Item(go);
        }

        // The relic's prefab, else the model's, else a ruby.
        public static GameObject Prefab { get { return LootDrops.ItemPrefab(Id) ?? LootDrops.ItemPrefab(ModelFrom) ?? LootDrops.ItemPrefab("Ruby"); } }
        // replaceable dressing of the model
        public static Action<GameObject> DressModel = go => PropItems.Dress(go, "prop-relic");

        /// <summary>
        /// Priority 200 is below Harmony's normal 400, so these postfixes run after normal-priority
        /// postfixes on the same methods.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class OnAwake { [HarmonyPriority(200)] static void Postfix() => Make(); }
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static class OnCopy { [HarmonyPriority(200)] static void Postfix() => Make(); }
    }
}
