using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Наши ячейки: их содержимое записывается в ZDO напрямую, если сохранение
/// было пропущено.
/// </summary>
public static class StorageGuard
{
    /// <summary>
    /// Выключатель для тестов.
    /// </summary>
    internal static bool TestOff;

    static int fixedSaves;

    /// <summary>
    /// Самодельный компонент лежит на префабе ячейки.
    /// </summary>
    public static bool Ours(Container c) => c != null && c.GetComponent<IOwnStorage>() != null;

    /// <summary>
    /// Сколько раз за сессию потребовалась помощь: фиксация вызывается прямо
    /// из сохранения, и снаружи этого не увидеть.
    /// </summary>
    internal static int FixedSaves => fixedSaves;

    /// <summary>
    /// Имя патча оставлено прежним, чтобы старые отчёты о диагностике совпадали.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Save))]
    static class Persist
    {
        /// <summary>
        /// Runs after other postfixes, so it checks the final state after every other patch has
        /// acted.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Container __instance) => Ensure(__instance);
    }

    [HarmonyPatch(typeof(Container), nameof(Container.OnContainerChanged))]
    static class Changed
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Container __instance) => Ensure(__instance);
    }

    [HarmonyPatch(typeof(Container), nameof(Container.IsInUse))]
    static class OpenHere
    {
        static void Postfix(Container __instance, ref bool __result)
        {
            // This only ever turns false into true. A container that is already in use is left as
            // it is.
            if (__result || TestOff)
                return;

            var Gui = InventoryGui.instance;
            if (Gui == null || Gui.m_currentContainer != __instance || !InventoryGui.IsVisible() || !Ours(__instance))
                return;

            // Своя ячейка открыта этим окном все время, пока оно открыто.
            // Обратной подстановки нет - ничье чужое занятие тут не
            // глушится.
            __result = true;
        }
    }

    // ------------------------------------------------------------ фиксация

    internal static bool Ensure(Container c)
    {
        // Skipped while the container is loading, and while the revision holds the uint.MaxValue
        // marker.
        if (TestOff || c == null || c.m_loading || c.m_lastRevision == uint.MaxValue)
            return false;

        // Сохранять чужие ZDO нельзя.
        var view = c.m_nview;
        if (view == null || !view.IsValid() || !view.IsOwner() || !Ours(c))
            return false;

        var inv = c.GetInventory();
        if (inv == null)
            return false;

        var pkg = new ZPackage();
        inv.Save(pkg);
        var saved = pkg.GetArray();

        var zdo = view.GetZDO();
        // A revision mismatch means the ZDO changed since this container last synced, so writing
        // now could overwrite newer data.
        if (zdo.DataRevision != c.m_lastRevision)
            return false; // ячейкой кто-то занят - не трогаем

        // Same treats a missing stored array as different, so a container with no saved items
        // always gets written.
        if (Same(zdo.GetByteArray(ZDOVars.s_items, null), saved))
            return false;

        zdo.Set(ZDOVars.s_items, saved);
        // Не даем этим записям запустить Load/Save друг в друга.
        c.m_lastRevision = zdo.DataRevision;
        fixedSaves++;
        LogOnce.Say("[Хранилище]", Utils.GetPrefabName(c.gameObject) + ": сохранение ячейки было пропущено чужим патчем - записано напрямую", true);
        return true;
    }

    static bool Same(byte[] a, byte[] b)
    {
        if (a == null || b == null || a.Length != b.Length)
            return false;
        for (var i = 0; i < a.Length; i++)
            if (a[i] != b[i])
                return false;
        return true;
    }
}
