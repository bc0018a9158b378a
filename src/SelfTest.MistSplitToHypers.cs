/*
 * Two coroutine self-tests that report through Qual and Line and wait with W. MistSplit first
 * checks the mist tick tunable and the roster shares. It then builds a live corrupt zone, places
 * and corrupts a monolith, wakes its siege and clones the Mistlands champion as a blighted,
 * guard-marked creature. Next it forces the non-public split by reflection, kills the parent and
 * checks the halves against the siege's private list and HalvesDown. Its finally block removes
 * every creature, key and mark it made. Hypers rolls a starred greydwarf's drop table at several
 * levels against expected rates and amounts, restores the pseudo-random drop counter, and checks
 * the trophy filter of the monolith loot share.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
// Scripted checks of the mist tick share (t1907) and the Seeker Soldier split (t1868).
// The converted mist rosters must keep about a third of their ticks. The split must spawn
// blighted halves that are tracked like monolith guards: they join the siege, count as
// down once killed, and are cleaned up.
public static partial class SelfTest
{
    static IEnumerator MistSplit(Player p)
    {
        ErrStart();

        // a) tunable and roster shares
        Line("  -- a) t1907 ticks in the mist");
        // Passes only within 0.01 of one third: 0.3333 passes, 0.35 fails because it differs by
        // about 0.0167.
        Qual(Mathf.Abs(Tunables.Of("blight.tick-share") - 1f / 3f) < 0.01f,
            $"tunable blight.tick-share = {Tunables.Of("blight.tick-share"):0.####}");
        // The second argument selects the mist pick instead of the plain roster share, as the
        // printout below labels them.
        var commonShare = TickShare(RunicBiomeKin.Slot.Common, false);
        var specialShare = TickShare(RunicBiomeKin.Slot.Special, false);
        var commonMist = TickShare(RunicBiomeKin.Slot.Common, true);
        var specialMist = TickShare(RunicBiomeKin.Slot.Special, true);
        // Weights the common and special slots 0.6 and 0.06 to get a population tick share. With
        // common 0.5 and special 1, plain is 0.36. With mist shares of 0.1667 and 0.333, the mist
        // value is 0.12, a ratio of about 0.33.
        var plainPop = 0.6f * commonShare + 0.06f * specialShare;
        var mistPop = 0.6f * commonMist + 0.06f * specialMist;
        // Gives a zero ratio instead of dividing by zero; the check below also requires plainPop
        // above zero.
        var popRatio = plainPop > 0 ? mistPop / plainPop : 0f;
        Line($"    roster ticks: common {commonShare:P1}, special {specialShare:P1}; mist pick: common {commonMist:P1}, special {specialMist:P1}");
        Qual(plainPop > 0 && popRatio > 0.25f && popRatio < 0.42f,
            $"mist population ticks {plainPop:P1} -> {mistPop:P1} (x{popRatio:0.00}, want ~0.33)");
        Qual(commonShare > 0 && commonMist / commonShare > 0.25f && commonMist / commonShare < 0.42f,
            $"converted creatures (common slot) ticks {commonShare:P1} -> {commonMist:P1}");
        // Exactly one rare entry must remain in the Mistlands roster, and its special slot must
        // still tick almost always.
        Qual(RunicBiomeKin.RosterOf(Heightmap.Biome.Mistlands).Count(Rare) == 1 && specialShare > 0.99f,
            "the Mistlands roster still has its tick (monolith rosters unchanged)");
        // A roll of 0 must return a rare kin, and a roll of 0.99 a non-null kin that is not rare.
        var kept = BlightMist.MistKin(RunicBiomeKin.Slot.Special, 0f);
        var dropped = BlightMist.MistKin(RunicBiomeKin.Slot.Special, 0.99f);
        Qual(Rare(kept) && dropped != null && !Rare(dropped),
            "a kept tick stays (" + kept?.name + "), a dropped one becomes " + dropped?.name);

        // b) the Seeker Soldier split inside a trimmed corrupted siege
        Line("  -- b) t1868 split Seeker Soldier in a corrupted siege");
        Clear(p);
        Rows();
        p.SetGodMode(true);
        yield return ToArena(p);
        // Clears any mist within 3000 units so the spawn below starts from no zone.
        CorruptZones.Clear(p.transform.position, 3000f);

        // Waits at most 15 s, in 30 half-second steps, for the position to leave the old zone.
        for (var t = 0f; t < 15f && CorruptZones.Inside(p.transform.position); t += 0.5f)
            yield return W(0.5f);
        var spawn = CorruptZones.Spawn(p.transform.position, 60f, true, out var why);
        yield return W(4f);
        var z = CorruptZones.At(p.transform.position);
        // A zone counts as live only with a non-empty uid and a state below 3; the 6 s check later
        // needs it too.
        var live = z != null && z.Uid != "" && z.State < 3;
        Qual(live, "a live mist around the arena (" + (spawn != null ? "uid " + z?.Uid + ", state " + z?.State : "spawn: " + why) + ")");

        var monPrefab = ZNetScene.instance.GetPrefab("PT_RuneMonolith");
        // Ten units ahead of the player, dropped to solid ground when a height is found.
        var at = p.transform.position + p.transform.forward * 10f;
        if (ZoneSystem.instance.GetSolidHeight(at, out var ground))
            at.y = ground;
        var made = monPrefab != null ? UnityEngine.Object.Instantiate(monPrefab, at, Quaternion.identity) : null;
        yield return W(1.5f);
        // Falls back to a lookup at the spot when the instance has no RuneMonolith in its
        // children.
        var mon = made != null ? made.GetComponentInChildren<RuneMonolith>() ?? RuneMonolith.At(at) : null;
        // Without a valid monolith view nothing later can be keyed, so the raw instance and the
        // mist are removed and the test ends here.
        if (mon == null || mon.View == null || !mon.View.IsValid()) { Qual(false, "monolith placed"); if (made != null) UnityEngine.Object.Destroy(made); CorruptZones.Clear(p.transform.position, 3000f); Done(); yield break; }
        // The place key rounds x and z: a monolith at (103.6, 40, -7.2) gives "104_-7", used later
        // to find keys and marks.
        at = mon.transform.position;
        var place = Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z);
        // Written onto the guard as pt_mono_at and compared with each half's value.
        var key = MonolithGuards.KeyAt(at);
        // Every spawned creature goes here so the finally block destroys it, however the try ends,
        // including the early yield break.
        var made2 = new List<Character>();
        try
        {
            Floor();
            // Calls Toggle only when the stone is not already corrupt, so the assertion below sees
            // a corrupted stone.
            if (!MonolithRunes.IsCorrupt(mon.gameObject))
                MonolithRunes.Toggle(mon.gameObject);
            Qual(MonolithRunes.IsCorrupt(mon.gameObject), "stone is corrupted");
            // With guards off, the siege part is skipped, but the finally block still removes the
            // monolith and mist.
            if (!MonolithGuards.On)
            {
                Line("  SKIP guards are off in this config (monolith guard count 0)");
            }
            else
            {
                Qual(MonolithGuards.Wake(p, at), "Wake starts the corrupted siege");
                yield return W(1f);
                Heal();
                var champ = RunicBiomeKin.For(Heightmap.Biome.Mistlands, RunicBiomeKin.Slot.Champion, 0);
                Qual(champ != null && RunicBiomeKin.Species(champ) == "SeekerBrute",
                    "mist champion is a Seeker Soldier (" + champ?.name + ")");
                // Leaving here still runs the finally block.
                if (champ == null) { Done(); yield break; }

                // Places the clone at an offset of (5, 0, 2) from the monolith, lifted 0.15 above
                // the ground found there.
                var spot = at + new Vector3(5, 0, 2);
                if (ZoneSystem.instance.GetSolidHeight(spot, out var g))
                    spot.y = g + 0.15f;
                var guardObj = UnityEngine.Object.Instantiate(champ, spot, Quaternion.identity);
                var guard = guardObj.GetComponent<Character>();
                made2.Add(guard);
                RunicBiomeKin.Reroll(guardObj);
                BlightMist.MarkMist(guard, spot);
                // These ZDO fields make the clone look like a siege guard for this monolith, with
                // a deadline 600 s past network time.
                var gz = guard.m_nview.GetZDO();
                gz.Set("pt.crar.done", true);
                gz.Set("pt.crar", 0);
                gz.Set("pt.crmod", 0);
                gz.Set("pt.lair.event-mob", true);
                gz.Set("pt_mono_at", key);
                gz.Set("pt_mono_until", (long)(ZNet.instance.GetTimeSeconds() + 600));
                guard.m_faction = Character.Faction.ForestMonsters;
                guardObj.AddComponent<MonolithGuard>().Home = at;
                EnemyDifficulty.Ensure(guard);
                // Restores full health after EnemyDifficulty.Ensure, which may change the maximum.
                guard.SetHealth(guard.GetMaxHealth());
                Calm(made2);
                yield return W(2.5f);
                Qual(guard != null && !guard.IsDead() && BlightMist.IsBlighted(guard), "the blighted soldier guard stands");
                Floor();
                Heal();

                // t1868 core: the split, forced so the halving and invariants are always verified
                var parentId = Utils.GetPrefabName(guardObj);
                var maxHpParent = guard.GetMaxHealth();
                var splitAt = guard.transform.position;
                // Split is not public, so it is called by reflection with the creature and its
                // position before the lethal hit.
                AccessTools.Method(typeof(RarityMods2), "Split")
                    .Invoke(null, new object[] { guard, splitAt });
                // A ten-million-point hit from the player, so the parent dies whatever its
                // scaling.
                var blow = new HitData { m_point = splitAt, m_dir = Vector3.down };
                blow.m_damage.m_damage = 10000000f;
                blow.SetAttacker(p);
                guard.Damage(blow);
                yield return W(0.5f);
                // Every character that passes IsMonolithBorn counts as a half; at least two are
                // expected.
                List<Character> halves = Character.GetAllCharacters()
                    .Where(IsMonolithBorn).ToList();
                made2.AddRange(halves);
                Calm(halves);
                Qual(halves.Count >= 2, $"the soldier split into {halves.Count} halves");
                foreach (var half in halves)
                {
                    // One Qual per half; the message prints each condition separately so a failure
                    // shows which one broke.
                    Qual(Utils.GetPrefabName(half.gameObject) == parentId && BlightMist.IsBlighted(half)
                        && half.m_nview.GetZDO().GetString("pt_mono_at", "") == key
                        && BlightMist.NoVanillaLoot(half),
                        $"half {Utils.GetPrefabName(half.gameObject)}: blighted {BlightMist.IsBlighted(half)}, guard {half.m_nview.GetZDO().GetString("pt_mono_at", "") == key}, no vanilla loot {BlightMist.NoVanillaLoot(half)}, hp {half.GetHealth():0}/{half.GetMaxHealth():0} (parent max {maxHpParent:0})");
                }
                // Reads the private static list named halves; the cast assumes it is a
                // List<Character>.
                var siege = (List<Character>)AccessTools.Field(typeof(MonolithGuards), "halves").GetValue(null);
                Qual(halves.All(siege.Contains), $"the siege tracks the halves ({siege.Count})");
                // HalvesDown is static and takes no arguments; while halves live it must return
                // false.
                var halfDown = AccessTools.Method(typeof(MonolithGuards), "HalvesDown");
                Qual(!(bool)halfDown.Invoke(null, null), "early victory waits for living halves");

                yield return W(6f);
                // After 6 s the halves are found again with KnownHalf. The count must match and
                // all must pass PairedHalf; the ordinary-soldier count is only printed.
                List<Character> alive = Character.GetAllCharacters().Where(KnownHalf).ToList();
                var others = Character.GetAllCharacters().Count(AnySoldier);
                Qual(live && alive.Count == halves.Count && alive.All(PairedHalf),
                    $"after 6 s in the mist: {alive.Count}/{halves.Count} halves still {parentId}; ordinary seekers at the spot {others}");
                foreach (var h in alive)
                    Line($"    {Utils.GetPrefabName(h.gameObject)} hp {h.GetHealth():0}/{h.GetMaxHealth():0}, faction {h.GetFaction()}");
                foreach (var h in alive)
                {
                    // Same lethal hit as the parent, one per surviving half, so HalvesDown should
                    // turn true a second later.
                    var kill = new HitData { m_point = h.transform.position, m_dir = Vector3.down };
                    kill.m_damage.m_damage = 10000000f;
                    kill.SetAttacker(p);
                    h.Damage(kill);
                }
                yield return W(1f);
                Qual((bool)halfDown.Invoke(null, null), "killed halves count as down for the siege");
                MonolithGuards.Drop();
                yield return W(1f);
            }
        }
        finally
        {
            // Skips creatures already gone or with an invalid view; ownership is claimed before
            // the networked destroy.
            foreach (var ch in made2)
                if (ch != null && ch.m_nview != null && ch.m_nview.IsValid())
                {
                    ch.m_nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(ch.gameObject);
                }
            // Ends the siege only if it is still live, for example after an early exit.
            if (MonolithGuards.Live)
                MonolithGuards.Drop();
            // forget the place and its stale marks, then remove the monolith
            foreach (var k in new[] { "pov_mono_gen_" + place, "pov_mono_drained_" + place, MonolithGuards.WorldKeyAt(at) })
                if (WorldKeys.Has(k))
                    WorldKeys.Remove(k);
            // Removes the player's uniques and the stale custom mark tied to this place key.
            p.m_uniques.RemoveWhere(n => n.StartsWith(DelayQuests.KnownPrefix + place));
            p.m_customData.Remove("pt.mono.stale." + place);
            // Prefers the networked destroy of the monolith's view, else destroys the raw
            // instance.
            if (mon != null && mon.View != null && mon.View.IsValid())
            {
                mon.View.ClaimOwnership();
                ZNetScene.instance.Destroy(mon.View.gameObject);
            }
            else if (made != null)
            {
                UnityEngine.Object.Destroy(made);
            }
            CorruptZones.Clear(p.transform.position, 3000f);
            // Called with ?. so nothing runs when there is no current Progress.
            Progress.Current?.AfterChange();
        }
        Done();
    }

    // drop rates and amounts of a starred greydwarf
    static IEnumerator Hypers(Player p)
    {
        Clear(p);
        Rows();
        // Spawned eight units ahead; the list is reused for Still and Gone.
        var m = RaMob("Greydwarf", p.transform.position + Fw(p) * 8f, 100000f);
        var dead = new List<Character> { m };
        yield return W(ArenaFlat);
        Still(dead);
        var cd = m != null ? m.GetComponent<CharacterDrop>() : null;
        // Without a drop table there is nothing to roll, so the test reports a skip and removes
        // the mob.
        if (cd == null) { Line("  t1091 SKIP: no greydwarf drop table"); Gone(dead); yield break; }
        var before = CharacterDrop.s_pseudoCounter;
        // Snapshot of the shared pseudo-random drop counter, since the thousands of rolls below
        // may change it; the finally block writes it back.
        var saved = new List<KeyValuePair<int, int>>(before);
        var trophies = new List<string>();
        try
        {
            // Sets two modifiers so the report can show they add no extra loot.
            RarityMods.Set(m, RarityMods.Mod.Swift | RarityMods.Mod.Furious);
            // Levels 1, 2, 3 and 5 are 0, 1, 2 and 4 stars.
            foreach (var lvl in new[] { 1, 2, 3, 5 })
            {
                m.SetLevel(lvl);
                yield return null;
                var stars = lvl - 1;
                var ext = CreatureStars.ExtraLoot(cd);
                // Extra loot is LootBonus per star only when rarity works and levels are not
                // foreign. With a bonus of 0.5 at 2 stars it is 1.0, doubling amounts.
                var expectedExtra = CreatureRarity.Working && !CreatureStars.ForeignLevels ? RarityRoll.LootBonus * stars : 0f;

                // measured drop rates and amounts over many rolls
                var hits = new Dictionary<GameObject, int>();
                var amounts = new Dictionary<GameObject, long>();
                const int rounds = 2000;
                // Over 2000 rolls, hits counts each appearance of a prefab in a list, and amounts
                // sums its quantities.
                for (var i = 0; i < rounds; i++)
                    foreach (var kv in cd.GenerateDropList())
                        if (kv.Key != null)
                        {
                            hits[kv.Key] = hits.TryGetValue(kv.Key, out var h0) ? h0 + 1 : 1;
                            amounts[kv.Key] = (amounts.TryGetValue(kv.Key, out var a0) ? a0 : 0L) + kv.Value;
                        }
                var lines = new List<string>();
                foreach (var e0 in cd.m_drops)
                {
                    if (e0?.m_prefab == null)
                        continue;
                    // Estimates the base amount from 400 samples, unscaled for dontScale rows,
                    // else through ScaleDrops.
                    float mean = 0f;
                    const int n = 400;
                    for (var i = 0; i < n; i++)
                        mean += e0.m_dontScale
                            ? UnityEngine.Random.Range(e0.m_amountMin, e0.m_amountMax)
                            : Game.instance.ScaleDrops(e0.m_prefab, e0.m_amountMin, e0.m_amountMax);
                    mean /= n;
                    // The expected rate is the table chance capped at 1, whatever the star count.
                    var exp = Mathf.Min(1f, e0.m_chance);
                    var expAmt = e0.m_onePerPlayer ? 1f : mean;
                    var trophy = CreatureStars.Trophy(e0.m_prefab);
                    var own = CreatureStars.Single(e0.m_prefab);
                    // Only rows that are neither trophy nor single get the star multiplier, capped
                    // at 100: a mean of 2 with extra 1 expects 4.
                    if (!trophy && !own)
                        expAmt = Mathf.Min(100f, expAmt * (1f + expectedExtra));
                    var h = hits.TryGetValue(e0.m_prefab, out var hn) ? hn : 0;
                    var rate = h / (float)rounds;
                    // The amount is the average per roll that dropped the item, not per roll
                    // overall.
                    var amt = h > 0 ? amounts[e0.m_prefab] / (float)h : 0f;
                    // For level-multiplied rows it also prints the chance doubled per star: 0.1 at
                    // 2 stars would be 0.4, capped at 1.
                    lines.Add($"{e0.m_prefab.name} rate {F(rate, "0.000")} (exp {F(exp, "0.000")}" + (e0.m_levelMultiplier && stars > 0 ? $", vanilla x2/star would be {F(Mathf.Min(1f, e0.m_chance * (1 << stars)), "0.000")}" : "") + $"), amount {F(amt, "0.00")} (exp {F(expAmt, "0.00")}" + (trophy || own ? ", not multiplied" : ", x" + F(1f + expectedExtra, "0.##")) + ")");
                    if (trophy)
                        trophies.Add($"{stars}★ {F(rate, "0.000")} (exp {F(exp, "0.000")})");
                }
                // Names prefabs that dropped but have no entry in the table.
                var expRows = hits.Keys.Where(g => !cd.m_drops.Any(e => e.m_prefab == g)).Select(g => g.name).ToArray();
                Line($"  t1091/t1119 greydwarf {stars}★ with {RarityRoll.ModCount(m)} modifiers, our extra {F(ext, "0.##")} (exp {F(expectedExtra, "0.##")} = stars only; modifiers/monster power/item quantity add 0), {rounds} rolls: {string.Join("; ", lines)}" + (expRows.Length > 0 ? "; rows not in its table: " + string.Join(AgComma, expRows) : "") + " (expected rates at the vanilla 0★ chance, amounts x1 / x1.5 / x2 / x3 on non-trophy rows at 0/1/2/4★ with the default 0.5)");
            }
        }
        finally
        {
            // Clears the counter and re-adds every saved pair, discarding all changes from the
            // rolls.
            CharacterDrop.s_pseudoCounter.Clear();
            foreach (var kv in saved)
                CharacterDrop.s_pseudoCounter[kv.Key] = kv.Value;
            if (m != null)
                RarityMods.Set(m, RarityMods.Mod.None);
        }
        Line("  t1091 trophy rate by stars: " + string.Join(AgComma, trophies) + " (expected near the 0★ chance at every level; the pseudo-random counter evens it out)");

        // the monolith player share: trophies stripped
        var mi = AccessTools.Method(AccessTools.Inner(typeof(MonolithGuards), "LootEruption"), "IsTrophy");
        bool TrophyShare(string name)
        {
            var go = ZNetScene.instance.GetPrefab(name);
            // Returns false for an unknown prefab; a prefab without ItemDrop passes null shared
            // data.
            return go != null && (bool)mi.Invoke(null, new object[] { go.GetComponent<ItemDrop>()?.m_itemData?.m_shared, 5 });
        }
        Line("  t1091 no table: greydwarf " + RarityLoot.NoTable(m) + " (expected False); monolith share skips trophies: TrophyGreydwarf " + TrophyShare("TrophyGreydwarf") + ", Resin " + TrophyShare("Resin") + " (expected True, False)");
        // Removes the greydwarf once every check is printed.
        Gone(dead);
    }

}
}
