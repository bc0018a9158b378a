/*
 * Turns layout prefab names into live scenery objects that carry no networking or physics. Resolve
 * maps a name to a template: names starting with "!" go to LocationProp, and other names try
 * ZNetScene first and then the dungeon room database. Local copies that template with ZNetView
 * initialisation held off, sets its local transform and passes it to Strip, which removes
 * behaviours, joints and rigidbodies. The three static caches (rooms, missing, networked) are
 * shared by every call and are never cleared here.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;
using Object = UnityEngine.Object;
using PathOfSelnotix;



namespace PassiveTree.Encounters
{
    /// <summary>
    ///     Декор встречи: раскладка «префаб + смещение + поворот + размер» (Encounter/Layout.cs)
    ///     собирается локальными копиями префабов без сетевых компонентов и физики.
    /// </summary>
    public static class Decor
    {
        // Префабы: «!…» — каталог свойств встречи, прочее — ванильные ссылки ZNetScene и
        // модульные комнаты подземелья.
        public static GameObject Resolve(string prefab)
        {
            // A null or empty name gives null, and Local then logs it as missing.
            if (string.IsNullOrEmpty(prefab)) return null;
            // Names starting with "!" stop here even when the template lookup gives null, so they
            // never reach ZNetScene or the dungeon rooms.
            if (prefab[0] == '!') return LocationProp.Template(prefab);
            GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            // Used only when ZNetScene is absent or has no prefab by that name.
            if (g == null) g = DungeonRoom(prefab);
            return g;
        }

        /// <summary>
        /// Caches rooms by name. Only lookups that succeed are stored, so a failed name is looked
        /// up again on each later call.
        /// </summary>
        private static readonly Dictionary<string, GameObject> rooms = new Dictionary<string, GameObject>();

        public static GameObject DungeonRoom(string name)
        {
            // The g != null test drops an entry whose Unity object has since been destroyed,
            // because it compares equal to null, and the room is looked up again.
            if (rooms.TryGetValue(name, out GameObject g) && g != null) return g;
            DungeonDB db = DungeonDB.instance;
            if (db == null) return null;
            try
            {
                // Rooms are found by the stable hash of the name. Any exception in this block is
                // logged and gives null.
                DungeonDB.RoomData r = db.GetRoom(name.GetStableHashCode());
                if (r == null) return null;
                g = GameAssets.Keep<GameObject>(r.m_prefab);
                if (g != null) rooms[name] = g;
                return g;
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Встречи] комната подземелья " + name + ": " + e.Message); return null; }
        }

        // Декор — локальная копия: сетевые компоненты и физика вырезаются, трансформ сохраняется.
        private static readonly HashSet<string> missing = new HashSet<string>();
        /// <summary>
        /// Caches the result of Networked for each component type, so reflection runs only once per
        /// type.
        /// </summary>
        private static readonly Dictionary<Type, bool> networked = new Dictionary<Type, bool>();

        public static GameObject Local(string prefab, Transform parent, Vector3 pos) => Local(prefab, parent, pos, Quaternion.identity, Vector3.one);

        public static GameObject Local(string prefab, Transform parent, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            GameObject src = Resolve(prefab);
            // The set holds names that were already reported, so each unresolved name is logged
            // only once.
            if (src == null) { if (missing.Add(prefab)) Plugin.Log?.LogWarning("[Встречи] нет префаба для декора: " + prefab); return null; }
            // The old value of the flag is restored in finally, so an Instantiate that throws does
            // not leave ZNetView initialisation turned off.
            bool was = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try { go = Object.Instantiate(src, parent, false); } finally { ZNetView.m_forceDisableInit = was; }
            // The copy is named after the layout string and not after the source object.
            go.name = prefab;
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
            Strip(go);
            return go;
        }

        /// <summary>
        /// Walks the type and its base types up to MonoBehaviour, which is not included, and checks
        /// the instance fields each one declares, public and private. It gives true if any field is
        /// of type ZNetView. A field declared only on a base class still counts, because the loop
        /// moves on through BaseType.
        /// </summary>
        private static bool Networked(Type t)
        {
            if (networked.TryGetValue(t, out bool r)) return r;
            r = false;
            for (Type x = t; x != null && x != typeof(MonoBehaviour) && !r; x = x.BaseType)
                foreach (FieldInfo f in x.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (f.FieldType == typeof(ZNetView)) { r = true; break; }
            networked[t] = r;
            return r;
        }

        public static void Strip(GameObject go)
        {
            // пламя костра горит всегда, зона базы игрока выключена
            foreach (Fireplace fp in go.GetComponentsInChildren<Fireplace>(true))
            {
                // These objects are set before the loop below, which may destroy the Fireplace
                // behaviour itself.
                if (fp.m_enabledObject != null) fp.m_enabledObject.SetActive(true);
                if (fp.m_enabledObjectHigh != null) fp.m_enabledObjectHigh.SetActive(true);
                if (fp.m_playerBaseObject != null) fp.m_playerBaseObject.SetActive(false);
            }
            // Deletes behaviours that are networked by field (see Networked) or that match one of
            // the listed game types.
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Skips entries that are null. ZNetViews are skipped here and removed in their own
                // pass afterwards.
                if (mb == null || mb is ZNetView) continue;
                if (Networked(mb.GetType()) || mb is ZSyncTransform || mb is WearNTear || mb is Piece || mb is Container ||
                    mb is Destructible || mb is MineRock || mb is MineRock5 || mb is ItemDrop || mb is Pickable ||
                    mb is Interactable || mb is Hoverable || mb is TreeBase || mb is TreeLog || mb is ZSyncAnimation ||
                    mb is Character || mb is BaseAI || mb is CharacterDrop || mb is DropOnDestroyed ||
                    mb is LocationProxy || mb is RandomSpawn || mb is CreatureSpawner || mb is Ship ||
                    mb is ImpactEffect || mb is Smelter)
                    Object.DestroyImmediate(mb);
            }
            // Joints go before rigidbodies because a Joint requires a Rigidbody, and Unity will
            // not destroy a component while another component depends on it.
            foreach (ZNetView z in go.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(z);
            foreach (Joint j in go.GetComponentsInChildren<Joint>(true)) Object.DestroyImmediate(j);
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(rb);
        }
    }
}
