/*
 * Drives the player through a scripted run of in-game checks and prints one ok or FAIL row per
 * check, plus a closing tally of failures. It first places a fresh rune stone and writes a won
 * siege into the stone's ZDO. It then renews the stone and checks it from the renewing player's
 * side and from a simulated second player's memory, before raising plain guards, corrupted guards
 * and elites beside it. Nested finally blocks put back every world key, unique and custom-data
 * entry touched, and destroy the stone and spawned creatures on every path out. The second half
 * gives runes, travels to the nearest crypt or cave in the world's location list, and toggles that
 * dungeon's cleared key and renewal lease to test refusal, spending, renewal and refund.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using static PassiveTree.DomeExit;

namespace PassiveTree
{
    /// <summary>
    /// In-game checks of t1027's surviving levers:
    /// a) a renewed stone has nothing of its finished siege left (t1881/t1888),
    /// b) corrupted monolith elites spawn at full health (t1869),
    /// c) a corrupted guard's pile has no vanilla drop table,
    /// d) a Great Rune of Awakening used in reach of a cleared dungeon's entrance
    ///    renews that dungeon, and a refused request refunds the rune.
    /// a-c run on a stone of their own, made here and removed afterwards.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>
        /// A Unity coroutine: each yield hands control back to the game loop, so the waits between
        /// steps let spawns, network state and teleports settle. p is read throughout, for its
        /// inventory, uniques, custom data and position.
        /// </summary>
        private static IEnumerator T1027MonoStep(Player p)
        {
            // Every exit below, including each early yield break, ends with ErrStop, so the
            // capture opened here is always closed and printed on the "errors:" row.
            SelfTest.ErrStart();
            // Raised only by the local Check function, which captures this variable, so a failed
            // check anywhere in the coroutine counts toward the final tally.
            int bad = 0;
            // The stone is made here and removed afterwards.
            SelfTest.Clear(p);
            SelfTest.Rows();

            // God mode keeps the player alive while guards and elites rise a few metres away.
            p.SetGodMode(true);
            // Yielding the nested enumerator runs ToArena to its end before the next step. The
            // arena is also where part d expects no dungeon entrance in reach.
            yield return SelfTest.ToArena(p);

            SelfTest.Line("  -- a) monolith renewal after a won siege");
            GameObject prefab = ZNetScene.instance.GetPrefab("PT_RuneMonolith");
            // The spot is 10 m ahead of the player. It is dropped to the solid ground height when
            // one is found; otherwise the player's own height is kept.
            Vector3 at = p.transform.position + p.transform.forward * 10f;
            if (ZoneSystem.instance.GetSolidHeight(at, out float ground, 1000))
                at.y = ground;
            // A missing prefab leaves mono null, which makes made null and takes the early exit
            // below.
            GameObject mono = prefab != null ? UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity) : null;
            yield return SelfTest.W(1.5f);
            // The component is looked for on the instance first; RuneMonolith.At(at) is the
            // fallback lookup by position.
            RuneMonolith made = (mono != null) ? (mono.GetComponentInChildren<RuneMonolith>() ?? RuneMonolith.At(at)) : null;
            Check(made != null && made.View != null && made.View.IsValid(), "monolith placed and networked");
            // The try whose finally removes the stone has not been entered yet, so this exit
            // removes the instance itself.
            if (made == null || made.View == null || !made.View.IsValid())
            {
                if (mono != null) UnityEngine.Object.Destroy(mono);
                SelfTest.Clear(p);
                SelfTest.Line("  t1027mono: " + bad + " problem(s)");
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }
            // at is snapped to the stone's real position, so every key derived from it below
            // matches the stone.
            at = made.transform.position;
            // Example: a stone at x 123.6, z -45.2 gives "124_-45", which is used in keys such as
            // "pov_mono_gen_124_-45".
            string place = Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z);
            ZDO zdo = made.View.GetZDO();
            try
            {
                // The player takes ownership of the stone's view before writing its ZDO fields.
                made.View.ClaimOwnership();
                // This block writes a siege record (state, participant list, siege number) that
                // the two preconditions below must accept as a stored victory for p.
                zdo.Set("pt_mono_state", 2);
                zdo.Set("pt_mono_who", Join(new HashSet<long> { p.GetPlayerID() }));
                // The siege number is server time in milliseconds, set one minute back. Example:
                // 5000.25 s gives 5000250 ms, and the stored number is 4940250.
                long sid = (long)(ZNet.instance.GetTimeSeconds() * 1000) - 60000L;
                zdo.Set("pt_mono_sid", sid);
                // Read is called so the guard logic takes in the written record before Won is
                // asked; its out values are not needed.
                MonolithGuards.Read(at, out int _, out float _, out int _, out int _, out int _);
                Check(MonolithGuards.Won(p, at), "precondition: the stored victory is recorded for the participant");
                // Drain runs only as part of this check; if it returns false, && skips Drained.
                Check(Monoliths.Drain(p, at) && Monoliths.Drained(p, at), "precondition: the stone is drained");
                // These baselines let the later checks require exactly one generation step and an
                // unchanged point count.
                int gen0 = Monoliths.Generation(at);
                int count0 = Monoliths.Count(p);

                Check(Monoliths.Renew(p, at, false), "Renew returns true");
                // If Renew left a siege live, it is dropped and the participant list blanked, so
                // the record checks after the wait see the renewed stone rather than a running
                // siege.
                if (MonolithGuards.Live)
                {
                    MonolithGuards.Drop();
                    zdo.Set("pt_mono_who", "");
                }
                yield return SelfTest.W(1.5f);

                // Read runs again after renewal, and the checks below require that it does not
                // bring the old victory back.
                MonolithGuards.Read(at, out int _, out float _, out int _, out int _, out int _);
                Check(Monoliths.Generation(at) == gen0 + 1, $"generation {gen0} -> {Monoliths.Generation(at)}");
                Check(zdo.GetInt("pt_mono_state", 0) == 0 && zdo.GetString("pt_mono_who", "") == "",
                    $"the stone's siege record is cleared (state {zdo.GetInt("pt_mono_state", 0)}, who '{zdo.GetString("pt_mono_who", "")}')");
                Check(!Monoliths.Drained(p, at), "renewed stone is not drained");
                Check(!MonolithGuards.Won(p, at), "renewed stone is not won again by Read (t1881/t1888)");
                Check(zdo.GetInt(Monoliths.GenKey, 0) == gen0 + 1, $"the stone's ZDO carries generation {zdo.GetInt(Monoliths.GenKey, 0)} (expected {gen0 + 1})");
                Check(Monoliths.Count(p) == count0, $"monolith points kept after renewal ({count0} -> {Monoliths.Count(p)})");

                // Another player's memory is read too, and 'A's renewed state must survive it.
                string genKey = "pov_mono_gen_" + place;
                // genWas, worldWas and worldHad hold what was there before, so the finally can put
                // it back exactly. worldHad is taken separately because the world key can exist
                // with no value.
                string worldKey = MonolithGuards.WorldKeyAt(at);
                WorldKeys.Get(genKey, out string genWas);
                WorldKeys.Get(worldKey, out string worldWas);
                bool worldHad = WorldKeys.Has(worldKey);
                // Example: gen0 0 gives no suffix; gen0 3 gives "#3", so stampNew becomes
                // "pt.mono.124_-45#3".
                string suffix = gen0 > 0 ? "#" + gen0 : "";
                string stampNew = "pt.mono." + place + suffix;
                string keyNew = MonolithGuards.KeyAt(at) + suffix;
                // Only entries added by this block are removed in the finally; ones p already had
                // stay.
                bool stampHad = p.m_uniques.Contains(stampNew);
                bool keyHad2 = p.m_uniques.Contains(keyNew);
                try
                {
                    // WorldKeys.Set takes a "key value" string. This writes the second player's
                    // remembered generation as gen0, or removes it when gen0 is 0.
                    if (gen0 > 0)
                        WorldKeys.Set(genKey + " " + gen0);
                    else
                        WorldKeys.Remove(genKey);
                    // The world victory key, the stamp and the key added next all carry the old
                    // generation gen0, as if written before the renewal.
                    WorldKeys.Set(worldKey + " " + gen0);
                    p.m_uniques.Add(stampNew);
                    p.m_uniques.Add(keyNew);

                    // B saw the old state. The stone carries the new one.
                    Check(Monoliths.Generation(at) == gen0 + 1, $"B: generation read from the stone {Monoliths.Generation(at)} (B's own memory {gen0})");
                    Check(!Monoliths.Drained(p, at), "B: the renewed stone is not drained for B");
                    Check(!MonolithGuards.Won(p, at), "B: the renewed stone is not won for B (B's old victory belongs to generation " + gen0 + ")");
                    // The world key is now set with no generation value, in the legacy form the
                    // next check expects to be ignored.
                    WorldKeys.Set(worldKey);
                    Check(!MonolithGuards.WorldWon(at), "B: a legacy victory without a generation does not hold the renewed stone");
                    Check(Monoliths.Count(p) == count0, $"B: points from the old drain stay ({Monoliths.Count(p)})");

                    // Seeing the stone adopts its generation into B's memory.
                    Monoliths.Remember(at);
                    Check(WorldKeys.Get(genKey, out string stored) && stored == (gen0 + 1).ToString(), "B: seeing the stone stores generation " + stored + " in B's memory");
                }
                finally
                {
                    // The restore runs in reverse of the setup, so the renewing player's state is
                    // exactly as before the second-player simulation.
                    if (!stampHad) p.m_uniques.Remove(stampNew);
                    if (!keyHad2) p.m_uniques.Remove(keyNew);
                    if (genWas != null) WorldKeys.Set(genKey + " " + genWas);
                    else WorldKeys.Remove(genKey);
                    if (worldHad) WorldKeys.Set(worldKey + (string.IsNullOrEmpty(worldWas) ? "" : " " + worldWas));
                    else WorldKeys.Remove(worldKey);
                }
                // Run after the finally, this shows the restore did not turn the renewed stone
                // back into a drained or won one.
                Check(!Monoliths.Drained(p, at) && !MonolithGuards.Won(p, at), "A's renewed state restored");

                // A late stale outcome of the previous battle is still in the record.
                zdo.Set("pt_mono_state", 2);
                zdo.Set("pt_mono_who", Join(new HashSet<long> { p.GetPlayerID() }));
                zdo.Set("pt_mono_sid", sid);
                zdo.Set("pt_mono_ogen", gen0);
                // Four reads spaced ArenaBumpsMax apart give the guard logic several chances to
                // accept the stale record before the check.
                for (int t = 0; t < 4; t++)
                {
                    MonolithGuards.Read(at, out int _, out float _, out int _, out int _, out int _);
                    yield return SelfTest.W(ArenaBumpsMax);
                }
                Check(!MonolithGuards.Won(p, at), $"a late stale outcome (siege {sid} <= stale mark {MonolithGuards.StaleMark(p, at)}) does not re-win the renewed stone");
                // The siege number is now past the stale mark, but ogen still names the old
                // generation, so only the generation can reject it.
                zdo.Set("pt_mono_sid", MonolithGuards.StaleMark(p, at) + 500L);
                MonolithGuards.Read(at, out int _, out float _, out int _, out int _, out int _);
                Check(!MonolithGuards.Won(p, at), "an outcome of the previous generation does not count even with a fresh siege number (another character's late record)");
                // A siege number of 0 stands for an outcome with no number at all.
                zdo.Set("pt_mono_sid", 0L);
                MonolithGuards.Read(at, out int _, out float _, out int _, out int _, out int _);
                Check(!MonolithGuards.Won(p, at), "a legacy outcome (no siege number) does not re-win the renewed stone");
                // With the current generation and a number beyond the stale mark, the outcome must
                // count. This shows the rejections above come from the record and not from Won
                // never returning true.
                zdo.Set("pt_mono_ogen", Monoliths.Generation(at));
                zdo.Set("pt_mono_sid", MonolithGuards.StaleMark(p, at) + 1000L);
                MonolithGuards.Read(at, out int _, out float _, out int _, out int _, out int _);
                Check(MonolithGuards.Won(p, at), "a victory of a later siege is recorded");

                // Refill marks every stone stale.
                string all = "pt.mono.stale.all";
                // allWas is saved so the global stale entry can be restored or removed after
                // MarkAllStale writes it.
                p.m_customData.TryGetValue(all, out string allWas);
                MonolithGuards.MarkAllStale(p);
                // The mark must be within 2000 ms of now. Example: server time 6000 s needs a mark
                // of at least 5998000.
                Check(MonolithGuards.StaleMark(p, at) >= (long)(ZNet.instance.GetTimeSeconds() * 1000) - 2000, "MarkAllStale moves the stale mark to now (Refill)");
                if (allWas != null)
                    p.m_customData[all] = allWas;
                else
                    p.m_customData.Remove(all);

                // Back to the plain renewed state for the guard check.
                zdo.Set("pt_mono_state", 0);
                zdo.Set("pt_mono_who", "");
                if (WorldKeys.Has(MonolithGuards.WorldKeyAt(at)))
                    WorldKeys.Remove(MonolithGuards.WorldKeyAt(at));
                p.m_uniques.Remove(Monoliths.Stamp(MonolithGuards.KeyAt(at)));
                Check(!MonolithGuards.Won(p, at), "reset to renewed for the guard check");

                // Rich-text tags are stripped and newlines become " | ", so the hover fits one log
                // row. Example: "<b>Stone</b>\nReady" becomes "Stone | Ready".
                string hover = Regex.Replace(made.GetHoverText(), "<[^>]+>", "").Replace("\n", " | ");
                SelfTest.Line("  hover: " + hover);

                if (!MonolithGuards.On)
                    SelfTest.Line("  SKIP guards are off in this config (monolith guard count 0) - guard rise not checked");
                else
                {
                    Check(MonolithGuards.Wake(p, at), "Wake starts the siege at the renewed stone");
                    List<Character> rose = new List<Character>();
                    // Polls every 0.5 s for up to 80 tries (40 s), and stops as soon as any guard
                    // is found.
                    for (int tries = 0; tries < 80 && rose.Count == 0; tries++)
                    {
                        yield return SelfTest.W(0.5f);
                        rose = GuardsAt(at);
                    }
                    Check(rose.Count > 0, $"guards rose: {rose.Count}");
                    foreach (Character c in rose)
                        SelfTest.Line($"    {Utils.GetPrefabName(c.gameObject)} lvl {c.GetLevel()} hp {c.GetHealth():0}/{c.GetMaxHealth():0}");
                    MonolithGuards.Drop();
                    yield return SelfTest.W(1f);
                }

                SelfTest.Line("  -- b) corrupted monolith elites spawn at full health");
                // Toggle flips the state, so it is called only when the stone is not already
                // corrupt.
                if (!MonolithRunes.IsCorrupt(made.gameObject))
                    MonolithRunes.Toggle(made.gameObject);
                Check(MonolithRunes.IsCorrupt(made.gameObject), "stone is corrupted");
                if (MonolithGuards.On)
                {
                    Check(MonolithGuards.Wake(p, at), "Wake starts the corrupted siege");
                    List<Character> risen = new List<Character>();
                    for (int tries = 0; tries < 80 && risen.Count == 0; tries++)
                    {
                        yield return SelfTest.W(0.5f);
                        risen = GuardsAt(at);
                    }
                    // After the first guard appears, another half second and a fresh list bring in
                    // guards that rose a little later.
                    yield return SelfTest.W(0.5f);
                    risen = GuardsAt(at);
                    Check(risen.Count > 0, $"corrupted guards rose: {risen.Count}");
                    foreach (Character c in risen)
                    {
                        // A guard counts as full when its health is within 0.5 of its maximum and
                        // above 1.5. Example: a maximum of 1200 needs at least 1199.5.
                        bool full = c.GetHealth() >= c.GetMaxHealth() - 0.5f && c.GetHealth() > 1.5f;
                        Check(full && BlightMist.IsBlighted(c),
                            $"live guard {Utils.GetPrefabName(c.gameObject)} lvl {c.GetLevel()} blighted {BlightMist.IsBlighted(c)} hp {c.GetHealth():0.0}/{c.GetMaxHealth():0.0}");
                    }
                    MonolithGuards.Drop();
                    yield return SelfTest.W(1f);
                }

                // Declared outside the inner try, so its finally destroys every creature spawned,
                // including the control added later.
                List<Character> minions = new List<Character>();
                try
                {
                    RunicBiomeKin.Slot[] slots = {
                        RunicBiomeKin.Slot.Common,
                        RunicBiomeKin.Slot.Brute,
                        RunicBiomeKin.Slot.Special,
                    };
                    for (int i = 0; i < slots.Length; i++)
                    {
                        RunicBiomeKin.Slot slot = slots[i];
                        GameObject prefab2 = RunicBiomeKin.For(Heightmap.Biome.Mistlands, slot, 7U);
                        if (prefab2 == null)
                        {
                            SelfTest.Line("    no mist prefab for " + slot);
                            continue;
                        }
                        // Elites stand 6 m along x from the stone, in rows 3 m apart. Because the
                        // offset uses minions.Count, a skipped slot leaves no gap.
                        Vector3 pos = at + new Vector3(6f, 0f, 3f * minions.Count);
                        if (ZoneSystem.instance.GetSolidHeight(pos, out float g, 1000))
                            pos.y = g + 0.15f;
                        GameObject spawned = UnityEngine.Object.Instantiate(prefab2, pos, Quaternion.identity);
                        Character ch = spawned.GetComponent<Character>();
                        minions.Add(ch);
                        // The order matters: the prefab's base health is read before level 3 and
                        // the difficulty scaling change the maximum. Health is then filled to the
                        // new maximum before the ward is given without refill.
                        RunicBiomeKin.Reroll(spawned);
                        BlightMist.MarkMist(ch, pos);
                        float prefabHp = ch.m_health;
                        ch.SetLevel(3);
                        EnemyDifficulty.Ensure(ch);
                        ch.SetHealth(ch.GetMaxHealth());
                        RuneWard.Give(ch, 0.4f, false);
                        RuneWard ward = RuneWard.Of(ch);
                        // The printed factor is max health over the larger of 1 and prefab health
                        // × 3 × 0.6. Example: prefab 500 gives 900, so a maximum of 1350 prints
                        // 1.50.
                        Check(ch.GetHealth() >= ch.GetMaxHealth() - 0.5f && ch.GetHealth() > 1.5f,
                            $"elite {Utils.GetPrefabName(spawned)} lvl {ch.GetLevel()}: hp {ch.GetHealth():0.0}/{ch.GetMaxHealth():0.0}, ward {ward?.Current:0.0}/{ward?.Max:0.0}, prefab hp {prefabHp:0}, health factor ~{ch.GetMaxHealth() / Mathf.Max(1f, prefabHp * 3f * 0.6f):0.00}");
                    }
                    // Half a second later each elite must still be above 1.5 health, not just at
                    // spawn.
                    yield return SelfTest.W(0.5f);
                    foreach (Character ch in minions)
                        if (ch != null)
                            Check(ch.GetHealth() > 1.5f, $"a moment later {Utils.GetPrefabName(ch.gameObject)} still has {ch.GetHealth():0.0} hp");

                    SelfTest.Line("  -- c) corrupted guard pile has no vanilla table");
                    // Drops is private and reached by reflection. It returns (prefab name, count)
                    // rows for a CharacterDrop, and each elite must get none.
                    MethodInfo drops = AccessTools.Method(typeof(MonolithGuards), "Drops");
                    foreach (Character ch in minions)
                    {
                        CharacterDrop cd = ch != null ? ch.GetComponent<CharacterDrop>() : null;
                        if (cd == null) continue;
                        List<KeyValuePair<string, int>> rows = (List<KeyValuePair<string, int>>)drops.Invoke(null, new object[] { cd });
                        Check(rows.Count == 0, Utils.GetPrefabName(ch.gameObject) + " pile rows: " + (rows.Count == 0 ? AgNone : string.Join(AgComma, rows.Select(r => r.Key + " x" + r.Value))));
                    }
                    // An unmarked Seeker serves as a control: it must still roll its normal table,
                    // which shows an empty pile above comes from the marking.
                    GameObject seekerPrefab = ZNetScene.instance.GetPrefab("Seeker");
                    if (seekerPrefab != null)
                    {
                        GameObject plain = UnityEngine.Object.Instantiate(seekerPrefab, at + new Vector3(-6f, 0.5f, 0f), Quaternion.identity);
                        Character plainCh = plain.GetComponent<Character>();
                        minions.Add(plainCh);
                        // Move the control outside the blight mist before asking for its vanilla drop table.
                        CorruptZone blight = CorruptZones.At(plain.transform.position);
                        if (blight != null && blight.Shape != null)
                        {
                            // The control is placed 30 m past the mist shape's Max from its centre
                            // along x. Example: centre (100, 0, 200) and Max 60 give (190, 0,
                            // 200). The rigidbody is moved together with the transform.
                            Vector3 outside = blight.Shape.Center + Vector3.right * (blight.Shape.Max + 30f);
                            plain.transform.position = outside;
                            if (plainCh.m_body != null) plainCh.m_body.position = outside;
                            SelfTest.Line($"  info control Seeker moved out of the blight mist (mist rule t1869): {CorruptZones.At(outside) == null}");
                        }
                        int rolled = 0; string rowsText = "";
                        // Up to 8 rolls, since a single roll of a drop table can come up empty.
                        for (int tries = 0; tries < 8 && rolled == 0; tries++)
                        {
                            List<KeyValuePair<string, int>> rows = (List<KeyValuePair<string, int>>)drops.Invoke(null, new object[] { plainCh.GetComponent<CharacterDrop>() });
                            rolled = rows.Count;
                            rowsText = string.Join(AgComma, rows.Select(r => r.Key + " x" + r.Value));
                        }
                        Check(rolled > 0, "control: an unmarked Seeker still rolls its table (" + rowsText + ")");
                    }
                    else SelfTest.Line("  SKIP no Seeker prefab for the control");
                }
                finally
                {
                    // Only creatures still holding a valid view are destroyed through ZNetScene.
                    foreach (Character c in minions)
                        if (c != null && c.m_nview != null && c.m_nview.IsValid())
                            ZNetScene.instance.Destroy(c.gameObject);
                }
                minions = null;
            }
            finally
            {
                // The outer cleanup removes everything keyed by this place: a live siege, the
                // memory and world keys, every unique starting with "pt.mono." plus the place
                // (suffixed generations included), and the place's stale mark.
                if (MonolithGuards.Live) MonolithGuards.Drop();
                foreach (string k in new[] { "pov_mono_gen_" + place, "pov_mono_drained_" + place, MonolithGuards.WorldKeyAt(at) })
                    if (WorldKeys.Has(k)) WorldKeys.Remove(k);
                p.m_uniques.RemoveWhere(k => k.StartsWith("pt.mono." + place));
                p.m_customData.Remove("pt.mono.stale." + place);
                // A networked stone is destroyed through ZNetScene after taking ownership; an
                // instance without a valid view is destroyed directly.
                if (made != null && made.View != null && made.View.IsValid())
                {
                    made.View.ClaimOwnership();
                    ZNetScene.instance.Destroy(made.View.gameObject);
                }
                else if (mono != null) UnityEngine.Object.Destroy(mono);
                Progress.Current?.AfterChange();
            }
            yield return SelfTest.W(1f);

            // ---------------- d) the Great Rune of Awakening ----------------
            SelfTest.Line("  -- d) Great Rune of Awakening from the bag");
            GameObject runePrefab = ObjectDB.instance.GetItemPrefab("PT_GreatRuneOfAwakening");
            string runeName = runePrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // Three copies keep the rune in the bag for every UseItem below, even after the
            // cleared case spends one.
            SelfTest.Give(p, "PT_GreatRuneOfAwakening"); SelfTest.Give(p, "PT_GreatRuneOfAwakening"); SelfTest.Give(p, "PT_GreatRuneOfAwakening");
            int before = RuneCount();
            Check(DungeonReawaken.EntranceNear(p) == null, "arena: no dungeon entrance in reach");
            // With no entrance in reach, using the rune must leave the count unchanged.
            p.UseItem(null, Rune(), false);
            Check(RuneCount() == before, $"nothing in reach: rune kept ({before} -> {RuneCount()})");

            ZoneSystem zone = ZoneSystem.instance;
            ZoneSystem.LocationInstance best = default;
            float bestDist = float.MaxValue;
            bool found = false;
            // Only crypts and troll caves are considered. A sunken crypt's distance is weighted by
            // 0.66; example: a crypt at 300 m loses to a sunken crypt at 400 m, which counts as
            // 264.
            foreach (var loc in zone.m_locationInstances.Values)
            {
                string name = loc.m_location?.m_prefabName ?? "";
                if (!name.StartsWith("SunkenCrypt") && !name.StartsWith("Crypt") && !name.StartsWith("TrollCave"))
                    continue;
                float d = Utils.DistanceXZ(loc.m_position, p.transform.position);
                if (name.StartsWith("SunkenCrypt"))
                    d *= 0.66f; // prefer a sunken crypt
                if (d < bestDist) { bestDist = d; best = loc; found = true; }
            }
            if (!found)
            {
                SelfTest.Line("  SKIP no dungeon in this world");
                SelfTest.Clear(p);
                SelfTest.Line("  t1027mono: " + (bad == 0 ? "OK" : bad + " problem(s)"));
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }

            SelfTest.Line($"  dungeon {best.m_location.m_prefabName} at {best.m_position}");
            // Lands 2 m above the location, then polls every 0.5 s for up to 40 s until the
            // teleport ends and the dungeon's interior is found.
            p.TeleportTo(best.m_position + Vector3.up * 2f, Quaternion.identity, true);
            for (int tries = 0; tries < 80 && (p.IsTeleporting() || Dungeons.InteriorOf(best.m_position, out _, out _) == null); tries++)
                yield return SelfTest.W(0.5f);
            yield return SelfTest.W(2f);

            {
                string key;
                DungeonGenerator gen = Dungeons.InteriorOf(best.m_position, out Bounds _, out key);
                // Only teleports below height 1000 are considered, and the one nearest the
                // location in the XZ plane is taken as the entrance.
                Teleport entrance = Teleport.FindObjectsByType<Teleport>(FindObjectsSortMode.None)
                    .Where(t => t != null && t.transform.position.y < 1000f)
                    .OrderBy(t => Utils.DistanceXZ(t.transform.position, best.m_position)).FirstOrDefault();
                Check(gen != null && entrance != null, $"interior {gen != null}, entrance {entrance != null}");
                if (gen == null || entrance == null)
                {
                    SelfTest.Clear(p);
                    SelfTest.Line("  t1027mono: " + bad + " problem(s)");
                    SelfTest.Line("  errors: " + SelfTest.ErrStop());
                    yield break;
                }
                // The player stands 5 m from the entrance on the side away from the location
                // centre, facing the entrance. Example: centre (100, 100) and entrance (96, 97)
                // give the direction (-0.8, -0.6), so the spot is (92, 94). If the two coincide,
                // the step goes backward from the entrance's facing.
                Vector3 spawn = entrance.transform.position - best.m_position;
                spawn.y = 0;
                if (spawn.sqrMagnitude < 0.01f) spawn = -entrance.transform.forward;
                Vector3 spot = entrance.transform.position + spawn.normalized * 5f;
                if (zone.GetSolidHeight(spot, out float height, 1000)) spot.y = height + 0.2f;
                p.TeleportTo(spot, Quaternion.LookRotation(entrance.transform.position - spot), true);

                // Waits at most 10 s for this short teleport.
                for (int tries = 0; tries < 20 && p.IsTeleporting(); tries++)
                    yield return SelfTest.W(0.5f);
                yield return SelfTest.W(1f);

                SelfTest.Line($"  standing {Vector3.Distance(p.transform.position, entrance.transform.position):0.0} m from the entrance, reach {DungeonReawaken.Reach:0}, in interior {p.InInterior()}");
                Check(DungeonReawaken.EntranceNear(p) == entrance, "the entrance is found from the bag");
                yield return SelfTest.Shot("t1027mono-entrance", ArenaBumpsMax);

                // key is the cleared mark that InteriorOf returned. Its earlier presence is kept
                // so the finally can restore it.
                bool wasCleared = WorldKeys.Has(key);
                try
                {
                    // ---- not cleared: refused at once, rune kept ----
                    if (wasCleared) WorldKeys.Remove(key);
                    before = RuneCount();
                    p.UseItem(null, Rune(), false);
                    Check(RuneCount() == before, $"not cleared: rune kept ({before} -> {RuneCount()})");

                    // ---- cleared: one rune is spent on the request ----
                    WorldKeys.Set(key);
                    // The wait lets the newly set cleared mark take effect before the rune is
                    // used.
                    yield return SelfTest.W(ArenaBumpsMax);
                    before = RuneCount();
                    p.UseItem(null, Rune(), false);
                    Check(RuneCount() == before - 1, $"cleared: one rune spent on the request ({before} -> {RuneCount()})");

                    // Wait until the renewal has started, then until it has finished.
                    bool seen = false;
                    // The renewal must appear within four frames. The wait for it to end then
                    // allows 120 × 0.25 s = 30 s.
                    for (int tries = 0; tries < 4 && !seen; tries++)
                    {
                        yield return null;
                        seen = DungeonReawaken.Renewing(gen);
                    }
                    for (int tries = 0; tries < 120 && DungeonReawaken.Renewing(gen); tries++)
                        yield return SelfTest.W(0.25f);
                    yield return SelfTest.W(1f);
                    // A count still at before - 1 means no refund arrived, so the owner accepted
                    // the request.
                    Check(!DungeonReawaken.Renewing(gen) && RuneCount() == before - 1,
                        $"renewal ran (lease seen {seen}) and finished; runes now {RuneCount()} (refund would mean the owner refused)");
                    // A running lease makes the owner refuse the next request.
                    gen.m_nview.GetZDO().Set("pt.dungeon.renew-until", (float)ZNet.instance.GetTimeSeconds() + 30f);

                    // ---- refusal: a refused request refunds the rune ----
                    before = RuneCount();
                    // A one-rune copy with its drop prefab is sent directly through the private
                    // Send, bypassing the inventory. A refund therefore shows as the count rising
                    // by one.
                    var drop = runePrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    drop.m_dropPrefab = runePrefab;
                    drop.m_stack = 1;
                    bool asked = (bool)AccessTools.Method(typeof(DungeonReawaken), "Send").Invoke(
                        null, new object[] { p, gen, entrance.transform.position, drop });
                    // Polls every 0.25 s for up to 5 s until the count changes.
                    for (int tries = 0; tries < 20 && RuneCount() == before; tries++)
                        yield return SelfTest.W(0.25f);
                    Check(asked && RuneCount() == before + 1, $"refused request refunds the rune ({before} -> {RuneCount()})");
                    gen.m_nview.GetZDO().Set("pt.dungeon.renew-until", 0f);
                }
                finally
                {
                    // Put the visit's cleared mark and lease back.
                    if (wasCleared) WorldKeys.Set(key);
                    else WorldKeys.Remove(key);
                    // Only the owner of the dungeon's view clears the lease here.
                    if (gen != null && gen.m_nview != null && gen.m_nview.IsValid() && gen.m_nview.IsOwner())
                        gen.m_nview.GetZDO().Set("pt.dungeon.renew-until", 0f);
                }
            }

            // The normal exit prints the same tally and error lines as the early exits.
            SelfTest.Clear(p);
            SelfTest.Line("  t1027mono: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());

            // The single place that raises bad and prints the ok or FAIL row for a check.
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                SelfTest.Line((ok ? "  ok   " : "  FAIL ") + what);
            }

            // Runes are counted by the shared item name taken from the prefab, so every stack of
            // the rune counts.
            int RuneCount() => p.GetInventory().CountItems(runeName);

            // Looks up the rune by the same shared name that RuneCount uses.
            ItemDrop.ItemData Rune() => p.GetInventory().GetItem(runeName);
        }
    }
}
