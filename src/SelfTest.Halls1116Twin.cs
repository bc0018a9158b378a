/*
 * Runs four checks in turn in one coroutine: which heights count as the halls' band, how much
 * shield durability a blocked push costs from a plain versus a high-level creature, whether a
 * recorded entrance with no gate standing there is lost, and whether a queued creature still
 * spawns after the run forgets its copy. acBad is reset to zero at the start and read at the end
 * to report problems. ShieldWear is the helper for the shield check, and the try/finally returns
 * the player and cleans up even when the last check stops early.
 */
using System.Collections;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // t2349 - a login inside the halls' band is theirs to hold.
        // t2357 - a push blocked from a high-level fuling wears the shield no more
        //   than the same push from a plain one.
        // t2347 - a recorded entrance with nothing standing there is found lost.
        // t2313 - a queued creature the run forgot before the save still comes out.
        private static IEnumerator Halls1116(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);

            HmPurgeMine(p);
            // The local player is read again after HmPurgeMine, so later steps use the current
            // instance rather than the one passed in.
            p = Player.m_localPlayer;
            long pid = p.GetPlayerID();
            // This spot is where the finally block returns the player, and the centre for the zone
            // and gate searches.
            Vector3 been = p.transform.position;

            // The cases expect 5030 and 5200 outside the band but 4400, 4422 and 5450 inside, so
            // the band is not one range covering 4400 to 5450.
            foreach ((float probe, bool halls) in new[] { (30f, false), (5030f, false), (5200f, false), (4400f, true), (4422f, true), (5450f, true) })
            {
                Ac(HallMapRunDeath.InHallsBand(new Vector3(100f, probe, 100f)) == halls,
                   $"t2349: a login at y {probe:0} is {(halls ? "" : "not ")}the halls' to hold");
            }

            // Falls back to the wooden shield, so shield is null only when neither item could be
            // given.
            ItemDrop.ItemData shield = GiveRaw(p, "ShieldBronzeBuckler") ?? GiveRaw(p, "ShieldWood");
            if (shield != null) p.EquipItem(shield);
            yield return W(1f);

            Character ra = RcSpawn("Goblin", p.transform.position + p.transform.forward * 2f, -p.transform.forward);
            Character rb = RcSpawn("Goblin", p.transform.position + p.transform.forward * 2f + p.transform.right * 1.5f, -p.transform.forward);
            yield return W(0.8f);
            if (shield == null || ra == null || rb == null)
            {
                Ac(false, "t2357: no shield or fulings");
            }
            else
            {
                foreach (Character c in new[] { ra, rb })
                {
                    MonsterAI ai = c.GetComponent<MonsterAI>();
                    if (ai != null) ai.enabled = false;
                }
                // Only rb is raised to level 300, so the two pushes differ in creature level
                // alone.
                CreatureLevels.Set(rb, 300, BiomeLevels.Of(Heightmap.Biome.Plains), false);
                EnemyDifficulty.Ensure(rb);

                // bp is computed once and used as each push's blunt damage, so both pushes match
                // the block power exactly.
                float bp = shield.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking));
                float max = shield.GetMaxDurability();
                p.SetGodMode(false);
                float eaten = ShieldWear(ra, ref p, ref shield, ref bp, ref max);
                yield return W(0.3f);
                float iron = ShieldWear(rb, ref p, ref shield, ref bp, ref max);
                yield return W(0.3f);

                // Passes when the plain push wears the shield at all and the high-level push wears
                // it at most 5% more plus 0.01, capped at 2. Example: eaten 1.00 allows iron up to
                // 1.06.
                Ac(eaten > 0f && iron <= eaten * 1.05f + 0.01f && iron <= 2f,
                   $"t2357: a ram's push on a level-{CreatureLevels.Of(rb)} fuling wears the shield {iron:0.00}, " +
                   $"on a plain one {eaten:0.00} (the same, about one block)");
                // ShieldWear leaves the player blocking, so the flag is cleared here.
                p.m_blocking = false;
                p.SetGodMode(true);
            }

            if (ra != null) ZNetScene.instance.Destroy(ra.gameObject);
            if (rb != null) ZNetScene.instance.Destroy(rb.gameObject);
            Clear(p);
            shield = null;
            ra = null;
            rb = null;

            // t2347 - a recorded entrance that is not where its world remembers it is
            // lost, and the test redirects itself when the zone is taken.
            Vector2s now = ZoneSystem.GetZone(been);
            // Step 0 tests only the player's own zone; steps 1 and 2 scan the 3x3 and 5x5 squares
            // around it and take a free zone. If none is free, now stays the taken zone.
            for (int step = 0; step <= 2 && !HallsGate.TestZoneFree(now); step++)
            {
                for (int dx = -step; dx <= step; dx++)
                    for (int dz = -step; dz <= step; dz++)
                    {
                        Vector2s z = new(ZoneSystem.GetZone(been).x + dx, ZoneSystem.GetZone(been).y + dz);
                        if (!HallsGate.TestZoneFree(now) && HallsGate.TestZoneFree(z)) now = z;
                    }
            }
            Vector3 at = been + p.transform.forward * 12f;
            // While a gate lies within 30 units, the spot turns in 45-degree steps: rings 0 to 7
            // at 12 units, rings 8 to 15 at 45. Example: ring 3 gives 135 degrees at 12 units.
            for (int ring = 0; ring < 16 && HallsGate.TestGatesNear(at, 30f) > 0; ring++)
                at = been + Quaternion.Euler(0, ring * 45f, 0) * p.transform.forward * (ring < 8 ? 12f : 45f);

            Ac(HallsGate.TestLost(now, at, out string why), $"t2347: a recorded entrance with nothing standing there is found lost and waits to be put back beside its place ({why})");
            HallsGate stood = HallsGate.SpawnAt(at, 0f);
            yield return W(0.5f);
            // The same zone and spot are checked again after a gate is spawned there and given
            // half a second.
            Ac(!HallsGate.TestLost(now, at),
               "t2347: one standing at its recorded spot (another site's id) is not lost");
            if (stood != null) ZNetScene.instance.Destroy(stood.gameObject);
            yield return W(0.5f);

            try
            {
                HallMapRun run = null;
                HallMap map = HmDeepMap();
                hmTestMaps.Add(map.Id);
                var launched = HmLaunch(map, pid);
                Ac(launched.Item1, "a run launched: " + launched.Item2);
                run = null;
                yield return HmEnterLobby(Player.m_localPlayer, map, r => run = r);
                Ac(run != null, "the run's lobby is here");
                if (run == null) yield break;
                yield return Until(() => run.Plan != null, 60f);

                // Ownership is claimed before writing to the run's record.
                run.nview.ClaimOwnership();
                run.Z.Set("hm.status", 3);
                PlacedCell entry = run.Plan.Entry;
                // The spawn spot is 0.6 up and 4 forward of the entry cell, converted by
                // run.World.
                Vector3 spot = run.World(entry.At + new Vector3(0f, 0.6f, 4f));
                int before = run.Mobs(entry.Index).Count;
                run.TestQueue("Skeleton", spot, entry.Index, 2f);
                run.ForgetPendingCopy();
                // The count must still be 1 after ForgetPendingCopy, so the record itself holds
                // the queued creature.
                Ac(run.PendingAll == 1, $"t2313: the queued creature is in the record for a writer that never queued it ({run.PendingAll} waiting)");
                yield return W(4f);

                int after = run.Mobs(entry.Index).Count;
                // Passes only if the entry cell gained exactly one creature and nothing is left
                // waiting.
                Ac(after == before + 1 && run.PendingAll == 0, $"t2313: it came out on time ({before} -> {after} in the cell, {run.PendingAll} still waiting)");
            }
            finally
            {
                Player back = Player.m_localPlayer;
                // A player still above 3000 is treated as inside the halls and is sent back one
                // unit above the saved spot.
                if (back != null && back.transform.position.y > 3000f)
                    back.TeleportTo(been + Vector3.up, Quaternion.identity, true);
                HmCleanup();
                Clear(Player.m_localPlayer);
            }
            Line($"  halls1116: {(acBad == 0 ? "OK" : acBad + " problem(s)")}; errors: {ErrStop()}");
        }

        /// <summary>The durability one blocked push of exactly the shield's block power from
        /// <paramref name="from"/> takes off the shield, which starts at full.</summary>
        private static float ShieldWear(Character from, ref Player p, ref ItemDrop.ItemData shield, ref float bp, ref float max)
        {
            // Durability is reset to the maximum so each call measures one push from full.
            shield.m_durability = max;
            p.m_blocking = true;
            // The block timer and a stamina top-up keep the block from failing for lack of
            // stamina.
            p.m_blockTimer = 1f;
            p.AddStamina(9999f);
            // The player turns to face the attacker so the hit arrives from the front.
            p.transform.rotation = Quaternion.LookRotation(from.transform.position - p.transform.position);
            var hit = new HitData { m_point = p.GetCenterPoint(), m_dir = p.transform.position - from.transform.position,
                m_hitType = HitData.HitType.EnemyHit, m_blockable = true, m_dodgeable = false, m_pushForce = 20f };
            hit.m_damage.m_blunt = bp;
            hit.SetAttacker(from);
            p.Damage(hit);
            // The loss is the starting maximum minus what remains; the ref parameters are not
            // reassigned here.
            return max - shield.m_durability;
        }
    }
}
