/*
 * Builds a key from item custom data that does not depend on entry order, skipping empty values
 * and bookkeeping entries and packing the rest with ZPackage into base64. Optional Harmony patches
 * find ItemDrawers types by name at runtime. One makes the drawer's data key ignore bookkeeping
 * entries. The other lets a drawer slot match when stored and wanted data normalize to the same
 * key. Prepare skips a patch when a type or method is missing or its signature differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static class ItemDrawersCompat
    {
        /// <summary>
        /// Items that differ only in these keys produce the same key.
        /// </summary>
        public static bool Bookkeeping(string key) =>
            key == "pt.born" || key.StartsWith("pt.work.", StringComparison.Ordinal)
                             || key.StartsWith("pt.quest.", StringComparison.Ordinal);

        /// <summary>
        /// Entries are sorted ordinally, so dictionary order never changes the key. The layout is a
        /// count followed by key and value pairs, and the result is empty when there is nothing
        /// left to pack.
        /// </summary>
        public static string Key(Dictionary<string, string> data)
        {
            List<KeyValuePair<string, string>> tags = data?
                .Where(p => !string.IsNullOrEmpty(p.Value) && !Bookkeeping(p.Key))
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .ToList();
            if (tags == null || tags.Count == 0)
                return string.Empty;
            ZPackage pkg = new ZPackage();
            pkg.Write(tags.Count);
            foreach (KeyValuePair<string, string> p in tags)
            {
                pkg.Write(p.Key);
                pkg.Write(p.Value);
            }

            return pkg.GetBase64();
        }

        /// <summary>
        /// Decodes a package with Key's layout and rebuilds the key, dropping bookkeeping entries.
        /// On any read failure it returns the input unchanged, so comparisons fall back to the raw
        /// string.
        /// </summary>
        public static string Normalize(string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;
            try
            {
                ZPackage pkg = new ZPackage(key);
                int n = pkg.ReadInt();
                Dictionary<string, string> data = new Dictionary<string, string>();
                for (int i = 0; i < n; i++)
                {
                    string k = pkg.ReadString();
                    data[k] = pkg.ReadString();
                }

                return Key(data);
            }
            catch
            {
                return key;
            }
        }

        static Type InfoType => AccessTools.TypeByName("ItemDrawers.ItemInfo");
        static Type DrawerType => AccessTools.TypeByName("ItemDrawers.Drawer");

        [HarmonyPatch]
        static class DataKey
        {
            static MethodInfo Door => InfoType == null
                ? null
                : AccessTools.Method(InfoType, "DataKey", new[] { typeof(ItemDrop.ItemData) });

            static bool Prepare() => Door != null && Door.ReturnType == typeof(string);
            static MethodBase TargetMethod() => Door;

            /// <summary>
            /// Replaces the result only for items that carry a bookkeeping key, and logs errors
            /// once while keeping the drawer's own key.
            /// </summary>
            static void Postfix(ItemDrop.ItemData __0, ref string __result)
            {
                try
                {
                    if (__0?.m_customData != null && __0.m_customData.Keys.Any(Bookkeeping))
                        __result = Key(__0.m_customData);
                }
                catch (Exception e)
                {
                    LogOnce.Say("[ItemDrawers]", "ключ данных ящика: " + e.Message, true);
                }
            }
        }

        [HarmonyPatch]
        static class Holds
        {
            static MethodInfo item;
            static MethodInfo data;

            static MethodBase Door => DrawerType == null
                ? null
                : AccessTools.Method(DrawerType, "Holds", new[] { typeof(int), typeof(string), typeof(string) });

            /// <summary>
            /// Caches the GetItem and GetData methods for Postfix; the patch is skipped unless both
            /// exist and return string.
            /// </summary>
            static bool Prepare()
            {
                if (Door == null || DrawerType == null)
                    return false;
                item = AccessTools.Method(DrawerType, "GetItem", new[] { typeof(int) });
                data = AccessTools.Method(DrawerType, "GetData", new[] { typeof(int) });
                return item != null && data != null && item.ReturnType == typeof(string)
                       && data.ReturnType == typeof(string);
            }

            static MethodBase TargetMethod() => Door;

            /// <summary>
            /// Can only turn a miss into a match: it requires the same item name in slot __0 and
            /// data that normalizes to the same key. When both data values are empty, the original
            /// result stands.
            /// </summary>
            static void Postfix(object __instance, int __0, string __1, string __2, ref bool __result)
            {
                if (__result || __instance == null || string.IsNullOrEmpty(__1))
                    return;
                try
                {
                    if (item.Invoke(__instance, new object[] { __0 }) as string != __1)
                        return;
                    string cell = data.Invoke(__instance, new object[] { __0 }) as string ?? string.Empty;
                    string wanted = __2 ?? string.Empty;
                    if (cell.Length == 0 && wanted.Length == 0)
                        return;
                    if (Normalize(cell) == Normalize(wanted))
                        __result = true;
                }
                catch (Exception e)
                {
                    LogOnce.Say("[ItemDrawers]", "сравнение ячейки ящика: " + e.Message, true);
                }
            }
        }
    }
}
