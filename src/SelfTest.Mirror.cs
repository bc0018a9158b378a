/*
 * Runs two in-game checks as coroutines. The first drives a second connected client, B, by
 * commands sent through HmNetCmd ("goto", "gcross", "mstate", "die", "done"). Each reply is stored
 * in sB and read back field by field with GreatNetInt and MirrorNetFloat. Each step waits with W
 * or Until before reading state, so both sides have time to catch up. The second check rolls the
 * boss uniques thousands of times under fixed event ids and weighs the counts against the loot
 * table's chance. Both bracket their work with ErrStart and ErrStop and end on a single OK or FAIL
 * line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Encounters.Mirror;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    // Engarde in the Looking-Glass (mirrornet1210) - the net test, with a client B answering over the test protocol:
    //  - A places an altar's Looking-Glass and steps through; B steps through too ("gcross") and reports its screen
    //    ("mstate").
    //  - While the Reflection stands, the glass is folded for both and B sees it.
    //  - The forced hunt: B sees its fog and its spike, and the fog veils B's sight.
    //  - "die": B falls in the hunt and is cast out alive, not barred, seeing nothing of the far side; A stays inside
    //    with the fog.
    //  - Outside, the Reflection is no enemy of B; set on B, it turns away.
    //  - The Reflection falls: the glass unfolds for both.
    // Cleanup: A leaves the room and the spawned encounter goes; B gets "done".
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs on A, the host side. Every early exit still passes through the finally
        /// below, so the room is left and the encounter destroyed whatever way the step ends.
        /// </summary>
        private static IEnumerator MirrorBossNet1210Step(Player p)
        {
            ErrStart();
            // acBad is zeroed here so the closing line counts only this step's failed checks.
            acBad = 0;
            HmNetRegister();
            // Zeroed after registering, so only a peer heard from during this step counts as B.
            hmNetPeer = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            MirrorEncounter rec = null;
            // The scene is taken once and reused in the finally to destroy what A claims.
            ZNetScene sceneB = ZNetScene.instance;
            string sB = "";
            try
            {
                // Polls every half second for up to 180 seconds, until a peer is known and was
                // heard from within the last 5 seconds.
                for (float wait = 0f; wait < 180f && (hmNetPeer == 0 || Time.time - hmNetHeard > 5f); wait += 0.5f) yield return W(0.5f);
                Ac(hmNetPeer != 0, $"client B answers: {hmNetName} player {hmNetPid}");
                if (hmNetPeer == 0) { goto end1210; }
                // After the wait, p is the current local player.
                p = Player.m_localPlayer;
                // Encounters left near A's spot are cleaned up before placing the new one.
                foreach (var exclaveE in MirrorEncounter.All.ToArray())
                    if (exclaveE != null && Utils.DistanceXZ(exclaveE.transform.position, p.transform.position) <= 120f)
                    {
                        var zn = exclaveE.GetComponent<ZNetView>();
                        if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); sceneB.Destroy(exclaveE.gameObject); }
                    }
                yield return W(1f);
                // An altar's glass, placed as a boss site would place it.
                Vector3 fw = Fw(p);
                // The glass stands 8 metres ahead of A, on the ground height where the zone
                // reports one, otherwise at A's height.
                Vector3 gSpot = p.transform.position + fw * 8f;
                if (ZoneSystem.instance.GetGroundHeight(gSpot, out float gh)) gSpot.y = gh;
                // Worked example: with fw (0,0,1), gRight is (1,0,0); for gSpot (10,0,10), B's
                // spot is (12.5,0,5), five metres back toward A and 2.5 to the side.
                Vector3 gRight = Vector3.Cross(Vector3.up, fw);
                // The yaw of -fw turns the glass to face A.
                rec = MirrorEncounter.SpawnBossMirror(gSpot, Quaternion.LookRotation(-fw).eulerAngles.y, 30, 0);
                Ac(rec != null, "an altar's Looking-Glass stands");
                if (rec == null) { goto end1210; }
                // B is sent five metres in front of the glass, a little aside.
                Vector3 aSpot = gSpot - fw * 5f + gRight * 2.5f;
                // B's height comes from A's, raised by ArenaBumpsMax, not from the ground under
                // aSpot.
                aSpot.y = p.transform.position.y + ArenaBumpsMax;
                // Invariant culture writes a dot as the decimal point on any locale, so the
                // coordinates read the same on B.
                yield return HmNetCmd(string.Format(CultureInfo.InvariantCulture, "goto {0:0.00} {1:0.00} {2:0.00}", aSpot.x, aSpot.y, aSpot.z), r => sB = r, 90f);
                yield return W(2.5f);
                // Through the glass, from A's side ...
                var passage = rec.OwnGlass != null ? rec.OwnGlass.GetComponent<MirrorPassage>() : null;
                var floatA = rec.OwnGlass != null ? rec.OwnGlass.GetComponent<MirrorFloat>() : null;
                // A is moved two metres in front of the glass and transforms are synced before
                // Cross runs. With no passage nothing crosses, and the wait below ends after 8
                // seconds with the check failing.
                if (passage != null) { Move(p, gSpot - fw * 2f); Physics.SyncTransforms(); yield return W(0.5f); passage.Cross(p); }
                yield return Until(() => MirrorRoom.Active != null, 8f);
                Ac(MirrorRoom.Active != null, "A: stepped through to the far side");
                if (MirrorRoom.Active == null) { goto end1210; }
                // ... and B after it.
                yield return HmNetCmd("gcross", r => sB = r);
                yield return HmNetCmd("mstate", r => sB = r);
                // B must report itself both in the room and on the far side.
                Ac(GreatNetInt(sB, "room") == 1 && GreatNetInt(sB, "far") == 1, $"B: stepped through too: {sB}");
                yield return Until(() => GreatNetInt(sB, "hazesseen") + GreatNetInt(sB, "spikesseen") == 0, 6f);
                // The Reflection comes on the far side.
                Character sham = null;
                // The lambda stores the first living character the boss test accepts, so sham is
                // set once the wait ends.
                yield return Until(() => { sham = Character.GetAllCharacters().FirstOrDefault(c => c != null && !c.IsDead() && MirrorBoss.Is(c)); return sham != null; }, 25f);
                Ac(sham != null, "the Reflection comes");
                if (sham == null) { goto end1210; }
                yield return W(2f);
                yield return HmNetCmd("mstate", r => sB = r);
                // Below 0.1 on both sides counts as folded. The log shows -1 for A when the glass
                // has no MirrorFloat.
                Ac(floatA != null && floatA.Size < 0.1f && MirrorNetFloat(sB, "size") >= 0f && MirrorNetFloat(sB, "size") < 0.1f && GreatNetInt(sB, "bossshown") == 1,
                    $"the glass is folded for both while it stands (A {(floatA != null ? floatA.Size : -1f):0.00}, B {MirrorNetFloat(sB, "size"):0.00}), B sees it");
                // The hunt is forced.
                var mind = sham.GetComponent<MirrorBossMind>();
                // The mind is set to Manual before the hunt is forced. With no mind, neither
                // happens and the hunt check fails.
                if (mind != null) mind.Manual = true;
                if (mind != null) mind.Force("hunt");
                yield return W(3f);
                yield return HmNetCmd("mstate", r => sB = r);
                Ac(GreatNetInt(sB, "hazesseen") >= 1 && GreatNetInt(sB, "spikesseen") >= 1 && MirrorNetFloat(sB, "veil") > 0f,
                    "B inside: sees the hunt's fog and its spike, the fog veils B's sight: " + sB);
                // B falls in the hunt.
                var bPlayer = Player.GetAllPlayers().FirstOrDefault(pl => pl != null && pl != p && !pl.IsDead() && pl.transform != null && 
                    Utils.DistanceXZ(pl.transform.position, rec.transform.position) <= MirrorHaze.HintRange);
                // The fall gets a longer wait of 120. B's screen is read 1.5 seconds later.
                yield return HmNetCmd("die", r => sB = r, 120f);
                yield return W(1.5f);
                yield return HmNetCmd("mstate", r => sB = r);
                // Re-reads B up to six more times, a second apart, while B still reports the boss
                // shown, logging each reply.
                for (int i = 0; i < 6 && GreatNetInt(sB, "bossshown") != 0; i++)
                {
                    Line("    B after the fall: " + sB);
                    yield return W(1f);
                    yield return HmNetCmd("mstate", r => sB = r);
                }
                // dead and barred both at 0 mean B was cast out alive and may return.
                Ac(GreatNetInt(sB, "room") == 0 && GreatNetInt(sB, "far") == 0 && GreatNetInt(sB, "dead") == 0 && GreatNetInt(sB, "barred") == 0,
                    "B: fallen in the hunt - cast out alive, not barred: " + sB);
                Ac(MirrorNetFloat(sB, "veil") == 0 && MirrorNetFloat(sB, "hold") == 0, "B: nothing of the far side on B's screen (no veil, no hold)");
                Ac(GreatNetInt(sB, "hazes") >= 1 && GreatNetInt(sB, "hazesseen") == 0 && GreatNetInt(sB, "spikes") >= 1 && GreatNetInt(sB, "spikesseen") == 0
                    && GreatNetInt(sB, "bossshown") == 0, "B: the fog and the spike A still fights in stand, but are not seen in B's world, nor the Reflection");
                // A stays inside with the fog still fighting over it.
                Ac(MirrorRoom.Flipped && MirrorHaze.All.Any(h => h != null && h.Seen) && rec.InsideCount == 1,
                    $"A: still inside with the fog ({rec.InsideCount} inside)");
                // Outside, the Reflection is no enemy of B; set on B, it turns away.
                var aMind = sham != null ? sham.GetComponent<MonsterAI>() : null;
                // IsEnemy must split by side: false for B outside, true for A inside.
                Ac(bPlayer != null && sham != null && !BaseAI.IsEnemy(sham, bPlayer) && BaseAI.IsEnemy(sham, p),
                    "the Reflection is no enemy of B outside, still of A inside");
                // The target is forced onto B, then ArenaFlat seconds pass for the AI to drop it.
                if (aMind != null && bPlayer != null) { aMind.m_targetCreature = bPlayer; aMind.m_targetStatic = null; }
                yield return W(ArenaFlat);
                Ac(aMind != null && aMind.m_targetCreature != bPlayer, $"set on B outside, it turns away (target {(aMind != null && aMind.m_targetCreature != null ? aMind.m_targetCreature.name : AgNone)})");
                // B steps back through the glass.
                yield return HmNetCmd("gcross", r => sB = r);
                yield return W(1.5f);
                yield return HmNetCmd("mstate", r => sB = r);
                // The bound here is 0.2, looser than the 0.1 used before.
                Ac(GreatNetInt(sB, "room") == 1 && MirrorNetFloat(sB, "size") < 0.2f && GreatNetInt(sB, "bossshown") == 1,
                    "B: back in, the glass folds for B again and B sees the Reflection: " + sB);
                // The hunt falls: the fog goes, the Reflection is slain, the glass must unfold.
                foreach (var h in MirrorHaze.All.ToArray()) if (h != null)
                {
                    var zn = h.GetComponent<ZNetView>();
                    // Each haze is claimed and destroyed to end the hunt before the boss is slain.
                    if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); sceneB.Destroy(h.gameObject); }
                }
                sham = Character.GetAllCharacters().FirstOrDefault(c => c != null && !c.IsDead() && MirrorBoss.Is(c));
                // The boss is looked up again by the same test and slain with A as the killer.
                if (sham != null) Slay(sham, p);
                // Up to 15 seconds for the room to unflip, every haze to go and A to stay inside.
                yield return Until(() => !MirrorRoom.Flipped && MirrorHaze.All.Count == 0 && MirrorRoom.Active != null && MirrorEncounter.Of(MirrorRoom.Active.Glass)?.InsideCount >= 1, 15f);
                yield return Until(() => rec.Cleared, 5f);
                yield return W(1f);
                yield return HmNetCmd("mstate", r => sB = r);
                // Whole on A and a size above 0.95 on B count as unfolded.
                Ac(rec.Cleared && floatA != null && floatA.Whole && MirrorNetFloat(sB, "size") > 0.95f && GreatNetInt(sB, "cleared") == 1,
                    $"the Reflection falls: the glass unfolds for both (A {(floatA != null ? floatA.Size : -1f):0.00}, B {MirrorNetFloat(sB, "size"):0.00})");
                // B crosses once more before A leaves. The result of Leave is logged.
                yield return HmNetCmd("gcross", r => sB = r);
                Line("  leaving: " + MirrorRoom.Leave());
                yield return W(1f);
            }
            finally
            {
                // Runs on both early and normal exits. The encounter is claimed before it is
                // destroyed, as above.
                if (MirrorRoom.Active != null) MirrorRoom.Leave();
                if (rec != null)
                {
                    var zn = rec.GetComponent<ZNetView>();
                    if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); sceneB.Destroy(rec.gameObject); }
                }
                Clear(p);
            }
            // "done" is sent only when a peer was found.
            end1210:
            if (hmNetPeer != 0) yield return HmNetCmd("done", s => { }, 10f);
            // OK only when acBad stayed at zero through the step.
            Line("  mirrornet1210: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
            yield break;
        }

        // Uniques (mirrorbossuniques1205) - the Looking-Glass uniques: each rolled through the boss roll, then the
        // count a level-200 boss drops against the table's chance, and the rings alone for a boss of level 50.
        private static IEnumerator MirrorBossUniques1205Step(Player p)
        {
            ErrStart();
            int bad1205 = 0;
            string[] ids1205 = { "PT_Unique_MirrorWraps", "PT_Unique_MirrorTrinket", "PT_Unique_MirrorSword", "PT_Unique_MirrorShield", "PT_Unique_MirrorRing" };
            // Each failed check is passed to Ac and also counted in bad1205, which the closing
            // line reports.
            Action<bool, string> check1205 = (ok, msg) => { Ac(ok, msg); if (!ok) bad1205++; };
            // The seed rises per id, so the wraps roll with 1205 and the ring with 1209.
            int seed1205 = 1205;
            foreach (string id1205 in ids1205)
            {
                Line(" " + id1205);
                MirrorBossRoll(id1205, seed1205++, check1205);
                // One frame passes between ids.
                yield return null;
            }
            var rolled = new List<ItemDrop.ItemData>();
            const int N1205 = 2000;
            int hits1205 = 0;
            for (int i = 0; i < N1205; i++)
            {
                rolled.Clear();
                // Each kill gets its own event id, so the 2000 rolls are distinct yet repeat run
                // to run.
                MirrorShard.BossUniques(new LootDrops.Context { Source = "boss", EventId = "kill:mirrorboss:all:" + i, Level = 200, Creature = "Eikthyr", Quantity = 1f }, rolled, true);
                // A drop with no prefab counts as an empty name and never matches an id.
                hits1205 += rolled.Count(d => ids1205.Contains(d.m_dropPrefab != null ? d.m_dropPrefab.name : ""));
            }
            var table1205 = LootCatalog.Tables.Find(t => t.Events.Contains(MirrorShard.BossEvent));
            // Expected uniques per boss. For example, chance 0.05 with 2 attempts gives 0.1, about
            // 200 in 2000 kills.
            float perBoss1205 = table1205 != null ? table1205.Chance * table1205.Attempts : 0f;
            // The floor scales the expectation by LumShare. The ceiling uses at least one per
            // boss: with perBoss 0.1 it is 2000 × 1 × 1.1 = 2200.
            check1205(hits1205 > N1205 * perBoss1205 * LumShare && hits1205 <= N1205 * Mathf.Max(1f, perBoss1205) * 1.1f,
                string.Format("a boss of level 200 inside (Eikthyr): {0} Looking-Glass uniques in {1} (the table's {2:0.##} a boss)", hits1205, N1205, perBoss1205));
            // A boss of level 50 drops the ring alone, at its own share of the table.
            int rings1205 = 0, others1205 = 0;
            for (int i = 0; i < N1205; i++)
            {
                rolled.Clear();
                // Same roll at level 50, under its own event ids.
                MirrorShard.BossUniques(new LootDrops.Context { Source = "boss", EventId = "kill:mirrorboss:ring:" + i, Level = 50, Creature = "Eikthyr", Quantity = 1f }, rolled, true);
                foreach (var d1205 in rolled)
                {
                    string name1205 = d1205.m_dropPrefab != null ? d1205.m_dropPrefab.name : "";
                    // Any other of the five uniques at this level counts against the check.
                    if (name1205 == "PT_Unique_MirrorRing") rings1205++;
                    else if (ids1205.Contains(name1205)) others1205++;
                }
            }
            // The table's chance times the ring's share of the weights. For example, chance 0.05
            // with ring weight 1 of 5 gives 0.01.
            float missRingChance = table1205 != null ? table1205.Chance * table1205.Entries.Find(e => e.Id == "PT_Unique_MirrorRing").Weight / table1205.Entries.Sum(e => e.Weight) : 0f;
            // With 0.01, 2000 kills expect 20 rings, and the bound is 20 × 1.6 + 3 = 35. No other
            // unique may drop.
            check1205(others1205 == 0 && rings1205 < N1205 * missRingChance * 1.6f + 3f, $"a boss of level 50 inside: rings {rings1205} in {N1205} (its own {missRingChance * 100:0.##}%, not the whole table's), others {others1205}");
            yield return null;
            Line($"  mirrorbossuniques1205: {(bad1205 == 0 ? "OK" : bad1205 + " FAIL(s)")}; errors: {ErrStop()}");
        }
    }
}
