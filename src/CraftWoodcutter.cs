/*
 * Applies the local player's woodcutter stats to tree and stump events. Guided fall marks the
 * player's hit with a push force of -1. Tree_RpcDamage turns that mark into guidedNow, and
 * Tree_SpawnLog then sets the push to a tunable strength. Clean felling records where trees were
 * hit, each with an expiry; a stump that wakes nearby is queued and destroyed once its first frame
 * is over. Stump breaker lets an axe secondary attack break stumps, and timber luck stops a tree
 * hit from killing the player. Shared state is the felling and stumps lists and the guidedNow
 * flag.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Woodcutter actions are quality-of-industry effects, not permission checks.
    public static class CraftWoodcutter
    {
        /// <summary>
        /// Null when no progress is loaded, in which case Has reports every stat missing.
        /// </summary>
        private static StatSet S { get { return Progress.Current?.Stats; } }
        private static bool Has(Stat s) { return S != null && S.Has(s); }

        // ---- Tree fall -------------------------------------------------------------------------

        // -1 never pushes a tree: it is the "point it where you are looking" mark.
        private const float GuidedMark = -1f;

        /// <summary>
        /// Any prefab whose name contains stub or stump, ignoring case, counts.
        /// </summary>
        private static bool IsStump(GameObject go)
        {
            string n = Utils.GetPrefabName(go);
            return n.IndexOf("stub", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("stump", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        [HarmonyPatch(typeof(TreeBase), "Damage")]
        private static class Tree_Damage
        {
            private static void Prefix(TreeBase __instance, HitData hit)
            {
                Player p = Player.m_localPlayer;
                // Only hits dealt by the local player are changed.
                if (p == null || hit == null || hit.GetAttacker() != p) { return; }

                if (Has(Stat.GuidedFall) && GameCamera.instance != null)
                {
                    Vector3 dir = GameCamera.instance.transform.forward; dir.y = 0f;
                    // A nearly vertical camera leaves a horizontal part shorter than 0.1, too
                    // short to give a direction, so the hit is left as it was.
                    if (dir.sqrMagnitude > 0.01f)
                    {
                        hit.m_dir = dir.normalized;
                        // The mark replaces the push force; Tree_RpcDamage spots it when the hit
                        // reaches RPC_Damage.
                        hit.m_pushForce = GuidedMark;
                    }
                }

                if (Has(Stat.CleanFelling))
                {
                    // Expired entries are pruned, then each hit adds the tree position with an
                    // expiry of now plus the felling.window tunable.
                    felling.RemoveAll(f => f.Item2 < Time.time);
                    felling.Add(new ValueTuple<Vector3, float>(
                        __instance.transform.position, Time.time + Tunables.Of("felling.window")));
                }
            }
        }

        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        private static class Tree_RpcDamage
        {
            private static void Prefix(HitData hit)
            {
                // Tree_SpawnLog reads this flag, so a log is steered only while a marked hit is
                // being handled.
                guidedNow = hit != null && hit.m_pushForce == GuidedMark;
            }

            private static void Finalizer() { guidedNow = false; }
        }

        private static bool guidedNow;

        [HarmonyPatch(typeof(TreeBase), "SpawnLog")]
        private static class Tree_SpawnLog
        {
            private static void Prefix(ref Vector3 hitDir)
            {
                if (guidedNow)
                {
                    // Direction is kept; the length becomes the guided.push tunable.
                    hitDir = hitDir.normalized * Tunables.Of("guided.push");
                }
            }
        }

        // ---- Clean felling ---------------------------------------------------------------------

        // A stump that turns up near a tree felled next to it: the stump is cut along with it.
        [HarmonyPatch(typeof(Destructible), "Awake")]
        private static class Stump_Awake
        {
            private static void Postfix(Destructible __instance)
            {
                if (felling.Count == 0 || __instance == null) { return; }
                if (!IsStump(__instance.gameObject)) { return; }

                Vector3 pos = __instance.transform.position;
                foreach (ValueTuple<Vector3, float> f in felling)
                {
                    if (f.Item2 < Time.time) { continue; }
                    // Horizontal distance under 2 m to any unexpired entry queues the stump for up
                    // to 5 seconds.
                    if (Utils.DistanceXZ(f.Item1, pos) < 2f)
                    {
                        stumps.Add(new ValueTuple<Destructible, float>(__instance, Time.time + 5f));
                        return;
                    }
                }
            }
        }

        private static readonly System.Collections.Generic.List<ValueTuple<Vector3, float>> felling
            = new System.Collections.Generic.List<ValueTuple<Vector3, float>>();

        private static readonly System.Collections.Generic.List<ValueTuple<Destructible, float>> stumps
            = new System.Collections.Generic.List<ValueTuple<Destructible, float>>();

        /// <summary>
        /// Reads Destructible's private m_firstFrame field.
        /// </summary>
        private static readonly AccessTools.FieldRef<Destructible, bool> firstFrame
            = AccessTools.FieldRefAccess<Destructible, bool>("m_firstFrame");

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Stumps
        {
            private static void Postfix(Player __instance)
            {
                // The loop runs backwards so RemoveAt leaves the unvisited indexes unchanged.
                if (__instance != Player.m_localPlayer || stumps.Count == 0) { return; }

                for (int i = stumps.Count - 1; i >= 0; i--)
                {
                    Destructible s = stumps[i].Item1;
                    float until = stumps[i].Item2;
                    // Dropped when destroyed, when its network view is invalid or when 5 seconds
                    // have passed.
                    if (s == null || s.m_nview == null || !s.m_nview.IsValid() || until < Time.time)
                    {
                        stumps.RemoveAt(i);
                        continue;
                    }
                    // Waits until the stump's first frame is over; the entry is removed first, so
                    // the hit is sent only once.
                    if (!firstFrame(s))
                    {
                        stumps.RemoveAt(i);

                        HitData hit = new HitData();
                        hit.m_point = s.transform.position;
                        hit.m_dir = Vector3.down;
                        // Tier 100 with 1,000,000 chop and pickaxe damage.
                        hit.m_toolTier = 100;
                        hit.m_damage.m_chop = 1000000f;
                        hit.m_damage.m_pickaxe = 1000000f;
                        hit.SetAttacker(__instance);

                        s.Damage(hit);
                    }
                }
            }
        }

        // ---- Stump breaker ---------------------------------------------------------------------

        // Only the local player's own axe sweep can break a stump outright.
        [HarmonyPatch(typeof(Destructible), "Damage")]
        private static class Stump_Break
        {
            private static void Prefix(Destructible __instance, HitData hit)
            {
                Player p = Player.m_localPlayer;
                if (p == null || hit == null || __instance == null) { return; }
                if (hit.GetAttacker() != p) { return; }
                if (!Has(Stat.StumpBreaker)) { return; }

                // The axe sweep: a secondary attack with an axe.
                if (!(p.m_currentAttackIsSecondary &&
                    p.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Axes)) { return; }

                if (!IsStump(__instance.gameObject)) { return; }

                // Raises chop damage to at least 1,000,000 and keeps any higher value.
                hit.m_damage.m_chop = Mathf.Max(hit.m_damage.m_chop, 1000000f);
                if (hit.m_toolTier < 100) { hit.m_toolTier = 100; }
            }
        }

        // ---- Timber luck -----------------------------------------------------------------------

        // Last in line, after every other modifier.
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class Player_TreeHit
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit)
            {
                // Only tree hits on the local player, and only with the stat.
                if (__instance != Player.m_localPlayer || hit == null || hit.m_hitType != HitData.HitType.Tree) { return; }
                if (!Has(Stat.TimberLuck)) { return; }

                // The raw hit is scaled by the local damage-taken rate before it is compared with health.
                float rate = Game.m_localDamgeTakenRate;
                float total = hit.GetTotalDamage() * rate;
                float hp = __instance.GetHealth();

                // Hits that would not kill are left alone, as are zero totals, which would
                // otherwise divide by zero.
                if (total <= 0f || total < hp) { return; }

                // Down to one health, never to zero: a log is not what finishes a cutter.
                hit.ApplyModifier(Mathf.Max(0f, hp - 1f) / total);
            }
        }
    }
}
