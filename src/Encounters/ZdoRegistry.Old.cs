using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters
{
    // Мировые записи по префабу - из реестра, без обхода всех записей мира.
    //
    // Реестр пополняется, когда запись появляется, и чистится, когда она удалена. Раз в CheckEvery
    // сверка по секторам ZDOMan, растянутая долями по кадрам в ZNet.Update, добавляет пропущенные.
    public static class ZdoRegistry
    {
        static readonly Dictionary<int, HashSet<ZDOID>> byPrefab = new Dictionary<int, HashSet<ZDOID>>();
        static ZDOMan scanned;
        // когда начнётся следующая сверка
        static float nextCheck;
        const float CheckEvery = 60f;
        const int SectorsPerFrame = 1500;
        static bool dirty = true;
        static int checkAt = -1;     // обход, растянутый по кадрам; -1 - не идёт
        static int checkMissed;      // что нашла эта сверка
        static ZDOMan checkMan;      // мир, который сверяется
        internal static int Checks;  // сколько полных сверок прошло (для отладки)

        [HarmonyPatch(typeof(ZNet), "Update")]
        static class CheckSlice
        {
            static void Postfix()
            {
                try { CheckStep(); }
                catch (Exception e) { checkAt = -1; LogOnce.Say("[Записи мира]", "сверка: " + e.Message, true); }
            }
        }

        // новый префаб в реестре - при следующем чтении реестр перестроится
        public static void Track(string prefab)
        {
            int h = prefab.GetStableHashCode();
            if (!byPrefab.ContainsKey(h)) { byPrefab[h] = new HashSet<ZDOID>(); dirty = true; }
        }

        // запись-призрак (удалена или сменила префаб) пропускается и выкидывается из реестра
        public static List<ZDO> Of(string prefab, List<ZDO> into = null)
        {
            into = into ?? new List<ZDO>();
            ZDOMan man = ZDOMan.instance;
            if (man == null) return into;
            Track(prefab);
            if (scanned != man || dirty) Walk(man, false);
            int h = prefab.GetStableHashCode();
            HashSet<ZDOID> ids = byPrefab[h];
            List<ZDOID> stale = null;
            foreach (ZDOID id in ids)
            {
                ZDO z = man.GetZDO(id);
                if (z == null || !z.IsValid() || z.GetPrefab() != h) { (stale ?? (stale = new List<ZDOID>())).Add(id); continue; }
                into.Add(z);
            }
            if (stale != null) foreach (ZDOID id in stale) ids.Remove(id);
            return into;
        }

        // check - проверочный обход: только добавляет, чего не было, и сообщает, сколько нашёл
        static void Walk(ZDOMan man, bool check)
        {
            int extra = 0;
            if (!check) foreach (HashSet<ZDOID> s in byPrefab.Values) s.Clear();
            foreach (ZDO z in man.m_objectsByID.Values)
            {
                HashSet<ZDOID> ids;
                if (z == null || !byPrefab.TryGetValue(z.GetPrefab(), out ids)) continue;
                if (ids.Add(z.m_uid) && check) extra++;
            }
            if (check && extra > 0) LogOnce.Say("[Записи мира]", "сверка нашла записей мимо реестра: " + extra + " (добавлены)", true);
            scanned = man; dirty = false; nextCheck = Time.time + CheckEvery;
        }

        // одна доля сверки: до SectorsPerFrame секторов за кадр
        static void CheckStep()
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null || scanned != man || dirty || byPrefab.Count == 0) { checkAt = -1; return; }
            if (checkAt < 0 || checkMan != man) { if (Time.time < nextCheck) return; checkAt = 0; checkMissed = 0; checkMan = man; }
            List<ZDO>[] sectors = man.m_objectsBySector;
            if (sectors == null) { checkAt = -1; return; }
            int end = Mathf.Min(sectors.Length, checkAt + SectorsPerFrame);
            for (int i = checkAt; i < end; i++)
            {
                List<ZDO> sector = sectors[i];
                if (sector == null) continue;
                foreach (ZDO z in sector)
                {
                    HashSet<ZDOID> ids;
                    if (z != null && byPrefab.TryGetValue(z.GetPrefab(), out ids) && ids.Add(z.m_uid)) checkMissed++;
                }
            }
            checkAt = end;
            if (checkAt < sectors.Length) return;
            if (checkMissed > 0) LogOnce.Say("[Записи мира]", "сверка нашла записей мимо реестра: " + checkMissed + " (добавлены)", true);
            checkAt = -1; nextCheck = Time.time + CheckEvery;
            Checks++;
        }

        // Тест сверки: полная сверка долями через CheckStep, без ожидания CheckEvery; пик и сумма по долям.
        internal static (double maxMs, double sumMs, int slices) TestCheck()
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null) return (0, 0, 0);
            if (scanned != man || dirty) Walk(man, false);
            nextCheck = 0f; checkAt = -1;
            double maxMs = 0, sumMs = 0; int slices = 0;
            do
            {
                var sw = Stopwatch.StartNew();
                CheckStep();
                double ms = sw.Elapsed.TotalMilliseconds;
                sumMs += ms; if (ms > maxMs) maxMs = ms; slices++;
            } while (checkAt >= 0 && slices < 100000);
            return (maxMs, sumMs, slices);
        }

        internal static (int reg, int live) TestCompare(string prefab)
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null) return (0, 0);
            int reg = Of(prefab).Count;
            int h = prefab.GetStableHashCode(), raw = 0;
            // тот же перечень записей мира, что и у Walk
            foreach (ZDO z in man.m_objectsByID.Values)
                if (z != null && z.IsValid() && z.GetPrefab() == h) raw++;
            return (reg, raw);
        }

        [HarmonyPatch(typeof(ZDOMan), "AddIfPortal")]
        static class Came
        {
            static void Postfix(ZDO zdo, int prefabHash)
            {
                if (zdo == null || scanned != ZDOMan.instance) return;
                if (byPrefab.TryGetValue(prefabHash, out HashSet<ZDOID> set)) set.Add(zdo.m_uid);
            }
        }
        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        static class Gone
        {
            static void Prefix(ZDOID uid)
            {
                foreach (HashSet<ZDOID> s in byPrefab.Values) s.Remove(uid);
            }
        }
    }
}
