/*
 * Runs two in-game self-test steps as coroutines, each taking the player and reporting through
 * shared counters and log lines. The first compares the top difficulty preset against the one
 * below it in star cap, power, dungeon size and raids. It then sets a live Greydwarf to eight and
 * then sixteen stars and compares its loot and experience bonuses. The second feeds stat rows and
 * reads back the resulting movement, swim, dodge, attack and cast values. It then chills the
 * player and a spawned Greyling with frost and compares action speed against movement, roll and
 * swing factors, and finally checks the affix text and its wiki term.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Absolute Evil doubles Merciless: twice the star cap and twice the
        /// enemy health and damage. A creature at sixteen stars there must
        /// give the same loot and experience bonus as one at eight.
        /// </summary>
        private static IEnumerator AbsoluteEvil1204Step(Player p)
        {
            // The failure counter starts at zero and ErrStart pairs with the ErrStop at the end,
            // whose result is printed as this step's error report.
            ErrStart(); bad = 0;
            // Preset 5 must be the last valid index, so 6 is expected to be rejected.
            Expect(DifficultyPreset.Valid(5) && !DifficultyPreset.Valid(6),
                "absevil1204 preset 5 is valid, 6 is not");
            Expect(DifficultyPreset.ConfigName(5) == "Absolute Evil",
                "absevil1204 config name " + DifficultyPreset.ConfigName(5));
            Expect(DifficultyPreset.Name(5) != DifficultyPreset.Name(4) && DifficultyPreset.Tip(5).Length > 0,
                "absevil1204 name " + DifficultyPreset.Name(5));

            // Eight stars at preset 4 doubled gives sixteen at preset 5.
            Expect(DifficultyPreset.MaxStarsOf(5) == 16 && DifficultyPreset.MaxStarsOf(4) == 8,
                "absevil1204 star cap 16 (Merciless 8)");
            // Presets 2 and 4 both stay at x1, so only preset 5 raises the flat power, to x2.
            Expect(Mathf.Approximately(DifficultyPreset.PowerOf(5), 2f)
                && Mathf.Approximately(DifficultyPreset.PowerOf(4), 1f)
                && Mathf.Approximately(DifficultyPreset.PowerOf(2), 1f),
                "absevil1204 flat enemy health/damage multiplier x" + DifficultyPreset.PowerOf(5).ToString("0.##")
                + " (Merciless x1)");
            // Both bound settings must be non-null, and the message prints the current health and
            // damage multipliers so a failure shows what was in force.
            Expect(EnemyDifficulty.PresetHealth != null && EnemyDifficulty.PresetDamage != null,
                "absevil1204 preset multiplier settings bound (now x"
                + EnemyDifficulty.PresetMultiplier(true).ToString("0.##") + "/x"
                + EnemyDifficulty.PresetMultiplier(false).ToString("0.##") + ")");
            // The dungeon factor is checked as exactly twice the preset-4 factor, not as a fixed
            // number.
            Expect(Mathf.Approximately(DungeonSize.Factor(5), 2f * DungeonSize.Factor(4)),
                "absevil1204 dungeon size x" + DungeonSize.Factor(5).ToString("0.##"));
            // Biome-level raids hold for presets 4 and 5 but must be false for preset 3, so the
            // check also catches a rule that turned on too early.
            Expect(DifficultyPreset.RaidsAtBiomeLevel(5) && DifficultyPreset.RaidsAtBiomeLevel(4)
                && !DifficultyPreset.RaidsAtBiomeLevel(3),
                "absevil1204 raids at biome level on Merciless and Absolute Evil");

            // Loot counts sixteen stars as eight.
            Expect(CreatureStars.LootStars(16) == 8,
                "absevil1204 loot counts 16 stars as " + CreatureStars.LootStars(16));
            // The same two inputs are passed with caps 16 and 8, and the results must match within
            // 0.0001, so raising the cap adds no mean loot stars.
            float halfLoot = PassiveTree.Loot.LootDifficulty.MeanStars(0.6f, 0.5f, 16);
            float fullLoot = PassiveTree.Loot.LootDifficulty.MeanStars(0.6f, 0.5f, 8);
            Expect(Mathf.Abs(halfLoot - fullLoot) < 0.0001f,
                $"absevil1204 mean loot stars at cap 16 {halfLoot:0.###} = at cap 8 {fullLoot:0.###}");

            // The live check needs creature rarity working and no foreign level source, otherwise
            // the star count read back could come from elsewhere.
            if (CreatureRarity.Working && !CreatureStars.ForeignLevels)
            {
                Clear(p);
                p.SetGodMode(true);
                // The Greydwarf is placed 14 units ahead of the player.
                Character mob = RaMob("Greydwarf", p.transform.position + RaFwd(p) * 14f, 0);
                if (mob == null)
                {
                    Expect(false, "absevil1204 greydwarf spawned");
                }
                else
                {
                    yield return W(1f);
                    // Both ZDO flags are set before either SetLevel call, so the eight-star and
                    // sixteen-star readings are taken under the same flags.
                    ZDO z = mob.m_nview.GetZDO();
                    z.Set("pt.crar.stars", true);
                    z.Set("pt.crar.manual", true);
                    CharacterDrop loot = mob.GetComponent<CharacterDrop>();

                    // Eight stars: Merciless's cap.
                    mob.SetLevel(9);
                    // The readings are taken only after the level change has been given time to
                    // apply.
                    yield return W(0.4f);
                    float capLoot = CreatureStars.ExtraLoot(loot);
                    float capBonus = CreatureStars.BonusLootFactor(mob);
                    float capXp = XpSources.StarXpFactor(mob);

                    // Sixteen stars: Absolute Evil's cap. The bonuses must
                    // match those found at eight.
                    mob.SetLevel(17);
                    yield return W(0.4f);
                    float topLoot = CreatureStars.ExtraLoot(loot);
                    float topBonus = CreatureStars.BonusLootFactor(mob);
                    float fullXp = XpSources.StarXpFactor(mob);
                    // A level of 17 gives 16 stars, as level 9 gave 8: the star count is one below
                    // the level.
                    Expect(CreatureStars.Of(mob) == 16,
                        "absevil1204 creature holds 16 stars (" + CreatureStars.Of(mob) + ")");
                    // Extra loot and the bonus factor at sixteen stars must each equal the values
                    // read at eight.
                    Expect(Mathf.Approximately(capLoot, topLoot)
                        && Mathf.Approximately(capBonus, topBonus),
                        $"absevil1204 loot bonus at 16 stars {topLoot:0.###}/x{topBonus:0.###} = at 8 {capLoot:0.###}/x{capBonus:0.###}");
                    Expect(Mathf.Approximately(capXp, fullXp),
                        $"absevil1204 experience star factor at 16 stars x{fullXp:0.###} = at 8 x{capXp:0.###}");

                    // The test creature is removed whether or not the checks passed.
                    GbKill(mob);
                }
            }
            else
            {
                Line("  absevil1204: creature rarity is off - the 16-star creature check is skipped");
            }

            // The step reports OK only if no Expect call raised the failure count.
            Line(bad == 0 ? "absevil1204: OK" : $"absevil1204: {bad} problem(s)");
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// One run of the action-speed test. Action speed reaches movement,
        /// swimming, dodging, attacking and casting, and a chill of frost
        /// slows the player and creatures through action speed alone.
        /// </summary>
        private static IEnumerator ActionSpeed1208Step(Player p)
        {
            // This step keeps its own failure counter, separate from the one used by the
            // difficulty step.
            SelfTest.ErrStart(); actBad = 0;
            Clear(p);
            p.SetGodMode(true);

            // Action speed adds into movement, swim and dodge speed as one sum.
            Rows(new Mod(Stat.MoveSpeedPct, 0.10f),
                new Mod(Stat.SkillSpeedPct, 0.20f));
            yield return W(0.4f);
            StatSet t0 = Progress.Current.Stats;
            SE_Stats live0 = LiveStats(p);
            // Both rows add into one sum, 0.10 plus 0.20, which the message gives as 0.3.
            Act(Near(t0.Get(Stat.MoveSpeedPct), ArenaBumpsMax),
                $"10% movement + 20% action speed: movement {t0.Get(Stat.MoveSpeedPct):0.###} (expected 0.3, one sum)");
            Act(live0 != null && Near(live0.m_speedModifier, ArenaBumpsMax),
                $"the live status carries it: m_speedModifier {live0?.m_speedModifier:0.###}");
            Act(Near(t0.Get(Stat.SwimSpeedPct), 0.20f)
                && live0 != null && Near(live0.m_swimSpeedModifier, 0.20f),
                $"swim speed {t0.Get(Stat.SwimSpeedPct):0.###}, live {live0?.m_swimSpeedModifier:0.###} (expected 0.2)");
            Act(Near(t0.Get(Stat.DodgeSpeedPct), 0.20f),
                $"dodge speed {t0.Get(Stat.DodgeSpeedPct):0.###} (expected 0.2)");
            Act(Near(t0.Get(Stat.AttackSpeedPct), 0.20f)
                && Near(t0.Get(Stat.CastSpeedPct), 0.20f),
                $"attack {t0.Get(Stat.AttackSpeedPct):0.###} and cast {t0.Get(Stat.CastSpeedPct):0.###} as before (0.2)");
            // Action speed must read 0.20 on its own, without counting its own value a second
            // time.
            Act(Near(t0.Get(Stat.SkillSpeedPct), 0.20f),
                $"action speed itself {t0.Get(Stat.SkillSpeedPct):0.###} (0.2, not counted into itself)");

            Rows(new Mod(Stat.MoveSpeedPct, 0.10f),
                new Mod(Stat.SkillSpeedPct, 0.50f) { Form = Form.More });
            yield return W(0.4f);
            StatSet t1 = Progress.Current.Stats;
            SE_Stats live1 = LiveStats(p);
            // A x1.5 "more" row multiplies movement: (1 + 0.10) × 1.5 = 1.65, so the live modifier
            // is expected at 0.65.
            Act(Near(t1.MulOf(Stat.MoveSpeedPct), 1.5f)
                && live1 != null && Near(live1.m_speedModifier, 0.6500001f),
                $"×1.5 action speed: movement multiplier {t1.MulOf(Stat.MoveSpeedPct):0.###}, live {live1?.m_speedModifier:0.###} (expected 0.65)");
            // Swim and dodge carry only the x1.5 action speed, so 1.5 − 1 gives 0.5.
            Act(Near(t1.Get(Stat.SwimSpeedPct), 0.50f)
                && Near(t1.Get(Stat.DodgeSpeedPct), 0.50f),
                $"×1.5 on swim {t1.Get(Stat.SwimSpeedPct):0.###} and dodge {t1.Get(Stat.DodgeSpeedPct):0.###} (0.5)");

            // A row tied to a subject stays with that subject: action speed
            // with bows does not speed up walking or swimming, yet answers
            // through the bow chip.
            Rows(Mod.Over_(Stat.SkillSpeedPct, ArenaBumpsMax, Subject.Bows));
            yield return W(0.4f);
            StatSet t2 = Progress.Current.Stats;
            // Asked with no subject, the bow-tied row must leave movement and swim at zero.
            Act(Near(t2.Get(Stat.MoveSpeedPct), 0f) && Near(t2.Get(Stat.SwimSpeedPct), 0f),
                "«action speed with bows» does not speed up walking or swimming");
            Act(Near(t2.Get(Stat.SwimSpeedPct, Subjects.Of(Subject.Bows)), ArenaBumpsMax),
                "the same row answers a question with the bow chip");

            Rows(Mod.Over_(Stat.SkillSpeedPct, 0.25f, Subject.Swim));
            yield return W(0.4f);
            StatSet t3 = Progress.Current.Stats;
            // The swim-tied row reaches swim speed only when asked with the swim subject, and
            // movement stays at zero.
            Act(Near(t3.Get(Stat.SwimSpeedPct, Subjects.Of(Subject.Swim)), 0.25f)
                && Near(t3.Get(Stat.MoveSpeedPct), 0f),
                "«action speed while swimming» reaches swim speed only");

            // The rows are emptied before the frost checks so that the stat rows tested above do
            // not mix into the chill readings.
            Rows(Array.Empty<Mod>());
            yield return W(0.4f);

            // Frost slows through action speed only; the game's own frost
            // slow is off.
            SE_Frost chill = p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectFrost, true) as SE_Frost;
            // The effect is given a ten-second lifetime and restarted, so the chill lasts through
            // the checks that follow.
            if (chill != null) { chill.m_ttl = 10f; chill.ResetTime(); }
            yield return W(0.2f);
            float feel = ActionSlows.Of(p);
            Act(chill != null && feel < 0.95f, $"a fresh chill on the player: action speed ×{feel:0.##}");
            float live = 1f;
            // Starting from 1, all status-effect speed modifiers are folded into live. If the
            // game's own frost slow were also applied, live would fall below (1 + added) × feel,
            // and the check fails.
            p.GetSEMan().ApplyStatusEffectSpeedMods(ref live, Vector3.forward);
            float added = LiveStats(p)?.m_speedModifier ?? 0f;
            Act(Mathf.Abs(live - (1f + added) * feel) < 0.03f,
                $"movement slowed once: {live:0.###} (expected {(1f + added) * feel:0.###}, the game's own frost slow is off)");
            // The roll factor is expected to match the chill's action speed, floored at 0.1.
            Act(Mathf.Abs(Mechanics.DodgeFactor(p) - Mathf.Max(0.1f, feel)) < 0.03f,
                $"the roll plays at ×{Mechanics.DodgeFactor(p):0.##}");
            // The swing factor is computed with no weapon, for melee and with every flag false, so
            // the chill is the only slow expected.
            float swing = Effects.SwingFactor(p, Progress.Current.Stats,
                null, WeaponAffixes.For(null, false), CombatCategory.Melee,
                false, false, false, false);
            Act(swing < 0.95f, $"a swing plays at ×{swing:0.##}");

            // A chilled creature is slowed the same way.
            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectFrost, true);
            yield return W(0.2f);
            // Once the frost is removed, action speed must return to exactly x1 before the
            // creature test starts.
            Act(Mathf.Approximately(ActionSlows.Of(p), 1f), "chill gone: action speed back to ×1");
            List<Character> spawned = Spawn("Greyling", new[] { p.transform.position + p.transform.forward * 6f });
            Still(spawned);
            yield return W(0.5f);
            Character mob = spawned.Count > 0 ? spawned[0] : null;
            SE_Frost frost = mob?.GetSEMan()?.AddStatusEffect(SEMan.s_statusEffectFrost, true) as SE_Frost;
            if (frost != null) { frost.m_ttl = 10f; frost.ResetTime(); }
            yield return W(0.2f);
            // The creature gets no extra speed rows, so its movement factor should equal its
            // action speed within 0.03.
            float none = ActionSlows.Of(mob);
            float live2 = 1f;
            mob?.GetSEMan()?.ApplyStatusEffectSpeedMods(ref live2, Vector3.forward);
            Act(mob != null && none < 0.95f && Mathf.Abs(live2 - none) < 0.03f,
                $"a chilled creature: action speed ×{none:0.##}, movement ×{live2:0.##}");
            foreach (Character m in spawned)
            {
                // Each spawned creature is destroyed through the network scene, and null entries
                // are skipped.
                if (m != null) ZNetScene.instance.Destroy(m.gameObject);
            }

            // The affix line links to the wiki term, which names swimming
            // and dodging.
            string cast = StatText.DescribeMod(new Mod(Stat.SkillSpeedPct, 0.12f));
            Act(cast.Contains("action speed"), "the affix line: " + cast);
            // Wiki.Mark must wrap the affix phrase in a link to the skill-speed term.
            Act(Wiki.Mark(cast).Contains("<link=\"skill-speed\">"), "the line hovers the term: " + Wiki.Mark(cast));
            Wiki.Term term = Wiki.Find("skill-speed");
            // The term's text must name both swimming and dodge, which ties the tooltip to the
            // swim and dodge checks above.
            Act(term != null && term.Read.Contains("swimming") && term.Read.Contains("dodge"),
                "the term names swimming and dodge rolls: " + term?.Read);

            // The player and the stat rows are reset again, so steps that run after this one start
            // without the test modifiers.
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  actionspeed1208: " + (actBad == 0 ? "OK" : actBad + " FAIL(s)") + "; errors: " + SelfTest.ErrStop());
        }
    }
}
