/*
 * Runs three in-game scenarios as coroutines, and each one logs an OK-or-failure-count line plus
 * whatever ErrStop returns from the window that ErrStart opened. The Dead Raiser scenario unlocks
 * every board cell, deploys Fireball on a staff, then swings a Dead Raiser twice from different
 * hand states, and restores the board in a finally. The defences scenario layers percentage rows
 * over fixed flat bases and checks that percentages add rather than multiply, then checks
 * chest-chip scaling, wiki markup and affix level gates. The echoes scenario counts echo strikes
 * from a spear thrust and checks pierce damage ramps over three ramp settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Gems;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator DeadRaiser1206Step(Player p)
        {
            ErrStart();
            // The shared failure counter is zeroed here so the summary line reports only this
            // run's failures.
            acBad = 0;
            Clear(p);
            Rows(new[] { new Mod(Stat.MaxStaminaFlat, 500), new Mod(Stat.MaxEitrFlat, 600) });
            p.SetGodMode(true);
            PinSkillRoll();
            yield return ToArena(p);
            // The board's raw form is saved before any change, so the finally block can rebuild
            // the same board with Parse, or a fresh board if nothing was stored.
            string was = GemPlayer.Raw;
            var made = new List<Character>();
            var born = new List<Character>();
            var body = p.GetComponent<PlayerController>();
            try
            {
                var all = BoardState.Fresh();
                // Every cell id on the board goes into the unlocked set, so Fireball and anything
                // the swings touch are available whatever the saved board held.
                foreach (Cell c in GemBoard.Cells) all.Unlocked.Add(c.Id);
                GemPlayer.TestSet(all);
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                ItemGrants.Forget();
                GemPlayer.CombatLockOff = true;
                yield return W(ArenaBumpsMax);
                Vector3 face = p.transform.forward;
                // Dropping the vertical part and renormalising keeps the look rotation and the
                // foe's placement level with the ground.
                face.y = 0f;
                face.Normalize();
                // The controller stays off for the rest of the run and is switched back on in the
                // finally block.
                if (body != null)
                    body.enabled = false;
                p.m_lookYaw = Quaternion.LookRotation(face);
                p.m_lookPitch = 0f;
                var spell = GemCatalog.Find("spell-fireball");
                var stave = Give(p, "StaffFireball");
                var frame = Give(p, "StaffSkeleton");
                yield return W(0.5f);
                string empty = SpDeploy(stave, spell);
                yield return W(ArenaBumpsMax);
                var foe = ArFoe(p, face, 10f);
                made.Add(foe);
                yield return W(0.6f);
                SpellGems.TestAim = foe;
                // This records whether the Fireball deployment gave a non-null result and whether
                // both staves were handed out, before any swinging starts.
                Ac(empty != null && stave != null && frame != null,
                    $"the Staff of Embers' Fireball on the board ({empty}); a Dead Raiser in the bag");
                yield return Wield(p, frame, 4f);
                // The first swing waits until the hand shows no bones and the loaded value equals
                // GrantFromHand.Marker, which is the plain Dead Raiser state.
                yield return SpWait(() => GrantFromHand.HavingBones(p) == 0
                    && GrantFromHand.Loaded(p) == GrantFromHand.Marker, 2f);
                yield return W(ArenaBumpsMax);
                yield return RaiserSwing(p, frame, foe, born, false, "Dead Raiser in hand");
                yield return Wield(p, stave, 4f);
                // Before the second swing the held spell must be Fireball and the loaded value
                // must differ from the marker; the true flag then covers taking the Raiser and
                // swinging in the same frame.
                yield return SpWait(() => SpellGems.Held == spell
                    && GrantFromHand.Loaded(p) != GrantFromHand.Marker, 2f);
                yield return W(0.5f);
                yield return RaiserSwing(p, frame, foe, born, true, "Dead Raiser taken and swung in one frame");
            }
            finally
            {
                // As a finally inside an iterator, this block runs when the coroutine finishes or
                // is disposed, so the aim override, spawned bodies, combat lock and board are
                // reset even after a failed step.
                SpellGems.TestAim = null;
                // Everything this scenario added walks with it, so a second run starts clean.
                foreach (Character c in made.Concat(born))
                    if (c != null && c.m_nview != null && c.m_nview.IsValid())
                        ZNetScene.instance.Destroy(c.gameObject);
                if (body != null)
                    body.enabled = true;
                GemPlayer.CombatLockOff = false;
                Rows(Array.Empty<Mod>());
                if (was != null)
                    GemPlayer.TestSet(BoardState.Parse(was));
                else
                    GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
            }
            // This call sits outside the finally, so it runs only when the iteration reaches the
            // end.
            Clear(p);
            Line($"  deadraiser1206: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: " + ErrStop());
        }

        private static IEnumerator Defences1109Step(Player p)
        {
            ErrStart();
            defBad = 0;
            Clear(p);
            p.SetGodMode(true);
            // The three flat rows of 100 give every defence a known base, so percentage rows have
            // something to scale.
            var flat = new[] { new Mod(Stat.ArmorFlat, 100), new Mod(Stat.EvasionRating, 100), new Mod(Stat.ShieldFlat, 100) };
            // Each later row set is joined onto the flat rows, so replacing rows never removes the
            // bases.
            var cigar1109 = new Func<Mod[], Mod[]>(set => flat.Concat(set).ToArray());
            Rows(flat);
            yield return W(ArenaBumpsMax);
            float armour = Abs(FolioApplied(Stat.ArmorFlat));
            float evasion = Abs(FolioApplied(Stat.EvasionRating));
            float rune = RuneRead();
            // The baseline only has to be at least 100, because other sources may add to the flat
            // rows; later checks scale whatever was measured here.
            Def(armour >= 100f && evasion >= 100f && rune >= 100f,
                $"baseline with flat rows: armour {armour:0.#}, evasion {evasion:0.#}, rune shield {rune:0.#}");
            Rows(cigar1109(new[] { new Mod(Stat.DefencesPct, 0.2f) }));
            yield return W(ArenaBumpsMax);
            float armourUp = Abs(FolioApplied(Stat.ArmorFlat));
            float evasionUp = Abs(FolioApplied(Stat.EvasionRating));
            float runeUp = RuneRead();
            // Each defence must land within 0.6 of its baseline times ArenaFlat.
            Def(Mathf.Abs(armourUp - armour * ArenaFlat) < 0.6f,
                $"20% increased defences: armour {armour:0.#} -> {armourUp:0.#} (expected {armour * ArenaFlat:0.#})");
            Def(Mathf.Abs(evasionUp - evasion * ArenaFlat) < 0.6f,
                $"20% increased defences: evasion {evasion:0.#} -> {evasionUp:0.#} (expected {evasion * ArenaFlat:0.#})");
            Def(Mathf.Abs(runeUp - rune * ArenaFlat) < 0.6f,
                $"20% increased defences: rune shield {rune:0.#} -> {runeUp:0.#} (expected {rune * ArenaFlat:0.#})");
            // The tooltip text is searched for armour formatted with the same "0.#" pattern, so a
            // rounding difference would fail the check.
            Def(Evasion.DefenceSummary(armourUp, evasionUp, runeUp, 1, 30f, 0.1f).Contains(armourUp.ToString("0.#")),
                "the character sheet (armour tooltip) shows those numbers");
            Rows(cigar1109(new[]
            {
                new Mod(Stat.DefencesPct, 0.2f),
                new Mod(Stat.ArmorPct, 0.1f),
                new Mod(Stat.ShieldPct, 0.1f),
                new Mod(Stat.EvasionRatingPct, 0.1f),
            }));
            yield return W(ArenaBumpsMax);
            float armourBoth = Abs(FolioApplied(Stat.ArmorFlat));
            float evasionBoth = Abs(FolioApplied(Stat.EvasionRating));
            float runeBoth = RuneRead();
            // The additive rule is the point of this check: 20% + 10% gives x1.30, not 1.2 × 1.1 =
            // x1.32. With an armour baseline of 100 that is 130 against 132, and the gap of 2 is
            // larger than the 0.6 tolerance, so stacking would fail.
            Def(Mathf.Abs(armourBoth - armour * 1.3f) < 0.6f,
                $"+10% armour and +20% defences add: armour {armourBoth:0.#} (one sum x1.30 = {armour * 1.3f:0.#}, stacked x1.32 = {armour * 1.32f:0.#})");
            Def(Mathf.Abs(evasionBoth - evasion * 1.3f) < 0.6f,
                $"+10% evasion and +20% defences add: evasion {evasionBoth:0.#} (expected {evasion * 1.3f:0.#})");
            Def(Mathf.Abs(runeBoth - rune * 1.3f) < 0.6f,
                $"+10% rune shield and +20% defences add: rune shield {runeBoth:0.#} (expected {rune * 1.3f:0.#})");

            {
                var chest = Give(p, "ArmorBronzeChest");
                p.EquipItem(chest, true);
                // The body slot's chips are read after the chest is equipped, since the slotted
                // set is what Apply checks below.
                var slotted = EquipmentDefences.ChipsOf(EquipSlot.Body).Slotted();
                Rows(cigar1109(new[] { Mod.Over_(Stat.DefencesPct, 0.5f, new[] { Subject.FromEquipped, Subject.ItemBody }) }));
                yield return W(ArenaBumpsMax);
                var stats = Progress.Current.Stats;
                // A 50% defences row limited to the equipped body item must answer all three
                // percentage stats: 100 scaled by 50% gives 150, within 0.1.
                Def(Mathf.Abs(stats.Apply(Stat.ArmorPct, 100f, slotted) - 150f) < 0.1f
                    && Mathf.Abs(stats.Apply(Stat.EvasionRatingPct, 100f, slotted) - 150f) < 0.1f
                    && Mathf.Abs(stats.Apply(Stat.ShieldPct, 100f, slotted) - 150f) < 0.1f,
                    $"chest-chip row of defences answers the slotted question of all three: {stats.Apply(Stat.ArmorPct, 100f, slotted):0} {stats.Apply(Stat.EvasionRatingPct, 100f, slotted):0} {stats.Apply(Stat.ShieldPct, 100f, slotted):0} (expected 150)");
                // The rows are cleared and the gear taken off so the chest does not affect the
                // wiki and catalogue checks.
                Rows(Array.Empty<Mod>());
                p.UnequipAllItems();
            }

            var dt = Wiki.Find("defences");
            Def(dt != null, "term «defences» exists");
            Def(dt != null && dt.Read.Contains("armour") && dt.Read.Contains("rune shield"),
                $"its text names armour and rune shield: {dt?.Read}");
            // Mark must wrap the word in a link tag to the "defences" term, both in a hand-written
            // line and in the line DescribeMod produces.
            Def(Wiki.Mark("12% increased defences").Contains("<link=\"defences\">"),
                $"«defences» in a line hovers: {Wiki.Mark("12% increased defences")}");
            string line = StatText.DescribeMod(new Mod(Stat.DefencesPct, 0.12f));
            Def(Wiki.Mark(line).Contains("<link=\"defences\">"), $"the affix line hovers too: {line}");
            // A phrase without the word must come back without any "defences" text at all.
            Def(Wiki.Mark("armour break").IndexOf("defences") < 0, "unrelated words stay unmarked");

            var body1109 = LootCatalog.Affixes.Find(d => d.Id == "armour.defences");
            var ring1109 = LootCatalog.Affixes.Find(d => d.Id == "jewel.defences");
            Def(body1109 != null && ring1109 != null, "catalogue rows armour.defences and jewel.defences load");
            if (body1109 != null && ring1109 != null)
            {
                var chest = Give(p, "ArmorBronzeChest");
                var helm = Give(p, "HelmetBronze");
                var bodyTags = ItemTags.Of(chest);
                var helmTags = ItemTags.Of(helm);
                // The body row is tested at the boundary: level 130 fits and 129 does not, and a
                // helmet fails even at level 200, so the slot rule is checked apart from level.
                Def(body1109.Fits(bodyTags, 130) && !body1109.Fits(bodyTags, 129) && !body1109.Fits(helmTags, 200),
                    "body row fits a chest from item level 130, not below, and no helmet");
                // Tiers marked Special are exempt; every other tier must start at item level 130
                // or higher.
                Def(ring1109.Tiers.TrueForAll(t => t.Special || t.MinLevel >= 130),
                    "jewel row: every drop tier is from item level 130");
            }

            Clear(p);
            Rows(Array.Empty<Mod>());
            Line($"  defences1109: {(defBad == 0 ? "OK" : defBad + " FAIL(s)")}; errors: " + ErrStop());
        }

        private static IEnumerator DevEchoesStep(Player p)
        {
            ErrStart();
            // Unlike the other two scenarios, this one keeps its failures in a local counter
            // passed by ref to EwAc.
            int bad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            Line("  build: release, class rules " + (Echoes.Hooks != null ? "on" : AgNone));
            var fwd = RcOpen(p, GbClear);

            // Both rows are flat and limited to spears through Overs, so they act only when the
            // spear is used.
            Mod thrust = new Mod(Stat.EchoThrusts, 1f) { Form = Form.Flat, Overs = new[] { Subject.Spears } };
            Mod moreStrikes = new Mod(Stat.ExtraStrikes, 2f) { Form = Form.Flat, Overs = new[] { Subject.Spears } };

            var made = new List<Character>();
            var spear = GiveRaw(p, "SpearBronze");
            yield return Wield(p, spear, 4f);

            yield return W(ArenaBumpsMax);
            Rows(new[] { thrust, moreStrikes });
            yield return W(ArenaBumpsMax);

            EwThrust(p, fwd, made, 1.6f);
            yield return W(0.5f);
            // Counters are snapshotted before the thrust, and only the differences after the
            // two-second wait are judged.
            int e0 = Echoes.Made;
            int s0 = Strikes.Made;
            int g0 = Echoes.Ghosts;
            yield return Thrust(p);
            yield return W(2.0f);
            int echoes = Echoes.Made - e0;
            int normal = Strikes.Made - s0;
            int ghosts = Echoes.Ghosts - g0;
            // With EchoThrusts present the check expects exactly two echo strikes, no ordinary
            // strikes and at least two ghosts.
            EwAc(ref bad, echoes == 2 && normal == 0 && ghosts >= 2,
                $"echo strikes: {echoes} echo strike(s), ordinary strikes {normal}, ghosts {ghosts}; {Echoes.LastSeries}; damage {Echoes.LastDamage:0.#} (expected 2, 0, 2+)");

            // Keeping ExtraStrikes and removing EchoThrusts shows that echo strikes depend on
            // EchoThrusts alone.
            Rows(new[] { moreStrikes });
            yield return W(ArenaBumpsMax);
            int am = Echoes.Made;
            yield return Thrust(p);
            yield return W(2.0f);
            EwAc(ref bad, Echoes.Made == am, $"without EchoThrusts the thrust makes no echo strikes ({Echoes.Made - am}, expected 0)");

            EwClear(made);

            // The three settings test no ramp, a ramp of ArenaBumpsMax and a ramp of 0.5;
            // PierceRamp is added only when the setting is above zero.
            float[] ramps = { 0f, ArenaBumpsMax, 0.5f };
            for (int ramp = 0; ramp < ramps.Length; ramp++)
            {
                float extra = ramps[ramp];
                var mods = new List<Mod>
                {
                    thrust,
                    new Mod(Stat.ExtraStrikes, 1f) { Form = Form.Flat, Overs = new[] { Subject.Spears } },
                    new Mod(Stat.ProjectilePierce, 4f) { Form = Form.Flat, Overs = new[] { Subject.Spears, Subject.EchoStrike } },
                };
                if (extra > 0f)
                    mods.Add(new Mod(Stat.PierceRamp, extra) { Overs = new[] { Subject.Spears, Subject.EchoStrike } });
                Rows(mods.ToArray());
                yield return W(ArenaBumpsMax);

                for (int i = 0; i < 5; i++)
                    EwThrust(p, fwd, made, 1.6f + 0.8f * i);
                yield return W(0.6f);
                // After the wait each target is moved back to 1.6 + 0.8 × its index in made, so
                // the line has the same spacing when the thrust lands.
                foreach (Character t in made)
                    PutAt(t, p.transform.position + fwd * (1.6f + 0.8f * made.IndexOf(t)));

                int p0 = Echoes.Pierced;
                yield return Thrust(p);
                yield return W(1.5f);
                var blows = Echoes.LastBlows.ToList();
                // Blow i is expected to have factor (1 + ramp)^i; for a ramp of 0.5 that is x1,
                // x1.5, x2.25, and with no ramp every blow is x1.
                var want = Enumerable.Range(0, blows.Count).Select(i => extra > 0 ? (float)Math.Pow(1.0 + extra, i) : 1f).ToList();
                // At least three blows must be recorded, and each factor must equal the expected
                // value exactly; the check also needs at least two new pierces.
                bool ok = blows.Count >= 3 && blows.Select((b, i) => b.factor == want[i]).All(x => x);
                float d0 = blows.Count > 0 ? blows[0].dealt : 0f;
                EwAc(ref bad, ok && Echoes.Pierced - p0 >= 2, $"pierce 4, ramp {extra:0.#}: blows {blows.Count}, pierced {Echoes.Pierced - p0}; ramps {string.Join(AgComma, blows.Select(b => "x" + b.factor.ToString("0.###")).ToArray())} (expected {string.Join(AgComma, want.Select(x => "x" + x.ToString("0.###")).ToArray())}); damage {string.Join(AgComma, blows.Select(b => b.dealt.ToString("0.#")).ToArray())}; {Echoes.LastPierce}");
                EwClear(made);
            }

            Clear(p);
            Rows(Array.Empty<Mod>());
            // Errors are logged on their own line, after the echoes summary.
            Line($"  echoes: {(bad == 0 ? "OK" : bad + " problem(s)")}");
            Line($"  errors: " + ErrStop());
        }
    }
}
