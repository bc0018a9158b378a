/*
 * Runs one self-test coroutine over the status effects that spell gems leave on the player. It
 * gives the player extra max eitr and god mode, moves them to the arena, saves the gem board and
 * arms them with a fireball staff set to fixed damage. It then spawns a foe and casts each gem
 * from the same board cell at that foe, checking each status's time, counter and removal. Every
 * check goes through Ac, and acBad gives the failure count in the report. The finally block always
 * kills the foes, puts the saved board back and refreshes the gem systems before the report is
 * written.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using PassiveTree.Gems;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Casts gem id from cell c0 at foe, through the cast scope's test board.
        private static IEnumerator CastGem(Player p, Cell c0, Character foe, string id)
        {
            return new CastScope { p = p, c0 = c0, foe = foe }.CastGem(id);
        }

        // The status holds the full duration (within 0.05 s) and has not yet run 0.8 s of it.
        private static bool TtlMatches(StatusEffect se, float want)
        {
            return se != null && Mathf.Abs(se.m_ttl - want) < 0.05f && se.m_ttl - se.m_time > want - 0.8f;
        }

        /// <summary>
        /// A coroutine: each yield return hands a wait or a sub-step back to the caller, so it only
        /// works when run by a coroutine runner and not as a plain call.
        /// </summary>
        private static IEnumerator SkillStatus1121Step(Player p)
        {
            ErrStart();
            // Reset here so the closing report counts only this test's failures.
            acBad = 0;
            Clear(p);
            // The flat 600 max eitr row stays until the empty Rows() call after the test.
            Rows(new Mod(Stat.MaxEitrFlat, 600f, false));
            p.SetGodMode(true);
            yield return ToArena(p);

            // Saved before the try so the finally block can restore it; a null snapshot gets a
            // fresh board instead.
            string gemsBefore = GemPlayer.Raw;
            var foes = new List<Character>();
            try
            {
                GemPlayer.CombatLockOff = true;

                var c0 = GbAt(0, 0);
                var staff = Give(p, "StaffFireball");
                // The damages are edited in a local and assigned back, so the staff ends up with
                // 20 blunt, slash, pierce and fire.
                var damages = staff.m_shared.m_damages;
                damages.m_blunt = 20f;
                damages.m_slash = 20f;
                damages.m_pierce = 20f;
                damages.m_fire = 20f;
                staff.m_shared.m_damages = damages;
                yield return Wield(p, staff, 4f);

                var foe = GbFoe(p, 6f, 0f);
                // Listed at once, so the finally block kills the foe even if a later step fails.
                foes.Add(foe);
                yield return W(0.5f);

                SpellGems.TestEndSkin();
                yield return W(0.6f);

                // Steel Skin
                yield return CastGem(p, c0, foe, "spell-steel-skin");
                float skinDuration = GemParam("spell-steel-skin", "duration");
                var skin = SsOf(p, SpellGems.StatusKey("spell-steel-skin"));
                // The counter must show LastSkin rounded, so a shield of 37.6 must read "38".
                Ac(TtlMatches(skin, skinDuration)
                        && SsCounter(skin) == Mathf.RoundToInt(SpellGems.LastSkin).ToString()
                        && SpellGems.SkinOn,
                    string.Format("Steel Skin: status in SEMan {0}, ttl {1:0.##} (duration {2:0.##}), number {3} (flat rune shield {4:0.#})",
                        skin != null, skin?.m_ttl, skinDuration, SsCounter(skin), SpellGems.LastSkin));
                // Passes when there is no AppliedWard status and either no ward object or one with
                // no Left.
                Ac(SsOf(p, "AppliedWard") == null && (AppliedWard.Of(p) == null || AppliedWard.Of(p).Left <= 0f),
                    "Steel Skin: no applied ward any more");

                // Blade Vortex
                yield return CastGem(p, c0, foe, "spell-blade-vortex");
                float vortexDuration = GemParam("spell-blade-vortex", "duration");
                var vortex = SsOf(p, SpellGems.StatusKey("spell-blade-vortex"));
                Ac(TtlMatches(vortex, vortexDuration)
                        && SsCounter(vortex) == SpellGems.VortexBlades.ToString()
                        && SpellGems.VortexBlades > 0,
                    string.Format("Blade Vortex: status {0}, ttl {1:0.##} (duration {2:0.##}), number {3} (blades {4})",
                        vortex != null, vortex?.m_ttl, vortexDuration, SsCounter(vortex), SpellGems.VortexBlades));

                yield return CastGem(p, c0, foe, "spell-blade-vortex");
                vortex = SsOf(p, SpellGems.StatusKey("spell-blade-vortex"));
                // The second cast must refresh the time, so with a 10 s duration more than 9.2 s
                // must remain.
                Ac(vortex != null
                        && SsCounter(vortex) == SpellGems.VortexBlades.ToString()
                        && vortex.m_ttl - vortex.m_time > vortexDuration - 0.8f,
                    string.Format("Blade Vortex recast: the number follows the blades ({0} = {1}), the time renewed ({2:0.##} s left)",
                        SsCounter(vortex), SpellGems.VortexBlades, vortex?.m_ttl - vortex?.m_time));

                // The blade count after both casts; it waits up to the duration plus 1 s for the
                // count to drop, then needs some blades still present, so each cast's blades
                // expire on their own.
                int both = SpellGems.VortexBlades;
                yield return SpWait(() => SpellGems.VortexBlades < both, vortexDuration + 1f);
                Ac(SpellGems.VortexBlades > 0 && SpellGems.VortexBlades < both,
                    string.Format("Blade Vortex: the first cast's blades leave on their own time, the recast's stay ({0} -> {1})",
                        both, SpellGems.VortexBlades));

                var vortexDef = GemCatalog.Find("spell-blade-vortex");
                float strike3 = SpellGems.VortexStrike(vortexDef, 3);
                float strike10 = SpellGems.VortexStrike(vortexDef, 10);
                float interval3 = SpellGems.VortexInterval(vortexDef, 3);
                float interval10 = SpellGems.VortexInterval(vortexDef, 10);
                // Three blades must give strike 1 and interval 1.25 s; ten blades must give strike
                // 1.42 and a shorter interval.
                Ac(Mathf.Abs(strike3 - 1f) < 0.001f
                        && Mathf.Abs(strike10 - 1.42f) < 0.001f
                        && Mathf.Abs(interval3 - 1.25f) < 0.001f
                        && interval10 < interval3,
                    string.Format("Blade Vortex pulses: three blades x{0:0.##} every {1:0.##} s, ten x{2:0.##} every {3:0.##} s",
                        strike3, interval3, strike10, interval10));

                // Waits up to the duration plus 2 s for every blade to go, then 0.4 s more before
                // checking that the status is gone as well.
                yield return SpWait(() => SpellGems.VortexBlades == 0, vortexDuration + 2f);
                yield return W(0.4f);
                Ac(SpellGems.VortexBlades == 0 && SsOf(p, SpellGems.StatusKey("spell-blade-vortex")) == null,
                    "Blade Vortex over: the status left with it");

                // Barbed Mantle
                yield return CastGem(p, c0, foe, "mirror");
                float duration = GemParam("mirror", "duration");
                var status = SsOf(p, SpellGems.StatusKey("mirror"));
                Ac(TtlMatches(status, duration) && SpellGems.MantleOn,
                    string.Format("Barbed Mantle: status {0}, ttl {1:0.##} (duration {2:0.##}), mantle on {3}",
                        status != null, status?.m_ttl, duration, SpellGems.MantleOn));

                // Wind at Heel
                yield return CastGem(p, c0, foe, "spell-wind-at-heel");
                duration = GemParam("spell-wind-at-heel", "duration");
                status = SsOf(p, SpellGems.StatusKey("spell-wind-at-heel"));
                Ac(TtlMatches(status, duration),
                    string.Format("Wind at Heel: status {0}, ttl {1:0.##} (duration {2:0.##})",
                        status != null, status?.m_ttl, duration));

                // Eir's Touch
                yield return CastGem(p, c0, foe, "parry-heal");
                // This duration comes from the catalog's "over" parameter, not from GemParam.
                duration = GemCatalog.Find("parry-heal").P("over");
                status = SsOf(p, SpellGems.StatusKey("parry-heal"));
                Ac(TtlMatches(status, duration),
                    string.Format("Eir's Touch: healing over time as a status {0}, ttl {1:0.##} (over {2:0.##})",
                        status != null, status?.m_ttl, duration));
                // Waits past the healing time so the status should already be removed.
                yield return W(duration + 0.6f);
                Ac(SsOf(p, SpellGems.StatusKey("parry-heal")) == null,
                    "Eir's Touch: the status left when the healing ended");

                // Unbinding
                p.SetGodMode(false);
                p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectBurning, true, 0, 0f, -1);
                yield return W(ArenaBumpsMax);
                // Recorded before the cast, so the check below proves the cast itself cleared the
                // burning.
                bool burned = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning);
                yield return CastGem(p, c0, foe, "spell-unbinding");
                p.SetGodMode(true);
                float immune = GemParam("spell-unbinding", "immune");
                var unbinding = SsOf(p, SpellGems.StatusKey("spell-unbinding"));
                // The counter must read "1", the one burning effect present.
                Ac(burned
                        && TtlMatches(unbinding, immune)
                        && SsCounter(unbinding) == "1"
                        && !p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning),
                    string.Format("Unbinding: burning removed, immunity as a status {0}, ttl {1:0.##} (immune {2:0.##}), kinds {3}, tip «{4}»",
                        unbinding != null, unbinding?.m_ttl, immune, SsCounter(unbinding), unbinding?.m_tooltip));
            }
            finally
            {
                // Runs whether the checks pass or throw, so the board and foes never outlive the
                // test.
                SpellGems.TestAim = null;
                foreach (var f in foes)
                    GbKill(new[] { f });
                if (gemsBefore != null)
                    GemPlayer.TestSet(BoardState.Parse(gemsBefore));
                else
                    GemPlayer.TestSet(BoardState.Fresh());
                // After the board is swapped, the cached gem state, runtime scheme and alt attacks
                // are refreshed so they match it.
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
                GemPlayer.CombatLockOff = false;
            }

            // Undoes the setup, including the eitr row.
            Clear(p);
            Rows();
            // Reports OK, or the number of failed checks, along with any errors caught since
            // ErrStart.
            Line("  skillstatus1121: " + (acBad == 0 ? "OK" : acBad.ToString() + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
