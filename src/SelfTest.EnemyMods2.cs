/*
 * Runs the enemy-trait checks as a coroutine in four sections, each of which spawns its own
 * creatures and asserts through Check: Soul Eater growth and its limits, Greedy drinking for each
 * damage kind, Sunderer armour crushing and recovery, and Rootcaller roots. All sections share one
 * TestState: made collects every spawned GameObject for the final teardown, and bad counts failed
 * checks for the summary line. Each tuning value a section changes is set back once that section
 * ends, so the order of the sections matters. The error count is taken between ErrStart and
 * ErrStop, which bracket the whole run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>The enemy-trait run: its player, flattened forward, spawns, failure count and Sunderer.</summary>
        private struct TestState
        {
            public Player p;
            public Vector3 fwd;
            public List<GameObject> made;
            public int bad;
            public Character sunderer;
        }

        /// <summary>A Greydwarf at <paramref name="pos"/> facing the run's forward, AI off, recorded in made.</summary>
        static Character Spawn(Vector3 pos, ref TestState st)
        {
            var c = RcSpawn("Greydwarf", pos, st.fwd);
            if (c == null) return null;
            st.made.Add(c.gameObject);
            var ai = c.GetBaseAI(); if (ai != null) ai.enabled = false;
            return c;
        }

        /// <summary>A one-point blunt hit on the player from the Sunderer, delivered through Character.Damage.</summary>
        static void Blow(ref TestState st)
        {
            var hit = new HitData();
            hit.m_point = st.p.GetCenterPoint();
            hit.m_dir = st.fwd;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.m_damage.m_blunt = 1f;
            hit.SetAttacker(st.sunderer);
            st.p.Damage(hit);
        }

        static void Check(bool ok, string s, ref TestState st) { if (!ok) st.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        /// <summary>
        /// The caller has to step this enumerator to completion. If it stops partway, tuning
        /// changes and spawned objects are left in place.
        /// </summary>
        private static System.Collections.IEnumerator EnemyMods2Step(Player p)
        {
            // Setting st.p right after default only works because TestState is a value type. That
            // is also why it is passed by ref to Spawn and Check, so their changes to made and bad
            // reach this method.
            TestState st = default(TestState);
            st.p = p;
            ErrStart();
            st.bad = 0;
            st.made = new List<GameObject>();
            Clear(st.p);
            // Forward is flattened to the ground plane and renormalised, so offsets stay level
            // when the player looks up or down. For example, (0, 0.6, 0.8) becomes (0, 0, 0.8) and
            // then (0, 0, 1).
            st.fwd = st.p.transform.forward;
            st.fwd.y = 0f;
            st.fwd.Normalize();
            // Cross(up, fwd) is the player's right: for fwd (0, 0, 1) it gives (1, 0, 0). This
            // puts the arena point 16 units to the player's left.
            Vector3 sideways = Vector3.Cross(Vector3.up, st.fwd);
            Vector3 arenaPoint = st.p.transform.position - sideways * 16f;
            // The loop walks a copy of the character list, so despawning during the loop does not
            // disturb it. It clears untamed non-player food within 30 units, which keeps strays
            // from counting as company or being eaten.
            foreach (Character near in Character.GetAllCharacters().ToArray())
                if (near != null && !(near is Player) && !near.IsTamed() && RarityMods3.Food(near) && Vector3.Distance(near.transform.position, arenaPoint) < 30f)
                    Despawn(near);
            yield return W(0.4f);

            string was = CreatureRarity.ModsOff.Value;
            // Every trait except souleater is switched off, so Soul Eater is the only one Fill can
            // pick. The old value is restored after the block even when the spawn fails.
            CreatureRarity.ModsOff.Value = string.Join(AgComma, RarityMods.All().Select(m => m.Id).Where(id => id != "souleater"));

            // with nothing left for it, and with an ordinary neighbour
            Character greydward = Spawn(arenaPoint, ref st);
            if (greydward != null)
            {
                greydward.SetLevel(2);
                yield return W(0.1f);
                // The trait is reset to None before Fill runs, so the check sees only what this
                // Fill decides with no company around.
                RarityMods.Set(greydward, RarityMods.Mod.None);
                RarityMods.Fill(greydward, 1);
                Check(!RarityMods3.HasCompany(greydward) && RarityMods.On(greydward) == RarityMods.Mod.None,
                    "alone: Soul Eater is not given, even as the only choice left", ref st);
                Character neighbour = Spawn(arenaPoint + sideways * 3f, ref st);
                yield return W(0.1f);
                RarityMods.Fill(greydward, 1);
                Check(RarityMods3.HasCompany(greydward) && RarityMods.On(greydward) == RarityMods.Mod.SoulEater,
                    "with an ordinary neighbour it is given", ref st);
                // The neighbour leaving has to keep it. This is the ordinary case, and a count of who
                // stands near counts its own earlier roll as a reason to drop it.
                Despawn(neighbour);
                // The neighbour has time to actually disappear before Fill runs again, so the
                // company count reflects its absence.
                yield return W(ArenaBumpsMax);
                RarityMods.Fill(greydward, 1);
                Check(RarityMods.On(greydward) == RarityMods.Mod.SoulEater,
                    $"and the neighbour leaving does not take it away ({RarityMods.On(greydward)}, stored {RarityMods.Stored(greydward)}, banned {RarityMods.Banned(greydward)}, company {RarityMods3.HasCompany(greydward)}, alive {greydward != null})", ref st);
                Despawn(greydward);
                yield return W(0.2f);
            }
            CreatureRarity.ModsOff.Value = was;

            // the food scales with the eater and does not run away
            Character src = TgMob(st.made, "Greydwarf", arenaPoint, st.fwd, RarityMods.Mod.SoulEater);
            if (src != null)
            {
                yield return W(0.6f);
                // The baselines are taken before any feeding. Health is then filled to maximum, so
                // the later check can tell that current health rose together with the maximum.
                float baseHealth = src.GetMaxHealth(), baseDamage = EnemyDifficulty.DamageFactor(src), baseSize = src.transform.localScale.x;
                src.SetHealth(baseHealth);
                Character neighbour = Spawn(arenaPoint + st.fwd * 4f, ref st);
                yield return W(0.2f);
                TgKill(neighbour, st.p);
                yield return W(0.6f);
                // The values are per meal. If SoulHealth is 0.25, one kill should give a maximum
                // health ratio of 1.25 within 0.01.
                float one = ModifierTuning.SoulHealth.Value, dmgOne = ModifierTuning.SoulDamage.Value;
                Check(RarityMods3.Eaten(src) == 1, "a neighbour dies: eaten " + RarityMods3.Eaten(src), ref st);
                Check(Mathf.Abs(src.GetMaxHealth() / baseHealth - (1f + one)) < 0.01f, "maximum health x" + (src.GetMaxHealth() / baseHealth).ToString("0.00"), ref st);
                Check(src.GetHealth() >= src.GetMaxHealth() - 0.5f, "current health rose with it: " + src.GetHealth().ToString("0.0") + "/" + src.GetMaxHealth().ToString("0.0"), ref st);
                Check(Mathf.Abs(EnemyDifficulty.DamageFactor(src) / baseDamage - (1f + dmgOne)) < 0.01f, "damage x" + (EnemyDifficulty.DamageFactor(src) / baseDamage).ToString("0.00"), ref st);
                Check(src.transform.localScale.x > baseSize, "it grew: " + baseSize.ToString("0.00") + " -> " + src.transform.localScale.x.ToString("0.00"), ref st);
                // After exactly one meal the hover name must contain the count "1".
                Check(src.GetHoverName().Contains("1"), "the name says so: " + src.GetHoverName(), ref st);
                // A minion and a tamed creature are not food.
                Character soulSummoner = TgMob(st.made, "Greydwarf", arenaPoint + sideways * 30f, st.fwd, RarityMods.Mod.Swift);
                Character soulMinion = RarityMods3.CallMinion(soulSummoner);
                if (soulMinion != null)
                {
                    // The minion goes into made so the teardown removes it if it survives.
                    st.made.Add(soulMinion.gameObject); RcPut(soulMinion, arenaPoint + st.fwd * 3f);
                    yield return W(0.2f);
                    TgKill(soulMinion, st.p);
                    yield return W(0.5f);
                    // The count must still be 1, so the minion's death added nothing.
                    Check(RarityMods3.Eaten(src) == 1, "a minion is not food", ref st);
                }
                else Check(false, "no minion to test with", ref st);
                Character soulTame = Spawn(arenaPoint + st.fwd * 3f, ref st);
                soulTame.SetTamed(true);
                yield return W(0.2f);
                TgKill(soulTame, st.p);
                yield return W(0.5f);
                Check(RarityMods3.Eaten(src) == 1, "a tame is not food", ref st);
                Despawn(soulSummoner);

                // ... and it stops wanting more once it is at its size
                int soulMost = Mathf.RoundToInt(ModifierTuning.SoulMost.Value);
                // Feeding runs soulMost + 2 kills on top of the first meal, so it always
                // overshoots the limit. With SoulMost 5 there are 7 more kills, yet Eaten must
                // read exactly 5 and the health ratio must be 1 + 0.25 × 5 = 2.25 when SoulHealth
                // is 0.25.
                for (int i = 0; i < soulMost + 2; i++)
                {
                    Character feed = Spawn(arenaPoint + st.fwd * 3f, ref st);
                    yield return W(0.05f);
                    TgKill(feed, st.p);
                    yield return W(0.15f);
                }
                yield return W(0.5f);
                Check(RarityMods3.Eaten(src) == soulMost, "the limit holds: " + RarityMods3.Eaten(src) + " of " + soulMost, ref st);
                Check(Mathf.Abs(src.GetMaxHealth() / baseHealth - (1f + one * soulMost)) < LumClipMax, "at the limit health is x" + (src.GetMaxHealth() / baseHealth).ToString("0.00"), ref st);
                Despawn(src);
                yield return W(ArenaBumpsMax);
            }

            // The stored id must stay "greedy" while the displayed Name matches L.Id for
            // "mod.greedy" with "Vampire".
            Check(RarityMods.All().First(m => m.Id == "greedy").Name == L.Id("mod.greedy", "Vampire"), "greedy keeps its id and shows as " + L.Id("mod.greedy", "Vampire"), ref st);

            // drinking: for every element at least once
            Character drinker = TgMob(st.made, "Greydwarf", arenaPoint, st.fwd, RarityMods.Mod.Greedy);
            Character taken = Spawn(arenaPoint + sideways * 3f, ref st);
            if (drinker != null && taken != null)
            {
                yield return W(ArenaBumpsMax);
                // The target gets 50000 health so nine 40-point hits, 360 in all, cannot kill it
                // between rounds.
                taken.m_faction = Character.Faction.Boss;
                EnemyDifficulty.SetScaledMaxHealth(taken, 50000f);
                taken.SetHealth(50000f);
                (string, Action<HitData>)[] ways = {
                    ("blunt", x => x.m_damage.m_blunt = 40f), ("slash", x => x.m_damage.m_slash = 40f),
                    ("pierce", x => x.m_damage.m_pierce = 40f), ("fire", x => x.m_damage.m_fire = 40f),
                    ("frost", x => x.m_damage.m_frost = 40f), ("lightning", x => x.m_damage.m_lightning = 40f),
                    ("poison", x => x.m_damage.m_poison = 40f), ("spirit", x => x.m_damage.m_spirit = 40f),
                    ("plain", x => x.m_damage.m_damage = 40f) };
                foreach (var way in ways)
                {
                    // The drinker is dropped to 1 health before each hit, so any gain comes from
                    // that single hit. The check at 1.5 requires at least 0.5 drained.
                    drinker.SetHealth(1f);
                    HitData h = new HitData();
                    h.m_point = taken.GetCenterPoint();
                    h.m_dir = Vector3.down;
                    // Each hit sets only one damage field, so every element is tested on its own,
                    // and the hit is credited to the drinker as the attacker.
                    way.Item2(h);
                    h.SetAttacker(drinker);
                    taken.Damage(h);
                    yield return W(0.05f);
                    Check(drinker.GetHealth() > 1.5f, "drinks from " + way.Item1 + ": " + (drinker.GetHealth() - 1f).ToString("0.0"), ref st);
                }
            }
            yield return W(0.1f);
            Despawn(drinker);
            Despawn(taken);

            // sundering: dents, crushes up to its ceiling, recovers after the pause
            var sunVest = GiveRaw(st.p, "ArmorIronChest");
            if (sunVest != null) st.p.EquipItem(sunVest, false);
            Knob0(ModifierTuning.SunderPause, 1f);
            Knob0(ModifierTuning.SunderFade, 0.5f);
            yield return W(0.2f);
            float before = st.p.GetBodyArmor();
            Check(before > 0f, "the player wears armour: " + before.ToString("0.0"), ref st);
            // The Sunderer stands 3 units in front of the player and faces back toward them.
            st.sunderer = TgMob(st.made, "Greydwarf", st.p.transform.position + st.fwd * 3f, -st.fwd, RarityMods.Mod.Sunderer);
            if (st.sunderer != null)
            {
                yield return W(ArenaBumpsMax);
                Blow(ref st); yield return W(0.1f);
                float first = st.p.GetBodyArmor();
                // A single blow must lower armour but keep more than half of it.
                Check(first < before && first > before * 0.5f, "one blow dents it, no more: " + before.ToString("0.0") + " -> " + first.ToString("0.0"), ref st);
                // Twelve more blows push the crush to its ceiling. Left must equal 1 − SunderMost,
                // for example 0.4 when SunderMost is 0.6.
                for (int h = 0; h < 12; h++) { Blow(ref st); yield return W(0.05f); }
                float crushed = st.p.GetBodyArmor();
                Check(Mathf.Abs(RarityMods3.Sunder.Left - (1f - ModifierTuning.SunderMost.Value)) < 0.01f, "full crush stops at its ceiling: x" + RarityMods3.Sunder.Left.ToString("0.00") + " (armour " + crushed.ToString("0.0") + ")", ref st);
                yield return W(0.7f);
                // The status effect is found by the stable hash of its name.
                Check(st.p.GetSEMan().GetStatusEffect("PassiveTree_EnemySunder".GetStableHashCode()) != null, "the player carries the status with its value", ref st);
                Despawn(st.sunderer);
                // The 1.5 second wait outlasts the 1 second pause set above, so armour should
                // already be rising. After 2.5 more seconds the crush must be zero, and after
                // another 0.5 seconds the status must be gone.
                yield return W(1.5f);
                Check(st.p.GetBodyArmor() > crushed, "after the pause it recovers: " + crushed.ToString("0.0") + " -> " + st.p.GetBodyArmor().ToString("0.0"), ref st);
                yield return W(2.5f);
                Check(RarityMods3.Sunder.Crush == 0f, "back to whole: armour " + st.p.GetBodyArmor().ToString("0.0"), ref st);
                yield return W(0.5f);
                Check(st.p.GetSEMan().GetStatusEffect("PassiveTree_EnemySunder".GetStableHashCode()) == null, "and the status is gone", ref st);
            }
            // These knobs go back to their defaults, not to whatever they held before the test.
            Knob0(ModifierTuning.SunderPause, ModifierTuning.SunderPause.Default);
            Knob0(ModifierTuning.SunderFade, ModifierTuning.SunderFade.Default);

            // roots: they stand around the bearer, strike under the player, and leave with it
            Knob0(ModifierTuning.RootEvery, 3f);
            Character rooter = TgMob(st.made, "Greydwarf", st.p.transform.position + sideways * 10f, -sideways, RarityMods.Mod.Rootcaller);
            if (rooter != null)
            {
                // The bearer gets both Leader and Rootcaller and is aimed at the player, so escort
                // and roots can be told apart and the strikes have a target.
                rooter.SetLevel(3);
                // A Leader and a Rootcaller together, given the player as its target.
                RarityMods.Set(rooter, RarityMods.Mod.Leader | RarityMods.Mod.Rootcaller);
                MonsterAI rooterAi = rooter.GetBaseAI() as MonsterAI;
                if (rooterAi != null) rooterAi.m_targetCreature = st.p;
                int rootGuards = Mathf.RoundToInt(ModifierTuning.RootGuards.Value);
                int rootBalls = Mathf.RoundToInt(ModifierTuning.RootMost.Value);
                // This polls up to 24 times at 0.5 seconds, about 12 seconds, and stops early once
                // enough roots stand.
                for (int r2 = 0; r2 < 24 && RarityMods3.RootsOf(rooter) < rootGuards; r2++)
                {
                    yield return W(0.5f);
                }
                Check(RarityMods3.RootsOf(rooter) >= rootGuards, "Rootcaller: roots stand around it: " + RarityMods3.RootsOf(rooter), ref st);
                // Every root in the scene goes into made, not only this bearer's, so the teardown
                // covers them all.
                List<Character> balls = Character.GetAllCharacters().Where(RarityMods3.IsRoot).ToList();
                foreach (Character ball in balls) st.made.Add(ball.gameObject);
                Character stand = balls.FirstOrDefault();
                if (stand != null)
                {
                    float feet = ZNetScene.instance.GetPrefab("TentaRoot").transform.localScale.x;
                    // Root size is compared against the TentaRoot prefab's scale and must come out
                    // below LumShare.
                    Check(stand.transform.localScale.x / feet < LumShare, "a root is smaller than the Elder's: x" + (stand.transform.localScale.x / feet).ToString("0.00"), ref st);
                    Check(RarityMods3.IsMinion(stand) && (long)RarityMods.On(stand) == 0 && !RarityMods3.Food(stand), "it is a minion: no rarity, not food for Soul Eater", ref st);
                    Check(!BaseAI.IsEnemy(stand, rooter) && BaseAI.IsEnemy(stand, st.p), "it stands with the bearer against the player", ref st);
                    Check(RarityMods3.MinionsOf(rooter) <= Mathf.RoundToInt(ModifierTuning.LeadCount.Value), "roots do not count against the Leader's limit: escort " + RarityMods3.MinionsOf(rooter) + ", roots " + RarityMods3.RootsOf(rooter), ref st);
                    // XP is read before the kill. Any change after it means the root paid out.
                    float xp = Progress.Current.Xp;
                    TgKill(stand, st.p);
                    yield return W(0.8f);
                    Check(Mathf.Approximately(xp, Progress.Current.Xp), "killing a root pays nothing", ref st);
                }
                // Escort minions are removed while roots are kept, so only roots remain for the
                // strike count below.
                foreach (Character escort in Character.GetAllCharacters().ToArray())
                    if (escort != null && RarityMods3.IsMinion(escort) && !RarityMods3.IsRoot(escort)) Despawn(escort);
                yield return W(ArenaBumpsMax);

                int rounds = RarityMods3.RootStrikes;
                int standing = 0;
                // This waits up to 8 seconds, polling every 0.2 seconds, for RootStrikes to move
                // past the recorded value.
                float until = Time.time + 8f;
                bool under = false;
                while (Time.time < until && RarityMods3.RootStrikes == rounds) yield return W(0.2f);
                yield return W(ArenaBumpsMax);
                foreach (Character root in Character.GetAllCharacters().Where(RarityMods3.IsRoot))
                {
                    standing++;
                    // A root counts as under the player when it is within 2.5 units. Every root
                    // seen is also queued for teardown.
                    if (Vector3.Distance(root.transform.position, st.p.transform.position) < 2.5f) under = true;
                    st.made.Add(root.gameObject);
                }
                // The single & evaluates both sides. The message includes what the bearer's
                // presence last said about roots.
                Check(RarityMods3.RootStrikes > rounds & under,
                    "a root burst up under the player, " + standing + " standing (said: " + RarityMods3.Presence.Of(rooter)?.RootSaid + ")", ref st);
                Check(standing <= rootBalls, "the limit holds: " + standing + " of " + rootBalls, ref st);

                TgKill(rooter, st.p);
                // The wait is the leader's fear time plus 3.5 seconds, which gives the roots time
                // to leave after the bearer dies.
                yield return W(ModifierTuning.LeadFearFor.Value + 3.5f);
                int left = Character.GetAllCharacters().Count(c => c != null && !c.IsDead() && RarityMods3.IsRoot(c));
                Check(left == 0, "with the bearer dead the roots leave: " + left, ref st);
            }
            Knob0(ModifierTuning.RootEvery, ModifierTuning.RootEvery.Default);

            foreach (GameObject go in st.made)
                if (go != null)
                {
                    ZNetView z = go.GetComponent<ZNetView>();
                    // Each object that is still valid is claimed before ZNetScene destroys it.
                    // Null and invalid entries, such as creatures already despawned, are skipped.
                    if (z != null && z.IsValid()) { z.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
                }
            Clear(st.p);
            // The result is "OK" only when no check failed; otherwise the number of failed checks
            // is reported.
            Line("  enemymods2: " + (st.bad == 0 ? "OK" : st.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
