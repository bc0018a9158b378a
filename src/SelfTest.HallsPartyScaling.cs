/*
 * Checks the Halls party scaling in three passes. It first tests the HallsParty formulas, then
 * checks that every creature prefab the encounters can roll sits on a stage of the difficulty
 * ladder. It then enters a live run and spawns a creature and a floor boss at faked party sizes of
 * one, two and four to compare their max health, and finally moves the difficulty preset and the
 * world's enemy damage rate to see creature health and hazard hits follow. The settings it borrows
 * are captured before the try and put back in the finally. Two helpers drop a loose test item and
 * count loose items, by live objects or by network ZDOs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Drives mod features end to end: takes the local player to a test
    /// arena, triggers one feature, waits, asserts the outcome, then undoes
    /// it. Results come back through the console and the log.
    /// </summary>
    public static partial class SelfTest
    {
        #region Halls party waves and the creatures a trial throws at it

        /// <summary>
        /// The Halls scale waves, creature health and elites to the party
        /// size; every encounter creature sits on a stage of the ladder; and
        /// the difficulty preset and the world's combat modifier reach halls
        /// creatures and hazards. Everything borrowed is put back afterwards.
        /// </summary>
        static IEnumerator HallsPartyStep(Player p)
        {
            // Error capture opened here is closed by ErrStop in the finally, and acBad is zeroed
            // so the closing summary counts only this step's failed checks.
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HPurgeMine(p);
            HTests(true);

            // Values the step changes are read before the try so the finally can restore them; a
            // missing preset setting falls back to 2 and a missing scale to 1.
            int chosen = DifficultyPreset.Chosen != null ? DifficultyPreset.Chosen.Value : 2;
            float ls = EnemyDifficulty.LadderScale?.Value ?? 1f;
            float hs = EnemyDifficulty.HealthScale?.Value ?? 1f;
            float ds = EnemyDifficulty.DamageScale?.Value ?? 1f;
            // The forced player count sits in a private field, read through Harmony's Traverse,
            // because the step later forces 4 and must put back what was there.
            int force = Game.instance != null
                ? Traverse.Create(Game.instance).Field("m_forcePlayers").GetValue<int>() : 0;
            HallsRun run = null;
            // Guards the preset restore in the finally, so the preset and scales are rewritten
            // only once the step has actually started changing them.
            bool presetMoved = false;

            try
            {
                int[] sizes = { 1, 2, 4 };

                // The party knobs as they stand.
                float kCount = HallsDefs.K("halls.party.count");
                float kHp = HallsDefs.K("halls.party.hp");
                float kBoss = HallsDefs.K("halls.party.boss-hp");
                // Rounded and held at 1 or more, so a cap knob of 0 or 0.4 still gives a cap of 1.
                int cap = Mathf.Max(1, Mathf.RoundToInt(HallsDefs.K("halls.party.cap")));
                Line($"  knobs: count {kCount}, cap {cap}, hp {kHp}, boss hp {kBoss}, elite per {HallsDefs.K("halls.party.elite-per")}");

                // A wave of four for every group size.
                foreach (int n in sizes)
                {
                    // Fixed expectations for a wave of 4 at fraction 0.5: 1 member gives 4, 2 give
                    // 6, 4 give 10, the same as 4 × (1 + 0.5 × (n − 1)).
                    int want = n == 1 ? 4 : n == 2 ? 6 : 10;
                    Ac(HallsParty.Count(4, n, 0.5f) == want,
                        $"count: a wave of 4 for {n} member(s) = {HallsParty.Count(4, n, 0.5f)} (want {want})");
                    float h = HallsParty.Hp(n, false), b = HallsParty.Hp(n, true);
                    // Both multipliers must equal 1 + knob × (n − 1); with an hp knob of 0.5 and
                    // four members that is 1 + 0.5 × 3 = 2.5.
                    Ac(Mathf.Abs(h - (1f + kHp * (n - 1))) < 0.0001f && Mathf.Abs(b - (1f + kBoss * (n - 1))) < 0.0001f,
                        $"health for {n}: creatures ×{h:0.00}, floor boss ×{b:0.00}");
                }
                Ac(HallsParty.Elites(1, 2f) == 0 && HallsParty.Elites(2, 2f) == 0
                  && HallsParty.Elites(3, 2f) == 1 && HallsParty.Elites(5, 2f) == 2,
                    "elites: +1 per 2 extra members (1→0, 2→0, 3→1, 5→2)");
                // With cap 24 and 20 alive only 4 of 10 fit; at 30 alive, past the cap, one is
                // still let through; with nobody alive 3 stays 3.
                Ac(HallsParty.Fit(10, 20, 24) == 4 && HallsParty.Fit(10, 30, 24) == 1
                  && HallsParty.Fit(3, 0, 24) == 3,
                    "cap: 10 wanted with 20 alive → 4, past the cap → 1, under it untouched");

                // The ship waves and guardian counts.
                int e = HallsParty.ShipWave(4, 1), f = HallsParty.ShipWave(4, 2), g = HallsParty.ShipWave(6, 4);
                // Expected: 4 alone, 6 with two players, and 6 with four players reaching 12.
                Ac(e == 4 && f == 6 && g == 12, $"ship waves: 4 alone {e}, with 2 {f}, 6 with 4 {g} (cap 12)");
                Ac(HallsParty.ShipGuardians(1) == 0 && HallsParty.ShipGuardians(3) == 1,
                    "ship: +1 guardian per 2 extra players");

                // The creatures the encounters throw: every prefab the rolls
                // can draw, each on a stage of its own.
                HashSet<string> made = new HashSet<string>();
                // Names go into a set, so a prefab drawn by several themes, floors or rolls is
                // classified once.
                foreach (Theme t in Enum.GetValues(typeof(Theme)))
                {
                    foreach (string q in HallsDefs.Roster(t)) made.Add(q);
                    made.Add(HallsDefs.Elite(t));
                    made.Add(HallsDefs.Guardian(t));
                }
                for (int fl = 1; fl <= 5; fl++)
                {
                    foreach (string q in HallsDefs.RosterOfFloor(fl)) made.Add(q);
                    made.Add(HallsDefs.EliteOfFloor(fl));
                    string fp = HallsBosses.Prefab(fl);
                    if (fp != null) made.Add(fp);
                }
                // The roster method is reached by reflection; after Invoke the fourth argument's
                // value is read back from args[3], the way reflection returns ref and out results.
                // If the method is not found, the ship rosters are silently left out.
                MethodInfo method = AccessTools.Method(typeof(BurialShip), "Roster");
                foreach (int level in new[] { 1, 50, 200 })
                    for (int variant = 1; variant <= 3; variant++)
                    {
                        object[] args = { level, variant, 3, null };
                        if (method != null && method.Invoke(null, args) is string[] r)
                        {
                            foreach (string q in r) made.Add(q);
                            if (args[3] is string eq) made.Add(eq);
                        }
                    }
                // Ensure can return null, in which case that rank adds nothing.
                foreach (RunicKin.Rank k in new[] { RunicKin.Rank.Common, RunicKin.Rank.Brute, RunicKin.Rank.Shaman })
                {
                    GameObject prefab = RunicKin.Ensure(k);
                    if (prefab != null) made.Add(prefab.name);
                }
                for (int k = 0; k < 6; k++)
                {
                    // Six calls alternate the slot: even k asks for Common, odd k for Special.
                    GameObject prefab = BlightMist.MistKin(k % 2 == 0 ? RunicBiomeKin.Slot.Common : RunicBiomeKin.Slot.Special, 1f);
                    if (prefab != null) made.Add(prefab.name);
                }
                List<string> unclassified = new List<string>();
                foreach (string q in made)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(q);
                    // When the prefab exists, its species name from RunicBiomeKin.Species is
                    // classified, otherwise the raw name; each name landing on Stage.None is
                    // listed in the failure message.
                    if (EnemyDifficulty.Classify(prefab != null ? RunicBiomeKin.Species(prefab) : q) == EnemyDifficulty.Stage.None) unclassified.Add(q);
                }
                Ac(unclassified.Count == 0, $"{made.Count} encounter creatures, each on a stage of the ladder"
                        + (unclassified.Count > 0 ? "; none for: " + string.Join(AgComma, unclassified) : ""));

                // The floor bosses: each on its donor's stage.
                for (int fl = 1; fl <= 5; fl++)
                {
                    string pfb = HallsBosses.Prefab(fl);
                    // A missing boss prefab is a failure for that floor only; the loop goes on to
                    // check the others.
                    if (pfb == null) { Ac(false, $"floor boss {fl} missing"); continue; }
                    string donor = EnemyDifficulty.DonorOf(pfb);
                    // A boss passes only with a donor different from itself, the same stage as
                    // that donor, and a stage other than None.
                    Ac(donor != pfb && EnemyDifficulty.Classify(pfb) == EnemyDifficulty.Classify(donor) && EnemyDifficulty.Classify(pfb) != EnemyDifficulty.Stage.None,
                        $"floor boss {fl} {pfb}: donor {donor}, stage {EnemyDifficulty.Classify(pfb)}");
                }

                // The live end: the same trial at one, two and four members.
                HallsGate gate = HGate(p, 80);
                yield return W(1f);
                yield return HEnter(Player.m_localPlayer, gate, false);
                // The player reference is re-read from Player.m_localPlayer after each transition
                // instead of reusing the earlier one.
                p = Player.m_localPlayer;
                run = HallsRun.Mine;
                if (run == null) { Ac(false, "no run"); yield break; }
                run.TestStage(HRoute(1, Trial.Gatekeeper), 0, p.GetPlayerID(), p.GetPlayerName());
                yield return HIntoRoom(run, 25f);
                p = Player.m_localPlayer;
                // Leaving with yield break inside the try still runs the finally, so an early exit
                // restores every borrowed setting.
                if (run.Phase != 1 || !run.InRoom(p.transform.position))
                { Ac(false, "not in the room: " + run.Diagnose()); yield break; }
                Ac(run.PartyHere() == 1, $"the party in the room counted from the roster: {run.PartyHere()} (one tester)");

                // The halls' own stage, and the game's co-op count inside and
                // just below the slot.
                EnemyDifficulty.Stage stage = EnemyDifficulty.StageAt(p.transform.position);
                // The expected stage comes from the biome of the run's level, not from the
                // overworld biome under the slot, which the message prints for contrast.
                EnemyDifficulty.Stage expected = EnemyDifficulty.FromBiome(BiomeLevels.BiomeAt(run.Level));
                Ac(stage == expected, $"the halls' own stage at level {run.Level}: {stage} (want {expected}; the overworld under the slot: {EnemyDifficulty.FromBiome(WorldGenerator.instance.GetBiome(p.transform.position))})");
                // With a forced count of 4, a point inside the slot must still report 1 and an
                // enemy damage scale of 1, while a point at height 40 must report 4; the saved
                // count is put back at once.
                Game.instance.SetForcePlayerDifficulty(4);
                Vector3 above = new Vector3(p.transform.position.x, 40f, p.transform.position.z);
                Ac(Game.instance.GetPlayerDifficulty(p.transform.position) == 1
                  && Mathf.Approximately(Game.instance.GetDifficultyDamageScaleEnemy(p.transform.position), 1f)
                  && Game.instance.GetPlayerDifficulty(above) == 4,
                   $"the game's co-op count: inside {Game.instance.GetPlayerDifficulty(p.transform.position)} (forced 4), right below the slot {Game.instance.GetPlayerDifficulty(above)}");
                Game.instance.SetForcePlayerDifficulty(force);

                // The wave itself.
                yield return Until(() => run.Mobs(-1, -1).Count > 0, 6f);
                yield return W(1f);
                Dictionary<int, float> hp = new Dictionary<int, float>();
                Dictionary<int, float> bossHp = new Dictionary<int, float>();
                List<Character> made2 = new List<Character>();

                // A creature spot and a boss spot, offset per pass.
                Vector3 spot = run.World(HallsRun.RoomAt, new Vector3(-5f, 0.2f, 18f));
                Vector3 bspot = run.World(HallsRun.RoomAt, new Vector3(5f, 0.2f, 24f));
                foreach (int n in sizes)
                {
                    HallsParty.Fake = n;
                    int alive = run.Mobs(-1, -1).Count;
                    // The expectation uses the live alive count, which grows as the creatures from
                    // earlier passes stay in the room.
                    int want2 = HallsParty.Fit(HallsParty.Count(4, n, kCount), alive, cap);
                    Ac(run.PartyScaled(4) == want2,
                        $"{n} member(s): a trial's wave of 4 → {run.PartyScaled(4)} (want {want2}, {alive} alive); extra elites {run.PartyElites()}");
                    // Spawns are shifted by n metres for the creature and 3n for the boss, so the
                    // three passes do not land on each other.
                    Character mob = run.SpawnMob("Draugr", spot + Vector3.right * n, 0, 90 + n, true, false);
                    Character boss = run.SpawnMob(run.GuardianHere(), bspot + Vector3.right * n * 3f, 5, 90 + n, false, true);
                    yield return W(0.5f);
                    if (mob != null)
                    {
                        // Every pass sets the creature to level 2 before reading its health, so
                        // the three readings differ only by party size.
                        mob.SetLevel(2);
                        yield return W(0.3f);
                        made2.Add(mob);
                        hp[n] = mob.GetMaxHealth();
                        Line($"    {n} member(s): {Utils.GetPrefabName(mob.gameObject)} ★{mob.GetLevel() - 1} max health {hp[n]:0}");
                    }
                    if (boss != null)
                    {
                        int stars = BossStars.Of(boss);
                        float bp = BossStars.Health != null ? BossStars.Health.Value : ArenaFlat;
                        made2.Add(boss);
                        // A boss may roll stars; dividing by the star multiplier to the power of
                        // stars cancels them, e.g. 2 stars at ×1.5 divides by 2.25. ArenaFlat
                        // stands in when that setting is missing.
                        bossHp[n] = boss.GetMaxHealth() / Mathf.Pow(bp, stars);
                        if (stars > 0) Line($"    {n} member(s): the boss rolled {stars} star(s) - its health divided by ×{Mathf.Pow(bp, stars):0.00} for the comparison");
                        string have = Utils.GetPrefabName(boss.gameObject);
                        Ac(EnemyDifficulty.DefenceStage(boss) == EnemyDifficulty.Classify(EnemyDifficulty.DonorOf(have)) && EnemyDifficulty.DefenceStage(boss) != EnemyDifficulty.Stage.None,
                            $"the floor boss {have} in the arena on its donor's stage: {EnemyDifficulty.DefenceStage(boss)}");
                    }
                    // HallsParty.Of reads the share stamped on the spawned creature, which must
                    // match Hp for the faked size within 0.001.
                    Ac(mob != null && Mathf.Abs(HallsParty.Of(mob) - HallsParty.Hp(n, false)) < 0.001f
                      && boss != null && Mathf.Abs(HallsParty.Of(boss) - HallsParty.Hp(n, true)) < 0.001f,
                        $"{n} member(s): stamped health share creature ×{HallsParty.Of(mob):0.00}, boss ×{HallsParty.Of(boss):0.00}");
                }
                if (hp.ContainsKey(1) && hp.ContainsKey(2) && hp.ContainsKey(4))
                {
                    // Ratios are taken against the one-member health; with an hp knob of 0.5 they
                    // must be 1.5 and 2.5 within 3%, so any extra co-op scaling would push them
                    // out.
                    float two = hp[2] / hp[1], four = hp[4] / hp[1];
                    float want2 = 1f + kHp, want4 = 1f + 3f * kHp;
                    Ac(Mathf.Abs(two - want2) < 0.03f * want2 && Mathf.Abs(four - want4) < 0.03f * want4,
                        $"a creature's max health {hp[1]:0}/{hp[2]:0}/{hp[4]:0} - ×{two:0.00} for 2, ×{four:0.00} for 4 (want {want2:0.00}, {want4:0.00}; no second co-op scaling)");
                }
                else Ac(false, "creatures did not spawn");
                if (bossHp.ContainsKey(1) && bossHp.ContainsKey(4))
                {
                    // Only the one- and four-member boss readings are compared, at 1 + 3 × boss
                    // knob.
                    float four = bossHp[4] / bossHp[1], want = 1f + 3f * kBoss;
                    Ac(Mathf.Abs(four - want) < 0.03f * want, $"the floor boss's max health {bossHp[1]:0} → {bossHp[4]:0} for 4: ×{four:0.00} (want {want:0.00})");
                }
                else Ac(false, "the floor boss did not spawn");

                // The cap on creatures alive in the room.
                int alive2 = run.Mobs(-1, -1).Count;
                HallsParty.Fake = 4;
                // A cap two above the live count leaves room for exactly 2 of the wanted wave; a
                // cap one below it is past the limit, where Fit still lets one through. Passing
                // null drops the test override.
                Tunables.TestSet("halls.party.cap", alive2 + 2);
                Ac(run.PartyScaled(4) == 2, $"cap {alive2 + 2} with {alive2} alive: a wave of 4 for 4 members → {run.PartyScaled(4)} (want 2)");
                Tunables.TestSet("halls.party.cap", alive2 - 1);
                Ac(run.PartyScaled(4) == 1, $"past the cap: a wave keeps one ({run.PartyScaled(4)})");
                Tunables.TestSet("halls.party.cap", null);
                HallsParty.Fake = null;

                // The difficulty presets raise a halls creature's health and
                // a halls hazard's hit, and the world's combat modifier
                // reaches hazards too.
                Character probe = made2.FirstOrDefault(x => x != null && !x.IsDead() && !x.IsBoss());
                presetMoved = true;
                // Easy and Hard are set through the preset value and applied with Lay, each
                // followed by a half-second wait before reading.
                if (DifficultyPreset.Chosen != null) DifficultyPreset.Chosen.Value = 1;
                DifficultyPreset.Lay();
                yield return W(0.5f);
                float hpEasy = probe != null ? MaxHp(probe) : 0f;
                float hzEasy = run.HazardDamage(1f, Hazard.VaultWrath);
                if (DifficultyPreset.Chosen != null) DifficultyPreset.Chosen.Value = 3;
                DifficultyPreset.Lay();
                yield return W(0.5f);
                float hpHard = probe != null ? MaxHp(probe) : 0f;
                float hzHard = run.HazardDamage(1f, Hazard.VaultWrath);
                Ac(probe != null && hpHard > hpEasy * 1.05f,
                    $"preset Easy → Hard: a halls creature's max health {hpEasy:0} → {hpHard:0}");
                Ac(hzHard > hzEasy * 1.05f,
                    $"preset Easy → Hard: a halls hazard's hit {hzEasy:0.0} → {hzHard:0.0}");
                // The rate is doubled and the CreatureLevels cache invalidated so HazardDamage
                // recomputes, then both are undone; the Max guard keeps the ratio from dividing by
                // zero.
                float keep = Game.m_enemyDamageRate;
                Game.m_enemyDamageRate = keep * 2f;
                CreatureLevels.Invalidate();
                float hzRate = run.HazardDamage(1f, Hazard.VaultWrath);
                Game.m_enemyDamageRate = keep;
                CreatureLevels.Invalidate();
                Ac(Mathf.Abs(hzRate / Mathf.Max(0.01f, hzHard) - 2f) < 0.05f,
                    $"the world's Combat modifier reaches hazards: ×2 enemy damage → {hzHard:0.0} → {hzRate:0.0}");
                // A ship hazard at level 80 must hit the same as the halls' hazard, so both paths
                // share one rule. This is read while the rate is back at normal, so it is
                // compared with hzHard, which was measured at the normal rate.
                float hzShip = CreatureLevels.HazardHit(80, 1f);
                Ac(Mathf.Abs(hzShip - hzHard) < 0.01f, $"one hazard rule: a ship's hazard at the same level hits as the halls' ({hzShip:0.0} / {hzHard:0.0})");
            }
            finally
            {
                // Runs on completion and on each early yield break, clearing the fake party size
                // and the cap override and restoring the forced player count.
                HallsParty.Fake = null;
                Tunables.TestSet("halls.party.cap", null);
                if (Game.instance != null) Game.instance.SetForcePlayerDifficulty(force);
                if (presetMoved)
                {
                    if (DifficultyPreset.Chosen != null) DifficultyPreset.Chosen.Value = chosen;
                    // The scales are written back after Lay, so the captured values are the ones
                    // left in place.
                    DifficultyPreset.Lay();
                    if (EnemyDifficulty.LadderScale != null) EnemyDifficulty.LadderScale.Value = ls;
                    if (EnemyDifficulty.HealthScale != null) EnemyDifficulty.HealthScale.Value = hs;
                    if (EnemyDifficulty.DamageScale != null) EnemyDifficulty.DamageScale.Value = ds;
                }
                // Spawned mobs are cleared only while the run is still valid.
                if (run != null && run.Valid) run.ClearMobs();
                HTests(false);
                HCleanup();
                Line("  hallsparty: " + (acBad == 0 ? "OK" : acBad + " problem(s)")
                        + "; errors: " + ErrStop());
            }
        }
        #endregion

        #region Halls loot on the ground

        /// <summary>A real material prefab dropped with its auto-pickup off, so
        /// the sweep's drop rule is exercised without carrying anything into
        /// the inventory.</summary>
        static GameObject HDrop(string prefab, Vector3 at)
        {
            GameObject p = ZNetScene.instance.GetPrefab(prefab);
            // Returns null for an unknown prefab name; callers must check.
            if (p == null) return null;
            // Raised half a metre above the point, and renamed so test drops are told apart.
            GameObject o = UnityEngine.Object.Instantiate(p, at + Vector3.up * 0.5f, Quaternion.identity);
            o.name = prefab + "(halls test)";
            ItemDrop drop = o.GetComponent<ItemDrop>();
            if (drop != null) drop.m_autoPickup = false;
            return o;
        }

        /// <summary>The stack total of the loose items in range.</summary>
        static int HItemsNear(Vector3 at, float r)
        {
            // Sums stack sizes within a strict radius, counting 1 for a drop without item data.
            return UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d != null && Vector3.Distance(d.transform.position, at) < r)
                .Sum(d => d.m_itemData != null ? d.m_itemData.m_stack : 1);
        }

        /// <summary>Loose item ZDOs around the slot.</summary>
        static int HItemZdos(Vector3 slot)
        {
            List<ZDO> objs = new List<ZDO>();
            HashSet<Vector2s> zones = new HashSet<Vector2s>();
            // Walk a 280 m square around the slot in 28 m steps. The set makes each zone's sector
            // be scanned only once.
            for (float x = -140f; x <= 140f; x += 28f)
                for (float z = -140f; z <= 140f; z += 28f)
                {
                    Vector2s zone = ZoneSystem.GetZone(slot + new Vector3(x, 0f, z));
                    // The set makes each zone's sector scan happen once, even when several grid
                    // points fall in the same zone.
                    if (zones.Add(zone)) ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), objs, null);
                }
            // Distinct keeps a ZDO that turns up more than once from being counted twice; only
            // item-drop prefabs above height 2800 are counted.
            return objs.Distinct().Count(o =>
            {
                GameObject p = ZNetScene.instance.GetPrefab(o.GetPrefab());
                return p != null && p.GetComponent<ItemDrop>() != null && o.GetPosition().y > 2800f;
            });
        }

        #endregion
    }
}
