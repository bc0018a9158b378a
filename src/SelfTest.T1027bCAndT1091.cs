/*
 * Runs two in-game self-test coroutines that report through shared helpers such as CheckAdd, Line
 * and Summary. The first measures how often the mist keeps tick spawns. It then builds a corrupted
 * monolith siege in an arena, splits a blighted soldier guard through a private RarityMods2 method
 * reached by reflection, and checks that MonolithGuards tracks the halves until they die. The
 * second rolls one modified greydwarf's drop list thousands of times per star level and logs
 * measured rates and amounts beside expected ones. Both must run as coroutines because they yield
 * waits, and both undo their spawns and state in finally blocks.
 */
namespace PassiveTree;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

public static partial class SelfTest {
    /// <summary>
    /// Checks the mist tick share, then corrupts a monolith in an empty arena and checks that its
    /// blighted soldier guard splits into halves that the siege tracks until both die.
    /// </summary>
    static IEnumerator T1027bCStep(Player p)
    {
        // Paired with the CheckErrs calls further down, which check for errors raised during the
        // siege steps.
        ErrStart();
        int bad = 0;
        // --- a) the mist spawn rate is one tunable ---
        Line("  -- a) t1907 ticks in the mist");
        // 0.333333343f is the float nearest one third, so the tunable must sit within 0.01 of a
        // one-in-three share.
        CheckAdd(Mathf.Abs(Tunables.Of("blight.tick-share") - 0.333333343f) < 0.01f,
            "tunable blight.tick-share = " + Tunables.Of("blight.tick-share").ToString("0.####"));
        float cc = LoadTicks(RunicBiomeKin.Slot.Common, false), cs = LoadTicks(RunicBiomeKin.Slot.Special, false);
        float mc = LoadTicks(RunicBiomeKin.Slot.Common, true), ms = LoadTicks(RunicBiomeKin.Slot.Special, true);
        // Population share weighs the common slot by 0.6 and the special slot by 0.06. Example: cc
        // 0.2, cs 1.0 gives off 0.18; mc 0.066, ms 0.333 gives on about 0.06, so m is about 0.33.
        // m falls back to 0 when off is 0, avoiding a division by zero.
        float off = 0.6f * cc + 0.06f * cs, on = 0.6f * mc + 0.06f * ms, m = off > 0 ? on / off : 0;
        Line("    roster ticks: common " + cc.ToString("P1") + ", special " + cs.ToString("P1")
            + "; mist pick: common " + mc.ToString("P1") + ", special " + ms.ToString("P1"));
        // The pass band 0.25 to 0.42 brackets the wanted one third with room for roster noise.
        CheckAdd(off > 0 && m > 0.25f && m < 0.42f, "mist population ticks " + off.ToString("P1") + " -> "
            + on.ToString("P1") + " (x" + m.ToString("0.00") + ", want ~0.33)");
        // cc > 0 short-circuits before mc / cc, so an empty common slot fails the check instead of
        // dividing by zero.
        CheckAdd(cc > 0 && mc / cc > 0.25f && mc / cc < 0.42f, "converted creatures (common slot) ticks "
            + cc.ToString("P1") + " -> " + mc.ToString("P1"));
        // Exactly one tick in the Mistlands roster, and a special slot that loads a tick more than
        // 99% of the time outside the mist, show that only the mist pick thins ticks.
        CheckAdd(RunicBiomeKin.RosterOf(Heightmap.Biome.Mistlands).Count(IsMistTick) == 1 && cs > 0.99f,
            "the Mistlands roster still has its tick (monolith rosters unchanged)");
        // The per-spawn roll runs the same numbers: the kept tick is whichever one the seed hits.
        var kept = BlightMist.MistKin(RunicBiomeKin.Slot.Special, 0f);
        // With the share near one third, a roll of 0 lands inside it and 0.99 outside, so one call
        // must return the tick and the other a different, non-null creature.
        var moved = BlightMist.MistKin(RunicBiomeKin.Slot.Special, 0.99f);
        CheckAdd(IsMistTick(kept) && moved != null && !IsMistTick(moved),
            "a kept tick stays (" + kept?.name + "), a dropped one becomes " + moved?.name);

        // --- b) monolith siege, the corrupted-soldier rule ---
        Line("  -- b) t1868 split Seeker Soldier in a corrupted siege");
        Clear(p);
        Rows();
        p.SetGodMode(true);
        var space = ToArena(p);
        // Yielding the arena routine makes this coroutine wait until the move is done before any
        // zone work.
        yield return space;
        CorruptZones.Clear(p.transform.position, 3000f);
        // Waits up to 15 s for the old mist to clear before a new one is spawned.
        string spawn = "";
        GameObject zone = null;
        // Polls every 0.5 s, at most 30 times, and stops as soon as the player is no longer inside
        // a corrupt zone.
        for (float waited = 0; waited < 15f && CorruptZones.Inside(p.transform.position); waited += 0.5f)
            yield return W(0.5f);
        // spawn receives a message that the report shows only when no zone object came back.
        zone = CorruptZones.Spawn(p.transform.position, 60f, true, out spawn);
        yield return W(4f);
        var mz = CorruptZones.At(p.transform.position);
        // A live mist needs a non-empty uid and a state below 3; live is checked again after the
        // six-second wait.
        bool live = mz != null && mz.Uid != "" && mz.State < 3;
        CheckAdd(live, "a live mist around the arena (" + (zone == null ? "spawn: " + spawn : "uid " + mz?.Uid + ", state " + mz?.State) + ")");

        // A real monolith prefab, placed like a generated one.
        var stonePrefab = ZNetScene.instance.GetPrefab("PT_RuneMonolith");
        var at = p.transform.position + p.transform.forward * 10f;
        // Snaps the stone to solid ground when a height is found; otherwise it keeps the player's
        // height.
        if (ZoneSystem.instance.GetSolidHeight(at, out float gh)) at.y = gh;
        var stone = stonePrefab != null ? UnityEngine.Object.Instantiate(stonePrefab, at, Quaternion.identity) : null;
        yield return W(1.5f);
        // Falls back to looking the monolith up by position when the instance itself has no
        // RuneMonolith child.
        var mono = stone != null ? stone.GetComponentInChildren<RuneMonolith>() ?? RuneMonolith.At(at) : null;
        if (mono == null || mono.View == null || !mono.View.IsValid())
        {
            CheckAdd(false, "monolith placed");
            if (stone != null) UnityEngine.Object.Destroy(stone);
            CorruptZones.Clear(p.transform.position, 3000f);
            Summary();
            yield break;
        }
        // Position is read back from the monolith so place and key match where it really stands.
        // Example: x 123.6, z -7.4 gives place "124_-7".
        at = mono.transform.position;
        string place = Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z);
        string key = MonolithGuards.KeyAt(at);
        // Every spawned character goes into made so CleanMono can remove it even if a step throws.
        var made = new List<Character>();
        try
        {
            Checkpoint();
            // Corrupt the monolith unless it already is.
            if (!MonolithRunes.IsCorrupt(mono.gameObject)) MonolithRunes.Toggle(mono.gameObject);
            CheckAdd(MonolithRunes.IsCorrupt(mono.gameObject), "stone is corrupted");
            // With guards off, the rest of part b is skipped, but cleanup in finally still runs.
            if (!MonolithGuards.On)
            {
                Line("  SKIP guards are off in this config (monolith guard count 0)");
            }
            else
            {
                var splitRow = new SplitRow();
                CheckAdd(MonolithGuards.Wake(p, at), "Wake starts the corrupted siege");
                yield return W(1f);
                CheckErrs();

                var champ = RunicBiomeKin.For(Heightmap.Biome.Mistlands, RunicBiomeKin.Slot.Champion, 0);
                CheckAdd(champ != null && RunicBiomeKin.Species(champ) == "SeekerBrute",
                    "mist champion is a Seeker Soldier (" + champ?.name + ")");
                if (champ == null) { Summary(); yield break; }
                var gpos = at + new Vector3(5f, 0f, 2f);
                // Lifts the guard 0.15 above the ground height found at its spot.
                if (ZoneSystem.instance.GetSolidHeight(gpos, out float gg)) gpos.y = gg + 0.15f;
                var parent = UnityEngine.Object.Instantiate(champ, gpos, Quaternion.identity);
                var guard = parent.GetComponent<Character>();
                made.Add(guard);
                RunicBiomeKin.Reroll(parent);
                BlightMist.MarkMist(guard, gpos);
                // These ZDO values go on before the split so the halves can be checked for the
                // same pt_mono_at key. pt_mono_until lies 600 seconds past the current network
                // time.
                var zz = guard.m_nview.GetZDO();
                zz.Set("pt.crar.done", true);
                zz.Set("pt.crar", 0);
                zz.Set("pt.crmod", 0);
                zz.Set("pt.lair.event-mob", true);
                zz.Set("pt_mono_at", key);
                zz.Set("pt_mono_until", (long)(ZNet.instance.GetTimeSeconds() + 600));
                guard.m_faction = Character.Faction.ForestMonsters;
                var mg = parent.AddComponent<MonolithGuard>();
                mg.Home = at;
                EnemyDifficulty.Ensure(guard);
                // Health is refilled after EnemyDifficulty.Ensure, which can change the maximum.
                guard.SetHealth(guard.GetMaxHealth());
                Calm(made);
                yield return W(2.5f);
                CheckAdd(guard != null && !guard.IsDead() && BlightMist.IsBlighted(guard),
                    "the blighted soldier guard stands");
                Checkpoint();
                CheckErrs();

                // The t1868 rule: in a corrupted siege the soldier splits into halves.
                splitRow.parentId = Utils.GetPrefabName(parent);
                float parentMax = guard.GetMaxHealth();
                splitRow.splitAt = guard.transform.position;
                // The private static Split is invoked before the killing blow, so the parent is
                // already set to split when the 10,000,000 damage hit lands.
                AccessTools.Method(typeof(RarityMods2), "Split").Invoke(null, new object[] { guard, splitRow.splitAt });
                var splitBlow = new HitData { m_point = splitRow.splitAt, m_dir = Vector3.down };
                splitBlow.m_damage.m_damage = 10000000f;
                splitBlow.SetAttacker(p);
                guard.Damage(splitBlow);
                yield return W(0.5f);
                // Halves are found by scanning all characters with splitRow.IsHalf after a
                // half-second wait. Their ZDOIDs are kept on splitRow.
                var halves = Character.GetAllCharacters().Where(splitRow.IsHalf).ToList();
                made.AddRange(halves);
                Calm(halves);
                splitRow.ids = halves.Select((Character c) =>
                {
                    return c.GetZDOID();
                }).ToList();
                CheckAdd(halves.Count >= 2, "the soldier split into " + halves.Count + " halves");
                // Each half must keep the parent's prefab name, stay blighted, carry this
                // monolith's key and have no vanilla loot; the message reports every part plus
                // health against the parent's maximum.
                foreach (var h in halves)
                    CheckAdd(Utils.GetPrefabName(h.gameObject) == splitRow.parentId && BlightMist.IsBlighted(h)
                        && h.m_nview.GetZDO().GetString("pt_mono_at", "") == key && BlightMist.NoVanillaLoot(h), "half "
                        + Utils.GetPrefabName(h.gameObject) + ": blighted " + BlightMist.IsBlighted(h)
                        + ", guard " + (h.m_nview.GetZDO().GetString("pt_mono_at", "") == key)
                        + ", no vanilla loot " + BlightMist.NoVanillaLoot(h) + ", hp " + h.GetHealth().ToString("0")
                        + "/" + h.GetMaxHealth().ToString("0") + " (parent max " + parentMax.ToString("0") + ")");

                // The siege tracks the halves, not the whole soldier.
                var significant = (List<Character>)AccessTools.Field(typeof(MonolithGuards), "halves").GetValue(null);
                CheckAdd(halves.All(significant.Contains), "the siege tracks the halves (" + significant.Count + ")");
                var halvesDown = AccessTools.Method(typeof(MonolithGuards), "HalvesDown");
                // HalvesDown must stay false while the halves live, so victory cannot come early.
                CheckAdd(!(bool)halvesDown.Invoke(null, null), "early victory waits for living halves");
                yield return W(6f);
                var alive = Character.GetAllCharacters().Where(splitRow.IsLiveHalf).ToList();
                var ordinary = Character.GetAllCharacters().Count(splitRow.IsOrdinarySeeker);
                // Every half must still be alive and keep the parent prefab after six seconds, and
                // the mist must have been live. The ordinary seeker count is only reported.
                CheckAdd(live && alive.Count == halves.Count && alive.All(splitRow.KeepsParent), "after 6 s in the mist: "
                    + alive.Count + "/" + halves.Count + " halves still " + splitRow.parentId + "; ordinary seekers at the spot " + ordinary);
                foreach (var h in alive) Line("    " + Utils.GetPrefabName(h.gameObject) + " hp " + h.GetHealth().ToString("0") + "/" + h.GetMaxHealth().ToString("0") + ", faction " + h.GetFaction());

                // Both halves die: the siege counts the pair down.
                foreach (var h in alive)
                {
                    // The same 10,000,000 hit, attributed to the player, kills each living half.
                    var out_ = new HitData { m_point = h.transform.position, m_dir = Vector3.down };
                    out_.m_damage.m_damage = 10000000f;
                    out_.SetAttacker(p);
                    h.Damage(out_);
                }
                yield return W(1f);
                // One second after the kills, HalvesDown must report true; Drop then ends the
                // siege.
                CheckAdd((bool)halvesDown.Invoke(null, null), "killed halves count as down for the siege");
                MonolithGuards.Drop();
                yield return W(1f);
            }
        }
        finally
        {
            // Runs whether the guard branch completes or throws, so spawns, keys and zones are
            // removed either way.
            CleanMono();
        }
        Summary();

        void CleanMono()
        {
            foreach (var c in made)
                if (c != null && c.m_nview != null && c.m_nview.IsValid())
                {
                    // Ownership is claimed first so the destroy also removes the networked object,
                    // not just the local one.
                    c.m_nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(c.gameObject);
                }
            if (MonolithGuards.Live) MonolithGuards.Drop();
            // Removes the world keys this monolith may have set, named by place and by
            // MonolithGuards.WorldKeyAt.
            foreach (var nm in new[] { "pov_mono_gen_" + place, "pov_mono_drained_" + place, MonolithGuards.WorldKeyAt(at) })
                if (WorldKeys.Has(nm)) WorldKeys.Remove(nm);
            // Player uniques that contain the monolith key are dropped, along with the stale
            // marker for this place.
            p.m_uniques.RemoveWhere((string u) =>
            {
                return u.Contains(key);
            });
            p.m_customData.Remove("pt.mono.stale." + place);
            // A valid monolith is destroyed through its network view; otherwise only the local
            // stone instance is destroyed.
            if (mono != null && mono.View != null && mono.View.IsValid())
            {
                mono.View.ClaimOwnership();
                ZNetScene.instance.Destroy(mono.View.gameObject);
            }
            else if (stone != null) UnityEngine.Object.Destroy(stone);
            CorruptZones.Clear(p.transform.position, 3000f);
            Progress.Current?.AfterChange();
        }
    }

    /// <summary>
    /// Rolls the drop list of one modified greydwarf at several star levels and reports the measured
    /// rates and amounts against the expected ones, then the trophy rate by stars.
    /// </summary>
    static IEnumerator T1091(Player p)
    {
        Clear(p);
        Rows();
        var guard = RaMob("Greydwarf", p.transform.position + Fw(p) * 8f, 100000f);
        var made = new List<Character> { guard };
        yield return W(ArenaFlat);
        Still(made);
        var cd = guard != null ? guard.GetComponent<CharacterDrop>() : null;
        // Without a drop table nothing can be rolled, so the greydwarf is removed and the test is
        // skipped.
        if (cd == null)
        {
            Line("  t1091 SKIP: no greydwarf drop table");
            Gone(made);
            yield break;
        }
        // 2000 drop rolls advance the shared pseudo-random counters, so a copy is kept and
        // restored in finally.
        var pseudo = CharacterDrop.s_pseudoCounter;
        var saved = pseudo.ToList();
        var trophyRates = new List<string>();
        try
        {
            // Same modified greydwarf at every star count: mods never scale item quantities.
            RarityMods.Set(guard, RarityMods.Mod.Swift | RarityMods.Mod.Furious);
            foreach (int stars in new[] { 1, 2, 3, 5 })
            {
                // Levels 1, 2, 3 and 5 give extra stars 0, 1, 2 and 4.
                guard.SetLevel(stars);
                yield return null;
                int extra = stars - 1;
                float extraLoot = CreatureStars.ExtraLoot(cd);
                // Bonus is LootBonus times extra stars, and 0 when rarity is not working or levels
                // come from elsewhere. Example: LootBonus 0.5 at 4 extra stars gives 2, an x3
                // amount.
                float bonus = CreatureRarity.Working && !CreatureStars.ForeignLevels ? RarityRoll.LootBonus * extra : 0f;
                var hits = new Dictionary<GameObject, int>();
                var sum = new Dictionary<GameObject, long>();
                for (int i = 0; i < 2000; i++)
                    foreach (var r in cd.GenerateDropList())
                    {
                        if (r.Key == null) continue;
                        // hits counts drop-list entries per item, and sum adds their amounts, so
                        // the mean amount is sum divided by hits.
                        hits[r.Key] = (hits.TryGetValue(r.Key, out var h) ? h : 0) + 1;
                        sum[r.Key] = (sum.TryGetValue(r.Key, out var s) ? s : 0L) + r.Value;
                    }
                var lines = new List<string>();
                foreach (var d in cd.m_drops)
                {
                    if (d?.m_prefab == null) continue;
                    float per = 0f;
                    // Estimates the base amount from 400 samples, using ScaleDrops unless the row
                    // is marked not to scale.
                    for (int i = 0; i < 400; i++)
                        per += d.m_dontScale
                            ? UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax)
                            : Game.instance.ScaleDrops(d.m_prefab, d.m_amountMin, d.m_amountMax);
                    per /= 400f;
                    // Expected rate is the base chance capped at 1, not scaled by stars. The
                    // vanilla note shows chance times 2^extra instead: chance 0.1 at 2 extra stars
                    // would be 0.4.
                    float exp = Mathf.Min(1f, d.m_chance);
                    // A one-per-player row is expected to give exactly 1.
                    float expAmt = d.m_onePerPlayer ? 1f : per;
                    bool trophy = CreatureStars.Trophy(d.m_prefab);
                    bool single = CreatureStars.Single(d.m_prefab);
                    // Only ordinary rows get the bonus, capped at 100. Example: a base of 2 with
                    // bonus 1 expects 4.
                    if (!trophy && !single) expAmt = Mathf.Min(100f, expAmt * (1f + bonus));
                    int n = hits.TryGetValue(d.m_prefab, out var h2) ? h2 : 0;
                    float rate = n / 2000f;
                    float amt = n > 0 ? sum[d.m_prefab] / (float)n : 0;
                    lines.Add(d.m_prefab.name + " rate " + F(rate, "0.000") + " (exp " + F(exp, "0.000")
                        + (d.m_levelMultiplier && extra > 0 ? ", vanilla x2/star would be " + F(Mathf.Min(1f, d.m_chance * (1 << extra)), "0.000") : "")
                        + "), amount " + F(amt, "0.00") + " (exp " + F(expAmt, "0.00")
                        + (trophy || single ? ", not multiplied" : ", x" + F(1f + bonus, "0.##")) + ")");
                    if (trophy) trophyRates.Add(extra + "★ " + F(rate, "0.000") + " (exp " + F(exp, "0.000") + ")");
                }
                var stray = hits.Keys.Where(g => g.name != StatusEffects.IconDrop && !cd.m_drops.Any(row => row?.m_prefab == g)).Select(g => g.name).ToArray();
                Line("  t1091/t1119 greydwarf " + extra + "★ with " + RarityRoll.ModCount(guard)
                    + " modifiers, our extra " + F(extraLoot, "0.##") + " (exp " + F(bonus, "0.##")
                    + " = stars only; modifiers/monster power/item quantity add 0), "
                    + "2000 rolls: " + string.Join("; ", lines)
                    + (stray.Length > 0 ? "; rows not in its table: " + string.Join(AgComma, stray) : "")
                    + " (expected rates at the vanilla 0★ chance, amounts x1 / x1.5 / x2 / x3 on non-trophy rows"
                    + " at 0/1/2/4★ with the default 0.5)");
            }
        }
        finally
        {
            // The pseudo-random counters are restored for the rest of the run.
            pseudo.Clear();
            // Writes back the saved counters after the clear, so later tests see the same
            // pseudo-random state as before.
            foreach (var kv in saved) pseudo[kv.Key] = kv.Value;
            // Mods are reset so the greydwarf does not keep Swift and Furious.
            if (guard != null) RarityMods.Set(guard, RarityMods.Mod.None);
        }

        Line("  t1091 trophy rate by stars: " + string.Join(AgComma, trophyRates)
            + " (expected near the 0★ chance at every level; the pseudo-random counter evens it out)");

        // The two reward shares that read the same row: the dull greydwarf has a table, and the
        // monolith rune loot skips trophies.
        Type loot = AccessTools.Inner(typeof(MonolithGuards), "LootEruption");
        var isTrophy = AccessTools.Method(loot, "IsTrophy");
        object Noted(string item) => isTrophy.Invoke(null, new object[] { item });
        Line("  t1091 no table: greydwarf " + RarityLoot.NoTable(guard) + " (expected False); monolith share skips trophies: TrophyGreydwarf " + Noted("TrophyGreydwarf")
            + ", Resin " + Noted("Resin") + " (expected True, False)");
        // Gone removes the greydwarf only after the reward-share lines, since NoTable reads it.
        Gone(made);
    }
}
