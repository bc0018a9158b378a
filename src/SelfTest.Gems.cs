/*
 * Runs three in-world self-test steps as coroutines: combat effects, a brand rune on corrupted
 * uniques, and corrupted dust from disenchanting. Each step follows the same order: ErrStart,
 * reset the shared static acBad, clear the player and rows, build the scenario, wait with W, then
 * record each check through Ac. Cleanup comes next, and the step ends with one summary line that
 * closes error capture with ErrStop. Between cases, the combat step calls Rows with no rows and
 * waits ArenaBumpsMax so one case's mods do not carry into the next. The aura case also swaps the
 * player's gem board out and restores it from a saved raw string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GemPlayer = PassiveTree.Gems.GemPlayer;
using GemAuras = PassiveTree.Gems.GemAuras;
using GemHits = PassiveTree.Gems.GemHits;
using GemNode = PassiveTree.Gems.Node;
using BoardState = PassiveTree.Gems.BoardState;
using GearEnvelope = PassiveTree.Loot.GearEnvelope;
using RuneActions = PassiveTree.Loot.RuneActions;
using Disenchant = PassiveTree.Loot.Disenchant;

namespace PassiveTree
{
    // SelfTest: in-game scenario steps for combat and corrupted items. Each step counts
    // its failed checks in acBad and logs a summary line when it is done.
    public static partial class SelfTest
    {
        // --- combat: aftershock, thrown axes, dual wield, throw attack, combo, Storm Crown ---
        /// <summary>
        /// Run the combat (t1116) cases out of the battery.
        /// </summary>
        static IEnumerator Combat1116Step(Player p)
        {
            ErrStart();
            // acBad is static and shared by every step, so it must be zeroed here, or failures
            // left over from an earlier step would show up in this step's summary.
            acBad = 0;
            Clear(p);
            Rows();
            yield return ToArena(p);
            // God mode keeps the player alive through the troll and aura cases; it is turned off
            // only just before the final summary line.
            p.SetGodMode(true);

            // t2354: a sledge slam with the aftershock row strikes the training dummy.
            Vector3 fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
            GameObject dummyPref = ZNetScene.instance.GetPrefab("piece_TrainingDummy");
            // A missing prefab is logged as SKIP through Line rather than passed to Ac, so this
            // case then adds nothing to acBad.
            if (dummyPref == null) { Line("  t2354: SKIP, no piece_TrainingDummy in this game"); }
            else
            {
                // The dummy is placed 2.2 units ahead and rotated by LookRotation(-fwd) to face
                // the player, inside the sledge's reach.
                GameObject d = UnityEngine.Object.Instantiate(dummyPref,
                    p.transform.position + fwd * 2.2f, Quaternion.LookRotation(-fwd));
                yield return W(0.6f);
                Character dummy = d.GetComponentInChildren<Character>();
                ItemDrop.ItemData sledge = Give(p, "SledgeIron");
                yield return Wield(p, sledge, 4f);
                // A chance of 1 limited to slam subjects means every slam should erupt; the
                // ArenaBumpsMax wait lets the new row take effect before the swing.
                Rows(new Mod(Stat.AftershockChance, 1f, false) { Overs = new[] { Subject.Slam } });
                yield return W(ArenaBumpsMax);

                // Erupted is a running counter, so success is judged against the value taken
                // before the swing. struck keeps the largest LastStruck seen over the 3 s window,
                // sampled every 0.1 s, so a later eruption that hits nothing cannot hide an
                // earlier hit.
                int e0 = Aftershock.Erupted, struck = 0;
                Face(p, dummy, true);
                p.AddStamina(999f); p.StartAttack(null, false);
                for (float t = 0; t < 3.0f; t += 0.1f) { yield return W(0.1f); if (Aftershock.Erupted > e0) struck = Mathf.Max(struck, Aftershock.LastStruck); }
                Ac(dummy != null && Aftershock.Erupted > e0 && struck >= 1,
                    "t2354 sledge slam at the training dummy: aftershocks " + (Aftershock.Erupted - e0)
                    + ", creatures the aftershock struck " + struck + " (" + Aftershock.Last + ") (expected 1+, 1+)");
                if (d != null) ZNetScene.instance.Destroy(d);
                p.UnequipItem(sledge);
                Rows();
                yield return W(ArenaBumpsMax);
            }

            // t2321: thrown battleaxes return to the hands, one at a time and both at once.
            Clear(p);
            Rows(new Mod(Stat.HeavyGrip, 1f, false), new Mod(Stat.FreeDualWield, 1f, false));
            yield return W(0.4f);
            ItemDrop.ItemData axe1 = Give(p, "Battleaxe");
            ItemDrop.ItemData axe2 = Give(p, "Battleaxe");
            yield return Wield(p, axe1, 4f);
            // Reserve and Finish are called directly at the player's position, with no projectile
            // in flight. axe2 was never wielded, so this check passes only if Finish places it in
            // the hand left free beside axe1.
            bool r1 = ThrownSlots.Reserve(p, axe2, null);
            ThrownSlots.Finish(p, axe2, true, p.transform.position, Quaternion.identity);
            yield return W(0.6f);
            Ac(r1 && p.IsItemEquiped(axe1) && p.IsItemEquiped(axe2),
                "t2321 one battleaxe in hand, the other returns: both in hand " + p.IsItemEquiped(axe1) + "/" + p.IsItemEquiped(axe2)
                + " (R=" + (p.m_rightItem?.m_shared?.m_name ?? "-") + " L=" + (p.m_leftItem?.m_shared?.m_name ?? "-") + ")");
            p.UnequipItem(axe1, false);
            p.UnequipItem(axe2, false);
            yield return W(ArenaBumpsMax);
            // The single & makes both Reserve calls run even when the first returns false, so axe2
            // is always reserved; r2 is true only if both succeeded.
            bool r2 = ThrownSlots.Reserve(p, axe1, null) & ThrownSlots.Reserve(p, axe2, null);
            ThrownSlots.Finish(p, axe1, true, p.transform.position, Quaternion.identity);
            ThrownSlots.Finish(p, axe2, true, p.transform.position, Quaternion.identity);
            yield return W(0.8f);
            Ac(r2 && p.IsItemEquiped(axe1) && p.IsItemEquiped(axe2),
                "t2321 both battleaxes return at once: both in hand " + p.IsItemEquiped(axe1) + "/" + p.IsItemEquiped(axe2)
                + " (R=" + (p.m_rightItem?.m_shared?.m_name ?? "-") + " L=" + (p.m_leftItem?.m_shared?.m_name ?? "-") + ")");
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);

            // t2342: two one-hand axes with Free Pair sit in both hands.
            Clear(p);
            // This case uses only FreeDualWield, with Form.Flat and without HeavyGrip, since
            // bronze axes are one-handed.
            Rows(new Mod(Stat.FreeDualWield, 1f, false) { Form = Form.Flat });
            yield return W(0.4f);
            ItemDrop.ItemData bronze1 = Give(p, "AxeBronze");
            ItemDrop.ItemData bronze2 = Give(p, "AxeBronze");
            yield return Wield(p, bronze1, 4f);
            yield return W(0.2f);
            // The second Wield must land in the other hand; the log adds Trinkets.HandOccupied so
            // a hand held by a trinket shows up when the check fails.
            yield return Wield(p, bronze2, 4f);
            yield return W(0.4f);
            Ac(p.IsItemEquiped(bronze1) && p.IsItemEquiped(bronze2) && p.m_leftItem != null && p.m_rightItem != null,
                "t2342 two bronze axes with Free Pair: both in hand " + p.IsItemEquiped(bronze1) + "/" + p.IsItemEquiped(bronze2)
                + " (R=" + (p.m_rightItem?.m_shared?.m_name ?? "-") + " L=" + (p.m_leftItem?.m_shared?.m_name ?? "-")
                + ", hand occupied by trinkets " + Trinkets.HandOccupied + ")");
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);

            // t2355: the Throw the Axe row turns the attack into a projectile one, scaled by
            // projectile damage and not by melee damage.
            ItemDrop.ItemData throwAxe = Give(p, "AxeBronze");
            Mod throwRow = new Mod(Stat.WeaponThrow, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Axes } };
            // The three stat sets differ only by one 50% increase, on melee or on projectile.
            // Expected: the melee one stays within 0.01 of the bare damage, and the projectile one
            // exceeds it by more than 0.01.
            StatSet bare = ThrowStats(Array.Empty<Mod>(), throwRow);
            StatSet melee = ThrowStats(new[] { new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Melee } } }, throwRow);
            StatSet proj = ThrowStats(new[] { new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Projectile } } }, throwRow);
            Attack thrown = AltAttacks.Effective(throwAxe, bare);
            // unthrown is built from an empty StatSet, so it shows the axe attack is a projectile
            // one only because of the throw row.
            Attack unthrown = AltAttacks.Effective(throwAxe, new StatSet());
            float dmgBare = Preview.Total(throwAxe, bare, thrown);
            float dmgMelee = Preview.Total(throwAxe, melee, AltAttacks.Effective(throwAxe, melee));
            float dmgProj = Preview.Total(throwAxe, proj, AltAttacks.Effective(throwAxe, proj));
            Ac(thrown != null && ProjectileMods.IsProjectileAttack(thrown) && !ProjectileMods.IsProjectileAttack(unthrown)
                && Mathf.Abs(dmgMelee - dmgBare) < 0.01f && dmgProj > dmgBare + 0.01f,
                "t2355 Throw the Axe alt attack: a throw " + ProjectileMods.IsProjectileAttack(thrown)
                + " (without the row " + ProjectileMods.IsProjectileAttack(unthrown) + "), damage " + dmgBare.ToString("0.0")
                + "; +50% melee -> " + dmgMelee.ToString("0.0") + " (expected the same), +50% projectile -> "
                + dmgProj.ToString("0.0") + " (expected more)");
            // throwAxe was only given, never wielded; taking it out of the inventory keeps it out
            // of the combo cases.
            p.GetInventory().RemoveItem(throwAxe);

            // t2319: a swing at a troll starts a combo series with streak-linked rows.
            Character troll = RcSpawn("Troll", p.transform.position + fwd * 2.2f, -fwd);
            yield return W(0.8f);
            if (troll != null)
            {
                MonsterAI ai = troll.GetComponent<MonsterAI>();
                // With its AI off and 1e6 health, the troll stays in place and survives every
                // combo swing; a null troll still reaches the loop, where Face and StartAttack get
                // null.
                if (ai != null) ai.enabled = false;
                troll.SetMaxHealth(1e6f);
                troll.SetHealth(1e6f);
            }
            // Increases damage by 5% for each StreakLinks unit (Per 1); the same Mod instance is
            // shared by all three variants.
            Mod streak = new Mod(Stat.DamagePct, 0.05f, false) { Form = Form.Inc, From = AffixSource.StreakLinks, Per = 1f };
            var combos = new (string label, Mod[] rows)[]
            {
                ("knife", new[] { streak }),
                ("knife with Dagger Throw", new[] { streak, new Mod(Stat.WeaponThrow, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Knives } } }),
                ("axe", new[] { streak }),
            };
            foreach (var (label, rows) in combos)
            {
                Clear(p);
                Rows(rows);
                yield return W(0.4f);
                // The label also picks the weapon: only "axe" gets AxeBronze, and both knife
                // variants get KnifeCopper.
                ItemDrop.ItemData weapon = Give(p, label == "axe" ? "AxeBronze" : "KnifeCopper");
                yield return Wield(p, weapon, 4f);
                yield return W(0.4f);
                Face(p, troll, true);
                // Series is reset before each variant so peak counts only stacks from this swing.
                Series.Reset();
                p.AddStamina(999f);
                bool started = false;
                int peak = 0;
                // StartAttack is retried up to 8 times, 0.4 s apart (about 3.2 s at most),
                // stopping at the first call that returns true.
                for (int tries = 0; tries < 8 && !started; tries++)
                {
                    started = p.StartAttack(troll, false);
                    if (!started) yield return W(0.4f);
                }
                // Stacks is sampled every frame for 1.6 s and the highest value is kept, so stacks
                // that decay before the check still count.
                for (float t = 0; t < 1.6f; t += Time.deltaTime)
                {
                    peak = Mathf.Max(peak, Series.Stacks);
                    yield return null;
                }
                Ac(started && peak >= 1,
                    "t2319 combo from a " + label + " swing at a troll: started " + started + ", peak " + peak + " (expected 1+)");
            }
            if (troll != null) ZNetScene.instance.Destroy(troll.gameObject);
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);

            // t2360: the Storm Crown aura drops bolts on a nearby greydwarf, also past a wall.
            string savedBoard = GemPlayer.Raw;
            Character grey = RcSpawn("Greydwarf", p.transform.position + fwd * 6f, -fwd);
            yield return W(0.8f);
            if (grey != null)
            {
                BaseAI greyAi = grey.GetBaseAI();
                // Disabling the AI keeps the greydwarf 6 units away without closing in, so only
                // bolts can lower its health.
                if (greyAi != null) greyAi.enabled = false;
                grey.SetMaxHealth(5000f);
                grey.SetHealth(5000f);
            }
            ItemDrop.ItemData club = Give(p, "Club");
            yield return Wield(p, club, 4f);
            // Board capacity 100 on SkillBoard and 3000 max eitr give the aura node room and eitr
            // before the board is swapped.
            Rows(new Mod(Stat.CapacityFlat, 100f, false) { Form = Form.Flat, Overs = new[] { Subject.SkillBoard } },
                new Mod(Stat.MaxEitrFlat, 3000f, false));
            yield return W(0.5f);
            try
            {
                // The board is replaced by one holding only the air aura node. The cache is
                // invalidated, eitr is topped up, and the scheme change is announced before
                // ForceAir is set.
                GemPlayer.TestSet(AfBoard(new[] { "activate-air-aura" }));
                GemPlayer.Invalidate();
                p.GetMaxEitr();
                p.AddEitr(9999f);
                GemAuras.SchemeChanged();
                GemAuras.ForceAir = true;
            }
            catch (Exception ex)
            {
                // An exception becomes a failed check instead of ending the coroutine, so the
                // board restore and cleanup below still run.
                Ac(false, "t2360 Storm Crown board: " + ex.Message);
            }
            yield return W(ArenaBumpsMax);
            // The node is found by its def id; its State and Why reasons are logged for reading
            // only and are not checked.
            GemNode crown = GemPlayer.Scheme.Nodes.Values.FirstOrDefault(n => n.Def.Id == "activate-air-aura");
            Line("  info t2360 crown node: "
                + (crown == null ? AgNone : crown.State.ToString() + (crown.Why.Count > 0 ? " (" + string.Join("; ", crown.Why) + ")" : ""))
                + ", max eitr " + p.GetMaxEitr().ToString("0"));
            // Baselines for the bolt count, board hits and health; the 4 s wait then has to show
            // at least one new bolt and a health drop of more than 0.5.
            int bolts0 = GemAuras.AirBolts;
            int dealt0 = GemHits.Dealt;
            float hp0 = grey != null ? grey.GetHealth() : 0f;
            yield return W(4f);
            float hp1 = grey != null ? grey.GetHealth() : 0f;
            Ac(grey != null && GemAuras.AirBolts > bolts0 && hp1 < hp0 - 0.5f,
                "t2360 Storm Crown aloft with a club: bolts " + (GemAuras.AirBolts - bolts0) + ", board hits " + (GemHits.Dealt - dealt0)
                + ", last " + (GemHits.LastDealt?.GetTotalDamage() ?? 0f).ToString("0.0")
                + ", greydwarf " + hp0.ToString("0") + " -> " + hp1.ToString("0")
                + " (expected 1+ bolts, less health); last tick " + GemAuras.AirStop + ", enemies found " + GemAuras.AirFound
                + ", next in " + GemAuras.AirReadyIn.ToString("0.0") + " s");
            GameObject wallPref = ZNetScene.instance.GetPrefab("stone_wall_2x1");
            // The wall case runs only while the greydwarf is alive, since a dead target can lose
            // no more health.
            if (grey != null && !grey.IsDead() && wallPref != null)
            {
                // The wall is placed 3 units ahead, between the player and the greydwarf at 6
                // units, and raised 0.5 units.
                GameObject wall = UnityEngine.Object.Instantiate(wallPref,
                    p.transform.position + fwd * 3f + Vector3.up * 0.5f, Quaternion.LookRotation(fwd));
                yield return W(0.4f);
                int bolts1 = GemAuras.AirBolts;
                float hp2 = grey.GetHealth();
                yield return W(3f);
                Ac(GemAuras.AirBolts > bolts1 && grey.GetHealth() < hp2 - 0.5f,
                    "t2360 a wall between the bearer and the enemy: bolts " + (GemAuras.AirBolts - bolts1)
                    + ", greydwarf " + hp2.ToString("0") + " -> " + grey.GetHealth().ToString("0") + " (expected the bolt from the sky)");
                if (wall != null) ZNetScene.instance.Destroy(wall);
            }

            // ForceAir is cleared and the saved board is restored before the greydwarf is
            // destroyed.
            GemAuras.ForceAir = false;
            GemPlayer.TestSet(savedBoard != null ? BoardState.Parse(savedBoard) : BoardState.Fresh());
            GemPlayer.Invalidate();
            GemAuras.SchemeChanged();
            if (grey != null) ZNetScene.instance.Destroy(grey.gameObject);
            Clear(p);
            Rows();
            p.SetGodMode(false);
            // For example, acBad 2 prints "2 FAIL(s)"; 0 prints "OK".
            Line("  combat1116: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // --- corrupted uniques: the brand (t1117) ----------------------------------------
        /// <summary>
        /// Run the brand on corrupted uniques (t1117) case out of the battery.
        /// </summary>
        static IEnumerator CorruptAscend1117Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows();
            yield return ToArena(p);

            Inventory inv = p.GetInventory();
            // Both items get the same brand; the loop covers a weapon and a body piece.
            foreach (var (id, brand) in new[] { ("PT_Unique_Sword", "PT_BrandFader"),
                                                ("PT_Unique_MageBody", "PT_BrandFader") })
            {
                ItemDrop.ItemData it = GiveRaw(p, id);
                yield return null;
                // A missing item counts as one failure, and the rest of that item's checks are
                // skipped.
                if (it == null) { Ac(false, id + ": no item"); continue; }
                // The "pt.unid" custom-data key is removed before corrupting; the null-conditional
                // skips items without custom data.
                it.m_customData?.Remove("pt.unid");
                ItemCorruption.Set(it);
                // The affix defs are captured before branding; a null envelope gives an empty
                // list, so the comparison below still runs.
                var before = (GearEnvelope.Of(it)?.Affixes ?? new List<GearEnvelope.Affix>()).Select(a => a.Def).ToList();
                ItemCorruption.Imp imp1 = ItemCorruption.ImplicitOf(it);
                float dmg1 = it.GetDamage().GetTotalDamage();
                float arm1 = it.GetArmor(it.m_quality, 1f);
                Ac(ItemCorruption.Is(it), id + ": corrupted");
                Ac(RuneActions.CanTarget(brand, it), id + ": the brand is offered on the corrupted item");
                Ac(!RuneActions.CanTarget("PT_GreatRuneOfOblivion", it), id + ": other runes are still refused: " + RuneActions.WhyNot("PT_GreatRuneOfOblivion", it));
                string why, keep;
                // Apply reports through two out strings; the log shows keep when set, or else why.
                Ac(RuneActions.Apply(brand, it, out why, out keep, null), id + ": the brand applies through the rune path: " + (keep ?? why));
                float dmg2 = it.GetDamage().GetTotalDamage();
                float arm2 = it.GetArmor(it.m_quality, 1f);
                // Either number may rise because the loop holds a weapon (damage) and a body piece
                // (armour); both are read at the item's own quality.
                Ac(dmg2 > dmg1 || arm2 > arm1, id + ": base numbers rise: damage " + dmg1.ToString("0") + " -> " + dmg2.ToString("0") + ", armour " + arm1.ToString("0") + " -> " + arm2.ToString("0"));
                var after = (GearEnvelope.Of(it)?.Affixes ?? new List<GearEnvelope.Affix>()).Select(a => a.Def).ToList();
                // SequenceEqual needs the same defs in the same order, so a reordered or rerolled
                // row fails the check.
                Ac(before.SequenceEqual(after) && Rarity.Of(it) == ItemRarity.Unique, id + ": stays unique with its " + before.Count + " rows");
                Ac(ItemCorruption.Is(it) && ItemCorruption.ImplicitOf(it) == imp1, id + ": stays corrupted, implicit " + imp1);
                // One brand per item: the second attempt is refused.
                Ac(!RuneActions.CanTarget(brand, it), id + ": a second brand is refused: " + RuneActions.WhyNot(brand, it));
                inv.RemoveItem(it);
            }

            Clear(p);
            Rows();
            Line("  corruptascend1117: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // --- corrupted azurite dust from rare/unique disenchant (t1105) ----------------
        /// <summary>
        /// Run the corrupted azurite dust from rare/unique disenchant (t1105) case out of the battery.
        /// </summary>
        static IEnumerator CorruptDust1105Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            yield return W(0.1f);

            // disenchant.corrupted-share: the float tunable resolves to its default
            float share = Tunables.Of("disenchant.corrupted-share");
            // Passes only when the tunable reads 0.1 within 0.001.
            Ac(Mathf.Abs(share - 0.1f) < 0.001f, "disenchant.corrupted-share = " + share);

            // rare/unique: a corrupted item returns its share as corrupted dust
            foreach (ItemRarity rr in new[] { ItemRarity.Rare, ItemRarity.Unique })
            {
                ItemDrop.ItemData ax = Give(p, "AxeBronze");
                if (ax == null) { Line("  ? no AxeBronze"); break; }
                Rarity.Set(ax, rr);
                // Returns is read on the same axe before and after Set, so corruption is the only
                // difference between the two readings.
                Disenchant.Returns(ax, out string cleanItem, out int cleanAmt, out int cleanDiv);
                ItemCorruption.Set(ax);
                Disenchant.Returns(ax, out string dirtyItem, out int dirtyAmt, out int dirtyDiv);
                // Worked values: cleanAmt 3 gives 0.3, which rounds to 0 and is raised to 1;
                // cleanAmt 25 gives 2.5, and RoundToInt rounds halves to even, giving 2; cleanAmt
                // 40 gives 4.
                int corruptWant = Mathf.Max(1, Mathf.RoundToInt(cleanAmt * share));
                Ac(cleanItem == "PT_AzuriteDust",
                    rr + " clean: " + cleanAmt + " " + cleanItem + ", divine " + cleanDiv);
                // The corrupted reading must name the corrupted dust, give exactly corruptWant of
                // it, and keep the divine count unchanged.
                Ac(dirtyItem == "PT_CorruptedAzuriteDust" && dirtyAmt == corruptWant && dirtyDiv == cleanDiv,
                    rr + " corrupted: " + dirtyAmt + " " + dirtyItem + " (want " + corruptWant + " " + "PT_CorruptedAzuriteDust" + "), divine " + dirtyDiv
                    + " (want " + cleanDiv + ")");
                // and Do spawns the roll's share of each, not the full table
                var inv = p.GetInventory();
                int gotCorr = 0, gotPlain = 0;
                // The callback counts spawned amounts by prefab name. The check passes only if Do
                // returns true, the corrupted count equals dirtyAmt, and no plain dust appears.
                Ac(Disenchant.Do(p, inv, ax, (res, n) =>
                {
                    // Null results and counts of zero or less are ignored before the names are
                    // compared.
                    if (res == null || n <= 0) return;
                    if (res.gameObject.name == "PT_CorruptedAzuriteDust") gotCorr += n;
                    if (res.gameObject.name == "PT_AzuriteDust") gotPlain += n;
                }) && gotCorr == dirtyAmt && gotPlain == 0,
                    rr + " Do: corrupted " + gotCorr + ", azurite " + gotPlain);
                // A short wait between rarities lets the disenchant results settle before the next
                // axe is given.
                yield return W(0.05f);
            }
            Clear(p);
            yield return W(0.1f);
            Line("  corruptdust1105: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// The character's current health, 0 when there is none.
        /// </summary>
        static float CuHp(Character c) { return c != null ? c.GetHealth() : 0f; }
    }
}
