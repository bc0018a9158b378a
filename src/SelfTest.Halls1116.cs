/*
 * A Unity coroutine that runs four gameplay checks in a row against the live local player,
 * recording each result through Ac and ending with one summary line built from acBad and ErrStop.
 * It checks a height-band predicate, then compares shield wear from a plain and a leveled fuling,
 * then checks lost-entrance detection, and last launches a hall run and checks that a queued
 * creature spawns. God mode stays on except between the two shield pushes. The finally block
 * returns the player from altitude and cleans up the run even when the lobby never appears.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

namespace PassiveTree
{
    /// <summary>
    /// In-game gameplay self-test. Writes one line per case to the test log.
    /// </summary>
    public static partial class SelfTest
    {
        // One ram push from the creature, taken on the raised shield as a plain block; the wear is
        // given in blocks (the shield's durability drain per block), the shield starting full.
        private static float Iwi(Character ram, Player p, float bp, float max)
        {
            ItemDrop.ItemData shield = p.GetCurrentBlocker();
            if (shield == null) return 0f;
            shield.m_durability = max;
            p.m_blocking = true;
            p.m_blockTimer = 1f;
            ShieldOps.TestRamHit(p, ram, bp * 0.98f);
            p.m_blocking = false;
            float drain = shield.m_shared.m_useDurabilityDrain;
            return drain > 0f ? (max - shield.m_durability) / drain : max - shield.m_durability;
        }

        private static IEnumerator Halls1116Step(Player p)
        {
            // The counters are reset before any step, so the summary reports only this run.
            ErrStart(); acBad = 0; Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);

            // t2349: which heights count as the halls' band.
            HmPurgeMine(p);
            // pos is captured here as the origin for the entrance search and the return point used
            // by the finally block.
            p = Player.m_localPlayer; long pid = p.GetPlayerID(); Vector3 pos = p.transform.position;
            // The expected results are not monotonic in height: 5030 and 5200 are outside while
            // 4400 and 5450 are inside, so no single threshold passes.
            foreach (var (y, world) in new[] { (30f, false), (5030f, false), (5200f, false), (4400f, true), (4422f, true), (5450f, true) })
                Ac(PassiveTree.Encounters.HallMaps.HallMapRunDeath.InHallsBand(new Vector3(100f, y, 100f)) == world,
                    $"t2349: a login at y {y:0} is {(world ? "" : "not ")}the halls' to hold");

            // t2357: a leveled fuling's push must wear the shield no more than a plain one's.
            ItemDrop.ItemData shield = GiveRaw(p, "ShieldBronzeBuckler") ?? GiveRaw(p, "ShieldWood");
            // If neither item could be given, shield stays null and the check fails at the guard
            // below.
            if (shield != null) p.EquipItem(shield, true);
            yield return W(1f);
            Character ramGob = RcSpawn("Goblin", p.transform.position + p.transform.forward * 2f, -p.transform.forward);
            // The second fuling sits 1.5 m to the right so the two bodies don't overlap.
            Character ramTank = RcSpawn("Goblin", p.transform.position + p.transform.forward * 2f + p.transform.right * 1.5f, -p.transform.forward);
            yield return W(0.8f);
            if (shield == null || ramGob == null || ramTank == null)
                Ac(false, "t2357: no shield or fulings");
            else
            {
                foreach (Character f in new[] { ramGob, ramTank })
                {
                    // With the AI disabled, only the Iwi pushes below can wear the shield.
                    var ai = f.GetComponent<MonsterAI>(); if (ai != null) ai.enabled = false;
                }
                // Only ramTank is leveled, so ramGob serves as the plain baseline.
                CreatureLevels.Set(ramTank, 300, BiomeLevels.Of(Heightmap.Biome.Plains), false);
                EnemyDifficulty.Ensure(ramTank);

                // Block power and max durability are read once, so both pushes use the same
                // numbers.
                float bp = shield.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking)), max = shield.GetMaxDurability();
                p.SetGodMode(false);
                float plain = Iwi(ramGob, p, bp, max);
                // The wait lets the first push finish before the second one starts.
                yield return W(ArenaBumpsMax);
                float tank = Iwi(ramTank, p, bp, max);
                yield return W(ArenaBumpsMax);
                // For example, if plain is 1.00, tank passes up to 1.06, and never above 2.
                Ac(plain > 0f && tank <= plain * 1.05f + 0.01f && tank <= 2f,
                    $"t2357: a ram's push on a level-{CreatureLevels.Of(ramTank)} fuling wears the shield {tank:0.00}, on a plain one {plain:0.00} (the same, about one block)");
                p.m_blocking = false;
                p.SetGodMode(true);
            }
            if (ramGob != null) ZNetScene.instance.Destroy(ramGob.gameObject);
            if (ramTank != null) ZNetScene.instance.Destroy(ramTank.gameObject);
            Clear(p);

            // t2347: a recorded entrance with nothing standing there is found lost, one standing there is not.
            Vector2s gbZ0 = ZoneSystem.GetZone(pos);
            // The search widens over rings of radius 0 to 2 zones and keeps the first free zone it
            // finds, because the guard checks gbZ0 itself.
            for (int r = 0; r <= 2 && !PassiveTree.Encounters.Halls.HallsGate.TestZoneFree(gbZ0); r++)
                for (int dx = -r; dx <= r; dx++)
                    for (int dy = -r; dy <= r; dy++)
                    {
                        Vector2s z = new Vector2s(ZoneSystem.GetZone(pos).x + dx, ZoneSystem.GetZone(pos).y + dy);
                        if (!PassiveTree.Encounters.Halls.HallsGate.TestZoneFree(gbZ0) && PassiveTree.Encounters.Halls.HallsGate.TestZoneFree(z)) gbZ0 = z;
                    }
            Vector3 gbNear = pos + p.transform.forward * GbClear;
            // The loop makes up to 16 tries at 45-degree steps, the first eight at GbClear and the
            // rest at 45 m, until no gate lies within 30 m.
            for (int i = 0; PassiveTree.Encounters.Halls.HallsGate.TestGatesNear(gbNear, 30f) > 0 && i < 15; i++)
                gbNear = pos + Quaternion.Euler(0f, (i + 1) * 45f, 0f) * p.transform.forward * (i + 1 < 8 ? GbClear : 45f);
            Ac(PassiveTree.Encounters.Halls.HallsGate.TestLost(gbZ0, gbNear, out string gbLine), $"t2347: a recorded entrance with nothing standing there is found lost and waits to be put back beside its place ({gbLine})");
            // A gate now stands at gbNear, so the same record should no longer count as lost.
            PassiveTree.Encounters.Halls.HallsGate gbGate = PassiveTree.Encounters.Halls.HallsGate.SpawnAt(gbNear, 0f);
            yield return W(0.5f);

            Ac(!PassiveTree.Encounters.Halls.HallsGate.TestLost(gbZ0, gbNear), "t2347: one standing at its recorded spot (another site's id) is not lost");
            if (gbGate != null) ZNetScene.instance.Destroy(gbGate.gameObject);
            yield return W(0.5f);
            gbGate = null;

            try
            {
                PassiveTree.Encounters.HallMaps.HallMap hmMap = HmDeepMap(); hmTestMaps.Add(hmMap.Id);
                var hmLaunch = HmLaunch(hmMap, pid);
                Ac(hmLaunch.Item1, "a run launched: " + hmLaunch.Item2);
                PassiveTree.Encounters.HallMaps.HallMapRun hmRun = null;
                yield return HmEnterLobby(Player.m_localPlayer, hmMap, r => hmRun = r);
                Ac(hmRun != null, "the run's lobby is here");
                // Even on this yield break, the finally block below still runs.
                if (hmRun == null) yield break;
                yield return Until(() => hmRun.Plan != null, 60f);

                // t2313: a creature queued for a writer that never queued it must still come out on time.
                hmRun.nview.ClaimOwnership();
                hmRun.Z.Set("hm.status", 3);
                PassiveTree.Encounters.HallMaps.PlacedCell serCell = hmRun.Plan.Entry;
                Vector3 ser2 = hmRun.World(serCell.At + new Vector3(0f, 0.6f, 4f));
                int serBefore = hmRun.Mobs(serCell.Index).Count;
                hmRun.TestQueue("Skeleton", ser2, serCell.Index, 2f);
                // After the local copy is dropped, the creature must remain in the shared pending
                // count.
                hmRun.ForgetPendingCopy();
                Ac(hmRun.PendingAll == 1, $"t2313: the queued creature is in the record for a writer that never queued it ({hmRun.PendingAll} waiting)");
                // The wait is twice the 2 passed to TestQueue.
                yield return W(4f);
                int serAfter = hmRun.Mobs(serCell.Index).Count;
                // The check passes only if the cell gained exactly one creature and nothing is
                // left pending.
                Ac(serAfter == serBefore + 1 && hmRun.PendingAll == 0, $"t2313: it came out on time ({serBefore} -> {serAfter} in the cell, {hmRun.PendingAll} still waiting)");
            }
            finally
            {
                Player lp = Player.m_localPlayer;
                // A height above 3000 means the player is still up in the halls.
                if (lp != null && lp.transform.position.y > 3000f)
                    lp.TeleportTo(pos + Vector3.up, Quaternion.identity, true);
                HmCleanup();
                Clear(Player.m_localPlayer);
            }

            Line("  halls1116: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
