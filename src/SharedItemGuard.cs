using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Keeps another mod's change to shared item data from being applied again each time the item wakes.
    ///
    /// The first wake of a prefab's shared data is recorded. On every later wake the stack size and weight it had
    /// before are put back if something changed them, so a multiplier applied on wake takes effect once.</summary>
    public static class SharedItemGuard
    {
        /// <summary>
        /// Keyed by reference to the shared data object, not by item name.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> woke = new Dictionary<ItemDrop.ItemData.SharedData, bool>();
        private static int held;
        private static string lastName = "";

        /// <summary>How many times <see cref="ItemDrop_Awake_Keep"/> has had to keep a value.</summary>
        public static int Held { get { return held; } }
        /// <summary>Name of the last item whose value was kept back, for the debug readout.</summary>
        public static string LastName { get { return lastName; } }
        public static int Tracked { get { return woke.Count; } }

        /// <summary>The <see cref="ItemDrop.ItemData.SharedData"/> of the item's prefab. The item's own copy is the
        /// fallback when the prefab does not resolve.</summary>
        public static ItemDrop.ItemData.SharedData Canon(ItemDrop.ItemData item)
        {
            var shared = item?.m_shared;
            var prefab = item?.m_dropPrefab;
            var db = ObjectDB.instance;
            if (shared == null || prefab == null || db == null) return shared;
            var canon = db.GetItemPrefab(prefab.name)?.GetComponent<ItemDrop>();
            return canon?.m_itemData?.m_shared ?? shared;
        }

        /// <summary>The shared data of the prefab an item drop was made from.</summary>
        static ItemDrop.ItemData.SharedData PrefabShared(ItemDrop drop)
        {
            var db = ObjectDB.instance;
            if (db == null || drop == null) return null;
            string name = Utils.GetPrefabName(drop.gameObject.name);
            var prefab = db.GetItemPrefab(name);
            if (prefab == null) return null;
            return prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        }

        // The prefix runs first, before any other mod rewrites the values.
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        static class ItemDrop_Awake_Keep
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(ItemDrop __instance, out Kept __state)
            {
                __state = default(Kept);
                if (!Plugin.KeepSharedItemData.Value) return;
                var data = __instance != null ? __instance.m_itemData : null;
                var shared = data != null ? data.m_shared : null;
                if (shared == null) return;
                // Only a drop using its prefab's own shared data is guarded; a drop with its own
                // copy is left alone.
                if (shared != PrefabShared(__instance)) return;
                // The first wake only records the object and guards nothing, so a change made on
                // the first wake stays.
                if (!woke.ContainsKey(shared)) { woke[shared] = true; return; }
                __state = new Kept { On = true, Shared = shared, Stack = shared.m_maxStackSize, Weight = shared.m_weight };
            }

            /// <summary>
            /// A finalizer, so the values are put back even when Awake or another patch throws.
            /// </summary>
            static void Finalizer(Kept __state)
            {
                var shared = __state.Shared;
                if (!__state.On || shared == null) return;
                // Weight is compared approximately so float noise does not count as a change.
                if (shared.m_maxStackSize == __state.Stack && Mathf.Approximately(shared.m_weight, __state.Weight)) return;
                // Logged only for the first kept value since the last ObjectDB.Awake.
                if (held == 0) LogOnce.Say("[Совместимость]", "чужой мод правит общее описание предмета на каждом его пробуждении («" + shared.m_name + "»: "
                    + string.Format("стопка {0} -> {1}, вес {2:0.##} -> {3:0.##}). ", __state.Stack, shared.m_maxStackSize, __state.Weight, shared.m_weight)
                    + "Держим то, что было после первого раза: умножение применяется однажды, как и задумано (например множитель стопок в моде стопок). " +
                    "Выключается настройкой «Keep shared item data».");
                held++;
                lastName = shared.m_name;
                shared.m_maxStackSize = __state.Stack;
                shared.m_weight = __state.Weight;
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class ObjectDB_Awake_Forget
        {
            static void Postfix()
            {
                // Only the counters shown in the readout restart.
                held = 0;
                lastName = "";
                // The woken set is not cleared: ObjectDB.Awake can run again, and emptying it would make a
                // second write look like the item's first wake.
            }
        }

        public struct Kept { public bool On; public ItemDrop.ItemData.SharedData Shared; public int Stack; public float Weight; }
    }
}
