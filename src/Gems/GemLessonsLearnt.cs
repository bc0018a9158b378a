/*
 * Marks every gem lesson learnt, once, for characters older than the gem system. A SpawnPlayer
 * postfix passes the spawned player and the profile's first-spawn flag to Apply, which stamps a
 * customData key so the check never repeats.
 */
using HarmonyLib;

namespace PassiveTree.Gems
{
    // On the first load of a character that predates the gem system
    // (migration key absent), every gem lesson is marked learnt, so the
    // tutorial is not put in front of a player who already knows it.
    internal static class GemLessonsLearnt
    {
        public const string Key = "pt.tut.learnt-7.3";

        [HarmonyPatch(typeof(Game), "SpawnPlayer")]
        static class OnSpawn
        {
            static void Postfix(Game __instance, Player __result)
            {
                // A missing profile counts as a first spawn, so no lessons are marked.
                try { Apply(__result, __instance?.m_playerProfile?.m_firstSpawn ?? true); }
                catch (System.Exception e) { Guard.Report("gem lessons learnt", e); }
            }
        }

        // Returns true when the character migrates now. A character on its
        // first spawn is only stamped and keeps its lessons.
        internal static bool Apply(Player p, bool firstSpawn)
        {
            if (p == null || p.m_customData == null || p.m_customData.ContainsKey(Key)) return false;
            // The stamp is written before the first-spawn check, so a new character is never later
            // taken for an old one.
            p.m_customData[Key] = "1"; // the stamp is the migration
            if (firstSpawn) return false;
            GemStarter.Learnt(p);
            GemTutorial.LearntItemSteps(p);
            Plugin.Log?.LogInfo("[gems] a character from before 7.3: every gem lesson counts as learnt");
            return true;
        }
    }
}
