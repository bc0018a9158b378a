/*
 * Checks how the halls scale with group size in three passes: HallsParty's functions at fixed
 * inputs, then a live run where a faked member count drives the waves, spawned creatures and a
 * floor boss, then the difficulty preset and the world's enemy damage rate acting on health and
 * hazard hits. The live pass depends on order: arena, gate, entering, staging a room, waiting for
 * its mobs, then spawning one size at a time. The preset, the scaler values, the forced co-op
 * count, HallsParty.Fake and the cap tunable are shared game state, and the finally block puts
 * them back even after an early yield break. The summary line reports acBad and the errors
 * gathered since ErrStart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;

namespace PassiveTree
{
    /// <summary>
    /// Players now scale the halls: each runner counts as one co-op member on the count, the
    /// health, the elites and the hazards, and never on the damage. Checked at the values, then
    /// live in the arena - a room with 1, 2 and 4 members, the game's co-op count seen inside the
    /// halls and below them, the creature's stamped health against 1 + hp·(N−1), the boss's
    /// against its own 1 + boss hp·(N−1), and the count cap holding a wave to what is left
    /// of it. The preset is restored after.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs as a coroutine: every yield hands control back to the game so that travel, room
        /// setup, spawning and stat changes can take effect before they are read.
        /// </summary>
        static IEnumerator HallsPartyStep(Player p)
        {
            ErrStart();
            // Reset here so the OK or problem(s) count printed in the finally block covers only
            // this step.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HPurgeMine(p);
            HTests(true);
            // The preset in use before the test, with 2 when there is no config entry; it is
            // written back only if presetMoved was set.
            int chosen = DifficultyPreset.Chosen != null ? DifficultyPreset.Chosen.Value : 2;
            // The three scaler values before the test, each 1 when its entry is missing; they are
            // restored together with the preset.
            float ls = EnemyDifficulty.LadderScale?.Value ?? 1f, hs = EnemyDifficulty.HealthScale?.Value ?? 1f,
                ds = EnemyDifficulty.DamageScale?.Value ?? 1f;
            // The forced co-op count, put back when the test ends.
            int force = Game.instance != null ? Traverse.Create(Game.instance).Field("m_forcePlayers").GetValue<int>() : 0;
            // Declared outside the try so the finally block can clear the run's mobs, and left
            // null if the run never starts.
            HallsRun run = null;
            // Set just before the first preset change, so an early exit before that point leaves
            // the preset alone.
            bool presetMoved = false;
            try
            {
                // These sizes are used both for the value checks and for the live spawns below.
                int[] sizes = { 1, 2, 4 };
                // The live expectations are worked out from these knobs rather than from fixed
                // numbers, so a changed tunable doesn't break the test.
                float kCount = HallsDefs.K("halls.party.count"), kHp = HallsDefs.K("halls.party.hp"), kBoss = HallsDefs.K("halls.party.boss-hp");
                // Rounded and held at 1 or more: a knob of 0.4 rounds to 0 and is raised to 1.
                int cap = Mathf.Max(1, Mathf.RoundToInt(HallsDefs.K("halls.party.cap")));
                Line(string.Format("  knobs: count {0}, cap {1}, hp {2}, boss hp {3}, elite per {4}", kCount, cap, kHp, kBoss, HallsDefs.K("halls.party.elite-per")));

                // -- 1. the tunables, the waves and the health, at their values ---------------
                foreach (int n in sizes)
                {
                    // With a fraction of 0.5 the wanted numbers fit 4 × (1 + 0.5·(n−1)): 4 alone,
                    // 4 × 1.5 = 6 for two, 4 × 2.5 = 10 for four.
                    int nWant = n == 1 ? 4 : n == 2 ? 6 : 10;
                    Ac(HallsParty.Count(4, n, 0.5f) == nWant,
                        string.Format("count: a wave of 4 for {0} member(s) = {1} (want {2})",
                            n, HallsParty.Count(4, n, 0.5f), nWant));
                    // a is the creature share and b the floor boss share; for n = 1 both must be
                    // exactly 1 whatever the knobs are.
                    float a = HallsParty.Hp(n, false), b = HallsParty.Hp(n, true);
                    Ac(Mathf.Abs(a - (1 + kHp * (n - 1))) < 1e-4f && Mathf.Abs(b - (1 + kBoss * (n - 1))) < 1e-4f,
                        string.Format("health for {0}: creatures ×{1:0.00}, floor boss ×{2:0.00}", n, a, b));
                }
                // With 2f the expected elites are one per two whole extra members: 5 members have
                // 4 extra, giving 2, while 2 members have 1 extra, giving 0.
                Ac(HallsParty.Elites(1, 2f) == 0 && HallsParty.Elites(2, 2f) == 0 && HallsParty.Elites(3, 2f) == 1 && HallsParty.Elites(5, 2f) == 2,
                    "elites: +1 per 2 extra members (1→0, 2→0, 3→1, 5→2)");
                // Fit takes the wanted count, the count alive and the cap: 10 wanted with 20 alive
                // under 24 leaves room for 4, 30 alive is already past 24 yet one still comes, and
                // 3 with none alive stays 3.
                Ac(HallsParty.Fit(10, 20, 24) == 4 && HallsParty.Fit(10, 30, 24) == 1 && HallsParty.Fit(3, 0, 24) == 3,
                    "cap: 10 wanted with 20 alive → 4, past the cap → 1, under it untouched");
                // The expected ship waves are 4 alone, 6 for two, and 12 for a wave of 6 with four
                // players, which the message gives as the cap.
                int ship1 = HallsParty.ShipWave(4, 1), ship2 = HallsParty.ShipWave(4, 2), ship4 = HallsParty.ShipWave(6, 4);
                Ac(ship1 == 4 && ship2 == 6 && ship4 == 12,
                    string.Format("ship waves: 4 alone {0}, with 2 {1}, 6 with 4 {2} (cap 12)", ship1, ship2, ship4));
                Ac(HallsParty.ShipGuardians(1) == 0 && HallsParty.ShipGuardians(3) == 1,
                    "ship: +1 guardian per 2 extra players");

                // The ladder: every creature the halls' encounters spawn has a stage - the
                // themes' rosters, elites and guardians, each floor's roster, elite and boss.
                System.Collections.Generic.HashSet<string> pool = new System.Collections.Generic.HashSet<string>();
                // The pool is a set, so a creature shared by several themes or floors is checked
                // once.
                foreach (Theme t in (Theme[])System.Enum.GetValues(typeof(Theme)))
                {
                    foreach (string s in HallsDefs.Roster(t)) pool.Add(s);
                    pool.Add(HallsDefs.Elite(t));
                    pool.Add(HallsDefs.Guardian(t));
                }
                // A floor whose boss is null adds nothing here; the floor-boss loop below reports
                // it.
                for (int f = 1; f <= 5; f++)
                {
                    foreach (string s in HallsDefs.RosterOfFloor(f)) pool.Add(s);
                    pool.Add(HallsDefs.EliteOfFloor(f));
                    string boss = HallsBosses.Prefab(f);
                    if (boss != null) pool.Add(boss);
                }
                // Every creature a ship run can reach, read by the ship's own roster
                // (BurialShip.Roster) at a few levels and member counts.
                MethodInfo shipRoster = AccessTools.Method(typeof(BurialShip), "Roster");
                // When Roster can't be found, or doesn't return a string array, no ship creature
                // is added for that level and count.
                foreach (int lv in new[] { 1, 50, 200 })
                foreach (int m in new[] { 1, 2, 3 })
                {
                    // Roster hands one more prefab back through its last argument, so that is
                    // read too once the returned set is in.
                    object[] args = { lv, m, 3, null };
                    // Reflection copies an out or ref value back into the args array after Invoke,
                    // which is why args[3] is read only after the call.
                    if (shipRoster != null && shipRoster.Invoke(null, args) is string[] set)
                    {
                        foreach (string s in set) pool.Add(s);
                        if (args[3] is string tower) pool.Add(tower);
                    }
                }
                foreach (RunicKin.Rank rank in new[] { RunicKin.Rank.Common, RunicKin.Rank.Brute, RunicKin.Rank.Shaman })
                { GameObject kin = RunicKin.Ensure(rank); if (kin != null) pool.Add(kin.name); }
                // The mist's kinds, for both of its slots.
                for (int i = 0; i < 6; i++)
                { GameObject kin = BlightMist.MistKin(i % 2 == 0 ? RunicBiomeKin.Slot.Calm : RunicBiomeKin.Slot.Dead, 1f); if (kin != null) pool.Add(kin.name); }
                // Collects each name that lands on Stage.None, so the failure message can list
                // them.
                List<string> off = new List<string>();
                foreach (string name in pool)
                {
                    GameObject g = ZNetScene.instance.GetPrefab(name);
                    // A prefab that exists is classified by its species; a name with no prefab is
                    // classified by the name itself.
                    if (EnemyDifficulty.Classify(g != null ? RunicBiomeKin.Species(g) : name) == EnemyDifficulty.Stage.None) off.Add(name);
                }
                Ac(off.Count == 0, string.Format("{0} encounter creatures, each on a stage of the ladder", pool.Count)
                    + (off.Count > 0 ? "; none for: " + string.Join(", ", off) : ""));

                // Every floor boss reads as the donor it is built from, on the donor's stage.
                for (int floor = 1; floor <= 5; floor++)
                {
                    string name = HallsBosses.Prefab(floor);
                    if (name == null) { Ac(false, string.Format("floor boss {0} missing", floor)); continue; }
                    string donor = EnemyDifficulty.DonorOf(name);
                    // The boss must have a donor other than itself, share that donor's stage, and
                    // that stage must not be None.
                    Ac(donor != name && EnemyDifficulty.Classify(name) == EnemyDifficulty.Classify(donor)
                        && EnemyDifficulty.Classify(name) != EnemyDifficulty.Stage.None,
                        string.Format("floor boss {0} {1}: donor {2}, stage {3}", floor, name, donor, EnemyDifficulty.Classify(name)));
                }

                // -- 2. live, in the arena ----------------------------------------------------
                HallsGate gate = HGate(p, 80);
                yield return W(1f);
                yield return HEnter(Player.m_localPlayer, gate, false);
                // The player is read again after entering, and after each later move, so positions
                // come from the current local player.
                p = Player.m_localPlayer;
                run = HallsRun.Mine;
                // A yield break inside the try still runs the finally block, so state is restored
                // on this early exit.
                if (run == null) { Ac(false, "no run"); yield break; }
                run.TestStage(HRoute(1, Trial.Gatekeeper), 0, p.GetPlayerID(), p.GetPlayerName()); // a light wave, no trial held open
                yield return HIntoRoom(run, 25f);
                p = Player.m_localPlayer;
                // Phase 1 and standing in the room are both needed before the party count and the
                // stage at the player's spot mean anything.
                if (run.Phase != 1 || !run.InRoom(p.transform.position))
                { Ac(false, "not in the room: " + run.Diagnose()); yield break; }
                Ac(run.PartyHere() == 1, string.Format("the party in the room counted from the roster: {0} (one tester)", run.PartyHere()));
                // The stage inside the halls follows the run's level, not the overworld below.
                EnemyDifficulty.Stage here = EnemyDifficulty.StageAt(p.transform.position);
                // The expected stage comes from the run's level through its biome; the overworld
                // biome is printed only for contrast.
                EnemyDifficulty.Stage want = EnemyDifficulty.FromBiome(BiomeLevels.BiomeAt(run.Level));
                Ac(here == want,
                    string.Format("the halls' own stage at level {0}: {1} (want {2}; the overworld under the slot: {3})",
                        run.Level, here, want, EnemyDifficulty.FromBiome(WorldGenerator.instance.GetBiome(p.transform.position))));
                // The game's own co-op count, forced to four: inside the halls it reads one and
                // the enemy damage scale stays at 1, right below the slot it reads four.
                Game.instance.SetForcePlayerDifficulty(4);
                // Same x and z as the player but 40 m up from sea level, so it lies under the slot
                // rather than inside the halls.
                Vector3 deep = new Vector3(p.transform.position.x, 40f, p.transform.position.z);
                Ac(Game.instance.GetPlayerDifficulty(p.transform.position) == 1
                    && Mathf.Approximately(Game.instance.GetDifficultyDamageScaleEnemy(p.transform.position), 1f)
                    && Game.instance.GetPlayerDifficulty(deep) == 4,
                    string.Format("the game's co-op count: inside {0} (forced 4), right below the slot {1}",
                        Game.instance.GetPlayerDifficulty(p.transform.position), Game.instance.GetPlayerDifficulty(deep)));
                // Put back straight after this check so the spawns below see the original count;
                // the finally block does it again.
                Game.instance.SetForcePlayerDifficulty(force);
                // Waits up to six seconds for the room's own mobs, then one more second so the
                // alive count used below has settled.
                yield return Until(delegate { return run.Mobs().Count > 0; }, 6f);
                yield return W(1f);
                Dictionary<int, float> hp = new Dictionary<int, float>();
                Dictionary<int, float> bossHp = new Dictionary<int, float>();
                List<Character> made = new List<Character>();
                // Room-local offsets turned into world positions; each size shifts along x by n
                // for creatures and 3n for bosses so spawns don't stack.
                Vector3 spot = run.World(HallsRun.RoomAt, new Vector3(-5f, 0.2f, 18f));
                Vector3 bspot = run.World(HallsRun.RoomAt, new Vector3(5f, 0.2f, 24f));
                foreach (int n in sizes)
                {
                    // Every party-scaled value in the run reads this faked member count until it
                    // is cleared.
                    HallsParty.Fake = n;
                    int before = run.Mobs().Count;
                    // For kCount 0.5 and n = 2 the count is 6; with 20 alive and a cap of 24, Fit
                    // cuts it to 4.
                    int wantWave = HallsParty.Fit(HallsParty.Count(4, n, kCount), before, cap);
                    Ac(run.PartyScaled(4) == wantWave, string.Format("{0} member(s): a trial's wave of 4 → {1} (want {2}, {3} alive); extra elites {4}",
                        n, run.PartyScaled(4), wantWave, before, run.PartyElites()));
                    Character c = run.SpawnMob("Draugr", spot + Vector3.right * n, 0, 90 + n);
                    Character b = run.SpawnMob(run.GuardianHere(), bspot + Vector3.right * n * 3f, 5, 90 + n, false, true);
                    yield return W(0.5f);
                    if (c != null)
                    {
                        // A level on it, then a moment before its health is read.
                        c.SetLevel(2);
                        // The short wait lets the new level reach the creature's max health before
                        // it is read.
                        yield return W(0.3f);
                        made.Add(c);
                        hp[n] = c.GetMaxHealth();
                        Line(string.Format("    {0} member(s): {1} ★{2} max health {3:0}",
                            n, Utils.GetPrefabName(c.gameObject), c.GetLevel() - 1, hp[n]));
                    }
                    if (b != null)
                    {
                        // A boss may roll stars (BossStars); its health is divided by the stars'
                        // multiplier before the comparisons below.
                        int stars = BossStars.Of(b);
                        float block = BossStars.Health != null ? BossStars.Health.Value : 1.2f;
                        made.Add(b);
                        // The stars' multiplier is taken out so only the party share is compared:
                        // two stars at 1.2 divide the health by 1.44. The multiplier is 1.2 when
                        // BossStars has no config entry.
                        bossHp[n] = b.GetMaxHealth() / Mathf.Pow(block, stars);
                        if (stars > 0) Line(string.Format("    {0} member(s): the boss rolled {1} star(s) - its health divided by ×{2:0.00} for the comparison",
                            n, stars, Mathf.Pow(block, stars)));
                        // The floor boss in the arena is on its donor's stage.
                        string bName = Utils.GetPrefabName(b.gameObject);
                        Ac(EnemyDifficulty.DefenceStage(b) == EnemyDifficulty.Classify(EnemyDifficulty.DonorOf(bName))
                            && EnemyDifficulty.DefenceStage(b) != EnemyDifficulty.Stage.None,
                            string.Format("the floor boss {0} in the arena on its donor's stage: {1}", bName, EnemyDifficulty.DefenceStage(b)));
                    }
                    // HallsParty.Of reads the share stamped on a character, which must match Hp
                    // for that size within 0.001.
                    Ac(c != null && Mathf.Abs(HallsParty.Of(c) - HallsParty.Hp(n, false)) < 0.001f
                        && b != null && Mathf.Abs(HallsParty.Of(b) - HallsParty.Hp(n, true)) < 0.001f,
                        string.Format("{0} member(s): stamped health share creature ×{1:0.00}, boss ×{2:0.00}", n, HallsParty.Of(c), HallsParty.Of(b)));
                }
                // Ratios against the single-member creature cancel its base health and level: with
                // kHp 0.5 the wanted ratios are 1.5 for two and 2.5 for four, allowed 3% either
                // way.
                if (hp.ContainsKey(1) && hp.ContainsKey(2) && hp.ContainsKey(4))
                {
                    float wantC2 = 1f + kHp;
                    float wantC4 = 1f + 3f * kHp;
                    float got2 = hp[2] / hp[1], got4 = hp[4] / hp[1];
                    Ac(Mathf.Abs(got2 - wantC2) < 0.03f * wantC2 && Mathf.Abs(got4 - wantC4) < 0.03f * wantC4,
                        string.Format("a creature's max health {0:0}/{1:0}/{2:0} - ×{3:0.00} for 2, ×{4:0.00} for 4 (want {5:0.00}, {6:0.00}; no second co-op scaling)",
                            hp[1], hp[2], hp[4], got2, got4, wantC2, wantC4));
                }
                else Ac(false, "creatures did not spawn");
                if (bossHp.ContainsKey(1) && bossHp.ContainsKey(4))
                {
                    // The boss's own share: 1 + boss hp for each of the three extra members.
                    float wantB = 1f + 3f * kBoss;
                    // With kBoss 0.5 the wanted ratio is 1 + 3 × 0.5 = 2.5.
                    float gotB = bossHp[4] / bossHp[1];
                    Ac(Mathf.Abs(gotB - wantB) < 0.03f * wantB, string.Format("the floor boss's max health {0:0} → {1:0} for 4: ×{2:0.00} (want {3:0.00})",
                        bossHp[1], bossHp[4], gotB, wantB));
                }
                else Ac(false, "the floor boss did not spawn");
                // The cap, with a tunable that holds enough members for a wave of four and six.
                int before2 = run.Mobs().Count;
                // With four members a wave of 4 wants more than two, so a cap of alive + 2 leaves
                // room for exactly 2, and a cap of alive − 1, already passed, still gives one.
                HallsParty.Fake = 4;
                Tunables.TestSet("halls.party.cap", before2 + 2);
                Ac(run.PartyScaled(4) == 2, string.Format("cap {0} with {1} alive: a wave of 4 for 4 members → {2} (want 2)", before2 + 2, before2, run.PartyScaled(4)));
                Tunables.TestSet("halls.party.cap", before2 - 1);
                Ac(run.PartyScaled(4) == 1, string.Format("past the cap: a wave keeps one ({0})", run.PartyScaled(4)));
                // Null is also what the finally block passes for this tunable.
                Tunables.TestSet("halls.party.cap", null);
                HallsParty.Fake = null;

                // -- 3. the preset under both scalers, the scalers handed their value --------
                Character probe = made.FirstOrDefault(delegate (Character x) { return x != null && !x.IsDead() && !x.IsBoss(); });
                presetMoved = true;
                // Easy, then Hard; each preset is applied through Lay and given half a second
                // before health and the hazard hit are read. Both must rise by more than 5%.
                if (DifficultyPreset.Chosen != null) DifficultyPreset.Chosen.Value = 1;
                DifficultyPreset.Lay();
                yield return W(0.5f);
                float hpEasy = probe != null ? mHpOf(probe) : 0f;
                float hzEasy = run.HazardDamage(1f, Hazard.VaultWrath);
                if (DifficultyPreset.Chosen != null) DifficultyPreset.Chosen.Value = 3;
                DifficultyPreset.Lay();
                yield return W(0.5f);
                float hpHard = probe != null ? mHpOf(probe) : 0f;
                float hzHard = run.HazardDamage(1f, Hazard.VaultWrath);
                Ac(probe != null && hpHard > hpEasy * 1.05f,
                    string.Format("preset Easy → Hard: a halls creature's max health {0:0} → {1:0}", hpEasy, hpHard));
                Ac(hzHard > hzEasy * 1.05f,
                    string.Format("preset Easy → Hard: a halls hazard's hit {0:0.0} → {1:0.0}", hzEasy, hzHard));

                // The hazard through the World modifiers: Combat's enemy damage rate doubles its
                // hit, and a ship's hazard at the same level hits the same.
                float damage0 = Game.m_enemyDamageRate; Game.m_enemyDamageRate *= 2f;
                CreatureLevels.Invalidate();
                float hzCombat = run.HazardDamage(1f, Hazard.VaultWrath);
                Game.m_enemyDamageRate = damage0;
                CreatureLevels.Invalidate();
                Ac(Mathf.Abs(hzCombat / Mathf.Max(0.01f, hzHard) - 2f) < 0.05f,
                    string.Format("the world's Combat modifier reaches hazards: ×2 enemy damage → {0:0.0} → {1:0.0}", hzHard, hzCombat));
                float burial = CreatureLevels.HazardHit(80, 1f);
                Ac(Mathf.Abs(burial - hzHard) < 0.01f,
                    string.Format("one hazard rule: a ship's hazard at the same level hits as the halls' ({0:0.0} / {1:0.0})", burial, hzHard));
            }
            finally
            {
                // These run whether the step ends normally, through a yield break or by an
                // exception inside the try.
                HallsParty.Fake = null;
                Tunables.TestSet("halls.party.cap", null);
                if (Game.instance != null) Game.instance.SetForcePlayerDifficulty(force);
                if (presetMoved)
                {
                    if (DifficultyPreset.Chosen != null) DifficultyPreset.Chosen.Value = chosen;
                    DifficultyPreset.Lay();
                    if (EnemyDifficulty.LadderScale != null) EnemyDifficulty.LadderScale.Value = ls;
                    if (EnemyDifficulty.HealthScale != null) EnemyDifficulty.HealthScale.Value = hs;
                    if (EnemyDifficulty.DamageScale != null) EnemyDifficulty.DamageScale.Value = ds;
                }
                // The run's mobs are cleared only when it exists and is still valid.
                if (run != null && run.Valid) run.ClearMobs();
                HTests(false);
                HCleanup();
                Line("  hallsparty: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }
    }
}
