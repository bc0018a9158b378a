/*
 * Tests in sequence that a planted root's hit reaches a target with the expected damage, and
 * builds the hits and probes for the later checks. C1027Root spawns the root and a Greydwarf
 * target. It stamps the root's network data as a minion and patches Character.RPC_Damage with a
 * last-priority prefix. It then fires two marked blunt hits, the first with no mods and the second
 * with +100% minion damage, and sums what c1027Seen recorded each time. The static fields
 * c1027Target, c1027Seen and c1027Marker link the coroutine to that prefix, and the C1029 probes
 * share c1029 fields in the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // C1027 minion damage reaches a planted root: its hit carries the staff's power, and +100%
        // minion damage doubles it.
        private static IEnumerator C1027Root(Player p)
        {
            Clear(p);
            Rows();
            yield return W(0.3f);
            Vector3 fwd = p.transform.forward;
            Character root = RcSpawn("staff_greenroots_tentaroot", p.transform.position + fwd * 3f, -fwd);
            Character target = RcSpawn("Greydwarf", p.transform.position + fwd * 5f, fwd);
            // If either spawn failed, the test records a failure, removes whichever creature did
            // spawn and stops, so nothing is left behind.
            if (root == null || target == null)
            {
                C1027(false, "root or target not spawned");
                if (root != null) ZNetScene.instance.Destroy(root.gameObject);
                if (target != null) ZNetScene.instance.Destroy(target.gameObject);
                yield break;
            }
            // The huge health pool keeps the target alive through both 100-blunt hits, so the
            // second pass still has a victim.
            target.SetMaxHealth(100000);
            target.SetHealth(100000);
            Calm(new List<Character> { target });
            // Stamp the root the way a planting does, timed from now.
            if (root.gameObject.GetComponent<MinionLife>() == null) root.gameObject.AddComponent<MinionLife>();
            // These network values mark the root as a thrall born now and owned by this player,
            // which the active-minion check below then reads.
            var rz = root.m_nview.GetZDO();
            rz.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
            rz.Set("pt_minion_life", 120f);
            rz.Set("pt_minion_q", (int)MinionLife.Q.Starter);
            rz.Set("pt_minion_keeper", p.GetPlayerID());
            rz.Set("pt_tamer", p.GetPlayerID());

            var probe = new Harmony("pov.selftest.c1027root");
            // Priority.Last makes this prefix run after the other prefixes on RPC_Damage, so it
            // sees the hit as they left it.
            probe.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(C1027Rpc)) { priority = Priority.Last });
            var got = new float[2];
            try
            {
                // The finally block unpatches the probe and clears the shared fields even if the
                // coroutine is abandoned during a wait.
                yield return W(0.5f);
                C1027(CreatureTags.Minion(root) && MinionLife.IsActive(root),
                    $"the root is a minion {CreatureTags.Minion(root)} and an active thrall {MinionLife.IsActive(root)} " +
                    $"({CreatureTags.Say(root)})");
                for (int k = 0; k < 2; k++)
                {
                    // Pass 0 runs with no mods; pass 1 adds +100% minion damage.
                    Rows(k == 0 ? Array.Empty<Mod>() : new[] { new Mod(Stat.MinionDamagePct, 1, false) });
                    yield return W(0.4f);
                    c1027Target = target;
                    c1027Seen.Clear();
                    // Each pass uses a different marker, 1.2345 then 2.2345, carried in
                    // m_backstabBonus.
                    c1027Marker = 1.2345f + k;
                    var hit = new HitData { m_backstabBonus = c1027Marker, m_point = target.GetCenterPoint(), m_dir = fwd, m_hitType = HitData.HitType.EnemyHit };
                    hit.m_damage.m_blunt = 100;
                    hit.SetAttacker(root);
                    target.Damage(hit);
                    yield return W(0.3f);
                    // The pass total is the sum of every damage record seen for that hit.
                    float sum = 0f;
                    foreach (var d in c1027Seen) sum += d.GetTotalDamage();
                    got[k] = sum;
                }
            }
            finally
            {
                probe.UnpatchSelf();
                c1027Target = null;
                c1027Marker = 0f;
                Rows();
            }
            // With a difficulty factor of 1, the first hit must land at 100 ± 2, and the second
            // must fall within 0.1 of twice the first, so 100 then 200 passes.
            float factor = EnemyDifficulty.DamageFactor(root);
            C1027(got[0] > 0 && Mathf.Abs(got[0] - 100f * factor) <= 100f * factor * 0.02f,
                $"root hit carries its staff's power: {100f:0} -> {got[0]:0.##} (difficulty factor {factor:0.###})");
            C1027(got[0] > 0 && Mathf.Abs(got[1] / got[0] - 2f) < 0.1f,
                $"+100% minion damage doubles the root's hit: {got[0]:0.##} -> {got[1]:0.##}");
            ZNetScene.instance.Destroy(root.gameObject);
            ZNetScene.instance.Destroy(target.gameObject);
            yield return C1027Wild(p);
            yield return C1027Rot(p);
        }

        private static void C1027BleedReset(Player p)
        {
            Combat.CloseWound(p);
            // A null target sets a static field; the null-conditional skips the reset if the
            // private gauge field can't be found.
            var gauge = AccessTools.Field(typeof(BlightBlood), "gauge");
            gauge?.SetValue(null, 0f);
            BlightBlood.Extra = 0f;
        }
        /// <summary>
        /// This builds a dodgeable but unblockable hit carrying 1000 poison from the given
        /// attacker.
        /// </summary>
        private static HitData C1027BlightHit(Character from, Player p)
        {
            var hit = new HitData
            {
                m_point = p.GetCenterPoint(), m_dir = Vector3.forward,
                m_hitType = HitData.HitType.EnemyHit, m_dodgeable = true, m_blockable = false
            };
            hit.m_damage.m_poison = 1000f;
            hit.SetAttacker(from);
            return hit;
        }

        // A hit that lands AND carries a proc that can be dodged, blocked, healed or never fire.
        private static HitData C1027Loaded(Character from, Player p)
        {
            var hit = new HitData
            {
                m_point = p.GetCenterPoint(), m_dir = Vector3.forward, m_hitType = HitData.HitType.EnemyHit,
                m_dodgeable = true, m_blockable = true, m_pushForce = 60,
                m_staggerMultiplier = 1, m_statusEffectHash = SEMan.s_statusEffectWet
            };
            hit.m_damage.m_fire = 4;      // a burn proc
            hit.m_damage.m_poison = 1000; // a poison proc
            hit.m_damage.m_blunt = 6;     // a stagger proc
            hit.SetAttacker(from);
            return hit;
        }
        private static void C1027NoAi(Character c)
        {
            // Passing true to GetComponentsInChildren also disables AI components on inactive
            // children.
            foreach (var ai in c.GetComponentsInChildren<BaseAI>(true)) ai.enabled = false;
        }
        private static bool C1027Wall(HitData hit)
        {
            // This returns false only for a hit whose m_backstabBonus matches the current non-zero
            // wall mark, and true for null, unmarked or other hits.
            return hit == null || c1027WallMark == 0f ||
                !Mathf.Approximately(hit.m_backstabBonus, c1027WallMark);
        }
        private static HitData C1027Plain(Player p, Character from, float slash, float mark = 0f)
        {
            var hit = new HitData
            {
                m_point = p.GetCenterPoint(), m_dir = p.transform.forward, m_hitType = HitData.HitType.EnemyHit,
                m_dodgeable = true, m_blockable = true
            };
            // Never 0: 0 means no wall mark.
            hit.m_backstabBonus = mark == 0f ? 1f : mark;
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(from);
            return hit;
        }

        private static void C1029(bool ok, string text)
        {
            // Each failed check adds to c1029Bad; passing checks only print an OK line.
            if (!ok) c1029Bad++;
            Line("  " + (ok ? "OK   " : "FAIL ") + text);
        }

        // Counts the hits and damage that one creature receives, matched by reference.
        private static void C1029VictimProbe(Character __instance, HitData hit)
        {
            // The test compares by reference, so only hits on the one stored creature are counted.
            if (__instance != null && __instance == c1029Victim && hit != null)
            {
                c1029VictimHits++;
                c1029VictimDamage += hit.GetTotalDamage();
            }
        }

        // Sums the damage that one game object receives.
        private static void C1029ThingProbe(Component __instance, HitData hit)
        {
            // The test matches the component's game object, so any component on c1029Thing that
            // receives the hit adds to the total.
            if (hit != null && __instance != null && __instance.gameObject == c1029Thing)
                c1029ThingDamage += hit.GetTotalDamage();
        }
    }
}
