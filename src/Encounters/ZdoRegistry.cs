/*
 * Keeps a set of record uids for each tracked prefab, keyed by the stable hash of the prefab name.
 * Of rebuilds every set with a full walk when the ZDOMan instance differs from the one last walked
 * or a new prefab was tracked. It returns the valid records and prunes stale uids as it goes. The
 * Came and Gone patches add and remove single uids between walks. CheckStep runs from a
 * ZNet.Update postfix. Starting sixty seconds after the last walk or audit, it adds any missed
 * uids, 1500 sectors per frame.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters
{
    /// <summary>
    /// Remembers the world records of the tracked prefabs, so asking for them does not
    /// mean a pass over every object in the world. A record is added the moment it comes
    /// to the world (the Came patch) and dropped when it is destroyed (the Gone patch).
    /// The set is rebuilt when the world changes or a new prefab is tracked, and an
    /// audit passes over the world's sectors every so often, a slice per frame, adding
    /// any record that was missed.
    /// </summary>
    public static class ZdoRegistry
    {
        /// <summary>
        /// The keys of this map are exactly the tracked prefabs; a record of any other prefab is
        /// never stored.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<ZDOID>> byPrefab = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<ZDOID>>();
        /// <summary>
        /// The manager the sets were built from. Came ignores records of any other manager, and the
        /// audit only runs against this one.
        /// </summary>
        private static ZDOMan scanned;
        /// <summary>
        /// Starts true so the first Of does a full walk.
        /// </summary>
        private static bool dirty = true;
        private static float nextCheck;
        private const float CheckEvery = 60f;
        /// <summary>
        /// -1 means no audit is in progress; otherwise it is the next sector index to scan.
        /// </summary>
        private static int checkAt = -1;
        private const int SectorsPerFrame = 1500;
        private static int checkMissed;
        private static ZDOMan checkMan;
        /// <summary>
        /// Counts completed audits.
        /// </summary>
        internal static int Checks;

        public static void Track(string prefab)
        {
            int t = prefab.GetStableHashCode();
            // A new prefab marks the registry dirty, so the next Of rebuilds every set.
            if (!byPrefab.ContainsKey(t)) { byPrefab[t] = new HashSet<ZDOID>(); dirty = true; }
        }

        /// <summary>
        /// The prefab's records; one that is no longer valid or no longer of this prefab
        /// drops from the set.
        /// </summary>
        public static List<ZDO> Of(string prefab, List<ZDO> into = null)
        {
            into = into ?? new List<ZDO>();
            ZDOMan man = ZDOMan.instance;
            if (man == null) { return into; }
            Track(prefab);
            if (scanned != man || dirty) { Walk(man, false); }
            int t = prefab.GetStableHashCode();
            HashSet<ZDOID> set = byPrefab[t];
            List<ZDOID> gone = null;
            foreach (ZDOID id in set)
            {
                ZDO zdo = man.GetZDO(id);
                // Stale uids are collected and removed after the loop, since the set cannot change
                // while it is enumerated.
                if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != t)
                {
                    (gone ?? (gone = new List<ZDOID>())).Add(id);
                    continue;
                }
                into.Add(zdo);
            }
            if (gone != null) { foreach (ZDOID id in gone) { set.Remove(id); } }
            return into;
        }

        private static void Walk(ZDOMan man, bool check)
        {
            int found = 0;
            // A full walk clears the sets first. In check mode it only adds, and set.Add being
            // true counts only uids that were new.
            if (!check) { foreach (HashSet<ZDOID> set in byPrefab.Values) { set.Clear(); } }
            foreach (ZDO zdo in man.m_objectsByID.Values)
            {
                if (zdo != null && byPrefab.TryGetValue(zdo.GetPrefab(), out HashSet<ZDOID> set) && set.Add(zdo.m_uid) && check) { found++; }
            }
            if (check && found > 0)
            {
                LogOnce.Say("[World records]", "reconcile found records outside the registry: " + found + " (added)", true);
            }
            scanned = man;
            dirty = false;
            // A walk counts as an audit, so the next sector audit waits CheckEvery seconds from
            // here.
            nextCheck = Time.time + CheckEvery;
        }

        [HarmonyPatch(typeof(ZNet), "Update")]
        private static class CheckSlice
        {
            /// <summary>
            /// On an exception the audit is abandoned, and a new one starts from sector 0 once
            /// nextCheck has passed.
            /// </summary>
            private static void Postfix() { try { CheckStep(); } catch (Exception e) { checkAt = -1; LogOnce.Say("[World records]", "reconcile: " + e.Message, true); } }
        }

        /// <summary>
        /// The audit, one slice of sectors per frame, so the full pass over the world
        /// is spread over the frames it costs.
        /// </summary>
        private static void CheckStep()
        {
            ZDOMan man = ZDOMan.instance;
            // No audit without sets built for the current manager, or while a rebuild is pending.
            if (man == null || scanned != man || dirty || byPrefab.Count == 0)
            {
                checkAt = -1;
                return;
            }
            // A new audit starts only after nextCheck; a change of manager also restarts it from
            // sector 0.
            if (checkAt < 0 || checkMan != man)
            {
                if (Time.time < nextCheck) { return; }
                checkAt = 0;
                checkMissed = 0;
                checkMan = man;
            }
            List<ZDO>[] sectors = man.m_objectsBySector;
            if (sectors == null) { checkAt = -1; return; }
            // For example, with 10000 sectors the slices are 0-1499, 1500-2999 and so on, and the
            // seventh frame scans 9000-9999.
            int n = Mathf.Min(sectors.Length, checkAt + SectorsPerFrame);
            for (int s = checkAt; s < n; s++)
            {
                List<ZDO> sector = sectors[s];
                if (sector == null) { continue; }
                foreach (ZDO zdo in sector)
                {
                    if (zdo != null && byPrefab.TryGetValue(zdo.GetPrefab(), out HashSet<ZDOID> set) && set.Add(zdo.m_uid)) { checkMissed++; }
                }
            }
            checkAt = n;
            // Once the last sector is passed, the audit reports what it added, resets and
            // schedules the next one.
            if (checkAt < sectors.Length) { return; }
            if (checkMissed > 0)
            {
                LogOnce.Say("[World records]", "reconcile found records outside the registry: " + checkMissed + " (added)", true);
            }
            checkAt = -1;
            nextCheck = Time.time + CheckEvery;
            Checks++;
        }

        /// <summary>
        /// Forces an audit to start now and runs CheckStep until checkAt returns to -1, capped at
        /// 100000 calls. It returns the slowest call, the total time and the call count. If
        /// CheckStep bails out early, for example with nothing tracked, this ends after one call.
        /// </summary>
        internal static (double worstMs, double totalMs, int frames) TestCheck()
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null) { return (0, 0, 0); }
            if (scanned != man || dirty) { Walk(man, false); }
            nextCheck = 0;
            checkAt = -1;
            double worst = 0, total = 0;
            int frames = 0;
            do
            {
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                CheckStep();
                double ms = sw.Elapsed.TotalMilliseconds;
                total += ms;
                if (ms > worst) { worst = ms; }
                frames++;
            } while (checkAt >= 0 && frames < 100000);
            return (worst, total, frames);
        }

        /// <summary>
        /// Compares the registry's count for a prefab with a full scan counting valid records of
        /// that prefab.
        /// </summary>
        internal static (int trusted, int scanned) TestCompare(string prefab)
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null) { return (0, 0); }
            int fast = Of(prefab).Count;
            int t = prefab.GetStableHashCode();
            int scanned = 0;
            foreach (ZDO z in man.m_objectsByID.Values)
            {
                if (z != null && z.IsValid() && z.GetPrefab() == t) { scanned++; }
            }
            return (fast, scanned);
        }

        [HarmonyPatch(typeof(ZDOMan), "AddIfPortal")]
        private static class Came
        {
            private static void Postfix(ZDO zdo, int prefabHash)
            {
                // Adds only while the sets belong to the current manager; otherwise the next walk
                // will find the record anyway.
                if (zdo == null || scanned != ZDOMan.instance) { return; }
                if (byPrefab.TryGetValue(prefabHash, out HashSet<ZDOID> set)) { set.Add(zdo.m_uid); }
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        private static class Gone
        {
            private static void Prefix(ZDOID uid)
            {
                // The uid is removed from every set, since the destroyed record's prefab is not
                // looked up.
                foreach (HashSet<ZDOID> set in byPrefab.Values) { set.Remove(uid); }
            }
        }
    }
}
