/*
 * Sorts map-room parts into live, networked interactables and governs them while a run lasts. Is
 * decides liveness from the part's tag and from Prefab, which resolves and caches the network
 * prefab and keeps it only if Interactive accepts it; HallMapBuilder.PartsFor uses Is to split
 * live parts from ordinary ones. Objects whose ZDO holds a run id under Key count as run objects:
 * Harmony patches stop their pickables from respawning, and two container hooks call Fill, which
 * rolls loot from the matching HallMapRun once per chest, guarded by FilledKey. The live cache is
 * static and shared by every call.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>
    /// Интерактивные детали комнат карт: сундуки, собираемое, камень и руда.
    /// Метка забега хранится в ZDO объекта, а не в префабе.
    /// </summary>
    public static class HallMapLive
    {
        /// <summary>
        /// Holds the run id; an empty string means no run, since every check tests Length or
        /// equality against "".
        /// </summary>
        public const string Key    = "pt.hmap.live";
        /// <summary>
        /// Cell for the loot roll; Fill reads -1 when it is absent.
        /// </summary>
        public const string CellKey = "pt.hmap.livecell";
        /// <summary>
        /// Part index within the cell; Fill reads 0 when absent and adds 100 before passing it to
        /// Roll.
        /// </summary>
        public const string IdxKey  = "pt.hmap.liveidx";
        public const string FilledKey = "pt.hmap.filled";
        static readonly Dictionary<string, GameObject> live = new Dictionary<string, GameObject>();
        /// <summary>
        /// Matched against the lowercased prefab name, and only for MineRock prefabs: a name
        /// containing "vein" passes, a plain rock name does not.
        /// </summary>
        static readonly string[] OreWords = { "minerock_", "ore", "vein", "meteorite", "obsidian" };

        [HarmonyPatch(typeof(Pickable), "Awake")]
        static class NoRespawn
        {
            // Собираемое в комнате не отрастает заново.
            static void Postfix(Pickable __instance)
            {
                var z = __instance.GetComponent<ZNetView>();
                if (z == null || !z.IsValid()) return;
                // Only run-tagged pickables lose their respawn time; others keep the prefab value.
                if (z.GetZDO().GetString(Key, "").Length > 0) __instance.m_respawnTimeMinutes = 0f;
            }
        }

        [HarmonyPatch(typeof(Pickable), "ShouldRespawn")]
        static class StaysPicked
        {
            // Собранное в комнате не возвращается до конца забега.
            static bool Prefix(Pickable __instance, ref bool __result)
            {
                if (!__instance.GetPicked()) return true;
                var z = __instance.GetComponent<ZNetView>();
                if (z == null || !z.IsValid()) return true;
                var o = z.GetZDO();
                // The "pt.halls.pick" tag also keeps a pickable picked.
                if (o.GetString(Key, "").Length == 0 && o.GetString("pt.halls.pick", "").Length == 0) return true;
                __result = false;
                // Returning false skips the original method, and __result reports no respawn.
                return false;
            }
        }

        /// <summary>Объект помечен как принадлежащий этому забегу.</summary>
        public static bool Mine(ZDO z, string runId) => z != null && z.GetString(Key, "") == runId;

        [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
        static class FirstOpen
        {
            /// <summary>
            /// Runs before other prefixes on this method, so the chest holds its loot first.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix(Container __instance, bool granted)
            {
                // A denied open leaves the chest untouched.
                if (granted) HallMapLive.Fill(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        static class Gui
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(InventoryGui __instance)
            {
                Container c = __instance.m_currentContainer;
                // Runs on every inventory update while a container is shown; after the first fill,
                // FilledKey makes each call return early.
                if (c != null) HallMapLive.Fill(c);
            }
        }

        /// <summary>
        /// Дает сундуку деталей карты его добычу, когда его открывают впервые. Наполняет только владелец.
        /// </summary>
        internal static void Fill(Container c)
        {
            try
            {
                var nv = c == null ? null : c.m_nview;
                // Only the ZDO owner fills, so the flag and the inventory are written on a single
                // peer.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var o = nv.GetZDO();
                string run = o.GetString(Key, "");
                if (run.Length == 0 || o.GetBool(FilledKey, false)) return;
                // Set before the roll, so if the run is gone or the roll throws, the chest is
                // still marked and never rolls again.
                o.Set(FilledKey, true);
                o.Set("pt.loot.event", true);
                o.Set("pt.chestr", true);
                o.Set("pt.wrand", true);
                // If no valid run has this id, the chest stays empty but flagged.
                var r = HallMapRun.Runs.FirstOrDefault(x => x != null && x.Valid && x.RunId == run);
                if (r == null) return;
                int cell = o.GetInt(CellKey, -1);
                int idx  = o.GetInt(IdxKey, 0);
                // For example, IdxKey 3 in cell 7 calls Roll with cell 7 and 103.
                var items = r.Roll(HallMapRun.Src.Chest, cell, 100 + idx, c.transform.position);
                var inv = c.GetInventory();
                foreach (var it in items)
                    if (!inv.AddItem(it)) ItemDrop.DropItem(it, it.m_stack, c.transform.position + Vector3.up, Quaternion.identity);
                c.Save();
            }
            catch (System.Exception ex) { LogOnce.Say("[Чертоги/карты]", "сундук комнаты: " + ex.Message, true); }
        }

        /// <summary>
        /// Интерактивный префаб детали или <c>null</c>. Имя с <c>!</c> сначала разрешается через
        /// <c>Decor.Resolve</c> в имя префаба. Результат кэшируется.
        /// </summary>
        public static GameObject Prefab(string part)
        {
            // Without a ZNetScene nothing resolves, and the result is not cached, so a later call
            // tries again.
            if (string.IsNullOrEmpty(part) || part[0] == '~' || ZNetScene.instance == null) return null;
            // Cached nulls return here too, so a rejected name is resolved only once.
            if (live.TryGetValue(part, out var hit)) return hit;
            GameObject pf = null;
            try
            {
                string name = part;
                if (part[0] == '!')
                {
                    var d = Decor.Resolve(part);
                    name = d != null ? global::Utils.GetPrefabName(d.name) : null;
                }
                pf = name != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (pf != null && !Interactive(pf)) pf = null;
            }
            catch { pf = null; }
            return live[part] = pf;
        }

        /// <summary>
        /// Сетевой префаб, который можно собрать, открыть или разбить: собираемое, сундук, стойка,
        /// руда (<c>MineRock*</c> только с рудным именем) или разрушаемое с добычей.
        /// </summary>
        static bool Interactive(GameObject pf)
        {
            if (pf.GetComponent<ZNetView>() == null) return false;
            // Item drops are rejected before any other check.
            if (pf.GetComponent<ItemDrop>() != null) return false;
            // Постройки, деревья, существа, очаги и корабли живыми не ставятся.
            if (pf.GetComponent<Piece>() != null || pf.GetComponent<WearNTear>() != null || pf.GetComponent<Door>() != null
                || pf.GetComponent<TreeBase>() != null || pf.GetComponent<TreeLog>() != null)
                return false;
            if (pf.GetComponent<Character>() != null || pf.GetComponent<Fireplace>() != null || pf.GetComponent<Ship>() != null) return false;
            if (pf.GetComponent<Pickable>() != null || pf.GetComponent<PickableItem>() != null) return true;
            if (pf.GetComponent<Container>() != null || pf.GetComponent<ItemStand>() != null) return true;
            string n = pf.name.ToLowerInvariant();
            if (pf.GetComponent<MineRock>() != null || pf.GetComponent<MineRock5>() != null)
                return OreWords.Any(n.Contains);
            // A destructible needs DropOnDestroyed too; without it the prefab is not live.
            if (pf.GetComponent<Destructible>() != null && pf.GetComponent<DropOnDestroyed>() != null) return true;
            return false;
        }

        /// <summary>
        /// Деталь ставится живой: она не инертная и у нее есть интерактивный префаб.
        /// </summary>
        public static bool Is(Layout.Part p) =>
            !HallMapTags.Inert(p.Tag) && Prefab(p.Prefab) != null;
    }
}
