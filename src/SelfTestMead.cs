/*
 * Runs one coroutine-driven in-game check of four gems that skill-tree rows grant, recording each
 * expectation with Ac and counting failures in acBad. It first resets the board and gem runtime,
 * checks the catalogue entries, then grants the rows and confirms each gem sits idle in its home
 * cell. Each gem is then moved to board cell c00, exercised against live mobs or damage and radius
 * previews, measured again with a support in the neighbouring cell, and sent back home. It ends by
 * taking the rows away and granting them again, expecting the gems to vanish and return. The
 * finally block restores the saved board and clears mobs, the barrel and the forced strike chance,
 * even on an early stop.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Gems;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The four granted gems (Bottle in Hand, Passing Cup, Cellar on the Back,
        /// Will of Thunder): their catalogue entries, idle at home, working on the
        /// board beside supports, then gone and back again with their rows.
        /// </summary>
        private static System.Collections.IEnumerator GrantedMead1120Step(Player p)
        {
            // ErrStart pairs with the ErrStop call in the final report line, whose result is
            // printed beside the failure count.
            ErrStart();
            // acBad is zeroed here so the final line reports only the failures of this step.
            acBad = 0;
            GemPlayer.CombatLockOff = true;
            Clear(p); Rows();
            p.SetGodMode(true);
            // Yielding the nested enumerator waits for ToArena to finish before any board state is
            // read.
            yield return ToArena(p);

            // The serialized board is captured before anything changes, so the finally block can
            // parse it back; a null capture restores a fresh board instead.
            string raw = GemPlayer.Raw;
            GemDef bottle = GemCatalog.Find("granted-bottle-in-hand");
            GemDef cup = GemCatalog.Find("granted-passing-cup");
            GemDef feast = GemCatalog.Find("granted-cellar-on-the-back");
            GemDef will = GemCatalog.Find("granted-will-of-thunder");
            // Vector3.Cross(up, forward) is a horizontal vector at right angles to forward (the
            // player's right in Unity), used below to spawn the wolf off to the side.
            Vector3 fwd = p.transform.forward, side = Vector3.Cross(Vector3.up, fwd);
            var mobs = new List<Character>();
            // One RowMod per granted stat; this array is passed to Rows wherever the four gems are
            // expected to exist.
            var maxHp = new[] { RowMod(Stat.BottleInHand), RowMod(Stat.PassingCup), RowMod(Stat.BackCellar),
                RowMod(Stat.ThunderWill) };
            try
            {
                // A fresh board, then invalidation and a scheme-change notice, so nothing from an
                // earlier step or the saved build sits in c00 or c01 while the checks run.
                GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                MeadJarl.Reset();
                StormLord.Reset();
                yield return W(ArenaBumpsMax);

                // ---- the catalogue: hidden, rankless, granted ----
                Ac(bottle != null && bottle.IsGranted
                    && bottle.GrantedBy == Stat.BottleInHand && bottle.Role == Role.Technique
                    && bottle.Replaces == ActionSlot.Attack && bottle.Weapons == "Meads"
                    && bottle.Hidden && GemCatalog.Granted.Contains(bottle)
                    && !GemCatalog.Own.Contains(bottle)
                    && bottle.Chips.Contains(Subject.Throwing),
                    "the catalogue: Bottle in Hand is a granted technique of the attack "
                    + "with meads, hidden from cutting, chip throwing");
                // The flag tests use bitwise AND, so each named tag must be set, whatever other
                // tags the gem carries.
                Ac(cup != null && cup.IsGranted && cup.GrantedBy == Stat.PassingCup
                    && cup.Role == Role.Gift && cup.Replaces == ActionSlot.None
                    && cup.Rankless && cup.Chips.Contains(Subject.Mead)
                    && (cup.Tags & Tag.Area) != 0 && (cup.Tags & Tag.Duration) != 0,
                    "Passing Cup: a granted gift over the mead chip, area and duration");
                Ac(feast != null && feast.IsGranted && feast.GrantedBy == Stat.BackCellar
                    && feast.Role == Role.Gift
                    && feast.Chips.Contains(Subject.Aura)
                    && feast.Chips.Contains(Subject.Mead)
                    && (feast.Tags & Tag.Area) != 0,
                    "Cellar on the Back: a granted gift over the mead and aura chips, area");
                Ac(will != null && will.IsGranted && will.GrantedBy == Stat.ThunderWill
                    && will.Role == Role.Gift && will.Chips.Contains(Subject.Lightning)
                    && (will.Tags & Tag.Damage) != 0,
                    "Will of Thunder: a granted gift over the lightning chip, damage");

                // ---- the rows: the mechanics read the player's row ----
                Ac(!GemGrants.Working(Stat.BottleInHand) && !GemGrants.Working(Stat.PassingCup)
                    && !GemGrants.Working(Stat.BackCellar) && !GemGrants.Working(Stat.ThunderWill)
                    && GemPlayer.State.At(GemBoard.HomeOf(bottle)) == null,
                    "without the rows: nothing at home, every mechanic off");
                // Rows is called with the four rows only here and after the Endless Feast section;
                // every check that a gem is at home follows such a call.
                Rows(maxHp);
                MeadJarl.Reset(); StormLord.Reset();
                yield return W(0.4f);
                // One flag per gem, in the order bottle, cup, feast, will: true only when the
                // gem's home cell is occupied and holds that exact definition.
                bool[] nomechs = new[] { bottle, cup, feast, will }
                    .Select(g => GemPlayer.State.At(GemBoard.HomeOf(g)) != null
                        && GemPlayer.State.At(GemBoard.HomeOf(g)).Def == g).ToArray();
                Ac(nomechs.All(x => x), $"the rows taken: at home bottle {nomechs[0]}, cup {nomechs[1]}, "
                    + $"feast {nomechs[2]}, will {nomechs[3]} (synced {GemGrants.Synced})");
                Ac(!GemGrants.Working(Stat.BottleInHand) && !GemGrants.Working(Stat.PassingCup)
                    && !GemGrants.Working(Stat.BackCellar) && !GemGrants.Working(Stat.ThunderWill),
                    "at home they do nothing: every Working false");

                // ---- Bottle in Hand ----
                var mead = GiveItem("MeadHealthMinor", ref p);
                // With the gem still at home, Take is expected to return false and leave Held
                // empty.
                bool inHand = MeadJarl.Take(p, mead);
                yield return W(0.2f);
                Ac(!inHand && MeadJarl.Held == null,
                    $"Bottle in Hand at home: the hotbar does not take the mead in hand ({inHand})");
                var g1 = SpawnMob("Greyling", p.transform.position + fwd * 5f, false, true, ref p);
                yield return W(ArenaBumpsMax);
                // The strike chance is set to 1 only for the watch window and back to -1 right
                // after; the finally block repeats the reset in case an assertion path stops
                // early.
                StormLord.TestChance = 1f;
                int struck = StormLord.Discharges;
                // Waiting 2.2 intervals lets at least two full intervals pass, so a working gem
                // would have had two chances to strike; the Discharges count must stay unchanged.
                yield return W(Tuning("storm.will-interval") * 2.2f);
                Ac(StormLord.Discharges == struck, "Will of Thunder at home: no strike on a wet enemy in "
                    + $"{Tuning("storm.will-interval") * 2.2f:0.#} s ({StormLord.Discharges - struck})");
                StormLord.TestChance = -1f;
                KillMobs(ref p);
                yield return W(0.2f);
                string on = GemBoard.HomeOf(bottle);
                // Move and Remove return null on success; the assertions treat any non-null string
                // as the failure reason and print it.
                string taken = GemPlayer.Move(on, "c00");
                yield return W(ArenaBumpsMax);
                Ac(taken == null && GemGrants.Working(Stat.BottleInHand),
                    $"Bottle in Hand onto the board: {taken ?? "ok"}, working {GemGrants.Working(Stat.BottleInHand)}");
                inHand = MeadJarl.Take(p, mead);
                yield return W(ArenaBumpsMax);
                Ac(inHand && MeadJarl.Held == mead,
                    $"on the board the hotbar takes the mead in hand ({inHand})");
                MeadJarl.PutAway(p, true);
                yield return W(0.2f);
                // Ground Strike is placed in the cell beside c00; the check reads c01 and expects
                // no clash between the two attack techniques.
                GemDef strike = GemCatalog.Find("tech-ground-strike");
                string clashed = PlaceBeside("tech-ground-strike", ref p);
                yield return W(0.2f);
                Ac(!GemGrants.Clash(bottle, strike) && clashed == null
                    && GemPlayer.State.At("c01")?.Def == strike,
                    $"Bottle in Hand (attack, meads) beside Ground Strike (attack, clubs): "
                    + $"no clash ({clashed ?? "ok"}; kinds '{GemGrants.KindWords(bottle)}' / '{GemGrants.KindWords(strike)}')");
                RemoveBeside(ref p);
                yield return W(0.2f);
                // The base preview is taken after RemoveBeside, so no support modifies the hit.
                float hit = MeadJarl.PreviewDamage(CurrentStats(), mead).GetTotalDamage();
                string extra = PlaceBeside("extra-projectile", ref p);
                yield return W(0.4f);
                // A missing c00 node yields 1, which fails the check because it requires a
                // multiplier other than 1. The tolerance is 5% of the base hit: with hit 40 and
                // more 1.3 the preview must land within 52 ± 2.
                float more = GemPlayer.Scheme.Nodes.TryGetValue("c00", out var node) ? node.Mods.DamageMore : 1f;
                float hit2 = MeadJarl.PreviewDamage(CurrentStats(), mead).GetTotalDamage();
                Ac(extra == null && more != 1f && Mathf.Abs(hit2 - hit * more) < 0.05f * hit,
                    $"a support beside it changes the bottle hit: Branching x{more:0.##}, "
                    + $"hit {hit:0.#} -> {hit2:0.#} (expected x{more:0.##})");
                RemoveBeside(ref p);
                yield return W(0.2f);
                // Removing from c00 should return the gem to its home cell, saved in on, and stop
                // it working.
                string taken2 = GemPlayer.Remove("c00");
                yield return W(0.2f);
                Ac(taken2 == null && GemPlayer.State.At(on)?.Def == bottle
                    && !GemGrants.Working(Stat.BottleInHand),
                    $"off the board: home again ({taken2 ?? "ok"}), off");

                // ---- Passing Cup ----
                on = GemBoard.HomeOf(cup);
                var wolf = SpawnMob("Wolf", p.transform.position + fwd * 3f + side * 1.5f, true, false, ref p);
                yield return W(0.5f);
                // Toasts is a running counter, so each shared drink is measured as a difference
                // from this baseline.
                int shared0 = MeadJarl.Toasts;
                var solo = GiveItem("MeadHealthMinor", ref p);
                // At home the drink must not be shared, so the counter must not move.
                p.ConsumeItem(p.GetInventory(), solo, true);
                yield return W(0.5f);
                Ac(MeadJarl.Toasts == shared0,
                    $"Passing Cup at home: the drink is not shared ({MeadJarl.Toasts - shared0})");
                // Effects are cleared so the next lookups find only the effect from the drink that
                // follows.
                ClearEffects(p); ClearEffects(wolf);
                string taken3 = GemPlayer.Move(on, "c00");
                yield return W(ArenaBumpsMax);
                var drink = GiveItem("MeadStaminaMinor", ref p);
                var status = drink.m_shared.m_consumeStatusEffect;
                p.ConsumeItem(p.GetInventory(), drink, true);
                yield return W(0.5f);
                // Both lookups use the drink's own status effect name hash, so the wolf's copy is
                // found under the same name as the player's.
                var own = p.GetSEMan().GetStatusEffect(status.NameHash());
                var wolfEff = wolf.GetSEMan().GetStatusEffect(status.NameHash());
                // The first radius and share duration are kept as the baselines that the area and
                // duration supports are compared against.
                float radius1 = MeadJarl.LastToastRadius, seconds1 = MeadJarl.LastToastSeconds;
                float baseS = Tuning("meadjarl.toast-share");
                // Exactly one toast is expected, and the radius must match the tuned radius within
                // 0.05 m, so no support may be adding area yet.
                Ac(taken3 == null && GemGrants.Working(Stat.PassingCup)
                    && MeadJarl.Toasts - shared0 == 1 && wolfEff != null
                    && Mathf.Abs(radius1 - Tuning("meadjarl.toast-radius")) < 0.05f,
                    $"Passing Cup on the board: shared {MeadJarl.Toasts - shared0}, wolf's copy "
                    + $"{wolfEff?.m_ttl:0.#} s of {own?.m_ttl:0.#} s, radius {radius1:0.#} m "
                    + $"(expected 1, x{baseS:0.##}, {Tuning("meadjarl.toast-radius"):0.#})");
                ClearEffects(p); ClearEffects(wolf);
                extra = PlaceBeside("wide", ref p);
                yield return W(0.4f);
                // A missing node gives 0, which fails the check since a positive increase is
                // required.
                float areaM = GemPlayer.Scheme.Nodes.TryGetValue("c00", out node) ? node.Mods.AreaInc : 0f;
                var drink2 = GiveItem("MeadPoisonResist", ref p);
                p.ConsumeItem(p.GetInventory(), drink2, true);
                yield return W(0.5f);
                float radius2 = Tuning("meadjarl.toast-radius");
                // The increase is added as a share of the tuned radius: with 5 m and AreaInc 0.2,
                // the expected radius is 5 + 5 × 0.2 = 6 m.
                Ac(extra == null && areaM > 0
                    && Mathf.Abs(MeadJarl.LastToastRadius - (radius1 + radius2 * areaM)) < 0.05f,
                    $"Wide Echo beside it: radius {radius1:0.#} -> {MeadJarl.LastToastRadius:0.#} m "
                    + $"(expected {radius1 + radius2 * areaM:0.#}: +{areaM:P0} of {radius2:0.#} into the sum)");
                RemoveBeside(ref p);
                ClearEffects(p); ClearEffects(wolf);
                yield return W(0.2f);
                clashed = PlaceBeside("duration", ref p);
                yield return W(0.4f);
                float dur = GemPlayer.Scheme.Nodes.TryGetValue("c00", out node) ? node.Mods.DurationInc : 0f;
                var drink3 = GiveItem("MeadStaminaMinor", ref p);
                p.ConsumeItem(p.GetInventory(), drink3, true);
                yield return W(0.5f);
                var own2 = p.GetSEMan().GetStatusEffect(status.NameHash());
                // The share is the last toast length over the player's effect ttl plus 0.5, and 0
                // when no effect or no positive ttl is found. With 90 s toasted and a ttl of 179.5
                // s, the share is 90 / 180 = 0.5.
                var wolf2 = own2 != null && own2.m_ttl > 0f ? MeadJarl.LastToastSeconds / (own2.m_ttl + 0.5f) : 0f;
                // The expected share scales the tuned base by 1 + DurationInc: a base of 0.4 with
                // 0.25 gives 0.5, which must match within 0.05.
                Ac(clashed == null && dur > 0f && Mathf.Abs(wolf2 - baseS * (1f + dur)) < 0.05f,
                    $"Long Seal beside it: the wolf's share {seconds1:0.#} -> {MeadJarl.LastToastSeconds:0.#} s, "
                    + $"{wolf2:P0} of the drink (expected {baseS * (1f + dur):P0}, x{1f + dur:0.##})");
                RemoveBeside(ref p);
                ClearEffects(p); ClearEffects(wolf);
                yield return W(0.2f);
                string taken4 = GemPlayer.Remove("c00");
                yield return W(0.2f);
                Ac(taken4 == null && GemPlayer.State.At(on)?.Def == cup,
                    $"Passing Cup off the board: home again ({taken4 ?? "ok"})");
                // The wolf is only needed for Passing Cup and is killed before the barrel checks.
                KillMobs(ref p);

                // ---- Cellar on the Back ----
                on = GemBoard.HomeOf(feast);
                // The four rows are joined by ClassRow and the Endless Feast row for this section
                // only; Rows(maxHp) after it returns to the four.
                Rows(maxHp.Concat(new[] { ClassRow(), RowMod(Stat.EndlessFeast) }).ToArray());
                yield return W(0.4f);
                // A mead is put in the barrel only when it is empty; the one-second wait follows,
                // and the check expects a filled barrel but no aura while the gem is at home.
                if (MeadJarlBarrel.Of(p) == null) MeadJarlBarrel.Put(p, GiveItem("MeadStaminaMinor", ref p));
                yield return W(1.0f);
                Ac(MeadJarlBarrel.Of(p) != null && !Auras.IsActive("meadjarl.feast")
                    && GemPlayer.State.At(on)?.Def == feast,
                    $"Cellar on the Back at home: the barrel holds a mead ({MeadJarlBarrel.Of(p)?.Prefab}), "
                    + $"no aura ({Auras.IsActive("meadjarl.feast")})");
                float baseF = Tuning("meadjarl.aura-radius");
                // The character's aura-area multiplier applied to a base of 1; the expected aura
                // radius is baseF times this, so 8 m with 1.25 gives 10 m.
                float areaOf = CurrentStats().Apply(Stat.AreaPct, 1f, Subjects.Of(Subject.Aura));
                taken = GemPlayer.Move(on, "c00");
                yield return W(ArenaFlat);
                // The radius is read from the player's ZDO under the stable hash of the key,
                // defaulting to 0, so an unwritten value fails unless the expectation is also near
                // 0.
                float radius3 = p.m_nview.GetZDO().GetFloat("pt.meadjarl.aura.r".GetStableHashCode(), 0f);
                Ac(taken == null && GemGrants.Working(Stat.BackCellar)
                    && Auras.IsActive("meadjarl.feast") && Mathf.Abs(radius3 - baseF * areaOf) < 0.05f,
                    $"Cellar on the Back on the board, Endless Feast row: aura on {Auras.IsActive("meadjarl.feast")}, "
                    + $"radius {radius3:0.#} m (expected {baseF:0.#} x{areaOf:0.##} of the character's own aura area)");
                extra = PlaceBeside("wide", ref p);
                yield return W(ArenaFlat);
                float area2 = GemPlayer.Scheme.Nodes.TryGetValue("c00", out node) ? node.Mods.AreaInc : 0f;
                float radius4 = p.m_nview.GetZDO().GetFloat("pt.meadjarl.aura.r".GetStableHashCode(), 0f);
                // The support's increase adds baseF × area2 to the earlier radius: with 8 m and
                // 0.2, 10 m becomes 11.6 m.
                Ac(extra == null && area2 > 0 && Mathf.Abs(radius4 - (radius3 + baseF * area2)) < 0.05f,
                    $"Wide Echo beside it: aura radius {radius3:0.#} -> {radius4:0.#} m "
                    + $"(expected {radius3 + baseF * area2:0.#}: +{area2:P0} of {baseF:0.#} into the increased sum)");
                RemoveBeside(ref p);
                yield return W(0.2f);
                string taken5 = GemPlayer.Remove("c00");
                yield return W(ArenaFlat);
                // Taking the gem off the board must switch the aura off again, even though the
                // barrel still holds its mead.
                Ac(taken5 == null && GemPlayer.State.At(on)?.Def == feast && !Auras.IsActive("meadjarl.feast"),
                    $"Cellar on the Back off the board: home ({taken5 ?? "ok"}), aura off ({Auras.IsActive("meadjarl.feast")})");
                // The barrel is emptied before the extra rows are dropped, leaving only the four
                // rows for the last section.
                MeadJarlBarrel.TakeOut(p, true);
                Rows(maxHp);
                yield return W(0.4f);

                // ---- Will of Thunder ----
                on = GemBoard.HomeOf(will);
                taken = GemPlayer.Move(on, "c00");
                // StormLord is reset after the move, so the Discharges baseline taken below starts
                // from a cleared state.
                StormLord.Reset();
                yield return W(ArenaBumpsMax);
                var g2 = SpawnMob("Greyling", p.transform.position + fwd * 5f, false, true, ref p);
                yield return W(ArenaBumpsMax);
                StormLord.TestChance = 1f;
                int strikes0 = StormLord.Discharges;
                // Health is sampled after the mob settles; the check needs both more discharges
                // and lost health, so a strike that deals no damage still fails.
                float hp0 = g2.GetHealth();
                yield return W(Tuning("storm.will-interval") * 2.5f);
                Ac(taken == null && GemGrants.Working(Stat.ThunderWill)
                    && StormLord.Discharges > strikes0 && g2.GetHealth() < hp0,
                    $"Will of Thunder on the board: strikes {StormLord.Discharges - strikes0}, "
                    + $"the wet enemy lost {hp0 - g2.GetHealth():0.#} (expected 1+, > 0)");
                StormLord.TestChance = -1f;
                KillMobs(ref p);
                yield return W(0.2f);
                // The bolt preview with no support is the base; the buildup support must scale it
                // by its DamageMore within 5% of the base.
                float bolt0 = StormLord.BoltDamage(p);
                clashed = PlaceBeside("buildup", ref p);
                yield return W(0.4f);
                float bmore = GemPlayer.Scheme.Nodes.TryGetValue("c00", out node) ? node.Mods.DamageMore : 1f;
                float bolt1 = StormLord.BoltDamage(p);
                Ac(clashed == null && bmore != 1f && Mathf.Abs(bolt1 - bolt0 * bmore) < 0.05f * bolt0,
                    $"Deep Wound beside it: strike {bolt0:0.#} -> {bolt1:0.#} (expected x{bmore:0.##})");
                RemoveBeside(ref p);
                yield return W(0.2f);
                taken2 = GemPlayer.Remove("c00");
                yield return W(0.2f);
                // A new mob is spawned after removal so the no-strike check has a target; the mob
                // is killed before the assertion, which reads only the discharge count.
                var g3 = SpawnMob("Greyling", p.transform.position + fwd * 5f, false, true, ref p);
                yield return W(ArenaBumpsMax);
                StormLord.TestChance = 1f;
                int strikes1 = StormLord.Discharges;
                yield return W(Tuning("storm.will-interval") * 2.2f);
                StormLord.TestChance = -1f;
                KillMobs(ref p);
                Ac(taken2 == null && GemPlayer.State.At(on)?.Def == will && StormLord.Discharges == strikes1,
                    $"Will of Thunder off the board: home ({taken2 ?? "ok"}), no strikes "
                    + $"({StormLord.Discharges - strikes1})");

                // ---- taking the rows back: the build goes, the build returns ----
                Rows();
                yield return W(0.4f);
                // Beyond the home cells, every board cell is scanned, so a granted gem left
                // anywhere on the board fails the check.
                Ac(new[] { bottle, cup, feast, will }.All(g => GemPlayer.State.At(GemBoard.HomeOf(g)) == null)
                    && !GemPlayer.State.Cells.Values.Any(x => x.Def.IsGranted),
                    "the rows lost: every granted gem gone from home and board");
                Rows(maxHp);
                yield return W(0.4f);
                // Granting the rows again must put each gem back in its own home cell, not merely
                // fill those cells.
                Ac(new[] { bottle, cup, feast, will }.All(g => GemPlayer.State.At(GemBoard.HomeOf(g))?.Def == g),
                    "the rows back: the four gems at home again");
            }
            finally
            {
                // The finally block also runs when the coroutine is disposed while suspended
                // inside the try, so these resets hold when the step is stopped early.
                StormLord.TestChance = -1f;
                MeadJarl.Reset();
                KillMobs(ref p);
                Rows();
                // The barrel is emptied only when it still holds something, as it does when the
                // Cellar section stopped before its own TakeOut.
                if (MeadJarlBarrel.Of(p) != null) MeadJarlBarrel.TakeOut(p, true);
                if (raw != null) GemPlayer.TestSet(BoardState.Parse(raw));
                else GemPlayer.TestSet(BoardState.Fresh());
                // The restored board is followed by the same invalidation and scheme-change notice
                // used at the start, so the runtime reads the restored build.
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
            }
            // These closing lines run only when the coroutine reaches its end; an early stop runs
            // the finally block alone and prints no report.
            Clear(p);
            Rows();
            // The report prints OK when no assertion failed, otherwise the failure count, followed
            // by the errors collected since ErrStart.
            Line("  granted-mead1120: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
