/*
 * Runs one long coroutine step of the self-test that fires the slam, leap, pin, link, spectral and
 * attack-damage passives and checks their numbers. Each section follows the same order. It sets
 * the active rows with Rows and waits so they take effect. It snapshots a counter or reading
 * (AscFxRec.Seen.Count, a JotunHeir, Aftershock or AllyLinks value), triggers the action and
 * waits. It then compares with Check and lists the recorded effects with AscShow. The spawned
 * Greyling, wall and wolf live in locals declared before the try, so the finally block can destroy
 * whatever is still alive, clear rows, links and Harmony patches, and write back the saved weather
 * settings. For attack damage, the static ascTarget is set to the dummy while a Character.Damage
 * prefix is installed, and the strike loop polls the static ascOut for a non-negative value.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// Jotun-heir and Warden passives: the sledge slams with their rows, the pin
    /// against a wall, the link to a wolf companion, the attack-damage tiers on
    /// sword and bow, and last the adrenaline and trinket rows.
    private static IEnumerator AscQualityStep(Player p)
    {
        Line("  -- quality: look, sound, scaling");
        // Recording starts before any section, so every later Seen.Count snapshot is a baseline
        // that AscShow uses to look only at effects recorded after it.
        AscFxRec.Start();
        AscFx.Spawned.Clear();
        // Weather quiet: clear sky and fixed daylight for the shots
        var env = EnvMan.instance;
        // The prior debug time flag and time are saved here and written back in finally, so the
        // forced daylight does not outlast the step.
        bool ascEnvDbg = env != null && env.m_debugTimeOfDay;
        float ascDbgTime = env != null ? env.m_debugTime : 0f;
        if (env != null)
        {
            env.m_debugTimeOfDay = true;
            env.m_debugTime = 0.5f;
            env.SetForceEnvironment("Clear");
        }
        // Declared outside the try so the finally block can destroy any spawn still alive when a
        // section throws before its own cleanup.
        Character ascHenge = null, ascWolf = null, ascDummy = null;
        GameObject ascWall = null;
        // RcOpen returns the forward direction used for every spawn, aim and offset; it is read
        // again after each ToArena call and after the sledge is wielded again.
        Vector3 fwd = RcOpen(p, 16f);
        try
        {
            // God mode keeps the tester alive through the slams; it is switched off only for the
            // link and attack sections so the bearer can pay health, and finally switches it on
            // again.
            p.SetGodMode(true);
            Clear(p);
            // Each armour piece is equipped only when GiveRaw returns an item, so a missing prefab
            // leaves that slot empty instead of stopping the step.
            foreach (string gear in new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeTrollHide" })
            {
                ItemDrop.ItemData it = GiveRaw(p, gear);
                if (it is not null)
                {
                    p.EquipItem(it, true);
                }
            }
            ItemDrop.ItemData ascSword = GiveRaw(p, "SledgeStagbreaker");
            yield return Wield(p, ascSword, 4f);
            yield return W(0.4f);
            // The null-conditional chain puts AgNone in the message when nothing is held.
            Check(p.GetCurrentWeapon() == ascSword, "quality: sledge in hand " + (p.GetCurrentWeapon()?.m_shared?.m_name ?? AgNone));
            Rows(new Mod(Stat.ChargeEveryNth, 1f, false) { Overs = new[] { Subject.Slam } });
            yield return W(ArenaBumpsMax);
            // Rhythm of the Giant: charges gathered over the slams
            int ascB = AscFxRec.Seen.Count;
            int ascE = JotunHeir.RhythmCharges;
            yield return AscSlam(p, fwd, false);
            yield return W(2.3f);
            yield return AscSlam(p, fwd, false);
            yield return AscShot("jotun-rhythm_n", p, p.transform.position + fwd * 1.5f, 0.35f);
            yield return W(2f);
            Check(JotunHeir.RhythmCharges > ascE, $"Rhythm of the Giant: charges {JotunHeir.RhythmCharges - ascE} (expected 1+)");
            AscShow("Rhythm of the Giant", ascB, "vfx_perfectblock", "ring", "sfx_gdking_stomp");
            Line("  Rhythm of the Giant: scales by charged-attack rows (ChargedAttacks); the count is the knob jotun.charge-every");
            AscAftershockRows(0f);
            yield return W(ArenaBumpsMax);
            // Second Tremor: the aftershock radius before and after +50% area
            ascE = AscFxRec.Seen.Count;
            ascB = Aftershock.Erupted;
            yield return AscSlam(p, fwd, false);
            yield return W(LumShare);
            // Radius of the aftershock from the slam made before the +50% area rows; ascR1 is read
            // after the second slam for comparison.
            float ascR0 = Aftershock.LastRadius;
            yield return AscShot("jotun-second_n", p, p.transform.position + fwd * 2f, 0.05f);
            yield return W(1.6f);
            AscShow("Second Tremor (aftershock)", ascE, "vfx_troll_groundslam", "vfx_seekerbrute_groundslam", "sfx_jotunwarrior_impact_ground", "sfx_seeker_brute_groundslam_impact");
            AscAftershockRows(0.5f);
            yield return W(ArenaBumpsMax);
            yield return AscSlam(p, fwd, false);
            yield return W(2.5f);
            float ascR1 = Aftershock.LastRadius;
            // Two slams ran in this section, so Erupted must rise by at least 2, and the radius
            // must exceed 1.3× the base, leaving margin under the expected 1.5×; with a 4 m base
            // the expected 6 m passes and anything at or below 5.2 m fails.
            Check(Aftershock.Erupted - ascB >= 2 && ascR1 > ascR0 * 1.3f, $"Second Tremor: aftershock radius {ascR0:0.##} -> {ascR1:0.##} m with +50% area (expected ×1.5 of the base; increases add)");
            // Deep Rumble: every aftershock repeats at 100%
            Rows(new Mod(Stat.AftershockChance, 1f, false) { Overs = new[] { Subject.Slam } },
                new Mod(Stat.RepeatChance, 1f, false) { Overs = new[] { Subject.Aftershock } });
            // Both rows are set to 1, so every slam makes an aftershock and every aftershock
            // repeats; the check only needs Aftershock.Repeated to rise.
            yield return W(ArenaBumpsMax);
            int ascRep = Aftershock.Repeated;
            ascE = AscFxRec.Seen.Count;
            yield return AscSlam(p, fwd, false);
            yield return W(1.6f);
            yield return AscShot("jotun-rumble_n", p, p.transform.position + fwd * 2f, 0.05f);
            yield return W(1f);
            Check(Aftershock.Repeated > ascRep, $"Deep Rumble: repeats {Aftershock.Repeated - ascRep} at 100% (expected 1+)");
            AscShow("Deep Rumble (repeat)", ascE, "vfx_troll_groundslam", "vfx_seekerbrute_groundslam");
            // the Giant's Leap: a leap forward, then the same leap with +50% leap distance
            ItemDrop.ItemData ascClub = GiveRaw(p, "Club");
            yield return Wield(p, ascClub, 4f);
            AscLeapRows(0f);
            yield return W(0.4f);
            int ascWide = AscFxRec.Seen.Count;
            // The start position is saved before the leap; the difference with y zeroed gives the
            // horizontal leap distance, so landing higher or lower than the start does not count.
            Vector3 ascLap = p.transform.position;
            yield return AscSlam(p, fwd, true);
            yield return AscShot("jotun-leap_n", p, p.transform.position + fwd * 3f, 0.12f);
            yield return W(2.4f);
            Vector3 ascD1 = p.transform.position - ascLap;
            ascD1.y = 0f;
            // LastLeapArea from this first leap is checked at the end of the section to be at
            // least 1.
            float ascL1 = JotunHeir.LastLeapArea;
            AscShow("Giant's Leap (push-off)", ascWide, "fx_perfectdodge", "fx_footstep");
            AscShow("With All the Weight (landing slam)", ascWide, "vfx_troll_groundslam", "vfx_lox_groundslam", "sfx_seeker_brute_groundslam_impact", "sfx_gdking_stomp", "vfx_sledge_hit", "fx_");
            Vector3 ascHere = ascLap;
            AscLeapRows(0.5f);
            yield return W(0.4f);
            // The player goes back to the first start, and SyncTransforms pushes the new transform
            // into the physics scene before the next slam, so both leaps start from the same place
            // and their distances compare.
            Move(p, ascHere);
            Physics.SyncTransforms();
            yield return W(0.5f);
            ascLap = p.transform.position;
            yield return AscSlam(p, fwd, true);
            yield return W(2.6f);
            Vector3 ascD2 = p.transform.position - ascLap;
            ascD2.y = 0f;
            // The second leap must beat the first by the factor ArenaFlat; the same constant also
            // serves as a wait time in other sections.
            Check(ascD2.magnitude > ascD1.magnitude * ArenaFlat, $"Giant's Leap: leap {ascD1.magnitude:0.0} -> {ascD2.magnitude:0.0} m with +50% leap distance, same start and way ({JotunHeir.LastLeap}) (expected longer)");
            Check(ascL1 >= 1f, $"With All the Weight: landing radius ×{ascL1:0.##} from the fall ({JotunHeir.LastLeap}) - joins the area sum (expected ≥ 1)");
            yield return Wield(p, ascSword, 4f);
            yield return W(0.4f);
            // After swapping back to the sledge, the forward direction is read again before
            // AscLeapTiming runs.
            fwd = RcOpen(p, 16f);
            yield return AscLeapTiming(p, ascSword);
            // Split the Earth: the fissure, then its length with +50% slam area
            Rows(new Mod(Stat.GroundFissure, 1f, false));
            yield return W(ArenaBumpsMax);
            int ascB2 = AscFxRec.Seen.Count;
            // The counter at index 4 of AscFx.Played is the one the crack check reads;
            // snapshotting it here means only draws from this slam are counted.
            int ascC0 = AscFx.Played[4];
            yield return AscSlam(p, fwd, false);
            yield return W(ArenaFlat);
            // Fissure length with the base rows; the next slam adds +50% slam area and the check
            // wants more than 1.4× this, so a 5 m base needs over 7 m against the expected 7.5 m.
            float ascBaseL = JotunHeir.LastFissureLength;
            yield return AscShot("jotun-crack_n", p, p.transform.position + fwd * 4f, 0.1f);
            yield return W(ArenaFlat);
            Check(AscFx.Played[4] > ascC0, $"Split the Earth: crack drawn {AscFx.Played[4] - ascC0} time(s) (expected 1+)");
            AscShow("Split the Earth", ascB2, "vfx_troll_log_hitground", "vfx_RockHit", "sfx_rock_hit");
            Rows(new Mod(Stat.GroundFissure, 1f, false),
                new Mod(Stat.AreaPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Slam } });
            yield return W(ArenaBumpsMax);
            yield return AscSlam(p, fwd, false);
            yield return W(2.4f);
            float ascBigL = JotunHeir.LastFissureLength;
            Check(ascBigL > ascBaseL * 1.4f, $"Split the Earth: fissure length {ascBaseL:0.#} -> {ascBigL:0.#} m with +50% slam area (expected ×1.5)");
            // the Earth Remembers: the ground area left on an ignited Greyling
            Rows(new Mod(Stat.EarthMemory, 1f, false));
            yield return W(ArenaBumpsMax);
            // AscTarget may return null; that case is reported as a failure by hand because no
            // Check runs for this passive.
            ascHenge = AscTarget(p.transform.position + fwd * 2f);
            yield return W(0.5f);
            if (ascHenge == null)
            {
                // qbad is raised and a FAIL line written directly, since this branch has no Check
                // to record the miss.
                qbad++;
                Line("  The Earth Remembers: no Greyling  ! FAIL");
            }
            else
            {
                // The Greyling is ignited with 400 before the slam, as the section works on the
                // ground area left on an ignited target.
                AilmentOps.Give(ascHenge, AilmentGauges.Kind.Ignite, 400f, p);
                yield return W(0.2f);
                int ascW = AscFxRec.Seen.Count;
                int ascRem = JotunHeir.Remembered;
                yield return AscSlam(p, fwd, false);
                yield return W(1f);
                yield return AscShot("jotun-memory_n", p, p.transform.position + fwd * 2f, 0.1f);
                yield return W(ArenaFlat);
                Check(JotunHeir.Remembered > ascRem, $"The Earth Remembers: ground areas {JotunHeir.Remembered - ascRem} (expected 1+)");
                AscShow("The Earth Remembers", ascW, "vfx_RockDestroyed", "vfx_RockHit", "ring");
                Line("  The Earth Remembers: radius = the slam's own (all slam area rows) × jotun.memory-area, life × ground effect duration (EffectDuration.Area), damage = the taken share of the ailment as it was");
                // Nulling the local after destroying it keeps the finally block from destroying
                // the same object a second time.
                ZNetScene.instance.Destroy(ascHenge.gameObject);
                ascHenge = null;
            }
            // Pin to the Wall: a Greyling in front of a stone wall, without and with +100% knockback
            var boom = ZNetScene.instance.GetPrefab("stone_wall_4x2");
            // pinRow holds the stagger build-up of both passes here; later sections reuse the
            // variable with new arrays for spectral copy damage and attack readings.
            float[] pinRow = new float[2];
            yield return ToArena(p);
            fwd = RcOpen(p, 16f);
            yield return W(ArenaBumpsMax);
            JotunHeir.PinDiagnostics = true;
            // Pass 0 runs without extra knockback and pass 1 with +100%; each pass spawns a fresh
            // Greyling 3.2 m ahead and a wall 1 m beyond it, then destroys both before the next
            // pass.
            for (int k = 0; k < 2; k++)
            {
                AscPinRows(k != 0 ? 1f : 0f);
                yield return W(ArenaBumpsMax);
                Vector3 ascW3 = p.transform.position + fwd * 3.2f;
                ascHenge = AscTarget(ascW3);
                Vector3 ascWp = ascW3 + fwd * 1f;
                // The wall is set 0.2 m below the ground height at its spot; without a height from
                // ZoneSystem it keeps the height taken from the player's position.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(ascWp, out float ascGH))
                {
                    ascWp.y = ascGH - 0.2f;
                }
                if (boom != null)
                {
                    ascWall = UnityEngine.Object.Instantiate(boom, ascWp, Quaternion.LookRotation(fwd));
                }
                yield return W(0.6f);
                if (ascHenge == null || ascWall == null)
                {
                    qbad++;
                    Line("  Pin to the Wall: no Greyling or wall prefab  ! FAIL");
                    break;
                }
                int ascW2 = AscFxRec.Seen.Count;
                int ascW4 = JotunHeir.Pinned;
                // m_staggerDamage is a private field read through Traverse; its rise across the
                // slam is the stagger built up in this pass.
                float ascWb = Traverse.Create(ascHenge).Field("m_staggerDamage").GetValue<float>();
                Line($"    pin {k} before: Greyling {(ascHenge.transform.position - p.transform.position).magnitude:0.0} m ahead, wall {(ascWall.transform.position - ascHenge.transform.position).magnitude:0.0} m behind it, wall colliders {ascWall.GetComponentsInChildren<Collider>().Length}");
                // LastPin is emptied before each slam, so the line printed after it shows only
                // this pass.
                JotunHeir.LastPin = "";
                yield return AscSlam(p, fwd, false);
                yield return W(0.55f);
                if (k == 0)
                {
                    yield return AscShot("jotun-wall_n", p, ascW3, 0.05f);
                }
                yield return W(1.6f);
                // When the Greyling is gone the reading is 0, so the stored build-up becomes the
                // negative of the before value.
                float ascW1 = ascHenge != null ? Traverse.Create(ascHenge).Field("m_staggerDamage").GetValue<float>() : 0f;
                pinRow[k] = ascW1 - ascWb;
                Line($"    pin {k}: Greyling {(ascHenge != null ? (ascHenge.transform.position - p.transform.position).magnitude.ToString("0.0") : "-")} m away, wall {(ascWall != null && ascHenge != null ? (ascWall.transform.position - ascHenge.transform.position).magnitude.ToString("0.0") : "-")} m behind it; last: {JotunHeir.LastPin}");
                Check(JotunHeir.Pinned > ascW4, $"Pin to the Wall: pins {JotunHeir.Pinned - ascW4} with knockback +{(k != 0 ? 100 : 0)}% (expected 1+)");
                if (k == 0)
                {
                    AscShow("Pin to the Wall", ascW2, "vfx_troll_log_hitground", "vfx_RockHit", "sfx_rock_hit");
                }
                if (ascHenge != null)
                {
                    ZNetScene.instance.Destroy(ascHenge.gameObject);
                }
                ascHenge = null;
                if (ascWall != null)
                {
                    ZNetScene.instance.Destroy(ascWall);
                }
                ascWall = null;
                yield return W(ArenaBumpsMax);
            }
            // The stagger build-ups are only logged, not checked; if the loop broke early the
            // second entry is still 0.
            Line($"  Pin to the Wall: stagger build-up {pinRow[0]:0.#} -> {pinRow[1]:0.#} with +100% knockback (expected more; the push is the knockback)");
            boom = null;
            pinRow = null;
            // Mountain Stance
            Rows(new Mod(Stat.ArmorPct, ArenaBumpsMax, false) { Form = Form.More, Overs = new[] { Subject.Slam } },
                new Mod(Stat.StaggerResistPct, ArenaBumpsMax, false) { Form = Form.Flat, Overs = new[] { Subject.Slam } });
            yield return W(ArenaBumpsMax);
            ascWide = AscFxRec.Seen.Count;
            int ascH0 = JotunHeir.Stances;
            yield return AscSlam(p, fwd, false);
            yield return AscShot("jotun-stance_n", p, p.transform.position + fwd * 1.5f, 0.25f);
            yield return W(2.2f);
            // The check passes on any rise in Stances, although the message names 1.
            Check(JotunHeir.Stances > ascH0, $"Mountain Stance: stance slams {JotunHeir.Stances - ascH0} (expected 1)");
            AscShow("Mountain Stance", ascWide, "ring", "vfx_RockHit", "sfx_rock_hit");
            Line("  Mountain Stance: armour / stagger / knockback resistance through their own sums with the Slam chip (more ×1.3 on armour)");
            // Fortress of the Blow: restore on stagger
            Rows(new Mod(Stat.Restore, 3f, false)
            {
                Form = Form.Flat,
                Overs = new[] { Subject.OfFortification, Subject.Slam },
                Gates = new[] { Gate.On(Trigger.Stagger, 0f, Subject.None) },
            });
            yield return W(ArenaBumpsMax);
            ascWide = AscFxRec.Seen.Count;
            int ascF0 = JotunHeir.Fortified;
            // The stagger trigger is raised through EventNet.Local rather than by a real stagger,
            // so the Restore row gated on Trigger.Stagger is exercised without an enemy hitting
            // the player.
            EventNet.Local(Trigger.Stagger, true, Subject.None, 1);
            yield return AscShot("jotun-fortress_n", p, p.transform.position + fwd * 1.5f, 0.1f);
            Check(JotunHeir.Fortified > ascF0, $"Fortress of the Blow: fortified {JotunHeir.Fortified - ascF0} (expected 1)");
            AscShow("Fortress of the Blow", ascWide, "vfx_RockDestroyed", "vfx_RockHit", "ring", "sfx_rock_destroyed", "sfx_rock_hit");
            Line("  Fortress of the Blow: amount = Restore rows on stagger with the blow's chip; limit FortFlat/FortPct, effect FortEffectPct, duration EffectDuration");
            Line("  Giant's Shoulders, Stone Skin, Blood of the Ancients: passive numbers (carry, chest armour, small nodes) - no event to show");
            // the Warden: a wolf companion linked to the player
            yield return ToArena(p);
            fwd = RcOpen(p, 16f);
            yield return W(ArenaBumpsMax);
            // The link rows come with +400 eitr and +1500 health as flat rows; RecomputeFood runs
            // after them and the player's eitr and health are topped up before the link is made
            // and before the wolf's damage is paid.
            Rows(new Mod(Stat.MasteryLink2, 1f, false),
                new Mod(Stat.LinkPersistence, 1f, false),
                new Mod(Stat.LinkGraceSeconds, 120f, false),
                new Mod(Stat.MaxEitrFlat, 400f, false) { Form = Form.Flat },
                new Mod(Stat.MaxHealthFlat, 1500f, false) { Form = Form.Flat });
            Effects.RecomputeFood(p);
            yield return W(ArenaBumpsMax);
            p.AddEitr(9999f);
            // From here god mode is off, so the Last Thread payment can reduce health; it stays
            // off until finally.
            p.SetGodMode(false);
            p.SetHealth(p.GetMaxHealth());
            // The wolf spawns 2 m to the player's right; after MakeCompanion its BaseAI is
            // disabled so its own AI does not act during the link, hit and damage steps.
            ascWolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), p.transform.position + p.transform.right * 2f, Quaternion.identity).GetComponent<Character>();
            yield return W(0.5f);
            Companions.MakeCompanion(ascWolf, "Link test");
            ascWolf.GetComponent<BaseAI>().enabled = false;
            int ascLinkFx = AscFxRec.Seen.Count;
            // The cue counter at index 13 of WaveFx.Shown is snapshotted before Contact; the later
            // check passes if it rose or if the wolf is linked at all.
            int ascCue0 = WaveFx.Shown[13];
            AllyLinks.Contact(p, ascWolf);
            RcLook(p, ascWolf.transform.position - p.transform.position);
            yield return AscShot("warden-link-warden-memory", p, ascWolf.transform.position, ArenaBumpsMax);
            yield return W(LumShare);
            AscShow("Thread of Memory (link made)", ascLinkFx, "fx_lightningstaff_charge", "fx_chainlightning_hit", "sfx_StaffLightning_charge");
            // Retention is read with the base link rows and again after adding +50% buff duration,
            // with the link rows listed again beside the new one; the check wants more than 1.3×,
            // so 10 s must become over 13 s against the expected 15 s.
            float ascHold0 = AllyLinks.Retention(Progress.Current.Stats);
            Rows(new Mod(Stat.MasteryLink2, 1f, false),
                new Mod(Stat.LinkPersistence, 1f, false),
                new Mod(Stat.LinkGraceSeconds, 120f, false),
                new Mod(Stat.MaxEitrFlat, 400f, false) { Form = Form.Flat },
                new Mod(Stat.MaxHealthFlat, 1500f, false) { Form = Form.Flat },
                new Mod(Stat.BuffDurationPct, 0.5f, false) { Form = Form.Inc });
            float ascHold1 = AllyLinks.Retention(Progress.Current.Stats);
            Check(WaveFx.Shown[13] > ascCue0 || AllyLinks.IsLinked(ascWolf), "Thread of Memory: link cue shown / wolf linked");
            Check(ascHold1 > ascHold0 * 1.3f, $"Thread of Memory: hold {ascHold0:0.#} -> {ascHold1:0.#} s with +50% buff duration (expected ×1.5)");
            // The circle radius is compared the same way, with +50% link range in place of buff
            // duration and a threshold of 1.4×.
            float ascCircle0 = AllyLinks.CircleRadius(Progress.Current.Stats);
            Rows(new Mod(Stat.MasteryLink2, 1f, false),
                new Mod(Stat.LinkPersistence, 1f, false),
                new Mod(Stat.LinkGraceSeconds, 120f, false),
                new Mod(Stat.MaxEitrFlat, 400f, false) { Form = Form.Flat },
                new Mod(Stat.MaxHealthFlat, 1500f, false) { Form = Form.Flat },
                new Mod(Stat.LinkRangePct, 0.5f, false) { Form = Form.Inc });
            float ascCircle1 = AllyLinks.CircleRadius(Progress.Current.Stats);
            Check(ascCircle1 > ascCircle0 * 1.4f, $"Shared Circle: radius {ascCircle0:0.#} -> {ascCircle1:0.#} m with +50% link range (expected ×1.5)");
            Line("  Shared Fate / Strong Circle: +1 link each (AllyLinks.Limit, LinkedAlly rows only); each new link shows the link cue");
            Line("  Shared Circle: links made by the circle show the link cue; effectiveness ×0.4 dims every tether and scales every link effect (incl. Spectral Response)");
            // Spectral Response: the wolf strikes a Greyling, the spectral copy follows
            ItemDrop.ItemData ascIronSword = GiveRaw(p, "SwordIron");
            yield return Wield(p, ascIronSword, 4f);
            yield return W(ArenaBumpsMax);
            ascHenge = AscTarget(p.transform.position + fwd * 4f);
            yield return W(0.5f);
            // PinSkillRoll and the crit prefix keep each hit's roll fixed, so the three spectral
            // passes differ only in their rows; the check message names the skill roll at its
            // midpoint and no crits.
            PinSkillRoll();
            steady = new Harmony("pov.selftest.ascjw.steady");
            steady.Patch(AccessTools.Method(typeof(CriticalHits), "Chance"), prefix: new HarmonyMethod(typeof(SelfTest), "AscNoCrit"));
            pinRow = new float[3];
            // Pass 0 is the base, pass 1 adds 0.5 and pass 2 puts -0.6 in the second argument; the
            // loop stops early if the Greyling or wolf is gone, leaving later entries at 0 so the
            // checks fail.
            for (int m = 0; m < 3 && ascHenge != null && ascWolf != null; m++)
            {
                AscSpectralRows(m == 1 ? 0.5f : 0f, m == 2 ? -0.6f : 0f);
                p.AddEitr(9999f);
                AllyLinks.Contact(p, ascWolf);
                yield return W(1f);
                // Each pass refreshes eitr and contact and yields GrantedOnBoard for the spectral
                // weapon stat before striking.
                yield return GrantedOnBoard(Stat.LinkSpectralWeapon);
                int ascSpFx = AscFxRec.Seen.Count;
                int ascMade = LinkWardenSpectral.Made;
                RcLook(p, ascHenge.transform.position - p.transform.position);
                // A hand-built hit of 1 slash with the wolf as attacker replaces a real wolf bite,
                // so a linked ally's hit reaches the Greyling without waiting on the wolf's AI.
                HitData ascHit = new HitData
                {
                    m_point = ascHenge.GetCenterPoint(),
                    m_dir = fwd,
                    m_hitType = HitData.HitType.EnemyHit,
                };
                ascHit.m_damage.m_slash = 1f;
                ascHit.SetAttacker(ascWolf);
                ascHenge.Damage(ascHit);
                if (m == 0)
                {
                    yield return AscShot("warden-link-warden-weapon", p, ascHenge.transform.position, Tunables.Of("linkwarden.spectral-delay") * 0.55f);
                }
                yield return W(ArenaFlat);
                // A pass records LastDamage only when Made rose, so a pass with no copy stores 0.
                pinRow[m] = LinkWardenSpectral.Made > ascMade ? LinkWardenSpectral.LastDamage : 0f;
                if (m == 0)
                {
                    Check(LinkWardenSpectral.Made > ascMade, "Spectral Response: copy struck (" + LinkWardenSpectral.Last + ")");
                    AscShow("Spectral Response (flight)", ascSpFx, "ghost:SwordIron", "sfx_spear_throw", "sfx_bomb_throw");
                    AscShow("Spectral Response (impact)", ascSpFx, "vfx_HitSparks", "sfx_wraith_hit", "sfx_ghost_hit", "sfx_hit");
                }
            }
            // The patch set is removed and the roll released between sections; finally repeats
            // both, and the null-conditional lets the repeat run when steady is already null.
            steady?.UnpatchSelf();
            steady = null;
            UnpinSkillRoll();
            // The +50% pass must fall between 1.35× and 1.65× the base, so a base of 20 gives a
            // window of 27 to 33 around the expected 30; the third pass must be positive and under
            // 0.6× the base.
            Check(pinRow[1] > pinRow[0] * 1.35f && pinRow[1] < pinRow[0] * 1.65f && pinRow[0] > 0f, $"Spectral Response: copy damage {pinRow[0]:0.#} -> {pinRow[1]:0.#} with +50% attack damage (expected ×1.5; skill roll at its midpoint, no crits)");
            Check(pinRow[2] > 0f && pinRow[2] < pinRow[0] * 0.6f, $"Spectral Response: copy damage {pinRow[0]:0.#} -> {pinRow[2]:0.#} at 40% link effectiveness (expected ×0.4)");
            Line("  Spectral Response: rate limit linkwarden.spectral-cooldown × cooldown recovery (Cooldowns.Of)");
            pinRow = null;
            // The Last Thread: the bearer pays for the damage the linked wolf takes
            if (ascWolf != null && !ascWolf.IsDead())
            {
                Rows(new Mod(Stat.MasteryLink2, 1f, false),
                    new Mod(Stat.LinkPersistence, 1f, false),
                    new Mod(Stat.LinkGraceSeconds, 120f, false),
                    new Mod(Stat.MaxEitrFlat, 400f, false) { Form = Form.Flat },
                    new Mod(Stat.MaxHealthFlat, 1500f, false) { Form = Form.Flat },
                    new Mod(Stat.LinkUnbroken, 1f, false));
                p.AddEitr(9999f);
                AllyLinks.Contact(p, ascWolf);
                yield return W(1f);
                int ascThreadFx = AscFxRec.Seen.Count;
                RcLook(p, ascWolf.transform.position - p.transform.position);
                // AscHurtWolf returns what the bearer paid for the given damage; 80 must cost more
                // than 1.8× the 40 payment, so if 40 cost 80 then 160 is expected and anything at
                // or below 144 fails.
                float ascPaid40 = AscHurtWolf(p, ascWolf, 40f);
                yield return AscShot("warden-link-warden-last-thread", p, ascWolf.transform.position, 0.2f);
                yield return W(0.8f);
                AscShow("The Last Thread (held)", ascThreadFx, "fx_StaffShield_Hit", "vfx_StaffShield", "sfx_shieldgenerator_hit");
                AscShow("The Last Thread (paid)", ascThreadFx, "thread", "sfx_weapons_blood_enable");
                // The wolf is tested again before the second hit; a missing wolf gives 0, which
                // fails the check.
                float ascPaid80 = ascWolf != null ? AscHurtWolf(p, ascWolf, 80f) : 0f;
                yield return W(0.5f);
                Check(ascPaid40 > 0f && ascPaid80 > ascPaid40 * 1.8f, $"The Last Thread: bearer paid {ascPaid40:0.#} for 40 and {ascPaid80:0.#} for 80 damage (expected 200% of the damage the ally takes, doubling)");
            }
            else
            {
                qbad++;
                Line("  The Last Thread: the wolf is gone  ! FAIL");
            }
            // attack rows: base, +50% increased and ×1.5 more damage on sword and bow
            ascDummy = AscTarget(p.transform.position + fwd * 2f);
            yield return W(0.5f);
            if (ascDummy == null)
            {
                qbad++;
                Line("  attack rows: no Greyling  ! FAIL");
            }
            else
            {
                PinSkillRoll();
                steady = new Harmony("pov.selftest.ascjw.steady");
                steady.Patch(AccessTools.Method(typeof(CriticalHits), "Chance"), prefix: new HarmonyMethod(typeof(SelfTest), "AscNoCrit"));
                // The Damage prefix is registered with Priority.Last, so it runs after other
                // prefixes on Character.Damage; the SetControls prefix F18Ctl is installed
                // alongside, and f18Hold is cleared when the patches come off.
                steady.Patch(AccessTools.Method(typeof(Character), "Damage"), prefix: new HarmonyMethod(typeof(SelfTest), "AscOutgoing") { priority = Priority.Last });
                steady.Patch(AccessTools.Method(typeof(Player), "SetControls"), prefix: new HarmonyMethod(typeof(SelfTest), "F18Ctl") { priority = Priority.Last });
                ascTarget = ascDummy;
                // Tier 0 has no rows and gives the base; tiers 1 and 2 add 0.5 over Attack as Inc
                // and as More, and each should give 1.5× the base.
                Mod[][] ascTiers =
                {
                    new Mod[0],
                    new[] { new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Attack } } },
                    new[] { new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.More, Overs = new[] { Subject.Attack } } },
                };
                string[] ascTier = { AgNone, "+50% increased", "x1.5 more" };
                ItemDrop.ItemData ascMelee = GiveRaw(p, "SwordIron");
                ItemDrop.ItemData ascBow = GiveRaw(p, "BowFineWood");
                // 100 wood arrows are added up front but equipped only when the bow is wielded.
                ItemDrop.ItemData ascArrows = p.GetInventory().AddItem("ArrowWood", 100, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                ItemDrop.ItemData[] ascKids = { ascMelee, ascBow };
                for (int k = 0; k < ascKids.Length; k++)
                {
                    ItemDrop.ItemData ascIt = ascKids[k];
                    // A weapon that GiveRaw could not give is skipped, and no check runs for it.
                    if (ascIt is null)
                    {
                        continue;
                    }
                    yield return Wield(p, ascIt, 4f);
                    if (ascIt == ascBow && ascArrows is not null)
                    {
                        p.EquipItem(ascArrows, true);
                    }
                    yield return W(0.4f);
                    pinRow = new float[3];
                    for (int m = 0; m < 3; m++)
                    {
                        Rows(ascTiers[m]);
                        yield return W(ArenaBumpsMax);
                        // let a running attack finish before the next strike
                        for (float t = 0f; t < 3f && (p.InAttack() || p.m_currentAttack != null && !p.m_currentAttack.IsDone()); t += 0.1f)
                        {
                            yield return W(0.1f);
                        }
                        yield return W(1.5f);
                        // ascOut is reset to -1 before each strike; the poll below waits up to 4 s
                        // for it to turn non-negative, and a strike that never lands leaves -1 in
                        // that tier.
                        ascOut = -1f;
                        // The dummy is healed, placed 1.8 m ahead just above the ground, and its
                        // push force and body velocity are zeroed, so knockback from the last hit
                        // does not carry it out of reach.
                        ascDummy.SetHealth(ascDummy.GetMaxHealth());
                        Vector3 ascSpot = p.transform.position + fwd * 1.8f;
                        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(ascSpot, out float ascSpotY))
                        {
                            ascSpot.y = ascSpotY + 0.05f;
                        }
                        ascDummy.transform.position = ascSpot;
                        ascDummy.m_pushForce = Vector3.zero;
                        if (ascDummy.m_body != null)
                        {
                            ascDummy.m_body.position = ascSpot;
                            ascDummy.m_body.linearVelocity = Vector3.zero;
                        }
                        yield return W(ArenaBumpsMax);
                        RcLook(p, ascDummy.GetCenterPoint() - p.GetEyePoint());
                        if (ascIt == ascMelee)
                        {
                            // StartAttack returns false when no swing starts, so it is retried
                            // every 0.1 s for up to 2 s with stamina and aim renewed each time; a
                            // failure is only logged and the tier still reads ascOut.
                            bool ascStarted = false;
                            for (float t = 0f; t < 2f && !ascStarted; t += 0.1f)
                            {
                                p.AddStamina(999f);
                                RcLook(p, ascDummy.GetCenterPoint() - p.GetEyePoint());
                                ascStarted = p.StartAttack(ascDummy, false);
                                if (!ascStarted)
                                {
                                    yield return W(0.1f);
                                }
                            }
                            if (!ascStarted)
                            {
                                Line("    ! the swing did not start");
                            }
                        }
                        else
                        {
                            yield return MkShoot(p, fwd, ascDummy, 0f, 0.2f);
                        }
                        for (float t = 0f; t < 4f && ascOut < 0f; t += 0.1f)
                        {
                            yield return W(0.1f);
                        }
                        pinRow[m] = ascOut;
                    }
                    // Each ratio must be within 0.05 of 1.5: a base of 20 passes only with 29 to
                    // 31 in both tiers, and a non-positive base fails outright.
                    Check(pinRow[0] > 0f && Mathf.Abs(pinRow[1] / pinRow[0] - 1.5f) < 0.05f && Mathf.Abs(pinRow[2] / pinRow[0] - 1.5f) < 0.05f,
                        $"attack rows, {(ascIt != ascMelee ? "bow shot" : "melee (iron sword)")}: {pinRow[0]:0.##} / {pinRow[1]:0.##} ({ascTier[1]}) / {pinRow[2]:0.##} ({ascTier[2]}) -> ×{(pinRow[0] > 0f ? pinRow[1] / pinRow[0] : 0f):0.00} / ×{(pinRow[0] > 0f ? pinRow[2] / pinRow[0] : 0f):0.00} (expected ×1.50 / ×1.50: increased adds once, more multiplies once)");
                    pinRow = null;
                }
                steady?.UnpatchSelf();
                steady = null;
                // Static state used by the prefixes is reset before the dummy goes, and the sledge
                // is wielded again for the last section.
                f18Hold = false;
                ascTarget = null;
                UnpinSkillRoll();
                Rows();
                ZNetScene.instance.Destroy(ascDummy.gameObject);
                ascDummy = null;
                yield return Wield(p, ascSword, 4f);
            }
            // read-only on the live point: adrenaline gain and trinket strength
            Rows();
            StatSet ascStats0 = Progress.Current.Stats;
            float ascAdr0 = ascStats0.Apply(Stat.AdrenalineGainPct, 10f);
            float ascCharm0 = TrinketEffects.Strength(ascStats0, false, false);
            Rows(new Mod(Stat.AdrenalineGainPct, 0.5f, false) { Form = Form.Inc },
                new Mod(Stat.PotencyPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Trinket } },
                new Mod(Stat.EquipmentSlots, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Trinket } });
            StatSet ascStats1 = Progress.Current.Stats;
            float ascAdr1 = ascStats1.Apply(Stat.AdrenalineGainPct, 10f);
            float ascCharm1 = TrinketEffects.Strength(ascStats1, false, false);
            Check(ascAdr1 > ascAdr0 * 1.4f, $"Shared Pulse: adrenaline per gain {ascAdr0:0.#} -> {ascAdr1:0.#} with +50% (expected ×1.5; the vanilla adrenaline bar shows it)");
            // Beside the strength ratio, the check wants exactly 2 ordinary trinket slots with the
            // +1 slot row active.
            Check(ascCharm1 > ascCharm0 * 1.4f && Trinkets.OrdinarySlots == 2, $"Power / Bearer of Charms: trinket strength ×{ascCharm0:0.##} -> ×{ascCharm1:0.##}, slots {Trinkets.OrdinarySlots} (expected ×1.5, 2; the trinket's own effects and the slot show them)");
        }
        finally
        {
            // Runs on both normal and exceptional exit from the try: it destroys leftover spawns,
            // clears links and rows, stops recording, turns god mode on, and removes the patches
            // and the skill pin.
            if (ascHenge != null)
            {
                ZNetScene.instance.Destroy(ascHenge.gameObject);
            }
            if (ascWolf != null)
            {
                ZNetScene.instance.Destroy(ascWolf.gameObject);
            }
            if (ascWall != null)
            {
                ZNetScene.instance.Destroy(ascWall);
            }
            if (ascDummy != null)
            {
                ZNetScene.instance.Destroy(ascDummy.gameObject);
            }
            ascTarget = null;
            AllyLinks.Clear();
            Rows();
            AscFxRec.Stop();
            p.SetGodMode(true);
            steady?.UnpatchSelf();
            steady = null;
            UnpinSkillRoll();
            if (env != null)
            {
                // The saved debug flag and time are written back.
                env.m_debugTimeOfDay = ascEnvDbg;
                env.m_debugTime = ascDbgTime;
                env.SetForceEnvironment("");
            }
        }
    }
}
