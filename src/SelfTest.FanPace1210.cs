/*
 * FanPace1210Step, moved out of SelfTest.F18AltarToFanCount1211.cs: the fan pace test of the knife fan gem. Its
 * measuring kit (Plug, Use, Trace, LearnLive and their counters) stands in no file.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Compat;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static System.Collections.IEnumerator FanPace1210Step(Player p)
        {
            ErrStart(); acBad = 0;
            var bigguy = new Mod(Stat.MaxStaminaFlat, 3000f);
            Clear(p);
            Rows(bigguy);
            p.SetGodMode(true);
            yield return ToArena(p);
            PinSkillRoll();
            var saved = GemPlayer.Raw;
            var pc = p.GetComponent<PlayerController>();
            if (pc != null) pc.enabled = false;

            // Resets the shared measurement fields that Use, Trace and LearnLive read and fill.
            measured = 0f; liveFactor = 1f; knivesPerUse = 0f; byStarts = 0f;
            starts = 0; bursts = 0; rawStarts = 0; trace = null; badBefore = 0;
            try
            {
                // --- one copper knife, Fan of Knives on it ---
                var knife = Give(p, "KnifeCopper");
                yield return Wield(p, knife);

                // Plug with no gems should leave the knife's own alternative attack, which the
                // next check asserts.
                yield return Plug();
                Ac(AltAttacks.MadeBy(knife.m_shared.m_secondaryAttack) == null,
                    "no gem: the knife's own alternative attack");
                // Each measured run starts a fresh trace and records acBad, so Trace can relate
                // failures to that run.
                trace = new List<string>(); badBefore = acBad;
                yield return Use(6);
                Trace("the knife's own alternative attack", knife, true);
                LearnLive("live knife_secondary", knife);

                yield return Plug((0, 0, "tech-fan-of-knives"));
                Ac(AltAttacks.MadeBy(knife.m_shared.m_secondaryAttack) == SkillVolleys.FanProvider,
                    "Fan of Knives is the knife's alternative attack");
                trace = new List<string>(); badBefore = acBad;
                yield return Use(7);
                Trace("Fan of Knives, copper knife", knife, true);
                LearnLive("live fan", knife);

                // Adds 50% increased attack speed next to the stamina bonus; Rows(bigguy) further
                // down removes it again.
                Rows(bigguy, new Mod(Stat.AttackSpeedPct, .5f) { Form = Form.Inc });
                yield return W(.4f);
                yield return Use(7);
                Trace("Fan of Knives, +50% increased attack speed", knife, true);

                Rows(bigguy);
                yield return W(ArenaBumpsMax);
                yield return Plug();
                yield return Use(9);
                // The false flag marks a held primary chain, unlike the alternative-attack runs
                // before it.
                Trace("the knife's own attack, held (chain)", knife, false);

                var sword = Give(p, "SwordIron");
                yield return Wield(p, sword);
                yield return Use(9);
                Trace("an iron sword's attack, held (chain)", sword, false);
                // The knife is wielded again before the paired knives are given and wielded.
                yield return Wield(p, knife);

                // --- the second weapon: Skoll and Hati ---
                var two = Give(p, "KnifeSkollAndHati");
                yield return Wield(p, two);
                yield return Plug((0, 0, "tech-fan-of-knives"));
                Ac(AltAttacks.MadeBy(two.m_shared.m_secondaryAttack) == SkillVolleys.FanProvider,
                    "Fan of Knives is the paired knives' alternative attack");
                yield return Use(6);
                Trace("Fan of Knives, paired knives", two, true);
            }
            finally
            {
                // Releases the held attack, clears the added rows and puts back the saved board,
                // or a fresh board when none was saved.
                p.m_secondaryAttackHold = false;
                Rows();
                if (pc != null) pc.enabled = true;
                if (saved != null) GemPlayer.TestSet(BoardState.Parse(saved));
                else GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                Clear(p);
            }
            Line("  fanpace1210: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") +
                 "; errors: " + ErrStop());
        }
    }
}
