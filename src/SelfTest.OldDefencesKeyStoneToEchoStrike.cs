/*
 * Two coroutine self-tests grant a build, measure what the game reports, and check the result
 * against the numbers the build should produce. DefencesKeyStone checks that a shared "increased
 * defences" bonus raises armour, evasion and rune shield together and adds to their own
 * percentages rather than multiplying. It also checks that the defences wiki term, its link markup
 * and the catalogue rows load. EchoStrike checks that a spear thrust spawns echo strikes, and that
 * the pierce ramp reaches every blow. Each test follows the same cycle: clear the player, set mod
 * rows, wait, read counters, assert, then clear again and print one summary line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Verification harness for mechanics that would otherwise be taken on trust:
    /// it grants itself the build, measures what the game actually sees, asserts
    /// the change is exactly what was designed, then takes the build back off.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>
        /// Failures are counted in the shared defBad field, which is reset at the start and
        /// reported at the end.
        /// </summary>
        static IEnumerator DefencesKeyStone(Player p)
        {
            // Pairs with ErrStop in the summary line, which reports the errors seen in between.
            ErrStart();
            defBad = 0;
            Clear(p);
            p.SetGodMode(true);
            var flat = new[] { new Mod(Stat.ArmorFlat, 100f), new Mod(Stat.EvasionRating, 100f), new Mod(Stat.ShieldFlat, 100f) };
            // Puts the same three flat 100-point rows in front of every percentage row, so every
            // increase is measured against one fixed base.
            Func<Mod[], Mod[]> row = (ps) =>
            {
                var all = new List<Mod>(flat);
                all.AddRange(ps);
                return all.ToArray();
            };
            Rows(flat);
            // Every Rows call is followed by a short wait before values are read, so the reads see
            // the newly applied rows.
            yield return W(.3f);
            var a = Current();
            var b = EvasionNow();
            var s = RuneShieldNow();
            // The baseline only has to reach 100, because other sources may add to the flat rows.
            Def(a >= 100f && b >= 100f && s >= 100f, $"baseline with flat rows: armour {a:0.#}, evasion {b:0.#}, rune shield {s:0.#}");
            Rows(row(new[] { new Mod(Stat.DefencesPct, 0.20f) }));
            yield return W(.3f);
            var c = Current(); var d = EvasionNow(); var e = RuneShieldNow();
            // The 0.6 tolerance absorbs rounding; the expected value is the baseline scaled by
            // ArenaFlat.
            Def(Mathf.Abs(c - a * ArenaFlat) < .6f, $"20% increased defences: armour {a:0.#} -> {c:0.#} (expected {a * ArenaFlat:0.#})");
            Def(Mathf.Abs(d - b * ArenaFlat) < .6f, $"20% increased defences: evasion {b:0.#} -> {d:0.#} (expected {b * ArenaFlat:0.#})");
            Def(Mathf.Abs(e - s * ArenaFlat) < .6f, $"20% increased defences: rune shield {s:0.#} -> {e:0.#} (expected {s * ArenaFlat:0.#})");
            // Only the armour figure is searched in the summary text, formatted with the same
            // "0.#" pattern that the summary is expected to use.
            var txt = Evasion.DefenceSummary(c, d, e, 1, 30f, .1f);
            Def(txt.Contains(c.ToString("0.#")), "the character sheet (armour tooltip) shows those numbers");

            Rows(row(new[] { new Mod(Stat.DefencesPct, 0.20f), new Mod(Stat.ArmorPct, 0.10f), new Mod(Stat.ShieldPct, 0.10f), new Mod(Stat.EvasionRatingPct, 0.10f) }));
            yield return W(.3f);
            var f = Current(); var g = EvasionNow(); var h = RuneShieldNow();
            // Percentages sum before they multiply: +20% and +10% give x1.30, so 100 armour
            // becomes 130, not the 132 that x1.2 x1.1 would give.
            Def(Mathf.Abs(f - a * 1.30f) < .6f, $"+10% armour and +20% defences add: armour {f:0.#} (one sum x1.30 = {a * 1.30f:0.#}, stacked x1.32 = {a * 1.32f:0.#})");
            Def(Mathf.Abs(g - b * 1.30f) < .6f, $"+10% evasion and +20% defences add: evasion {g:0.#} (expected {b * 1.30f:0.#})");
            Def(Mathf.Abs(h - s * 1.30f) < .6f, $"+10% rune shield and +20% defences add: rune shield {h:0.#} (expected {s * 1.30f:0.#})");

            // The defence chip set the way the live game puts it in the row on its own:
            // +50% Defences constrained to the body armour.
            var body = Give(p, "ArmorBronzeChest");
            p.EquipItem(body);
            // The chips are read after the chest is equipped, so the body slot holds the item
            // whose slotted chips are queried.
            var chips = EquipmentDefences.ChipsOf(EquipSlot.Body).Slotted();
            Rows(row(new[] { Mod.Over_(Stat.DefencesPct, 0.50f, new[] { Subject.FromEquipped, Subject.ItemBody }) }));
            yield return W(.3f);
            var stats = Progress.Current.Stats;
            // Apply with base 100 and the +50% row constrained to the equipped body armour must
            // yield 150 for armour, evasion and shield percentages alike.
            Def(Mathf.Abs(stats.Apply(Stat.ArmorPct, 100f, chips) - 150f) < .1f
                && Mathf.Abs(stats.Apply(Stat.EvasionRatingPct, 100f, chips) - 150f) < .1f
                && Mathf.Abs(stats.Apply(Stat.ShieldPct, 100f, chips) - 150f) < .1f,
                $"chest-chip row of defences answers the slotted question of all three: " +
                $"{stats.Apply(Stat.ArmorPct, 100f, chips):0} {stats.Apply(Stat.EvasionRatingPct, 100f, chips):0} {stats.Apply(Stat.ShieldPct, 100f, chips):0} (expected 150)");
            // The rows are emptied before unequipping, so the chest-only row cannot leak into the
            // wiki and loot checks.
            Rows(new Mod[0]);
            p.UnequipAllItems();

            // ---- wiki and loot ------------------------------------------------
            var wk = Wiki.Find("defences");
            Def(wk != null, $"term «defences» exists");
            // The message uses wk?.Read, so a missing term still produces a readable failure
            // instead of throwing.
            Def(wk != null && wk.Read.Contains("armour") && wk.Read.Contains("rune shield"), "its text names armour and rune shield: " + wk?.Read);
            Def(Wiki.Mark("12% increased defences").Contains("<link=\"defences\">"), "«defences» in a line hovers: " + Wiki.Mark("12% increased defences"));
            var affixLine = StatText.DescribeMod(new Mod(Stat.DefencesPct, 0.12f));
            Def(Wiki.Mark(affixLine).Contains("<link=\"defences\">"), "the affix line hovers too: " + affixLine);
            // An IndexOf below zero means the marker did not insert a defences link into text that
            // merely shares the word "armour".
            Def(Wiki.Mark("armour break").IndexOf("defences") < 0, "unrelated words stay unmarked");
            var armourRow = PassiveTree.Loot.LootCatalog.Affixes.Find(def => def.Id == "armour.defences");
            var jewelRow = PassiveTree.Loot.LootCatalog.Affixes.Find(def => def.Id == "jewel.defences");
            Def(armourRow != null && jewelRow != null, "catalogue rows armour.defences and jewel.defences load");
            if (armourRow != null && jewelRow != null)
            {
                var chest = Give(p, "ArmorBronzeChest");
                var hat = Give(p, "HelmetBronze");
                var tChest = PassiveTree.Loot.ItemTags.Of(chest);
                var tHat = PassiveTree.Loot.ItemTags.Of(hat);
                // 130 is the boundary on both sides: it fits at 130, fails at 129, and a helmet
                // fails even at level 200.
                Def(armourRow.Fits(tChest, 130) && !armourRow.Fits(tChest, 129) && !armourRow.Fits(tHat, 200),
                    "body row fits a chest from item level 130, not below, and no helmet");
                // Special tiers are exempt; an empty tier list would also pass.
                Def(jewelRow.Tiers.TrueForAll(t => t.Special || t.MinLevel >= 130),
                    "jewel row: every drop tier is from item level 130");
            }
            Clear(p);
            Rows(new Mod[0]);
            // The summary reads "OK" only when defBad is still zero.
            Line("  defences1109: " + (defBad == 0 ? "OK" : defBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        static IEnumerator EchoStrike(Player p)
        {
            ErrStart();
            var bad = 0;
            // Counts each failed check and passes the result through unchanged, so Check3 still
            // receives it.
            Func<bool, bool> tally = ok => { if (!ok) bad++; return ok; };
            Clear(p);
            Rows(new Mod[0]);
            p.SetGodMode(true);
            // AgNone is printed when Echoes.Hooks is null.
            Line("  build: release, class rules " + (Echoes.Hooks != null ? "on" : AgNone));

            var fwd = RcOpen(p, 12f);
            // Thrust and extra strikes, as constrained to the equipped spear.
            var thrust = new Mod(Stat.EchoThrusts, 1f) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } };
            // Both rows are constrained to spears and flat, so they only apply while the spear is
            // wielded.
            var extra = new Mod(Stat.ExtraStrikes, 2f) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } };
            var made = new List<Character>();
            var spear = GiveRaw(p, "SpearBronze");
            yield return Wield(p, spear, 4f);
            yield return W(.3f);
            Rows(new[] { thrust, extra });
            yield return W(.3f);
            Spawn(1.6f);
            yield return W(.5f);

            // The thrust already exists, so all three blows are stabs, one spear's worth at a time.
            int e0 = Echoes.Made, s0 = Strikes.Made, gh0 = Echoes.Ghosts;
            // Counters are snapshotted just before, so only this thrust's echo strikes, ordinary
            // strikes and ghosts are compared.
            yield return Thrust();
            yield return W(2f);
            // With ExtraStrikes 2 the check expects exactly two echo strikes, no ordinary strikes,
            // and at least two ghosts.
            Check3(tally(Echoes.Made - e0 == 2 && Strikes.Made == s0 && Echoes.Ghosts - gh0 >= 2),
                $"echo strikes: {Echoes.Made - e0} echo strike(s), ordinary strikes {Strikes.Made - s0}, ghosts {Echoes.Ghosts - gh0}; {Echoes.LastSeries}; damage {Echoes.LastDamage:0.#} (expected 2, 0, 2+)");

            // No thrust, no echo strike, and nothing else changes.
            Rows(new[] { extra });
            yield return W(.3f);
            // Only the extra-strikes row is active now, so any rise in Echoes.Made here would mean
            // echoes appear without EchoThrusts.
            int e1 = Echoes.Made;
            yield return Thrust();
            yield return W(2f);
            Check3(tally(Echoes.Made == e1), $"without EchoThrusts the thrust makes no echo strikes ({Echoes.Made - e1}, expected 0)");
            // Forget runs between phases, so LastBlows and the other readings start fresh for the
            // pierce loop.
            Forget();

            // ---- echo strikes pierce too: the same ramp, read from the blows --
            var ramps = new[] { 0f, .3f, .5f };
            // Three passes at ramp 0, 0.3 and 0.5; with ramp 0 no PierceRamp row is added, so each
            // blow must read 0.
            for (int i = 0; i < ramps.Length; i++)
            {
                float ramp = ramps[i];
                var modsRow = new List<Mod> { thrust };
                modsRow.Add(new Mod(Stat.ExtraStrikes, 1f) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } });
                // Pierce is constrained to spears and echo strikes, so echo blows are expected to
                // pierce as well.
                modsRow.Add(new Mod(Stat.ProjectilePierce, 4f) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears, Subject.EchoStrike } });
                if (ramp > 0) modsRow.Add(new Mod(Stat.PierceRamp, ramp) { Overs = new Subject[] { Subject.Spears, Subject.EchoStrike } });
                Rows(modsRow.ToArray());
                yield return W(.3f);
                // Five targets at 1.6, 2.4, 3.2, 4.0 and 4.8 give a thrust something to pierce
                // through.
                for (int k = 0; k < 5; k++) Spawn(1.6f + .8f * k);
                yield return W(.6f);
                foreach (var m in made) PutAt(m, p.transform.position + fwd * (1.6f + .8f * made.IndexOf(m)));
                int p0 = Echoes.Pierced;
                yield return Thrust();
                yield return W(1.5f);
                var blows = Echoes.LastBlows.ToList();
                var expected = Enumerable.Range(0, blows.Count).Select(j => (float)ramp).ToList();
                // At least three blows are required, and each blow's second value must be within
                // 0.01 of this pass's ramp.
                bool good = blows.Count >= 3 && blows.Select((b, j) => Mathf.Abs(b.Item2 - expected[j]) < .01f).All(x => x);
                float d0 = blows.Count > 0 ? blows[0].Item3 : 0f;
                // At least two of the targets must register as pierced during this thrust.
                Check3(tally(good && Echoes.Pierced - p0 >= 2),
                    $"pierce 4, ramp {ramp:0.#}: blows {blows.Count}, pierced {Echoes.Pierced - p0}; " +
                    $"ramps {string.Join(AgComma, blows.Select(b => "x" + b.Item2.ToString("0.###")))} (expected {string.Join(AgComma, expected.Select(x => "x" + x.ToString("0.###")))}); " +
                    $"damage {string.Join(AgComma, blows.Select(b => b.Item3.ToString("0.#")))}; {Echoes.LastPierce}");
                Forget();
            }
            // The player and rows are cleared before the summary lines, leaving no granted build
            // behind.
            Clear(p);
            Rows(new Mod[0]);
            Line("  echoes: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
